namespace Remote.Monitoring;

/// <summary>
/// What asking a service to start, stop or try again did: whether it was done, the
/// sentence to show about it in <see cref="Words"/>, and whether it was asked through
/// sudo (<see cref="ThroughSudo"/>).
/// </summary>
public sealed record ServiceOutcome(bool Done, string Words, bool ThroughSudo);
