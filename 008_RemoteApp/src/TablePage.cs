namespace Remote.App;

using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using Remote.Database;
using Remote.Ssh;

/// <summary>
/// A table, shown as a grid: rows are read a page at a time (100, 500, 1,000 or 5,000), a filter narrows
/// them on the server, and a live view shows the newest rows, read again every few seconds.  Changes -
/// edits, deleted rows, new rows - are kept here, marked, and written back only when Apply is clicked,
/// all together in one transaction.  A view is shown, not changed.
/// </summary>
internal sealed partial class TablePage : DatabasePage
{
  // How many rows to read at a time, offered in the foot of the page.
  public static readonly int[] Sizes = [ 100, 500, 1000, 5000 ];

  // How many of the table's newest rows the live view can show.
  public static readonly int[] LiveSizes = [ 25, 50, 100, 250, 500, 1000 ];

  // How many seconds the live view waits between two reads of the table.
  public static readonly int[] LiveSeconds = [ 2, 5, 10, 30, 60 ];

  // The grid, and the tool row above it.
  private readonly EditGrid _grid = new();
  private readonly ToolRow _bar = new();

  // The foot, and the buttons of the tool row.
  private readonly Panel _foot = new();
  private readonly Button _refresh = new() { Enabled = false };
  private readonly Button _add = new() { Visible = false };
  private readonly Button _remove = new() { Visible = false };
  private readonly Button _apply = new() { Visible = false };
  private readonly Button _discard = new() { Visible = false };
  private readonly Button _design = new();

  // The filter: a WHERE clause the server carries out; Enter in it applies it.
  private readonly TextBox _filter = new();

  // The page buttons.
  private readonly Button _first = Small("<<", 12);
  private readonly Button _previous = Small("<", 46);
  private readonly Button _next = Small(">", 96);
  private readonly Button _last = Small(">>", 130);

  // The page number, typed in: Enter turns to it.
  private readonly TextBox _number = new() { Location = new Point(Ui.Px(178), Ui.Px(4)), Width = Ui.Px(78) };
  private readonly Label _of = FootLabel("", 260);

  // Rows a read: 100 by default.
  private readonly ComboBox _size = FootChoice(314, 110);

  private readonly Label _says = new() { AutoSize = true, Left = Ui.Px(352), Top = Ui.Px(7) };
  private readonly ToolTip _tips = new();

  // NULLs are italic, changed values bold, put-down rows struck through.
  private readonly Font _italic;
  private readonly Font _bold;
  private readonly Font _struck;

  // The table shown, and whether it is a view.
  private readonly TablePath _table;
  private readonly bool _isView;
  private TableDefinition? _shape;
  private List<object?[]> _rows = [];
  private readonly Dictionary<int, Dictionary<int, object?>> _changed = [];
  private readonly HashSet<int> _deleted = [];
  private readonly List<Dictionary<int, object?>> _added = [];

  // The page shown (from 0), at how many rows to a page.
  private int _page;
  private int _rowsAPage = Sizes[0];

  // Every count is stamped, so that only the latest one is taken.
  private int _countStamp;

  // The rows under the filter, counted apart from the read; null until the count comes back.
  private long? _total;

  // The WHERE clause the rows are read by, "" for none; and the one a count is running for, or null.
  private string _where = "";
  private string? _counting;

  // Whether a read or a write is running: the foot's buttons wait for it.
  private bool _busy;

  // Set while the foot's controls are filled in by the page itself, rather than by the user.
  private bool _filling;

  // The cell being edited, so that its editor is shown in place of the value in it, while it is.
  private (int Row, int Column)? _editing;

  // What happened, and what went wrong, for the foot to say.
  private string _note = "";
  private string _trouble = "";

  // The foot's live bar, shown in place of the page buttons while the live view runs: the check that
  // turns it on, how many of the newest rows it shows, the column that tells which are newest, and how
  // often they are read.
  private readonly CheckBox _showLive = new() { Text = "Live", AutoSize = true, Left = Ui.Px(268), Top = Ui.Px(7) };
  private readonly Label _liveLast = FootLabel("last", 304);
  private readonly Label _liveByLabel = FootLabel("that are the most", 430);
  private readonly Label _liveEveryLabel = FootLabel("and read", 652);
  private readonly ComboBox _liveSize = FootChoice(348, 78);
  private readonly ComboBox _liveBy = FootChoice(514, 130);
  private readonly ComboBox _liveEvery = FootChoice(700, 66);
  private readonly System.Windows.Forms.Timer _liveTimer = new();

  // The rows a live read brought in that were not there before, found by their key: shown with a faint
  // background.
  private readonly HashSet<int> _fresh = [];

  // Whether the live view is running, the column whose newest values it shows, how many rows it shows,
  // how many the last read found new, and when it last read.
  private bool _live;
  private string _liveColumn = "";
  private int _liveRows = LiveSizes[1];
  private int _liveCame;
  private DateTime? _liveRead;

  // The SQL dialect of the connection.
  private SqlDialect Dialect => View.Dialect;

  // The buttons that open the filter and sort grids, and the column menu.
  private readonly CheckBox _showFilter = new() { Text = "Filter", Appearance = Appearance.Button, Bounds = new Rectangle(Ui.Px(352), Ui.Px(22), Ui.Px(64), Ui.Px(24)) };
  private readonly CheckBox _showSort = new() { Text = "Sort", Appearance = Appearance.Button, Bounds = new Rectangle(Ui.Px(424), Ui.Px(22), Ui.Px(54), Ui.Px(24)) };
  private readonly Button _columns = new() { Text = "Columns",Bounds = new Rectangle(Ui.Px(484), Ui.Px(22), Ui.Px(68), Ui.Px(24))};
  private readonly Panel _filterPanel = new();
  private readonly Panel _sortPanel = new();

  private DataGridView _conditions = null!, _orders = null!;
  private readonly ContextMenuStrip _columnsMenu = new();

  // The columns the rows are ordered by, and which way.
  private readonly List<(string Column, bool Descending)> _order = [];

