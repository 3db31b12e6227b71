namespace Remote.App;

/// <summary>What was typed into the Properties dialog. An empty <c>Owner</c> or <c>Group</c> means "leave it alone".</summary>
internal sealed record PropertyChanges(
    uint Set,
    uint Clear,
    bool ModeRecursive,
    string Owner,
    string Group,
    bool OwnerRecursive)
{
    /// <summary>
    /// The recursive flags alone do not count as a change. Some mode bits or a name are needed.
    /// </summary>
    public bool Any => (Set | Clear) != 0 || Owner.Length > 0 || Group.Length > 0;
}
