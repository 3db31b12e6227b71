namespace Remote.Database;


/// <summary>
/// One stored routine (procedure or function) row.
/// </summary>
/// <param name="Path"> Dotted path to the routine. </param>
/// <param name="IsProcedure"> True for procedures, false for functions. </param>
/// <param name="Id"> Provider-side routine identifier. </param>
/// <param name="Modified"> Last-modified timestamp, null when unavailable. </param>
public sealed record RoutineEntry(TablePath Path, bool IsProcedure, string Id, DateTime? Modified);
