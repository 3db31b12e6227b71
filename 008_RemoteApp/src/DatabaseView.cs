using System; using System.Collections.Generic; using System.Data; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms;
using Remote.Database; using Remote.Ssh; using Remote.Sessions;
using static Remote.App.Ui;
namespace Remote.App;
/// <summary>The window of one database session.  A strip of pages sits over the objects page.  Lines to
/// the server are kept, one for each purpose.  What has been read about tables, their shapes and routines
/// is cached for each database.</summary>
internal sealed partial class DatabaseView : SessionView {
	private readonly PageStrip<DatabasePage> _strip = new();
	private readonly ObjectsPage _objects;
	private readonly Panel _holder = new() { Dock = DockStyle.Fill };
	private readonly Dictionary<string, Line> _lines = new(StringComparer.Ordinal);
	private readonly Dictionary<string, Task<Line>> _opening = new(StringComparer.Ordinal);
	private readonly Dictionary<string, List<TableEntry>> _tables = new(StringComparer.Ordinal);
	private readonly Dictionary<string, Task<IReadOnlyList<TableEntry>>> _askingTables = new(StringComparer.Ordinal);
	private readonly Dictionary<TablePath, TableDefinition> _shapes = [];
	private readonly Dictionary<TablePath, Task<TableDefinition>> _askingShapes = [];
	private readonly Dictionary<string, IReadOnlyList<TableDetail>> _details = new(StringComparer.Ordinal);
	private readonly Dictionary<string, Task<IReadOnlyList<TableDetail>>> _askingDetails = new(StringComparer.Ordinal);
	private readonly Dictionary<string, IReadOnlyList<RoutineEntry>> _routines = new(StringComparer.Ordinal);
	private readonly Dictionary<string, Task<IReadOnlyList<RoutineEntry>>> _askingRoutines = new(StringComparer.Ordinal);
	private SessionProfile _session;
	private int _scripts;
	private bool _dropping;
	private int _builders;

	public DatabaseView(AppServices services, SessionProfile profile) : base(services, profile) {
		_session = profile;
		Kind = profile.DatabaseKind ?? DatabaseKind.Sqlite;
		Dialect = SqlDialect.For(Kind);
		Controls.Add(_holder);
		Controls.Add(_strip);
		_objects = new ObjectsPage(this, services);
		Add(_objects);
		_strip.SelectionChanged += ShowSelected;
		_strip.CloseRequested += page => CloseAsync(page);
		_strip.NewRequested += () => NewScript(Page is ScriptPage script ? script.Scope : Page?.Database ?? "");
		ShowSelected();
	}

	public DatabaseKind Kind { get; }
	public SqlDialect Dialect { get; }
	public string Current { get; private set; } = "";
	/// <summary>The server's databases once known, or null.</summary>
	public IReadOnlyList<string>? Databases { get; private set; }
	public event Action? ObjectsChanged;
	public override bool Busy => _strip.Pages.Any(page => page.Working || page.WouldLose is not null);
	public string? Unsaved => _strip.Pages.Select(page => page.WouldLose).OfType<string>().ToList() is { Count: > 0 } lost ? string.Join(", and ", lost) : null;
	/// <summary>Every page, in order.</summary>
	public IReadOnlyList<DatabasePage> Pages => _strip.Pages;
	public DatabasePage? Page => _strip.Selected;
	public ObjectsPage Objects => _objects;
	/// <summary>Bring the objects page forward and, when connected, show one group in it.</summary>
	public void ShowObjects(string database, ObjectGroup group) {
		_strip.Select(_objects);
		if (IsConnected) _objects.Show(database, group);
	}

	/// <summary>When connected, show one group in the objects page with one object chosen, without bringing
	/// the page forward.</summary>
	public void PointObjects(string database, ObjectGroup group, object? chosen) { if (IsConnected) _objects.Show(database, group, chosen); }
	/// <summary>Bring a page forward without the window's menu having to call Select itself.</summary>
	public void Front(DatabasePage page) => _strip.Select(page);

	/// <summary>Opens the session's first line, in its own database, and reads which databases it has: the one
	/// the session names, or every one the server lists.  Then each page reads what it shows.</summary>
	public override async Task ConnectAsync() {
		// A second connect while one is under way or done is ignored.
		if (State is SessionState.Connecting or SessionState.Connected) return;
		Set(SessionState.Connecting, _session.DatabaseKind == DatabaseKind.Sqlite ? "Opening " + _session.Database + "..." : $"Connecting to {_session.Host}...");
		try {
			var line = await LineAsync("meta", _session.Database);
			Current = Dialect.DatabasesSql is null ? "" : _session.Database;
			await DatabasesAsync();
			var connection = line.Is.Connection;
			SetDetail(SessionProfile.ProtocolName(_session.Protocol) + " " + connection.ServerVersion);
			Set(SessionState.Connected, "Connected - " + SessionProfile.ProtocolName(_session.Protocol) + " " + connection.ServerVersion + (connection.Secured.Length > 0 ? ", " + connection.Secured : "") + (line.Is.Tunnel is null ? "" : ", through SSH"));
			Services.Sessions.Connected(Profile.Id);
		} catch (Exception ex) when (ex is DatabaseException or IOException or SshException or InvalidOperationException or OperationCanceledException) {
			await DropAsync();
			Set(SessionState.Disconnected, ex is OperationCanceledException ? "Canceled." : ex.Message + (ex is DatabaseException { Code: { Length: > 0 } code } ? "  (" + code + ")" : ""));
			Services.Log(Profile.Target + ": " + ex.Message);
			return;
		}
		foreach (var page in _strip.Pages.ToList()) page.Connected();
		ObjectsChanged?.Invoke();
	}

