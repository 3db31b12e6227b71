// Stand-in for Twilio's REST API, on 127.0.0.1 only: the requests the SMS app's TwilioClient and the chat
// server's SmsGateway make (account, incoming numbers, messages with paging and a date filter, media, Serverless
// assets, builds and deployments, Lookup v2, usage records), over an in-memory store of one account, signed in
// with Basic auth. Sent messages go queued, sent, delivered as time passes, reporting to their StatusCallback;
// POST /stub/inbound puts a message in as if it had been texted to one of the account's numbers.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs.Twilio;

public sealed partial class TwilioStandIn : IAsyncDisposable
{
    private sealed class Message
    {
        public required string Sid, From, To, Body, Direction;
        public string? StatusCallback;
        public DateTimeOffset Created;
        public List<(string Sid, string ContentType, byte[] Data)> Media = [];
        public string Reported = "";
    }

    private sealed record Version(string Sid, string Path, string ContentType, byte[] Data);

    private readonly WebApplication _app;
    private readonly string _account, _token;
    private readonly IReadOnlyList<string> _numbers;
    private readonly ConcurrentDictionary<string, Message> _messages = new();
    private readonly ConcurrentDictionary<string, Version> _versions = new();
    private readonly ConcurrentDictionary<string, string[]> _builds = new();
    private readonly ConcurrentDictionary<string, Version> _hosted = new();
    private readonly HttpClient _http = new();
    private readonly CancellationTokenSource _stopping = new();
    private int _next;

    /// <summary>The root every request goes to, such as http://127.0.0.1:5481/.</summary>
    public string Url { get; private set; } = "";

    /// <summary>How long a sent message stays queued, and then sent, before it is delivered.</summary>
    public TimeSpan Step { get; init; } = TimeSpan.FromMilliseconds(300);

    private TwilioStandIn(string account, string token, IReadOnlyList<string> numbers, int port)
    {
        _account = account;
        _token = token;
        _numbers = numbers;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        Routes();
    }

    /// <summary>Starts one for <paramref name="account"/> and its <paramref name="numbers"/>; port 0 picks a free one.</summary>
    public static async Task<TwilioStandIn> StartAsync(string account, string token, IReadOnlyList<string> numbers, int port = 0)
    {
        var standIn = new TwilioStandIn(account, token, numbers, port);
        await standIn._app.StartAsync();
        standIn.Url = standIn._app.Urls.First().TrimEnd('/') + "/";
        _ = Task.Run(standIn.ReportLoopAsync);
        return standIn;
    }

