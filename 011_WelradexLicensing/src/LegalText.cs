using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Welradex.Licensing;

/// <summary>
/// One of the legal texts this build carries. The text is the version:
/// the registry points at the same commit as the binary, so whatever was
/// built from that commit is what the person is agreeing to.
/// </summary>
public sealed partial class LegalText
{
    private readonly string[] _lines;
    private LegalText(string title, string version, string date, string[] lines)
    {
        Title = title;
        Version = version;
        Date = date;
        _lines = lines;
    }

    public string Title { get; }
    /// Yyyy-mm-dd, and the version is the date, which is the agreement's own rule.
    public string Version { get; }
    /// As the agreement prints it.
    public string Date { get; }

    /// Enabling a protection acceptance exactly the current text, either on
    /// its internal version or, once per text when the date is the only
    /// thing that moved, on its version number.
    public bool IsAcceptedBy(string accepted)
    {
        // A saved version equal to this text's date-version always counts; the bare number counts
        // only while this text is still the dated version that number stands for, so "2" stops
        // matching once the Guard text moves past 2026-10-08.
        return accepted is not null
            && (accepted == Version
                || (Numbered.TryGetValue(Title, out var old)
                    && old.Version == Version
                    && old.For == accepted));
    }

    /// Plain English for what such an acceptance is, kept next to what the
    /// numbers mean because they only move together.
    public static string Words(string accepted)
    {
        // "2026-10-08" becomes "last modified 8 October 2026"; anything that is not such a date,
        // like "2", reads as "version 2".
        return DateOnly.TryParseExact(accepted, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? $"last modified {date.ToString(DateFormat, CultureInfo.InvariantCulture)}"
            : $"version {accepted}";
    }

    /// Texts whose acceptance may also be given by their version number,
    /// each paired with the dated version that number stands for.
    private static readonly Dictionary<string, (string For, string Version)> Numbered = new(StringComparer.Ordinal)
    {
        ["Welradex Guard License Agreement"] = ("2", "2026-10-08"),
        ["Welradex Registry License Agreement"] = ("1", "2026-10-17"),
    };

    /// The layout of the date under a text's heading.
    private const string DateFormat = "d MMMM yyyy";
    /// <summary>
    /// Only the first non-blank line after the heading is tried, and it must be exactly this shape,
    /// e.g. "Last modified 8 October 2026".
    /// </summary>
    [GeneratedRegex(@"^Last modified (\d{1,2} [A-Z][a-z]+ \d{4})$")]
    private static partial Regex DateLine();

    public static LegalText Parse(string markdown)
    {
        // Line endings are normalised and trailing newlines dropped, so lines[0] always exists,
        // even for empty input, which then fails the heading check.
        var lines = markdown.Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd('\n').Split('\n');
        if (!lines[0].StartsWith("# ", StringComparison.Ordinal))
            throw new FormatException("a legal text starts with \"# Title\"");

        var date = DateLine().Match(lines.Skip(1).FirstOrDefault(line => line.Trim().Length > 0) ?? "");
        // The regex alone accepts impossible dates like "31 Foo 2026"; the exact parse against
        // DateFormat rejects them.
        if (!date.Success || !DateOnly.TryParseExact(date.Groups[1].Value, DateFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var modified))
            throw new FormatException("a legal text has \"Last modified D Month YYYY\" under its title");

        // The version is the date turned into yyyy-MM-dd, while Date keeps the printed form.
        return new LegalText(lines[0][2..].Trim(),
            modified.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            date.Groups[1].Value, lines);
    }

    public static LegalText FromResource(Assembly assembly, string resourceName)
    {
        // Resource names are case-sensitive and include the default namespace prefix.
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"{resourceName} is not embedded in this build");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return Parse(reader.ReadToEnd());
    }

    /// Plain text about 78 columns. Nothing about typography is changed:
    /// curly quotes, dashes and so on stay as the text has them.
    public string ToPlainText(int width = 78)
    {
        var output = new StringBuilder();
        var block = new List<string>();
        // A block is a run of non-blank lines; headings take only their first line, and a block is
        // a list only if every line starts with "- ".
        void Flush()
        {
            if (block.Count == 0) return;
            if (block[0].StartsWith("# ", StringComparison.Ordinal))
                output.Append(block[0][2..].ToUpperInvariant()).Append('\n');
            else if (block[0].StartsWith("## ", StringComparison.Ordinal))
                output.Append(block[0][3..]).Append('\n');
            else if (block.All(item => item.StartsWith("- ", StringComparison.Ordinal)))
                foreach (var item in block)
                    Wrap(item[2..], "  - ", "    ");
            else
                Wrap(string.Join(' ', block), "", "");
            output.Append('\n');
            block.Clear();
        }
        void Wrap(string text, string first, string rest)
        {
            var line = new StringBuilder(first);
            var empty = true;
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // A word longer than the width is never split: it goes alone on its own line and
                // overflows.
                if (!empty && line.Length + 1 + word.Length > width)
                {
                    output.Append(line).Append('\n');
                    line.Clear().Append(rest);
                    empty = true;
                }
                if (!empty) line.Append(' ');
                line.Append(word);
                empty = false;
            }
            output.Append(line).Append('\n');
        }

        var fenced = false;
        foreach (var line in _lines)
        {
            // A fence line flushes pending prose and is itself left out; fenced lines pass through
            // unwrapped with their original indentation.
            if (line.StartsWith("```", StringComparison.Ordinal))
            {
                Flush();
                fenced = !fenced;
                // Closing a fence adds the blank line that Flush adds after other blocks.
                if (!fenced) output.Append('\n');
            }
            else if (fenced)
                output.Append(line).Append('\n');
            else if (line.Trim().Length == 0)
                Flush();
            else
                block.Add(line.Trim());
        }
        Flush();
        // Exactly one trailing newline, whatever the last block left.
        return output.ToString().TrimEnd('\n') + "\n";
    }
}
