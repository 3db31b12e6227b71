using System.Globalization;
using System.Text;

namespace Remote.Database;

/// <summary>Moves one table between two open connections.</summary>
public static class TableCopy
{
    /// <summary>How many inserts are written before the data moves on.</summary>
    private const int RowsAtATime = 200;
    /// <summary>The longest, in text, that a batch is written before the data moves on (half a megabyte).</summary>
    private const int TextAtATime = 512 * 1024;

    /// <summary>Puts an ordinary statement through on a connection that is being written to.</summary>
    /// <remarks>
    /// The connection's own cancellation is pulled when the token is, and the statement itself is run without the token.
    /// </remarks>
    private static async Task<long> RunAsync(IDatabaseConnection connection, string sql, CancellationToken cancellationToken)
    {
        // A token already pulled stops here before anything is registered or sent.
        cancellationToken.ThrowIfCancellationRequested();
        // Disposing the registration when the statement ends keeps a later cancellation from
        // pulling a connection that has moved on.
        using var stop = cancellationToken.Register(() => connection.CancelAsync());
        try { return await DatabaseConnector.RunAsync(connection, sql, CancellationToken.None).ConfigureAwait(false); }

        // A cancellation that lands while the statement is being taken off the server shows up as a refusal like any other.
        catch (DatabaseException) when (cancellationToken.IsCancellationRequested)
        {
            // Turned into a cancellation so that callers see a stop, not a failed statement.
            throw new OperationCanceledException(cancellationToken);
        }
    }