	public override async Task DisconnectAsync() { await DropAsync(); if (State != SessionState.Disconnected) Set(SessionState.Disconnected, "Disconnected"); }

	/// <summary>Takes in a failure met on a line.  One that leaves the line broken - the connection lost, its
	/// stream or its SSH session gone - means the session is gone: every line is let go of, the status says
	/// so and, with <paramref name="dialog"/>, a message does too.  A failure on a page's own line, running a
	/// <paramref name="statement"/>, took only that line with it, unless what carries the lines broke.</summary>
	public async Task FailedAsync(Exception ex, bool dialog = true, bool statement = false) {
		var lost = statement ? ex is IOException or SshException : ex is DatabaseException { ConnectionLost: true } or IOException or SshException;
		if (!lost || State != SessionState.Connected) return;
		Services.Log(Profile.Target + ": " + ex.Message);
		await DropAsync();
		Set(SessionState.Disconnected, "The connection was lost: " + ex.Message);
		if (dialog) Dialogs.Warn(this, $"The connection to {Profile.DisplayName} was lost: {ex.Message}\r\n\r\nConnect again to go on.");
	}

	/// <summary>The server's databases: only the one the session names, or all it lists; null where the
	/// server is one database, as SQLite's file is.  Read once for each connection.</summary>
	public async Task<IReadOnlyList<string>?> DatabasesAsync() {
		if (Databases is not null || Dialect.DatabasesSql is not { } sql) return Databases;
		if (_session.Database.Length > 0) return Databases = [_session.Database];
		var rows = await AskAsync(await LineAsync("meta", _session.Database), sql);
		Databases = rows.Select(row => Convert.ToString(row[0], CultureInfo.InvariantCulture) ?? "").Where(name => name.Length > 0).ToList();
		ObjectsChanged?.Invoke();
		return Databases;
	}

	/// <summary>Whether the session's line in the tree has something under it to show: the database named,
	/// when one is, among the server's.</summary>
	public bool Expanded(string? database) => IsConnected && (database is null || Databases is null || Databases.Contains(database, StringComparer.OrdinalIgnoreCase));

	/// <summary>Reads what a database holds - its tables and views, and its routines where the server lists
	/// them - for the tree to show under it.</summary>
	public async Task ExpandDatabaseAsync(string database) {
		await TablesAsync(database);
		if (Dialect.RoutinesSql(database) is not null) await RoutinesAsync(database);
	}

	/// <summary>Let go of every line and every cached answer, and have each page let go of what it holds.</summary>
	private async Task DropAsync() {
		// Guards against running twice at once, since disconnecting and page clean-up can both
		// lead here.  The flag is reset in finally, so one failed drop does not block every later
		// one.
		if (_dropping) return; _dropping = true;
		try {
			// The lines are copied out before the maps are cleared.  Every cached answer goes with
			// them, so nothing read on an old connection is reused after reconnecting.
			var lines = _lines.Values.ToList(); _lines.Clear(); _opening.Clear(); _tables.Clear(); _askingTables.Clear(); _shapes.Clear(); _askingShapes.Clear(); _details.Clear(); _askingDetails.Clear(); _routines.Clear(); _askingRoutines.Clear(); Databases = null;
			// Pages let go before the lines are disposed, so a page still working can finish with
			// a line that is still open.
			foreach (var page in _strip.Pages.ToList()) await page.LetGoAsync();
			// A line that is already broken may throw when it is disposed.  Those errors are
			// swallowed so the rest of the lines are still closed.
			foreach (var line in lines) try { await line.Is.DisposeAsync(); } catch (Exception ex) when (ex is DatabaseException or IOException or InvalidOperationException) { }
		} finally { _dropping = false; }
		// Raised outside the try, so listeners only hear of the change once the drop has finished.
		ObjectsChanged?.Invoke();
	}

	/// <summary>One line for each purpose, opened on first use.  When the dialect needs one connection per
	/// database, each database gets its own line.</summary>
	private Task<Line> LineAsync(string purpose, string database) {
		// With a dialect that has one database per connection the key carries the database, e.g.
		// "meta|shop"; otherwise every database shares "meta|", so one line serves them all.
		var key = purpose + "|" + (Dialect.OneDatabasePerConnection ? database : "");
		if (_lines.TryGetValue(key, out var line)) return Task.FromResult(line);
		// The task being opened is stored before it is awaited, so callers that arrive while a
		// line is opening share that task instead of opening a second line for the same key.
		return _opening.TryGetValue(key, out var opening) ? opening : _opening[key] = OpenAsync(key, database);
	}

	private async Task<Line> OpenAsync(string key, string database) {
		try {
			using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
			// The open gets 60 seconds.  Past that the token is cancelled and the failure reaches
			// every caller that shares the task.
			var line = new Line(await DatabaseLine.OpenAsync(Services, _session, this, Dialect.OneDatabasePerConnection && database is { Length: > 0 } name ? name : null, limit.Token));
			_lines[key] = line;
			// OpenAsync runs synchronously until its first await, and that can happen before
			// LineAsync has stored the task in _opening.  Removing the key here in finally
			// therefore has to run after that store, or a stale task could stay in _opening.
			return line;
		} finally { _opening.Remove(key); }
	}

