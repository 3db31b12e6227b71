namespace Remote.Sessions;

/// <summary>Where the app keeps its own files — the settings, the host keys, the logs.</summary>
public static class DataDirectory
{
    /// <summary>The default location: Application Support on macOS, the local application data folder elsewhere.</summary>
    public static string Default
    {
        get
        {
            // On macOS the path is built from the home folder rather than a special-folder value,
            // landing in Library/Application Support.
            if (OperatingSystem.IsMacOS())
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Welradex", "Remote");
            }
            // Both branches end in the same two subfolders, so only the base folder differs
            // between platforms.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welradex", "Remote");
        }
    }

    /// <summary>Where the logs go.</summary>
    public static string Logs(string directory) => Path.Combine(directory, "logs");

    /// <summary>The app's own known_hosts file in <paramref name="directory"/>. It may not exist yet.</summary>
    public static string KnownHosts(string directory) => Path.Combine(directory, "known_hosts");

    /// <summary>The OpenSSH `known_hosts` file `UseOpenSshKnownHosts` reads as well — ~/.ssh/known_hosts.</summary>
    public static string OpenSshKnownHosts => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");
}
