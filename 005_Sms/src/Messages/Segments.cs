namespace Sms.Messages;

// Counts the SMS segments a message will occupy once sent: a message that fits
// the GSM-7 basic and extension tables is one segment per 160 chars (153 when
// concatenated); anything with a character outside those tables needs Unicode,
// at 70 chars (67 concatenated).
public readonly record struct Segments(bool Unicode, int Parts, int Units, int Left)
{
    // GSM 03.38 basic character set, and the escape-only extension set --
    // every character counts twice in the 7-bit budget, since the escape code
    // itself takes a whole character's worth of space.
    private const string Basic = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
    private const string Extension = "^{}\\[~]|€\f";

    private static readonly HashSet<char> BasicSet = [.. Basic];
    private static readonly HashSet<char> ExtensionSet = [.. Extension];

    public static Segments Of(string text)
    {
        // Empty text occupies no segments and leaves the full 160-character single-segment budget.
        if (string.IsNullOrEmpty(text)) return new Segments(false, 0, 0, 160);

        var units = 0;
        foreach (var c in text)
        {
            if (BasicSet.Contains(c)) units += 1;
            else if (ExtensionSet.Contains(c)) units += 2;
            else { units = -1; break; }
        }

        // In Unicode each UTF-16 char counts as one unit, so text.Length is the budget used.
        if (units < 0) return Count(true, text.Length, 70, 67);
        return Count(false, units, 160, 153);
    }

    private static Segments Count(bool unicode, int units, int single, int multi)
    {
        // Left is the space still free in the last part, for example 100 units gives 60 left in
        // one segment.
        if (units <= single) return new Segments(unicode, 1, units, single - units);
        // Ceiling division: 161 GSM units at 153 per part gives 2 parts, with 2 × 153 − 161 = 145
        // left.
        var parts = (units + multi - 1) / multi;
        return new Segments(unicode, parts, units, parts * multi - units);
    }

    public override string ToString() => Parts == 0
        ? ""
        : $"{Units} character{(Units == 1 ? "" : "s")}, {Parts} message{(Parts == 1 ? "" : "s")}"
          + (Unicode ? " (Unicode)" : "");
}
