/*
This class contains elements that will
automatically be serialized and deserialized
by YAMLDotNet. Since there are no private variables
or atypical naming conventions, I don't need
any attributes to parse the texts
*/
public class Config
{
    public string github_repo;
    public string path_to_data;
    public string path_to_datapack;
    public string ftp_address;
    public string ftp_username;
    public string ftp_password;
    /// <summary>
    /// An empty branch name means the clone uses the repository's default branch.
    /// </summary>
    public string branch_name = string.Empty;

    /// <summary>
    /// Poll interval in seconds; Main multiplies it by 1000 for the timer.
    /// </summary>
    public double update_time = 5;
}
