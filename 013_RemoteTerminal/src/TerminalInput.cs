namespace Remote.Terminal;

using System.Text;

/// <summary>Encodes user input into the byte sequences a VT/xterm receiver understands.</summary>
/// <remarks>
/// The receiver's modes decide the encoding and may change at any time, so the encoders that depend
/// on them take the emulator state rather than copying it. The arrow keys differ only in their final byte.
/// </remarks>
public static class TerminalInput
{
    private const byte Esc = 0x1B;
    private const string PasteStart = "\u001B[200~";
    private const string PasteEnd = "\u001B[201~";

    /// <summary>Encodes a named key together with its modifiers.</summary>
    /// <remarks>
    /// Modified cursor and function keys use the xterm parameterized form (<c>CSI 1 ; mod A</c>,
    /// <c>CSI 15 ; mod ~</c>, <c>CSI 1 ; mod P</c>), which receivers accept regardless of mode.
    /// Unmodified keys follow the application-cursor and keypad modes. Alt prefixes ESC, matching
    /// the convention terminal emulators use for meta keys.
    /// </remarks>
    public static byte[] EncodeKey(TerminalKey key, KeyModifiers modifiers, TerminalEmulator modes, bool backspaceSendsDelete = true)
    {
        // The modifier parameter is one more than the modifier bits, so Shift alone gives 2, Alt
        // 3, Ctrl 5 and Ctrl+Shift 6; only the low three bits of KeyModifiers take part.
        int modifier = 1 + ((int)modifiers & 0b111); // xterm's 1 + shift + alt*2 + ctrl*4.
        bool alt = (modifiers & KeyModifiers.Alt) != 0;
        bool ctrl = (modifiers & KeyModifiers.Control) != 0;
        bool shift = (modifiers & KeyModifiers.Shift) != 0;

        byte[] Cursor(char letter)
        {
            if (modifier > 1)
            {
                return Ascii($"\x1b[1;{modifier}{letter}");
            }

            // Unmodified arrows, Home and End send SS3 (ESC O) in application-cursor mode and CSI
            // (ESC [) otherwise; a modified key always takes the CSI 1;mod form above.
            return modes.ApplicationCursorKeys
                ? [Esc, (byte)'O', (byte)letter]
                : [Esc, (byte)'[', (byte)letter];
        }

        // Example: Delete with Ctrl gives modifier 5 and encodes as ESC [ 3 ; 5 ~, while a bare
        // Delete is ESC [ 3 ~.
        byte[] Tilde(int number) => modifier > 1
            ? Ascii($"\x1b[{number};{modifier}~")
            : Ascii($"\x1b[{number}~");

        byte[] Function(char letter) => modifier > 1
            ? Ascii($"\x1b[1;{modifier}{letter}")   // F1-F4 take the cursor form when modified.
            : [Esc, (byte)'O', (byte)letter];

        // In newline mode Enter sends CR LF. Alt adds only one ESC, in front of the CR.
        byte[] Enter() => modes.NewLineMode
            ? Prefixed(alt, (byte)'\r', (byte)'\n')
            : Prefixed(alt, (byte)'\r');

        byte[] Keypad(char application, char plain)
        {
            // Shift bypasses application keypad mode, so Shift with a keypad key sends the plain
            // character.
            if (modes.ApplicationKeypad && !shift)
            {
                return [Esc, (byte)'O', (byte)application];
            }

            // Keypad Enter without application mode goes through Enter, so it follows newline mode
            // the same way the main Enter key does.
            return plain == '\r' ? Enter() : Prefixed(alt, (byte)plain);
        }

        switch (key)
        {
            case TerminalKey.Up: return Cursor('A');
            case TerminalKey.Down: return Cursor('B');
            case TerminalKey.Right: return Cursor('C');
            case TerminalKey.Left: return Cursor('D');
            case TerminalKey.Home: return Cursor('H');
            case TerminalKey.End: return Cursor('F');
            case TerminalKey.Insert: return Tilde(2);
            case TerminalKey.Delete: return Tilde(3);
            case TerminalKey.PageUp: return Tilde(5);
            case TerminalKey.PageDown: return Tilde(6);
            // Ctrl flips the backspace byte. With the default, Backspace sends DEL (0x7F) and
            // Ctrl+Backspace sends BS (0x08); turning backspaceSendsDelete off swaps the two.
            case TerminalKey.Backspace: return Prefixed(alt, backspaceSendsDelete != ctrl ? (byte)0x7F : (byte)0x08);
            // Shift+Tab is the back-tab sequence CSI Z; it carries no modifier parameter.
            case TerminalKey.Tab: return shift ? Prefixed(alt, Esc, (byte)'[', (byte)'Z') : Prefixed(alt, (byte)'\t');
            case TerminalKey.Enter: return Enter();
            case TerminalKey.Escape: return Prefixed(alt, Esc);

            // F1-F4 are full finals (SS3 P/Q/R/S); F5-F20 are the CSI num~ family.
            case TerminalKey.F1: return Function('P');
            case TerminalKey.F2: return Function('Q');
            case TerminalKey.F3: return Function('R');
            case TerminalKey.F4: return Function('S');
            case TerminalKey.F5: return Tilde(15);
            case TerminalKey.F6: return Tilde(17);
            case TerminalKey.F7: return Tilde(18);
            case TerminalKey.F8: return Tilde(19);
            case TerminalKey.F9: return Tilde(20);
            case TerminalKey.F10: return Tilde(21);
            case TerminalKey.F11: return Tilde(23);
            case TerminalKey.F12: return Tilde(24);
            case TerminalKey.F13: return Tilde(25);
            case TerminalKey.F14: return Tilde(26);
            case TerminalKey.F15: return Tilde(28);
            case TerminalKey.F16: return Tilde(29);
            case TerminalKey.F17: return Tilde(31);
            case TerminalKey.F18: return Tilde(32);
            case TerminalKey.F19: return Tilde(33);
            case TerminalKey.F20: return Tilde(34);

            // Application-keypad mode sends SS3 numeric finals ("0".."9" map to p-y) so the
            // remote application can bind them separately from their main-keyboard counterparts.
            case TerminalKey.KeypadEnter: return Keypad('M', '\r');
            case TerminalKey.KeypadMultiply: return Keypad('j', '*');
            case TerminalKey.KeypadAdd: return Keypad('k', '+');
            case TerminalKey.KeypadSubtract: return Keypad('m', '-');
            case TerminalKey.KeypadDecimal: return Keypad('n', '.');
            case TerminalKey.KeypadDivide: return Keypad('o', '/');
            // This range pattern relies on Keypad0 through Keypad9 being consecutive enum values;
            // reordering the enum would break the digit arithmetic.
            case >= TerminalKey.Keypad0 and <= TerminalKey.Keypad9:
                var digit = key - TerminalKey.Keypad0;
                // Example: Keypad7 gives digit 7, which is SS3 'w' in application mode and '7'
                // otherwise.
                return Keypad((char)('p' + digit), (char)('0' + digit));

            // A key with no encoding yields an empty array, not null, so callers can send the
            // result without checking.
            default: return [];
        }
    }

