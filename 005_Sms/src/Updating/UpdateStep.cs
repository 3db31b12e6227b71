namespace Sms.Updating;

/// <summary>
/// The outcome of a check for an update.
/// </summary>
public enum UpdateStep
{
    /// <summary>
    /// No update was found, so nothing changed.
    /// </summary>
    Nothing,
    Installed,
    Failed,
    Refused
}
