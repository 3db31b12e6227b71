using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Remote.Database.MySql;

/// <summary>
/// Turns the values of MySQL's text protocol into typed values.
/// </summary>
/// <remarks>
/// The text protocol hands every column to the program as ASCII; turning that ASCII back into the number, the date or the raw bytes its column really is, is this class's entire job.
/// </remarks>
internal static class MySqlValues
{
    /// <summary>
    /// Flag bits of a column definition, tested with a mask; the character set number 63 marks a
    /// column that holds bytes rather than text.
    /// </summary>
    private const int UnsignedFlag = 32;
    private const int EnumFlag = 256;
    private const int SetFlag = 2048;
    private const int BinaryCollation = 63;

    /// <summary>
    /// The largest value a <see cref="decimal"/> holds, as digits.
    /// </summary>
    /// <remarks>
    /// A DECIMAL with more digits than this, or a larger one with as many, does not fit and stays text.
    /// </remarks>
    private static ReadOnlySpan<byte> LargestDecimal => "79228162514264337593543950335"u8;

    /// <summary>
    /// The name a column's type is declared by.
    /// </summary>
    /// <param name="column">What the server said of the column.</param>
    /// <returns>The type's name, in the words a CREATE TABLE uses.</returns>
    /// <remarks>
    /// Not quite a CREATE TABLE, then: no length or precision and no <c>NULL</c> or <c>DEFAULT</c>, for none of them are things the server says of a column.
    /// </remarks>
    public static string TypeName(MySqlColumn column)
    {
        bool unsigned = (column.Flags & UnsignedFlag) != 0;

        // Type numbers are the wire codes; 0, 246 and 15 are older spellings of DECIMAL,
        // NEWDECIMAL and VARCHAR, and ENUM and SET usually arrive as 254 with a flag, so that case
        // reads the flags before the character set.
        return column.Type switch
        {
            1 => unsigned ? "TINYINT UNSIGNED" : "TINYINT",
            2 => unsigned ? "SMALLINT UNSIGNED" : "SMALLINT",
            9 => unsigned ? "MEDIUMINT UNSIGNED" : "MEDIUMINT",
            3 => unsigned ? "INT UNSIGNED" : "INT",
            8 => unsigned ? "BIGINT UNSIGNED" : "BIGINT",
            0 or 246 => "DECIMAL",
            4 => "FLOAT",
            5 => "DOUBLE",
            6 => "NULL",
            7 or 17 => "TIMESTAMP",
            10 or 14 => "DATE",
            11 or 19 => "TIME",
            12 or 18 => "DATETIME",
            13 => "YEAR",
            16 => "BIT",
            245 => "JSON",
            247 => "ENUM",
            248 => "SET",
            255 => "GEOMETRY",
            242 => "VECTOR",
            15 or 253 => column.CharacterSet == BinaryCollation ? "VARBINARY" : "VARCHAR",
            249 or 250 or 251 or 252 => column.CharacterSet == BinaryCollation ? "BLOB" : "TEXT",
            254 => (column.Flags & EnumFlag) != 0
                       ? "ENUM"
                       : (column.Flags & SetFlag) != 0
                           ? "SET"
                           : column.CharacterSet == BinaryCollation ? "BINARY" : "CHAR",
            _ => "TYPE " + column.Type.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>Say what a column holds.</summary>
    /// <param name="column">What the server said of the column.</param>
    /// <param name="text">The value as the text protocol sent it.</param>
    /// <returns>The value: a <see langword="long"/>, a <see langword="decimal"/>, a <see langword="double"/>, a <see cref="DateOnly"/>, a <see cref="DateTime"/>, a <see cref="TimeSpan"/>, a string or the raw bytes.</returns>
    public static object? Decode(MySqlColumn column, ReadOnlySpan<byte> text)
    {
        switch (column.Type)
        {
            // YEAR (13) arrives as digits, so it is read as a whole number together with the
            // integer types.
            case 1 or 2 or 3 or 8 or 9 or 13:
                return WholeNumber(text);
            case 0 or 246:
                return ExactNumber(text);
            case 4 or 5:
                // A float that does not parse, such as an infinity spelled in words, stays text
                // and is never dropped.
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real) ? real : Text(text);
            case 10 or 14:
                return Date(text);
            case 7 or 12 or 17 or 18:
                return DateAndTime(text);
            case 11 or 19:
                return Time(text);
            case 16:
                return Bits(text);
            case 245 or 247 or 248:
                return Text(text);
            case 255 or 242:
                return text.ToArray();
            // ENUM and SET values are names, even when the column's character set is binary.
            case 254 when (column.Flags & (EnumFlag | SetFlag)) != 0:
                return Text(text);
        }

        // Everything not matched above is a string type, and the character set alone says whether
        // it holds bytes or text.
        return column.CharacterSet == BinaryCollation ? text.ToArray() : Text(text);
    }

    private static string Text(ReadOnlySpan<byte> text) => Encoding.UTF8.GetString(text);

    private static object WholeNumber(ReadOnlySpan<byte> text)
    {
        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value))
        {
            return value;
        }