	/// <summary>A line of its own for one piece of work.  The caller disposes of it.</summary>
	public Task<DatabaseLine> NewLineAsync(string database, CancellationToken cancellationToken) =>
		DatabaseLine.OpenAsync(Services, _session, this, Dialect.OneDatabasePerConnection && database is { Length: > 0 } name ? name : null, cancellationToken);

	private static async Task<List<object[]>> AskAsync(Line line, string sql) {
		// Each line takes one caller at a time.  The gate is released in finally, so a failed
		// query does not leave the line locked.
		await line.Gate.WaitAsync();
		try { return await DatabaseConnector.RowsAsync(line.Is.Connection, sql, CancellationToken.None); } finally { line.Gate.Release(); }
	}

	/// <summary>Work on the data line, for one caller at a time.</summary>
	public async Task<T> DataAsync<T>(string database, Func<IDatabaseConnection, Task<T>> work) {
		var line = await LineAsync("data", database);
		await line.Gate.WaitAsync();
		try { return await work(line.Is.Connection); } finally { line.Gate.Release(); }
	}

	/// <summary>A query run on the count line, behind that line's gate.</summary>
	public async Task<List<object[]>> CountAsync(string database, string sql) => await AskAsync(await LineAsync("count", database), sql);

	/// <summary>The tables and views of a database.  They are asked for at most once and then cached.</summary>
	public Task<IReadOnlyList<TableEntry>> TablesAsync(string database) {
		if (_tables.TryGetValue(database, out var list)) return Task.FromResult<IReadOnlyList<TableEntry>>(list);
		// Asks made at the same time for one database share one task, so the server is asked once.
		// A failure is not cached; the next call asks again.
		return _askingTables.TryGetValue(database, out var task) ? task : _askingTables[database] = AskTablesAsync(database);
	}

	private async Task<IReadOnlyList<TableEntry>> AskTablesAsync(string database) {
		try {
			var line = await LineAsync("meta", database);
			// Columns 0, 1 and 2 of the dialect's rows are schema, name and type.  Any type that
			// contains "VIEW", in any case, marks a view.
			var list = (await AskAsync(line, Dialect.TablesSql(database))).Select(row => new TableEntry(new TablePath(database, Convert.ToString(row[0], CultureInfo.InvariantCulture) ?? "", Convert.ToString(row[1], CultureInfo.InvariantCulture) ?? ""), (Convert.ToString(row[2], CultureInfo.InvariantCulture) ?? "").Contains("VIEW", StringComparison.OrdinalIgnoreCase))).ToList();
			_tables[database] = list; ObjectsChanged?.Invoke(); return list;
		} finally { _askingTables.Remove(database); }
	}

	public Task<IReadOnlyList<TableDetail>> DetailsAsync(string database) {
		if (_details.TryGetValue(database, out var list)) return Task.FromResult(list);
		return _askingDetails.TryGetValue(database, out var task) ? task : _askingDetails[database] = AskDetailsAsync(database);
	}

	private async Task<IReadOnlyList<TableDetail>> AskDetailsAsync(string database) {
		try {
			var line = await LineAsync("meta", database);
			IReadOnlyList<TableDetail> list;
			await line.Gate.WaitAsync();
			try { list = await Dialect.DetailsAsync(line.Is.Connection, database, CancellationToken.None); } finally { line.Gate.Release(); }
			_details[database] = list;
			// The details also rebuild the plain table list, so both caches describe the same read
			// and later TablesAsync calls need no round trip.
			_tables[database] = list.Select(detail => new TableEntry(detail.Path, detail.IsView)).ToList();
			ObjectsChanged?.Invoke();
			return list;
		} finally { _askingDetails.Remove(database); }
	}

	public IReadOnlyList<TableDetail>? KnownDetails(string database) => _details.GetValueOrDefault(database);

	/// <summary>The dialect's list of its procedures and functions, read at most once per database.  The source
	/// of a routine comes later, one at a time, as Open asks.</summary>
	public Task<IReadOnlyList<RoutineEntry>> RoutinesAsync(string database) {
		if (_routines.TryGetValue(database, out var list)) return Task.FromResult(list);
		return _askingRoutines.TryGetValue(database, out var task) ? task : _askingRoutines[database] = AskRoutinesAsync(database);
	}

	private async Task<IReadOnlyList<RoutineEntry>> AskRoutinesAsync(string database) {
		try {
			IReadOnlyList<RoutineEntry> list = Array.Empty<RoutineEntry>();
			// A dialect with no routines query gives an empty list, and that empty list is cached
			// too, so the server is not asked again.  Columns 0 to 4 are schema, name, kind, a
			// string field and a date; a kind that contains "PROCEDURE" marks a procedure.
			if (Dialect.RoutinesSql(database) is { } sql) { var line = await LineAsync("meta", database); list = (await AskAsync(line, sql)).Select(row => new RoutineEntry(new TablePath(database, Convert.ToString(row[0], CultureInfo.InvariantCulture) ?? "", Convert.ToString(row[1], CultureInfo.InvariantCulture) ?? ""), (Convert.ToString(row[2], CultureInfo.InvariantCulture) ?? "").Contains("PROCEDURE", StringComparison.OrdinalIgnoreCase), Convert.ToString(row[3], CultureInfo.InvariantCulture) ?? "", row[4] as DateTime?)).ToList(); }
			_routines[database] = list; ObjectsChanged?.Invoke(); return list;
		} finally { _askingRoutines.Remove(database); }
	}

	public IReadOnlyList<RoutineEntry>? KnownRoutines(string database) => _routines.GetValueOrDefault(database);

