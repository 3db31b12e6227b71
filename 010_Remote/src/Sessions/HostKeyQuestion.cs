namespace Remote.Sessions;

using System.Collections.Generic;
using Ssh;

/// <summary>
/// Asked by a consumer to decide on an unverified or changed host key,
/// replacing an interactive prompt. Carries the host, port, offered key,
/// its verification status and the keys already known for the host.
/// </summary>
public sealed record HostKeyQuestion(
    string Host, int Port, SshPublicKey Key, HostKeyStatus Status,
    IReadOnlyList<SshPublicKey> Known);
