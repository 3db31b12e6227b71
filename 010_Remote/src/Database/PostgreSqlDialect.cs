/*
 * Supplies the PostgreSQL details for the shared SqlDialect base: double-quoted identifiers
 * qualified by schema, catalog queries over pg_catalog and information_schema, and column type
 * translation in both directions. A connection sees one database, so table and routine listings
 * cover every user schema within it. DescribeAsync reads columns from information_schema and
 * indexes from pg_index, maps udt_name to a ColumnKind, and rebuilds a native type name from
 * data_type. TypeOf, AutoIncrement and AfterRows produce the DDL and the follow-up SQL for loaded
 * rows. AfterRows calls AutoIncrement so the sequence reset targets only a column that was created
 * as an identity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Remote.Database
{
    /// <summary>PostgreSQL: double-quote quoting and the <c>public</c> schema; one database per connection.</summary>
    internal sealed class PostgreSqlDialect : SqlDialect
    {
        public override DatabaseKind Kind => DatabaseKind.PostgreSql;
        public override string Name => "PostgreSQL";

        /// <summary>
        /// An embedded double quote is doubled, so my"t becomes "my""t".
        /// </summary>
        public override string Quote(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

        /// <summary>
        /// With no schema the name goes out unqualified and PostgreSQL resolves it through the
        /// search_path.
        /// </summary>
        public override string Table(TablePath path) => (path.Schema.Length > 0 ? Quote(path.Schema) + "." : "") + Quote(path.Name);

        /// <summary>
        /// Template databases and databases that refuse connections are left out, since each
        /// database has to be opened on its own connection.
        /// </summary>
        public override string DatabasesSql => "SELECT datname FROM pg_database WHERE NOT datistemplate AND datallowconn ORDER BY datname";

        public override bool OneDatabasePerConnection => true;

        /// <summary>
        /// The relkind values r, p, v, m and f are ordinary, partitioned, view, materialized view
        /// and foreign tables, and materialized views are reported as VIEW. A negative reltuples
        /// (never analyzed) becomes NULL. Update time, engine and auto-increment have no
        /// counterpart here and come back as typed NULLs, so the column order matches the MySQL
        /// query.
        /// </summary>
        protected override string DetailsSql(string database) =>
            // Row counts and store sizes are estimates in the catalog, like SHOW TABLE STATUS on MySQL.
            "SELECT n.nspname, c.relname, CASE WHEN c.relkind IN ('v', 'm') THEN 'VIEW' ELSE 'BASE TABLE' END,"
            + " CASE WHEN c.relkind = 'v' OR c.reltuples < 0 THEN NULL ELSE c.reltuples::bigint END, CASE WHEN c.relkind = 'v' THEN NULL ELSE pg_total_relation_size(c.oid) END,"
            + " NULL::timestamp, NULL::text, NULL::bigint, obj_description(c.oid, 'pg_class') FROM pg_catalog.pg_class c"
            + " JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace"
            + " WHERE c.relkind IN ('r', 'p', 'v', 'm', 'f') AND n.nspname NOT IN ('pg_catalog', 'information_schema')"
            + " AND n.nspname NOT LIKE 'pg\\_toast%' AND n.nspname NOT LIKE 'pg\\_temp%'"
            + " ORDER BY n.nspname, c.relname";

        /// <summary>
        /// The fourth column carries the routine's oid as text, which RoutineSourceSql later reads
        /// back as the routine Id. Ordering by oid keeps overloads that share a name in a stable
        /// order.
        /// </summary>
        public override string RoutinesSql(string database) =>
            "SELECT n.nspname, p.proname, CASE WHEN p.prokind = 'p' THEN 'PROCEDURE' ELSE 'FUNCTION' END, p.oid::text, NULL::timestamp"
            + " FROM pg_catalog.pg_proc p JOIN pg_catalog.pg_namespace n ON n.oid = p.pronamespace"
            + " WHERE n.nspname NOT IN ('pg_catalog', 'information_schema') AND p.prokind IN ('f', 'p') ORDER BY n.nspname, p.proname, p.oid";

        /// <summary>
        /// The method returns null when the Id is not plain digits, because NumberStyles.None
        /// rejects signs, spaces and separators. pg_get_functiondef returns a single value, hence
        /// column 0.
        /// </summary>
        public override (string Sql, int Column)? RoutineSourceSql(RoutineEntry routine)
        {
            // p.oid goes out as a number, not as text, so it cannot carry anything but one.
            if (!long.TryParse(routine.Id, NumberStyles.None, CultureInfo.InvariantCulture, out long oid))
                return null;
            return ("SELECT pg_catalog.pg_get_functiondef(" + oid + ")", 0);
        }

        /// <summary>
        /// The schema goes into the first column, where the MySQL dialect puts an empty string.
        /// </summary>
        public override string TablesSql(string database) =>
            "SELECT table_schema, table_name, table_type FROM information_schema.tables"
            + " WHERE table_schema NOT IN ('pg_catalog', 'information_schema') AND table_schema NOT LIKE 'pg\\_toast%'"
            + " ORDER BY table_schema, table_name";

        public override async Task<TableDefinition> DescribeAsync(IDatabaseConnection connection, TablePath table, CancellationToken cancellationToken)
        {
            // An empty schema is looked up as public, both here and in the index query below.
            string schema = table.Schema.Length > 0 ? table.Schema : "public";
            List<object?[]> columnRows = await DatabaseConnector.RowsAsync(connection,
                "SELECT column_name, data_type, udt_name, is_nullable, column_default,"
                + " character_maximum_length, numeric_precision, numeric_scale, is_identity"
                + " FROM information_schema.columns WHERE table_schema = " + Quoted(schema)
                + " AND table_name = " + Quoted(table.Name) + " ORDER BY ordinal_position", cancellationToken).ConfigureAwait(false);
            List<ColumnDefinition> columns = columnRows.Select(row =>
            {
                string declared = S(row[1]).ToLowerInvariant();
                string udt = S(row[2]).ToLowerInvariant();
                // A NULL default becomes an empty string so the nextval check below can run, while
                // ReadDefault still receives null for it.
                string defaultExpression = row[4] == null ? "" : S(row[4])!;
                int chars = N(row[5]);
                int pgPrecision = N(row[6]);
                // In the switch below, udt_name decides the kind. A varchar with no length becomes
                // Text, and bpchar has a length of at least 1, since a bare char means char(1).
                // Unlisted types such as citext fall back to Text.
                int pgScale = N(row[7]);
                (ColumnKind kind, int length) = udt switch
                {
                    "bool" => (ColumnKind.Boolean, 0),
                    "int2" => (ColumnKind.Integer, 2),
                    "int4" => (ColumnKind.Integer, 4),
                    "int8" or "oid" => (ColumnKind.Integer, 8),
                    // Money reads as the host's decimal separators; numeric(19,2) holds every amount it can name.
                    "numeric" or "money" => (ColumnKind.Decimal, 0),
                    "float4" => (ColumnKind.Float, 4),
                    "float8" => (ColumnKind.Float, 8),
                    "bpchar" => (ColumnKind.Char, Math.Max(chars, 1)),
                    "varchar" => chars > 0 ? (ColumnKind.VarChar, chars) : (ColumnKind.Text, 0),
                    "bytea" => (ColumnKind.Blob, 0),
                    "date" => (ColumnKind.Date, 0),
                    "time" => (ColumnKind.Time, 0),
                    "timestamp" => (ColumnKind.DateTime, 0),
                    "timestamptz" => (ColumnKind.DateTimeZone, 0),
                    "uuid" => (ColumnKind.Guid, 0),
                    "json" or "jsonb" => (ColumnKind.Json, 0),
                    _ => (ColumnKind.Text, 0), // citext, name, time with time zone, intervals and the rest read as text
                };
                // identity columns and sequence defaults are both server minted
                bool serial = Yes(row[8]) || defaultExpression.StartsWith("nextval(", StringComparison.OrdinalIgnoreCase);
                // The shown type comes from data_type, with the length or element type filled back
                // in. For example, ARRAY with udt _int4 gives int4[], character varying with 50
                // characters gives varchar(50), and numeric without a precision stays numeric.
                string type = declared switch
                {
                    "character varying" => chars > 0 ? $"varchar({chars})" : "varchar",
                    "character" => $"char({Math.Max(chars, 1)})",
                    "numeric" when pgPrecision > 0 => $"numeric({pgPrecision},{pgScale})",
                    "array" => udt.TrimStart('_') + "[]",
                    "user-defined" => udt, // enums and domains: best effort
                    _ => declared,
                };
                // Money is given a precision of 19 and a scale of 2. Serial and identity columns
                // get no Default, so their nextval expression is not carried over.
                return new ColumnDefinition
                {
                    Name = S(row[0])!,
                    NativeType = type,
                    Kind = kind,
                    Length = length,
                    Precision = udt == "numeric" ? pgPrecision : udt == "money" ? 19 : 0,
                    Scale = udt == "numeric" ? pgScale : udt == "money" ? 2 : 0,
                    Nullable = Yes(row[3]),
                    AutoIncrement = serial,
                    Default = serial ? null : ReadDefault(row[4] == null ? null : defaultExpression, Textual(kind)),
                };
            }).ToList();
            // An empty column list means the table is absent or hidden from this user, so this
            // reports an error.
            if (columns.Count == 0)
                throw new DatabaseException($"There is no table {table} (or it has no columns that can be seen).");

            // unnest WITH ORDINALITY keeps the key columns in index order. Expression entries in
            // indkey are 0 and match no pg_attribute row, so the join drops them.
            List<object?[]> indexRows = await DatabaseConnector.RowsAsync(connection,
                "SELECT i.relname, ix.indisunique, ix.indisprimary, a.attname FROM pg_index ix"
                + " JOIN pg_class t ON t.oid = ix.indrelid JOIN pg_namespace n ON n.oid = t.relnamespace"
                + " JOIN pg_class i ON i.oid = ix.indexrelid"
                + " JOIN LATERAL unnest(ix.indkey) WITH ORDINALITY AS k(attnum, ord) ON true"
                + " JOIN pg_attribute a ON a.attrelid = t.oid AND a.attnum = k.attnum"
                + " WHERE n.nspname = " + Quoted(schema) + " AND t.relname = " + Quoted(table.Name) + " ORDER BY i.relname, k.ord", cancellationToken).ConfigureAwait(false);
            // indisunique and indisprimary arrive as booleans and go through Yes.
            var (primary, indexes) = Indexes(indexRows.Select(row => (S(row[0]), Yes(row[1]), Yes(row[2]), S(row[3]))));
            return new TableDefinition(columns, primary, indexes);
        }

        public override string TypeOf(ColumnDefinition column, bool keyed)
        {
            switch (column.Kind)
            {
                case ColumnKind.Boolean: return "boolean";
                case ColumnKind.Integer:
                    // unsigned values need the next wider signed type
                    return column.Length switch { 2 when !column.Unsigned => "smallint", 4 when !column.Unsigned => "integer", 8 when !column.Unsigned => "bigint", 2 => "integer", 4 => "bigint", 8 => "numeric(20,0)", var v => v == 1 ? "smallint" : "bigint" };
                // A precision above 1000 or of 0 gives an unconstrained numeric.
                case ColumnKind.Decimal: return column.Precision is > 0 and <= 1000 ? $"numeric({column.Precision},{column.Scale})" : "numeric";
                case ColumnKind.Float: return column.Length == 4 ? "real" : "double precision";
                // A length of 0 falls back to text.
                case ColumnKind.Char: return column.Length > 0 ? $"char({column.Length})" : "text";
                case ColumnKind.VarChar: return column.Length > 0 ? $"varchar({column.Length})" : "text";
                case ColumnKind.Binary:
                case ColumnKind.VarBinary:
                case ColumnKind.Blob: return "bytea"; // fixed and variable binary and blob are one type here
                case ColumnKind.Date: return "date";
                case ColumnKind.Time: return "time";
                case ColumnKind.DateTime: return "timestamp";
                case ColumnKind.DateTimeZone: return "timestamptz";
                case ColumnKind.Guid: return "uuid";
                case ColumnKind.Json: return "jsonb";
                default: return "text";
            }
        }

        /// <summary>
        /// For example, an unsigned 8-byte auto-increment column gets no identity clause, and
        /// AfterRows then leaves it alone.
        /// </summary>
        protected override string AutoIncrement(ColumnDefinition column, TableDefinition definition) =>
            // identity needs an integer type; an unsigned 8-byte key becomes numeric here
            column.AutoIncrement && column.Kind == ColumnKind.Integer && (column.Length != 8 || !column.Unsigned) ? " GENERATED BY DEFAULT AS IDENTITY" : "";

        public override string? AfterRows(TablePath table, TableDefinition definition)
        {
            // inserted rows carry explicit keys; this carries the sequence behind the identity column on to
            // the highest key there, so the next insert appends instead of failing
            ColumnDefinition? auto = definition.Columns.FirstOrDefault(column => AutoIncrement(column, definition).Length > 0);
            // The quoted table name is passed as a string literal, because pg_get_serial_sequence
            // parses its first argument as a possibly qualified identifier. COALESCE supplies 1
            // for an empty table.
            return auto == null ? null : $"SELECT setval(pg_get_serial_sequence({Quoted(Table(table))}, {Quoted(auto.Name)}), COALESCE((SELECT MAX({Quote(auto.Name)}) FROM {Table(table)}), 1))";
        }

        /// <summary>
        /// PostgreSQL has native boolean literals.
        /// </summary>
        protected override string Bool(bool value) => value ? "TRUE" : "FALSE";

        /// <summary>
        /// Float input accepts NaN, Infinity and -Infinity only as quoted strings.
        /// </summary>
        protected override string NotANumber(double value) => double.IsNaN(value) ? "'NaN'" : value > 0 ? "'Infinity'" : "'-Infinity'";

        /// <summary>
        /// For example, the bytes 01 AB are written as '\x01AB'.
        /// </summary>
        protected override string Bytes(byte[] bytes) => "'\\x" + Convert.ToHexString(bytes) + "'"; // hex format of the bytea input function, independent of bytea_output

        /// <summary>
        /// The offset is dropped before the base formats the moment and is then appended as zzz,
        /// for example +02:00, so a timestamptz column keeps the original offset.
        /// </summary>
        protected override string Moment(DateTimeOffset moment, ColumnDefinition column) => base.Moment(moment.DateTime, column) + moment.ToString("zzz", CultureInfo.InvariantCulture);
    }
}
