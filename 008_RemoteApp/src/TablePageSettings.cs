namespace Remote.App;

using System.Drawing.Drawing2D;
using System.Globalization;
using Remote.Database;

/// <summary>
/// The table's filter and sort grids, and the menu of the columns shown.
/// </summary>
internal sealed partial class TablePage
{
  /// <summary>Builds the filter and sort grids, each in its panel with the buttons that apply and clear it.</summary>
  private void BuildSettings()
  {
    _conditions = GridChoices.Make(_bold, true,
      new DataGridViewCheckBoxColumn() { HeaderText = "On", Width = Ui.Px(40), SortMode = DataGridViewColumnSortMode.NotSortable },
      GridChoices.Choice("", 70, "AND", "OR"), GridChoices.Choice("Column", 220), GridChoices.Choice("Is", 120, QueryDesign.OperatorsOf(View.Kind)),
      GridChoices.Plain("Value", 280));

    GridChoices.FirstJoinsNothing(_conditions, 1);

    _orders = GridChoices.Make(_bold, true,
      GridChoices.Choice("Column", 260), GridChoices.Choice("Order", 150, "Ascending", "Descending"));

    _conditions.DefaultValuesNeeded += (_, e) =>
    {
      e.Row.Cells[0].Value = true;
      e.Row.Cells[1].Value = "AND";
      e.Row.Cells[3].Value = "=";
    };

    _orders.DefaultValuesNeeded += (_, e) => e.Row.Cells[1].Value = "Ascending";

    // The grids are always shown inside their panels; the panels are what open and close.
    _conditions.Visible = _orders.Visible = true;

    // The filter grid's conditions replace the foot's filter text, through FilterAsync; anything
    // typed there by hand is overwritten.
    Side(_filterPanel, _conditions, "Apply filter", () => _ = FilterAsync(Conditions()), "Clear",
      () => { _conditions.Rows.Clear(); _ = FilterAsync(""); });

    Side(_sortPanel, _orders, "Apply order", () => _ = OrderAsync(Orders()), "Clear",
      () => { _orders.Rows.Clear(); _ = OrderAsync(Array.Empty<(string, bool)>()); });

    // Each check opens or closes its panel, and the panels are stacked again.
    _showFilter.CheckedChanged += (_, _) => { _filterPanel.Visible = _showFilter.Checked; Stack(); };
    _showSort.CheckedChanged += (_, _) => { _sortPanel.Visible = _showSort.Checked; Stack(); };

    _columns.Click += (_, _) => _columnsMenu.Show(_columns, new Point(0, _columns.Height));

    // Toggling a column does not close the menu.
    _columnsMenu.Closing += (_, e) => e.Cancel = e.CloseReason == ToolStripDropDownCloseReason.ItemClicked;

    _tips.SetToolTip(_showFilter, "Conditions on the table's columns, put together here: only the rows that pass them are shown");
    _tips.SetToolTip(_showSort, "The columns the rows are ordered by, one after the other");
    _tips.SetToolTip(_columns, "Which columns are shown");
  }

  /// <summary>Docks the foot, the settings panels and the tool row again, in their order.</summary>
  private void Stack()
  {
    // Each SendToBack puts the control furthest back, and docking goes from the back. The tool
    // row, sent last, is docked first, at the top, then the filter and sort panels, and the foot
    // last.
    foreach (Control control in new Control[] { _foot, _sortPanel, _filterPanel, _bar })
      control.SendToBack();
  }

  /// <summary>A settings grid in its panel, with the button that applies it and the one that clears it at its right.</summary>
  private static void Side(Panel panel, DataGridView grid, string apply, Action applies, string clear, Action clears)
  {
    Panel row = new() { Dock = DockStyle.Right, Width = Ui.Px(140) };
    Button applyButton = ToolRow.Make(apply, ToolIcon.Apply);
    Button clearButton = ToolRow.Make(clear, ToolIcon.Clear);
    applyButton.Bounds = new Rectangle(Ui.Px(8), Ui.Px(6), Ui.Px(124), Ui.Px(28));
    clearButton.Bounds = new Rectangle(Ui.Px(8), Ui.Px(38), Ui.Px(124), Ui.Px(28));

    // An edit still in a cell is taken before the settings are applied.
    applyButton.Click += (_, _) => { grid.EndEdit(); applies(); };
    clearButton.Click += (_, _) => clears();

    row.Controls.AddRange(new Control[] { applyButton, clearButton });
    panel.Padding = new Padding(0, 0, 0, 1);
    panel.BackColor = Ui.Border;
    row.BackColor = SystemColors.Control;
    panel.Controls.Add(grid);
    panel.Controls.Add(row);
  }

