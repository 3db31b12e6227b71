namespace Sms.Updating;

/// <summary>What an update came to: its step, the version it is about (when one is known) and what to say.</summary>
public sealed record UpdateNotice(UpdateStep Step, string? Version, string Message);
