using System;
using System.Collections.Generic;
using Remote.Scripting;

namespace Remote.Editing;

/// <summary>Highlights a language <see cref="Rules">described by tables</see>. One scanner
/// does them all; a new language is just another table.</summary>
internal sealed class CodeScanner : Scanner
{
    private Rules _rules;

    // Keywords and builtins are looked up without a string: the alternate lookup lets
    // Word() test the text in place.
#if NETFRAMEWORK
    private readonly StringSetLookup _keywords;
    private readonly StringSetLookup _builtins;
#else
    private readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> _keywords;
    private readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> _builtins;
#endif

    public CodeScanner(Rules rules)
    {
        _rules = rules;
        _keywords = _rules.KeywordSet.GetAlternateLookup<ReadOnlySpan<char>>();
        _builtins = _rules.BuiltinSet.GetAlternateLookup<ReadOnlySpan<char>>();
    }

    // Carried between the lines of a part.
    private string? _block; private Quote? _quote; private string? _heredoc, _pending;

    // For languages with shell commands: a word at the start of a command is a program,
    // and after a ; or an operator the next word is one again.
    private bool _first;

    public override void Part(string s, int from, int end, Sink sink, bool lineStart) => Scan(s, from, end, sink, lineStart);

    // The keywords after which the next word is a command again:
    //     if do_thing; then echo ok; fi
    private static readonly HashSet<string> BeforeCommand = new(StringComparer.Ordinal)
    {
        "if", "then", "else", "elif", "do", "while", "until", "time",
    };

