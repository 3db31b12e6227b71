using System.Drawing;
using System.Windows.Forms;
using Remote.Database;

namespace Remote.App;

/// <summary>The design of a table, or of a new one: the fields or columns with their type and whether they may be
/// empty, the primary key, the indexes and their fields and whether each one is unique, the foreign keys and which
/// table each one refers to, what each does on update and on delete, its comment and the engine it has.</summary>
sealed partial class DesignPage : DatabasePage
{
  private static readonly string[] Sections = ["Fields", "Indexes", "Foreign keys", "Options", "SQL preview"];

  /// <summary>
  /// The empty first choice means no action is set. Fill shows any action this list does not hold
  /// as this empty choice.
  /// </summary>
  private static readonly string[] Actions = ["", "NO ACTION", "RESTRICT", "CASCADE", "SET NULL", "SET DEFAULT"];

  private readonly ToolRow _bar;

  private readonly Panel _tabs = new() { Dock = DockStyle.Top, Height = Ui.Px(30) };

  private readonly Panel _foot = new() { Dock = DockStyle.Bottom, Height = Ui.Px(26) };

  private readonly Panel _holder = new() { Dock = DockStyle.Fill };

  private readonly Panel _options = new() { Dock = DockStyle.Fill, Visible = false };

  private readonly Button _save;
  private readonly Button _add;
  private readonly Button _insert;
  private readonly Button _delete;
  private readonly Button _key;
  private readonly Button _up;
  private readonly Button _down;
  private readonly Button _again;

  private readonly TextBox _name;
  private readonly ComboBox _engine;
  private readonly TextBox _comment;
  private readonly Label _engineLabel;
  private readonly Label _commentLabel;

  private readonly SqlEditor _preview;
  private readonly Label _says;
  private readonly DataGridView _fields;
  private readonly DataGridView _indexes;
  private readonly DataGridView _foreign;
  private readonly Dictionary<string, RadioButton> _sections = new();
  private readonly ToolTip _tips = new();

  // What was read, which fields the primary key is on, which section is shown, and whether the screen is being
  // filled.
  private readonly Font _bold = new(Ui.BaseFont, FontStyle.Bold);
  /// <summary>
  /// The order of this list is the order of the primary key. Numbered writes each row's place in it
  /// into the Key column, counting from 1. For example, with [B, A], row B shows "1" and row A
  /// shows "2". Rows are held by reference, so they keep their place in the key when fields are
  /// moved.
  /// </summary>
  private readonly List<DataGridViewRow> _keyed = [];
  private TableDesign? _was;
  private string _section = "Fields";
  /// <summary>
  /// While true, Altered does nothing. Setting cells from code raises CellValueChanged, and this
  /// keeps those changes from rebuilding the preview part way through.
  /// </summary>
  private bool _filling;
  private bool _busy;

