/*
 * Turns the text around the caret into completions and one-line hints for the editor. Ini, Conf,
 * Yaml and Docker read the line before the caret to tell whether a key, directive or instruction
 * is being typed, or a value after one. They then fill an Offer that starts at the word being
 * replaced, with catalog entries, an entry's values, or names captured from the file by the
 * regular expressions here. Done gives the list, and null means nothing is offered. Hint takes a
 * whole text and an index, picks the word at the index by each language's rules, and returns an
 * entry's form and explanation, or "".
 */
using System.Text.RegularExpressions;
using Remote.Scripting;

namespace Remote.Editing;

/// <summary>
/// Completions and hints for the editor: the words, settings, directives and
/// names a file's language and dialect know, and the words the file itself
/// already uses.
/// </summary>
public static partial class CodeSense
{
    /// <summary>
    /// Completions for ini-style files: a section name inside an unclosed [, values after the first
    /// = or :, and otherwise the setting being typed at the start of the line.
    /// </summary>
    static Completions? Ini(Place place)
    {
        string before = place.Before,
            line = before.TrimStart()!;
        Dialect dialect = place.Dialect;
        // Semicolons as well as # mark comment lines here, and comment lines get nothing.
        if (line.StartsWith('#') || line.StartsWith(';'))
        {
            return null;
        }
        // Example: for the line "[Ser" with the caret at 10, the offer starts at 10 - 3 = 7, just
        // after the bracket, so the bracket itself is kept.
        if (line.StartsWith('[') && !line.Contains(']'))
        {
            // A section name is inserted together with its closing bracket.
            var offer = new Offer(place, place.Caret - (line.Length - 1));
            // Only MySQL and systemd files have a fixed list of sections; every other dialect gets
            // only the sections captured from the file.
            offer.Add(dialect == Dialect.MySql ? MySqlSections : dialect == Dialect.Systemd ? SystemdSections : [], "section", "A section of this kind of file.", false);
            offer.Add(Captured(Section(), place.Text), "section", "A section of this file.", false);
            Completions? list = offer.Done();
            if (list is null)
            {
                return null;
            }

            return list with { Items = [.. list.Items.Select(item => item with { Insert = item.Label + "]" })] };
        }
        // The first = or : on the line turns the rest into a value: for "Restart=on-f" the key is
        // "Restart".
        int at = before.IndexOfAny(['=', ':']);
        if (at >= 0)
        {
            string key = before[..at].Trim();
            // Systemd names are looked up together with the section of the caret's line, because
            // the same name can belong to several sections: Service.Type and Mount.Type.
            Entry? entry = dialect == Dialect.Systemd ? Systemd(SectionAt(place.Text, place.LineStart), key.AsSpan()) : SettingsOf(dialect)?.Find(key);
            // The characters -, . and : count as word characters, so values such as on-failure or
            // file: are replaced whole.
            int from = place.WordStart("-.:");
            // Unless asked for, nothing is offered at the start of an empty word, except right
            // after the = itself. So "Restart=" shows the values at once, while "Restart=no " with
            // the caret after the space does not.
            if (entry is null || entry.Args.Length == 0 || (!place.Asked && place.Caret == from && before.TrimEnd().Length != at + 1))
            {
                return null;
            }
            var answer = new Offer(place, from);
            answer.Add(entry.Args, key, entry.Form, false);
            return answer.Done();
        }
        int begins = place.Caret - line.Length;
        if (line.Contains(' ') || !Wanted(place, begins, 2))
        {
            return null;
        }

        var given = new Offer(place, begins);
        if (dialect == Dialect.Systemd)
        {
            string section = SectionAt(place.Text, place.LineStart);
            // Only entries of the current section are offered, without their prefix: in [Service],
            // Service.Restart is offered as "Restart" and inserted as "Restart=".
            foreach (Entry entry in SystemdCatalog.Value.All.Where(entry => entry.Word.StartsWith(section + ".", StringComparison.Ordinal)))
            {
                string name = entry.Word[(section.Length + 1)..];
                given.Add(name, name + "=", entry.Form, entry.Says, false);
            }
        }
        else
        {
            Catalog? list = SettingsOf(dialect);
            if (list is not null)
            {
                // A key that starts with ! is inserted bare, and so is an entry whose form has no
                // =, such as !includedir and skip-name-resolve. Every other key gets " = " after
                // it, as in "bind-address = ".
                given.Add(list, entry => entry.Word.StartsWith('!') || entry.Form.IndexOf('=') < 0 ? entry.Word : entry.Word + " = ");
            }
        }
        // The text being typed is left out, so the line does not offer itself back.
        given.Add(Captured(Setting(), place.Text).Where(name => name != line), "in this file", "A setting this file has elsewhere.", false);
        return given.Done();
    }

