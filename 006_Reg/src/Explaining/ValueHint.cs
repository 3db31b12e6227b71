using System.Collections.Generic;

namespace Reg.Explaining;

/// <summary>A gloss for the values of a known key or value name, starting with Name and About then
/// mapping a value to its meaning, whether multiple flags may combine, and whether the listed
/// meanings are minimums.</summary>
public sealed record ValueHint(
    string Name,
    string About,
    IReadOnlyList<(ulong Value, string Meaning)> Meanings,
    bool Flags = false,
    bool AtLeast = false);