  public TablePage(DatabaseView view, AppServices services, TablePath table, bool isView) : base(view, services, table.Database)
  {
    _table = table;
    _isView = isView;
    _italic = new Font(Ui.BaseFont, FontStyle.Italic);
    _bold = new Font(Ui.BaseFont, FontStyle.Bold);
    _struck = new Font(Ui.BaseFont, FontStyle.Strikeout);

    // The tools: reading again and the design; the changes; the filter typed as a WHERE clause; the filter and sort
    // grids and the columns shown.
    ToolRow.Fit(_refresh, "Refresh", ToolIcon.Refresh);
    ToolRow.Fit(_design, "Design", ToolIcon.Design);
    ToolRow.Fit(_add, "New row", ToolIcon.Add);
    ToolRow.Fit(_remove, "Delete rows", ToolIcon.Remove);
    ToolRow.Fit(_apply, "Apply", ToolIcon.Apply);
    ToolRow.Fit(_discard, "Discard", ToolIcon.Discard);
    ToolRow.Fit(_showFilter, "Filter", ToolIcon.Filter);
    ToolRow.Fit(_showSort, "Sort", ToolIcon.Sort);
    ToolRow.Fit(_columns, "Columns", ToolIcon.Columns);
    _filter.PlaceholderText = "WHERE ...  (Enter applies it)";
    _bar.Add(_refresh, _design);
    _bar.Gap();
    _bar.Add(_add, _remove, _apply, _discard);
    _bar.Gap();
    _bar.Add(_showFilter, _showSort, _columns, _filter);
    _bar.Stretched = _filter;
    _bar.Show(_design, !isView);

    // The foot: the pages, how many rows a page holds, the live view's check, and what the page says.
    _size.Items.AddRange(Sizes.Select(size => (object) $"{size:N0} rows").ToArray());
    _foot.Dock = DockStyle.Bottom;
    _foot.Height = Ui.Px(30);
    _foot.Controls.AddRange(new Control[] { _first, _previous, _next, _last, _number, _of, _size, _showLive, _says });

    _grid.Dock = DockStyle.Fill;
    _grid.VirtualMode = true;
    _grid.AllowUserToAddRows = _grid.AllowUserToDeleteRows = _grid.AllowUserToResizeRows = false;
    _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
    _grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
    _grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
    _grid.BorderStyle = BorderStyle.None;
    _grid.BackgroundColor = SystemColors.Window;
    _grid.GridColor = Ui.Border;
    _grid.RowHeadersWidth = Ui.Px(28);
    _grid.RowTemplate.Height = Ui.Px(22);
    _grid.Source = ValueAt;
    _grid.ContextMenuStrip = Menu();
    _grid.CellValueNeeded += ValueNeeded;
    _grid.CellValuePushed += ValuePushed;
    _grid.CellFormatting += Format;
    _grid.RowPostPaint += MarkRow;
    _grid.CellBeginEdit += BeginEdit;
    _grid.CellValidating += ValidateCell;
    _grid.CellEndEdit += EditEnded;
    _grid.CellClick += CellClicked;
    _grid.CurrentCellDirtyStateChanged += DirtyChanged;
    _grid.ColumnHeaderMouseClick += HeaderClicked;
    _grid.DataError += IgnoreDataError;
    TypeToFind.Attach(_grid);

    _design.Click += DesignClicked;
    _refresh.Click += RefreshClicked;
    _add.Click += AddClicked;
    _remove.Click += RemoveClicked;
    _apply.Click += ApplyClicked;
    _discard.Click += DiscardClicked;
    _first.Click += FirstClicked;
    _previous.Click += PreviousClicked;
    _next.Click += NextClicked;
    _last.Click += LastClicked;
    _number.KeyDown += NumberKeyDown;
    _filter.KeyDown += FilterKeyDown;
    _size.SelectedIndexChanged += SizeChosen;

    _liveTimer.Interval = LiveSeconds[1] * 1000;
    BuildLive();
    BuildSettings();
    _filterPanel.Dock = _sortPanel.Dock = DockStyle.Top;
    _filterPanel.Height = _sortPanel.Height = Ui.Px(130);
    _filterPanel.Visible = _sortPanel.Visible = false;
    Controls.AddRange(new Control[] { _grid, _filterPanel, _sortPanel, _foot, _bar });
    Stack();

    _tips.SetToolTip(_refresh, "Reads the table again, its columns as well as its rows (F5)");
    _tips.SetToolTip(_design, "Opens the design of the table");
    _tips.SetToolTip(_apply, "Writes the changes to the table, all of them or none (Ctrl+S)");
    _tips.SetToolTip(_discard, "Throws the changes away, unwritten");
    _tips.SetToolTip(_filter, "A WHERE clause the server carries out: only the rows that pass it are read");

    Tell();
    Say(view.IsConnected ? "" : "Not connected.");
  }

  /// <summary>A small page button in the foot.</summary>
  private static Button Small(string text, int left) => new()
  {
    Text = text,
    Location = new Point(Ui.Px(left), Ui.Px(3)),
    Size = new Size(Ui.Px(30), Ui.Px(24))
  };

  /// <summary>The table this page shows.</summary>
  public TablePath Table => _table;

  /// <summary>True while a read is going on: the foot's buttons do nothing until it returns.</summary>
  public override bool Working => _busy;

  /// <summary>What unapplied changes would be lost, or null for none.</summary>
  public override string? WouldLose =>
    Pending <= 0 ? null : $"{Pending:N0} change{(Pending == 1 ? "" : "s")} to {_table.Name} that {(Pending == 1 ? "is" : "are")} not applied";

  /// <summary>
  /// The changes that Apply would write: edited cells, rows put down, and new rows - with nothing in
  /// it once they have all been applied or left behind.
  /// </summary>
  public int Pending => _changed.Where(row => !_deleted.Contains(row.Key)).Sum(row => row.Value.Count) + _deleted.Count + _added.Count;

  /// <summary>The last page, from 0 - null while the rows are not counted.</summary>
  private int? LastPage => _total is long total ? (int) Math.Max(0, (total - 1) / _rowsAPage) : null;

  /// <summary>True when the table may be written to at all - one that is not a view and whose shape has been read.</summary>
  private bool CanEdit => !_isView && _shape is not null;

  /// <summary>The table's column names, in their order.</summary>
  public IReadOnlyList<string> Columns => [.. (_shape?.Columns ?? Array.Empty<ColumnDefinition>()).Select(column => column.Name)];

  /// <summary>The showing, row after row: edits included, added ones last.</summary>
  public IReadOnlyList<object?[]> Rows => [.. Enumerable.Range(0, _rows.Count + _added.Count).Select(row => Enumerable.Range(0, _shape?.Columns.Count ?? 0).Select(column => ValueAt(row, column)).ToArray())];

  /// <summary>The page shown, from 1 - the number the foot's own box shows.</summary>
  public int PageNumber => _page + 1;

  /// <summary>The rows counted under the filter, or null while there is no count.</summary>
  public long? Total => _total;

  /// <summary>What the foot is saying now.</summary>
  public string Says => _says.Text;

  /// <summary>Reads the table's rows - the page, at the size it was asked for.</summary>
  public Task Read() => ReadAsync();

  /// <summary>Reads the table again, its shape as well as its rows.</summary>
  public Task Reshaped() => ReadAsync(again: true);

  /// <summary>Turns to a page, from 1.</summary>
  public Task Go(int page) => GoAsync(page - 1);

  /// <summary>Applies a filter at once, as the foot's box does when Enter is pressed in it.</summary>
  public Task Filter(string where) => FilterAsync(where);

  /// <summary>Sorts by a column, as a click on its header does.</summary>
  public Task Sort(string column) => SortAsync(column);

  /// <summary>Changes how many rows are read at a time, as a size offered in the foot's box does.</summary>
  public Task RowsAPage(int rows) => ResizeAsync(rows);

  /// <summary>Writes the changes back, in one transaction - true when they were written.</summary>
  public Task<bool> Apply() => ApplyAsync();

