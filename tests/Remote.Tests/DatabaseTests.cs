using Remote.Database;

namespace Remote.Tests;

/// <summary>010's own database clients against MariaDB and PostgreSQL on 127.0.0.1 and a SQLite file: each job of the
/// database pages, as the app runs it.</summary>
public sealed class DatabaseTests(DatabaseServers servers) : IClassFixture<DatabaseServers>, IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("remote-sqlite-").FullName;
    private readonly string _table = "t" + Guid.NewGuid().ToString("N")[..8];

    public void Dispose() => Directory.Delete(_folder, true);

    private DatabaseServers Servers => servers;

    // The first or the second database of this run: a file of its own on SQLite.
    private string Database(DatabaseKind kind, bool second = false) => kind == DatabaseKind.Sqlite
        ? System.IO.Path.Combine(_folder, second ? "two.db" : "one.db")
        : second ? Servers.Second : Servers.First;

    private DatabaseTarget Target(DatabaseKind kind, bool second = false) => kind == DatabaseKind.Sqlite
        ? new DatabaseTarget { Kind = kind, Database = Database(kind, second) }
        : Servers.Target(kind, Database(kind, second));

    private Task<IDatabaseConnection> OpenAsync(DatabaseKind kind, bool second = false) => DatabaseConnector.ConnectAsync(Target(kind, second), default);

    // A table of this test, as the engine's listing names it.
    private TablePath Path(DatabaseKind kind, string name, bool second = false) => kind switch
    {
        DatabaseKind.MySql => new(Database(kind, second), "", name),
        DatabaseKind.PostgreSql => new(Database(kind, second), "public", name),
        _ => new("", "", name),
    };

    private static string Whole(DatabaseKind kind) => kind == DatabaseKind.PostgreSql ? "integer" : kind == DatabaseKind.Sqlite ? "INTEGER" : "int";

    // A table of parts with a numbered key, a name and a price, and three rows.
    private async Task<TablePath> PartsAsync(IDatabaseConnection connection, DatabaseKind kind, string suffix = "")
    {
        TablePath path = Path(kind, _table + suffix);
        TableDesign design = new()
        {
            Name = path.Name,
            Columns =
            [
                new DesignColumn { Name = "id", Type = Whole(kind), NotNull = true, AutoIncrement = true },
                new DesignColumn { Name = "name", Type = kind == DatabaseKind.Sqlite ? "TEXT" : "varchar", Length = kind == DatabaseKind.Sqlite ? null : 40, NotNull = true, Default = "'none'" },
                new DesignColumn { Name = "price", Type = kind == DatabaseKind.MySql ? "decimal" : "numeric", Length = 10, Decimals = 2 },
            ],
            PrimaryKey = ["id"],
            Indexes = [new DesignIndex { Name = path.Name + "_name", Columns = ["name"], Unique = true }],
        };
        Assert.Null(TableDesigner.Check(kind, design));
        await UserAdmin.ApplyAsync(connection, TableDesigner.Create(kind, path, design));
        SqlDialect dialect = SqlDialect.For(kind);
        await connection.RunAsync($"INSERT INTO {dialect.Table(path)} (name, price) VALUES ('bolt', 0.25), ('nut', 0.10), ('gear', 12.50)");
        return path;
    }

    [Theory]
    [InlineData(DatabaseKind.MySql)]
    [InlineData(DatabaseKind.PostgreSql)]
    public async Task SignsInAndRefusesAWrongPassword(DatabaseKind kind)
    {
        await using (IDatabaseConnection connection = await OpenAsync(kind))
        {
            Assert.NotEmpty(connection.ServerVersion);
            Assert.Equal(1L, Convert.ToInt64((await connection.RowsAsync("SELECT 1"))[0][0]));
            // PostgreSQL offers TLS (Debian's own certificate) and Prefer takes it; Debian's MariaDB offers none.
            Assert.Equal(kind == DatabaseKind.PostgreSql, connection.Secured.StartsWith("TLS", StringComparison.Ordinal));
        }
        DatabaseException refused = await Assert.ThrowsAnyAsync<DatabaseException>(() =>
            DatabaseConnector.ConnectAsync(Servers.Target(kind, Servers.First, password: "not the password"), default));
        Assert.Equal(kind == DatabaseKind.MySql ? "1045" : "28P01", refused.Code);
        if (kind == DatabaseKind.MySql)
            await Assert.ThrowsAnyAsync<DatabaseException>(() => DatabaseConnector.ConnectAsync(Target(kind) with { Tls = DatabaseTls.Require }, default));
    }

    [Theory]
    [InlineData(DatabaseKind.MySql)]
    [InlineData(DatabaseKind.PostgreSql)]
    [InlineData(DatabaseKind.Sqlite)]
    public async Task ListsTheDatabasesAndTheirTables(DatabaseKind kind)
    {
        await using IDatabaseConnection connection = await OpenAsync(kind);
        TablePath parts = await PartsAsync(connection, kind);
        SqlDialect dialect = SqlDialect.For(kind);
        if (dialect.DatabasesSql is { } databases)
            Assert.Contains((await connection.RowsAsync(databases)).Select(row => row[0]), name => Equals(name, Servers.Second));
        Assert.Contains(new TableEntry(parts, false), await TableCopy.TablesAsync(connection, parts.Database, default));
        TableDetail detail = Assert.Single(await dialect.DetailsAsync(connection, parts.Database, default), table => table.Path == parts);
        Assert.False(detail.IsView);
        Assert.Contains(await TableTools.InfoAsync(connection, parts, false, default), fact => fact is { Label: "Rows", Value: 3L });
    }

    [Theory]
    [InlineData(DatabaseKind.MySql)]
    [InlineData(DatabaseKind.PostgreSql)]
    [InlineData(DatabaseKind.Sqlite)]
    public async Task DesignsATableAndChangesIt(DatabaseKind kind)
    {
        await using IDatabaseConnection connection = await OpenAsync(kind);
        TablePath parts = await PartsAsync(connection, kind);
        TableDesign read = await TableDesigner.ReadAsync(connection, parts);
        Assert.Equal(["id", "name", "price"], read.Columns.Select(column => column.Name));
        Assert.Equal(["id"], read.PrimaryKey);
        Assert.True(read.Columns[0].AutoIncrement);
        Assert.Equal((10, 2), (read.Columns[2].Length, read.Columns[2].Decimals));
        Assert.StartsWith("'none'", read.Columns[1].Default);
        Assert.Contains(read.Indexes, index => index.Name == parts.Name + "_name" && index.Unique);

        // A field renamed, one added, and the index taken away.
        TableDesign now = read with
        {
            Columns = [.. read.Columns.Select(column => column.Name == "price" ? column with { Name = "cost" } : column),
                new DesignColumn { Name = "stock", Type = Whole(kind), NotNull = true, Default = "0" }],
            Indexes = [],
        };
        await UserAdmin.ApplyAsync(connection, TableDesigner.Alter(kind, parts, read, now));
        TableDesign changed = await TableDesigner.ReadAsync(connection, parts);
        Assert.Equal(["id", "name", "cost", "stock"], changed.Columns.Select(column => column.Name));
        Assert.Empty(changed.Indexes);
        Assert.Equal(0.25m, Convert.ToDecimal((await connection.RowsAsync($"SELECT cost FROM {SqlDialect.For(kind).Table(parts)} WHERE name = 'bolt'"))[0][0]));

        // On the diagram, a new table refers to the key, which is then renamed: the plan renames it before it makes the table
        // that refers to it by its new name.
        SchemaDesign schema = new(kind);
        SchemaTable stock = schema.Put(parts, changed);
        SchemaTable orders = schema.New(parts.Database, parts.Schema, parts.Name + "_orders")!;
        Assert.Null(schema.SetField(orders, null, new DesignColumn { Name = "part", Type = Whole(kind) }, false));
        Assert.Null(schema.Link(orders, "part", stock, "id"));
        Assert.Null(schema.SetField(stock, "id", changed.Columns[0] with { Name = "code" }, true));
        IReadOnlyList<string> plan = schema.Plan(out string? problem);
        Assert.Null(problem);
        Assert.Matches(@"^CREATE TABLE [^(]*\(.*REFERENCES [^(]*\(\W?code\W?\)", plan[^1].ReplaceLineEndings(" "));
    }

    [Theory]
    [InlineData(DatabaseKind.MySql)]
    [InlineData(DatabaseKind.PostgreSql)]
    [InlineData(DatabaseKind.Sqlite)]
    public async Task PagesAndEditsRows(DatabaseKind kind)
    {
        await using IDatabaseConnection connection = await OpenAsync(kind);
        TablePath parts = await PartsAsync(connection, kind);
        SqlDialect dialect = SqlDialect.For(kind);
        TableDefinition definition = await dialect.DescribeAsync(connection, parts, default);
        await TableEdit.ApplyAsync(connection, parts, definition, [new RowInsert(new Dictionary<int, object> { [1] = "washer", [2] = 0.05m })], default);

        List<object?[]> page = await connection.RowsAsync(TableEdit.PageSql(dialect, parts, definition, "price < 1", "name", false, 2, 1));
        Assert.Equal(["nut", "washer"], page.Select(row => row[1]));
        Assert.Equal(3L, Convert.ToInt64((await connection.RowsAsync(TableEdit.CountSql(dialect, parts, "price < 1")))[0][0]));

        object?[] nut = page[0], washer = page[1];
        Assert.Equal(1, await TableEdit.ApplyAsync(connection, parts, definition, [new RowUpdate(nut!, new Dictionary<int, object> { [2] = 0.12m })], default));
        Assert.Equal(0.12m, Convert.ToDecimal((await connection.RowsAsync($"SELECT price FROM {dialect.Table(parts)} WHERE name = 'nut'"))[0][0]));
        // Someone else deletes a row meanwhile: a save that changes it keeps nothing of what it was to do.
        await connection.RunAsync($"DELETE FROM {dialect.Table(parts)} WHERE name = 'nut'");
        await Assert.ThrowsAsync<DatabaseException>(() => TableEdit.ApplyAsync(connection, parts, definition,
            [new RowDelete(washer!), new RowUpdate(nut!, new Dictionary<int, object> { [2] = 0.5m })], default));
        Assert.Equal(["bolt", "gear", "washer"], (await connection.RowsAsync(dialect.SelectAll(parts, ["name"]) + " ORDER BY id")).Select(row => row[0]));
    }

    [Theory]
    [InlineData(DatabaseKind.MySql)]
    [InlineData(DatabaseKind.PostgreSql)]
    [InlineData(DatabaseKind.Sqlite)]
    public async Task CopiesATableToAnotherDatabase(DatabaseKind kind)
    {
        await using IDatabaseConnection from = await OpenAsync(kind);
        await using IDatabaseConnection to = await OpenAsync(kind, second: true);
        TablePath parts = await PartsAsync(from, kind);
        TablePath copy = Path(kind, parts.Name, second: true);
        List<CopyProgress> told = [];
        CopyResult result = await TableCopy.CopyAsync(from, parts, to, copy, new CopyOptions(), new Progress<CopyProgress>(told.Add), default);
        Assert.Equal(3, result.Rows);
        SqlDialect dialect = SqlDialect.For(kind);
        Assert.Equal(["bolt", "nut", "gear"], (await to.RowsAsync(dialect.SelectAll(copy, ["name"]) + " ORDER BY id")).Select(row => row[0]));
        Assert.Single((await dialect.DescribeAsync(to, copy, default)).Indexes);

        await Assert.ThrowsAsync<DatabaseException>(() => TableCopy.CopyAsync(from, parts, to, copy, new CopyOptions(), null, default));
        await TableCopy.CopyAsync(from, parts, to, copy, new CopyOptions(WhenThere.Replace), null, default);
        Assert.Equal(3L, Convert.ToInt64((await to.RowsAsync(dialect.Count(copy)))[0][0]));
    }

    [Theory]
    [InlineData(DatabaseKind.MySql)]
    [InlineData(DatabaseKind.PostgreSql)]
    [InlineData(DatabaseKind.Sqlite)]
    public async Task BuildsAQueryAndReadsItBack(DatabaseKind kind)
    {
        await using IDatabaseConnection connection = await OpenAsync(kind);
        TablePath parts = await PartsAsync(connection, kind);
        TablePath orders = Path(kind, _table + "_orders");
        SqlDialect dialect = SqlDialect.For(kind);
        await connection.RunAsync($"CREATE TABLE {dialect.Table(orders)} (id {Whole(kind)} PRIMARY KEY, part {Whole(kind)}, quantity {Whole(kind)})");
        await connection.RunAsync($"INSERT INTO {dialect.Table(orders)} VALUES (1, 1, 5), (2, 3, 1), (3, 1, 2)");

        QueryDesign design = new(kind, parts.Database);
        QueryTable part = design.Add(parts, ["id", "name", "price"]);
        QueryTable order = design.Add(orders, ["id", "part", "quantity"]);
        design.Join(order, "part", part, "id");
        design.Give(part, "name", true);
        design.Give(order, "quantity", true);
        design.Where.Add(new QueryCondition { Field = design.Ref(order, "quantity"), Operator = ">", Value = "1" });
        design.OrderBy.Add(new QueryOrder { Field = design.Ref(order, "quantity"), Descending = true });
        string sql = design.Sql();
        Assert.Equal([["bolt", 5L], ["bolt", 2L]], (await connection.RowsAsync(sql)).Select(row => new object?[] { row[0], Convert.ToInt64(row[1]) }));

        Assert.True(QueryReader.IsSelect(sql, kind));
        Dictionary<string, (TablePath, IReadOnlyList<string>)> known = new(StringComparer.OrdinalIgnoreCase)
        {
            [parts.Name] = (parts, ["id", "name", "price"]),
            [orders.Name] = (orders, ["id", "part", "quantity"]),
        };
        QueryDesign? again = QueryReader.Read(sql, kind, parts.Database, name => known.TryGetValue(name[^1], out var table) ? table : null, out string? problem);
        Assert.Null(problem);
        Assert.Equal([parts, orders], again!.Tables.Select(table => table.Path));
        QueryJoin join = Assert.Single(again.Joins);
        Assert.Equal([$"{parts.Name}.id", $"{orders.Name}.part"], new[] { $"{join.Left.Path.Name}.{join.LeftColumn}", $"{join.Right.Path.Name}.{join.RightColumn}" }.Order(StringComparer.Ordinal));
        Assert.Equal([(design.Ref(order, "quantity"), ">", "1")], again.Where.Select(condition => (condition.Field, condition.Operator, condition.Value)));
        Assert.Equal(await connection.RowsAsync(sql), await connection.RowsAsync(again.Sql()));
    }

    [Theory]
    [InlineData(DatabaseKind.MySql)]
    [InlineData(DatabaseKind.PostgreSql)]
    public async Task MakesAUserAndGrantsItATable(DatabaseKind kind)
    {
        await using IDatabaseConnection connection = await OpenAsync(kind);
        TablePath parts = await PartsAsync(connection, kind);
        DatabaseUser reader = new() { Name = Servers.User + "_r", Host = kind == DatabaseKind.MySql ? "%" : "" };
        const string password = "Reader-Password-2";
        Assert.Null(UserAdmin.Check(kind, reader, password));
        await UserAdmin.ApplyAsync(connection, UserAdmin.Create(kind, reader, password, parts.Database));
        try
        {
            UserGrant select = new(GrantLevel.Table, parts.Database, parts.Schema, parts.Name, "SELECT");
            List<UserGrant> grants = kind == DatabaseKind.PostgreSql ? [new(GrantLevel.Database, parts.Database, "", "", "CONNECT"), select] : [select];
            await UserAdmin.ApplyAsync(connection, UserAdmin.Change(kind, reader, parts.Database, [], grants));
            Assert.Contains(await UserAdmin.UsersAsync(connection, parts.Database), user => user.Name == reader.Name);
            Assert.Contains(select, await UserAdmin.GrantsAsync(connection, reader, parts.Database));

            await using (IDatabaseConnection signedIn = await DatabaseConnector.ConnectAsync(Servers.Target(kind, parts.Database, reader.Name, password), default))
            {
                Assert.Equal(3L, Convert.ToInt64((await signedIn.RowsAsync(SqlDialect.For(kind).Count(parts)))[0][0]));
                await Assert.ThrowsAnyAsync<DatabaseException>(() => signedIn.RunAsync($"DELETE FROM {SqlDialect.For(kind).Table(parts)}"));
            }
            await UserAdmin.ApplyAsync(connection, UserAdmin.Change(kind, reader, parts.Database, grants, []));
        }
        finally
        {
            await UserAdmin.ApplyAsync(connection, UserAdmin.Drop(kind, reader, parts.Database));
        }
    }

    [Theory]
    [InlineData(DatabaseKind.MySql)]
    [InlineData(DatabaseKind.PostgreSql)]
    public async Task RunsScriptsWhoseStatementsFailOrAnswerPastOnePacket(DatabaseKind kind)
    {
        await using IDatabaseConnection connection = await OpenAsync(kind);
        Assert.Equal(4, await connection.RunAsync("CREATE TEMPORARY TABLE twice (a int); INSERT INTO twice VALUES (1), (2); SELECT * FROM twice; UPDATE twice SET a = a + 1"));
        // A statement refused halfway through a script ends it; the line stays usable.
        await Assert.ThrowsAnyAsync<DatabaseException>(() => connection.RunAsync("SELECT 1; SELECT * FROM nowhere_at_all; SELECT 3"));
        Assert.Single(await connection.RowsAsync("SELECT 1; SELECT 2"));
        // A row of 20 MB: MySQL sends it in two packets.
        object?[] row = (await connection.RowsAsync(kind == DatabaseKind.MySql ? "SELECT REPEAT('z', 10000000), REPEAT('w', 10000000)" : "SELECT repeat('z', 10000000), repeat('w', 10000000)"))[0];
        Assert.Equal((10_000_000, 'w'), (((string)row[1]!).Length, ((string)row[1]!)[^1]));
        Assert.Equal(2L, Convert.ToInt64((await connection.RowsAsync("SELECT 2"))[0][0]));
    }

    [Fact]
    public async Task LooksAtWhatAMariadbServerIsDoing()
    {
        await using IDatabaseConnection connection = await OpenAsync(DatabaseKind.MySql);
        await using IDatabaseConnection busy = await OpenAsync(DatabaseKind.MySql);
        Task<long> sleeping = busy.RunAsync("SELECT SLEEP(2)");
        await Task.Delay(300);
        MySqlActivity activity = new();
        MySqlLook first = await activity.LookAsync(connection, default);
        Assert.Null(first.Before);
        MySqlLook look = await activity.LookAsync(connection, default);
        Assert.Same(first.Now, look.Before);
        Assert.True(look.Now["Questions"] > first.Now["Questions"]);
        Assert.Contains(look.Processes, process => process.Busy && process.Statement == "SELECT SLEEP(2)" && process.User == Servers.User);
        Assert.StartsWith("MariaDB 10.", MySqlActivity.Summary(look, null, "Not read here.", DateTime.Now).Title);
        await sleeping;
    }

    [Theory]
    [InlineData(DatabaseKind.MySql, "SELECT SLEEP(30)")]
    [InlineData(DatabaseKind.PostgreSql, "SELECT pg_sleep(30)")]
    [InlineData(DatabaseKind.Sqlite, "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n) SELECT COUNT(*) FROM n")]
    public async Task CancelsALongQuery(DatabaseKind kind, string sql)
    {
        await using IDatabaseConnection connection = await OpenAsync(kind);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Task<long> running = connection.RunAsync(sql);
        await Task.Delay(500);
        await connection.CancelAsync();
        await Assert.ThrowsAnyAsync<DatabaseException>(() => running);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), $"it took {watch.Elapsed}");
        Assert.Equal(1L, Convert.ToInt64((await connection.RowsAsync("SELECT 1"))[0][0]));
    }
}
