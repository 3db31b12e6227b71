using System.Diagnostics;

namespace Remote.Database;

/// <summary>SQLite's conventions: double-quoted names, no databases, AUTOINCREMENT keys.</summary>
internal sealed class SqliteDialect : SqlDialect
{
    public override DatabaseKind Kind => DatabaseKind.Sqlite;

    public override string Name => "SQLite";

    /// <summary>
    /// Embedded double quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    public override string Quote(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// The schema of the path is dropped and only its name is quoted.
    /// </summary>
    public override string Table(TablePath path) => Quote(path.Name);

    /// <summary>SQLite has no server-side catalog to enumerate.</summary>
    public override string? DatabasesSql => null;

    /// <summary>
    /// The database argument is not used and the schema column is always empty. The ESCAPE clause
    /// makes the underscore literal, so only names starting with sqlite_ are left out, not names
    /// like sqliteX.
    /// </summary>
    public override string TablesSql(string database) =>
        "SELECT '', name, CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END FROM sqlite_master "
        + "WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\' ORDER BY name";

    /// <summary>The listed tables with the auto-increment counters kept in <c>sqlite_sequence</c>, where it
    /// exists, and one <c>COUNT(*)</c> per table, counted only while the first 1.5 seconds last.</summary>
    public override async Task<IReadOnlyList<TableDetail>> DetailsAsync(IDatabaseConnection connection, string database, CancellationToken cancellationToken)
    {
        IReadOnlyList<TableDetail> listed = await base.DetailsAsync(connection, database, cancellationToken).ConfigureAwait(false);
        Dictionary<string, long> increments = new(StringComparer.OrdinalIgnoreCase);
        // The table is looked up first because SQLite creates sqlite_sequence only once some table
        // uses AUTOINCREMENT, and selecting from it before then would fail.
        List<object[]> sequence = await DatabaseConnector.RowsAsync(connection, "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'sqlite_sequence'", cancellationToken).ConfigureAwait(false);
        if (sequence.Count > 0)
        {
            foreach (object[] seq in await DatabaseConnector.RowsAsync(connection, "SELECT name, seq FROM sqlite_sequence", cancellationToken).ConfigureAwait(false))
            {
                // A null counter is stored as 0, and the case-insensitive dictionary lets a
                // table's name match whatever case sqlite_sequence holds.
                increments[S(seq[0])] = Whole(seq[1]) ?? 0;
            }
        }

        Stopwatch spent = Stopwatch.StartNew();
        List<TableDetail> result = new(listed.Count);
        foreach (TableDetail table in listed)
        {
            long? rows = null;
            // The clock is read before each count, so a count that starts at 1499 ms still runs to
            // the end, and every later table keeps Rows null. Views are never counted.
            if (!table.IsView && spent.ElapsedMilliseconds < 1500)
            {
                // A failed count leaves Rows null, but a lost connection is rethrown.
                try
                {
                    List<object[]> count = await DatabaseConnector.RowsAsync(connection, "SELECT COUNT(*) FROM " + Quote(table.Path.Name), cancellationToken).ConfigureAwait(false);
                    rows = Whole(count.FirstOrDefault()?[0]);
                }
                catch (DatabaseException error) when (!error.ConnectionLost) { }
            }
            result.Add(table with { Rows = rows, AutoIncrement = increments.TryGetValue(table.Path.Name, out long next) ? next : null });
        }
        return result;
    }

