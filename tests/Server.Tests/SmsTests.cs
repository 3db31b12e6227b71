/*
 * Builds a Hub and an SmsGateway inside the test process, against a local Twilio server. A small
 * HttpServer reads each webhook body and hands it to the gateway. The tests drive inbound texts
 * with media, outbound replies, delivery callbacks, number lookup, the account test and usage
 * reads. Each test gets a new instance, so InitializeAsync makes a fresh settings database that
 * points every Twilio base URL at the local server. DisposeAsync cancels the shared stop token
 * that ends the hub and the HTTP server. The last test instead runs the full server process on the
 * free licence, to show that SMS is off there.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Stubs.Twilio;
using ValroVel.Server.Chat;
using ValroVel.Server.Configuration;
using ValroVel.Server.Design;
using ValroVel.Server.Licensing;
using ValroVel.Server.Net;
using ValroVel.Server.Storage;

namespace Server.Tests;

/// <summary>
/// SMS is a paid entitlement, which no licence here has: the gateway and the hub are joined as ServerHost joins
/// them, with the chat's Twilio webhooks routed to the gateway by a server of the test's own, against the
/// Twilio stand-in.
/// </summary>
public sealed class SmsTests : IAsyncLifetime
{
    /// <summary>
    /// The account and token are the ones the local Twilio server is started with. The same token
    /// signs the webhooks sent below.
    /// </summary>
    private const string AccountSid = "AC0123456789abcdef0123456789abcdef", Token = "token0123456789", From = "+15550100001";
    private const string Visitor = "+447700900123";
    /// <summary>
    /// A new temporary folder per test instance holds both databases and the licence state.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("chat-sms-").FullName;
    private readonly CancellationTokenSource _stop = new();
    private TwilioStandIn _twilio = null!;
    private Store _store = null!;
    private Hub _hub = null!;
    private SmsGateway _gateway = null!;
    private ServerConfig _config = null!;
    private readonly HttpClient _http = new();

    public async Task InitializeAsync()
    {
        // The local Twilio server is told which sender numbers the account owns.
        _twilio = await TwilioStandIn.StartAsync(AccountSid, Token, [From]);
        // The free port sets both the listen address and the public URL. The public URL is the
        // address the webhook signature is computed over.
        var port = Chat.FreePort();
        var settings = new ChatSettings(Path.Combine(_folder, "settings.db"));
        // The media settings keep attachments in the store up to 2048 bytes, so the 100-byte
        // picture below is kept and the 5000-byte one is rejected.
        settings.Create(new Dictionary<string, string>
        {
            ["server.listen"] = $"127.0.0.1:{port}",
            ["server.public_url"] = $"http://127.0.0.1:{port}",
            ["database.path"] = Path.Combine(_folder, "chat.db"),
            ["dns.fallback_servers"] = "none",
            ["twilio.account_sid"] = AccountSid,
            ["twilio.auth_token"] = Token,
            ["twilio.from"] = From,
            ["twilio.api_base"] = _twilio.Url,
            ["twilio.lookup_base"] = _twilio.Url,
            ["twilio.media"] = "store",
            ["twilio.media_max_bytes"] = "2048",
        });
        _config = ServerConfig.Load(settings.Path, true);
        _store = Store.Open(_config.DatabasePath);
        var license = new LicenseManager(_folder);
        // The entitlements are read through a lambda, so DesignService sees the licence's current
        // state on each read rather than a copy taken now.
        _hub = new Hub(_config, _store, new DesignService(_store, _config.WidgetConnect, () => license.Entitlements), license);
        _hub.Start(_stop.Token);
        // The gateway is attached after the hub has started, and the same object is kept in
        // _gateway so the tests can call it directly.
        _hub.Gateway = _gateway = new SmsGateway(_hub, SmsSettings.ImportFromConfig(_store, _config));

        // The chat's two webhooks, as Endpoints hands them on once the body is read.
        var server = new HttpServer(_config, null, async context =>
        {
            await context.ReadBodyAsync(262144);
            // Requests whose path ends in /twilio/sms are inbound texts; any other path is treated
            // as a delivery status callback.
            if (context.Request.Path.EndsWith("/twilio/sms")) await _gateway.HandleInboundAsync(context);
            else await _gateway.HandleStatusAsync(context);
        });
        server.Start();
        // RunAsync is not awaited. It stops when _stop is cancelled in DisposeAsync.
        _ = server.RunAsync(_stop.Token);
    }

    public async Task DisposeAsync()
    {
        // Cancelling first stops the hub and the HTTP server before the Twilio server and the
        // store they use go away.
        await _stop.CancelAsync();
        await _twilio.DisposeAsync();
        _store.Dispose();
    }

    /// <summary>Twilio's signature of a webhook: HMAC-SHA1 under the auth token of the address and the sorted fields.</summary>
    private static string Signature(string url, IDictionary<string, string> form) =>
        Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(Token),
            Encoding.UTF8.GetBytes(url + string.Concat(form.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + f.Value)))));

    private async Task<HttpResponseMessage> WebhookAsync(Dictionary<string, string> form, string? signature = null)
    {
        var url = _config.PublicBase + "/twilio/sms";
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) };
        // The default signature sorts the fields by key and appends each key followed by its value
        // to the URL. For example, To=x and Body=y give url + "Bodyy" + "Tox", signed with
        // HMAC-SHA1 under the token.
        request.Headers.Add("X-Twilio-Signature", signature ?? Signature(url, form));
        return await _http.SendAsync(request);
    }

    private async Task<JsonNode> TwilioAsync(string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _twilio.Url + path);
        // The Twilio REST API is read with basic authentication made of the account and token.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(AccountSid + ":" + Token)));
        return JsonNode.Parse(await (await _http.SendAsync(request)).Content.ReadAsStringAsync())!;
    }

    private static async Task UntilAsync(Func<Task<bool>> done)
    {
        // Polls up to 100 times, 100 ms apart, then checks once more, so a timeout shows up as a
        // failed assertion.
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(100);
        Assert.True(await done());
    }

    [Fact]
    public async Task ATextComesInAsAConversationAndTheAnswerGoesOutAndIsDelivered()
    {
        // A signed text with two pictures: one small enough to keep, one past twilio.media_max_bytes.
        async Task<string> PictureAsync(int size)
        {
            // Creates an inbound message on the local Twilio server with a zero-filled picture of
            // the given size, then asks for its media list to find the picture's URI.
            using var inbound = await _http.PostAsync(_twilio.Url + "stub/inbound", new FormUrlEncodedContent(new Dictionary<string, string>
                { ["From"] = Visitor, ["Body"] = "picture", ["MediaBase64"] = Convert.ToBase64String(new byte[size]) }));
            var message = JsonNode.Parse(await inbound.Content.ReadAsStringAsync())!["sid"]!.GetValue<string>();
            var media = (await TwilioAsync($"2010-04-01/Accounts/{AccountSid}/Messages/{message}/Media.json"))["media_list"]![0]!["uri"]!.GetValue<string>();
            // Dropping ".json" from the media URI gives the address that serves the picture's
            // bytes, which the gateway fetches.
            return _twilio.Url + media.TrimStart('/').Replace(".json", "");
        }
        var form = new Dictionary<string, string>
        {
            ["From"] = Visitor, ["To"] = From, ["Body"] = "Do you ship to London?", ["MessageSid"] = "SMinbound1", ["NumMedia"] = "2",
            ["MediaUrl0"] = await PictureAsync(100), ["MediaContentType0"] = "image/png", ["MediaUrl1"] = await PictureAsync(5000), ["MediaContentType1"] = "image/png",
        };
        // A signature not made with the token is refused with 403. The correctly signed form is
        // answered with a TwiML Response.
        Assert.Equal(HttpStatusCode.Forbidden, (await WebhookAsync(form, "bm90IGl0")).StatusCode);
        using var answer = await WebhookAsync(form);
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        Assert.Contains("<Response>", await answer.Content.ReadAsStringAsync());

        // The visitor is found by phone number, and the text lands in that visitor's open
        // conversation on the sms channel.
        var conversation = _store.GetOpenConversation(_store.GetVisitorByPhone(Visitor)!.Id, "sms")!;
        var messages = _store.ListMessages(conversation.Id, null, 10, 0);
        Assert.Contains(messages, m => m.Body == "Do you ship to London?" && m.ExternalId == "SMinbound1");
        // Exactly one attachment is stored, the 100-byte picture. The oversized picture leaves a
        // media_rejected event instead.
        var attachment = Assert.Single(messages, m => m.Kind == "attachment");
        Assert.Equal(100, _store.GetAttachment(attachment.AttachmentId!.Value)!.Value.Data.Length);
        Assert.Contains(messages, m => m.Event == "media_rejected");
        // The same text delivered twice is taken once.
        await WebhookAsync(form);
        // Sending the same MessageSid a second time adds no messages.
        Assert.Equal(messages.Count, _store.ListMessages(conversation.Id, null, 10, 0).Count);

        // The answer goes to the visitor's phone and comes back delivered through the status callback.
        var reply = _store.InsertMessage(conversation.Id, "agent", null, "Ada", "text", "Yes, we do.", delivery: "queued");
        _gateway.Enqueue(reply.Id, conversation.Id, Visitor, "Yes, we do.");
        await UntilAsync(() => Task.FromResult(_store.GetMessage(reply.Id)!.Delivery == "delivered"));
        var sent = (await TwilioAsync($"2010-04-01/Accounts/{AccountSid}/Messages.json?To={Uri.EscapeDataString(Visitor)}"))["messages"]!.AsArray();
        Assert.Contains(sent, m => m!["body"]!.GetValue<string>() == "Yes, we do." && m["from"]!.GetValue<string>() == From);
        // The reply's ExternalId is the sid that Twilio gave the sent message.
        Assert.Equal(_store.GetMessage(reply.Id)!.ExternalId, sent.First(m => m!["body"]!.GetValue<string>() == "Yes, we do.")!["sid"]!.GetValue<string>());

        // A chat relayed to an agent's phone.
        _gateway.EnqueueToAgent(conversation.Id, "+15550109999", "New SMS #1 from " + Visitor);
        // The relay to an agent's number goes out as one message to that number.
        await UntilAsync(async () => (await TwilioAsync("2010-04-01/Accounts/" + AccountSid + "/Messages.json?To=%2B15550109999"))["messages"]!.AsArray().Count == 1);
    }

    [Fact]
    public async Task NumbersAreLookedUpAndTheAccountTestedAndItsUsageRead()
    {
        var valid = await _gateway.LookupAsync("+447700900123");
        Assert.True(valid!.Valid);
        Assert.Equal("GB", valid.Country);
        // A number that is too short comes back with Valid false rather than null.
        Assert.False((await _gateway.LookupAsync("+12"))!.Valid);

        Assert.True((await _gateway.TestAsync(AccountSid, Token))["ok"]!.GetValue<bool>());
        // A wrong token gives ok false and a message that contains the 401 status.
        var wrong = await _gateway.TestAsync(AccountSid, "wrong");
        Assert.False(wrong["ok"]!.GetValue<bool>());
        Assert.Contains("401", wrong["message"]!.GetValue<string>());

        var usage = await _gateway.UsageAsync(30, refresh: false);
        Assert.Equal("0", usage["records"]![0]!["count"]!.GetValue<string>());
        // A message is sent to an agent's number so that the next usage read has something to
        // count.
        _gateway.EnqueueToAgent(1, "+15550109999", "hello");
        await UntilAsync(async () => (await TwilioAsync("2010-04-01/Accounts/" + AccountSid + "/Messages.json"))["messages"]!.AsArray().Count == 1);
        // Kept for an hour, unless asked again.
        Assert.Equal("0", (await _gateway.UsageAsync(30, refresh: false))["records"]![0]!["count"]!.GetValue<string>());
        // The first usage read is cached, so a second read without refresh still shows 0 after the
        // send. Only refresh: true asks again and sees 1.
        Assert.Equal("1", (await _gateway.UsageAsync(30, refresh: true))["records"]![0]!["count"]!.GetValue<string>());
    }

    [Fact]
    public async Task OnTheFreeLicenceTheServerHasNoSms()
    {
        // On this folder's licence, the hub leaves Sms null, even though the gateway itself
        // reports Ready.
        Assert.Null(_hub.Sms);
        Assert.True(_gateway.Ready);
        await using var chat = await Chat.CreateAsync();
        await chat.RunAsync("--settings", "set", "twilio.account_sid", AccountSid);
        await chat.StartServerAsync();
        // With the account set but no SMS entitlement, the full server doesn't route the webhook
        // and answers 404.
        using var webhook = await chat.Http.PostAsync(chat.Base + "/twilio/sms", new FormUrlEncodedContent(new Dictionary<string, string> { ["From"] = Visitor }));
        Assert.Equal(HttpStatusCode.NotFound, webhook.StatusCode);
        var token = await chat.AdminAsync();
        // Starting an SMS conversation as an administrator is refused with 403 and the code
        // not_licensed.
        var start = await chat.ApiAsync("sms.start", new { phone = Visitor, body = "Hi" }, HttpStatusCode.Forbidden, token);
        Assert.Equal("not_licensed", start["error"]!["code"]!.GetValue<string>());
    }
}
