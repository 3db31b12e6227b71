using System.Security.Cryptography;

namespace Remote.Ssh;

/// <summary>The outcome of checking a host key, with the keys already known for the host.</summary>
public sealed record HostKeyCheck(HostKeyStatus Status, IReadOnlyList<SshPublicKey> Known);

/// <summary>What known_hosts says of a key: not known, known, another key known for the host, or marked revoked.</summary>
public enum HostKeyStatus
{
    Unknown,
    Trusted,
    Changed,
    Revoked,
}
