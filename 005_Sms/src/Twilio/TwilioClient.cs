using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace Sms.Twilio;

/// <summary>
/// The part of Twilio the studio uses: reading the account and its numbers, reading messages back,
/// writing them, reading back the media that came in with them, and deleting them. A thin wrapper
/// around the two REST services involved: <c>api.twilio.com</c> (accounts, numbers, messages,
/// media) and <c>serverless.twilio.com</c> / <c>serverless-upload.twilio.com</c> (Functions and
/// Assets).
/// </summary>
public sealed class TwilioClient : IDisposable
{
    public static readonly Uri DefaultApi = new("https://api.twilio.com/");

    private readonly HttpClient _http;
    private readonly Uri _api;
    private readonly string _account;

    public TwilioClient(TwilioCredentials credentials, HttpMessageHandler? handler = null, Uri? api = null, string? userAgent = null)
    {
        _api = api ?? DefaultApi;
        // Given an API root, the Functions and Assets services are taken as prefixes under it, so
        // one handler and one base address can stand in for all three hosts.
        Serverless = api is null ? new Uri("https://serverless.twilio.com/") : new Uri(api, "serverless/");
        Upload = api is null ? new Uri("https://serverless-upload.twilio.com/") : new Uri(api, "serverless-upload/");
        _account = credentials.AccountSid;
        // A handler passed in stays owned by the caller and outlives this client; only the
        // HttpClient is disposed here.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.Timeout = TimeSpan.FromSeconds(30);
        // Basic authentication on every request, built once from the user and secret joined by a
        // colon; this serves both the account SID with auth token and an API key with its secret.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.User + ":" + credentials.Secret)));
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (userAgent is not null) _http.DefaultRequestHeaders.UserAgent.TryParseAdd(userAgent);
    }

    /// <summary>
    /// The account path always carries the escaped SID, so every account-scoped request is built on
    /// it.
    /// </summary>
    private string Account => "2010-04-01/Accounts/" + Uri.EscapeDataString(_account);

    /// <summary>The Functions service: <c>serverless.twilio.com</c>, or the <c>serverless/</c>
    /// prefix under an API root given to the constructor.</summary>
    public Uri Serverless { get; }

    /// <summary>The Assets upload service: <c>serverless-upload.twilio.com</c>, or the
    /// <c>serverless-upload/</c> prefix under an API root given to the constructor.</summary>
    public Uri Upload { get; }

