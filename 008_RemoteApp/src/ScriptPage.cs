using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Remote.Database;
using Remote.Ssh;

namespace Remote.App;

// The page on which SQL is written and run over a connection of its own.
//
// F5 or Ctrl+Enter run what is selected, or all of it. The first result that gives rows is shown in the grid, a
// thousand rows at a time, and each statement gets a line of what it did in the messages. Scripts are saved with the
// session, for a database or for the session as a whole.
internal sealed partial class ScriptPage : DatabasePage, ISqlCatalog
{
    public const int RowsAtATime = 1_000;

    private readonly string _unnamed;
    private DatabaseLine? _line;
    private DbReader? _reader;
    private CancellationTokenSource? _running;
    private bool _busy;
    private bool _settingIn;
    /// <summary>
    /// _taken and _mine together keep one result in the grid: _taken says some result was shown,
    /// _mine that it is the one being read now.
    /// </summary>
    private bool _taken;                 // some result's rows are the page's
    private bool _mine;                  // the result being read just now is one of those
    private bool _stopAsked;             // the server has been asked to let go of the statement running now
    private int _answering;              // statements a result has been brought back for, in Report
    private long _given;
    private string _lineIn = "";        // the database that connection's session has in it

    private readonly SplitContainer _split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
    private readonly SqlEditor _editor = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, VirtualMode = true, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false, RowHeadersVisible = false, BorderStyle = BorderStyle.None,
        SelectionMode = DataGridViewSelectionMode.CellSelect, ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, EnableHeadersVisualStyles = false
    };
    private readonly ToolRow _bar = new();
    private readonly Panel _foot = new() { Dock = DockStyle.Bottom, Height = Ui.Px(28) };
    private readonly Button _run = ToolRow.Make("Run", ToolIcon.Run), _stop = ToolRow.Make("Stop", ToolIcon.Stop),
        _save = ToolRow.Make("Save", ToolIcon.Save), _design = ToolRow.Make("Query builder", ToolIcon.Builder);
    private readonly Label _inLabel = new() { Text = "Database:", AutoSize = true };
    private readonly ComboBox _in = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(200) };
    private readonly Label _keys = new() { Text = "F5 runs; Ctrl+Enter runs the statement the caret is in; Ctrl+Space lists what can be written", AutoSize = true, ForeColor = Ui.Muted };
    private IReadOnlyList<string> _sent = [];           // the statements last sent, for the report of what they did
    private readonly Button _more = new() { Text = "More rows", Size = new(Ui.Px(96), Ui.Px(24)), Visible = false };
    private readonly Label _says = new() { AutoSize = true };
    private readonly RadioButton _showRows = ToolRow.Toggle("Rows", ToolIcon.Table), _showReport = ToolRow.Toggle("Messages", ToolIcon.Preview);
    private readonly DataGridView _messages = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false, RowHeadersVisible = false, Visible = false, BorderStyle = BorderStyle.None,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, EnableHeadersVisualStyles = false, CellBorderStyle = DataGridViewCellBorderStyle.Single
    };
    private readonly ToolTip _tips = new();
    private readonly Font _italic = new(Ui.BaseFont, FontStyle.Italic), _bold = new(Ui.BaseFont, FontStyle.Bold);
    private readonly List<object?[]> _rows = [];
    private readonly Stopwatch _since = new();      // since the last result was brought back
    private IReadOnlyList<DbColumn> _columns = [];
    private string _saved = "";                     // what was written when last saved or read here, to say it has been written over

    public ScriptPage(DatabaseView view, AppServices services, string scope, string name, string unnamed, string text = "", string table = "")
        : base(view, services, scope.Length == 0 ? view.Current : scope)
    {
        Scope = scope;
        ScopeTable = table;
        ScriptName = name;
        _unnamed = unnamed;
        _stop.Enabled = false;

        _bar.Add(_run, _stop, _save);
        _bar.Gap();
        _bar.Add(_design);
        _bar.Gap();
        _bar.Add(_inLabel, _in, _keys);

        _showRows.Location = new(Ui.Px(4), Ui.Px(1));
        _showReport.Location = new(_showRows.Right + Ui.Px(2), Ui.Px(1));
        _more.Location = new(_showReport.Right + Ui.Px(12), Ui.Px(2));
        _foot.Controls.AddRange([_showRows, _showReport, _more, _says]);
        _split.Panel1.Controls.Add(_editor);
        _split.Panel2.Controls.Add(_grid);      // the rows a result gave
        _split.Panel2.Controls.Add(_messages);  // or one line said for each statement

        // The report's look: one line a statement, laid out in columns the way the rows are.
        _messages.BackgroundColor = SystemColors.Window;
        _messages.GridColor = Ui.Border;
        _messages.ColumnHeadersDefaultCellStyle = new()
        {
            BackColor = Ui.Surface, ForeColor = SystemColors.WindowText, SelectionBackColor = Ui.Surface,
            SelectionForeColor = SystemColors.WindowText, Font = _bold
        };
        _messages.DefaultCellStyle = new() { BackColor = SystemColors.Window, ForeColor = SystemColors.WindowText, Font = Ui.BaseFont };
        _messages.ColumnHeadersHeight = Ui.Px(26);
        _messages.RowTemplate.Height = Ui.Px(22);
        _messages.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "", Width = Ui.Px(40), SortMode = DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = new() { Alignment = DataGridViewContentAlignment.MiddleRight, ForeColor = Ui.Muted } });
        _messages.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Statement", Width = Ui.Px(520), SortMode = DataGridViewColumnSortMode.NotSortable });
        _messages.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "What it did", Width = Ui.Px(420), SortMode = DataGridViewColumnSortMode.NotSortable });
        _messages.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Time", Width = Ui.Px(90), SortMode = DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = new() { Alignment = DataGridViewContentAlignment.MiddleRight } });

        _showRows.CheckedChanged += (_, _) =>   // one of the two result views, and the other set aside
        {
            _grid.Visible = _showRows.Checked;
            _messages.Visible = !_showRows.Checked;
        };
        _showRows.Checked = true;
        _split.Panel2.Controls.Add(_foot);      // with the foot along its own edge, below both
        Controls.Add(_split);
        // Docking runs from the last control added, so the bar takes its rows at the top before
        // the split fills what remains.
        Controls.Add(_bar);                     // last, so dock-fill leaves its rows

        _grid.BackgroundColor = SystemColors.Window;
        _grid.GridColor = Ui.Border;
        _grid.ColumnHeadersDefaultCellStyle = new()
        {
            BackColor = Ui.Surface, ForeColor = SystemColors.WindowText, SelectionBackColor = Ui.Surface,
            SelectionForeColor = SystemColors.WindowText, Font = _bold
        };
        _grid.DefaultCellStyle = new() { BackColor = SystemColors.Window, ForeColor = SystemColors.WindowText, Font = Ui.BaseFont };
        _grid.ColumnHeadersHeight = Ui.Px(26);
        _grid.RowTemplate.Height = Ui.Px(22);

        _editor.Kind = view.Kind;
        _editor.Catalog = this;                 // what it completes names from
        _editor.Code = text;
        _saved = _editor.Code;
        _tips.SetToolTip(_run, "Runs what is selected, or all of it (F5)");
        _tips.SetToolTip(_stop, "Asks the server to stop the statement; pressed again, no longer waits for it");
        _tips.SetToolTip(_save, "Saves the script with the session (Ctrl+S)");
        _tips.SetToolTip(_design, "Shows the SELECT the caret is in (or the one selected) on the query builder's sheet, to be changed there: tables, ticks and joins. With no SELECT there, the sheet is empty");
        _run.Click += (_, _) => _ = RunAsync(_editor.ToRun);
        _stop.Click += (_, _) => Stop();
        _save.Click += (_, _) => Save();
        _design.Click += (_, _) => _ = ToBuilder();

        _more.Click += (_, _) => _ = MoreAsync();
        _editor.RunAsked += one => _ = RunAsync(one);
        _editor.SaveAsked += () => Save();
        _editor.Edited += Named;
        _in.SelectedIndexChanged += (_, _) =>
        {
            if (_settingIn)
            {
                return;     // the list is being filled, not one being chosen
            }

            if (_in.SelectedItem is string name)
            {
                _ = UseAsync(name);
            }
        };

        TypeToFind.Attach(_grid);
        // Rows can be fewer than the grid's RowCount or shorter than the columns while a read is
        // under way; missing cells show as empty.
        _grid.CellValueNeeded += (_, e) => e.Value = e.RowIndex < _rows.Count && e.ColumnIndex < _rows[e.RowIndex].Length
            ? DatabaseView.Shown(_rows[e.RowIndex][e.ColumnIndex]) : "";
        _grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.RowIndex < _rows.Count && e.ColumnIndex < _rows[e.RowIndex].Length && _rows[e.RowIndex][e.ColumnIndex] is null && e.CellStyle is not null)
            {
                e.CellStyle.ForeColor = Ui.Muted;
                e.CellStyle.Font = _italic;         // a NULL is not as an empty text is
            }
        };

        Named();
        Fill();
        Say(view.IsConnected ? "Nothing was run yet." : "Not connected.");
    }

    public string Scope { get; private set; }       // the database it was written for; "" when it is the session's
    public string ScopeTable { get; private set; }  // the table it was written for, or ""

    /// <summary>Tie it to `database` and `table` instead.</summary>
    public void Rehomed(string database, string table)
    {
        Scope = database;
        ScopeTable = table;
    }

    public string ScriptName { get; private set; }
    public override PageMark Mark => PageMark.Lines;
    public override bool Working => _busy;

    /// <summary>
    /// Blank text is never counted as work to lose, even when it differs from what was saved.
    /// </summary>
    public override string? WouldLose => _editor.Code != _saved && _editor.Code.Trim().Length > 0
        ? $"what was written in {Title} and not saved" : null;

    public SqlEditor Editor => _editor;
    public string Sql { get => _editor.Code; set => _editor.Code = value; }
    public string Says => _says.Text;
    public IReadOnlyList<string> Columns => [.. _columns.Select(column => column.Name)];
    public IReadOnlyList<object?[]> Rows => _rows;
    public bool HasMore => _more.Visible;
    /// <summary>What the statements sent said they did, one line a statement: the statement and what it did (or the
    /// error it gave).</summary>
    public IReadOnlyList<string> Report
        => [.. _messages.Rows.Cast<DataGridViewRow>().Select(row => string.Join(" | ", row.Cells.Cast<DataGridViewCell>().Skip(1).Take(2).Select(cell => Convert.ToString(cell.Value, System.Globalization.CultureInfo.InvariantCulture))))];
    public bool ReportShown => _showReport.Checked;
    /// <summary>Run all that is in it.</summary>
    public Task RunNow() => RunAsync(_editor.Code);

    /// <summary>Replace what is in it with `sql`, without sending it.</summary>
    public void Write(string sql)
    {
        _editor.Code = sql;
        Named();
    }

    /// <summary>Send `sql`, apart from what is in it.</summary>
    public Task Run(string sql) => RunAsync(sql);

    /// <summary>Replace the first place `was` is written with `now`; false when it is not there.</summary>
    public bool Swap(string was, string now)
    {
        was = was.Replace("\r\n", "\n", StringComparison.Ordinal);
        // An empty `was` would match at 0, so it is taken as not found. Line ends are made "\n" to
        // match the editor's Plain text.
        int at = was.Length == 0 ? -1 : _editor.Plain.IndexOf(was, StringComparison.Ordinal);
        if (at < 0)
        {
            return false;
        }

        _editor.Replace(at, was.Length, now);
        Named();
        return true;
    }

    /// <summary>The SELECT that is selected, or else the one at the caret, drawn on the query builder's sheet to be
    /// changed there. When it is not a SELECT, or there is no connection, the sheet is opened empty.</summary>
    public async Task<BuilderPage?> ToBuilder()
    {
        // A trailing semicolon, and space around it, is cut so QueryReader sees the SELECT alone.
        string sql = (_editor.SelectedCode.Trim().Length > 0 ? _editor.SelectedCode : _editor.StatementHere).Trim().TrimEnd(';').TrimEnd();
        if (!View.IsConnected || !QueryReader.IsSelect(sql, View.Kind))
        {
            // Not a SELECT (nor connected to read one): the builder's sheet, empty.
            return View.NewBuilder(Database);
        }

        try
        {
            var (design, why) = await View.ReadQueryAsync(Database, sql);
            // The page may have been closed while the design was read; its connection went with
            // it, so nothing is opened for it.
            if (IsDisposed || !View.Pages.Contains(this))
            {
                return null;    // the page went (and its connection with it): the design read is nothing to show
            }

            if (design is null)
            {
                Say($"Not for the query builder's sheet: {why}", bad: true);
                return null;
            }

            return View.NewBuilder(Database, design, this, sql);
        }
        catch (Exception ex) when (ex is DatabaseException or IOException or SshException or InvalidOperationException or OperationCanceledException)
        {
            Say(ex.Message, bad: true);
            await View.FailedAsync(ex);
            return null;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.Post(this, () =>
        {
            if (_split.Height > Ui.Px(200))
            {
                // Gives the editor two fifths of the height, but never under 90 px; posted so the
                // split has its laid-out height first.
                _split.SplitterDistance = Math.Max(Ui.Px(90), _split.Height * 2 / 5);
            }
        });
    }

    /// <summary>Ask for the next lot of rows of a result still being read.</summary>
    public Task MoreNow() => MoreAsync();

    public bool Focus() => _editor.Focus();

    /// <summary>
    /// An unnamed script with only blank text is not marked as changed; a named one is marked on
    /// any difference from what was saved.
    /// </summary>
    private void Named() => Call(ScriptName ?? _unnamed, _editor.Code != _saved && (ScriptName is not null || _editor.Code.Trim().Length > 0));

    /// <summary>Write the script where the session will find it again, asking for a name when it has none yet and
    /// none is given. False when nothing was written.</summary>
    public bool Save(string? name = null)
    {
        name ??= ScriptName;

        if (name is null)
        {
            using AnswersDialog ask = new("Save the script", Scope.Length > 0 ? $"The script is saved for the database {Scope}." : "The script is saved for the session, not for one database.",
                [new SshPrompt("Name of the script:", Echo: true)]);
            // Headless, no dialog can be shown, so an unnamed script is not saved.
            if (Dialogs.Headless || ask.ShowDialog(this) != DialogResult.OK)
            {
                return false;
            }

            name = ask.Answers[0].Trim();
        }

        if (!SqlScriptStore.IsName(name))
        {
            Dialogs.Warn(this, "A script's name is a file's: it cannot be empty, nor hold \\ / : * ? \" < > |.");
            return false;
        }

        // Asked only for a first save; a script already named writes over its own file without
        // asking.
        if (ScriptName is null && Services.SqlScripts.Exists(View.Profile.Id, Scope, name, ScopeTable)
            && !Dialogs.Confirm(this, $"There is a script {name} already. Write over it?"))
        {
            return false;
        }

        try
        {
            Services.SqlScripts.Write(View.Profile.Id, Scope, name, _editor.Code, ScopeTable);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Warn(this, ex.Message);
            return false;
        }

        ScriptName = name;
        _saved = _editor.Code;
        Named();
        View.ScriptsChanged();
        return true;
    }

    /// <summary>Keep the tab's name following the script's file, when it has been renamed there.</summary>
    public void Renamed(string name)
    {
        ScriptName = name;
        Named();
    }

    // What its editor completes to: what the database says there is.
    IReadOnlyList<string> ISqlCatalog.Databases => View.Databases ?? [];

    IReadOnlyList<TableEntry>? ISqlCatalog.Tables
    {
        get
        {
            if (View.KnownTables(Database) is { } known)
            {
                return known;
            }

            // Not to be had without asking the database: asked, and offered again when it comes back.
            Learn(View.TablesAsync(Database));
            return null;
        }
    }

    IReadOnlyList<ColumnDefinition>? ISqlCatalog.Columns(TablePath table)
    {
        if (View.KnownShape(table) is { } known)
        {
            return known.Columns;
        }

        Learn(View.ShapeAsync(table));
        return null;
    }

    /// <summary>When what was asked for comes back, the editor's offer is made again.</summary>
    private async void Learn(Task asked)
    {
        if (!View.IsConnected)
        {
            return;
        }

        try
        {
            await asked;
            // The page may be gone by the time the answer comes back.
            if (!IsDisposed)
            {
                _editor.OfferAgain();
            }
        }
        catch (Exception ex) when (ex is DatabaseException or IOException or SshException or InvalidOperationException or OperationCanceledException)
        {
            // Nothing to offer then.
        }
    }

    public override void Connected()
    {
        if (Database.Length == 0)
        {
            Database = View.Current;
        }

        Fill();
        _ = ((ISqlCatalog)this).Tables; // the database's tables, in to complete a name
        if (_reader is null && !_busy)
        {
            Say("Connected.");
        }
    }

    private void Fill()
    {
        // Filling the list raises SelectedIndexChanged; _settingIn keeps that from being taken as
        // a choice and starting UseAsync.
        _settingIn = true;
        _in.Items.Clear();
        _in.Items.AddRange([.. View.Databases ?? []]);
        // No match, when Database is not among the listed names, leaves nothing selected.
        _in.SelectedItem = (View.Databases ?? []).FirstOrDefault(name => name.Equals(Database, StringComparison.OrdinalIgnoreCase));
        _settingIn = false;
        _bar.Show(_inLabel, View.Databases is not null);
        _bar.Show(_in, View.Databases is not null);
    }

    private async Task UseAsync(string database)
    {
        // Choosing while a run is busy, or choosing the database already in use, puts the box back
        // to Database instead of leaving a choice that was not applied.
        if (database.Equals(Database, StringComparison.Ordinal) || _busy)
        {
            Fill();     // put the box back
            return;
        }

        // Any half-read result belongs to the old database's session, so it is cancelled and
        // dropped before Database changes.
        await AbandonAsync();
        Database = database;
        if (View.Dialect.OneDatabasePerConnection)
        {
            await LetGoAsync();     // no session to switch: the next connection opens in what was chosen
        }

        Say($"SQL now runs in {database}.");
        _ = ((ISqlCatalog)this).Tables; // the database's tables, in to complete a name
    }

    private async Task<IDatabaseConnection> LineAsync()
    {
        var dialect = View.Dialect;
        if (_line is null)
        {
            // The 60-second limit covers opening the connection only; it is disposed once the line
            // is there and does not bound the statements run on it.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            _line = await View.NewLineAsync(Database, limit.Token);
            // Where USE is possible the new connection starts in the profile's database, so
            // _lineIn records that and the check below issues USE on first use.
            _lineIn = dialect.OneDatabasePerConnection ? Database : View.Profile.Database;
        }

        // Servers with one database per connection reopen instead; the rest switch with USE, and
        // only when the chosen database differs from what the session has, compared without case.
        if (!dialect.OneDatabasePerConnection && dialect.DatabasesSql is not null && Database.Length > 0 && !Database.Equals(_lineIn, StringComparison.OrdinalIgnoreCase))
        {
            await DatabaseConnector.RunAsync(_line.Connection, $"USE {dialect.Quote(Database)}");
            _lineIn = Database;
        }

        return _line.Connection;
    }

    /// <summary>Close the connection the page keeps.</summary>
    public override async Task LetGoAsync()
    {
        DatabaseLine? line = _line;
        // The reader is dropped without being disposed, as it lives on the connection being
        // closed.
        _reader = null;   // the connection going is a statement abandoned
        _line = null;
        _more.Visible = false;
        if (line is not null)
        {
            try { await line.DisposeAsync(); } catch (Exception ex) when (ex is DatabaseException or IOException or InvalidOperationException) { }
        }
    }

    /// <summary>Send `sql` over the page's own connection and show what it gives: the rows of its first result that
    /// has any, and a line in the report for each statement.</summary>
    private async Task RunAsync(string sql)
    {
        if (_busy || sql.Trim().Length == 0)
        {
            return;
        }

        if (!View.IsConnected)
        {
            Say("Not connected.", bad: true);
            return;
        }

        // A result still half read goes first: its rows are not this run's.
        await AbandonAsync();
        _rows.Clear();
        _grid.RowCount = 0;
        _grid.Columns.Clear();
        _columns = [];
        _messages.Rows.Clear();
        _taken = _mine = false;
        _answering = 0;
        _given = 0;
        _sent = SqlSyntax.Statements(sql, View.Kind);
        Busy(true);
        Say("Running...");
        try
        {
            _running?.Dispose();
            _running = new CancellationTokenSource();
            Stopwatch watch = Stopwatch.StartNew();
            _since.Restart();
            IDatabaseConnection connection = await LineAsync();
            _reader = await connection.ExecuteAsync(sql, _running.Token);
            await ShowAsync(watch);
        }
        catch (Exception ex) when (ex is DatabaseException or OperationCanceledException or IOException or SshException or InvalidOperationException)
        {
            await FailedAsync(ex);
        }
        finally
        {
            Busy(false);
        }
    }

    /// <summary>Read the next lot of rows of the result being held.</summary>
    private async Task MoreAsync()
    {
        if (_reader is null || _busy)
        {
            return;
        }

        Busy(true);
        try
        {
            // A new token each lot, so a stop pressed during an earlier lot does not cancel this
            // one.
            _running = new CancellationTokenSource();
            _since.Restart();
            await ShowAsync(Stopwatch.StartNew());
        }
        catch (Exception ex) when (ex is DatabaseException or OperationCanceledException or IOException or InvalidOperationException)
        {
            await FailedAsync(ex);  // reported, and the rows read already kept
        }
        finally
        {
            Busy(false);
        }
    }

    /// <summary>Read from the reader: the rows of the first result that gives any, a lot at a time, and a line in the
    /// report for each statement's result.</summary>
    private async Task ShowAsync(Stopwatch watch)
    {
        DbReader reader = _reader!;
        CancellationToken limit = _running!.Token;
        long changed = 0;   // what the statements that changed rows changed
        int others = 0;     // results with rows that are not shown
        int statements = 0;
        while (true)        // one result after another, until the batch has said what it is going to
        {
            // _taken lives across MoreAsync calls and is not cleared in the code here, so the
            // grid's columns are added once per shown result.
            if (reader.Columns.Count > 0 && !_taken)
            {
                // The first result to give rows is the one shown.
                _taken = _mine = true;
                _columns = reader.Columns;
                foreach (DbColumn column in _columns)
                {
                    _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = column.Name, ToolTipText = column.TypeName, SortMode = DataGridViewColumnSortMode.NotSortable, Width = Ui.Px(140) });
                }
            }
            else if (reader.Columns.Count > 0 && !_mine)
            {
                others++;   // one too, but of no use here: what it had is dropped as it is read
            }

            int read = 0;
            while (await reader.ReadAsync(limit) is { } cells)
            {
                _given++;
                if (_mine)
                {
                    _rows.Add(cells);
                    // Only the shown result stops at a thousand rows; rows of other results are
                    // counted in _given and dropped, so they never stop the loop.
                    if (++read == RowsAtATime)
                    {
                        break;      // enough for now: the rest of this and whatever follows wait for "More rows"
                    }
                }
            }

            // Reaching exactly RowsAtATime means the reader was left mid-result: it is kept in
            // _reader, and MoreAsync picks up in the same result with _mine still set.
            if (read == RowsAtATime)
            {
                _grid.RowCount = _rows.Count;
                _more.Visible = true;
                Say($"{_rows.Count:N0} rows shown, and there are more ({watch.ElapsedMilliseconds:N0} ms)");
                return;
            }

            // Reached only once a result has been read to its end, so a result split over several
            // "More rows" presses is counted and noted once.
            statements++;
            // Only results with no columns add to changed; Affected can be negative when the
            // server does not say, and Math.Max keeps that from lowering the sum.
            changed += reader.Columns.Count == 0 ? Math.Max(0, reader.Affected) : 0;
            Note(reader.Columns.Count > 0
                ? $"{_given:N0} row{(_given == 1 ? "" : "s")}" + (_mine ? "" : " (not shown: run it alone to see them)")
                : reader.Affected < 0 ? "Done" : $"{reader.Affected:N0} row{(reader.Affected == 1 ? "" : "s")} changed");
            if (_mine)
            {
                _grid.RowCount = _rows.Count;
            }

            if (!await reader.NextResultAsync(limit))
            {
                break;
            }

            // Cleared after the first result, so a later result with rows counts as one of the
            // others even though _taken stays set.
            _mine = false;
        }

        await FinishAsync();
        _more.Visible = false;
        (_taken ? _showRows : _showReport).Checked = true;  // what was read is what is looked at
        Say($"{(_taken ? $"{_rows.Count:N0} row{(_rows.Count == 1 ? "" : "s")}" : $"{changed:N0} row{(changed == 1 ? "" : "s")} changed")}" +
            (_taken && changed > 0 ? $", {changed:N0} changed" : "") +
            (statements > 1 ? $", {statements} statements" : "") +
            (others > 0 ? $" ({others} further result{(others == 1 ? "" : "s")} not shown: run {(others == 1 ? "its statement" : "their statements")} alone)" : "") +
            $" - {watch.ElapsedMilliseconds:N0} ms");

        // What was run may have changed what the database has: what is known of it is forgotten.
        if (!_taken || statements > 1)
        {
            View.Forget(Database);
        }
    }

    /// <summary>Report a read that failed or was stopped; a connection that was lost, or stopped on, is let go of, so
    /// the next statement gets another.</summary>
    private async Task FailedAsync(Exception ex)
    {
        // A DatabaseException counts as a stop only after Stop asked the server to cancel and the
        // connection is still up; a cancelled token is always a stop. Anything else is reported as
        // an error in red.
        bool interrupted = ex is OperationCanceledException || _stopAsked && ex is DatabaseException { ConnectionLost: false };
        bool lost = ex is DatabaseException { ConnectionLost: true } or IOException;   // the line dropped: what arrived is all there is
        // When the connection was lost the reader is not disposed, only dropped, since disposing
        // it would try to talk over a line that is gone.
        await FinishAsync(lost);    // not when the connection was lost: the reader has already let go of it
        _grid.RowCount = _rows.Count;
        _more.Visible = false;

        string said = interrupted ? "Stopped." : $"{ex.Message}{(ex is DatabaseException { Code: { Length: > 0 } it } ? $"  ({it})" : "")}";
        Note(said, bad: !interrupted);
        // Statements past the one that failed were never answered: they get one muted line
        // together, so a batch of ten that fails on the third shows three lines and "(7 more
        // statements)".
        if (_answering < _sent.Count)
        {
            int left = _sent.Count - _answering;
            int row = _messages.Rows.Add("", $"({left:N0} more statement{(left == 1 ? "" : "s")})", "Not run", "");
            _messages.Rows[row].DefaultCellStyle.ForeColor = Ui.Muted;    // never sent: said, not shown blank
        }

        (_taken && _rows.Count > 0 ? _showRows : _showReport).Checked = true;      // what arrived is still looked at
        Say(said, bad: !interrupted);
        // A lost line or a cancelled wait leaves the connection in an unknown state, so it is let
        // go of and the next run opens another through LineAsync.
        if (lost || ex is OperationCanceledException)
        {
            await LetGoAsync();
            await View.FailedAsync(ex, statement: true);
        }
    }

    private async Task FinishAsync(bool lost = false)
    {
        DbReader? reader = _reader;
        _reader = null;
        if (reader is not null && !lost)
        {
            try { await reader.DisposeAsync(); } catch (Exception ex) when (ex is DatabaseException or IOException or InvalidOperationException) { }
        }
    }

    /// <summary>When a statement is still being read, ask the server to stop it and let go of the reader.</summary>
    public async Task AbandonAsync()
    {
        if (_reader is null)
        {
            return;
        }

        if (_line is { } line)      // else the connection was already let go of.
        {
            // CancelAsync failing is ignored: the reader is let go of either way.
            try { await line.Connection.CancelAsync(); } catch (Exception ex) when (ex is DatabaseException or IOException or InvalidOperationException) { }
            await FinishAsync(lost: false);
            _more.Visible = false;
        }
    }

    /// <summary>First press: ask the server to stop the running statement. Second press, or when the connection is
    /// not there to ask: stop waiting for the reply.</summary>
    private void Stop()
    {
        // First press only asks the server, and returns; _stopAsked is reset by Busy, so every new
        // run starts back at the first press.
        if (_line is { } line && _busy && !_stopAsked)
        {
            _stopAsked = true;
            Say("Asking the server to stop...");
            _ = line.Connection.CancelAsync();
            return;
        }

        // Second press, or no connection: the token cancels the wait, which FailedAsync takes as a
        // stop and lets the connection go.
        _running?.Cancel();
    }

    private void Busy(bool busy)
    {
        _busy = busy;
        _stopAsked = false;
        _run.Enabled = _in.Enabled = !busy;
        _stop.Enabled = busy;
        // "More rows" is disabled while reading, as the reader reads one lot at a time.
        _more.Enabled = !busy;              // one lot at a time
    }

    private void Say(string text, bool bad = false)
    {
        _says.ForeColor = bad ? Ui.Bad : SystemColors.ControlText;
        _says.Text = text;
        // The status text is placed after the "More rows" button only when it shows, so Say is to
        // be called after _more.Visible changes.
        _says.Location = new(_more.Visible ? _more.Right + Ui.Px(10) : _showReport.Right + Ui.Px(14), Ui.Px(6));   // after the toggles, and the "More rows" button when it is there
    }

    /// <summary>One result given over, with a line for what it did: the statement's number, the statement
    /// (flattened), what came back of it (or the error it gave), and the time it took.</summary>
    private void Note(string did, bool bad = false)
    {
        // _answering indexes _sent: more results than statements sent (a statement giving several)
        // are labelled "(a further result)" instead of going out of range.
        string statement = _answering < _sent.Count ? _sent[_answering] : _sent.Count == 0 ? "" : "(a further result)";
        // Split on null splits on all whitespace, so line breaks and runs of spaces become single
        // spaces in the report's one line.
        string shown = string.Join(' ', statement.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var row = _messages.Rows[_messages.Rows.Add(
            (_answering + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            shown.Length > 400 ? shown[..400] + "..." : shown,
            did,
            $"{_since.ElapsedMilliseconds:N0} ms")];
        row.Cells[1].ToolTipText = statement.Length > 2_000 ? statement[..2_000] + "..." : statement;
        if (bad)
        {
            row.Cells[2].Style.ForeColor = Ui.Bad;
        }

        // _given and _since are per statement: both are reset here so the next line counts its own
        // rows and time.
        _answering++;
        _given = 0;
        _since.Restart();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _running?.Dispose();
            _italic.Dispose();
            _bold.Dispose();
            _tips.Dispose();
        }

        base.Dispose(disposing);
    }
}
