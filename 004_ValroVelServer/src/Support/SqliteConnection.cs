using System.Runtime.InteropServices;

namespace ValroVel.Server.Support;

/// <summary>
/// One connection to a SQLite database, the server's own thin wrapper over the native library. Named
/// parameters (<c>@name</c>) take null, whole numbers, bools (0/1), text, blobs and doubles. Calls from
/// several threads take turns, and a transaction holds the connection for its thread until it ends;
/// transactions nest (the inner ones are savepoints).
/// </summary>
public sealed class SqliteConnection : IDisposable
{
    private const int ReadOnly = 0x1, ReadWrite = 0x2, Create = 0x4;
    private static readonly nint Transient = -1;

    private readonly object _gate = new();
    private nint _db;
    private int _depth;

    public SqliteConnection(string path, bool readOnly = false)
    {
        Sqlite.Initialise();
        var result = Sqlite.sqlite3_open_v2(Sqlite.Utf8(path), out _db, readOnly ? ReadOnly : ReadWrite | Create, 0);
        if (result != Sqlite.Ok)
        {
            var message = _db != 0 ? Marshal.PtrToStringUTF8(Sqlite.sqlite3_errmsg(_db)) : null;
            Sqlite.sqlite3_close_v2(_db);
            _db = 0;
            throw new SqliteException($"{path} could not be opened: {message ?? "error " + result}", result);
        }
        // A second process (the shell while the server runs) waits for a lock rather than failing.
        Sqlite.sqlite3_busy_timeout(_db, 5000);
    }

    /// <summary>Runs statements, one after the other, with no parameters.</summary>
    public void ExecuteScript(string sql)
    {
        lock (_gate)
        {
            if (Sqlite.sqlite3_exec(_db, Sqlite.Utf8(sql), 0, 0, out var error) == Sqlite.Ok) return;
            var message = Marshal.PtrToStringUTF8(error);
            Sqlite.sqlite3_free(error);
            throw new SqliteException(message ?? "the script failed", Sqlite.sqlite3_extended_errcode(_db));
        }
    }