    public int Scan(string s, int from, int end, Sink sink, bool lineStart)
    {
        int i = from;
        if (lineStart)
        {
            _first = true;
            // A heredoc opened by Here() on the previous line becomes active only now, so the rest
            // of the line that held the << was still read as code.
            if (_pending is not null) { _heredoc = _pending; _pending = null; }
            if (_heredoc is not null)
            {
                // Indenting the marker is what lets a closing heredoc line up with the code
                // around it in PHP and in shell.
                var span = s.AsSpan(i, end - i);
                var rest = span.TrimStart();
                // In PHP the marker only needs to lead the line and not run on into a word, so
                // "EOT;" closes; elsewhere the trimmed line must equal the marker exactly.
                bool closed = _rules.Heredoc == Heredoc.Php
                    ? rest.StartsWith(_heredoc, StringComparison.Ordinal)
                        && (rest.Length == _heredoc.Length || !IsWord(rest[_heredoc.Length]))
                    : rest.TrimEnd().SequenceEqual(_heredoc);
                // Every line before the marker is one string token, and nothing else on it is
                // scanned.
                if (!closed) { sink.Add(i, end, TokenKind.ShellString); return end; }
                // The closing marker is shown as an operator.
                int at = i + span.Length - rest.Length;
                sink.Add(at, at + _heredoc.Length, TokenKind.Operator);
                i = at + _heredoc.Length;
                _heredoc = null;
            }
            // A target is a name followed by a colon at the start of a line; a line that
            // begins with a tab is not one.
            if (_rules.Targets && end > i && s[i] != '\t')
            {
                int colon = Target(s, i, end);
                if (colon > 0) { sink.Add(i, colon, TokenKind.Name); i = colon; }
            }
        }

        while (i < end)
        {
            if (_block is not null)
            {
                int j = Find(s, _block, i, end);
                if (j < 0) { sink.Add(i, end, TokenKind.Comment); return end; }
                sink.Add(i, j + _block.Length, TokenKind.Comment); i = j + _block.Length; _block = null; continue;
            }
            if (_quote is not null) { i = Text(s, i, i, end, _quote, sink); continue; }

            char c = s[i];
            if (c is '\t' or ' ') { i++; continue; }

            if (_rules.Exit is not null && At(s, i, end, _rules.Exit)) return i;
            if (LineComment(s, i, end, from))
            {
                // A comment runs to the end of the line or up to the exit marker, where the
                // enclosing language takes over again.
                int delimiter = _rules.Exit is null ? -1 : Find(s, _rules.Exit, i, end);
                sink.Add(i, delimiter < 0 ? end : delimiter, TokenKind.Comment);
                return delimiter >= 0 ? delimiter : end;
            }
            if (BlockComment(s, i, end) is { Open: var open, Close: var close })
            {
                int j = Find(s, close, i + open.Length, end);
                if (j < 0) { sink.Add(i, end, TokenKind.Comment); _block = close; return end; }
                sink.Add(i, j + close.Length, TokenKind.Comment); i = j + close.Length; continue;
            }
            if (Quoted(s, i, end) is { } q)
            {
                int at = i; i = Text(s, i, i + q.Open.Length, end, q, sink);
                // A string that is followed by a colon is a map key, so it is coloured as a
                // name rather than as a string.
                if (_rules.KeyStrings && _quote is null && sink.Tokens.Count > 0)
                {
                    var t = sink.Tokens[^1];
                    // Only a string that ended on this line and is still the last token can be
                    // recoloured; a string still open at line end stays a string.
                    if (t.Start == at && Next(s, i, end) == ':') { sink.Tokens[^1] = t with { Kind = TokenKind.Name }; }
                }
                _first = false;
                continue;
            }
            // Here() returns 0 when no marker follows, so a plain << drops through to the operator
            // check.
            if (_rules.Heredoc != Heredoc.None && c == '<' && At(s, i, end, "<<") && Here(s, i, end, sink) is > 0 and var h) { i = h; continue; }
            // A digit preceded by a word character is part of that word, so "x1" is not split into
            // a name and a number.
            if (char.IsAsciiDigit(c) && (i == 0 || !IsWord(s[i - 1])))
            {
                int j = i + 1;
                while (j < end && (char.IsAsciiLetterOrDigit(s[j]) || s[j] is '.' or '_')) j++;
                // A full stop at the end belongs to the sentence, not to the number.
                if (s[j - 1] == '.') j--;
                sink.Add(i, j, TokenKind.Number); _first = false; i = j; continue;
            }
            if (c == '$' && _rules.Dollar && i + 1 < end)
            {
                if (s[i + 1] == '(' && _rules.Commands)
                { sink.Add(i, i + 2, TokenKind.Operator); _first = true; i += 2; continue; }
                if (Variable(s, i, end) is { } at && at > i + 1)
                { sink.Add(i, at, TokenKind.ShellVariable); _first = false; i = at; continue; }
            }
            // Only a # preceded by nothing but blanks since the part began counts as a directive.
            if (_rules.LineDirective && c == '#' && s.AsSpan(from, i - from).IsWhiteSpace())
            {
                // A preprocessor line: the # and the directive name after any blanks.
                int j = i + 1; while (j < end && s[j] is '\t' or ' ') j++;
                while (j < end && IsWord(s[j])) j++;
                sink.Add(i, j, TokenKind.User); i = j; continue;
            }
            if (_rules.Directive != '\0' && c == _rules.Directive && i + 1 < end && IsWordStart(s[i + 1])
                && (i == 0 || !IsWord(s[i - 1])))
            { int j = i + 1; while (j < end && (IsWord(s[j]) || s[j] == '.')) j++; sink.Add(i, j, TokenKind.User); _first = false; i = j; continue; }
            // The dash must follow a blank or start the part, so "a-b" is not taken as a flag.
            if (_rules.Options && c == '-' && (i == from || s[i - 1] is '\t' or ' ') && i + 1 < end
                && (char.IsLetter(s[i + 1]) || s[i + 1] == '-'))
            {
                // A flag is highlighted wherever it begins a word after blanks.
                int j = i + 1; while (j < end && (IsWord(s[j]) || s[j] == '-')) j++;
                sink.Add(i, j, TokenKind.Option); _first = false; i = j; continue;
            }
            if (_rules.Directives && _first && c == '<' && i + 1 < end && (char.IsLetter(s[i + 1]) || s[i + 1] == '/'))
            { int j = i + 2; while (j < end && IsWord(s[j])) j++; sink.Add(i, j, TokenKind.Keyword); _first = false; i = j; continue; }

            if (IsWordStart(c))
            {
                int j = i + 1;
                // Extra word characters may appear inside a word but do not end it.
                while (j < end && (IsWord(s[j]) || _rules.WordExtra.Contains(s[j]))) j++;
                while (j > i + 1 && _rules.WordExtra.Contains(s[j - 1])) j--;
                i = Word(s, i, j, end, sink); continue;
            }

            if (_rules.Commands && _first)
            {
                // A path in command position is a program.
                if (c is '.' or '/' or '~')
                {
                    int j = i + 1;
                    while (j < end && s[j] is not ('\t' or ' ' or '&' or '(' or ')' or ';' or '<' or '>' or '|')) j++;
                    sink.Add(i, j, TokenKind.Program); _first = false; i = j; continue;
                }
            }

            // In command languages the next word after these operators is a program; in directive
            // languages ; { and } start a new directive name.
            if (_rules.Operators.Contains(c)) { sink.Add(i, i + 1, TokenKind.Operator); if (_rules.Commands && c is '&' or '(' or ';' or '`' or '{' or '|' || _rules.Directives && c is ';' or '{' or '}') _first = true; i++; continue; }
            // Any other character ends command position.
            _first = false; i++;
        }
        return end;
    }

