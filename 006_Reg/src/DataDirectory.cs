namespace Reg;

/// <summary>Where the application keeps what it learns: favourites, recent files, search options, window position.</summary>
public static class DataDirectory
{
    /// <summary>
    /// Kept per user and per machine, under local rather than roaming application data.
    /// </summary>
    public static string Default => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welradex", "Registry");
}