        // Only a BIGINT UNSIGNED over long.MaxValue gets here, for example 18446744073709551615,
        // which becomes a decimal because a long cannot hold it.
        return ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ulong unsigned)
            ? (decimal)unsigned
            : Text(text);
    }

    private static object ExactNumber(ReadOnlySpan<byte> text)
    {
        // The sign is dropped only to count digits; decimal.TryParse later reads the whole text,
        // sign included.
        ReadOnlySpan<byte> digits =
            text.Length > 0 && (text[0] is (byte)'-' or (byte)'+') ? text[1..] : text;
        int point = digits.IndexOf((byte)'.');
        // Leading zeros add no digits, so "000123.45" counts as 5 digits, not 8.
        ReadOnlySpan<byte> whole = (point < 0 ? digits : digits[..point]).TrimStart((byte)'0');
        ReadOnlySpan<byte> fraction = point < 0 ? default : digits[(point + 1)..];
        int length = whole.Length + fraction.Length;

        // A decimal keeps at most 28 digits after the point and 29 in all, which is the length of
        // LargestDecimal.
        bool fits =
            fraction.Length <= 28
            && length <= LargestDecimal.Length;

        // With exactly 29 digits, comparing the joined digits in order as bytes is the same as
        // comparing the numbers, because both spans are equally long and the point is ignored.
        if (fits && length == LargestDecimal.Length)
        {
            // As many digits as the largest decimal: compare them digit by digit.
            Span<byte> all = stackalloc byte[length];
            whole.CopyTo(all);
            fraction.CopyTo(all[whole.Length..]);
            fits = all.SequenceCompareTo(LargestDecimal) <= 0;
        }

        // A value that does not fit stays text, so no digits are rounded away.
        return fits
            && decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value)
                ? value
                : Text(text);
    }

    private static object Bits(ReadOnlySpan<byte> bytes)
    {
        // A BIT column holds at most 64 bits, so more than 8 bytes is not a BIT value and is
        // returned as it came.
        if (bytes.Length > 8)
        {
            return bytes.ToArray();
        }

        // BIT values arrive most significant byte first.
        Span<byte> padded = stackalloc byte[8];
        padded.Clear();
        // Right-aligning the bytes keeps their value: two bytes 0x01 0x02 read as 258.
        bytes.CopyTo(padded[(8 - bytes.Length)..]);

        ulong value = BinaryPrimitives.ReadUInt64BigEndian(padded);
        // A 64-bit value with its top bit set is over long.MaxValue and becomes a decimal.
        return value > long.MaxValue ? (object)(decimal)value : (long)value;
    }

    private static object Date(ReadOnlySpan<byte> text) =>
        text.Length == 10 && DatePart(text, out int year, out int month, out int day)
            ? new DateOnly(year, month, day)
            : Text(text);

    private static object DateAndTime(ReadOnlySpan<byte> text)
    {
        // The hour check keeps TIME-like values such as 25:00:00 out of a DateTime, which allows
        // only hours 0 to 23.
        if (text.Length >= 19 && text[10] == ' '
            && DatePart(text, out int year, out int month, out int day)
            && Clock(text[11..], out int hour, out int minute, out int second, out long ticks)
            && hour < 24)
        {
            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified).AddTicks(ticks);
        }

        // A DATETIME sent without a time is taken as midnight.
        return text.Length == 10 && DatePart(text, out year, out month, out day)
            ? new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Unspecified)
            : Text(text);
    }

    private static object Time(ReadOnlySpan<byte> text)
    {
        bool negative = text.Length > 0 && text[0] == '-';

        if (Clock(negative ? text[1..] : text, out int hours, out int minutes, out int seconds, out long ticks))
        {
            // TIME runs past 24 hours, up to 838:59:59, so hours are multiplied out rather than
            // passed to a TimeSpan constructor that checks them; for example 838:59:59 gives
            // 3020399 seconds.
            long total = (hours * 3600L + minutes * 60L + seconds) * TimeSpan.TicksPerSecond + ticks;
            // The sign applies to the whole value: "-01:30:00" is minus ninety minutes.
            return new TimeSpan(negative ? -total : total);
        }

        return Text(text);
    }

    private static bool DatePart(ReadOnlySpan<byte> text, out int year, out int month, out int day)
    {
        year = month = day = 0;

        return text.Length >= 10 && text[4] == '-' && text[7] == '-'
            && Digits(text[..4], out year) && Digits(text[5..7], out month) && Digits(text[8..10], out day)
            // Zero dates (0000-00-00) and dates with a zero month or day, which the server accepts and no calendar does, stay text.
            && year >= 1 && month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month);
    }

    private static bool Clock(ReadOnlySpan<byte> text, out int hours, out int minutes, out int seconds, out long fraction)
    {
        hours = minutes = seconds = 0;
        fraction = 0;

        int colon = text.IndexOf((byte)':');

        // The hours take one to four digits, so the first colon sits at index 1 to 4, and five
        // more characters, "mm:ss", must follow it.
        if (colon < 1 || colon > 4 || text.Length < colon + 6
            || text[colon + 3] != ':'
            || !Digits(text[..colon], out hours) || !Digits(text[(colon + 1)..(colon + 3)], out minutes) || !Digits(text[(colon + 4)..(colon + 6)], out seconds)
            || minutes > 59 || seconds > 59)
        {
            return false;
        }

        ReadOnlySpan<byte> sub = text[(colon + 6)..];

        if (sub.IsEmpty)
        {
            return true;
        }

        // One to seven fraction digits, which is as fine as a tick; more would need rounding and
        // are refused.
        if (sub[0] != '.' || sub.Length < 2 || sub.Length > 8 || !Digits(sub[1..], out int digits))
        {
            return false;
        }

        // Scale the fraction up to ticks, seven digits after the point: the server leaves out the trailing zeros.
        fraction = digits;

        // sub includes the point, so sub.Length - 1 is the digit count; ".5" gives 5 × 10⁶ =
        // 5000000 ticks, half a second.
        for (int i = sub.Length - 1; i < 7; i++)
        {
            fraction *= 10;
        }

        return true;
    }

    /// <summary>
    /// Fails on empty input or any byte that is not a digit; callers pass at most 7 digits, so the
    /// int cannot overflow.
    /// </summary>
    private static bool Digits(ReadOnlySpan<byte> text, out int value)
    {
        value = 0;

        if (text.IsEmpty)
        {
            return false;
        }

        foreach (byte b in text)
        {
            if (b is < (byte)'0' or > (byte)'9')
            {
                return false;
            }

            value = value * 10 + (b - '0');
        }

        return true;
    }
}
