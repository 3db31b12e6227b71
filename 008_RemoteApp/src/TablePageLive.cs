namespace Remote.App;

using System.Globalization;
using Remote.Database;
using Remote.Ssh;

/// <summary>
/// The live view of a table: its newest rows by a column, the newest at the top, read again every few
/// seconds while the page is in sight.
/// </summary>
internal sealed partial class TablePage
{
  // The words a column's name has when it tells when a row was made.
  private static readonly string[] MadeWords = [ "created", "added", "inserted", "made", "posted", "logged" ];

  /// <summary>The bar that fits the live view over the pager: the check that wakes it, and while it runs the rows it shows.</summary>
  private void BuildLive()
  {
    _liveSize.Items.AddRange(LiveSizes.Select(size => (object) $"{size:N0}").ToArray());
    _liveEvery.Items.AddRange(LiveSeconds.Select(seconds => (object) $"{seconds} s").ToArray());
    // This assumes the timer's interval is a whole number of seconds found in LiveSeconds;
    // otherwise nothing is selected.
    _liveEvery.SelectedIndex = Array.IndexOf(LiveSeconds, _liveTimer.Interval / 1000);
    _foot.Controls.AddRange(new Control[] { _liveLast, _liveSize, _liveByLabel, _liveBy, _liveEveryLabel, _liveEvery });

    // _filling guards against FillLive setting the check to match the state, which would otherwise
    // turn the live view on or off again.
    _showLive.CheckedChanged += (_, _) => { if (!_filling) _ = LiveAsync(_showLive.Checked); };

    // How many rows to read each time, and which column decides which are the newest - each reading
    // again; how often the rows are read only sets the timer.
    _liveSize.SelectedIndexChanged += (_, _) => { if (!_filling && _liveSize.SelectedIndex >= 0) _ = LiveChangedAsync(LiveSizes[_liveSize.SelectedIndex], _liveColumn); };
    _liveBy.SelectedIndexChanged += (_, _) => { if (!_filling && _liveBy.SelectedItem is string column) _ = LiveChangedAsync(_liveRows, column); };
    _liveEvery.SelectedIndexChanged += (_, _) =>
    {
      if (_liveEvery.SelectedIndex >= 0)
      {
        _liveTimer.Interval = LiveSeconds[_liveEvery.SelectedIndex] * 1000;
        Tell();
      }
    };

    // Every few seconds the live view reads again, and at once when the page comes back into sight.
    _liveTimer.Tick += (_, _) => _ = TickAsync();
    VisibleChanged += (_, _) => { if (_live && Visible) _ = TickAsync(); };

    _tips.SetToolTip(_showLive, "The last rows that were added, the newest at the top, read again every few seconds while the page is in sight");
    _tips.SetToolTip(_liveSize, "How many of the last rows are shown");
    _tips.SetToolTip(_liveBy, "The column that tells which rows were added last: the newest are those with the most of it");
    _tips.SetToolTip(_liveEvery, "How often the rows are read again");
  }

  /// <summary>Turns the live view on or off, as its check does.</summary>
  public Task GoLive(bool on) => LiveAsync(on);

  /// <summary>Sets how many rows the live view shows and which column decides which are the newest, as its controls do.</summary>
  public Task LiveBy(int rows, string column) => LiveChangedAsync(rows, column);

  /// <summary>One of the live view's reads, as its timer fires: it reads only while the page is in sight and there is nothing it could lose.</summary>
  public Task Tick() => TickAsync();

  /// <summary>True while the table is seen newest first.</summary>
  public bool IsLive => _live;

  /// <summary>The column the live view reads by, the newest being those with the most of it.</summary>
  public string LiveColumn => _liveColumn;

  /// <summary>How many of the rows shown the last live read found new.</summary>
  public int Fresh => _fresh.Count;

  /// <summary>Turns the live view on or off - and reads at once.</summary>
  private async Task LiveAsync(bool on)
  {
    if (on == _live)
      return;

    // A refused change has left the check and choices showing what the user picked, so FillLive
    // sets them back to what is running.
    if (_busy || _shape is null || !MayLeave())
    {
      FillLive();
      return;
    }

    Live(on);
    await ReadAsync();
  }

