/*
 * Turns terminal colours into 0xRRGGBB integers for drawing, and keeps a fixed list of built-in
 * schemes. A cell colour goes through Resolve, which picks the palette default, the sixteen-entry
 * ANSI table, the 6x6x6 cube or the grey ramp, or passes RGB through unchanged. ByName finds a
 * built-in scheme by name, and Clone gives an independent copy that can then be edited.
 */
namespace Remote.Terminal;

/// <summary>A colour scheme: the terminal's own background and defaults, and the sixteen ANSI colours.</summary>
public sealed class TerminalPalette
{
    public const string DefaultDarkName = "Welradex Dark";
    public const string DefaultLightName = "Welradex Light";

    /// <summary>
    /// Throws unless exactly sixteen ANSI entries are given. The array is kept by reference, so
    /// later writes by the caller show up in Ansi.
    /// </summary>
    public TerminalPalette(string name, int foreground, int background, int cursor, int selectionBackground, int selectionForeground, int[] ansi)
    {
        if (ansi.Length != 16)
        {
            throw new ArgumentException("A palette has sixteen ANSI colors.", nameof(ansi));
        }

        Name = name;
        Foreground = foreground;
        Background = background;
        Cursor = cursor;
        SelectionBackground = selectionBackground;
        SelectionForeground = selectionForeground;
        Ansi = ansi;
    }

    public string Name { get; set; }

    /// <summary>Default foreground, as 0xRRGGBB.</summary>
    public int Foreground { get; set; }

    /// <summary>Default background, as 0xRRGGBB.</summary>
    public int Background { get; set; }

    /// <summary>The cursor colour, as 0xRRGGBB.</summary>
    public int Cursor { get; set; }

    public int SelectionBackground { get; set; }
    public int SelectionForeground { get; set; }

    /// <summary>The eight standard ANSI colours followed by their eight bright counterparts.</summary>
    public int[] Ansi { get; }

    /// <summary>Whether the background reads as dark, by rec.601 luma.</summary>
    public bool IsDark => Luminance(Background) < 128;

    /// <summary>
    /// The colour a cell wants, resolved against the palette: defaults to the foreground or
    /// background, indexed colours through the ansi table or the 6x6x6 cube, RGB as-is.
    /// </summary>
    public int Resolve(TerminalColor color, bool foreground)
    {
        // A default colour has no value of its own, so the foreground flag decides which palette
        // default stands in for it.
        if (color.IsDefault)
        {
            return foreground ? Foreground : Background;
        }

        return color.IsRgb ? color.Rgb : ResolveIndexed(color.Index);
    }

    public int ResolveIndexed(int index)
    {
        // Masking keeps any index inside 0..255 so the table lookups below cannot overrun; for
        // example 300 becomes 44.
        index &= 0xFF;
        if (index < 16)
        {
            return Ansi[index];
        }

        if (index < 232)
        {
            // Indices 16..231 form the 6x6x6 cube, with red the slowest digit. For example 196
            // gives 180, then 180/36=5 → 255, 180/6%6=0 → 0, 180%6=0 → 0, so the result is
            // 0xFF0000.
            index -= 16;
            return Levels[index / 36] << 16 | Levels[index / 6 % 6] << 8 | Levels[index % 6];
        }

        // Indices 232..255 are a 24-step grey ramp running from 8 to 238 in steps of ten. For
        // example 255 gives 8+23*10=238 on each channel.
        var gray = 8 + (index - 232) * 10;
        return gray << 16 | gray << 8 | gray;
    }

    /// <summary>
    /// The ANSI array is copied, so editing a clone's colours leaves the original and the built-ins
    /// untouched.
    /// </summary>
    public TerminalPalette Clone(string name = null)
        => new(name ?? Name, Foreground, Background, Cursor, SelectionBackground, SelectionForeground, (int[])Ansi.Clone());

    public override string ToString() => Name;

    /// <summary>
    /// The six channel intensities a cube coordinate 0..5 maps to.
    /// </summary>
    private static readonly int[] Levels = [0, 95, 135, 175, 215, 255];

    /// <summary>
    /// The weights add up to 1000, so the result stays within 0..255. For example 0x14161a gives
    /// (20*299+22*587+26*114)/1000 = 21858/1000 = 21, which is below 128, so it counts as dark.
    /// </summary>
    private static int Luminance(int rgb) => (((rgb >> 16) & 0xFF) * 299 + ((rgb >> 8) & 0xFF) * 587 + (rgb & 0xFF) * 114) / 1000;

