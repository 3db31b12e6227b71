namespace Remote.Database;

/// <summary>
/// One column as the designer sees it. Changed through <c>with</c> only.
/// </summary>
public sealed record DesignColumn
{
	/// <summary>Initialize a empty column; <see cref="Name"/> is mandatory at use time.</summary>
	public DesignColumn()
	{
		// Only these four strings are given empty values. Was, Default and DefaultName stay null
		// on purpose, because null in Was marks a new column and null in Default means no default.
		Name = "";
		// An empty Type is never a usable type, so callers must set one before the column is used.
		Type = "";
		Comment = "";
		// Empty collation means the default, so a new column asks for no explicit collation.
		Collation = "";
	}

	/// <summary>Column name in the new design; the prior name is held in <see cref="Was"/>.</summary>
	public string Name { get; init; }

	/// <summary>Prior name, or <c>null</c> if the column did not exist before.</summary>
	public string Was { get; init; }

	/// <summary>Type token in the target provider's vocabulary (e.g. <c>VARCHAR</c>, <c>INT</c>, <c>TIMESTAMP</c>).</summary>
	public string Type { get; init; }

	/// <summary>Length / size (e.g. 255 for <c>VARCHAR(255)</c>); <c>null</c> = unspecified.</summary>
	public int? Length { get; init; }

	/// <summary>Scale (digits after the point) for numeric/decimal; <c>null</c> = unspecified.</summary>
	public int? Decimals { get; init; }

	/// <summary>True = NOT NULL.</summary>
	public bool NotNull { get; init; }

	/// <summary>Literal default expression (e.g. <c>CURRENT_TIMESTAMP</c>, <c>'pending'</c>); <c>null</c> = no default. Pass a prepared SQL fragment; do NOT interpolate untrusted text.</summary>
	public string Default { get; init; }

	/// <summary>True = auto-increment / serial.</summary>
	public bool AutoIncrement { get; init; }

	/// <summary>True = UNSIGNED modifier.</summary>
	public bool Unsigned { get; init; }

	/// <summary>Column comment; empty string defaults.</summary>
	public string Comment { get; init; }

	/// <summary>Stored-default name.</summary>
	public string DefaultName { get; init; }

	/// <summary>Explicit collation; empty string means the default.</summary>
	public string Collation { get; init; }
}