  /// <summary>Changes how many rows the live view shows and which column decides which are the newest, and reads again.</summary>
  private async Task LiveChangedAsync(int rows, string column)
  {
    if (_busy || !MayLeave())
    {
      FillLive();
      return;
    }

    _liveRows = rows;
    _liveColumn = column;
    FillLive();
    Glyph();

    await ReadAsync();
  }

  /// <summary>One of the live view's reads - the newest rows read again, without a count, and never while there is anything to lose.</summary>
  private async Task TickAsync()
  {
    // The tick reads nothing while a change waits or a cell is being edited, because Place swaps
    // out the rows the changes are held against.
    if (!_live || !Visible || _busy || _shape is null || !View.IsConnected || Pending > 0 || _grid.IsCurrentCellInEditMode)
      return;

    // _busy is set directly rather than through Busy, so that a tick does not disable the foot's
    // buttons and make them flicker every few seconds.
    _busy = true;

    try
    {
      string sql = LiveSql();

      List<object?[]> rows = await View.DataAsync(Database,
        connection => DatabaseConnector.RowsAsync(connection, sql, CancellationToken.None));

      // Only while it is still wanted and there is still nothing in the way of it.
      if (_live && Pending == 0 && !_grid.IsCurrentCellInEditMode)
        Place(rows);
    }
    catch (Exception fault) when (fault is DatabaseException or IOException or SshException or InvalidOperationException or OperationCanceledException)
    {
      // A failed tick turns the live view off, so that the timer does not repeat a failing read
      // every few seconds.
      Live(false);
      _trouble = fault.Message + (fault is DatabaseException code && code.Code is { Length: > 0 }
        ? "  (" + code.Code + ")" : "");

      await View.FailedAsync(fault, dialog: false);
    }
    finally
    {
      _busy = false;
      Tell();
    }
  }

  /// <summary>Turns the live view on or off, with its timer; turning it off drops the count.</summary>
  private void Live(bool on)
  {
    _live = on;
    _liveTimer.Enabled = on;
    _fresh.Clear();
    _liveRead = null;
    _liveCame = 0;

    // The rows the live view showed say nothing about how many the table has.
    if (!on)
      _total = null;

    FillLive();
    Glyph();
  }

  /// <summary>Shows the live bar or the page buttons, and fills the live bar from the settings.</summary>
  private void FillLive()
  {
    _filling = true;
    _showLive.Checked = _live;

    foreach (Control control in new Control[] { _first, _previous, _number, _of, _next, _last, _size })
      control.Visible = !_live;

    foreach (Control control in new Control[] { _liveLast, _liveSize, _liveByLabel, _liveBy, _liveEveryLabel, _liveEvery })
      control.Visible = _live;

    _says.Left = Ui.Px(_live ? 386 : 352);
    _liveSize.SelectedIndex = Array.IndexOf(LiveSizes, _liveRows);
    _liveBy.SelectedItem = _liveColumn;
    _filling = false;
  }

  /// <summary>Offers a table's columns to the live view; a live column the table does not have is chosen again.</summary>
  private void LiveFor(TableDefinition shape)
  {
    _liveBy.Items.Clear();
    _liveBy.Items.AddRange(shape.Columns.Select(column => (object) column.Name).ToArray());

    // Compared exactly, by name. When the shape is read again, a live column still in the table is
    // kept as the user chose it.
    if (!shape.Columns.Any(column => column.Name == _liveColumn))
      _liveColumn = Added(shape);

    FillLive();
  }

  /// <summary>
  /// The column that most likely tells which rows were added last: one the server numbers, else a
  /// single integer key, else a time column named for making the row, else any time column, else the
  /// key's first column, else the first column.
  /// </summary>
  private static string Added(TableDefinition shape)
  {
    IReadOnlyList<ColumnDefinition> columns = shape.Columns;
    string? name = columns.FirstOrDefault(column => column.AutoIncrement)?.Name;

    if (name is null)
    {
      // A single key column counts only when it is an integer. A composite or text key says
      // nothing about which rows are newest.
      name = shape.PrimaryKey is { Count: 1 } keys && columns.FirstOrDefault(column => column.Name == keys[0]) is { Kind: ColumnKind.Integer }
        ? keys[0] : null;

      name ??= columns.FirstOrDefault(column => IsTime(column) && MadeWords.Any(word => column.Name.Contains(word, StringComparison.OrdinalIgnoreCase)))?.Name
               ?? columns.FirstOrDefault(IsTime)?.Name
               ?? shape.PrimaryKey.FirstOrDefault()
               ?? columns[0].Name;
    }

    return name;
  }

