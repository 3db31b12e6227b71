namespace Remote.Database;

/// <summary>Everything that differs between database engines while the SQL, the routing and the task stay put.</summary>
public abstract class SqlDialect
{
    /// <summary>
    /// Each engine kind must appear once here; For takes the first match and throws when a kind has
    /// none.
    /// </summary>
    private static readonly SqlDialect[] All = [new MySqlDialect(), new PostgreSqlDialect(), new SqlServerDialect(), new SqliteDialect()];

    public abstract DatabaseKind Kind { get; }
    public abstract string Name { get; }

    /// <summary>How a quoted identifier looks in this engine.</summary>
    public abstract string Quote(string name);

    /// <summary>A table's full path as this engine writes it.</summary>
    public abstract string Table(TablePath path);

    /// <summary>The database names on a server.</summary>
    public abstract string DatabasesSql { get; }

    /// <summary>The tables and views of one database.</summary>
    public abstract string TablesSql(string database);

    /// <summary>The dialect of the given engine.</summary>
    public static SqlDialect For(DatabaseKind kind) => All.First(dialect => dialect.Kind == kind);

    /// <summary>The statement that opens a transaction.</summary>
    public virtual string Begin { get; } = "BEGIN";

    /// <summary>Whether a structural change can be rolled back in this engine.</summary>
    public virtual bool DdlInTransaction { get; } = true;

    /// <summary>Whether a connection reaches only one database, so another database on the server needs another connection.</summary>
    public virtual bool OneDatabasePerConnection { get; }

    /// <summary>The tables and views of a database with rows, bytes, modification time, engine, auto-increment and comment where the listing has them; read with <see cref="DetailsSql"/>, else with <see cref="TablesSql"/>.</summary>
    public virtual async Task<IReadOnlyList<TableDetail>> DetailsAsync(IDatabaseConnection connection, string database, CancellationToken cancellationToken)
    {
        var listing = await DatabaseConnector.RowsAsync(connection, DetailsSql(database) ?? TablesSql(database), cancellationToken).ConfigureAwait(false);
        // Columns 0 to 2 are always read, so every listing must return schema, name and type; a
        // type containing "VIEW" in any case marks a view.
        return [.. listing.Select(row => new TableDetail(new TablePath(database, S(row[0]), S(row[1])), S(row[2]).Contains("VIEW", StringComparison.OrdinalIgnoreCase))
        {
            // Later columns are optional, so a shorter listing from TablesSql leaves these details
            // null instead of failing.
            Rows = row.Length > 3 ? Whole(row[3]) : null,
            Bytes = row.Length > 4 ? Whole(row[4]) : null,
            Modified = row.Length > 5 ? When(row[5]) : null,
            Engine = row.Length > 6 ? S(row[6]) is { Length: > 0 } engine ? engine : null : null,
            AutoIncrement = row.Length > 7 ? Whole(row[7]) : null,
            Comment = row.Length > 8 ? S(row[8]) is { Length: > 0 } comment ? comment : null : null
        })];
    }

    /// <summary>The full table listing; null to use <see cref="TablesSql"/>.</summary>
    protected virtual string? DetailsSql(string database) => null;

    /// <summary>The stored procedures, functions and triggers of one database, as name and kind; null where the server keeps none.</summary>
    public virtual string? RoutinesSql(string database) => null;

    /// <summary>The SQL that reads the source of a stored routine, and the index of the column the source is in.</summary>
    public virtual (string Sql, int Column)? RoutineSourceSql(RoutineEntry routine) => null;

    /// <summary>
    /// Decimals outside the long range and doubles of 9e18 or more in size fall through to parsing,
    /// which then fails and gives null rather than overflowing.
    /// </summary>
    protected static long? Whole(object? value) => value switch
    {
        long count => count,
        decimal count when count >= long.MinValue && count <= long.MaxValue => (long)count,
        double count when double.IsFinite(count) && Math.Abs(count) < 9e18 => (long)count,
        bool count => count ? 1 : 0,
        _ => long.TryParse(S(value), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : null
    };

    protected static DateTime? When(object? value) => value switch
    {
        DateTime moment => moment,
        DateTimeOffset moment => moment.LocalDateTime,
        string text when DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed) => parsed,
        _ => null
    };

