using System.Security.Cryptography;

namespace Remote.Ssh;

/// <summary>The outcome of checking a host key, with the keys already known for the host.</summary>
public sealed record HostKeyCheck(HostKeyStatus Status, IReadOnlyList<SshPublicKey> Known);
