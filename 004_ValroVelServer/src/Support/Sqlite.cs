using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ValroVel.Server.Support;

/// <summary>
/// The native SQLite library the server's own wrapper talks to: the one beside the program first
/// (sqlite3.dll, libsqlite3.so), then the system's.
/// </summary>
public static partial class Sqlite
{
    internal const string Library = "sqlite3";

    private static readonly object Gate = new();
    private static bool _initialised;

    /// <summary>Where the library was loaded from, once <see cref="Initialise"/> has run.</summary>
    public static string LoadedFrom { get; private set; } = "";

    /// <summary>The library's own version, such as 3.40.1.</summary>
    public static string Version
    {
        get
        {
            Initialise();
            return Marshal.PtrToStringUTF8(sqlite3_libversion()) ?? "";
        }
    }

    /// <summary>Finds and loads the library, once; a second call does nothing.</summary>
    public static void Initialise()
    {
        lock (Gate)
        {
            if (_initialised) return;
            string[] candidates = OperatingSystem.IsWindows()
                ? [Path.Combine(AppContext.BaseDirectory, "sqlite3.dll"), "sqlite3.dll", "winsqlite3.dll"]
                : OperatingSystem.IsMacOS()
                    ? [Path.Combine(AppContext.BaseDirectory, "libsqlite3.dylib"), "libsqlite3.dylib", "/usr/lib/libsqlite3.dylib"]
                    : [Path.Combine(AppContext.BaseDirectory, "libsqlite3.so"), "libsqlite3.so.0", "libsqlite3.so"];
            nint handle = 0;
            foreach (var candidate in candidates)
            {
                // A path beside the program is loaded only when it is there; a bare name goes to the
                // system's search.
                if (Path.IsPathRooted(candidate) && !File.Exists(candidate)) continue;
                if (NativeLibrary.TryLoad(candidate, out handle))
                {
                    LoadedFrom = candidate;
                    break;
                }
            }
            if (handle == 0)
                throw new DllNotFoundException("SQLite could not be loaded: put the library beside the program ("
                    + (OperatingSystem.IsWindows() ? "sqlite3.dll" : "libsqlite3.so") + "), or install the system's (libsqlite3-0).");
            NativeLibrary.SetDllImportResolver(typeof(Sqlite).Assembly,
                (name, _, _) => name == Library ? handle : 0);
            _initialised = true;
        }
    }

    internal static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text + '\0');

    internal const int Ok = 0, Row = 100, Done = 101;

    [LibraryImport(Library)] private static partial nint sqlite3_libversion();
    [LibraryImport(Library)] internal static partial int sqlite3_open_v2(byte[] file, out nint database, int flags, nint vfs);
    [LibraryImport(Library)] internal static partial int sqlite3_close_v2(nint database);
    [LibraryImport(Library)] internal static partial int sqlite3_busy_timeout(nint database, int milliseconds);
    [LibraryImport(Library)] internal static partial int sqlite3_exec(nint database, byte[] sql, nint callback, nint argument, out nint error);
    [LibraryImport(Library)] internal static partial void sqlite3_free(nint memory);
    [LibraryImport(Library)] internal static partial int sqlite3_prepare_v2(nint database, byte[] sql, int bytes, out nint statement, nint tail);
    [LibraryImport(Library)] internal static partial int sqlite3_step(nint statement);
    [LibraryImport(Library)] internal static partial int sqlite3_finalize(nint statement);
    [LibraryImport(Library)] internal static partial int sqlite3_bind_parameter_index(nint statement, byte[] name);
    [LibraryImport(Library)] internal static partial int sqlite3_bind_null(nint statement, int index);
    [LibraryImport(Library)] internal static partial int sqlite3_bind_int64(nint statement, int index, long value);
    [LibraryImport(Library)] internal static partial int sqlite3_bind_double(nint statement, int index, double value);
    [LibraryImport(Library)] internal static partial int sqlite3_bind_text(nint statement, int index, byte[] text, int bytes, nint destructor);
    [LibraryImport(Library)] internal static partial int sqlite3_bind_blob(nint statement, int index, byte[] blob, int bytes, nint destructor);
    [LibraryImport(Library)] internal static partial int sqlite3_column_count(nint statement);
    [LibraryImport(Library)] internal static partial nint sqlite3_column_name(nint statement, int column);
    [LibraryImport(Library)] internal static partial int sqlite3_column_type(nint statement, int column);
    [LibraryImport(Library)] internal static partial long sqlite3_column_int64(nint statement, int column);
    [LibraryImport(Library)] internal static partial nint sqlite3_column_text(nint statement, int column);
    [LibraryImport(Library)] internal static partial nint sqlite3_column_blob(nint statement, int column);
    [LibraryImport(Library)] internal static partial int sqlite3_column_bytes(nint statement, int column);
    [LibraryImport(Library)] internal static partial int sqlite3_changes(nint database);
    [LibraryImport(Library)] internal static partial long sqlite3_last_insert_rowid(nint database);
    [LibraryImport(Library)] internal static partial nint sqlite3_errmsg(nint database);
    [LibraryImport(Library)] internal static partial int sqlite3_extended_errcode(nint database);
    [LibraryImport(Library)] internal static partial nint sqlite3_backup_init(nint destination, byte[] destinationName, nint source, byte[] sourceName);
    [LibraryImport(Library)] internal static partial int sqlite3_backup_step(nint backup, int pages);
    [LibraryImport(Library)] internal static partial int sqlite3_backup_finish(nint backup);
}

/// <summary>A failure SQLite reported, with its (extended) result code.</summary>
public sealed class SqliteException(string message, int code) : Exception(message)
{
    public int Code { get; } = code;

    /// <summary>A UNIQUE, NOT NULL, CHECK or FOREIGN KEY constraint refused the change.</summary>
    public bool IsConstraint => (Code & 0xFF) == 19;
}

/// <summary>The current row of a query, read by column name.</summary>
public sealed class SqliteRow
{
    private readonly nint _statement;
    private readonly Dictionary<string, int> _columns;

    internal SqliteRow(nint statement, Dictionary<string, int> columns)
    {
        _statement = statement;
        _columns = columns;
    }

    private int Column(string name) => _columns.TryGetValue(name, out var index)
        ? index
        : throw new SqliteException($"the query has no column {name}", 1);

    private bool IsNull(int column) => Sqlite.sqlite3_column_type(_statement, column) == 5;

    public long Int64(string column) => Sqlite.sqlite3_column_int64(_statement, Column(column));

    public long? NullableInt64(string column) => IsNull(Column(column)) ? null : Int64(column);

    public bool Bool(string column) => Int64(column) != 0;

    public string String(string column) => NullableString(column) ?? "";

    public string? NullableString(string column)
    {
        var index = Column(column);
        return IsNull(index) ? null : Marshal.PtrToStringUTF8(Sqlite.sqlite3_column_text(_statement, index), Sqlite.sqlite3_column_bytes(_statement, index));
    }

    public byte[]? Blob(string column)
    {
        var index = Column(column);
        if (IsNull(index)) return null;
        var data = Sqlite.sqlite3_column_blob(_statement, index);
        var bytes = new byte[Sqlite.sqlite3_column_bytes(_statement, index)];
        if (bytes.Length > 0) Marshal.Copy(data, bytes, 0, bytes.Length);
        return bytes;
    }
}
