using System;
using System.Collections.Generic;
using Sms.Phones;

namespace Sms.Blocking;

/// <summary>One sender held outside, and whether it was held by name or by where it is.</summary>
/// <remarks>Told apart by whether there is a country to return.</remarks>
public sealed record BlockedSender(string Sender, DateTimeOffset Added, string Reason, string Note = "")
{
    /// <summary>The country it was held for, or nothing when it is a person being held.</summary>
    /// <remarks>Not stored on its own — it is the part of the reason that names one.</remarks>
    public Country? Country =>
        Reason.StartsWith("country:", StringComparison.Ordinal)
            ? Countries.Find(Reason[8..])
            : null;

    /// <summary>How a thread's own banner or a list row describes it.</summary>
    public string Why => Country is { } country
        ? "Blocked for its country: " + country.Name
        : Reason == "unknown"
            ? "Blocked: its country cannot be told"
            : "Blocked by hand";
}

/// <summary>One sender kept inside while a whole country is not.</summary>
public sealed record AllowedSender(string Sender, DateTimeOffset Added, string Note = "");

/// <summary>Everything that decides whether a sender is blocked, kept together as one record.</summary>
public sealed record BlockRules
{
    /// <summary>
    /// A sender listed here is blocked by hand, by country or for an unknown country, as its Reason
    /// says.
    /// </summary>
    public List<BlockedSender> Blocked { get; init; } = [];

    /// <summary>
    /// These senders come through even when Countries and Mode would block their country.
    /// </summary>
    public List<AllowedSender> Allowed { get; init; } = [];

    /// <summary>
    /// An empty list means no country rule applies, as CountriesInUse reports.
    /// </summary>
    public List<string> Countries { get; init; } = [];

    public CountryMode Mode { get; init; }

    public bool BlockUnknown { get; init; }

    /// <summary>When set, a blocked message is taken down at Twilio as well as set aside.</summary>
    public bool DeleteAtTwilio { get; init; }

    /// <summary>
    /// This depends only on the list, not on Mode, so a Mode with no countries counts as not in
    /// use.
    /// </summary>
    public bool CountriesInUse => Countries.Count > 0;
}
