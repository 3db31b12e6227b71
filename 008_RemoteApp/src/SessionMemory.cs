using System.Text.Json;
using System.Text.Json.Serialization;

namespace Remote.App;

/// <summary>What is remembered of one session between runs: which panels stood open, where its file
/// manager was, and the files its editor had open.</summary>
internal sealed record SessionMemory
{
    /// <summary>Whether the file manager was pinned under the terminal.</summary>
    public bool FilesOpen { get; init; }

    /// <summary>Whether the server panel was pinned under the terminal.</summary>
    public bool ServerOpen { get; init; }

    /// <summary>The remote side as it was reached: forgotten when the route to it changes.</summary>
    public string? Remote { get; init; }

    /// <summary>The server's folder the file manager showed.</summary>
    public string? FilesPath { get; init; }

    /// <summary>This computer's folder the file manager showed.</summary>
    public string? FilesFolder { get; init; }

    /// <summary>The widths of the file manager's columns.</summary>
    public int[]? FilesColumns { get; init; }

    /// <summary>Where the last transfer went.</summary>
    public string? TransferPath { get; init; }

    /// <summary>The height of the transfers' panel.</summary>
    public int? TransferPanel { get; init; }

    /// <summary>The transfers of its file manager, done or stopped.</summary>
    public List<TransferRecord>? Transfers { get; init; }

    /// <summary>What the editor had open, where the session is an editor's.</summary>
    public EditorMemory? Editor { get; init; }
}

/// <summary>What is remembered of an editor: its files, the one in front, and how it was set.</summary>
internal sealed record EditorMemory
{
    public List<EditorFile> Files { get; init; } = [];

    /// <summary>The index in <see cref="Files"/> of the file in front; -1 for none.</summary>
    public int Active { get; init; } = -1;

    /// <summary>The width of its file manager, in 96-DPI pixels; 0 for the starting one.</summary>
    public int FilesWidth { get; init; }

    public bool FilesHidden { get; init; }
    public bool Wrap { get; init; }
    public bool Quiet { get; init; }
    public bool KeepNames { get; init; }
}

/// <summary>A file an editor had open: on the server or on this computer, and whether it was read as root.</summary>
internal sealed record EditorFile(bool Remote, string Path)
{
    public bool Elevated { get; init; }
}

/// <summary>What is remembered of each session, in one JSON file of the data folder. Losing it loses
/// nothing but where things were, so a file that cannot be read starts it afresh.</summary>
internal sealed class SessionMemoryStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _path;
    private readonly Lock _gate = new();
    private readonly Dictionary<Guid, SessionMemory> _kept = [];

    public SessionMemoryStore(string directory)
    {
        _path = Path.Combine(directory, "memory.json");
        try
        {
            if (File.Exists(_path))
                _kept = JsonSerializer.Deserialize<Dictionary<Guid, SessionMemory>>(File.ReadAllText(_path), Json) ?? [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>What is remembered of a session; nothing yet, for one never seen.</summary>
    public SessionMemory Get(Guid session)
    {
        lock (_gate) return _kept.GetValueOrDefault(session) ?? new SessionMemory();
    }

    /// <summary>Changes what is remembered of a session, and keeps it.</summary>
    public void Update(Guid session, Func<SessionMemory, SessionMemory> change)
    {
        lock (_gate)
        {
            _kept[session] = change(_kept.GetValueOrDefault(session) ?? new SessionMemory());
            Write();
        }
    }

    /// <summary>Forgets every session but these.</summary>
    public void Keep(IEnumerable<Guid> sessions)
    {
        var kept = sessions.ToHashSet();
        lock (_gate)
        {
            if (_kept.Keys.Where(session => !kept.Contains(session)).ToList() is not { Count: > 0 } gone) return;
            foreach (var session in gone) _kept.Remove(session);
            Write();
        }
    }

    private void Write()
    {
        // Written beside and moved over, so a failed write leaves the last file whole; one that
        // fails altogether only loses where things were.
        try
        {
            var next = _path + ".new";
            File.WriteAllText(next, JsonSerializer.Serialize(_kept, Json));
            File.Move(next, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
