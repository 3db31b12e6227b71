using System.Runtime.InteropServices;
using Remote.Scripting;

namespace Remote.App;

/// <summary>What is wrong with a text, on one of its lines (the first is 1): marked in the gutter, and the hint
/// while the caret is on that line.</summary>
internal sealed record Flaw(int Line, string Message);

/// <summary>
/// The text editor the file, script and SQL editors are made of: line numbers in a gutter, the text coloured by
/// what the subclass says its words are, completion and hints, what is wrong with the text marked on its line,
/// several carets, and an undo of its own that takes back what was written as it was written.
/// </summary>
internal abstract partial class CodeEditor : UserControl
{
    /// <summary>The most undo steps kept; the oldest go first.</summary>
    private const int Steps = 300;

    /// <summary>One step of the undo: the edits it made, in the order they were made.</summary>
    private sealed class UndoStep
    {
        public List<(int At, string Removed, string Inserted)> Edits { get; } = [];

        /// <summary>Typing, which the next typed character may join.</summary>
        public bool Typing { get; init; }
    }

    private readonly CodeBox _box;
    private readonly Gutter _gutter;
    private readonly ListBox _offers = new() { Visible = false, TabStop = false, IntegralHeight = true, DisplayMember = nameof(Completion.Label) };
    private readonly Panel _bar = new() { Dock = DockStyle.Bottom, Visible = false };
    private readonly Label _barText = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly Button _barTake = new() { AutoSize = true }, _barDrop = new() { Text = "No", AutoSize = true };
    private readonly System.Windows.Forms.Timer _quiet = new() { Interval = 350 }, _still = new() { Interval = 300 };
    private readonly ToolTip _tip = new();

    /// <summary>The text as the box last had it: every change goes through TextChanged, which keeps this up.</summary>
    private string _seen = "";
    private IReadOnlyList<Token>[] _tokens = [];
    /// <summary>What each line was painted with, while it still is; null past an edit.</summary>
    private readonly List<(IReadOnlyList<Token> Tokens, bool Flawed)?> _painted = [];
    private Flaw? _flaw;
    private bool _stale, _loading, _replaying, _painting, _typed, _paintPosted;
    private readonly List<UndoStep> _undo = [], _redo = [];
    private UndoStep? _group;
    /// <summary>The carets besides the box's own.</summary>
    private readonly List<int> _carets = [];
    private int _main, _mainBefore;
    private Completions? _offered;
    private bool _asked;
    private int _offeredAt = -1;
    private Action? _accept;
    private string _hint = "";

    protected CodeEditor()
    {
        _box = new CodeBox(this)
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, WordWrap = false, AcceptsTab = true,
            DetectUrls = false, HideSelection = false, ScrollBars = RichTextBoxScrollBars.Both,
            ShortcutsEnabled = false, EnableAutoDragDrop = false,
            Font = new Font("Consolas", 10f), BackColor = SystemColors.Window, ForeColor = SystemColors.WindowText,
        };
        _gutter = new Gutter(this) { Dock = DockStyle.Left, Width = Ui.Px(44) };
        _barText.Dock = DockStyle.Fill;
        _barTake.Dock = _barDrop.Dock = DockStyle.Right;
        _bar.Height = Ui.Px(30);
        _bar.Padding = new Padding(Ui.Px(6), Ui.Px(2), Ui.Px(4), Ui.Px(2));
        _bar.BackColor = Ui.Surface;
        _bar.Controls.AddRange([_barText, _barTake, _barDrop]);
        _barTake.Click += (_, _) => Take();
        _barDrop.Click += (_, _) => { Withdraw(); _box.Focus(); };
        _offers.Font = _box.Font;
        Controls.Add(_box);
        Controls.Add(_gutter);
        Controls.Add(_bar);
        Controls.Add(_offers);
        _offers.BringToFront();