  /// <summary>The control a cell is edited with, by name - "none" when the cell is not being edited.</summary>
  public string EditorOf(int row, string column)
  {
    int index = Index(column);
    _grid.CurrentCell = _grid[index, row];
    if (!_grid.BeginEdit(true))
      return _grid.CurrentCell is DataGridViewCheckBoxCell ? "tick" : "none";
    string name = _grid.EditingControl?.GetType().Name
                  ?? (_grid.CurrentCell is DataGridViewCheckBoxCell ? "tick" : "none");
    _grid.CancelEdit();
    _grid.EndEdit();
    return name;
  }

  /// <summary>The text a cell shows, as the grid paints it.</summary>
  public string ShownAt(int row, string column) => Convert.ToString(_grid[Index(column), row].FormattedValue, CultureInfo.InvariantCulture) ?? "";

  /// <summary>Writes a cell's text into it, converting exactly as a typed value is; false when it cannot.</summary>
  public bool Type(int row, string column, string text)
  {
    if (!CanEdit)
      return false;

    int index = Index(column);

    try
    {
      Set(row, index, Typed(text, _shape!.Columns[index]));
      return true;
    }
    catch (FormatException fault)
    {
      Say(fault.Message, true);
      return false;
    }
  }

  /// <summary>Sets a cell to NULL, as "set to NULL" does.</summary>
  public void SetNull(int row, string column) => Set(row, Index(column), null);

  /// <summary>Adds a new row at the end of the grid, as New row does; returns its index.</summary>
  public int NewRow()
  {
    AddRow();
    return _rows.Count + _added.Count - 1;
  }

  /// <summary>Puts a row down (or takes it back), as deleting it on screen does.</summary>
  public void MarkDeleted(int row)
  {
    _grid.ClearSelection();
    _grid.CurrentCell = _grid[0, row];
    DeleteRows();
  }

  /// <summary>Throws away the changes without writing them, as Discard does.</summary>
  public void Forget() => Discard();

  /// <summary>The position of a column, by name.</summary>
  private int Index(string column) => Enumerable.Range(0, _shape?.Columns.Count ?? 0).First(i => _shape!.Columns[i].Name.Equals(column, StringComparison.OrdinalIgnoreCase));

  /// <summary>Reads the table the first time it is seen - once the connection is up.</summary>
  public override void Connected() { if (_shape is null && !_busy) ReadAsync(); }

  /// <summary>
  /// Reads the page of the table it is on, at the size asked for, with the filter and the order - or
  /// the live view's newest rows.  Changes not applied are dropped.
  /// </summary>
  private async Task ReadAsync(bool again = false)
  {
    if (_busy || !View.IsConnected)
      return;

    _trouble = "";
    Busy(true);
    Say("Reading...", false);

    try
    {
      if (_shape is null || again)
      {
        // A table that has no columns is not there.
        TableDefinition shape = await View.ShapeAsync(_table, again);

        if (shape.Columns.Count == 0)
          throw new DatabaseException($"{_table.Name} is not there (any more), or has no columns.");

        Shape(shape);
      }

      string sql = _live
        ? LiveSql()
        : TableEdit.PageSql(Dialect, _table, _shape, _where, _order, _rowsAPage, (long) _page * _rowsAPage);

      List<object?[]> rows = await View.DataAsync(Database,
        connection => DatabaseConnector.RowsAsync(connection, sql, CancellationToken.None));

      // A page cannot stay past the last: the filter or an edit may have emptied the page shown.
      if (rows.Count == 0 && _page > 0 && !_live)
      {
        // The count is awaited here, unlike below, because the page to fall back to depends on
        // LastPage.
        await CountAsync();
        // With no count, LastPage is null and the page falls to 0. Otherwise it falls to the page
        // before, or to the last page if that is lower.
        _page = Math.Min(_page - 1, LastPage ?? 0);
        sql = TableEdit.PageSql(Dialect, _table, _shape, _where, _order, _rowsAPage, (long) _page * _rowsAPage);

        rows = await View.DataAsync(Database,
          connection => DatabaseConnector.RowsAsync(connection, sql, CancellationToken.None));
      }

      // Changes kept for the rows read before are dropped.
      Forgotten();

      _rows = rows;
      // Emptying the grid first makes it drop every row it had and ask each cell's value again,
      // even when the new read has as many rows as the old one.
      _grid.RowCount = 0;
      // The grid is virtual: it holds no values, and each cell is asked of Cell through
      // ValueNeeded.
      _grid.RowCount = rows.Count;
      _note = _trouble = "";

      // Nothing stays fresh from an earlier read.
      _fresh.Clear();
      _liveRead = _live ? DateTime.Now : null;
      _liveCame = 0;

      // A count the rows read disagree with is out of date.
      if (!_live && _total is long over && rows.Count != Math.Clamp(over - (long) _page * _rowsAPage, 0, _rowsAPage))
        _total = null;
      Tell();

      // The rows are counted apart, unless a count under this filter is running already.
      if (!_live && _total is null && _counting != _where)
        _ = CountAsync();
    }
    catch (Exception fault) when (fault is DatabaseException or IOException or SshException or InvalidOperationException or OperationCanceledException)
    {
      _trouble = fault.Message + (fault is DatabaseException code && code.Code is { Length: > 0 }
        ? "  (" + code.Code + ")" : "");

      // Not a failure the user pressed for: said to the screen, not shown as a message box.
      await View.FailedAsync(fault, dialog: false);
    }
    finally
    {
      Busy(false);
    }
  }

  /// <summary>Counts the rows under the filter, apart from the read; only the latest count is taken.</summary>
  private async Task CountAsync()
  {
    // Each count takes a new stamp. A count that finishes after a newer one has started is thrown
    // away, so a slow count under an old filter cannot set the total.
    int stamp = ++_countStamp;
    string where = _where;
    // This is set before the await, so that a read starting meanwhile sees the count already
    // running.
    _counting = where;

    try
    {
      List<object?[]> totals = await View.CountAsync(Database, TableEdit.CountSql(Dialect, _table, where));

      // The count's first cell may come back as any numeric type, or as NULL. A NULL leaves the
      // total as it was.
      if (stamp == _countStamp && totals is { Count: >= 1 } && totals[0] is { Length: >= 1 } one && one[0] is not null)
      {
        _total = Convert.ToInt64(one[0], CultureInfo.InvariantCulture);
        Tell();
      }
    }
    catch (Exception fault) when (fault is DatabaseException or IOException or SshException or InvalidOperationException or FormatException or InvalidCastException or OverflowException)
    {
      // A count that fails leaves the foot without a total.
    }
    finally
    {
      // Only the latest count clears the mark. An older one finishing late must not clear the mark
      // of a count that is still running.
      if (stamp == _countStamp)
        _counting = null;
    }
  }

  /// <summary>Builds the columns from a shape read of the table.</summary>
  private void Shape(TableDefinition shape)
  {
    _shape = shape;
    _grid.RowCount = 0;
    _grid.Columns.Clear();

    foreach (ColumnDefinition column in shape.Columns)
      _grid.Columns.Add(EditGrid.For(column));

    _grid.ReadOnly = _isView;
    LiveFor(shape);

    // A column from an older shape is no longer in the table: its order is taken back.
    _order.RemoveAll(order => !shape.Columns.Any(column => column.Name == order.Column));
    SettingsFor(shape);
    ListOrder();

    // A view is shown: nothing in it to change, so nothing to change it with.
    foreach (Button button in new[] { _add, _remove, _apply, _discard })
      _bar.Show(button, !_isView);

    Glyph();
  }

