using System.Globalization;
using System.Text;
using Remote.Monitoring;

namespace Remote.Database;

/// <summary>What a look at a MySQL or MariaDB server saw, and that look described in plain words.</summary>
/// <remarks>MySQL does not say how much processor time it takes. <c>SHOW GLOBAL STATUS</c> gives counts that only
/// grow since the server started, so what happened between two looks is their difference.</remarks>
public sealed class MySqlActivity
{
	/// <summary>The counts a look at a MySQL or MariaDB server reads.</summary>
	public static readonly string[] Counted = [
		"Uptime", "Threads_connected", "Threads_running", "Max_used_connections",
		"Connections", "Aborted_connects", "Questions", "Slow_queries", "Bytes_received", "Bytes_sent",
		"Created_tmp_disk_tables", "Innodb_buffer_pool_pages_data", "Innodb_buffer_pool_pages_total",
		"Innodb_buffer_pool_read_requests", "Innodb_buffer_pool_reads", "Memory_used",
	];

	/// <summary>The names MySQL's and MariaDB's server programs run as, for looking them up by name.</summary>
	public static readonly string[] Programs = ["mariadbd", "mysqld"];

	/// <summary>The settings a look reads: the connection limit, the buffer pool's size and the version.</summary>
	public const string VariablesSql =
		"SHOW GLOBAL VARIABLES WHERE Variable_name IN ('max_connections', 'innodb_buffer_pool_size', 'version', 'version_comment')";

	/// <summary>The counts in <see cref="Counted"/>.</summary>
	public static readonly string StatusSql = "SHOW GLOBAL STATUS WHERE Variable_name IN (" +
		string.Join(", ", Counted.Select(name => $"'{name}'")) + ")";

	/// <summary>The memory the server counts itself as using, from the memory instruments in performance_schema.</summary>
	public const string MemorySql =
		"SELECT SUM(CURRENT_NUMBER_OF_BYTES_USED) FROM performance_schema.memory_summary_global_by_event_name";

	/// <summary>What each connection is running, its state and how long it has been at it.</summary>
	public const string ProcessesSql =
		"SHOW FULL PROCESSLIST";

	private IReadOnlyDictionary<string, string>? _variables;

	private bool? _countsMemory;

	private MySqlSample? _before;

