using System.Diagnostics;
using Remote.Database;

namespace Remote.Tests;

/// <summary>
/// Debian's MariaDB and PostgreSQL, which .ci/run starts on 127.0.0.1 on their usual ports, each with a user and two
/// databases of this run's own: made as root through the servers' own command-line clients, and dropped again when the
/// tests that use them are done. The user signs in over TCP with a password and may do everything, users and grants
/// included.
/// </summary>
public sealed class DatabaseServers : IDisposable
{
    public const string Password = "Remote-Tests-1";

    /// <summary>This run's user, and the stem of its databases' names.</summary>
    public string User { get; } = "rt" + Environment.ProcessId + "_" + Random.Shared.Next(1000, 9999);

    public string First => User + "_one";
    public string Second => User + "_two";

    public DatabaseServers()
    {
        Sweep();
        MariaDb($"CREATE USER '{User}'@'%' IDENTIFIED BY '{Password}'; GRANT ALL PRIVILEGES ON *.* TO '{User}'@'%' WITH GRANT OPTION; "
            + $"CREATE DATABASE `{First}`; CREATE DATABASE `{Second}`;");
        PostgreSql($"CREATE ROLE \"{User}\" LOGIN SUPERUSER PASSWORD '{Password}'", $"CREATE DATABASE \"{First}\" OWNER \"{User}\"", $"CREATE DATABASE \"{Second}\" OWNER \"{User}\"");
    }

    public void Dispose() => Parallel.Invoke(() => Drop(User, maria: true), () => Drop(User, maria: false));

    // What runs that are gone left behind: their users and databases, named after their process.
    private static void Sweep()
    {
        foreach (bool maria in new[] { true, false })
        {
            string listed = maria ? Run("mariadb", ["--protocol=socket", "-uroot", "-N", "-e", "SELECT User FROM mysql.user WHERE User LIKE 'rt%'"], false)
                : Run("runuser", ["-u", "postgres", "--", "psql", "-X", "-At", "-c", "SELECT rolname FROM pg_roles WHERE rolname LIKE 'rt%'"], false);
            foreach (string user in listed.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (user.Split('_')[0][2..] is var process && int.TryParse(process, out int id) && !Directory.Exists("/proc/" + id) && !user.EndsWith("_r", StringComparison.Ordinal))
                    Drop(user, maria);
        }
    }

    private static void Drop(string user, bool maria)
    {
        if (maria) MariaDb($"DROP DATABASE IF EXISTS `{user}_one`; DROP DATABASE IF EXISTS `{user}_two`; DROP USER IF EXISTS '{user}'@'%', '{user}_r'@'%';", check: false);
        else Run("runuser", ["-u", "postgres", "--", "psql", "-X", "-q", "-c", $"DROP DATABASE IF EXISTS \"{user}_one\" WITH (FORCE)", "-c", $"DROP DATABASE IF EXISTS \"{user}_two\" WITH (FORCE)",
            "-c", $"DROP ROLE IF EXISTS \"{user}_r\"", "-c", $"DROP ROLE IF EXISTS \"{user}\""], false);
    }

    /// <summary>Where a database of this run is, for the user or another one.</summary>
    public DatabaseTarget Target(DatabaseKind kind, string database, string? user = null, string? password = null) => new()
    {
        Kind = kind,
        Host = "127.0.0.1",
        Username = user ?? User,
        Password = password ?? Password,
        Database = database,
        TimeoutSeconds = 10,
    };

    public static void MariaDb(string sql, bool check = true) => Run("mariadb", ["--protocol=socket", "-uroot", "-e", sql], check);

    public static void PostgreSql(params string[] sql) => Run("runuser", ["-u", "postgres", "--", "psql", "-X", "-q", "-v", "ON_ERROR_STOP=1", .. sql.SelectMany(statement => new[] { "-c", statement })], true);

    private static string Run(string program, string[] arguments, bool check)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (check && process.ExitCode != 0) throw new InvalidOperationException($"{program} failed: {error.Result}");
        return output;
    }
}
