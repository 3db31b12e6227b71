namespace Remote.App;

/// <summary>
/// Tree-node payload for scripting database objects.
/// </summary>
/// <param name="View">The database view.</param>
/// <param name="Database">The database name.</param>
/// <param name="Name">The object name.</param>
/// <param name="Table">Owner table name.</param>
internal sealed record ScriptNode(DatabaseView View, string Database, string Name, string Table = "");
