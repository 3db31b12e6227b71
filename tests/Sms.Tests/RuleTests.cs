/*
 * Tests the library's rules in-process, without the program. It covers the Twilio client's paging
 * and error mapping, phone number normalising and countries, SMS segment counting, the block list,
 * which numbers a licence keeps in service, and the on-disk stores for messages, contacts and
 * media. Tests that touch disk each take a fresh temporary directory. The Answer handler lets a
 * test give TwilioClient any HTTP response and see how it becomes a TwilioException.
 */
using System.Net;
using System.Text;
using Sms.Accounts;
using Sms.Blocking;
using Sms.Licensing;
using Sms.Messages;
using Sms.Phones;
using Sms.Twilio;
using Stubs.Twilio;

namespace Sms.Tests;

public class RuleTests
{
    private const string AccountSid = "AC0123456789abcdef0123456789abcdef";

    /// <summary>Answers every request with one response of the test's own.</summary>
    private sealed class Answer(HttpStatusCode status, string body, string type = "application/json") : HttpMessageHandler
    {
        /// <summary>
        /// Builds a new response on each call, so repeated requests each get their own content with
        /// the status, body and media type passed to the constructor.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, type) });
    }

    [Fact]
    public async Task TheClientPagesThroughMessagesAndMapsTwiliosRefusals()
    {
        // Five messages are posted to the inbound endpoint of the server's one number, so there is
        // something to page through.
        await using var twilio = await TwilioStandIn.StartAsync(AccountSid, "token", ["+15550100001"]);
        using var http = new HttpClient();
        for (var i = 0; i < 5; i++)
            await http.PostAsync(twilio.Url + "stub/inbound", new FormUrlEncodedContent(new Dictionary<string, string> { ["From"] = "+447700900123", ["Body"] = "m" + i }));
        using var client = new TwilioClient(new TwilioCredentials(AccountSid, null, "token"), null, new Uri(twilio.Url));
        var pages = new List<int>();
        // With PageSize 2, five messages come back as pages of 2, 2 and 1. SentOnOrAfter is
        // today's UTC date, which still includes the messages just posted.
        await foreach (var page in client.ListMessagesAsync(new MessageQuery(To: "+15550100001", SentOnOrAfter: DateOnly.FromDateTime(DateTime.UtcNow), PageSize: 2)))
            pages.Add(page.Count);
        Assert.Equal([2, 2, 1], pages);
        Assert.Equal("Stand-in account", (await client.GetAccountAsync()).FriendlyName);
        Assert.Equal(["+15550100001"], (await client.ListNumbersAsync()).Select(n => n.PhoneNumber));

        // Only the token differs, and the refusal is marked Unauthorized with code 20003.
        using var wrong = new TwilioClient(new TwilioCredentials(AccountSid, null, "wrong"), null, new Uri(twilio.Url));
        var refused = await Assert.ThrowsAsync<TwilioException>(() => wrong.GetAccountAsync());
        Assert.True(refused.Unauthorized);
        Assert.Equal(20003, refused.Code);

        // Builds a client whose every request gets the one given response, and returns the
        // exception GetAccountAsync throws for it.
        async Task<TwilioException> From(HttpStatusCode status, string body, string type = "application/json")
        {
            using var answering = new Answer(status, body, type);
            using var fake = new TwilioClient(new TwilioCredentials(AccountSid, null, "token"), answering);
            return await Assert.ThrowsAsync<TwilioException>(() => fake.GetAccountAsync());
        }
        // A 429 becomes advice to try again later and is not treated as Unauthorized.
        var busy = await From(HttpStatusCode.TooManyRequests, """{"code":20429,"message":"Too many requests"}""");
        Assert.Contains("tried again in a while", busy.Message);
        Assert.False(busy.Unauthorized);
        // A 400 with a JSON error body puts Twilio's own code into the message.
        Assert.Contains("(Twilio error 21211)", (await From(HttpStatusCode.BadRequest, """{"code":21211,"message":"Invalid 'To'"}""")).Message);
        // A 200 answer that is not JSON is reported as unreadable. A non-JSON 502 falls back to
        // naming the HTTP status.
        Assert.Contains("could not be read", (await From(HttpStatusCode.OK, "<html>", "text/html")).Message);
        Assert.Contains("HTTP 502", (await From(HttpStatusCode.BadGateway, "<html>", "text/html")).Message);
    }