	/// <summary>Opens a routine's source in a new script page.  If the server gives no source, it says so.</summary>
	public async Task OpenRoutineAsync(RoutineEntry routine) {
		// A dialect with no source query makes this do nothing, with no message.
		if (Dialect.RoutineSourceSql(routine) is not (var sql, var column)) return;
		try {
			var rows = await AskAsync(await LineAsync("meta", routine.Path.Database), sql);
			// The source is taken only from the first row, and only when the chosen column exists
			// and holds a string.  No rows, or a null, count as no text.
			if (rows is [{ } row, ..] && column < row.Length && row[column] is string text) {
				var page = new ScriptPage(this, Services, routine.Path.Database, null, routine.Path.Name, text);
				Add(page); page.Connected(); page.Focus();
			} else Dialogs.Info(this, "The server gives no text for " + routine.Path.Name + ": it may not be yours to read.");
		} catch (Exception ex) when (ex is DatabaseException or IOException or SshException or InvalidOperationException) { Dialogs.Warn(this, ex.Message); await FailedAsync(ex); }
	}

	/// <summary>What is already known, without asking the server.</summary>
	public IReadOnlyList<TableEntry>? KnownTables(string database) => _tables.GetValueOrDefault(database);

	public Task<TableDefinition> ShapeAsync(TablePath table, bool again = false) {
		// With again set the cached shape is skipped and read afresh.  A read already under way
		// for the same table is still shared.
		if (!again && _shapes.TryGetValue(table, out var shape)) return Task.FromResult(shape);
		return _askingShapes.TryGetValue(table, out var task) ? task : _askingShapes[table] = AskShapeAsync(table);
	}

	private async Task<TableDefinition> AskShapeAsync(TablePath table) {
		try {
			var line = await LineAsync("meta", table.Database);
			await line.Gate.WaitAsync();
			// The shape is stored while the gate is held, before anyone awaiting the task sees the
			// result.
			try { return _shapes[table] = await Dialect.DescribeAsync(line.Is.Connection, table, CancellationToken.None); } finally { line.Gate.Release(); }
		} finally { _askingShapes.Remove(table); }
	}

	public TableDefinition? KnownShape(TablePath table) => _shapes.GetValueOrDefault(table);

	/// <summary>Drops what is cached, for one database or for all of them.</summary>
	public void Forget(string? database = null) {
		if (database is null) { _tables.Clear(); _shapes.Clear(); _details.Clear(); _routines.Clear(); }
		else {
			_tables.Remove(database); _details.Remove(database); _routines.Remove(database);
			// Shape keys are paths, so only the shapes of this database are picked out.  The list
			// is materialised first because the dictionary cannot change while it is being
			// enumerated.
			foreach (var table in _shapes.Keys.Where(table => table.Database == database).ToList()) _shapes.Remove(table);
		}
		ObjectsChanged?.Invoke();
	}

	public void ScriptsChanged() => ObjectsChanged?.Invoke();

	/// <summary>Open the table's page, or take the one already open of it.</summary>
	public TablePage OpenTable(TablePath table, bool isView = false) {
		if (_strip.Pages.OfType<TablePage>().FirstOrDefault(open => open.Table == table) is { } open) { _strip.Select(open); return open; }
		var page = new TablePage(this, Services, table, isView);
		Add(page);
		if (IsConnected) page.Connected();
		return page;
	}

	/// <summary>A query in a new page, to be typed and Go.</summary>
	public ScriptPage NewScript(string database, string text = "") {
		// Until the database list is known the scope stays empty.  Script numbers only ever grow,
		// so a closed "Script 2" is never numbered again.
		var page = new ScriptPage(this, Services, Databases is null ? "" : database, null, $"Script {++_scripts}", text);
		Add(page); if (IsConnected) page.Connected(); page.Focus();
		return page;
	}

	/// <summary>A saved script, opened afresh or taken forward if it is already open.</summary>
	public ScriptPage? OpenScript(string database, string name, string table = "") {
		if (PageOf(database, table, name) is { } open) { _strip.Select(open); return open; }
		string text;
		try { text = Services.SqlScripts.Read(Profile.Id, database, name, table); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Dialogs.Warn(this, ex.Message); ScriptsChanged(); return null; }
		var page = new ScriptPage(this, Services, database, name, name, text, table);
		Add(page);
		if (IsConnected) page.Connected();
		page.Focus();
		return page;
	}

	/// <summary>The scripts kept for a database, read when asked rather than held open.</summary>
	public IReadOnlyList<string> Scripts(string database, string table = "") => Services.SqlScripts.Names(Profile.Id, database, table);
	public IReadOnlyList<string> ScriptTables(string database) => Services.SqlScripts.Tables(Profile.Id, database);

	/// <summary>Every script kept for a database, both loose and under each of its tables.</summary>
	public IReadOnlyList<ScriptNode> AllScripts(string database) => Scripts(database).Select(name => new ScriptNode(this, database, name)).Concat(ScriptTables(database).SelectMany(table => Scripts(database, table).Select(name => new ScriptNode(this, database, name, table)))).ToList();

	/// <summary>
	/// Script names match without regard to case.  Database and table scope must match exactly.
	/// </summary>
	private ScriptPage? PageOf(string database, string table, string name) => _strip.Pages.OfType<ScriptPage>().FirstOrDefault(open => open.Scope == database && open.ScopeTable == table && string.Equals(open.ScriptName, name, StringComparison.OrdinalIgnoreCase));

	public void RenameScript(string database, string name, string to, string table = "") {
		Services.SqlScripts.Rename(Profile.Id, database, name, to, table);
		PageOf(database, table, name)?.Renamed(to);
		ScriptsChanged();
	}

