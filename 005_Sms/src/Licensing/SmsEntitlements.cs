using System.Text.Json;

namespace Sms.Licensing;

/// <summary>
/// Everything a license allows SMS to do. Readers take their answer from
/// here, by way of <see cref="AppLicense.Entitlements"/>.
/// </summary>
public sealed record SmsEntitlements(string Tier, int Numbers, bool Countries)
{
    /// <summary>The limits the program runs at without a license.</summary>
    public static SmsEntitlements Free { get; } = new("free", Numbers: 1, Countries: false);

    /// <summary>Whether there is no limit on numbers: a negative limit means none.</summary>
    public bool NumbersUnlimited => Numbers < 0;

    /// <summary>
    /// An empty tier is returned as it is, because Tier[0] would throw on it. Other names get only
    /// their first letter capitalized, so "team" shows as "Team".
    /// </summary>
    public string TierName => Tier switch
    {
        "free" => "Free",
        "pro" => "Pro",
        "" => Tier,
        _ => char.ToUpperInvariant(Tier[0]) + Tier[1..],
    };

    public static SmsEntitlements FromFeatures(string tier, JsonElement features)
    {
        // A limit that is missing, not a number or out of int range leaves this value of 1.
        var numbers = Free.Numbers;
        // The Free fallback - not -1, which means unlimited: an unreadable limit grants nothing.
        if (features.ValueKind == JsonValueKind.Object
            && features.TryGetProperty("numbers", out var n)
            && n.TryGetInt32(out var limit))
        {
            // Every negative limit becomes -1 (unlimited), and a limit of 0 is raised to the free
            // 1. For example, -5 gives -1, 0 gives 1, and 10 gives 10.
            numbers = limit < 0 ? -1 : Math.Max(Free.Numbers, limit);
        }
        return new SmsEntitlements(tier, numbers, Flag(features, "countries"));
    }

    /// <summary>
    /// Only a JSON true grants a feature; the string "true" or the number 1 does not.
    /// </summary>
    private static bool Flag(JsonElement features, string name) =>
        features.ValueKind == JsonValueKind.Object
        && features.TryGetProperty(name, out var f)
        && f.ValueKind == JsonValueKind.True;
}
