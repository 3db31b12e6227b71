using System.Globalization;
using System.Text.RegularExpressions;

namespace Remote.Database;

/// <summary>Builds the statements that page through and edit a table's rows, and reads typed cells as column values.</summary>
public static partial class TableEdit
{
    /// <summary>Past this offset the page's primary keys are found first and its rows joined to them, so OFFSET skips over keys rather than whole rows.</summary>
    public const long DeepPage = 10_000;

    /// <summary>The page of a table's rows sorted by one column, with any filter written after WHERE inside brackets - a filter's own OR cannot reach the rest of the statement. With no column, the table's primary key is the order.</summary>
    public static string PageSql(SqlDialect dialect, TablePath table, TableDefinition definition, string? where, string sortBy, bool descending, int limit, long offset) => PageSql(dialect, table, definition, where,
        sortBy is { Length: > 0 } column ? [(column, descending)] : [], limit, offset);

    /// <summary>The page of a table's rows, sorted by any number of columns in the order they are clicked - first the one sorted by, the rest breaking ties between them.</summary>
    public static string PageSql(SqlDialect dialect, TablePath table, TableDefinition definition, string? where, IReadOnlyList<(string Column, bool Descending)> sortBy, int limit, long offset)
    {
        // With no column to sort by, the table's primary key is the order.
        string Order(string of) => sortBy.Count > 0 ? string.Join(", ", sortBy.Select(by => of + dialect.Quote(by.Column) + (by.Descending ? " DESC" : ""))) : string.Join(", ", definition.PrimaryKey.Select(key => of + dialect.Quote(key)));

        if (offset >= DeepPage && definition.PrimaryKey.Count > 0)
        {
            // Only the key columns are read, sorted and skipped here, so the deep OFFSET walks
            // keys and not whole rows.
            string keys = dialect.Page(dialect.SelectAll(table, definition.PrimaryKey) + Where(where), Order(""), limit, offset);
            string shown = string.Join(", ", definition.Columns.Select(column => "t." + dialect.Quote(column.Name)));
            string joined = string.Join(" AND ", definition.PrimaryKey.Select(key => "t." + dialect.Quote(key) + " = k." + dialect.Quote(key)));
            // A join does not keep the inner query's order, so the outer query sorts again by the
            // same columns, now prefixed with t.
            return $"SELECT {shown} FROM {dialect.Table(table)} AS t JOIN ({keys}) AS k ON {joined} ORDER BY {Order("t.")}";
        }

        // Shallow pages, and tables with no primary key, page over whole rows; with no key and no
        // sort column the ORDER BY list is empty.
        return dialect.Page(dialect.SelectAll(table, definition.Columns.Select(column => column.Name)) + Where(where), Order(""), limit, offset);
    }

    /// <summary>How many rows a filter leaves.</summary>
    public static string CountSql(SqlDialect dialect, TablePath table, string? where) => dialect.Count(table) + Where(where);

    /// <summary>A typed filter as a WHERE clause - nothing for one left blank, a trailing semicolon dropped.</summary>
    private static string Where(string? where)
    {
        string condition = where?.Trim() ?? "";
        // The brackets keep a filter such as a = 1 OR b = 2 from joining with anything after
        // WHERE, and only trailing semicolons go, not ones in the middle.
        return condition.Length == 0 ? "" : " WHERE (" + condition.TrimEnd(';') + ")";
    }

