namespace Welradex.Licensing;

/// <summary>
/// When the next license check is due. Pure: the clock and the random sample are parameters, so the
/// schedule can be checked by calling the same code the products run.
/// </summary>
public static class LicenseSchedule
{
    /// <summary>The shortest time an activation waits between checks (3 days).</summary>
    public static readonly TimeSpan ShortestInterval = TimeSpan.FromDays(3);

    /// <summary>The longest time an activation waits between checks (5 days).</summary>
    public static readonly TimeSpan LongestInterval = TimeSpan.FromDays(5);

    /// <summary>Within this long of expiry, checks run on a fixed one-day cadence rather than the random window; it also bounds how close to expiry a random check may land.</summary>
    public static readonly TimeSpan NearExpiry = TimeSpan.FromDays(3);

    /// <summary>The near-expiry cadence.</summary>
    public static readonly TimeSpan NearExpiryInterval = TimeSpan.FromHours(24);

    /// <summary>Within the last day before expiry, checks run every few hours so a renewal lands within reach.</summary>
    public static readonly TimeSpan ExpiryDay = TimeSpan.FromHours(24);
    public static readonly TimeSpan ExpiryDayInterval = TimeSpan.FromHours(6);

    /// <summary>After a failed check the next attempt comes quickly - one hour, or 15 minutes on the last day.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromHours(1);
    public static readonly TimeSpan LastChanceRetryInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The next check time, or null when nothing is due (an unlicensed installation). Pure given its
    /// inputs: the clock and the random sample are parameters, and every time is derived from
    /// <paramref name="after"/>.
    /// </summary>
    public static DateTimeOffset? NextCheck(
        bool licensed, DateTimeOffset? expiry, DateTimeOffset after, Func<double>? sample = null)
    {
        if (!licensed)
            return null; // unlicensed installations do not check

        // A licensed installation with unknown expiry returns after itself, so the check is due at
        // once.
        if (expiry is not { } expiresAt)
            return after; // expiry unknown: check again at once

        TimeSpan untilExpiry = expiresAt - after;
        // Tiers are checked from nearest expiry outward. With 20 hours left the next check is
        // after + 6h; with 2 days left it is after + 24h.
        if (untilExpiry <= ExpiryDay)
            return after + ExpiryDayInterval;
        if (untilExpiry <= NearExpiry)
            return after + NearExpiryInterval;

        // A uniform draw across the window, clamped so the next check never lands
        // inside the near-expiry stretch.
        double offset = (LongestInterval - ShortestInterval).Ticks * Fraction(sample);
        // Example: with a sample of 0.5 the offset is half of the 2-day window, so the check lands
        // after + 4 days.
        DateTimeOffset candidate = after + ShortestInterval + TimeSpan.FromTicks((long)offset);
        DateTimeOffset limit = expiresAt - NearExpiry;
        // If expiry is 6 days away and the draw gives 4 days, the limit of after + 3 days wins, so
        // the check falls at the start of the near-expiry stretch.
        return candidate > limit ? limit : candidate;
    }

    private static double Fraction(Func<double>? sample)
    {
        double value = sample?.Invoke() ?? Random.Shared.NextDouble();
        // Out-of-range or NaN samples are clamped to [0, 1], so a bad sampler can only pick the
        // window's edges.
        return value is < 0 or double.NaN ? 0 : value > 1 ? 1 : value;
    }

    /// <summary>
    /// When to come back after a check that did not land. The machine tries again on a short cadence:
    /// hourly, tightening to 15 minutes within the last day before expiry or when the expiry is unknown.
    /// </summary>
    public static DateTimeOffset NextAfterFailure(DateTimeOffset? expiry, DateTimeOffset now)
    {
        // Unknown expiry counts as zero remaining, which selects the 15-minute last-chance retry.
        TimeSpan remaining = expiry is { } e ? e - now : TimeSpan.Zero;
        // Example: a failure at 10:00 with 2 days left retries at 11:00; with 5 hours left, at
        // 10:15.
        return now + (remaining <= ExpiryDay ? LastChanceRetryInterval : RetryInterval);
    }

    /// <summary>
    /// Whether a check error says the license or this machine's activation no longer stands - the
    /// server has definitively ended something that was allowed, not merely failed to respond.
    /// </summary>
    public static bool IsRefusal(string? code) =>
        code is "license_not_found" or "license_inactive" or "activation_not_found"
            or "fingerprint_mismatch" or "forbidden";
}
