using System.Drawing.Drawing2D;
using Remote.Database;

namespace Remote.App;

/// <summary>
/// The query's tables, and the joins between them, drawn where they're put and
/// draggable by their heads.
///
/// Its work happens in sheet coordinates, whatever the scrolling is.
/// </summary>
internal sealed class QueryCanvas : ScrollableControl
{
	public const string DraggedTable = "Welradex.Remote.QueryTable";

	const int MostRows = 12;

	sealed class Box
	{
		public Box(QueryTable table, bool json)
		{
			Table = table;
			Entries = Listed(table, json);
		}

		public QueryTable Table { get; }
		// Where it sits on the sheet, the top left.
		public Point At { get; set; }
		public int Width { get; set; }
		public int First { get; set; }

		// The rows it lists.
		public List<Entry> Entries { get; }
		public int Rows => Entries.Count;
		public int Shown => Math.Min(Rows, MostRows);

		public Entry Row(int index) => Entries[index];
		public int Of(string column) =>
			Entries.FindIndex(entry => entry.Path is null && entry.Column == column);

		// Lays the entries out again, and says whether anything changed.
		public bool Relist(bool json)
		{
			var listed = Listed(Table, json);
			if (listed.SequenceEqual(Entries))
				return false;

			Entries.Clear();
			Entries.AddRange(listed);
			// Fewer rows can leave First past the last full page; clamping it keeps the shown
			// window inside the list. For example, 20 rows at First 8, relisted to 15, gives First
			// 3.
			First = Math.Clamp(First, 0, Math.Max(0, Rows - Shown));
			return true;
		}

		// The "*" is listed first - the query's own sign for everything.
		static List<Entry> Listed(QueryTable table, bool json)
		{
			var entries = new List<Entry> { new("*") };
			entries.AddRange(table.Columns.SelectMany(column =>
				json && table.Json.TryGetValue(column, out var paths)
					? paths.Select(path => new Entry(column, path)).Prepend(new(column))
					: [new Entry(column)]));
			return entries;
		}
	}

	/// <summary>
	/// A row in a table's box: a column, or a path into a JSON column.
	/// </summary>
	readonly record struct Entry(string Column, string? Path = null);

	/// <summary>What a row shows: its column, or its path without the leading "$.".</summary>
	static string Said(Entry entry) => entry.Path is { } path ? path.TrimStart('$').TrimStart('.') : entry.Column;

	readonly List<Box> _boxes = [];
	QueryDesign _design;
	readonly Font _bold = new(Ui.BaseFont, FontStyle.Bold);

	public QueryCanvas(QueryDesign design)
	{
		_design = design;
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
			ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
		AutoScroll = true;
		AllowDrop = true;
		TabStop = true;
		BackColor = SystemColors.Window;
	}

	/// <summary>
	/// The design the sheet draws; setting it lays every table out afresh.
	/// </summary>
	public QueryDesign Design
	{
		get => _design;
		// Clearing the boxes first means nothing is carried over: every table is placed afresh by
		// Sync.
		set { _design = value; _boxes.Clear(); _selected = null; Sync(); }
	}

	/// <summary>
	/// Shows another design here, keeping the place of every table that has the same
	/// alias and path as one shown before.
	/// </summary>
	public void Show(QueryDesign design)
	{
		// This is a copy, so the old boxes can still be looked up after the list is cleared.
		var kept = _boxes.ToList();
		_design = design;
		_boxes.Clear();
		// A drag in progress is dropped, because its box belongs to the old design.
		_moving = null;
		_joining = null;
		foreach (var table in design.Tables)
		{
			// Aliases match whatever their case, but the path has to be equal as well, so a
			// renamed or repointed table is placed anew.
			var box = kept.FirstOrDefault(box => box.Table.Alias.Equals(table.Alias, StringComparison.OrdinalIgnoreCase)
				&& box.Table.Path == table.Path);
			if (box is null) continue;

			kept.Remove(box);
			var carried = new Box(table, _design.HasJson) { At = box.At };
			// The carried box keeps its scroll only as far as the new list allows. For example,
			// First 10 with 18 rows gives First 6, the last start that still fills 12 rows.
			carried.First = Math.Min(box.First, Math.Max(0, carried.Rows - MostRows));
			Measure(carried);
			_boxes.Add(carried);
		}

		Sync();
		// Nothing stays selected across designs.
		_selected = null;
		Invalidate();
	}