  /// <summary>The columns the grids pick from, and the column menu with a check apiece - built again for each shape.</summary>
  private void SettingsFor(TableDefinition shape)
  {
    string[] names = [.. shape.Columns.Select(column => column.Name)];

    foreach (DataGridViewComboBoxColumn combo in new[] { (DataGridViewComboBoxColumn) _conditions.Columns[2], (DataGridViewComboBoxColumn) _orders.Columns[0] })
    {
      GridChoices.Offer(combo, names);
    }

    _columnsMenu.Items.Clear();

    foreach (ColumnDefinition column in shape.Columns)
    {
      ToolStripMenuItem item = new(column.Name) { CheckOnClick = true, Checked = true };
      item.CheckedChanged += (_, _) => Show(column.Name, item.Checked);
      _columnsMenu.Items.Add(item);
    }

    _columnsMenu.Items.Add(new ToolStripSeparator());

    _columnsMenu.Items.Add("Show all of them", null, (_, _) =>
    {
      // Only the column items check on click, so the Show all item itself is left out. Each item
      // that changes runs Show through its CheckedChanged handler.
      foreach (ToolStripMenuItem item in _columnsMenu.Items.OfType<ToolStripMenuItem>().Where(item => item.CheckOnClick))
      {
        item.Checked = true;
      }
    });
  }

  /// <summary>Shows or hides a column - the last column shown is not hidden.</summary>
  private void Show(string name, bool show)
  {
    if (_grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(column => EditGrid.Of(column)?.Name == name) is not { } column)
      return;

    // The count is of the columns visible now, this one included. At one visible column, hiding it
    // would leave the grid blank.
    if (!show && _grid.Columns.Cast<DataGridViewColumn>().Count(other => other.Visible) <= 1)
    {
      // The item is checked again: the last column shown stays.
      foreach (ToolStripMenuItem item in _columnsMenu.Items.OfType<ToolStripMenuItem>().Where(item => item.Text == name))
        item.Checked = true;

      return;
    }

    column.Visible = show;
  }

  /// <summary>A grid cell's text, trimmed - a grid's cells come back as objects, not strings.</summary>
  private static string Word(DataGridViewRow row, int column) => Convert.ToString(row.Cells[column].Value, CultureInfo.InvariantCulture)?.Trim() ?? "";

  /// <summary>Puts the filter grid's conditions together - each one that is on and names a column, ANDed or ORed onto the last.</summary>
  private string Conditions()
  {
    QueryDesign where = new(View.Kind, "");
    List<string> pieces = [];

    foreach (DataGridViewRow row in _conditions.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow && row.Cells[0].Value is true && Word(row, 2).Length > 0))
    {
      QueryCondition condition = new()
      {
        Or = Word(row, 1) == "OR",
        Field = Dialect.Quote(Word(row, 2)),
        Operator = Word(row, 3) is { Length: > 0 } chosen ? chosen : "=",
        Value = Word(row, 4)
      };

      // The first condition's AND or OR is dropped: it has nothing before it to join to.
      pieces.Add((pieces.Count == 0 ? "" : condition.Or ? " OR " : " AND ") + where.Condition(condition));
    }

    return string.Concat(pieces);
  }

  /// <summary>Puts the order grid's columns together, each column once.</summary>
  private List<(string Column, bool Descending)> Orders() =>
    [.. _orders.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow && Word(row, 0).Length > 0).Select(row => (Column: Word(row, 0), Descending: Word(row, 1) == "Descending")).DistinctBy(order => order.Column)];

  /// <summary>Orders the table - replacing the earlier order outright - from the first page.</summary>
  private async Task OrderAsync(IReadOnlyList<(string Column, bool Descending)> order)
  {
    if (_busy || !MayLeave())
      return;

    // The live view has its own order: it stops.
    if (_live)
      Live(false);

    _order.Clear();
    _order.AddRange(order);
    _page = 0;
    Glyph();
    await ReadAsync();
  }

  /// <summary>Fills the order grid from what the table is ordered by.</summary>
  private void ListOrder()
  {
    _orders.Rows.Clear();

    foreach ((string column, bool descending) in _order)
      _orders.Rows.Add(column, descending ? "Descending" : "Ascending");
  }

  /// <summary>
  /// Fills the filter grid with conditions - column, operator, value, and whether it is on - each
  /// ANDed onto the last, and applies them.
  /// </summary>
  public Task FilterBy(params (string Column, string Operator, string Value, bool Enabled)[] conditions)
  {
    _conditions.Rows.Clear();

    foreach ((string column, string Operator, string value, bool enabled) in conditions)
      _conditions.Rows.Add(enabled, "AND", column, Operator, value);

    return FilterAsync(Conditions());
  }

  /// <summary>Fills the order grid, the first column being the one ordered by first, and applies it.</summary>
  public Task OrderBy(params (string Column, bool Descending)[] order)
  {
    _orders.Rows.Clear();

    foreach ((string column, bool descending) in order)
      _orders.Rows.Add(column, descending ? "Descending" : "Ascending");

    return OrderAsync(Orders());
  }

  /// <summary>Shows or hides a column through its item in the column menu.</summary>
  public void ShowColumn(string name, bool show)
  {
    foreach (ToolStripMenuItem item in _columnsMenu.Items.OfType<ToolStripMenuItem>().Where(item => item.CheckOnClick && item.Text == name))
      item.Checked = show;
  }

  /// <summary>The filter the foot is showing.</summary>
  public string FilterText => _filter.Text;

  /// <summary>The columns the grid is showing, in order.</summary>
  public IReadOnlyList<string> ShownColumns => [.. _grid.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible).Select(column => EditGrid.Of(column)?.Name ?? "")];

  /// <summary>Opens or closes the filter and the sort panels, as their buttons do.</summary>
  public void OpenSettings(bool filter, bool sort)
  {
    _showFilter.Checked = filter;
    _showSort.Checked = sort;
  }
}