    /// <summary>The statement being written: the text after the last ;, { or }.</summary>
    static string StatementOf(string before)
    {
        // LastIndexOfAny gives -1 when none of the marks occurs, so the whole text is then the
        // statement. For "location / { proxy_pa" the result is "proxy_pa".
        int start = before.LastIndexOfAny([';', '{', '}']) + 1;
        return before[start..].TrimStart();
    }

    /// <summary>
    /// Completions for whitespace-separated configuration files: nginx variables after a $, the
    /// directive being typed, or the values of a known directive after it.
    /// </summary>
    static Completions? Conf(Place place)
    {
        string before = place.Before,
            line = before.TrimStart();
        Dialect language = place.Dialect;
        if (line.StartsWith('#'))
        {
            return null;
        }
        if (language == Dialect.Nginx && DollarAtEnd().Match(before) is { Success: true } variable && !before.EndsWith('{'))
        {
            // Without a captured name the offer starts at the caret; with one it starts where that
            // name begins, so the typed part is replaced.
            var offer = new Offer(place, place.Caret - (variable.Groups[1].Success ? variable.Groups[1].Length : 0));
            offer.Add(NginxVariableCatalog.Value);
            offer.Add(Captured(NginxSet(), place.Text), "variable", "A variable this file sets.", false);
            return offer.Done();
        }
        string word = StatementOf(before);
        Catalog? catalog = SettingsOf(language);
        // Apache's section tags keep their < and crontab's shortcuts keep their @, so <VirtualHost
        // and @reboot are each read as one word.
        int begins = place.WordStart(language == Dialect.Apache ? "<-" : language == Dialect.Crontab ? "@-" : "-.");
        if (!word.Any(char.IsWhiteSpace))
        {
            int typing = place.Caret - word.Length;
            // A crontab word starting with @ passes 1 to Wanted instead of 2.
            if (!Wanted(place, typing, language == Dialect.Crontab && word.StartsWith('@') ? 1 : 2))
            {
                return null;
            }
            var offer = new Offer(place, typing);
            if (catalog is not null)
            {
                // Crontab words are inserted bare; all others get a trailing space so that the
                // arguments can follow.
                offer.Add(catalog, entry => language == Dialect.Crontab ? entry.Word : entry.Word + " ", language != Dialect.Nginx);
            }
            offer.Add(Captured(Statement(), place.Text).Where(name => name != word), "in this file", "A statement this file has elsewhere.", false);
            return offer.Done();
        }
        string first = word[..word.IndexOfAny([' ', '\t'])];
        Entry? entry = catalog?.Find(first);
        // True when only the directive and whitespace have been written, as in "gzip ".
        bool complete = word.Trim() == first;
        // When no values can be shown, an explicit request still gets the file's words; without a
        // request nothing is offered.
        if (entry is null || entry.Args.Length == 0 || (!place.Asked && ((place.Caret == begins && !complete) || place.InCommentOrText())))
        {
            if (!place.Asked)
            {
                return null;
            }
            var offer = new Offer(place, begins);
            offer.Add(FileWords(place, begins), "in this file", "A word of this file.", false);
            return offer.Done();
        }
        var given = new Offer(place, begins);
        // Example: after "gzip " the offer is on and off.
        given.Add(entry.Args, entry.Word, entry.Form, true);
        return given.Done();
    }

    [GeneratedRegex(@"\bset\s+\$([A-Za-z_]\w*)")] private static partial Regex NginxSet();

    /// <summary>
    /// Captures the first identifier of each line when whitespace follows it: "  listen 80;" gives
    /// listen.
    /// </summary>
    [GeneratedRegex(@"^\s*([A-Za-z_][\w\-]*)\s", RegexOptions.Multiline)]
    private static partial Regex Statement();

    /// <summary>
    /// Captures a line's key after an optional "- " list marker: "  - image: nginx" gives image.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:-\s+)?([A-Za-z_][\w.\-]*):", RegexOptions.Multiline)]
    private static partial Regex YamlKey();