	public void DeleteScript(string database, string name, string table = "") {
		Services.SqlScripts.Delete(Profile.Id, database, name, table);
		ScriptsChanged();
	}

	public void MoveScript(ScriptNode script, string database, string table) {
		Services.SqlScripts.Move(Profile.Id, script.Database, script.Table, script.Name, database, table);
		PageOf(script.Database, script.Table, script.Name)?.Rehomed(database, table);
		ScriptsChanged();
	}

	/// <summary>
	/// Pages start hidden.  ShowSelected decides which one is visible.
	/// </summary>
	private void Add(DatabasePage page) { page.Visible = false; _holder.Controls.Add(page); _strip.Add(page); }
	private void ShowSelected() {
		foreach (var page in _strip.Pages) page.Visible = page == _strip.Selected;
		_strip.Selected?.BringToFront();
	}

	/// <summary>Closes a page that is neither fixed nor already gone.  If the caller wants it asked and the page
	/// would lose something, it asks first.</summary>
	public async Task<bool> CloseAsync(DatabasePage page, bool ask = true) {
		// Fixed pages, such as the objects page, never close.  A page already removed gives false,
		// so a second close does nothing.
		if (page.Fixed || !_strip.Pages.Contains(page)) return false;
		if (ask && page.WouldLose is { } lost && !Dialogs.Confirm(this, "Close it and lose " + lost + "?", true)) return false;
		// The page leaves the strip and the holder before it lets go and is disposed, so it is not
		// shown again while it is being torn down.
		_strip.Remove(page);
		_holder.Controls.Remove(page);
		await page.LetGoAsync();
		page.Dispose();
		return true;
	}

	/// <summary>Abandon every open script page.</summary>
	public async Task AbandonAsync() { foreach (var page in _strip.Pages.OfType<ScriptPage>().ToList()) await page.AbandonAsync(); }

	private sealed class Line(DatabaseLine line) {
		public DatabaseLine Is { get; } = line;
		public SemaphoreSlim Gate { get; } = new(1, 1);
	}

	/// <summary>How a cell's value is shown.  Long text and binary values are cut short.  Dates, times and
	/// numbers use the invariant culture.</summary>
	public static string Shown(object? value) => value switch {
		null or DBNull => "(null)", string s => s.Length > 2000 ? s[..2000] + "..." : s, byte[] bytes => "0x" + Convert.ToHexString(bytes, 0, Math.Min(bytes.Length, 24)) + (bytes.Length > 24 ? $"...  ({bytes.Length:N0} bytes)" : ""),
		bool flag => flag ? "true" : "false", DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), DateTime date => date.ToString(date.Ticks % TimeSpan.TicksPerSecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
		DateTimeOffset moment => moment.ToString(moment.Ticks % TimeSpan.TicksPerSecond == 0 ? "yyyy-MM-dd HH:mm:ss zzz" : "yyyy-MM-dd HH:mm:ss.FFFFFFF zzz", CultureInfo.InvariantCulture),
		TimeSpan span => (span < TimeSpan.Zero ? "-" : "") + string.Create(CultureInfo.InvariantCulture, $"{(int)span.Duration().TotalHours:00}:{span.Duration().Minutes:00}:{span.Duration().Seconds:00}") + (span.Ticks % TimeSpan.TicksPerSecond == 0 ? "" : "." + (Math.Abs(span.Ticks) % TimeSpan.TicksPerSecond).ToString("0000000", CultureInfo.InvariantCulture).TrimEnd('0')),
		IFormattable number => number.ToString(null, CultureInfo.InvariantCulture), _ => value.ToString() ?? ""
	};

	/// <summary>Work on the meta line, for one caller at a time.</summary>
	public async Task<T> MetaAsync<T>(string database, Func<IDatabaseConnection, Task<T>> work) {
		var line = await LineAsync("meta", database); await line.Gate.WaitAsync();
		try { return await work(line.Is.Connection); } finally { line.Gate.Release(); }
	}

	/// <summary>Facts about a table, read on the meta line.</summary>
	public Task<IReadOnlyList<TableFact>> InfoAsync(TablePath table, bool isView) => MetaAsync(table.Database, connection => TableTools.InfoAsync(connection, table, isView, CancellationToken.None));

	/// <summary>The design page of a table, or of a new table when none is given.</summary>
	public DesignPage OpenDesign(string database, TablePath? table = null) {
		if (table is not null && _strip.Pages.OfType<DesignPage>().FirstOrDefault(open => open.Table == table) is { } open) { _strip.Select(open); return open; }
		var page = new DesignPage(this, Services, Databases is null ? "" : database, table);
		Add(page);
		if (IsConnected) page.Connected();
		return page;
	}

	/// <summary>A new visual query builder page, started from a design or a statement when one is given.</summary>
	public BuilderPage NewBuilder(string database, QueryDesign? design = null, ScriptPage? from = null, string statement = "") {
		var page = new BuilderPage(this, Services, Databases is null ? "" : database.Length > 0 ? database : Current, $"Query {++_builders}", design, from, statement);
		Add(page); if (IsConnected) page.Connected();
		return page;
	}

	/// <summary>The diagram of one database, or the one already open of it.</summary>
	public DiagramPage OpenDiagram(string database) {
		database = Databases is null ? "" : database.Length > 0 ? database : Current;
		if (_strip.Pages.OfType<DiagramPage>().FirstOrDefault(open => open.Database.Equals(database, StringComparison.OrdinalIgnoreCase)) is { } open) { _strip.Select(open); return open; }
		var page = new DiagramPage(this, Services, database);
		Add(page);
		if (IsConnected) page.Connected();
		return page;
	}

