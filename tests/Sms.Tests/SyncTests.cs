using System.Net;
using System.Text;
using Sms;
using Sms.Accounts;
using Sms.Blocking;
using Sms.Licensing;
using Sms.Messages;
using Sms.Syncing;
using Sms.Twilio;
using Stubs.Twilio;

namespace Sms.Tests;

/// <summary>MessageSync against the Twilio stand-in, over an account of two numbers.</summary>
public sealed class SyncTests : IAsyncLifetime
{
    private const string AccountSid = "AC0123456789abcdef0123456789abcdef", Token = "token0123456789";
    private const string First = "+15550100001", Second = "+15550100002";

    private sealed class Plain : ISecretProtector
    {
        public string Protect(string secret) => secret;
        public string Unprotect(string protectedSecret) => protectedSecret;
    }

    private TwilioStandIn _twilio = null!;
    private readonly string _folder = Directory.CreateTempSubdirectory("sms-").FullName;
    private SmsEntitlements _entitlements = SmsEntitlements.Free;
    private AccountStore _accounts = null!;
    private MessageStore _messages = null!;
    private BlockList _blocking = null!;
    private MediaCache _media = null!;

    public async Task InitializeAsync()
    {
        _twilio = await TwilioStandIn.StartAsync(AccountSid, Token, [First, Second]);
        _accounts = new AccountStore(_folder);
        _accounts.Save(new SavedAccount
        {
            AccountSid = AccountSid, Secret = Token,
            Numbers = [new(First, "PN1", "first", DateTimeOffset.UnixEpoch), new(Second, "PN2", "second", DateTimeOffset.UnixEpoch.AddDays(1))],
        });
        _messages = new MessageStore(_folder);
        _blocking = new BlockList(_folder);
        _media = new MediaCache(_folder);
    }

    public async Task DisposeAsync() => await _twilio.DisposeAsync();

    private TwilioClient Client(SavedAccount account) => new(account.Credentials(new Plain()), null, new Uri(_twilio.Url));

    private MessageSync Sync() => new(_accounts, _messages, _blocking, () => _entitlements, () => new AppSettings(), Client, _media);

    private static async Task<SyncReport> RoundAsync(MessageSync sync)
    {
        var done = new TaskCompletionSource<SyncReport>();
        sync.Synced += report => done.TrySetResult(report);
        sync.Nudge();
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    private async Task InboundAsync(string from, string to, string body, byte[]? picture = null)
    {
        using var http = new HttpClient();
        var form = new Dictionary<string, string> { ["From"] = from, ["To"] = to, ["Body"] = body };
        if (picture is not null) form["MediaBase64"] = Convert.ToBase64String(picture);
        (await http.PostAsync(_twilio.Url + "stub/inbound", new FormUrlEncodedContent(form))).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task ARoundTakesInWhatCameToTheNumbersInServiceAndKeepsBlockedSendersApart()
    {
        using var sync = Sync();
        await InboundAsync("+447700900123", First, "Hello from London");
        await InboundAsync("+447700900999", Second, "To the second number");
        _blocking.Block("+4790000001");
        await InboundAsync("+4790000001", First, "Spam");

        var report = await RoundAsync(sync);
        Assert.Null(report.Problem);
        // The free licence keeps one number in service: the second number's message waits.
        Assert.Equal(["Hello from London"], report.Arrived.Select(m => m.Body));
        Assert.Equal(["Spam"], report.Blocked.Select(m => m.Body));
        Assert.Equal(1, _messages.UnreadCount(_ => false));
        Assert.NotNull(_messages.LastChecked(First));
        Assert.Null(_messages.LastChecked(Second));
        Assert.Contains(_messages.BlockedMessages(), m => m.Body == "Spam" && m.Blocked is not null);

        // Nothing is taken in twice, and a paid licence brings in the second number.
        _entitlements = new SmsEntitlements("pro", -1, true);
        report = await RoundAsync(sync);
        Assert.Equal(["To the second number"], report.Arrived.Select(m => m.Body));

        // Blocking by country, where the licence has it: the sender goes on the list by its country.
        _blocking.SetCountries(["NO"], CountryMode.Block, blockUnknown: false);
        await InboundAsync("+4790000002", First, "Hei");
        report = await RoundAsync(sync);
        Assert.Equal(["Hei"], report.Blocked.Select(m => m.Body));
        Assert.Equal("country:NO", _blocking.Find("+4790000002")!.Reason);
    }

    [Fact]
    public async Task SentMessagesAndTheirPicturesAreFollowedAndDeletedAtTwilio()
    {
        using var sync = Sync();
        var picture = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 42 };
        var steps = new List<string>();
        var sent = await sync.SendAsync(First, "+447700900123", "See this", [new Attachment("cat.png", "image/png", picture)], new Progress<string>(steps.Add));
        Assert.Equal("queued", sent.Status);
        Assert.Equal(1, sent.NumMedia);
        Assert.NotNull(_accounts.Account!.Pictures);
        Assert.Single(_accounts.Account.Pictures.Pictures);
        Assert.Equal(picture, File.ReadAllBytes(Assert.Single(_media.Files(sent.Sid))));

        // The status moves on, and the next round keeps it.
        await Task.Delay(_twilio.Step * 3);
        await RoundAsync(sync);
        var stored = Assert.Single(_messages.All(First), m => m.Sid == sent.Sid);
        Assert.Equal("delivered", stored.Status);

        // Not on the licence: refused before anything is sent.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => sync.SendAsync(Second, "+447700900123", "No", []));
        Assert.Contains("free license", refused.Message);

        // A picture that came in is fetched into the media cache.
        await InboundAsync("+447700900123", First, "Back at you", picture);
        var report = await RoundAsync(sync);
        var inbound = Assert.Single(report.Arrived);
        _media.Delete(inbound.Sid);
        Assert.Equal(picture, File.ReadAllBytes(Assert.Single(await sync.MediaAsync(inbound))));
        var plain = await sync.SendAsync(First, "+447700900123", "Just words", []);
        Assert.Empty(await sync.MediaAsync(StoredMessage.FromTwilio(plain)));

        Assert.Equal(2, await sync.DeleteAtTwilioAsync([stored, inbound]));
        Assert.All(_messages.All(First).Where(m => m.Sid == stored.Sid || m.Sid == inbound.Sid), m => Assert.True(m.DeletedAtTwilio));
        using var client = Client(_accounts.Account);
        Assert.Equal(404, (await Assert.ThrowsAsync<TwilioException>(() => client.GetMessageAsync(stored.Sid))).Status);
    }

    [Fact]
    public async Task TextsOfTheSameSecondAreKeptInTheOrderTheyCameIn()
    {
        using var sync = Sync();
        // Twilio's times are to the second: both come in at the start of one.
        await Task.Delay(1000 - DateTime.UtcNow.Millisecond);
        await InboundAsync("+447700900123", First, "One");
        await InboundAsync("+447700900123", First, "Two");

        await RoundAsync(sync);
        Assert.Equal(["One", "Two"], _messages.Thread(First, "+447700900123").Select(m => m.Body));
    }

    [Fact]
    public async Task ARoundWithoutAnAccountOrWithAWrongTokenSaysSo()
    {
        using var sync = Sync();
        _accounts.Save(_accounts.Account! with { Secret = "wrong" });
        var report = await RoundAsync(sync);
        Assert.True(report.Unauthorized);
        Assert.Contains("did not accept", report.Problem);

        _accounts.Remove();
        Assert.Equal("No Twilio account is set up", (await RoundAsync(sync)).Problem);
    }
}
