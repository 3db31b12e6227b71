using System.Text.Json;
using System.Text.Json.Serialization;
using Sms.Licensing;
using Sms.Phones;

namespace Sms.Blocking;

/// <summary>
/// Whether the listed countries are blocked, or are the only ones allowed.
/// </summary>
public enum CountryMode { Block, AllowOnly }

/// <summary>
/// The block list, the allow list, and the country rule, kept in
/// blocking.json. The rules load once, are answered from memory, and
/// are rewritten whenever a rule changes.
///
/// Saving goes through a moved file, so a machine that stops mid-write
/// keeps the file it had before rather than a half-written one.
/// </summary>
public sealed class BlockList
{
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    readonly string _path;
    readonly Lock _gate = new();
    BlockRules _rules;

    public BlockList(string directory)
    {
        _path = Path.Combine(directory, "blocking.json");
        try
        {
            // A file that reads as JSON null falls back to empty rules, as does a missing file.
            _rules = File.Exists(_path)
                ? JsonSerializer.Deserialize<BlockRules>(File.ReadAllText(_path), Json) ?? new()
                : new();
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            // An unreadable or broken file starts with empty rules; it is not rewritten until the
            // first change.
            _rules = new();
        }
    }

    /// <summary>Fires when the rules are written.</summary>
    public event Action? Changed;

    /// <summary>The rules now in force.</summary>
    public BlockRules Rules { get { using (_gate.EnterScope()) return _rules; } }

    public bool IsBlocked(string sender) => Find(sender) is not null;

