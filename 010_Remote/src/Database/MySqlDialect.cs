/*
 * Supplies the MySQL and MariaDB details that the shared SqlDialect base needs: identifier
 * quoting, catalog queries against information_schema, and column type translation in both
 * directions. DescribeAsync reads COLUMNS and STATISTICS for one table, turns each native type
 * into a ColumnKind with a byte or character length, and passes the index rows to the base Indexes
 * helper. TypeOf goes the other way and picks a MySQL type for a ColumnDefinition. Its keyed flag
 * swaps unbounded types for bounded ones. DefaultOf and AutoIncrement build on TypeOf and on the
 * table definition when column clauses are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Remote.Database
{
    /// <summary>MySQL and MariaDB: backtick quoting, <c>information_schema</c>, no transactional DDL.</summary>
    internal sealed class MySqlDialect : SqlDialect
    {
        public override DatabaseKind Kind => DatabaseKind.MySql;
        public override string Name => "MySQL";

        /// <summary>
        /// A backtick inside a name is doubled, so the name a`b becomes `a``b`.
        /// </summary>
        public override string Quote(string name) => "`" + name.Replace("`", "``", StringComparison.Ordinal) + "`";

        /// <summary>
        /// When Database is empty the name goes out unqualified and MySQL resolves it against the
        /// connection's current database.
        /// </summary>
        public override string Table(TablePath path) => (path.Database.Length > 0 ? Quote(path.Database) + "." : "") + Quote(path.Name);

        /// <summary>
        /// MySQL commits implicitly around DDL statements, so a surrounding transaction cannot roll
        /// them back.
        /// </summary>
        public override bool DdlInTransaction => false;

        public override string Begin => "START TRANSACTION";

        public override string DatabasesSql => "SELECT SCHEMA_NAME FROM information_schema.SCHEMATA ORDER BY SCHEMA_NAME";

        /// <summary>
        /// The empty first column fills the schema slot, which MySQL does not have. The database
        /// name goes in through Quoted as a value in the WHERE clause.
        /// </summary>
        public override string TablesSql(string database) =>
            "SELECT '', TABLE_NAME, TABLE_TYPE FROM information_schema.TABLES"
            + " WHERE TABLE_SCHEMA = " + Quoted(database) + " ORDER BY TABLE_NAME";

        /// <summary>
        /// The first three columns match TablesSql. After them come row count, data size, update
        /// time, engine, next auto-increment value and comment, in the same order the PostgreSQL
        /// dialect returns.
        /// </summary>
        protected override string DetailsSql(string database) =>
            "SELECT '', TABLE_NAME, TABLE_TYPE, TABLE_ROWS, DATA_LENGTH, UPDATE_TIME, ENGINE, AUTO_INCREMENT, TABLE_COMMENT"
            + " FROM information_schema.TABLES WHERE TABLE_SCHEMA = " + Quoted(database) + " ORDER BY TABLE_NAME";

        public override string RoutinesSql(string database) =>
            "SELECT '', ROUTINE_NAME, ROUTINE_TYPE, '', LAST_ALTERED FROM information_schema.ROUTINES"
            + " WHERE ROUTINE_SCHEMA = " + Quoted(database) + " ORDER BY ROUTINE_NAME";

        /// <summary>
        /// SHOW CREATE PROCEDURE and SHOW CREATE FUNCTION return the definition text in their third
        /// column, hence index 2. The routine path is qualified and quoted like a table.
        /// </summary>
        public override (string Sql, int Column)? RoutineSourceSql(RoutineEntry routine) =>
            ("SHOW CREATE " + (routine.IsProcedure ? "PROCEDURE" : "FUNCTION") + " " + Table(routine.Path), 2);

        /// <summary>
        /// The with expression keeps the source database, so the table is renamed within the same
        /// database.
        /// </summary>
        public override string Rename(TablePath table, string name) => "RENAME TABLE " + Table(table) + " TO " + Table(table with { Name = name });

        public override async Task<TableDefinition> DescribeAsync(IDatabaseConnection connection, TablePath table, CancellationToken cancellationToken)
        {
            // The column query and the index query share this filter.
            string where = "TABLE_SCHEMA = " + Quoted(table.Database) + " AND TABLE_NAME = " + Quoted(table.Name);
            List<object?[]> columnRows = await DatabaseConnector.RowsAsync(connection,
                "SELECT COLUMN_NAME, COLUMN_TYPE, DATA_TYPE, IS_NULLABLE, COLUMN_DEFAULT, EXTRA,"
                + " CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE"
                + " FROM information_schema.COLUMNS WHERE " + where + " ORDER BY ORDINAL_POSITION", cancellationToken).ConfigureAwait(false);
            List<ColumnDefinition> columns = columnRows.Select(row =>
            {
                // COLUMN_TYPE is the full declaration such as int(10) unsigned, while DATA_TYPE is
                // only the base name that the switch below matches on.
                string type = S(row[1]);
                string declared = S(row[2]).ToLowerInvariant();
                bool unsigned = type.Contains("unsigned", StringComparison.OrdinalIgnoreCase);
                int mysqlChars = N(row[6]);
                int mysqlPrecision = N(row[7]);
                // The switch maps DATA_TYPE to a kind and length. Integers carry their byte width
                // (tinyint 1, smallint and year 2, int and mediumint 4, bigint 8). Char and binary
                // types carry CHARACTER_MAXIMUM_LENGTH. A signed tinyint(1) is Boolean, and so is
                // a bit column when TypeParts yields no parameters or a single one of at most 1.
                // For example, tinyint(1) unsigned stays an Integer of length 1. Set and enum
                // become VarChar 255. Unknown types with blob in the name and the spatial types
                // become Blob, and all others become Text.
                int mysqlScale = N(row[8]);
                (ColumnKind kind, int length) = declared switch
                {
                    "tinyint" when type.StartsWith("tinyint(1)", StringComparison.OrdinalIgnoreCase) && !unsigned => (ColumnKind.Boolean, 0),
                    "tinyint" => (ColumnKind.Integer, 1),
                    "bit" when TypeParts(type).Item2 is { Length: 0 } or [<= 1] => (ColumnKind.Boolean, 0),
                    "bit" => (ColumnKind.Integer, 8),
                    "smallint" or "year" => (ColumnKind.Integer, 2),
                    "integer" or "int" or "mediumint" => (ColumnKind.Integer, 4),
                    "bigint" => (ColumnKind.Integer, 8),
                    "decimal" or "numeric" => (ColumnKind.Decimal, 0),
                    "float" => (ColumnKind.Float, 4),
                    "real" or "double" => (ColumnKind.Float, 8),
                    "char" => (ColumnKind.Char, mysqlChars),
                    "varchar" => (ColumnKind.VarChar, mysqlChars),
                    "set" or "enum" => (ColumnKind.VarChar, 255),
                    "tinytext" or "longtext" or "text" or "mediumtext" => (ColumnKind.Text, 0),
                    "binary" => (ColumnKind.Binary, mysqlChars),
                    "varbinary" => (ColumnKind.VarBinary, mysqlChars),
                    "date" => (ColumnKind.Date, 0),
                    "time" => (ColumnKind.Time, 0),
                    "datetime" or "timestamp" => (ColumnKind.DateTime, 0),
                    "json" => (ColumnKind.Json, 0),
                    "uuid" => (ColumnKind.Guid, 0),
                    _ => declared.Contains("blob", StringComparison.Ordinal) || declared is "geometry" or "point" or "polygon" or "linestring"
                        ? (ColumnKind.Blob, 0) : (ColumnKind.Text, 0),
                };
                // Columns whose EXTRA mentions auto_increment get no Default, so the server keeps
                // generating their values.
                bool auto = S(row[5]).Contains("auto_increment", StringComparison.OrdinalIgnoreCase);
                // Precision and scale are kept only for Decimal, and Unsigned only for Integer.
                // ReadDefault is told to treat the default as textual for text kinds and for dates
                // and times.
                return new ColumnDefinition
                {
                    Name = S(row[0]),
                    NativeType = type,
                    Kind = kind,
                    Length = length,
                    Precision = kind == ColumnKind.Decimal ? mysqlPrecision : 0,
                    Scale = kind == ColumnKind.Decimal ? mysqlScale : 0,
                    Unsigned = unsigned && kind == ColumnKind.Integer,
                    Nullable = Yes(row[3]),
                    AutoIncrement = auto,
                    Default = auto ? null : ReadDefault(row[4] == null ? null : S(row[4])!, Textual(kind) || kind is ColumnKind.Date or ColumnKind.Time or ColumnKind.DateTime),
                };
            }).ToList();
            // An empty column list means the table is absent or hidden from this user, and this
            // reports it as an error rather than returning an empty definition.
            if (columns.Count == 0)
                throw new DatabaseException($"There is no table {table} (or it has no columns that can be seen).");

            List<object?[]> indexRows = await DatabaseConnector.RowsAsync(connection,
                "SELECT INDEX_NAME, NON_UNIQUE, COLUMN_NAME FROM information_schema.STATISTICS WHERE " + where + " ORDER BY INDEX_NAME, SEQ_IN_INDEX",
                cancellationToken).ConfigureAwait(false);
            // NON_UNIQUE 0 means unique, and MySQL always names the primary key index PRIMARY.
            // Ordering by SEQ_IN_INDEX hands each index's columns over in key order.
            var (primary, indexes) = Indexes(indexRows.Select(row => (S(row[0]), N(row[1]) == 0, S(row[0]) == "PRIMARY", S(row[2]))));
            return new TableDefinition(columns, primary, indexes);
        }

        /// <summary>
        /// When keyed is true the column sits in a key, where MySQL cannot index longtext or
        /// longblob without a prefix length, so the unbounded fallbacks become varchar(255) or
        /// varbinary(255).
        /// </summary>
        public override string TypeOf(ColumnDefinition column, bool keyed)
        {
            switch (column.Kind)
            {
                case ColumnKind.Boolean: return "tinyint(1)";
                case ColumnKind.Integer:
                    // Any length other than 1, 2 or 4 falls through to bigint, for example 8 or 3.
                    string name = column.Length switch { 1 => "tinyint", 2 => "smallint", 4 => "int", _ => "bigint" };
                    return name + (column.Unsigned ? " unsigned" : "");
                case ColumnKind.Decimal:
                    // A precision outside 1 to 65 gives decimal(65,10). For example, precision 70
                    // yields decimal(65,10), while 12 with scale 4 yields decimal(12,4).
                    return column.Precision is > 0 and <= 65 ? $"decimal({column.Precision},{Math.Min(column.Scale, 30)})" : "decimal(65,10)";
                case ColumnKind.Float: return column.Length == 4 ? "float" : "double";
                case ColumnKind.Char: return column.Length is > 0 and <= 255 ? $"char({column.Length})" : keyed ? "varchar(255)" : "longtext";
                // A length of 0 or above the limit gives longtext. For example, VarChar 20000
                // unkeyed becomes longtext, and keyed becomes varchar(255).
                case ColumnKind.VarChar: return column.Length is > 0 and <= 16000 ? $"varchar({column.Length})" : keyed ? "varchar(255)" : "longtext";
                case ColumnKind.Text: return keyed ? "varchar(255)" : "longtext"; // indexes need a prefix length
                case ColumnKind.Binary: return column.Length is > 0 and <= 255 ? $"binary({column.Length})" : keyed ? "varbinary(255)" : "longblob";
                case ColumnKind.VarBinary: return column.Length is > 0 and <= 60000 ? $"varbinary({column.Length})" : keyed ? "varbinary(255)" : "longblob";
                case ColumnKind.Blob: return keyed ? "varbinary(255)" : "longblob";
                case ColumnKind.Date: return "date";
                // The (6) keeps microseconds. MySQL datetime stores no offset, so DateTimeZone
                // shares datetime(6) with DateTime.
                case ColumnKind.Time: return "time(6)";
                case ColumnKind.DateTime:
                case ColumnKind.DateTimeZone: return "datetime(6)";
                // Guids are stored as text in a column of 36 characters.
                case ColumnKind.Guid: return "char(36)";
                case ColumnKind.Json: return keyed ? "varchar(255)" : "json";
                default: return "longtext";
            }
        }

        /// <summary>
        /// MySQL accepts AUTO_INCREMENT only on a column that is part of a key, so the clause is
        /// dropped for columns outside Keyed(definition).
        /// </summary>
        protected override string AutoIncrement(ColumnDefinition column, TableDefinition definition) =>
            column.AutoIncrement && Keyed(definition).Contains(column.Name) ? " AUTO_INCREMENT" : "";

        protected override string DefaultOf(ColumnDefinition column)
        {
            // Text, blob and json columns may not carry a literal DEFAULT on MySQL and MariaDB.
            string type = TypeOf(column, false);
            // The unkeyed type is checked, so a Text column, which maps to longtext, gets no
            // DEFAULT clause at all.
            return type is "longtext" or "longblob" or "json" ? "" : base.DefaultOf(column);
        }

        /// <summary>
        /// The fractional precision 6 matches the datetime(6) and time(6) columns that TypeOf
        /// emits.
        /// </summary>
        protected override string Now(ColumnDefinition column) => "CURRENT_TIMESTAMP(6)";

        /// <summary>
        /// Backslashes are doubled first so that the backslash added for NUL is not doubled again.
        /// For example, the text a'b\ becomes 'a''b\\'.
        /// </summary>
        protected override string Text(string text) => "'" + text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\0", "\\0", StringComparison.Ordinal).Replace("'", "''", StringComparison.Ordinal) + "'";

        /// <summary>
        /// Non-empty arrays become hex literals, so the bytes 01 AB become X'01AB'. An empty array
        /// is written as an empty string literal.
        /// </summary>
        protected override string Bytes(byte[] bytes) => bytes.Length == 0 ? "''" : "X'" + Convert.ToHexString(bytes) + "'";
    }
}
