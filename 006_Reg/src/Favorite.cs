namespace Reg;

/// <summary>A path saved in the favorites, kept under its own name.</summary>
public sealed record Favorite(string Name, string Path);
