/*
 * Lays out and paints read-only note bodies inside a custom WinForms control. ShowNotes stores the
 * notes and forces a fresh layout; Lay, reached through HeightFor and Fit, parses each note into
 * blocks with NoteText.Blocks and turns every block into positioned Op objects in _ops, then the
 * control's height is set to fit them. OnPaint draws those ops in list order, and the mouse
 * handlers hit-test the same list, so ops added later sit on top and win a click. A click runs the
 * op's Click action, which raises an event, copies text, opens a link or toggles a hidden field;
 * _fonts caches fonts per style, and _flash briefly relabels a pressed button.
 */
namespace Remote.App;

using Remote.Notes;

using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Draws the bodies of server notes, read-only: headings, paragraphs, lists, to-dos, quotes,
/// code, commands and labelled fields. Code and fields carry buttons to copy their value, a
/// command can be pasted into the host, and a hidden field is masked until it is shown.
/// </summary>
internal sealed partial class NoteView : Control
{
    /// <summary>
    /// Painting is wholly custom and double-buffered, ResizeRedraw repaints on every size change,
    /// and the control cannot be selected. When the flash timer fires once, it stops itself,
    /// forgets the pressed button and repaints so the button loses its Copied or Pasted label. The
    /// context menu copies PlainText of whatever is laid out at that moment.
    /// </summary>
    public NoteView()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint, true);
        SetStyle(ControlStyles.Selectable, false);
        _flash.Tick += (_, _) => { _flash.Stop(); _flashed = null; Invalidate(); };
        ContextMenuStrip = new ContextMenuStrip();
        ContextMenuStrip.Items.Add("Copy the text", null, (_, _) => Copy(PlainText()));
    }

    /// <summary>Whether a to-do's check box may be clicked to toggle it.</summary>
    public bool Editable { get; set; } = true;

    /// <summary>What a note nobody has filled in shows.</summary>
    public string Empty { get; set; } = "";

    /// <summary>A to-do's check box was clicked; the note and the to-do's line are passed on.</summary>
    public event Action<ServerNote, int>? TaskToggled;

    /// <summary>The Paste button of a command was pressed.</summary>
    public event Action<string>? PasteCommand;

    /// <summary>A note's title was clicked.</summary>
    public event Action<ServerNote>? NoteChosen;

    /// <summary>Whether the host can take text right now.</summary>
    public Func<bool>? CanPaste { get; set; }

    /// <summary>
    /// Replaces what is shown. Setting _laidWidth to -1 makes the next Lay rebuild the ops even
    /// when the width is unchanged, and Fit then resizes the control to the new content. The
    /// category resolver turns a note's category key into a chip, and titles switches on per-note
    /// headings with separators between notes.
    /// </summary>
    public void ShowNotes(IReadOnlyList<ServerNote> notes,
        Func<string, NoteCategory?>? category = null, bool titles = false)
    {
        _notes = notes;
        _category = category;
        _titles = titles;
        _laidWidth = -1;
        _hot = null; // The ops are rebuilt; a control that is no longer there has no pointer to be under.
        Fit();
        Invalidate();
    }

    /// <summary>Everything shown, line by line, as plain text.</summary>
    public string PlainText() => string.Join("\r\n", Lines(_ops.OfType<Words>())
        .Select(line => string.Concat(line.OrderBy(op => op.Bounds.Left).Select(op => op.Text)).TrimEnd()));

    /// <summary>Words whose heights overlap share a line, whatever their size.</summary>
    private static IEnumerable<List<Words>> Lines(IEnumerable<Words> words)
    {
        // Example: words with Top 0/Bottom 20 and Top 5/Bottom 15 share a line, since 5 is above
        // the running bottom of 20; a word at Top 20 starts a new line because its top reaches
        // that bottom.
        var line = new List<Words>();
        var bottom = int.MinValue;
        foreach (var op in words.OrderBy(op => op.Bounds.Top))
        {
            // Because words arrive sorted by top, a word whose top reaches the largest bottom seen
            // so far cannot overlap any earlier word, so it starts a new line.
            if (line.Count > 0 && op.Bounds.Top >= bottom)
            {
                yield return line;
                line = [];
            }
            line.Add(op);
            bottom = Math.Max(bottom, op.Bounds.Bottom);
        }
        // The last line is yielded after the loop; with no words nothing is yielded and PlainText
        // returns an empty string.
        if (line.Count > 0)
            yield return line;
    }

    /// <summary>The words a click reaches, for a test that cannot go through the mouse.</summary>
    internal IReadOnlyList<string> Clickable => [.. _ops.Where(op => op.Click is not null).Select(op => op.Name)];

    /// <summary>Clicks the named control, and reports whether there was one.</summary>
    internal bool Press(string name)
    {
        // Only ops with a Click count, and the first whose Name matches wins, so of two buttons
        // both named Copy the one laid out first is pressed.
        var op = _ops.FirstOrDefault(o => o.Click is not null && o.Name == name);
        op?.Click!.Invoke();
        return op is not null;
    }

    /// <summary>How tall the body wants to be at this width, so the page below it can be told.</summary>
    public int HeightFor(int width)
    {
        // Lay returns at once when this width was already laid out, so repeated calls cost nothing
        // until ShowNotes, a font change or a Show/Hide press resets _laidWidth.
        Lay(width);
        // The height is the lowest op bottom plus Ui.Px(6); with nothing laid out a fixed
        // Ui.Px(24) is asked for.
        return _ops.Count > 0 ? _ops.Max(op => op.Bounds.Bottom) + Ui.Px(6) : Ui.Px(24);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Fit changes only Height, so the size change it causes sees the same width as the last
        // layout and does not lay out again; only a real width change reflows the text.
        if (Width != _laidWidth)
            Fit();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        // Cached fonts were built from the old Font size, so they are disposed before anything is
        // measured again, and _laidWidth is reset because an unchanged width alone would not
        // trigger a new layout.
        DropFonts();
        _laidWidth = -1;
        base.OnFontChanged(e);
        Fit();
    }

    private void Fit()
    {
        // Before the control has a width there is nothing to wrap against, so no layout happens.
        if (Width <= 0)
            return;
        var want = HeightFor(Width);
        if (Height != want)
            Height = want;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        // The Empty text shows only when layout produced no ops at all and a text was set.
        if (_ops.Count == 0 && Empty.Length > 0)
        {
            TextRenderer.DrawText(g, Empty, Font, new Point(Ui.Px(4), Ui.Px(4)), Ui.Muted, TextFormatFlags.NoPrefix);
            return;
        }
        // Ops outside the invalidated region are skipped; the hot flag is passed only to a
        // clickable op, so inert words never draw hover styling.
        foreach (var op in _ops)
            if (op.Bounds.IntersectsWith(e.ClipRectangle))
                op.Paint(this, g, op == _hot && op.Click is not null);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The last matching op is taken because ops are painted in list order, so it is the
        // topmost one under the pointer.
        var hot = _ops.LastOrDefault(op => op.Click is not null && op.Bounds.Contains(e.Location));
        // Nothing repaints while the pointer stays over the same op or over nothing clickable.
        if (hot == _hot)
            return;
        _hot = hot; // The hand tells a command being pointed at from one that is not.
        Cursor = hot is null ? Cursors.Default : Cursors.Hand;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hot is null)
            return;
        _hot = null;
        Cursor = Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only the left button acts; the right button is left to the context menu.
        if (e.Button != MouseButtons.Left)
            return;
        // Hit-testing matches OnMouseMove, so the op that looks hot is the one clicked.
        var op = _ops.LastOrDefault(op => op.Click is not null && op.Bounds.Contains(e.Location));
        op?.Click!.Invoke();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The cached fonts are created and owned by this control, so they are disposed with
            // it, along with the timer.
            DropFonts();
            _flash.Dispose();
        }
        base.Dispose(disposing);
    }

    private void DropFonts()
    {
        foreach (var font in _fonts.Values)
            font.Dispose();
        _fonts.Clear();
    }

    private Font FontOf(NoteStyle style, float scale = 1, bool underline = false)
    {
        // The key holds the style flags, the scale and the underline choice, so each combination
        // is built once and reused until DropFonts. Example: a level-1 heading on a 9 pt control
        // asks for Bold at 1.4, giving a 12.6 pt bold font.
        if (!_fonts.TryGetValue((style, scale, underline), out var font))
        {
            var face = FontStyle.Regular;
            if (style.HasFlag(NoteStyle.Bold)) face |= FontStyle.Bold;
            if (style.HasFlag(NoteStyle.Italic)) face |= FontStyle.Italic;
            if (style.HasFlag(NoteStyle.Strike)) face |= FontStyle.Strikeout;
            if (underline) face |= FontStyle.Underline;

            // Code spans use Consolas at the same scaled size; every other style keeps the
            // control's own font family.
            font = style.HasFlag(NoteStyle.Code)
                ? new Font("Consolas", Font.SizeInPoints * scale, face, GraphicsUnit.Point)
                : new Font(Font.FontFamily, Font.SizeInPoints * scale, face, GraphicsUnit.Point);
            _fonts[(style, scale, underline)] = font;
        }
        return font;
    }

    /// <summary>Measured without the padding GDI puts beside a word, so that what is measured is
    /// what is drawn.</summary>
    private static int Measure(string text, Font font) => text.Length == 0 ? 0
        : TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), Flags).Width;

    /// <summary>
    /// Words and the spaces after them, one per piece, so that a word which will not fit moves
    /// down to the next line whole.
    /// </summary>
    [GeneratedRegex(@"\S+\s*|\s+")]
    private static partial Regex TokenPattern();

    private void Lay(int width)
    {
        // Layout is cached per width; callers force a rebuild by setting _laidWidth to -1.
        if (width == _laidWidth)
            return;
        _laidWidth = width;
        // All ops are rebuilt from scratch, so anything from the previous layout is no longer
        // painted or clickable.
        _ops.Clear();

        // Text wraps Ui.Px(4) before the edge, but the line is never shorter than Ui.Px(80), so a
        // very narrow control still gets a usable line width even if text then runs past its edge.
        int right = Math.Max(Ui.Px(80), width - Ui.Px(4));
        int y = Ui.Px(2);
        var first = true;

        // Notes are stacked one below another; y carries the running bottom from block to block
        // and from note to note.
        foreach (var note in _notes)
        {
            if (_titles)
            {
                // A rule separates one note from the next.
                if (!first) { y += Ui.Px(6); _ops.Add(new Fill(new Rectangle(0, y, width, 1), Ui.Border)); y += Ui.Px(8); }
                y = Title(note, y, right);
            }
            first = false;

            // The block index b is passed down because a hidden field is remembered by its note's
            // id together with this index.
            var blocks = NoteText.Blocks(note.Format, note.Body);
            for (var b = 0; b < blocks.Count; b++)
                y = Block(note, blocks[b], b, y, right, b == 0);
        }
    }

    private int Title(ServerNote note, int y, int right)
    {
        var x = 0;
        var small = FontOf(NoteStyle.None, 0.85f);
        // A chip appears only when the note names a category and the resolver returns one for it;
        // an unknown key or no resolver leaves the title at the left edge.
        if (note.Category.Length > 0 && _category?.Invoke(note.Category) is { } category)
        {
            // The chip is the name's width plus Ui.Px(12) of padding and a little taller than the
            // small font; the title then starts Ui.Px(6) after it.
            var chip = new Rectangle(x, y + Ui.Px(1), Measure(category.Name, small) + Ui.Px(12), small.Height + Ui.Px(2));
            _ops.Add(new Chip(chip, category.Name, small, ColorOf(category.Color)));
            x = chip.Right + Ui.Px(6);
        }

        var font = FontOf(NoteStyle.None | NoteStyle.Bold);
        // The bounds are capped at the remaining width, which limits the clickable area; the text
        // itself is drawn from the bounds' corner at full length.
        var title = new Words(new Rectangle(x, y, Math.Min(Measure(note.DisplayTitle, font), right - x), font.Height),
            note.DisplayTitle, font, ForeColor)
        {
            // The click is wired only if NoteChosen has a listener when the layout is built, and
            // Link then gives the title Ui.Accent while hot.
            Click = NoteChosen is null ? null : () => NoteChosen?.Invoke(note),
            Name = note.DisplayTitle,
            Link = NoteChosen is not null,
        };
        _ops.Add(title);
        // The row is as tall as the larger of the bold title and the chip, plus Ui.Px(4) of gap.
        return y + Math.Max(font.Height, small.Height + Ui.Px(4)) + Ui.Px(4);
    }

    /// <summary>
    /// Adds the ops for one block at y and returns the y where the next block starts; each case
    /// adds its own spacing below.
    /// </summary>
    private int Block(ServerNote note, NoteBlock block, int index, int y, int right, bool first)
    {
        var indent = Ui.Px(14);
        switch (block.Kind)
        {
            case NoteBlockKind.Space:
                return y + Ui.Px(7);

            case NoteBlockKind.Heading:
                // Level 1 headings are 1.4 times the body size, level 2 1.2 times, any other level
                // 1.05 times; a heading that is not the note's first block gets Ui.Px(4) more
                // above it.
                var scale = block.Level == 1 ? 1.4f : block.Level == 2 ? 1.2f : 1.05f;
                if (!first) y += Ui.Px(4);
                return Flow(block.Spans, 0, y, right, NoteStyle.Bold, scale) + Ui.Px(3);

            case NoteBlockKind.Paragraph:
                return Flow(block.Spans, 0, y, right) + Ui.Px(2);

            case NoteBlockKind.Bullet:
            case NoteBlockKind.Numbered:
                // Each nesting level indents Ui.Px(14) further, plus Ui.Px(6) for numbered items
                // to leave room for wider markers; a level-1 bullet, for example, starts its text
                // at Ui.Px(28).
                var x = indent * (block.Level + 1) + (block.Kind == NoteBlockKind.Numbered ? Ui.Px(6) : 0);
                // Bullets alternate between a filled and a hollow dot by level parity; numbered
                // items use the block's own Marker.
                var mark = block.Kind == NoteBlockKind.Bullet ? block.Level % 2 == 0 ? "•" : "◦" : block.Marker;
                // The marker is right-aligned to end Ui.Px(5) before the item's text.
                _ops.Add(new Words(new Rectangle(x - Measure(mark, FontOf(NoteStyle.None)) - Ui.Px(5), y,
                    Measure(mark, FontOf(NoteStyle.None)), FontOf(NoteStyle.None).Height),
                    mark, FontOf(NoteStyle.None), Ui.Muted));
                return Flow(block.Spans, x, y, right) + Ui.Px(2);

            case NoteBlockKind.Task:
                // Task boxes indent by level without the extra step bullets get, so a top-level
                // task starts at the left edge.
                var tx = indent * block.Level;
                var font = FontOf(NoteStyle.None);
                var size = Ui.Px(13);
                // The box is centred vertically on the first line of text.
                var box = new Rectangle(tx, y + (font.Height - size) / 2, size, size);
                // A note that cannot be edited still shows its boxes, but a click on them does nothing.
                var line = block.Line;
                // block.Line is copied into a local so the closure keeps this block's line;
                // TaskToggled must also have a listener at layout time for the box to be
                // clickable.
                Action? done = Editable && TaskToggled is not null ? () => TaskToggled?.Invoke(note, line) : null;
                _ops.Add(new Box(box, block.Done) { Click = done, Name = block.Text });
                // A finished task's text is struck through and drawn in Ui.Muted.
                return Flow(block.Spans, box.Right + Ui.Px(6), y, right,
                    block.Done ? NoteStyle.Strike : NoteStyle.None, 1, block.Done ? Ui.Muted : null) + Ui.Px(3);

            case NoteBlockKind.Quote:
                // The bar's height is known only after the quote's text has flowed, so it is added
                // afterwards, spanning from the block's top to the text's bottom.
                var top = y;
                var bottom = Flow(block.Spans, Ui.Px(12), y, right, NoteStyle.Italic, 1, Ui.Muted);
                _ops.Add(new Fill(new Rectangle(Ui.Px(2), top, Ui.Px(3), bottom - top), Blend(Ui.Accent, BackColor, 0.55)));
                return bottom + Ui.Px(3);

            case NoteBlockKind.Rule:
                // A rule is a one-pixel Fill Ui.Px(5) below y, with Ui.Px(11) taken for the whole
                // block.
                _ops.Add(new Fill(new Rectangle(0, y + Ui.Px(5), right, 1), Ui.Border));
                return y + Ui.Px(11);

            case NoteBlockKind.Code:
                return Code(block.Value, block.Label, y, right);

            case NoteBlockKind.Command:
                // A command's label, if any, flows above the box in a smaller muted font; the box
                // gets no language tag and passes its value as the command to paste.
                if (block.Label.Length > 0)
                    y = Flow([new NoteSpan(block.Label, NoteStyle.None, null)], 0, y, right, NoteStyle.None, 0.9f, Ui.Muted) + Ui.Px(1);
                return Code(block.Value, "", y, right, command: block.Value);

            case NoteBlockKind.Field:
                return Field(note, block, index, y, right);

            // Any other block kind adds nothing and takes no space.
            default:
                return y;
        }
    }

    /// <summary>
    /// Flows styled spans as words between left and right, starting at y, and returns the y below
    /// the last line. x is the pen position on the current line, line holds that line's Words, and
    /// lineHeight grows to the tallest font placed on it.
    /// </summary>
    private int Flow(IReadOnlyList<NoteSpan> spans, int left, int y, int right,
        NoteStyle extra = NoteStyle.None, float scale = 1, Color? color = null)
    {
        int x = left, lineHeight = FontOf(extra, scale).Height;
        var line = new List<Words>();

        // Closes the current line: every word on it is moved down so its bottom meets the line's
        // bottom, which lines up mixed font sizes, then the pen returns to left one line lower and
        // lineHeight resets to the base font.
        void Wrap()
        {
            foreach (var op in line)
                op.Bounds = new Rectangle(op.Bounds.X, y + lineHeight - op.Bounds.Height, op.Bounds.Width, op.Bounds.Height);
            line.Clear();
            y += lineHeight;
            x = left;
            lineHeight = FontOf(extra, scale).Height;
        }

        // Adds one Words op at the pen and advances it; code-styled text gets a tinted backdrop,
        // and a link gets an underlined hover font and a click that opens it.
        void Place(string text, Font font, Color ink, Font? underline, string? link, NoteStyle style)
        {
            var size = new Size(Measure(text, font), font.Height);
            var op = new Words(new Rectangle(x, y, size.Width, size.Height), text, font, ink)
            {
                Hover = underline,
                Back = style.HasFlag(NoteStyle.Code) ? Blend(ForeColor, BackColor, 0.09) : null,
                Click = link is null ? null : () => Open(link),
                Name = link ?? "",
                Link = link is not null,
            };
            _ops.Add(op);
            line.Add(op);
            lineHeight = Math.Max(lineHeight, size.Height);
            x += size.Width;
        }

        foreach (var span in spans)
        {
            // A span that is exactly a newline forces a line break.
            if (span.Text == "\n") { Wrap(); continue; }

            // The block's extra style, such as Bold for headings, is merged into every span's own
            // style.
            var style = span.Style | extra;
            var font = FontOf(style, scale);
            var underline = span.Link is null ? null : FontOf(style, scale, underline: true);
            // Links always use Ui.Accent; other text takes the block's colour if one was given,
            // else the control's ForeColor.
            var ink = span.Link is not null ? Ui.Accent : color ?? ForeColor;

            // A word too long for the rest of the line is broken where the line runs out.
            foreach (Match token in TokenPattern().Matches(span.Text))
            {
                var word = token.Value;
                var painted = word.TrimEnd();
                // Trailing spaces are left out of the fit test, so a word that fits without them
                // stays on the line; a word is moved down only when the pen is past left, so a
                // too-wide word at the start of a line goes to the breaking loop instead.
                if (x > left && x + Measure(painted, font) > right && painted.Length > 0)
                {
                    Wrap();
                    if (word.Trim().Length == 0) continue; // Spaces alone do not start a line.
                }
                // Breaks a word too wide for the space left into the longest prefix that fits,
                // searching down one character at a time, and keeps at least one character per
                // piece so each pass makes progress. Example: with 100 px left and a word
                // measuring 250 px, fits drops until the prefix measures at most 100 px, that
                // prefix is placed, and the rest starts the next line.
                while (Measure(word.TrimEnd(), font) > right - x && word.Length > 1)
                {
                    var fits = word.Length - 1;
                    while (fits > 1 && Measure(word[..fits], font) > right - x)
                        fits--;
                    Place(word[..fits], font, ink, underline, span.Link, style);
                    Wrap();
                    word = word[fits..];
                }
                Place(word, font, ink, underline, span.Link, style);
            }
        }

        // A partly filled line is closed; when there were no spans at all, one empty line is still
        // reserved so the block keeps a height.
        if (line.Count > 0 || x > left)
            Wrap();
        else if (spans.Count == 0)
            y += lineHeight;
        return y;
    }

    /// <summary>
    /// Lays out a code or command box: a tinted backdrop, the text as monospaced rows broken to
    /// fit, and a bar of buttons with an optional language tag at the top right. It returns the y
    /// below the box plus Ui.Px(4).
    /// </summary>
    private int Code(string text, string language, int y, int right, string? command = null)
    {
        var font = FontOf(NoteStyle.Code);
        var small = FontOf(NoteStyle.None, 0.85f);
        var pad = Ui.Px(6);
        var buttons = new List<(string label, Action act)> { ("Copy", () => Copy(text)) };
        // Paste is offered only for a command and only if CanPaste returns true at layout time; it
        // is inserted first so it ends up left of Copy.
        if (command is not null && CanPaste?.Invoke() == true)
            buttons.Insert(0, ("Paste", () => PasteCommand?.Invoke(command)));
        // The text stops short of the buttons' total width so rows do not run under them.
        int barWidth = buttons.Sum(b => Measure(b.label, small) + Ui.Px(12) + Ui.Px(2));

        var top = y;
        // The backdrop is added before the text so it paints underneath; its bounds are set once
        // the text height is known.
        var behind = new Fill(Rectangle.Empty, Blend(ForeColor, BackColor, 0.07)) { Edge = Blend(ForeColor, BackColor, 0.14) };
        _ops.Add(behind);
        y += pad;
        var text_right = right - pad - barWidth - Ui.Px(4);
        // Lines are split on newlines with a trailing carriage return dropped, so LF and CRLF text
        // lay out the same.
        foreach (var raw in text.Split('\n'))
        {
            var cut = raw.TrimEnd('\r');
            // Each source line is broken by character into rows that fit; the do-while gives an
            // empty line one row of height, and each row takes at least one character so the loop
            // ends.
            do
            {
                var fits = cut.Length;
                while (fits > 1 && Measure(cut[..fits], font) > text_right - pad)
                    fits--;
                _ops.Add(new Words(new Rectangle(pad, y, Measure(cut[..fits], font), font.Height), cut[..fits], font, ForeColor));
                y += font.Height;
                cut = cut[fits..];
            } while (cut.Length > 0);
        }
        y += pad;
        behind.Bounds = new Rectangle(0, top, right, y - top);

        // Buttons sit in the top-right corner.
        var x = right - pad / 2;
        // Buttons are placed right to left from the corner, so iterating in reverse leaves the
        // list's first button leftmost, and x ends Ui.Px(2) left of it.
        foreach (var (label, act) in buttons.AsEnumerable().Reverse())
        {
            var w = Measure(label, small) + Ui.Px(12);
            x -= w;
            _ops.Add(new Button(new Rectangle(x, top + Ui.Px(3), w, small.Height + Ui.Px(4)), label, small)
            {
                Click = () => Flash(act),
                Name = label,
            });
            x -= Ui.Px(2);
        }
        // The language tag ends Ui.Px(6) left of the leftmost button.
        if (language.Length > 0 && buttons.Count > 0)
            _ops.Add(new Words(new Rectangle(x - Measure(language, small) - Ui.Px(4), top + Ui.Px(5), Measure(language, small), small.Height),
                language, small, Ui.Muted));
        return y + Ui.Px(4);
    }

    /// <summary>
    /// A labelled value with a Copy button. A hidden value is masked until Show is pressed.
    /// </summary>
    private int Field(ServerNote note, NoteBlock block, int index, int y, int right)
    {
        var font = FontOf(NoteStyle.None);
        var small = FontOf(NoteStyle.None, 0.85f);
        // The label column is as wide as the note's widest field label, capped at two fifths of
        // the line and padded by Ui.Px(12), so every field's value starts at the same x. Example:
        // with right at 500 and a widest label of 300 px, the cap gives 200 and the column 212.
        // The note body is parsed again here to find those labels.
        var labelWidth = Math.Min(NoteText.Blocks(note.Format, note.Body)
            .Where(b => b.Kind == NoteBlockKind.Field).Select(b => Measure(b.Label, font)).DefaultIfEmpty()
            .Max(), right * 2 / 5) + Ui.Px(12);
        // A hidden field is shown only while its note id and block index are in _revealed, which
        // is kept across relayouts and ShowNotes calls.
        var shown = _revealed.Contains((note.Id, index));

        var buttons = new List<(string label, Action act)>();
        if (block.Hidden)
            buttons.Add((shown ? "Hide" : "Show", () =>
            {
                // The toggle removes the pair if present and adds it otherwise, then forces a full
                // relayout because the value's text and height change.
                if (!_revealed.Remove((note.Id, index)))
                    _revealed.Add((note.Id, index));
                _laidWidth = -1;
                Fit();
                Invalidate();
            }));
        var value = block.Value;
        // The value is captured now, so Copy copies the real value even while it is masked on
        // screen.
        buttons.Add(("Copy", () => Copy(value)));

        // Each button reserves its label width plus Ui.Px(14), which the value's flow keeps clear
        // of.
        int barWidth = buttons.Sum(b => Measure(b.label, small) + Ui.Px(14));
        // The label is clipped with an ellipsis inside its column, leaving Ui.Px(8) before the
        // value.
        _ops.Add(new Words(new Rectangle(0, y, Math.Min(Measure(block.Label, font), labelWidth - Ui.Px(8)), font.Height),
            block.Label, font, Ui.Muted) { Clip = true });

        // A masked value shows a fixed row of dots, so its length is not shown; once revealed, the
        // raw value is drawn in code style instead of the block's spans.
        var spans = block.Hidden
            ? (IReadOnlyList<NoteSpan>)[new NoteSpan(shown ? block.Value : "••••••••", shown ? NoteStyle.Code : NoteStyle.None, null)]
            : block.Spans;
        // The value wraps before the buttons, but its area is never narrower than Ui.Px(40) after
        // the label column.
        var bottom = Flow(spans, labelWidth, y, Math.Max(labelWidth + Ui.Px(40), right - barWidth));

        var x = right;
        foreach (var (label, act) in buttons.AsEnumerable().Reverse())
        {
            var w = Measure(label, small) + Ui.Px(12);
            x -= w;
            _ops.Add(new Button(new Rectangle(x, y, w, small.Height + Ui.Px(4)), label, small)
            {
                // Copy flashes its confirmation; Show and Hide act at once, since their changed
                // label already shows the result.
                Click = label == "Copy" ? () => Flash(act) : act,
                Name = label,
            });
            x -= Ui.Px(2);
        }
        // The row is at least as tall as a button, so a short value does not let the next block
        // overlap it.
        return Math.Max(bottom, y + small.Height + Ui.Px(4)) + Ui.Px(3);
    }

    /// <summary>
    /// Runs the button's action and marks the button under the pointer as flashed; restarting the
    /// timer means a repeated press keeps the confirmation for the full interval from the latest
    /// press.
    /// </summary>
    private void Flash(Action act)
    {
        act();
        _flashed = _hot; // The button under the pointer is the one that was pressed.
        _flash.Stop();
        _flash.Start();
        Invalidate();
    }

    private static void Copy(string text)
    {
        try
        {
            // An empty value is replaced by a single space because Clipboard.SetText rejects an
            // empty string.
            Clipboard.SetText(text.Length == 0 ? " " : text);
        }
        catch (ExternalException)
        {
            // Another program holds the clipboard at this instant; the copy is skipped.
        }
    }

    private static void Open(string address)
    {
        // Addresses that NoteText.SafeLink refuses are dropped without any message.
        if (!NoteText.SafeLink(address))
            return;
        try
        {
            // UseShellExecute hands the address to the shell, which picks the program registered
            // for it.
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Nothing could open the address.
        }
    }

    /// <summary>Reads a <c>#rrggbb</c> colour; anything else is shown muted.</summary>
    internal static Color ColorOf(string hex) =>
        hex.Length == 7 && hex[0] == '#' && int.TryParse(hex[1..], System.Globalization.NumberStyles.HexNumber, null, out var rgb)
            ? Color.FromArgb(rgb >> 16 & 0xFF, rgb >> 8 & 0xFF, rgb & 0xFF)
            : Ui.Muted;

    /// <summary>
    /// Mixes two colours channel by channel, amount being the share of a; the result is always
    /// opaque and fractions are truncated. Example: Blend(White, Black, 0.25) gives 63 in each
    /// channel.
    /// </summary>
    internal static Color Blend(Color a, Color b, double amount) =>
        Color.FromArgb((int)(a.R * amount + b.R * (1 - amount)),
                       (int)(a.G * amount + b.G * (1 - amount)),
                       (int)(a.B * amount + b.B * (1 - amount)));

    /// <summary>A rectangle with its corners rounded, at <paramref name="radius"/> from every edge.</summary>
    private static GraphicsPath Rounded(Rectangle r, int radius)
    {
        var path = new GraphicsPath();
        // The corner diameter is twice the radius but no larger than the shorter side and at least
        // 1, so a radius of half the height, as chips use, gives fully round ends.
        var span = Math.Max(1, Math.Min(radius * 2, Math.Min(r.Width, r.Height)));
        path.AddArc(r.X, r.Y, span, span, 180, 90);
        // The right and bottom arcs are pulled in by one pixel so the outline stays inside the
        // rectangle, as the width-minus-one edge of Fill does.
        path.AddArc(r.Right - span - 1, r.Y, span, span, 270, 90);
        path.AddArc(r.Right - span - 1, r.Bottom - span - 1, span, span, 0, 90);
        path.AddArc(r.X, r.Bottom - span - 1, span, span, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>One thing to draw, and the rectangle around it so a click can be told where.</summary>
    private abstract class Op(Rectangle bounds)
    {
        /// <summary>
        /// Bounds can be reset after creation because Flow moves words down when a line closes and
        /// Code sizes its backdrop afterwards.
        /// </summary>
        public Rectangle Bounds { get; set; } = bounds;
        /// <summary>
        /// A null Click marks the op as inert: it is never hot, never clicked and not listed by
        /// Clickable.
        /// </summary>
        public Action? Click { get; init; }
        /// <summary>
        /// Name is what Press and Clickable match on, such as a button's label or a link's address.
        /// </summary>
        public string Name { get; init; } = "";
        public abstract void Paint(NoteView view, Graphics g, bool hot);
    }

    private sealed class Words(Rectangle bounds, string text, Font font, Color color) : Op(bounds)
    {
        public string Text { get; } = text;
        public Font? Hover { get; init; }
        public bool Link { get; init; }
        public Color? Back { get; init; }
        public bool Clip { get; init; }
        private Font _font = font;
        private Color _color = color;

        public override void Paint(NoteView view, Graphics g, bool hot)
        {
            // The code backdrop is skipped for whitespace-only pieces and extends a pixel on each
            // side so neighbouring code words join into one band.
            if (Back is { } back && Text.Trim().Length > 0)
                using (var cb = new SolidBrush(back))
                    g.FillRectangle(cb, Bounds.X - 1, Bounds.Y, Bounds.Width + 2, Bounds.Height);
            // Only a link changes when hot: it takes Ui.Accent and, if one was given, the
            // underlined font.
            var ink = Link && hot ? Ui.Accent : _color;
            var font = hot && Link ? Hover ?? _font : _font;
            // Clipped words are drawn within their bounds with an ellipsis; the rest are drawn
            // from the top-left corner at their natural width.
            if (Clip)
                TextRenderer.DrawText(g, Text, font, Bounds, ink, Flags | TextFormatFlags.EndEllipsis);
            else
                TextRenderer.DrawText(g, Text, font, Bounds.Location, ink, Flags);
        }
    }

    private sealed class Fill(Rectangle bounds, Color color) : Op(bounds)
    {
        public Color? Edge { get; init; }
        private Color _color = color;

        public override void Paint(NoteView view, Graphics g, bool hot)
        {
            using var brush = new SolidBrush(_color);
            g.FillRectangle(brush, Bounds);
            // The edge is drawn one pixel in from the right and bottom so it lies within Bounds.
            if (Edge is { } edge)
                using (var pen = new Pen(edge))
                    g.DrawRectangle(pen, Bounds.X, Bounds.Y, Bounds.Width - 1, Bounds.Height - 1);
        }
    }

    private sealed class Chip(Rectangle bounds, string text, Font font, Color color) : Op(bounds)
    {
        private string _text = text;
        private Font _font = font;
        private Color _color = color;

        public override void Paint(NoteView view, Graphics g, bool hot)
        {
            // Anti-aliasing is on for the rounded shape and switched off again before the text is
            // drawn.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = Rounded(Bounds, Bounds.Height / 2);
            using (var fill = new SolidBrush(Blend(_color, view.BackColor, 0.22)))
            using (var edge = new Pen(Blend(_color, view.BackColor, 0.7)))
            {
                g.FillPath(fill, path);
                g.DrawPath(edge, path);
                g.SmoothingMode = SmoothingMode.None;
                // The chip's text is the category colour lightened when Ui.Dark is set and
                // darkened otherwise, centred in the chip.
                TextRenderer.DrawText(g, _text, _font, Bounds,
                    Ui.Dark ? Blend(_color, Color.White, 0.45) : Blend(_color, Color.Black, 0.7),
                    Flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }

    private sealed class Box(Rectangle bounds, bool done) : Op(bounds)
    {
        private bool _done = done;

        public override void Paint(NoteView view, Graphics g, bool hot)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var box = Rounded(Bounds, Ui.Px(3));
            // A done box is filled with Ui.Accent and gets a white check drawn as a polyline at
            // fixed fractions of the box, then returns early.
            if (_done)
            {
                using (var fill = new SolidBrush(Ui.Accent))
                    g.FillPath(fill, box);
                using var ink = new Pen(Color.White, Math.Max(1.6f, Ui.Px(2) * 0.9f));
                var b = Bounds;
                g.DrawLines(ink, [
                    new PointF(b.X + b.Width * 0.22f, b.Y + b.Height * 0.52f),
                    new PointF(b.X + b.Width * 0.42f, b.Y + b.Height * 0.72f),
                    new PointF(b.X + b.Width * 0.78f, b.Y + b.Height * 0.3f),
                ]);
                g.SmoothingMode = SmoothingMode.None;
                return;
            }
            // An open box is tinted and outlined with Ui.Accent while hot.
            using var fill2 = new SolidBrush(hot ? Blend(Ui.Accent, view.BackColor, 0.12) : view.BackColor);
            using var edge = new Pen(hot ? Ui.Accent : Blend(view.ForeColor, view.BackColor, 0.45), 1.2f);
            g.FillPath(fill2, box);
            g.DrawPath(edge, box);
            g.SmoothingMode = SmoothingMode.None;
        }
    }

    private sealed class Button(Rectangle bounds, string text, Font font) : Op(bounds)
    {
        private string _text = text;
        private Font _font = font;

        public override void Paint(NoteView view, Graphics g, bool hot)
        {
            // A button counts as flashed only while it is the one recorded by Flash and the timer
            // is still running.
            var flashed = view._flashed == this && view._flash.Enabled;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = Rounded(Bounds, Ui.Px(3));
            using (var fill = new SolidBrush(flashed ? Blend(Ui.Good, view.BackColor, 0.2)
                : hot ? Blend(Ui.Accent, view.BackColor, 0.16) : Blend(view.ForeColor, view.BackColor, 0.05)))
            using (var edge = new Pen(flashed ? Ui.Good : hot ? Ui.Accent : Blend(view.ForeColor, view.BackColor, 0.2)))
            {
                g.FillPath(fill, path);
                g.DrawPath(edge, path);
                g.SmoothingMode = SmoothingMode.None;
                // While flashed, a Paste button reads Pasted and any other reads Copied, drawn in
                // Ui.Good.
                TextRenderer.DrawText(g, flashed ? _text == "Paste" ? "Pasted" : "Copied" : _text,
                    _font, Bounds, flashed ? Ui.Good : Ui.Accent,
                    Flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }

    /// <summary>
    /// NoPadding makes drawing match Measure, and SingleLine keeps every op to one row, since
    /// wrapping is done by Flow and Code.
    /// </summary>
    private static readonly TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix
        | TextFormatFlags.SingleLine;

    /// <summary>
    /// All laid-out ops in paint order; Lay replaces them, and painting and hit-testing read them.
    /// </summary>
    private readonly List<Op> _ops = [];
    /// <summary>
    /// Fonts keyed by style, scale and underline, owned by the control and disposed by DropFonts.
    /// </summary>
    private readonly Dictionary<(NoteStyle, float, bool), Font> _fonts = [];
    /// <summary>
    /// Pairs of note id and block index whose hidden field is currently shown.
    /// </summary>
    private readonly HashSet<(Guid, int)> _revealed = [];
    /// <summary>
    /// A one-shot 1200 ms timer: Flash starts it and its Tick handler stops it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _flash = new() { Interval = 1200 };

    private IReadOnlyList<ServerNote> _notes = [];
    /// <summary>
    /// The width the ops were last laid out for; -1 means the next Lay must rebuild.
    /// </summary>
    private int _laidWidth = -1;
    private Func<string, NoteCategory?>? _category;
    private bool _titles;
    private Op? _hot;     // What is under the pointer.
    private Op? _flashed; // The button just pressed, which says so until the timer runs out.
}