    /// <summary>Colours a word as a keyword, a command, a builtin or a call.</summary>
    private int Word(string s, int i, int j, int end, Sink sink)
    {
        var word = s.AsSpan(i, j - i);
        // Command position is taken before colouring and cleared, so only a keyword in
        // BeforeCommand sets it again.
        bool first = _first; _first = false;
        if (_keywords.Contains(word))
        {
            sink.Add(i, j, TokenKind.Keyword);
            // After a conditional the next word is itself a command.
            _first = _rules.Commands && BeforeCommand.GetAlternateLookup<ReadOnlySpan<char>>().Contains(word);
        }
        else if (_rules.Commands && first)
        {
            // The command itself: there may be more than one on a line, since a pipeline,
            // a && and a ; each begin another, and an assignment begins none — VAR=value
            // names the variable.
            bool assign = j < end && (s[j] == '=' || s[j] == '+' && j + 1 < end && s[j + 1] == '=');
            sink.Add(i, j, assign ? TokenKind.ShellAssignment : TokenKind.Program);
        }
        else if (_rules.Directives && first) sink.Add(i, j, TokenKind.Name);
        else if (_builtins.Contains(word)) sink.Add(i, j, TokenKind.Program);
        else if (_rules.Calls && Next(s, j, end) == '(') sink.Add(i, j, TokenKind.Program);
        return j;
    }

    /// <summary>A string, and the variables interpolated into it.</summary>
    private int Text(string s, int start, int from, int end, Quote quote, Sink sink)
    {
        int i = start, j = from;
        while (j < end)
        {
            char c = s[j];
            // An escape at the very end of the line is not skipped, so it can still be followed by
            // the close on the next check.
            if (quote.Escape != '\0' && c == quote.Escape && j + 1 < end) { j += 2; continue; }
            if (At(s, j, end, quote.Close))
            {
                j += quote.Close.Length;
                sink.Add(i, j, quote.Kind);
                _quote = null; return j;
            }
            // A lone "$" or "$ " inside a string stays part of the string.
            if (quote.Variables && c == '$' && j + 1 < end && (IsWordStart(s[j + 1]) || s[j + 1] == '{') && Variable(s, j, end) is { } at && at > j + 1)
            { sink.Add(i, j, quote.Kind); sink.Add(j, at, TokenKind.ShellVariable); i = j = at; continue; }
            j++;
        }
        sink.Add(i, end, quote.Kind);
        // A quote that may span lines stays open for the next one; any other is closed at the end
        // of the line.
        _quote = quote.Lines ? quote : null;
        return end;
    }