        _box.TextChanged += (_, _) => OnTextChanged();
        _box.SelectionChanged += (_, _) => OnSelectionChanged();
        _box.VScroll += (_, _) => { _gutter.Invalidate(); PaintSoon(); };
        _box.HScroll += (_, _) => _box.Invalidate();
        _box.Resize += (_, _) => { _gutter.Invalidate(); PaintSoon(); };
        _box.HandleCreated += (_, _) => { _seen = _box.Text; _painted.Clear(); PaintSoon(); };
        _box.LostFocus += (_, _) => { if (!_offers.Focused) CloseOffers(); };
        _box.KeyPress += (_, e) =>
        {
            if (ReadOnly || char.IsControl(e.KeyChar)) return;
            // At several carets the character is written at each, as one step; at one the box writes it.
            if (_carets.Count > 0) { e.Handled = true; AtCarets(at => (at, 0, e.KeyChar.ToString())); return; }
            _typed = true;
        };
        _offers.DoubleClick += (_, _) => TakeOffer();
        _offers.Click += (_, _) => _box.Focus();
        _offers.SelectedIndexChanged += (_, _) =>
        {
            if (_offers.SelectedItem is Completion chosen) Hinted(chosen.Says.Length > 0 ? chosen.Form + " - " + chosen.Says : chosen.Form, false);
        };
        _quiet.Tick += (_, _) => Check();
        _still.Tick += (_, _) => ShowHint();
    }

    /// <summary>The text was changed by hand, or by an edit of the editor's own - not by setting <see cref="Code"/>.</summary>
    public event Action? Edited;

    /// <summary>The caret moved.</summary>
    public event Action? CaretMoved;

    /// <summary>What the text says about the place of the caret changed: a hint, or what is wrong on its line.</summary>
    public event Action<string>? HintChanged;

    /// <summary>Whether the last hint told what is wrong, rather than what is there.</summary>
    public bool HintIsOfAProblem { get; private set; }

    /// <summary>The edit control itself.</summary>
    public RichTextBox Box => _box;

    /// <summary>The text. Setting it starts afresh: nothing to undo, nothing edited.</summary>
    public string Code
    {
        get => _seen;
        set
        {
            OneCaret();
            CloseOffers();
            Withdraw();
            _loading = true;
            try { _box.Text = value ?? ""; _seen = _box.Text; }
            finally { _loading = false; }
            _undo.Clear(); _redo.Clear();
            _painted.Clear();
            Check();
        }
    }

    /// <summary>The text as the control holds it, line ends as "\n".</summary>
    public string Plain => _seen;

    /// <summary>The same, for the editors made of this one.</summary>
    protected string Content => _seen;

    public bool ReadOnly
    {
        get => _box.ReadOnly;
        set => _box.ReadOnly = value;
    }

    public bool Wrap
    {
        get => _box.WordWrap;
        set { _box.WordWrap = value; _gutter.Invalidate(); PaintSoon(); }
    }

    public (int Position, int Length) Selection => (_box.SelectionStart, _box.SelectionLength);

    public string SelectedCode => _seen.Substring(Math.Min(_box.SelectionStart, _seen.Length),
        Math.Clamp(_box.SelectionLength, 0, Math.Max(0, _seen.Length - _box.SelectionStart)));

    /// <summary>Where the caret is, as an index into the text.</summary>
    public int Caret => _box.SelectionStart;

    public int LineCount => _seen.AsSpan().Count('\n') + 1;

    /// <summary>The line and column of the caret, from 1.</summary>
    public (int Line, int Column) Place
    {
        get
        {
            var caret = Math.Min(_box.SelectionStart, _seen.Length);
            return (LineOf(caret) + 1, caret - Line(caret).Start + 1);
        }
    }

    /// <summary>How many carets there are: the box's own and those set beside it.</summary>
    public int Carets => _carets.Count + 1;

    /// <summary>While set, the changes being made are the editor's own and not typing.</summary>
    protected bool Working { get; set; }

    // --- What the editors made of this one say ------------------------------------------------------------------

    /// <summary>What one level of indentation is.</summary>
    protected virtual string Step => "    ";

    /// <summary>Whether a line indented with tabs is indented further with a tab.</summary>
    protected virtual bool KeepsTabs => false;

    /// <summary>Whether Enter takes a completion that was offered without being asked for.</summary>
    protected virtual bool EnterTakesUnasked => true;

    /// <summary>The colours of each line, as tokens placed from the line's start.</summary>
    protected abstract IReadOnlyList<Token>[] Colours(string text, string[] lines);

    /// <summary>What could be written at the caret; asked, when Ctrl+Space asked for it.</summary>
    protected virtual Completions? Complete(string text, int caret, bool asked) => null;

    protected virtual string? HintAt(string text, int index) => null;

    /// <summary>What is wrong with the text, read once the typing pauses.</summary>
    protected virtual Flaw? Read(string text) => null;

    /// <summary>Whether a line that reads as before ends gets one level deeper on the next line.</summary>
    protected virtual bool Deepens(string before) => before.TrimEnd() is [.., '{' or '[' or '('];

    /// <summary>A character was typed at the caret.</summary>
    protected virtual void Typed() { }

    /// <summary>A key of the editor's own; true when it was handled.</summary>
    protected virtual bool OwnKey(Keys keys) => false;

    /// <summary>The text changed from one to the other.</summary>
    protected virtual void ChangedFrom(string before, string now) { }

    /// <summary>The caret was put at index.</summary>
    protected virtual void CaretAt(int index) { }

    /// <summary>The text was read again (<see cref="Read"/>).</summary>
    protected virtual void OnChecked() { }

    // --- Lines --------------------------------------------------------------------------------------------------

    /// <summary>The line the index is on: where it starts, and what it holds.</summary>
    protected (int Start, string Line) Line(int index)
    {
        var text = _seen;
        index = Math.Clamp(index, 0, text.Length);
        var start = index == 0 ? 0 : text.LastIndexOf('\n', index - 1) + 1;
        var end = text.IndexOf('\n', index);
        return (start, text[start..(end < 0 ? text.Length : end)]);
    }

    /// <summary>How many spaces and tabs a line starts with.</summary>
    protected static int Leading(string line)
    {
        var count = 0;
        while (count < line.Length && line[count] is ' ' or '\t') count++;
        return count;
    }

    private int LineOf(int index) => _seen.AsSpan(0, Math.Clamp(index, 0, _seen.Length)).Count('\n');

    // --- Editing ------------------------------------------------------------------------------------------------

    /// <summary>Puts text in place of a stretch, as one step of the undo; the caret ends after it.</summary>
    public void Replace(int start, int length, string text)
    {
        start = Math.Clamp(start, 0, _seen.Length);
        Put(start, Math.Clamp(length, 0, _seen.Length - start), text);
    }

    private void Put(int at, int length, string text)
    {
        _box.Select(at, length);
        _box.SelectedText = text;
    }

    /// <summary>Runs edits as one step of the undo.</summary>
    private void Together(Action edits)
    {
        if (_group is not null) { edits(); return; }
        var group = _group = new UndoStep();
        try { edits(); }
        finally
        {
            _group = null;
            if (group.Edits.Count > 0) Keep(group);
        }
    }

    private void Keep(UndoStep step)
    {
        _undo.Add(step);
        if (_undo.Count > Steps) _undo.RemoveAt(0);
    }

    private void OnTextChanged()
    {
        if (_painting) return;
        var before = _seen;
        var now = _box.Text;
        if (string.Equals(before, now, StringComparison.Ordinal)) return;
        _seen = now;

        // The change is what lies between the head and the tail the two texts share.
        var same = before.AsSpan().CommonPrefixLength(now);
        int room = Math.Min(before.Length, now.Length) - same, back = 0;
        while (back < room && before[before.Length - 1 - back] == now[now.Length - 1 - back]) back++;
        var edit = (At: same, Removed: before[same..^back], Inserted: now[same..^back]);

        // What was painted from the changed line on is no longer known to be what is there.
        var line = LineOf(same);
        if (_painted.Count > line) _painted.RemoveRange(line, _painted.Count - line);
        _stale = true;
        _gutter.Invalidate();

        if (!_loading && !_replaying) Record(edit);
        if (_loading) return;
        ChangedFrom(before, now);
        Edited?.Invoke();
        _quiet.Stop(); _quiet.Start();
        if (_typed && !Working)
        {
            _typed = false;
            Typed();
            Offer(_offers.Visible && _asked);
        }
        else if (_offers.Visible && !Working) Offer(_asked);
    }

    private void Record((int At, string Removed, string Inserted) edit)
    {
        _redo.Clear();
        if (_group is { } group) { group.Edits.Add(edit); return; }
        // A character typed right after the one before joins its step, so one undo takes back a word, not a letter.
        var typing = edit.Removed.Length == 0 && edit.Inserted.Length == 1 && edit.Inserted[0] != '\n';
        if (typing && _undo.Count > 0 && _undo[^1] is { Typing: true } last && last.Edits.Count == 1
            && last.Edits[0] is var before && before.At + before.Inserted.Length == edit.At && !char.IsWhiteSpace(edit.Inserted[0]))
        {
            last.Edits[0] = (before.At, before.Removed, before.Inserted + edit.Inserted);
            return;
        }
        var step = new UndoStep { Typing = typing };
        step.Edits.Add(edit);
        Keep(step);
    }

    public bool CanUndo => _undo.Count > 0 && !ReadOnly;
    public bool CanRedo => _redo.Count > 0 && !ReadOnly;

    public void Undo()
    {
        if (!CanUndo) return;
        var step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        OneCaret();
        Replay(() =>
        {
            for (var i = step.Edits.Count - 1; i >= 0; i--)
                Put(step.Edits[i].At, step.Edits[i].Inserted.Length, step.Edits[i].Removed);
        });
        _redo.Add(step);
        SelectStretch(step.Edits[0].At + step.Edits[0].Removed.Length, 0);
    }

    public void Redo()
    {
        if (!CanRedo) return;
        var step = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        OneCaret();
        Replay(() =>
        {
            foreach (var (at, removed, inserted) in step.Edits) Put(at, removed.Length, inserted);
        });
        _undo.Add(step);
        SelectStretch(step.Edits[^1].At + step.Edits[^1].Inserted.Length, 0);
    }

    private void Replay(Action edits)
    {
        _replaying = true;
        try { edits(); }
        finally { _replaying = false; }
    }

    public void Copy()
    {
        if (SelectedCode is not { Length: > 0 } text) return;
        try { Clipboard.SetText(text); }
        catch (ExternalException) { }
    }

    public void Cut()
    {
        if (ReadOnly || _box.SelectionLength == 0) return;
        Copy();
        Replace(_box.SelectionStart, _box.SelectionLength, "");
    }

    /// <summary>Pastes the clipboard's text as plain text; at several carets, a line at each when it has as many lines
    /// as there are carets, and the whole of it at each otherwise.</summary>
    public void Paste()
    {
        if (ReadOnly) return;
        string text;
        try
        {
            if (!Clipboard.ContainsText()) return;
            text = Clipboard.GetText().ReplaceLineEndings("\n");
        }
        catch (ExternalException) { return; }
        if (_carets.Count == 0) { Replace(_box.SelectionStart, _box.SelectionLength, text); return; }
        var lines = text.TrimEnd('\n').Split('\n');
        var next = 0;
        AtCarets(at => (at, 0, lines.Length == Carets ? lines[next++] : text));
    }

    public void SelectAll()
    {
        OneCaret();
        _box.SelectAll();
    }

    /// <summary>Selects a stretch of the text and brings it into view.</summary>
    public void SelectStretch(int start, int length)
    {
        OneCaret();
        start = Math.Clamp(start, 0, _seen.Length);
        _box.Select(start, Math.Clamp(length, 0, _seen.Length - start));
        _box.ScrollToCaret();
    }

    /// <summary>Selects a line (from 1), and brings it into view.</summary>
    public void SelectLine(int line)
    {
        var text = _seen;
        var start = 0;
        for (var i = 1; i < line; i++)
        {
            var next = text.IndexOf('\n', start);
            if (next < 0) break;
            start = next + 1;
        }
        var end = text.IndexOf('\n', start);
        SelectStretch(start, (end < 0 ? text.Length : end) - start);
    }

    /// <summary>Makes the edit control's window now, so the text is what the control keeps of it.</summary>
    public void Realize()
    {
        _loading = true;
        try { _ = _box.Handle; _seen = _box.Text; }
        finally { _loading = false; }
    }

    /// <summary>Indents the lines the selection touches one level further, or one level less.</summary>
    protected void Shift(bool onward)
    {
        OneCaret();
        var (at, length) = Selection;
        var first = Line(at).Start;
        // A selection that ends at a line's start leaves that line as it is.
        var last = length > 0 && _seen[at + length - 1] == '\n' ? at + length - 1 : at + length;
        var (lastStart, lastLine) = Line(last);
        var stop = lastStart + lastLine.Length;
        var was = _seen[first..stop];
        var now = string.Join('\n', was.Split('\n').Select(line =>
        {
            if (onward) return line.Trim().Length == 0 ? line : (KeepsTabs && line.StartsWith('\t') ? "\t" : Step) + line;
            if (line.StartsWith('\t')) return line[1..];
            var spaces = 0;
            while (spaces < line.Length && spaces < Math.Max(Step.Length, Step == "\t" ? 4 : 0) && line[spaces] == ' ') spaces++;
            return line[spaces..];
        }));
        if (now == was) return;
        Replace(first, stop - first, now);
        if (length > 0) _box.Select(first, now.Length);
        else _box.Select(Math.Max(first, at + (now.Split('\n')[0].Length - was.Split('\n')[0].Length)), 0);
    }

    /// <summary>A new line, indented as the one it is made from, and a level deeper after an opener.</summary>
    private void NewLine()
    {
        string Indent(int at)
        {
            var (start, line) = Line(at);
            var before = line[..Math.Min(line.Length, at - start)];
            var lead = before[..Leading(before)];
            return Deepens(before) ? lead + Step : lead;
        }
        if (_carets.Count > 0) { AtCarets(at => (at, 0, "\n" + Indent(at))); return; }
        var (position, length) = Selection;
        Replace(position, length, "\n" + Indent(position));
        _box.ScrollToCaret();
    }

    private void Tab()
    {
        var (at, length) = Selection;
        if (_carets.Count == 0 && length > 0 && _seen.AsSpan(at, length).Contains('\n')) { Shift(true); return; }
        var step = KeepsTabs && Line(at).Line.StartsWith('\t') ? "\t" : Step;
        if (_carets.Count > 0) AtCarets(place => (place, 0, step));
        else Replace(at, length, step);
    }

    // --- Carets -------------------------------------------------------------------------------------------------

    /// <summary>Leaves the box's own caret alone.</summary>
    public void OneCaret()
    {
        if (_carets.Count == 0) return;
        _carets.Clear();
        _box.Invalidate();
    }

    /// <summary>Sets one more caret on the line below the lowest (or above the highest), in the same column.</summary>
    public void AddCaretBeside(bool below)
    {
        var text = _seen;
        var from = below ? _carets.Append(_box.SelectionStart).Max() : _carets.Append(_box.SelectionStart).Min();
        var (start, _) = Line(from);
        var column = from - start;
        int other;
        if (below)
        {
            var end = text.IndexOf('\n', from);
            if (end < 0) return;
            other = end + 1;
        }
        else
        {
            if (start == 0) return;
            other = Line(start - 1).Start;
        }
        var place = Math.Min(other + column, other + Line(other).Line.Length);
        _box.Select(_box.SelectionStart, 0);
        if (place != _box.SelectionStart && !_carets.Contains(place)) _carets.Add(place);
        _box.Invalidate();
    }

    /// <summary>Makes an edit at every caret, from the first in the text to the last, as one step; each caret ends
    /// after what was put at it.</summary>
    private void AtCarets(Func<int, (int At, int Length, string Text)?> edit)
    {
        var main = _box.SelectionStart;
        var places = _carets.Append(main).Distinct().Order().ToList();
        var moved = new List<int>();
        var shift = 0;
        var mainNow = main;
        Together(() =>
        {
            foreach (var place in places)
            {
                var at = place + shift;
                var now = at;
                if (edit(at) is { } change)
                {
                    Put(change.At, change.Length, change.Text);
                    shift += change.Text.Length - change.Length;
                    now = change.At + change.Text.Length;
                }
                moved.Add(now);
                if (place == main) mainNow = now;
            }
        });
        Carry(moved, mainNow);
    }

    /// <summary>Moves every caret without changing the text.</summary>
    private void MoveCarets(Func<int, int> to)
    {
        var main = to(_box.SelectionStart);
        Carry(_carets.Append(_box.SelectionStart).Select(to).ToList(), main);
    }

    private void Carry(List<int> places, int main)
    {
        _carets.Clear();
        _carets.AddRange(places.Select(place => Math.Clamp(place, 0, _seen.Length)).Where(place => place != main).Distinct());
        _box.Select(Math.Clamp(main, 0, _seen.Length), 0);
        _box.Invalidate();
    }

    private void OnSelectionChanged()
    {
        if (_painting) return;
        _mainBefore = _main;
        _main = _box.SelectionStart;
        CaretMoved?.Invoke();
        CaretAt(_main);
        if (_offers.Visible && _main != _offeredAt && !_typed) CloseOffers();
        _still.Stop(); _still.Start();
    }

    /// <summary>A click with Alt keeps the caret that was there as one more, and sets the box's own where it was
    /// clicked; a click without Alt leaves one caret.</summary>
    private void Clicked()
    {
        if ((ModifierKeys & Keys.Alt) == 0) { OneCaret(); return; }
        if (_mainBefore != _main && !_carets.Contains(_mainBefore)) _carets.Add(_mainBefore);
        _carets.Remove(_main);
        _box.Invalidate();
    }

    // --- Keys ---------------------------------------------------------------------------------------------------

    /// <summary>Does what a key does in the editor, as if it were pressed there: whether the key was the editor's.</summary>
    public bool Key(Keys keys)
    {
        if (OwnKey(keys)) return true;
        if (_offers.Visible)
            switch (keys)
            {
                case Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown:
                    var step = keys switch { Keys.Up => -1, Keys.Down => 1, Keys.PageUp => -8, _ => 8 };
                    _offers.SelectedIndex = Math.Clamp(_offers.SelectedIndex + step, 0, _offers.Items.Count - 1);
                    return true;
                case Keys.Tab:
                case Keys.Enter when _asked || EnterTakesUnasked:
                    TakeOffer();
                    return true;
                case Keys.Escape:
                    CloseOffers();
                    return true;
            }
        switch (keys)
        {
            case Keys.Control | Keys.Space: Offer(asked: true); return true;
            case Keys.Escape when _accept is not null: Withdraw(); return true;
            case Keys.Escape when _carets.Count > 0: OneCaret(); return true;
            case Keys.Control | Keys.Z: Undo(); return true;
            case Keys.Control | Keys.Y or (Keys.Control | Keys.Shift | Keys.Z): Redo(); return true;
            case Keys.Control | Keys.C or (Keys.Control | Keys.Insert): Copy(); return true;
            case Keys.Control | Keys.X or (Keys.Shift | Keys.Delete): Cut(); return true;
            case Keys.Control | Keys.V or (Keys.Shift | Keys.Insert): Paste(); return true;
            case Keys.Control | Keys.A: SelectAll(); return true;
            case Keys.Control | Keys.Alt | Keys.Down: AddCaretBeside(below: true); return true;
            case Keys.Control | Keys.Alt | Keys.Up: AddCaretBeside(below: false); return true;
        }
        if (ReadOnly) return false;
        switch (keys)
        {
            case Keys.Tab: Tab(); return true;
            case Keys.Shift | Keys.Tab: Shift(onward: false); return true;
            case Keys.Enter: NewLine(); return true;
        }
        if (_carets.Count == 0) return false;
        switch (keys)
        {
            case Keys.Back: AtCarets(at => at > 0 ? (at - 1, 1, "") : null); return true;
            case Keys.Delete: AtCarets(at => at < _seen.Length ? (at, 1, "") : null); return true;
            case Keys.Left: MoveCarets(at => at - 1); return true;
            case Keys.Right: MoveCarets(at => at + 1); return true;
            case Keys.Home: MoveCarets(at => Line(at).Start); return true;
            case Keys.End: MoveCarets(at => Line(at) is var (start, line) ? start + line.Length : at); return true;
            case Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown: OneCaret(); return false;
        }
        return false;
    }

    // --- Completion, hints and proposals ------------------------------------------------------------------------

    /// <summary>Offers again what could be written at the caret, when that is still where it was last offered: what
    /// it offers may have come in since.</summary>
    public void OfferAgain()
    {
        if (_offeredAt == _box.SelectionStart && _box.Focused) Offer(_asked);
    }

    private void Offer(bool asked)
    {
        var caret = _box.SelectionStart;
        _offeredAt = caret;
        _asked = asked;
        var offered = _carets.Count == 0 && _box.SelectionLength == 0 ? Complete(_seen, caret, asked) : null;
        if (offered is not { Items.Count: > 0 }) { CloseOffers(); return; }
        _offered = offered;
        _offers.BeginUpdate();
        _offers.Items.Clear();
        _offers.Items.AddRange([.. offered.Items]);
        _offers.SelectedIndex = 0;
        _offers.EndUpdate();
        var at = _box.GetPositionFromCharIndex(Math.Clamp(offered.Start, 0, Math.Max(0, _box.TextLength - 1)));
        var width = Math.Clamp(offered.Items.Take(200).Max(item => TextRenderer.MeasureText(item.Label, _offers.Font).Width) + Ui.Px(28), Ui.Px(160), Ui.Px(420));
        var height = Math.Min(offered.Items.Count, 10) * _offers.ItemHeight + Ui.Px(4);
        var top = _box.Top + at.Y + _box.Font.Height + Ui.Px(2);
        if (top + height > Height && at.Y - height > 0) top = _box.Top + at.Y - height;
        _offers.SetBounds(Math.Min(_box.Left + at.X, Math.Max(0, Width - width)), top, width, height);
        _offers.Visible = true;
        _offers.BringToFront();
    }

    private void TakeOffer()
    {
        if (_offered is not { } offered || _offers.SelectedItem is not Completion chosen) { CloseOffers(); return; }
        CloseOffers();
        Replace(offered.Start, Math.Max(offered.Length, _box.SelectionStart - offered.Start), chosen.Insert);
    }

    private void CloseOffers()
    {
        if (!_offers.Visible) return;
        _offers.Visible = false;
        _offered = null;
        ShowHint();
    }

    private void ShowHint()
    {
        _still.Stop();
        var caret = _box.SelectionStart;
        if (_flaw is { } flaw && LineOf(caret) + 1 == flaw.Line) Hinted(flaw.Message, true);
        else Hinted(HintAt(_seen, caret) ?? "", false);
    }

    private void Hinted(string hint, bool problem)
    {
        HintIsOfAProblem = problem;
        if (hint == _hint) return;
        _hint = hint;
        HintChanged?.Invoke(hint);
    }

    /// <summary>Offers to do something, in a bar under the text, until it is taken or withdrawn.</summary>
    protected void Propose(string text, string action, Action accept)
    {
        _accept = accept;
        _barText.Text = text;
        _barTake.Text = action;
        _bar.Visible = true;
    }

    protected void Withdraw()
    {
        _accept = null;
        _bar.Visible = false;
    }

    private void Take()
    {
        if (_accept is not { } accept) return;
        Withdraw();
        accept();
        _box.Focus();
    }

    // --- Colours ------------------------------------------------------------------------------------------------

    /// <summary>Colours the text again, from the start.</summary>
    protected void Recolour()
    {
        _painted.Clear();
        Check();
    }

    /// <summary>Reads the text again: its colours, and what is wrong with it.</summary>
    private void Check()
    {
        _quiet.Stop();
        var text = _seen;
        _tokens = Colours(text, text.Split('\n'));
        _stale = false;
        var flaw = Read(text);
        // The lines of the flaw that was and of the one that is are painted again.
        if (flaw != _flaw)
            foreach (var line in new[] { _flaw?.Line, flaw?.Line })
                if (line is { } at && at - 1 < _painted.Count) _painted[at - 1] = null;
        _flaw = flaw;
        PaintVisible();
        _gutter.Invalidate();
        OnChecked();
        ShowHint();
    }

    private void PaintSoon()
    {
        if (_paintPosted) return;
        _paintPosted = true;
        Ui.Post(this, () => { _paintPosted = false; PaintVisible(); });
    }

    /// <summary>Paints the lines in view whose colours are not yet what they are.</summary>
    private void PaintVisible()
    {
        if (_stale || !_box.IsHandleCreated || _seen.Length == 0) return;
        var text = _seen;
        var from = _box.GetCharIndexFromPosition(new Point(1, 1));
        var to = _box.GetCharIndexFromPosition(new Point(1, Math.Max(1, _box.ClientSize.Height - 1)));
        var line = LineOf(from);
        var start = Line(from).Start;
        var work = new List<(int Line, int Start, int Length)>();
        while (start <= to)
        {
            var end = text.IndexOf('\n', start);
            if (end < 0) end = text.Length;
            var tokens = line < _tokens.Length ? _tokens[line] : [];
            var flawed = _flaw?.Line == line + 1;
            while (_painted.Count <= line) _painted.Add(null);
            if (_painted[line] is not { } painted || painted.Flawed != flawed || !painted.Tokens.SequenceEqual(tokens))
                work.Add((line, start, end - start));
            if (end == text.Length) break;
            start = end + 1;
            line++;
        }
        if (work.Count == 0) return;

        var (position, length) = Selection;
        _painting = true;
        var scroll = Redraw(false);
        try
        {
            foreach (var (at, first, span) in work)
            {
                var tokens = at < _tokens.Length ? _tokens[at] : [];
                var flawed = _flaw?.Line == at + 1;
                _box.Select(first, span);
                _box.SelectionColor = _box.ForeColor;
                _box.SelectionBackColor = flawed ? FlawColour : _box.BackColor;
                foreach (var token in tokens.Where(token => token.Start + token.Length <= span))
                {
                    _box.Select(first + token.Start, token.Length);
                    _box.SelectionColor = Colour(token.Kind);
                }
                _painted[at] = (tokens, flawed);
            }
        }
        finally
        {
            _box.Select(position, length);
            Redraw(true, scroll);
            _painting = false;
        }
    }

    private static Color FlawColour => Ui.Dark ? Color.FromArgb(80, 36, 36) : Color.FromArgb(255, 226, 226);

    private static Color Colour(TokenKind kind)
    {
        var dark = Ui.Dark;
        return kind switch
        {
            TokenKind.Comment => dark ? Color.FromArgb(106, 153, 85) : Color.FromArgb(0, 128, 0),
            TokenKind.Keyword => dark ? Color.FromArgb(86, 156, 214) : Color.FromArgb(0, 0, 224),
            TokenKind.Text or TokenKind.Value or TokenKind.ShellString => dark ? Color.FromArgb(206, 145, 120) : Color.FromArgb(163, 21, 21),
            TokenKind.Number => dark ? Color.FromArgb(181, 206, 168) : Color.FromArgb(9, 134, 88),
            TokenKind.Name or TokenKind.Program => dark ? Color.FromArgb(78, 201, 176) : Color.FromArgb(38, 127, 153),
            TokenKind.Variable or TokenKind.ShellVariable or TokenKind.ShellAssignment or TokenKind.User
                => dark ? Color.FromArgb(156, 220, 254) : Color.FromArgb(0, 16, 128),
            TokenKind.Option or TokenKind.Operator => dark ? Color.FromArgb(197, 134, 192) : Color.FromArgb(128, 0, 128),
            TokenKind.Error or TokenKind.WrongName => Ui.Bad,
            TokenKind.Hidden or TokenKind.Empty => Ui.Muted,
            _ => SystemColors.WindowText,
        };
    }

    [LibraryImport("user32.dll", EntryPoint = "SendMessageW")]
    private static partial nint SendMessage(nint window, int message, nint wParam, nint lParam);

    [LibraryImport("user32.dll", EntryPoint = "SendMessageW")]
    private static partial nint SendMessage(nint window, int message, nint wParam, ref Spot lParam);

    /// <summary>A point as the edit control reads and writes its scroll position.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Spot { public int X, Y; }

    /// <summary>Stops the box drawing while it is painted, and where it was scrolled to; then lets it draw again,
    /// scrolled back. Only Windows' own edit control is told so.</summary>
    private Spot Redraw(bool on, Spot scroll = default)
    {
        if (!OperatingSystem.IsWindows()) return scroll;
        const int SetRedraw = 0x000B, GetScroll = 0x04DD, SetScroll = 0x04DE;
        if (!on)
        {
            SendMessage(_box.Handle, GetScroll, 0, ref scroll);
            SendMessage(_box.Handle, SetRedraw, 0, 0);
            return scroll;
        }
        SendMessage(_box.Handle, SetScroll, 0, ref scroll);
        SendMessage(_box.Handle, SetRedraw, 1, 0);
        _box.Invalidate();
        return scroll;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _quiet.Dispose(); _still.Dispose(); _tip.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>The rich box with only plain text: no drag and drop of formatted text, the editor's keys first, and
    /// the extra carets drawn over it.</summary>
    private sealed class CodeBox(CodeEditor editor) : RichTextBox
    {
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            => editor.Key(keyData) || base.ProcessCmdKey(ref msg, keyData);

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            editor.Clicked();
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // After the box has painted itself, the other carets are drawn over it.
            if (m.Msg != 0x000F || editor._carets.Count == 0) return;
            using var graphics = CreateGraphics();
            using var pen = new Pen(ForeColor, Math.Max(2, Ui.Px(2)));
            foreach (var caret in editor._carets)
            {
                var at = caret < TextLength || caret == 0 ? GetPositionFromCharIndex(caret)
                    : GetPositionFromCharIndex(caret - 1) + new Size(editor._seen[caret - 1] == '\n' ? 0 : TextRenderer.MeasureText("0", Font).Width / 2, 0);
                graphics.DrawLine(pen, at.X, at.Y, at.X, at.Y + Font.Height);
            }
        }
    }

    /// <summary>The line numbers, and a mark on the line that has something wrong with it.</summary>
    private sealed class Gutter : Control
    {
        private readonly CodeEditor _editor;
        private int _tipLine = -1;

        public Gutter(CodeEditor editor)
        {
            _editor = editor;
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var box = _editor._box;
            e.Graphics.Clear(Ui.Surface);
            if (!box.IsHandleCreated) return;
            var text = _editor._seen;
            var digits = Math.Max(2, _editor.LineCount.ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
            var wanted = Ui.Px(14) + TextRenderer.MeasureText(new string('0', digits), box.Font).Width;
            if (wanted != Width) { Width = wanted; return; }
            var from = box.GetCharIndexFromPosition(new Point(1, 1));
            var line = _editor.LineOf(from);
            var start = _editor.Line(from).Start;
            var height = box.Font.Height;
            while (true)
            {
                var top = start == 0 && text.Length == 0 ? 0 : box.GetPositionFromCharIndex(Math.Min(start, Math.Max(0, text.Length - 1))).Y;
                if (start == text.Length && start > 0 && text[start - 1] == '\n')
                    top = box.GetPositionFromCharIndex(start - 1).Y + height;
                if (top > box.ClientSize.Height) break;
                var flawed = _editor._flaw?.Line == line + 1;
                if (flawed)
                {
                    using var brush = new SolidBrush(Ui.Bad);
                    var d = Ui.Px(7);
                    e.Graphics.FillEllipse(brush, Ui.Px(2), top + (height - d) / 2, d, d);
                }
                TextRenderer.DrawText(e.Graphics, (line + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), box.Font,
                    new Rectangle(0, top, Width - Ui.Px(5), height), flawed ? Ui.Bad : Ui.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                var next = text.IndexOf('\n', start);
                if (next < 0) break;
                start = next + 1;
                line++;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var box = _editor._box;
            var line = _editor.LineOf(box.GetCharIndexFromPosition(new Point(1, e.Y)));
            // Shown again only when the pointer comes to another line, so it does not flicker.
            if (line == _tipLine) return;
            _tipLine = line;
            if (_editor._flaw is { } flaw && flaw.Line == line + 1) _editor._tip.Show(flaw.Message, this, e.X + Ui.Px(12), e.Y + Ui.Px(12), 8000);
            else _editor._tip.Hide(this);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _tipLine = -1;
            _editor._tip.Hide(this);
        }
    }
}
