using System.Collections.Generic;
using System;
using Remote.Scripting;

namespace Remote.Editing;

/// <summary>
/// Colours <index>INI</index> sections and keys, <index>TOML</index> tables, and the shell values they carry.
/// </summary>
internal sealed class IniScanner : Scanner
{
    /// <summary>
    /// Compared without regard to case, so "True", "NO" and "Null" are all coloured as keywords.
    /// </summary>
    private static readonly HashSet<string> Truths =
        new(StringComparer.OrdinalIgnoreCase) { "true", "false", "yes", "no", "on", "off", "none", "null" };
    /// <summary>
    /// Whether this grammar is TOML rather than plain INI.
    /// </summary>
    private bool _toml;
    /// <summary>
    /// Set when a value ends in a backslash, so the next non-blank line is scanned as a value only,
    /// with no key.
    /// </summary>
    private bool _continued;

    public IniScanner(bool toml) => _toml = toml;

    public override void Part(string s, int from, int end, Sink sink, bool lineStart)
    {
        var start = from;
        // A line that carried a trailing backslash continues with the value.
        while (start < end && s[start] is '\t' or ' ') start++;
        // A blank line ends any continuation, so a lone trailing backslash cannot carry into a
        // later key.
        if (start >= end) { _continued = false; return; }
        if (_continued) { Value(s, start, end, sink); return; }
        var first = s[start];
        //' A comment runs to the end of the line.
        if (first == '#' || (first == ';' && !_toml)) { sink.Add(start, end, TokenKind.Comment); return; }
        //' A section or table header is a word, and the rest of the line after it is a value.
        if (first == '[')
        {
            // The last ']' is taken, so a TOML array table such as "[[servers]]" is coloured
            // whole.
            var close = s.LastIndexOf(']', end - 1, end - start);
            sink.Add(start, close < 0 ? end : close + 1, TokenKind.Keyword);
            if (close >= 0) Value(s, close + 1, end, sink);
            return;
        }
        // A key, which runs up to the first equals sign, or in INI also a colon.
        var equals = s.AsSpan(start, end - start).IndexOfAny('=', _toml ? '=' : ':');
        if (equals < 0)
        {
            // A line with no separator is coloured as a name only when it is a single word, such
            // as a bare flag. Prose with spaces stays uncoloured.
            if (!s.AsSpan(start, end - start).TrimEnd().ContainsAny(' ', '\t')) sink.Add(start, end, TokenKind.Name);
            return;
        }
        var at = start + equals;
        var key = s.AsSpan(start, at - start).TrimEnd();
        //' "export SPRING_PROFILES_ACTIVE=dev" is the key export plus the variable.
        if (key.StartsWith("export ", StringComparison.Ordinal))
        {
            // "export" is six characters and the seventh is its space, so the name starts at start
            // + 7.
            sink.Add(start, start + 6, TokenKind.Keyword);
            sink.Add(start + 7, start + key.Length, TokenKind.Name);
        }
        else sink.Add(start, start + key.Length, TokenKind.Name);
        sink.Add(at, at + 1, TokenKind.Operator);
        Value(s, at + 1, end, sink);
    }

    private void Value(string s, int i, int end, Sink sink)
    {
        // Taken from the raw end of the line, so a backslash followed by trailing spaces does not
        // continue the line.
        _continued = end > i && s[end - 1] == '\\';
        var text = s.AsSpan(i, end - i).Trim();
        // The offset of the trimmed text in the string. For "=  42", i points after '=', two
        // spaces are skipped and at = i + 2.
        var at = i + (end - i - s.AsSpan(i, end - i).TrimStart().Length);
        //' A bare value may be a boolean, null or a number.
        if (text.Length > 0 && !text.ContainsAny(" \t\"'"))
        {
            var lookup = Truths.GetAlternateLookup<ReadOnlySpan<char>>();
            if (lookup.Contains(text)) { sink.Add(at, at + text.Length, TokenKind.Keyword); return; }
            // A number must start with a digit, be at most 24 characters and be made nearly all of
            // digits, '-', '.' and '_'. Digits(text) >= Length - 2 allows two other characters, so
            // "1e10" passes and "password01" does not.
            if (char.IsAsciiDigit(text[0]) && text.Length <= 24 && !text.ContainsAny("/:$%")
                && Digits(text) >= text.Length - 2)
            { sink.Add(at, at + text.Length, TokenKind.Number); return; }
        }
        while (i < end)
        {
            var c = s[i];
            if (c is '"' or '\'')
            {
                var e = i + 1;
                while (e < end && s[e] != c) e += s[e] == '\\' && c == '"' && e + 1 < end ? 2 : 1;
                // An unclosed quote is coloured to the end of the line.
                sink.Add(i, Math.Min(end, e + 1), TokenKind.ShellString);
                i = Math.Min(end, e + 1);
            }
            else if (c == '#' && _toml) { sink.Add(i, end, TokenKind.Comment); break; }
            //' ${name} and $name variables, and single-letter % specifiers.
            else if (c == '$' && i + 1 < end && (s[i + 1] == '{' || IsWordStart(s[i + 1])))
            {
                var e = i + 2;
                // An unclosed "${" is coloured to the end of the line.
                if (s[i + 1] == '{') { var close = s.IndexOf('}', e, end - e); e = close < 0 ? end : close + 1; }
                else while (e < end && IsWord(s[e])) e++;
                sink.Add(i, e, TokenKind.ShellVariable);
                i = e;
            }
            else if (c == '%' && i + 1 < end && char.IsAsciiLetter(s[i + 1])
                && (i + 2 >= end || !IsWord(s[i + 2])))
            { sink.Add(i, i + 2, TokenKind.ShellVariable); i += 2; }
            else i++;
        }
    }

    /// <summary>
    /// The number of characters that belong to a number rather than to a name, so a key such as
    /// <c>password01</c> is not called a number.
    /// </summary>
    private static int Digits(ReadOnlySpan<char> text)
    {
        // Counts the characters of a number, not how many runs of digits there are.
        var n = 0;
        foreach (var c in text)
            if (char.IsAsciiDigit(c) || c is '-' or '.' or '_') n++;
        return n;
    }
}
