using System.Collections.Generic;

namespace Reg.Explaining;

/// <summary>A well-known registry key, with the hints of what its values mean and its pattern
/// split into path segments.</summary>
public sealed record KnownKey(
    string Pattern,
    string Title,
    string About,
    IReadOnlyList<ValueHint> Values) {

    /// <summary>
    /// Computed once at construction from Pattern; splitting on backslash yields one entry per path
    /// segment.
    /// </summary>
    internal string[] Parts { get; } = Pattern.Split('\\');
}
