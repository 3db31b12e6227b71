namespace Reg.Updating;

/// <summary>What is done with something in the registry.</summary>
public enum UpdateStep
{
    /// <summary>It is already as it should be.</summary>
    Nothing,
    /// <summary>It was added, changed or removed.</summary>
    Installed,
    /// <summary>It could not be.</summary>
    Failed,
    /// <summary>
    /// It was not done, because it was not allowed.
    /// </summary>
    Refused,
}
