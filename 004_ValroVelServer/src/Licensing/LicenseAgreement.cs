using System.Text.Json.Nodes;
using Welradex.Licensing;

namespace ValroVel.Server.Licensing;

/// <summary>
/// The license agreement of the server, and the file that records that it was
/// accepted. The text is embedded in the binary (as a resource) and shown ahead of
/// activation until it is accepted; the acceptance is once per server.
/// </summary>
internal static class LicenseAgreement
{
    /// <summary>
    /// The acceptance file sits directly in the data directory, beside license.dat. FixOwnership
    /// lists its path, so a root run hands it to the directory's owner.
    /// </summary>
    public const string FileName = "license-agreement.json";

    /// <summary>Where the agreement is for the reader who would rather read it in a browser.</summary>
    public const string Url = "https://welradex.com/legal/chat";

    /// <summary>The agreement, parsed once; it has to be the same thing that is accepted and the same thing that is shown.</summary>
    private static readonly Lazy<LegalText> TextOnce = new(() => LegalText.FromResource(typeof(LicenseAgreement).Assembly, "ValroVel.legal.chat.md"));

    /// <summary>The third-party notices, for the readers who want to know what else is in the case.</summary>
    private static readonly Lazy<LegalText> ThirdPartyOnce = new(() => LegalText.FromResource(typeof(LicenseAgreement).Assembly, "ValroVel.legal.third-party.md"));

    /// <summary>
    /// Shown and accepted text come from the same lazily parsed instance, so the version shown is
    /// the version recorded.
    /// </summary>
    public static LegalText Text => TextOnce.Value;

    public static LegalText ThirdParty => ThirdPartyOnce.Value;

    public static string PathIn(string directory) => Path.Combine(directory, FileName);

    /// <summary>The acceptance on this server, or <c>null</c> if the agreement has never been accepted there.</summary>
    public static AgreementAcceptance? Accepted(string directory) => AgreementRecord.Read(PathIn(directory));

    /// <summary>Whether the agreement that is in this binary has been accepted on this server - the whole server for it, not a license at a time.</summary>
    public static bool IsAccepted(string directory) => Text.IsAcceptedBy(Accepted(directory)?.Version);

    /// <summary>
    /// The caller passes the clock. "by" is WhoIsRunning's text, and "how" is "--accept-license" or
    /// "prompt".
    /// </summary>
    public static AgreementAcceptance Accept(string directory, string by, string how, DateTimeOffset now)
        => AgreementRecord.Write(PathIn(directory), Text, by, how, now);

    /// <summary>The <c>agreement</c> object of the license status: what the agreement is, and whether this server has accepted it.</summary>
    public static JsonObject ToJson(string directory)
    {
        // The record is read once, so every field of "accepted" comes from the same read.
        var accepted = Accepted(directory);

        // "accepted" is JSON null when the agreement was never accepted here. "at" is Unix
        // milliseconds: 1.5 s past the epoch is 1500.
        return new JsonObject
        {
            ["title"] = Text.Title,
            ["version"] = Text.Version,      // the digest - the identity the acceptance is of
            ["date"] = Text.Date,             // when it was last changed - what is shown
            ["url"] = Url,
            ["accepted"] = accepted is null ? null : new JsonObject
            {
                ["version"] = accepted.Version,
                ["at"] = accepted.At.ToUnixTimeMilliseconds(),
                ["by"] = accepted.By,
            },
        };
    }
}
