namespace Remote.Database;


/// <summary>
/// Detailed metadata for a single table or view.
/// </summary>
/// <param name="Path"> Dotted path to the table. </param>
/// <param name="IsView"> True when the path refers to a view. </param>
public sealed record TableDetail(TablePath Path, bool IsView)
{
    /// <summary>
    /// Approximate row count, null when unknown.
    /// </summary>
    public long? Rows { get; init; }

    /// <summary>
    /// On-disk size in bytes, null when unknown.
    /// </summary>
    public long? Bytes { get; init; }

    /// <summary>
    /// Last-modified timestamp, null when unavailable.
    /// </summary>
    public DateTime? Modified { get; init; }

    /// <summary>
    /// Storage engine name.
    /// </summary>
    public string? Engine { get; init; }

    /// <summary>
    /// Current autoincrement counter, if any.
    /// </summary>
    public long? AutoIncrement { get; init; }

    /// <summary>
    /// Free-text comment attached to the table.
    /// </summary>
    public string? Comment { get; init; }
}
