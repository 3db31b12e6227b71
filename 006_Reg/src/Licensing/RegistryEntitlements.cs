namespace Reg.Licensing;

/// <summary>
/// What a signed token buys here: the tier, and nothing else yet. The tiers above Free are
/// named by the server.
/// </summary>
public sealed record RegistryEntitlements(string Tier)
{
    public static RegistryEntitlements Free { get; } = new("free");

    /// <summary>
    /// Upper-cases only the first letter, e.g. "pro" becomes "Pro"; an empty tier stays empty.
    /// </summary>
    public string TierName => Tier == "free" ? "Free" : Tier.Length <= 0 ? Tier : char.ToUpperInvariant(Tier[0]) + Tier[1..];

    /// <summary>
    /// The features document is ignored; only the tier is kept.
    /// </summary>
    public static RegistryEntitlements FromFeatures(string tier, System.Text.Json.JsonElement features) => new(tier);
}
