/*
 * Opens a SQLite database file through native calls and runs SQL text one statement after another.
 * ConnectAsync opens the handle on a pool thread and sets a busy timeout. ExecuteAsync creates a
 * Reader that keeps the SQL as a pinned, zero-terminated UTF-8 buffer, prepares each statement
 * from an offset into it, and steps it in batches into a queue that ReadAsync empties. The
 * connection holds at most one live reader in _reading, and the reader clears it on disposal, so
 * each reader must be disposed of before the next ExecuteAsync.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Remote.Database.Sqlite;

/// <summary>
/// Reads and writes SQLite files in Windows's own SQLite, called through C function by
/// function (<c>winsqlite3.dll</c>). No session library is shipped with the program:
/// every Windows has SQLite in itself, Mac's attaches a copy of its own, so the <c>File name</c> is all a connection
/// needs.
/// </summary>
public sealed partial class SqliteConnection : IDatabaseConnection
{
    private const string Library = "winsqlite3.dll";
    /// <summary>
    /// SQLite's result codes: 0 is success, 100 means a row is ready, 101 means the statement has
    /// finished, and 9 means sqlite3_interrupt stopped the step.
    /// </summary>
    private const int Ok = 0, Row = 100, Done = 101, Interrupted = 9;
    /// <summary>
    /// These flags open the file for reading and writing and create it if it is missing. They also
    /// select serialized mode, because calls on one handle come from whichever pool thread Task.Run
    /// picks.
    /// </summary>
    private const int OpenReadWrite = 0x2, OpenCreate = 0x4, OpenFullMutex = 0x10000;

    static SqliteConnection()
    {
        // On macOS and Linux the system's own SQLite stands in for winsqlite3.dll.
        if(OperatingSystem.IsMacOS())
            NativeLibrary.SetDllImportResolver(typeof(SqliteConnection).Assembly, static (name, _, _) =>
                name is Library ? NativeLibrary.Load("/usr/lib/libsqlite3.dylib") : 0);
        else if(OperatingSystem.IsLinux())
            NativeLibrary.SetDllImportResolver(typeof(SqliteConnection).Assembly, static (name, _, _) =>
                name is Library ? NativeLibrary.Load("libsqlite3.so.0") : 0);
    }

    private SqliteConnection(nint database)
    {
        _database = database;
    }

    /// <summary>
    /// This is the native handle, or 0 once DisposeAsync has closed it. ExecuteAsync and
    /// CancelAsync test for that 0.
    /// </summary>
    private nint _database;

    // A connection runs one statement's reader at a time: the next statement fails until
    // that reader is disposed of.
    private Reader? _reading;

    [LibraryImport(Library)]
    private static partial int sqlite3_close_v2(nint database);
    [LibraryImport(Library)]
    private static partial int sqlite3_step(nint statement);
    [LibraryImport(Library)]
    private static partial int sqlite3_finalize(nint statement);
    [LibraryImport(Library)]
    private static partial int sqlite3_column_count(nint statement);
    [LibraryImport(Library)]
    private static partial nint sqlite3_column_name(nint statement, int column);
    [LibraryImport(Library)]
    private static partial nint sqlite3_column_decltype(nint statement, int column);
    [LibraryImport(Library)]
    private static partial int sqlite3_column_type(nint statement, int column);
    [LibraryImport(Library)]
    private static partial long sqlite3_column_int64(nint statement, int column);
    [LibraryImport(Library)]
    private static partial double sqlite3_column_double(nint statement, int column);
    [LibraryImport(Library)]
    private static partial nint sqlite3_column_text(nint statement, int column);
    [LibraryImport(Library)]
    private static partial nint sqlite3_column_blob(nint statement, int column);
    [LibraryImport(Library)]
    private static partial int sqlite3_column_bytes(nint statement, int column);
    [LibraryImport(Library)]
    private static partial int sqlite3_stmt_readonly(nint statement);
    [LibraryImport(Library)]
    private static partial int sqlite3_changes(nint database);
    [LibraryImport(Library)]
    private static partial nint sqlite3_errmsg(nint database);
    [LibraryImport(Library)]
    private static partial int sqlite3_extended_errcode(nint database);
    [LibraryImport(Library)]
    private static partial nint sqlite3_libversion();
    [LibraryImport(Library)]
    private static partial void sqlite3_interrupt(nint database);
    [LibraryImport(Library)]
    private static partial int sqlite3_busy_timeout(nint database, int milliseconds);

    /// <summary>
    /// The caller encodes the path as UTF-8 and appends the terminating zero itself. A vfs of 0
    /// selects SQLite's default file layer.
    /// </summary>
    [LibraryImport(Library)]
    private static partial int sqlite3_open_v2(byte[] file, out nint database, int flags, nint vfs);

    /// <summary>
    /// A length of -1 makes SQLite read up to the zero terminator. The tail comes back pointing
    /// just past the statement it compiled, and Next uses it to find where the following statement
    /// starts.
    /// </summary>
    [LibraryImport(Library)]
    private static unsafe partial int sqlite3_prepare_v2(nint database, byte* sql, int bytes, out nint statement, out byte* tail);

    /// <summary>
    /// Opens the <c>File name</c> in the target for reading and writing, waiting a while for
    /// a lock another program has. A file that is not meant for writing to, say one on a disc
    /// of its own, still can be read.
    /// </summary>
    public static Task<IDatabaseConnection> ConnectAsync(DatabaseTarget target,
        CancellationToken cancellationToken) =>
        Task.Run<IDatabaseConnection>(() =>
        {
            if(target.Database.Trim().Length == 0)
                throw new DatabaseException("A SQLite connection needs the database's file.");

            try
            {
                // A relative name resolves against the process's current directory, so error
                // messages show the full path.
                var file = Path.GetFullPath(target.Database.Trim());
                var result = sqlite3_open_v2(Encoding.UTF8.GetBytes(file + "\0"), out var database,
                    OpenReadWrite | OpenCreate | OpenFullMutex, 0);
                if(result is not Ok)
                {
                    // SQLite can hand back a handle even when opening fails. Its message then
                    // gives the reason, and the handle still has to be closed. A handle of 0 means
                    // SQLite could not allocate one.
                    var reason = database == 0 ? "it could not be opened" : Text(sqlite3_errmsg(database));
                    sqlite3_close_v2(database);
                    throw new DatabaseException(file + ": " + reason + ".",
                        result.ToString(CultureInfo.InvariantCulture));
                }

                // For example, a TimeoutSeconds of 30 waits up to 30000 ms on a file another
                // program has locked. Zero or a negative value becomes one second.
                sqlite3_busy_timeout(database, Math.Max(1, target.TimeoutSeconds) * 1000);
                return new SqliteConnection(database);
            }
            catch(Exception exception) when(exception is DllNotFoundException or EntryPointNotFoundException)
            {
                // These exceptions come from the first native call, sqlite3_open_v2, when the
                // library or its entry point cannot be loaded.
                throw new DatabaseException("This Windows has no SQLite of its own (winsqlite3.dll), "
                    + "which SQLite files are opened with.", inner: exception);
            }
            catch(Exception exception) when(exception is ArgumentException or NotSupportedException
                or PathTooLongException)
            {
                // Path errors from GetFullPath are reported against the name as the user gave it.
                throw new DatabaseException(target.Database + ": " + exception.Message,
                    inner: exception);
            }
        }, cancellationToken);

    /// <summary>Reads a C string the library allocated, which belonged to it.</summary>
    private static string Text(nint utf8)
    {
        // A null pointer becomes "". This happens, for example, with the declared type of a column
        // that is an expression rather than a table column.
        return Marshal.PtrToStringUTF8(utf8) ?? "";
    }

    /// <summary>
    /// The message and extended code are read from the connection, not from the statement. An
    /// interrupted step gets a code text such as "9 (interrupted)".
    /// </summary>
    private DatabaseException Failed(int result) => new(
        Text(sqlite3_errmsg(_database)), sqlite3_extended_errcode(_database)
            .ToString(CultureInfo.InvariantCulture) + (result is Interrupted ? " (interrupted)" : ""));

    /// <summary>Steps through a statement, reading a little of it at a time.</summary>
    private sealed class Reader(SqliteConnection owner, string sql) : DbReader
    {
        /// <summary>The most rows a read step fetches at a time.</summary>
        private const int AtATime = 256;

        // The statement's text stays still while it is being tokenised, so the library can point at it.
        private GCHandle _text = GCHandle.Alloc(Encoding.UTF8.GetBytes(sql + "\0"), GCHandleType.Pinned);
        /// <summary>
        /// This is the byte offset in the UTF-8 text where the next statement begins. After a
        /// failure it is moved to _end, so no later statement in the text runs.
        /// </summary>
        private int _at;
        /// <summary>
        /// The count excludes the added terminator, so text[_end] is the zero byte that stops Next.
        /// </summary>
        private readonly int _end = Encoding.UTF8.GetByteCount(sql);
        /// <summary>
        /// Holds the prepared statement, or 0 when none is prepared or it has been finalized.
        /// </summary>
        private nint _statement;
        private DbColumn[] _columns = [];
        private readonly Queue<object?[]> _rows = new();
        /// <summary>
        /// Starts true so that reading before any statement is prepared fetches nothing. Next sets
        /// it to false once it prepares a statement.
        /// </summary>
        private bool _ended = true;
        private bool _disposed;
        /// <summary>
        /// A value of -1 means no count is available. That is the case for read-only statements and
        /// for statements that have not reached Done.
        /// </summary>
        private long _affected = -1;

        public override IReadOnlyList<DbColumn> Columns => _columns;
        public override long Affected => _affected;

        public override async ValueTask<object?[]?> ReadAsync(CancellationToken cancellationToken)
        {
            // The native library is called only when the queue is empty and the statement still
            // has rows. One pool-thread pass then queues up to 256 rows. Null is returned once the
            // statement is exhausted.
            if(_rows.Count is 0 && !_ended)
                await Task.Run(Fetch, cancellationToken).ConfigureAwait(false);
            return _rows.Count is 0 ? null : _rows.Dequeue();
        }

        /// <summary>
        /// A disposed reader reports no further results without touching its freed text buffer.
        /// </summary>
        public override async ValueTask<bool> NextResultAsync(CancellationToken cancellationToken) =>
            !_disposed && await Task.Run(Next, cancellationToken).ConfigureAwait(false);

        private void Fetch()
        {
            while(_rows.Count < AtATime && !_ended)
            {
                var result = sqlite3_step(_statement);
                if(result is Row)
                {
                    // Values are mapped by SQLite's type codes. Integers become long, floats
                    // become double, text becomes a string of exactly its byte length, blobs
                    // become byte[], and NULL (code 5) becomes null.
                    var row = new object?[_columns.Length];
                    for(var column = 0; column < row.Length; column++)
                        row[column] = sqlite3_column_type(_statement, column) switch
                        {
                            1 => sqlite3_column_int64(_statement, column),
                            2 => sqlite3_column_double(_statement, column),
                            3 => Marshal.PtrToStringUTF8(sqlite3_column_text(_statement, column),
                                sqlite3_column_bytes(_statement, column)),
                            4 => Bytes(column),
                            _ => null,
                        };
                    _rows.Enqueue(row);
                    continue;
                }

                _ended = true;
                // Done ended the statement, anything else stops it altogether.
                var failure = result is Done ? null : owner.Failed(result);
                // sqlite3_changes reads the connection's last change count. It is taken only for
                // statements that may write, so a SELECT keeps -1.
                if(result is Done && sqlite3_stmt_readonly(_statement) is 0)
                    _affected = sqlite3_changes(owner._database);
                Finish();
                if(failure is not null)
                {
                    // A failing statement ends the whole script, not just itself. The exception is
                    // thrown after the statement has been finalized.
                    _at = _end;
                    throw failure;
                }
            }
        }

        /// <summary>Copies a blob column out as its bytes.</summary>
        private unsafe byte[] Bytes(int column)
        {
            var bytes = new byte[sqlite3_column_bytes(_statement, column)];
            // A zero-length blob gives an empty array without a copy, since SQLite can return a
            // null pointer for it.
            if(bytes.Length > 0)
                Marshal.Copy(sqlite3_column_blob(_statement, column), bytes, 0, bytes.Length);
            return bytes;
        }

        private unsafe bool Next()
        {
            // Rows left over from the current statement are stepped through and discarded. This
            // makes the statement run to completion and record its change count before the next
            // one is prepared.
            while(!_ended)
            {
                _rows.Clear();
                Fetch();
            }
            _rows.Clear();
            _columns = [];
            _affected = -1;

            var text = (byte*)_text.AddrOfPinnedObject();
            while(true)
            {
                // A zero byte here means the text is used up. The same holds after a failure, when
                // _at points at the terminator.
                if(text[_at] is 0)
                    return false;

                var result = sqlite3_prepare_v2(owner._database, text + _at, -1, out _statement, out var tail);
                // For "SELECT 1; SELECT 2", the first prepare leaves the tail at the space after
                // the semicolon, so _at becomes 9. Trailing whitespace alone later compiles to a
                // statement of 0, and the loop then reaches the terminator and returns false.
                _at = (int)(tail - text);
                if(result is not Ok)
                {
                    _at = _end;
                    throw owner.Failed(result);
                }

                // A statement that compiled but has no code (a comment and nothing else) is not one.
                if(_statement is not 0)
                    break;
            }

            var count = sqlite3_column_count(_statement);
            _columns = new DbColumn[count];
            for(var column = 0; column < count; column++)
                _columns[column] = new(Text(sqlite3_column_name(_statement, column)),
                    Text(sqlite3_column_decltype(_statement, column)));

            _ended = false;
            // A statement without columns is run here during Next, before any ReadAsync call.
            if(count is 0)
                Fetch();   // A statement without columns runs at once, so its Affected is known.
            return true;
        }

        private void Finish()
        {
            // Finish can be called both from Fetch and from DisposeAsync, so a statement of 0
            // means it was already finalized.
            if(_statement is 0)
                return;
            sqlite3_finalize(_statement);
            _statement = 0;
        }

        public override ValueTask DisposeAsync()
        {
            if(!_disposed)
            {
                _disposed = true;
                _ended = true;
                // The statement is finalized before the pinned text is freed, so SQLite no longer
                // holds a pointer into the buffer.
                Finish();
                _text.Free();
                // _reading is cleared only if it still refers to this reader, so disposing an
                // older reader leaves a newer one registered.
                if(ReferenceEquals(owner._reading, this))
                    owner._reading = null;
            }
            return ValueTask.CompletedTask;
        }
    }

    // -- IDatabaseConnection --

    public DatabaseKind Kind => DatabaseKind.Sqlite;
    /// <summary>
    /// The library's version string is read once, when the connection object is constructed after a
    /// successful open.
    /// </summary>
    public string ServerVersion { get; } = Text(sqlite3_libversion());
    public string Secured => "";

    public async Task<DbReader> ExecuteAsync(string sql, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_database is 0, this);
        if(_reading is not null)
            throw new InvalidOperationException("The reader of the statement before has to be "
                + "disposed of first.");

        // _reading is set before the first statement is prepared. If that fails, the catch
        // disposes the reader, which clears _reading so the connection can run the next statement.
        var reader = _reading = new Reader(this, sql);
        try
        {
            // Prepares the first statement; one without columns has already run by now.
            await reader.NextResultAsync(cancellationToken).ConfigureAwait(false);
            return reader;
        }
        catch
        {
            await reader.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public Task CancelAsync()
    {
        // Copying the handle into a local means a concurrent DisposeAsync that sets the field to 0
        // cannot change it between the check and the call.
        var database = _database;
        if(database is not 0)
            sqlite3_interrupt(database);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // The live reader's statement is finalized before the handle is closed.
        if(_reading is { } reader)
            await reader.DisposeAsync().ConfigureAwait(false);
        // The exchange lets only one caller get the nonzero handle, so a repeated DisposeAsync
        // closes nothing twice.
        var database = Interlocked.Exchange(ref _database, 0);
        if(database is not 0)
            sqlite3_close_v2(database);
    }
}