	/// <summary>Reads a query into a design and returns what could not be read.  Each table the query names is
	/// looked up among the tables the server has, along with its columns.</summary>
	public async Task<(QueryDesign? Design, string Remainder)> ReadQueryAsync(string database, string sql) {
		if (QueryReader.Tables(sql, Kind, out var remainder) is not { } names) return (null, remainder);
		var found = new Dictionary<string, (TablePath Table, IReadOnlyList<string> Names)>(StringComparer.Ordinal);
		// Names that repeat in the query are looked up once, keyed by NameKey.
		foreach (var name in names.Where(name => !found.ContainsKey(NameKey(name)))) {
			// A name is looked up in another database only when it carries one: two parts on
			// MySql, three elsewhere.  Dialects that keep one database per connection always stay
			// in the given database.
			var other = Dialect.OneDatabasePerConnection || name.Count != (Kind is DatabaseKind.MySql ? 2 : 3) ? null : Databases?.FirstOrDefault(known => known.Equals(name[0], StringComparison.OrdinalIgnoreCase));
			var tables = await TablesAsync(other ?? database);
			// SQLite's own catalogue calls its main database "main".  A name read with the schema main is
			// looked up as a name with no schema.
			IReadOnlyList<string> key = Kind == DatabaseKind.Sqlite && name is [var sch, var tbl] && sch.Equals("main", StringComparison.OrdinalIgnoreCase) ? new[] { tbl } : name;
			if (QueryReader.Find(tables, key, Kind) is { } entry) {
				found[NameKey(name)] = (entry.Path, (await ShapeAsync(entry.Path)).Columns.Select(column => column.Name).ToList());
			}
		}
		return (QueryReader.Read(sql, Kind, database, name => found.TryGetValue(NameKey(name), out var hit) ? hit : null, out remainder), remainder);
	}

	internal static string NameKey(IReadOnlyList<string> name) => string.Join('\u0001', name);

	/// <summary>The activity page, or the one already open.</summary>
	public ActivityPage OpenActivity() {
		if (_strip.Pages.OfType<ActivityPage>().FirstOrDefault() is { } open) { _strip.Select(open); return open; }
		var page = new ActivityPage(this, Services, Databases is null ? "" : Current);
		Add(page);
		if (IsConnected) page.Connected();
		return page;
	}

	/// <summary>The users page.  An open users page is brought forward, unless a kind is asked for.</summary>
	public UsersPage OpenUsers(string database, DatabaseKind? to = null) {
		if (to is null && _strip.Pages.OfType<UsersPage>().FirstOrDefault() is { } open) { _strip.Select(open); return open; }
		var page = new UsersPage(this, Services, to is null ? Databases is null ? "" : database.Length > 0 ? database : Current : database, to);
		Add(page);
		if (IsConnected) page.Connected();
		return page;
	}

	/// <summary>Tell the diagrams that a table is gone.  Close the pages that show the table or design it.</summary>
	private async Task CloseOfAsync(TablePath table) {
		foreach (var open in _strip.Pages.OfType<DiagramPage>().ToList()) open.Gone(table);
		// Pages are closed without asking.  Callers check Waiting first, or else the table is
		// already gone.
		foreach (var open in _strip.Pages.Where(page => (page as TablePage)?.Table == table || (page as DesignPage)?.Table == table).ToList()) await CloseAsync(open, false);
	}

	public async Task RedesignedAsync(TablePath before, TablePath after) {
		Forget(after.Database);
		foreach (var open in _strip.Pages.OfType<DiagramPage>().ToList()) open.Redesigned(before, after);
		foreach (var open in _strip.Pages.OfType<TablePage>().Where(page => page.Table == before).ToList()) {
			// A design kept under the same name reloads its open pages.  A renamed table closes
			// them.
			if (before == after) open.Reshaped();
			else await CloseAsync(open, false);
		}
	}

	/// <summary>Closes the pages of a database, after asking about anything they would lose.  Then lets go of
	/// the database's own lines and of what is cached for it.</summary>
	public async Task<bool> CloseDatabaseAsync(string database) {
		var lost = _strip.Pages.Where(page => !page.Fixed && page.Database.Equals(database, StringComparison.OrdinalIgnoreCase)).ToList();
		var wouldLose = lost.Select(page => page.WouldLose).OfType<string>().ToList();
		if (wouldLose.Count > 0 && !Dialogs.Confirm(this, $"Close {database} and lose {string.Join(", and ", wouldLose)}?", true)) return false;
		foreach (var page in lost) await CloseAsync(page, false);
		if (_objects.Database.Equals(database, StringComparison.OrdinalIgnoreCase) && Databases is not null && IsConnected) _objects.Show("", _objects.Group);
		// The session's own database keeps its lines.  Only extra per-database lines, keyed
		// "purpose|database", are disposed.
		if (Dialect.OneDatabasePerConnection && !database.Equals(_session.Database, StringComparison.OrdinalIgnoreCase)) foreach (var purpose in new[] { "meta", "data", "count" }) if (_lines.Remove(purpose + "|" + database, out var line)) try { await line.Is.DisposeAsync(); } catch (Exception ex) when (ex is DatabaseException or IOException or InvalidOperationException) { }
		Forget(database);
		return true;
	}

