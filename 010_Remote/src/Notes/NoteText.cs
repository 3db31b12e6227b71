/*
 * Parses note text into a list of NoteBlock values, each carrying NoteSpan runs of styled and
 * linked text, with one line reader per NoteFormat. Blocks normalizes line endings and hands the
 * lines to that reader. The readers share Space and Trimmed to collapse blank lines, and Breaks
 * and Merge to join a paragraph's lines into one span list. Markdown text goes through the
 * recursive Inline parser, which uses Linked for bare URLs in plain runs. Task blocks record their
 * line index so that Toggle can later rewrite that line in the raw body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Remote.Notes;

/// <summary>
/// Turns note text into blocks and words that can be read and changed without HTML conversions, layout markup, or embedded scripts. Headings, quotes, lists, checkboxes, fields, and code stay separate from their words, so links and emphasis stay inside text instead of becoming markup for the local reader to parse.
/// </summary>
public static class NoteText
{
    /// <summary>
    /// Group 2 is the single mark character; Toggle replaces exactly that character by its index,
    /// and an optional leading bullet is allowed.
    /// </summary>
    static Regex BoxPattern() =>new("^\\s*(?:[-*+]\\s+)?(\\[)( |x|X)\\]");

    /// <summary>
    /// Matching stops at whitespace, angle brackets or a double quote; TrimUrl removes trailing
    /// sentence punctuation afterwards.
    /// </summary>
    static Regex UrlPattern() =>new("https?://[^\\s<>\"]+|mailto:[^\\s<>\"]+", RegexOptions.IgnoreCase);

    /// <summary>
    /// Group 1 is the run of backticks or tildes that a closing line must repeat; group 2 is the
    /// rest of the line, kept as the code label.
    /// </summary>
    static Regex FencePattern() =>new(@"^\s{0,3}(```+|~~~+)(.*)$");

    static Regex HeadingPattern() =>new(@"^\s{0,3}(#{1,6})\s+(.*)$");

    /// <summary>
    /// The backreference makes all marks the same character, with spaces allowed between them, so
    /// "- - -" and "***" match but "-*-" does not.
    /// </summary>
    static Regex RulePattern() =>new(@"^\s{0,3}([-*_])(\s*\1){2,}\s*$");

    static Regex QuotePattern() =>new(@"^\s{0,3}>\s?(.*)$");

    /// <summary>
    /// Group 1 is the indent, group 2 the mark and group 3 the text; whitespace is required after
    /// the bracket, so "- [x]" with nothing after it falls through to BulletPattern.
    /// </summary>
    static Regex TaskPattern() =>new(@"^(\s*)[-*+]\s+\[( |x|X)\]\s+(.*)$");

    /// <summary>
    /// A checkbox with no bullet in front; no space is needed after the bracket, so "[x]done"
    /// matches.
    /// </summary>
    static Regex BarePattern() =>new(@"^(\s*)\[( |x|X)\]\s*(.*)$");

    static Regex BulletPattern() =>new(@"^(\s*)[-*+]\s+(.*)$");

    static Regex BulletLead() =>new(@"^\s*[-*+]\s+");

    /// <summary>
    /// Group 2 holds the digits and group 3 the "." or ")" delimiter; they are kept together as
    /// text and never parsed as a number.
    /// </summary>
    static Regex NumberPattern() =>new(@"^(\s*)(\d{1,9})([.)])\s+(.*)$");

    /// <summary>
    /// Group 1 is the label and group 2 the address, which cannot contain spaces or ")"; an
    /// optional quoted title is matched and dropped.
    /// </summary>
    static Regex LinkPattern() =>new(@"\[([^\]]+)\]\(\s*([^)\s]+)(?:\s+""[^""]*"")?\s*\)");

    static Regex AnglePattern() =>new("<((?:https?://|mailto:)[^\\s<>]+)>", RegexOptions.IgnoreCase);

    /// <summary>
    /// Reads note text into blocks in the chosen format, with a plain transform for everything else.
    /// </summary>
    public static IReadOnlyList<NoteBlock> Blocks(NoteFormat format, string body)
    {
        // CRLF and lone CR both become '\n', so every reader sees the same lines; any format value
        // not listed falls to Plain.
        var lines = Lines(body);
        return format switch
        {
            NoteFormat.Markdown => Markdown(lines),
            NoteFormat.Checklist => Checklist(lines),
            NoteFormat.Fields => Fields(lines),
            NoteFormat.Commands => Commands(lines),
            _ => Plain(lines),
        };
    }

    /// <summary>
    /// Toggles the checkbox on one note line, or makes a plain task line when there is no checkbox to change.
    /// </summary>
    public static string Toggle(string body, int line)
    {
        var lines = body.Split('\n');
        // An out-of-range index returns the body unchanged.
        if (line < 0 || line >= lines.Length) return body;
        var text = lines[line];
        var box = BoxPattern().Match(text);
        if (box.Success)
        {
            // A space becomes "x", and either "x" or "X" becomes a space; for example "- [ ] buy"
            // has the mark at index 3 and becomes "- [x] buy".
            var next = box.Groups[2].Value == " " ? "x" : " ";
            lines[line] = text[..box.Groups[2].Index] + next + text[(box.Groups[2].Index + 1)..];
        }
        else if (text.Trim().Length > 0)
        {
            // With no box, the new checked box goes after a bullet marker when there is one,
            // otherwise after the leading whitespace: "  - milk" becomes "  - [x] milk". Blank
            // lines stay as they are.
            var indent = BulletLead().Match(text);
            var start = indent.Success ? indent.Length : text.Length - text.TrimStart().Length;
            lines[line] = text[..start] + "[x] " + text[start..];
        }
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Whether an address belongs to a web page, file, or mail reader the system can ask to open. Anything else stays as plain text so the note never hands the system an executable to run.
    /// </summary>
    public static bool SafeLink(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme is "http" or "https" or "mailto";
    }

    /// <summary>
    /// Splits text into ordinary parts and web links, with the style still around every part.
    /// </summary>
    public static IReadOnlyList<NoteSpan> Linked(string text, NoteStyle style = NoteStyle.None)
    {
        var spans = new List<NoteSpan>();
        var last = 0;
        foreach (Match found in UrlPattern().Matches(text))
        {
            var link = TrimUrl(found.Value);
            if (found.Index > last) spans.Add(new NoteSpan(text[last..found.Index], style));
            spans.Add(new NoteSpan(link, style, link));
            last = found.Index + link.Length;
        }
        if (last < text.Length) spans.Add(new NoteSpan(text[last..], style));
        return spans;
    }

    /// <summary>
    /// Ordinary note text with emphasis and inline code, without any layout marks of its own.
    /// </summary>
    public static IReadOnlyList<NoteSpan> Inline(string text)
    {
        var spans = new List<NoteSpan>();
        // Starts with no style and no link; Merge then joins neighbouring runs that share the same
        // style and link.
        Inline(text, NoteStyle.None, null, spans);
        return Merge(spans);
    }

    static List<string> Lines(string body) =>body.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();

    /// <summary>
    /// Only URLs are recognised; blank lines end a paragraph and add one Space, and the lines of a
    /// paragraph are kept apart by "\n" spans.
    /// </summary>
    static List<NoteBlock> Plain(List<string> lines)
    {
        var blocks = new List<NoteBlock>();
        var paragraph = new List<string>();
        void End()
        {
            if (paragraph.Count == 0) return;
            blocks.Add(new NoteBlock(NoteBlockKind.Paragraph, Merge(Breaks(paragraph, line => Linked(line)).ToList())));
            paragraph.Clear();
        }
        foreach (var line in lines)
        {
            if (line.Trim().Length == 0)
            {
                End();
                Space(blocks);
                continue;
            }
            paragraph.Add(line.TrimEnd());
        }
        End();
        return Trimmed(blocks);
    }

    /// <summary>
    /// Paragraph and quote lines buffer separately and are never both filled at once, because a
    /// quote line flushes a paragraph and a plain line flushes a quote.
    /// </summary>
    static List<NoteBlock> Markdown(List<string> lines)
    {
        var blocks = new List<NoteBlock>();
        var paragraph = new List<string>();
        var quote = new List<string>();
        void EndParagraph()
        {
            if (paragraph.Count > 0)
            {
                blocks.Add(new NoteBlock(NoteBlockKind.Paragraph,
                    Merge(Breaks(paragraph, Inline).ToList())));
                paragraph.Clear();
            }
            if (quote.Count > 0)
            {
                blocks.Add(new NoteBlock(NoteBlockKind.Quote,
                    Merge(Breaks(quote, Inline).ToList())));
                quote.Clear();
            }
        }
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            var trimmed = line.Trim();
            // The fence is tested first, so lines inside code are never read as headings, lists or
            // blanks.
            var fence = FencePattern().Match(line);
            if (fence.Success)
            {
                EndParagraph();
                var mark = fence.Groups[1].Value;
                var code = new List<string>();
                var end = index + 1;
                while (end < lines.Count && !lines[end].TrimStart().StartsWith(mark, StringComparison.Ordinal)) code.Add(lines[end++]);
                var text = string.Join('\n', code);
                blocks.Add(new NoteBlock(NoteBlockKind.Code, new[] { new NoteSpan(text, NoteStyle.Code) })
                {
                    Label = fence.Groups[2].Value.Trim(),
                    Value = text,
                });
                index = end;
                continue;
            }
            if (trimmed.Length == 0)
            {
                EndParagraph();
                Space(blocks);
                continue;
            }
            var heading = HeadingPattern().Match(line);
            if (heading.Success)
            {
                EndParagraph();
                // Closing hashes are removed, so "## Title ##" gives "Title", and levels above 3
                // are capped: "#### x" has level 3.
                blocks.Add(new NoteBlock(NoteBlockKind.Heading, Inline(heading.Groups[2].Value.Trim().TrimEnd('#').TrimEnd()))
                {
                    Level = Math.Min(heading.Groups[1].Length, 3),
                });
                continue;
            }
            // Rules are checked before bullets so that "- - -" becomes a rule rather than a
            // bullet.
            if (RulePattern().IsMatch(line))
            {
                EndParagraph();
                blocks.Add(new NoteBlock(NoteBlockKind.Rule, Array.Empty<NoteSpan>()));
                continue;
            }
            var block = QuotePattern().Match(line);
            if (block.Success)
            {
                // Following quote lines join the same quote; a plain line afterwards closes it
                // through the check below.
                if (paragraph.Count > 0) EndParagraph();
                quote.Add(block.Groups[1].Value.TrimEnd());
                continue;
            }
            // Tasks are tested before bullets because BulletPattern would also match a task line.
            var task = TaskPattern().Match(line);
            if (task.Success)
            {
                EndParagraph();
                blocks.Add(new NoteBlock(NoteBlockKind.Task, Inline(task.Groups[3].Value.Trim()))
                {
                    Level = Depth(task.Groups[1].Value),
                    Done = task.Groups[2].Value != " ",
                    Line = index,
                });
                continue;
            }
            var bullet = BulletPattern().Match(line);
            if (bullet.Success)
            {
                EndParagraph();
                blocks.Add(new NoteBlock(NoteBlockKind.Bullet, Inline(bullet.Groups[2].Value.Trim()))
                {
                    Level = Depth(bullet.Groups[1].Value),
                });
                continue;
            }
            var number = NumberPattern().Match(line);
            if (number.Success)
            {
                EndParagraph();
                blocks.Add(new NoteBlock(NoteBlockKind.Numbered, Inline(number.Groups[4].Value.Trim()))
                {
                    Level = Depth(number.Groups[1].Value),
                    Marker = number.Groups[2].Value + number.Groups[3].Value,
                });
                continue;
            }
            if (quote.Count > 0) EndParagraph();
            paragraph.Add(line.Trim());
        }
        EndParagraph();
        return Trimmed(blocks);
    }

    /// <summary>
    /// Every non-blank line becomes a heading or a task; text only gets URL links, with no emphasis
    /// parsing.
    /// </summary>
    static List<NoteBlock> Checklist(List<string> lines)
    {
        var blocks = new List<NoteBlock>();
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            if (line.Trim().Length == 0)
            {
                Space(blocks);
                continue;
            }
            var heading = HeadingPattern().Match(line);
            if (heading.Success)
            {
                // Checklist headings always have level 3, whatever their number of hashes.
                blocks.Add(new NoteBlock(NoteBlockKind.Heading, Linked(heading.Groups[2].Value.Trim()))
                {
                    Level = 3
                });
                continue;
            }
            var task = TaskPattern().Match(line);
            if (task.Success)
            {
                blocks.Add(new NoteBlock(NoteBlockKind.Task, Linked(task.Groups[3].Value.Trim()))
                {
                    Level = Depth(task.Groups[1].Value),
                    Done = task.Groups[2].Value != " ",
                    Line = index,
                });
                continue;
            }
            var bare = BarePattern().Match(line);
            if (bare.Success)
            {
                blocks.Add(new NoteBlock(NoteBlockKind.Task, Linked(bare.Groups[3].Value.Trim()))
                {
                    Level = Depth(bare.Groups[1].Value),
                    Done = bare.Groups[2].Value != " ",
                    Line = index,
                });
                continue;
            }
            // Lines with no box still become unchecked tasks that carry their Line, so Toggle can
            // add "[x] ". Depth here counts a tab as one column: "    milk" has level 2.
            var depth = line.Length - line.TrimStart().Length;
            // Leading bullet characters are stripped, so "-- note" reads as "note".
            blocks.Add(new NoteBlock(NoteBlockKind.Task, Linked(line.Trim().TrimStart('-', '*', '+').TrimStart()))
            {
                Level = depth / 2,
                Line = index,
            });
        }
        return Trimmed(blocks);
    }

    static List<NoteBlock> Fields(List<string> lines)
    {
        var blocks = new List<NoteBlock>();
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                Space(blocks);
                continue;
            }
            var heading = HeadingPattern().Match(line);
            if (heading.Success)
            {
                // Field headings are kept as a single span with no link detection.
                blocks.Add(new NoteBlock(NoteBlockKind.Heading,
                    new[] { new NoteSpan(heading.Groups[2].Value.Trim()) })
                {
                    Level = 3
                });
                continue;
            }
            var colon = FieldColon(trimmed);
            if (colon > 0)
            {
                // A double colon marks a hidden field that gets no spans but still keeps its
                // Value: "pin:: 1234" gives label "pin", value "1234", hidden.
                var hidden = colon + 1 < trimmed.Length && trimmed[colon + 1] == ':';
                var value = trimmed[(colon + (hidden ? 2 : 1))..].Trim();
                blocks.Add(new NoteBlock(NoteBlockKind.Field, hidden ? Array.Empty<NoteSpan>() : Linked(value))
                {
                    Label = trimmed[..colon].Trim(),
                    Value = value,
                    Hidden = hidden,
                });
                continue;
            }
            blocks.Add(new NoteBlock(NoteBlockKind.Paragraph, Linked(trimmed)));
        }
        return Trimmed(blocks);
    }

    /// <summary>
    /// Returns the first colon's index, or -1 when there is none, when it is at the start, or when
    /// the line looks like a URL.
    /// </summary>
    static int FieldColon(string line)
    {
        var colon = line.IndexOf(':');
        if (colon <= 0) return -1;
        if (line[..colon].Contains("//", StringComparison.Ordinal) || line.AsSpan(colon).StartsWith("://")) return -1;
        return colon;
    }

    /// <summary>
    /// Lines starting with '#' are collected as a description, and the next other line becomes a
    /// Command block with that description, joined by spaces, as its Label.
    /// </summary>
    static List<NoteBlock> Commands(List<string> lines)
    {
        var blocks = new List<NoteBlock>();
        var said = new List<string>();
        void End()
        {
            if (said.Count == 0) return;
            blocks.Add(new NoteBlock(NoteBlockKind.Paragraph, Merge(Breaks(said, line => Linked(line)).ToList())));
            said.Clear();
        }
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                End();
                Space(blocks);
                continue;
            }
            // After trimming, any line starting with '#' counts, so "#!/bin/sh" is read as the
            // description "!/bin/sh".
            if (line.StartsWith('#'))
            {
                said.Add(line.TrimStart('#').Trim());
                continue;
            }
            var heard = string.Join(' ', said);
            said.Clear();
            blocks.Add(new NoteBlock(NoteBlockKind.Command, new[] { new NoteSpan(line, NoteStyle.Code) })
            {
                Label = heard,
                Value = line,
            });
        }
        // Descriptions with no command after them, at a blank line or at the end, become a
        // paragraph instead.
        End();
        return Trimmed(blocks);
    }

    static IEnumerable<NoteSpan> Breaks(List<string> lines, Func<string, IReadOnlyList<NoteSpan>> read)
    {
        for (var index = 0; index < lines.Count; index++)
        {
            // A separate "\n" span goes between lines; Merge never folds it into its neighbours.
            if (index > 0) yield return new NoteSpan("\n");
            foreach (var span in read(lines[index])) yield return span;
        }
    }

    static void Space(List<NoteBlock> blocks)
    {
        // No Space block is added at the start of the list or after another Space, so runs of
        // blank lines collapse into one.
        if (blocks.Count > 0 && blocks[^1].Kind != NoteBlockKind.Space) blocks.Add(new NoteBlock(NoteBlockKind.Space, Array.Empty<NoteSpan>()));
    }

    static List<NoteBlock> Trimmed(List<NoteBlock> blocks)
    {
        while (blocks.Count > 0 && blocks[^1].Kind == NoteBlockKind.Space) blocks.RemoveAt(blocks.Count - 1);
        return blocks;
    }

    /// <summary>
    /// A tab counts as four columns and each level is two columns: "\t- x" has level 2 and "   - x"
    /// has level 1.
    /// </summary>
    static int Depth(string indent) =>indent.Replace("\t", "    ").Length / 2;

    /// <summary>
    /// Plain characters collect in a buffer; each style marker that is found flushes it and
    /// recurses on the enclosed text with the style flag added, so "**a _b_**" makes b bold and
    /// italic.
    /// </summary>
    static void Inline(string text, NoteStyle style, string? link, List<NoteSpan> spans)
    {
        var plain = new StringBuilder();
        void Flush()
        {
            if (plain.Length > 0)
            {
                // Outside a link, plain text still goes through Linked for bare URLs; inside one,
                // the whole run keeps the outer address.
                if (link == null) spans.AddRange(Linked(plain.ToString(), style));
                else spans.Add(new NoteSpan(plain.ToString(), style, link));
                plain.Clear();
            }
        }
        var index = 0;
        while (index < text.Length)
        {
            var current = text[index];
            if (current == '\\' && index + 1 < text.Length)
            {
                var escaped = text[index + 1];
                // Only punctuation and symbols can be escaped, so "\*x\*" gives "*x*" while "\n"
                // keeps its backslash.
                if (char.IsPunctuation(escaped) || char.IsSymbol(escaped))
                {
                    plain.Append(escaped);
                    index += 2;
                    continue;
                }
            }
            if (current == '`')
            {
                var fence = 1;
                while (index + fence < text.Length && text[index + fence] == '`') fence++;
                var mark = new string('`', fence);
                // The closing run must have the same length as the opening; if none is found, the
                // backtick falls through to plain text one character at a time.
                var close = text.IndexOf(mark, index + fence, StringComparison.Ordinal);
                if (close > index)
                {
                    Flush();
                    var code = text[(index + fence)..close];
                    // One padding space on each side is dropped when the content is longer than
                    // two characters: "`` `x` ``" gives "`x`". Code content is never parsed
                    // further.
                    spans.Add(new NoteSpan(code.Length > 2 && code[0] == ' ' && code[^1] == ' ' ? code[1..^1] : code, style | NoteStyle.Code, link));
                    index = close + fence;
                    continue;
                }
            }
            if ((current == '*' || current == '_') && index + 1 < text.Length && text[index + 1] == current)
            {
                var close = Closing(text, index + 2, new string(current, 2));
                // Underscores need word edges on both sides, so snake__case__name stays plain;
                // asterisks work inside words.
                if (close > 0 && (current == '*' || WordEdge(text, index, close + 2)))
                {
                    Flush();
                    while (close + 2 < text.Length && text[close + 2] == current) close++;
                    Inline(text[(index + 2)..close], style | NoteStyle.Bold, link, spans);
                    index = close + 2;
                    continue;
                }
            }
            if (current == '~' && index + 1 < text.Length && text[index + 1] == '~')
            {
                var close = Closing(text, index + 2, "~~");
                if (close > 0)
                {
                    Flush();
                    Inline(text[(index + 2)..close], style | NoteStyle.Strike, link, spans);
                    index = close + 2;
                    continue;
                }
            }
            // The opening marker must be followed by a non-space and the closing one preceded by
            // one, so "a * b" stays plain while "2*3*4" makes the 3 italic.
            if ((current == '*' || current == '_') && index + 1 < text.Length
                && !char.IsWhiteSpace(text[index + 1]) && text[index + 1] != current)
            {
                var close = Closing(text, index + 1, current.ToString());
                if (close > 0 && !char.IsWhiteSpace(text[close - 1]) && (current == '*' || WordEdge(text, index, close + 1)))
                {
                    Flush();
                    Inline(text[(index + 1)..close], style | NoteStyle.Italic, link, spans);
                    index = close + 1;
                    continue;
                }
            }
            // Links cannot nest; an address that fails SafeLink is dropped and its label is parsed
            // as ordinary text.
            if (current == '[' && link == null)
            {
                var found = LinkPattern().Match(text, index);
                if (found.Success && found.Index == index)
                {
                    Flush();
                    var address = found.Groups[2].Value.Trim();
                    Inline(found.Groups[1].Value, style, SafeLink(address) ? address : null, spans);
                    index += found.Length;
                    continue;
                }
            }
            if (current == '<' && link == null)
            {
                // The pattern itself limits the scheme to http, https or mailto, so no SafeLink
                // check is made here.
                var found = AnglePattern().Match(text, index);
                if (found.Success && found.Index == index)
                {
                    Flush();
                    var address = found.Groups[1].Value;
                    spans.Add(new NoteSpan(address, style, address));
                    index += found.Length;
                    continue;
                }
            }
            plain.Append(current);
            index++;
        }
        Flush();
    }

    static int Closing(string text, int from, string mark)
    {
        // Returns -1 when nothing is found or the match is at from, which would leave empty
        // content: "****" finds "**" at 2 and stays plain.
        if (from >= text.Length) return -1;
        var found = text.IndexOf(mark, from, StringComparison.Ordinal);
        return found > from ? found : -1;
    }

    static bool WordEdge(string text, int open, int after)
    {
        // A letter or digit on either outer side means the marker sits inside a word.
        var beforeIsWord = open > 0 && char.IsLetterOrDigit(text[open - 1]);
        var afterIsWord = after < text.Length && char.IsLetterOrDigit(text[after]);
        return !beforeIsWord && !afterIsWord;
    }

    static string TrimUrl(string url)
    {
        var end = url.Length;
        while (end > 0 && ".,;:!?'\"".Contains(url[end - 1])) end--;
        while (end > 0 && url[end - 1] == ')' && url[..end].Count(ch =>ch == '(') < url[..end].Count(ch =>ch == ')')) end--;
        return url[..end];
    }

    static List<NoteSpan> Merge(List<NoteSpan> spans)
    {
        var merged = new List<NoteSpan>();
        // Empty spans are dropped, and "\n" spans stay on their own so line breaks keep their
        // place.
        foreach (var span in spans.Where(span =>span.Text.Length > 0))
        {
            if (merged.Count > 0 && merged[^1].Style == span.Style && merged[^1].Link == span.Link
                && span.Text != "\n" && merged[^1].Text != "\n")
            {
                merged[^1] = merged[^1] with { Text = merged[^1].Text + span.Text };
            }
            else merged.Add(span);
        }
        return merged;
    }
}
