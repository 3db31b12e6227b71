namespace Remote.Sessions;

using Ssh;

/// <summary>
/// Thrown when authentication fails.
/// </summary>
public sealed class SshAuthenticationException : SshException
{
    /// <summary>
    /// Message only; no inner exception is kept for the underlying failure.
    /// </summary>
    public SshAuthenticationException(string message) : base(message) { }
}