  /// <summary>
  /// Shows the sort glyph on the column the rows are ordered by first - in the live view, the live
  /// column, descending.
  /// </summary>
  private void Glyph()
  {
    (string Column, bool Descending)? sorted = _live ? (_liveColumn, true) : _order is { Count: >= 1 } order ? order[0] : default((string, bool)?);

    foreach (DataGridViewColumn column in _grid.Columns)
    {
      SortOrder direction = sorted is { } pinned && EditGrid.Of(column)?.Name == pinned.Column
        ? (pinned.Descending ? SortOrder.Descending : SortOrder.Ascending)
        : SortOrder.None;

      column.HeaderCell.SortGlyphDirection = direction;
    }
  }

  /// <summary>
  /// True when leaving the rows shown would lose nothing, or the user has agreed to lose the changes
  /// not applied.  An edit still in its cell is taken first.
  /// </summary>
  private bool MayLeave()
  {
    if (!_grid.EndEdit())
      return false;

    return Pending == 0 || Dialogs.Confirm(this,
      $"{WouldLose}. Go on without {(Pending == 1 ? "it" : "them")}?", true);
  }

  /// <summary>Turns to a page - the one asked for, kept on the table's real pages.</summary>
  private async Task GoAsync(int page)
  {
    // With no count, the upper bound is int.MaxValue divided by the largest size, so that the page
    // times any page size stays within an int.
    page = Math.Clamp(page, 0, LastPage ?? int.MaxValue / Sizes[^1]);

    // Tell is called even when nothing is done, so that the number box goes back to the page
    // actually shown after a page number is typed.
    if (_busy || _live || page == _page || !MayLeave())
    {
      Tell();
      return;
    }

    _page = page;
    await ReadAsync();
  }

  /// <summary>Applies a filter: a WHERE clause the server carries out, from the first page, counted afresh.</summary>
  private async Task FilterAsync(string where)
  {
    if (_busy || !MayLeave())
      return;

    _where = where.Trim();
    _filter.Text = _where;
    // The total is dropped as well, because the count under the old filter says nothing of the new
    // one.
    _page = 0;
    _total = null;
    await ReadAsync();
  }

  /// <summary>
  /// Sorts by a column: the first click ascending, the second descending, the third back to no order.
  /// The live view stops.
  /// </summary>
  private async Task SortAsync(string column)
  {
    if (_busy || !MayLeave())
      return;

    if (_live)
      Live(false);

    (string Column, bool Descending)? next = _order is [var taken] && taken.Column == column
        ? taken.Descending ? default((string, bool)?) : (column, true)
        : (column, false);

    _order.Clear();
    if (next is { } given)
      _order.Add(given);
    ListOrder();

    // The total is kept: a new order changes which rows are on a page, not how many pass the
    // filter.
    _page = 0;
    Glyph();
    await ReadAsync();
  }

  /// <summary>Changes how many rows a read brings in, keeping the filter and the order.</summary>
  private async Task ResizeAsync(int rows)
  {
    if (_busy || !MayLeave())
    {
      Tell();
      return;
    }

    // The rows at the top of the page stay on the page shown.
    _page = (int) ((long) _page * _rowsAPage / rows);
    _rowsAPage = rows;
    await ReadAsync();
  }

  /// <summary>Reads the table again, shape and rows, counted afresh.</summary>
  private async Task RefreshAsync()
  {
    if (!_busy && MayLeave())
    {
      _total = null;
      await ReadAsync(again: true);
    }
  }

  /// <summary>The value a cell shows: the changed one where there is a change, the one read where not.</summary>
  private object? ValueAt(int row, int column)
  {
    if (row < 0 || column < 0)
      return null;

    // A row past the rows read is a new row, held in _added. A column that has not been given a
    // value there reads as null.
    if (row >= _rows.Count)
      return row - _rows.Count < _added.Count && _added[row - _rows.Count].TryGetValue(column, out object? value) ? value : null;

    return _changed.TryGetValue(row, out Dictionary<int, object?>? edited) && edited.TryGetValue(column, out object? newer)
      ? newer
      : column < _rows[row].Length ? _rows[row][column] : null;
  }

  /// <summary>True when a row has a value for the column - a row read always has, a new row only once one is given.</summary>
  private bool Given(int row, int column) =>
    row < _rows.Count || (row - _rows.Count < _added.Count && _added[row - _rows.Count].ContainsKey(column));

  /// <summary>Supplies a cell its value: what it is, as the grid shows it - or, being edited, its text.</summary>
  private object? Cell(int row, int column)
  {
    if (_shape is null || row < 0 || row >= _rows.Count + _added.Count || column < 0 || column >= _shape.Columns.Count)
      return null;

    ColumnDefinition definition = _shape.Columns[column];
    object? value = ValueAt(row, column);

    // A bit is shown as a check box: an indeterminate one for NULL, where NULL is allowed.
    if (definition.Kind == ColumnKind.Boolean)
    {
      bool? truth = TableEdit.Truth(value);
      // A nullable bit gets three states, with Indeterminate for NULL. A bit that may not be NULL
      // shows a NULL as unchecked.
      return definition.Nullable
        ? truth.HasValue ? truth.Value ? CheckState.Checked : CheckState.Unchecked : CheckState.Indeterminate
        : truth ?? false;
    }

    // The cell being edited is shown as the text it holds, not as the value is shown, so that the
    // editor starts from what can be typed back in.
    return _editing is { } editing && editing.Row == row && editing.Column == column
      ? value is not null ? Written(value) : ""
      : Given(row, column)
        ? DatabaseView.Shown(value)
        : definition.AutoIncrement ? "(numbered)" : "(default)";
  }

  /// <summary>A value as text: a string as it is, anything else as it is shown.</summary>
  private static string Written(object value) => value as string ?? DatabaseView.Shown(value);

  /// <summary>A row that is changed, that is new, and that is put down is told apart.</summary>
  private void Format(object? sender, DataGridViewCellFormattingEventArgs e)
  {
    if (_shape is null || e.RowIndex < 0 || e.ColumnIndex < 0 || e.CellStyle is not { } style)
      return;

    (int row, int column) = (e.RowIndex, e.ColumnIndex);

    // What a live read brought in is shown faintly, so that the eye lands on what changed between two reads.
    if (_fresh.Contains(row) && row < _rows.Count)
      style.BackColor = FreshColor;

    if (_deleted.Contains(row))
    {
      style.Font = _struck;
      style.ForeColor = Ui.Muted;
    }
    else if (row >= _rows.Count)
    {
      style.ForeColor = Given(row, column) && ValueAt(row, column) is not null ? Ui.Good : Ui.Muted;
      style.Font = Given(row, column) && ValueAt(row, column) is not null ? Ui.BaseFont : _italic;
    }
    else if (_changed.TryGetValue(row, out Dictionary<int, object?>? edited) && edited.ContainsKey(column))
    {
      style.Font = ValueAt(row, column) is null ? _italic : _bold;
      style.ForeColor = Ui.Accent;
    }
    else if (ValueAt(row, column) is null)
    {
      style.ForeColor = Ui.Muted;
      style.Font = _italic;
    }
  }

