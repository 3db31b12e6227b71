/*
 * Plain mutable holders that describe a query: tables with an alias and columns, joins pairing one
 * table's column with another's, output columns, filter conditions and sort fields; none of them
 * checks or builds anything itself.
 */
namespace Remote.Database;

public sealed class QueryTable(TablePath path, string alias, IReadOnlyList<string> columns)
{
    public TablePath Path { get; } = path;

    /// <summary>
    /// Path and Columns are fixed at construction, but Alias can be changed afterwards.
    /// </summary>
    public string Alias { get; set; } = alias;

    public IReadOnlyList<string> Columns { get; } = columns;

    /// <summary>
    /// The hierarchy of each json column opened here.
    /// </summary>
    public Dictionary<string, IReadOnlyList<string>> Json { get; } = new(StringComparer.Ordinal);
}

public sealed class QueryJoin(QueryTable left, string leftColumn, QueryTable right, string rightColumn)
{
    public QueryTable Left { get; } = left;

    public string LeftColumn { get; } = leftColumn;

    public QueryTable Right { get; } = right;

    public string RightColumn { get; } = rightColumn;

    /// <summary>
    /// The constructor does not set Kind, so it keeps JoinKind's default until assigned.
    /// </summary>
    public JoinKind Kind { get; set; }
}

public sealed class QueryColumn
{
    public string Expression { get; set; } = "";

    public string Aggregate { get; set; } = "";

    public string Alias { get; set; } = "";
}

public sealed class QueryCondition
{
    public bool Or { get; set; }

    public string Field { get; set; } = "";

    /// <summary>
    /// Operator starts as "=", while the other strings start empty, never null.
    /// </summary>
    public string Operator { get; set; } = "=";

    public string Value { get; set; } = "";
}

public sealed class QueryOrder
{
    public string Field { get; set; } = "";

    public bool Descending { get; set; }
}
