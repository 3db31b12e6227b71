namespace Remote.Monitoring;

/// <summary>
/// Machine details
/// </summary>
public sealed record ServerFacts
{
    /// <summary>
    /// OS
    /// </summary>
    public bool Linux { get; init; }
    /// <summary>
    /// Hostname
    /// </summary>
    public string Host { get; init; } = "";
    /// <summary>
    /// Linux dist name
    /// </summary>
    public string System { get; init; } = "";
    /// <summary>
    /// Linux version
    /// </summary>
    public string Kernel { get; init; } = "";
    /// <summary>
    /// x64, arm64
    /// </summary>
    public string Machine { get; init; } = "";

    /// <summary>
    /// Processor holds the processor name as text, while Processors holds the count.
    /// </summary>
    public string Processor { get; init; } = "";
    /// <summary>
    /// Thread count
    /// </summary>
    public int Processors { get; init; } = 1;
    /// <summary>
    /// No, Yes Type
    /// </summary>
    public string Virtual { get; init; } = "";
    /// <summary>
    /// Runs as user id 0
    /// </summary>
    public bool Root => UserId == 0;
    /// <summary>
    /// Kernel ticks per sec
    /// </summary>
    public int Ticks { get; init; } = 100;
    /// <summary>
    /// Has SystemD support
    /// </summary>
    public bool Systemd { get; init; }
    /// <summary>
    /// Linux System User Id
    /// -1 if unknown
    /// </summary>
    public int UserId { get; init; } = -1;
    /// <summary>
    /// Can access the system journal
    /// (true for local)
    /// </summary>
    public bool ReadsJournal { get; init; }

    /// <summary>
    /// Maps user ids to names, starting empty so lookups never meet a null dictionary.
    /// </summary>
    public IReadOnlyDictionary<int, string> Users { get; init; } = new Dictionary<int, string>();

    /// <summary>
    /// Starts as an empty list, so a machine with no known addresses still enumerates safely.
    /// </summary>
    public IReadOnlyList<string> Addresses { get; init; } = [];
}
