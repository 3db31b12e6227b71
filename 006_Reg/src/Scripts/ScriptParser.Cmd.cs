using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Reg.Scripts;

public sealed partial class ScriptParser {
    /// <summary>
    /// The line as cmd reads it: its words are split as cmd splits them (a " opens a
    /// quoted part, ^ takes the next character as what it is, %% is one %, and
    /// backslashes before a " are halved, an odd one keeping the "). &amp; and | separate
    /// commands, so "reg add ... /d x &amp; reg add ... /d y" is two commands.
    /// </summary>
    private List<List<Arg>> SplitCommandLine(int p, int end) {
        // Starts with one empty command so the words before any & or | have a list to go in.
        var lines = new List<List<Arg>> { new() };
        int q = p;
        while (q < end) {
            q = SkipSpaces(q, end);
            if (q >= end) break;
            char c = _text[q];
            if (c is '&' or '|') {
                // && and || are one operator of two characters; both start a new command as & and
                // | do.
                int length = q + 1 < end && _text[q + 1] == c ? 2 : 1;
                Add(q, length, TokenKind.Operator);
                q += length;
                // Empty commands, as after a trailing &, are dropped at the end.
                lines.Add(new List<Arg>());
                continue;
            }
            // a redirection, > file, < file, 2>nul or 2>&1, is left out
            if (c is '>' or '<' || (c is >= '0' and <= '9' && q + 1 < end && _text[q + 1] == '>')) {
                int start = q;
                q += (c is >= '0' and <= '9' ? 1 : 0) + 1;
                if (q < end && _text[q] == '>') q++;
                // >&1 names a stream, not a file, so only its digits are taken and no file name is
                // read.
                if (q < end && _text[q] == '&') { q++; while (q < end && char.IsAsciiDigit(_text[q])) q++; }
                else {
                    q = SkipSpaces(q, end);
                    while (q < end && !char.IsWhiteSpace(_text[q]) && _text[q] is not ('&' or '|')) q++;
                }
                Add(start, q - start, TokenKind.Ignored);
                continue;
            }

            var value = new StringBuilder();
            int wordStart = q;
            bool everQuoted = false, inQuotes = false;
            while (q < end) {
                c = _text[q];
                // Inside quotes spaces and the operators are part of the word.
                if (!inQuotes && (char.IsWhiteSpace(c) || c is '&' or '<' or '>' or '|')) break;
                if (c == '\\') {
                    int slashes = 0;
                    while (q < end && _text[q] == '\\') { slashes++; q++; }
                    if (q < end && _text[q] == '"') {
                        // backslashes before a " are halved; an odd one makes the " a character of the word
                        value.Append('\\', slashes / 2);
                        // \\\" gives \" : one backslash from the halved pair and a literal quote
                        // from the odd one.
                        if (slashes % 2 == 1) { value.Append('"'); q++; continue; }
                    } else value.Append('\\', slashes);
                    continue;
                }
                if (c == '"') {
                    everQuoted = true;
                    // A "" inside quotes is one literal quote.
                    if (inQuotes && q + 1 < end && _text[q + 1] == '"') { value.Append('"'); q += 2; }
                    else { inQuotes = !inQuotes; q++; }
                    continue;
                }
                // A ^ at the very end of the line is kept as a character, not dropped.
                if (c == '^' && !inQuotes && q + 1 < end) { value.Append(_text[q + 1]); q += 2; continue; }
                if (c == '%' && q + 1 < end && _text[q + 1] == '%') { value.Append('%'); q += 2; continue; }
                value.Append(c);
                q++;
            }
            // Start and length cover the word as written, quotes and escapes included, so
            // colouring matches the text.
            lines[^1].Add(new Arg(value.ToString(), wordStart, q - wordStart, everQuoted));
        }
        return lines.Where(l => l.Count > 0).ToList();
    }
}