    public string Page(string select, int limit, long offset) => Page(select, "", limit, offset);

    /// <summary>The query's rows, in the order given and no other.</summary>
    public virtual string Page(string select, string order, int limit, long offset)
        => FormattableString.Invariant($"{select}{(order.Length > 0 ? " ORDER BY " + order : "")} LIMIT {limit} OFFSET {offset}");

    public string SelectAll(TablePath table, IEnumerable<string>? columns = null)
        => "SELECT " + (columns is null ? "*" : string.Join(", ", columns.Select(Quote))) + " FROM " + Table(table);

    public string Count(TablePath table) => "SELECT COUNT(*) FROM " + Table(table);

    public virtual string Drop(TablePath table) => "DROP TABLE " + Table(table);

    public virtual string Rename(TablePath table, string name) => "ALTER TABLE " + Table(table) + " RENAME TO " + Quote(name);

    /// <summary>Statements that quieten the server while a table's rows are reloaded; null where <see cref="Drop"/> and <see cref="Rename"/> already reach every dependent object.</summary>
    public virtual string? BeforeRows(TablePath table, TableDefinition definition) => null;

    /// <summary>The matching <see cref="BeforeRows"/>; null where there is nothing to undo.</summary>
    public virtual string? AfterRows(TablePath table, TableDefinition definition) => null;

    public virtual string CreateTable(TablePath table, TableDefinition definition)
    {
        var keyed = Keyed(definition);
        // A column in the key or any index is flagged, so TypeOf can pick a type the engine
        // accepts in a key.
        var parts = definition.Columns.Select(column => "  " + Column(column, keyed.Contains(column.Name), definition)).ToList();
        if (definition.PrimaryKey.Count > 0 && !InlineKey(definition))
            parts.Add("  PRIMARY KEY (" + string.Join(", ", definition.PrimaryKey.Select(name => KeyPart(name, definition))) + ")");
        return $"CREATE TABLE {Table(table)} (\n{string.Join(",\n", parts)}\n)";
    }

    /// <summary>Indexes, each under a distinct name.</summary>
    public virtual IReadOnlyList<string> CreateIndexes(TablePath table, TableDefinition definition)
        => [.. definition.Indexes.Where(index => index.Columns.Count > 0).Select((index, number) =>
            $"CREATE {(index.Unique ? "UNIQUE " : "")}INDEX {Quote(IndexName(table, index, number))} ON {Table(table)} ({string.Join(", ", index.Columns.Select(name => KeyPart(name, definition)))})")];

    protected virtual string IndexName(TablePath table, IndexDefinition index, int number)
    {
        // The table name is prefixed only when it is not already there, so "orders_date" on table
        // "orders" stays as it is.
        var name = index.Name.StartsWith(table.Name, StringComparison.OrdinalIgnoreCase) ? index.Name : table.Name + "_" + index.Name;
        // Long names are cut to 50 characters plus the index's position, so two long names sharing
        // a prefix still differ; position 3 gives "<first 50>_3".
        return name.Length <= 60 ? name : FormattableString.Invariant($"{name[..50]}_{number}");
    }

    /// <summary>A column as a key or an index names it.</summary>
    protected virtual string KeyPart(string name, TableDefinition definition) => Quote(name);

    /// <summary>Whether the primary key is written with its column rather than as a clause of its own.</summary>
    protected virtual bool InlineKey(TableDefinition definition) => false;

    protected virtual string Column(ColumnDefinition column, bool keyed, TableDefinition definition)
        => $"{Quote(column.Name)} {TypeOf(column, keyed)}{AutoIncrement(column, definition)}{(column.Nullable && !definition.PrimaryKey.Contains(column.Name) ? "" : " NOT NULL")}{DefaultOf(column)}";

    protected virtual string AutoIncrement(ColumnDefinition column, TableDefinition definition) => "";

    protected virtual string DefaultOf(ColumnDefinition? column)
        => column is null || column.AutoIncrement || column.Default is not { } value ? "" : " DEFAULT " + (value switch
        {
            { Now: true } => Now(column),
            { Number: { } number } => column.Kind == ColumnKind.Boolean ? Bool(number.Trim() is not "0" and not "0.0") : number,
            _ => Literal(value.Text ?? "", column)
        });

