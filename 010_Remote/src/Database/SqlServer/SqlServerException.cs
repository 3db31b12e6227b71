namespace Remote.Database.SqlServer;

/// <summary>
/// Exception thrown for SQL Server database errors.
/// </summary>
public sealed class SqlServerException : DatabaseException
{
    /// <summary>
    /// Gets the SQL Server error number.
    /// </summary>
    public int Number { get; }

    /// <summary>
    /// Gets the error state.
    /// </summary>
    public int State { get; }

    /// <summary>
    /// Gets the error severity.
    /// </summary>
    public int Severity { get; }

    /// <summary>
    /// Gets the procedure name where the error occurred.
    /// </summary>
    public string Procedure { get; }

    /// <summary>
    /// Gets the line number where the error occurred.
    /// </summary>
    public int Line { get; }
}