    /// <summary>Copies one table from one connection into <paramref name="into"/> on another: its columns as the target
    /// writes them, then its rows and its indexes, as the options say. What the target cannot keep as it was is noted.</summary>
    /// <remarks>
    /// Where the target can undo a CREATE, the whole table is made in one transaction, so one that fails or is cancelled
    /// leaves the target as it was. Elsewhere (MySQL) a table that replaces another is built beside it under a name of
    /// its own and only then put in its place, and one made new is dropped again when the copy fails.
    /// </remarks>
    public static async Task<CopyResult> CopyAsync(IDatabaseConnection from, TablePath table, IDatabaseConnection to, TablePath into,
        CopyOptions options, IProgress<CopyProgress>? progress, CancellationToken cancellationToken)
    {
        SqlDialect read = SqlDialect.For(from.Kind), write = SqlDialect.For(to.Kind);
        List<string> notes = [];
        bool there = await ExistsAsync(to, into, cancellationToken).ConfigureAwait(false);
        if (there && options.WhenThere == WhenThere.Stop) throw new DatabaseException($"There is a table {into} already.");
        if (there && options.WhenThere == WhenThere.Leave)
        {
            notes.Add($"{into} is there already, and was left as it is");
            return new CopyResult(0, notes);
        }

        progress?.Report(new CopyProgress("reading how it is made", 0, 0));
        TableDefinition shape = Fit(await read.DescribeAsync(from, table, cancellationToken).ConfigureAwait(false), read, write, notes);
        long total = 0;
        if (options.Rows && (await DatabaseConnector.RowsAsync(from, read.Count(table), cancellationToken).ConfigureAwait(false)) is [[var counted, ..], ..])
            total = Convert.ToInt64(counted, CultureInfo.InvariantCulture);

        bool create = !there || options.WhenThere == WhenThere.Replace;
        bool undoable = write.DdlInTransaction;
        // Where a CREATE cannot be undone, a table that replaces another is built beside it first.
        TablePath building = create && there && !undoable ? into with { Name = Shorten(into.Name) + "_copying" } : into;
        if (create && from.Kind == to.Kind)
        {
            HashSet<string> keyed = new(shape.PrimaryKey.Concat(shape.Indexes.SelectMany(index => index.Columns)), StringComparer.OrdinalIgnoreCase);
            foreach (ColumnDefinition column in shape.Columns.Where(column => column.NativeType.Length > 0 && !Same(column.NativeType, write.TypeOf(column, keyed.Contains(column.Name)))))
                notes.Add($"{column.Name} is {write.TypeOf(column, keyed.Contains(column.Name))} there, where it was {column.NativeType}");
        }

        long rows = 0;
        bool made = false;
        try
        {
            if (undoable) await RunAsync(to, write.Begin, cancellationToken).ConfigureAwait(false);
            if (create)
            {
                progress?.Report(new CopyProgress("making the table", 0, total));
                if (there && undoable) await RunAsync(to, write.Drop(into), cancellationToken).ConfigureAwait(false);
                await RunAsync(to, write.CreateTable(building, shape), cancellationToken).ConfigureAwait(false);
                made = true;
            }
            // Without transactional DDL the rows still go in one transaction of their own.
            if (!undoable) await RunAsync(to, write.Begin, cancellationToken).ConfigureAwait(false);
            if (write.BeforeRows(building, shape) is { } before) await RunAsync(to, before, cancellationToken).ConfigureAwait(false);
            if (options.Rows)
            {
                List<ColumnDefinition> columns = [.. shape.Columns];
                string insert = "INSERT INTO " + write.Table(building) + " (" + string.Join(", ", columns.Select(column => write.Quote(column.Name))) + ") VALUES ";
                rows = await RowsAsync(from, read.SelectAll(table, columns.Select(column => column.Name)), to, insert, write, columns,
                    done => progress?.Report(new CopyProgress("copying rows", done, total)), cancellationToken).ConfigureAwait(false);
            }
            if (write.AfterRows(building, shape) is { } after) await RunAsync(to, after, cancellationToken).ConfigureAwait(false);
            if (!undoable) await RunAsync(to, "COMMIT", cancellationToken).ConfigureAwait(false);
            if (building != into)
            {
                await RunAsync(to, write.Drop(into), cancellationToken).ConfigureAwait(false);
                await RunAsync(to, write.Rename(building, into.Name), cancellationToken).ConfigureAwait(false);
            }
            if (create && options.Indexes)
            {
                progress?.Report(new CopyProgress("adding its indexes", rows, total));
                foreach (string index in write.CreateIndexes(into, shape))
                    await IndexAsync(to, write, index, notes, cancellationToken).ConfigureAwait(false);
            }
            if (undoable) await RunAsync(to, "COMMIT", cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failed) when (failed is not DatabaseException { ConnectionLost: true })
        {
            // Undone without the caller's token, so a cancelled copy still leaves the target as it was.
            try
            {
                await DatabaseConnector.RunAsync(to, "ROLLBACK", CancellationToken.None).ConfigureAwait(false);
                if (made && !undoable) await DatabaseConnector.RunAsync(to, write.Drop(building), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception clean) when (clean is DatabaseException or IOException or InvalidOperationException) { }
            throw;
        }
        return new CopyResult(rows, notes);
    }

    /// <summary>Whether a table of this name is already there on a connection.</summary>
    public static async Task<bool> ExistsAsync(IDatabaseConnection connection, TablePath table, CancellationToken cancellationToken)
    {
        var dialect = SqlDialect.For(connection.Kind);
        // With no schema given, the kind's usual default is matched, so a PostgreSQL table counts
        // only under "public" and a SQL Server one only under "dbo".
        var schema = table.Schema.Length > 0 ? table.Schema : dialect.Kind switch
        {
            DatabaseKind.PostgreSql => "public",
            DatabaseKind.SqlServer => "dbo",
            _ => "",
        };
        var rows = await DatabaseConnector.RowsAsync(connection, dialect.TablesSql(table.Database), cancellationToken).ConfigureAwait(false);
        // Column 0 holds the schema and column 1 the name; both are compared without regard to
        // case.
        return rows.Any(row => string.Equals(Convert.ToString(row[1], CultureInfo.InvariantCulture), table.Name, StringComparison.OrdinalIgnoreCase)
                               && string.Equals(Convert.ToString(row[0], CultureInfo.InvariantCulture) ?? "", schema, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The tables a database holds, each flagged for telling apart from its views.</summary>
    public static async Task<List<TableEntry>> TablesAsync(IDatabaseConnection connection, string database, CancellationToken cancellationToken)
    {
        var rows = await DatabaseConnector.RowsAsync(connection, SqlDialect.For(connection.Kind).TablesSql(database), cancellationToken).ConfigureAwait(false);
        return rows.Select(row => new TableEntry(
            new TablePath(database, Convert.ToString(row[0], CultureInfo.InvariantCulture) ?? "", Convert.ToString(row[1], CultureInfo.InvariantCulture) ?? ""),
            (Convert.ToString(row[2], CultureInfo.InvariantCulture) ?? "").Contains("VIEW", StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>Takes the numbering off every auto-numbered column but the first, and off the first too where the target is
    /// SQLite and that column is not the table's only primary key column.</summary>
    private static TableDefinition Fit(TableDefinition shape, SqlDialect read, SqlDialect write, List<string> notes)
    {
        var columns = shape.Columns.ToList();
        var asked = columns.Where(column => column.AutoIncrement).ToList();
        // Only the first auto-numbered column can keep its numbering; on SQLite it keeps it only
        // when it is the sole primary key column, as in a key of just "id".
        foreach (var autoIncrement in asked.Skip(1)
                     .Concat(asked.Take(1).Where(column => write.Kind == DatabaseKind.Sqlite
                         && (shape.PrimaryKey.Count != 1 || shape.PrimaryKey[0] != column.Name))))
        {
            // Records are replaced in the copied list, so the shape passed in is left as it was.
            columns[columns.IndexOf(autoIncrement)] = autoIncrement with {AutoIncrement = false};
            notes.Add($"{autoIncrement.Name} is not numbered by {write.Name} itself: the rows keep the numbers they have");
        }
        return shape with {Columns = columns};
    }

    /// <summary>Whether two native types are the same apart from where and how they were written.</summary>
    private static bool Same(string one, string other) =>
        string.Equals(one.Replace(" ", "", StringComparison.Ordinal), other.Replace(" ", "", StringComparison.Ordinal), StringComparison.OrdinalIgnoreCase);

    /// <summary>A name cut to at most 40 characters.</summary>
    private static string Shorten(string name) => name.Length <= 40 ? name : name[..40];

    /// <summary>Reads a table as ordinary statements, and writes what is read back on another connection.</summary>
    /// <remarks>
    /// One batch of several rows is written per statement, since a round trip per row is what makes copying a table by hand
    /// so slow; a batch that the target refuses is not split and tried again. Row sets longer than memory are written as
    /// they are read, not held.
    /// </remarks>
    private static async Task<long> RowsAsync(IDatabaseConnection source, string select, IDatabaseConnection target, string insert,
        SqlDialect write, List<ColumnDefinition> columns, Action<long> progress, CancellationToken cancellationToken)
    {
        var rows = 0L;
        var text = new StringBuilder(insert);
        var waiting = 0;

        var reader = await source.ExecuteAsync(select, cancellationToken).ConfigureAwait(false);
        try
        {
            while (true)
            {
                var row = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                if (row is null) break;
                // The first row after the insert head takes no comma; each later one is joined by
                // ", ".
                text.Append(waiting == 0 ? "(" : ", (");
                // Values beyond the shorter of the row and the column list are left out.
                for (var index = 0; index < row.Length && index < columns.Count; index++)
                    text.Append(index == 0 ? "" : ", ").Append(write.Literal(row[index], columns[index]));
                text.Append(')');
                // A batch goes out at 200 rows, or as soon as its text reaches half a megabyte,
                // whichever comes first.
                if (++waiting >= RowsAtATime || text.Length >= TextAtATime)
                {
                    await RunAsync(target, text.ToString(), cancellationToken).ConfigureAwait(false);
                    rows += waiting;
                    waiting = 0;
                    // Cutting back to the insert head reuses the builder for the next batch.
                    text.Length = insert.Length;
                    progress(rows);
                }
            }
            // The last short batch is written here; an empty table sends no insert at all.
            if (waiting > 0)
            {
                await RunAsync(target, text.ToString(), cancellationToken).ConfigureAwait(false);
                rows += waiting;
                progress(rows);
            }
        }
        catch
        {
            // The source connection is what has to stop reading, however far the rows had got.
            await source.CancelAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Disposed whether the copy finished, failed or was cancelled.
            if (reader is not null) await reader.DisposeAsync();
        }
        return rows;
    }

    /// <summary>Puts one index on a table; an index the target refuses is left off and noted.</summary>
    private static async Task IndexAsync(IDatabaseConnection target, SqlDialect write, string sql, List<string> notes, CancellationToken cancellationToken)
    {
        // Only on PostgreSQL is a savepoint set, so that a refused index can be undone without
        // giving up the rest of the open transaction.
        var marked = write.Kind == DatabaseKind.PostgreSql;
        try
        {
            if (marked) await RunAsync(target, "SAVEPOINT an_index", cancellationToken).ConfigureAwait(false);
            await RunAsync(target, sql, cancellationToken).ConfigureAwait(false);
            if (marked) await RunAsync(target, "RELEASE SAVEPOINT an_index", cancellationToken).ConfigureAwait(false);
        }
        catch (DatabaseException refused) when (!refused.ConnectionLost)
        {
            if (marked) await RunAsync(target, "ROLLBACK TO SAVEPOINT an_index", cancellationToken).ConfigureAwait(false);
            // The trailing full stop is trimmed so the message reads inside the parentheses.
            notes.Add($"An index was left off ({refused.Message.TrimEnd('.')}): {sql}");
        }
    }
}