  public DesignPage(DatabaseView view, AppServices services, string database, TablePath? table) : base(view, services, database)
  {
    Table = table;

    DatabaseKind kind = view.Kind;
    _bar = new();

    // What can be saved comes first and is the same in every section.
    _save = ToolRow.Make("Save", ToolIcon.Save);

    _bar.Add(_save);
    _bar.Gap();

    _add = ToolRow.Make("Add field", ToolIcon.Add);
    _insert = ToolRow.Make("Insert field", ToolIcon.Insert);
    _delete = ToolRow.Make("Delete field", ToolIcon.Remove);
    _key = ToolRow.Make("Primary key", ToolIcon.Key);
    _up = ToolRow.Make("Move up", ToolIcon.Up);
    _down = ToolRow.Make("Move down", ToolIcon.Down);
    _again = ToolRow.Make("Read again", ToolIcon.Refresh);

    _bar.Add(_add, _insert, _delete);
    _bar.Gap();
    _bar.Add(_key, _up, _down);
    _bar.Gap();
    _bar.Add(_again);

    _name = new TextBox { Location = new(Ui.Px(110), Ui.Px(12)), Width = Ui.Px(300) };
    _engine = new() { Location = new(Ui.Px(110), Ui.Px(44)), Width = Ui.Px(300), DropDownStyle = ComboBoxStyle.DropDown };
    _comment = new() { Location = new(Ui.Px(110), Ui.Px(76)), Size = new(Ui.Px(440), Ui.Px(70)), Multiline = true };
    _engineLabel = new() { Text = "Engine:", AutoSize = true, Location = new(Ui.Px(12), Ui.Px(47)) };
    _commentLabel = new() { Text = "Comment:", AutoSize = true, Location = new(Ui.Px(12), Ui.Px(79)) };

    _preview = new SqlEditor { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, ReadOnly = true, Visible = false };

    _says = new()
    {
      AutoSize = true,
      Location = new(Ui.Px(8), Ui.Px(5))
    };

    _foot.Controls.Add(_says);

    int left = Ui.Px(6);

    foreach (string section in Sections)
    {
      ToolIcon icon = section switch
      {
        "Fields" => ToolIcon.Fields,
        "Indexes" => ToolIcon.Indexes,
        "Foreign keys" => ToolIcon.Links,
        "Options" => ToolIcon.Options,
        _ => ToolIcon.Preview
      };

      RadioButton button = ToolRow.Toggle(section, icon);

      button.Location = new(left, Ui.Px(2));
      // Each pass of the loop captures its own section, so every button picks its own section.
      button.CheckedChanged += (_, _) => { if (button.Checked) Pick(section); };

      _sections[section] = button;
      _tabs.Controls.Add(button);

      left = button.Right + Ui.Px(2);
    }

    _fields = Grid(
      Plain("Name", 200),
      Free("Type", 150, TableDesigner.Types(kind)),
      Plain("Length", 70),
      Plain("Decimals", 70),
      Tick("Not null", 70),
      Plain("Key", 50, fixedText: true),
      Plain("Default", 170),
      Tick("Auto increment", 100),
      Tick("Unsigned", 70),
      Plain("Comment", 260));

    // What the system will not take for it, the screen does not offer: the flag on a system that has no unsigned
    // numbers, and the comment on a system that does not write them.
    _fields.Columns[8].Visible = kind == DatabaseKind.MySql;
    _fields.Columns[9].Visible = TableDesigner.HasComments(kind);

    _indexes = Grid(Plain("Name", 240), Plain("Fields (with commas between)", 340), Tick("Unique", 70));

    _foreign = Grid(
      Plain("Name", 200),
      Plain("Fields", 200),
      Free("Refers to table", 200, []),
      Plain("Its fields", 200),
      Choice("On delete", 110, Actions),
      Choice("On update", 110, Actions));

    // On this system the name of a foreign key cannot be changed from here.
    _foreign.Columns[0].ReadOnly = kind == DatabaseKind.SqlServer;

    _options.Controls.AddRange(
      new Label { Text = "Name:", AutoSize = true, Location = new(Ui.Px(12), Ui.Px(15)) },
      _name, _engineLabel, _engine, _commentLabel, _comment);

    _engine.Items.AddRange([.. TableDesigner.Engines(kind)]);
    _engineLabel.Visible = _engine.Visible = TableDesigner.Engines(kind).Count > 0;
    _commentLabel.Visible = _comment.Visible = TableDesigner.HasComments(kind);

    _preview.Kind = kind;

    _holder.Controls.AddRange(_fields, _indexes, _foreign, _options, _preview);

    Controls.Add(_holder);
    Controls.Add(_foot);
    Controls.Add(_tabs);
    Controls.Add(_bar);

    _tips.SetToolTip(_save, "Makes the table what the page says (Ctrl+S)");
    _tips.SetToolTip(_key, "Puts the selected field into the primary key, or takes it out");
    _tips.SetToolTip(_again, "Reads the design from the server again; what was changed here and not saved is lost");

    _save.Click += (_, _) => SaveAsync();
    _add.Click += (_, _) => Add(false);
    _insert.Click += (_, _) => Add(true);
    _delete.Click += (_, _) => Delete();
    _key.Click += (_, _) => ToggleKey(_fields.CurrentRow?.Index ?? -1);
    _up.Click += (_, _) => MoveField(_fields.CurrentRow?.Index ?? -1, -1);
    _down.Click += (_, _) => MoveField(_fields.CurrentRow?.Index ?? -1, 1);
    // The question is asked only when there is something unsaved to lose.
    _again.Click += (_, _) => { if (WouldLose is null || Dialogs.Confirm(this, "Read the design again and lose what was changed here?", true)) ReadAsync(); };

    // Column 5 is the Key column. It is read-only, so a double click on it is the way to toggle
    // the key.
    _fields.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == 5) ToggleKey(e.RowIndex); };
    _fields.SelectionChanged += (_, _) => Able();

    _name.TextChanged += (_, _) => Altered();
    _engine.TextChanged += (_, _) => Altered();
    _comment.TextChanged += (_, _) => Altered();

    _sections["Fields"].Checked = true;
    Named();
    Say(view.IsConnected ? "" : "Not connected.");

    if (table is null)
      // A new table is not read: the page starts from an empty design.
      Fill(new());

    Able();
  }

  /// <summary>The table the page is about, or `null` when it is another new one.</summary>
  public TablePath? Table { get; private set; }

  public override PageMark Mark => PageMark.Design;

  public override bool Working => _busy;

  public override string? WouldLose => Marked ? "the changes to the design of " + (Table?.Name ?? "the new table") + " that are not saved" : null;

  /// <summary>What the page says: empty, or what finding the design turned up.</summary>
  public string Says => _says.Text;

  /// <summary>The statements the page would send - what the preview says.</summary>
  public string Preview => _preview.Code;

  /// <summary>The rows of the fields grid, one per field, with ` | ` between the visible cells; the heading is not in
  /// it.</summary>
  public IReadOnlyList<string> Fields => Listed(_fields);

  /// <summary>The rows of the indexes grid, fields separated by commas, and whether it is unique.</summary>
  public IReadOnlyList<string> Indexes => Listed(_indexes);

  /// <summary>
  /// Only the visible cells are listed. A tick shows as "yes" and an empty tick as nothing. Other
  /// values use the invariant culture, so the text does not depend on the machine's settings.
  /// </summary>
  private static List<string> Listed(DataGridView grid) => [.. grid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow)
    .Select(row => string.Join(" | ", row.Cells.Cast<DataGridViewCell>().Where(cell => cell.OwningColumn!.Visible)
      .Select(cell => cell.Value is bool mark ? mark ? "yes" : "" : Convert.ToString(cell.Value, System.Globalization.CultureInfo.InvariantCulture))))];

  private void Named() => Call(Table is null ? "New table" : Table.Name + " (design)", Marked);

  private static DataGridViewTextBoxColumn Plain(string heading, int width, bool fixedText = false)
  {
    return new() { HeaderText = heading, Width = Ui.Px(width), ReadOnly = fixedText, SortMode = DataGridViewColumnSortMode.NotSortable };
  }

  private static DataGridViewCheckBoxColumn Tick(string heading, int width)
  {
    return new() { HeaderText = heading, Width = Ui.Px(width), SortMode = DataGridViewColumnSortMode.NotSortable };
  }

  private static DataGridViewComboBoxColumn Choice(string heading, int width, IEnumerable<string> choices)
  {
    DataGridViewComboBoxColumn column = new()
    {
      HeaderText = heading,
      Width = Ui.Px(width),
      FlatStyle = FlatStyle.Flat,
      SortMode = DataGridViewColumnSortMode.NotSortable
    };

    column.Items.AddRange([.. choices]);
    return column;
  }

  /// <summary>A choice that may be given a value its list does not hold: a type, or a table that is not listed.</summary>
  private static DataGridViewComboBoxColumn Free(string heading, int width, IEnumerable<string> choices)
  {
    DataGridViewComboBoxColumn column = Choice(heading, width, choices);
    column.Tag = GridChoices.Free;
    return column;
  }

  private DataGridView Grid(params DataGridViewColumn[] columns)
  {
    DataGridView grid = new()
    {
      Dock = DockStyle.Fill,
      Visible = false,
      AllowUserToAddRows = false,
      AllowUserToDeleteRows = false,
      AllowUserToResizeRows = false,
      RowHeadersWidth = Ui.Px(26),
      BorderStyle = BorderStyle.None,
      MultiSelect = false,
      RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing,
      ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
      AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
      EnableHeadersVisualStyles = false,
      EditMode = DataGridViewEditMode.EditOnEnter,
      SelectionMode = DataGridViewSelectionMode.CellSelect,
      BackgroundColor = SystemColors.Window,
      GridColor = Ui.Border
    };

    grid.ColumnHeadersDefaultCellStyle = new()
    {
      BackColor = Ui.Surface,
      ForeColor = SystemColors.WindowText,
      SelectionBackColor = Ui.Surface,
      SelectionForeColor = SystemColors.WindowText,
      Font = _bold
    };

    grid.RowHeadersDefaultCellStyle = new()
    {
      BackColor = Ui.Surface,
      ForeColor = SystemColors.WindowText,
      SelectionBackColor = Ui.Accent
    };

    grid.DefaultCellStyle = new()
    {
      BackColor = SystemColors.Window,
      ForeColor = SystemColors.WindowText,
      Font = Ui.BaseFont
    };

    grid.ColumnHeadersHeight = Ui.Px(26);
    grid.RowTemplate.Height = Ui.Px(24);

    grid.Columns.AddRange(columns);
    GridChoices.Wire(grid);

    // What was typed in a cell changes the statements, so the preview and the saved prompt follow it.
    grid.CellValueChanged += (_, e) => { if (e.RowIndex >= 0) Altered(); };

    return grid;
  }

  /// <summary>The grid the section shows, or `null` for the options and the SQL preview.</summary>
  private DataGridView? Shown => _section switch
  {
    "Fields" => _fields,
    "Indexes" => _indexes,
    "Foreign keys" => _foreign,
    _ => null
  };

  private void Pick(string section)
  {
    _section = section;

    _fields.Visible = section == "Fields";
    _indexes.Visible = section == "Indexes";
    _foreign.Visible = section == "Foreign keys";
    _options.Visible = section == "Options";
    _preview.Visible = section == "SQL preview";

    string thing = section switch
    {
      "Indexes" => "index",
      "Foreign keys" => "foreign key",
      _ => "field"
    };

    _add.Text = "Add " + thing;
    _delete.Text = "Delete " + thing;

    _bar.Arrange();

    if (section == "SQL preview") Altered();
    Able();
  }

  /// <summary>Whether fields may be moved: always on a new table, and on a read one where the kind can reorder them.</summary>
  private bool Movable => _was is null || TableDesigner.CanReorder(View.Kind);

  private void Able()
  {
    // A table given to the page must have been read before anything can be done. A new table needs
    // only the connection.
    bool ready = View.IsConnected && !_busy && (Table is null || _was is not null);
    bool fields = _section == "Fields";

    _save.Enabled = ready;
    _add.Enabled = _delete.Enabled = ready && Shown is not null;
    _insert.Enabled = ready && fields && Movable;
    _key.Enabled = ready && fields && _fields.CurrentRow is not null;
    _up.Enabled = ready && fields && Movable && _fields.CurrentRow is { Index: > 0 };
    // Down is offered on every row but the last.
    _down.Enabled = ready && fields && Movable && _fields.CurrentRow is { } last && last.Index < _fields.Rows.Count - 1;
    _again.Enabled = View.IsConnected && !_busy && Table is not null;
  }

  private void Add(bool before)
  {
    if (Shown is not DataGridView grid) return;

    grid.EndEdit();

    // Only the fields grid can insert above the current row. The other grids, or a fields grid
    // with no current row, always append.
    int at = before && grid == _fields ? grid.CurrentRow?.Index ?? grid.Rows.Count : grid.Rows.Count;

    grid.Rows.Insert(at, 1);

    // A new foreign key starts with no action on delete or on update.
    if (grid == _foreign)
    {
      // A combo cell must hold one of its items. The empty item is the one that means no action.
      grid.Rows[at].Cells[4].Value = "";
      grid.Rows[at].Cells[5].Value = "";
    }

    grid.CurrentCell = grid.Rows[at].Cells[0];
    grid.Focus();

    Altered();
  }

  private void Delete()
  {
    if (Shown is not DataGridView grid || grid.CurrentRow is not DataGridViewRow row) return;

    grid.EndEdit();

    _keyed.Remove(row);
    grid.Rows.Remove(row);

    Numbered();
    Altered();
  }

  /// <summary>Puts the field in the row into the primary key, or takes it out of it; `-1` asks nothing.</summary>
  public void ToggleKey(int row)
  {
    if (row < 0 || row >= _fields.Rows.Count) return;

    DataGridViewRow field = _fields.Rows[row];

    // A field that was in the key is taken out, and its Not null stays as it was. A field that was
    // not in the key goes to the end of the key, and Not null is set for it.
    if (!_keyed.Remove(field))
    {
      _keyed.Add(field);
      field.Cells[4].Value = true;
    }

    Numbered();
    Altered();
  }

  /// <summary>Moves the field in the row one place up (`-1`) or down (`1`); `-1` asks nothing and the ends do not move.</summary>
  public void MoveField(int row, int by)
  {
    int to = row + by;
    // A move off either end, or a row of -1, does nothing. For example, row 0 with by -1 gives to
    // -1 and returns.
    if (row < 0 || to < 0 || row >= _fields.Rows.Count || to >= _fields.Rows.Count) return;

    _fields.EndEdit();

    DataGridViewRow moving = _fields.Rows[row];
    int column = _fields.CurrentCell?.ColumnIndex ?? 0;

    // The row is out of the grid between the remove and the insert, so nothing may react to
    // changes until it is back.
    _filling = true;
    _fields.Rows.RemoveAt(row);
    _fields.Rows.Insert(to, moving);
    _filling = false;

    // Making a hidden cell current throws, so a hidden column such as Unsigned falls back to the
    // first column.
    _fields.CurrentCell = moving.Cells[_fields.Columns[column].Visible ? column : 0];

    Altered();
  }

  private void Numbered()
  {
    // Writing the Key cells raises cell changes, and those must not each rebuild the preview.
    _filling = true;

    foreach (DataGridViewRow row in _fields.Rows)
    {
      int at = _keyed.IndexOf(row);

      row.Cells[5].Value = at < 0 ? "" : (at + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    _filling = false;
  }

  /// <summary>The connection began: a table that was given to the page is read, and the tables it may refer to are
  /// listed again.</summary>
  public override void Connected()
  {
    if (Table is not null && _was is null && !_busy)
      ReadAsync();
    else
      Able();

    Tables();
  }

  public override Task LetGoAsync()
  {
    // The connection's own status is shown only when it has one and the connection is down.
    Say(View.Status.Length > 0 && !View.IsConnected ? View.Status : "Not connected.");
    Able();

    return Task.CompletedTask;
  }

  /// <summary>Reads the design of the table again.</summary>
  public Task Read() => ReadAsync();

  private async Task ReadAsync()
  {
    if (Table is not TablePath table || _busy || !View.IsConnected) return;

    _busy = true;
    Able();
    Say("Reading...");

    try
    {
      TableDesign design = await View.MetaAsync(table.Database, connection => TableDesigner.ReadAsync(connection, table));

      // The page may have been closed while the design was being read. After that, the controls
      // must not be touched.
      if (IsDisposed) return;

      Fill(design);
      Say($"{design.Columns.Count} field{(design.Columns.Count == 1 ? "" : "s")}, {design.Indexes.Count} index{(design.Indexes.Count == 1 ? "" : "es")}, {design.ForeignKeys.Count} foreign key{(design.ForeignKeys.Count == 1 ? "" : "s")}");
    }
    catch (Exception e) when (e is DatabaseException or IOException or Ssh.SshException or InvalidOperationException or OperationCanceledException)
    {
      // A database error that carries a code shows it after the message, in brackets.
      Say(e.Message + (e is DatabaseException full && full.Code is { Length: > 0 } code ? "  (" + code + ")" : ""), true);

      await View.FailedAsync(e);
    }
    finally
    {
      _busy = false;
      Able();
    }
  }

  /// <summary>The tables the connection has, offered as what the foreign keys can refer to.</summary>
  private async void Tables()
  {
    try
    {
      // Without a connection the list stays as it is, because nothing is added to it.
      IReadOnlyList<TableEntry> tables = View.IsConnected
        ? await View.TablesAsync(Database)
        : [];

      if (IsDisposed) return;

      DataGridViewComboBoxColumn column = (DataGridViewComboBoxColumn)_foreign.Columns[2];

      // Views are left out, and names already in the list are not added twice. Names are only
      // added here, never taken away.
      foreach (string name in tables.Where(table => !table.IsView).Select(table => Referred(table.Path.Schema, table.Path.Name)).Where(name => !column.Items.Contains(name)))
        column.Items.Add(name);
    }
    catch (Exception e) when (e is DatabaseException or IOException or Ssh.SshException or InvalidOperationException or OperationCanceledException) { }
  }

  /// <summary>What a referred table is called in its list: the bare name for a table in the page's own schema, the
  /// name with its schema for any other.</summary>
  private string Referred(string schema, string table) =>
    schema.Length > 0 && schema != (Table?.Schema ?? "") ? schema + "." + table : table;

  /// <summary>Puts a design on the screen, and remembers it as what was read.</summary>
  private void Fill(TableDesign design)
  {
    // Nothing is read into a new table: the preview gives the statements the design says and nothing else.
    _was = Table is null ? null : design;
    _filling = true;

    try
    {
      foreach (DataGridView grid in new[] { _fields, _indexes, _foreign })
      {
        grid.EndEdit();
        grid.Rows.Clear();
      }

      _keyed.Clear();

      DataGridViewComboBoxColumn types = (DataGridViewComboBoxColumn)_fields.Columns[1];

      foreach (DesignColumn column in design.Columns)
      {
        // A combo cell whose value is not among its items raises a data error, so a type the list
        // lacks is added before the row is.
        if (!types.Items.Contains(column.Type))
          types.Items.Add(column.Type);

        int row = _fields.Rows.Add(
          column.Name,
          column.Type,
          column.Length?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
          column.Decimals?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
          column.NotNull,
          "",
          column.Default ?? "",
          column.AutoIncrement,
          column.Unsigned,
          column.Comment);

        _fields.Rows[row].Tag = column;
      }

      foreach (string name in design.PrimaryKey)
      {
        // The key names are matched without regard to case. A name that matches no field is left
        // out of the key.
        DataGridViewRow? field = _fields.Rows.Cast<DataGridViewRow>().FirstOrDefault(row => string.Equals(Convert.ToString(row.Cells[0].Value, System.Globalization.CultureInfo.InvariantCulture), name, StringComparison.OrdinalIgnoreCase));

        if (field is not null) _keyed.Add(field);
      }

      foreach (DesignIndex index in design.Indexes)
      {
        int row = _indexes.Rows.Add(index.Name, string.Join(", ", index.Columns), index.Unique);

        _indexes.Rows[row].Tag = index;
      }

      DataGridViewComboBoxColumn refers = (DataGridViewComboBoxColumn)_foreign.Columns[2];

      foreach (DesignForeignKey foreign in design.ForeignKeys)
      {
        string table = Referred(foreign.Schema, foreign.Table);

        // A referred table that is not listed is added, so that its cell can hold it.
        if (!refers.Items.Contains(table)) refers.Items.Add(table);

        int row = _foreign.Rows.Add(foreign.Name, string.Join(", ", foreign.Columns), table, string.Join(", ", foreign.RefColumns),
          Actions.Contains(foreign.OnDelete) ? foreign.OnDelete : "", Actions.Contains(foreign.OnUpdate) ? foreign.OnUpdate : "");

        _foreign.Rows[row].Tag = foreign;
      }

      _name.Text = design.Name;
      _engine.Text = design.Engine;

      // The text box wants `\r\n` between lines, whatever the server gives back.
      _comment.Text = design.Comment.Replace("\r\n", "\n").Replace("\n", "\r\n");
    }
    finally
    {
      _filling = false;
    }

    // Numbered and Altered run after _filling is cleared. Numbered sets _filling for itself, and
    // Altered would otherwise do nothing.
    Numbered();
    Altered();
  }

  /// <summary>
  /// An empty cell gives "", never null, and the text is trimmed.
  /// </summary>
  private static string Cell(DataGridViewRow row, int column) => Convert.ToString(row.Cells[column].Value, System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";

  /// <summary>
  /// For example, "a, b,,c " gives [a, b, c]. Empty names are dropped.
  /// </summary>
  private static List<string> Names(string list) => [.. list.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0)];

  /// <summary>
  /// NumberStyles.None takes digits only. "12" gives 12, and "-3", " 12" with its spaces, "1,000"
  /// and "" give null, which means no length.
  /// </summary>
  private static int? Number(string text) => int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int number) ? number : null;

  /// <summary>What is on the page, as a design: the name, the fields in their grid order, the columns of the primary
  /// key, the indexes and the foreign keys, the comment and the engine.</summary>
  public TableDesign Now()
  {
    // A row with neither a name nor a type is not a field, and it is left out of the design and of
    // the key.
    List<DataGridViewRow> rows = [.. _fields.Rows.Cast<DataGridViewRow>().Where(row => Cell(row, 0).Length > 0 || Cell(row, 1).Length > 0)];

    return (_was ?? new()) with
    {
      Name = _name.Text.Trim(),
      Columns = [.. rows.Select(row => ((row.Tag as DesignColumn ?? new()) with
      {
        Name = Cell(row, 0),
        Type = Cell(row, 1),
        Length = Number(Cell(row, 2)),
        Decimals = Number(Cell(row, 3)),
        NotNull = row.Cells[4].Value is true,
        Default = Cell(row, 6) is var given && given.Length > 0 ? given : null,
        AutoIncrement = row.Cells[7].Value is true,
        Unsigned = row.Cells[8].Value is true,
        Comment = Cell(row, 9)
      }))],
      PrimaryKey = [.. _keyed.Where(rows.Contains).Select(row => Cell(row, 0))],
      Indexes = [.. _indexes.Rows.Cast<DataGridViewRow>().Where(row => Cell(row, 0).Length > 0 || Cell(row, 1).Length > 0)
        .Select(row => ((row.Tag as DesignIndex ?? new()) with
        {
          Name = Cell(row, 0),
          Columns = Names(Cell(row, 1)),
          Unique = row.Cells[2].Value is true
        }))],
      ForeignKeys = [.. _foreign.Rows.Cast<DataGridViewRow>().Where(row => Cell(row, 1).Length > 0 || Cell(row, 2).Length > 0)
        .Select(row =>
        {
          string table = Cell(row, 2);

          // A name with a dot carries its schema; a bare one keeps the schema that was read for the same table, and
          // has none otherwise.
          int dot = table.IndexOf('.');

          return ((row.Tag as DesignForeignKey ?? new()) with
          {
            Name = Cell(row, 0),
            Columns = Names(Cell(row, 1)),
            Schema = dot > 0 ? table[..dot] : row.Tag is DesignForeignKey was && was.Table == table ? was.Schema : "",
            Table = dot > 0 ? table[(dot + 1)..] : table,
            RefColumns = Names(Cell(row, 3)),
            OnDelete = Cell(row, 4),
            OnUpdate = Cell(row, 5)
          });
        })],
      Comment = _comment.Text.Replace("\r\n", "\n").Trim(),
      Engine = _engine.Text.Trim()
    };
  }

  /// <summary>The statements the page would send, or why it cannot send any.</summary>
  private (IReadOnlyList<string> Statements, string? Why) Planned(bool without = false)
  {
    TableDesign now = Now();

    // A new table needs a field. A table that was read is left to Check.
    if (now.Columns.Count == 0 && _was is null) return ([], "A table needs a field.");
    if (now.Name.Length == 0) return ([], "The table needs a name: it is given under Options.");

    string? wrong = TableDesigner.Check(View.Kind, now);
    if (wrong is not null) return ([], wrong);

    try
    {
      // With without set, the design that was read is compared with its Unsaid emptied.
      return (_was is null
        ? TableDesigner.Create(View.Kind, new(Database, "", now.Name), now)
        : TableDesigner.Alter(View.Kind, Table!, without ? _was with { Unsaid = [] } : _was, now), null);
    }
    catch (DatabaseException e)
    {
      return ([], e.Message);
    }
  }

  /// <summary>Follows a change: the title says whether there is something to save, and the SQL preview, when it is
  /// shown, what would be sent.</summary>
  private void Altered()
  {
    if (_filling) return;

    (IReadOnlyList<string> statements, string? why) = Planned();

    // A new table counts as changed once it has a field or a name. A read one counts as changed
    // when there is a statement to send, or a reason why none can be sent.
    bool changed = _was is null
      ? Now() is { } now && (now.Columns.Count > 0 || now.Name.Length > 0)
      : statements.Count > 0 || why is not null;

    Call(Table is null ? "New table" : Table.Name + " (design)", changed);

    if (_section == "SQL preview")
      _preview.Code = why is not null
        ? "-- " + why
        : statements.Count == 0 ? "-- Nothing to save: the table is as the page says."
        : string.Join(";\n\n", statements) + ";";

    Able();
  }

  /// <summary>Makes the table what the page says; `true` when it has been done.</summary>
  public Task<bool> Save() => SaveAsync();

  /// <summary>Sends the statements the page would send, on the data line, and reads the table again as the server
  /// now has it; the view hears that it was redesigned.</summary>
  private async Task<bool> SaveAsync()
  {
    if (_busy || !View.IsConnected) return false;

    (IReadOnlyList<string> statements, string? why) = Planned();

    if (why is not null)
    {
      Say(why, true);
      return false;
    }

    if (statements.Count == 0)
    {
      Say("Nothing to save: the table is as the page says.");
      return true;
    }

    TablePath? before = Table;
    TablePath after = (before ?? new(Database, "", "")) with { Name = Now().Name };

    _busy = true;
    Able();
    Say("Saving...");

    try
    {
      await View.DataAsync(after.Database, async connection =>
      {
        await UserAdmin.ApplyAsync(connection, statements);
        return true;
      });
    }
    catch (Exception e) when (e is DatabaseException or IOException or Ssh.SshException or InvalidOperationException or OperationCanceledException)
    {
      Say(e.Message + (e is DatabaseException full && full.Code is { Length: > 0 } code ? "  (" + code + ")" : ""), true);
      await View.FailedAsync(e);
      return false;
    }
    finally
    {
      _busy = false;
    }

    // The page is the table's from now on, under its name as saved; what the server has is read into it.
    Table = after;
    _was = null;
    if (before is null) View.Forget(after.Database);
    else await View.RedesignedAsync(before, after);

    if (IsDisposed) return true;

    Named();
    await ReadAsync();
    return true;
  }

  /// <summary>Adds a field as it would be typed; the index of its row.</summary>
  public int AddField(string name, string type, string length = "", bool notNull = false, string @default = "")
  {
    // A type the list does not hold is taken into it.
    DataGridViewComboBoxColumn types = (DataGridViewComboBoxColumn)_fields.Columns[1];

    if (!types.Items.Contains(type)) types.Items.Add(type);

    // The values follow the grid's column order: name, type, length, decimals, not null, key,
    // default, auto increment, unsigned and comment.
    int row = _fields.Rows.Add(name, type, length, "", notNull, "", @default, false, false, "");

    Altered();

    return row;
  }

  /// <summary>Gives the cell under the heading in the row a value, as typing it would.</summary>
  public void Type(int row, string heading, object value)
  {
    // A heading that no column has throws.
    DataGridViewColumn column = _fields.Columns.Cast<DataGridViewColumn>().First(column => column.HeaderText == heading);

    // A value that is new to a combo column is added to its items first, as Fill does.
    if (column is DataGridViewComboBoxColumn choices && !choices.Items.Contains(value)) choices.Items.Add(value);

    _fields.Rows[row].Cells[column.Index].Value = value;

    Altered();
  }

  /// <summary>Takes the field in the row away, like pressing the delete.</summary>
  public void DeleteField(int row)
  {
    // The row leaves the key before it leaves the grid, so that the key numbers are counted again
    // without it.
    _keyed.Remove(_fields.Rows[row]);
    _fields.Rows.RemoveAt(row);

    Numbered();
    Altered();
  }

  /// <summary>Adds an index.</summary>
  public void AddIndex(string name, string fields, bool unique)
  {
    _indexes.Rows.Add(name, fields, unique);

    Altered();
  }

  public void NameIt(string name) => _name.Text = name;

  public void Section(string section) => _sections[section].Checked = true;

  private void Say(string text, bool bad = false)
  {
    _says.ForeColor = bad ? Ui.Bad : SystemColors.ControlText;
    _says.Text = text;
  }

  protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
  {
    if (keyData == (Keys.Control | Keys.S))
    {
      SaveAsync();
      return true;
    }

    return base.ProcessCmdKey(ref msg, keyData);
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      _tips.Dispose();
      _bold.Dispose();
    }
    base.Dispose(disposing);
  }
}
