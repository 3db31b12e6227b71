using System.Text.RegularExpressions;

namespace Sms.Twilio;

/// <summary>What Twilio is signed in to with: the account, and its auth token or an API key and the key's secret.</summary>
public sealed partial record TwilioCredentials(string AccountSid, string? KeySid, string Secret)
{
    /// <summary>Who signs in: the API key when there is one, else the account.</summary>
    public string User => KeySid ?? AccountSid;

    /// <summary>An account SID: AC and 32 hexadecimal digits.</summary>
    public static bool IsAccountSid(string value) => AccountSidPattern().IsMatch(value);

    [GeneratedRegex("^AC[0-9a-fA-F]{32}$")]
    private static partial Regex AccountSidPattern();
}
