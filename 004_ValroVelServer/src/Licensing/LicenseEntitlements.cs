using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValroVel.Server.Licensing;

/// <summary>
/// What the server may do under its license, as the chat actually needs to know it.
/// </summary>
internal sealed record LicenseEntitlements(string Tier, int Agents, bool Sms, bool Design, bool Branding)
{
    /// <summary>
    /// The free license: one agent, no SMS, the built-in design, and the Powered-by link.
    /// </summary>
    public static LicenseEntitlements Free { get; } = new("free", 1, Sms: false, Design: false, Branding: true);

    /// <summary>How many agents may answer at once.</summary>
    public int Agents { get; init; } = Agents;

    /// <summary>Sending a text message to a chat partner by SMS - the right to it, not the server's SMS credentials.</summary>
    public bool Sms { get; init; } = Sms;

    /// <summary>The whole designer, not only the built-in design.</summary>
    public bool Design { get; init; } = Design;

    /// <summary>Showing the Powered-by link. <c>false</c> is the white label.</summary>
    public bool Branding { get; init; } = Branding;

    /// <summary>A negative count is an agent count without a limit.</summary>
    public bool AgentsUnlimited => Agents < 0;

    /// <summary>
    /// A missing or non-boolean flag falls back to: no SMS, no designer, Powered-by link shown. A
    /// features value that is not an object grants nothing beyond Free's flags.
    /// </summary>
    public static LicenseEntitlements FromFeatures(string tier, int agents, JsonElement features) => new(
        tier,
        agents,
        Flag(features, "sms") ?? false,
        Flag(features, "design") ?? false,
        Flag(features, "branding") ?? true);

    /// <summary>
    /// The empty tier is matched before Tier[0] is indexed, which would throw on "". Other tiers
    /// get their first letter uppercased: "pro" becomes "Pro".
    /// </summary>
    public string TierName => Tier switch
    {
        "free" => "Free",
        "subscription" => "Subscription",
        "" => Tier,
        _ => char.ToUpperInvariant(Tier[0]) + Tier[1..],
    };

    /// <summary>
    /// Only the three flags. Tier and agent count are not part of this object.
    /// </summary>
    public JsonObject FeaturesJson() => new()
    {
        ["sms"] = Sms,
        ["design"] = Design,
        ["branding"] = Branding,
    };

    /// <summary>
    /// Only JSON true and false count. A string "true" or a 1 yields null, so the default applies.
    /// </summary>
    private static bool? Flag(JsonElement features, string name) =>
        features.ValueKind == JsonValueKind.Object && features.TryGetProperty(name, out var flag)
            ? flag.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            }
            : null;
}
