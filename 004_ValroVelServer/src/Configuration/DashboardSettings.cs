using System.Text.RegularExpressions;
using ValroVel.Server.Hosting;
using Welradex.Licensing;

namespace ValroVel.Server.Configuration;

/// <summary>
/// Which settings the dashboard may change, each with the prose that explains it in the
/// example config.
/// </summary>
/// <remarks>
/// The prose never gets copied anywhere. The description is pulled from the example
/// config the first time the page is asked for, so there is nothing here to let the two
/// drift apart.
///
/// The allowlist is the part that has to be kept. A key goes in it once, at the same
/// definition the server reads it by, so the widget cannot be offered a setting the
/// server will not act on.
/// </remarks>
internal static class DashboardSettings
{
    /// <summary>
    /// The settings that cannot take effect without starting again, so saving them would
    /// announce a change the next restart walks back.
    /// </summary>
    /// <remarks>
    /// Writing the file would still be the right thing to do, because the next start
    /// reads it, but a page that says "saved" about something that is not yet true is
    /// telling the person the wrong thing, and doing it once would teach them not to
    /// believe the page.
    /// </remarks>
    public static readonly IReadOnlySet<string> NotHere = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "database.path", "database.sqlite_library",
        "twilio.account_sid", "twilio.auth_token", "twilio.from", "twilio.messaging_service_sid",
    };

    /// <summary>
    /// The settings whose value is one of a small set of words, so the dashboard offers
    /// a menu of them rather than a text box to get wrong.
    /// </summary>
    private static readonly Dictionary<string, string[]> Choices = new(StringComparer.OrdinalIgnoreCase)
    {
        ["widget.connect"] = ["always", "lazy"],
        ["twilio.media"] = ["reject", "store"],
        ["log.format"] = ["text", "json"],
        ["log.level"] = ["debug", "info", "warn", "error"],
    };

    /// <summary>Settings whose value is a secret, so the value is never sent to a browser.</summary>
    private static readonly HashSet<string> Secrets = new(StringComparer.OrdinalIgnoreCase)
    {
        "tls.pfx_password",
    };

    /// <summary>The settings read from the example config once, on first use.</summary>
    private static readonly Lazy<IReadOnlyList<Entry>> LazyReference = new(Read);

    /// <summary>Whether a setting may be changed from the dashboard.</summary>
    public static bool Changeable(string key) => ServerConfig.Keys.Contains(key) && !NotHere.Contains(key);

    /// <summary>One setting, the way the dashboard offers it.</summary>
    internal sealed record Entry(
        string Key,
        string Section,
        string Description,
        string Kind,
        IReadOnlyList<string>? Choices,
        string? Default,
        bool Secret);

    /// <summary>The settings the dashboard offers, in the order the example config gives them.</summary>
    public static IReadOnlyList<Entry> Reference => LazyReference.Value;

    private static IReadOnlyList<Entry> Read()
    {
        // A commented-out assignment still names a setting. Group 1 is the "#" that disables it,
        // group 2 the key and group 3 the value. Only lowercase letters and underscores form a
        // key.
        var assignment = new Regex(@"^(#\s*)?([a-z_]+)\s*=\s*(.*)$");

        var entries = new List<Entry>();
        var section = "";
        var comment = new List<string>();                 // prose above the line being read
        var description = "";                             // the last prose before a setting, which is what it is about

        foreach (var raw in Installer.ExampleConfig().Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.Trim();

            // A new section drops any prose still pending, so a paragraph closing one section is
            // never filed under the first setting of the next.
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1];
                comment.Clear();
                description = "";
                continue;
            }

            if (section.Length == 0)
                continue;                                 // the preamble is licence text, not settings

            var match = assignment.Match(line);
            // The null stands for "not an assignment" and is tested before the key is used.
            string key = match.Success ? $"{section}.{match.Groups[2].Value}" : null!;

            // A line shaped like an assignment whose key the server does not read falls through
            // and is kept as prose, so "# see foo = bar" can be part of a description.
            if (key is not null && ServerConfig.Keys.Contains(key))
            {
                // Prose reads as one paragraph, not the hard-wrapped lines the file is filed in.
                if (comment.Count > 0)
                {
                    // The description outlives the prose it came from. Settings listed one under
                    // another beneath one paragraph all get that paragraph, until a blank line or
                    // new prose replaces it.
                    description = string.Join(" ", comment).Trim();
                    comment.Clear();
                }

                // One entry a key, so a later line repeating one cannot change what an
                // earlier one was filed under, which is the dashboard filing a setting it
                // did not write.
                if (Changeable(key) && entries.All(e => e.Key != key))
                {
                    string value = match.Groups[3].Value.Trim();
                    bool disabled = match.Groups[1].Success;

                    // What the dashboard offers instead of a free-typed value it could not
                    // check: a menu for the settings that are one of a few words, a box
                    // only where any number is the setting's own answer.
                    string kind = Choices.ContainsKey(key) ? "choice"
                        : value is "true" or "false" ? "bool"
                        : value.Length > 0 && value.All(char.IsAsciiDigit) && !disabled ? "number"
                        : "text";

                    // A disabled line shows the value that would be in force once it was
                    // taken off, which the dashboard must not confuse with the one taking
                    // effect now, so it is not offered as the default.
                    // What the prose already says about a setting when it says who changes
                    // it would otherwise show twice, once from the prose and once from this.
                    bool shownElsewhere = key == "agents.listen";
                    entries.Add(new Entry(key, section, description, kind,
                                          Choices.GetValueOrDefault(key),
                                          disabled || shownElsewhere || value.Length == 0 ? null : value,
                                          Secrets.Contains(key)));
                }
                continue;
            }

            if (line.Length == 0)
            {
                // A blank line after prose keeps the prose, so two paragraphs above one setting
                // join into one description. A blank line with no prose pending ends the current
                // description.
                if (comment.Count == 0)
                    description = "";
            }
            else if (line.StartsWith('#') || line.StartsWith(';'))
                comment.Add(line.TrimStart('#', ';').Trim());
        }

        // A setting the file never mentions still has to be offered, or the dashboard
        // could never be the place to give it a value.
        foreach (string key in ServerConfig.Keys.Where(Changeable).Where(key => entries.All(e => e.Key != key)).Order(StringComparer.Ordinal))
            entries.Add(new Entry(key, key.Split('.')[0], "", Choices.ContainsKey(key) ? "choice" : "text",
                                  Choices.GetValueOrDefault(key), null, Secrets.Contains(key)));

        return entries;
    }

    /// <summary>
    /// The settings with what the server has in force now, which dashboard values are
    /// passed over, and which of those are applied.
    /// </summary>
    public static (ServerConfig Config, IReadOnlyList<string> Offered, IReadOnlySet<string> Pending) Merge(
        ServerConfig config,
        IReadOnlyDictionary<string, (string Value, long StampedAt)> dashboard)
    {
        var offered = new List<string>();
        var pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // With no dashboard values, the caller's config comes back as is and both lists are empty.
        if (dashboard.Count == 0)
            return (config, offered, pending);

        // The stamp a file's changes are kept against comes from the file the server
        // read, so each database is asked about only for its own file.
        var changedAt = config.FromFile
            ? new ChatSettings(ChatSettings.DatabaseFor(config.SourcePath)).ChangedAt()
            : new Dictionary<string, long>();

        // The caller's values are copied, so the config passed in is left as it was whichever
        // values are applied.
        var merged = new Dictionary<string, string>(config.Values, StringComparer.OrdinalIgnoreCase);

        // The settings the person can change at all. Only these are taken from the
        // dashboard's copy, and only when the dashboard's value is newer than the
        // file's own change of it.
        foreach (var (key, (value, stampedAt)) in dashboard)
        {
            // At an equal stamp the file's change wins. A key the file has no stamp for counts as
            // 0, so any positive dashboard stamp is newer. Settings that may not be changed here
            // land in offered whatever their stamp.
            if (!Changeable(key) || changedAt.GetValueOrDefault(key) >= stampedAt)
            {
                offered.Add(key);
                continue;
            }

            pending.Add(key);
            // An empty dashboard value takes the key out rather than storing "", which the reader
            // treats the same as never set.
            if (value.Length == 0)
                merged.Remove(key);
            else
                merged[key] = value;
        }

        // Nothing applied means no rebuild, so the caller gets back the same config instance.
        if (pending.Count == 0)
            return (config, offered, pending);

        // The allowlist is applied again when the merged copy is read, so a value the
        // server takes wrong today is taken the same way here.
        string root = config.FromFile ? Path.GetDirectoryName(config.SourcePath)! : AppContext.BaseDirectory;
        var updated = ServerConfig.FromValues(new SettingValues(merged), config.SourcePath, root, config.FromFile);
        // The file's own warnings are kept on the rebuilt copy, after any the rebuild raised.
        updated.Warnings.AddRange(config.Warnings);

        // The hostnames a change names are chosen when the value is read, so the copy
        // that reflects it is the one that does the checking.
        LicenseLookup.UseResolvers(updated.DnsFallbackServers);

        return (updated, offered, pending);
    }
}
