using System.Globalization;

namespace Remote.Files;

/// <summary>Every folder read by one operation, so the operation does not ask for the same folder twice.</summary>
public sealed class RemoteListing
{
    private readonly Dictionary<string, List<FileItem>> _folders;

    /// <param name="root">The folder that was read.</param>
    public RemoteListing(string root)
    {
        // The root starts with an empty list, so Of(root) is not null even when nothing was under
        // it.
        _folders = new(StringComparer.Ordinal) { [Key(root)] = [] };
        Root = root;
        Complete = true;
    }

    /// <summary>The folder that was read.</summary>
    public string Root { get; }

    /// <summary>How many entries were added.</summary>
    public int Count { get; private set; }

    /// <summary>Whether every folder was read whole.</summary>
    public bool Complete { get; set; }

    /// <summary>What was read under <paramref name="folder"/>, or <c>null</c> when it was not read.</summary>
    public IReadOnlyList<FileItem>? Of(string folder) =>
        _folders.TryGetValue(Key(folder), out var items) ? items : null;

    /// <summary>The entry at <paramref name="path"/>, when its folder was read and it is in it.</summary>
    public FileItem? Find(string path)
    {
        if (Of(RemotePath.Parent(path)) is not { } items)
            return null;
        var name = RemotePath.Name(path);
        return items.FirstOrDefault(item => item.Name == name);
    }

    /// <summary>Every entry read.</summary>
    public IEnumerable<FileItem> All => _folders.Values.SelectMany(items => items);

    /// <summary>Whether <paramref name="path"/>'s parent folder was read.</summary>
    public bool Knows(string path) =>
        Of(RemotePath.Parent(path)) is not null;

    /// <summary>What one folder holds; the folders in it that are not links get entries of their own.</summary>
    internal void Add(string folder, IReadOnlyList<FileItem> items)
    {
        // Adding to the same folder twice appends, so entries may be duplicated.
        if (!_folders.TryGetValue(Key(folder), out var existing))
            _folders[Key(folder)] = existing = [];
        existing.AddRange(items);
        Count += items.Count;
        // Folders get empty lists so they count as read; links are left out so their targets are
        // not claimed.
        foreach (var item in items.Where(item => item.IsDirectory && !item.IsLink))
            _folders.TryAdd(Key(item.FullPath), []);
    }

    /// <summary>Reads what the command that fed it returned: records of three parts, the fields, the name and a link's target.</summary>
    internal void Read(string text)
    {
        var records = text.Split('\0');
        // The text ends in a NUL, so splitting yields one extra empty record, which this bound
        // skips.
        for (var i = 0; i + 2 < records.Length; i += 3)
        {
            var field = records[i].Split(' ');
            var name = records[i + 1];
            // Records with fewer than seven fields, no name or a type longer than one letter are
            // skipped.
            if (field.Length < 7 || name.Length == 0 || field[0].Length != 1)
                continue;
            var path = RemotePath.Combine(Root, name);
            var link = field[0] == "l";
            // A link counts as a folder when its second field says its target is one.
            var directory = field[0] == "d" || link && field[1] == "d";
            // An unreadable size leaves 0.
            long.TryParse(field[2], NumberStyles.None, CultureInfo.InvariantCulture, out var size);
            // The sub-second part some versions of find give is left out.
            DateTimeOffset? date = double.TryParse(field[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
                ? DateTimeOffset.FromUnixTimeSeconds((long)Math.Floor(seconds))
                : null;
            uint? mode = field[4] is { Length: > 0 } octal && octal.All(c => c is >= '0' and <= '7')
                ? Convert.ToUInt32(field[4], 8) & 4095
                : null;
            Add(RemotePath.Parent(path), [new FileItem(RemotePath.Name(path), path, directory, size, date,
                mode is { } bits ? RemotePath.ModeText(bits) : "", mode, field[5], field[6], link, link ? records[i + 2] : null)]);
        }
    }

    /// <summary>
    /// Drops trailing slashes from a folder, but keeps the root of the machine (<c>"/"</c>) as it is.
    /// </summary>
    private static string Key(string folder) =>
        folder.Length > 1 ? folder.TrimEnd('/') : folder;
}
