namespace Remote.Updating;

/// <summary>How an update ended.</summary>
public enum UpdateStep
{
    /// <summary>There was nothing to install.</summary>
    Nothing,
    /// <summary>The new version was put in place.</summary>
    Installed,
    /// <summary>It could not be.</summary>
    Failed,
    /// <summary>
    /// It was not done, because this copy may not write where it is.
    /// </summary>
    Refused,
}
