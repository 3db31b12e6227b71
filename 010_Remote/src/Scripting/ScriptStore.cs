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

    /// <summary>Keeps a script's text under its name; the folder is made when it is missing.</summary>
    public void Write(string name, string text)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, name + Extension), text);
    }

    /// <summary>Gives a script another name; one of that name already there is not written over.</summary>
    public void Rename(string name, string to) => File.Move(Path.Combine(Folder, name + Extension), Path.Combine(Folder, to + Extension));

    /// <summary>Deletes a script; one that is not there is nothing to delete.</summary>
    public void Delete(string name) => File.Delete(Path.Combine(Folder, name + Extension));
}
