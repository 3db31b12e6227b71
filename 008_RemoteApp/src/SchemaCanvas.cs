namespace Remote.App;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Remote.Database;

/// <summary>
/// The design, drawn: one box per table - its name in the head and its fields under it, with a key mark where the field is part of the primary key - and the
/// foreign keys as wires between the boxes, each leaving and arriving with a short straight seam.
/// </summary>
internal sealed class SchemaCanvas : ScrollableControl
{
    private const int MostRows = 16;

    private readonly List<Box> _boxes = [];
    private readonly Font _bold = new(Ui.BaseFont, FontStyle.Bold);

    private SchemaDesign _schema;
    private Box? _moving;
    private Size _grip;
    private (Box Table, int Column)? _linking;
    private Point _linkFrom;
    private Point _linkTo;
    private object? _selected;

    public SchemaCanvas(SchemaDesign schema)
    {
        _schema = schema;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw,
            true);
        AutoScroll = true;
        AllowDrop = true;
        TabStop = true;
        BackColor = SystemColors.Window;
    }

    public event Action? Moved;

    public event Action<SchemaTable, string, SchemaTable, string>? LinkDrawn;

    /// <summary>Asked for a field of this design - double-clicked; the form's handler retypes or renames it.</summary>
    public event Action<SchemaField>? FieldAsked;

    /// <summary>Asked for this whole table - by double-clicking its head.</summary>
    public event Action<SchemaTable>? TableAsked;

    /// <summary>Asked to remove one table - the X at a head's right end.</summary>
    public event Action<SchemaTable>? CloseAsked;

    /// <summary>Asked to remove what is selected - the Delete key.</summary>
    public event Action<object>? RemoveAsked;

    /// <summary>A right-click: what it selected - a table, a field, a wire or nothing - and the point where it was pressed.</summary>
    public event Action<object?, Point>? MenuAsked;

    /// <summary>A session's table dropped from the tree, or - with view null - one taken off the object list, at a point of the sheet.</summary>
    public event Action<TablePath, DatabaseView?, Point>? Dropped;

    /// <summary>What is selected right now - the table of a selected box, the field or the wire.</summary>
    public object? Selected => _selected is Box b ? b.Table : _selected;

    /// <summary>A table's head in pixels, a field's row a smaller bar.</summary>
    private static int HeadHeight => Ui.Px(26);

    private static int RowHeight => Ui.Px(20);

    /// <summary>Take another design, or - with no schema - the current one again; the boxes follow its tables and a selection no longer there is dropped.</summary>
    public void Sync(SchemaDesign? schema = null)
    {
        _schema = schema ?? _schema;

        // A box whose table left the design follows an unchanged table of the same path not shown yet; otherwise it goes.
        foreach (Box box in _boxes.Where(box => !_schema.Tables.Contains(box.Table)).ToList())
        {
            // Only unchanged tables of an existing path are carried, and only to a table no box
            // holds yet, so two boxes never share one table and a new table never takes an old
            // box's place.
            SchemaTable? carried = _schema.Tables.FirstOrDefault(table => !table.IsNew && !box.Table.IsNew && table.Path == box.Table.Path && _boxes.All(other => other.Table != table));
            if (carried is not null)
            {
                box.Table = carried;
            }
            else
            {
                _boxes.Remove(box);
            }
        }

        foreach (SchemaTable table in _schema.Tables.Where(table => _boxes.All(box => box.Table != table)))
        {
            Place(table);
        }

        foreach (Box box in _boxes)
        {
            Measure(box);
        }

        // A selection is dropped once its box, its field's table or column, or its wire's table or
        // key has left the design, so Selected never hands out something the design no longer has.
        if (_selected is Box b && !_boxes.Contains(b)
            || _selected is SchemaField f && (!_schema.Tables.Contains(f.Table) || f.Table.Now.Columns.All(column => column.Name != f.Column))
            || _selected is SchemaLink l && (!_schema.Tables.Contains(l.From) || !l.From.Now.ForeignKeys.Contains(l.Key)))
        {
            _selected = null;
        }

        Extent();
    }

    /// <summary>Add a box for a table - centred on a point of the sheet, or in the first free slot; a table already shown is left where it is.</summary>
    public void Place(SchemaTable table, Point? at = null)
    {
        if (_boxes.Any(box => box.Table == table))
        {
            return;
        }

        Box box = new(table);
        Measure(box);
        box.At = at is { } d
            ? new Point(Math.Max(0, d.X - box.Width / 2), Math.Max(0, d.Y - HeadHeight / 2))
            : Free(box);
        _boxes.Add(box);
        Extent();
    }

    /// <summary>A box's width from its widest field or its head, within bounds, and its field scroll kept in range.</summary>
    private void Measure(Box box)
    {
        int wide = box.Table.Now.Columns.Select(field => TextRenderer.MeasureText(field.Name, _bold).Width
                + TextRenderer.MeasureText(SchemaDesign.TypeOf(field), Ui.BaseFont).Width + Ui.Px(52)).Append(
                TextRenderer.MeasureText(box.Table.Name + " *", _bold).Width + Ui.Px(44))
            .Max();
        box.Width = Math.Clamp(wide, Ui.Px(170), Ui.Px(340));
        // First is the index of the top shown field; it is pulled back into 0..Rows-Shown so a
        // table that lost fields never starts its window past the end. With 20 fields and 16
        // shown, First can be 0 to 4; with 10 fields it is always 0.
        box.First = Math.Clamp(box.First, 0, Math.Max(0, box.Rows - box.Shown));
    }

    /// <summary>The first slot of a four-column grid where the box, with a margin, overlaps no other box.</summary>
    private Point Free(Box box)
    {
        Size size = Frame(box).Size;
        for (int row = 0; row < 60; row++)
        {
            for (int column = 0; column < 4; column++)
            {
                Point at = new(Ui.Px(24) + column * Ui.Px(290), Ui.Px(20) + row * Ui.Px(120));
                Rectangle wanted = new(at, size);
                wanted.Inflate(Ui.Px(14), Ui.Px(14));
                if (!_boxes.Any(other => Frame(other).IntersectsWith(wanted)))
                {
                    return at;
                }
            }
        }

        return new Point(Ui.Px(24), Ui.Px(20));
    }

    /// <summary>Lay every table out by who refers to whom - one column per reference level, ordered by name - with the tables no wire touches in rows beneath them; a self-reference never counts.</summary>
    public void Arrange()
    {
        List<SchemaLink> links = _schema.AllLinks.Where(link => link.From != link.To).ToList();
        Dictionary<SchemaTable, int> level = _boxes.ToDictionary(box => box.Table, _ => 0);
        // Levels only rise, and at most Count passes run with every level capped below Count - 1,
        // so a cycle of references stops instead of climbing forever. With links A to B and B to
        // C, C stays at 0, B goes to 1 and A to 2.
        for (int pass = 0; pass < _boxes.Count; pass++)
        {
            bool changed = false;
            // A table is pushed one level past each table it refers to; the cap on level[link.To]
            // is what keeps a cycle bounded.
            foreach (SchemaLink link in links.Where(link => level.ContainsKey(link.From) && level.ContainsKey(link.To) && level[link.From] <= level[link.To] && level[link.To] < _boxes.Count - 1))
            {
                level[link.From] = level[link.To] + 1;
                changed = true;
            }

            if (!changed)
            {
                break;
            }
        }

        HashSet<SchemaTable> linked = links.SelectMany(link => new[] { link.From, link.To }).ToHashSet();
        int gutter = Ui.Px(60);
        int left = Ui.Px(24), wall = Ui.Px(24), deepest = Ui.Px(20);
        foreach (IGrouping<int, Box> column in _boxes.Where(box => linked.Contains(box.Table)).GroupBy(box => level[box.Table]).OrderBy(group => group.Key))
        {
            int top = Ui.Px(20);
            foreach (Box box in column.OrderBy(box => box.Table.Name, StringComparer.OrdinalIgnoreCase))
            {
                box.At = new Point(left, top);
                top = Frame(box).Bottom + Ui.Px(30);
            }

            left += column.Max(box => box.Width) + gutter;
            deepest = Math.Max(deepest, top);
        }

        // Tables no wire touches start 10 pixels (scaled) below the deepest column, or at the top
        // when nothing is linked at all.
        int down = deepest + (linked.Count > 0 ? Ui.Px(10) : 0), band = 0;
        foreach (Box box in _boxes.Where(box => !linked.Contains(box.Table)).OrderBy(box => box.Table.Name, StringComparer.OrdinalIgnoreCase))
        {
            // A row wraps once it would run past the wider of 1100 scaled pixels and the linked
            // columns' right edge; the first box of a row never wraps, so a box wider than the
            // limit still gets a place.
            if (wall > Ui.Px(24) && wall + box.Width > Math.Max(Ui.Px(1100), left))
            {
                int along = Ui.Px(24);
                down += band + Ui.Px(30);
                band = 0;
                wall = along;
            }

            box.At = new Point(wall, down);
            wall += box.Width + Ui.Px(30);
            band = Math.Max(band, Frame(box).Height);
        }

        // The scroll is reset because the layout starts at the sheet's top-left corner, which
        // could otherwise be scrolled out of view.
        AutoScrollPosition = Point.Empty;
        Extent();
        Moved?.Invoke();
    }

    /// <summary>Each box's table and corner in the design's own 100%-zoom pixels.</summary>
    public IReadOnlyList<(SchemaTable Table, int X, int Y)> Places => [.. _boxes.Select(box => (box.Table, Unscaled(box.At.X), Unscaled(box.At.Y)))];

    /// <summary>Place one table's box at a saved corner in 100%-zoom pixels, scaled; a table without a box is ignored.</summary>
    public void PutAt(SchemaTable table, int x, int y)
    {
        if (_boxes.FirstOrDefault(box => box.Table == table) is { } box)
        {
            box.At = new Point(Ui.Px(Math.Max(0, x)), Ui.Px(Math.Max(0, y)));
            Extent();
        }
    }

    /// <summary>
    /// Turns scaled pixels back into 100%-zoom pixels by the ratio Ui.Px gives 100; the Max(1, ...)
    /// keeps a zero scale from dividing by zero. At a Px(100) of 150, 300 pixels become 200.
    /// </summary>
    private static int Unscaled(int pixels) => (int)Math.Round(pixels * 100.0 / Math.Max(1, Ui.Px(100)));

    // ---- geometry --------------------------------------------------------------------------------------------------------------------------------------

    private void Extent()
    {
        // The scroll extent reaches the farthest box's right and bottom edge plus a margin, so the
        // last box can be scrolled fully into view; with no boxes there is nothing to scroll.
        Size extent = _boxes.Count == 0 ? Size.Empty : new Size(_boxes.Max(box => Frame(box).Right) + Ui.Px(50), _boxes.Max(box => Frame(box).Bottom) + Ui.Px(30));
        // AutoScrollMinSize is only set when it changes, so a drag that leaves the extent alone
        // does not relayout the scrollbars each move.
        if (AutoScrollMinSize != extent)
        {
            AutoScrollMinSize = extent;
        }

        Invalidate();
    }

    /// <summary>
    /// A box with no fields still keeps one row's height, where "no fields" is drawn.
    /// </summary>
    private static Rectangle Frame(Box box) => new(box.At.X, box.At.Y, box.Width, HeadHeight + Math.Max(1, box.Shown) * RowHeight + Ui.Px(5));

    private static Rectangle RowBounds(Box box, int shown) => new(box.At.X, box.At.Y + HeadHeight + Ui.Px(2) + shown * RowHeight, box.Width, RowHeight);

    private static Rectangle CloseBounds(Box box) => new(box.At.X + box.Width - Ui.Px(22), box.At.Y + (HeadHeight - Ui.Px(14)) / 2, Ui.Px(14), Ui.Px(14));

    /// <summary>
    /// AutoScrollPosition is zero or negative once scrolled, so subtracting it turns a window point
    /// into a sheet point and adding it turns back.
    /// </summary>
    private Point Sheet(Point window) => new(window.X - AutoScrollPosition.X, window.Y - AutoScrollPosition.Y);

    private Rectangle Window(Rectangle sheet) => new(sheet.X + AutoScrollPosition.X, sheet.Y + AutoScrollPosition.Y, sheet.Width, sheet.Height);

    private Point Window(Point sheet) => new(sheet.X + AutoScrollPosition.X, sheet.Y + AutoScrollPosition.Y);

    /// <summary>The box and the part of it under a sheet point: head, close, or the row of a shown field (-1 where there is none).</summary>
    private (Box? Box, Part Part, int Row) At(Point sheet)
    {
        // Later boxes are drawn on top, so they are found first.
        for (int i = _boxes.Count - 1; i >= 0; i--)
        {
            Box box = _boxes[i];
            if (!Frame(box).Contains(sheet))
            {
                continue;
            }

            if (sheet.Y < box.At.Y + HeadHeight)
            {
                return (box, CloseBounds(box).Contains(sheet) ? Part.Close : Part.Head, -1);
            }

            // The 2-pixel gap under the head matches RowBounds, so a click maps to the row drawn
            // there. The returned row is an index into all columns, not only the shown ones.
            int row = (sheet.Y - box.At.Y - HeadHeight - Ui.Px(2)) / RowHeight;
            return row < 0 || row >= box.Shown ? (box, Part.None, -1) : (box, Part.Row, box.First + row);
        }

        return (null, Part.None, -1);
    }

    /// <summary>A foreign key's wire: from its first field's row to the referenced field's row (or the box's top or bottom where the row is scrolled away), each end leaving the side facing the other table with a short straight seam.</summary>
    private Point[] Line(SchemaLink link)
    {
        Box? from = _boxes.FirstOrDefault(box => box.Table == link.From), to = _boxes.FirstOrDefault(box => box.Table == link.To);
        if (from is null || to is null)
        {
            return [];
        }

        int turn = Ui.Px(16);
        // A key naming no referenced column points at the referenced table's first primary-key
        // field; with neither, the wire meets the box's head edge.
        string onColumn = link.Key.RefColumns.FirstOrDefault() ?? link.To.Now.PrimaryKey.FirstOrDefault() ?? "";
        // A self-reference leaves and returns on the right side, jutting out by twice the seam so
        // the loop stands clear of the box.
        if (from == to)
        {
            Point at = End(from, link.Key.Columns.FirstOrDefault() ?? "", true), onAt = End(to, onColumn, true);
            return [at, new Point(at.X + turn * 2, at.Y), new Point(onAt.X + turn * 2, onAt.Y), onAt];
        }

        // The wire leaves the side facing the other box, comparing centres; equal centres count as
        // left-to-right.
        bool toRight = from.At.X + from.Width / 2 <= to.At.X + to.Width / 2;
        Point start = End(from, link.Key.Columns.FirstOrDefault() ?? "", toRight), finish = End(to, onColumn, !toRight);
        return [start, new Point(start.X + (toRight ? turn : -turn), start.Y), new Point(finish.X + (toRight ? -turn : turn), finish.Y), finish];

        Point End(Box box, string column, bool rightSide)
        {
            // A field is also matched by its former name, so a wire keeps its row while the column
            // is being renamed.
            int index = box.Table.Now.Columns.ToList().FindIndex(field => field.Name.Equals(column, StringComparison.OrdinalIgnoreCase) || string.Equals(field.Was, column, StringComparison.OrdinalIgnoreCase));
            // A field not found or scrolled above the window is met just under the head, one
            // scrolled below it at the box's bottom edge.
            int y = index < 0 || index < box.First
                ? box.At.Y + HeadHeight - Ui.Px(3)
                : index >= box.First + box.Shown
                    ? Frame(box).Bottom - Ui.Px(3)
                    : RowBounds(box, index - box.First).Top + RowHeight / 2;
            return new Point(rightSide ? box.At.X + box.Width : box.At.X, y);
        }
    }

    private SchemaLink? LinkAt(Point sheet)
    {
        foreach (SchemaLink link in _schema.AllLinks)
        {
            Point[] line = Line(link);
            for (int i = 0; i + 1 < line.Length; i++)
            {
                if (Distance(sheet, line[i], line[i + 1]) <= Ui.Px(5))
                {
                    return link;
                }
            }
        }

        return null;
    }

    private static double Distance(Point p, Point a, Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, length = dx * dx + dy * dy;
        // t is where the point falls along the segment, clamped to its ends; a zero-length segment
        // is measured to its one point.
        double t = length == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length, 0, 1);
        double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// A wire is matched by its table and key rather than by instance, so a selection made before a
    /// Sync still shows.
    /// </summary>
    private bool Chosen(SchemaLink link) => _selected is SchemaLink tied && tied.From == link.From && tied.Key == link.Key;

    // ---- painting and input ----------------------------------------------------------------------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.Clear(SystemColors.Window);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // With no boxes there is nothing to draw but the hint, which is why wires are skipped too.
        if (_boxes.Count == 0)
        {
            TextRenderer.DrawText(graphics, "Drag tables here - from the list beside this, or from the session tree - or double-click them in the list; All tables puts every one of them here.\r\n"
                + "Drag a field onto a field of another table to draw a foreign key. The right button has what can be done with a table, a field or a line.",
                Ui.BaseFont, ClientRectangle, Ui.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }

        // Wires are drawn first so the boxes cover their ends.
        foreach (SchemaLink link in _schema.AllLinks)
        {
            Draw(graphics, link);
        }

        foreach (Box box in _boxes)
        {
            Draw(graphics, box);
        }

        if (_linking is not null)
        {
            using Pen pen = new(Ui.Accent, 1.6f) { DashStyle = DashStyle.Dash };
            graphics.DrawLine(pen, Window(_linkFrom), Window(_linkTo));
        }
    }

    private void Draw(Graphics graphics, SchemaLink link)
    {
        Point[] line = Line(link).Select(Window).ToArray();
        if (line.Length == 0)
        {
            return;
        }

        bool chosen = Chosen(link);
        // A key with no former state is new and is drawn green and dashed; a selected one is
        // accent-coloured and thicker.
        Color wire = chosen ? Ui.Accent : link.Key.Was is null ? Ui.Good : Ui.Muted;
        using Pen pen = new(wire, chosen ? 2.2f : 1.4f) { DashStyle = link.Key.Was is null ? DashStyle.Dash : DashStyle.Solid };
        graphics.DrawLines(pen, line);
        using SolidBrush brush = new(wire);
        graphics.FillRectangle(brush, line[0].X - Ui.Px(3), line[0].Y - Ui.Px(3), Ui.Px(6), Ui.Px(6));
        // The arrowhead points the way the last segment runs, so it faces into the referenced box
        // from either side.
        int direction = line[^1].X >= line[^2].X ? 1 : -1;
        graphics.FillPolygon(brush, [line[^1], new Point(line[^1].X - direction * Ui.Px(8), line[^1].Y - Ui.Px(4)), new Point(line[^1].X - direction * Ui.Px(8), line[^1].Y + Ui.Px(4))]);
        string action = link.Key.OnDelete.Replace('_', ' ').ToUpperInvariant();
        if (action is "CASCADE" or "SET NULL" or "SET DEFAULT")
        {
            // The delete action labelled on the middle segment; the other actions show no label.
            string label = link.Key.OnDelete.Replace('_', ' ').ToUpperInvariant();
            Size size = TextRenderer.MeasureText(label, Ui.BaseFont);
            Point middle = new((line[1].X + line[2].X) / 2, (line[1].Y + line[2].Y) / 2);
            Rectangle band = new(middle.X - size.Width / 2, middle.Y - size.Height / 2, size.Width, size.Height);
            using SolidBrush backing = new(SystemColors.Window);
            graphics.FillRectangle(backing, band);
            TextRenderer.DrawText(graphics, label, Ui.BaseFont, band, wire, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    private void Draw(Graphics graphics, Box box)
    {
        Rectangle rect = Window(Frame(box));
        // Boxes wholly outside the window are not drawn at all.
        if (!rect.IntersectsWith(ClientRectangle))
        {
            return;
        }

        SchemaTable table = box.Table;
        bool chosen = _selected == box;
        int round = Ui.Px(6);
        using (GraphicsPath whole = QueryCanvas.Rounded(rect, round, all: true))
        using (SolidBrush back = new(Ui.Surface))
        {
            graphics.FillPath(back, whole);
        }

        Rectangle head = new(rect.X, rect.Y, rect.Width, HeadHeight);
        using (GraphicsPath headPath = QueryCanvas.Rounded(head, round, all: false))
        using (SolidBrush headBrush = new(table.IsNew ? Ui.Good : Ui.Accent))
        {
            graphics.FillPath(headBrush, headPath);
        }

        TextRenderer.DrawText(graphics, table.Name + (!table.IsNew && _schema.Changed(table) ? " *" : ""), _bold,
            new Rectangle(head.X + Ui.Px(8), head.Y, head.Width - Ui.Px(34), head.Height), Color.White, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        Rectangle close = Window(CloseBounds(box));
        using (Pen cross = new(Color.White, 1.5f))
        {
            int inset = Ui.Px(4);
            graphics.DrawLine(cross, close.Left + inset, close.Top + inset, close.Right - inset, close.Bottom - inset);
            graphics.DrawLine(cross, close.Right - inset, close.Top + inset, close.Left + inset, close.Bottom - inset);
        }

        using SolidBrush hover = new(Ui.Border);
        for (int row = 0; row < box.Shown; row++)
        {
            DesignColumn field = table.Now.Columns[box.First + row];
            Rectangle band = Window(RowBounds(box, row));
            if (_selected is SchemaField pick && pick.Table == table && pick.Column == field.Name)
            {
                graphics.FillRectangle(hover, band.X + 1, band.Y, band.Width - 2, band.Height);
            }

            bool keyed = table.Now.PrimaryKey.Contains(field.Name), refers = table.Now.ForeignKeys.Any(key => key.Columns.Contains(field.Name));
            Mark(graphics, new Rectangle(band.X + Ui.Px(6), band.Y + (band.Height - Ui.Px(12)) / 2, Ui.Px(12), Ui.Px(12)), keyed, refers, table.Now.Indexes.FirstOrDefault(index => index.Columns.Contains(field.Name))?.Unique);
            string type = SchemaDesign.TypeOf(field);
            int wide = TextRenderer.MeasureText(type, Ui.BaseFont).Width;
            TextRenderer.DrawText(graphics, type, Ui.BaseFont, new Rectangle(band.Right - wide - Ui.Px(10), band.Y, wide + Ui.Px(4), band.Height), Ui.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(graphics, field.Name, keyed ? _bold : Ui.BaseFont, new Rectangle(band.X + Ui.Px(24), band.Y, band.Width - wide - Ui.Px(40), band.Height),
                field.Was is null && !table.IsNew ? Ui.Good : refers ? Ui.Accent : SystemColors.WindowText,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        if (box.Rows == 0)
        {
            TextRenderer.DrawText(graphics, "no fields", Ui.BaseFont, Window(RowBounds(box, 0)), Ui.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        if (box.Rows > box.Shown)
        {
            Rectangle thumb = new(rect.Right - Ui.Px(5), rect.Y + HeadHeight + Ui.Px(3), Ui.Px(3), box.Shown * RowHeight - Ui.Px(2));
            using SolidBrush bar = new(Ui.Muted);
            graphics.FillRectangle(bar, thumb.X, thumb.Y + thumb.Height * box.First / box.Rows, thumb.Width, Math.Max(Ui.Px(8), thumb.Height * box.Shown / box.Rows));
        }

        using Pen outline = new(chosen ? Ui.Accent : Ui.Border, chosen ? 2f : 1f);
        using GraphicsPath edge = QueryCanvas.Rounded(rect, round, all: true);
        graphics.DrawPath(outline, edge);
    }

    /// <summary>The mark beside a field's name: a key for the primary key, an arrow for a foreign key, else a small square where it is indexed.</summary>
    private static void Mark(Graphics graphics, Rectangle at, bool keyed, bool refers, bool? indexed)
    {
        if (keyed)
        {
            using Pen key = new(Color.FromArgb(217, 160, 48), Ui.Px(1) * 1.5f);
            float d = at.Height * 0.5f;
            float cy = at.Y + at.Height / 2f;
            graphics.DrawEllipse(key, at.X, cy - d / 2, d, d);
            graphics.DrawLine(key, at.X + d, cy, at.Right, cy);
            graphics.DrawLine(key, at.Right - Ui.Px(2), cy, at.Right - Ui.Px(2), cy + at.Height * 0.3f);
        }
        else if (refers)
        {
            using Pen reference = new(Ui.Accent, Ui.Px(1) * 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            float cy = at.Y + at.Height / 2f, far = at.Right - Ui.Px(1);
            graphics.DrawLine(reference, at.X + Ui.Px(1), cy, far, cy);
            graphics.DrawLines(reference, [new PointF(far - Ui.Px(4), cy - Ui.Px(3)), new PointF(far, cy), new PointF(far - Ui.Px(4), cy + Ui.Px(3))]);
        }
        else if (indexed is { } unique)
        {
            // The column indexed - a filled square unique, an open one not.
            Rectangle box = new(at.X + Ui.Px(3), at.Y + Ui.Px(3), Ui.Px(6), Ui.Px(6));
            using Pen outline = new(Ui.Muted, 1.2f);
            if (unique)
            {
                using SolidBrush fill = new(Ui.Muted);
                graphics.FillRectangle(fill, box);
            }

            graphics.DrawRectangle(outline, box);
        }
    }

    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        Press(e.Location, e.Button);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Drag(e.Location);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Release(e.Location);
    }

    /// <summary>Choose, move, close, or begin a foreign key at a point in window coordinates; the right button selects and asks for its MenuAsked menu, other buttons only select.</summary>
    public void Press(Point window, MouseButtons button = MouseButtons.Left)
    {
        Point sheet = Sheet(window);
        (Box? box, Part part, int row) = At(sheet);
        if (box is null)
        {
            _selected = LinkAt(sheet);
            Invalidate();
            if (button == MouseButtons.Right)
            {
                MenuAsked?.Invoke(_selected, window);
            }

            return;
        }

        // Moving the pressed box to the end of the list draws it on top and makes At find it
        // first.
        _boxes.Remove(box);
        _boxes.Add(box);
        _selected = part == Part.Row ? new SchemaField(box.Table, box.Table.Now.Columns[row].Name) : box;
        Invalidate();
        if (button == MouseButtons.Right)
        {
            MenuAsked?.Invoke(Selected, window);
            return;
        }

        if (button != MouseButtons.Left)
        {
            return;
        }

        switch (part)
        {
            case Part.Close:
                CloseAsked?.Invoke(box.Table);
                break;
            case Part.Head:
                _moving = box;
                _grip = new Size(sheet.X - box.At.X, sheet.Y - box.At.Y);
                break;
            case Part.Row:
                _linking = (box, row);
                _linkTo = _linkFrom = sheet;
                break;
        }
    }

    /// <summary>Carry a dragged box, or the foreign key's wire being drawn, to a window point; otherwise set the cursor for what is under it.</summary>
    public void Drag(Point window)
    {
        Point sheet = Sheet(window);
        if (_moving is { } box)
        {
            box.At = new Point(Math.Max(0, sheet.X - _grip.Width), Math.Max(0, sheet.Y - _grip.Height));
            Extent();
            return;
        }

        if (_linking is not null)
        {
            _linkTo = sheet;
            Invalidate();
            return;
        }

        (Box? figure, Part part, _) = At(sheet);
        Cursor = part is Part.Head
            ? Cursors.SizeAll
            : part is Part.Row || figure is null && LinkAt(sheet) is not null
                ? Cursors.Hand
                : Cursors.Default;
    }

    /// <summary>A press's mouse-up - a move ends where the box now is; a foreign key's wire released on another field raises LinkDrawn with its starting field and that one.</summary>
    public void Release(Point window)
    {
        if (_moving is not null)
        {
            _moving = null;
            Moved?.Invoke();
        }

        if (_linking is { } linking)
        {
            (Box started, int column) = linking;
            _linking = null;
            Invalidate();
            (Box? figure, Part part, int row) = At(Sheet(window));
            // A key is only raised when released on a field other than its start, and only while
            // the starting column still exists, since the design may have changed during the drag.
            if (figure is not null && part == Part.Row && (figure != started || row != column) && column < started.Rows)
            {
                LinkDrawn?.Invoke(started.Table, started.Table.Now.Columns[column].Name, figure.Table,
                    figure.Table.Now.Columns[row].Name);
            }
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        _moving = null;
        _linking = null;
        (Box? box, Part part, int row) = At(Sheet(e.Location));
        if (box is null)
        {
            return;
        }

        switch (part)
        {
            case Part.Head:
                TableAsked?.Invoke(box.Table);
                break;
            case Part.Row:
                // row can point past the fields only if the table changed under the box, so it is
                // checked before indexing.
                if (row < box.Rows)
                {
                    FieldAsked?.Invoke(new SchemaField(box.Table, box.Table.Now.Columns[row].Name));
                }

                break;
        }
    }

    /// <summary>A box's fields are scrolled a few at a time; everywhere else the canvas scrolls as it always did.</summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (At(Sheet(e.Location)).Box is { } box && box.Rows > box.Shown)
        {
            // Each wheel notch moves three fields, clamped so the window stays full. With 20
            // fields and 16 shown, First stays between 0 and 4.
            box.First = Math.Clamp(box.First - Math.Sign(e.Delta) * 3, 0, box.Rows - box.Shown);
            Invalidate();
            // Marking the wheel event handled keeps the canvas itself from scrolling as well.
            if (e is HandledMouseEventArgs handled)
            {
                handled.Handled = true;
            }
        }
        else
        {
            base.OnMouseWheel(e);
            Invalidate();
        }
    }

    /// <summary>Delete is taken by the canvas: it asks to remove what is selected.</summary>
    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Delete || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode != Keys.Delete || Selected is not { } gone)
        {
            return;
        }

        e.Handled = true;
        RemoveAsked?.Invoke(gone);
    }

    /// <summary>The table a drag carries - a table node from the session tree, or an entry from the object list - views excluded.</summary>
    private static (TablePath Path, DatabaseView? View)? Carried(IDataObject? data)
    {
        // The tree's node carries its view with it; an entry from the object list has none, which
        // Dropped reports as null.
        if (data?.GetData("Welradex.Remote.DatabaseNode") is DatabaseNode { Table: not null, IsView: false } node)
        {
            return (node.Path, node.View);
        }

        return data?.GetData("Welradex.Remote.QueryTable") is TableEntry { IsView: false } entry ? (entry.Path, null) : null;
    }

    protected override void OnDragEnter(DragEventArgs drgevent)
    {
        base.OnDragEnter(drgevent);
        drgevent.Effect = Carried(drgevent.Data) is null ? DragDropEffects.None : DragDropEffects.Copy;
    }

    protected override void OnDragOver(DragEventArgs drgevent)
    {
        base.OnDragOver(drgevent);
        drgevent.Effect = Carried(drgevent.Data) is null ? DragDropEffects.None : DragDropEffects.Copy;
    }

    protected override void OnDragDrop(DragEventArgs drgevent)
    {
        base.OnDragDrop(drgevent);
        if (Carried(drgevent.Data) is { } carried)
        {
            // The drop point comes in screen coordinates, so it is turned into client and then
            // sheet coordinates.
            Dropped?.Invoke(carried.Path, carried.View, Sheet(PointToClient(new Point(drgevent.X, drgevent.Y))));
        }
    }

    /// <summary>Where a column's name band is in window space - scrolled into place - for a reported problem's Go to.</summary>
    public Point NameAt(string table, string column)
    {
        // Throws when no box shows a table of that name; callers are to ask only for tables on the
        // canvas.
        Box owner = _boxes.First(box => box.Table.Name == table);
        int at = owner.Table.Now.Columns.ToList().FindIndex(field => field.Name == column);
        // Scrolls only as far as needed to bring the column into the window: the column ends up
        // the last shown row when below it, the first when above. With 30 fields, 16 shown and the
        // column at 20, First becomes 5.
        owner.First = Math.Clamp(at - owner.Shown + 1, 0, Math.Max(0, Math.Min(at, owner.Rows - owner.Shown)));
        Rectangle band = RowBounds(owner, at - owner.First);
        return Window(new Point(band.Left + Ui.Px(60), band.Top + RowHeight / 2));
    }

    /// <summary>A table's own head, for its findings' Go to.</summary>
    public Point HeadAt(string table)
    {
        Box owner = _boxes.First(box => box.Table.Name == table);
        return Window(new Point(owner.At.X + Ui.Px(40), owner.At.Y + HeadHeight / 2));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bold.Dispose();
        }

        base.Dispose(disposing);
    }

    private enum Part { None, Head, Close, Row }

    private sealed class Box(SchemaTable table)
    {
        public SchemaTable Table { get; set; } = table;

        public Point At { get; set; }

        public int Width { get; set; }

        public int First { get; set; }

        public int Rows => Table.Now.Columns.Count;

        /// <summary>
        /// No more than MostRows fields are shown at once; the rest are reached with the wheel.
        /// </summary>
        public int Shown => Math.Min(Rows, MostRows);
    }
}
