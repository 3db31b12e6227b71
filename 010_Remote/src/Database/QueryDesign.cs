namespace Remote.Database;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// The state of the visual query builder: its tables, joins, selected fields, conditions, grouping,
/// ordering and row limits, and the SELECT statement they make.
/// </summary>
public sealed partial class QueryDesign
{
    /// <summary>
    /// Comparison operators offered by the WHERE and HAVING tiles.
    /// </summary>
    public static readonly IReadOnlyList<string> Operators =
        [
            "=", "<>", "<", "<=", ">", ">=", "LIKE", "NOT LIKE", "IN", "NOT IN",
            "BETWEEN", "NOT BETWEEN", "IS NULL", "IS NOT NULL",
        ];

    /// <summary>
    /// MySQL's JSON predicates, offered beside the Operators where the dialect has them.
    /// </summary>
    public static readonly IReadOnlyList<string> JsonOperators = ["JSON CONTAINS", "HAS PATH", "MEMBER OF"];

    /// <summary>
    /// Aggregates the Select tile applies to its Expression.
    /// </summary>
    public static readonly IReadOnlyList<string> Aggregates = ["", "COUNT", "COUNT DISTINCT", "SUM", "AVG", "MIN", "MAX"];

    private readonly SqlDialect _dialect;
    private readonly SqlWords _words;

    public QueryDesign(DatabaseKind kind, string home = "")
    {
        (_dialect, _words) = (SqlDialect.For(kind), SqlWords.For(kind));
        Kind = kind;
        Home = home;
        Tables = [];
        Joins = [];
        Select = [];
        Where = [];
        GroupBy = [];
        Having = [];
        OrderBy = [];
    }

    /// <summary>
    /// The operators the condition tiles offer for the dialect, the JSON ones after the rest where it has them.
    /// </summary>
    public static IReadOnlyList<string> OperatorsOf(DatabaseKind kind)
        => kind == DatabaseKind.MySql ? [.. Operators, .. JsonOperators] : Operators;

    public DatabaseKind Kind { get; }

    /// <summary>
    /// The connection's database, whose tables go unqualified.
    /// </summary>
    public string Home { get; }

    /// <summary>
    /// Every table of the design, in the order they were added.
    /// </summary>
    public List<QueryTable> Tables { get; }

    /// <summary>
    /// Every join between the Tables.
    /// </summary>
    public List<QueryJoin> Joins { get; }

    /// <summary>
    /// The fields the statement retrieves.
    /// </summary>
    public List<QueryColumn> Select { get; }

    public bool Distinct { get; set; }

    /// <summary>
    /// The WHERE conditions.
    /// </summary>
    public List<QueryCondition> Where { get; }

    /// <summary>
    /// The GROUP BY expressions.
    /// </summary>
    public List<string> GroupBy { get; }

    /// <summary>
    /// The HAVING conditions.
    /// </summary>
    public List<QueryCondition> Having { get; }

    /// <summary>
    /// The ORDER BY list, Field to Field.
    /// </summary>
    public List<QueryOrder> OrderBy { get; }

    /// <summary>
    /// The LIMIT, the dialect's row limit.
    /// </summary>
    public long? Limit { get; set; }

    /// <summary>
    /// The OFFSET, the rows skipped before the Limit.
    /// </summary>
    public long Offset { get; set; }

    /// <summary>
    /// The kinds of join the dialect has, a FULL OUTER one to all but MySQL.
    /// </summary>
    public IReadOnlyList<JoinKind> JoinKinds
        => Kind == DatabaseKind.MySql
            ? [JoinKind.Inner, JoinKind.Left, JoinKind.Right]
            : [JoinKind.Inner, JoinKind.Left, JoinKind.Right, JoinKind.Full];

    /// <summary>
    /// Whether the dialect has the MySQL JSON functions the JSON operators and paths call for.
    /// </summary>
    public bool HasJson => Kind == DatabaseKind.MySql;

    /// <summary>
    /// Adds a table, its alias numbered when another table already holds its name.
    /// </summary>
    public QueryTable Add(TablePath path, IReadOnlyList<string> columns)
    {
        var alias = path.Name;

        // An alias already taken gets a number.
        for (var number = 2; Tables.Any(table => table.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase)); number++)
        {
            alias = $"{path.Name}_{number}";
        }

