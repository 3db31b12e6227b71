/*
 * Turns characters and key codes into 32-bit key values. The constants name the non-printing keys,
 * FromChar handles text and FromVirtualKey handles key codes with an extended flag. FromChar
 * returns 0 when it has no mapping, while FromVirtualKey returns null, so callers must test the
 * two results differently.
 */
namespace Remote.Vnc;

public static class VncKeys
{
    public const uint BackSpace = 0xFF08u;

    public const uint Tab = 0xFF09u;

    public const uint Return = 0xFF0Du;

    public const uint Pause = 0xFF13u;

    public const uint ScrollLock = 0xFF14u;

    public const uint SysReq = 0xFF15u;

    public const uint Escape = 0xFF1Bu;

    public const uint Home = 0xFF50u;

    public const uint Left = 0xFF51u;

    public const uint Up = 0xFF52u;

    public const uint Right = 0xFF53u;

    public const uint Down = 0xFF54u;

    public const uint PageUp = 0xFF55u;

    public const uint PageDown = 0xFF56u;

    public const uint End = 0xFF57u;

    public const uint Select = 0xFF60u;

    public const uint Print = 0xFF61u;

    public const uint Execute = 0xFF62u;

    public const uint Insert = 0xFF63u;

    public const uint Menu = 0xFF67u;

    public const uint Help = 0xFF6Au;

    public const uint Break = 0xFF6Bu;

    public const uint NumLock = 0xFF7Fu;

    public const uint KeypadEnter = 0xFF8Du;

    public const uint KeypadMultiply = 0xFFAAu;

    public const uint KeypadAdd = 0xFFABu;

    public const uint KeypadSeparator = 0xFFACu;

    public const uint KeypadSubtract = 0xFFADu;

    public const uint KeypadDecimal = 0xFFAEu;

    public const uint KeypadDivide = 0xFFAFu;

    /// <summary>
    /// Keypad digits have no separate constants; FromVirtualKey adds 0 to 9 to this base for codes
    /// 96 to 105.
    /// </summary>
    public const uint Keypad0 = 0xFFB0u;

    /// <summary>
    /// FromVirtualKey derives F2 onward by adding an offset to F1, so codes 112 to 135 yield 0xFFBE
    /// to 0xFFD5.
    /// </summary>
    public const uint F1 = 0xFFBEu;

    public const uint ShiftL = 0xFFE1u;

    public const uint ShiftR = 0xFFE2u;

    public const uint ControlL = 0xFFE3u;

    public const uint ControlR = 0xFFE4u;

    public const uint CapsLock = 0xFFE5u;

    public const uint AltL = 0xFFE9u;

    public const uint AltR = 0xFFEAu;

    public const uint SuperL = 0xFFEBu;

    public const uint SuperR = 0xFFECu;

    /// <summary>
    /// Delete is 0xFFFF, the same value FromChar returns for code point 127.
    /// </summary>
    public const uint Delete = 0xFFFFu;

    /// <summary>
    /// Widens the UTF-16 unit to an int, so a lone surrogate half falls into the excluded surrogate
    /// range and yields 0.
    /// </summary>
    public static uint FromChar(char c) => FromChar((int)c);

    /// <summary>
    /// Arms are tried top to bottom, and 8, 9, 10, 13 and 27 sit before the 1–26 range, so Tab (9)
    /// gives 0xFF09 rather than 0x60 + 9 = 0x69. Both 10 and 13 give Return. The remaining codes
    /// 1–26 map to 0x60 plus the code, so 3 gives 0x63, and 28–31 add 0x40, so 28 gives 0x5C. Code
    /// points from 0x100 up, outside the surrogate range, get 0x1000000 added, so 0x100 gives
    /// 0x1000100. Zero, negatives, 0x80–0x9F and surrogates give 0.
    /// </summary>
    public static uint FromChar(int codePoint) => codePoint switch
    {
        8                     => 0xFF08u,
        9                     => 0xFF09u,
        10 or 13              => 0xFF0Du,
        27                    => 0xFF1Bu,
        127                   => 0xFFFFu,
        >= 0x20 and <= 0x7E   => (uint)codePoint,
        >= 0xA0 and <= 0xFF   => (uint)codePoint,
        >= 1 and <= 26        => 0x60u + uint.CreateTruncating(codePoint),
        >= 28 and <= 31       => (uint)(codePoint + 0x40),
        >= 0x100 and <= 0x10FFFF when codePoint is not (>= 0xD800 and <= 0xDFFF) => 0x1000000u + (uint)codePoint,
        _                     => 0u
    };

    /// <summary>
    /// Only 13, 17 and 18 use the extended flag, to choose the keypad or right-hand variant. Both
    /// 16 and 160 give ShiftL, and both 42 and 44 give Print. The ranged arms step from a base, so
    /// 100 gives Keypad0 + 4 = 0xFFB4 and 123 gives F1 + 11 = 0xFFC9. Any code not listed returns
    /// null.
    /// </summary>
    public static uint? FromVirtualKey(int windowsVirtualKeyCode, bool extended) => windowsVirtualKeyCode switch
    {
        3                            => Break,
        8                            => BackSpace,
        9                            => Tab,
        12                           => 0xFF0Bu,
        13                           => extended ? KeypadEnter : Return,
        16                           => ShiftL,
        17                           => extended ? ControlR : ControlL,
        18                           => extended ? AltR : AltL,
        19                           => Pause,
        20                           => CapsLock,
        27                           => Escape,
        33                           => PageUp,
        34                           => PageDown,
        35                           => End,
        36                           => Home,
        37                           => Left,
        38                           => Up,
        39                           => Right,
        40                           => Down,
        41                           => Select,
        42                           => Print,
        43                           => Execute,
        44                           => Print,
        45                           => Insert,
        46                           => Delete,
        47                           => Help,
        >= 96 and <= 105             => Keypad0 + ((uint)windowsVirtualKeyCode - 96u),
        106                          => KeypadMultiply,
        107                          => KeypadAdd,
        108                          => KeypadSeparator,
        109                          => KeypadSubtract,
        110                          => KeypadDecimal,
        111                          => KeypadDivide,
        >= 112 and <= 135            => F1 + ((uint)windowsVirtualKeyCode - 112u),
        144                          => NumLock,
        145                          => ScrollLock,
        160                          => ShiftL,
        161                          => ShiftR,
        162                          => ControlL,
        163                          => ControlR,
        164                          => AltL,
        165                          => AltR,
        91                           => SuperL,
        92                           => SuperR,
        93                           => Menu,
        _                            => null
    };
}
