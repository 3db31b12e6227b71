using System.Text;

namespace ValroVel.Server.Configuration;

/// <summary>
/// A reader and writer for the small subset of TOML the server settings file uses.
/// </summary>
/// <remarks>
/// Only [section] and key = value are understood. Blank lines and lines starting with
/// # or ; are skipped. The template this writes follows that form and the server's
/// loader reads it, so nothing written here is a dialect.
/// </remarks>
internal sealed class IniFile
{
    /// <summary>
    /// The line number is kept with each value for the repeated-key error and for LineOf.
    /// </summary>
    private readonly Dictionary<string, (string Value, int Line)> _values = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every key asked for is recorded, including ones the file does not set.
    /// </summary>
    private readonly HashSet<string> _read = new(StringComparer.OrdinalIgnoreCase);

    private IniFile(string path) => Path = path;

    public string Path { get; }

    /// <summary>Reads and parses a file.</summary>
    public static IniFile Load(string path) => Parse(File.ReadLines(path), path);

    /// <summary>Parses lines already read, keeping the path only for error messages.</summary>
    public static IniFile Parse(IEnumerable<string> lines, string path)
    {
        var ini = new IniFile(path);
        string section = "";
        // Every line is counted, blanks and comments too, so the numbers in errors match what an
        // editor shows.
        int number = 0;

        foreach (string raw in lines)
        {
            number++;
            string line = raw.Trim();

            // Only whole lines are comments, so "port = 80 # web" keeps "80 # web" as its value.
            if (line.Length == 0 || line[0] is '#' or ';')
                continue;

            if (line[0] == '[')
            {
                // "[]" fails the length check, since a header needs at least one character between
                // the brackets.
                if (line[^1] != ']' || line.Length < 3)
                    throw new FormatException($"{path}:{number}: a section header is written [name].");
                section = line[1..^1].Trim();
                continue;
            }

            int equals = line.IndexOf('=');
            // No "=" gives -1 and a leading "=" gives 0. Both are rejected, so no key is ever
            // empty.
            if (equals <= 0)
                throw new FormatException($"{path}:{number}: expected \"key = value\".");

            // The split is on the first "=", so "a = b=c" gives the value "b=c".
            string name = line[..equals].Trim();
            string value = line[(equals + 1)..].Trim();

            // One surrounding pair of quotes is removed and nothing is unescaped, so "x" in quotes
            // reads as x and a bare pair of quotes reads as empty.
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
                value = value[1..^1];

            string key = section.Length == 0 ? name : $"{section}.{name}";
            // Keys compare case-insensitively, so "Port" after "port" in one section counts as a
            // repeat.
            if (ini._values.TryGetValue(key, out var seenAlready))
                throw new FormatException($"{path}:{number}: {key} is already set on line {seenAlready.Line}.");

            ini._values[key] = (value, number);
        }

        return ini;
    }

    /// <summary>The keys that are set and no setting uses, which in this file are misspelled ones.</summary>
    /// <remarks>
    /// Passed over silently, they would be a setting the person believes is in force and
    /// is not, so the loader says about them what a file with an unknown value does.
    /// </remarks>
    public IEnumerable<string> UnreadKeys() => _values.Keys.Where(key => !_read.Contains(key));

    /// <summary>Where in the file a setting's own line is, or 0 for a setting the file does not set.</summary>
    /// <remarks>
    /// Warnings about one value are given with this so someone reading the installer's
    /// output is pointed at the line that needs fixing.
    /// </remarks>
    public int LineOf(string key) => _values.TryGetValue(key, out var value) ? value.Line : 0;

    /// <summary>The file taken out on its own, so each setting is applied in the one place that names it.</summary>
    public IEnumerable<KeyValuePair<string, string>> Entries
        => _values.Select(entry => KeyValuePair.Create(entry.Key, entry.Value.Value));

    /// <summary>Returns a setting, and remembers it was asked for.</summary>
    /// <remarks>
    /// A setting nothing asked about afterwards is one with no effect, which a misspelled
    /// key is. An empty value reads the same as one not set, which is why every setting
    /// is read before a check for the keys left unread.
    /// </remarks>
    public string? Get(string key)
    {
        _read.Add(key);
        return _values.TryGetValue(key, out var value) && value.Value.Length > 0 ? value.Value : null;
    }

    /// <summary>Renders a set of values as the file this type reads back, grouped by section.</summary>
    /// <remarks>
    /// Sections not in the section order are written after the known ones, and a key
    /// with no dot is written before any section, which is where a setting with no
    /// section has to go for this file to read it back.
    /// </remarks>
    public static string Format(IEnumerable<KeyValuePair<string, string>> values, string? header = null)
    {
        var text = new StringBuilder();
        // Each header line gets "# " so Parse skips it on the way back in.
        if (header is not null)
            foreach (string line in header.Split('\n'))
                text.Append("# ").AppendLine(line.TrimEnd());

        // Everything before the last dot is the section, so "a.b.c" goes under [a.b] as c, which
        // Parse joins back into "a.b.c". Keys with no section come first, then sections in
        // SectionOrder, then others by name. The lowercasing matches the case-insensitive
        // grouping.
        var sections = values
            .Select(entry => (
                Section: entry.Key.Contains('.') ? entry.Key[..entry.Key.LastIndexOf('.')] : "",
                Name: entry.Key[(entry.Key.LastIndexOf('.') + 1)..],
                entry.Value))
            .GroupBy(entry => entry.Section, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key.Length == 0 ? -1
                : Array.IndexOf(SectionOrder, group.Key.ToLowerInvariant()) is var at && at >= 0 ? at : SectionOrder.Length)
            .ThenBy(group => group.Key, StringComparer.Ordinal);

        foreach (var group in sections)
        {
            // A blank line separates groups and follows any header, but never starts the text.
            if (text.Length > 0)
                text.AppendLine();
            if (group.Key.Length > 0)
                text.Append('[').Append(group.Key).AppendLine("]");

            // Names are sorted so the same values always render the same text whatever order they
            // came in.
            foreach (var (_, name, value) in group.OrderBy(entry => entry.Name, StringComparer.Ordinal))
            {
                // A value a reader would keep only part of, or that carries their quotes
                // inside, goes back out the way a hand edit of it could be.
                bool needsQuoting = value.Length > 0 && value[0] == '"'
                    || value.Length > 0 && (char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[^1]));
                // Parse trims spaces at either end and strips one surrounding pair of quotes, so a
                // value " x" goes out wrapped in quotes and reads back as " x".
                text.Append(name).Append(" = ").AppendLine(needsQuoting ? $"\"{value}\"" : value);
            }
        }

        return text.ToString();
    }

    /// <summary>The order sections are written in, which is the order the example config shows them.</summary>
    private static readonly string[] SectionOrder =
    [
        "server", "tls", "database", "widget",
        "agents", "twilio", "limits", "retention", "health", "log",
    ];
}