    /// <summary>One change as the statement that makes it.</summary>
    public static string Sql(SqlDialect dialect, TablePath table, TableDefinition definition, RowChange change)
    {
        IReadOnlyList<ColumnDefinition> columns = definition.Columns;
        switch (change)
        {
            // An insert with no values set still adds a row: MySQL takes an empty column list and
            // VALUES (), the others take DEFAULT VALUES.
            case RowInsert insert when insert.Values.Count == 0:
                return dialect.Kind == DatabaseKind.MySql
                    ? $"INSERT INTO {dialect.Table(table)} () VALUES ()"
                    : $"INSERT INTO {dialect.Table(table)} DEFAULT VALUES";

            case RowInsert insert:
                {
                    // Sorting by column index gives one table the same column order for every
                    // insert, whatever order the cells were edited in.
                    List<KeyValuePair<int, object?>> shown = insert.Values.OrderBy(pair => pair.Key).ToList();
                    return "INSERT INTO " + dialect.Table(table) + " ("
                        + string.Join(", ", shown.Select(pair => dialect.Quote(columns[pair.Key].Name))) + ") VALUES ("
                        + string.Join(", ", shown.Select(pair => dialect.Literal(pair.Value, columns[pair.Key]))) + ")";
                }

            case RowUpdate update:
                return "UPDATE " + dialect.Table(table) + " SET "
                    + string.Join(", ", update.Values.OrderBy(pair => pair.Key).Select(pair => dialect.Quote(columns[pair.Key].Name) + " = " + dialect.Literal(pair.Value, columns[pair.Key])))
                    + " WHERE " + Finds(dialect, definition, update.Row);

            case RowDelete delete:
                return "DELETE FROM " + dialect.Table(table) + " WHERE " + Finds(dialect, definition, delete.Row);

            default: throw new ArgumentException("Not a change this knows.", nameof(change));
        }
    }

    /// <summary>The condition a row is found by: its primary key, or with none every column whose value compares exactly (no floating-point, bytes or JSON).</summary>
    public static string Finds(SqlDialect dialect, TableDefinition definition, object?[] row)
    {
        IReadOnlyList<ColumnDefinition> columns = definition.Columns;
        // A key name that matches no column makes First throw InvalidOperationException.
        List<int> find = definition.PrimaryKey.Count > 0
            ? definition.PrimaryKey.Select(name => Enumerable.Range(0, columns.Count).First(i => columns[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase))).ToList()
            : Enumerable.Range(0, columns.Count).Where(i => columns[i].Kind is not (ColumnKind.Float or ColumnKind.Blob or ColumnKind.Json) && row[i] is not (byte[] or double)).ToList();
        if (find.Count == 0)
        {
            throw new DatabaseException("The table has no primary key and no column a row could be found by: its rows cannot be changed here. SQL can.");
        }

        // NULL never equals NULL with =, so a null cell is matched with IS NULL.
        return string.Join(" AND ", find.Select(i => dialect.Quote(columns[i].Name) + (row[i] is null ? " IS NULL" : " = " + dialect.Literal(row[i], columns[i]))));
    }

    /// <summary>Saves changes in one transaction: when any of them fails none is kept, unless the connection went with it. A row changed or deleted since it was read, or any change touching more than one row, fails the same way.</summary>
    public static async Task<int> ApplyAsync(IDatabaseConnection connection, TablePath table, TableDefinition definition, IReadOnlyList<RowChange> changes, CancellationToken cancellationToken)
    {
        SqlDialect dialect = SqlDialect.For(connection.Kind);
        if (changes.Count == 0)
        {
            return 0;
        }

        // Every statement is built before BEGIN, so a change that cannot be written, such as on a
        // table with no way to find a row, fails before any transaction is opened.
        List<string> statements = changes.Select(change => Sql(dialect, table, definition, change)).ToList();
        await DatabaseConnector.RunAsync(connection, dialect.Begin, cancellationToken).ConfigureAwait(false);
        try
        {
            for (int i = 0; i < changes.Count; i++)
            {
                long done = await DatabaseConnector.RunAsync(connection, statements[i], cancellationToken).ConfigureAwait(false);
                // Each change must touch exactly one row; zero or many means the table no longer
                // matches what was shown.
                if (done != 1)
                {
                    string what = changes[i] switch { RowInsert => "new row", RowDelete => "row to delete", _ => "changed row" };
                    // A count over one means the condition does not pick out a single row, such as
                    // duplicate rows in a table without a primary key.
                    if (done > 1)
                    {
                        throw new DatabaseException($"Nothing was changed: the {what} {Number(i, changes.Count)} is not the only one of its kind - {done:N0} rows are the same in everything a row is found by" + (definition.PrimaryKey.Count == 0 ? " (the table has no primary key)." : "."));
                    }

                    // MySQL reports an UPDATE that leaves a row as it was as no row changed: the row is looked for again, in the same transaction, before it counts as gone.
                    if (changes[i] is RowUpdate moved && connection.Kind == DatabaseKind.MySql && (await DatabaseConnector.RowsAsync(connection, "SELECT COUNT(*) FROM " + dialect.Table(table) + " WHERE " + Finds(dialect, definition, moved.Row), cancellationToken).ConfigureAwait(false)) is [[long left]] && left == 1)
                    {
                        // MySQL counts a row found but left as it was as zero rows changed; the
                        // row is only taken as unchanged when the recount finds exactly one.
                        continue;
                    }

                    throw new DatabaseException(changes[i] is RowInsert
                        ? $"Nothing was changed: the database did not take the {what} {Number(i, changes.Count)}."
                        : $"Nothing was changed: the {what} {Number(i, changes.Count)} is no longer in the table as it is shown here - it was changed or deleted meanwhile. Read the table again.");
                }
            }
            // COMMIT runs only after every change has touched exactly one row.
            await DatabaseConnector.RunAsync(connection, "COMMIT", cancellationToken).ConfigureAwait(false);
            return changes.Count;
        }
        catch (Exception error) when (error is not DatabaseException { ConnectionLost: true })
        {
            // ROLLBACK runs without the caller's token, so a cancelled save still ends its
            // transaction; an error during rollback is swallowed so the first error is the one
            // rethrown.
            try { await DatabaseConnector.RunAsync(connection, "ROLLBACK", CancellationToken.None).ConfigureAwait(false); }
            catch (Exception clean) when (clean is DatabaseException or IOException or InvalidOperationException) { }
            throw;
        }
    }

