using System.Text.RegularExpressions;
using Remote.Scripting;

namespace Remote.Editing;

public static partial class CodeSense
{
    /// <summary>Above this many characters the file's own words are not gathered, so a large file costs no more on each key.</summary>
    public const int FileLimit = 500_000;

    /// <summary>Above this many characters nothing is offered at all.</summary>
    public const int MaxText = 2_000_000;

    /// <summary>The kind of settings file a text is, where its language alone does not say.</summary>
    private enum Dialect { None, Nginx, Apache, Sshd, Ssh, Crontab, Systemd, Fpm, PhpIni, MySql, Compose }

    /// <summary>One line of a catalogue: the word, how it is written, what it does, and the values it takes.</summary>
    private sealed record Entry(string Word, string Form, string Says, string[] Args);

    /// <summary>
    /// The words of a catalogue text, a line each: <c>word ## form ## says</c>, and at times <c>## values</c> separated by
    /// spaces. With <c>members</c> its words are found whatever their case, as the language itself reads them.
    /// </summary>
    private sealed class Catalog
    {
        private readonly List<Entry> _entries = [];
        private readonly Dictionary<string, Entry> _words;
#if NETFRAMEWORK
        private readonly StringDictionaryLookup _spans;
#else
        private readonly Dictionary<string, Entry>.AlternateLookup<ReadOnlySpan<char>> _spans;
#endif

        public Catalog(string kind, string text, bool members = false)
        {
            Kind = kind;
            _words = new(members ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            foreach (string line in text.Split('\n'))
            {
                string[] parts = line.Split(" ## ");
                if (parts.Length < 3 || parts[0].Trim().Length == 0) continue;
                Entry entry = new(parts[0].Trim(), parts[1].Trim(), parts[2].Trim(),
                    parts.Length > 3 ? parts[3].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : []);
                _entries.Add(entry);
                // A word listed twice is found as it is listed first.
                _words.TryAdd(entry.Word, entry);
            }
            _spans = _words.GetAlternateLookup<ReadOnlySpan<char>>();
        }

        /// <summary>What the catalogue's words are ("command", "PHP"): said of an entry without a form.</summary>
        public string Kind { get; }

        public IEnumerable<Entry> All => _entries;

        public Entry? Find(string word) => _words.GetValueOrDefault(word);

        public Entry? Find(ReadOnlySpan<char> word) => _spans.TryGetValue(word, out Entry? entry) ? entry : null;
    }

    /// <summary>Where the caret is, in what, and what is typed before it on its line.</summary>
    private sealed class Place
    {
        public Place(CodeLanguage language, string? path, string text, int caret, bool asked)
        {
            Language = language;
            Text = text;
            Caret = caret;
            Asked = asked;
            LineStart = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
            Dialect = DialectOf(language, path ?? "", text);
        }

        public CodeLanguage Language { get; }
        public string Text { get; }
        public int Caret { get; }

        /// <summary>Whether the list was asked for, rather than offered while typing.</summary>
        public bool Asked { get; }

        public int LineStart { get; }
        public Dialect Dialect { get; }

        /// <summary>The caret's line up to the caret.</summary>
        public string Before => Text[LineStart..Caret];

        /// <summary>Where the word the caret is at the end of begins: letters, digits, <c>_</c> and <paramref name="extra"/>,
        /// never before its line.</summary>
        public int WordStart(string extra = "")
        {
            int start = Caret;
            while (start > LineStart && (char.IsLetterOrDigit(Text[start - 1]) || Text[start - 1] == '_' || extra.Contains(Text[start - 1]))) start--;
            return start;
        }

        /// <summary>Whether the caret is in a comment or a string, as the language colours the text up to it.</summary>
        public bool InCommentOrText()
        {
            int end = Text.IndexOf('\n', Caret) is var found and >= 0 ? found : Text.Length;
            // A large text is coloured from the caret's line alone, which misses only what runs on from the lines before.
            string shown = Text.Length > FileLimit ? Text[LineStart..end] : Text[..end];
            string[] lines = shown.Split('\n');
            IReadOnlyList<Token>[] colours = Language.Colour(shown, lines);
            if (colours.Length == 0) return false;
            string line = lines[^1];
            int at = Caret - LineStart;
            foreach (Token token in colours[^1])
            {
                int stop = token.Start + token.Length;
                if (token.Kind == TokenKind.Comment && token.Start < at && at <= stop) return true;
                // The caret is in a string before its close, or after the end of one left open.
                if (token.Kind is TokenKind.ShellString or TokenKind.Text && token.Start < at
                    && (at < stop || stop == line.Length && (token.Length < 2 || line[stop - 1] != line[token.Start])))
                    return true;
            }
            return false;
        }
    }

    /// <summary>What is offered from one place: gathered from catalogues and word lists, the ones the typed word starts
    /// each found once. With <c>ignoreCase</c> the typed word is matched whatever its case.</summary>
    private sealed class Offer(Place place, int start)
    {
        private readonly List<(Completion Item, bool IgnoreCase)> _items = [];

        /// <summary>What is typed of the word.</summary>
        public string Typed => place.Text[start..place.Caret];

        public void Add(Catalog catalog, Func<Entry, string>? insert = null, bool ignoreCase = false)
        {
            foreach (Entry entry in catalog.All)
                Add(entry.Word, insert?.Invoke(entry) ?? entry.Word, entry.Form.Length > 0 ? entry.Form : catalog.Kind, entry.Says, ignoreCase);
        }

        public void Add(IEnumerable<string> words, string form, string says, bool ignoreCase = false)
        {
            foreach (string word in words) Add(word, word, form, says, ignoreCase);
        }

        public void Add(string label, string insert, string form, string says, bool ignoreCase) =>
            _items.Add((new Completion(label, insert, form, says), ignoreCase));

        /// <summary>The offer, or null when nothing fits.</summary>
        public Completions? Done()
        {
            string typed = Typed;
            HashSet<string> seen = new(StringComparer.Ordinal);
            List<Completion> fitting = [.. _items
                .Where(item => item.Item.Label.StartsWith(typed, item.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                .Select(item => item.Item)
                .Where(item => item.Label.Length > 0 && seen.Add(item.Label))];
            return fitting.Count == 0 ? null : new Completions(start, place.Caret - start, fitting);
        }
    }

    /// <summary>What is typed for an HTML attribute: a bare one alone, any other with its quotes.</summary>
    private static string Attribute(string name) => Bare.Contains(name) ? name : name + "=\"\"";

    [GeneratedRegex(@"\bfunction\s+&?([A-Za-z_]\w*)\s*(\([^)]*\))")]
    private static partial Regex PhpFunctionDefined();

    /// <summary>What a PHP word is: a function or keyword of the catalogue, or a function the file defines; null for neither.</summary>
    private static string? PhpHint(string word, string text)
    {
        if (word.Length == 0) return null;
        if ((PhpFunctionCatalog.Value.Find(word) ?? PhpWordCatalog.Value.Find(word)) is { } entry) return Told(entry);
        if (text.Length > FileLimit) return null;
        return PhpFunctionDefined().Matches(text).FirstOrDefault(match => match.Groups[1].Value.Equals(word, StringComparison.OrdinalIgnoreCase)) is { } defined
            ? $"{defined.Groups[1].Value}{defined.Groups[2].Value}  -  A function of this file, on line {text.AsSpan(0, defined.Index).Count('\n') + 1}."
            : null;
    }
}
