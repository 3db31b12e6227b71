namespace Remote.Monitoring;

/// <summary>
/// A process on the system
/// </summary>
public sealed record ServerProcess
{
    /// <summary>
    /// The process ID
    /// </summary>
    public int Id { get; init; }
    /// <summary>
    /// The parent process
    /// </summary>
    public int Parent { get; init; }
    /// <summary>
    /// Name of the process
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>
    /// Commandline
    /// </summary>
    public string Command { get; init; } = "";
    /// <summary>
    /// SystemD state
    /// </summary>
    public char State { get; init; }
    /// <summary>
    /// System user id
    /// </summary>
    public int UserId { get; init; }
    /// <summary>
    /// System username
    /// </summary>
    public string User { get; init; } = "";
    /// <summary>
    /// Memory usage in kB includes shared memory
    /// </summary>
    public long Memory { get; init; }
    /// <summary>
    /// Memory usage in kB uniquely
    /// <c>Negative when unknown</c>
    /// </summary>
    public long Own { get; init; } = -1;
    /// <summary>
    /// Memory shared by multiple
    /// </summary>
    public long Shared { get; init; }
    /// <summary>
    /// The number of threads
    /// </summary>
    public int Threads { get; init; }
    /// <summary>
    /// The used cores
    /// </summary>
    public long Used { get; init; }
    /// <summary>
    /// Percentage of 1 cpu
    /// </summary>
    public double Processor { get; init; } = double.NaN;
    /// <summary>
    /// How long it has been running
    /// </summary>
    public TimeSpan Running { get; init; }
    /// <summary>
    /// Terminal connection to stdout
    /// </summary>
    public string Terminal { get; init; } = "";
    /// <summary>
    /// Grouped on process
    /// </summary>
    public int Group { get; init; }
    /// <summary>
    /// System task group
    /// </summary>
    public int Foreground { get; init; }
    /// <summary>
    /// SystemD running service
    /// </summary>
    public string Unit { get; init; } = "";
    /// <summary>
    /// System kernel process
    /// </summary>
    public bool Kernel { get; init; }
    /// <summary>
    /// Own memory, or the total memory when that is unknown
    /// </summary>
    public long Mine => Own < 0 ? Memory : Own;
}
