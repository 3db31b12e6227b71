/*
 * Holds how many rows a table copy wrote, plus notes on what the target could not keep as it was.
 */
namespace Remote.Database;

public sealed record CopyResult(long Rows, IReadOnlyList<string> Notes);
