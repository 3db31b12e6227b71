/*
 * Works out what code completion to offer at a caret in an editor. Complete checks the caret and
 * text size, sends SQL to the SQL syntax helper, wraps everything else in a Place and dispatches
 * by language. Each handler finds where the typed word begins and reads the text before the caret
 * to judge the context: a variable, a member, a tag or a property value. It then fills an Offer
 * from catalogues and from words of the file, and returns its Done result. DialectOf, SettingsOf,
 * SectionAt and Systemd name a server setting file's dialect, its catalogue and the ini section at
 * the caret.
 */
using System.Text.RegularExpressions;
using Remote.Database;
using Remote.Scripting;

namespace Remote.Editing;

public static partial class CodeSense
{
    /// <summary>
    /// Nginx sign: a block opener such as `server ... {` at the start of a line, or one of a few
    /// directives anywhere.
    /// </summary>
    [GeneratedRegex(@"^\s*(server|location|upstream|http|events)\b[^;{]*\{|\b(proxy_pass|fastcgi_pass|server_name|try_files)\b", RegexOptions.Multiline)]
    private static partial Regex NginxSign();
    /// <summary>
    /// Matched case-insensitively, because Apache directives are not case-sensitive.
    /// </summary>
    [GeneratedRegex(@"<VirtualHost|<Directory|RewriteEngine|DocumentRoot|ServerName\s", RegexOptions.IgnoreCase)]
    private static partial Regex ApacheSign();
    /// <summary>
    /// A section header at the start of a line, for example `[Service]`.
    /// </summary>
    [GeneratedRegex(@"^\s*\[(Unit|Service|Install|Timer|Socket|Mount)\]", RegexOptions.Multiline)]
    private static partial Regex SystemdSign();

    /// <summary>The server setting language a text is written in, from its path and its first rows.</summary>
    private static Dialect DialectOf(CodeLanguage language, string path, string text)
    {
        // A leading "/" lets checks like Contains("/cron") match a top-level name, and slashes are
        // normalised. For example, `etc\nginx\site.conf` becomes `/etc/nginx/site.conf` and its
        // name is `site.conf`.
        var full = "/" + path.Replace('\\', '/').ToLowerInvariant();
        var name = full[(full.LastIndexOf('/') + 1)..];
        // Content checks look only at the first 20000 characters, so large files stay cheap to
        // sniff.
        var head = text.Length > 20000 ? text[..20000] : text;

        if (language == CodeLanguage.Conf)
        {
            // The path checks run before the content checks, and the first match wins. sshd comes
            // before ssh, though neither name prefix matches the other.
            if (name.StartsWith("sshd_config", StringComparison.Ordinal) || full.Contains("/sshd_config.d/")) return Dialect.Sshd;
            if (name.StartsWith("ssh_config", StringComparison.Ordinal) || full.EndsWith("/.ssh/config", StringComparison.Ordinal) || full.Contains("/ssh_config.d/")) return Dialect.Ssh;
            // "/cron" matches both `/etc/crontab` and anything under `/etc/cron.d/`.
            if (name.StartsWith("crontab", StringComparison.Ordinal) || full.Contains("/cron")) return Dialect.Crontab;
            if (full.Contains("nginx")) return Dialect.Nginx;
            if (full.Contains("apache") || full.Contains("httpd") || name.StartsWith(".htaccess", StringComparison.Ordinal)) return Dialect.Apache;
            // The content sniff tries Apache before Nginx, so a text with signs of both is taken
            // as Apache.
            if (ApacheSign().IsMatch(head)) return Dialect.Apache;
            if (NginxSign().IsMatch(head)) return Dialect.Nginx;
            return Dialect.None;
        }
        if (language == CodeLanguage.Ini)
        {
            // systemd is tested first, so a unit file under a php path still counts as systemd.
            if (full.Contains("/systemd/") || SystemdSign().IsMatch(head) || name.EndsWith(".service", StringComparison.Ordinal) || name.EndsWith(".timer", StringComparison.Ordinal) || name.EndsWith(".socket", StringComparison.Ordinal) || name.EndsWith(".mount", StringComparison.Ordinal)) return Dialect.Systemd;
            if (full.Contains("/pool.d/") || full.Contains("php-fpm")) return Dialect.Fpm;
            if (name.StartsWith("php.ini", StringComparison.Ordinal) || full.Contains("/php")) return Dialect.PhpIni;
            // `.cnf` may appear anywhere in the file name. A `[mysqld]` header in the first 20000
            // characters is enough on its own.
            if (name.Contains(".cnf") || full.Contains("mysql") || full.Contains("mariadb") || head.Contains("[mysqld]", StringComparison.Ordinal)) return Dialect.MySql;
            return Dialect.None;
        }
        if (language == CodeLanguage.Yaml)
        {
            // A YAML file counts as compose when its name contains "compose" or a line reads
            // exactly `services:`.
            return name.Contains("compose") || Regex.IsMatch(head, @"^services:\s*$", RegexOptions.Multiline) ? Dialect.Compose : Dialect.None;
        }
        return Dialect.None;
    }

