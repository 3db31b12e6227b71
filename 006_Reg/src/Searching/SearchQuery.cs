namespace Reg.Searching;

// What to look for and where to look for it.

public sealed record SearchQuery
{
    public required string Text { get; init; }
    public bool KeyNames { get; init; } = true;
    public bool ValueNames { get; init; } = true;
    public bool Data { get; init; } = true;
    public bool MatchCase { get; init; }
    public bool Whole { get; init; }
    public bool Regex { get; init; }
    /// <summary>
    /// Empty means no restriction by key is given; each flag chooses which of names and data are
    /// compared.
    /// </summary>
    public IReadOnlyList<RegPath> Under { get; init; } = [];
}