    static Completions? Yaml(Place place)
    {
        // Spaces and list dashes are both stripped, so "  - rest" is read as the key rest.
        string before = place.Before,
            line = before.TrimStart([' ', '-']);
        if (line.StartsWith('#'))
        {
            return null;
        }
        Catalog? catalog = SettingsOf(place.Dialect);
        int colon = line.IndexOf(':');
        if (colon < 0)
        {
            int begins = place.Caret - line.Length;
            if (line.Contains(' ') || !Wanted(place, begins, 2))
            {
                return null;
            }
            var offer = new Offer(place, begins);
            if (catalog is not null)
            {
                offer.Add(catalog, entry => entry.Word + ": ");
            }
            offer.Add(Captured(YamlKey(), place.Text).Where(name => name != line), "in this file", "A name this file has elsewhere.", false);
            return offer.Done();
        }
        Entry? entry = catalog?.Find(line[..colon].Trim());
        // A " counts as part of the word, so quoted values such as "no" in compose files are
        // replaced whole.
        int began = place.WordStart("-\"");
        // Unless asked, values are not offered at an empty word once something already follows the
        // colon: "restart: " shows them, but "restart: always " does not.
        if (entry is null || entry.Args.Length == 0 || (!place.Asked && place.Caret == began && line[(colon + 1)..].Trim().Length > 0))
        {
            return null;
        }
        var done = new Offer(place, began);
        done.Add(entry.Args, entry.Word, entry.Form, false);
        return done.Done();
    }

    // Dockerfile: the first word of a line is an instruction; after RUN the
    // rest of the line is shell.

    static Completions? Docker(Place place)
    {
        string line = place.Before.TrimStart()!;
        if (line.StartsWith('#'))
        {
            return null;
        }
        // A line without whitespace is still its instruction; Wanted gets 1 here, where Ini and
        // Conf pass 2.
        if (!line.Any(char.IsWhiteSpace))
        {
            int begins = place.Caret - line.Length;
            if (!Wanted(place, begins, 1))
            {
                return null;
            }
            var given = new Offer(place, begins);
            given.Add(DockerCatalog.Value, entry => entry.Word + " ", true);
            return given.Done();
        }
        if (!line.StartsWith("RUN ", StringComparison.OrdinalIgnoreCase))
        {
            // Other instructions get only the general words, and only when asked for.
            return place.Asked ? Words(place, null, null) : null;
        }
        return Shell(place);
    }

    [GeneratedRegex(@"\.([A-Za-z_]\w*)")] private static partial Regex Member();

    /// <summary>
    /// Words for this place: the <paramref name="catalog"/>, the language's own
    /// words and the file's words; after a <c>.</c>, the
    /// <paramref name="members"/> and what the file has after a point.
    /// </summary>
    static Completions? Words(Place place, Catalog? catalog, Catalog? members)
    {
        int began = place.WordStart("");
        void Add(Offer after)
        {
            if (members is not null)
            {
                after.Add(members);
            }
            after.Add(Captured(Member(), place.Text).Where(name => name != after.Typed), "in this file", "Something this file has after a point.", false);
        }
        // The dot counts as member access only when a letter, digit, _, quote or closing bracket
        // stands before it on the same line. So a dot at the start of a line, or one after a
        // space, does not count.
        if (began > place.LineStart && place.Text[began - 1] == '.' && began - 1 > place.LineStart && (char.IsLetterOrDigit(place.Text[began - 2]) || place.Text[began - 2] is '"' or '\'' or ')' or ']' or '_'))
        {
            if (!place.Asked && place.InCommentOrText())
            {
                return null;
            }
            var offer = new Offer(place, began);
            Add(offer);
            return offer.Done();
        }
        if (!Wanted(place, began, 2) || (!place.Asked && catalog is null && place.Language.Words.Count == 0))
        {
            return null;
        }
        var done = new Offer(place, began);
        if (catalog is not null)
        {
            done.Add(catalog);
        }
        done.Add(place.Language.Words, place.Language.Name, "A word of " + place.Language.Name + ".", place.Language.IgnoreCase);
        // The file's own words are added only when asked for or after at least three typed
        // characters.
        if (place.Asked || place.Caret - began >= 3)
        {
            done.Add(FileWords(place, began), "in this file", "A word of this file.", false);
        }
        return done.Done();
    }

    /// <summary>
    /// Example: for gzip this gives "gzip on | off;  -  Whether answers are compressed."
    /// </summary>
    static string Told(Entry entry) => entry.Form + "  -  " + entry.Says;

    /// <summary>
    /// The word around <paramref name="index"/>; <paramref name="extra"/> are
    /// the characters a word is made of besides letters, digits and _.
    /// </summary>
    static (int Start, int End) WordAt(string text, int index, string extra)
    {
        bool Part(char d) => char.IsLetterOrDigit(d) || d == '_' || extra.Contains(d);
        // Clamping keeps an index past the end usable. With extra "-.", "rm -rf x" at index 4
        // gives (3, 6), which is the word -rf.
        int start = Math.Clamp(index, 0, text.Length);
        while (start > 0 && Part(text[start - 1])) { start--; }
        int end = Math.Clamp(index, 0, text.Length);
        while (end < text.Length && Part(text[end])) { end++; }
        return (start, end);
    }

