namespace Remote.Ssh;

/// <summary>Everything a caller may say about the connection it wants.</summary>
public sealed record SshConnectionOptions
{
	/// <summary>The algorithms offered.</summary>
	public SshAlgorithms Algorithms { get; init; } = SshAlgorithms.Default;

	/// <summary>The client's version banner.</summary>
	public string SoftwareVersion { get; init; } = "WelradexRemote";

	/// <summary>The host's key, before any authentication is sent, so a caller can check it against
	/// something it already trusts. Reject it by throwing.</summary>
	public Func<SshPublicKey, CancellationToken, ValueTask>? HostKeyVerifier { get; init; }
}

/// <summary>The outcome of one attempt.</summary>
public sealed record SshAuthResult(
	bool Success,
	bool PartialSuccess,
	IReadOnlyList<string> Methods,
	string? Message = null);

/// <summary>One of the questions keyboard-interactive authentication asks.</summary>
public sealed record SshPrompt(string Text, bool Echo);
