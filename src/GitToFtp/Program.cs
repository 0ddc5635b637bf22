/*
 * Mirrors a git repository into a directory on an FTP server. Main reads config.yml, or writes a
 * default one and exits if it is missing, then connects the FTP client and checks that the remote
 * target exists. On the first run it clones the repository into a local "repo" folder and uploads
 * it, then starts a timer. On each tick, Loop pulls the clone and calls Push when the result is
 * anything but up to date; the console can also trigger Push or print State. The static config,
 * ftpClient, results and last_push fields are shared between the timer thread and the console
 * thread.
 */
using FluentFTP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Timers;
using YamlDotNet.Serialization;

namespace GitToFtp
{
    class Program
    {
        /// Config File


        public static Config config = new Config();

        /// Useful Variables
        
        public static FtpClient ftpClient;
        public static DateTime startTime;
        /// <summary>
        /// Holds the outcome of the most recent pull and stays null until the first timer tick,
        /// which is why State reads it with a null-conditional.
        /// </summary>
        static LibGit2Sharp.MergeResult results;
        /// <summary>
        /// Set just before each push starts, not when it finishes.
        /// </summary>
        static DateTime last_push;


        static void Main(string[] args)
        {
            last_push = DateTime.Now;
            startTime = DateTime.Now;
            Serializer ser = new Serializer();
            if (!File.Exists("config.yml"))
            {
                // The defaults written here leave every connection field null, with branch_name
                // empty and update_time 5, so the user must fill the file in before the next
                // start.
                File.Create("config.yml").Dispose();
                File.WriteAllText("config.yml", ser.Serialize(config));
                Console.WriteLine("Please complete the config and restart the program!");
                Console.ReadLine();
                return;
            }

            string cfg = File.ReadAllText("config.yml");

            Deserializer deserializer = new Deserializer();
            config = deserializer.Deserialize<Config>(cfg);
            
            ftpClient = new FtpClient(config.ftp_address,  config.ftp_username, config.ftp_password);

            ftpClient.Connect();
            
            if (!ftpClient.DirectoryExists(config.path_to_datapack))
            {
                Console.WriteLine("Invalid Path to Datapack!");
                Console.ReadLine();
                return;
            }

            // Cloning and the first upload happen only when "repo" is absent; on later starts
            // nothing is uploaded until a pull brings changes or the user types push.
            if (!Directory.Exists("repo"))
            {
                // An empty branch_name clones the remote's default branch.
                if (config.branch_name != string.Empty)
                {
                    LibGit2Sharp.Repository.Clone(config.github_repo, "repo", new LibGit2Sharp.CloneOptions() { BranchName = config.branch_name});
                } else
                {
                    LibGit2Sharp.Repository.Clone(config.github_repo, "repo");
                }

                Push();
            }

            // The timer fires on a thread-pool thread; Push is synchronized, so Loop and a console
            // "push" take turns.
            Timer timer = new Timer(config.update_time * 1000);
            // The interval is update_time in seconds converted to milliseconds, so the default 5
            // gives 5000 ms; AutoReset makes it fire repeatedly.
            timer.Elapsed += Loop;
            timer.AutoReset = true;
            timer.Enabled = true;


            while (true)
            {
                Console.Write("\n: ");
                string s = Console.ReadLine();

                switch (s)
                {
                    case "stop":
                        return;
                    case null:
                        // Standard input has ended; Main waits here so the timer keeps polling.
                        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                        continue;

                    case "uptime":
                        Console.WriteLine(DateTime.Now - startTime);
                        continue;
                    case "help":
                        Console.WriteLine("Commands:"
                            + "\n - stop"
                            + "\n - uptime - Time since GitToFTP was started"
                            + "\n - push - Pushes the current state of the repo to the server"
                            + "\n - state - Current state of some select variables"
                            );
                        continue;
                    case "push":
                        last_push = DateTime.Now;
                        Push();
                        continue;
                    case "state":
                        State();
                        continue;

                }

                Console.WriteLine("Invalid command! Do 'help' for list of commands!");
            }
        }
        /// <summary>
        /// Opens the local clone on every tick and disposes it afterwards, so no repository handle
        /// is held between ticks.
        /// </summary>
        static void Loop(object source, ElapsedEventArgs e)
        {

            
            using (var repo = new LibGit2Sharp.Repository("repo"))
            {
                LibGit2Sharp.PullOptions pullOptions = new LibGit2Sharp.PullOptions();

                pullOptions.FetchOptions = new LibGit2Sharp.FetchOptions();

                // Pull needs a signature for any merge commit it creates, so a fixed identity is
                // supplied.
                LibGit2Sharp.Signature signature = new LibGit2Sharp.Signature(
                    new LibGit2Sharp.Identity("GitToFtp", "GitToFtp"), DateTimeOffset.Now);

                results = LibGit2Sharp.Commands.Pull(repo, signature, pullOptions);

                // Any status other than UpToDate, such as a fast-forward, leads to a full
                // re-upload.
                if (results.Status != LibGit2Sharp.MergeStatus.UpToDate)
                {
                    last_push = DateTime.Now;
                    Console.WriteLine($"[{DateTime.Now}] Changes found on the github! Pushing to ftp!");


                    Push();
                }
            }

        }

        /// <summary>
        /// Synchronized on a static method locks on the Program type, so the initial, timer-driven
        /// and console pushes run one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        static void Push()
        {

            // Wiping and recreating the remote folder means files deleted from the repository also
            // disappear from the server, at the cost of re-uploading the whole tree.
            ftpClient.DeleteDirectory(config.path_to_datapack);
            ftpClient.CreateDirectory(config.path_to_datapack);
            DateTime before = DateTime.Now;
            // The local path is built by plain concatenation, so path_to_data must start with a
            // separator: "/data" gives "repo/data".
            List<FtpResult> ftpUploads = ftpClient.UploadDirectory("repo" + config.path_to_data, config.path_to_datapack, FtpFolderSyncMode.Update);

            // If the uploaded folder was the clone root, its .git directory reached the server and
            // is removed here.
            if (ftpClient.DirectoryExists(config.path_to_datapack + "/.git"))
                ftpClient.DeleteDirectory(config.path_to_datapack + "/.git");

            foreach (FtpResult result in ftpUploads)
            {
                if (result.IsFailed)
                {
                    var previousColor = Console.ForegroundColor;
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine($"{result.Name} failed to upload! {result.Exception}");
                    Console.ForegroundColor=previousColor;
                }
            }

            // The count covers every upload result, failed ones included.
            Console.WriteLine($"Done pushing to the server (Completed Actions:{ftpUploads.Count}) {(DateTime.Now - before).TotalSeconds} s"); 
        }

        static void State()
        {
            // Before the first pull this prints an empty status.
            Console.WriteLine("Last Merge Results: " + results?.Status);
            Console.WriteLine("Last Push to FTP: " + (DateTime.Now - last_push).ToString());
            Console.WriteLine("FTP Status: Connected = " + ftpClient.IsConnected);
        }
    }
}