    /// <summary>
    /// Maps a dialect to its settings catalogue. Dialect.None and any other value give null.
    /// </summary>
    private static Catalog? SettingsOf(Dialect dialect) => dialect switch
    {
        Dialect.Nginx => NginxCatalog.Value,
        Dialect.Apache => ApacheCatalog.Value,
        Dialect.Sshd => SshdCatalog.Value,
        Dialect.Ssh => SshCatalog.Value,
        Dialect.Crontab => CronCatalog.Value,
        Dialect.PhpIni => PhpIniCatalog.Value,
        Dialect.Fpm => FpmCatalog.Value,
        Dialect.MySql => MySqlCatalog.Value,
        Dialect.Compose => ComposeCatalog.Value,
        _ => null,
    };

    /// <summary>
    /// A word is three or more characters, starting with a letter or an underscore and going on
    /// with letters, digits or underscores.
    /// </summary>
    [GeneratedRegex(@"[\p{L}_][\p{L}\p{N}_]{2,}")]
    private static partial Regex WordPattern();

    /// <summary>The words of the file itself, all but the one that begins at the given place.</summary>
    private static IEnumerable<string> FileWords(Place place, int start)
    {
        // Files over FileLimit give no words, so scanning stays bounded. Skipping the match that
        // starts at the word's own index leaves out the word being typed.
        if (place.Text.Length > FileLimit) yield break;
        foreach (Match match in WordPattern().Matches(place.Text))
            if (match.Index != start) yield return match.Value;
    }

    /// <summary>
    /// Yields capture group 1 of every match, or nothing for texts over FileLimit.
    /// </summary>
    private static IEnumerable<string> Captured(Regex pattern, string text) => text.Length > FileLimit ? [] : pattern.Matches(text).Select(match => match.Groups[1].Value);

    /// <summary>The completions the caret at this place asks for, or null when this language has none.</summary>
    public static Completions? Complete(CodeLanguage language, string? path, string text, int caret, bool asked)
    {
        // A caret outside 0..Length, or a text over MaxText, gives no completions at all.
        if (caret < 0 || caret > text.Length || text.Length > MaxText) return null;
        // SQL completion always uses the MySQL database kind here.
        if (language == CodeLanguage.Sql) return SqlSyntax.Complete(text, caret, asked, DatabaseKind.MySql);
        var place = new Place(language, path, text, caret, asked);
        // Ini and Toml share one handler. Languages not listed here get only file words, with no
        // catalogues.
        return language == CodeLanguage.Shell ? Shell(place)
            : language == CodeLanguage.Php ? Php(place)
            : language == CodeLanguage.Html ? Html(place)
            : language == CodeLanguage.Css ? Css(place)
            : language == CodeLanguage.Ini || language == CodeLanguage.Toml ? Ini(place)
            : language == CodeLanguage.Conf ? Conf(place)
            : language == CodeLanguage.Yaml ? Yaml(place)
            : language == CodeLanguage.Dockerfile ? Docker(place)
            : language == CodeLanguage.JavaScript ? Words(place, JavaScriptCatalog.Value, JavaScriptMemberCatalog.Value)
            : language == CodeLanguage.Python ? Words(place, PythonCatalog.Value, PythonMemberCatalog.Value)
            : Words(place, null, null);
    }