	/// <summary>Raised when the design has been changed here.</summary>
	public event Action? Changed;

	/// <summary>
	/// A table carried here, and where it came down, on the sheet's space.
	/// </summary>
	public event Action<TablePath, DatabaseView?, Point>? Dropped;

	/// <summary>Asks for a table's alias to be changed.</summary>
	public event Action<QueryTable>? RenameAsked;

	/// <summary>The join that is selected, if a join is.</summary>
	public QueryJoin? SelectedJoin => _selected as QueryJoin;

	// What a drag of the head is holding onto.
	Box? _moving;
	Size _grip;

	// Where a join's line is followed from: the column it leaves from, and the place
	// the pointer is at now, drawn as a line until the button comes up.
	(Box From, int Column)? _joining;
	Point _joinTo;

	// The box or join last pressed.
	object? _selected;

	static int HeadHeight => Ui.Px(26);

	static int RowHeight => Ui.Px(20);

	/// <summary>
	/// Puts a table on the sheet, if there is not one there already - with its place
	/// if it comes with one, or where there is room when it has none.
	/// </summary>
	public void Place(QueryTable table, Point? at = null)
	{
		// This is a reference check, so a table already shown is never placed a second time.
		if (_boxes.Any(box => box.Table == table)) return;

		var box = new Box(table, _design.HasJson);
		Measure(box);
		// A dropped table is centred on the point across and by its head down, and never put at a
		// negative place.
		box.At = at is { } good
			? new Point(Math.Max(0, good.X - box.Width / 2), Math.Max(0, good.Y - HeadHeight / 2))
			: Free(box);
		_boxes.Add(box);
		_selected = box;
		Extent();
	}

	// The width of a box: its longest line - what is showing, for a path is shown without its
	// column - and the space the tick and the scrollbar take.
	static void Measure(Box box) =>
		box.Width = Math.Clamp(
			box.Entries.Select(entry =>
				(entry.Path is null ? 0 : Ui.Px(14)) + TextRenderer.MeasureText(Said(entry), Ui.BaseFont).Width)
			.Append(TextRenderer.MeasureText(box.Table.Alias + "      ", Ui.BaseFont).Width).Max() + Ui.Px(44),
			Ui.Px(150), Ui.Px(280));

	// Where a new box of that width goes: the first place in a column of them that nothing
	// already there takes - so tables placed one at a time spread out instead of stacking.
	Point Free(Box box)
	{
		var size = Frame(box).Size;
		// The grid is 4 across and up to 40 down. When every slot is taken the box goes to the
		// first slot, overlapping whatever is there.
		for (var row = 0; row < 40; row++)
			for (var column = 0; column < 4; column++)
			{
				var at = new Point(Ui.Px(24) + column * Ui.Px(250), Ui.Px(20) + row * Ui.Px(150));
				var wanted = new Rectangle(at, size);
				// Grown by 10 on each side, so a slot has to clear its neighbours by a margin and
				// not just not touch them.
				wanted.Inflate(Ui.Px(10), Ui.Px(10));
				if (!_boxes.Any(other => Frame(other).IntersectsWith(wanted)))
					return at;
			}

		return new Point(Ui.Px(24), Ui.Px(20));
	}

	// The boxes follow the design: a table taken from it goes, a new one is placed,
	// and the rest keep their place.
	public void Sync()
	{
		// Removed tables go first, so that Free does not keep room for boxes that are leaving.
		_boxes.RemoveAll(box => !_design.Tables.Contains(box.Table));
		foreach (var table in _design.Tables)
			Place(table);

		// A box is as wide as what it lists, so it is measured again when its rows change.
		foreach (var box in _boxes.Where(box => box.Relist(_design.HasJson)))
			Measure(box);

		// A selection that the design no longer holds is dropped so Delete cannot act on it.
		if ((_selected is Box selectedBox && !_boxes.Contains(selectedBox))
			|| (_selected is QueryJoin join && !_design.Joins.Contains(join)))
			_selected = null;

		Extent();
	}

