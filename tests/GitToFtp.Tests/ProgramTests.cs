/*
 * Runs the built program end to end against a local FTP server and a git repository that each test
 * makes for itself. Each test writes config.yml into a fresh working folder, launches the program
 * through dotnet, gathers its standard output into a shared buffer and sends it commands on
 * standard input. Checks then read the printed lines and the files that reached the FTP root on
 * local disk. Start must run before Printed, Stop or any command is written, because they all use
 * app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Debian's pyftpdlib on 127.0.0.1:21, shared by the tests of one class.
public class FtpServer : IDisposable
{
    /// <summary>
    /// Root is the folder the server serves, and each test's pack is a subfolder of it, so uploaded
    /// files can be read straight from disk.
    /// </summary>
    public readonly string Root = ProgramTests.Tmp();
    readonly Process server;

    public FtpServer()
    {
        server = Process.Start("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p 21 -w -u USER -P PASS -d {Root}");
        // The constructor returns only once a TCP connection succeeds, so tests don't race the
        // server's startup.
        ProgramTests.WaitFor(() => { try { new TcpClient("127.0.0.1", 21).Dispose(); return true; } catch (SocketException) { return false; } });
    }

    public void Dispose() => server.Kill();
}

// Runs the built GitToFtp.dll as its users do, in a fresh folder, against a git repository made here.
public class ProgramTests : IClassFixture<FtpServer>, IDisposable
{
    /// <summary>
    /// Each test instance gets its own work folder, where the program runs, and its own origin
    /// repository.
    /// </summary>
    readonly string work = Tmp(), origin = Tmp(), pack;
    readonly StringBuilder output = new StringBuilder();
    Process app;

    public ProgramTests(FtpServer ftp)
    {
        // The pack folder is named after work, so tests that share the server don't collide; it is
        // not created here, so each test decides whether it exists.
        pack = Path.Combine(ftp.Root, Path.GetFileName(work));
        // Commit one on main holds data/a.txt and top.txt, and commit two on dev adds data/b.txt;
        // checking out main again leaves origin on main.
        Sh("git init -q -b main && git config user.name t && git config user.email t@t && mkdir data && echo a > data/a.txt"
            + " && echo top > top.txt && git add -A && git commit -qm one && git checkout -qb dev && echo b > data/b.txt"
            + " && git add -A && git commit -qm two && git checkout -q main");
    }

    public void Dispose()
    {
        // This kills the program when a test fails before Stop.
        if (app != null && !app.HasExited) app.Kill();
    }

    internal static string Tmp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    internal static void WaitFor(Func<bool> done)
    {
        // The loop polls up to 300 times at 100 ms each, about 30 seconds, then asserts once more
        // so that a timeout fails the test.
        for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    void Sh(string script)
    {
        // -e makes bash stop at the first failing command, and a nonzero exit fails the test.
        var shell = Process.Start(new ProcessStartInfo("bash", new[] { "-ec", script }) { WorkingDirectory = origin });
        shell.WaitForExit();
        Assert.Equal(0, shell.ExitCode);
    }

    void Start(string branch = "", string data = "/data", bool config = true)
    {
        // The branch is single-quoted, so the default empty branch is written as ''.
        if (config)
            File.WriteAllText(Path.Combine(work, "config.yml"), $"github_repo: {origin}\npath_to_data: {data}\npath_to_datapack: /{Path.GetFileName(pack)}\n"
                + $"ftp_address: 127.0.0.1\nftp_username: USER\nftp_password: PASS\nbranch_name: '{branch}'\nupdate_time: 1\n");
        output.Clear();
        // The assembly that holds Config is the built program, so it runs through dotnet from the
        // work folder.
        app = Process.Start(new ProcessStartInfo("dotnet", typeof(Config).Assembly.Location)
            { WorkingDirectory = work, RedirectStandardInput = true, RedirectStandardOutput = true });
        // Output events arrive on another thread, so the buffer is locked here and in Printed.
        app.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        app.BeginOutputReadLine();
    }

    int Printed(string text)
    {
        // The count comes from splitting: two occurrences give three pieces, so the result is 2.
        lock (output) return output.ToString().Split(text).Length - 1;
    }

    void Stop(string command)
    {
        app.StandardInput.WriteLine(command);
        // Closing input after the command ends the program's input; it must then exit with code 0
        // within 30 seconds.
        app.StandardInput.Close();
        Assert.True(app.WaitForExit(30000));
        Assert.Equal(0, app.ExitCode);
    }

    string Remote(string path) => Path.Combine(pack, path);

    [Fact]
    public void FirstStartWritesDefaultConfig()
    {
        Start(config: false);
        Stop("");
        string written = File.ReadAllText(Path.Combine(work, "config.yml"));
        foreach (string key in new[] { "github_repo", "path_to_data", "path_to_datapack", "ftp_address", "ftp_username", "ftp_password" })
            Assert.Contains(key + ":", written);
        Assert.Contains("branch_name: ''", written);
        Assert.Contains("update_time: 5", written);
        Assert.Equal(1, Printed("Please complete the config and restart the program!"));
    }

    [Fact]
    public void MissingDatapackStopsBeforeCloning()
    {
        Start();
        Stop("");
        Assert.Equal(1, Printed("Invalid Path to Datapack!"));
        Assert.False(Directory.Exists(Path.Combine(work, "repo")));
    }

    [Fact]
    public void ClonesAndUploadsData()
    {
        Directory.CreateDirectory(pack);
        File.WriteAllText(Remote("old.txt"), "old");
        Start("dev");
        WaitFor(() => Printed("Done pushing") == 1);
        Stop("stop");
        // old.txt is gone, and only the contents of dev's data folder sit at the pack root.
        Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFileSystemEntries(pack).Select(Path.GetFileName).Order());

        // Deleting repo forces a fresh clone, and an empty data path uploads all of main except
        // .git.
        Directory.Delete(Path.Combine(work, "repo"), true);
        Start(data: "");
        WaitFor(() => Printed("Done pushing") == 1);
        Stop("stop");
        Assert.True(File.Exists(Remote("top.txt")) && File.Exists(Remote("data/a.txt")));
        Assert.False(File.Exists(Remote("data/b.txt")) || Directory.Exists(Remote(".git")));
    }

    [Fact]
    public void PollingUploadsNewCommits()
    {
        Directory.CreateDirectory(pack);
        Start();
        WaitFor(() => Printed("Done pushing") == 1);
        // Commit three adds c.txt and removes a.txt, so the next poll has to push both changes.
        Sh("echo c > data/c.txt && git rm -q data/a.txt && git add -A && git commit -qm three");
        WaitFor(() => Printed("Changes found on the github! Pushing to ftp!") == 1 && Printed("Done pushing") == 2);
        Stop("stop");
        Assert.True(File.Exists(Remote("c.txt")));
        Assert.False(File.Exists(Remote("a.txt")));
    }

    [Fact]
    public void ConsoleAnswersCommands()
    {
        Directory.CreateDirectory(pack);
        Start();
        WaitFor(() => Printed("Done pushing") == 1);
        // The remote a.txt is removed so that only the later push command can bring it back.
        File.Delete(Remote("a.txt"));
        foreach (string command in new[] { "help", "uptime", "nonsense", "push" })
            app.StandardInput.WriteLine(command);
        // state shows the last pull's status once the timer has pulled.
        WaitFor(() => { app.StandardInput.WriteLine("state"); return Printed("Last Merge Results: UpToDate") > 0; });
        WaitFor(() => Printed("Done pushing") == 2);
        Stop("stop");
        Assert.Equal(1, Printed(" - push - Pushes the current state of the repo to the server"));
        // The uptime reply starts its line with zero hours and minutes.
        Assert.Equal(1, Printed(Environment.NewLine + ": 00:00:"));
        Assert.True(Printed("FTP Status: Connected = True") > 0);
        Assert.Equal(1, Printed("Invalid command! Do 'help' for list of commands!"));
        Assert.True(File.Exists(Remote("a.txt")));
    }
}