    /// <summary>
    /// A single change gets no position in its message; the third of five reads "(3 of 5)".
    /// </summary>
    private static string Number(int index, int of) => of == 1 ? "" : $"({index + 1} of {of})";

    /// <summary>Two values of one column the same? Numbers are compared as numbers (1 and 1.00 are one), bytes byte by byte, anything else by the literal it is written as.</summary>
    public static bool Same(SqlDialect dialect, ColumnDefinition column, object? one, object? other)
    {
        if (one is null || other is null)
        {
            return one is null && other is null;
        }
        // Numbers compare by value, so long 1, decimal 1.00 and true are the same, but a number
        // and its text are compared by literal.
        if (Numeric(one) is { } a && Numeric(other) is { } b)
        {
            return a == b;
        }
        if (one is byte[] bytesA && other is byte[] bytesB)
        {
            return bytesA.AsSpan().SequenceEqual(bytesB);
        }
        return dialect.Literal(one, column) == dialect.Literal(other, column);
    }

    /// <summary>A cell as a yes or no - text written as true, yes, on, 1, t, y or their negations (any capitalisation); a number is yes when it is not zero; anything else is no answer at all.</summary>
    public static bool? Truth(object? value) => value switch
    {
        bool whole => whole,
        long whole => whole != 0,
        decimal whole => whole != 0,
        double whole => whole != 0,
        string text => text.Trim().ToLowerInvariant() switch { "true" or "yes" or "on" or "1" or "t" or "y" => true, "false" or "no" or "off" or "0" or "f" or "n" => false, _ => null },
        _ => null,
    };

    /// <summary>A value as one number, or nothing for one that is no number or will not fit a decimal.</summary>
    private static decimal? Numeric(object value)
    {
        try
        {
            // A double must be finite and under 1e27 in size to be turned into a decimal; the
            // overflow catch covers a cast that still fails.
            return value switch { long whole => whole, decimal whole => whole, bool flag => flag ? 1 : 0, double fraction when double.IsFinite(fraction) && Math.Abs(fraction) < 1e27 => (decimal)fraction, _ => null };
        }
        catch (OverflowException) { return null; }
    }