	/// <summary>Release the scripts kept under a table that is gone, and make the open ones loose.</summary>
	private void Released(TablePath table) {
		var key = SqlScriptStore.Key(table);
		var pages = _strip.Pages.OfType<ScriptPage>().Where(page => page.Scope == table.Database && page.ScopeTable == key).ToList();
		Services.SqlScripts.Release(Profile.Id, table.Database, key);
		// The open pages are gathered before the store is released, while they still carry the
		// table key.
		foreach (var page in pages) page.Rehomed(table.Database, "");
	}

	/// <summary>What a page of the table, or its design, would lose, if anything.</summary>
	private string? Waiting(TablePath table) => _strip.Pages.Where(page => (page as TablePage)?.Table == table || (page as DesignPage)?.Table == table).Select(page => page.WouldLose).FirstOrDefault(lost => lost is not null);

	/// <summary>Delete a table or view after asking.</summary>
	public async Task<string?> DeleteTableAsync(TablePath table, bool isView) => await DoAsync(async () => {
		var what = isView ? "view" : "table";
		if (!Dialogs.Confirm(this, $"Delete the {what} {table.Name}{(isView ? "" : " and every row in it")}? This cannot be undone.", true)) return null;
		await DataAsync(table.Database, connection => DatabaseConnector.RunAsync(connection, TableTools.DropSql(Dialect, table, isView), CancellationToken.None));
		await CloseOfAsync(table); Released(table); Forget(table.Database);
		return $"The {what} {table.Name} was deleted.";
	});

	/// <summary>Delete several tables and views, one after another, after asking.</summary>
	public async Task<string?> DeleteTablesAsync(IReadOnlyList<TableEntry> tables) => await DoAsync(async () => {
		if (tables.Count == 0 || !Dialogs.Confirm(this, $"Delete {tables.Count} tables and views - {Listed(tables.Select(table => table.Path.Name))} - with every row in them? This cannot be undone.", true)) return null;
		var deleted = 0;
		try {
			foreach (var table in tables) { await DataAsync(table.Path.Database, connection => DatabaseConnector.RunAsync(connection, TableTools.DropSql(Dialect, table.Path, table.IsView), CancellationToken.None)); await CloseOfAsync(table.Path); Released(table.Path); deleted++; }
		} finally { if (tables.Count > 0) Forget(tables[0].Path.Database); }
		return $"{deleted} table{(deleted == 1 ? "" : "s")} deleted.";
	});

	public async Task<string?> EmptyTablesAsync(IReadOnlyList<TablePath> tables, bool truncate) => await DoAsync(async () => {
		if (tables.Select(Waiting).FirstOrDefault(waiting => waiting is not null) is { } lost) { Dialogs.Info(this, "There are " + lost + ". Apply or discard them first."); return null; }
		if (tables.Count == 0 || !Dialogs.Confirm(this, $"{(truncate ? "Truncate" : "Empty")} {tables.Count} tables - {Listed(tables.Select(table => table.Name))}? Every row in them goes, and it cannot be undone.", true)) return null;
		var emptied = 0;
		try {
			foreach (var table in tables) {
				await DataAsync(table.Database, async connection => {
					if (truncate) await TableTools.TruncateAsync(connection, table, CancellationToken.None);
					else await DatabaseConnector.RunAsync(connection, TableTools.EmptySql(Dialect, table), CancellationToken.None);
					return true;
				});
				// A table counts as emptied only after its statement returns.  Open pages of it
				// are read again straight away.
				emptied++; foreach (var open in _strip.Pages.OfType<TablePage>().Where(page => page.Table == table).ToList()) open.Read();
			}
		} finally { if (tables.Count > 0) Forget(tables[0].Database); }
		return $"{emptied} table{(emptied == 1 ? "" : "s")} {(truncate ? "truncated" : "emptied")}.";
	});

	/// <summary>Writes several tables to one file, with the views last.  If the writing fails, the file is
	/// deleted.</summary>
	public async Task<string?> DumpTablesAsync(IReadOnlyList<TableEntry> tables, bool rows, string file) => await DoAsync(async () => {
		long written = 0;
		try {
			await WorkDialog.RunAsync(this, $"Writing {tables.Count} tables to a file", async (say, stop) => {
				// The whole dump uses one line of its own, opened on the first table's database,
				// so the shared lines stay free.  An empty list throws here.
				await using var line = await NewLineAsync(tables[0].Path.Database, stop);
				var stream = new StreamWriter(file, false, new UTF8Encoding(false));
				// OrderBy is stable and false sorts first, so the tables keep their order and the
				// views come after them.
				using (stream) foreach (var table in tables.OrderBy(entry => entry.IsView)) {
					say("Writing " + table.Path.Name + "...");
					void tell(long done) => say($"{table.Path.Name}: {done:N0} rows written");
					var did = written;
					// The running total is copied before the await, so the sum stays right even
					// though written is also captured by the closure.
					written = did + await TableTools.DumpAsync(line.Connection, table.Path, table.IsView, stream, rows, tell, stop);
					await stream.WriteAsync("\n");
				}
			});
		} catch {
			try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
			throw;
		}
		return $"{tables.Count} tables were written to {file}" + (rows ? $", with {written:N0} row{(written == 1 ? "" : "s")}." : ".");
	});

	/// <summary>
	/// At most six names are listed: nine names give the first six, then " and 3 more".
	/// </summary>
	private static string Listed(IEnumerable<string> names) { var all = names.ToList(); return string.Join(", ", all.Take(6)) + (all.Count > 6 ? $" and {all.Count - 6} more" : ""); }

