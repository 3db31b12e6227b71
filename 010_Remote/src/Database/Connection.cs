namespace Remote.Database;

/// <summary>Where a database is, and who it is who knocks.</summary>
public sealed record DatabaseTarget
{
    /// <inheritdoc cref="DatabaseKind" />
    public DatabaseKind Kind { get; init; }
    /// <summary>Where the client looks.</summary>
    public string Host { get; init; } = "";
    /// <summary>Zero means the engine's default port. <see cref="EffectivePort"/> is what is tried.</summary>
    public int Port { get; init; }
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string Database { get; init; } = "";
    public DatabaseTls Tls { get; init; }
    /// <summary>An optional way to open a fresh stream to the database.</summary>
    public Func<CancellationToken, Task<Stream>>? Open { get; init; }
    /// <summary>How long a connection attempt may take, in seconds.</summary>
    public int TimeoutSeconds { get; init; } = 15;

    /// <summary>
    /// Zero or a negative port falls back to the default, which is 0 for any kind not listed.
    /// </summary>
    public int EffectivePort => Port > 0 ? Port : DefaultPort(Kind);

    public static int DefaultPort(DatabaseKind kind) => kind switch
    {
        DatabaseKind.MySql => 3306,
        DatabaseKind.PostgreSql => 5432,
        DatabaseKind.SqlServer => 1433,
        _ => 0
    };
}

/// <summary>Column, the only thing a result's shape is made of. Type is the engine's, verbatim.</summary>
public sealed record DbColumn(string Name, string TypeName);

/// <summary>
/// When ConnectionLost is true, the connection should not be reused for another command.
/// </summary>
public class DatabaseException(string message, string? code = null, bool connectionLost = false, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>The engine's own code or message code, for reporting without parsing prose.</summary>
    public string? Code { get; } = code;
    /// <summary>True when the connection is finished as far as this client is concerned.</summary>
    public bool ConnectionLost { get; } = connectionLost;
}

/// <summary>Streams one result set at a time; awaiting it is how the protocol is drained.</summary>
public abstract class DbReader : IAsyncDisposable
{
    /// <summary>Shape of the current result set; empty when it returns no rows.</summary>
    public abstract IReadOnlyList<DbColumn> Columns { get; }
    /// <summary>Next row of the current set, or null when that set is done.</summary>
    public abstract ValueTask<object?[]?> ReadAsync(CancellationToken cancellationToken);
    /// <summary>Moves to the next result set; false once the script is done.</summary>
    public abstract ValueTask<bool> NextResultAsync(CancellationToken cancellationToken);
    /// <summary>Rows changed by the last statement, where the engine reports it.</summary>
    public abstract long Affected { get; }
    public abstract ValueTask DisposeAsync();
}
