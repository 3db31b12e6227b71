/*
 * Supplies the SQL Server side of the shared dialect. It quotes names in brackets, writes N'…'
 * string literals, queries the sys catalog views and INFORMATION_SCHEMA, pages with OFFSET/FETCH
 * and renames through sp_rename. Most catalog statements take an optional database name and, when
 * it is non-empty, put the quoted name before sys. so one connection can read another database.
 * DescribeAsync runs two catalog queries and maps each native type to a ColumnKind and length;
 * TypeOf goes the other way. BeforeRows and AfterRows wrap row inserts in SET IDENTITY_INSERT ON
 * and OFF whenever AutoIncrement would give some column IDENTITY.
 */
namespace Remote.Database;

using System.Globalization;

/// <summary>SQL Server's dialect.</summary>
internal sealed class SqlServerDialect : SqlDialect
{
    /// <summary>Gets the kind of database this dialect speaks to.</summary>
    public override DatabaseKind Kind => DatabaseKind.SqlServer;

    /// <summary>Gets the display name.</summary>
    public override string Name => "SQL Server";

    /// <summary>Returns the name quoted in brackets, closing brackets doubled.</summary>
    public override string Quote(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>Returns the qualified name of the table, quoted.</summary>
    public override string Table(TablePath path) => (path.Database.Length > 0 ? Quote(path.Database) + "." : "")
        + Quote(path.Schema.Length > 0 ? path.Schema : "dbo") + "." + Quote(path.Name);

    /// <summary>Gets the statement for a transaction.</summary>
    public override string Begin => "BEGIN TRANSACTION";

    /// <summary>Gets the statement that lists the online databases, by name.</summary>
    public override string DatabasesSql => "SELECT name FROM sys.databases WHERE state = 0 ORDER BY name";

    /// <summary>Returns the tables and views, sorted by schema and then name.</summary>
    public override string TablesSql(string database) => "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM "
        + (database.Length > 0 ? Quote(database) + "." : "") + "INFORMATION_SCHEMA.TABLES ORDER BY TABLE_SCHEMA, TABLE_NAME";

    /// <summary>Returns the statement that gathers a database's details, one row per table and view.</summary>
    protected override string DetailsSql(string database)
    {
        // With database "Sales" the prefix is "[Sales].sys."; with an empty name it is plain
        // "sys.", so the connection's current database is read.
        var owner = (database.Length > 0 ? Quote(database) + "." : "") + "sys.";
        // Rows are positional: schema, name, type label, row count, byte size, modify date, a null
        // placeholder, last identity value, another null. Row count sums only index_id 0 or 1
        // (heap or clustered index), so nonclustered indexes do not count rows again. Size
        // multiplies total pages by 8192 as bigint, so 100 pages gives 819200 bytes. TRY_CAST
        // gives NULL instead of an error for a value that will not convert. Only user tables and
        // views ('U', 'V') that are not is_ms_shipped are listed.
        return "SELECT s.name, o.name, CASE WHEN o.type = 'V' THEN 'VIEW' ELSE 'BASE TABLE' END, "
            + $"(SELECT SUM(p.rows) FROM {owner}partitions p WHERE p.object_id = o.object_id AND p.index_id IN (0, 1)), "
            + $"(SELECT SUM(a.total_pages) * CAST(8192 AS bigint) FROM {owner}partitions p JOIN {owner}allocation_units a ON a.container_id IN (p.hobt_id, p.partition_id) WHERE p.object_id = o.object_id), "
            + $"o.modify_date, CAST(NULL AS nvarchar(1)), (SELECT TOP 1 TRY_CAST(i.last_value AS bigint) FROM {owner}identity_columns i WHERE i.object_id = o.object_id), CAST(NULL AS nvarchar(1)) "
            + $"FROM {owner}objects o JOIN {owner}schemas s ON s.schema_id = o.schema_id WHERE o.type IN ('U', 'V') AND o.is_ms_shipped = 0 ORDER BY s.name, o.name";
    }

    /// <summary>Returns the routines, sorted by schema and then name.</summary>
    public override string RoutinesSql(string database)
    {
        // Same database prefix as DetailsSql: "[Sales].sys." or just "sys.".
        var owner = (database.Length > 0 ? Quote(database) + "." : "") + "sys.";
        // Scalar, inline and table-valued functions (FN, IF, TF) are labeled FUNCTION. The fourth
        // column is a constant empty string, so each row keeps the same five positions.
        return "SELECT s.name, o.name, CASE WHEN o.type IN ('P', 'PC') THEN 'PROCEDURE' ELSE 'FUNCTION' END, '', o.modify_date "
               + $"FROM {owner}objects o JOIN {owner}schemas s ON s.schema_id = o.schema_id WHERE o.type IN ('P', 'FN', 'IF', 'TF') AND o.is_ms_shipped = 0 ORDER BY s.name, o.name";
    }

    /// <summary>Returns the statement for a routine's definition.</summary>
    public override (string Sql, int Column)? RoutineSourceSql(RoutineEntry routine) =>
        ($"SELECT m.definition FROM {(routine.Path.Database.Length > 0 ? Quote(routine.Path.Database) + "." : "")}sys.sql_modules m WHERE m.object_id = OBJECT_ID({Text(Table(routine.Path))})", 0);

    /// <summary>Returns the query turned into one page.</summary>
    public override string Page(string select, string order, int limit, long offset) =>
        string.Create(CultureInfo.InvariantCulture, $"{select} ORDER BY {(order.Length > 0 ? order : "(SELECT NULL)")} OFFSET {offset} ROWS FETCH NEXT {limit} ROWS ONLY");

    /// <summary>Returns the statement that renames a table.</summary>
    public override string Rename(TablePath table, string name) =>
        $"EXEC {(table.Database.Length > 0 ? Quote(table.Database) + "." : "")}sys.sp_rename {Text(Quote(table.Schema.Length > 0 ? table.Schema : "dbo") + "." + Quote(table.Name))}, {Text(name)}";

    /// <summary>Reads a table back, columns and whatever indexes it has.</summary>
    public override async Task<TableDefinition> DescribeAsync(IDatabaseConnection connection, TablePath table, CancellationToken cancellationToken)
    {
        // The sys prefix points the catalog reads at the table's own database when the path names
        // one.
        var sys = (table.Database.Length > 0 ? Quote(table.Database) + "." : "") + "sys.";
        // For table x with no database or schema this is OBJECT_ID(N'[dbo].[x]'). Text doubles any
        // single quote, so the name cannot end the literal early. An unknown name gives NULL,
        // which matches no rows.
        var id = "OBJECT_ID(" + Text(Table(table)) + ")";
        // Nine positional columns, sorted by column_id so definition order is kept. The type join
        // is on system_type_id, so the name read is the system type underneath. The LEFT JOIN to
        // default_constraints leaves the definition null when a column has no default.
        var definitions = await DatabaseConnector.RowsAsync(
            connection,
            "SELECT c.name, t.name, c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity, d.definition, c.is_computed "
            + $"FROM {sys}columns c LEFT JOIN {sys}types t ON t.user_type_id = c.system_type_id LEFT JOIN {sys}default_constraints d ON d.object_id = c.default_object_id "
            + "WHERE c.object_id = " + id + " ORDER BY c.column_id", cancellationToken).ConfigureAwait(false);
        var columns = definitions.Select(row =>
        {
            // Lowercased so the switches below match whatever case the catalog returns.
            var native = S(row[1]).ToLowerInvariant();
            // max_length is in bytes and is -1 for the (max) types, which the checks below use.
            var bytes = N(row[2]);
            var precision = N(row[3]);
            var scale = N(row[4]);
            // nchar and nvarchar take two bytes a character, so nvarchar(50) reports 100 bytes and
            // gives 50. A -1 (max) stays -1.
            var characters = (native is "nchar" or "nvarchar") && bytes > 0 ? bytes / 2 : bytes;
            // For integers and floats, length is the byte width. Decimal keeps length 0 and
            // carries precision and scale apart. A -1 varchar or varbinary becomes Text or Blob.
            // Any type not listed falls back to Blob.
            var (kind, length) = native switch
            {
                "bit" => (ColumnKind.Boolean, 0),
                "tinyint" => (ColumnKind.Integer, 1),
                "smallint" => (ColumnKind.Integer, 2),
                "int" => (ColumnKind.Integer, 4),
                "bigint" => (ColumnKind.Integer, 8),
                "decimal" or "numeric" or "money" or "smallmoney" => (ColumnKind.Decimal, 0),
                "real" => (ColumnKind.Float, 4),
                "float" => (ColumnKind.Float, 8),
                "nchar" or "char" => (ColumnKind.Char, characters),
                "varchar" or "sysname" or "nvarchar" => bytes < 0 ? (ColumnKind.Text, 0) : (ColumnKind.VarChar, characters),
                "xml" or "ntext" or "text" or "sql_variant" => (ColumnKind.Text, 0),
                "binary" or "rowversion" or "timestamp" => (ColumnKind.Binary, bytes),
                "varbinary" => bytes < 0 ? (ColumnKind.Blob, 0) : (ColumnKind.VarBinary, bytes),
                "image" => (ColumnKind.Blob, 0),
                "date" => (ColumnKind.Date, 0),
                "time" => (ColumnKind.Time, 0),
                "datetime" or "datetime2" or "smalldatetime" => (ColumnKind.DateTime, 0),
                "datetimeoffset" => (ColumnKind.DateTimeZone, 0),
                "uniqueidentifier" => (ColumnKind.Guid, 0),
                _ => (ColumnKind.Blob, 0),
            };
            // The shown type puts the size back on: 100 bytes of nvarchar reads "nvarchar(50)", -1
            // reads "nvarchar(max)", and a decimal reads like "decimal(18,2)". For varchar and
            // binary, characters equals bytes.
            var shown = native switch
            {
                "char" or "nchar" or "varchar" or "nvarchar" or "binary" or "varbinary" => native + "(" + (bytes < 0 ? "max" : characters.ToString(CultureInfo.InvariantCulture)) + ")",
                "decimal" or "numeric" => $"{native}({precision},{scale})",
                _ => native,
            };
            // tinyint is marked Unsigned because its range is 0 to 255; TypeOf turns (1, unsigned)
            // back into tinyint. An identity column gets no Default. Precision and scale are kept
            // only for Decimal columns.
            return new ColumnDefinition
            {
                Name = S(row[0]),
                NativeType = shown,
                Kind = kind,
                Length = length,
                Precision = kind == ColumnKind.Decimal ? precision : 0,
                Scale = kind == ColumnKind.Decimal ? scale : 0,
                Unsigned = native == "tinyint",
                Nullable = Yes(row[5]),
                AutoIncrement = Yes(row[6]),
                Default = Yes(row[6]) ? null : ReadDefault(row[7] == null ? null : S(row[7])!, Textual(kind)),
            };
        }).ToList();
        // An empty result covers both a NULL OBJECT_ID and a table whose columns cannot be seen.
        if (columns.Count == 0)
        {
            // The exception ends the description here, before the index query runs.
            throw new DatabaseException($"There is no table {table} (or it has no columns that can be seen).");
        }
        // Reads index key columns only: type > 0 leaves out the heap and is_included_column = 0
        // leaves out included columns. Rows come grouped by index name in key order, as tuples of
        // name, unique, primary key and column name.
        var (keys, indexes) = Indexes((await DatabaseConnector.RowsAsync(
            connection,
            $"SELECT i.name, i.is_unique, i.is_primary_key, c.name FROM {sys}indexes i JOIN {sys}index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id "
            + $"JOIN {sys}columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id WHERE i.object_id = {id} AND i.type > 0 AND ic.is_included_column = 0 ORDER BY i.name, ic.key_ordinal", cancellationToken).ConfigureAwait(false))
            .Select(row => (S(row[0])!, Yes(row[1]), Yes(row[2]), S(row[3])!)));
        // Columns keep catalog order; keys and indexes are what Indexes built from the tuples.
        return new TableDefinition(columns, keys, indexes);
    }

    /// <summary>Returns the native type for a column.</summary>
    public override string TypeOf(ColumnDefinition column, bool keyed) => column.Kind switch
    {
        ColumnKind.Boolean => "bit",
        ColumnKind.Integer => (column.Length, column.Unsigned) switch
        {
            (1, true) => "tinyint",
            (1 or 2, false) => "smallint",
            (2, true) or (4, false) => "int",
            (4, true) or (8, false) => "bigint",
            (8, true) => "decimal(20,0)",
            _ => "bigint",
        },
        ColumnKind.Decimal when column.Precision is > 0 and <= 38 => $"decimal({column.Precision},{Math.Min(column.Scale, column.Precision)})",
        ColumnKind.Decimal => "decimal(38,10)",
        ColumnKind.Float => column.Length == 4 ? "real" : "float",
        ColumnKind.Char when column.Length is > 0 and <= 4000 => $"nchar({column.Length})",
        ColumnKind.Char => keyed ? "nvarchar(450)" : "nvarchar(max)",
        ColumnKind.VarChar when column.Length is > 0 and <= 4000 => $"nvarchar({column.Length})",
        ColumnKind.VarChar => keyed ? "nvarchar(450)" : "nvarchar(max)",
        ColumnKind.Text or ColumnKind.Json => keyed ? "nvarchar(450)" : "nvarchar(max)",
        ColumnKind.Binary when column.Length is > 0 and <= 8000 => $"binary({column.Length})",
        ColumnKind.Binary => keyed ? "varbinary(900)" : "varbinary(max)",
        ColumnKind.VarBinary when column.Length is > 0 and <= 8000 => $"varbinary({column.Length})",
        ColumnKind.VarBinary => keyed ? "varbinary(900)" : "varbinary(max)",
        ColumnKind.Blob => keyed ? "varbinary(900)" : "varbinary(max)",
        ColumnKind.Date => "date",
        ColumnKind.Time => "time(7)",
        ColumnKind.DateTime => "datetime2(7)",
        ColumnKind.DateTimeZone => "datetimeoffset(7)",
        ColumnKind.Guid => "uniqueidentifier",
        _ => "nvarchar(max)",
    };

    /// <summary>Returns whatever it takes to give a column an automatic number.</summary>
    protected override string AutoIncrement(ColumnDefinition column, TableDefinition definition) =>
        column.AutoIncrement && column.Kind == ColumnKind.Integer && !(column.Length == 8 && column.Unsigned) ? " IDENTITY(1,1)" : "";

    /// <summary>Returns the statements that run before the lot of rows.</summary>
    public override string? BeforeRows(TablePath table, TableDefinition definition) =>
        definition.Columns.Any(column => AutoIncrement(column, definition).Length > 0) ? "SET IDENTITY_INSERT " + Table(table) + " ON" : null;

    /// <summary>Returns the statements that run after the lot of rows.</summary>
    public override string? AfterRows(TablePath table, TableDefinition definition) =>
        definition.Columns.Any(column => AutoIncrement(column, definition).Length > 0) ? "SET IDENTITY_INSERT " + Table(table) + " OFF" : null;

    /// <summary>Returns the string turned into a literal.</summary>
    protected override string Text(string text) => "N'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>Returns the bytes turned into a literal.</summary>
    protected override string Bytes(byte[] bytes) => "0x" + Convert.ToHexString(bytes);

    /// <summary>Returns the timespan turned into a literal, but no farther than seven decimal places.</summary>
    protected override string Time(TimeSpan time) => base.Time(time).Split('.')[0] + Fraction(Math.Abs(time.Ticks % TimeSpan.TicksPerSecond), 7);

    /// <summary>Returns the moment turned into a literal, its precision taken from the column it lands in.</summary>
    protected override string Moment(DateTime moment, ColumnDefinition? column)
    {
        // Whole seconds use a T separator and the invariant culture; the fraction is added after,
        // so its digit count can vary.
        var prefix = moment.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        // Ticks within the second, in 100-nanosecond units: 12:00:00.1234567 gives 1234567.
        var ticks = moment.Ticks % TimeSpan.TicksPerSecond;
        // Fraction digits follow the column's shown type: datetime 3, smalldatetime 0, anything
        // else 7. A null column also gets 7, as does the offset overload, which passes null.
        return prefix + Fraction(ticks, column?.NativeType.ToLowerInvariant() switch
        {
            "datetime" => 3,
            "smalldatetime" => 0,
            _ => 7,
        });
    }

    /// <summary>Returns the offset moment turned into a literal that keeps its offset.</summary>
    protected override string Moment(DateTimeOffset moment, ColumnDefinition? column) => column is null || column.Kind == ColumnKind.DateTimeZone
        ? Moment(moment.DateTime, null) + moment.ToString("zzz", CultureInfo.InvariantCulture) : Moment(moment.UtcDateTime, column);
}
