namespace ValroVel.Server.Licensing;

/// <summary>The CLIC1 payload: what this server may be and for how long.</summary>
internal sealed record LicensePayload(
    long LicenseId,
    long ActivationId,
    string Tier,
    int Agents,
    DateTimeOffset Expiry,
    DateTimeOffset? LicenseExpiresAt,
    LicenseEntitlements Entitlements,
    DateTimeOffset IssuedAt,
    string MachineFingerprint,
    string? Licensee = null);
