namespace Remote.Terminal;

/// <summary>A cell's attributes, one bit each.</summary>
[Flags]
public enum CellFlags : ushort
{
    None = 0,
    Bold = 1 << 0,
    Faint = 1 << 1,
    Italic = 1 << 2,
    Underline = 1 << 3,
    DoubleUnderline = 1 << 4,
    Blink = 1 << 5,
    Inverse = 1 << 6,
    Hidden = 1 << 7,
    Strikethrough = 1 << 8,
    Overline = 1 << 9,
    /// <summary>The left half of a character two columns wide.</summary>
    Wide = 1 << 10,
    /// <summary>The right half of a wide character; its rune is not drawn.</summary>
    WideTail = 1 << 11,
}