	// The space the boxes lie in, for the scrolling to be about.
	void Extent()
	{
		// The 30 px past the furthest box leaves room to scroll a little beyond it. With no boxes
		// there is nothing to scroll.
		var need = _boxes.Count == 0 ? Size.Empty
			: new Size(_boxes.Max(box => Frame(box).Right) + Ui.Px(30),
				_boxes.Max(box => Frame(box).Bottom) + Ui.Px(30));
		// This is set only on change, since every set makes the control lay out its scrollbars
		// again.
		if (AutoScrollMinSize != need)
			AutoScrollMinSize = need;

		Invalidate();
	}

	static Rectangle Frame(Box box) =>
		new(box.At.X, box.At.Y, box.Width, HeadHeight + box.Shown * RowHeight + Ui.Px(5));

	static Rectangle RowBounds(Box box, int shown) =>
		new(box.At.X, box.At.Y + HeadHeight + Ui.Px(2) + shown * RowHeight, box.Width, RowHeight);

	static Rectangle CloseBounds(Box box) =>
		new(box.At.X + box.Width - Ui.Px(22), box.At.Y + (HeadHeight - Ui.Px(14)) / 2, Ui.Px(14), Ui.Px(14));

	// ---- Coordinates: the sheet is drawn scrolled. ----

	Point Sheet(Point window) =>
		new(window.X - AutoScrollPosition.X, window.Y - AutoScrollPosition.Y);

	Rectangle Window(Rectangle sheet) =>
		new(sheet.X + AutoScrollPosition.X, sheet.Y + AutoScrollPosition.Y, sheet.Width, sheet.Height);

	Point Window(Point sheet) =>
		new(sheet.X + AutoScrollPosition.X, sheet.Y + AutoScrollPosition.Y);

	enum Part
	{
		None,
		Head,
		Close,
		/// <summary>The tick before a row - gives it, and takes it away.</summary>
		Tick,
		/// <summary>The row's name - a join starts from it.</summary>
		Name
	}

	(Box? Box, Part Part, int Row) At(Point sheet)
	{
		// Boxes are drawn in list order, so the last one is on top; searching from the end makes a
		// press land on the box that is seen.
		for (var index = _boxes.Count - 1; index >= 0; index--)
		{
			var box = _boxes[index];
			if (!Frame(box).Contains(sheet)) continue;

			if (sheet.Y < box.At.Y + HeadHeight)
				return (box, CloseBounds(box).Contains(sheet) ? Part.Close : Part.Head, -1);

			// Integer division puts each pixel in exactly one row. The gap of 2 under the head
			// counts as row 0, and a negative offset gives row 0 or below, which the check after
			// this turns away.
			var row = (sheet.Y - box.At.Y - HeadHeight - Ui.Px(2)) / RowHeight;
			if (row < 0 || row >= box.Shown)
				return (box, Part.None, -1);

			var shown = box.First + row;
			// The tick zone is the first 26 px, plus 14 for a path row, since a path's tick is
			// indented that much. Anything right of that is the name.
			return (box, sheet.X < box.At.X + Ui.Px(26) + (box.Row(shown).Path is null ? 0 : Ui.Px(14))
				? Part.Tick : Part.Name, shown);
		}
		return (null, Part.None, -1);
	}

	/// <summary>
	/// The line a join is drawn on, sheet coordinates: it is shown between the two
	/// columns' rows, coming out of the sides of the boxes that face each other.
	/// Nothing while one of the tables is not on the sheet.
	/// </summary>
	Point[] Line(QueryJoin join)
	{
		var from = _boxes.FirstOrDefault(box => box.Table == join.Left);
		var to = from is null ? null : _boxes.FirstOrDefault(box => box.Table == join.Right);
		if (from is null || to is null) return [];

		// The join leaves from the right of the box whose centre is further left, so the line runs
		// between the sides that face each other. Equal centres count as left.
		var left = from.At.X + from.Width / 2 <= to.At.X + to.Width / 2;

		Point End(Box box, string column, bool rightSide)
		{
			var at = box.Of(column);
			// A column scrolled out of the box's window is pinned to the box's top or bottom edge,
			// so the line still points the way the column lies.
			var y = at < box.First ? box.At.Y + HeadHeight - Ui.Px(3)
				: at >= box.First + box.Shown ? Frame(box).Bottom - Ui.Px(3)
				: RowBounds(box, at - box.First).Top + RowHeight / 2;
			return new Point(rightSide ? box.At.X + box.Width : box.At.X, y);
		}

		var a = End(from, join.LeftColumn, rightSide: left);
		var b = End(to, join.RightColumn, rightSide: !left);
		var reach = Ui.Px(16);
		return [a, new Point(a.X + (left ? reach : -reach), a.Y),
			new Point(b.X + (left ? -reach : reach), b.Y), b];
	}

