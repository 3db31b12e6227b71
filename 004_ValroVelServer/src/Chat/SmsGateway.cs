using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using ValroVel.Server.Configuration;
using ValroVel.Server.Net;
using ValroVel.Server.Support;

namespace ValroVel.Server.Chat;

/// <summary>
/// Texting through Twilio: messages out (one at a time, in order, each reported back to the hub with
/// Twilio's id and status), the webhooks in (a text that arrived, a status report), number lookups, and
/// the account test and usage the administration shows. Addresses come from twilio.api_base and
/// twilio.lookup_base.
/// </summary>
internal sealed class SmsGateway
{
    private readonly Hub _hub;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Channel<Func<Task>> _outbox = Channel.CreateUnbounded<Func<Task>>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Dictionary<int, (long At, JsonNode Usage)> _usage = [];

    public SmsGateway(Hub hub, SmsSettings settings)
    {
        _hub = hub;
        Settings = settings;
        _ = Task.Run(SendLoopAsync);
    }

    /// <summary>The account and sender in use; the administration replaces them while the server runs.</summary>
    public SmsSettings Settings { get; set; }

    /// <summary>Texting is on and has what sending needs.</summary>
    public bool Ready => Settings.Enabled && Settings.Complete;

    private ServerConfig Config => _hub.Config;

    /// <summary>Texts a visitor a conversation's message; the hub hears how the sending went.</summary>
    public void Enqueue(long messageId, long conversationId, string toPhone, string text) =>
        _outbox.Writer.TryWrite(async () =>
        {
            var (sid, status) = await SendAsync(toPhone, text, report: true, conversationId);
            await _hub.Locked(() => _hub.SmsDelivery(messageId, status, sid));
        });

    /// <summary>Relays a chat to an agent's phone; only the log hears whether it went.</summary>
    public void EnqueueToAgent(long conversationId, string agentPhone, string text) =>
        _outbox.Writer.TryWrite(() => SendAsync(agentPhone, text, report: false, conversationId));

    private async Task SendLoopAsync()
    {
        await foreach (var send in _outbox.Reader.ReadAllAsync())
        {
            try
            {
                await send();
            }
            catch (Exception e)
            {
                Log.Error("sms: sending failed", ("error", e.Message));
            }
        }
    }

    /// <summary>One message to Twilio: its id and status, or no id and "failed".</summary>
    private async Task<(string? Sid, string Status)> SendAsync(string to, string text, bool report, long conversationId)
    {
        var settings = Settings;
        var form = new Dictionary<string, string> { ["To"] = to, ["Body"] = text };
        if (settings.MessagingServiceSid is not null) form["MessagingServiceSid"] = settings.MessagingServiceSid;
        else form["From"] = settings.From!;
        if (report && Config.PublicUrl is not null) form["StatusCallback"] = Config.PublicBase + "/twilio/status";
        try
        {
            var answer = await CallAsync(HttpMethod.Post, $"{Config.TwilioApiBase}/2010-04-01/Accounts/{settings.AccountSid}/Messages.json",
                settings.AccountSid!, settings.AuthToken!, new FormUrlEncodedContent(form));
            return (answer["sid"]?.GetValue<string>(), answer["status"]?.GetValue<string>() ?? "queued");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or TwilioException)
        {
            Log.Warn("sms: Twilio did not take a text", ("conversation", conversationId), ("error", e.Message));
            return (null, "failed");
        }
    }

