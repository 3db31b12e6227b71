using System;
using System.Globalization;

namespace Reg.Scripts;

public sealed partial class ScriptParser {
    /// <summary>A decimal or 0x hexadecimal number, a leading minus sign included, the way PowerShell and reg.exe both write a dword or a qword. A negative number comes back as its two's complement: in 32 bits when its magnitude fits there, in 64 bits when it does not.</summary>
    internal static bool ParseNumber(string text, out ulong number, out bool negative) {
        number = 0;
        // Leading and trailing spaces are dropped before the sign is looked at, so " -5" is
        // negative.
        text = text.Trim();
        negative = text.StartsWith('-');
        if (negative) text = text[1..];
        bool ok = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? ulong.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out number)
            : ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number);
        // -1 is 0xffffffff, -2147483648 is 0x80000000, and -2147483649 is 0xffffffff7fffffff in 64
        // bits.
        if (ok && negative) number = number > 2147483648UL ? (ulong)-(long)number : (uint)-(int)number;
        return ok;
    }
}