  /// <summary>
  /// A marker in the row headers: "-" on a row that is put down, "*" on one with an unapplied change,
  /// "+" on a new one.
  /// </summary>
  private void MarkRow(object? sender, DataGridViewRowPostPaintEventArgs e)
  {
    // A new row is marked with + while it is new; once it is applied it is a row of the table, shown
    // as any other.
    string mark = e.RowIndex >= _rows.Count
      ? "+"
      : _deleted.Contains(e.RowIndex) ? "-"
      : _changed.ContainsKey(e.RowIndex) ? "*" : "";

    if (mark.Length > 0)
    {
      TextRenderer.DrawText(e.Graphics, mark, _bold,
        new Rectangle(e.RowBounds.Left, e.RowBounds.Top, _grid.RowHeadersWidth - Ui.Px(4), e.RowBounds.Height),
        mark == "-" ? Ui.Bad : mark == "+" ? Ui.Good : Ui.Accent,
        TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
    }
  }

  /// <summary>A put down row, a view, or a page while it reads is not edited.</summary>
  private void BeginEdit(object? sender, DataGridViewCellCancelEventArgs e)
  {
    if (_busy || !CanEdit || _deleted.Contains(e.RowIndex))
    {
      e.Cancel = true;
      return;
    }

    // A value with lines in it, or far past what a cell is meant for, is edited in a window of its own.
    if (ValueAt(e.RowIndex, e.ColumnIndex) is string text && (text.Contains('\n') || text.Contains('\r') || text.Length > 2000))
    {
      e.Cancel = true;
      (int row, int column) = (e.RowIndex, e.ColumnIndex);
      Ui.Post(this, () => EditAsText(row, column));
      return;
    }

    _editing = (e.RowIndex, e.ColumnIndex);
  }

  /// <summary>A value a column cannot take - letters in a number column - is refused in the cell, rather than failing at the write.</summary>
  private void ValidateCell(object? sender, DataGridViewCellValidatingEventArgs e)
  {
    // Check boxes are skipped: their state is a CheckState or bool, not text to parse. A cell that
    // has not been changed is not validated either, so an untouched bad value does not lock the
    // user in.
    if (_shape is null || !_grid.IsCurrentCellDirty || _grid.Columns[e.ColumnIndex] is DataGridViewCheckBoxColumn)
    {
      return;
    }

    try
    {
      // Typed is called only to see whether it throws; the value itself is set later, in Pushed.
      Typed(Convert.ToString(e.FormattedValue, CultureInfo.InvariantCulture) ?? "", _shape.Columns[e.ColumnIndex]);
    }
    catch (FormatException fault)
    {
      e.Cancel = true;
      Say(fault.Message + "  (Esc leaves the cell as it was.)", true);
    }
  }

  /// <summary>A cell's typed text, as the column takes it - or throws naming what is wrong with it.</summary>
  private static object? Typed(string text, ColumnDefinition column)
  {
    // Blank text is NULL only for columns that are not text. For text columns, an empty or blank
    // string is a value in its own right.
    if (text.Trim().Length == 0 && column.Kind is not (ColumnKind.Text or ColumnKind.Char or ColumnKind.LongText or ColumnKind.Json))
    {
      if (!column.Nullable)
        throw new FormatException($"{column.Name} takes no NULL: it cannot be left empty.");

      return null;
    }

    return TableEdit.Parse(text, column);
  }

  /// <summary>
  /// A value pushed into a cell by editing - a check box's state or a typed-in value; anything that
  /// does not convert is refused there (see ValidateCell).
  /// </summary>
  private void Pushed(int row, int column, object? value)
  {
    if (_shape is null || column >= _shape.Columns.Count || !CanEdit)
      return;

    try
    {
      // A check box sends its state: Indeterminate writes NULL and Checked writes true. A plain
      // bool is taken as it is, and anything else goes through Typed like typed text.
      Set(row, column, value is CheckState state
        ? state == CheckState.Indeterminate ? null : state == CheckState.Checked
        : value is bool boolean ? boolean
        : Typed(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "", _shape.Columns[column]));
    }
    catch (FormatException fault)
    {
      Say(fault.Message, true);
    }
  }

  /// <summary>A value put into a cell: into the new row, or over the value read.</summary>
  private void Set(int row, int column, object? value)
  {
    if (_shape is null || row < 0 || row >= _rows.Count + _added.Count)
      return;

    if (row >= _rows.Count)
    {
      _added[row - _rows.Count][column] = value;
    }
    else
    {
      // A value put back as it was leaves nothing changed: an empty change would later apply as an
      // update that changes nothing.
      if (TableEdit.Same(Dialect, _shape.Columns[column], column < _rows[row].Length ? _rows[row][column] : null, value))
      {
        // The row's entry is removed once it holds no columns, so that Pending and the row marker
        // both stop counting it.
        if (_changed.TryGetValue(row, out Dictionary<int, object?>? held) && held.Remove(column) && held.Count == 0)
          _changed.Remove(row);
      }
      else
      {
        if (!_changed.TryGetValue(row, out Dictionary<int, object?>? edited))
          _changed[row] = edited = new Dictionary<int, object?>();

        edited[column] = value;
      }
    }

    _note = _trouble = "";
    _grid.InvalidateRow(row);
    Tell();
  }

  /// <summary>The cells a command acts on: the selected ones, or the current one.</summary>
  private List<(int Row, int Column)> Chosen()
  {
    List<(int Row, int Column)> chosen = _grid.SelectedCells.Cast<DataGridViewCell>()
      .Select(cell => (cell.RowIndex, cell.ColumnIndex)).ToList();

    if (chosen.Count == 0 && _grid.CurrentCellAddress is { X: >= 0, Y: >= 0 } position)
      chosen.Add((position.Y, position.X));

    return chosen;
  }
  /// <summary>Leaves an edited cell's editing, so that the value in it is what is asked about.</summary>
  private void StopEditing()
  {
    if (_grid.IsCurrentCellInEditMode)
    {
      // The edit is cancelled rather than committed: the command that follows replaces the cell's
      // value, and committing first would push the half-typed text.
      _grid.CancelEdit();
      _grid.EndEdit();
    }
  }

  /// <summary>NULL into every selected cell that may hold it.</summary>
  private void SetNull()
  {
    if (!CanEdit || _busy)  return;

    StopEditing();
    string refused = "";

    foreach ((int row, int column) in Chosen().Where(cell => !_deleted.Contains(cell.Row)))
    {
      // A NULL that is refused does not stop the rest. Only the name of the last column refused is
      // told.
      if (_shape!.Columns[column].Nullable)
        Set(row, column, null);
      else
        refused = _shape.Columns[column].Name;
    }

    if (refused.Length > 0)
      Say(refused + " takes no NULL.", true);
  }

  /// <summary>The value in a cell in a window of its own, to read or retype as a whole.</summary>
  private void EditAsText(int row, int column)
  {
    if (_shape is null || row >= _rows.Count + _added.Count)
      return;

    ColumnDefinition definition = _shape.Columns[column];
    object? value = ValueAt(row, column);
    bool bytes = definition.Kind is ColumnKind.Binary or ColumnKind.VarBinary or ColumnKind.Blob;

    // Bytes are shown as hexadecimal text, read only; a text with its line breaks as they are. An
    // empty text is NULL only where the value was NULL.
    string shown = value is not null ? bytes && value is byte[] binary
      ? "0x" + Convert.ToHexString(binary)
      : Written(value) : "";

    using TextValueDialog editor = new($"{_table.Name}.{definition.Name}", shown,
      !CanEdit || _deleted.Contains(row) || bytes);

    if (editor.ShowDialog(this) == DialogResult.OK)
    {
      try
      {
        // The text comes back with CRLF endings when the shown text had them, or had no line
        // breaks at all; otherwise with bare LF endings as it had.
        string text = editor.Value(shown.Contains("\r\n", StringComparison.Ordinal) || !shown.Contains('\n'));

        // Clearing a value that was NULL keeps it NULL, and saying OK unchanged does not turn it
        // into an empty string. For a value that was not NULL, empty text goes through Typed.
        Set(row, column, text.Length == 0 && value is null ? null : Typed(text, definition));
      }
      catch (FormatException fault)
      {
        Say(fault.Message, true);
      }
    }
  }

  /// <summary>Pastes the clipboard's text into the current cell.</summary>
  private void Paste()
  {
    if (!CanEdit || _busy || _grid.CurrentCellAddress is not { X: >= 0, Y: >= 0 } position || _deleted.Contains(position.Y)
        || _grid.Columns[position.X] is { ReadOnly: true })
    {
      return;
    }

    try
    {
      if (Clipboard.ContainsText())
      {
        StopEditing();
        Set(position.Y, position.X, Typed(Clipboard.GetText(), _shape!.Columns[position.X]));
      }
    }
    catch (FormatException fault)
    {
      Say(fault.Message, true);
    }
    catch (ExternalException)
    {
      // The clipboard could not be read just now (held by another programme) - nothing to paste.
    }
  }

  /// <summary>A value taken from a file: binary columns in their bytes, the others as its text.</summary>
  private void LoadBytes()
  {
    if (!CanEdit || _grid.CurrentCellAddress is not { X: >= 0, Y: >= 0 } position || _deleted.Contains(position.Y))
      return;

    using OpenFileDialog dialog = new() { Title = $"A file for {_shape!.Columns[position.X].Name}" };
    if (dialog.ShowDialog(this) != DialogResult.OK)
      return;

    try
    {
      byte[] bytes = File.ReadAllBytes(dialog.FileName);
      bool binary = _shape.Columns[position.X].Kind is ColumnKind.Binary or ColumnKind.VarBinary or ColumnKind.Blob;
      // A column that is not binary gets the file's contents as text, read again from the file and
      // decoded by File.ReadAllText.
      Set(position.Y, position.X, binary ? bytes : File.ReadAllText(dialog.FileName));
    }
    catch (Exception fault) when (fault is IOException or UnauthorizedAccessException)
    {
      Say(fault.Message, true);
    }
  }

  /// <summary>A value saved to a file, as what it is: bytes raw, anything else as text.</summary>
  private void SaveValue()
  {
    if (_grid.CurrentCellAddress is not { X: >= 0, Y: >= 0 } position || ValueAt(position.Y, position.X) is not { } value)
      return;

    using SaveFileDialog dialog = new()
    {
      Title = $"Save what is in {_shape!.Columns[position.X].Name}",
      FileName = _shape.Columns[position.X].Name + (value is byte[] ? ".bin" : ".txt")
    };

    if (dialog.ShowDialog(this) != DialogResult.OK)
      return;

    try
    {
      if (value is byte[] bytes)
        File.WriteAllBytes(dialog.FileName, bytes);
      else
        File.WriteAllText(dialog.FileName, Written(value));
    }
    catch (Exception fault) when (fault is IOException or UnauthorizedAccessException)
    {
      Say(fault.Message, true);
    }
  }
  /// <summary>A new empty row at the end of the grid - written with the values it is given when it is applied.</summary>
  private void AddRow()
  {
    if (!CanEdit || _busy || !_grid.EndEdit())
      return;

    // The new row starts with no values given, so that each column shows (default) or (numbered)
    // until it is filled in.
    _added.Add([]);
    _grid.RowCount = _rows.Count + _added.Count;

    // The new row's current cell is its first column the server does not number and that is not
    // read-only, so that typing starts the row at once.
    int row = _grid.RowCount - 1;

    // If no column qualifies, FirstOrDefault falls back to column 0.
    int column = Enumerable.Range(0, _shape!.Columns.Count)
      .FirstOrDefault(i => !_shape.Columns[i].AutoIncrement && _grid.Columns[i] is { ReadOnly: false }, 0);

    _grid.ClearSelection();
    _grid.CurrentCell = _grid[column, row];
    _note = _trouble = "";
    Tell();
  }

  /// <summary>Puts down the rows that are chosen; when all of them are down already, they are given back.</summary>
  private void DeleteRows()
  {
    if (!CanEdit || _busy)
      return;

    // A cell still being typed into is let go.
    StopEditing();

    List<int> chosen = Chosen().Select(cell => cell.Row)
      .Concat(_grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Index))
      .Distinct().OrderDescending().ToList();

    // Rows of the table are put down, or given back when all chosen ones are down already; new rows
    // are dropped.
    List<int> real = chosen.Where(row => row < _rows.Count).ToList();
    // When all the chosen rows of the table are already down, the command gives them back; if any
    // one of them is up, all of them are put down. New rows are removed in either case.
    bool allDown = real.Count > 0 && real.All(_deleted.Contains);

    foreach (int row in chosen)
    {
      if (row >= _rows.Count)
        _added.RemoveAt(row - _rows.Count);
      else if (allDown)
        _deleted.Remove(row);
      else
        _deleted.Add(row);
    }

    _grid.RowCount = _rows.Count + _added.Count;
    _note = _trouble = "";
    _grid.Invalidate();
    Tell();
  }