    /// <summary>Runs one statement; returns how many rows it changed.</summary>
    public int Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        lock (_gate)
        {
            Run(sql, parameters, null);
            return Sqlite.sqlite3_changes(_db);
        }
    }

    /// <summary>Runs an INSERT; returns the new row's id.</summary>
    public long Insert(string sql, params (string Name, object? Value)[] parameters)
    {
        lock (_gate)
        {
            Run(sql, parameters, null);
            return Sqlite.sqlite3_last_insert_rowid(_db);
        }
    }

    /// <summary>The first column of the first row as a number; 0 when there is no row or it is null.</summary>
    public long ScalarInt64(string sql, params (string Name, object? Value)[] parameters)
    {
        long value = 0;
        lock (_gate)
            Run(sql, parameters, statement =>
            {
                value = Sqlite.sqlite3_column_int64(statement, 0);
                return false;
            });
        return value;
    }

    /// <summary>The first column of the first row as text; null when there is no row or it is null.</summary>
    public string? ScalarString(string sql, params (string Name, object? Value)[] parameters)
    {
        string? value = null;
        lock (_gate)
            Run(sql, parameters, statement =>
            {
                value = Sqlite.sqlite3_column_type(statement, 0) == 5 ? null : Marshal.PtrToStringUTF8(Sqlite.sqlite3_column_text(statement, 0));
                return false;
            });
        return value;
    }

    public List<T> Query<T>(string sql, Func<SqliteRow, T> map, params (string Name, object? Value)[] parameters)
    {
        var rows = new List<T>();
        lock (_gate)
        {
            SqliteRow? row = null;
            Run(sql, parameters, statement =>
            {
                row ??= new SqliteRow(statement, Columns(statement));
                rows.Add(map(row));
                return true;
            });
        }
        return rows;
    }

    public T? QuerySingle<T>(string sql, Func<SqliteRow, T> map, params (string Name, object? Value)[] parameters)
    {
        T? found = default;
        lock (_gate)
            Run(sql, parameters, statement =>
            {
                found = map(new SqliteRow(statement, Columns(statement)));
                return false;
            });
        return found;
    }

    /// <summary>Runs <paramref name="action"/> as one transaction: all of it is committed, or, when it throws, none.</summary>
    public T Transaction<T>(Func<T> action)
    {
        lock (_gate)
        {
            var savepoint = "s" + _depth;
            ExecuteScript(_depth == 0 ? "BEGIN IMMEDIATE" : "SAVEPOINT " + savepoint);
            _depth++;
            try
            {
                var result = action();
                _depth--;
                ExecuteScript(_depth == 0 ? "COMMIT" : "RELEASE " + savepoint);
                return result;
            }
            catch
            {
                _depth--;
                ExecuteScript(_depth == 0 ? "ROLLBACK" : $"ROLLBACK TO {savepoint}; RELEASE {savepoint}");
                throw;
            }
        }
    }

    public void Transaction(Action action) => Transaction(() =>
    {
        action();
        return 0;
    });

    /// <summary>Copies the whole database, consistently, into a file at <paramref name="destination"/>.</summary>
    public void BackupTo(string destination)
    {
        using var target = new SqliteConnection(destination);
        lock (_gate)
        {
            var main = Sqlite.Utf8("main");
            var backup = Sqlite.sqlite3_backup_init(target._db, main, _db, main);
            if (backup == 0) throw target.Failure(Sqlite.sqlite3_extended_errcode(target._db));
            Sqlite.sqlite3_backup_step(backup, -1);
            var result = Sqlite.sqlite3_backup_finish(backup);
            if (result != Sqlite.Ok) throw target.Failure(result);
        }
    }

    /// <summary>Prepares, binds and steps one statement; <paramref name="row"/> sees each row and says whether to go on.</summary>
    private void Run(string sql, (string Name, object? Value)[] parameters, Func<nint, bool>? row)
    {
        ObjectDisposedException.ThrowIf(_db == 0, this);
        var text = Sqlite.Utf8(sql);
        var result = Sqlite.sqlite3_prepare_v2(_db, text, text.Length, out var statement, 0);
        if (result != Sqlite.Ok) throw Failure(result);
        try
        {
            foreach (var (name, value) in parameters)
            {
                var index = Sqlite.sqlite3_bind_parameter_index(statement, Sqlite.Utf8(name));
                if (index == 0) continue;
                var bound = value switch
                {
                    null => Sqlite.sqlite3_bind_null(statement, index),
                    bool flag => Sqlite.sqlite3_bind_int64(statement, index, flag ? 1 : 0),
                    long or int or short or byte or uint => Sqlite.sqlite3_bind_int64(statement, index, Convert.ToInt64(value)),
                    double or float => Sqlite.sqlite3_bind_double(statement, index, Convert.ToDouble(value)),
                    byte[] blob => Sqlite.sqlite3_bind_blob(statement, index, blob, blob.Length, Transient),
                    _ => BindText(statement, index, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""),
                };
                if (bound != Sqlite.Ok) throw Failure(bound);
            }
            while (true)
            {
                result = Sqlite.sqlite3_step(statement);
                if (result == Sqlite.Done) return;
                if (result != Sqlite.Row) throw Failure(result);
                if (row is null || !row(statement)) return;
            }
        }
        finally
        {
            Sqlite.sqlite3_finalize(statement);
        }
    }

    private static int BindText(nint statement, int index, string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        return Sqlite.sqlite3_bind_text(statement, index, bytes, bytes.Length, Transient);
    }

    private static Dictionary<string, int> Columns(nint statement)
    {
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < Sqlite.sqlite3_column_count(statement); i++)
            columns.TryAdd(Marshal.PtrToStringUTF8(Sqlite.sqlite3_column_name(statement, i)) ?? "", i);
        return columns;
    }

    private SqliteException Failure(int result) =>
        new(Marshal.PtrToStringUTF8(Sqlite.sqlite3_errmsg(_db)) ?? "SQLite error " + result, Sqlite.sqlite3_extended_errcode(_db) is var code and not 0 ? code : result);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_db == 0) return;
            Sqlite.sqlite3_close_v2(_db);
            _db = 0;
        }
    }
}
