using System.Collections.Generic;
namespace Remote.Database;

/// <summary>One secondary index or unique constraint.</summary>
public sealed record DesignIndex
{
	/// <summary>Initialize a empty index; <see cref="Name"/> is mandatory at use time.</summary>
	public DesignIndex()
	{
		// Was stays null, so a fresh index counts as new rather than renamed.
		Name = "";
		// With no columns, a fresh index is neither composite nor usable until columns are set.
		Columns = System.Array.Empty<string>();
	}

	/// <summary>Index name.</summary>
	public string Name { get; init; }

	/// <summary>Prior name on rename, or <c>null</c>.</summary>
	public string Was { get; init; }

	/// <summary>Indexed columns, in order; for a composite, more than one.</summary>
	public IReadOnlyList<string> Columns { get; init; }

	/// <summary>True = unique.</summary>
	public bool Unique { get; init; }

	/// <summary>True = declared as a constraint.</summary>
	public bool Constraint { get; init; }
}
