using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using ValroVel.Server.Configuration;
using ValroVel.Server.Storage;
using ValroVel.Server.Support;
using System.Text.Json.Nodes;

namespace ValroVel.Server.Chat;

/// <summary>
/// The twilio settings, saved in the settings table. The server settings are copied here the first time; afterwards changes made in the administration take effect immediately.
/// </summary>
internal sealed partial record SmsSettings(
    bool    Enabled,
    string? AccountSid,
    string? AuthToken,
    string? From,
    string? MessagingServiceSid,
    bool    Lookup)
{
    /// <summary>Nothing configured yet.</summary>
    public static SmsSettings Empty { get; } = new(false, null, null, null, null, true);

    /// <summary>Every value needed to send a message is here.</summary>
    public bool Complete => AccountSid is not null && AuthToken is not null && (From is not null || MessagingServiceSid is not null);

    /// <summary>The values from the settings table; empty values count as missing.</summary>
    public static SmsSettings Load(Store store)
    {
        var rows = store.GetSettings();
        // Save writes a missing value as an empty string, so treating "" as null here lets a null
        // survive a save and a later load.
        static string? Get(Dictionary<string, string> s, string key) => s.TryGetValue(key, out var v) && v.Length > 0 ? v : null;
        // A missing twilio_lookup row reads as on, matching Empty; only a stored "0" turns it off,
        // while enabled needs an explicit "1".
        return new SmsSettings(
            Get(rows, "twilio_enabled") == "1",
            Get(rows, "twilio_account_sid"),
            Get(rows, "twilio_auth_token"),
            Get(rows, "twilio_from"),
            Get(rows, "twilio_messaging_service_sid"),
            Get(rows, "twilio_lookup") != "0");
    }

    /// <summary>Once the values have been written, the server settings are not copied over them.</summary>
    public static bool Stored(Store store) => store.GetSettings().ContainsKey("twilio_enabled");

    /// <summary>Writes the values into the settings table in one transaction.</summary>
    public void Save(Store store) => store.Transaction(() =>
    {
        // twilio_enabled is always written, even as "0", and Stored keys on it, so after any save
        // the server settings are never imported again.
        store.SetSetting("twilio_enabled", Enabled ? "1" : "0");
        store.SetSetting("twilio_account_sid", AccountSid ?? "");
        store.SetSetting("twilio_auth_token", AuthToken ?? "");
        store.SetSetting("twilio_from", From ?? "");
        store.SetSetting("twilio_messaging_service_sid", MessagingServiceSid ?? "");
        store.SetSetting("twilio_lookup", Lookup ? "1" : "0");
    });

    /// <summary>
    /// Copies the twilio account of the server settings into the database, once, when nothing is stored yet and the server settings enable it.
    /// Otherwise the stored values are loaded. Returns the settings that are in use.
    /// </summary>
    public static SmsSettings ImportFromConfig(Store store, ServerConfig config)
    {
        // Once anything is stored, later changes to the server settings are ignored. With nothing
        // stored and twilio off in the server settings, the load yields the defaults: disabled, no
        // account, lookup on.
        if (Stored(store) || !config.TwilioEnabled)
        {
            return Load(store);
        }

        // The import always enables sending and starts with lookup on.
        var imported = new SmsSettings(true, config.TwilioAccountSid, config.TwilioAuthToken, config.TwilioFrom, config.TwilioMessagingServiceSid, true);
        imported.Save(store);
        store.Audit(null, "sms.settings.import", $"from {config.SourcePath}");
        // Only the sender is logged here, not the auth token.
        Log.Info("the [twilio] account of the server settings was copied to the database; change it in the administration from now on", ("from", config.TwilioFrom ?? config.TwilioMessagingServiceSid));
        return imported;
    }

    /// <summary>The form values of the administration settings page. The auth token is a secret and is not sent; only whether it is set and its last characters are reported.</summary>
    public JsonObject ToJson() => new()
    {
        ["enabled"] = Enabled,
        ["accountSid"] = AccountSid,
        ["authTokenSet"] = AuthToken is not null,
        ["authTokenHint"] = AuthToken is not null && AuthToken.Length > 4 ? "…" + AuthToken[^4..] : null,
        ["from"] = From,
        ["messagingServiceSid"] = MessagingServiceSid,
        ["lookup"] = Lookup,
    };

    /// <summary>A compact single line for the startup log.</summary>
    public string Describe() => $"{(Enabled ? "enabled" : "disabled")}, account {AccountSid ?? "-"}, from {From ?? MessagingServiceSid ?? "-"}, lookup {(Lookup ? "on" : "off")}";

    /// <summary>The id of a twilio account: AC followed by 32 hexadecimal characters.</summary>
    public static bool IsAccountSid(string value) => AccountSidPattern().IsMatch(value);

    /// <summary>The id of a twilio messaging service: MG followed by 32 hexadecimal characters.</summary>
    public static bool IsMessagingServiceSid(string value) => MessagingServicePattern().IsMatch(value);

    /// <summary>The auth token: 16 to 64 letters and digits; only the shape is checked.</summary>
    public static bool IsAuthToken(string value) => AuthTokenPattern().IsMatch(value);

    /// <summary>
    /// Anchored at both ends, so a string with extra characters around a valid id is rejected; a
    /// match is exactly 34 characters, "AC" plus 32.
    /// </summary>
    [GeneratedRegex("^AC[0-9a-fA-F]{32}$")]
    private static partial Regex AccountSidPattern();

    [GeneratedRegex("^MG[0-9a-fA-F]{32}$")]
    private static partial Regex MessagingServicePattern();

    [GeneratedRegex("^[0-9A-Za-z]{16,64}$")]
    private static partial Regex AuthTokenPattern();
}

/// <summary>A validated phone number: the international form, the national form and the country.</summary>
internal sealed record PhoneCheck(bool Valid, string? Phone, string? National, string? Country);
