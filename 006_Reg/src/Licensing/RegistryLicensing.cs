using System.Reflection;

using Reg.Explaining;

using Welradex.Licensing;

namespace Reg.Licensing;

/// <summary>
/// How Registry identifies itself and this computer to the license portal, and its words
/// for the reasons a license is turned away.
/// </summary>
public static class RegistryLicensing
{
    /// <summary>The name the portal knows Registry by, in the licenses it issues.</summary>
    public const string Product = "registry";

    /// <summary>
    /// The qualifier and version the fingerprint of this computer is built with.
    /// </summary>
    public const string FingerprintVersion = "registry-fp-v1";

    /// <summary>This computer, as the fingerprint is built from
    /// (<see cref="SystemMachineIdentity.Read"/>).</summary>
    public static IMachineIdentitySource ReadMachine() => SystemMachineIdentity.Read(false);

    /// <summary>The <see cref="LicenseClient"/> for this product: the portal's product name and
    /// this program's User-Agent.</summary>
    public static LicenseClient Client() => new LicenseClient(Product, "Registry/" + Version);

    /// <summary>What this computer says about itself when it activates
    /// (<see cref="ActivationDetails"/>): <paramref name="machineName"/> when given, else this
    /// computer's name; this edition; the build that asked.</summary>
    public static ActivationDetails Details(string machineName) => new(
        machineName is { Length: > 0 } name ? name : Environment.MachineName,
        null, ActivationDetails.ThisEdition, Version);

    /// <summary>Verifies a blob against Registry's product name, this computer's fingerprint,
    /// and the clock, and reads its entitlements.</summary>
    public static bool TryVerify(string blobJson, string machineFingerprint, DateTimeOffset now, out LicensePayload? payload, out string? reason)
    {
        // Cleared first so that every failing path leaves the out value null, whatever the inner
        // verify wrote before it said no.
        payload = null;
        if (!LicenseBlob.TryVerify(blobJson, Product, false, machineFingerprint, now, out SignedLicense? signed, out reason))
            return false;
        // The signature, product, fingerprint and clock have all passed once this line is reached,
        // so the non-null assertion on signed holds. The entitlements come from the signed tier
        // and features, never from the portal's reply.
        payload = new LicensePayload(signed!.LicenseId, signed.ActivationId, signed.Tier, signed.Expiry,
            signed.LicenseExpiresAt, RegistryEntitlements.FromFeatures(signed.Tier, signed.Features),
            signed.IssuedAt, signed.MachineFingerprint, signed.Licensee, signed.UpdatesUntil);
        return true;
    }

    /// <summary>The version this Registry is (<see cref="Release.VersionOf"/>).</summary>
    public static string Version
    {
        // Read once, when the type is first used. The version is fixed for the life of the
        // process, and the User-Agent, the activation details and the updates check all share it.
        get;
    } = Release.VersionOf(typeof(RegistryLicensing).Assembly);

    /// <summary>The license file's format — Registry's magic and Registry's own identity version.</summary>
    public static readonly LicenseFileFormat FileFormat = new("RGLC1", "registry-license-v1");

    /// <summary>Registry's words for why a license was turned away
    /// (<see cref="AppLicense.Reason"/>).</summary>
    public static string Explain(AppLicense license) => license.Reason switch
    {
        "updates_ended" when (license.Outdated?.UpdatesUntil) is { } until =>
            $"its updates ended on {until:yyyy-MM-dd}, and this version was made after " +
            $"({Release.BuildDay(Version):yyyy-MM-dd}). It runs every version made up to that day: " +
            "get the last one from the license portal, or extend its software assurance there",
        "expired" => "it has run out and could not be renewed",
        "wrong_machine" => "it is another computer's",
        "wrong_product" => "it is another product's",
        "bad_signature" or "unreadable" => "it cannot be read",
        { } reason => reason,
        _ => "",
    };

    /// <summary>
    /// The next step for a <c>reason</c> the portal gave back. Null for a code that has none.
    /// </summary>
    public static string? Advice(string? code) => code switch
    {
        "seats_exhausted" => "Every computer that license covers is in use. " +
            "Deactivate it on one of them (Help, About), or release it in the license portal, first.",
        "license_not_found" => "Check the e-mail address and the license key: they have to belong " +
            "together, and the key has to be a Registry license's (it starts with REG-).",
        "license_inactive" => "That license has been canceled or has expired. Renew it in the license portal.",
        "rate_limited" => "Too many attempts from here. Wait a while, then try again.",
        "network" => "This computer needs to reach https://license.portal.example (port 443). " +
            "Check the connection and any proxy.",
        _ => null,
    };
}

