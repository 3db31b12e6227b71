namespace Remote.Monitoring;

/// <summary>
/// A monitor's group of processes within one tile menu.
/// </summary>
/// <param name="Name">Its title.</param>
/// <param name="Processes">Its member processes, roots first, then by id.</param>
/// <param name="Processor">Its busy share, fractions of one logical processor.</param>
/// <param name="Memory">Its memory usage in bytes.</param>
/// <param name="Kernel">Whether it is the kernel thread group.</param>
public sealed record ProgramGroup(string Name, IReadOnlyList<ServerProcess> Processes, double Processor, long Memory, bool Kernel)
{
    /// <summary>
    /// The title of the one group holding every kernel thread, the best the monitor can
    /// muster without forking them off their owner.
    /// </summary>
    public const string KernelName = "Linux kernel";

    /// <summary>
    /// Groups processes into program groups by name. Kernel threads group apart under
    /// <see cref="KernelName"/>.
    /// </summary>
    /// <param name="processes">The processes to group.</param>
    /// <returns>The program groups.</returns>
    public static IReadOnlyList<ProgramGroup> Of(IEnumerable<ServerProcess> processes)
    {
        // Kernel threads share one key whatever their own names, and ordinal comparison keeps
        // names differing only in case as separate groups.
        var groups = processes.GroupBy(process => process.Kernel ? KernelName : process.Name, StringComparer.Ordinal)
            .Select(pair =>
            {
                var ids = pair.Select(process => process.Id).ToHashSet();
                // A process whose parent is in the same group sorts after those whose parent is
                // not, so roots lead; ties fall back to id order.
                var jobs = pair.OrderBy(process => ids.Contains(process.Parent) ? 1 : 0).ThenBy(process => process.Id)
                    .ToList();
                // Every group from GroupBy has at least one member, so jobs[0] is safe, and its
                // Kernel flag speaks for the whole group since the key separates kernel from other
                // processes.
                return new ProgramGroup(pair.Key, jobs, jobs.Sum(process => process.Processor),
                    Together(jobs), jobs[0].Kernel);
            });

        return [.. groups];
    }

    /// <summary>
    /// What a handful of processes hold together, counted once what they share. The
    /// memory map gives each process its own unshared bytes and one total of its shared
    /// bytes, and the twins map the same library, so their shared bytes are one set and
    /// the charge is each own plus the largest shared rather than the sum of both.
    /// </summary>
    /// <param name="processes">The processes together.</param>
    /// <returns>The bytes none of them holds twice over.</returns>
    public static long Together(IReadOnlyList<ServerProcess> processes) => processes.Count switch
    {
        0 => 0,
        1 => processes[0].Memory,
        _ when processes.All(process => process.Own >= 0) =>
            processes.Sum(process => process.Own) + processes.Max(process => process.Shared),
        _ => processes.Sum(process => process.Memory),
    };
}