	/// <summary>One look at the server over <paramref name="connection"/>: its counts, set against the look before,
	/// and what each connection is doing. The settings are read once; the memory count is not asked again once the
	/// server has shown it keeps none.</summary>
	public async Task<MySqlLook> LookAsync(IDatabaseConnection connection, CancellationToken cancellationToken)
	{
		_variables ??= Pairs(await connection.RowsAsync(VariablesSql, cancellationToken).ConfigureAwait(false));
		var counts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
		foreach (var (name, value) in Pairs(await connection.RowsAsync(StatusSql, cancellationToken).ConfigureAwait(false)))
			if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)) counts[name] = count;
		long? memory = null;
		if (_countsMemory != false)
		{
			try
			{
				var rows = await connection.RowsAsync(MemorySql, cancellationToken).ConfigureAwait(false);
				memory = rows is [[var sum, ..], ..] && long.TryParse(Text(sum).Split('.')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var used) && used > 0 ? used : null;
			}
			catch (DatabaseException refused) when (!refused.ConnectionLost) { }
			_countsMemory = memory is not null;
		}
		// MariaDB counts its memory itself where performance_schema does not.
		if (memory is null && counts.TryGetValue("Memory_used", out var own) && own > 0) memory = own;
		var now = new MySqlSample(DateTime.UtcNow, counts, _variables, memory);
		var processes = Processes(await connection.RowsAsync(ProcessesSql, cancellationToken).ConfigureAwait(false));
		var look = new MySqlLook(now, _before!, processes);
		_before = now;
		return look;
	}

	/// <summary>The first value for each name, with names compared without regard to case.</summary>
	private static Dictionary<string, string> Pairs(List<object?[]> rows) => rows.Where(row => row.Length >= 2)
		.GroupBy(row => Text(row[0]), StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key,
			group => Text(group.First()[1]), StringComparer.OrdinalIgnoreCase);

	/// <summary>Each connection in the process list, one for each row: ID and TIME read as integers (0 where they
	/// cannot be), the other columns as text.</summary>
	private static List<MySqlProcess> Processes(List<object?[]> rows) => rows.Where(row => row.Length >= 8).Select(row =>
		new MySqlProcess(
			long.TryParse(Text(row[0]), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0,
			Text(row[1]), Text(row[2]), Text(row[3]), Text(row[4]),
			long.TryParse(Text(row[5]), NumberStyles.Integer, CultureInfo.InvariantCulture, out var time) ? time : 0,
			Text(row[6]), Text(row[7]))).ToList();

	/// <summary>A cell as text: blank for nothing, UTF-8 for bytes, and otherwise as the invariant culture writes it.</summary>
	private static string Text(object? value) => value switch
	{
		null => "",
		byte[] bytes => Encoding.UTF8.GetString(bytes),
		_ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
	};

	/// <summary>The whole server described in plain words: what each measure is, versus its ceiling where it has one,
	/// what happened since the look before, and the connections running longest.</summary>
	public static ServerSummary Summary(MySqlLook look, (ProgramGroup Group, ServerSnapshot Snapshot, ServerFacts Facts)? program, string unseen, DateTime now)
	{
		var sample = look.Now;
		var since = look.Before;
		// Uptime is in seconds; subtracting it from the caller's time gives the start time shown
		// in the first note.
		var uptime = TimeSpan.FromSeconds(sample["Uptime"]);
		var cards = new List<SummaryCard>();

		// What the reading is from, first: what is shown below is this one service's, not the machine's.
		var notes = new[] { $"Up for {PlainWords.Duration(uptime)}, since {(now - uptime).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}." };
		var host = program?.Facts.Host;
		// Without the program's own figures the caller's text about why they are missing is shown
		// in their place.
		notes = [.. notes, program is null
			? unseen
			: $"Its processor time and memory: {program.Value.Group.Name} on {host}, read over SSH."];
		var innodb = sample.Variable("innodb_buffer_pool_size");
		var innodb_note = innodb > 0 ? "InnoDB's buffer pool is given " + PlainWords.Size(innodb) + "." : "";

		// The pool's size goes on the memory card only when the pool's page count is zero, because
		// otherwise the buffer pool card below shows it and it would appear twice.
		var innodb_ready = sample["Innodb_buffer_pool_pages_total"] > 0 ? "" : innodb_note;
		if (program is { } programs)
		{
			var group = programs.Group;
			var snapshot = programs.Snapshot;
			var facts = programs.Facts;
			// Processor is a percent of the whole machine, so with 4 processors, 50 becomes 2.00
			// processors busy; a NaN reading stays NaN and its line is dropped.
			var share = group.Processor * facts.Processors / 100;
			cards.Add(new("Processor", double.IsNaN(group.Processor) ? "Measuring..." : PlainWords.Percent(group.Processor) + " of the server's",
				double.IsNaN(group.Processor) ? 0 : group.Processor / 100,
				[.. new[] {
					double.IsNaN(share) ? "" : $"{share.ToString("0.00", CultureInfo.InvariantCulture)} of its {facts.Processors} processor{(facts.Processors == 1 ? "" : "s")} in use.",
					double.IsNaN(snapshot.Processor) ? "" : "The whole server: " + PlainWords.Processor(snapshot) + ".",
				}.Where(line => line.Length > 0)]));
			cards.Add(new("Memory", PlainWords.Size(group.Memory),
				snapshot.Memory > 0 ? (double)group.Memory / snapshot.Memory : double.NaN,
				[.. new[] {
					$"Of the server's {PlainWords.Size(snapshot.Memory)}; {PlainWords.Size(snapshot.MemoryFree)} is free.",
					innodb_ready,
				}.Where(line => line.Length > 0)]));
		}
		else
		{
			cards.Add(new("Processor", "Not known here", double.NaN, ["MySQL does not say what processor time it takes."]));
			// With no program figures, memory falls back to the server's own performance_schema
			// count when there is one.
			if (sample.Memory is { } memory)
				cards.Add(new("Memory", "About " + PlainWords.Size(memory), double.NaN, [.. new[] { "As the server counts what it has in use itself.", innodb_ready }
					.Where(line => line.Length > 0)]));
			else
				cards.Add(new("Memory", "Not known here", double.NaN, [.. new[] { innodb_ready, "The server does not count its memory (performance_schema is off, or this user may not read it)." }
					.Where(line => line.Length > 0)]));
		}

		var (connected, maximum) = (sample["Threads_connected"], sample.Variable("max_connections"));
		var connection_lines = new List<string>
		{
			$"{sample["Threads_running"]:N0} running a statement now.",
			$"The most at once since it started: {sample["Max_used_connections"]:N0}.",
		};
		var aborted = look.Since("Aborted_connects");
		if (aborted > 0)
			connection_lines.Add($"{aborted:N0} refused or broken off since the look before.");
		// A missing or zero connection limit shows the count alone and leaves the fill as NaN,
		// never dividing by zero.
		cards.Add(new("Connections", maximum > 0 ? $"{connected:N0} of {maximum:N0}" : $"{connected:N0}", maximum > 0 ? (double)connected / maximum : double.NaN,
			connection_lines));

		// The slow statements since the look before come first, where there was a look before.
		var statement_lines = new List<string> { $"{sample["Slow_queries"]:N0} slow since it started." };
		// Rates and differences need an earlier look; without one those lines are left out and the
		// headline reads "Measuring...".
		if (since is not null)
		{
			var slow = look.Since("Slow_queries");
			// The line about the last interval goes first, ahead of the lifetime total.
			statement_lines.Insert(0, slow > 0 ? $"{slow:N0} slow since the look before." : "None slow since the look before.");
			var disk = look.Rate("Created_tmp_disk_tables");
			if (disk > 0)
				statement_lines.Add(Rate(disk) + " a second needed a table on disk for their work.");
		}
		// Questions a second is shown with one decimal below ten and as a whole number above, by
		// Rate.
		cards.Add(new("Statements", since is null ? "Measuring..." : Rate(look.Rate("Questions")) + " a second",
			double.NaN, statement_lines));
		cards.Add(new("Network", since is null ? "Measuring..." : PlainWords.Size((long)look.Rate("Bytes_received")) + "/s in, " + PlainWords.Size((long)look.Rate("Bytes_sent")) + "/s out", double.NaN,
			[$"{PlainWords.Size(sample["Bytes_received"])} in and {PlainWords.Size(sample["Bytes_sent"])} out since it started."]));
		// The card is shown only when InnoDB reports pages, which also keeps the fullness division
		// away from zero.
		if (sample["Innodb_buffer_pool_pages_total"] is > 0 and var pool_pages)
		{
			// How full InnoDB's buffer pool is, and how many of the pages asked for since the look before were
			// already in it rather than read from disk.
			var fullness = (double)sample["Innodb_buffer_pool_pages_data"] / pool_pages;
			var cache_lines = new[] { innodb_note }.Where(line => line.Length > 0).ToList();
			if (look.Since("Innodb_buffer_pool_read_requests") is > 0 and var requests)
			{
				// The read count is capped at the request count so a counter that moved unevenly
				// between looks cannot push the rate below zero; requests is above zero here, so
				// the division is defined.
				var hit = 100 * (1 - (double)Math.Min(requests, look.Since("Innodb_buffer_pool_reads")) / requests);
				// Near 100 one decimal is kept so 99.4 does not round up to read as a full 100.
				cache_lines.Add(hit.ToString(hit >= 99 && hit < 100 ? "0.0" : "0", CultureInfo.InvariantCulture) +
					"% of the pages it wanted since the look before were in it; the others were read from disk.");
			}
			cards.Add(new("InnoDB buffer pool", PlainWords.Percent(fullness * 100) + " full", fullness, cache_lines));
		}

		// Only busy connections count, and at most five are shown, the longest first; any that has
		// run a minute or more is flagged.
		var longest = look.Processes.Where(process => process.Busy).OrderByDescending(process => process.Time).Take(5).Select(process =>
			new SummaryLine($"{PlainWords.Short(TimeSpan.FromSeconds(process.Time))} - {process.User}{(process.Database.Length > 0 ? " in " + process.Database : "")}: {Shortened(process.Statement.Length > 0 ? process.Statement : process.State.Length > 0 ? process.State : process.Command)}",
				process.Time >= 60)).ToList();
		// An empty list still gets one line, so the section never shows up blank.
		if (longest.Count == 0)
			longest.Add(new SummaryLine("Nothing: every connection is waiting for its next statement.", false));
		return new(Name(sample), notes, cards, [new SummarySection("Running longest now", longest)]);
	}

	/// <summary>What the server is called, from the version it reports: MariaDB says so in it, MySQL does not.</summary>
	public static string Name(MySqlSample sample)
	{
		var version = sample.Variables.TryGetValue("version", out var found) ? found : "";
		return (version.Contains("MariaDB", StringComparison.OrdinalIgnoreCase) ? "MariaDB" : "MySQL")
			+ (version.Length > 0 ? " " + version.Split('-')[0] : "");
	}

	/// <summary>A statement or state on one line, with its runs of whitespace made single spaces, cut to a readable
	/// length with its end marked.</summary>
	private static string Shortened(string statement)
	{
		// A null separator array splits on every whitespace character, so tabs and newlines inside
		// a statement become single spaces as well.
		var line = string.Join(' ', statement.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries));
		// 157 characters and the three dots make exactly 160, the same limit the length test uses.
		return line.Length <= 160 ? line : line[..157] + "...";
	}

	/// <summary>A rate a second: with one decimal below ten, whole above.</summary>
	private static string Rate(double perSecond) => perSecond.ToString(perSecond < 10 ? "0.#" : "#,0", CultureInfo.InvariantCulture);
}
