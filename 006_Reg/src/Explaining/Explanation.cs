namespace Reg.Explaining;

/// <summary>
/// A description of one item: its title, what it is, what is inside, and rows of facts.
/// </summary>
public sealed class Explanation
{
    /// <summary>The description's title.</summary>
    public required string Title { get; init; }
    /// <summary>
    /// What the item is, always set.
    /// </summary>
    public required string About { get; init; }
    /// <summary>What is inside, when there is something to say.</summary>
    public string? Inside { get; init; }
    /// <summary>Name and value rows.</summary>
    public List<(string Name, string Value)> Facts { get; } = [];
    /// <summary>Id and name pairs that are known.</summary>
    public List<(string Id, string Name)> KnownValues { get; } = [];
}
