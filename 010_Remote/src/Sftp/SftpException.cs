using Remote.Ssh;

namespace Remote.Sftp;

/// <summary>
/// A request the server answered with a failure status.
/// </summary>
public sealed class SftpException(SftpStatus status, string message) : SshException(message)
{
    /// <summary>
    /// The failure status the server reported.
    /// </summary>
    public SftpStatus Status { get; } = status;
}