  /// <summary>True for a column that holds a point in time.</summary>
  internal static bool IsTime(ColumnDefinition column) => column.Kind is ColumnKind.DateTime or ColumnKind.DateTimeZone;

  /// <summary>The live view's read: the newest rows by the live column, then by the key, under the filter.</summary>
  private string LiveSql()
  {
    List<(string Column, bool Descending)> order = [(_liveColumn, true)];
    // The key's columns come after the live column as tie breaks, so that rows sharing a value of
    // the live column come in the same order on every read.
    order.AddRange(_shape!.PrimaryKey.Where(key => key != _liveColumn).Select(key => (key, true)));
    return TableEdit.PageSql(Dialect, _table, _shape, _where, order, _liveRows, 0);
  }

  /// <summary>
  /// Puts a live read into the grid in place of the last one, keeping where the user stands and where
  /// they are looking, both found by the row's key.  The rows that were not there before are fresh
  /// until the next read.
  /// </summary>
  private void Place(List<object?[]> rows)
  {
    TableDefinition shape = _shape!;

    // What names a row, since the table may have no key at all: its key, or else all of it.
    List<int> keyed = shape.PrimaryKey.Count > 0 ? shape.PrimaryKey.Select(Index).ToList() : Enumerable.Range(0, shape.Columns.Count).ToList();

    // The values are joined by the unit separator control character, so that keys that differ only
    // in where one value ends and the next begins still differ. Bytes are written as hex, since an
    // array turns into text by its type name, not its contents.
    string Key(object?[] row) => string.Join("\x1F", keyed.Select(i => i < row.Length
      ? row[i] is byte[] bytes ? Convert.ToHexString(bytes) : Convert.ToString(row[i], CultureInfo.InvariantCulture) : ""));

    HashSet<string> was = _rows.Select(Key).ToHashSet(StringComparer.Ordinal);

    // Where the user stands, by the row's key.
    (string Key, int Column)? position = _grid.CurrentCellAddress is { X: >= 0, Y: >= 0 } c && c.Y < _rows.Count
      ? (Key(_rows[c.Y]), c.X) : null;

    int top = _grid.FirstDisplayedScrollingRowIndex;
    // Only a view scrolled down is restored by key. At the top, the view stays at the top, so that
    // new rows coming in at the head are seen.
    string? on = top > 0 && top < _rows.Count ? Key(_rows[top]) : null;

    List<string> reading = rows.Select(Key).ToList();

    // The rows not in the last read are fresh.
    _fresh.Clear();

    for (int row = 0; row < reading.Count; row++)
    {
      if (!was.Contains(reading[row]))
        _fresh.Add(row);
    }

    _liveCame = _fresh.Count;
    _liveRead = DateTime.Now;

    // The grid is resized only when the count of rows changed.
    _rows = rows;

    // The grid is emptied only when the count of rows changes. That keeps the selection and scroll
    // in place when a read brings the same number of rows.
    if (_grid.RowCount != rows.Count)
    {
      _grid.RowCount = 0;
      _grid.RowCount = rows.Count;
    }

    _grid.Invalidate();

    // Back on the row the user stood on, when it came back this time.
    if (position is { } stood && reading.IndexOf(stood.Key) is var back && back >= 0)
      _grid.CurrentCell = _grid[stood.Column, back];

    // Back on the row the view was looking from, when it is still there - or at the top when the view
    // was at the top.
    if (on is not null && reading.IndexOf(on) is var again && again >= 0)
      _grid.FirstDisplayedScrollingRowIndex = again;
    else if (rows.Count > 0 && top == 0)
      _grid.FirstDisplayedScrollingRowIndex = 0;
  }

  /// <summary>The foot's word for the live view: when it last read and how many rows were new, or that it is paused.</summary>
  private string LiveSays()
  {
    if (Pending > 0 || _grid.IsCurrentCellInEditMode)
      return "Live: paused while a change waits";

    return _liveRead is { } read ? $"read {read:HH:mm:ss}{(_liveCame > 0 ? $", {_liveCame:N0} new" : "")}" : "";
  }
}