    /// <summary>A text that arrived: checked, its pictures fetched or refused, then handed to the hub; answered with TwiML.</summary>
    public async Task HandleInboundAsync(HttpContext context)
    {
        var form = context.Request.Form();
        if (!await SignedAsync(context, form)) return;
        var from = form.GetValueOrDefault("From") ?? "";
        var sid = form.GetValueOrDefault("MessageSid") ?? form.GetValueOrDefault("SmsSid") ?? "";
        if (from.Length == 0 || sid.Length == 0)
        {
            await context.TextAsync(400, "From and MessageSid are required.");
            return;
        }
        var count = int.TryParse(form.GetValueOrDefault("NumMedia"), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? Math.Min(n, 10) : 0;
        var body = form.GetValueOrDefault("Body") ?? "";
        // A text from an agent's phone answers the chats relayed to it, and never becomes a visitor's.
        var (handled, answer) = await _hub.Locked(() => _hub.RelayFromAgent(from, body, sid, count > 0));
        if (handled)
        {
            await TwimlAsync(context, answer);
            return;
        }
        var media = new List<(string Name, string ContentType, byte[] Data)>();
        var rejected = 0;
        for (var i = 0; i < count; i++)
        {
            var url = form.GetValueOrDefault($"MediaUrl{i}");
            var type = form.GetValueOrDefault($"MediaContentType{i}") ?? "application/octet-stream";
            if (Config.SmsMedia != "store" || url is null || await FetchMediaAsync(url) is not { } data)
            {
                rejected++;
                continue;
            }
            media.Add(($"picture-{i + 1}{Extension(type)}", type, data));
        }
        await _hub.Locked(() => _hub.SmsReceived(from, body, sid, media, rejected));
        await TwimlAsync(context, rejected > 0 ? Config.SmsMediaRejectReply : null);
    }

    /// <summary>Twilio's answer to a text: the reply to text back, if there is one.</summary>
    private static Task TwimlAsync(HttpContext context, string? reply) =>
        context.RespondAsync(200, "application/xml; charset=utf-8", Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Response>"
            + (reply is null ? "" : "<Message>" + System.Security.SecurityElement.Escape(reply) + "</Message>") + "</Response>"));

    /// <summary>What became of a text this server sent.</summary>
    public async Task HandleStatusAsync(HttpContext context)
    {
        var form = context.Request.Form();
        if (!await SignedAsync(context, form)) return;
        if (form.GetValueOrDefault("MessageSid") is { Length: > 0 } sid && form.GetValueOrDefault("MessageStatus") is { Length: > 0 } status)
            await _hub.Locked(() => _hub.SmsStatusCallback(sid, status));
        await context.RespondAsync(204, null, ReadOnlyMemory<byte>.Empty);
    }

