using System.Text.RegularExpressions;

namespace ValroVel.Server.Configuration;

/// <summary>
/// Phone numbers: the form Twilio uses (E.164, "+15551234567") is the only form the
/// chat knows; anything anyone typed is reduced to it.
/// </summary>
internal static class PhoneNumbers
{
    /// <summary>
    /// A plus, a first digit other than 0 and 7 to 14 more: 8 to 15 digits in all. \z, unlike $,
    /// does not match before a final newline.
    /// </summary>
    public static bool IsE164(string? value) => value is not null && Regex.IsMatch(value, @"^\+[1-9][0-9]{7,14}\z");

    /// <summary>
    /// Turns what someone typed into E.164, or null if it cannot be one: only its digits
    /// are kept and "+" is put before them; a bare ten-digit number without a leading "+"
    /// gets "+1" when the home number is a "+1" number.
    /// </summary>
    public static string? Normalize(string? value, string? home)
    {
        if (value is null) return null;

        string digits = new([.. value.Where(char.IsAsciiDigit)]);
        string candidate;
        // Only ASCII digits survive. For example, "(555) 123-4567" with home "+15550001111" gives
        // "+15551234567".
        if (value.TrimStart().StartsWith('+'))
            candidate = "+" + digits;
        else if (digits.Length == 10 && home is not null && home.StartsWith("+1", StringComparison.Ordinal))
            candidate = "+1" + digits;
        else
            candidate = "+" + digits;

        return IsE164(candidate) ? candidate : null;
    }
}
