using Welradex.Licensing;

namespace Remote.Licensing;

/// <summary>What the server signs into a Remote license: the plan name and the features:
/// <c>servers.unlimited</c>, <c>servers=N</c>, <c>tunnels.unlimited</c>,
/// <c>tunnels=N</c>. The SDK's <see cref="SignedLicense"/> keeps the features themselves.</summary>
public sealed record LicensePayload(
    long LicenseId,
    long ActivationId,
    string Tier,
    DateTimeOffset Expiry,
    DateTimeOffset? LicenseExpiresAt,
    // What the license unlocks. The server signs the tier, so this is read from it: a file
    // edited to say Enterprise stays Free.
    RemoteEntitlements Entitlements,
    DateTimeOffset IssuedAt,
    string MachineFingerprint,
    string? Licensee = null,
    // The newest build the license carries updates for, signed like everything else. A build
    // newer than this says: renew or extend software assurance, and, until you do, versions
    // made up to then keep working.
    DateTimeOffset? UpdatesUntil = null);

/// <summary>One license, for a product: its server address, its format, how its features are
/// read, and how version gating works. The agreement is separate: <see cref="LicenseAgreement"/>.</summary>
public static class RemoteLicensing
{
    /// <summary>
    /// The product name every signed blob must carry. TryVerify passes it, so a license issued for
    /// another product fails with a reason of its own.
    /// </summary>
    public const string Product = "remote";
    /// <summary>
    /// Mixed into the raw fingerprint string before hashing. Changing it changes every computer's
    /// fingerprint, and licenses already stored stop matching.
    /// </summary>
    public const string FingerprintVersion = "remote-fp-v1";

    /// <summary>The wording every Welradex product's license file shares.</summary>
    public static readonly LicenseFileFormat FileFormat = new("RLIC1", "remote-license-v1");

    /// <summary>This build's version, what update assurance is measured against.</summary>
    public static string Version { get; } = Release.VersionOf(typeof(RemoteLicensing).Assembly);

    /// <summary>The computer, or <c>null</c> when there is not enough to identify it by. That
    /// case does not unlock a paid license: <see cref="AppLicense.CanActivate"/> says the same
    /// thing from the count.</summary>
    public static IMachineIdentitySource? ReadMachine() => SystemMachineIdentity.Read(false);

    /// <summary>
    /// The user agent is "Remote/" plus this build's version, so requests show which build sent
    /// them.
    /// </summary>
    public static LicenseClient Client() => new(Product, "Remote/" + Version);

    /// <summary>The computer's name under a chosen name, and this build's version: what the
    /// license portal shows a computer by.</summary>
    public static ActivationDetails Details(string? machineName) => new(
        string.IsNullOrEmpty(machineName) ? Environment.MachineName : machineName,
        Note: null,
        Edition: ActivationDetails.ThisEdition,
        Version: Version);

    /// <summary>
    /// Returns true only with a payload set. Trial licenses are never accepted here, because
    /// isTrial is always false.
    /// </summary>
    public static bool TryVerify(
        string blobJson,
        string machineFingerprint,
        DateTimeOffset now,
        out LicensePayload? payload,
        out string reason)
    {
        // Set before the check so that every false return leaves payload null.
        payload = null;
        if (!LicenseBlob.TryVerify(blobJson, Product, isTrial: false, machineFingerprint, now, out var signed, out reason))
            return false;
        // Entitlements come from the signed tier and features, never from anything unsigned.
        payload = new LicensePayload(signed.LicenseId, signed.ActivationId, signed.Tier, signed.Expiry,
            signed.LicenseExpiresAt, RemoteEntitlements.FromFeatures(signed.Tier, signed.Features),
            signed.IssuedAt, signed.MachineFingerprint, signed.Licensee, signed.UpdatesUntil);
        return true;
    }

    /// <summary>What to tell the person, beyond the reason's name.</summary>
    public static string Explain(AppLicense license) => license.Reason switch
    {
        "updates_ended" => license.Outdated is { UpdatesUntil: { } until }
            ? $"its updates ended on {until:yyyy-MM-dd}, and this version was made after " +
              $"({Release.BuildDay(Version):yyyy-MM-dd}). " +
              $"It runs every version made up to that day: get the last one from the license " +
              $"portal, or extend its software assurance there"
            : license.Reason,
        "expired" => "it has run out and could not be renewed",
        "wrong_machine" => "it is another computer's",
        "wrong_product" => "it is another product's",
        "bad_signature" or "unreadable" => "it cannot be read",
        _ => license.Reason ?? ""
    };

    /// <summary>The advice that goes with a refusal from the server: what the person can do
    /// about it, rather than what went wrong.</summary>
    public static string? Advice(string code) => code switch
    {
        "seats_exhausted" => "Every computer that license covers is in use. Deactivate it on one " +
                             "of them (Help, License), or release it in the license portal, first.",
        "license_not_found" => "Check the e-mail address and the license key: they have to belong " +
                               "together, and the key has to be a Remote license's (it starts with REM-).",
        "license_inactive" => "That license has been canceled or has expired. Renew it in the license portal.",
        "rate_limited" => "Too many attempts from here. Wait a while, then try again.",
        "network" => "This computer needs to reach https://license.welradex.com (port 443). " +
                     "Check the connection and any proxy.",
        _ => null
    };
}