    /// <summary>
    /// Twilio's signature: the HMAC-SHA1, under the auth token, of the address it called followed by each
    /// form field's name and value in name order. Unchecked when twilio.validate_signature is off.
    /// </summary>
    private async Task<bool> SignedAsync(HttpContext context, Dictionary<string, string> form)
    {
        if (!Config.TwilioValidateSignature) return true;
        var request = context.Request;
        var url = Config.PublicBase + request.Path[Config.BasePath.Length..] + (request.QueryString.Length > 0 ? "?" + request.QueryString : "");
        var signed = new StringBuilder(url);
        foreach (var (key, value) in form.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            signed.Append(key).Append(value);
        var expected = HMACSHA1.HashData(Encoding.UTF8.GetBytes(Settings.AuthToken ?? ""), Encoding.UTF8.GetBytes(signed.ToString()));
        byte[] given;
        try
        {
            given = Convert.FromBase64String(request.Header("x-twilio-signature") ?? "");
        }
        catch (FormatException)
        {
            given = [];
        }
        if (CryptographicOperations.FixedTimeEquals(expected, given)) return true;
        Log.Warn("sms: a webhook without a valid Twilio signature was refused", ("ip", request.ClientIp), ("path", request.Path));
        await context.TextAsync(403, "The request is not signed by Twilio.");
        return false;
    }

    /// <summary>A picture of a text, unless it is larger than twilio.media_max_bytes or cannot be had.</summary>
    private async Task<byte[]?> FetchMediaAsync(string url)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = Basic(Settings.AccountSid ?? "", Settings.AuthToken ?? "");
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > Config.SmsMediaMaxBytes) return null;
            await using var stream = await response.Content.ReadAsStreamAsync();
            var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(chunk)) > 0)
            {
                if (buffer.Length + read > Config.SmsMediaMaxBytes) return null;
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            Log.Warn("sms: a picture could not be fetched", ("error", e.Message));
            return null;
        }
    }

    private static string Extension(string contentType) => contentType switch
    {
        "image/jpeg" => ".jpg",
        "image/png" => ".png",
        "image/gif" => ".gif",
        "image/webp" => ".webp",
        _ => "",
    };

    /// <summary>What Twilio Lookup knows of a number; null when it cannot be asked, so the number stays as typed.</summary>
    public async Task<PhoneCheck?> LookupAsync(string phone)
    {
        try
        {
            var answer = await CallAsync(HttpMethod.Get, $"{Config.TwilioLookupBase}/v2/PhoneNumbers/{Uri.EscapeDataString(phone)}",
                Settings.AccountSid ?? "", Settings.AuthToken ?? "");
            return new PhoneCheck(answer["valid"]?.GetValue<bool>() ?? false, answer["phone_number"]?.GetValue<string>(),
                answer["national_format"]?.GetValue<string>(), answer["country_code"]?.GetValue<string>());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or TwilioException)
        {
            Log.Warn("sms: Twilio Lookup did not answer", ("error", e.Message));
            return null;
        }
    }

    /// <summary>Whether an account SID and token sign in to Twilio, and what the account is called.</summary>
    public async Task<JsonNode> TestAsync(string sid, string token)
    {
        try
        {
            var account = await CallAsync(HttpMethod.Get, $"{Config.TwilioApiBase}/2010-04-01/Accounts/{sid}.json", sid, token);
            return new JsonObject
            {
                ["ok"] = true,
                ["friendlyName"] = account["friendly_name"]?.GetValue<string>(),
                ["status"] = account["status"]?.GetValue<string>(),
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or TwilioException)
        {
            return new JsonObject { ["ok"] = false, ["message"] = e.Message };
        }
    }

    /// <summary>The texts of the last <paramref name="days"/> days by Twilio's usage records, kept for an hour unless <paramref name="refresh"/>.</summary>
    public async Task<JsonNode> UsageAsync(int days, bool refresh)
    {
        lock (_usage)
            if (!refresh && _usage.TryGetValue(days, out var kept) && Clock.Now - kept.At < Clock.Hours(1))
                return kept.Usage.DeepClone();
        var settings = Settings;
        var end = DateTime.UtcNow.Date;
        var query = $"Category=sms&StartDate={end.AddDays(1 - days):yyyy-MM-dd}&EndDate={end:yyyy-MM-dd}";
        JsonNode usage;
        try
        {
            var answer = await CallAsync(HttpMethod.Get,
                $"{Config.TwilioApiBase}/2010-04-01/Accounts/{settings.AccountSid}/Usage/Records.json?{query}", settings.AccountSid ?? "", settings.AuthToken ?? "");
            var records = new JsonArray();
            foreach (var record in answer["usage_records"]?.AsArray() ?? [])
                records.Add(new JsonObject
                {
                    ["category"] = record?["category"]?.GetValue<string>(),
                    ["description"] = record?["description"]?.GetValue<string>(),
                    ["count"] = record?["count"]?.ToString(),
                    ["price"] = record?["price"]?.ToString(),
                    ["priceUnit"] = record?["price_unit"]?.GetValue<string>(),
                });
            usage = new JsonObject { ["ok"] = true, ["days"] = days, ["records"] = records, ["at"] = Clock.Now };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or TwilioException)
        {
            return new JsonObject { ["ok"] = false, ["message"] = e.Message };
        }
        lock (_usage)
            _usage[days] = (Clock.Now, usage.DeepClone());
        return usage;
    }

    /// <summary>One call to Twilio's REST API, signed in with the account; Twilio's own refusal is thrown with its words.</summary>
    private async Task<JsonNode> CallAsync(HttpMethod method, string url, string sid, string token, HttpContent? content = null)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Authorization = Basic(sid, token);
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        JsonNode? answer = null;
        try
        {
            answer = JsonNode.Parse(text);
        }
        catch (System.Text.Json.JsonException)
        {
        }
        if (!response.IsSuccessStatusCode || answer is null)
            throw new TwilioException(answer?["message"]?.GetValue<string>() is { } message
                ? $"Twilio answered {(int)response.StatusCode}: {message}"
                : $"Twilio answered {(int)response.StatusCode} {response.ReasonPhrase}");
        return answer;
    }

    private static AuthenticationHeaderValue Basic(string sid, string token) =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(sid + ":" + token)));

    private sealed class TwilioException(string message) : Exception(message);
}
