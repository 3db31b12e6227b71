namespace Remote.App;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Engineering list view: columns, a selectable row, a keyboard, a row
/// scrollbar, sortable and resizable headers, an optional tree column, so
/// scrolling, sorting and selection behave like a file manager everywhere.
/// </summary>
internal sealed class RowList : Control
{
    public sealed record Column(string Title, int Width, bool Right = false);

    public sealed class Row
    {
        public Row(object key, params string[] cells)
        {
            Key = key;
            Cells = cells;
        }

        public object Key { get; }
        public string[] Cells { get; }

        /// <summary>Nested a level under the previous parent row (disks under volumes).</summary>
        public bool Inner { get; init; }

        /// <summary>Expandable tree node: true when open, null for a leaf.</summary>
        public bool? Open { get; init; }

        /// <summary>Text colour for the whole row; the default reads as ordinary text.</summary>
        public Color? Ink { get; init; }

        /// <summary>Status dot at the head of the row — null for rows that are not endpoints.</summary>
        public Color? Dot { get; init; }

        /// <summary>
        /// Per-column marks between 0 and 1, painted as the cell's own background
        /// so a row's numbers show where they stand among its peers without the
        /// eye doing the comparison. One entry per leading column.
        /// </summary>
        public float[]? Heat { get; init; }

        /// <summary/> free for the host to attach a value, e.g. the source a packet came from
        public object? Tag { get; init; }
    }

    private readonly Font _bold = new(Ui.BaseFont, FontStyle.Bold);
    private readonly VScrollBar _bar = new() { Visible = false };
    private readonly int _lineHeight = Ui.Px(24);
    private readonly int _headHeight = Ui.Px(26);
    private Column[] _columns = [];
    private int[] _widths = [];
    private List<Row> _rows = [];
    private int _top;
    private int _selected = -1;
    private int _sizing = -1;
    private int _sizingFrom;
    private int _sizingWidth;
    private readonly ToolTip _tips = new();
    private (int row, int column) _tipAt = (-1, -1);

    // A pause of more than 900 ms starts a new prefix rather than joining the last.
    private string _typed = "";
    private long _typedAt;

    /// <summary/> left of the table until it has rows, so the screen is never bare
    public string Empty { get; set; } = "";

    /// <summary>The column the host is sorted by, and which way up.</summary>
    public (int index, bool descending) Order { get; set; }

    public event Action? SelectionChanged;

    /// <summary/> raised when a column header is clicked; the host re-sorts and calls SetRows
    public event Action? OrderChanged;

    /// <summary/> the caret or a click landed on this row — open or describe it
    public event Action<Row>? Toggled;

    /// <summary/> return pressed or a leaf double-clicked
    public event Action<Row>? Chosen;

    public IReadOnlyList<Row> Rows => _rows;
    public Row? Selected => _selected < 0 || _selected >= _rows.Count ? null : _rows[_selected];

    public RowList()
    {
        // Painting is done here and double-buffered. Selectable lets the control take focus and
        // keyboard input.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
        BackColor = SystemColors.Window;
        Controls.Add(_bar);
        // The scrollbar drives _top directly, and Arrange sets the bar's value back from _top, so
        // the two stay in step.
        _bar.ValueChanged += delegate { _top = _bar.Value; Invalidate(); };
    }

    public void SetColumns(params Column[] columns)
    {
        _columns = columns;
        _widths = [.. columns.Select(column => Ui.Px(column.Width))];
        Invalidate();
    }

    /// <summary>
    /// Replace the rows.  When given a fresh instance of the same rows the
    /// selection is kept by <see cref="Row.Key"/> — the caller rebuilds the list
    /// every time something changes and must not be able to cost the user their
    /// place.
    /// </summary>
    public void SetRows(IReadOnlyList<Row> rows)
    {
        var key = Selected?.Key;
        var previous = _selected;
        _rows = [.. rows];
        // The selection is found again by Key equality, not by position. A key that is no longer
        // present leaves nothing selected.
        _selected = key is null ? -1 : _rows.FindIndex(r => r.Key.Equals(key));
        Arrange();
        Invalidate();
        // Fires only when the list goes from having a selection to having none, or back. A kept
        // selection that merely moved to another index raises no event.
        if (previous >= 0 != _selected >= 0) SelectionChanged?.Invoke();
    }

