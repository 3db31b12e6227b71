namespace Remote.Link.Codecs;

/// <summary>Where a moved region's pixels were, and where they are now — so a tile whose only change is that it
/// slid elsewhere, a scroll, or a window dragged across the desktop, is carried by a copy rather than sent again.</summary>
public readonly record struct MoveRect(int SourceX, int SourceY, int X, int Y, int Width, int Height);
