namespace Remote.Database;

/// <summary>The engines this program speaks to, each with its own wire client and dialect.</summary>
public enum DatabaseKind
{
    MySql,
    PostgreSql,
    SqlServer,
    Sqlite,
}

/// <summary>Whether the line to the server is encrypted: where the server offers it, always, always with a certificate this computer trusts, or never.</summary>
public enum DatabaseTls
{
    Prefer,
    Require,
    Verify,
    Off,
}

/// <summary>What a column holds, as every engine's types are classed.</summary>
public enum ColumnKind
{
    Integer,
    Decimal,
    Float,
    Boolean,
    Char,
    VarChar,
    Text,
    LongText,
    Enum,
    Json,
    Date,
    Time,
    DateTime,
    DateTimeZone,
    Guid,
    Binary,
    VarBinary,
    Blob,
}

/// <summary>How a table of a query is joined to the ones before it.</summary>
public enum JoinKind
{
    Inner,
    Left,
    Right,
    Full,
}

/// <summary>What a copy does with a table that is already there.</summary>
public enum WhenThere
{
    Stop,
    Leave,
    Append,
    Replace,
}

/// <summary>The characters a made password is drawn from.</summary>
[Flags]
public enum PasswordSets
{
    Lower = 1,
    Upper = 2,
    Digits = 4,
    Symbols = 8,
    All = Lower | Upper | Digits | Symbols,
}

/// <summary>Where a password falls on the scale, weakest first.</summary>
public enum PasswordStrength
{
    None,
    Weak,
    Poor,
    Fair,
    Strong,
    Excellent,
}

/// <summary>One open line to a database: statements go out one at a time and their results are read back.</summary>
public interface IDatabaseConnection : IAsyncDisposable
{
    DatabaseKind Kind { get; }

    /// <summary>The server's version as it names itself.</summary>
    string ServerVersion { get; }

    /// <summary>Which encryption the line is under ("TLS 1.3"); empty where it is not.</summary>
    string Secured { get; }

    /// <summary>Sends a statement, or a script of several, and gives the reader of its results.</summary>
    Task<DbReader> ExecuteAsync(string sql, CancellationToken cancellationToken);

    /// <summary>Asks the server to stop the statement that is running.</summary>
    Task CancelAsync();
}

/// <summary>What the SQL editor may offer from the server: its databases, tables and their columns, each null until known.</summary>
public interface ISqlCatalog
{
    IReadOnlyList<string>? Databases { get; }

    IReadOnlyList<TableEntry>? Tables { get; }

    /// <summary>A table's columns, or null while they are not known.</summary>
    IReadOnlyList<ColumnDefinition>? Columns(TablePath table);
}
