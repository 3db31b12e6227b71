using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Remote.Database;
using Remote.Ssh;

namespace Remote.App;

/// <summary>
/// A page that builds a <c>SELECT</c> by pointing and clicking: tables are dragged onto the sheet,
/// their columns are ticked, and joins are drawn between the columns they are joined on - or,
/// the other way round, the statement is typed at the right and read back onto the sheet. The
/// SQL is written into a script page as the clauses are ticked, so a query can be built up here
/// and then changed, run and saved there, without two kinds of query to keep in step.
/// </summary>
internal sealed class BuilderPage : DatabasePage, ISqlCatalog
{
    private readonly QueryCanvas _canvas;
    private readonly SplitContainer _whole;   // the tables to the left, the sheet and the SQL to the right
    private readonly SplitContainer _right;   // the sheet, with the clauses, above the SQL being written
    private readonly SplitContainer _middle;  // the sheet, on top of the clauses
    private readonly ToolRow _bar;
    private readonly Panel _foot;
    private readonly Panel _tabs;
    private readonly Panel _holder;           // the sheet of clauses, on top of which the grids are laid
    private readonly Panel _rows;             // the box rows of a LIMIT clause, shown instead of a grid
    private readonly Button _build, _run, _clear, _read;
    private readonly Label _how;
    private readonly TextBox _find;
    private readonly ListBox _tables;
    private readonly Dictionary<string, RadioButton> _clauses;
    private readonly Dictionary<string, DataGridView> _grids;
    private readonly CheckBox _distinct;
    private readonly TextBox _limit, _offset;
    private readonly ToolTip _tips;
    private readonly Font _bold;
    private readonly SqlEditor _sql;
    private readonly System.Windows.Forms.Timer _rested;
    private readonly Label _says;
    private List<TableEntry> _known = new();
    private readonly Dictionary<TablePath, Task<IReadOnlyDictionary<string, IReadOnlyList<string>>>> _json = new();
    private static readonly string[] Clauses = ["SELECT", "FROM", "WHERE", "GROUP BY", "HAVING", "ORDER BY", "LIMIT"];
    private QueryDesign _design;
    private ScriptPage? _script;
    private string _statement = "";    // what is in it, so that it is not replaced for what the user typed after
    private bool _written;             // the SQL was written by the user, and is to stay as it is typed
    private int _readings;             // which reading of the SQL has been asked for last, so that an answer to an older one does not stand
    private bool _filling;
    private bool _arranged;
    private Point _pressed;            // where a table was pressed in the list, for a drag of it onto the sheet

    /// <summary>How many rows of a JSON column are looked at for the paths into it.</summary>
    private const int Sampled = 50;

