namespace Remote.Database.MySql;

/// <summary>
/// What the MySQL server said when it would not have it.
/// </summary>
public sealed class MySqlException : DatabaseException
{
    public MySqlException(int number, string? sqlState, string message, bool connectionLost)
        : base(message, number.ToString(System.Globalization.CultureInfo.InvariantCulture), connectionLost)
    {
        Number = number;
        SqlState = sqlState;
    }

    /// <summary>The server's code for the trouble.</summary>
    /// <remarks>The people who run MySQL will recognize these.</remarks>
    public int Number { get; }

    /// <summary>The SQLSTATE the statement left, if it left one.</summary>
    public string? SqlState { get; }
}