    /// <summary>End of a variable reference beginning at the $ at <paramref name="i"/>.</summary>
    private int Variable(string s, int i, int end)
    {
        char c = s[i + 1];
        // $( is a variable only in languages with targets; in shell it is command substitution,
        // handled by the caller.
        if (c == '{' || c == '(' && _rules.Targets)
        { int close = s.IndexOf(c == '{' ? '}' : ')', i + 2, end - i - 2); return close < 0 ? end : close + 1; }
        if (IsWordStart(c)) { int j = i + 2; while (j < end && IsWord(s[j])) j++; return j; }
        // Special one-character variables such as $? or $1 take two characters; any other
        // character leaves only the $, and callers then reject it.
        return "?@#$!*-0123456789<^".Contains(c) ? i + 2 : i + 1;
    }

    /// <summary>A line comment in either the shell or the C family of languages.</summary>
    private bool LineComment(string s, int i, int end, int from)
    {
        foreach (var token in _rules.LineComments)
        {
            if ((_rules.IgnoreCase ? AtIgnoreCase(s, i, end, token) : At(s, i, end, token))
                && (!_rules.CommentAtWordStart || i == from || s[i - 1] is '\t' or ' ' or '(' or ';' or '{'))
                return true;
        }
        return false;
    }

    private (string Open, string Close)? BlockComment(string s, int i, int end)
    {
        foreach (var token in _rules.BlockComments) if (At(s, i, end, token.Open)) return token;
        return null;
    }

    /// <summary>The string whose opening delimiter is at <paramref name="i"/>, if any.</summary>
    private Quote? Quoted(string s, int i, int end)
    {
        foreach (var q in _rules.Quotes) if (At(s, i, end, q.Open)) return q;
        return null;
    }

    /// <summary>A heredoc (<![CDATA[<<]]>): the marker becomes the terminator for the
    /// lines that follow, which are shown as strings until they come.</summary>
    private int Here(string s, int i, int end, Sink sink)
    {
        int j = i + 2;
        // PHP opens a heredoc with <<<; elsewhere <<< is an operator of its own.
        if (_rules.Heredoc == Heredoc.Php)
        {
            if (j >= end || s[j] != '<') return 0;
            j++;
        }
        else if (j < end && s[j] == '<') { sink.Add(i, i + 3, TokenKind.Operator); return i + 3; }
        else if (j < end && s[j] is '-' or '~') j++;
        while (j < end && s[j] is '\t' or ' ') j++;
        char q = j < end && s[j] is '"' or '\'' ? s[j] : '\0';
        if (q != '\0') j++;
        int k = j; while (j < end && IsWord(s[j])) j++;
        // A quoted marker must end with the same quote; otherwise nothing is consumed.
        if (j == k || q != '\0' && (j >= end || s[j] != q)) return 0;
        // The heredoc begins on the next line; the rest of this one is still read.
        _pending = s.Substring(k, j - k);
        if (q != '\0') j++;
        sink.Add(i, j, TokenKind.Operator); _first = false;
        return j;
    }

    /// <summary>End of a leading <![CDATA[name:]]>, or 0 when there is none. The colon
    /// must not start a := assignment.</summary>
    private static int Target(string s, int i, int end)
    {
        for (int j = i; j < end; j++)
        {
            char c = s[j];
            // A tab, # or = before any colon means the line is not a target.
            if (c is '\t' or '#' or '=') return 0;           // assignment or comment, not a target
            if (c != ':') continue;
            // "x := 1" is an assignment, so its colon does not make a target.
            if (j + 1 < end && s[j + 1] == '=') return 0;
            return j;
        }
        return 0;
    }

