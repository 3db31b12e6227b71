namespace Remote.Link.Client;

/// <summary>A rendezvous point, as the gateway names one.</summary>
public sealed record OpenedSession(
    string Session,
    string RelaySecret,
    string HostId,
    string HostName,
    byte[] HostKey,
    string Ticket,
    string Signature);

/// <summary>A host as the gateway knows it.</summary>
public sealed record GatewayHost(
    string Id,
    string Name,
    string Group,
    bool Online,
    string Os,
    string User,
    string Key,
    IReadOnlyList<string> Rights,
    bool Unattended);

/// <summary>A signed-in user, as the gateway hands it back.</summary>
public sealed record GatewaySignIn(
    string Token,
    string Username,
    string Name,
    string Role);