    protected virtual string Now(ColumnDefinition? column) => "CURRENT_TIMESTAMP";

    protected static HashSet<string> Keyed(TableDefinition definition)
        => new(definition.PrimaryKey.Concat(definition.Indexes.SelectMany(index => index.Columns)), StringComparer.OrdinalIgnoreCase);

    /// <summary>The engine's own types over the generic classification.</summary>
    public abstract string TypeOf(ColumnDefinition column, bool keyed);

    /// <summary>One table's columns, key, indexes, defaults and comments.</summary>
    public abstract Task<TableDefinition> DescribeAsync(IDatabaseConnection connection, TablePath table, CancellationToken cancellationToken);

    public string Literal(object? value, ColumnDefinition? column = null)
    {
        if (value is null) return "NULL";
        // Text like "yes" or "off" on a boolean column becomes the engine's boolean; unrecognised
        // text falls through and is written as a quoted string.
        if (column is { Kind: ColumnKind.Boolean })
        {
            bool? truth = value switch
            {
                bool flag => flag,
                long number => number != 0,
                decimal number => number != 0,
                double number => number != 0,
                string text when text.Trim().ToLowerInvariant() is "1" or "true" or "t" or "yes" or "y" or "on" => true,
                string text when text.Trim().ToLowerInvariant() is "0" or "false" or "f" or "no" or "n" or "off" or "" => false,
                _ => null
            };
            if (truth is { } logical) return Bool(logical);
        }
        return value switch
        {
            bool flag => column is null ? Bool(flag) : flag ? "1" : "0",
            long number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            decimal number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            double number => double.IsFinite(number) ? number.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : NotANumber(number),
            string text => Text(text),
            byte[] bytes => Bytes(bytes),
            DateOnly date => Text(date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
            TimeSpan time => Text(Time(time)),
            DateTime moment => Text(Moment(moment, column)),
            DateTimeOffset moment => Text(Moment(moment, column)),
            Guid code => Text(code.ToString("D")),
            _ => Text(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "")
        };
    }

    protected virtual string Bool(bool value) => value ? "1" : "0";

    protected virtual string NotANumber(double value) => "NULL";

    /// <summary>
    /// Null characters are removed and single quotes doubled, so the text cannot close the literal.
    /// </summary>
    protected virtual string Text(string text) => "'" + text.Replace("\0", "", StringComparison.Ordinal).Replace("'", "''", StringComparison.Ordinal) + "'";

    protected virtual string Bytes(byte[] bytes) => "X'" + Convert.ToHexString(bytes) + "'";

    protected virtual string Time(TimeSpan time)
        => (time < TimeSpan.Zero ? "-" : "") + FormattableString.Invariant($"{(int)Math.Abs(time.TotalHours):00}:{Math.Abs(time.Minutes):00}:{Math.Abs(time.Seconds):00}") + Fraction(Math.Abs(time.Ticks % TimeSpan.TicksPerSecond), 6);

    protected virtual string Moment(DateTime moment, ColumnDefinition? column)
        => moment.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + Fraction(moment.Ticks % TimeSpan.TicksPerSecond, 6);

    /// <summary>
    /// Offset moments are written in UTC, so the offset itself is lost.
    /// </summary>
    protected virtual string Moment(DateTimeOffset moment, ColumnDefinition? column) => Moment(moment.UtcDateTime, column);

    protected static string Fraction(long ticks, int places)
        => ticks == 0 ? "" : ticks.ToString("0000000", System.Globalization.CultureInfo.InvariantCulture)[..places].TrimEnd('0') is { Length: > 0 } fraction ? "." + fraction : "";

    protected static string S(object? value) => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Values beyond the int range are clamped, and anything unreadable counts as 0.
    /// </summary>
    protected static int N(object? value) => value switch
    {
        long number => (int)Math.Clamp(number, int.MinValue, int.MaxValue),
        decimal number => (int)Math.Clamp(number, int.MinValue, int.MaxValue),
        double number => (int)Math.Clamp(number, int.MinValue, int.MaxValue),
        bool flag => flag ? 1 : 0,
        _ => int.TryParse(S(value), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var count) ? count : 0
    };

    /// <summary>
    /// Any nonzero number counts as yes, as do the words YES, Y, TRUE and T in any case.
    /// </summary>
    protected static bool Yes(object? value) => value is true || N(value) != 0 || S(value).Trim().ToUpperInvariant() is "YES" or "Y" or "TRUE" or "T";

    protected static string Quoted(string text) => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>The primary-key columns and the secondary indexes from rows of index name, uniqueness, primary flag and column.</summary>
    protected static (List<string> Key, List<IndexDefinition> Indexes) Indexes(IEnumerable<(string Name, bool Unique, bool Primary, string Column)> rows)
    {
        var key = new List<string>();
        var indexes = new List<IndexDefinition>();
        // Rows are grouped by index name, so each index's columns keep the order the rows came in;
        // the primary flag of a group's first row decides the group.
        foreach (var group in rows.GroupBy(row => row.Name))
            if (group.First().Primary)
                key.AddRange(group.Select(row => row.Column));
            else
                indexes.Add(new IndexDefinition(group.Key, group.First().Unique, [.. group.Select(row => row.Column)]));
        return (key, indexes);
    }

    /// <summary>What a default the server wrote back as means: the meaning when it is a moment, SQL Server's parentheses and casts stripped, anything else left to the caller as text.</summary>
    protected static ColumnDefault? ReadDefault(string? written, bool textual)
    {
        if (written is null) return null;
        var value = written.Trim();
        while (value.Length > 1 && value[0] == '(' && value[^1] == ')') value = value[1..^1].Trim();
        var cast = value.LastIndexOf("::", StringComparison.Ordinal);
        // A "::" cast is cut only when no quote follows it, so a quoted text that itself contains
        // "::" is kept whole; "'a'::text" becomes "'a'".
        if (cast > 0 && value.LastIndexOf('\'') < cast) value = value[..cast].Trim();
        if (value.Length == 0 || value.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;
        return value.ToLowerInvariant() switch
        {
            "current_timestamp" or "current_timestamp()" or "now()" or "getdate()" or "sysdatetime()" or "localtimestamp" or "datetime('now')" => new(Now: true),
            { } moment when moment.StartsWith("current_timestamp(", StringComparison.Ordinal) => new(Now: true),
            { } flag when flag is "true" or "false" => new(Number: flag == "true" ? "1" : "0"),
            _ when value.Length > 1 && value[^1] == '\'' && (value[0] == '\'' || (value.Length > 2 && value[0] is 'E' or 'N' && value[1] == '\'')) => new(Text: value[(value.IndexOf('\'') + 1)..^1].Replace("''", "'", StringComparison.Ordinal)),
            _ when decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _) => textual ? new ColumnDefault(Text: value) : new ColumnDefault(Number: value),
            _ => textual && !value.Contains('(') ? new ColumnDefault(Text: value) : null
        };
    }

    protected static bool Textual(ColumnKind kind) => kind is ColumnKind.Text or ColumnKind.LongText or ColumnKind.Char or ColumnKind.Json or ColumnKind.Enum;

    /// <summary>A declared type split into its lower-cased base - case and spacing only, nothing is renamed - and its dimensions.</summary>
    protected static (string Base, int[] Parts) TypeParts(string declared)
    {
        var open = declared.IndexOf('(');
        // The closing parenthesis is searched from the opening one, so a stray ")" before it is
        // ignored.
        var close = declared.IndexOf(')', Math.Max(open, 0));
        // Text after the dimensions is kept, so "int(11) unsigned" gives base "int unsigned" and
        // parts [11].
        var word = (open < 0 ? declared : declared[..open] + (close > 0 ? declared[(close + 1)..] : "")).Trim().ToLowerInvariant();
        int[] parts = open >= 0 && close >= open
            ? declared[(open + 1)..close].Split(',').Select(part => int.TryParse(part.Trim(), out var value) ? value : 0).ToArray()
            : [];
        // Runs of spaces collapse to one, so "double  precision" gives "double precision".
        return (string.Join(' ', word.Split(' ', StringSplitOptions.RemoveEmptyEntries)), parts);
    }
}