/// <summary>A verified license: what it entitles and since when. Only produced when the
/// signature checks out (<see cref="RegistryLicensing.TryVerify"/>).</summary>
public sealed record LicensePayload(long LicenseId, long ActivationId, string Tier, DateTimeOffset Expiry,
    DateTimeOffset? LicenseExpiresAt, RegistryEntitlements Entitlements, DateTimeOffset IssuedAt, string MachineFingerprint,
    string? Licensee = null, DateTimeOffset? UpdatesUntil = null);

/// <summary>
/// The license state of this computer: a stored blob that verifies against this product,
/// this computer's fingerprint, and the clock, and whose updates cover this build.
/// </summary>
public sealed class AppLicense
{
    /// <summary>
    /// Outdated is set only for updates_ended. In every other case it is left null, and Payload and
    /// Outdated are never both set.
    /// </summary>
    private AppLicense(string fingerprint, string rawFingerprint, int componentCount, StoredLicense? stored, LicensePayload? payload, string? reason, LicensePayload? outdated = null)
    {
        Fingerprint = fingerprint;
        RawFingerprint = rawFingerprint;
        ComponentCount = componentCount;
        Stored = stored;
        Payload = payload;
        Reason = reason;
        Outdated = outdated;
    }

    /// <summary>This computer's fingerprint in its hashed form.</summary>
    public string Fingerprint { get; }
    /// <summary>The normalized identity behind <see cref="Fingerprint"/>.</summary>
    internal string RawFingerprint { get; }
    /// <summary>How many independent signals back this computer's identity.</summary>
    public int ComponentCount { get; }
    /// <summary>
    /// Whether at least two signals back this computer's identity, as an activation needs.
    /// </summary>
    public bool CanActivate => ComponentCount >= 2;
    /// <summary>
    /// The stored file as read back, present even when its blob failed to verify. That is why
    /// Licensed can be true while Valid is false.
    /// </summary>
    public StoredLicense? Stored { get; }
    public LicensePayload? Payload { get; }
    /// <summary>
    /// Why there are no entitlements (<c>wrong_machine</c>, <c>expired</c>, …); null while there are.
    /// </summary>
    public string? Reason { get; }
    /// <summary>
    /// The verified license whose updates ended before this build, kept so the window can say
    /// when. Null for every other reason.
    /// </summary>
    public LicensePayload? Outdated { get; }
    /// <summary>Whatever verified license there is — in force or outdated.</summary>
    public LicensePayload? Signed => Payload ?? Outdated;
    /// <summary>
    /// Whether any license has been saved here at all.
    /// </summary>
    public bool Licensed => Stored is not null;
    /// <summary>
    /// The download key stored with the license, if any.
    /// </summary>
    public string? DownloadKey => Stored?.DownloadKey;
    /// <summary>
    /// True only for a license that verified and whose updates cover this build. A license kept in
    /// Outdated does not count.
    /// </summary>
    public bool Valid => Payload is not null;

    /// <summary>What this computer may do — <see cref="RegistryEntitlements.Free"/> when no license
    /// is in force.</summary>
    public RegistryEntitlements Entitlements => Payload?.Entitlements ?? RegistryEntitlements.Free;

    /// <summary>Reads and verifies the stored license against this computer and the clock, then checks
    /// that its updates cover <paramref name="buildVersion"/> ?? <see cref="RegistryLicensing.Version"/>;
    /// a license whose updates ended before that fails with <c>updates_ended</c>.</summary>
    public static AppLicense Load(string directory, IMachineIdentitySource identity, DateTimeOffset now, string? buildVersion = null)
    {
        // The raw string is what the license file is bound to. Its hash is what the signed blob
        // must name. Both are built from the same identity and fingerprint version, so changing
        // FingerprintVersion orphans every stored license and activation.
        string raw = MachineFingerprint.RawString(identity, RegistryLicensing.FingerprintVersion);
        string fingerprint = MachineFingerprint.Hash(raw);
        int components = MachineFingerprint.ComponentCount(identity);
        // A missing, unreadable or mismatched file gives null together with a reason. The result
        // then carries that reason with no stored license.
        StoredLicense? stored = LicenseFile.TryRead(LicenseFile.PathIn(directory), RegistryLicensing.FileFormat, raw, out string reason);
        if (stored is null)
            return new AppLicense(fingerprint, raw, components, null, null, reason);
        if (!RegistryLicensing.TryVerify(stored.BlobJson, fingerprint, now, out LicensePayload? payload, out string? signReason))
            return new AppLicense(fingerprint, raw, components, stored, null, signReason); // unsigned/forged/wrong product/other computer

        // The build to check defaults to this program's own version. Passing another version lets
        // the same stored license be judged against a different build.
        return InForce(fingerprint, raw, components, stored, payload!, buildVersion ?? RegistryLicensing.Version);
    }

