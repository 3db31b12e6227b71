using Wcwidth;

namespace Remote.Terminal;

/// <summary>How many columns a code point takes on the screen.</summary>
internal static class UnicodeWidth
{
    /// <summary>
    /// 0 for a combining mark, 2 for a wide (East Asian, emoji) character, else 1; a control or
    /// unassigned code point (-1 to Wcwidth) still takes a column when printed.
    /// </summary>
    public static int Of(int codePoint) => UnicodeCalculator.GetWidth(codePoint) is var width and >= 0 ? width : 1;
}
