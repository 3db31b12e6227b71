using System.Text.Json;
using Welradex.Licensing;

namespace Sms.Licensing;

/// <summary>
/// SMS's settings on the shared licensing library: the product a license is
/// bound to, the fingerprint version, the file format, how the license server
/// is addressed, and what its answers mean to a reader.
/// </summary>
public static class SmsLicensing
{
    /// <summary>The product a license is bound to.</summary>
    public const string Product = "sms";

    /// <summary>The fingerprint scheme version.</summary>
    public const string FingerprintVersion = "sms-fp-v1";

    /// <summary>This machine's identity.</summary>
    public static IMachineIdentitySource ReadMachine() => SystemMachineIdentity.Read();

    /// <summary>A client pointed at the license server, everything it sends identified as SMS.</summary>
    public static LicenseClient Client() => new(Product, "SMS/" + Version);

    /// <summary>What the server is told about a computer.</summary>
    public static ActivationDetails Details(string? machineName) => new(
        machineName is { Length: > 0 } ? machineName! : Environment.MachineName,
        null,
        ActivationDetails.ThisEdition,
        Version);

    // ---------------------------------------------------------- what a license means here

    /// <summary>
    /// Checks a stored license: signed by the server, for SMS, and valid at
    /// <paramref name="now"/> (see <see cref="LicenseBlob.TryVerify"/>).
    /// </summary>
    public static bool TryVerify(string blobJson, string machineFingerprint, DateTimeOffset now, out LicensePayload payload, out string reason)
    {
        // The payload must be assigned on every path; callers may read it only when the method
        // returns true.
        payload = default!;
        // The false passed here is handed to the shared verifier; this code shows no more about
        // what it does.
        if (!LicenseBlob.TryVerify(blobJson, Product, false, machineFingerprint, now, out var signed, out reason))
            return false;

        // Entitlements are worked out from the signed features here, so a tampered feature list
        // fails the signature check before any limit is read.
        payload = new LicensePayload(
            signed.LicenseId, signed.ActivationId, signed.Tier, signed.Expiry, signed.LicenseExpiresAt,
            SmsEntitlements.FromFeatures(signed.Tier, signed.Features), signed.IssuedAt, signed.MachineFingerprint,
            signed.Licensee, signed.UpdatesUntil);
        return true;
    }

    /// <summary>
    /// Why a license is not in force, in words for the person reading it.
    /// Reasons without a wording here are returned as they are.
    /// </summary>
    public static string Explain(this AppLicense license)
    {
        // An "updates_ended" reason with no UpdatesUntil date skips the first case and falls
        // through to the raw code.
        string basic = license.Reason switch
        {
            "updates_ended" when license.Outdated is { UpdatesUntil: { } to } =>
                $"its updates ended on {to:yyyy-MM-dd}, and this version was made after ({Release.BuildDay(Version):yyyy-MM-dd}). "
                + "It runs every version made up to that day: get the last one from the license portal, "
                + "or extend its software assurance there",
            "expired" => "it has run out and could not be renewed",
            "wrong_machine" => "it is another computer's",
            "wrong_product" => "it is another product's",
            "bad_signature" or "unreadable" => "it cannot be read",
            null => "",
            _ => license.Reason!,
        };
        // An empty string means there is no reason to explain; callers append this text as it is.
        return basic;
    }

    /// <summary>
    /// Returns null for codes with no advice, and callers show nothing extra. These are server
    /// error codes, not AppLicense reasons.
    /// </summary>
    public static string? Advice(string code) => code switch
    {
        "seats_exhausted" =>
            """
            Every computer that license covers is in use. Deactivate it on one of them (Help, About), or release it in the license portal, first.
            """,
        "license_not_found" =>
            "Check the e-mail address and the license key: they have to belong together, and the key has to be an SMS license's (it starts with SMS-).",
        "license_inactive" =>
            "That license has been canceled or has expired. Renew it in the license portal.",
        "rate_limited" =>
            "Too many attempts from here. Wait a while, then try again.",
        "network" =>
            "This computer needs to reach https://license.vendor.example (port 443). Check the connection and any proxy.",
        _ => null,
    };

    /// <summary>The license file's container magic and blob format.</summary>
    public static readonly LicenseFileFormat FileFormat = new("SLIC1", "sms-license-v1");

    /// <summary>The release, read off the assembly.</summary>
    public static string Version { get; } = Release.VersionOf(typeof(SmsLicensing).Assembly);
}
