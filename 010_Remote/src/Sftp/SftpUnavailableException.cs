using Remote.Ssh;

namespace Remote.Sftp;

/// <summary>
/// A request that failed (transport or timeout) but did not name a status from the peer.
/// </summary>
public sealed class SftpUnavailableException(string message) : SshException(message);
