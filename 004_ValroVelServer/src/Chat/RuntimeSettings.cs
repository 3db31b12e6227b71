/*
 * Holds the server-wide chat policy as an immutable record. Load builds it from the store's string
 * key/value settings, falling back to Defaults key by key; Save writes every field back inside one
 * store transaction; ToJson emits the camelCase wire shape. Booleans are stored as "1"/"0".
 */
using System.Text.Json.Nodes;

namespace ValroVel.Server.Chat;

// Operator policy: one server-wide set, read from the settings table with defaults.
// ToJson serializes exactly this shape with its wire keys.
internal sealed record RuntimeSettings(string Availability, bool ReceiptsDelivery, bool ReceiptsRead, string LinkDefault, int AutoCloseWebMinutes, int AutoCloseSmsMinutes, string? SmsAutoReply, int ContinueDays)
{
    public static RuntimeSettings Defaults { get; } = new("presence", true, true, "newtab", 60, 0, null, 14);

    public static RuntimeSettings Load(Storage.Store store)
    {
        var values = store.GetSettings();
        string Str(string key, string fallback) => values.TryGetValue(key, out var v) ? v : fallback;
        // Falls back when the key is missing or its value doesn't parse, so a stored "abc" for
        // auto_close_web_minutes yields 60.
        int Int(string key, int fallback) => values.TryGetValue(key, out var v) && int.TryParse(v, out var n) ? n : fallback;
        // Only "1" reads as true; any other stored value, such as "true", reads as false.
        bool Bool(string key, bool fallback) => values.TryGetValue(key, out var v) ? v == "1" : fallback;
        // Values outside the known set are normalized: anything but "always" becomes "presence",
        // and anything but "push" becomes "newtab". Minute and day counts are not range-checked.
        return new RuntimeSettings(
            Availability: Str("availability", Defaults.Availability) == "always" ? "always" : "presence",
            ReceiptsDelivery: Bool("receipts_delivery", Defaults.ReceiptsDelivery),
            ReceiptsRead: Bool("receipts_read", Defaults.ReceiptsRead),
            LinkDefault: Str("link_default", Defaults.LinkDefault) == "push" ? "push" : "newtab",
            AutoCloseWebMinutes: Int("auto_close_web_minutes", Defaults.AutoCloseWebMinutes),
            AutoCloseSmsMinutes: Int("auto_close_sms_minutes", Defaults.AutoCloseSmsMinutes),
            SmsAutoReply: values.TryGetValue("sms_auto_reply", out var r) && r.Length > 0 ? r : null,
            ContinueDays: Int("continue_days", Defaults.ContinueDays));
    }

    /// <summary>
    /// The transaction keeps the eight keys written together.
    /// </summary>
    public void Save(Storage.Store store) => store.Transaction(() =>
    {
        store.SetSetting("availability", Availability);
        store.SetSetting("receipts_delivery", ReceiptsDelivery ? "1" : "0");
        store.SetSetting("receipts_read", ReceiptsRead ? "1" : "0");
        store.SetSetting("link_default", LinkDefault);
        store.SetSetting("auto_close_web_minutes", AutoCloseWebMinutes.ToString());
        store.SetSetting("auto_close_sms_minutes", AutoCloseSmsMinutes.ToString());
        // An empty string stands for no auto-reply, and Load's length check turns it back into
        // null.
        store.SetSetting("sms_auto_reply", SmsAutoReply ?? "");
        store.SetSetting("continue_days", ContinueDays.ToString());
    });

    public JsonObject ToJson() => new()
    {
        ["availability"] = Availability,
        ["receiptsDelivery"] = ReceiptsDelivery,
        ["receiptsRead"] = ReceiptsRead,
        ["linkDefault"] = LinkDefault,
        ["autoCloseWebMinutes"] = AutoCloseWebMinutes,
        ["autoCloseSmsMinutes"] = AutoCloseSmsMinutes,
        ["smsAutoReply"] = SmsAutoReply, // JSON null when disabled
        ["continueDays"] = ContinueDays,
    };
}