    /// <summary>
    /// The next character after blanks, or '\0' at the end of the part.
    /// </summary>
    private static char Next(string s, int i, int end)
    {
        while (i < end && s[i] is '\t' or ' ') i++;
        return i < end ? s[i] : '\0';
    }
}

/// <summary>Plain HTML or XML. In HTML, script and style content is handed to a nested
/// scanner for its own language.</summary>
internal sealed class MarkupScanner(bool html) : Scanner
{
    // Markup state persists between lines: a tag or a string that opened on one line is
    // still being read on the next.
    private bool _html = html;
    private string? _until;
    private TokenKind _untilKind;
    private bool _tag, _closing, _value;
    private char _quote;
    private string _name = "", _rawEnd = "";
    private Scanner? _raw;

    public override void Part(string s, int from, int end, Sink sink, bool lineStart)
    {
        int i = from;
        while (i < end)
        {
            if (_until is not null)
            {
                int j = Find(s, _until, i, end);
                sink.Add(i, j < 0 ? end : j + _until.Length, _untilKind);
                if (j < 0) return;
                i = j + _until.Length; _until = null; continue;
            }
            if (_raw is not null)
            {
                // Script and style content is read by the nested scanner up to the closing tag.
                int close = s.IndexOf(_rawEnd, i, end - i, StringComparison.OrdinalIgnoreCase);
                // The nested scanner gets only the text before the closing tag, so a "</script"
                // inside a script string still ends the raw block.
                _raw.Part(s, i, close < 0 ? end : close, sink, lineStart && i == from);
                if (close < 0) return;
                // The closing tag itself is left at i, to be read as an ordinary tag on the next
                // pass.
                _raw = null; i = close; continue;
            }
            if (_quote != '\0')
            {
                int j = s.IndexOf(_quote, i, end - i);
                sink.Add(i, j < 0 ? end : j + 1, TokenKind.ShellString);
                if (j < 0) return;
                i = j + 1; _quote = '\0'; continue;
            }

            char c = s[i];
            if (_tag)
            {
                if (c is '\t' or ' ') { i++; continue; }
                // The > is coloured before the raw scanner is set up, so it never reaches the
                // script or style scanner.
                if (c == '>') { sink.Add(i, i + 1, TokenKind.Keyword); i++; _tag = false;
                    // Only an opening script or style tag in HTML starts a nested scanner; in XML
                    // the same names are ordinary tags.
                    if (_html && !_closing && _name is "script" or "style")
                        { _raw = _name == "script" ? new CodeScanner(CodeLanguage.JavaScriptRules) : new CssScanner(); _rawEnd = "</" + _name; }
                    continue; }
                if (c == '/' && i + 1 < end && s[i + 1] == '>') { sink.Add(i, i + 2, TokenKind.Keyword); i += 2; _tag = false; continue; }
                if (c == '=') { sink.Add(i, i + 1, TokenKind.Operator); _value = true; i++; continue; }
                if (c is '"' or '\'')
                {
                    _quote = c; _value = false;
                    int j = s.IndexOf(c, i + 1, end - i - 1);
                    sink.Add(i, j < 0 ? end : j + 1, TokenKind.ShellString);
                    if (j < 0) return;
                    i = j + 1; _quote = '\0'; continue;
                }
                // Attribute name or value, to the end of what is unquoted. A slash is part of
                // it unless it closes the tag.
                int k = i + 1;
                while (k < end && s[k] is not ('\t' or ' ' or '"' or '\'' or '=' or '>') && !(s[k] == '/' && k + 1 < end && s[k + 1] == '>')) k++;
                sink.Add(i, k, _value ? TokenKind.ShellVariable : TokenKind.Value);
                _value = false;
                i = k; continue;
            }
            if (c == '&')
            {
                // A character reference such as &amp; or &#160;.
                int k = i + 1;
                while (k < end && k - i < 12 && (char.IsAsciiLetterOrDigit(s[k]) || s[k] == '#')) k++;
                // Without a closing semicolon within a dozen characters the & is plain text, so "a
                // & b" is not coloured.
                if (k < end && s[k] == ';' && k > i + 1) { sink.Add(i, k + 1, TokenKind.Number); i = k + 1; }
                else i++;
                continue;
            }
            if (c != '<') { int j = s.AsSpan(i, end - i).IndexOfAny(['<', '&']); i = j < 0 ? end : i + j; continue; }

            // Each of these leaves i at the "<", so the next pass colours the opening marker
            // together with the body up to the terminator.
            if (At(s, i, end, "<!--")) { _until = "-->"; _untilKind = TokenKind.Comment; continue; }
            if (At(s, i, end, "<![CDATA[")) { _until = "]]>"; _untilKind = TokenKind.Value; continue; }
            if (At(s, i, end, "<!")) { _until = ">"; _untilKind = TokenKind.User; continue; }
            if (At(s, i, end, "<?")) { _until = "?>"; _untilKind = TokenKind.User; continue; }

            {
                int j = i + 1;
                _closing = j < end && s[j] == '/'; if (_closing) j++;
                int nameStart = j;
                while (j < end && (char.IsLetterOrDigit(s[j]) || s[j] is '-' or '.' or ':' or '_')) j++;
                // A "<" with no name after it, as in "a < b", is plain text.
                if (j == nameStart) { i++; continue; }
                _name = s.Substring(nameStart, j - nameStart).ToLowerInvariant();
                sink.Add(i, j, TokenKind.Keyword); _tag = true; _value = false; i = j;
                continue;
            }
        }
    }
}

