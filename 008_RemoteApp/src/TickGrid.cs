using System.Diagnostics;

namespace Remote.App;

/// <summary>
/// A table of boxes to tick: a line for each thing, a column for each choice, and a box where the
/// line offers the choice. A click ticks a box, or takes the tick away.
/// </summary>
internal sealed class TickGrid : ScrollableControl
{
    /// <summary>One line: what it reads, what it stands for, which boxes are ticked and which there are.</summary>
    internal sealed record Line(string Text, object? Tag, bool[] Ticked, bool[] Can);

    private string _corner = "";
    private IReadOnlyList<string> _columns = [];
    private List<Line> _lines = [];
    private int _first, _width, _head;
    private double _drawn;

    public TickGrid()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Font = Ui.BaseFont;
        BackColor = SystemColors.Window;
        AutoScroll = true;
    }

    /// <summary>A box was ticked or unticked by hand.</summary>
    public event Action? Altered;

    /// <summary>The lines, in order.</summary>
    public IReadOnlyList<Line> Lines => _lines;

    private int RowHeight => Ui.Px(22);

    /// <summary>Shows these lines under these columns; <paramref name="corner"/> heads the column of the lines' texts.</summary>
    public void Set(string corner, IReadOnlyList<string> columns, List<Line> lines)
    {
        (_corner, _columns, _lines) = (corner, columns, lines);
        // The texts' column is as wide as the widest of them; each box's, as its heading.
        _first = Math.Max(Ui.Px(120), lines.Select(line => TextRenderer.MeasureText(line.Text, Font).Width)
            .Append(TextRenderer.MeasureText(corner, Font).Width).Max() + Ui.Px(16));
        _width = Math.Max(Ui.Px(28), columns.Select(column => TextRenderer.MeasureText(column, Font).Width).DefaultIfEmpty().Max() + Ui.Px(12));
        _head = Ui.Px(26);
        AutoScrollMinSize = new Size(_first + columns.Count * _width, _head + lines.Count * RowHeight);
        Invalidate();
    }

    /// <summary>Ticks a box, or takes its tick away, as a click on it would; a box that is not there is left alone.</summary>
    public void Tick(int line, int column, bool ticked)
    {
        if (line < 0 || line >= _lines.Count || column < 0 || column >= _columns.Count || !_lines[line].Can[column]
            || _lines[line].Ticked[column] == ticked) return;
        _lines[line].Ticked[column] = ticked;
        Invalidate();
        Altered?.Invoke();
    }

    /// <summary>How long the last drawing took, in milliseconds.</summary>
    public double DrawingTime() => _drawn;

    protected override void OnPaint(PaintEventArgs e)
    {
        var watch = Stopwatch.StartNew();
        var g = e.Graphics;
        g.Clear(BackColor);
        // Scrolled, everything moves by the scroll position; the position is negative.
        var (x, y) = (AutoScrollPosition.X, AutoScrollPosition.Y);
        using var grid = new Pen(Ui.Border);
        using var head = new SolidBrush(Ui.Surface);
        g.FillRectangle(head, 0, y, Width, _head);
        TextRenderer.DrawText(g, _corner, Font, new Rectangle(x + Ui.Px(6), y, _first, _head), Ui.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        for (var c = 0; c < _columns.Count; c++)
            TextRenderer.DrawText(g, _columns[c], Font, new Rectangle(x + _first + c * _width, y, _width, _head), SystemColors.WindowText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        var box = Ui.Px(13);
        for (var l = 0; l < _lines.Count; l++)
        {
            var top = y + _head + l * RowHeight;
            if (top + RowHeight < 0) continue;
            if (top > Height) break;
            var line = _lines[l];
            TextRenderer.DrawText(g, line.Text, Font, new Rectangle(x + Ui.Px(6), top, _first - Ui.Px(6), RowHeight), SystemColors.WindowText,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            for (var c = 0; c < _columns.Count; c++)
            {
                if (!line.Can[c]) continue;
                var place = new Rectangle(x + _first + c * _width + (_width - box) / 2, top + (RowHeight - box) / 2, box, box);
                ControlPaint.DrawCheckBox(g, place, (line.Ticked[c] ? ButtonState.Checked : ButtonState.Normal) | ButtonState.Flat);
            }
            g.DrawLine(grid, x, top + RowHeight - 1, x + _first + _columns.Count * _width, top + RowHeight - 1);
        }
        g.DrawLine(grid, x + _first - 1, y, x + _first - 1, y + _head + _lines.Count * RowHeight);
        _drawn = watch.Elapsed.TotalMilliseconds;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        Focus();
        var (x, y) = (e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y);
        if (e.Button != MouseButtons.Left || y < _head || x < _first) return;
        var line = (y - _head) / RowHeight;
        var column = (x - _first) / _width;
        if (line < _lines.Count && column < _columns.Count)
            Tick(line, column, !_lines[line].Ticked[column]);
    }
}
