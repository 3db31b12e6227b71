/*
 * Checks, normalizes and formats phone numbers in E.164 form. Normalize strips separators and
 * applies international prefixes or a default calling code, then accepts the result only if IsE164
 * passes. Display writes North American numbers as "+1 AAA-BBB-CCCC". It writes others as the
 * calling code followed by digit groups.
 */
namespace Sms.Phones;
public static class PhoneNumber
{
    /// <summary>
    /// A length of 8 to 16 counts the '+', so a number has 7 to 15 digits and must not start with
    /// 0.
    /// </summary>
    public static bool IsE164(string? text) => text is not null
        && text.Length is >= 8 and <= 16 && text[0] == '+' && text[1] is >= '1' and <= '9'
        && text.AsSpan(1).IndexOfAnyExceptInRange('0', '9') < 0;
    public static string? Digits(string number) => IsE164(number) ? number[1..] : null;
    public static string? Normalize(string? text, string? defaultCallingCode = null)
    {
        if(string.IsNullOrWhiteSpace(text)) return null;
        string s = text.Trim(); bool plus = s[0] == '+';
        var digits = new System.Text.StringBuilder();
        foreach(char c in plus ? s[1..] : s)
        {
            if(char.IsAsciiDigit(c)) digits.Append(c);
            else if(c is not (' ' or '-' or '.' or '(' or ')' or '/' or '\u00A0')) return null;
        }
        string n = digits.ToString();
        if(!plus)
            if(n.StartsWith("00", StringComparison.Ordinal)) n = n[2..];
            else if(n.StartsWith("011", StringComparison.Ordinal) && defaultCallingCode == "1") n = n[3..];
            else if(defaultCallingCode is { Length: > 0 })
            {
                string code = defaultCallingCode;
                // With code "1", an 11-digit number starting with 1 is kept. Otherwise a trunk 0
                // is dropped except for code "39": "44" with "0207946000" gives "44207946000".
                n = code == "1" && n.Length == 11 && n[0] == '1'
                    ? n : code + (n.StartsWith('0') && code != "39" ? n[1..] : n);
            }
            else return null;
        return IsE164("+" + n) ? "+" + n : null;
    }
    public static string Key(string? sender) => (sender ?? "").Trim();
    public static string Display(string number)
    {
        string? digits = Digits(number);
        // Input that is not valid E.164 comes back unchanged, or as "" if null.
        if(digits is null) return number ?? "";
        if(digits.Length == 11 && digits[0] == '1') return $"+1 {digits[1..4]}-{digits[4..7]}-{digits[7..]}";
        string? code = Countries.CallingCodeOf(number);
        if(code is null || code.Length >= digits.Length) return number;
        string rest = digits[code.Length..];
        var parts = new List<string>();
        for(int i = 0; i < rest.Length;)
        {
            // Five or six remaining digits take a group of 3, otherwise up to 4. With code 44,
            // "2079460000" becomes "+44 2079 460 000".
            int len = rest.Length - i == 5 || rest.Length - i == 6 ? 3 : Math.Min(4, rest.Length - i);
            parts.Add(rest.Substring(i, len)); i += len;
        }
        return "+" + code + " " + string.Join(' ', parts);
    }
}