  /// <summary>The changes dropped, the put-down rows put back, the new rows dropped.</summary>
  private void Discard()
  {
    if (_busy)
      return;

    // A cell still being typed into is let go too, or the grid would paint the typing over the value
    // Discard put back.
    StopEditing();
    Forgotten();
    // New rows are dropped, so the grid shrinks back to just the rows read.
    _grid.RowCount = _rows.Count;
    _note = _trouble = "";
    _grid.Invalidate();
    Tell();
  }

  /// <summary>
  /// The changes to write, in order: edits first, then the rows put down, then the new ones.  A row
  /// changed as well as put down is only put down.
  /// </summary>
  private List<RowChange> Changes()
  {
    List<RowChange> changes = [];

    // Edits to a row that is also put down are left out, since the row is only deleted. Rows are
    // written in index order.
    foreach (var (row, edited) in _changed.Where(row => !_deleted.Contains(row.Key)).OrderBy(row => row.Key))
      changes.Add(new RowUpdate(_rows[row], new Dictionary<int, object?>(edited)));

    changes.AddRange(_deleted.Order().Select(row => (RowChange) new RowDelete(_rows[row])));
    changes.AddRange(_added.Select(values => (RowChange) new RowInsert(new Dictionary<int, object?>(values))));
    return changes;
  }