        var table = new QueryTable(path, alias, columns);
        Tables.Add(table);
        return table;
    }

    /// <summary>
    /// Removes a table with its joins and every expression qualified with its alias.
    /// </summary>
    public void Remove(QueryTable table)
    {
        // The prefix uses the alias as Name quotes it, matching how Ref writes references, so
        // hand-typed references written another way are kept.
        var prefix = Name(table.Alias) + ".";
        Tables.Remove(table);
        Joins.RemoveAll(join => join.Left == table || join.Right == table);
        Select.RemoveAll(column => Given(column.Expression));
        Where.RemoveAll(condition => Given(condition.Field));
        Having.RemoveAll(condition => Given(condition.Field));
        GroupBy.RemoveAll(text => Given(text));
        OrderBy.RemoveAll(order => Given(order.Field));

        // Whether an expression is qualified with the removed table's alias.
        bool Given(string text) => text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gives the table a new alias unless it is empty or taken, moving the expressions qualified with
    /// the old one; returns whether it did.
    /// </summary>
    public bool Rename(QueryTable table, string alias)
    {
        alias = alias.Trim();
        if (alias.Length == 0
            || Tables.Any(other => other != table && other.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // The alias is renamed first, and the old and new prefixes are taken as Name would write
        // each of them.
        var before = Name(table.Alias) + ".";
        var after = Name(alias) + ".";
        table.Alias = alias;

        void Move(QueryColumn column) => column.Expression = MoveRef(column.Expression);
        void MovePredicate(QueryCondition condition) => condition.Field = MoveRef(condition.Field);
        Select.ForEach(Move);
        Where.ForEach(MovePredicate);
        Having.ForEach(MovePredicate);
        OrderBy.ForEach(order => order.Field = MoveRef(order.Field));
        for (var number = 0; number < GroupBy.Count; number++)
        {
            GroupBy[number] = MoveRef(GroupBy[number]);
        }

        return true;

        // Requalifies an expression from the old alias to the new one.
        string MoveRef(string text) => text.StartsWith(before, StringComparison.OrdinalIgnoreCase) ? after + text[before.Length..] : text;
    }

    /// <summary>
    /// A Table's reference to one of its own Fields, qualified with the Alias it is given under.
    /// </summary>
    public string Ref(QueryTable table, string column) => $"{Name(table.Alias)}.{(column == "*" ? "*" : Name(column))}";

    /// <summary>
    /// A JSON path inside a table's column, read as text.
    /// </summary>
    public string Ref(QueryTable table, string column, string path) => Ref(table, column) + "->>" + _dialect.Literal(path);

    /// <summary>
    /// Every field the tables offer, qualified with their aliases, each JSON column followed by its known paths.
    /// </summary>
    public IReadOnlyList<string> Fields
    {
        get
        {
            List<string> fields = [];
            // JSON paths are listed only where the dialect has the JSON functions, each after its
            // column's plain reference.
            fields.AddRange(Tables.SelectMany(table => table.Columns.SelectMany(column => HasJson && table.Json.TryGetValue(column, out var paths) ? paths.Select(path => Ref(table, column, path)).Prepend(Ref(table, column)) : [Ref(table, column)])));
            return fields;
        }
    }

    /// <summary>
    /// Whether the table's field is selected as it is.
    /// </summary>
    public bool Gives(QueryTable table, string column) => Select.Any(given => given.Expression.Equals(Ref(table, column), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether the JSON path of the table's field is selected.
    /// </summary>
    public bool Gives(QueryTable table, string column, string path) => Select.Any(given => given.Expression.Equals(Ref(table, column, path), StringComparison.Ordinal));

    /// <summary>
    /// Selects or removes a JSON path of the table's field, selected under an alias named after the path.
    /// </summary>
    public void Give(QueryTable table, string column, string path, bool give)
    {
        var named = Ref(table, column, path);
        if (!give)
        {
            Select.RemoveAll(given => given.Expression.Equals(named, StringComparison.Ordinal));
            return;
        }

        if (!Gives(table, column, path))
        {
            var alias = JsonPaths.Named(column, path);

            // An alias already taken gets a number.
            for (var number = 2; Select.Any(given => given.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase)); number++)
            {
                alias = $"{JsonPaths.Named(column, path)}_{number}";
            }

            Select.Add(new() { Expression = named, Alias = alias });
        }
    }

    /// <summary>
    /// Selects or removes a table's field as it is.
    /// </summary>
    public void Give(QueryTable table, string column, bool give)
    {
        var named = Ref(table, column);
        if (!give)
        {
            Select.RemoveAll(given => given.Expression.Equals(named, StringComparison.OrdinalIgnoreCase));
            return;
        }

        if (!Gives(table, column))
        {
            Select.Add(new() { Expression = named });
        }
    }

    /// <summary>
    /// Joins the left table to the right one on the two columns, or null when the tables are the same
    /// or the join (or its mirror) exists; a new join takes the kind of one already between the tables.
    /// </summary>
    public QueryJoin? Join(QueryTable left, string leftColumn, QueryTable right, string rightColumn)
    {
        // The same columns joined in either direction count as one join, so the mirror of a join
        // is refused too.
        if (left == right || Joins.Any(join => (join.Left == left && join.LeftColumn == leftColumn && join.Right == right && join.RightColumn == rightColumn)
            || (join.Left == right && join.LeftColumn == rightColumn && join.Right == left && join.RightColumn == leftColumn)))
        {
            return null;
        }

        // Between the same two Tables, the Kind given to one is shared by all.
        var existing = Joins.FirstOrDefault(join => (join.Left == left && join.Right == right) || (join.Left == right && join.Right == left));
        // A join read the other way round from an existing one takes that join's kind turned, so
        // LEFT stays with the same table.
        var kind = existing is null ? JoinKind.Inner : existing.Left == left ? existing.Kind : Turned(existing.Kind);
        var join = new QueryJoin(left, leftColumn, right, rightColumn) { Kind = kind };
        Joins.Add(join);
        return join;
    }

    /// <summary>
    /// Sets the kind of every join between the join's two tables, turned for those read the other way.
    /// </summary>
    public void SetKind(QueryJoin join, JoinKind kind)
    {
        foreach (var other in Joins.Where(other => (other.Left == join.Left && other.Right == join.Right)
            || (other.Left == join.Right && other.Right == join.Left)))
        {
            // Joins written with the tables the other way round get the turned kind, which keeps
            // every join between two tables agreeing on the kind Placed reads from the first of
            // them.
            other.Kind = other.Left == join.Left ? kind : Turned(kind);
        }
    }

    /// <summary>
    /// The direction of a join read from its Right's.
    /// </summary>
    private static JoinKind Turned(JoinKind kind) => kind switch
    {
        JoinKind.Left => JoinKind.Right,
        JoinKind.Right => JoinKind.Left,
        _ => kind,
    };

    /// <summary>
    /// Quotes a name only when the dialect or a reserved word calls for it.
    /// </summary>
    public string Name(string name)
        => (Kind == DatabaseKind.PostgreSql ? LowerName() : PlainName()).IsMatch(name) && !_words.IsReserved(name.AsSpan())
            ? name
            : _dialect.Quote(name);

    [GeneratedRegex("^[a-z_][a-z0-9_]*$")]
    private static partial Regex LowerName();

    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex PlainName();

    /// <summary>
    /// A joined Table's name, qualified only as the statement calls for it.
    /// </summary>
    private string Named(QueryTable table)
    {
        var path = table.Path;
        List<string> parts = [];
        // A table in the connection's own database goes unqualified, and so does every table where
        // the dialect allows one database per connection.
        var qualified = path.Database.Length > 0 && !path.Database.Equals(Home, StringComparison.OrdinalIgnoreCase)
            && !_dialect.OneDatabasePerConnection;
        if (qualified)
        {
            parts.Add(Name(path.Database));
        }

        var home = Kind switch { DatabaseKind.PostgreSql => "public", DatabaseKind.SqlServer => "dbo", _ => "" };
        // A database-qualified name in PostgreSQL and SQL Server needs the schema between database
        // and table, so the default schema is written even when it is empty; otherwise only a
        // schema other than public or dbo is written.
        if (Kind is DatabaseKind.PostgreSql or DatabaseKind.SqlServer && (qualified || (path.Schema.Length > 0 && path.Schema != home)))
        {
            parts.Add(Name(path.Schema.Length > 0 ? path.Schema : home));
        }

        parts.Add(Name(path.Name));
        // The alias is written only when it differs from the table's name exactly, including case.
        return string.Join(".", parts) + (table.Alias == path.Name ? "" : $" AS {Name(table.Alias)}");
    }

    /// <summary>
    /// The assembled statement, empty without tables.
    /// </summary>
    public string Sql()
    {
        if (Tables.Count == 0)
        {
            return "";
        }

        // Blank entries left by the tiles are skipped, and a statement with no selected fields
        // selects *.
        List<QueryColumn> columns = Select.Where(column => column.Expression.Trim().Length > 0).ToList();
        List<QueryOrder> orders = OrderBy.Where(order => order.Field.Trim().Length > 0).ToList();
        var groups = GroupBy.Where(group => group.Trim().Length > 0).ToList();
        // SQL Server writes a bare row limit as TOP right after SELECT; with an offset the limit
        // moves to OFFSET FETCH in Rows instead, so TOP is left out there to avoid giving the
        // limit twice.
        var limit = Kind == DatabaseKind.SqlServer && Limit is { } first && Offset <= 0 ? $" TOP ({first})" : "";
        StringBuilder sql = new StringBuilder("SELECT")
            .Append(Distinct ? " DISTINCT" : "").Append(limit).Append('\n');
        sql.Append(columns.Count == 0 ? "  *" : string.Join(",\n", columns.Select(column => "  " + Given(column)))).Append('\n');
        sql.Append("FROM\n").Append(From());
        Conditions(sql, "WHERE", Where);
        if (groups.Count > 0)
        {
            sql.Append("\nGROUP BY\n").Append(string.Join(",\n", groups.Select(group => "  " + group.Trim())));
        }

        Conditions(sql, "HAVING", Having);
        if (orders.Count > 0)
        {
            sql.Append("\nORDER BY\n").Append(string.Join(",\n", orders.Select(order => "  " + order.Field.Trim() + (order.Descending ? " DESC" : ""))));
        }

        sql.Append(Rows(orders.Count > 0));
        return sql.ToString();
    }

    /// <summary>
    /// A given Field's Aggregate wrapped around its Expression, its Alias attached quoted.
    /// </summary>
    private string Given(QueryColumn column)
    {
        var expression = column.Expression.Trim();
        // Aggregates are matched regardless of case, and COUNT DISTINCT is the only one that is
        // not a plain function name.
        var item = column.Aggregate.Trim().ToUpperInvariant() switch
        {
            "" => expression,
            "COUNT DISTINCT" => "COUNT(DISTINCT " + expression + ")",
            var function => function + "(" + expression + ")",
        };
        return item + (column.Alias.Trim().Length > 0 ? " AS " + Name(column.Alias.Trim()) : "");
    }

    /// <summary>
    /// The FROM clause, the Tables walked from their first by their joins, the rest listed cross-joined.
    /// </summary>
    private string From()
    {
        List<string> tables = [];
        foreach (var (table, mode, onto) in Placed())
        {
            var joined = mode switch
            {
                JoinKind.Left => "LEFT JOIN",
                JoinKind.Right => "RIGHT JOIN",
                JoinKind.Full => "FULL JOIN",
                JoinKind.Inner => "INNER JOIN",
                _ => "CROSS JOIN",
            };
            // The first placed table has no join word before it; a table placed with no conditions
            // gets CROSS JOIN, because its kind is null.
            tables.Add(tables.Count == 0
                ? "  " + Named(table)
                : onto.Count == 0
                ? "  " + joined + " " + Named(table)
                : $"  {joined} {Named(table)} ON " + string.Join(" AND ", onto.Select(join => Ref(join.Left, join.LeftColumn) + " = " + Ref(join.Right, join.RightColumn))));
        }

        return string.Join("\n", tables);
    }

    /// <summary>
    /// Every Table in the order the FROM joins it, walked from the first by the joins, a disconnected one
    /// cross-joined after it, the kind and the Conditions placing it onto the rest.
    /// </summary>
    internal IReadOnlyList<(QueryTable Table, JoinKind? Kind, IReadOnlyList<QueryJoin> Conditions)> Placed()
    {
        List<(QueryTable, JoinKind?, IReadOnlyList<QueryJoin>)> placed = [];
        if (Tables.Count == 0)
        {
            return placed;
        }

        // The first table added always heads the FROM and has no kind or conditions.
        List<QueryTable> walked = [Tables[0]], left = [.. Tables.Skip(1)];
        placed.Add((Tables[0], null, []));
        while (left.Count > 0)
        {
            // The first unplaced table joined to any walked one comes next, so joined tables
            // follow the walk and Tables' order only settles ties.
            var next = left.FirstOrDefault(table => Joins.Any(join =>
                (join.Left == table && walked.Contains(join.Right)) || (join.Right == table && walked.Contains(join.Left))));
            // A table with no join to the walked ones is cross-joined, and the walk then carries
            // on from it.
            if (next is null)
            {
                next = left[0];
                placed.Add((next, null, []));
            }
            else
            {
                // Every join between the new table and those already walked becomes one ON clause,
                // its pairs joined by AND; only the first join's kind is used, which SetKind and
                // Join keep the same for any two tables.
                var onto = Joins.Where(join =>
                    (join.Left == next && walked.Contains(join.Right)) || (join.Right == next && walked.Contains(join.Left))).ToList();
                // A join is stored with Left and Right sides, but the FROM adds the new table on
                // the right of what is already walked; when the new table is the join's Left, the
                // kind is turned so that LEFT still keeps the rows of the same table.
                placed.Add((next, onto[0].Right == next ? onto[0].Kind : Turned(onto[0].Kind), onto));
            }

            walked.Add(next);
            left.Remove(next);
        }

        return placed;
    }

    /// <summary>
    /// The WHERE or HAVING clause of the Conditions joined in their order by the tiles' AND/OR buttons.
    /// </summary>
    private void Conditions(StringBuilder sql, string clause, List<QueryCondition> conditions)
    {
        List<QueryCondition> restrictions = conditions.Where(condition => condition.Field.Trim().Length > 0).ToList();
        if (restrictions.Count == 0)
        {
            return;
        }

        sql.Append('\n').Append(clause).Append('\n');
        // Each condition after the first starts with its own AND or OR, and no brackets are added,
        // so SQL's precedence of AND over OR applies.
        sql.Append(string.Join("\n", restrictions.Select((condition, index) => "  " + (index == 0 ? "" : condition.Or ? "OR " : "AND ") + Condition(condition))));
    }

    /// <summary>
    /// A condition's predicate, its field alone when it has neither operator nor value.
    /// </summary>
    public string Condition(QueryCondition condition)
    {
        var field = condition.Field.Trim();
        var value = condition.Value.Trim();
        var op = condition.Operator.Trim().ToUpperInvariant();
        switch (op)
        {
            // A lone field with no operator and no value is a boolean test; with a value it falls
            // through to equality.
            case "":
                if (value.Length == 0)
                {
                    return field;
                }
                break;
            case "IS NULL":
                return field + " IS NULL";
            case "IS NOT NULL":
                return field + " IS NOT NULL";
            case "IN":
            case "NOT IN":
                // A value already in brackets is kept as typed, a bare SELECT is bracketed as a
                // subquery, and anything else is split at top-level commas with each element
                // quoted as Value decides.
                return value.StartsWith('(') && value.EndsWith(')')
                    ? $"{field} {op} {value}"
                    : value.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase)
                    ? $"{field} {op} ({value})"
                    : $"{field} {op} ({string.Join(", ", Parts(value).Select(Value))})";
            case "BETWEEN":
            case "NOT BETWEEN":
                var at = Between(value);
                // Without a splitting AND the two bounds are read as a comma list, so "1, 10" and
                // "1 AND 10" both give BETWEEN 1 AND 10; a missing bound becomes ''.
                var parts = at is { } bounds ? [value[..bounds.At], value[(bounds.At + bounds.Length)..]] : Parts(value);
                return $"{field} {op} {Value(parts.ElementAtOrDefault(0) ?? "")} AND {Value(parts.ElementAtOrDefault(1) ?? "")}";
            case "LIKE":
            case "NOT LIKE":
                return $"{field} {op} {Value(value, text: true)}";
            case "JSON CONTAINS":
                return $"JSON_CONTAINS({AsJson(field)}, {Document(value)})";
            case "HAS PATH":
                // HAS PATH with no path checks the root path $.
                var paths = Parts(value) is { Count: > 0 } listed ? listed : ["$"];
                return $"JSON_CONTAINS_PATH({AsJson(field)}, 'one', {string.Join(", ", paths.Select(Path))})";
            case "MEMBER OF":
                return Value(value) + " MEMBER OF(" + AsJson(field) + ")";
        }

        return $"{field} {(op.Length > 0 ? op : "=")} {Value(value)}";
    }

    /// <summary>
    /// An AND that may stand between a BETWEEN's two bounds.
    /// </summary>
    [GeneratedRegex(@"\s+AND\s+", RegexOptions.IgnoreCase)]
    private static partial Regex AndWord();

    /// <summary>
    /// A field read as text at a JSON path (a->>'$.b') turned into its JSON form (a->'$.b') for the JSON
    /// functions; any other field as it is.
    /// </summary>
    public static string AsJson(string field)
    {
        var match = TextAtPath().Match(field);
        // MySQL's ->> unquotes the value to text, while the JSON functions need the JSON value
        // that -> gives.
        return match is { Success: true } ? match.Groups[1].Value + "->" + match.Groups[2].Value : field;
    }

    /// <summary>
    /// The path literal must end the field, and it may hold doubled quotes or backslash escapes.
    /// </summary>
    [GeneratedRegex(@"^(.+?)->>('(?:[^'\\]|''|\\.)*')$", RegexOptions.Singleline)]
    private static partial Regex TextAtPath();

    /// <summary>
    /// The candidate of a JSON_CONTAINS: a field, parameter or quoted value as typed, JSON text as a
    /// string literal and anything else as a JSON string's literal.
    /// </summary>
    private string Document(string typed)
    {
        var document = typed.Trim();
        // A field, parameter or quoted value passes Value unchanged and is kept as typed; numbers
        // and true, false and null also pass Value unchanged, but they are JSON text, so they go
        // on to be parsed and quoted as JSON instead.
        bool Verbatim() => document.Length > 0 && Value(document) == document && !decimal.TryParse(document, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
            && document.ToUpperInvariant() is not ("TRUE" or "FALSE" or "NULL");
        if (Verbatim())
        {
            return document;
        }

        try
        {
            using JsonDocument parsed = JsonDocument.Parse(document);
            return _dialect.Literal(document);
        }
        catch (JsonException)
        {
            return _dialect.Literal(JsonSerializer.Serialize(document));
        }
    }

    /// <summary>
    /// A JSON path as a literal, kept as typed when it is quoted already.
    /// </summary>
    private string Path(string typed)
    {
        var path = typed.Trim();
        // A path already in quotes is trusted as typed; any other path is normalized by
        // JsonPaths.Normal and then quoted.
        return path.Length > 1 && path[0] == '\'' && path[^1] == '\'' ? path : _dialect.Literal(JsonPaths.Normal(path));
    }

    /// <summary>
    /// The position and the length of the AND between a BETWEEN's bounds, none inside brackets or strings counting.
    /// </summary>
    private static (int At, int Length)? Between(string value)
    {
        foreach (Match match in AndWord().Matches(value))
        {
            var depth = 0;
            var quoted = false;
            foreach (var character in value.AsSpan(0, match.Index))
            {
                // A quote toggles the quoted state, so a doubled quote '' inside a string toggles
                // it twice and leaves it unchanged.
                quoted ^= character == '\'';
                if (!quoted)
                {
                    depth += character == '(' ? 1 : character == ')' ? -1 : 0;
                }
            }

            // Only an AND outside strings and brackets splits the bounds, so "a AND b" inside a
            // call or string stays in one bound, and the first such AND is the one used.
            if (!quoted && depth == 0)
            {
                return (match.Index, match.Length);
            }
        }

        return null;
    }

    /// <summary>
    /// A WHERE value's comma-separated elements, the commas inside strings or brackets kept.
    /// </summary>
    private static List<string> Parts(string list)
    {
        List<string> parts = [];
        var at = 0;
        var depth = 0;
        var quoted = false;
        for (var position = 0; position < list.Length; position++)
        {
            var character = list[position];
            if (character == '\'')
            {
                quoted = !quoted;
            }
            else if (!quoted && character == '(')
            {
                depth++;
            }
            else if (!quoted && character == ')')
            {
                depth--;
            }
            else if (!quoted && depth == 0 && character == ',')
            {
                parts.Add(list[at..position].Trim());
                at = position + 1;
            }
        }

        parts.Add(list[at..].Trim());
        return parts.Where(part => part.Length > 0).ToList();
    }

    /// <summary>
    /// A comparison operand or a LIKE pattern as typed: a quoted string, a parameter marker or a known
    /// field taken verbatim, outside LIKE a number, keyword or call too, anything else quoted as a string.
    /// </summary>
    public string Value(string typed) => Value(typed, text: false);

    private string Value(string typed, bool text)
    {
        var value = typed.Trim();
        // An empty value compares against the empty string.
        if (value.Length == 0)
        {
            return "''";
        }

        if (value.Length > 1 && value[^1] == '\'')
        {
            // A prefixed literal such as N'x', E'x' or X'ff' counts as quoted and is kept as
            // typed.
            if (value[0] == '\'' || (value.Length > 2 && value[1] == '\'' && value[0] is 'E' or 'N' or 'X' or 'e' or 'n' or 'x'))
            {
                return value;
            }
        }

        // A parameter marker (?, :name, $1, @name) given as the condition's own operand.
        if (value[0] is '?' or ':' or '$' or '@')
        {
            return value;
        }

        // A value naming one of the offered fields, compared without regard to case, is a column
        // reference and goes unquoted.
        if (Fields.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            return value;
        }

        // LIKE patterns skip this step, so a pattern such as 100 or f(x) is quoted as a string; in
        // other conditions numbers, these keywords and anything ending in a bracketed call are
        // kept as typed.
        if (!text && (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
            || value.ToUpperInvariant() is "NULL" or "TRUE" or "FALSE" or "CURRENT_DATE" or "CURRENT_TIME" or "CURRENT_TIMESTAMP"
            || (value.EndsWith(')') && value.Contains('('))))
        {
            return value;
        }

        return _dialect.Literal(value);
    }

    /// <summary>
    /// The row limit and offset: SQL Server's OFFSET FETCH when an offset is given, elsewhere LIMIT and OFFSET.
    /// </summary>
    private string Rows(bool ordered)
    {
        // A negative Offset counts as none.
        var offset = Math.Max(0L, Offset);
        if (Limit is null && offset == 0)
        {
            return "";
        }

        // A limit without an offset was already written as TOP by Sql, so SQL Server adds nothing
        // here in that case.
        if (Kind == DatabaseKind.SqlServer)
        {
            // SQL Server's OFFSET needs an ORDER BY, so an unordered statement gets ORDER BY
            // (SELECT NULL), which keeps whatever order the server returns.
            return offset == 0
                ? ""
                : $"{(ordered ? "" : "\nORDER BY\n  (SELECT NULL)")}\nOFFSET {offset} ROWS{(Limit is { } fetched ? $" FETCH NEXT {fetched} ROWS ONLY" : "")}";
        }

        // An offset without a limit still needs a LIMIT before it in these dialects, so the
        // dialect's word for no limit stands in, and a limit of 5 with an offset of 10 gives
        // "LIMIT 5 OFFSET 10".
        var limit = Limit?.ToString(CultureInfo.InvariantCulture) ?? Kind switch
        {
            DatabaseKind.MySql => "18446744073709551615", // MySQL's way to write no limit before an OFFSET
            DatabaseKind.Sqlite => "-1",                  // SQLite's way to write no limit
            _ => "ALL",
        };
        return $"\nLIMIT {limit}{(offset > 0 ? $" OFFSET {offset}" : "")}";
    }
}
