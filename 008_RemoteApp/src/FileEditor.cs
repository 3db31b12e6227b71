namespace Remote.App;

/// <summary>
/// The editor the Explorer opens a file in: coloured text, indentation, bracket alignment, completion and hints,
/// a syntax check for JSON and XML, and an offer to rename the other uses of a name that was changed.
/// </summary>
internal sealed class FileEditor : CodeEditor
{
    /// <summary>Past this size the text is shown without colour.</summary>
    private const int MostColoured = 1_500_000;
    private Editing.CodeLanguage _language = Editing.CodeLanguage.Plain;
    private string _step = "    ";

    /// <summary>The path it was opened at.</summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// Whether completion opens unasked while typing; an explicit request is honoured either way.
    /// </summary>
    public bool Suggest { get; set; } = true;
    /// <summary>Where a name that did not exist before the edit was typed, so changing it further is not taken for a
    /// rename; -1 when there is none.</summary>
    private int _fresh = -1;
    /// <summary>
    /// The start and old text of a name being changed in place, while its rename offer is pending.
    /// </summary>
    private (int Start, string Name)? _renaming;
    /// <summary>How long a changed name is left alone before the rename is offered.</summary>
    private readonly System.Windows.Forms.Timer _renamePause = new() { Interval = 1500 };
    public bool OfferRename { get; set; } = true;
    public FileEditor() { _renamePause.Tick += (_, _) => FinishRename(leaving: false); }
    protected override void Dispose(bool disposing) { if (disposing) _renamePause.Dispose(); base.Dispose(disposing); }
    public Editing.CodeLanguage Language
    {
        get => _language;
        // Compares by reference, so only a different language object recolours the text.
        set { if (!ReferenceEquals(_language, value)) { _language = value; Recolour(); } }
    }
    /// <summary>What a fresh indent is made of — the file's own, so what Tab types agrees with what the code
    /// does. The editor's own four is for files that do not say.</summary>
    public string IndentWith { get => _step; set => _step = value.Length > 0 ? value : "    "; }
    protected override string Step => _step;
    /// <summary>
    /// Lines indented with tabs keep their tabs.
    /// </summary>
    protected override bool KeepsTabs => true;

    public void Load(string text, Editing.CodeLanguage language)
    {
        // Set on the field so the text is coloured once, by the assignment to Code, rather than
        // also by the setter.
        _language = language;
        _step = StepOf(text);                  // from the file itself, so the next Tab agrees with what it is
        _renaming = null; _fresh = -1;         // whatever was pending for the previous text is dropped
        Code = text;
    }

    /// <summary>What one level of indentation in this text costs: tabs when more lines start with a tab than
    /// with spaces, otherwise the fewest spaces its lines are indented by (2, 3 or 8; anything else gives 4).</summary>
    public static string StepOf(string text)
    {
        // The scan covers at most the first 200,000 characters of a large file. fewest stays 0
        // until an indented line is seen, so a file without one gets four spaces.
        int tabs = 0, scanned = 0, fewest = 0;
        foreach (var raw in text.AsSpan(0, Math.Min(text.Length, 200_000)).EnumerateLines())
        {
            if (raw.StartsWith("\t")) { tabs++; continue; }
            if (!raw.StartsWith(" ")) continue;
            var line = raw.TrimStart(' ');
            // A line starting " *" continues a block comment and is indented one space past its
            // opener, which would otherwise pass for the step.
            if (line.Length == 0 || line[0] == '*') continue;   // blank lines and block comment continuations
            int indent = raw.Length - line.Length;
            scanned++;
            fewest = fewest == 0 ? indent : Math.Min(fewest, indent);
        }
        // Ties go to spaces: 10 tab lines against 10 space lines gives spaces.
        if (tabs > scanned) return "\t";
        return new(' ', fewest is 2 or 3 or 8 ? fewest : 4);
    }

    protected override IReadOnlyList<Scripting.Token>[] Colours(string text, string[] lines)
    {
        // Too large to colour still has to show the text, just without colour.
        if (text.Length > MostColoured)
        {
            var rest = new IReadOnlyList<Scripting.Token>[lines.Length];
            // One shared empty array per line; every line still gets an entry, so the count
            // matches lines.
            Array.Fill(rest, Array.Empty<Scripting.Token>());
            return rest;
        }
        return _language.Colour(text, lines);
    }

    /// <summary>Enter accepts a completion only when the list was asked for.</summary>
    protected override bool EnterTakesUnasked => false;

