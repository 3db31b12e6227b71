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
