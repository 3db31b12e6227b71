/*
 * Carries a copy's current stage, the rows written so far and the expected total, which is zero
 * when rows are not copied.
 */
namespace Remote.Database;

public sealed record CopyProgress(string Doing, long Rows, long Total);