    public BuilderPage(DatabaseView view, AppServices services, string database, string title,
        QueryDesign? design = null, ScriptPage? from = null, string statement = "")
        : base(view, services, database)
    {
        _whole = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        _right = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2 };
        _middle = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        _bar = new ToolRow();
        _foot = new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(26) };
        _tabs = new Panel { Dock = DockStyle.Top, Height = Ui.Px(30) };
        _holder = new Panel { Dock = DockStyle.Fill };
        _rows = new Panel { Dock = DockStyle.Fill, Visible = false };
        _build = ToolRow.Make("Build", ToolIcon.Build);
        _run = ToolRow.Make("Build and run", ToolIcon.BuildRun);
        _clear = ToolRow.Make("Clear", ToolIcon.Clear);
        _read = ToolRow.Make("Read SQL", ToolIcon.ReadSql);
        _how = new Label
        {
            Text = "Drag tables onto the sheet, tick columns, drag a column onto another table's column to join - or write the SELECT at the right",
            AutoSize = true, ForeColor = Ui.Muted
        };
        _find = new TextBox { Dock = DockStyle.Top, PlaceholderText = "Find a table", BorderStyle = BorderStyle.FixedSingle };
        _tables = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };
        _distinct = new CheckBox { Text = "Only rows that differ (DISTINCT)", AutoSize = true };
        _rested = new System.Windows.Forms.Timer { Interval = 700 };
        _clauses = new();
        _grids = new();
        _tips = new ToolTip();
        _bold = new Font(Ui.BaseFont, FontStyle.Bold);
        _canvas = new QueryCanvas(_design = design ?? new QueryDesign(view.Kind, database))
        {
            Dock = DockStyle.Fill
        };
        _script = from;
        _statement = statement;

        _says = new Label { AutoSize = true, Location = new Point(Ui.Px(8), Ui.Px(5)) };
        _bar.Add(_build, _run, _clear);
        _bar.Gap();
        _bar.Add(_read);
        _bar.Gap();
        _bar.Add(_how);
        _foot.Controls.Add(_says);
        _sql = new SqlEditor { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Kind = view.Kind, Catalog = this };
        int left = Ui.Px(6);
        foreach (var name in Clauses)
        {
            var button = ToolRow.Toggle(name, ToolIcon.None);
            button.Location = new Point(left, Ui.Px(2));
            // A toggle also fires when it is unchecked, but only the one that turns on shows its
            // grid.
            button.CheckedChanged += (_, _) => { if (button.Checked) Pick(name); };
            _clauses[name] = button;
            _tabs.Controls.Add(button);
            left = button.Right + Ui.Px(2);
        }
        _distinct.Location = new Point(left + Ui.Px(14), Ui.Px(6));
        _tabs.Controls.Add(_distinct);

        var columns = Grid(true,
            Free("Column or expression", 300),
            Choice("Function", 130, QueryDesign.Aggregates),
            Plain("Named", 160));
        _grids["SELECT"] = columns;
        _grids["FROM"] = Grid(false,
            Plain("Column", 260, true), Choice("Join", 130, ["INNER JOIN", "LEFT JOIN", "RIGHT JOIN", "FULL JOIN"]),
            Plain("With column", 260, true));
        _grids["WHERE"] = Grid(true,
            Choice("", 70, ["AND", "OR"]),
            Free("Column or expression", 280), Choice("Is", 120, ["", .. QueryDesign.OperatorsOf(view.Kind)]),
            Plain("Value", 240));
        _grids["GROUP BY"] = Grid(true, Free("Column or expression", 300));
        _grids["HAVING"] = Grid(true,
            Choice("", 70, ["AND", "OR"]),
            Free("Column or expression", 280), Choice("Is", 120, ["", .. QueryDesign.OperatorsOf(view.Kind)]),
            Plain("Value", 240));
        // The AND / OR of the first condition joins it to nothing.
        GridChoices.FirstJoinsNothing(_grids["WHERE"], 0);
        GridChoices.FirstJoinsNothing(_grids["HAVING"], 0);
        _grids["ORDER BY"] = Grid(true,
            Free("Column or expression", 300), Choice("Order", 120, ["ASC", "DESC"]));

        // The rows of the LIMIT clause: how many, and after how many.
        _limit = new TextBox { Location = new Point(Ui.Px(110), Ui.Px(12)), Width = Ui.Px(90) };
        _offset = new TextBox { Location = new Point(Ui.Px(110), Ui.Px(44)), Width = Ui.Px(90) };
        _rows.Controls.AddRange(new Control[]
        {
            new Label { Text = "At the most", AutoSize = true, Location = new Point(Ui.Px(12), Ui.Px(15)) }, _limit,
            new Label { Text = "rows (empty: all of them)", AutoSize = true, Location = new Point(Ui.Px(208), Ui.Px(15)) },
            new Label { Text = "after skipping", AutoSize = true, Location = new Point(Ui.Px(12), Ui.Px(47)) }, _offset,
            new Label { Text = "rows", AutoSize = true, Location = new Point(Ui.Px(208), Ui.Px(47)) },
        });
        _holder.Controls.Add(_rows);
        // The LIMIT rows and every grid share the holder, and Pick makes exactly one of them
        // visible.
        foreach (var grid in _grids.Values) _holder.Controls.Add(grid);

        var left_panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Ui.Px(4)) };
        left_panel.Controls.Add(_tables);
        left_panel.Controls.Add(_find);
        _whole.Panel1.Controls.Add(left_panel);
        _middle.Panel1.Controls.Add(_canvas);
        _middle.Panel2.Controls.Add(_holder);
        _middle.Panel2.Controls.Add(_tabs);
        _right.Panel1.Controls.Add(_middle);
        _right.Panel2.Controls.Add(_sql);
        _whole.Panel2.Controls.Add(_right);
        Controls.Add(_whole);
        Controls.Add(_foot);
        Controls.Add(_bar);
        _tables.BackColor = SystemColors.Window;
        _tables.ForeColor = SystemColors.WindowText;

        _tips.SetToolTip(_build, "Puts the SQL into a script, to be changed further, run and saved");
        _tips.SetToolTip(_run, "Puts the SQL into a script and runs it");
        _tips.SetToolTip(_clear, "Takes every table out, and starts again");
        _tips.SetToolTip(_read, "Reads the SELECT that is written at the right onto the sheet now. (It is read by itself, a moment after it was changed.)");
        _tips.SetToolTip(_tables, "Double-click a table, or drag it onto the sheet, to put it into the query");

        _build.Click += (_, _) => Build(false);
        _run.Click += (_, _) => Build(true);
        _clear.Click += (_, _) => Clear();
        _read.Click += (_, _) => ReadAsync(_sql.Code);

        // The SQL typed at the right is read back onto the sheet a little while after the typing
        // stops, so that a statement that is put in line by line is read once, and not at every line.
        _sql.Edited += () => { _written = true; _rested.Stop(); _rested.Start(); Able(); };
        _rested.Tick += (_, _) => ReadAsync(_sql.Code);

        _sql.RunAsked += _ => Build(true);
        _find.TextChanged += (_, _) => List();
        TypeToFind.Attach(_tables);
        _tables.DoubleClick += (_, _) =>
        {
            if (_tables.SelectedItem is Listed listed) AddAsync(listed.Table.Path, null);
        };
        _tables.MouseDown += (_, e) =>
            _pressed = e.Button == MouseButtons.Left && _tables.IndexFromPoint(e.Location) >= 0 ? e.Location : Point.Empty;
        _tables.MouseMove += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || _pressed.IsEmpty) return;
            // The mouse must move further than the system drag size before a drag starts, so a
            // plain click or a double-click is not taken for one.
            if (Math.Abs(e.X - _pressed.X) <= SystemInformation.DragSize.Width
                && Math.Abs(e.Y - _pressed.Y) <= SystemInformation.DragSize.Height) return;
            var index = _tables.IndexFromPoint(_pressed);
            if (index >= 0 && _tables.Items[index] is Listed listed)
            {
                // The press is used up, so one press starts at most one drag.
                _pressed = Point.Empty;
                _tables.DoDragDrop(new DataObject("Welradex.Remote.QueryTable", listed.Table), DragDropEffects.Copy);
            }
        };
        _canvas.Changed += Refreshed;
        // The drop is handled after the drag event returns, and AddAsync awaits the session.
        _canvas.Dropped += (table, source, at) => Ui.Post(this, () =>
        {
            // A table dragged from another session's page is refused.
            if (source != null && !ReferenceEquals(source, View))
                Say("A query is of one session's tables: that table is another session's.", true);
            else
                AddAsync(table, at);
        });
        _canvas.RenameAsked += Rename;

        _distinct.CheckedChanged += (_, _) => Typed();
        _limit.TextChanged += (_, _) => Typed();
        _offset.TextChanged += (_, _) => Typed();

        View.ObjectsChanged += Opened;
        Call(title, false);
        // Checking the SELECT tab runs Pick, so one grid is showing before anything is filled.
        _clauses["SELECT"].Checked = true;
        Refreshed();
        Say(view.IsConnected ? "No tables in the query yet." : "Not connected.");
    }

    public override PageMark Mark => PageMark.Joined;

    public QueryDesign Design => _design;
    public QueryCanvas Canvas => _canvas;

    /// <summary>The statement as it is written here, as it is read elsewhere.</summary>
    public string Sql => _sql.Code;

    /// <summary>The statement is put here, as if it were typed, and is read back onto the sheet too.</summary>
    public Task<bool> Write(string sql)
    {
        _sql.Code = sql;
        _written = true;
        // Whatever the reading gives, the text stays as written, marked as the user's.
        return ReadAsync(sql);
    }

    /// <summary>What the page says of itself.</summary>
    public string Says => _says.Text;

    public IReadOnlyList<string> Offered
    {
        get
        {
            List<string> names = new();
            names.AddRange(_tables.Items.Cast<object>().Select(item => item.ToString() ?? ""));
            return names;
        }
    }

    private static DataGridViewTextBoxColumn Plain(string heading, int width, bool fixedText = false) => new()
    {
        HeaderText = heading, Width = Ui.Px(width), ReadOnly = fixedText,
        SortMode = DataGridViewColumnSortMode.NotSortable
    };

    private static DataGridViewComboBoxColumn Choice(string heading, int width, IEnumerable<string> choices)
    {
        var column = new DataGridViewComboBoxColumn { HeaderText = heading, Width = Ui.Px(width), FlatStyle = FlatStyle.Flat, SortMode = DataGridViewColumnSortMode.NotSortable };
        column.Items.AddRange(choices.ToArray());
        return column;
    }

    /// <summary>A choice of a column that may also be written, for an expression: it is marked with
    /// <c>GridChoices.Free</c>, so that the names on the sheet are offered in it.</summary>
    private static DataGridViewComboBoxColumn Free(string heading, int width) => new()
    {
        HeaderText = heading, Width = Ui.Px(width), FlatStyle = FlatStyle.Flat,
        SortMode = DataGridViewColumnSortMode.NotSortable, Tag = GridChoices.Free
    };

    private DataGridView Grid(bool growing, params DataGridViewColumn[] columns)
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, Visible = false,
            AllowUserToAddRows = growing, AllowUserToDeleteRows = true, AllowUserToResizeRows = false,
            RowHeadersWidth = Ui.Px(26), BorderStyle = BorderStyle.None,
            RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            EnableHeadersVisualStyles = false, EditMode = DataGridViewEditMode.EditOnEnter,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            BackgroundColor = SystemColors.Window, GridColor = Ui.Border
        };
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Ui.Surface, ForeColor = SystemColors.WindowText,
            SelectionBackColor = Ui.Surface, SelectionForeColor = SystemColors.WindowText, Font = _bold
        };
        grid.RowHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Ui.Surface, ForeColor = SystemColors.WindowText, SelectionBackColor = Ui.Accent
        };
        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = SystemColors.Window, ForeColor = SystemColors.WindowText, Font = Ui.BaseFont
        };
        grid.ColumnHeadersHeight = Ui.Px(26);
        grid.RowTemplate.Height = Ui.Px(24);
        grid.Columns.AddRange(columns);
        GridChoices.Wire(grid);
        grid.CellValueChanged += (_, e) => { if (e.RowIndex >= 0) Typed(); };
        grid.RowsRemoved += (_, _) => Typed();
        return grid;
    }

    /// <summary>Shows the grid of a clause, or the rows of the LIMIT clause.</summary>
    private void Pick(string clause)
    {
        foreach (var (name, grid) in _grids) grid.Visible = name == clause;
        _rows.Visible = clause == "LIMIT";
    }

    /// <summary>What is typed into the grids goes back onto the sheet, and into the SQL.</summary>
    private void Typed()
    {
        // Fill and Filled set this while they put values into the grids and boxes. Those values
        // raise CellValueChanged and TextChanged, which would otherwise read the half-filled grids
        // back into the design.
        if (_filling) return;
        // An edit in the grids wins over typed SQL: _written is cleared so Shown writes the
        // generated statement again, and a pending reading of the typed one is dropped.
        Sheeted();
        IEnumerable<DataGridViewRow> Rows(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow);
        _design.Select.Clear();
        _design.Select.AddRange(Rows(_grids["SELECT"]).Where(row => Cell(row, 0).Length > 0)
            .Select(row => new QueryColumn { Expression = Cell(row, 0), Aggregate = Cell(row, 1), Alias = Cell(row, 2) }));
        foreach (var (clause, conditions) in new (string, List<QueryCondition>)[] { ("WHERE", _design.Where), ("HAVING", _design.Having) })
        {
            conditions.Clear();
            // A condition with an empty column cell is left out, whatever its AND / OR, operator
            // or value holds.
            conditions.AddRange(Rows(_grids[clause]).Where(row => Cell(row, 1).Length > 0).Select(row => new QueryCondition
                { Or = Cell(row, 0) == "OR", Field = Cell(row, 1),
                  Operator = row.Cells[2].Value == null ? "=" : Cell(row, 2), Value = Cell(row, 3) }));
        }
        _design.GroupBy.Clear();
        // Rows whose column cell is blank after trimming are dropped rather than kept as empty
        // GROUP BY items.
        _design.GroupBy.AddRange(Rows(_grids["GROUP BY"]).Select(row => Cell(row, 0)).Where(field => field.Length > 0));
        _design.OrderBy.Clear();
        _design.OrderBy.AddRange(Rows(_grids["ORDER BY"]).Where(row => Cell(row, 0).Length > 0)
            .Select(row => new QueryOrder { Field = Cell(row, 0), Descending = Cell(row, 1) == "DESC" }));

        // A join is kept by the join that its row is tagged with: a row taken out of the grid takes
        // its join off the sheet.
        var kept = Rows(_grids["FROM"]).Select(row => ((QueryJoin)row.Tag!, Cell(row, 1))).ToList();
        // Joins are matched by reference, so a join is removed only when its own row is gone, not
        // when another join has equal values.
        _design.Joins.RemoveAll(join => !kept.Any(row => ReferenceEquals(row.Item1, join)));
        var swapped = false;
        foreach (var (join, kind) in kept)
        {
            var value = kind switch { "LEFT JOIN" => JoinKind.Left, "RIGHT JOIN" => JoinKind.Right,
                "FULL JOIN" => JoinKind.Full, _ => JoinKind.Inner };

            // A kind of join that the dialect does not have is not taken.
            if (value != join.Kind && _design.JoinKinds.Contains(value)) { _design.SetKind(join, value); swapped = true; }
        }

        _design.Distinct = _distinct.Checked;
        // NumberStyles.None allows digits only, with no sign, spaces or group separators. So "10"
        // gives 10, while "-5", "1,000" or "" give no limit. An unreadable offset gives 0.
        _design.Limit = long.TryParse(_limit.Text.Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out long limit) ? limit : null;
        _design.Offset = long.TryParse(_offset.Text.Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out long offset) ? offset : 0;
        _canvas.Sync();
        // The FROM grid is refilled after the current grid event returns, so its rows are not
        // cleared while the event that changed one of them is still being handled.
        if (swapped) Ui.Post(this, () => Fill("FROM"));
        Shown();
    }

    public void Refreshed()
    {
        Sheeted();
        Filled();
    }

    /// <summary>The sheet has gone one way or another, so any statement that was read from it is
    /// overrun, and one that is read later is the one that stands.</summary>
    private void Sheeted()
    {
        _written = false;
        _readings++;
        _rested.Stop();
    }

    private void Filled()
    {
        foreach (var clause in _grids.Keys) Fill(clause);
        _filling = true;
        _distinct.Checked = _design.Distinct;
        _limit.Text = _design.Limit?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // An offset of 0 is shown as an empty box, which Typed reads back as 0 again.
        _offset.Text = _design.Offset > 0 ? _design.Offset.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        _filling = false;
        _canvas.Sync();
        Shown();
    }

    private void Fill(string clause)
    {
        // Fill can run from a posted call after the page has been closed.
        if (IsDisposed) return;
        var grid = _grids[clause];
        _filling = true;
        try
        {
            // The edit in progress is ended first, so a half-typed cell does not survive the
            // clearing of the rows.
            grid.EndEdit();
            grid.Rows.Clear();
            IEnumerable<object?[]> rows = clause switch
            {
                "SELECT" => _design.Select.Select(column => new object?[] { column.Expression, column.Aggregate, column.Alias }),
                "WHERE" or "HAVING" => (clause == "WHERE" ? _design.Where : _design.Having).Select(condition => new object?[]
                    { condition.Or ? "OR" : "AND", condition.Field, condition.Operator, condition.Value }),
                "GROUP BY" => _design.GroupBy.Select(field => new object?[] { field }),
                "ORDER BY" => _design.OrderBy.Select(order => new object?[] { order.Field, order.Descending ? "DESC" : "ASC" }),
                _ => _design.Joins.Select(join => new object?[]
                    { _design.Ref(join.Left, join.LeftColumn), join.Kind.ToString().ToUpperInvariant() + " JOIN",
                      _design.Ref(join.Right, join.RightColumn) })
            };
            var values = rows.ToList();
            // The choices of a free column are the sheet's fields plus whatever the rows hold. A
            // typed expression that is not a field is then still a valid item of its combo box.
            // Empty texts and duplicates are left out.
            foreach (var column in grid.Columns.OfType<DataGridViewComboBoxColumn>().Where(column => Equals(column.Tag, GridChoices.Free)))
            {
                GridChoices.Offer(column, _design.Fields.Concat(values.Select(row => (string)row[column.Index]!))
                    .Where(text => text.Length > 0).Distinct().ToArray());
            }

            for (var i = 0; i < values.Count; i++)
                grid.Rows[grid.Rows.Add(values[i])].Tag = clause == "FROM" ? _design.Joins[i] : null;
        }
        finally { _filling = false; }
    }

    private void Shown()
    {
        // SQL typed by the user is never replaced here. The generated statement is written only
        // while the text is not marked as the user's.
        if (!_written) _sql.Code = _design.Sql();
        Able();
        Tell();
    }

    /// <summary>What the query holds, said in the foot of the page.</summary>
    private void Tell()
    {
        if (!View.IsConnected) return;
        // A page with no database and nothing known yet can only list tables after a database is
        // opened in the session tree.
        if (_design.Tables.Count == 0 && Wide && _known.Count == 0)
            Say("No database is open: open one in the session tree at the left, and its tables are listed here.");
        else if (_design.Tables.Count == 0)
            Say("No tables in the query yet.");
        else
            Say($"{_design.Tables.Count} table{(_design.Tables.Count == 1 ? "" : "s")}, {_design.Joins.Count} join{(_design.Joins.Count == 1 ? "" : "s")}"
                + (_design.Tables.Count > 1 && Loose() is { } alias ? $"   -   {alias} is joined to nothing: every row of it goes with every row of the others" : ""));
    }

    private void Able()
    {
        // With typed SQL, building needs only some text. Otherwise it needs at least one table on
        // the sheet.
        _build.Enabled = _run.Enabled = View.IsConnected && (_written
            ? _sql.Code.Trim().Length > 0 : _design.Tables.Count > 0);
        _clear.Enabled = _design.Tables.Count > 0;
        // Reading needs a connection, because the statement is parsed by the session.
        _read.Enabled = View.IsConnected && _sql.Code.Trim().Length > 0;
    }

    // What the editor offers as the SQL is typed: the session's databases, the tables listed here
    // or known in the database, and the columns of a table once its shape is known.
    IReadOnlyList<string> ISqlCatalog.Databases => View.Databases ?? [];
    IReadOnlyList<TableEntry> ISqlCatalog.Tables =>
        _known.Count > 0 ? _known : View.KnownTables(Database);
    IReadOnlyList<ColumnDefinition>? ISqlCatalog.Columns(TablePath table)
    {
        // When the shape is not known yet, no columns are offered now. It is fetched, and the
        // editor is asked to offer again once it arrives.
        if (View.KnownShape(table) is { } shape) return shape.Columns;
        Learn(View.ShapeAsync(table));
        return null;
    }

    private async void Learn(Task asked)
    {
        if (!View.IsConnected) return;
        // A failed fetch of the shape offers nothing more, and nothing is said. A page closed
        // meanwhile is not touched.
        try { await asked; if (!IsDisposed) _sql.OfferAgain(); }
        catch (Exception ex) when (ex is DatabaseException or System.IO.IOException or SshException or InvalidOperationException or OperationCanceledException) { }
    }

    /// <summary>
    /// The statement goes back onto the sheet. An answer to a reading older than the last one
    /// asked for does not stand.
    /// </summary>
    public async Task<bool> ReadAsync(string sql)
    {
        _rested.Stop();
        // Each reading takes a new number. Sheeted also raises _readings, so any edit of the sheet
        // or the grids outruns a reading still in flight.
        int reading = ++_readings;
        if (!View.IsConnected || sql.Trim().Length == 0) return false;
        try
        {
            var (design, reason) = await View.ReadQueryAsync(Database, sql);
            // An answer is dropped when another reading, or a change to the sheet, came after it
            // was asked for; only the newest one is put onto the sheet.
            if (IsDisposed || reading != _readings) return false;
            // A statement that the sheet cannot show leaves the design as it was, with the SQL
            // still as typed.
            if (design == null) { Say("The sheet does not show this SQL: " + reason, true); return false; }
            _design = design;

            // The JSON paths already known are put into the tables of the design that was read,
            // and asked for where they are not known yet.
            foreach (var table in design.Tables)
                if (_json.TryGetValue(table.Path, out var paths) && paths.IsCompletedSuccessfully)
                    Took(table, paths.Result);
            _canvas.Show(design);
            Filled();
            JsonAsync(design.Tables);
            return true;
        }
        catch (Exception ex) when (ex is DatabaseException or System.IO.IOException or SshException or InvalidOperationException or OperationCanceledException)
        {
            Say(ex.Message, true);
            await View.FailedAsync(ex);
            return false;
        }
    }

    /// <summary>The alias of a table that no join is drawn to or from, or nothing if none is: a cross
    /// join, which repeats every row of that table with every row of the other one.</summary>
    private string? Loose() => _design.Tables
        .FirstOrDefault(table => !_design.Joins.Any(join => ReferenceEquals(join.Left, table) || ReferenceEquals(join.Right, table)))?.Alias;

    /// <summary>Adds a row to the grid of a clause, as if it were typed there.</summary>
    public void TypeRow(string clause, params string[] values)
    {
        var grid = _grids[clause];
        foreach (var column in grid.Columns.OfType<DataGridViewComboBoxColumn>().Where(column =>
            column.Index < values.Length && !column.Items.Contains(values[column.Index])))
            column.Items.Add(values[column.Index]);
        grid.Rows.Add(values.Cast<object?>().ToArray());
        Typed();
    }

    /// <summary>Picks a clause, by the same action that its tab is.</summary>
    public void Clause(string clause) => _clauses[clause].Checked = true;

    /// <summary>Whether the AND / OR of the first row of a clause cannot be edited while that of
    /// the second row can.</summary>
    public bool FirstJoinsNothing(string clause)
    {
        var grid = _grids[clause];
        // BeginEdit returns false when the cell cannot be edited. The edit it starts is ended
        // again at once, so no value changes.
        bool Chosen(int row)
        {
            grid.CurrentCell = grid.Rows[row].Cells[0];
            var value = grid.IsCurrentCellInEditMode || grid.BeginEdit(false);
            grid.EndEdit();
            return value;
        }
        bool first = true, second = false;
        // The count includes the row for new entries, so two real rows are needed. With fewer, the
        // result is false.
        if (grid.Rows.Count > 2)
        {
            first = Chosen(0);
            second = Chosen(1);
        }
        // The current cell is cleared so that the probing leaves no cell selected or in edit.
        grid.CurrentCell = null;
        return !first && second;
    }

    /// <summary>What a clause holds, as its lines, to be shown when a statement is read here.</summary>
    public IReadOnlyList<string> Rows(string clause)
    {
        var grid = _grids[clause];
        List<string> rows = new();
        foreach (var row in grid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow))
            rows.Add(string.Join(" | ", row.Cells.Cast<DataGridViewCell>().Select(cell =>
                Convert.ToString(cell.Value, System.Globalization.CultureInfo.InvariantCulture))));
        return rows;
    }

    public override void Connected()
    {
        // A page opened with no database takes the session's current one once it connects.
        if (Database.Length == 0) Database = View.Current;
        ListAsync();
        JsonAsync(_design.Tables);
        Shown();
    }

    /// <summary>With no database behind it, every table of the session is to be had for the asking.</summary>
    public bool Wide => Database.Length == 0 && View.Databases != null;

    /// <summary>Databases coming and going in the session is another set of tables, so that a query
    /// with no database behind it is listed again.</summary>
    private void Opened()
    {
        if (Wide && View.IsConnected && !IsDisposed) ListAsync();
    }

    public override Task LetGoAsync()
    {
        _rested.Stop();
        _build.Enabled = _run.Enabled = _read.Enabled = false;
        Say(View.Status.Length > 0 && !View.IsConnected ? View.Status : "Not connected.");
        return Task.CompletedTask;
    }

    private async Task ListAsync()
    {
        try
        {
            // A page with no database lists only the tables the session already knows of, in every
            // database, without asking the server for more.
            _known = Wide
                ? View.Databases!.SelectMany(database => View.KnownTables(database) ?? []).ToList()
                : (await View.TablesAsync(Database)).ToList();
            if (IsDisposed) return;
            List();
            // Only a page with no database says something different when it has no tables listed.
            if (Wide) Tell();
        }
        catch (Exception ex) when (ex is DatabaseException or System.IO.IOException or SshException or InvalidOperationException or OperationCanceledException)
        {
            Say(ex.Message, true);
            await View.FailedAsync(ex);
        }
    }

    /// <summary>The tables of the session that match what is typed to find them, by where they are
    /// and what they are called.</summary>
    private void List()
    {
        var find = _find.Text.Trim();
        // The schema is put before the name only when the list holds more than one schema. A table
        // without a schema never gets one.
        var several = _known.Select(table => table.Path.Schema).Distinct().Count() > 1;
        var chosen = (_tables.SelectedItem as Listed)?.Table.Path;
        string Hit(TablePath path) => (Wide ? path.Database + "." : "")
            + (several && path.Schema.Length > 0 ? path.Schema + "." + path.Name : path.Name);

        _tables.BeginUpdate();
        _tables.Items.Clear();
        _tables.Items.AddRange(_known.Where(table => find.Length == 0
            || Hit(table.Path).Contains(find, StringComparison.OrdinalIgnoreCase))
            .Select(table => new Listed(table, Hit(table.Path))).ToArray());
        // The table that was selected stays selected when it is still in the filtered list.
        // Otherwise nothing is selected.
        _tables.SelectedItem = _tables.Items.Cast<Listed>().FirstOrDefault(listed => listed.Table.Path == chosen);
        _tables.EndUpdate();
    }

    private sealed record Listed(TableEntry Table, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>Puts a table onto the sheet, where it is dropped, with the columns to be chosen
    /// from, as they are in the session.</summary>
    public async Task<QueryTable?> AddAsync(TablePath table, Point? at = null)
    {
        if (!View.IsConnected) return null;

        // A query in a dialect is of one database: a join between tables of different databases is not
        // what that dialect knows, and is refused here, before the table is asked of at all.
        if (View.Dialect.OneDatabasePerConnection && table.Database.Equals(Database, StringComparison.OrdinalIgnoreCase) is false)
        {
            Say($"A query in {View.Dialect.Name} is of one database's tables: {table.Name} is in {table.Database}.", true);
            return null;
        }
        try
        {
            var shape = await View.ShapeAsync(table);
            // The page may have been closed while the shape was fetched.
            if (IsDisposed) return null;
            var added = _design.Add(table, shape.Columns.Select(column => column.Name).ToList());
            // The cached lookup is shared by path, so a table added a second time gets its paths
            // without another query.
            if (_json.TryGetValue(table, out var paths) && paths.IsCompletedSuccessfully)
                Took(added, paths.Result); // a table that was put on the sheet again, of which the JSON of the columns is known from before
            _canvas.Place(added, at);
            Refreshed();
            JsonAsync([added]);
            return added;
        }
        catch (Exception ex) when (ex is DatabaseException or System.IO.IOException or SshException or InvalidOperationException or OperationCanceledException)
        {
            Say(ex.Message, true);
            await View.FailedAsync(ex);
            return null;
        }
    }

    /// <summary>
    /// The paths into the JSON columns of the given tables are looked up, once for each table, and
    /// put into the tables; the sheet and the choices of columns are then brought up to date.
    /// </summary>
    private async Task JsonAsync(IReadOnlyList<QueryTable> tables)
    {
        if (!_design.HasJson || !View.IsConnected || tables.Count == 0) return;
        try
        {
            // The list is copied, so a change to it during the awaits below does not break the
            // loop.
            foreach (var table in tables.ToList())

            {
                // The lookup is cached as a task, so calls that overlap for the same table await
                // one query, not one each.
                if (!_json.TryGetValue(table.Path, out var asked))
                    _json[table.Path] = asked = PathsAsync(table.Path);
                try { Took(table, await asked); }
                catch { _json.Remove(table.Path); throw; } // a lookup that failed is asked again the next time

            }
        }
        catch (Exception ex) when (ex is DatabaseException or System.IO.IOException or SshException or InvalidOperationException or OperationCanceledException)
        {
            // Nothing more is said: the columns are then taken without the paths into them.
            await View.FailedAsync(ex);
        }
        // The canvas and the choices are brought up to date even when a lookup failed, so the
        // paths found before the failure are shown.
        if (!IsDisposed)
        {
            _canvas.Sync(); // the JSON paths of the columns are drawn, where they are known
            Offer();
        }
    }

    /// <summary>
    /// The paths into each JSON column of a table (<c>JsonPaths.Of</c>), off the values of up to
    /// <c>Sampled</c> rows that are not null.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> PathsAsync(TablePath table)
    {
        var found = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var shape = await View.ShapeAsync(table);
        // Only columns of the JSON kind are sampled, with one query each. A table without one
        // gives an empty map.
        foreach (var column in shape.Columns.Where(column => column.Kind == ColumnKind.Json))
        {
            var name = View.Dialect.Quote(column.Name);
            var rows = await View.DataAsync(table.Database, connection => DatabaseConnector.RowsAsync(connection,
                $"SELECT {name} FROM {View.Dialect.Table(table)} WHERE {name} IS NOT NULL LIMIT {Sampled}"));
            found[column.Name] = JsonPaths.Of(rows.Select(row => Convert.ToString(row[0], System.Globalization.CultureInfo.InvariantCulture)));
        }
        return found;
    }

    /// <summary>The paths that have been found for a table off its columns, and known from then on.</summary>
    private static void Took(QueryTable table, IReadOnlyDictionary<string, IReadOnlyList<string>> paths)
    {
        // Paths replace those already held for a column of the same name. Columns that are not in
        // the map keep what they had.
        foreach (var (name, text) in paths) table.Json[name] = text;
    }

    /// <summary>
    /// Adds the columns of the sheet that the choices of columns do not hold yet, so that they
    /// can be typed by column as well as dragged.
    /// </summary>
    private void Offer()
    {
        var names = _design.Fields;
        // Items are only added here, never removed. The choices shrink again when Fill rebuilds
        // them.
        foreach (var column in _grids.Values.SelectMany(grid => grid.Columns.OfType<DataGridViewComboBoxColumn>()
                     .Where(column => Equals(column.Tag, GridChoices.Free))))
            GridChoices.Offer(column, [.. column.Items.Cast<object>(), .. names.Where(name => !column.Items.Contains(name))]);
    }

    /// <summary>Gives a table the name that it is called by in this query.</summary>
    private void Rename(QueryTable table)
    {
        if (Dialogs.Headless) return;
        using var dialog = new AnswersDialog("The table's name in the query",
            $"What {table.Path.Name} is called in this query. A table that is in it twice needs two names.",
            new SshPrompt("Name:", true));
        dialog.Controls.OfType<TextBox>().First().Text = table.Alias;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var name = dialog.Answers[0].Trim();
        // A blank answer, or the same name again, changes nothing.
        if (name.Length == 0 || name == table.Alias) return;
        // Rename refuses a name that another table of the query already has.
        if (_design.Rename(table, name)) Refreshed();
        else Say($"Another table of the query is called {name} already.", true);
    }

    private void Clear()
    {
        // The tables are copied first, because Remove changes the list being walked.
        foreach (var table in _design.Tables.ToList()) _design.Remove(table);
        _design.Select.Clear();
        _design.Where.Clear();
        _design.Having.Clear();
        _design.GroupBy.Clear();
        _design.OrderBy.Clear();
        _design.Distinct = false;
        _design.Limit = null;
        _design.Offset = 0;
        Refreshed();
    }

    /// <summary>
    /// Puts the SQL into a script: into the one that came before, when it is still there and the
    /// SQL in it is the one that this page wrote, and into a new one otherwise, so that a script
    /// that is to be written by hand is not to be written over. Whatever is there is then run.
    /// </summary>
    public ScriptPage? Build(bool run)
    {
        // Typed SQL has its line ends made into "\n" and is trimmed, so it compares like the
        // stored _statement when the script is checked for changes.
        var sql = _written ? _sql.Code.Replace("\r\n", "\n", StringComparison.Ordinal).Trim() : _design.Sql();
        if (sql.Length == 0 || !View.IsConnected) return null;
        // The earlier script is reused when it is still open and still holds the statement this
        // page last put in it. Swap replaces that statement there and fails when the user has
        // changed it, and then a new script is opened.
        if (_script is { } again && View.Pages.Contains(again) && again.Swap(_statement, sql))
        {
            View.Front(again);
            // Swap has already put the new statement in place.
        }
        else
        {
            _script = View.NewScript(Database);
            _script.Write(sql);
        }
        // The statement is remembered, so the next Build can tell whether the script still holds
        // it.
        _statement = sql;
        // The statement is run even when it was only swapped into the script.
        if (run) _script.Run(sql);
        return _script;
    }

    /// <summary>Says something in the foot of the page, in the colour of bad news when it is.</summary>
    private void Say(string text, bool bad = false)
    {
        _says.ForeColor = bad ? Ui.Bad : SystemColors.ControlText;
        _says.Text = text;
    }

    /// <summary>The splitters are set once, the first time the page is big enough for them.</summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // The splitters are set only once, and only at a size where every minimum below fits. A
        // later resize never moves them back.
        if (_arranged || Width < Ui.Px(760) || Height < Ui.Px(420)) return;
        _arranged = true;
        _whole.SplitterDistance = Ui.Px(170);
        // The SQL pane gets 300 and the sheet the rest, never less than 300. At a scale of 1 and a
        // width of 900, the splitter is at 600; at a width of 500, it is at 300.
        _right.SplitterDistance = Math.Max(Ui.Px(300), _right.Width - Ui.Px(300));
        // The sheet takes three fifths of the height, at least 160. At a height of 500 that is
        // 300; at 200 it is 160.
        _middle.SplitterDistance = Math.Max(Ui.Px(160), _middle.Height * 3 / 5);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The session lives on after the page, so its event is unsubscribed to let the page
            // go.
            View.ObjectsChanged -= Opened;
            _rested.Dispose();
            _tips.Dispose();
            _bold.Dispose();
        }
        base.Dispose(disposing);
    }

    internal static string Cell(DataGridViewRow row, int column) =>
        Convert.ToString(row.Cells[column].Value, System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
}