    /// <summary>Encodes printable text typed on the local keyboard.</summary>
    public static byte[] EncodeText(string text, KeyModifiers modifiers = KeyModifiers.None)
    {
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        // Control applies only to a single char; for longer text it is ignored and the text is
        // sent as UTF-8.
        byte[] encoded = (modifiers & KeyModifiers.Control) != 0 && text.Length == 1
            ? EncodeControl(text[0])
            : Encoding.UTF8.GetBytes(text);

        // Alt prefixes ESC to everything, including the control byte, so Alt+Ctrl+a gives ESC
        // 0x01.
        return (modifiers & KeyModifiers.Alt) != 0 ? Prefixed(escape: true, encoded) : encoded;
    }

    /// <summary>
    /// Maps a letter to its C0 control byte, the classic ASCII control keys.
    /// </summary>
    /// <remarks>Letters map by their case insensitive position; the punctuation follows xterm's usual bindings.</remarks>
    public static byte[] EncodeControl(char letter)
    {
        // Digits 2 to 8 copy xterm's Ctrl+digit shortcuts, so Ctrl+3 is ESC and Ctrl+8 is DEL.
        int value = letter switch
        {
            >= 'a' and <= 'z' => letter - 'a' + 1,
            >= 'A' and <= 'Z' => letter - 'A' + 1,
            '@' or ' ' or '2' => 0x00,
            '[' or '3' => 0x1B,
            '\\' or '4' => 0x1C,
            ']' or '5' => 0x1D,
            '^' or '6' => 0x1E,
            '_' or '-' or '/' or '7' => 0x1F,
            '?' or '8' => 0x7F,
            _ => -1,
        };

        // A character with no control mapping is sent unchanged as UTF-8.
        return value < 0 ? Encoding.UTF8.GetBytes(letter.ToString()) : [(byte)value];
    }

    /// <summary>Encodes clipboard text for pasting, honouring bracketed paste mode.</summary>
    /// <remarks>
    /// Under bracketed paste the text is wrapped in the markers so the receiver can tell a paste
    /// from typing; any end marker already inside the text is stripped first, because a pasted marker
    /// would otherwise terminate the paste early on the remote side.
    /// </remarks>
    public static byte[] EncodePaste(string text, TerminalEmulator modes)
    {
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        // Pasted line breaks travel as CR, the same as typed ones.
        text = text.Replace("\r\n", "\r").Replace('\n', '\r');
        // Without bracketed paste the normalised text goes out as plain keystrokes, and end
        // markers are left in place.
        if (!modes.BracketedPaste)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        // This runs in a loop because one removal can join the pieces on either side into a new
        // marker, as in "\e[20\e[201~1~".
        while (text.Contains(PasteEnd, StringComparison.Ordinal))
        {
            text = text.Replace(PasteEnd, "", StringComparison.Ordinal);
        }

        return Encoding.UTF8.GetBytes(PasteStart + text + PasteEnd);
    }

