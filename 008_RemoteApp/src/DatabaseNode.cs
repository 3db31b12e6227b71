using Remote.Database;

namespace Remote.App;

/// <summary>
/// Tree-node payload for a database, a schema in it, or a table or view: a database's own node has
/// no schema and no table, a schema's no table.
/// </summary>
/// <param name="View">The database view.</param>
/// <param name="Database">The database name.</param>
/// <param name="Schema">The schema name, "" where there is none.</param>
/// <param name="Table">The table or view name; null for a database or a schema.</param>
/// <param name="IsView">Whether the table is a view.</param>
internal sealed record DatabaseNode(DatabaseView View, string Database, string Schema, string? Table, bool IsView = false)
{
    /// <summary>Where the table is.</summary>
    public TablePath Path => new(Database, Schema, Table ?? "");
}

/// <summary>Tree-node payload for one group of a database's objects: its tables, views, functions or scripts.</summary>
internal sealed record GroupNode(DatabaseView View, string Database, ObjectGroup Group);

/// <summary>Tree-node payload for a function or a procedure.</summary>
internal sealed record RoutineNode(DatabaseView View, RoutineEntry Routine);
