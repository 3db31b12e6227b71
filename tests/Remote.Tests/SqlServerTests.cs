using Remote.Database;
using Remote.Database.SqlServer;
using Stubs.SqlServer;

namespace Remote.Tests;

/// <summary>010's own SQL Server client, through DatabaseConnector, against the TDS stand-in on a temporary SQLite file.</summary>
public sealed class SqlServerTests : IAsyncLifetime
{
    private const string User = "sa", Password = "Secret1!";
    private readonly string _folder = Directory.CreateTempSubdirectory("sqlserver-").FullName;
    private SqlServerStandIn _server = null!;

    public async Task InitializeAsync() => _server = await SqlServerStandIn.StartAsync(User, Password, Path.Combine(_folder, "shop.db"));

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// The password can be overridden so a test can try a wrong one; every other setting matches
    /// the started server.
    /// </summary>
    private Task<IDatabaseConnection> ConnectAsync(string password = Password) => DatabaseConnector.ConnectAsync(new DatabaseTarget
    {
        Kind = DatabaseKind.SqlServer, Host = "127.0.0.1", Port = _server.Port, Username = User, Password = password, Database = "shop",
    }, CancellationToken.None);

    [Fact]
    public async Task SignsInAndAWrongPasswordIsRefusedWithTheServersMessage()
    {
        await using var connection = await ConnectAsync();
        Assert.Equal(DatabaseKind.SqlServer, connection.Kind);
        Assert.Matches(@"^3\.\d+\.\d+$", connection.ServerVersion);
        Assert.Equal("", connection.Secured);

        var refused = await Assert.ThrowsAsync<SqlServerException>(() => ConnectAsync("wrong"));
        // 18456 is SQL Server's error number for a failed login, and it arrives with the server's
        // own message.
        Assert.Equal(18456, refused.Number);
        Assert.Equal("Login failed for user 'sa'.", refused.Message);
    }

    [Fact]
    public async Task CreatesATableInsertsRowsAndReadsThemBackInTheirTypes()
    {
        // A text longer than a packet, so the value and the batch that carries it span several.
        var note = string.Concat(Enumerable.Repeat("café ", 4000));
        await using var connection = await ConnectAsync();
        // RunAsync returns the rows affected. CREATE TABLE affects none, and the two one-row
        // INSERTs of one batch add up to 2.
        Assert.Equal(0, await connection.RunAsync("CREATE TABLE items(id INTEGER PRIMARY KEY, name TEXT, price REAL, picture BLOB, note TEXT)", default));
        Assert.Equal(2, await connection.RunAsync(
            "INSERT INTO items(name, price, picture) VALUES ('tea', 2.5, x'00FF10');\n" +
            $"INSERT INTO items(name, note) VALUES ('coffee', '{note}')", default));

        await using var reader = await connection.ExecuteAsync("SELECT id, name, price, picture, note FROM items ORDER BY id; SELECT count(*) AS n FROM items", default);
        // Column types come back under SQL Server names: INTEGER as bigint, TEXT as nvarchar, REAL
        // as float and BLOB as varbinary.
        Assert.Equal([new("id", "bigint"), new("name", "nvarchar"), new("price", "float"), new("picture", "varbinary"), new DbColumn("note", "nvarchar")], reader.Columns);
        // Columns left out of an INSERT read as null, and id comes back as a long.
        Assert.Equal([1L, "tea", 2.5, new byte[] { 0x00, 0xFF, 0x10 }, null], await reader.ReadAsync(default));
        Assert.Equal([2L, "coffee", null, null, note], await reader.ReadAsync(default));
        // Null marks the end of a result set. NextResultAsync then moves to the second SELECT, and
        // it returns false after the last one.
        Assert.Null(await reader.ReadAsync(default));
        Assert.True(await reader.NextResultAsync(default));
        Assert.Equal([2L], await reader.ReadAsync(default));
        Assert.Null(await reader.ReadAsync(default));
        Assert.False(await reader.NextResultAsync(default));
    }

    [Fact]
    public async Task AStatementSqliteCannotRunAnswersWithItsErrorAndTheConnectionGoesOn()
    {
        await using var connection = await ConnectAsync();
        var error = await Assert.ThrowsAsync<SqlServerException>(() => connection.RunAsync("CREATE TABLE kept(a);\nSELECT name FROM sys.tables", default));
        Assert.Equal("no such table: sys.tables", error.Message);
        Assert.Equal((16, 2), (error.Severity, error.Line));

        // The statement before the failing one ran.
        Assert.Equal([[0L]], await connection.RowsAsync("SELECT count(*) FROM kept", default));
    }

    [Fact]
    public async Task CancellingStopsARunningBatch()
    {
        await using var connection = await ConnectAsync();
        // Not awaited: the recursive count keeps the server busy, the delay lets the batch start,
        // and CancelAsync is then sent on the same connection.
        var running = connection.ExecuteAsync("WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 1000000000) SELECT count(*) FROM c", default);
        await Task.Delay(300);
        await connection.CancelAsync();

        // WaitAsync bounds the wait at 30 seconds. The last line shows the connection still
        // answers after a cancel.
        var stopped = await Assert.ThrowsAsync<DatabaseException>(() => running.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal("The statement was stopped before it had finished.", stopped.Message);
        Assert.Equal([[1L]], await connection.RowsAsync("SELECT 1", default));
    }
}
