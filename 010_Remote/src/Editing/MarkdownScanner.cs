/*
 * Colours Markdown one span at a time, adding ranges to the sink. The only state, _fence, carries
 * across calls, so spans between an opening and a closing fence are coloured as code, and spans
 * must therefore arrive in document order. Outside a fence, headings and quotations take the whole
 * span. Otherwise a list marker is coloured and skipped, and the rest is scanned left to right for
 * inline code, links, bold text and HTML comments.
 */
using System;
using Remote.Scripting;

namespace Remote.Editing;

/// <summary>
/// Colours <index>Markdown</index>: headings, lists, quotations, fenced code, links, bold text
/// and HTML comments.
/// </summary>
internal sealed class MarkdownScanner : Scanner
{
    /// <summary>
    /// The fence the current line is inside, whose contents are code rather than prose.
    /// </summary>
    private string _fence;

    public override void Part(string s, int from, int end, Sink sink, bool lineStart)
    {
        var start = from;
        while (start < end && s[start] is '\t' or ' ') start++;
        //' A fence toggles code, and the language name that follows it is part of the fence.
        if (At(s, start, end, "```") || At(s, start, end, "~~~"))
        {
            var fence = s.Substring(start, 3);
            // Only the same fence closes: after "```", a "~~~" line is still coloured as a fence
            // but leaves _fence unchanged.
            _fence = _fence == null ? fence : _fence == fence ? null : _fence;
            sink.Add(start, end, TokenKind.ShellString);
            return;
        }
        // Inside a fence the leading whitespace is coloured too, since indentation there is part
        // of the code.
        if (_fence != null) { sink.Add(from, end, TokenKind.ShellString); return; }
        if (start >= end) return;
        if (s[start] == '#') { sink.Add(start, end, TokenKind.Keyword); return; }
        if (s[start] == '>') { sink.Add(start, end, TokenKind.Comment); return; }
        if (s[start] is '*' or '+' or '-' && start + 1 < end && s[start + 1] == ' ')
        { sink.Add(start, start + 1, TokenKind.Operator); start += 2; }
        else if (char.IsAsciiDigit(s[start]))
        {
            var n = start;
            while (n < end && char.IsAsciiDigit(s[n])) n++;
            // For "12. item", n stops at '.', so "12." is the marker and scanning resumes after
            // the space; digits without ". " or ") " stay prose.
            if (n + 1 < end && s[n] is ')' or '.' && s[n + 1] == ' ')
            { sink.Add(start, n + 1, TokenKind.Operator); start = n + 2; }
        }
        while (start < end)
        {
            var c = s[start];
            if (c == '`')
            {
                var stop = s.IndexOf('`', start + 1, end - start - 1);
                sink.Add(start, stop < 0 ? end : stop + 1, TokenKind.ShellString);
                start = stop < 0 ? end : stop + 1;
            }
            else if (c == '[')
            {
                // For "[a](b)" at 0, middle is 2 and stop is 5, giving "[a]" as the name and "(b)"
                // as the target.
                var middle = s.IndexOf("](", start, end - start, StringComparison.Ordinal);
                var stop = middle < 0 ? -1 : s.IndexOf(')', middle, end - middle);
                if (stop > 0)
                {
                    sink.Add(start, middle + 1, TokenKind.Name);
                    sink.Add(middle + 1, stop + 1, TokenKind.ShellVariable);
                    start = stop + 1;
                }
                else start++;
            }
            else if (At(s, start, end, "**") || At(s, start, end, "__"))
            {
                var stop = s.IndexOf(s.Substring(start, 2), start + 2, end - start - 2, StringComparison.Ordinal);
                // Without a closing pair, advancing one character lets the second '*' be tried as
                // an opener.
                if (stop > 0) { sink.Add(start, stop + 2, TokenKind.Program); start = stop + 2; }
                else start++;
            }
            else if (At(s, start, end, "<!--"))
            {
                var stop = Find(s, "-->", start, end);
                sink.Add(start, stop < 0 ? end : stop + 3, TokenKind.Comment);
                start = stop < 0 ? end : stop + 3;
            }
            else start++;
        }
    }
}
