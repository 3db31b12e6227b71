using System.Globalization;

namespace Remote.Database;

/// <summary>What a privilege is given on: the whole server, one database, or one table.</summary>
public enum GrantLevel
{
    Server,
    Database,
    Table,
}

/// <summary>One user of a database server: its name and, on MySQL, the host it signs in from.</summary>
public sealed record DatabaseUser
{
    public string Name { get; init; } = "";

    /// <summary>Where it may sign in from, on MySQL (<c>%</c> is anywhere); empty elsewhere.</summary>
    public string Host { get; init; } = "";

    /// <summary>Whether it may do everything whatever it is granted: a superuser, or the owner of the database.</summary>
    public bool HasEverything { get; init; }

    /// <summary>Whether it can sign in at all, rather than being a role or locked.</summary>
    public bool CanLogin { get; init; } = true;

    public override string ToString() => Host.Length > 0 ? Name + "@" + Host : Name;
}

/// <summary>One privilege a user holds on one thing: the database and, for a table, its schema and name.</summary>
public sealed record UserGrant(GrantLevel Level, string Database, string Schema, string Table, string Privilege);

/// <summary>The users of a server and what they are granted, read and changed through statements of the engine's own.
/// SQLite has no users. On SQL Server a user is a login of the server with a user in the database.</summary>
public static class UserAdmin
{
    private static readonly string[] MySqlTable = ["SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "INDEX", "CREATE VIEW", "SHOW VIEW", "TRIGGER", "REFERENCES"];
    private static readonly string[] MySqlDatabase = [.. MySqlTable, "CREATE ROUTINE", "ALTER ROUTINE", "EXECUTE", "EVENT", "LOCK TABLES", "CREATE TEMPORARY TABLES"];
    private static readonly string[] MySqlServer = [.. MySqlDatabase, "RELOAD", "SHUTDOWN", "PROCESS", "FILE", "SHOW DATABASES", "SUPER", "REPLICATION SLAVE", "REPLICATION CLIENT", "CREATE USER"];
    private static readonly string[] PostgreSqlDatabase = ["CONNECT", "CREATE", "TEMPORARY"];
    private static readonly string[] PostgreSqlTable = ["SELECT", "INSERT", "UPDATE", "DELETE", "TRUNCATE", "REFERENCES", "TRIGGER"];
    private static readonly string[] SqlServerDatabase = ["SELECT", "INSERT", "UPDATE", "DELETE", "EXECUTE", "CREATE TABLE", "CREATE VIEW", "CREATE PROCEDURE", "ALTER", "CONTROL"];
    private static readonly string[] SqlServerTable = ["SELECT", "INSERT", "UPDATE", "DELETE", "REFERENCES", "ALTER"];

    /// <summary>Whether the engine has users of its own.</summary>
    public static bool Supported(DatabaseKind kind) => kind != DatabaseKind.Sqlite;

    /// <summary>What privileges can be given on, the widest first.</summary>
    public static IReadOnlyList<GrantLevel> Levels(DatabaseKind kind) => kind switch
    {
        DatabaseKind.MySql => [GrantLevel.Server, GrantLevel.Database, GrantLevel.Table],
        DatabaseKind.Sqlite => [],
        _ => [GrantLevel.Database, GrantLevel.Table],
    };

    /// <summary>The privileges that can be given at one level.</summary>
    public static IReadOnlyList<string> Privileges(DatabaseKind kind, GrantLevel level) => (kind, level) switch
    {
        (DatabaseKind.MySql, GrantLevel.Server) => MySqlServer,
        (DatabaseKind.MySql, GrantLevel.Database) => MySqlDatabase,
        (DatabaseKind.MySql, GrantLevel.Table) => MySqlTable,
        (DatabaseKind.PostgreSql, GrantLevel.Database) => PostgreSqlDatabase,
        (DatabaseKind.PostgreSql, GrantLevel.Table) => PostgreSqlTable,
        (DatabaseKind.SqlServer, GrantLevel.Database) => SqlServerDatabase,
        (DatabaseKind.SqlServer, GrantLevel.Table) => SqlServerTable,
        _ => [],
    };

    /// <summary>Why a user, or its password where one is given, will not do; null when they will.</summary>
    public static string? Check(DatabaseKind kind, DatabaseUser user, string? password = null)
    {
        string name = user.Name.Trim();
        if (name.Length == 0) return "A user needs a name.";
        int longest = kind switch { DatabaseKind.MySql => 80, DatabaseKind.PostgreSql => 63, _ => 128 };
        if (name.Length > longest) return $"A user's name has at most {longest} characters on {SqlDialect.For(kind).Name}.";
        if (name.Contains('\0') || password?.Contains('\0') == true) return "A name or a password cannot have a character with the code zero in it.";
        if (kind == DatabaseKind.MySql && user.Host.Trim().Length == 0) return "The host it signs in from is needed: % stands for any.";
        if (kind == DatabaseKind.SqlServer && password is { Length: 0 }) return "A login of SQL Server needs a password.";
        return null;
    }

    /// <summary>The users of the server; on SQL Server, those of <paramref name="database"/>.</summary>
    public static async Task<IReadOnlyList<DatabaseUser>> UsersAsync(IDatabaseConnection connection, string database, CancellationToken cancellationToken = default)
    {
        switch (connection.Kind)
        {
            case DatabaseKind.MySql:
                {
                    // The columns mysql.user has differ between MySQL and MariaDB and their versions, so they are read by name.
                    List<DatabaseUser> users = [];
                    await using DbReader reader = await connection.ExecuteAsync("SELECT * FROM mysql.user", cancellationToken).ConfigureAwait(false);
                    List<string> names = [.. reader.Columns.Select(column => column.Name)];
                    string Of(object?[] row, string column) => names.FindIndex(name => name.Equals(column, StringComparison.OrdinalIgnoreCase)) is var at and >= 0 ? S(row[at]) : "";
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false) is { } row)
                        users.Add(new DatabaseUser
                        {
                            Name = Of(row, "User"),
                            Host = Of(row, "Host"),
                            HasEverything = Of(row, "Super_priv") == "Y",
                            CanLogin = Of(row, "is_role") != "Y" && Of(row, "account_locked") != "Y",
                        });
                    return [.. users.OrderBy(user => user.Name, StringComparer.Ordinal).ThenBy(user => user.Host, StringComparer.Ordinal)];
                }
            case DatabaseKind.PostgreSql:
                return [.. (await connection.RowsAsync("SELECT rolname, rolsuper, rolcanlogin FROM pg_catalog.pg_roles WHERE rolname !~ '^pg_' ORDER BY rolname", cancellationToken).ConfigureAwait(false))
                    .Select(row => new DatabaseUser { Name = S(row[0]), HasEverything = row[1] is true, CanLogin = row[2] is true })];
            case DatabaseKind.SqlServer:
                return [.. (await connection.RowsAsync("SELECT name, IS_ROLEMEMBER('db_owner', name) FROM sys.database_principals WHERE type IN ('S', 'U', 'E', 'X') AND name NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys') ORDER BY name", cancellationToken).ConfigureAwait(false))
                    .Select(row => new DatabaseUser { Name = S(row[0]), HasEverything = S(row[0]) == "dbo" || S(row[1]) == "1" })];
            default:
                return [];
        }
    }

    /// <summary>What a user is granted: on the server, on databases, and on the tables of <paramref name="database"/>
    /// (every database's, on MySQL).</summary>
    public static async Task<IReadOnlyList<UserGrant>> GrantsAsync(IDatabaseConnection connection, DatabaseUser user, string database, CancellationToken cancellationToken = default)
    {
        SqlDialect dialect = SqlDialect.For(connection.Kind);
        List<UserGrant> grants = [];
        switch (connection.Kind)
        {
            case DatabaseKind.MySql:
                {
                    string grantee = "GRANTEE = " + dialect.Literal("'" + user.Name + "'@'" + user.Host + "'");
                    foreach (object?[] row in await connection.RowsAsync("SELECT PRIVILEGE_TYPE FROM information_schema.USER_PRIVILEGES WHERE " + grantee, cancellationToken).ConfigureAwait(false))
                        grants.Add(new(GrantLevel.Server, "", "", "", S(row[0])));
                    foreach (object?[] row in await connection.RowsAsync("SELECT TABLE_SCHEMA, PRIVILEGE_TYPE FROM information_schema.SCHEMA_PRIVILEGES WHERE " + grantee, cancellationToken).ConfigureAwait(false))
                        grants.Add(new(GrantLevel.Database, S(row[0]), "", "", S(row[1])));
                    foreach (object?[] row in await connection.RowsAsync("SELECT TABLE_SCHEMA, TABLE_NAME, PRIVILEGE_TYPE FROM information_schema.TABLE_PRIVILEGES WHERE " + grantee, cancellationToken).ConfigureAwait(false))
                        grants.Add(new(GrantLevel.Table, S(row[0]), "", S(row[1]), S(row[2])));
                    break;
                }
            case DatabaseKind.PostgreSql:
                {
                    string role = "a.grantee = (SELECT oid FROM pg_catalog.pg_roles WHERE rolname = " + dialect.Literal(user.Name) + ")";
                    foreach (object?[] row in await connection.RowsAsync("SELECT a.privilege_type FROM pg_catalog.pg_database d CROSS JOIN LATERAL aclexplode(d.datacl) a WHERE d.datname = current_database() AND " + role, cancellationToken).ConfigureAwait(false))
                        grants.Add(new(GrantLevel.Database, database, "", "", S(row[0])));
                    foreach (object?[] row in await connection.RowsAsync("SELECT n.nspname, c.relname, a.privilege_type FROM pg_catalog.pg_class c JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace"
                                 + " CROSS JOIN LATERAL aclexplode(c.relacl) a WHERE c.relkind IN ('r', 'v', 'm', 'p', 'f') AND " + role + " ORDER BY 1, 2, 3", cancellationToken).ConfigureAwait(false))
                        grants.Add(new(GrantLevel.Table, database, S(row[0]), S(row[1]), S(row[2])));
                    break;
                }
            case DatabaseKind.SqlServer:
                foreach (object?[] row in await connection.RowsAsync("SELECT p.permission_name, p.class, s.name, o.name FROM sys.database_permissions p"
                             + " LEFT JOIN sys.objects o ON p.class = 1 AND o.object_id = p.major_id LEFT JOIN sys.schemas s ON s.schema_id = o.schema_id"
                             + " WHERE p.grantee_principal_id = DATABASE_PRINCIPAL_ID(" + dialect.Literal(user.Name) + ") AND p.state IN ('G', 'W') AND p.class IN (0, 1) AND p.permission_name <> 'CONNECT'", cancellationToken).ConfigureAwait(false))
                    grants.Add(S(row[1]) == "0" ? new(GrantLevel.Database, database, "", "", S(row[0])) : new(GrantLevel.Table, database, S(row[2]), S(row[3]), S(row[0])));
                break;
        }
        return [.. grants.Where(grant => !grant.Privilege.Equals("USAGE", StringComparison.OrdinalIgnoreCase))];
    }

    /// <summary>The statements that make a user with a password; an empty one makes it without.</summary>
    public static IReadOnlyList<string> Create(DatabaseKind kind, DatabaseUser user, string password, string database)
    {
        SqlDialect dialect = SqlDialect.For(kind);
        return kind switch
        {
            DatabaseKind.MySql => ["CREATE USER " + Who(kind, user) + (password.Length > 0 ? " IDENTIFIED BY " + dialect.Literal(password) : "")],
            DatabaseKind.PostgreSql => ["CREATE ROLE " + Who(kind, user) + " LOGIN" + (password.Length > 0 ? " PASSWORD " + dialect.Literal(password) : "")],
            DatabaseKind.SqlServer => ["CREATE LOGIN " + Who(kind, user) + " WITH PASSWORD = " + dialect.Literal(password), "CREATE USER " + Who(kind, user) + " FOR LOGIN " + Who(kind, user)],
            _ => [],
        };
    }

    /// <summary>The statements that delete a user: from the server, or on SQL Server from the database.</summary>
    public static IReadOnlyList<string> Drop(DatabaseKind kind, DatabaseUser user, string database) => kind switch
    {
        DatabaseKind.MySql => ["DROP USER " + Who(kind, user)],
        DatabaseKind.PostgreSql => ["DROP ROLE " + Who(kind, user)],
        DatabaseKind.SqlServer => ["DROP USER " + Who(kind, user)],
        _ => [],
    };

    /// <summary>The statements that give a user another name (and on MySQL another host); none where nothing changes.</summary>
    public static IReadOnlyList<string> Rename(DatabaseKind kind, DatabaseUser user, DatabaseUser to, string database)
    {
        if (user.Name == to.Name && (kind != DatabaseKind.MySql || user.Host == to.Host)) return [];
        return kind switch
        {
            DatabaseKind.MySql => ["RENAME USER " + Who(kind, user) + " TO " + Who(kind, to)],
            DatabaseKind.PostgreSql => ["ALTER ROLE " + Who(kind, user) + " RENAME TO " + Who(kind, to)],
            DatabaseKind.SqlServer => ["ALTER USER " + Who(kind, user) + " WITH NAME = " + Who(kind, to), "ALTER LOGIN " + Who(kind, user) + " WITH NAME = " + Who(kind, to)],
            _ => [],
        };
    }

    /// <summary>The statements that give a user another password; on PostgreSQL an empty one takes it away.</summary>
    public static IReadOnlyList<string> SetPassword(DatabaseKind kind, DatabaseUser user, string password)
    {
        SqlDialect dialect = SqlDialect.For(kind);
        return kind switch
        {
            DatabaseKind.MySql => ["ALTER USER " + Who(kind, user) + " IDENTIFIED BY " + dialect.Literal(password)],
            DatabaseKind.PostgreSql => ["ALTER ROLE " + Who(kind, user) + " PASSWORD " + (password.Length > 0 ? dialect.Literal(password) : "NULL")],
            DatabaseKind.SqlServer => ["ALTER LOGIN " + Who(kind, user) + " WITH PASSWORD = " + dialect.Literal(password)],
            _ => [],
        };
    }

    /// <summary>The statements that take a user from the grants it was read with to the ones it is to have: what is no longer
    /// there revoked, then what is new granted, the privileges on one thing together.</summary>
    public static IReadOnlyList<string> Change(DatabaseKind kind, DatabaseUser user, string database, IReadOnlyList<UserGrant> was, IReadOnlyList<UserGrant> now)
    {
        static UserGrant Key(UserGrant grant) => grant with { Privilege = grant.Privilege.ToUpperInvariant() };
        HashSet<UserGrant> before = [.. was.Select(Key)], after = [.. now.Select(Key)];
        List<string> statements = [];
        foreach (var on in before.Except(after).GroupBy(grant => grant with { Privilege = "" }))
            statements.Add("REVOKE " + string.Join(", ", on.Select(grant => grant.Privilege)) + On(kind, on.Key) + " FROM " + Who(kind, user));
        foreach (var on in after.Except(before).GroupBy(grant => grant with { Privilege = "" }))
            statements.Add("GRANT " + string.Join(", ", on.Select(grant => grant.Privilege)) + On(kind, on.Key) + " TO " + Who(kind, user));
        return statements;
    }

    /// <summary>Runs the statements one after another; the first that fails stops the rest.</summary>
    public static async Task ApplyAsync(IDatabaseConnection connection, IReadOnlyList<string> statements, CancellationToken cancellationToken = default)
    {
        foreach (string statement in statements) await connection.RunAsync(statement, cancellationToken).ConfigureAwait(false);
    }

    // The user as the engine names it in a statement.
    private static string Who(DatabaseKind kind, DatabaseUser user)
    {
        SqlDialect dialect = SqlDialect.For(kind);
        return kind == DatabaseKind.MySql ? dialect.Literal(user.Name) + "@" + dialect.Literal(user.Host) : dialect.Quote(user.Name);
    }

    // What a grant is given on, as " ON ..."; on SQL Server a grant on the database names nothing.
    private static string On(DatabaseKind kind, UserGrant on)
    {
        SqlDialect dialect = SqlDialect.For(kind);
        return (kind, on.Level) switch
        {
            (DatabaseKind.MySql, GrantLevel.Server) => " ON *.*",
            (DatabaseKind.MySql, GrantLevel.Database) => " ON " + dialect.Quote(on.Database) + ".*",
            (DatabaseKind.MySql, _) => " ON " + dialect.Quote(on.Database) + "." + dialect.Quote(on.Table),
            (DatabaseKind.PostgreSql, GrantLevel.Database) => " ON DATABASE " + dialect.Quote(on.Database),
            (DatabaseKind.SqlServer, GrantLevel.Database) => "",
            _ => " ON " + (kind == DatabaseKind.PostgreSql ? "TABLE " : "") + dialect.Table(new TablePath("", on.Schema, on.Table)),
        };
    }

    private static string S(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
}
