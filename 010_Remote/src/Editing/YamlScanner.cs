using System.Collections.Generic;
using System.Globalization;
using System;
using Remote.Scripting;

namespace Remote.Editing;

/// <summary>
/// Colours the <index>YAML</index> used by <index>Kubernetes</index>, <index>Ansible</index>,
/// <index>GitHub Actions</index>, <index>docker compose</index> and friends: keys, anchors, tags
/// and <index>booleans</index>.
/// </summary>
internal sealed class YamlScanner : Scanner
{
    /// <summary>
    /// "~" is YAML's short form of null, so it sits with the booleans.
    /// </summary>
    private static readonly HashSet<string> Truths =
        new(StringComparer.OrdinalIgnoreCase) { "true", "false", "yes", "no", "on", "off", "null", "~" };

    //' A "folded" or "literal" block scalar takes every line indented beneath it.
    private int _block = -1;

    public override void Part(string s, int from, int end, Sink sink, bool lineStart)
    {
        var start = from;
        while (start < end && s[start] == ' ') start++;
        if (_block >= 0)
        {
            // Blank lines stay in the block. The first line indented no deeper than the key ends
            // it and is scanned as usual.
            if (start >= end || start - from > _block) { sink.Add(start, end, TokenKind.ShellString); return; }
            else _block = -1;
        }
        if (start >= end) return;
        var indent = start - from;
        if (s[start] == '#') { sink.Add(start, end, TokenKind.Comment); return; }
        //' A document separator starts a new document.
        if ((At(s, start, end, "---") || At(s, start, end, "...")) && indent == 0)
        {
            sink.Add(start, start + 3, TokenKind.Operator);
            start += 3;
        }
        //' A dash starts a sequence item that the mapping on the same line belongs to.
        while (start < end && s[start] == '-' && (start + 1 == end || s[start + 1] == ' '))
        {
            sink.Add(start, start + 1, TokenKind.Operator);
            start++;
            while (start < end && s[start] == ' ') start++;
        }
        if (start >= end) return;
        var colon = Colon(s, start, end);
        if (colon > start)
        {
            sink.Add(start, start + s.AsSpan(start, colon - start).TrimEnd().Length, TokenKind.Name);
            sink.Add(colon, colon + 1, TokenKind.Operator);
            start = colon + 1;
        }
        Value(s, start, end, sink, indent);
    }

    private void Value(string s, int i, int end, Sink sink, int indent)
    {
        while (i < end && s[i] == ' ') i++;
        if (i >= end) return;
        var c = s[i];
        //' ">" folds the following lines into one, "|" keeps them as written.
        if (c is '>' or '|') { sink.Add(i, i + 1, TokenKind.Operator); _block = indent; Comment(s, i + 1, end, sink); return; }
        if (c is '"' or '\'')
        {
            var e = i + 1;
            while (e < end && s[e] != c) e += s[e] == '\\' && c == '"' && e + 1 < end ? 2 : 1;
            sink.Add(i, Math.Min(end, e + 1), TokenKind.ShellString);
            Comment(s, Math.Min(end, e + 1), end, sink);
        }
        //' "&name" anchors a mapping and "*name" reuses it.
        else if ((c is '&' or '*') && i + 1 < end && IsWordStart(s[i + 1]))
        {
            var e = i + 1;
            while (e < end && (IsWord(s[e]) || s[e] == '-')) e++;
            sink.Add(i, e, TokenKind.ShellVariable);
            // Recurses so that a value after an anchor or tag, as in "&base {", is still coloured.
            Value(s, e, end, sink, indent);
        }
        else if (c == '!')
        {
            var e = i + 1;
            while (e < end && s[e] != ' ') e++;
            sink.Add(i, e, TokenKind.User);
            Value(s, e, end, sink, indent);
        }
        else
        {
            var after = Comment(s, i, end, sink);
            var text = s.AsSpan(i, after - i).TrimEnd();
            // Only the text before an inline comment is tested, so "yes # note" is still a
            // boolean.
            if (Truths.GetAlternateLookup<ReadOnlySpan<char>>().Contains(text))
                sink.Tokens.Insert(Before(sink, i), new(i, text.Length, TokenKind.Keyword));
            else if (text.Length > 0
                && (char.IsAsciiDigit(text[0]) || ((text[0] is '-' or '+' or '.') && text.Length > 1 && char.IsAsciiDigit(text[1])))
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                sink.Tokens.Insert(Before(sink, i), new(i, text.Length, TokenKind.Number));
        }
    }

    /// <summary>
    /// A comment runs to the end of the line, but only when it is introduced by whitespace, since
    /// a <c>#</c> inside a word is part of that word. Returns where the scalar ends.
    /// </summary>
    private static int Comment(string s, int i, int end, Sink sink)
    {
        for (var c = i; c < end; c++)
            if (s[c] == '#' && (c == i || s[c - 1] == ' '))
            { sink.Add(c, end, TokenKind.Comment); return c; }
        return end;
    }

    /// <summary>
    /// The index to insert a value token at so that the list stays sorted when it is added after
    /// the key it belongs to has already been recorded.
    /// </summary>
    private static int Before(Sink sink, int start)
    {
        var n = sink.Tokens.Count;
        while (n > 0 && sink.Tokens[n - 1].Start > start) n--;
        return n;
    }

    /// <summary>
    /// The colon that ends a key, which is followed by a space or by the end of the line. A key
    /// may be quoted, which is the only way to let it contain a colon of its own.
    /// </summary>
    private static int Colon(string s, int i, int end)
    {
        var c = s[i];
        if (c is '"' or '\'')
        {
            var close = s.IndexOf(s[i], i + 1, end - i - 1);
            // Returns -1 unless the closing quote is followed right away by ':' and then a space
            // or the end of the line.
            return close > 0 && close + 1 < end && s[close + 1] == ':' && (close + 2 == end || s[close + 2] == ' ')
                ? close + 1 : -1;
        }
        for (var n = i; n < end; n++)
        {
            if (s[n] == ':' && (n + 1 == end || s[n + 1] == ' ')) return n;
            //' A # after a space starts a comment, where a colon means nothing.
            if (s[n] == '#' && n > i && s[n - 1] == ' ') return -1;
        }
        return -1;
    }
}