    /// <summary>The account the credentials unlock, asked for with the credentials themselves.</summary>
    public async Task<TwilioAccount> GetAccountAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Account + ".json", null, cancellationToken).ConfigureAwait(false);
        var root = response!.RootElement;
        return new TwilioAccount(Text(root, "sid"), Text(root, "friendly_name"), Text(root, "status"), Text(root, "type"));
    }

    /// <summary>
    /// Every phone number the account owns, read page by page until the last one.
    /// </summary>
    public async Task<IReadOnlyList<TwilioNumber>> ListNumbersAsync(CancellationToken cancellationToken = default)
    {
        var numbers = new List<TwilioNumber>();
        // One thousand per page keeps round trips few; Twilio's next_page_uri carries the same
        // size forward.
        string? page = Account + "/IncomingPhoneNumbers.json?PageSize=" + 1000;
        while (page is not null)
        {
            using var response = await SendAsync(HttpMethod.Get, page, null, cancellationToken).ConfigureAwait(false);
            var root = response!.RootElement;
            if (root.TryGetProperty("incoming_phone_numbers", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    // A number without capabilities gets a default element, which Flag reads as
                    // false for both sms and mms.
                    var capabilities = item.TryGetProperty("capabilities", out var found) ? found : default;
                    numbers.Add(new TwilioNumber(
                        Text(item, "sid"),
                        Text(item, "phone_number"),
                        Text(item, "friendly_name"),
                        Flag(capabilities, "sms"),
                        Flag(capabilities, "mms")));
                }
            }
            page = NextPage(root);
        }
        return numbers;
    }

    /// <summary>
    /// The account's messages, matching <paramref name="query"/>, one page at a time
    /// (see <see cref="MessageQuery"/>). Each page after the first is the one Twilio names as next;
    /// an empty page ends the listing.
    /// </summary>
    public async IAsyncEnumerable<IReadOnlyList<TwilioMessage>> ListMessagesAsync(
        MessageQuery query,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Page sizes outside 1 to 1000 are pulled into that range, so 0 asks for 1 and 5000 asks
        // for 1000.
        var pageSize = Math.Clamp(query.PageSize, 1, 1000);
        var filters = new List<string> { "PageSize=" + pageSize };
        if (query.To is not null) filters.Add("To=" + Uri.EscapeDataString(query.To));
        if (query.From is not null) filters.Add("From=" + Uri.EscapeDataString(query.From));
        if (query.SentOnOrAfter is { } sentOnOrAfter)
            filters.Add(Uri.EscapeDataString("DateSent>") + "=" + sentOnOrAfter.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        string? page = Account + "/Messages.json?" + string.Join('&', filters);
        while (page is not null)
        {
            using var response = await SendAsync(HttpMethod.Get, page, null, cancellationToken).ConfigureAwait(false);
            var root = response!.RootElement;
            var messages = new List<TwilioMessage>();
            if (root.TryGetProperty("messages", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var item in items.EnumerateArray()) messages.Add(ReadMessage(item));
            // An empty page stops the listing even if Twilio still names a next page, so a run of
            // empty pages cannot loop; the empty page is still yielded once.
            page = messages.Count == 0 ? null : NextPage(root);
            yield return messages;
        }
    }

    /// <summary>One message, by its SID.</summary>
    public async Task<TwilioMessage> GetMessageAsync(string sid, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Account + "/Messages/" + Uri.EscapeDataString(sid) + ".json", null, cancellationToken).ConfigureAwait(false);
        return ReadMessage(response!.RootElement);
    }

    /// <summary>Writes a message out; Twilio's answer comes back, still <c>queued</c>.</summary>
    public async Task<TwilioMessage> SendAsync(string from, string to, string body, IReadOnlyList<Uri>? media = null, CancellationToken cancellationToken = default)
    {
        var form = new List<KeyValuePair<string, string>> { new("To", to), new("From", from) };
        // Body is left out only when it is empty and at least one media URL is sent; a message
        // with neither still carries an empty Body so the request names one.
        if (body.Length > 0 || media is not { Count: > 0 }) form.Add(new KeyValuePair<string, string>("Body", body));
        foreach (var url in media ?? Array.Empty<Uri>()) form.Add(new KeyValuePair<string, string>("MediaUrl", url.AbsoluteUri));
        using var content = new FormUrlEncodedContent(form);
        using var response = await SendAsync(HttpMethod.Post, Account + "/Messages.json", content, cancellationToken).ConfigureAwait(false);
        return ReadMessage(response!.RootElement);
    }

    /// <summary>The media the message came in with, each by its URI and its content type.</summary>
    public async Task<IReadOnlyList<TwilioMedia>> ListMediaAsync(string messageSid, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Account + "/Messages/" + Uri.EscapeDataString(messageSid) + "/Media.json", null, cancellationToken).ConfigureAwait(false);
        var media = new List<TwilioMedia>();
        if (response!.RootElement.TryGetProperty("media_list", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray())
                media.Add(new TwilioMedia(Text(item, "sid"), Text(item, "content_type"), Text(item, "uri")));
        return media;
    }

    /// <summary>The bytes under one of those URIs (the resource's <c>.json</c> is not their address).</summary>
    public async Task<byte[]> DownloadMediaAsync(TwilioMedia media, CancellationToken cancellationToken = default)
    {
        // Cutting ".json" (five characters) turns the media resource into the address of its
        // bytes, e.g. ".../Media/ME1.json" becomes ".../Media/ME1".
        var address = media.Uri.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? media.Uri[..^5] : media.Uri;
        try
        {
            // TrimStart keeps the root's own path: Twilio's URIs start with "/", and a leading
            // slash would make the relative URI replace any path on the API root.
            using var response = await _http.GetAsync(new Uri(_api, address.TrimStart('/')), cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw Unreached(ex);
        }
    }

    /// <summary>
    /// Sends a request to an address outside the account's path, such as the Functions and Assets
    /// services, with the same credentials and the same handling of errors as the messaging above.
    /// </summary>
    /// <param name="address">The complete request address; the API root is not put in front of it.</param>
    internal Task<JsonDocument?> RequestAsync(HttpMethod method, Uri address, HttpContent? content, CancellationToken cancellationToken)
        => SendAsync(method, address, content, cancellationToken);

    /// <summary>Takes the message, and everything recorded about it, away.</summary>
    public async Task DeleteMessageAsync(string sid, CancellationToken cancellationToken = default)
    {
        try
        {
            using var result = await SendAsync(HttpMethod.Delete, Account + "/Messages/" + Uri.EscapeDataString(sid) + ".json", null, cancellationToken).ConfigureAwait(false);
        }
        catch (TwilioException ex) when (ex.Status == 404) { }
    }

    public void Dispose() => _http.Dispose();

    private Task<JsonDocument?> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
        => SendAsync(method, new Uri(_api, path.TrimStart('/')), content, cancellationToken);

    private async Task<JsonDocument?> SendAsync(HttpMethod method, Uri address, HttpContent? content, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, address) { Content = content };
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw Unreached(ex);
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, cancellationToken).ConfigureAwait(false);
            // A 204, which a delete answers with, has no body to parse, so callers get null and
            // must not read a document from it.
            if (response.StatusCode == HttpStatusCode.NoContent) return null;
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return JsonDocument.Parse(text);
            }
            catch (JsonException ex)
            {
                // An answer that succeeded but is not JSON becomes a TwilioException carrying its
                // status, so callers only ever handle that one exception type from here.
                throw new TwilioException((int)response.StatusCode, null, "Twilio's answer could not be read.", ex);
            }
        }
    }

    /// <summary>
    /// The error for a request that got no answer: the connection failed or it timed out.
    /// </summary>
    private static TwilioException Unreached(Exception ex) => new(0, null,
        "Twilio could not be reached: " + (ex is TaskCanceledException ? "it did not answer in time." : ex.Message), ex);

    private static async Task<TwilioException> ErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var status = (int)response.StatusCode;
        int? code = null;
        string? message = null;
        try
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (document.RootElement.TryGetProperty("code", out var codeElement) && codeElement.TryGetInt32(out var found))
                    code = found;
                message = document.RootElement.TryGetProperty("message", out var messageElement) ? messageElement.GetString() : null;
            }
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException) { }
        // Which the people who read what the studio says are meant to be able to act on.
        var reason = status switch
        {
            401 => "Twilio did not accept the account SID and the auth token (or the API key and its secret).",
            402 => message ?? $"Twilio refused the request (HTTP {status}).",
            403 => "Twilio did not allow that" + (message is null ? "." : ": " + message),
            404 => message ?? "Twilio has no such thing.",
            429 => "Twilio asks for fewer requests: it will be tried again in a while.",
            >= 500 => $"Twilio is not answering as it should (HTTP {status}); it will be tried again in a while.",
            _ => message ?? $"Twilio refused the request (HTTP {status}).",
        };
        // Twilio's own error code is appended only where the reason can include Twilio's message;
        // the fixed texts for 401, 429 and server errors stand alone.
        return new TwilioException(status, code, code is not null && status is not 401 and not 429 and < 500 ? $"{reason} (Twilio error {code})" : reason);
    }

    private static TwilioMessage ReadMessage(JsonElement item) => new(
        Text(item, "sid"),
        Text(item, "from"),
        Text(item, "to"),
        Text(item, "body"),
        Text(item, "status"),
        Text(item, "direction"),
        Date(item, "date_sent"),
        Date(item, "date_created") ?? DateTimeOffset.UtcNow,
        Number(item, "num_media") ?? 0,
        Number(item, "num_segments") ?? 1,
        Number(item, "error_code"),
        item.TryGetProperty("error_message", out var errorMessage) && errorMessage.ValueKind == JsonValueKind.String ? errorMessage.GetString() : null,
        item.TryGetProperty("price", out var price) && price.ValueKind == JsonValueKind.String ? price.GetString() : null,
        item.TryGetProperty("price_unit", out var priceUnit) && priceUnit.ValueKind == JsonValueKind.String ? priceUnit.GetString() : null);

    private static string? NextPage(JsonElement root) =>
        root.TryGetProperty("next_page_uri", out var next) && next.ValueKind == JsonValueKind.String && next.GetString() is { Length: > 0 } ? next.GetString() : null;

    private static string Text(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    private static bool Flag(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static int? Number(JsonElement item, string name)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var value)) return null;
        switch (value.ValueKind)
        {
            case JsonValueKind.Number when value.TryGetInt32(out var number):
                return number;
            // Twilio sends some counts as strings, such as "2", so those are parsed too, with the
            // invariant culture.
            case JsonValueKind.String when int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number):
                return number;
            default:
                return null;
        }
    }

    private static DateTimeOffset? Date(JsonElement item, string name)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
        return ParseDate(value.GetString());
    }

    /// <summary>
    /// A date the way Twilio writes them (<c>Thu, 25 Mar 2021 06:23:24 +0000</c>, sometimes
    /// without the weekday, and always in English whatever the locale says); text not in that form
    /// is given to the invariant culture's general parsing instead.
    /// </summary>
    public static DateTimeOffset? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Splitting on spaces gives six parts with the weekday and five without, so dropping the
        // first of six leaves the same five either way.
        if (parts.Length == 6) parts = parts[1..]; // the weekday: "Thu,"
        if (parts.Length == 5 &&
            DateTime.TryParseExact(
                string.Join(' ', parts[..4]),
                "d MMM yyyy HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var local))
        {
            var zone = parts[4];
            if (zone is "GMT" or "UT" or "UTC" or "Z") return new DateTimeOffset(local, TimeSpan.Zero);
            // The zone is read as sign, hours, minutes: "+0530" becomes 5 h 30 min and "-0800"
            // becomes minus 8 h.
            if (zone.Length == 5 && zone[0] is '+' or '-'
                && int.TryParse(zone.AsSpan(1, 2), out var hours)
                && int.TryParse(zone.AsSpan(3, 2), out var minutes))
            {
                var offset = new TimeSpan(hours, minutes, 0);
                return new DateTimeOffset(local, zone[0] == '-' ? -offset : offset);
            }
            // Text that matched Twilio's form but has a zone that cannot be read gives null rather
            // than falling through to general parsing.
            return null;
        }
        // Text in any other form is read with the invariant culture, and a value without an offset
        // is taken as UTC.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }
}