    // A verified license's word on what this computer now runs: the signature is
    // never in question here — only whether this build is one its updates covered.
    private static AppLicense InForce(string fingerprint, string raw, int components, StoredLicense stored,
        LicensePayload payload, string buildVersion) => Release.Covers(buildVersion, payload.UpdatesUntil)
        ? new AppLicense(fingerprint, raw, components, stored, payload, null)
        : new AppLicense(fingerprint, raw, components, stored, null, "updates_ended", payload);

    /// <summary>
    /// Verifies exactly what the portal answered (it must match this computer) and only
    /// then writes it over any previous license — so a refresh never destroys the
    /// activation it was getting when it failed.
    /// </summary>
    public AppLicense Save(string directory, string server, LicenseReply response, DateTimeOffset now)
    {
        // The reply is checked against this computer's fingerprint before anything touches disk. A
        // reply that is bad or was meant for another computer throws, and the old file stays as it
        // was.
        if (!RegistryLicensing.TryVerify(response.BlobJson, Fingerprint, now, out LicensePayload? payload, out string? reason))
        {
            throw new LicenseException("invalid_request",
                $"The license {server} returned could not be verified ({reason}).");
        }

        // An activation id of 0 in the reply falls back to the one inside the signed blob. A reply
        // without a secret keeps the stored secret and its Extra. A reply with a new secret drops
        // the old Extra, because that belonged to the old secret.
        StoredLicense toStore = new StoredLicense(
            server,
            response.BlobJson,
            response.ActivationId != 0 ? response.ActivationId : payload!.ActivationId,
            response.ActivationSecret ?? Stored?.ActivationSecret ?? "",
            now,
            response.ActivationSecret is null ? Stored?.Extra : null
        ).WithDownloadKey(response.DownloadKey);
        Directory.CreateDirectory(directory);
        // The file is bound to the raw fingerprint, the same string Load uses to read it back.
        LicenseFile.Write(LicenseFile.PathIn(directory), RegistryLicensing.FileFormat, RawFingerprint, toStore);
        // Saved and in force are separate questions. A freshly saved license can still come back
        // as updates_ended when it does not cover this build.
        return InForce(Fingerprint, RawFingerprint, ComponentCount, toStore, payload!, RegistryLicensing.Version);
    }

    /// <summary>Removes this computer's license and its check state. Returns whether there was a
    /// license file to remove.</summary>
    public static bool Remove(string directory)
    {
        // The check state goes first, so it is gone even when there is no license file and the
        // method returns false.
        LicenseCheckState.Delete(directory); // back to first launch: no outstanding mail to ask about
        return LicenseFile.Delete(LicenseFile.PathIn(directory));
    }
}

/// <summary>
/// Registry's license agreement: the embedded <see cref="LegalText"/>, hosted at
/// <see cref="Url"/>, and the record of its acceptance (<see cref="PathIn"/>).
/// <see cref="IsAccepted"/> asks the text whether the recorded version is accepted.
/// </summary>
public static class LicenseAgreement
{
    /// <summary>Where the agreement is published.</summary>
    public const string Url = "https://portal.example/legal/registry";

    /// <summary>
    /// The agreement's text, read from the embedded resource once per process.
    /// </summary>
    public static LegalText Text => TextOnce.Value;

    /// <summary>The third-party notices this build carries, read from the embedded resource once.</summary>
    public static LegalText ThirdParty => ThirdPartyOnce.Value;

    /// <summary>Where the acceptance is recorded in <paramref name="directory"/>.</summary>
    public static string PathIn(string directory) => Path.Combine(directory, "license-agreement.json");

    /// <summary>The acceptance recorded for <paramref name="directory"/>, or null.</summary>
    public static AgreementAcceptance? Accepted(string directory) => AgreementRecord.Read(PathIn(directory));

    /// <summary>
    /// Whether the acceptance recorded in <paramref name="directory"/> is accepted by this text.
    /// </summary>
    public static bool IsAccepted(string directory) => Text.IsAcceptedBy(Accepted(directory)?.Version);

    /// <summary>Records that this version of the agreement has been accepted.</summary>
    public static AgreementAcceptance Accept(string directory, string by, string how, DateTimeOffset now)
    {
        Directory.CreateDirectory(directory);
        // Records the version of the text embedded in this build. A later build with a different
        // text decides through IsAcceptedBy whether that record still counts.
        return AgreementRecord.Write(PathIn(directory), Text, by: by, how, now);
    }

    /// <summary>
    /// Lazy, so the resource is read on first use and at most once per process, even when several
    /// threads ask at the same time.
    /// </summary>
    private static readonly Lazy<LegalText> TextOnce = new(() => LegalText.FromResource(
        typeof(LicenseAgreement).Assembly,
        "Reg.legal.registry.md"));

    private static readonly Lazy<LegalText> ThirdPartyOnce = new(() => LegalText.FromResource(
        typeof(LicenseAgreement).Assembly,
        "Reg.legal.third-party.md"));
}
