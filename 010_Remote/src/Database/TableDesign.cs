using System.Collections.Generic;
namespace Remote.Database;

/// <summary>
/// Everything needed to create or alter one table, before any SQL has been written: its columns,
/// its primary key, its indexes, its foreign keys, the comment, the storage engine, its trigger
/// statements and any extra table-level clauses.
/// Immutable once built; changes done through <c>with</c>.
/// </summary>
public sealed record TableDesign
{
	/// <summary>Initialize a empty design; <see cref="Name"/> is mandatory at use time.</summary>
	public TableDesign()
	{
		// Start every string as empty rather than null so callers can read it without a null
		// check. PrimaryKeyName is left unset here, so it stays null.
		Name = "";
		// Array.Empty returns one shared instance per element type. Every fresh design therefore
		// holds the same empty array, which is harmless because nothing writes through
		// IReadOnlyList.
		Columns = System.Array.Empty<DesignColumn>();
		// Empty means the table has no primary key, so a new design declares none until a caller
		// supplies columns.
		PrimaryKey = System.Array.Empty<string>();
		Indexes = System.Array.Empty<DesignIndex>();
		ForeignKeys = System.Array.Empty<DesignForeignKey>();
		Comment = "";
		// Empty engine means no storage engine hint is given.
		Engine = "";
		Triggers = System.Array.Empty<string>();
		// Unsaid starts empty, so a design built from scratch carries no verbatim extra clauses.
		Unsaid = System.Array.Empty<string>();
	}

	/// <summary>Table name.</summary>
	public string Name { get; init; }

	/// <summary>Columns in declaration order.</summary>
	public IReadOnlyList<DesignColumn> Columns { get; init; }

	/// <summary>Primary key column names, in order (empty = no primary key).</summary>
	public IReadOnlyList<string> PrimaryKey { get; init; }

	/// <summary>Primary key constraint name; optional.</summary>
	public string PrimaryKeyName { get; init; }

	/// <summary>Secondary indexes.</summary>
	public IReadOnlyList<DesignIndex> Indexes { get; init; }

	/// <summary>Foreign keys.</summary>
	public IReadOnlyList<DesignForeignKey> ForeignKeys { get; init; }

	/// <summary>Table comment; empty string defaults.</summary>
	public string Comment { get; init; }

	/// <summary>Storage engine hint (e.g. <c>"InnoDB"</c>, <c>"MyISAM"</c>).</summary>
	public string Engine { get; init; }

	/// <summary>Verbatim <c>CREATE TRIGGER ...</c> statements.</summary>
	public IReadOnlyList<string> Triggers { get; init; }

	/// <summary>Table-level clauses the model does not own, kept verbatim.</summary>
	public IReadOnlyList<string> Unsaid { get; init; }
}
