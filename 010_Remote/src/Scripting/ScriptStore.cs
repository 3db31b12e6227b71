namespace Remote.Scripting;

/// <summary>The scripts of this computer: one text file each in the data directory's <c>scripts</c> folder, named as the script.</summary>
public sealed class ScriptStore(string directory)
{
    public const string Extension = ".txt";

    public string Folder { get; } = Path.Combine(directory, "scripts");

    /// <summary>The scripts' names, alphabetically; none when the folder is missing or cannot be read.</summary>
    public IReadOnlyList<string> Names()
    {
        try
        {
            return Directory.Exists(Folder)
                ? [.. Directory.EnumerateFiles(Folder, "*" + Extension).Select(Path.GetFileNameWithoutExtension).OfType<string>().Order(StringComparer.OrdinalIgnoreCase)]
                : [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>The text of a script.</summary>
    public string Read(string name) => File.ReadAllText(Path.Combine(Folder, name + Extension));
}
