namespace Remote.App;

using Remote.Database;

/// <summary>A column of a table in the schema.</summary>
internal sealed record SchemaField(SchemaTable Table, string Column);
