using Welradex.Licensing;

namespace Remote.Licensing;

/// <summary>Where the license terms are published, and the terms themselves, read from this
/// assembly's resources.</summary>
public static class LicenseAgreement
{
    public const string Url = "https://welradex.com/legal/remote";

    /// <summary>
    /// Lazy reads the resource at most once, even when several threads ask at the same time.
    /// </summary>
    private static readonly Lazy<LegalText> TextOnce =
        new(() => LegalText.FromResource(typeof(LicenseAgreement).Assembly, "Remote.legal.remote.md"));

    private static readonly Lazy<LegalText> ThirdPartyOnce =
        new(() => LegalText.FromResource(typeof(LicenseAgreement).Assembly, "Remote.legal.third-party.md"));

    /// <summary>The terms, read once from the build's own resource.</summary>
    public static LegalText Text => TextOnce.Value;

    /// <summary>The open-source software this build includes, read once from the build's own
    /// resource.</summary>
    public static LegalText ThirdParty => ThirdPartyOnce.Value;

    /// <summary>Where a person's agreement to it is recorded, beside the license: one line,
    /// readable and removable.</summary>
    public static string PathIn(string directory) => Path.Combine(directory, "license-agreement.json");

    /// <summary>
    /// IsAccepted hands this record's Version to the terms, so agreement to older terms can count
    /// as not accepted.
    /// </summary>
    public static AgreementAcceptance? Accepted(string directory)
        => AgreementRecord.Read(PathIn(directory));

    /// <summary>Whether someone has agreed to the terms now in force.</summary>
    public static bool IsAccepted(string directory) => Text.IsAcceptedBy(Accepted(directory)?.Version);

    /// <returns>What was recorded.</returns>
    public static AgreementAcceptance Accept(string directory, string by, string how, DateTimeOffset now)
    {
        // Made first because the write needs the directory to exist.
        Directory.CreateDirectory(directory);
        return AgreementRecord.Write(PathIn(directory), Text, by, how, now);
    }
}
