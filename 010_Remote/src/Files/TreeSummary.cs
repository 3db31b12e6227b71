namespace Remote.Files;

/// <summary>What is in a selected folder: how many files and folders, the space the files take, and the mode, owner and group of what is there.</summary>
public sealed class TreeSummary
{
    public int Files { get; private set; }
    public int Folders { get; private set; }

    /// <summary>The bytes of the files only: folders contribute nothing.</summary>
    public long Size { get; private set; }

    /// <summary>The bits every entry has on: 511 when there are none.</summary>
    public uint All { get; private set; } = Possible;

    /// <summary>The permission bits any entry has on.</summary>
    public uint Any { get; private set; }

    /// <summary>Whether the summary reached the end.</summary>
    public bool Complete { get; set; } = true;

    public int Count => Files + Folders;

    /// <summary>The distinct owners of what is there.</summary>
    public IReadOnlyCollection<string> Owners => _owners;

    /// <summary>The distinct groups of what is there.</summary>
    public IReadOnlyCollection<string> Groups => _groups;
    private readonly HashSet<string> _owners = new(StringComparer.Ordinal);
    private readonly HashSet<string> _groups = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether all entries (<c>true</c>), none (<c>false</c>) or some of them (<see langword="null"/>) have <paramref name="bit"/> on.
    /// </summary>
    public bool? Bit(uint bit) => Count == 0
        ? false
        : (All & bit) != 0 ? true : (Any & bit) != 0 ? null : false;

    /// <summary>The permission bits that belong in the summary: all that can be changed through it.</summary>
    public const uint Possible = 511;

    /// <summary>Counts one entry; <c>directory</c> says whether it is a folder.</summary>
    public void Add(uint mode, string owner, string group, bool directory, long size, int count = 1)
    {
        // A count of zero or less changes nothing, including the permission and owner sets.
        if (count <= 0) return;
        // Size is added once for the whole count, not multiplied by it.
        if (directory) Folders += count; else { Files += count; Size += size; }
        All &= mode;
        // Any keeps only the nine permission bits, while All takes the mode whole.
        Any |= mode & Possible;
        if (owner.Length > 0) _owners.Add(owner);
        if (group.Length > 0) _groups.Add(group);
    }

    /// <summary>Counts one listed entry, which knows its own owner and group.</summary>
    public void Add(FileItem item) => Add(item.Mode ?? 0, item.Owner, item.Group, item.IsDirectory, item.Size);
}