/// <summary>The license this computer holds and whether it checks out, the same way every
/// time.</summary>
public sealed class AppLicense
{
    /// <summary>
    /// Exactly one of payload and outdated is set when a stored license verified. Both are null
    /// when it was missing or failed.
    /// </summary>
    private AppLicense(string fingerprint, string rawFingerprint, int componentCount,
        StoredLicense? stored, LicensePayload? payload, string? reason, LicensePayload? outdated = null)
    {
        Fingerprint = fingerprint;
        RawFingerprint = rawFingerprint;
        ComponentCount = componentCount;
        Stored = stored;
        Payload = payload;
        Reason = reason;
        Outdated = outdated;
    }

    public string Fingerprint { get; }
    internal string RawFingerprint { get; }
    public int ComponentCount { get; }

    /// <summary>Whether this computer has enough to be licensed by: at least two sources.</summary>
    public bool CanActivate => ComponentCount >= 2;
    public StoredLicense? Stored { get; }
    public LicensePayload? Payload { get; }
    public string? Reason { get; }

    /// <summary>The license in hand when its updates have run out: signed and current, but
    /// not in force for this build.</summary>
    public LicensePayload? Outdated { get; }

    /// <summary>What the license (or what ran out of it) is signed: its name, seats, updates.</summary>
    public LicensePayload? Signed => Payload ?? Outdated;

    /// <summary>
    /// Licensed means a file was read. Valid means it also verified and covers this build, so
    /// Licensed can be true while Valid is false.
    /// </summary>
    public bool Licensed => Stored is not null;
    public string? DownloadKey => Stored?.DownloadKey;

    public bool Valid => Payload is not null;
    public RemoteEntitlements Entitlements => Payload?.Entitlements ?? RemoteEntitlements.Free;

    /// <summary>Verifies the stored license for this computer. A license for another
    /// computer is ignored, so a copy made on one machine does not unlock another; one whose
    /// updates have run out is signed and current and not in force, which is a reason of its
    /// own rather than a bad signature.</summary>
    public static AppLicense Load(
        string directory, IMachineIdentitySource identity, DateTimeOffset now, string? buildVersion = null)
    {
        // The raw string unlocks the stored file and its hash is what the signature binds. Both
        // must come from the same identity and FingerprintVersion.
        var raw = MachineFingerprint.RawString(identity, RemoteLicensing.FingerprintVersion);
        var fingerprint = MachineFingerprint.Hash(raw);
        var components = MachineFingerprint.ComponentCount(identity);

        // When the file cannot be read, reason holds why and nothing else is checked.
        var stored = LicenseFile.TryRead(LicenseFile.PathIn(directory), RemoteLicensing.FileFormat, raw, out var reason);
        if (stored is null)
            return new AppLicense(fingerprint, raw, components, null, null, reason, null);

        // The stored license is re-checked against this computer, in full.
        LicensePayload? payload;
        // The signature, product, machine and time are checked again on every load, not trusted
        // from the file.
        if (!RemoteLicensing.TryVerify(stored.BlobJson, fingerprint, now, out payload, out reason))
            return new AppLicense(fingerprint, raw, components, stored, null, reason, null);

        // Safe to assert non-null: TryVerify returned true, which always sets payload.
        return InForce(fingerprint, raw, components, stored, payload!,
            buildVersion ?? RemoteLicensing.Version);
    }

    private static AppLicense InForce(string fingerprint, string raw, int components,
        StoredLicense stored, LicensePayload payload, string buildVersion)
    {
        // A license that verifies but predates this build is kept as Outdated, with reason
        // "updates_ended", so Explain can name the cut-off day.
        if (!Release.Covers(buildVersion, payload.UpdatesUntil))
            return new AppLicense(fingerprint, raw, components, stored, null,
                "updates_ended", payload);
        return new AppLicense(fingerprint, raw, components, stored, payload, null);
    }

    /// <summary>Keeps a license the server returned, and returns what it amounts to, proven
    /// against this computer before anything is written.</summary>
    /// <param name="server">Where the answer came from, kept with the license.</param>
    public AppLicense Save(string directory, string server, LicenseReply response, DateTimeOffset now)
    {
        // Nothing is written unless the reply verifies against this computer, so a bad reply never
        // overwrites a working license.
        if (!RemoteLicensing.TryVerify(response.BlobJson, Fingerprint, now, out var payload, out var reason) || payload is null)
            throw new LicenseException("invalid_request", $"The license {server} returned could not be verified ({reason}).");

        // An activation id of 0 in the reply falls back to the signed one. A missing secret falls
        // back to the one stored before, then to "".
        var stored = new StoredLicense(
            server,
            response.BlobJson,
            response.ActivationId != 0 ? response.ActivationId : payload.ActivationId,
            response.ActivationSecret ?? Stored?.ActivationSecret ?? "",
            now,
            // A refresh that carries no secret keeps what the last one for this computer
            // recorded, rather than forgetting it.
            response.ActivationSecret is null ? Stored?.Extra : null)
            .WithDownloadKey(response.DownloadKey);

        // The directory may not exist on first activation, and the write needs it.
        Directory.CreateDirectory(directory);
        LicenseFile.Write(LicenseFile.PathIn(directory), RemoteLicensing.FileFormat, RawFingerprint, stored);
        // Gated against this build's version, unlike Load, which accepts a buildVersion to check
        // against.
        return InForce(Fingerprint, RawFingerprint, ComponentCount, stored, payload,
            RemoteLicensing.Version);
    }

    /// <summary>Removes this computer's license.</summary>
    public static bool Remove(string directory)
    {
        // The check state goes first. The return value reports only whether the license file was
        // deleted.
        LicenseCheckState.Delete(directory);
        return LicenseFile.Delete(LicenseFile.PathIn(directory));
    }
}