  private void Forgotten()
  {
    _changed.Clear();
    _deleted.Clear();
    _added.Clear();
  }

  /// <summary>
  /// Writes the changes in one transaction - all of them, or none - and reads the table again.  False
  /// when they were not written.
  /// </summary>
  private async Task<bool> ApplyAsync()
  {
    if (!CanEdit || _busy || !_grid.EndEdit())
      return false;

    List<RowChange> changes = Changes();
    // Pending is taken before the write, because Forgotten empties it. The note after the write
    // reports this number.
    int waited = Pending;

    // With nothing to write, Apply counts as done and true is returned, without touching the
    // server.
    if (changes.Count == 0)
      return true;

    _trouble = "";
    Busy(true);
    Say("Applying...", false);
    bool applied = false;

    try
    {
      await View.DataAsync(Database,
        connection => TableEdit.ApplyAsync(connection, _table, _shape!, changes, CancellationToken.None));

      applied = true;
      // The changes are dropped only after the transaction returned; after a failure they stay, to
      // be corrected and applied again.
      Forgotten();
    }
    catch (Exception fault) when (fault is DatabaseException or IOException or SshException or InvalidOperationException or OperationCanceledException)
    {
      _trouble = fault.Message + (fault is DatabaseException code && code.Code is { Length: > 0 }
        ? "  (" + code.Code + ")" : "");

      // Not a failure the user pressed for: said to the foot's line, not shown as a message box.
      await View.FailedAsync(fault, dialog: false);
    }
    finally
    {
      Busy(false);
    }

    if (applied)
    {
      // Every change could change a count: read the table again, where it was.
      int top = _grid.FirstDisplayedScrollingRowIndex;
      _total = null;
      await ReadAsync();

      // The note counts the changes that were written.
      if (top >= 0 && top < _grid.RowCount)
        _grid.FirstDisplayedScrollingRowIndex = top;

      _note = $"{waited:N0} change{(waited == 1 ? "" : "s")} applied.";
      Tell();
    }

    return applied;
  }

  private void Busy(bool busy)
  {
    _busy = busy;
    Tell();
  }

  /// <summary>Says a short line in the footer - what was done, or what went wrong - in red when wrong.</summary>
  private void Say(string text, bool bad = false)
  {
    _says.ForeColor = bad ? Ui.Bad : SystemColors.ControlText;
    _says.Text = text;
  }

  /// <summary>
  /// Brings the tab and the foot up to date: the page number and the pages, which buttons may be
  /// pressed, and what the foot says about the rows and the changes.
  /// </summary>
  private void Tell()
  {
    int pending = Pending;
    Call(_table.Name, pending > 0);

    _filling = true;
    _number.Text = (_page + 1).ToString("N0", CultureInfo.CurrentCulture);
    _of.Text = LastPage is int last ? $"of {last + 1:N0}" : "";
    _size.SelectedIndex = Array.IndexOf(Sizes, _rowsAPage);
    _filling = false;

    bool ready = !_busy && _shape is not null;
    _first.Enabled = _previous.Enabled = ready && _page > 0;
    // Without a count, a full page is taken to mean there may be more, so Next is offered; an
    // empty next page then falls back in ReadAsync.
    _next.Enabled = ready && (LastPage is int lastPage ? _page < lastPage : _rows.Count == _rowsAPage);
    _last.Enabled = ready && LastPage is int end && _page < end;

    // The filter, refresh, page number and size stay usable before the shape is read, so that a
    // first read that failed can be tried again.
    bool reachable = ready || (!_busy && View.IsConnected);
    _filter.Enabled = _refresh.Enabled = reachable;
    _number.Enabled = _size.Enabled = reachable;
    _add.Enabled = ready && CanEdit;
    _remove.Enabled = ready && CanEdit && _rows.Count + _added.Count > 0;
    _apply.Enabled = _discard.Enabled = ready && pending > 0;

    if (_busy)
      return;

    if (_trouble.Length > 0)
    {
      Say(_trouble, true);
      return;
    }

    if (_shape is null)
      return;

    long first = (long) _page * _rowsAPage;

    string rows = _rows.Count != 0
      ? _live
        ? $"The last {_rows.Count:N0} by {_liveColumn}, the newest first" + (_where.Length > 0 ? ", that pass the filter" : "")
        : $"Rows {first + 1:N0} - {first + _rows.Count:N0}" + (_total is long total ? $" of {total:N0}" : "") + (_where.Length > 0 ? " that pass the filter" : "")
      : _total != 0 && _page != 0 && !_live
        ? "No rows here"
        : _where.Length > 0 ? "No row passes the filter" : "The table is empty";

    string live = _live ? LiveSays() : "";

    string changes = pending > 0
      ? $"{pending:N0} change{(pending == 1 ? "" : "s")} not applied - Apply (Ctrl+S) writes {(pending == 1 ? "it" : "them, all or none")}"
      : _note;

    string caution = _isView
      ? "a view: it is shown, not changed"
      : _shape.PrimaryKey.Count == 0 && pending == 0 && _note.Length == 0 && !_live ? "no primary key: a row is found by all its values" : "";

    Say(string.Join("   -   ", new[] { rows, live, changes, caution }.Where(part => part.Length > 0)), false);
  }

  /// <summary>The grid's context menu: NULL, editing in a window, the clipboard, files, and rows.</summary>
  private ContextMenuStrip Menu()
  {
    ContextMenuStrip menu = new();

    ToolStripItem nothing = menu.Items.Add("Set to NULL", null, (_, _) => SetNull());
    ((ToolStripMenuItem) nothing).ShortcutKeyDisplayString = "Ctrl+0";

    ToolStripItem asText = menu.Items.Add("Edit in a window...", null, (_, _) =>
    {
      if (_grid.CurrentCellAddress is { X: >= 0, Y: >= 0 } position)
      {
        StopEditing();
        EditAsText(position.Y, position.X);
      }
    });

    menu.Items.Add(new ToolStripSeparator());

    menu.Items.Add("Copy", null, (_, _) =>
    {
      try
      {
        if (_grid.GetClipboardContent() is { } content)
          Clipboard.SetDataObject(content);
      }
      catch (ExternalException)
      {
        // The clipboard is held by another programme just now: nothing is copied.
      }
    });

    ToolStripItem paste = menu.Items.Add("Paste", null, (_, _) => Paste());
    menu.Items.Add(new ToolStripSeparator());
    ToolStripItem load = menu.Items.Add("Take from a file...", null, (_, _) => LoadBytes());
    ToolStripItem save = menu.Items.Add("Save to a file...", null, (_, _) => SaveValue());
    menu.Items.Add(new ToolStripSeparator());
    ToolStripItem add = menu.Items.Add("New row", null, (_, _) => AddRow());
    ToolStripItem remove = menu.Items.Add("Delete the row", null, (_, _) => DeleteRows());
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add("Read the table again", null, (_, _) => _ = RefreshAsync());

    menu.Opening += (_, _) =>
    {
      bool onCell = _grid.CurrentCellAddress is { X: >= 0, Y: >= 0 };
      bool editable = CanEdit && !_busy;

      nothing.Enabled = paste.Enabled = load.Enabled = editable && onCell;
      add.Enabled = editable;
      remove.Enabled = editable && onCell;
      asText.Enabled = save.Enabled = onCell;
    };

    return menu;
  }

