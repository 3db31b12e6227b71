namespace Remote.Vnc;

/// <summary>
/// The mouse pointer the server wants drawn: row-major pixels, 0xFFRRGGBB where it shows and 0 where it
/// is transparent, and the spot within it that points.
/// </summary>
public sealed record VncCursor(int Width, int Height, int HotspotX, int HotspotY, int[] Pixels);