    public BlockedSender? Find(string sender)
    {
        var key = PhoneNumber.Key(sender);
        using (_gate.EnterScope())
            return _rules.Blocked.FirstOrDefault(b =>
                string.Equals(b.Sender, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether the sender is on the allow list, which overrides the
    /// block list and the country rule.
    /// </summary>
    public bool IsAllowed(string sender)
    {
        var key = PhoneNumber.Key(sender);
        using (_gate.EnterScope())
            return _rules.Allowed.Any(a =>
                string.Equals(a.Sender, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// What the block list and the country rule decide for this
    /// number. The allow list comes first, then a number named on the
    /// block list, then the country rule, which applies only where it
    /// is entitled and in use.
    /// </summary>
    public Verdict Judge(string sender, SmsEntitlements entitlements)
    {
        // The rules are read once here, so the country rule applies to the one snapshot even if
        // another thread replaces the rules during this call; the allow and block checks below
        // take the lock again and may see newer lists.
        var rules = Rules;
        if (IsAllowed(sender))
            return Verdict.Through;
        var named = Find(sender);
        if (named is not null)
            return new(true, named.Why, named.Reason, named.Country, Named: true);
        if (!entitlements.Countries || !rules.CountriesInUse)
            return Verdict.Through;
        return CountryVerdict(sender, rules);
    }

    /// <summary>
    /// The country rule on its own, without the allow list or the block
    /// list. Where there is no entitlement, or the country rule is off,
    /// everything goes through.
    /// </summary>
    public Verdict ByCountry(string sender, SmsEntitlements entitlements)
    {
        var rules = Rules;
        if (!entitlements.Countries || !rules.CountriesInUse)
            return Verdict.Through;
        return CountryVerdict(sender, rules);
    }

    static Verdict CountryVerdict(string sender, BlockRules rules)
    {
        var country = Countries.Of(sender);
        // A number whose country cannot be found is refused only when BlockUnknown is set;
        // otherwise it goes through.
        if (country is null)
            return rules.BlockUnknown
                ? new(true, "Blocked: the country of the sender cannot be told",
                    "unknown", Country: null, Named: false)
                : Verdict.Through;

        var on = rules.Countries.Contains(country.Code, StringComparer.OrdinalIgnoreCase);
        // Block refuses a listed country; AllowOnly refuses an unlisted one; the other two
        // combinations pass.
        return (rules.Mode, on) switch
        {
            (CountryMode.Block, true) => new(true, $"Sent from {country.Name}, a blocked country",
                "country:" + country.Code, Country: country, Named: false),
            (CountryMode.AllowOnly, false) => new(true, $"Sent from {country.Name}, not one of the countries allowed",
                "country:" + country.Code, Country: country, Named: false),
            _ => Verdict.Through,
        };
    }

    /// <summary>
    /// Block a sender. True if it was not already blocked.
    /// </summary>
    public bool Block(string sender, string reason = "number", string note = "",
        DateTimeOffset? at = null)
    {
        var key = PhoneNumber.Key(sender);
        // A sender whose key comes out empty is refused rather than stored as an entry that could
        // match other empty keys.
        if (key.Length == 0)
            return false;
        // Blocking a number also takes it off the allow list, since the allow list wins in Judge
        // and would otherwise hide the new block.
        return Update(rules => rules.Blocked.Any(b =>
                string.Equals(b.Sender, key, StringComparison.OrdinalIgnoreCase))
            ? null
            : rules with
            {
                Blocked = [.. rules.Blocked, new(key, at ?? DateTimeOffset.UtcNow, reason, note)],
                Allowed = [.. rules.Allowed.Where(a =>
                    !string.Equals(a.Sender, key, StringComparison.OrdinalIgnoreCase))],
            });
    }

    /// <summary>
    /// Remove a sender from the block list. With
    /// <paramref name="allowAgainstCountry"/> it is also put on the allow
    /// list, so the country rule does not stop it again; without, it
    /// stays subject to the rule.
    /// </summary>
    public bool Unblock(string sender, bool allowAgainstCountry, DateTimeOffset? at = null)
    {
        var key = PhoneNumber.Key(sender);
        return Update(rules =>
        {
            var remaining = rules.Blocked.Where(b =>
                !string.Equals(b.Sender, key, StringComparison.OrdinalIgnoreCase)).ToList();
            // Enrolment is skipped when the number is already allowed, so unblocking twice never
            // adds a duplicate allow entry.
            var enroll = allowAgainstCountry && !rules.Allowed.Any(a =>
                string.Equals(a.Sender, key, StringComparison.OrdinalIgnoreCase));
            // Nothing was removed and nothing is to be added, so the file is left alone and false
            // comes back.
            if (remaining.Count == rules.Blocked.Count && !enroll)
                return null;

            return rules with
            {
                Blocked = remaining,
                Allowed = enroll
                    ? [.. rules.Allowed, new(key, at ?? DateTimeOffset.UtcNow, "Unblocked")]
                    : rules.Allowed,
            };
        });
    }

    /// <summary>
    /// Always accept a sender, whatever the country rule says.
    /// </summary>
    public bool Allow(string sender, string note = "", DateTimeOffset? at = null)
    {
        var key = PhoneNumber.Key(sender);
        if (key.Length == 0)
            return false;
        return Update(rules => rules.Allowed.Any(a =>
                string.Equals(a.Sender, key, StringComparison.OrdinalIgnoreCase))
            ? null
            : rules with
            {
                Allowed = [.. rules.Allowed, new(key, at ?? DateTimeOffset.UtcNow, note)],
                Blocked = [.. rules.Blocked.Where(b =>
                    !string.Equals(b.Sender, key, StringComparison.OrdinalIgnoreCase))],
            });
    }

    public bool Disallow(string sender)
    {
        var key = PhoneNumber.Key(sender);
        return Update(rules => !rules.Allowed.Any(a =>
                string.Equals(a.Sender, key, StringComparison.OrdinalIgnoreCase))
            ? null
            : rules with
            {
                Allowed = rules.Allowed.Where(a =>
                    !string.Equals(a.Sender, key, StringComparison.OrdinalIgnoreCase)).ToList(),
            });
    }

    /// <summary>
    /// Replace the whole of the country rule.
    /// </summary>
    public void SetCountries(IEnumerable<string> codes, CountryMode mode, bool blockUnknown)
    {
        Update(rules => rules with
        {
            Countries = [.. codes.Select(c => c.ToUpperInvariant()).Distinct()
                .Where(c => Countries.Find(c) is not null).Order(StringComparer.Ordinal)],
            Mode = mode,
            BlockUnknown = blockUnknown,
        });
    }

    /// <summary>
    /// Replace the lists and the country rule together. Country codes
    /// that are not known are dropped.
    /// </summary>
    public void Replace(BlockRules rules)
    {
        // The given rules are taken whole except for Countries, which is cleaned the same way as
        // in SetCountries.
        Update(_ => rules with
        {
            Countries = [.. rules.Countries.Select(c => c.ToUpperInvariant()).Distinct()
                .Where(c => Countries.Find(c) is not null).Order(StringComparer.Ordinal)],
        });
    }

    public void SetDeleteAtTwilio(bool delete)
    {
        Update(rules => rules.DeleteAtTwilio == delete ? null : rules with { DeleteAtTwilio = delete });
    }

    /// <summary>
    /// Put a new set of rules in place, and say so, but only when
    /// something actually changed. The change runs under the lock.
    /// </summary>
    bool Update(Func<BlockRules, BlockRules?> change)
    {
        using (_gate.EnterScope())
        {
            // Returning null from the change means nothing differs: no file is written and Changed
            // does not fire, so Update reports false.
            if (change(_rules) is not { } next)
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var staging = _path + ".new";
            // The whole text goes to a side file first; only the move below replaces
            // blocking.json, so the old file stays whole if writing fails part way.
            File.WriteAllText(staging, JsonSerializer.Serialize(next, Json));
            File.Move(staging, _path, overwrite: true);
            // Memory is updated only after the move succeeds, so an exception while writing leaves
            // the rules in force matching the file on disk.
            _rules = next;
        }
        // Changed is raised outside the lock, so a handler may read Rules or make another change
        // without waiting on this one.
        Changed?.Invoke();
        return true;
    }
}
