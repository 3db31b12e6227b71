/*
 * Immutable records describe database tables: a dotted path, whether an entry is a view, and each
 * table's columns, primary key column names and indexes. A column carries its type details plus a
 * default given as a number, text or current-time flag.
 */
namespace Remote.Database;

public sealed record TablePath(
    string Database,
    string Schema,
    string Name
)
{
    /// <summary>
    /// Empty parts are dropped before joining, so ("", "dbo", "users") prints as dbo.users rather
    /// than .dbo.users.
    /// </summary>
    public override string ToString()
        => string.Join(".", new[] { Database, Schema, Name }
                .Where(part => part.Length > 0));
}

public sealed record TableEntry(
    TablePath Path,
    bool IsView
);

public sealed record ColumnDefault(
    string? Number = null,
    string? Text = null,
    bool Now = false
);

public sealed record ColumnDefinition
{
    public required string Name
    {
        get;
        init;
    }

    public string NativeType
    {
        get;
        init;
    } = "";

    public ColumnKind Kind
    {
        get;
        init;
    }

    public int Length
    {
        get;
        init;
    }

    public int Precision
    {
        get;
        init;
    }

    public int Scale
    {
        get;
        init;
    }

    public bool Unsigned
    {
        get;
        init;
    } = false;

    /// <summary>
    /// New columns allow nulls unless an initializer sets this to false, while Unsigned and
    /// AutoIncrement start as false.
    /// </summary>
    public bool Nullable
    {
        get;
        init;
    } = true;

    public bool AutoIncrement
    {
        get;
        init;
    } = false;

    public ColumnDefault Default
    {
        get;
        init;
    }
}

public sealed record IndexDefinition(
    string Name,
    bool Unique,
    IReadOnlyList<string> Columns
);

public sealed record TableDefinition(
    IReadOnlyList<ColumnDefinition> Columns,
    IReadOnlyList<string> PrimaryKey,
    IReadOnlyList<IndexDefinition> Indexes
);
