namespace Reg.Searching;

// What was found: the key, the kind of match, and the value's name, type and data where there is one.
// Key paths are short (HKCU\...).

public sealed record SearchHit(RegPath Key, HitKind Kind, string? ValueName, RegType? Type, string? Data);
