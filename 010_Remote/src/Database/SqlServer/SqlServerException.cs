namespace Remote.Database.SqlServer;

/// <summary>
/// Exception thrown for SQL Server database errors.
/// </summary>
public sealed class SqlServerException : DatabaseException
{
    public SqlServerException(string message, int number, int state, int severity, string procedure, int line)
        : base(message, number.ToString(System.Globalization.CultureInfo.InvariantCulture))
    {
        Number = number;
        State = state;
        Severity = severity;
        Procedure = procedure;
        Line = line;
    }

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
