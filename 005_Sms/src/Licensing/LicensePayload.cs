namespace Sms.Licensing;

/// <summary>
/// What a valid SMS license states - the content of a verified license blob,
/// with every date on the signed file.
/// </summary>
public sealed record LicensePayload(
    long LicenseId,
    long ActivationId,
    string Tier,
    DateTimeOffset Expiry,
    DateTimeOffset? LicenseExpiresAt,
    SmsEntitlements Entitlements,
    DateTimeOffset IssuedAt,
    string MachineFingerprint,
    string? Licensee = null,
    DateTimeOffset? UpdatesUntil = null);