    public bool Select(object key)
    {
        var index = _rows.FindIndex(row => row.Key.Equals(key));
        if (index < 0) return false;
        Go(index);
        return true;
    }

    // ── layout ───────────────────────────────────────────────────────

    /// <summary>Rows that fit — the scrollbar is only there when they do not.</summary>
    private int Shown => Math.Max(1, (ClientSize.Height - _headHeight) / _lineHeight);

    private int WidthOf(int column)
    {
        if (column < _widths.Length - 1) return _widths[column];

        // The last column takes what is left over, so there is no empty edge.
        var available = ClientSize.Width - (_bar.Visible ? _bar.Width : 0) - _widths.Take(column).Sum();
        // The last column fills whatever is left of the width beside the scrollbar, but never
        // shrinks below its own set width.
        return Math.Max(_widths[column], available);
    }

    private void Arrange()
    {
        var shown = Shown;
        _bar.Visible = _rows.Count > shown;
        _bar.Bounds = new Rectangle(ClientSize.Width - SystemInformation.VerticalScrollBarWidth, _headHeight,
            SystemInformation.VerticalScrollBarWidth, Math.Max(0, ClientSize.Height - _headHeight));
        // This keeps _top valid after the rows or the height change, so the last page is never
        // scrolled past.
        _top = Math.Clamp(_top, 0, Math.Max(0, _rows.Count - shown));
        if (_bar.Visible)
        {
            _bar.Minimum = 0;
            // WinForms caps a scrollbar's reachable value at Maximum - LargeChange + 1, so with
            // Maximum at Count - 1 and LargeChange at the visible count the thumb stops at the
            // same limit _top is clamped to: 50 rows with 10 shown gives values 0 to 40.
            _bar.Maximum = _rows.Count - 1;
            _bar.LargeChange = shown;
            _bar.SmallChange = 1;
            _bar.Value = _top;
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Arrange();
    }

    // ── selection that stays on the screen ───────────────────────────

    private void Go(int index)
    {
        // The target is clamped, so Up on the first row or PageDown near the end lands on the
        // boundary row.
        index = Math.Clamp(index, 0, _rows.Count - 1);
        if (_rows.Count == 0) return;
        var changed = index != _selected;
        _selected = index;
        if (index < _top) _top = index;
        else if (index >= _top + Shown) _top = index - Shown + 1;
        Arrange();
        Invalidate();
        if (changed) SelectionChanged?.Invoke();
    }

    // ── painting ─────────────────────────────────────────────────────

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.Clear(SystemColors.Window);
        var listWidth = ClientSize.Width - (_bar.Visible ? _bar.Width : 0);

        using var divider = new Pen(Ui.Border);

        var x = 0;
        using (var surface = new SolidBrush(Ui.Surface))
        {
            graphics.FillRectangle(surface, 0, 0, ClientSize.Width, _headHeight);
            x = 0;
            for (var column = 0; column < _columns.Length; column++)
            {
                // A column that carries the sort says so: the arrow marks which
                // way up, and the header reads as a control, not a caption.
                var sorted = Order.index == column;
                var width = WidthOf(column);
                // The header text stops 26 px short of the right edge on the sorted column,
                // leaving room for the arrow, and 14 px short otherwise.
                var cell = new Rectangle(x + Ui.Px(8), 0, width - Ui.Px(sorted ? 26 : 14), _headHeight);
                TextRenderer.DrawText(graphics, _columns[column].Title, _bold, cell, SystemColors.ControlText,
                    (_columns[column].Right ? TextFormatFlags.Right : 0) | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                if (sorted)
                {
                    using var arrow = new SolidBrush(Ui.Muted);
                    var centre = x + width - Ui.Px(12);
                    var mid = _headHeight / 2;
                    var half = Ui.Px(4);
                    Point[] point = Order.descending
                        ? [new(centre - half, mid - half / 2), new(centre + half, mid - half / 2), new(centre, mid + half / 2 + 1)]
                        : [new(centre - half, mid + half / 2), new(centre + half, mid + half / 2), new(centre, mid - half / 2 - 1)];
                    graphics.FillPolygon(arrow, point);
                }
                x += width;
                graphics.DrawLine(divider, x - 1, Ui.Px(5), x - 1, _headHeight - Ui.Px(5));
            }
            graphics.DrawLine(divider, 0, _headHeight - 1, ClientSize.Width, _headHeight - 1);
        }

        if (_rows.Count == 0)
        {
            TextRenderer.DrawText(graphics, Empty, Ui.BaseFont,
                new Rectangle(Ui.Px(12), _headHeight + Ui.Px(10), Math.Max(0, listWidth - Ui.Px(24)), Math.Max(0, ClientSize.Height - _headHeight - Ui.Px(10))),
                Ui.Muted, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return;
        }

        // The clip keeps row painting out of the header and out from under the scrollbar.
        graphics.SetClip(new Rectangle(0, _headHeight, listWidth, ClientSize.Height - _headHeight));
        var highlight = Ui.Dark ? Color.FromArgb(201, 138, 27) : Color.FromArgb(242, 161, 46);
        // One row past the visible count is drawn so a partly visible last line is painted; the
        // clip set above cuts off what overflows.
        for (var index = _top; index < _rows.Count && index <= _top + Shown; index++)
        {
            var row = _rows[index];
            var y = _headHeight + (index - _top) * _lineHeight;
            var selected = index == _selected;

            // The cursor row is reversed like a console so its eye is plain from
            // across the room; the others take their own tint or the theme's text.
            if (selected)
            {
                using var bar = new SolidBrush(Focused ? SystemColors.Highlight : Ui.Border);
                graphics.FillRectangle(bar, 0, y, listWidth, _lineHeight);
            }
            // A selected row takes the highlight text colour only while the control has focus.
            // Without focus it sits on the border-coloured bar in its own ink.
            var ink = selected && Focused ? SystemColors.HighlightText : row.Ink ?? SystemColors.WindowText;

            // Heat marks sit under the text of every row but the selected one.
            x = 0;
            for (var column = 0; column < _columns.Length && column < row.Cells.Length; column++)
            {
                var width = WidthOf(column);
                // Alpha runs from 26 to 176 as the mark goes from 0 to 1, so 0.5 gives 101. Marks
                // at or below 0.004 paint nothing, and values outside 0 to 1 are clamped.
                if (!selected && row.Heat is { } heat && column < heat.Length && heat[column] > 0.004f)
                    using (var glow = new SolidBrush(Color.FromArgb((int)(Math.Clamp(heat[column], 0f, 1f) * 150 + 26), highlight)))
                        graphics.FillRectangle(glow, x, y, width - 1, _lineHeight - 1);

                var cell = new Rectangle(x + Ui.Px(8), y, width - Ui.Px(14), _lineHeight);
                if (column == 0) cell = Lead(graphics, row, cell, ink);

                TextRenderer.DrawText(graphics, row.Cells[column], row.Open is not null && column == 0 ? _bold : Ui.BaseFont, cell, ink,
                    (_columns[column].Right ? TextFormatFlags.Right : 0) | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                x += width;
            }
        }
        graphics.ResetClip();
    }

    /// <summary>
    /// The head of a tree row: a caret when it opens, then a dot, ending where
    /// the text may begin.
    /// </summary>
    private Rectangle Lead(Graphics graphics, Row row, Rectangle box, Color ink)
    {
        var save = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var step = Ui.Px(16);

        // A nested row is indented past the caret's column plus 6 px and draws no caret of its
        // own.
        if (row.Inner) box = Rectangle.FromLTRB(box.Left + step + Ui.Px(6), box.Top, box.Right, box.Bottom);
        else if (row.Open is { } open)
        {
            using var stroke = new Pen(ink, 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            var middle = box.Left + Ui.Px(5);
            var centre = box.Top + box.Height / 2;
            var half = Ui.Px(3);
            graphics.DrawLines(stroke, open
                ? [new PointF(middle - half, centre - half / 2f), new PointF(middle, centre + half / 2f + 1), new PointF(middle + half, centre - half / 2f)]
                : [new PointF(middle - half / 2f, centre - half), new PointF(middle + half / 2f + 1, centre), new PointF(middle - half / 2f, centre + half)]);
            box = Rectangle.FromLTRB(box.Left + step, box.Top, box.Right, box.Bottom);
        }
        else if (Arrowed) box = Rectangle.FromLTRB(box.Left + step, box.Top, box.Right, box.Bottom);

        if (row.Dot is { } spot)
        {
            using var dot = new SolidBrush(spot);
            var diameter = Ui.Px(8);
            graphics.FillEllipse(dot, box.Left, box.Top + (box.Height - diameter) / 2, diameter, diameter);
            box = Rectangle.FromLTRB(box.Left + diameter + Ui.Px(7), box.Top, box.Right, box.Bottom);
        }
        else if (Dotted) box = Rectangle.FromLTRB(box.Left + Ui.Px(15), box.Top, box.Right, box.Bottom);

        graphics.SmoothingMode = save;
        return box;
    }

    /// <summary>
    /// These are recomputed over every row on each call, and Lead calls them for every painted row.
    /// </summary>
    private bool Arrowed => _rows.Any(row => row.Open is not null);
    private bool Dotted => _rows.Any(row => row.Dot is not null);

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    // ── mouse ────────────────────────────────────────────────────────

    /// <summary>
    /// The column whose right edge in the header is under the pointer, given
    /// a little margin either side of the line — or -1, so that clicking a column
    /// name starts sorting instead of resizing.  Holding out for the exact pixel
    /// left nobody ever resizing a column.
    /// </summary>
    private int EdgeAt(int x)
    {
        var edge = 0;
        for (var i = 0; i < _widths.Length - 1; i++)
        {
            edge += _widths[i];
            // Only the edges between columns are tested, measured from the stored widths, with 4
            // px of slack either side. The last column's right edge can never be dragged.
            if (Math.Abs(x - edge) <= Ui.Px(4)) return i;
        }
        return -1;
    }

    private int ColumnAt(int x)
    {
        var edge = 0;
        for (var i = 0; i < _columns.Length; i++)
        {
            edge += WidthOf(i);
            if (x < edge) return i;
        }
        return -1;
    }

    private int RowAt(int y)
    {
        var index = (y - _headHeight) / _lineHeight + _top;
        return y < _headHeight || index >= _rows.Count ? -1 : index;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus on any click lets the keyboard work straight after clicking, including on
        // the header.
        Focus();

        if (e.Y < _headHeight)
        {
            if (e.Button != MouseButtons.Left) return;
            var edge = EdgeAt(e.X);
            if (edge >= 0)
            {
                _sizing = edge;
                _sizingFrom = e.X;
                // The starting width is kept so each mouse move is measured against the press
                // point.
                _sizingWidth = _widths[edge];
            }
            else if (ColumnAt(e.X) is { } column and >= 0)
            {
                // Clicking the sorted column flips its direction. A new column starts descending
                // when it is right-aligned and ascending otherwise.
                Order = Order.index == column
                    ? (column, !Order.descending)
                    : (column, _columns[column].Right);
                Invalidate();
                OrderChanged?.Invoke();
            }
            return;
        }

        var at = RowAt(e.Y);
        if (at < 0) return;
        Go(at);
        var row = _rows[at];
        // Only a left click within the first 26 px, where the caret is drawn, opens or closes a
        // node. A click elsewhere on the row just selects it.
        if (e.Button == MouseButtons.Left && row.Open is not null && e.X < Ui.Px(26)) Toggled?.Invoke(row);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_sizing >= 0)
        {
            // The width is worked out from where the drag began, not from the last move, and never
            // goes below 40 px.
            _widths[_sizing] = Math.Max(Ui.Px(40), _sizingWidth + e.X - _sizingFrom);
            Invalidate();
            return;
        }

        Cursor = e.Y < _headHeight && EdgeAt(e.X) >= 0 ? Cursors.VSplit : Cursors.Default;

        // A ToolTip is a native window; it is only set again when the pointer
        // moves to another cell.
        var hover = e.Y >= _headHeight ? (row: RowAt(e.Y), column: ColumnAt(e.X)) : (-1, -1);
        // The tooltip is reset only when the pointer enters a different cell, not on every move.
        if (hover != _tipAt)
        {
            _tipAt = hover;
            var text = hover.Item1 >= 0 && hover.Item2 >= 0 && hover.Item2 < _rows[hover.Item1].Cells.Length ? _rows[hover.Item1].Cells[hover.Item2] : "";
            // Room the cell allows: the trunk's column carries its caret and
            // dot inside the width.  Only the overflow is worth a tip.
            var room = hover.Item2 >= 0 ? WidthOf(hover.Item2) - Ui.Px(hover.Item2 == 0 ? 44 : 14) : 0;
            _tips.SetToolTip(this, text.Length > 0 && TextRenderer.MeasureText(text, Ui.BaseFont).Width > room ? text : "");
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // The cell is forgotten on leaving, so re-entering the same cell sets its tip again.
        _tipAt = (-1, -1);
        _tips.SetToolTip(this, "");
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Releasing any button ends a column drag.
        _sizing = -1;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left) return;
        var at = RowAt(e.Y);
        // A double-clicked node toggles, and a double-clicked leaf is chosen.
        if (at >= 0) Act(_rows[at]);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each wheel notch moves three rows; only the sign of Delta is used, so a large delta
        // still scrolls three.
        _top = Math.Clamp(_top - Math.Sign(e.Delta) * 3, 0, Math.Max(0, _rows.Count - Shown));
        Arrange();
        Invalidate();
    }

    private void Act(Row row)
    {
        if (row.Open is not null) Toggled?.Invoke(row);
        else Chosen?.Invoke(row);
    }

    // ── keyboard ─────────────────────────────────────────────────────

    // Without this the arrow keys move focus to the next control and the list
    // never sees them.
    protected override bool IsInputKey(Keys keyData) => (keyData & Keys.KeyCode) switch
    {
        Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End or Keys.Enter => true,
        _ => base.IsInputKey(keyData),
    };

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Ctrl and Alt combinations are left alone so the host's shortcuts still reach it.
        if (_rows.Count == 0 || e.Control || e.Alt) return;
        var row = Selected;

        switch (e.KeyCode)
        {
            case Keys.Up: Go(_selected - 1); break;
            case Keys.Down: Go(_selected + 1); break;
            case Keys.PageUp: Go(_selected - Shown); break;
            case Keys.PageDown: Go(_selected + Shown); break;
            case Keys.Home: Go(0); break;
            case Keys.End: Go(_rows.Count - 1); break;
            default:
                switch (e.KeyCode)
                {
                    case Keys.Right when row?.Open is false:
                        Toggled?.Invoke(row);
                        break;
                    case Keys.Left when row?.Open is true:
                        Toggled?.Invoke(row);
                        break;
                    case Keys.Left when row is not null && row.Inner: // a child steps back to its parent
                        // Searches backwards from the selected row for the nearest row that is not
                        // Inner. If none exists the index is -1, which Go clamps to the first row.
                        Go(_rows.FindLastIndex(_selected, line => !line.Inner));
                        break;
                    case Keys.Enter when row is not null: Act(row); break;
                    default: return;
                }
                break;
        }
        // Only keys acted on are marked handled; the inner default returns early so anything else
        // passes on.
        e.Handled = true;
    }

    /// <summary>
    /// Typing jumps to the row whose first cell begins with what was typed.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Control characters such as backspace and enter take no part in type-ahead.
        if (char.IsControl(e.KeyChar) || _rows.Count == 0) return;
        var now = Environment.TickCount64;
        // A gap of more than 900 ms starts a new prefix.
        _typed = now - _typedAt > 900 ? e.KeyChar.ToString() : _typed + e.KeyChar;
        _typedAt = now;

        // With nothing selected the search starts from the first row.
        var from = Math.Max(0, _selected);
        for (var step = 0; step < _rows.Count; step++)
        {
            // A single character starts the search one row past the current one, so pressing the
            // same letter again cycles through the rows that start with it. A longer prefix checks
            // the current row first, so it stays put while it still matches.
            var index = (from + step + (_typed.Length == 1 ? 1 : 0)) % _rows.Count;
            if (_rows[index].Cells.Length != 0 && _rows[index].Cells[0].StartsWith(_typed, StringComparison.OrdinalIgnoreCase))
            {
                Go(index);
                break;
            }
        }
        e.Handled = true;
    }

    protected override void Dispose(bool disposing)
    {
        // The bold font and tooltip are owned here. The scrollbar is a child control and is
        // disposed along with the control.
        if (disposing) { _bold.Dispose(); _tips.Dispose(); }
        base.Dispose(disposing);
    }
}
