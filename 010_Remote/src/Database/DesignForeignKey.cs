using System.Collections.Generic;
namespace Remote.Database;

/// <summary>One foreign key.</summary>
public sealed record DesignForeignKey
{
	/// <summary>Initialize a empty foreign key.</summary>
	public DesignForeignKey()
	{
		// Was stays null, which marks the key as new rather than renamed.
		Name = "";
		// Columns and RefColumns both start empty, so their lengths match, as the index pairing
		// requires.
		Columns = System.Array.Empty<string>();
		Schema = "";
		Table = "";
		RefColumns = System.Array.Empty<string>();
		// Empty referential actions mean the default behaviour.
		OnDelete = "";
		OnUpdate = "";
	}

	/// <summary>Constraint name.</summary>
	public string Name { get; init; }

	/// <summary>Prior name on rename, or <c>null</c>.</summary>
	public string Was { get; init; }

	/// <summary>Local column names, in order.</summary>
	public IReadOnlyList<string> Columns { get; init; }

	/// <summary>Referenced schema/database name.</summary>
	public string Schema { get; init; }

	/// <summary>Referenced table name.</summary>
	public string Table { get; init; }

	/// <summary>Referenced column names; pairs by index with <see cref="Columns" />.</summary>
	public IReadOnlyList<string> RefColumns { get; init; }

	/// <summary>Referential action for DELETE; empty = default.</summary>
	public string OnDelete { get; init; }

	/// <summary>Referential action for UPDATE; empty = default.</summary>
	public string OnUpdate { get; init; }
}