    /// <summary>Whether to offer at all: always when asked, otherwise once enough is typed outside comments and text.</summary>
    private static bool Wanted(Place place, int start, int least = 2) => place.Asked || place.Caret - start >= least && !place.InCommentOrText();

    // ---- shell ---------------------------------------------------------------------------------

    [GeneratedRegex(@"^\s*(?:export\s+|local\s+|readonly\s+|declare\s+(?:-\w+\s+)?)?([A-Za-z_]\w*)=", RegexOptions.Multiline)]
    private static partial Regex ShellAssigned();
    /// <summary>
    /// Group 1 is a `for` loop variable and group 2 is the first name after `read` and its options.
    /// Only that first name of a `read` is captured.
    /// </summary>
    [GeneratedRegex(@"\bfor\s+([A-Za-z_]\w*)\s+in\b|\bread\s+(?:-\w+\s+)*([A-Za-z_]\w*)")]
    private static partial Regex ShellNamed();

    /// <summary>
    /// Function names may contain hyphens, with or without the `function` keyword.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:function\s+)?([A-Za-z_][\w-]*)\s*\(\)", RegexOptions.Multiline)]
    private static partial Regex ShellFunction();

    /// <summary>
    /// Matches `$` or `${` at the end of the text before the caret, with the partial name typed so
    /// far.
    /// </summary>
    [GeneratedRegex(@"\$\{?([A-Za-z_]\w*)?$")]
    private static partial Regex DollarAtEnd();

