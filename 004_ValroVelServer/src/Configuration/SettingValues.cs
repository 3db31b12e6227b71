namespace ValroVel.Server.Configuration;

/// <summary>The value of every setting, seen by one settings class.
///
/// <para>Each class builds its own from the process environment and the settings file — <see cref="Empty"/>
/// when the process environment alone is meant to apply: a daemon's own settings must not fall back to
/// the file <i>it</i> is managing. <see cref="Where"/> is where "(line N)" in an error comes from;
/// <see cref="Set"/> is the writable part, what the management commands put in the file.</para></summary>
internal sealed class SettingValues
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This uses the same case-insensitive comparer as the values, so reading "port" marks "PORT"
    /// as read.
    /// </summary>
    private readonly HashSet<string> _read = new(StringComparer.OrdinalIgnoreCase);

    private readonly Func<string, int> _lineOf;

    /// <summary>Values with an unknown line number (tests, and <see cref="Empty"/>).</summary>
    public SettingValues(IEnumerable<KeyValuePair<string, string>> values, Func<string, int>? lineOf = null)
    {
        // A later duplicate key in any casing replaces the earlier value, but the casing first
        // seen is kept as the key.
        foreach (var (key, value) in values) _values[key] = value;
        _lineOf = lineOf ?? (_ => 0);
    }

    /// <summary>
    /// A new instance on every access, so keys read through one Empty never show up as read in
    /// another.
    /// </summary>
    public static SettingValues Empty => new([]);

    /// <summary>The whole file. <see cref="IniFile.LineOf"/> is where a file value came from.</summary>
    public static SettingValues From(IniFile ini) => new(ini.Entries, ini.LineOf);

    /// <summary>The value of <paramref name="key"/>; <c>null</c> when nobody set it. A blank value is
    /// none at all — "KEY=" in the file means the default, never an empty string. Every key read this
    /// way is remembered as known (<see cref="ReadKeys"/>), so a stray leftover is something
    /// <see cref="UnreadKeys"/> can point at.</summary>
    public string? Get(string key)
    {
        // This is recorded before the lookup, so a key that is absent or blank still counts as
        // read.
        _read.Add(key);
        return _values.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
    }

    /// <summary>The values that were set, for rewriting the file — a blank one is not a value at
    /// all.</summary>
    public IReadOnlyDictionary<string, string> Set =>
        _values.Where(static entry => entry.Value.Length > 0)
            .ToDictionary(static entry => entry.Key.ToLowerInvariant(), static entry => entry.Value,
                StringComparer.Ordinal);

    /// <summary>The keys no settings class has read — a leftover this file (or the environment)
    /// holds, which is harmless but worth a mention: it is what <see cref="Get"/> would never ask
    /// for.</summary>
    public IEnumerable<string> UnreadKeys() => _values.Keys.Where(key => !_read.Contains(key));

    /// <summary>Every key the asking classes have read — plus whatever <see cref="Get"/> was asked
    /// about on a key nobody knows.</summary>
    public IEnumerable<string> ReadKeys => _read;

    /// <summary>"" or " (line N)" — where this value came from, for an error from another class
    /// (<see cref="SettingsException.Located"/>). Empty for a value the file never set.</summary>
    public string Where(string key)
    {
        // Zero or less means the line is unknown.
        var line = _lineOf(key);
        return line > 0 ? $" (line {line})" : "";
    }
}
