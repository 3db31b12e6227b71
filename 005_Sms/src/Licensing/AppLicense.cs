using System;
using System.IO;
using Welradex.Licensing;
using Sms.Phones;

namespace Sms.Licensing;

/// <summary>
/// What this machine has found out about its license, kept as stored rather than as judged.
/// </summary>
public sealed class AppLicense
{
    /// <summary>
    /// Private so that every instance comes from Load, Save or InForce, which decide together
    /// whether Payload, Outdated and Reason are set.
    /// </summary>
    private AppLicense(
        string fingerprint,
        string rawFingerprint,
        int componentCount,
        StoredLicense? stored,
        LicensePayload? payload,
        string? reason,
        LicensePayload? outdated = null)
    {
        Fingerprint = fingerprint;
        RawFingerprint = rawFingerprint;
        ComponentCount = componentCount;
        Stored = stored;
        Payload = payload;
        Reason = reason;
        Outdated = outdated;
    }

    /// <summary>The hashed device identity, which is what the server matches.</summary>
    public string Fingerprint { get; }

    /// <summary>The readable form, held in the file beside the license.</summary>
    internal string RawFingerprint { get; }

    /// <summary>How many readings made it, which says how much to trust a match.</summary>
    public int ComponentCount { get; }

    /// <summary>Whether enough of this machine could be read to tie a license to it.</summary>
    public bool CanActivate => ComponentCount >= 2;

    /// <summary>What is locked with this device, seen but not yet proved good; absent otherwise.</summary>
    public StoredLicense? Stored { get; }

    /// <summary>The license that permits this run; absent without one that is intact and a match.</summary>
    public LicensePayload? Payload { get; }

    /// <summary>Why there is no license in force, when there is none.</summary>
    public string? Reason { get; }

    /// <summary>A license that verified but whose updates ended before this build.</summary>
    public LicensePayload? Outdated { get; }

    /// <summary>What the license in force allows, or the free allowance without one.</summary>
    public SmsEntitlements Entitlements => Payload?.Entitlements ?? SmsEntitlements.Free;

    /// <summary>Whether a license is stored for this machine, proved good or not.</summary>
    public bool Licensed => Stored is not null;

    /// <summary>The verified license, whether it is in force or outdated.</summary>
    public LicensePayload? Signed => Payload ?? Outdated;

    /// <summary>The download key kept with the stored license.</summary>
    public string? DownloadKey => Stored?.DownloadKey;

    /// <summary>Whether a license is in force on this run.</summary>
    public bool Valid => Payload is not null;

    /// <summary>
    /// Read the file this machine keeps, and verify what it contains against what this machine
    /// is.
    /// </summary>
    /// <remarks>
    /// <para>The fingerprint is read each time rather than taken from the file kept beside the
    /// license, so the license answers to what the machine is now.</para>
    /// </remarks>
    public static AppLicense Load(string directory, IMachineIdentitySource identity, DateTimeOffset now, string? buildVersion = null)
    {
        // The label passed here is part of the fingerprint, so changing it changes every hash and
        // no stored license matches any more.
        string raw = MachineFingerprint.RawString(identity, "sms-fp-v1");
        string fingerprint = MachineFingerprint.Hash(raw);
        int components = MachineFingerprint.ComponentCount(identity);
        // The readable fingerprint goes in as well, so the file is read against this machine as it
        // is now.
        StoredLicense? stored = LicenseFile.TryRead(
            LicenseFile.PathIn(directory), SmsLicensing.FileFormat, raw, out string? why);
        if (stored is null)
        {
            // With no readable file, only the reason from the read is kept, and Licensed and Valid
            // are both false.
            return new AppLicense(fingerprint, raw, components, null, null, why, null);
        }

        // A file that reads but fails verification stays as Stored, so Licensed is true while
        // Valid is false and Reason says why.
        if (!SmsLicensing.TryVerify(stored.BlobJson, fingerprint, now, out LicensePayload? payload, out string? refusal))
        {
            return new AppLicense(fingerprint, raw, components, stored, null, refusal, null);
        }

        // The payload is not null here, since TryVerify returned true; without a given build
        // version the one from SmsLicensing is used.
        return InForce(fingerprint, raw, components, stored, payload!, buildVersion ?? SmsLicensing.Version);
    }

    private static AppLicense InForce(
        string fingerprint,
        string raw,
        int components,
        StoredLicense stored,
        LicensePayload payload,
        string buildVersion)
    {
        // A verified license whose updates ended before this build goes into Outdated rather than
        // Payload, so Entitlements falls back to free while Signed still holds it.
        if (!Release.Covers(buildVersion, payload.UpdatesUntil))
        {
            return new AppLicense(fingerprint, raw, components, stored, null, "updates_ended", payload);
        }

        return new AppLicense(fingerprint, raw, components, stored, payload, null);
    }

    /// <summary>Write down what the server returned, and present what it says.</summary>
    public AppLicense Save(string directory, string server, LicenseReply response, DateTimeOffset now)
    {
        // The reply is verified against this machine's fingerprint before anything is written, so
        // a reply that fails leaves the file on disk as it was.
        if (!SmsLicensing.TryVerify(response.BlobJson, Fingerprint, now, out LicensePayload? payload, out string? refusal))
        {
            throw new LicenseException(
                "invalid_request",
                $"The license {server} returned could not be verified ({refusal}).");
        }

        // A reply without a fresh secret keeps the one already held, along with what came with it.
        StoredLicense record = new StoredLicense(
            server,
            response.BlobJson,
            response.ActivationId != 0 ? response.ActivationId : payload!.ActivationId,
            response.ActivationSecret ?? Stored?.ActivationSecret ?? "",
            now,
            response.ActivationSecret is null ? Stored?.Extra : null).WithDownloadKey(response.DownloadKey);
        // The directory may not exist before the first activation, and the write needs it.
        Directory.CreateDirectory(directory);
        LicenseFile.Write(LicenseFile.PathIn(directory), SmsLicensing.FileFormat, RawFingerprint, record);
        // Save always checks against SmsLicensing.Version, so a new license past its updates comes
        // back outdated, not in force.
        return InForce(Fingerprint, RawFingerprint, ComponentCount, record, payload!, SmsLicensing.Version);
    }

    /// <summary>Forget about the license</summary>
    /// <remarks>
    /// This forgets about both the license file on disk and the cache on disk for when the server was
    /// last contacted, to start a new cache.
    /// Returns true if the license file was deleted sucessfully.
    /// </remarks>
    public static bool Remove(string directory)
    {
        // The check state goes first, so even when the license file cannot be deleted the next run
        // starts with an empty cache.
        LicenseCheckState.Delete(directory);
        // Removal is by the file path of the license.
        return LicenseFile.Delete(LicenseFile.PathIn(directory));
    }
}