	QueryJoin? JoinAt(Point sheet)
	{
		foreach (var join in _design.Joins)
		{
			var line = Line(join);
			for (var segment = 0; segment + 1 < line.Length; segment++)
				if (Distance(sheet, line[segment], line[segment + 1]) <= Ui.Px(5))
					return join;
		}
		return null;
	}

	// How far a point is from a segment.
	static double Distance(Point place, Point from, Point to)
	{
		double dx = to.X - from.X;
		double dy = to.Y - from.Y;
		var length = dx * dx + dy * dy;
		// This is the projection onto the segment, clamped to 0..1 so that points past an end
		// measure to that end. A zero-length segment measures to its one point. For example, the
		// point (5,5) against (0,0)-(10,0) stands at 0.5 and is 5 away.
		var stand = length == 0 ? 0 : Math.Clamp(((place.X - from.X) * dx + (place.Y - from.Y) * dy) / length, 0, 1);
		var x = from.X + stand * dx - place.X;
		var y = from.Y + stand * dy - place.Y;
		return Math.Sqrt(x * x + y * y);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var graphics = e.Graphics;
		graphics.Clear(SystemColors.Window);
		graphics.SmoothingMode = SmoothingMode.AntiAlias;

		if (_boxes.Count == 0)
		{
			TextRenderer.DrawText(graphics,
				"Drag tables here - from the list beside this, or from the session tree - or double-click them in the list.\r\n" +
				"Tick the columns the query gives. Drag a column onto a column of another table to join the two.",
				Ui.BaseFont, ClientRectangle, Ui.Muted,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
			return;
		}

		// The joins first, so that a line meets a box instead of the box being drawn over it.
		foreach (var join in _design.Joins)
			Draw(graphics, join);

		foreach (var box in _boxes)
			Draw(graphics, box);

		// A join being drawn: a dashed line from the column it left to the pointer.
		if (_joining is var (fromBox, row))
		{
			using var pen = new Pen(Ui.Accent, 1.6f) { DashStyle = DashStyle.Dash };
			var from = RowBounds(fromBox, row - fromBox.First);
			graphics.DrawLine(pen, Window(new Point(_joinTo.X < fromBox.At.X + fromBox.Width / 2
				? from.Left : from.Right, from.Top + RowHeight / 2)), Window(_joinTo));
		}
	}

	void Draw(Graphics graphics, QueryJoin join)
	{
		var line = Line(join).Select(Window).ToArray();
		if (line.Length == 0) return;

		var chosen = ReferenceEquals(_selected, join);
		using var pen = new Pen(chosen ? Ui.Accent : Ui.Muted, chosen ? 2.2f : 1.4f);
		graphics.DrawLines(pen, line);
		using var brush = new SolidBrush(chosen ? Ui.Accent : Ui.Muted);
		// A small square on each end: which column it starts at and ends at.
		foreach (var end in new[] { line[0], line[^1] })
			graphics.FillRectangle(brush, end.X - Ui.Px(3), end.Y - Ui.Px(3), Ui.Px(6), Ui.Px(6));

		// What kind of join it is, unless it is an inner one.
		if (join.Kind != JoinKind.Inner)
		{
			var word = join.Kind.ToString().ToUpperInvariant();
			var size = TextRenderer.MeasureText(word, Ui.BaseFont);
			var middle = new Point((line[1].X + line[2].X) / 2, (line[1].Y + line[2].Y) / 2);
			var patch = new Rectangle(middle.X - size.Width / 2, middle.Y - size.Height / 2, size.Width, size.Height);
			using var clear = new SolidBrush(SystemColors.Window);
			graphics.FillRectangle(clear, patch);
			TextRenderer.DrawText(graphics, word, Ui.BaseFont, patch, chosen ? Ui.Accent : Ui.Muted,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
		}
	}

	void Draw(Graphics graphics, Box box)
	{
		var bounds = Window(Frame(box));
		// A box wholly outside the client area is skipped.
		if (!bounds.IntersectsWith(ClientRectangle)) return;

		var chosen = ReferenceEquals(_selected, box);
		var radius = Ui.Px(6);
		using (var body = Rounded(bounds, radius, all: true))
		using (var fill = new SolidBrush(Ui.Surface))
			graphics.FillPath(fill, body);

		var head = new Rectangle(bounds.X, bounds.Y, bounds.Width, HeadHeight);
		using (var path = Rounded(head, radius, all: false))
		using (var fill = new SolidBrush(Ui.Accent))
			graphics.FillPath(fill, path);

		// The path's name is shown beside the alias only when the two differ.
		var title = box.Table.Alias == box.Table.Path.Name ? box.Table.Alias
			: $"{box.Table.Alias}  ({box.Table.Path.Name})";
		TextRenderer.DrawText(graphics, title, _bold,
			new Rectangle(head.X + Ui.Px(8), head.Y, head.Width - Ui.Px(34), head.Height), Color.White,
			TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

		// The close mark.
		var close = Window(CloseBounds(box));
		using var cross = new Pen(Color.White, 1.5f);
		var inset = Ui.Px(4);
		graphics.DrawLine(cross, close.Left + inset, close.Top + inset, close.Right - inset, close.Bottom - inset);
		graphics.DrawLine(cross, close.Right - inset, close.Top + inset, close.Left + inset, close.Bottom - inset);

		// The rows: a ticked square for what the query gives, an empty one for the rest.
		using var edge = new Pen(Ui.Border);
		using var tick = new Pen(Color.White, 1.8f);
		using var filled = new SolidBrush(Ui.Accent);
		using var clear = new SolidBrush(SystemColors.Window);
		for (var index = 0; index < box.Shown; index++)
		{
			var shownAt = box.First + index;
			var entry = box.Row(shownAt);
			var column = entry.Column;
			var row = Window(RowBounds(box, index));
			// A path is indented under its column.
			var indent = entry.Path is null ? 0 : Ui.Px(14);
			var square = new Rectangle(row.X + Ui.Px(8) + indent, row.Y + (row.Height - Ui.Px(13)) / 2, Ui.Px(13), Ui.Px(13));
			if (entry.Path is { } path ? _design.Gives(box.Table, column, path) : _design.Gives(box.Table, column))
			{
				graphics.FillRectangle(filled, square);
				graphics.DrawLines(tick,
				[
					new Point(square.Left + Ui.Px(3), square.Top + Ui.Px(7)),
					new Point(square.Left + Ui.Px(5), square.Bottom - Ui.Px(3)),
					new Point(square.Right - Ui.Px(3), square.Top + Ui.Px(3))
				]);
			}
			else
			{
				graphics.FillRectangle(clear, square);
				graphics.DrawRectangle(edge, square);
			}

			// Row 0 is the "*", and paths have no column of their own, so neither is marked as a
			// join end.
			var end = shownAt > 0 && entry.Path is null
				&& _design.Joins.Any(join => join.Left == box.Table && join.LeftColumn == column ||
					join.Right == box.Table && join.RightColumn == column);
			// A column a join uses is drawn in the accent colour, a path muted.
			TextRenderer.DrawText(graphics, Said(entry), Ui.BaseFont,
				new Rectangle(row.X + Ui.Px(28) + indent, row.Y, row.Width - Ui.Px(38) - indent, row.Height),
				end ? Ui.Accent : entry.Path is null ? SystemColors.WindowText : Ui.Muted,
				TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
		}

		// How far the list has gone: a grey bar at the right edge of the body.
		if (box.Rows > box.Shown)
		{
			var track = new Rectangle(bounds.Right - Ui.Px(6), bounds.Y + HeadHeight + Ui.Px(3),
				Ui.Px(3), box.Shown * RowHeight - Ui.Px(2));
			using var grip = new SolidBrush(Ui.Muted);
			// The grip's place and length are in proportion to First and Shown over Rows, with at
			// least 8 px of length. For example, a track of 238, First 6 and 24 rows put it 59
			// down and 119 long.
			graphics.FillRectangle(grip, track.X, track.Y + track.Height * box.First / box.Rows,
				track.Width, Math.Max(Ui.Px(8), track.Height * box.Shown / box.Rows));
		}

		using (var pen = new Pen(chosen ? Ui.Accent : Ui.Border, chosen ? 2f : 1f))
		using (var path = Rounded(bounds, radius, all: true))
			graphics.DrawPath(pen, path);
	}

	// A path of the given radius, rounded on every corner or only on the top ones.
	internal static GraphicsPath Rounded(Rectangle bounds, int radius, bool all)
	{
		var path = new GraphicsPath();
		var span = radius * 2;
		path.AddArc(bounds.X, bounds.Y, span, span, 180, 90);
		path.AddArc(bounds.Right - span, bounds.Y, span, span, 270, 90);
		if (all)
		{
			path.AddArc(bounds.Right - span, bounds.Bottom - span, span, span, 0, 90);
			path.AddArc(bounds.X, bounds.Bottom - span, span, span, 90, 90);
		}
		else
			path.AddLine(bounds.Right, bounds.Bottom, bounds.X, bounds.Bottom);
		path.CloseFigure();
		return path;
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

	// A press at a point of the control, which can also be made without a mouse.
	public void Press(Point window, MouseButtons button = MouseButtons.Left)
	{
		var sheet = Sheet(window);
		var (box, part, row) = At(sheet);
		if (box is null)
		{
			_selected = JoinAt(sheet);
			Invalidate();
			if (button == MouseButtons.Right && _selected is QueryJoin join)
				JoinMenu(join).Show(this, window);
			return;
		}

		// On top, for the eye and for a press to be what was seen.
		_boxes.Remove(box);
		// Moving the box to the end of the list draws it last, so it is on top.
		_boxes.Add(box);
		_selected = box;
		Invalidate();

		if (button == MouseButtons.Right)
		{
			BoxMenu(box).Show(this, window);
			return;
		}

		if (button != MouseButtons.Left) return;

		switch (part)
		{
			case Part.Close:
				Remove(box);
				break;
			case Part.Head:
				_moving = box;
				// The grip keeps the pointer on the same spot of the head while the box moves.
				_grip = new Size(sheet.X - box.At.X, sheet.Y - box.At.Y);
				break;
			case Part.Tick:
				var entry = box.Row(row);
				if (entry.Path is { } path)
				{
					// A tick press toggles the row. A path is ticked on its own, apart from its
					// column.
					_design.Give(box.Table, entry.Column, path, !_design.Gives(box.Table, entry.Column, path));
					Changed?.Invoke();
				}
				else
				{
					_design.Give(box.Table, box.Row(row).Column, !_design.Gives(box.Table, box.Row(row).Column));
					Changed?.Invoke();
				}
				break;
			// Row 0 is the "*" and a path has no column to join, so only a plain column row starts
			// a join.
			case Part.Name when row > 0 && box.Row(row).Path is null: // a column starts a join.
				_joining = (box, row);
				_joinTo = sheet;
				break;
		}
	}

	/// <summary>
	/// A pointer to where it is: a head carried along, a join being followed, and what
	/// kind of point each part is.
	/// </summary>
	public void Drag(Point window)
	{
		var sheet = Sheet(window);

		if (_moving is { } box)
		{
			// Kept off the negative side of the sheet, where the head could not be reached again.
			box.At = new Point(Math.Max(0, sheet.X - _grip.Width), Math.Max(0, sheet.Y - _grip.Height));
			// Extent grows the scrollable area as a box is carried outward and redraws.
			Extent();
			return;
		}

		if (_joining is not null)
		{
			_joinTo = sheet;
			Invalidate();
			return;
		}

		var (target, part, row) = At(sheet);
		// The cursor hints at what a press would do: move for a head, hand for a join start or a
		// line.
		Cursor = part == Part.Head ? Cursors.SizeAll
			: part == Part.Name && row > 0 && target!.Row(row).Path is null ? Cursors.Hand
			: target is null && JoinAt(sheet) is not null ? Cursors.Hand : Cursors.Default;
	}

	/// <summary>Puts a join between the two columns, if the pointer came down on one.</summary>
	public void Release(Point window)
	{
		_moving = null;

		if (_joining is (var fromBox, var fromRow))
		{
			_joining = null;
			var (toBox, part, toRow) = At(Sheet(window));
			// A drop on the tick or on the name of a plain column row of another box counts. The
			// "*" and paths never do, and neither does the box the join started from.
			if (toBox is not null && toBox != fromBox && part is Part.Tick or Part.Name && toRow > 0
				&& toBox.Row(toRow).Path is null) // a path has no column for a join to meet.
			{
				// The new join is selected.
				if (_design.Join(fromBox.Table, fromBox.Row(fromRow).Column, toBox.Table, toBox.Row(toRow).Column) is { } link)
				{
					_selected = link;
					Changed?.Invoke();
				}
			}
			Invalidate();
		}
	}

	/// <summary>A double click on a head asks for the table's alias.</summary>
	protected override void OnMouseDoubleClick(MouseEventArgs e)
	{
		base.OnMouseDoubleClick(e);
		var (box, part, _) = At(Sheet(e.Location));
		if (box is not null && part == Part.Head)
		{
			// The double click's first press began a move. Ending it here keeps the rename from
			// dragging the box.
			_moving = null;
			RenameAsked?.Invoke(box.Table);
		}
	}

	protected override void OnMouseWheel(MouseEventArgs e)
	{
		var box = At(Sheet(e.Location)).Box;
		if (box is not null && box.Rows > box.Shown)
		{
			// A positive delta, the wheel turned away from the user, moves the list up three rows
			// per notch. The scroll stays within 0..Rows-Shown.
			box.First = Math.Clamp(box.First - Math.Sign(e.Delta) * 3, 0, box.Rows - box.Shown);
			Invalidate();
			// Marking the event handled keeps the sheet itself from scrolling as well. Base is
			// skipped here for the same reason.
			if (e is HandledMouseEventArgs handled) handled.Handled = true;
			return;
		}
		base.OnMouseWheel(e);
		Invalidate();
	}

	// Delete is taken as an input key here.
	protected override bool IsInputKey(Keys keyData) => keyData == Keys.Delete || base.IsInputKey(keyData);

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.KeyCode != Keys.Delete) return;
		e.Handled = true;
		switch (_selected)
		{
			case QueryJoin join: Remove(join); break;
			case Box box: Remove(box); break;
		}
	}

	void Remove(Box box)
	{
		_design.Remove(box.Table);
		_boxes.Remove(box);
		_selected = null;
		Extent();
		Changed?.Invoke();
	}

	void Remove(QueryJoin join)
	{
		_design.Joins.Remove(join);
		_selected = null;
		Invalidate();
		Changed?.Invoke();
	}

	ContextMenuStrip JoinMenu(QueryJoin join)
	{
		var menu = new ContextMenuStrip();
		// Disposing the menu is posted rather than done inside its own Closed event, so the menu
		// is not torn down while it is still raising events.
		menu.Closed += (_, _) => Ui.Post(this, menu.Dispose);
		foreach (var kind in _design.JoinKinds)
		{
			// What the word means where it is put: which side every row of is kept.
			var meaning = kind switch
			{
				JoinKind.Left => "Left join: every row of " + join.Left.Alias,
				JoinKind.Right => "Right join: every row of " + join.Right.Alias,
				JoinKind.Full => "Full join: every row of both",
				_ => "Inner join: only rows that have one another"
			};
			menu.Items.Add(new ToolStripMenuItem(meaning, null,
				(_, _) => { _design.SetKind(join, kind); Invalidate(); Changed?.Invoke(); })
			{
				Checked = join.Kind == kind
			});
		}
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add("Remove the join", null, (_, _) => Remove(join));
		return menu;
	}

	// The table, on its head: every column taken into the query at once - or not - and
	// its name in the query, so that two of one are told apart.
	ContextMenuStrip BoxMenu(Box box)
	{
		var menu = new ContextMenuStrip();
		menu.Closed += (_, _) => Ui.Post(this, menu.Dispose);
		menu.Items.Add("Tick every column", null, (_, _) => GiveAll(true));
		menu.Items.Add("Tick none", null, (_, _) => GiveAll(false));
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add("Its name in the query...", null, (_, _) => RenameAsked?.Invoke(box.Table));
		menu.Items.Add("Take it out of the query", null, (_, _) => Remove(box));
		return menu;

		// Ticks every column or none; the "*" and the paths are unticked either way.
		void GiveAll(bool give)
		{
			// Both choices untick the "*" first, so the query lists columns rather than
			// everything.
			_design.Give(box.Table, "*", false);
			foreach (var column in box.Table.Columns)
				_design.Give(box.Table, column, give);
			// Entries come from the box, since the paths are only listed when the design has JSON.
			foreach (var entry in box.Entries.Where(entry => entry.Path is not null))
				_design.Give(box.Table, entry.Column, entry.Path!, false);
			Invalidate();
			Changed?.Invoke();
		}
	}

	/// <summary>The table a drag carries, and where it is in the app.</summary>
	static (TablePath Path, DatabaseView? View)? Carried(IDataObject? data)
	{
		// A table from the session tree.
		if (data?.GetData("Welradex.Remote.DatabaseNode") is DatabaseNode node && node.Table is not null)
			return (node.Path, node.View);

		// Or one taken out of the query's own list.
		if (data?.GetData(DraggedTable) is TableEntry entry)
			return (entry.Path, null);

		return null;
	}

	// Means a drag that will come here - one carrying a table the app knows.
	protected override void OnDragEnter(DragEventArgs drgevent)
	{
		base.OnDragEnter(drgevent);
		// The effect is set on every enter and over, so drags that carry no table show as refused.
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
		if (Carried(drgevent.Data) is var (path, view))
			Dropped?.Invoke(path, view, Sheet(PointToClient(new Point(drgevent.X, drgevent.Y))));
	}

	/// <summary>
	/// Where a row's name is on its box, scrolled into view: the picture's own, so a
	/// drag in it can be made the way one would be made onscreen.
	/// </summary>
	public Point NameAt(string alias, string column, string? path = null)
	{
		// Aliases are compared here with their case, and an alias with no box throws.
		var box = _boxes.First(box => box.Table.Alias == alias);
		var shownAt = box.Entries.IndexOf(new Entry(column, path));
		// The box is scrolled only as far as needed to bring the row into view: at most to the row
		// itself, and at least far enough that it is the last one shown.
		box.First = Math.Clamp(shownAt - box.Shown + 1, 0, Math.Max(0, Math.Min(shownAt, box.Rows - box.Shown)));
		var band = RowBounds(box, shownAt - box.First);
		return Window(new Point(band.Left + Ui.Px(60), band.Top + RowHeight / 2));
	}

	/// <summary>Where a row's tick is on its box, for the same.</summary>
	public Point TickAt(string alias, string column, string? path = null)
	{
		var name = NameAt(alias, column, path);
		// The name point is 60 px into the row, so 46 back lands at 14 px, inside the tick square
		// that spans 8 to 21. A path's square sits 14 further in.
		return new Point(name.X - Ui.Px(46) + (path is null ? 0 : Ui.Px(14)), name.Y);
	}

	/// <summary>Where a box's head is, for the box to be dragged by.</summary>
	public Point HeadAt(string alias)
	{
		var box = _boxes.First(box => box.Table.Alias == alias);
		return Window(new Point(box.At.X + Ui.Px(40), box.At.Y + HeadHeight / 2));
	}

	protected override void Dispose(bool disposing)
	{
		// The bold font is owned here; the base font is not, so it is left alone.
		if (disposing) _bold.Dispose();
		base.Dispose(disposing);
	}
}
