using System.Text.Json;
using System.Text.RegularExpressions;

namespace Remote.Database;

public static class DatabaseConnector
{
    /// <summary>
    /// Every kind not named, SQLite included, is opened as SQLite.
    /// </summary>
    public static Task<IDatabaseConnection> ConnectAsync(DatabaseTarget target, CancellationToken cancellationToken) => target.Kind switch
    {
        DatabaseKind.MySql => Database.MySql.MySqlConnection.ConnectAsync(target, cancellationToken),
        DatabaseKind.PostgreSql => Database.PostgreSql.PostgreSqlConnection.ConnectAsync(target, cancellationToken),
        DatabaseKind.SqlServer => Database.SqlServer.SqlServerConnection.ConnectAsync(target, cancellationToken),
        _ => Database.Sqlite.SqliteConnection.ConnectAsync(target, cancellationToken)
    };

    /// <summary>Drains every result of the script and sums what it changed.</summary>
    public static async Task<long> RunAsync(this IDatabaseConnection connection, string sql, CancellationToken cancellationToken = default)
    {
        long affected = 0;
        await using DbReader results = await connection.ExecuteAsync(sql, cancellationToken).ConfigureAwait(false);
        while (true)
        {
            // The rows of a set must be read through before its Affected count and the next result
            // can be taken.
            while (await results.ReadAsync(cancellationToken).ConfigureAwait(false) is not null) { }
            // Only sets with no columns add to the total, and a negative count adds nothing.
            if (results.Columns.Count == 0) affected += Math.Max(0, results.Affected);
            if (!await results.NextResultAsync(cancellationToken).ConfigureAwait(false)) return affected;
        }
    }

    /// <summary>Collects the first result's rows; the rest of the script runs but is not kept.</summary>
    public static async Task<List<object?[]>> RowsAsync(this IDatabaseConnection connection, string sql, CancellationToken cancellationToken = default)
    {
        List<object?[]> rows = new();
        // Disposing the reader ends the script after the first set; its other results are not read
        // here.
        await using DbReader results = await connection.ExecuteAsync(sql, cancellationToken).ConfigureAwait(false);
        while (await results.ReadAsync(cancellationToken).ConfigureAwait(false) is { } row) rows.Add(row);
        return rows;
    }
}

/// <summary>Where JSON text sits in a result - a path for each member found, starting at `$`.</summary>
public static partial class JsonPaths
{
    /// <summary>How deep the documents are walked.</summary>
    public const int Deepest = 5;

    /// <summary>How many paths are collected at most.</summary>
    public const int Most = 60;

    public static IReadOnlyList<string> Of(IEnumerable<string?> documents)
    {
        List<string> found = new();
        HashSet<string> known = new(StringComparer.Ordinal);

        void Walk(JsonElement element, string path, int depth)
        {
            // The root is depth 0, so paths reach at most five segments below `$`.
            if (depth >= Deepest) return;
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (JsonProperty member in element.EnumerateObject())
                    {
                        string next = path + Key(member.Name);
                        // A path that is refused because the list is full is not walked, so
                        // nothing under it is collected.
                        if (Found(next)) Walk(member.Value, next, depth + 1);
                    }
                    break;
                case JsonValueKind.Array:
                    // Every element shares one `[*]` path rather than one path per index.
                    foreach (JsonElement item in element.EnumerateArray().Where(
                                 member => member.ValueKind is JsonValueKind.Object or JsonValueKind.Array))
                        Walk(item, path + "[*]", depth + 1);
                    break;
            }
        }

        bool Found(string path)
        {
            // A path already found is walked again but not added twice.
            if (known.Contains(path)) return true;
            if (found.Count >= Most) return false;   // this level is full; siblings already known still walk
            known.Add(path);
            found.Add(path);
            return true;
        }

        foreach (string? document in documents)
        {
            // Once the list is full, the remaining documents are not parsed at all.
            if (found.Count >= Most) break;
            if (string.IsNullOrWhiteSpace(document)) continue;
            // A cell that is not valid JSON is skipped rather than ending the scan.
            try
            {
                using JsonDocument parsed = JsonDocument.Parse(document);
                Walk(parsed.RootElement, "$", 0);
            }
            catch (JsonException) { }
        }
        return found;
    }

    /// <summary>One path segment for a member name.</summary>
    /// <remarks>
    /// A plain name is written `.name`; any other is quoted, `."first-name"`, with backslashes and
    /// quotes inside it escaped.
    /// </remarks>
    public static string Key(string name) =>
        PlainKey().IsMatch(name) ? "." + name : ".\"" + name.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// A plain key starts with a letter, `_` or `$`; a leading digit forces quoting.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_$][A-Za-z0-9_$]*$")]
    private static partial Regex PlainKey();

    /// <summary>What is typed after `->`, taken at its word: `value` and `.items` both start at `$`.</summary>
    public static string Normal(string typed)
    {
        string path = typed.Trim();
        // "" gives `$`, "value" gives `$.value`, ".items" gives `$.items`, and "[0]" gives `$[0]`.
        return path.Length is 0 ? "$" : path[0] == '$' ? path : path[0] is '.' or '[' ? "$" + path : "$." + path;
    }

    /// <summary>
    /// A column name made from a path: its member names and indexes joined by `_`, or
    /// <paramref name="column"/> when the path has none.
    /// </summary>
    /// <remarks>
    /// Wildcard segments such as `[*]` add nothing to the name.
    /// </remarks>
    public static string Named(string column, string path)
    {
        System.Text.StringBuilder name = new();
        // Only `.name`, `."quoted"` and `[digits]` match, so `[*]` yields nothing: `$.a[2]."b c"`
        // becomes `a_2_b c`.
        foreach (Match member in Part().Matches(path))
        {
            string label = member.Groups[1].Success ? member.Groups[1].Value :
                member.Groups[2].Success ? member.Groups[2].Value : member.Groups[3].Value;
            // A quoted empty name matches with an empty label and is left out.
            if (label.Length > 0) name.Append(name.Length > 0 ? "_" : "").Append(label);
        }
        return name.Length > 0 ? name.ToString() : column;
    }

    [GeneratedRegex(@"\.([A-Za-z_$][A-Za-z0-9_$]*)|\.""((?:[^""\\]|\\.)*)""|\[([0-9]+)\]")]
    private static partial Regex Part();
}
