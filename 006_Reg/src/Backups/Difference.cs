namespace Reg.Backups;

/// <summary>How one item in the backup now stands with respect to the registry.</summary>
public enum Difference
{
    /// <summary>
    /// The item is as the backup kept it.
    /// </summary>
    Same,
    /// <summary>The item is there, but not the same.</summary>
    Changed,
    /// <summary>It was in the backup, but is not there any more.</summary>
    Missing,
    /// <summary>It was not in the backup, but is there now.</summary>
    Added,
}