/// <summary>CSS, for stylesheets embedded in a page. State persists between parts, and a //
/// that begins a word outside a value is read as a line comment.</summary>
internal sealed class CssScanner : Scanner
{
    private bool _comment, _value;
    private int _depth;

    public override void Part(string s, int from, int end, Sink sink, bool lineStart)
    {
        int i = from;
        while (i < end)
        {
            if (_comment)
            {
                int k = Find(s, "*/", i, end);
                sink.Add(i, k < 0 ? end : k + 2, TokenKind.Comment);
                if (k < 0) return;
                i = k + 2; _comment = false; continue;
            }
            char c = s[i];
            if (c is '\t' or ' ') { i++; continue; }               // kept out of every token
            if (At(s, i, end, "/*"))
            {
                int k = Find(s, "*/", i + 2, end);
                sink.Add(i, k < 0 ? end : k + 2, TokenKind.Comment);
                if (k < 0) { _comment = true; return; }
                i = k + 2; continue;
            }
            if (!_value && At(s, i, end, "//")
                && (i == from || s[i - 1] is '\t' or ' '))
            { sink.Add(i, end, TokenKind.Comment); return; }
            if (c is '"' or '\'')
            {
                int k = s.IndexOf(c, i + 1, end - i - 1);
                sink.Add(i, k < 0 ? end : k + 1, TokenKind.ShellString);
                // CSS strings never span lines; an unclosed one ends at the end of the part.
                i = k < 0 ? end : k + 1; continue;
            }
            if (c == '{') { _depth++; _value = false; i++; continue; }
            // The depth never drops below zero, so a stray } cannot make later rules look nested.
            if (c == '}') { _depth = Math.Max(0, _depth - 1); _value = false; i++; continue; }
            if (c == ';') { _value = false; i++; continue; }

            if (_value) { i = Value(s, i, end, sink); continue; }

            // A selector, at-rule name or property name runs to { ; or }; a property name
            // stops at its colon.
            if (c == '@')
            {
                int j = i + 1;
                while (j < end && (IsWord(s[j]) || s[j] == '-')) j++;
                sink.Add(i, j, TokenKind.Keyword); _value = true; i = j; continue;
            }
            int stop = s.AsSpan(i, end - i).IndexOfAny("{;}");
            int brace = stop < 0 ? end : i + stop;
            int colon = s.IndexOf(':', i, brace - i);
            // Text up to a { is a selector, coloured without its trailing blanks.
            if (stop >= 0 && s[brace] == '{')
                sink.Add(i, i + s.AsSpan(i, brace - i).TrimEnd().Length, TokenKind.Program);
            else if (colon >= 0 && (_depth > 0 || c == '$' || c == '-'))
            {
                // A property name, inside a rule or for a variable.
                sink.Add(i, i + s.AsSpan(i, colon - i).TrimEnd().Length, TokenKind.Name);
                _value = true; i = colon + 1; continue;
            }
            else
                sink.Add(i, _depth == 0 ? i + s.AsSpan(i, brace - i).TrimEnd().Length : i, TokenKind.Program);
            i = brace;
        }
    }