  /// <summary>The page's keys: Ctrl+S applies, F5 reads again, Alt+arrows turn pages, and the row keys while no text box has them.</summary>
  protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
  {
    // While the filter or page number box has the focus, the row keys are left to that box;
    // Ctrl+S, F5 and Alt+arrows are taken everywhere.
    bool typing = _filter.Focused || _number.Focused;

    switch (keyData)
    {
      case Keys.Control | Keys.S:
        _ = ApplyAsync();
        return true;
      case Keys.F5:
        _ = RefreshAsync();
        return true;
      case Keys.Alt | Keys.Right:
        _ = GoAsync(_page + 1);
        return true;
      case Keys.Alt | Keys.Left:
        _ = GoAsync(_page - 1);
        return true;
      case Keys.Control | Keys.D0 when !typing:
        SetNull();
        return true;
      case Keys.Insert when !typing && !_grid.IsCurrentCellInEditMode:
        AddRow();
        return true;
      case Keys.Control | Keys.Delete when !typing && !_grid.IsCurrentCellInEditMode:
        DeleteRows();
        return true;
      case Keys.Control | Keys.V when !typing && !_grid.IsCurrentCellInEditMode:
        Paste();
        return true;
    }

    return base.ProcessCmdKey(ref msg, keyData);
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      _italic.Dispose();
      _bold.Dispose();
      _struck.Dispose();
      _tips.Dispose();
      _liveTimer.Dispose();
    }

    base.Dispose(disposing);
  }

  /// <summary>A label along the foot, hidden until it is wanted.</summary>
  private static Label FootLabel(string text, int left) => new()
  {
    Text = text,
    AutoSize = true,
    Location = new Point(Ui.Px(left), Ui.Px(7)),
    Visible = false
  };

  /// <summary>A drop-down list along the foot, hidden until it is wanted.</summary>
  private static ComboBox FootChoice(int left, int width) => new()
  {
    DropDownStyle = ComboBoxStyle.DropDownList,
    Location = new Point(Ui.Px(left), Ui.Px(4)),
    Width = Ui.Px(width),
    Visible = false
  };

  /// <summary>The background of a fresh row: the window's colour, a fifth of the way to the good colour.</summary>
  private static Color FreshColor
  {
    get
    {
      Color window = SystemColors.Window;
      Color good = Ui.Good;
      // Each channel moves a fifth of the way from the window's colour to the good one. A white
      // window channel of 255 going to 0 gives 255 - 51 = 204.
      return Color.FromArgb(
        (int) (window.R + (good.R - window.R) * 0.2),
        (int) (window.G + (good.G - window.G) * 0.2),
        (int) (window.B + (good.B - window.B) * 0.2));
    }
  }

  private void DesignClicked(object? sender, EventArgs e) => View.OpenDesign(_table.Database, _table);

  private void RefreshClicked(object? sender, EventArgs e) => _ = RefreshAsync();

  private void AddClicked(object? sender, EventArgs e) => AddRow();

  private void RemoveClicked(object? sender, EventArgs e) => DeleteRows();

  private void ApplyClicked(object? sender, EventArgs e) => _ = ApplyAsync();

  private void DiscardClicked(object? sender, EventArgs e) => Discard();

  private void FirstClicked(object? sender, EventArgs e) => _ = GoAsync(0);

  private void PreviousClicked(object? sender, EventArgs e) => _ = GoAsync(_page - 1);

  private void NextClicked(object? sender, EventArgs e) => _ = GoAsync(_page + 1);

  private void LastClicked(object? sender, EventArgs e) => _ = GoAsync(LastPage ?? _page);

  /// <summary>Enter in the page number turns to it; a number that does not read stays on the page.</summary>
  private void NumberKeyDown(object? sender, KeyEventArgs e)
  {
    if (e.KeyCode == Keys.Enter)
    {
      e.Handled = e.SuppressKeyPress = true;
      // Group separators typed or shown in the box are taken out before it is read, since the box
      // shows the number with them; text that does not read stays on the same page.
      _ = GoAsync(int.TryParse(_number.Text.Replace(",", "", StringComparison.Ordinal).Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int page)
        ? page - 1 : _page);
    }
  }

  /// <summary>Enter in the filter applies it.</summary>
  private void FilterKeyDown(object? sender, KeyEventArgs e)
  {
    if (e.KeyCode == Keys.Enter)
    {
      e.Handled = e.SuppressKeyPress = true;
      _ = FilterAsync(_filter.Text);
    }
  }

  private void SizeChosen(object? sender, EventArgs e)
  {
    // _filling guards against Tell's own setting of the index, which would otherwise start a
    // resize.
    if (!_filling && _size.SelectedIndex >= 0 && Sizes[_size.SelectedIndex] != _rowsAPage)
      _ = ResizeAsync(Sizes[_size.SelectedIndex]);
  }

  private void ValueNeeded(object? sender, DataGridViewCellValueEventArgs e) => e.Value = Cell(e.RowIndex, e.ColumnIndex);

  private void ValuePushed(object? sender, DataGridViewCellValueEventArgs e) => Pushed(e.RowIndex, e.ColumnIndex, e.Value);

  private void EditEnded(object? sender, DataGridViewCellEventArgs e) => _editing = null;

  /// <summary>A click in a cell starts editing it.</summary>
  private void CellClicked(object? sender, DataGridViewCellEventArgs e)
  {
    if (e is not null && e.RowIndex >= 0 && e.ColumnIndex >= 0 && !_grid.IsCurrentCellInEditMode)
      _grid.BeginEdit(true);
  }

  /// <summary>A check box's click is taken at once, not when the cell is left.</summary>
  private void DirtyChanged(object? sender, EventArgs e)
  {
    // A check box would otherwise keep its new state uncommitted until the cell was left;
    // committing at once pushes it into the changes straight away.
    if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
      _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
  }

  /// <summary>A left click on a column's header sorts by it.</summary>
  private void HeaderClicked(object? sender, DataGridViewCellMouseEventArgs e)
  {
    if (e.Button == MouseButtons.Left && EditGrid.Of(_grid.Columns[e.ColumnIndex]) is { } column)
      _ = SortAsync(column.Name);
  }

  /// <summary>
  /// Errors the grid raises for a value are kept from reaching the user as an exception dialog.
  /// </summary>
  private static void IgnoreDataError(object? sender, DataGridViewDataErrorEventArgs e) => e.ThrowException = false;
}
