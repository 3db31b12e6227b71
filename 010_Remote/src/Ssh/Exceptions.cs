namespace Remote.Ssh;

/// <summary>A problem of the SSH kind.</summary>
public class SshException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>The other side sent something that breaks the protocol's rules.</summary>
public sealed class SshProtocolException(string message) : SshException(message);

/// <summary>The session has ended.</summary>
public sealed class SshDisconnectedException(string message, uint? reasonCode = null, Exception? inner = null)
	: SshException(message, inner)
{
	/// <summary>The numeric disconnect reason, when the farewell gave one.</summary>
	public uint? ReasonCode { get; } = reasonCode;
}

/// <summary>The two sides have no algorithm of one kind in common.</summary>
public sealed class SshNegotiationException(string what, string[] serverOffers)
	: SshException($"The server and this program have no {what} in common. The server offers: {(serverOffers.Length == 0 ? "nothing" : string.Join(", ", serverOffers))}.")
{
	/// <summary>What could not be agreed: "cipher", "MAC" and so on.</summary>
	public string What { get; } = what;

	/// <summary>The server's own list for it.</summary>
	public IReadOnlyList<string> ServerOffers { get; } = serverOffers;
}