	/// <summary>Empty or truncate a table after asking.</summary>
	public async Task<string?> EmptyTableAsync(TablePath table, bool truncate) => await DoAsync(async () => {
		if (Waiting(table) is { } lost) { Dialogs.Info(this, "There are " + lost + ". Apply or discard them first."); return null; }
		if (!Dialogs.Confirm(this, truncate ? $"Truncate {table.Name}? Every row goes at once, the numbering of its rows starts again, and it cannot be undone." : $"Empty {table.Name}? Every row in it is deleted, and it cannot be undone.", true)) return null;
		var removed = await DataAsync(table.Database, async connection => {
			if (!truncate) return await DatabaseConnector.RunAsync(connection, TableTools.EmptySql(Dialect, table), CancellationToken.None);
			await TableTools.TruncateAsync(connection, table, CancellationToken.None);
			// Truncating gives no row count, so -1 stands for none and the message leaves the
			// count out.
			return -1L;
		});
		foreach (var open in _strip.Pages.OfType<TablePage>().Where(page => page.Table == table).ToList()) open.Read();
		Forget(table.Database);
		return truncate ? $"{table.Name} was truncated." : $"{table.Name} was emptied: {removed:N0} row{(removed == 1 ? "" : "s")} deleted.";
	});

	/// <summary>Rename a table and move its scripts to the new name.</summary>
	public async Task<string?> RenameTableAsync(TablePath table, string name) => await DoAsync(async () => {
		name = name.Trim();
		// A name that is blank, or the same after trimming, does nothing.
		if (name.Length == 0 || name == table.Name) return null;
		if (Waiting(table) is { } lost) { Dialogs.Info(this, "There are " + lost + ". Apply or discard them first."); return null; }
		await DataAsync(table.Database, connection => DatabaseConnector.RunAsync(connection, Dialect.Rename(table, name), CancellationToken.None));
		// The table's pages are closed before its scripts are moved to the new key.
		await CloseOfAsync(table);
		var before = SqlScriptStore.Key(table);
		var after = SqlScriptStore.Key(table with { Name = name });
		Services.SqlScripts.RenameTable(Profile.Id, table.Database, before, after);
		foreach (var page in _strip.Pages.OfType<ScriptPage>().Where(page => page.Scope == table.Database && page.ScopeTable == before).ToList()) page.Rehomed(table.Database, after);
		Forget(table.Database);
		return $"{table.Name} is now {name}.";
	});

	/// <summary>Copy a table under a free name, with or without its rows.</summary>
	public async Task<string?> DuplicateTableAsync(TablePath table, bool rows) => await DoAsync(async () => {
		var existing = await TablesAsync(table.Database);
		// The free name is chosen only among tables of the same schema.
		var name = TableTools.CopyName(table.Name, existing.Where(other => other.Path.Schema == table.Schema).Select(other => other.Path.Name));
		var copied = 0L;
		await WorkDialog.RunAsync(this, $"Duplicating {table.Name}", async (say, stop) => {
			say(rows ? "Copying the table and its rows..." : "Copying the table...");
			await using var line = await NewLineAsync(table.Database, stop);
			copied = await TableTools.DuplicateAsync(line.Connection, table, name, rows, stop);
		});
		Forget(table.Database);
		return $"{table.Name} was duplicated as " + name + (rows ? $", with {copied:N0} row{(copied == 1 ? "" : "s")}." : ", without its rows.");
	});

	/// <summary>Run one maintenance task on a table, on the data line.</summary>
	public async Task<string?> CareAsync(TablePath table, TableCare care) => await DoAsync(async () => { var message = await DataAsync(table.Database, connection => TableTools.CareAsync(connection, care, CancellationToken.None)); Forget(table.Database); return care.Label + (care.Whole ? "" : " " + table.Name) + ": " + message; });

	/// <summary>Writes one table or view to a file, using a line of its own.  If the writing fails, the file is
	/// deleted.</summary>
	public async Task<string?> DumpTableAsync(TablePath table, bool isView, bool rows, string file) => await DoAsync(async () => {
		long written = 0;
		try {
			await WorkDialog.RunAsync(this, "Writing " + table.Name + " to a file", async (say, stop) => {
				say("Reading how it is made...");
				await using var line = await NewLineAsync(table.Database, stop);
				using var writer = new StreamWriter(file, false, new UTF8Encoding(false));
				written = await TableTools.DumpAsync(line.Connection, table, isView, writer, rows, done => say($"{done:N0} rows written"), stop);
			});
		} catch {
			try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
			throw;
		}
		// Views always leave the row count out of the message.
		return $"{table.Name} was written to " + file + (rows && !isView ? $", with {written:N0} row{(written == 1 ? "" : "s")}." : ".");
	});

	/// <summary>Runs a piece of work when connected.  A cancel gives nothing.  A failure is shown, with the
	/// server's code when there is one, and then handled as a failure of the session.</summary>
	private async Task<string?> DoAsync(Func<Task<string?>> work) {
		// Nothing runs while disconnected.  Only the listed failures are shown and passed to
		// FailedAsync; anything else is thrown on.
		if (!IsConnected) return null;
		try { return await work(); }
		catch (OperationCanceledException) { return null; }
		catch (Exception ex) when (ex is DatabaseException or IOException or UnauthorizedAccessException or SshException or InvalidOperationException) {
			Dialogs.Warn(this, ex.Message + (ex is DatabaseException { Code: { Length: > 0 } code } ? "  (" + code + ")" : ""));
			await FailedAsync(ex, true);
			return null;
		}
	}
}
