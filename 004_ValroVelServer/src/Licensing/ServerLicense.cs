using Welradex.Licensing;

namespace ValroVel.Server.Licensing;

/// The license this server is held under.
///
/// A server runs on the license it was activated with; while it is activated it checks that license, and when the license server refuses it, it drops to the free license until it is activated again. A valid stored license wins; without one the server still runs, on the free entitlements. The fingerprint is always computed, so an administrator can see which license to create for the activation.
internal sealed class ServerLicense
{
    /// <summary>
    /// Part of the raw fingerprint: changing it changes both the hash and the string the file is
    /// read with, so every existing license file and activation would stop matching.
    /// </summary>
    private const string Purpose = "chat-fp-v1";

    private ServerLicense(string fingerprint, string rawFingerprint, int componentCount, StoredLicense? stored, LicensePayload? payload, string reason)
    {
        Fingerprint = fingerprint;
        RawFingerprint = rawFingerprint;
        ComponentCount = componentCount;
        Stored = stored;
        Payload = payload;
        Reason = reason;
    }

    /// The hash of the machine's fingerprint, as the license server minted the license.
    public string Fingerprint { get; }
    /// The fingerprint string the hash is of; the license file is read and written with it.
    public string RawFingerprint { get; }
    /// How many of the five machine identifiers could be read. Below two a fingerprint is refused.
    public int ComponentCount { get; }
    /// The stored activation, whether or not it still verifies. Null when no license is stored.
    public StoredLicense? Stored { get; }
    /// The verified payload behind this server's license, or null for the free license.
    public LicensePayload? Payload { get; }
    /// Why the stored license could not be used: the server still starts, on the free license.
    public string? Reason { get; }
    /// Whether a license is stored. A server without one contacts nothing.
    public bool Licensed => Stored is not null;
    /// <summary>
    /// Two of the five identifiers is the least a fingerprint can be built from; the activation
    /// paths check this before contacting the server.
    /// </summary>
    public bool CanActivate => ComponentCount >= 2;
    /// True while a verified license is in force.
    public bool Valid => Payload is not null;
    /// The download key the license server sent, or null when none was kept.
    public string? DownloadKey => Stored?.DownloadKey;

    /// The license's entitlements, or the free tier's.
    public LicenseEntitlements Entitlements => Payload?.Entitlements ?? LicenseEntitlements.Free;

    /// A server with no license at all (the free tier).
    public static ServerLicense Unlicensed(IMachineIdentitySource identity)
    {
        var raw = MachineFingerprint.RawString(identity, Purpose);
        return new ServerLicense(MachineFingerprint.Hash(raw), raw, MachineFingerprint.ComponentCount(identity), stored: null, payload: null, "no_license");
    }

    /// The license stored in `directory`, or the server's own fingerprint with the reason when there is none.
    public static ServerLicense Load(string directory, IMachineIdentitySource identity, DateTimeOffset now)
    {
        var raw = MachineFingerprint.RawString(identity, Purpose);
        var fingerprint = MachineFingerprint.Hash(raw);
        var componentCount = MachineFingerprint.ComponentCount(identity);
        var stored = LicenseFile.TryRead(LicenseFile.PathIn(directory), ChatLicensing.FileFormat, raw, out var problem);
        // No file or an unreadable one: the reason comes from the reader, and Licensed is false.
        if (stored is null) return new ServerLicense(fingerprint, raw, componentCount, null, null, problem);
        // A stored license that fails to verify is kept as Stored with a null Payload, so the
        // activation can still be checked, renewed or deactivated.
        if (!ChatLicensing.TryVerify(stored.BlobJson, fingerprint, now, out var payload, out var refused))
            return new ServerLicense(fingerprint, raw, componentCount, stored, null, refused);
        return new ServerLicense(fingerprint, raw, componentCount, stored, payload, null);
    }

    /// Verifies and stores what a license server call gave back: the signed blob, the activation and its secret; the secret already stored is kept when the reply has none.
    public ServerLicense Save(string directory, string server, LicenseReply response, DateTimeOffset now)
    {
        // Checked against the fingerprint hash, while the file is written with the raw string it
        // is the hash of.
        if (!ChatLicensing.TryVerify(response.BlobJson, Fingerprint, now, out var payload, out var refused))
            throw new LicenseException("invalid_request", $"The license {server} returned could not be verified ({refused}).");

        var stored = new StoredLicense(
            server,
            response.BlobJson,
            response.ActivationId != 0 ? response.ActivationId : payload.ActivationId,
            response.ActivationSecret ?? Stored?.ActivationSecret ?? "",
            now,
            // the stored extras are carried over when the reply brought no new secret
            response.ActivationSecret is null ? Stored?.Extra : null
        ).WithDownloadKey(response.DownloadKey);

        // Written only after verification, so a reply that fails never replaces the file on disk.
        LicenseFile.Write(LicenseFile.PathIn(directory), ChatLicensing.FileFormat, RawFingerprint, stored);
        return new ServerLicense(Fingerprint, RawFingerprint, ComponentCount, stored, payload, null);
    }

    /// Forgets the stored license on this machine, and when the checks were made.
    public static bool Remove(string directory)
    {
        LicenseCheckState.Delete(directory);
        return LicenseFile.Delete(LicenseFile.PathIn(directory));
    }
}