    private static int Value(string s, int i, int end, Sink sink)
    {
        char c = s[i];
        int j = i + 1;
        // "-5" and ".5" are numbers, but a bare "-" or "." is not.
        if (c == '#' || char.IsAsciiDigit(c) || (c is '-' or '.' && j < end && char.IsAsciiDigit(s[j])))
        { while (j < end && (char.IsAsciiLetterOrDigit(s[j]) || s[j] is '%' or '.')) j++; sink.Add(i, j, TokenKind.Number); }
        else if (c == '!') { while (j < end && char.IsAsciiLetter(s[j])) j++; sink.Add(i, j, TokenKind.Keyword); }
        else if (c == '$' || c == '-' && j < end && s[j] == '-')
        { while (j < end && (IsWord(s[j]) || s[j] == '-')) j++; sink.Add(i, j, TokenKind.ShellVariable); }
        else if (IsWordStart(c)) while (j < end && (IsWord(s[j]) || s[j] == '-')) j++;   // plain value words carry no token
        return j;
    }
}

/// <summary>PHP embedded in HTML. Text outside <![CDATA[<?php]]> tags is HTML, text
/// inside is read by a nested <see cref="CodeScanner"/>.</summary>
internal sealed class PhpScanner : Scanner
{
    private readonly MarkupScanner _page = new(true);
    private readonly CodeScanner _code = new(CodeLanguage.PhpRules);
    private bool _php;

    public override void Part(string s, int from, int end, Sink sink, bool lineStart)
    {
        // An empty part inside PHP still reaches the code scanner, so its line state
        // carries over.
        int i = from;
        // The loop runs once for an empty part while in PHP, so the code scanner still sees the
        // line start and can switch on a pending heredoc.
        while (i < end || (i == from && _php))
        {
            if (_php)
            {
                // Only the first pass over a part may count as a line start; after a ?> and a new
                // <?php on the same line, lineStart is false.
                int close = _code.Scan(s, i, end, sink, lineStart && i == from);
                // The code scanner stops where the closing tag begins.
                if (close >= end) return;
                sink.Add(close, close + 2, TokenKind.User);
                _php = false; i = close + 2; if (i >= end) return;
                continue;
            }
            int open = Open(s, i, end);
            _page.Part(s, i, open < 0 ? end : open, sink, lineStart && i == from);
            if (open < 0) return;
            // Open() only accepts <?php or <?=, so anything that is not <?php here is the
            // three-character <?=.
            int tag = AtIgnoreCase(s, open, end, "<?php") ? 5 : 3;
            sink.Add(open, open + tag, TokenKind.User);
            _php = true; i = open + tag; if (i >= end) return;
        }
    }

    private static int Open(string s, int from, int end)
    {
        // A plain <? that is neither <?php nor <?= is skipped and left to the markup scanner,
        // which reads it as a processing instruction.
        for (int i = Find(s, "<?", from, end); i >= 0; i = Find(s, "<?", i + 2, end))
            if (AtIgnoreCase(s, i, end, "<?php") || At(s, i, end, "<?=")) return i;
        return -1;
    }
}
