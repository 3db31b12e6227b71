namespace Remote.Database;

/// <summary>Keeps a connection's SQL buffers as <c>.sql</c> files under the data directory, so the queries
/// survive a restart. One file per script, its name the buffer's, its text the query; the folders of a
/// connection are keyed by its session's identifier, so two of them onto one database keep separate
/// scripts and a saved connection forgets them when it is removed.</summary>
public sealed class SqlScriptStore(string directory)
{
    public const string Extension = ".sql";
    private const string AtTable = "at-";

    /// <summary>The folder under whose sessions this store keeps the buffers.</summary>
    public string Folder { get; } = Path.Combine(directory, "sql");

    /// <summary>Whether the name is one a buffer may carry — the file name it becomes on disk, checked so the
    /// file lands where it shows up.</summary>
    public static bool IsName(string name) => name.Trim() is { Length: > 0 and <= 80 } trimmed
        && name == trimmed && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !name.StartsWith('.');

    /// <summary>The in-folder name a table’s scripts are keyed by, its schema prefixed only where the dialect has one.</summary>
    public static string Key(TablePath table) => table.Schema.Length > 0 ? table.Schema + "." + table.Name : table.Name;

    /// <summary>Encodes one name — a database’s key or a table's — for a single path component, the star and
    /// the dot escaped too.</summary>
    private static string Safe(string name) => Uri.EscapeDataString(name).Replace("*", "%2A", StringComparison.Ordinal).Replace(".", "%2E", StringComparison.Ordinal);

    private string FolderOf(Guid session, string database, string table = "")
    {
        // An empty database name maps to "_". Every other name is prefixed "in-", so no name can
        // collide with "_".
        string folder = Path.Combine(Folder, session.ToString("N"), database.Length == 0 ? "_" : "in-" + Safe(database));
        // The "at-" prefix keeps table folders apart from script files and is what Tables later
        // filters on.
        return table.Length == 0 ? folder : Path.Combine(folder, AtTable + Safe(table));
    }

    private string PathOf(Guid session, string database, string name, string table = "") => Path.Combine(FolderOf(session, database, table), name + Extension);

    /// <summary>The names kept for one database of a session, or for one table of it, alphabetically.</summary>
    public IReadOnlyList<string> Names(Guid session, string database, string table = "")
    {
        try
        {
            string folder = FolderOf(session, database, table);
            // Names are sorted ignoring case, which may differ from the file system's own order.
            return Directory.Exists(folder)
                ? new List<string>([.. Directory.EnumerateFiles(folder, "*" + Extension).Select(Path.GetFileNameWithoutExtension).OfType<string>().Order(StringComparer.OrdinalIgnoreCase)])
                : [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>The tables that hold a buffer of their own in one database of a session, alphabetically.</summary>
    public IReadOnlyList<string> Tables(Guid session, string database)
    {
        try
        {
            string folder = FolderOf(session, database);
            // A table folder whose scripts are all gone is left out of the list; its name is
            // decoded back from the escaped form.
            return Directory.Exists(folder)
                ? new List<string>([.. Directory.EnumerateDirectories(folder, AtTable + "*").Where(at => Directory.EnumerateFiles(at, "*" + Extension).Any()).Select(at => Uri.UnescapeDataString(Path.GetFileName(at)[AtTable.Length..])).Order(StringComparer.OrdinalIgnoreCase)])
                : [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Whether the name is kept for the database.</summary>
    public bool Exists(Guid session, string database, string name, string table = "") => IsName(name) && File.Exists(PathOf(session, database, name, table));

    /// <summary>The text the name was kept with.</summary>
    public string Read(Guid session, string database, string name, string table = "") => File.ReadAllText(PathOf(session, database, name, table));

    /// <summary>Keeps the text under the name, its folder made where missing.</summary>
    public void Write(Guid session, string database, string name, string text, string table = "")
    {
        Directory.CreateDirectory(FolderOf(session, database, table));
        File.WriteAllText(PathOf(session, database, name, table), text);
    }

    /// <summary>The stamp a file carries — its last write and its length — or <c>null</c> where there is none.</summary>
    public (DateTime LastWrite, long Length)? Info(Guid session, string database, string name, string table = "")
    {
        try
        {
            FileInfo file = new(PathOf(session, database, name, table));
            return file.Exists ? (file.LastWriteTime, file.Length) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Deletes the name’s keeping of the database.</summary>
    public void Delete(Guid session, string database, string name, string table = "") => File.Delete(PathOf(session, database, name, table));

    /// <summary>Renames the name a database keeps the text under.</summary>
    public void Rename(Guid session, string database, string name, string to, string table = "") =>
        File.Move(PathOf(session, database, name, table), PathOf(session, database, to, table));

    /// <summary>Moves one buffer, under the same name, to another database of the session or to a table’s own
    /// folder of it.</summary>
    public void Move(Guid session, string database, string table, string name, string toDatabase, string toTable)
    {
        Directory.CreateDirectory(FolderOf(session, toDatabase, toTable));
        File.Move(PathOf(session, database, name, table), PathOf(session, toDatabase, name, toTable));
    }

    /// <summary>Moves a table’s own folder of scripts with it where the server renamed the table, unless the new
    /// name already has a folder.</summary>
    public void RenameTable(Guid session, string database, string table, string to)
    {
        try
        {
            string from = FolderOf(session, database, table);
            string beside = FolderOf(session, database, to);
            // An existing folder under the new name is never merged with or overwritten.
            if (Directory.Exists(from) && !Directory.Exists(beside))
            {
                Directory.Move(from, beside);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Moves a table's buffers into the database's own name space — each kept under its own name, or,
    /// where the database already keeps that name, suffixed with the table's name.</summary>
    public void Release(Guid session, string database, string table)
    {
        try
        {
            foreach (string name in Names(session, database, table))
            {
                // When the database already has the same name, the script is renamed to "name
                // (table)". If that name is also taken or invalid, the script stays in the table
                // folder.
                string loose = Exists(session, database, name) ? name + " (" + table + ")" : name;
                if (IsName(loose) && !Exists(session, database, loose))
                {
                    File.Move(PathOf(session, database, name, table), PathOf(session, database, loose));
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Removes the buffers of every stored session not among the given ones.</summary>
    public void Keep(IEnumerable<Guid> sessions)
    {
        try
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }

            // The ids are formatted with "N", matching FolderOf, so folder names compare equal to
            // them.
            HashSet<string> kept = sessions.Select(id => id.ToString("N")).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The list is built before any deletion, so the folder is not changed while it is
            // being enumerated.
            foreach (string folder in Directory.EnumerateDirectories(Folder).Where(folder => !kept.Contains(Path.GetFileName(folder))).ToList())
            {
                Directory.Delete(folder, true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