    /// <summary>Encodes a mouse event at a cell on the emulator's screen, or null when it is not reported.</summary>
    /// <remarks>
    /// Coordinates are zero based cells. X10 reports only presses; modes up to normal omit motion;
    /// the button-only mode omits hover motion; any-motion reports everything. The legacy byte
    /// encoding caps each coordinate at column 223, the most a single byte offset by 32 can hold.
    /// </remarks>
    public static byte[] EncodeMouse(MouseEventKind kind, int button, int column, int row, KeyModifiers modifiers, TerminalEmulator modes)
    {
        var tracking = modes.MouseTracking;
        // Negative cells are never reported; that covers a pointer above or left of the screen.
        if (tracking == MouseTracking.None || column < 0 || row < 0)
        {
            return null;
        }

        // Only buttons 0 to 2 count as held; any other value, such as a negative one, means no
        // button.
        bool button_down = button is >= 0 and <= 2;

        switch (kind)
        {
            case MouseEventKind.Move:
                if (tracking is MouseTracking.X10 or MouseTracking.Normal)
                {
                    return null; // No motion reporting.
                }
                if (tracking == MouseTracking.ButtonEvent && !button_down)
                {
                    return null; // Hover without a button.
                }
                break;

            case MouseEventKind.Release:
                if (tracking == MouseTracking.X10)
                {
                    return null; // X10 reports presses only.
                }
                if (!button_down)
                {
                    return null;
                }
                break;

            case MouseEventKind.WheelUp:
            case MouseEventKind.WheelDown:
                if (tracking == MouseTracking.X10)
                {
                    return null; // X10 reports presses only.
                }
                break;

            case MouseEventKind.Press:
                if (!button_down)
                {
                    return null; // Only the three standard buttons are reported.
                }
                break;
        }

        bool sgr = modes.MouseEncoding == MouseEncoding.Sgr;
        int code = kind switch
        {
            MouseEventKind.WheelUp => 64,
            MouseEventKind.WheelDown => 65,
            MouseEventKind.Release => sgr ? button : 3,
            MouseEventKind.Move => ((button_down ? button : 3) + 32),
            _ => button,
        };

        // X10 reports carry no modifiers, so the event bits stop at the button.
        if (tracking != MouseTracking.X10)
        {
            if ((modifiers & KeyModifiers.Shift) != 0)
            {
                code += 4;
            }
            if ((modifiers & KeyModifiers.Alt) != 0)
            {
                code += 8;
            }
            if ((modifiers & KeyModifiers.Control) != 0)
            {
                code += 16;
            }
        }

        if (sgr)
        {
            // SGR coordinates are decimal and one based, with no upper limit. Example: column 0,
            // row 4 gives ";1;5".
            return Ascii($"\x1b[<{code};{column + 1};{row + 1}{(kind == MouseEventKind.Release ? 'm' : 'M')}");
        }

        var cb = code + 32;
        var cx = column + 1 + 32;
        var cy = row + 1 + 32;

        if (modes.MouseEncoding == MouseEncoding.Utf8)
        {
            // The two-byte UTF-8 form carries values up to 2047, so cells whose offset value is
            // above that are dropped instead of being sent wrong.
            if (cx > 2047 || cy > 2047)
            {
                return null;
            }

            var utf8 = new List<byte> { Esc, (byte)'[', (byte)'M' };
            Span<byte> buffer = stackalloc byte[4];
            foreach (var value in new[] { cb, cx, cy })
            {
                // Each value becomes one rune of one or two bytes. The stack buffer is reused on
                // every pass, which works because AddRange copies the slice.
                utf8.AddRange(buffer[..new Rune(value).EncodeToUtf8(buffer)]);
            }
            return [.. utf8];
        }

        // Byte form: the coordinate plus 32 in a single byte, which runs out at column 223.
        return cx > 255 || cy > 255 ? null : [Esc, (byte)'[', (byte)'M', (byte)cb, (byte)cx, (byte)cy];
    }

    /// <summary>Encodes a focus change, or null when the receiver has not asked to know.</summary>
    public static byte[] EncodeFocus(bool focused, TerminalEmulator modes) =>
        !modes.FocusReporting ? null : [Esc, (byte)'[', focused ? (byte)'I' : (byte)'O'];

    /// <summary>
    /// With params ReadOnlySpan there is no array allocation at the call; the result array is
    /// always new.
    /// </summary>
    private static byte[] Prefixed(bool escape, params ReadOnlySpan<byte> bytes)
        => escape ? [Esc, .. bytes] : bytes.ToArray();

    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);
}
