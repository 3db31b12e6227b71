/*
 * Immutable settings for a copy, each with a default.
 */
namespace Remote.Database;

/// <summary>
/// By default WhenThere is Stop, and rows and indexes are included.
/// </summary>
public sealed record CopyOptions(WhenThere WhenThere = WhenThere.Stop, bool Rows = true, bool Indexes = true);
