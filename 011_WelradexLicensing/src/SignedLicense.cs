using System.Globalization;
using System.Text.Json;

namespace Welradex.Licensing;

public sealed record SignedLicense(long LicenseId, long ActivationId, string Product, string Tier, int Seats,
    DateTimeOffset Expiry, DateTimeOffset? LicenseExpiresAt, JsonElement Features,
    DateTimeOffset IssuedAt, string? MachineFingerprint, JsonElement Payload)
{
    /// Who the license is for, as the signed payload names it. Null when the
    /// payload carries no licensee.
    public string? Licensee => Payload.ValueKind == JsonValueKind.Object
        && Payload.TryGetProperty("licensee", out var licensee)
        && licensee.ValueKind == JsonValueKind.String
        && licensee.GetString() is { Length: > 0 } name
            ? name
            : null;

    /// Carried for information only, as the service says, so nothing of the
    /// guard reads it until enforcement is written to do something
    /// deliberate with it.
    public DateTimeOffset? UpdatesUntil => Payload.ValueKind == JsonValueKind.Object
        && Payload.TryGetProperty("updates_until", out var date)
        && date.ValueKind == JsonValueKind.String
        && DateTimeOffset.TryParse(date.GetString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
}