    [Fact]
    public void PhoneNumbersAreNormalisedAndTheirCountriesTold()
    {
        // A leading 0 is dropped after country code 44: "07700 900123" becomes +447700900123. With
        // 39 the 0 stays, so the trunk zero is not dropped for every code.
        Assert.Equal("+447700900123", PhoneNumber.Normalize("07700 900123", "44"));
        Assert.Equal("+15551234567", PhoneNumber.Normalize("(555) 123-4567", "1"));
        // A "00" prefix is read as "+", with no country argument needed.
        Assert.Equal("+4790000001", PhoneNumber.Normalize("0047 900 00 001"));
        Assert.Equal("+390612345678", PhoneNumber.Normalize("0612345678", "39"));
        // A number with no prefix and no country, or with letters, gives null.
        Assert.Null(PhoneNumber.Normalize("555 1234"));
        Assert.Null(PhoneNumber.Normalize("+44 77a"));
        Assert.True(PhoneNumber.IsE164("+4790000001"));
        // A number whose first digit after "+" is 0 is not accepted as E.164.
        Assert.False(PhoneNumber.IsE164("+0123456789"));
        Assert.Equal("GB", Countries.Of("+447700900123")!.Code);
        // +1809 resolves to DO rather than to +1 alone, so Countries.Of looks past the shared
        // calling code.
        Assert.Equal("DO", Countries.Of("+18095551234")!.Code);
        Assert.Equal("+1 555-123-4567", PhoneNumber.Display("+15551234567"));
        Assert.Null(Countries.Of("not a number"));
    }

    [Fact]
    public void SegmentsCountGsmAndUnicodeParts()
    {
        // 160 GSM characters fill one part with 0 units left. At 161, concatenated parts hold 153
        // each, so 2 parts leave 2 × 153 − 161 = 145.
        Assert.Equal(new Segments(false, 1, 160, 0), Segments.Of(new string('a', 160)));
        Assert.Equal(new Segments(false, 2, 161, 145), Segments.Of(new string('a', 161)));
        // An extension character takes two units.
        Assert.Equal(new Segments(false, 1, 2, 158), Segments.Of("€"));
        // ę needs Unicode, where one part holds 70: two characters leave 68, and 71 characters
        // take two parts.
        Assert.Equal(new Segments(true, 1, 2, 68), Segments.Of("hé".Replace('é', 'ę')));
        Assert.Equal(2, Segments.Of(new string('ę', 71)).Parts);
        // Empty text counts as zero parts.
        Assert.Equal(0, Segments.Of("").Parts);
    }

    [Fact]
    public void TheBlockListJudgesByNameCountryAndTheAllowList()
    {
        var list = new BlockList(Directory.CreateTempSubdirectory().FullName);
        // A paid entitlement with blocking by country.
        var paid = new SmsEntitlements("pro", -1, Countries: true);
        Assert.False(list.Judge("+447700900123", paid).Blocked);

        list.Block("+447700900123", note: "spam");
        // A block by number applies even under the free licence, and Named tells it apart from a
        // country rule.
        var named = list.Judge("+447700900123", SmsEntitlements.Free);
        Assert.True(named.Blocked && named.Named);

        // Lowercase "no" is accepted and reported as "country:NO". blockUnknown makes a number
        // with no known country come back as "unknown".
        list.SetCountries(["no"], CountryMode.Block, blockUnknown: true);
        var norway = list.Judge("+4790000001", paid);
        Assert.True(norway.Blocked);
        Assert.Equal("country:NO", norway.Code);
        Assert.False(norway.Named);
        // The free licence has no blocking by country.
        Assert.False(list.Judge("+4790000001", SmsEntitlements.Free).Blocked);
        Assert.Equal("unknown", list.Judge("+999", paid).Code);

        // AllowOnly GB blocks every other country until a number is allowed on its own.
        list.SetCountries(["GB"], CountryMode.AllowOnly, blockUnknown: false);
        Assert.True(list.Judge("+4790000001", paid).Blocked);
        list.Allow("+4790000001");
        Assert.False(list.Judge("+4790000001", paid).Blocked);
        // Allowing takes the sender off the blocked list.
        list.Allow("+447700900123");
        Assert.False(list.IsBlocked("+447700900123"));
    }

    [Fact]
    public void LicensedNumbersKeepTheEarliestInServiceAndRefuseTheRest()
    {
        // Each number is dated the given number of days after the epoch, so the day sets which one
        // is earliest.
        ChosenNumber Number(string n, int day) => new(n, "PN" + day, n, DateTimeOffset.UnixEpoch.AddDays(day));
        // +15550100001 appears twice, on day 1 and on day 3.
        var numbers = new[] { Number("+15550100002", 2), Number("+15550100001", 1), Number("+15550100001", 3) };
        var free = new LicensedNumbers(SmsEntitlements.Free, numbers);
        // The free licence keeps only the earliest number, and the duplicate is listed once.
        // Refusal returns null for a number in service and a message naming the free licence
        // otherwise.
        Assert.Equal(["+15550100001"], free.InService);
        Assert.Equal(["+15550100002"], free.Unlicensed);
        Assert.Null(free.Refusal("+15550100001"));
        Assert.Contains("free license", free.Refusal("+15550100002"));
        // The pro entitlement keeps both distinct numbers.
        Assert.Equal(2, new LicensedNumbers(new SmsEntitlements("pro", -1, true), numbers).InService.Count);
    }