    /// <summary>The word this place is an argument of: the one left of it when its bracket is still open.</summary>
    static string? CalledAt(string text, int index)
    {
        int line = index == 0 ? 0 : text.LastIndexOf('\n', Math.Min(index, text.Length) - 1) + 1,
            depth = 0;
        // Walks left to the start of the line, counting each ) as one level of nesting that a
        // later ( has to close.
        for (int i = Math.Min(index, text.Length) - 1; i >= line; i--)
        {
            if (text[i] == ')')
            {
                depth++;
            }
            else if (text[i] == '(')
            {
                // The depth is compared before it is lowered. For "strlen(trim($x), " the ( of
                // trim meets depth 1 and is skipped, and the ( of strlen meets 0 and yields
                // strlen.
                if (depth-- != 0)
                {
                    continue; // This bracket is already closed; the open one is further out.
                }

                (int begins, int ends) = WordAt(text, i, "");
                return text[begins..ends].ToString() is { Length: > 0 } word ? word : null; // No word, no call: a parenthesised expression.
            }
        }
        return null; // The call was started on another line.
    }

    /// <summary>
    /// A one-line description of the word or statement at
    /// <paramref name="index"/>, from the language's catalogs; empty when
    /// there is none.
    /// </summary>
    /// <param name="language">The editor's language.</param>
    /// <param name="path">The file's path, which helps tell its dialect.</param>
    /// <param name="text">What the file holds.</param>
    /// <param name="index">Where the caret is in <paramref name="text"/>.</param>
    public static string Hint(CodeLanguage language, string path, string text, int index)
    {
        if (index < 0 || index > text.Length || text.Length > 2_000_000) // Outside the text, or a file too large to look through.
        {
            return "";
        }
        // An index equal to the text's length is allowed, so a caret at the very end still has a
        // line.
        int start = index == 0 ? 0 : text.LastIndexOf('\n', index - 1) + 1,
            stop = text.IndexOf('\n', index) is var found && found >= 0 ? found : text.Length;
        string line = text[start..stop];
        if (language == CodeLanguage.Shell || (language == CodeLanguage.Dockerfile && line.TrimStart().StartsWith("RUN ", StringComparison.OrdinalIgnoreCase)))
        {
            // The word under the caret, between its marks: '-option', '$var'.
            (int begins, int ends) = WordAt(text, index, "-.");
            string word = text[begins..ends];
            if (begins > 0 && text[begins - 1] is '$' or '{')
            {
                if (word.Length > 0)
                {
                    return ShellVariableCatalog.Value.Find(word) is { } variable ? Told(variable) : ShellAssigned().Matches(text).FirstOrDefault(match => match.Groups[1].Value == word) is { } set ? $"${word}  -  Given its value on line {text.AsSpan(0, set.Index).Count('\n') + 1} of this script." : "";
                }
            }
            // Keywords win over commands. Failing both, the hint is that of the name CommandOf
            // takes from the line's text before the word, if the command catalog knows that name.
            return (ShellKeywordCatalog.Value.Find(word) ?? ShellCommandCatalog.Value.Find(word)) is { } name ? Told(name)
                : CommandOf(text[start..begins]) is { } command && ShellCommandCatalog.Value.Find(command) is { } program ? Told(program) : "";
        }
        if (language == CodeLanguage.Dockerfile)
        {
            return DockerCatalog.Value.Find(line.TrimStart().Split(' ', 2)[0]) is { } instruction ? Told(instruction) : "";
        }
        if (language == CodeLanguage.Php && InPhp(text, index))
        {
            (int begins, int ends) = WordAt(text, index, "");
            string word = text[begins..ends];
            // WordAt leaves the $ outside the word, so it is put back to match keys such as $_GET.
            // A word that is not found is retried with the name of the call the caret is inside.
            return begins > 0 && text[begins - 1] == '$'
                ? PhpVariableCatalog.Value.Find("$" + word) is { } variable ? Told(variable) : ""
                : PhpHint(word, text) ?? (CalledAt(text, index) is { } called ? PhpHint(called, text) : null) ?? "";
        }
        if (language == CodeLanguage.Html || language == CodeLanguage.Php)
        {
            (int begins, int ends) = WordAt(text, index, "-");
            string word = text[begins..ends];
            // A word right after < or </ is a tag. Any other word counts as an attribute only when
            // = follows it directly.
            bool tag = begins > 0 && (text[begins - 1] == '<' || (text[begins - 1] == '/' && begins > 1 && text[begins - 2] == '<'));
            return word.Length == 0 ? "" : tag ? HtmlTagCatalog.Value.Find(word) is { } element ? Told(element) : ""
                : ends < text.Length && text[ends] == '=' && HtmlAttributeCatalog.Value.Find(word) is { } attribute ? Told(attribute) : "";
        }
        if (language == CodeLanguage.Css)
        {
            int colon = line.IndexOf(':');
            // For "@media (max-width: 600px)" the text before the colon is not a property, so its
            // first word, @media, is tried as a rule.
            string name = (colon > 0 ? line[..colon] : line).Trim().TrimStart('{').Trim();
            return CssCatalog.Value.Find(name) is { } property ? Told(property)
                : name.StartsWith('@') && CssRuleCatalog.Value.Find(name.Split(' ')[0]) is { } rule ? Told(rule) : "";
        }
        if (language == CodeLanguage.Ini || language == CodeLanguage.Toml)
        {
            Dialect dialect = DialectOf(language, path, text);
            int cut = line.IndexOfAny(['=', ':']);
            // Bracketed suffixes are cut off for the lookup: "php_admin_value[memory_limit] =
            // 256M" is found as php_admin_value.
            string name = (cut > 0 ? line[..cut] : line).Trim();
            int at = name.IndexOf('[');
            return (dialect == Dialect.Systemd ? Systemd(SectionAt(text, start), name.AsSpan()) : SettingsOf(dialect)?.Find(at > 0 ? name[..at] : name)) is { } entry
                ? Told(entry)
                : "";
        }
        if (language == CodeLanguage.Conf)
        {
            Dialect dialect = DialectOf(language, path, text);
            (int begins, int ends) = WordAt(text, index, dialect == Dialect.Crontab ? "@-" : "-.");
            string word = text[begins..ends];
            if (dialect == Dialect.Nginx && begins > 0 && text[begins - 1] == '$' && NginxVariableCatalog.Value.Find(word) is { } variable)
            {
                return Told(variable);
            }
            // The word itself is tried first, then <word when it follows <, else the first token
            // of the statement. So with the caret on "on" in "gzip on;", the hint is gzip's.
            string statement = StatementOf(text[start..Math.Max(start, Math.Min(ends, text.Length))]).Split([' ', '\t', '>'], 2)[0];
            Catalog? list = SettingsOf(dialect);
            if ((list?.Find(word) ?? list?.Find(begins > 0 && text[begins - 1] == '<' ? "<" + word : statement)) is { } answer)
            {
                return Told(answer);
            }
            // Crontab schedule lines start with a digit or *, and they get a fixed explanation of
            // the five time fields.
            return dialect == Dialect.Crontab && line.TrimStart().Length > 0 && (char.IsAsciiDigit(line.TrimStart()[0]) || line.TrimStart()[0] == '*')
                ? "minute  hour  day-of-month  month  day-of-week  command  -  When the command runs: * is every one, */5 every fifth, 1-5 a range, 1,15 a list. (In /etc/crontab and /etc/cron.d a user stands in front of the command.)" : "";
        }
        if (language == CodeLanguage.Yaml)
        {
            string key = line.TrimStart([' ', '-']);
            int at = key.IndexOf(':');
            return at > 0 && SettingsOf(DialectOf(language, path, text))?.Find(key[..at].Trim()) is { } entry ? Told(entry) : "";
        }
        Catalog? from, fromMembers;
        (from, fromMembers) = language == CodeLanguage.JavaScript ? (JavaScriptCatalog.Value, JavaScriptMemberCatalog.Value) : language == CodeLanguage.Python ? (PythonCatalog.Value, PythonMemberCatalog.Value) : ((Catalog?)null, (Catalog?)null);
        if (from is not null && fromMembers is not null)
        {
            (int begins, int ends) = WordAt(text, index, "");
            string word = text[begins..ends];
            // After a dot, the members are searched before the words; elsewhere only the words
            // are. Failing that, the name of the enclosing call is tried, words first.
            return (begins > 0 && text[begins - 1] == '.' ? fromMembers.Find(word) ?? from.Find(word) : from.Find(word)) is { } member ? Told(member)
                : CalledAt(text, index) is { } called && (from.Find(called) ?? fromMembers.Find(called)) is { } call ? Told(call) : "";
        }
        return "";
    }
}
