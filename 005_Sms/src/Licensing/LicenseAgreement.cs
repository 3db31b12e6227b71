using System;
using System.IO;
using System.Reflection;
using Welradex.Licensing;

namespace Sms.Licensing;


/// <summary>Keeps who accepted the agreement, which version they accepted, the agreement and agreements of third party software libraries</summary>
public static class LicenseAgreement
{
    /// <summary>Where the searchable copy lives, which is what the notice links to.</summary>
    public const string Url = "https://vendor.example/legal/sms";

    /// <summary>The agreement, read from the build's resources once and then kept.</summary>
    private static readonly System.Lazy<LegalText> TextOnce = new(() =>
        LegalText.FromResource(typeof(LicenseAgreement).Assembly, "Sms.legal.sms.md"));

    /// <summary>
    /// The copy of the agreement built into this build, which is what gets accepted.
    /// </summary>
    public static LegalText Text => TextOnce.Value;

    /// <summary>The notices for third-party libraries built into this build.</summary>
    public static LegalText ThirdParty => ThirdPartyOnce.Value;

    /// <remarks>The copy of the reference library is lazily loaded for a faster startup performance.</remarks>
    private static readonly System.Lazy<LegalText> ThirdPartyOnce = new(() =>
        LegalText.FromResource(typeof(LicenseAgreement).Assembly, "Sms.legal.third-party.md"));

    /// <summary>Where the licence record sits inside this machine's own data directory.</summary>
    public static string PathIn(string directory) =>
        Path.Combine(directory, "license-agreement.json");

    /// <summary>The acceptance on record, whatever it was for.</summary>
    public static AgreementAcceptance? Accepted(string directory) =>
        AgreementRecord.Read(PathIn(directory));

    /// <summary>Whether the version accepted is the one this build would ask about.</summary>
    public static bool IsAccepted(string directory) => Text.IsAcceptedBy(Accepted(directory)?.Version);

    /// <summary>Write the acceptance down, for this version of the agreement.</summary>
    public static AgreementAcceptance Accept(string directory, string by, string how, DateTimeOffset now)
    {
        // The data directory may not exist yet when acceptance is the first thing written there.
        Directory.CreateDirectory(directory);
        // The version recorded comes from Text, so IsAccepted turns false again once a build
        // carries another version of the agreement.
        return AgreementRecord.Write(PathIn(directory), Text, by, how, now);
    }
}