    /// <summary>
    /// Order matters here: the first entry is the fallback that ByName returns.
    /// </summary>
    public static IReadOnlyList<TerminalPalette> BuiltIn { get; } =
    [
        new(DefaultDarkName,
            foreground: 0xd8dce2, background: 0x14161a, cursor: 0xe6e9ee, selectionBackground: 0x2f4f7a, selectionForeground: 0xffffff,
            ansi: [0x1d2026, 0xe0565b, 0x5dbb6a, 0xd9a94a, 0x4f8fe0, 0xb877db, 0x3fb8c4, 0xc4c9d1,
                   0x5b6270, 0xf2777a, 0x7ed68a, 0xf0c674, 0x76acf5, 0xd19af0, 0x66d4de, 0xf4f6f8]),
        new(DefaultLightName,
            foreground: 0x24292f, background: 0xfbfbfa, cursor: 0x24292f, selectionBackground: 0xb6d4fb, selectionForeground: 0x10141a,
            ansi: [0x24292f, 0xc4262e, 0x1f7f3b, 0x9a6700, 0x1f5fc4, 0x8a3fb5, 0x12788a, 0x6e7781,
                   0x57606a, 0xda3b41, 0x2a9d4b, 0xb7810b, 0x3878e0, 0xa557d0, 0x1c96ab, 0x8c959f]),

        new("Solarized Dark",
            foreground: 0x839496, background: 0x002b36, cursor: 0x93a1a1, selectionBackground: 0x073642, selectionForeground: 0x93a1a1,
            ansi: [0x073642, 0xdc322f, 0x859900, 0xb58900, 0x268bd2, 0xd33682, 0x2aa198, 0xeee8d5,
                   0x002b36, 0xcb4b16, 0x586e75, 0x657b83, 0x839496, 0x6c71c4, 0x93a1a1, 0xfdf6e3]),
        new("Solarized Light",
            foreground: 0x657b83, background: 0xfdf6e3, cursor: 0x586e75, selectionBackground: 0xeee8d5, selectionForeground: 0x586e75,
            ansi: [0x073642, 0xdc322f, 0x859900, 0xb58900, 0x268bd2, 0xd33682, 0x2aa198, 0xeee8d5,
                   0x002b36, 0xcb4b16, 0x586e75, 0x657b83, 0x839496, 0x6c71c4, 0x93a1a1, 0xfdf6e3]),

        new("One Dark",
            foreground: 0xabb2bf, background: 0x282c34, cursor: 0x528bff, selectionBackground: 0x3e4451, selectionForeground: 0xd7dae0,
            ansi: [0x282c34, 0xe06c75, 0x98c379, 0xe5c07b, 0x61afef, 0xc678dd, 0x56b6c2, 0xabb2bf,
                   0x5c6370, 0xe06c75, 0x98c379, 0xe5c07b, 0x61afef, 0xc678dd, 0x56b6c2, 0xffffff]),
        new("Green on Black",
            foreground: 0x33ff33, background: 0x000000, cursor: 0x33ff33, selectionBackground: 0x0b5f0b, selectionForeground: 0xccffcc,
            ansi: [0x000000, 0xaa0000, 0x00aa00, 0xaa5500, 0x0000aa, 0xaa00aa, 0x00aaaa, 0xaaaaaa,
                   0x555555, 0xff5555, 0x55ff55, 0xffff55, 0x5555ff, 0xff55ff, 0x55ffff, 0xffffff]),
        new("Classic (xterm)",
            foreground: 0xe5e5e5, background: 0x000000, cursor: 0xe5e5e5, selectionBackground: 0xb5d5ff, selectionForeground: 0x000000,
            ansi: [0x000000, 0xcd0000, 0x00cd00, 0xcdcd00, 0x0000ee, 0xcd00cd, 0x00cdcd, 0xe5e5e5,
                   0x7f7f7f, 0xff0000, 0x00ff00, 0xffff00, 0x5c5cff, 0xff00ff, 0x00ffff, 0xffffff]),
    ];

    /// <summary>
    /// Matching ignores case, and an unknown or null name falls back to the first built-in scheme
    /// instead of returning null.
    /// </summary>
    public static TerminalPalette ByName(string name) =>
        BuiltIn.FirstOrDefault(palette => string.Equals(palette.Name, name, StringComparison.OrdinalIgnoreCase)) ?? BuiltIn[0];
}