    /// <summary>Typed text as a value of a column's own type; a FormatException says why it is not one.</summary>
    public static object? Parse(string text, ColumnDefinition column)
    {
        string typed = text.Trim();
        switch (column.Kind)
        {
            case ColumnKind.Boolean:
                return typed.ToLowerInvariant() switch { "true" or "yes" or "on" or "1" or "t" or "y" => true, "false" or "no" or "off" or "0" or "f" or "n" => false, _ => throw new FormatException($"\"{typed}\" is neither true nor false.") };
            case ColumnKind.Integer:
                // Whole numbers too big for a long, such as 18446744073709551615, are read as a
                // decimal.
                return long.TryParse(typed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long whole) ? whole
                    : decimal.TryParse(typed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out decimal wholeNumber) ? wholeNumber
                    : throw new FormatException($"\"{typed}\" is not a whole number.");
            case ColumnKind.Decimal:
                return decimal.TryParse(typed, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out decimal number) ? number
                    // Digits too many for a decimal are sent on as written.
                    : Digits().IsMatch(typed) ? typed
                    : throw new FormatException($"\"{typed}\" is not a number (written with a point: 1234.5).");
            case ColumnKind.Float:
                return double.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out double fraction) ? fraction : throw new FormatException($"\"{typed}\" is not a number (written with a point: 1234.5).");
            case ColumnKind.Date:
                return DateOnly.TryParseExact(typed, ["yyyy-MM-dd", "yyyy-M-d", "yyyy/M/d"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date) ? date : throw new FormatException($"\"{typed}\" is not a date (written year first: 2026-03-31).");
            case ColumnKind.Time:
                return Time(typed) is { } time ? time : throw new FormatException($"\"{typed}\" is not a time (written 14:30:00).");
            case ColumnKind.DateTime:
                // The invariant culture reads '3/31/2026' month first: only a date written year first is taken.
                return DateTime.TryParse(typed, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime instant) && YearFirst().IsMatch(typed) ? DateTime.SpecifyKind(instant, DateTimeKind.Unspecified) : throw new FormatException($"\"{typed}\" is not a date and time (written 2026-03-31 14:30:00).");
            case ColumnKind.DateTimeZone:
                // Text typed with no offset is read as UTC.
                return DateTimeOffset.TryParse(typed, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset zoned) && YearFirst().IsMatch(typed) ? zoned : throw new FormatException($"\"{typed}\" is not a date and time (written 2026-03-31 14:30:00 +02:00).");
            case ColumnKind.Guid:
                return Guid.TryParse(typed, out _) ? new Guid(typed) : throw new FormatException($"\"{typed}\" is not a GUID.");
            case ColumnKind.Binary:
            case ColumnKind.VarBinary:
            case ColumnKind.Blob:
                // "0x" is optional and spaces are dropped, so "0x48 65" and "4865" give the same
                // two bytes; an odd number of digits is rejected.
                string hex = typed.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? typed[2..] : typed;
                try { return Convert.FromHexString(hex.Replace(" ", "", StringComparison.Ordinal)); }
                catch (FormatException) { throw new FormatException("Bytes are written in hexadecimal: 0x48656C6C6F."); }
            default:
                // Any other column takes the text as it was typed.
                return text;
        }
    }

    /// <summary>A time written hours:minutes[:seconds[.fraction]], with hours past 23 and a leading minus allowed; nothing for any other text.</summary>
    private static TimeSpan? Time(string text) => TimeOfDay().Match(text) is { Success: true } match
        ? new TimeSpan(int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture), match.Groups[4].Success ? int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) : 0) + TimeSpan.FromTicks(long.Parse(match.Groups[5].Value.PadRight(7, '0')[..7], CultureInfo.InvariantCulture)) is var instant ? match.Groups[1].Value == "-" ? -instant : instant : null
        : null;

    /// <summary>
    /// Hours go to 999 with no upper limit of 23, so "-1:30" or "100:00" are accepted; minutes and
    /// seconds must be two digits up to 59.
    /// </summary>
    [GeneratedRegex(@"^(-?)(\d{1,3}):([0-5]\d)(?::([0-5]\d)(?:\.(\d{1,9}))?)?$")]
    private static partial Regex TimeOfDay();

    [GeneratedRegex(@"^[+-]?\d+(\.\d+)?$")]
    private static partial Regex Digits();

    /// <summary>
    /// Anchored only at the start, so a time or offset may follow the date.
    /// </summary>
    [GeneratedRegex(@"^\d{4}-\d{1,2}-\d{1,2}")]
    private static partial Regex YearFirst();
}

/// <summary>A labelled fact about a table being viewed.</summary>
public sealed record TableFact(string Label, object? Value, bool Bytes = false);

/// <summary>A labelled maintenance statement for a table being viewed.</summary>
public sealed record TableCare(string Label, string Sql, bool Whole = false);