    [Fact]
    public void TheMessageStoreKeepsChecksChangesAndDeletesAndWritesWhole()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var store = new MessageStore(folder);
        // Inbound messages swap From and To. The creation time is the epoch plus as many hours as
        // the SID has characters, so SM1 sorts before SM22.
        TwilioMessage Message(string sid, string status, bool inbound) => new(sid, inbound ? "+447700900123" : "+15550100001",
            inbound ? "+15550100001" : "+447700900123", "body " + sid, status, inbound ? "inbound" : "outbound-api",
            DateTimeOffset.UnixEpoch.AddHours(sid.Length), DateTimeOffset.UnixEpoch, 0, 1, null, null, null, null);

        var arrived = new List<string>();
        // Keep returns true for a new SID and calls the callback. For a SID it already has, it
        // returns false and does not call the callback.
        Assert.True(store.Keep(Message("SM1", "received", true), m => arrived.Add(m.Sid)));
        Assert.False(store.Keep(Message("SM1", "received", true), m => arrived.Add(m.Sid)));
        Assert.True(store.Keep(Message("SM22", "queued", false)));
        // The same SID with a new status returns false, yet the status is updated, as the reload
        // shows "delivered".
        Assert.False(store.Keep(Message("SM22", "delivered", false)));
        Assert.Equal(["SM1"], arrived);
        store.Checked("+15550100001", DateTimeOffset.UnixEpoch.AddDays(1));
        // Change returns whether the SID was found under that number.
        Assert.True(store.Change("+15550100001", "SM1", m => m.Read = false));
        Assert.False(store.Change("+15550100001", "SM9", m => m.Read = false));
        store.Save();
        // After Save no *.new file is left behind in the messages folder.
        Assert.Empty(Directory.GetFiles(DataDirectory.Messages(folder), "*.new"));

        // A new store reads back the last check, the statuses and the read state from disk.
        var again = new MessageStore(folder);
        Assert.Equal(DateTimeOffset.UnixEpoch.AddDays(1), again.LastChecked("+15550100001"));
        Assert.Equal("delivered", again.All("+15550100001").Single(m => m.Sid == "SM22").Status);
        // One conversation with the other party: SM1 is unread and SM22 is sent, giving 1 unread
        // out of 2.
        var conversation = Assert.Single(again.Conversations(null, _ => false));
        Assert.Equal((1, 2), (conversation.Unread, conversation.Count));
        // Blocking keeps what came in apart; what was sent stays in the conversation.
        Assert.Equal(1, again.MarkBlocked("+447700900123", "spam"));
        Assert.Equal(1, Assert.Single(again.Conversations(null, _ => false)).Count);
        Assert.Equal(2, again.Delete(again.All("+15550100001")));
        Assert.Empty(again.All("+15550100001"));
    }

    [Fact]
    public void ContactsAndMediaAreKeptOnDisk()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Names are trimmed and read back by a new book. Matching ignores case, and a number
        // without a name is displayed formatted.
        var book = new ContactBook(folder);
        book.Name("+447700900123", "  Kari ");
        Assert.Equal("Kari", new ContactBook(folder).NameOf("+447700900123"));
        Assert.True(book.Matches("+447700900123", "kar"));
        Assert.Equal("+1 555-010-0001", book.Display("+15550100001"));
        // A blank name removes the entry.
        book.Name("+447700900123", " ");
        Assert.Null(new ContactBook(folder).NameOf("+447700900123"));

        var media = new MediaCache(folder);
        // Files are numbered from 1 and take their extension from the media type, ignoring its
        // parameters.
        var files = media.Keep("SM1", [("image/png", [1]), ("image/jpeg; charset=x", [2])]);
        Assert.Equal(["1.png", "2.jpg"], files.Select(Path.GetFileName));
        // Keeping the same SID again replaces the earlier files.
        Assert.Equal(["1.png"], media.Keep("SM1", [("image/png", [3])]).Select(Path.GetFileName));
        Assert.Equal([3], File.ReadAllBytes(media.Files("SM1")[0]));
        media.Delete("SM1");
        Assert.False(media.Has("SM1"));
    }
}