    public static async Task Main(string[] args)
    {
        string Option(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
        var numbers = args.Select((a, i) => (a, i)).Where(p => p.a == "--number" && p.i + 1 < args.Length).Select(p => args[p.i + 1]).ToList();
        await using var standIn = await StartAsync(Option("--account", "AC" + new string('0', 32)), Option("--token", "token"),
            numbers.Count > 0 ? numbers : ["+15550100001"], int.Parse(Option("--port", "5481"), CultureInfo.InvariantCulture));
        Console.WriteLine($"Twilio stand-in on {standIn.Url} (Ctrl-C ends it)");
        await standIn._app.WaitForShutdownAsync();
    }

    private string NewSid(string prefix) => prefix + Interlocked.Increment(ref _next).ToString("x32", CultureInfo.InvariantCulture);

    private string Status(Message message)
    {
        if (message.Direction == "inbound") return "received";
        var age = DateTimeOffset.UtcNow - message.Created;
        return age < Step ? "queued" : age < Step * 2 ? "sent" : "delivered";
    }

    private static IResult Error(int status, int code, string message) =>
        Results.Json(new { code, message, more_info = $"https://www.twilio.com/docs/errors/{code}", status }, statusCode: status);

    /// <summary>Basic auth with the account and its token; null when it signs in.</summary>
    private IResult? Refusal(HttpContext context, string? account = null)
    {
        var header = context.Request.Headers.Authorization.ToString();
        string given = "";
        try
        {
            given = header.StartsWith("Basic ", StringComparison.Ordinal) ? Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])) : "";
        }
        catch (FormatException)
        {
        }
        if (given != _account + ":" + _token) return Error(401, 20003, "Authenticate");
        return account is not null && account != _account ? Error(404, 20404, "The requested resource was not found") : null;
    }

    private JsonObject Json(Message message) => new()
    {
        ["sid"] = message.Sid,
        ["account_sid"] = _account,
        ["from"] = message.From,
        ["to"] = message.To,
        ["body"] = message.Body,
        ["status"] = Status(message),
        ["direction"] = message.Direction,
        ["date_created"] = message.Created.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture),
        ["date_sent"] = message.Created.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture),
        ["num_media"] = message.Media.Count.ToString(CultureInfo.InvariantCulture),
        ["num_segments"] = "1",
        ["error_code"] = null,
        ["error_message"] = null,
        ["price"] = message.Direction == "inbound" ? null : "-0.00790",
        ["price_unit"] = "USD",
        ["uri"] = $"/2010-04-01/Accounts/{_account}/Messages/{message.Sid}.json",
    };

    private void Routes()
    {
        const string Accounts = "/2010-04-01/Accounts/{account}";
        _app.MapGet(Accounts + ".json", (HttpContext c, string account) =>
            Refusal(c, account) ?? Results.Json(new { sid = _account, friendly_name = "Stand-in account", status = "active", type = "Full" }));

        _app.MapGet(Accounts + "/IncomingPhoneNumbers.json", (HttpContext c, string account) => Refusal(c, account) ?? Results.Json(new
        {
            incoming_phone_numbers = _numbers.Select((n, i) => new { sid = "PN" + i.ToString("x32", CultureInfo.InvariantCulture), phone_number = n, friendly_name = n, capabilities = new { sms = true, mms = true } }),
            next_page_uri = (string?)null,
        }));

        _app.MapGet(Accounts + "/Messages.json", (HttpContext c, string account) =>
        {
            if (Refusal(c, account) is { } refused) return refused;
            var query = c.Request.Query;
            var size = Math.Clamp(int.TryParse(query["PageSize"], out var s) ? s : 50, 1, 1000);
            var page = int.TryParse(query["Page"], out var p) ? p : 0;
            var since = DateOnly.TryParseExact(query["DateSent>"].ToString(), "yyyy-MM-dd", out var d) ? d : (DateOnly?)null;
            var all = _messages.Values
                .Where(m => query["To"].Count == 0 || m.To == query["To"])
                .Where(m => query["From"].Count == 0 || m.From == query["From"])
                .Where(m => since is null || DateOnly.FromDateTime(m.Created.UtcDateTime) >= since)
                .OrderByDescending(m => m.Created).ThenByDescending(m => m.Sid, StringComparer.Ordinal).ToList();
            var items = all.Skip(page * size).Take(size).ToList();
            var rest = string.Join('&', query.Where(q => q.Key != "Page").Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value.ToString())));
            return Results.Json(new JsonObject
            {
                ["messages"] = new JsonArray([.. items.Select(m => (JsonNode)Json(m))]),
                ["next_page_uri"] = (page + 1) * size < all.Count ? $"/2010-04-01/Accounts/{_account}/Messages.json?{rest}&Page={page + 1}" : null,
                ["page"] = page,
                ["page_size"] = size,
            });
        });

        _app.MapPost(Accounts + "/Messages.json", async (HttpContext c, string account) =>
        {
            if (Refusal(c, account) is { } refused) return refused;
            var form = await c.Request.ReadFormAsync();
            var to = form["To"].ToString();
            var from = form["From"].Count > 0 ? form["From"].ToString() : _numbers[0];
            if (!E164().IsMatch(to)) return Error(400, 21211, $"The 'To' number {to} is not a valid phone number.");
            if (form["MessagingServiceSid"].Count == 0 && !_numbers.Contains(from)) return Error(400, 21606, $"The From phone number {from} is not a valid, SMS-capable inbound phone number for your account.");
            if (form["Body"].Count == 0 && form["MediaUrl"].Count == 0) return Error(400, 21602, "Message body is required.");
            var message = new Message
            {
                Sid = NewSid("SM"), From = from, To = to, Body = form["Body"].ToString(), Direction = "outbound-api",
                Created = DateTimeOffset.UtcNow, StatusCallback = form["StatusCallback"].Count > 0 ? form["StatusCallback"].ToString() : null,
            };
            // The pictures are fetched from where the message says, as Twilio does.
            foreach (var url in form["MediaUrl"])
            {
                using var media = await _http.GetAsync(url);
                if (!media.IsSuccessStatusCode) return Error(400, 11200, $"The media at {url} could not be fetched ({(int)media.StatusCode}).");
                message.Media.Add((NewSid("ME"), media.Content.Headers.ContentType?.MediaType ?? "application/octet-stream", await media.Content.ReadAsByteArrayAsync()));
            }
            _messages[message.Sid] = message;
            return Results.Json(Json(message), statusCode: 201);
        });

        _app.MapGet(Accounts + "/Messages/{sid}.json", (HttpContext c, string account, string sid) =>
            Refusal(c, account) ?? (_messages.TryGetValue(sid, out var m) ? Results.Json(Json(m)) : Error(404, 20404, "The requested resource was not found")));

        _app.MapDelete(Accounts + "/Messages/{sid}.json", (HttpContext c, string account, string sid) =>
            Refusal(c, account) ?? (_messages.TryRemove(sid, out _) ? Results.NoContent() : Error(404, 20404, "The requested resource was not found")));

        _app.MapGet(Accounts + "/Messages/{sid}/Media.json", (HttpContext c, string account, string sid) =>
        {
            if (Refusal(c, account) is { } refused) return refused;
            if (!_messages.TryGetValue(sid, out var m)) return Error(404, 20404, "The requested resource was not found");
            return Results.Json(new
            {
                media_list = m.Media.Select(media => new { sid = media.Sid, content_type = media.ContentType, uri = $"/2010-04-01/Accounts/{_account}/Messages/{sid}/Media/{media.Sid}.json" }),
            });
        });

        _app.MapGet(Accounts + "/Messages/{sid}/Media/{media}", (HttpContext c, string account, string sid, string media) =>
        {
            if (Refusal(c, account) is { } refused) return refused;
            return _messages.TryGetValue(sid, out var m) && m.Media.FirstOrDefault(x => x.Sid == media) is { Sid: not null } found
                ? Results.Bytes(found.Data, found.ContentType)
                : Error(404, 20404, "The requested resource was not found");
        });

        _app.MapGet(Accounts + "/Usage/Records.json", (HttpContext c, string account) =>
        {
            if (Refusal(c, account) is { } refused) return refused;
            var start = DateOnly.TryParse(c.Request.Query["StartDate"], CultureInfo.InvariantCulture, out var from) ? from : DateOnly.MinValue;
            var end = DateOnly.TryParse(c.Request.Query["EndDate"], CultureInfo.InvariantCulture, out var to) ? to : DateOnly.MaxValue;
            var sent = _messages.Values.Where(m => DateOnly.FromDateTime(m.Created.UtcDateTime) is var day && day >= start && day <= end).ToList();
            var outbound = sent.Count(m => m.Direction != "inbound");
            return Results.Json(new
            {
                usage_records = new[]
                {
                    new { category = "sms", description = "SMS", count = sent.Count.ToString(CultureInfo.InvariantCulture), price = (outbound * 0.0079m).ToString("0.0000", CultureInfo.InvariantCulture), price_unit = "usd" },
                },
            });
        });

        _app.MapGet("/v2/PhoneNumbers/{number}", (HttpContext c, string number) =>
        {
            if (Refusal(c) is { } refused) return refused;
            var valid = E164().IsMatch(number);
            var (code, country) = valid ? Countries.FirstOrDefault(x => number[1..].StartsWith(x.Code, StringComparison.Ordinal)) : default;
            return Results.Json(new
            {
                phone_number = number,
                valid,
                national_format = valid && code is not null ? "0" + number[(1 + code.Length)..] : null,
                country_code = country,
                calling_country_code = code,
            });
        });

        // Serverless: services, environments, assets and their versions, builds and deployments.
        _app.MapPost("/serverless/v1/Services", (HttpContext c) => Refusal(c) ?? Results.Json(new { sid = NewSid("ZS") }, statusCode: 201));
        _app.MapPost("/serverless/v1/Services/{service}/Environments", (HttpContext c, string service) =>
            Refusal(c) ?? Results.Json(new { sid = NewSid("ZE"), domain_name = $"{c.Request.Host}/hosted/{service}" }, statusCode: 201));
        _app.MapPost("/serverless/v1/Services/{service}/Assets", (HttpContext c) => Refusal(c) ?? Results.Json(new { sid = NewSid("ZH") }, statusCode: 201));
        _app.MapDelete("/serverless/v1/Services/{service}/Assets/{asset}", (HttpContext c) => Refusal(c) ?? Results.NoContent());
        _app.MapPost("/serverless-upload/v1/Services/{service}/Assets/{asset}/Versions", async (HttpContext c) =>
        {
            if (Refusal(c) is { } refused) return refused;
            var form = await c.Request.ReadFormAsync();
            if (form.Files.GetFile("Content") is not { } file) return Error(400, 20001, "Content is required.");
            using var data = new MemoryStream();
            await file.CopyToAsync(data);
            var version = new Version(NewSid("ZN"), form["Path"].ToString(), file.ContentType, data.ToArray());
            _versions[version.Sid] = version;
            return Results.Json(new { sid = version.Sid, path = version.Path, visibility = form["Visibility"].ToString() }, statusCode: 201);
        });
        _app.MapPost("/serverless/v1/Services/{service}/Builds", async (HttpContext c) =>
        {
            if (Refusal(c) is { } refused) return refused;
            var form = await c.Request.ReadFormAsync();
            var sid = NewSid("ZB");
            _builds[sid] = [.. form["AssetVersions"].Where(v => v is not null && _versions.ContainsKey(v)).Select(v => v!)];
            return Results.Json(new { sid, status = "building" }, statusCode: 201);
        });
        _app.MapGet("/serverless/v1/Services/{service}/Builds/{build}/Status", (HttpContext c, string build) =>
            Refusal(c) ?? (_builds.ContainsKey(build) ? Results.Json(new { sid = build, status = "completed" }) : Error(404, 20404, "The requested resource was not found")));
        _app.MapPost("/serverless/v1/Services/{service}/Environments/{environment}/Deployments", async (HttpContext c, string service) =>
        {
            if (Refusal(c) is { } refused) return refused;
            var form = await c.Request.ReadFormAsync();
            if (!_builds.TryGetValue(form["BuildSid"].ToString(), out var versions)) return Error(404, 20404, "The requested resource was not found");
            foreach (var key in _hosted.Keys.Where(k => k.StartsWith(service + "/", StringComparison.Ordinal))) _hosted.TryRemove(key, out _);
            foreach (var version in versions.Select(v => _versions[v])) _hosted[service + version.Path] = version;
            return Results.Json(new { sid = NewSid("ZD"), build_sid = form["BuildSid"].ToString() }, statusCode: 201);
        });
        _app.MapGet("/hosted/{service}/{**path}", (string service, string path) =>
            _hosted.TryGetValue(service + "/" + path, out var version) ? Results.Bytes(version.Data, version.ContentType) : Results.NotFound());

        // Not Twilio's: a message texted to one of the account's numbers, for a test or a try.
        _app.MapPost("/stub/inbound", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            var message = new Message
            {
                Sid = NewSid("SM"), From = form["From"].ToString(), To = form["To"].Count > 0 ? form["To"].ToString() : _numbers[0],
                Body = form["Body"].ToString(), Direction = "inbound", Created = DateTimeOffset.UtcNow,
            };
            if (form["MediaBase64"].Count > 0)
                message.Media.Add((NewSid("ME"), form["MediaContentType"].Count > 0 ? form["MediaContentType"].ToString() : "image/png", Convert.FromBase64String(form["MediaBase64"].ToString())));
            _messages[message.Sid] = message;
            return Results.Json(Json(message), statusCode: 201);
        });
    }

    /// <summary>Tells each sent message's StatusCallback of each status it comes to, as Twilio does.</summary>
    private async Task ReportLoopAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            foreach (var message in _messages.Values.Where(m => m.StatusCallback is not null))
            {
                var status = Status(message);
                if (status == message.Reported) continue;
                message.Reported = status;
                try
                {
                    var fields = new Dictionary<string, string>
                    {
                        ["MessageSid"] = message.Sid, ["MessageStatus"] = status, ["AccountSid"] = _account, ["From"] = message.From, ["To"] = message.To,
                    };
                    using var request = new HttpRequestMessage(HttpMethod.Post, message.StatusCallback) { Content = new FormUrlEncodedContent(fields) };
                    // Signed as Twilio signs its webhooks: HMAC-SHA1 under the auth token of the address and the
                    // fields in name order.
                    var signed = message.StatusCallback + string.Concat(fields.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + f.Value));
                    request.Headers.Add("X-Twilio-Signature", Convert.ToBase64String(
                        System.Security.Cryptography.HMACSHA1.HashData(Encoding.UTF8.GetBytes(_token), Encoding.UTF8.GetBytes(signed))));
                    using var _ = await _http.SendAsync(request, _stopping.Token);
                }
                catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
                {
                }
            }
            try
            {
                await Task.Delay(100, _stopping.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>The calling codes the stand-in's Lookup knows a country by.</summary>
    private static readonly (string Code, string Country)[] Countries =
        [("1", "US"), ("44", "GB"), ("47", "NO"), ("49", "DE"), ("33", "FR"), ("46", "SE"), ("45", "DK"), ("61", "AU"), ("81", "JP"), ("91", "IN")];

    [GeneratedRegex(@"^\+[1-9][0-9]{7,14}$")]
    private static partial Regex E164();

    public async ValueTask DisposeAsync()
    {
        await _stopping.CancelAsync();
        await _app.DisposeAsync();
        _http.Dispose();
    }
}