    public override async Task<TableDefinition> DescribeAsync(IDatabaseConnection connection, TablePath table, CancellationToken cancellationToken)
    {
        List<object[]> info = await DatabaseConnector.RowsAsync(
            connection, "PRAGMA table_info(" + Quote(table.Name) + ")", cancellationToken).ConfigureAwait(false);
        if (info.Count == 0)
        {
            throw new DatabaseException($"There is no table {table}.");
        }

        List<object[]> sql = await DatabaseConnector.RowsAsync(
            connection, "SELECT sql FROM sqlite_master WHERE name = " + Quoted(table.Name), cancellationToken).ConfigureAwait(false);
        // The CREATE text is kept only so that AUTOINCREMENT can be found in it below.
        string made = S(sql.FirstOrDefault()?[0]);

        // The pk field of table_info is a column's 1-based place in the key, or 0 outside it.
        // Sorting by it gives the key order: pk values 0, 2 and 1 on columns a, b and c yield [c,
        // b].
        List<string> key = info.Where(row => N(row[5]) > 0).OrderBy(row => N(row[5])).Select(row => S(row[1])).ToList();

        List<ColumnDefinition> columns = info.Select(row =>
        {
            string declared = S(row[2]);
            (string type, int[] sizes) = TypeParts(declared);
            ColumnKind kind;
            int length;
            switch (type)
            {
                // Order matters. The bool check comes before the int check, and both come before
                // the default's char test. Under int, "tinyint" gets 1, "smallint" gets 2,
                // "integer" and "bigint" get 8, and "mediumint" gets 4.
                case var _ when type.Contains("bool", StringComparison.Ordinal): (kind, length) = (ColumnKind.Boolean, 0); break;
                case var _ when type.Contains("int", StringComparison.Ordinal):
                    (kind, length) = (ColumnKind.Integer, type.Contains("tiny", StringComparison.Ordinal) ? 1 : type.Contains("small", StringComparison.Ordinal) ? 2 : type is "int" or "integer" or "bigint" or "int8" or "" ? 8 : 4);
                    break;
                case "datetime" or "timestamp":
                    (kind, length) = (ColumnKind.DateTime, 0); break;
                case "date":
                    (kind, length) = (ColumnKind.Date, 0); break;
                case "time":
                    (kind, length) = (ColumnKind.Time, 0); break;
                case "uuid" or "guid" or "uniqueidentifier":
                    (kind, length) = (ColumnKind.Guid, 0); break;
                case "json" or "jsonb":
                    (kind, length) = (ColumnKind.Json, 0); break;
                default:
                    // A char type needs a positive first size to keep its length: "varchar(20)"
                    // gives VarChar 20 and "char(10)" gives Char 10, while a bare "character"
                    // falls back to Text.
                    if (type.Contains("char", StringComparison.Ordinal))
                    {
                        (kind, length) = sizes is { Length: >= 1 } && sizes[0] > 0 ? (type.Contains("var", StringComparison.Ordinal) ? ColumnKind.VarChar : ColumnKind.Char, sizes[0]) : (ColumnKind.Text, 0);
                    }
                    else if (type.Contains("text", StringComparison.Ordinal) || type.Contains("clob", StringComparison.Ordinal))
                    {
                        (kind, length) = (ColumnKind.Text, 0);
                    }
                    else if (type.Contains("blob", StringComparison.Ordinal) || type.Contains("binary", StringComparison.Ordinal))
                    {
                        (kind, length) = (ColumnKind.Blob, 0);
                    }
                    else if (type.Contains("real", StringComparison.Ordinal) || type.Contains("floa", StringComparison.Ordinal) || type.Contains("doub", StringComparison.Ordinal))
                    {
                        (kind, length) = (ColumnKind.Float, 8);
                    }
                    else if (type.Contains("dec", StringComparison.Ordinal) || type.Contains("num", StringComparison.Ordinal) || type.Contains("money", StringComparison.Ordinal))
                    {
                        (kind, length) = (ColumnKind.Decimal, 0);
                    }
                    else
                    {
                        (kind, length) = (ColumnKind.Text, 0);
                    }

                    break;
            }

            // A column counts as auto-increment when it is the sole key column and either is
            // declared exactly "integer" or the CREATE text contains AUTOINCREMENT anywhere. Such
            // a column is given no default.
            bool auto = (key.Count == 1 && key[0] == S(row[1]) && type == "integer")
                || (made.Contains("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) && key.Count == 1 && key[0] == S(row[1]));
            // Precision and scale come from the sizes only for decimals, so "decimal(10,2)" gives
            // 10 and 2. Key columns are never nullable, even without NOT NULL.
            return new ColumnDefinition
            {
                Name = S(row[1]),
                NativeType = declared,
                Kind = kind,
                Length = length,
                Precision = kind == ColumnKind.Decimal && sizes.Length > 0 ? sizes[0] : 0,
                Scale = kind == ColumnKind.Decimal && sizes.Length > 1 ? sizes[1] : 0,
                Nullable = N(row[3]) == 0 && !key.Contains(S(row[1])),
                AutoIncrement = auto,
                Default = auto ? null : ReadDefault(row[4] is null ? null : S(row[4]), Textual(kind)),
            };
        }).ToList();

        List<IndexDefinition> indexes = [];
        List<object[]> list = await DatabaseConnector.RowsAsync(connection, "PRAGMA index_list(" + Quote(table.Name) + ")", cancellationToken).ConfigureAwait(false);
        foreach (object[] index in list)
        {
            // Indexes whose origin is "pk" back the primary key, which the key list already holds.
            if (S(index[3]) == "pk")
            {
                continue;
            }

            // Parts are sorted by their sequence number, and parts without a column name are
            // dropped. An index left with no named column is skipped.
            List<string> columnsOf = (await DatabaseConnector.RowsAsync(
                    connection, "PRAGMA index_info(" + Quote(S(index[1])) + ")", cancellationToken).ConfigureAwait(false))
                .OrderBy(part => N(part[0])).Select(part => S(part[2])).Where(name => name.Length > 0).ToList();
            if (columnsOf.Count > 0)
            {
                // The third index_list field is the unique flag.
                indexes.Add(new IndexDefinition(S(index[1]), N(index[2]) != 0, columnsOf));
            }
        }

        return new TableDefinition(columns, key, indexes);
    }

    /// <summary>
    /// The keyed flag is not used. A char or varchar of length 0 becomes TEXT, and any kind not
    /// listed also maps to TEXT.
    /// </summary>
    public override string TypeOf(ColumnDefinition column, bool keyed) => column.Kind switch
    {
        ColumnKind.Boolean => "BOOLEAN",
        ColumnKind.Integer => "INTEGER",
        ColumnKind.Decimal => column.Precision > 0 ? $"DECIMAL({column.Precision},{column.Scale})" : "DECIMAL",
        ColumnKind.Float => "REAL",
        ColumnKind.Char => column.Length > 0 ? $"CHAR({column.Length})" : "TEXT",
        ColumnKind.VarChar => column.Length > 0 ? $"VARCHAR({column.Length})" : "TEXT",
        ColumnKind.Binary or ColumnKind.VarBinary or ColumnKind.Blob => "BLOB",
        ColumnKind.Date => "DATE",
        ColumnKind.Time => "TIME",
        ColumnKind.DateTime or ColumnKind.DateTimeZone => "DATETIME",
        ColumnKind.Guid => "GUID",
        ColumnKind.Json => "JSON",
        _ => "TEXT",
    };

    /// <summary>SQLite allows <c>AUTOINCREMENT</c> only on an <c>INTEGER PRIMARY KEY</c>, so a single-column
    /// auto-increment key is declared inline; a key any other way is not.</summary>
    protected override bool InlineKey(TableDefinition definition) =>
        definition.PrimaryKey.Count == 1 && definition.Columns.Any(column => column.AutoIncrement && column.Name == definition.PrimaryKey[0]);

    /// <summary>
    /// The leading space lets the caller append this after the type. Only the key column receives
    /// it, and only when InlineKey holds.
    /// </summary>
    protected override string AutoIncrement(ColumnDefinition column, TableDefinition definition) =>
        InlineKey(definition) && column.Name == definition.PrimaryKey[0] ? " PRIMARY KEY AUTOINCREMENT" : "";

    /// <summary>A moment is written as its wall time followed by its offset.</summary>
    protected override string Moment(DateTimeOffset moment, ColumnDefinition column) =>
        base.Moment(moment.DateTime, column) + moment.ToString("zzz", System.Globalization.CultureInfo.InvariantCulture);
}