    /// <summary>The variables this script gives a value to, from the assignment, the loop or the read.</summary>
    private static IEnumerable<string> ShellVariablesOf(string text) => Captured(ShellAssigned(), text).Concat(text.Length > FileLimit ? [] : ShellNamed().Matches(text).Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value));

    /// <summary>The command the caret is at the head of, once its own pieces and any leading keywords are told apart.</summary>
    private static string? CommandOf(string before)
    {
        // start moves past the last pipe, semicolon, brace, paren, backquote or ampersand, so only
        // the current simple command is read.
        var start = 0;
        for (var index = 0; index < before.Length; index++)
            if (before[index] is '|' or ';' or '(' or '{' or '`' or '&') start = index + 1;
        var parts = before[start..].Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).ToList();
        // Leading keywords, `sudo`, Dockerfile `RUN` and `NAME=value` prefixes are dropped. For
        // example, `sudo X=1 ls -l` gives `ls` and `a | grep` gives `grep`.
        while (parts.Count > 0 && (parts[0] is "if" or "do" or "then" or "else" or "elif" or "time" or "!" or "sudo" or "exec" or "while" or "until" or "RUN" || parts[0].Contains('=')))
            parts.RemoveAt(0);
        return parts.Count > 0 ? parts[0] : null;
    }

    /// <summary>A command's word, its options or what they join with, from the catalogue of shell commands.</summary>
    private static Completions? Shell(Place place)
    {
        var before = place.Before;

        var dollar = DollarAtEnd().Match(before);
        if (dollar.Success)
        {
            // The replaced range covers just the partial name. After `${HO` the start is Caret -
            // 2, and after a bare `$` it is Caret, so the `$` and `{` stay.
            var start = place.Caret - (dollar.Groups[1].Success ? dollar.Groups[1].Length : 0);
            var offer = new Offer(place, start);
            offer.Add(ShellVariablesOf(place.Text), "$NAME", "A variable this script gives a value to.");
            offer.Add(ShellVariableCatalog.Value, entry => entry.Word);
            return offer.Done();
        }

        // Hyphen, dot, plus and percent count as part of the word, so `--he` or `+%Y` is replaced
        // whole.
        var word = place.WordStart("-.+%");
        // The slice keeps word - LineStart characters of Before, which is the line up to the
        // current word, so the word itself never counts as the command.
        var command = CommandOf(before[..(word - place.LineStart)]);
        if (command is null)
        {
            if (!Wanted(place, word)) return null;
            var offer = new Offer(place, word);
            offer.Add(Captured(ShellFunction(), place.Text), "function", "A function of this script.");
            offer.Add(ShellKeywordCatalog.Value);
            offer.Add(ShellCommandCatalog.Value);
            if (place.Asked) offer.Add(FileWords(place, word), "in this file", "A word of this file.");
            return offer.Done();
        }

        // A command is looked up first among commands, then among keywords.
        var entry = ShellCommandCatalog.Value.Find(command) ?? ShellKeywordCatalog.Value.Find(command);
        // Right after the command and a space only its arguments that are no options are offered;
        // the options wait for the first letter.
        var afterCommand = place.Caret == word && before.TrimEnd().EndsWith(command, StringComparison.Ordinal) && before.EndsWith(' ');
        if (!place.Asked)
        {
            // When nothing was asked for, there is no offer if the command is unknown or has no
            // arguments, or the caret is in a comment or string. There is also none when nothing
            // is typed yet, unless the caret sits right after the command and it has non-option
            // arguments.
            if (entry is null || entry.Args.Length == 0 || place.Caret == word && (!afterCommand || !entry.Args.Any(argument => !argument.StartsWith('-'))) || place.InCommentOrText()) return null;
        }

        var done = new Offer(place, word);
        // Right after the command, an unasked offer holds only the arguments that do not start
        // with "-".
        if (entry is not null) done.Add(afterCommand && !place.Asked ? entry.Args.Where(argument => !argument.StartsWith('-')) : entry.Args, command, entry.Form);
        if (place.Asked) done.Add(FileWords(place, word), "in this file", "A word of this file.");
        return done.Done();
    }

    // ---- php -----------------------------------------------------------------------------------

    [GeneratedRegex(@"\$[A-Za-z_]\w*")]
    private static partial Regex PhpVariable();
    [GeneratedRegex(@"(?:->|::)([A-Za-z_]\w*)|\bfunction\s+([A-Za-z_]\w*)|\bconst\s+([A-Za-z_]\w*)")]
    private static partial Regex PhpMember();
    [GeneratedRegex(@"\b(?:function|class|interface|trait)\s+([A-Za-z_]\w*)")]
    private static partial Regex PhpDefined();

    [GeneratedRegex(@"(->|::)([A-Za-z_]\w*)?$")]
    private static partial Regex MemberAtEnd();

    /// <summary>Whether the caret sits inside PHP — past a `<?php` or a `<?=` that has not yet been closed.</summary>
    private static bool InPhp(string text, int index)
    {
        // Takes the later of the last `<?php` and the last `<?=` before the caret. The index >= 3
        // guard skips the `<?=` search near the very start.
        var opened = Math.Max(text.LastIndexOf("<?php", Math.Max(0, index - 1), StringComparison.OrdinalIgnoreCase), index >= 3 ? text.LastIndexOf("<?=", index - 1, StringComparison.Ordinal) : -1);
        // A `?>` between the opener and the caret means PHP was closed. For example, in `<?php
        // echo 1; ?> <p` the caret at the end is outside PHP.
        return opened >= 0 && text.IndexOf("?>", opened, index - opened, StringComparison.Ordinal) < 0;
    }

    /// <summary>A PHP function, class or constant, after `$` a variable, after `->` or `::` a member this file has.</summary>
    private static Completions? Php(Place place)
    {
        // Outside PHP the text is completed as HTML.
        if (!InPhp(place.Text, place.Caret)) return Html(place);
        var before = place.Before;
        var word = place.WordStart();

        // A `$` just before the word on the same line means a variable. The offer then starts at
        // the `$`, so the whole variable is replaced.
        if (word > place.LineStart && place.Text[word - 1] == '$')
        {
            var offer = new Offer(place, word - 1);
            // The match starting at the `$` being typed is left out, so the partial variable does
            // not suggest itself.
            offer.Add(place.Text.Length > FileLimit ? [] : PhpVariable().Matches(place.Text).Where(match => match.Index != word - 1).Select(match => match.Value), "variable", "A variable of this file.");
            offer.Add(PhpVariableCatalog.Value);
            return !place.Asked && place.InCommentOrText() ? null : offer.Done();
        }

        var member = MemberAtEnd().Match(before);
        if (member.Success)
        {
            var offer = new Offer(place, word);
            // Each match has exactly one of three groups set: a member after -> or ::, a function
            // name, or a const name. The first successful group gives the name, and the one at the
            // caret's word is skipped.
            offer.Add(place.Text.Length > FileLimit ? [] : PhpMember().Matches(place.Text).Where(match => match.Groups.Values.Skip(1).First(group => group.Success).Index != word).Select(match => match.Groups.Values.Skip(1).First(group => group.Success).Value), "member", "A method, a property or a constant this file has.");
            return !place.Asked && place.InCommentOrText() ? null : offer.Done();
        }

        if (!Wanted(place, word)) return null;
        var done = new Offer(place, word);
        done.Add(Captured(PhpDefined(), place.Text), "in this file", "A function or a class of this file.");
        done.Add(PhpWordCatalog.Value, ignoreCase: true);
        done.Add(PhpFunctionCatalog.Value, ignoreCase: true);
        done.Add(place.Language.Words, "PHP", "A word of PHP.", ignoreCase: true);
        // File words join once three characters are typed, one more than Wanted's default.
        if (place.Asked || place.Caret - word >= 3) done.Add(FileWords(place, word), "in this file", "A word of this file.");
        return done.Done();
    }

    // ---- html, css, ini, web server and engine settings ---------------------------------------

    [GeneratedRegex(@"<(/?)([A-Za-z][\w-]*)[^<>]*?(/?)>")]
    private static partial Regex HtmlTag();

    /// <summary>The innermost tag still open at the end of the text, leaving out void and self-closed tags.</summary>
    private static string? OpenTag(string text)
    {
        // Texts over half of FileLimit are not scanned, and no tag is reported.
        if (text.Length > FileLimit / 2) return null;
        var open = new List<string>();
        foreach (Match match in HtmlTag().Matches(text))
        {
            var name = match.Groups[2].Value;
            if (match.Groups[1].Length > 0)
            {
                // A closing tag drops its last open match and every tag opened after it. So
                // `<div><p><span></div` leaves nothing open.
                var at = open.FindLastIndex(tag => tag.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (at >= 0) open.RemoveRange(at, open.Count - at);
            }
            else if (match.Groups[3].Length == 0 && !Empty.Contains(name)) open.Add(name);
        }
        return open.Count > 0 ? open[^1] : null;
    }

    /// <summary>Tags inside `<`, `</` for the one that is open, attributes of the tag the caret is in.</summary>
    private static Completions? Html(Place place)
    {
        var text = place.Text;
        var word = place.WordStart("-");
        // Finds the last `<` before the caret.
        var lt = text.LastIndexOf('<', Math.Max(0, place.Caret - 1));
        // The caret is in a tag when no `>` follows that `<` before the caret. PHP openers and
        // `<!` comments or doctypes do not count.
        var inTag = lt >= 0 && text.IndexOf('>', lt, place.Caret - lt) < 0 && !text.AsSpan(lt).StartsWith("<?") && !text.AsSpan(lt).StartsWith("<!");

        // `</` directly before the word: offer to close the innermost tag still open before it.
        if (inTag && word == lt + 2 && text[lt + 1] == '/')
        {
            var offer = new Offer(place, word);
            var open = OpenTag(text[..lt]);
            // The offer completes the open tag's name with ">".
            if (open is not null) offer.Add(open, open + ">", "</" + open + ">", "Closes the tag that is open here.", true);
            return offer.Done();
        }

        // The word right after `<` is a tag name.
        if (inTag && word == lt + 1)
        {
            var offer = new Offer(place, word);
            offer.Add(HtmlTagCatalog.Value, ignoreCase: true);
            return offer.Done();
        }

        if (inTag)
        {
            var part = text[lt..place.Caret];
            // An odd count of double or single quotes means the caret is inside an attribute
            // value, where nothing is offered.
            if (part.Count(c => c == '"') % 2 == 1 || part.Count(c => c == '\'') % 2 == 1) return null;
            // Attributes need whitespace before the word, which keeps the tag name itself out.
            // Unasked, at least one character must be typed.
            if (!place.Asked && place.Caret == word || word == 0 || !char.IsWhiteSpace(text[word - 1])) return null;
            // The tag name is the run of letters, digits and hyphens after `<`.
            var tag = new string(part.Skip(1).TakeWhile(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
            var offer = new Offer(place, word);
            var found = HtmlTagCatalog.Value.Find(tag);
            if (found is not null) foreach (var attribute in found.Args)
            {
                var entry = HtmlAttributeCatalog.Value.Find(attribute);
                offer.Add(attribute, Attribute(attribute), entry?.Form ?? attribute + "=\"...\"", entry?.Says ?? "An attribute of <" + found.Word + ">.", true);
            }
            offer.Add(HtmlAttributeCatalog.Value, entry => Attribute(entry.Word), ignoreCase: true);
            return offer.Done();
        }

        if (!place.Asked) return null;
        var plain = new Offer(place, word);
        plain.Add(FileWords(place, word), "in this file", "A word of this file.");
        return plain.Done();
    }

    /// <summary>Selectors and at-rules outside braces; properties and values inside, from the CSS catalogue.</summary>
    private static Completions? Css(Place place)
    {
        var text = place.Text;
        var before = text.AsSpan(0, place.Caret);
        // left is the start of the current declaration: just past the last `{`, `;` or `}` before
        // the caret.
        var left = before.LastIndexOfAny('{', ';', '}') + 1;
        // The caret counts as inside a block when more `{` than `}` come before it.
        var inside = before.Count('{') > before.Count('}');
        var word = place.WordStart("-");

        // An `@` before the word means an at-rule. The `@` is included in the replaced range.
        if (word > 0 && text[word - 1] == '@')
        {
            var offer = new Offer(place, word - 1);
            offer.Add(CssRuleCatalog.Value, entry => entry.Word + " ");
            return offer.Done();
        }

        if (!inside)
        {
            if (!place.Asked) return null;
            var offer = new Offer(place, word);
            offer.Add(HtmlTagCatalog.Value.All.Select(entry => entry.Word), "tag", "An HTML tag.");
            offer.Add(FileWords(place, word), "in this file", "A word of this file.");
            return offer.Done();
        }

        // No colon in the current declaration means a property name is being typed.
        var colon = text.IndexOf(':', left, place.Caret - left);
        if (colon < 0)
        {
            if (!Wanted(place, word)) return null;
            var offer = new Offer(place, word);
            offer.Add(CssCatalog.Value, entry => entry.Word + ": ");
            return offer.Done();
        }

        // The property is the trimmed text from left to the colon. In `a { color: re` it is
        // `color`, and after is ` re`.
        var property = CssCatalog.Value.Find(text.AsSpan(left, colon - left).Trim());
        var after = text.AsSpan(colon + 1, place.Caret - colon - 1);
        if (property is null) return null;
        // Unasked, nothing is offered at a word start once a value is already typed. `color: |`
        // still offers, but `margin: 0 |` does not.
        if (!place.Asked && (place.Caret == word && !after.IsWhiteSpace() || place.InCommentOrText())) return null;
        var value = new Offer(place, word);
        value.Add(property.Args, property.Word, property.Form);
        // These three values are added for every known property.
        value.Add(new[] { "inherit", "initial", "unset" }, property.Word, "A value every property takes.");
        return value.Done();
    }

    // ---- ini, web server and engine settings --------------------------------------------------

    [GeneratedRegex(@"^\s*\[([^\]\r\n]+)\]", RegexOptions.Multiline)]
    private static partial Regex Section();
    [GeneratedRegex(@"^\s*([A-Za-z_][\w.\-]*)\s*[=:]", RegexOptions.Multiline)]
    private static partial Regex Setting();

    /// <summary>The name of the ini section the caret is in, or empty before the first one.</summary>
    private static string SectionAt(string text, int index)
    {
        // Text before the first header keeps the empty section.
        var section = "";
        foreach (Match match in Section().Matches(text))
        {
            // Headers come in text order, so the loop stops at the first one at or past the caret.
            // In `[Unit]…[Service]\nEx|` this gives `Service`.
            if (match.Index >= index) break;
            section = match.Groups[1].Value.Trim();
        }
        return section;
    }

    /// <summary>A systemd key, looked up in the catalogue as `Section.Key`.</summary>
    private static Entry? Systemd(string section, ReadOnlySpan<char> name) => SystemdCatalog.Value.Find($"{section}.{name.ToString()}");
}