    protected override Scripting.Completions? Complete(string text, int caret, bool asked)
        => asked || (Suggest && !ReadOnly)
            ? Editing.CodeSense.Complete(_language, Path, text, caret, asked) : null;

    protected override string HintAt(string text, int index) => Editing.CodeSense.Hint(_language, Path, text, index);

    /// <summary>Checks JSON and XML, which are strict: a file that does not parse is broken. Other languages,
    /// empty files and very large files are not checked.</summary>
    protected override Flaw? Read(string text)
    {
        // Whitespace-only text is treated as empty and raises no complaint.
        if (text.Length > 1_000_000 || text.Trim().Length == 0) return null;
        if (ReferenceEquals(_language, Editing.CodeLanguage.Json))
            try
            {
                using var _ = System.Text.Json.JsonDocument.Parse(text, new()
                {
                    CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
            }
            catch (System.Text.Json.JsonException broke)
            {
                // The line is reported separately, so the message is cut before its own " LineNumber:" part.
                var said = broke.Message;
                int at = said.IndexOf(" LineNumber:", StringComparison.Ordinal);
                // LineNumber is zero-based, so one is added; an error without a line is shown on
                // line 1.
                return new((int)(broke.LineNumber ?? 0) + 1, "This does not read as JSON: " + (at > 0 ? said[..at] : said));
            }
        else if (ReferenceEquals(_language, Editing.CodeLanguage.Xml))
            try
            {
                using var reader = System.Xml.XmlReader.Create(new StringReader(text), new()
                {
                    // No DTDs and no external resources are read.
                    DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null,
                });
                while (reader.Read()) { }
            }
            catch (System.Xml.XmlException broke) { return new(Math.Max(1, broke.LineNumber), "This does not read as XML: " + broke.Message); }
        return null;
    }

    protected override bool Deepens(string before)
    {
        var line = before.TrimEnd();
        if (_language.LineComment.Length > 0)
        {
            // The comment sign needs a space before it, so a sign inside a word or at the very
            // start is not taken for a comment.
            int at = line.LastIndexOf(" " + _language.LineComment, StringComparison.Ordinal);
            if (at > 0) line = line[..at].TrimEnd();
        }
        foreach (var end in _language.Deepens)
            if (line.EndsWith(end, _language.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            {
                // "elseif" also ends with "if"; the word before it is what says this is the later of the two
                if (char.IsLetter(end[0]) && line.Length != end.Length && char.IsLetterOrDigit(line[^(end.Length + 1)])) continue;
                return true;
            }
        return false;
    }

    /// <summary>After a close has been typed: a line that holds only ")", "]" or "}" gets the indent of the line
    /// its opener is on, so the closing lines of a script line up.</summary>
    protected override void Typed()
    {
        int caret = Box.SelectionStart;
        var (lineStart, line) = Line(caret);
        // Only when the caret sits right after the close at the end of its line.
        if (Box.SelectionLength > 0 || caret != lineStart + line.Length || line.Trim() is not ("}" or ")" or "]")) return;
        var text = Content;
        int depth = 0;                                  // closes between here and the matching opener
        // The search looks back at most 100,000 characters, so a close far from its opener is left
        // as it is.
        for (int i = lineStart - 1; i >= Math.Max(0, lineStart - 100_000); i--)
        {
            switch (text[i])
            {
                case ')' or ']' or '}': depth++; continue;
                case '(' or '[' or '{':
                    // Each close passed on the way is matched by one opener before the one that
                    // belongs to this close is reached.
                    if (depth-- > 0) continue;
                    var (_, opener) = Line(i);
                    var indent = opener[..^opener.TrimStart(' ', '\t').Length];
                    int column = line.Length - line.TrimStart(' ', '\t').Length;
                    if (indent != line[..column])
                    {
                        // Working is set around the edit so it is not handled as typing.
                        Working = true;
                        // Replaces only the indent, then puts the caret back after the close.
                        Box.Select(lineStart, column); Box.SelectedText = indent;
                        // The + 1 steps past the single close character, which is all that remains
                        // after the indent on the line.
                        Box.Select(lineStart + indent.Length + 1, 0);
                        Working = false;
                    }
                    return;
            }
        }
    }

    protected override bool OwnKey(System.Windows.Forms.Keys keys)
    {
        switch (keys)
        {
            case System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.OemQuestion:
            case System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Divide:
                ToggleComment(); return true;
            case System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.D:
                DuplicateLine(); return true;
            default: return false;
        }
    }

    public void Indent(bool onward)
    {
        if (!ReadOnly) Shift(onward);
    }

    /// <summary>The start and end of the whole lines the selection touches, and those lines.</summary>
    private (int Start, int End, string[] Lines) Touched()
    {
        var (at, length) = Selection;
        int first = Line(at).Start;
        // A selection ending at a line's start leaves that line out rather than changing one nobody picked
        int last = length > 0 && Content[at + length - 1] == '\n' ? at + length - 1 : at + length;
        var (atStart, atLine) = Line(last);
        int stop = atStart + atLine.Length;
        return (first, stop, Content[first..stop].Split('\n'));
    }

    /// <summary>Comments every line the selection touches, or undoes it when every touched line already is one.</summary>
    public void ToggleComment()
    {
        if (ReadOnly) return;
        var (first, stop, lines) = Touched();
        var sign = _language.LineComment;
        string now;
        if (sign is { Length: > 0 })
        {
            var some = lines.Where(line => line.Trim().Length > 0).ToList();
            if (some.Count == 0) return;
            // Every line already carrying the sign means the comment is being taken back
            if (some.All(line => line.TrimStart(' ', '\t').StartsWith(sign, _language.IgnoreCase
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)))
                now = string.Join('\n', lines.Select(line =>
                {
                    int indent = line.Length - line.TrimStart(' ', '\t').Length;
                    if (line.Trim().Length == 0) return line;
                    int end = indent + sign.Length;
                    // One space after the sign is removed as well, undoing the space the
                    // commenting branch adds.
                    return line[..indent] + line[(end < line.Length && line[end] == ' ' ? end + 1 : end)..];
                }));
            else
            {
                // The sign goes at the shallowest indent among non-blank lines, so the commented
                // block keeps its shape.
                int column = some.Min(line => line.Length - line.TrimStart(' ', '\t').Length);
                now = string.Join('\n', lines.Select(line => line.Trim().Length == 0 ? line : line[..column] + sign + " " + line[column..]));
            }
        }
        else if (_language.BlockComment is { } block)
        {
            var (open, close) = block;
            var body = string.Join('\n', lines);
            var trimmed = body.Trim();
            // The selected text as a whole is wrapped in one block comment, or unwrapped when it already is one.
            now = trimmed.StartsWith(open, StringComparison.Ordinal) && trimmed.EndsWith(close, StringComparison.Ordinal) && trimmed.Length >= open.Length + close.Length
                ? body.Replace(trimmed, trimmed[open.Length..^close.Length].Trim(), StringComparison.Ordinal)
                : (body.Length != trimmed.Length ? body.Replace(trimmed, $"{open} {trimmed} {close}", StringComparison.Ordinal) : $"{open} {trimmed} {close}");
        }
        else return;
        // An unchanged result leaves the text alone, so no empty undo step is added.
        if (now == Content[first..stop]) return;
        // The whole lines are selected, so the change is one undo step and the selection follows it.
        Box.Select(first, stop - first); Box.SelectedText = now; Box.Select(first, now.Length);
    }

    public void DuplicateLine()
    {
        if (ReadOnly) return;
        var (_, stop, lines) = Touched();
        var (at, length) = Selection;
        var block = string.Join('\n', lines);
        Box.Select(stop, 0); Box.SelectedText = "\n" + block;
        // The copy begins block.Length + 1 characters later, the one being the newline put before
        // it.
        Box.Select(at + block.Length + 1, length);                  // the same part of the copy it was taken from
    }

    /// <summary>Watches edits for a name being changed in place: once it has stopped being typed, or the caret
    /// leaves it, renaming its other uses is offered.</summary>
    protected override void ChangedFrom(string before, string now)
    {
        if (!OfferRename || !Editing.VariableRename.Knows(_language) || now.Length > MostColoured)
        { _renaming = null; _fresh = -1; return; }
        // same and back are the unchanged head and tail, so the edit is exactly what lies between
        // them in each text.
        int same = before.AsSpan().CommonPrefixLength(now);
        int tail = Math.Min(before.Length, now.Length) - same, back = 0;
        while (back < tail && before[^(1 + back)] == now[^(1 + back)]) back++;
        // Every changed character is a name character, or the change was of anything else. A multi-line replacement that
        // happens to end at such a word would otherwise name that word as though the edit were a rename of it
        if (!IsNameOnly(before.AsSpan(same, before.Length - back - same)) || !IsNameOnly(now.AsSpan(same, now.Length - back - same)))
        { FinishRename(leaving: true); _fresh = -1; return; }
        var whole = Editing.VariableRename.NameAt(now, same);
        int start = whole?.Start ?? same;
        // Same start as the pending rename means the name is still being edited.
        if (_renaming is { Start: var being } && being == start)
        {
            // Still typing the same name: withdraw any pending offer and wait again.
            Withdraw();
            _renamePause.Stop(); _renamePause.Start();
            return;
        }
        FinishRename(leaving: true);
        // A name that was not there before the edit, or that was typed fresh at this place, is being written
        // rather than renamed.
        int added = (whole?.Name.Length ?? 0) - (now.Length - before.Length);
        // added is the length of the old name this one replaced: new name length less the growth.
        // Typing "ab" over "x" gives 2 - 1 = 1, naming "x". Zero or less means nothing was
        // replaced.
        if (_fresh == start || added <= 0 || start + added > before.Length) { _fresh = start; return; }
        _fresh = -1;
        var named = before.Substring(start, added);
        if (!Editing.VariableRename.IsName(named)) return;
        // The pause runs only once there is a name worth asking about; a line being typed is not one.
        _renaming = (start, named);
        _renamePause.Stop(); _renamePause.Start();
    }

    protected override void CaretAt(int index)
    {
        bool Within(int start, int caret)
        {
            var text = Plain;
            int at = Math.Min(start, text.Length);
            while (at < text.Length && Editing.VariableRename.IsNameCharacter(text[at])) at++;
            // The caret may sit just past the last name character and still count as inside.
            return caret >= start && caret <= at;
        }
        // The caret leaving the name settles it.
        if (_fresh >= 0 && !Within(_fresh, index)) _fresh = -1;
        if (_renaming is (var start, _) && !Within(start, index)) FinishRename(leaving: true);
    }

    /// <summary>Offers to rename the other uses of the old name, once the changed name is settled and is still a
    /// valid, different name at the same place.</summary>
    private void FinishRename(bool leaving)
    {
        _renamePause.Stop();
        if (_renaming is not (var start, var name)) return;
        // A timer firing without leaving keeps the pending rename, so a later leave can offer it
        // again.
        if (leaving) _renaming = null;
        var text = Plain;
        var current = Editing.VariableRename.NameAt(text, Math.Min(start, text.Length));
        // The offer is dropped if the name moved, went back to the old one or is no longer a valid
        // name.
        if (current is not (var at, var now) || at != start || now == name || !Editing.VariableRename.IsName(now)) return;
        var role = Editing.VariableRename.RoleAt(_language, text, at, now.Length);
        var places = Editing.VariableRename.Places(_language, text, name, role);
        // Only asked when the old name is used outside this line.
        var (lineStart, line) = Line(at);
        // Uses on the edited line alone do not justify asking.
        if (!places.Any(place => place < lineStart || place > lineStart + line.Length)) return;
        // Copied into locals so the accepted proposal renames exactly what was asked, whatever
        // _renaming becomes later.
        string from = name, to = now;
        string why = Editing.VariableRename.Places(_language, text, to, role).Count > 1
            ? " (" + to + " is in the file already.)" : "";
        Propose($"Rename {from} to {to} in {(places.Count == 1 ? "the one other place" : $"the {places.Count} other places")} too?{why}", "Rename",
            () => RenameAll(from, to, role));
    }

    /// <summary>Offers the pending rename now, keeping it pending.</summary>
    public void Settle() => FinishRename(false);

    /// <summary>Renames every place the old name is used in the same role, as one change, keeping the caret on
    /// the same text.</summary>
    private void RenameAll(string from, string to, Editing.NameRole role)
    {
        var text = Plain;
        var places = Editing.VariableRename.Places(_language, text, from, role);
        if (places.Count == 0) return;                 // changed by other means since the question was put
        var (start, length, now) = Editing.VariableRename.Change(text, places, from, to);
        var (caret, _) = Selection;
        // Moved by the change in length of every renamed place before it.
        int after = caret + places.Count(place => place + from.Length <= caret) * (to.Length - from.Length);
        // Cleared before the replacement so the change it causes is not taken for a new rename.
        _renaming = null; _fresh = -1;                 // this has settled it
        Replace(start, length, now);
        SelectStretch(after, 0);                       // the length changes, a SelectionStart that stayed would be somewhere else
        Renamed?.Invoke(from, to, places.Count);
    }

    /// <summary>From/to and how many other places the name was in. For a status line.</summary>
    public event Action<string, string, int>? Renamed;
    /// <summary>Whether the text holds nothing but characters a name can be made of.</summary>
    internal static bool IsNameOnly(ReadOnlySpan<char> text)
    {
        foreach (char c in text)
            if (!Editing.VariableRename.IsNameCharacter(c)) return false;
        return true;
    }
}
