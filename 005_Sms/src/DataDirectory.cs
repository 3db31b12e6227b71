namespace Sms;

/// <summary>Where the program keeps its files: the account, the messages, the licence and the settings.</summary>
public static class DataDirectory
{
    public static string Default => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welradex", "SMS");

    /// <summary>The message archive, a file a line.</summary>
    public static string Messages(string directory) => Path.Combine(directory, "messages");

    public static string Logs(string directory) => Path.Combine(directory, "logs");
}
