using System.Net;
using System.Text.Json.Nodes;

namespace Server.Tests;

/// <summary>The chat's jobs end to end, against the server run as a process behind the licence gate.</summary>
public class ChatTests
{
    private static long Id(JsonNode? node) => node!["id"]!.GetValue<long>();

    private static Task<Peer> VisitorAsync(Chat chat, string? origin = null) => Peer.ConnectAsync(chat.Base + "/", origin);

    private static async Task<Peer> AgentAsync(Chat chat, string token)
    {
        var agent = await Peer.ConnectAsync(chat.Base + "/agent");
        await agent.RequestAsync("auth", new { token, status = "online" });
        return agent;
    }

    [Fact]
    public async Task AVisitorAndAnAgentTalkWithTypingAndReadReceipts()
    {
        await using var chat = await Chat.CreateAsync();
        await chat.StartServerAsync();
        var token = await chat.AdminAsync();
        await using var agent = await AgentAsync(chat, token);
        await using var visitor = await VisitorAsync(chat);

        await visitor.SendAsync(new { type = "hello", protocol = 1, page = new { url = "https://shop.example/pricing", title = "Pricing" } });
        var welcome = await visitor.ReceiveAsync("welcome");
        Assert.True(welcome["online"]!.GetValue<bool>());
        Assert.False(string.IsNullOrEmpty(welcome["token"]!.GetValue<string>()));
        Assert.Contains("https://shop.example/pricing", (await agent.ReceiveAsync("visitor.online"))["visitor"]!.ToJsonString());

        var sent = await visitor.RequestAsync("message", new { body = "Do you ship to Norway?", clientId = "c1" });
        var conversationId = Id(sent!["conversation"]);
        var heard = await agent.ReceiveAsync("message");
        Assert.Equal("Do you ship to Norway?", heard["message"]!["body"]!.GetValue<string>());
        await visitor.RequestAsync("typing", new { on = true });
        Assert.True((await agent.ReceiveAsync("typing"))["on"]!.GetValue<bool>());

        await agent.RequestAsync("conversation.accept", new { id = conversationId });
        await agent.RequestAsync("typing", new { conversationId, on = true });
        Assert.True((await visitor.ReceiveAsync("typing"))["on"]!.GetValue<bool>());
        var reply = await agent.RequestAsync("message.send", new { conversationId, body = "We do." });
        var answer = await visitor.ReceiveAsync("message", m => m["message"]!["sender"]!.GetValue<string>() == "agent");
        Assert.Equal("We do.", answer["message"]!["body"]!.GetValue<string>());
        Assert.Equal("ada", answer["message"]!["senderName"]!.GetValue<string>());

        await visitor.RequestAsync("read", new { upTo = Id(reply!["message"]) });
        var read = await agent.ReceiveAsync("read");
        Assert.Equal(Id(reply["message"]), read["upTo"]!.GetValue<long>());

        // The visitor's token brings back the same conversation on a new connection.
        await using var again = await VisitorAsync(chat);
        await again.SendAsync(new { type = "hello", token = welcome["token"]!.GetValue<string>() });
        var back = await again.ReceiveAsync("welcome");
        Assert.Equal(conversationId, Id(back["conversation"]));
        Assert.Equal(["Do you ship to Norway?", "We do."],
            back["messages"]!.AsArray().Where(m => m!["sender"]!.GetValue<string>() != "system").Select(m => m!["body"]!.GetValue<string>()));
    }

    [Fact]
    public async Task AVisitorGivesTheirNameAndEndsTheChat()
    {
        await using var chat = await Chat.CreateAsync();
        await chat.StartServerAsync();
        var token = await chat.AdminAsync();
        await using var agent = await AgentAsync(chat, token);
        await using var visitor = await VisitorAsync(chat);
        await visitor.SendAsync(new { type = "hello", protocol = 1, page = new { url = "https://shop.example/" } });
        await visitor.ReceiveAsync("welcome");

        await Assert.ThrowsAsync<InvalidOperationException>(() => visitor.RequestAsync("identify", new { name = "Kari", email = "kari@" }));
        Assert.Equal("Kari", (await visitor.RequestAsync("identify", new { name = "Kari", email = "kari@example.com" }))!["name"]!.GetValue<string>());
        Assert.Equal("Kari", (await agent.ReceiveAsync("visitor.updated"))["visitor"]!["name"]!.GetValue<string>());

        var conversationId = Id((await visitor.RequestAsync("message", new { body = "Hello" }))!["conversation"]);
        // Sent without a rid: the closed conversation comes before any reply would.
        await visitor.SendAsync(new { type = "end" });
        Assert.NotNull(await visitor.ReceiveAsync("conversation", m => m["conversation"]?["status"]?.GetValue<string>() == "closed"));
        var ended = await agent.ReceiveAsync("conversation", m => m["conversation"]!["status"]!.GetValue<string>() == "closed");
        Assert.Equal(conversationId, Id(ended["conversation"]));
        Assert.Equal("Kari", ended["conversation"]!["visitorName"]!.GetValue<string>());
    }

    [Fact]
    public async Task AgentsSignInUseTheirTokenAndSignOut()
    {
        await using var chat = await Chat.CreateAsync();
        await chat.StartServerAsync();
        var token = await chat.AdminAsync();
        Assert.Equal("unauthorized", (await chat.ApiAsync("login", new { username = "ada", password = "wrong password!" }, HttpStatusCode.Unauthorized))["error"]!["code"]!.GetValue<string>());
        await chat.ApiAsync("me", new { }, HttpStatusCode.Unauthorized);
        Assert.Equal("ada", (await chat.ApiAsync("me", new { }, token: token))["data"]!["agent"]!["username"]!.GetValue<string>());

        await chat.ApiAsync("password.change", new { current = "wrong password!", @new = "a new long password" }, HttpStatusCode.Forbidden, token);
        await chat.ApiAsync("password.change", new { current = "correct horse battery", @new = "a new long password" }, token: token);
        var fresh = (await chat.ApiAsync("login", new { username = "ada", password = "a new long password" }))["data"]!["token"]!.GetValue<string>();

        await chat.ApiAsync("logout", new { }, token: fresh);
        await chat.ApiAsync("me", new { }, HttpStatusCode.Unauthorized, fresh);
    }

    [Fact]
    public async Task AgentsPresenceAndCannedAnswersChangedOnOneDashboardReachTheOthers()
    {
        await using var chat = await Chat.CreateAsync();
        await chat.StartServerAsync();
        var token = await chat.AdminAsync();
        await using var admin = await AgentAsync(chat, token);
        await using var other = await AgentAsync(chat, token);

        await admin.RequestAsync("agent.save", new { username = "bob", displayName = "Bob", password = "another long password", role = "agent" });
        await other.ReceiveAsync("agents.changed");
        Assert.Contains((await other.RequestAsync("agents.list"))!["agents"]!.AsArray(), a => a!["username"]!.GetValue<string>() == "bob");

        await admin.RequestAsync("presence.set", new { status = "away" });
        Assert.NotNull(await other.ReceiveAsync("presence", m => m["status"]!.GetValue<string>() == "away"));
        Assert.False((await other.ReceiveAsync("availability"))["online"]!.GetValue<bool>());

        await admin.RequestAsync("canned.save", new { title = "Thanks", body = "Thank you!" });
        await other.ReceiveAsync("canned.changed");
    }

    /// <summary>A visitor that says hello, gives its name and address, and writes: its conversation's id.</summary>
    private static async Task<(Peer Visitor, long Conversation)> VisitorWritesAsync(Chat chat, string name, string email, string text)
    {
        var visitor = await VisitorAsync(chat);
        await visitor.SendAsync(new { type = "hello", page = new { url = "https://shop.example/" } });
        await visitor.ReceiveAsync("welcome");
        await visitor.RequestAsync("identify", new { name, email });
        var sent = await visitor.RequestAsync("message", new { body = text });
        return (visitor, Id(sent!["conversation"]));
    }

    [Fact]
    public async Task ConversationsAreAcceptedClosedReopenedArchivedAndDeletedAndVisitorsFoundAndMerged()
    {
        await using var chat = await Chat.CreateAsync();
        await chat.StartServerAsync();
        var token = await chat.AdminAsync();
        await using var agent = await AgentAsync(chat, token);
        var (first, conversation) = await VisitorWritesAsync(chat, "Kari", "kari@example.com", "Hello");
        await using var _ = first;
        var (second, other) = await VisitorWritesAsync(chat, "Kari N", "kari@example.com", "Me again");
        await using var __ = second;

        var listed = await agent.RequestAsync("conversations.list", new { filter = "waiting" });
        Assert.Equal([other, conversation], listed!["conversations"]!.AsArray().Select(c => Id(c)));
        Assert.Equal("active", (await agent.RequestAsync("conversation.accept", new { id = conversation }))!["conversation"]!["status"]!.GetValue<string>());
        // A transfer needs someone who can answer; with one seat on the free licence, nobody else is.
        var bob = await chat.RunWithInputAsync("another long password\n", "--add-agent", "bob", "--password-stdin");
        Assert.Equal(0, bob.Code);
        var bobId = Id((await agent.RequestAsync("agents.list"))!["agents"]!.AsArray().First(a => a!["username"]!.GetValue<string>() == "bob"));
        Assert.Equal("conflict", (await Assert.ThrowsAsync<InvalidOperationException>(() => agent.RequestAsync("conversation.transfer", new { id = conversation, agentId = bobId }))).Message);
        var bobToken = (await chat.ApiAsync("login", new { username = "bob", password = "another long password" }, HttpStatusCode.Forbidden))["error"]!["code"]!.GetValue<string>();
        Assert.Equal("seat_limit", bobToken);

        Assert.Equal("closed", (await agent.RequestAsync("conversation.close", new { id = conversation }))!["conversation"]!["status"]!.GetValue<string>());
        Assert.NotNull(await first.ReceiveAsync("conversation", m => m["conversation"]?["status"]?.GetValue<string>() == "closed"));
        Assert.NotEqual("closed", (await agent.RequestAsync("conversation.reopen", new { id = conversation }))!["conversation"]!["status"]!.GetValue<string>());
        await Assert.ThrowsAsync<InvalidOperationException>(() => agent.RequestAsync("conversation.archive", new { id = conversation }));
        await agent.RequestAsync("conversation.close", new { id = conversation });
        Assert.NotNull((await agent.RequestAsync("conversation.archive", new { id = conversation }))!["conversation"]!["archivedAt"]);

        // Two visitors who gave the same address are found together, and merged into one.
        var found = (await agent.RequestAsync("visitors.search", new { q = "kari@example.com" }))!["visitors"]!.AsArray();
        Assert.Equal(2, found.Count);
        var online = (await agent.RequestAsync("visitors.online"))!["visitors"]!.AsArray();
        Assert.Equal(2, online.Count);
        var ids = found.Select(v => Id(v)).Order().ToArray();
        var kept = await agent.RequestAsync("visitor.merge", new { id = ids[1], into = ids[0] });
        Assert.Equal(ids[0], Id(kept!["visitor"]));
        Assert.Single((await agent.RequestAsync("visitors.search", new { q = "kari@example.com" }))!["visitors"]!.AsArray());

        await agent.RequestAsync("conversation.close", new { id = other });
        await agent.RequestAsync("conversation.delete", new { id = other });
        await Assert.ThrowsAsync<InvalidOperationException>(() => agent.RequestAsync("conversation.get", new { id = other }));
        var started = await agent.RequestAsync("conversation.start", new { visitorId = ids[0], body = "Can I help?" });
        Assert.Equal("Can I help?", started!["message"]!["body"]!.GetValue<string>());
    }

    [Fact]
    public async Task CannedAnswersSettingsAndServerConfigChangeTheRunningServerAndAreAudited()
    {
        await using var chat = await Chat.CreateAsync();
        await chat.StartServerAsync();
        var token = await chat.AdminAsync();

        var canned = (await chat.ApiAsync("canned.save", new { title = "Thanks", shortcut = "thanks", body = "Thank you!" }, token: token))["data"]!["canned"]!;
        await chat.ApiAsync("canned.save", new { title = "Again", shortcut = "thanks", body = "Twice" }, HttpStatusCode.Conflict, token);
        Assert.Single((await chat.ApiAsync("canned.list", new { }, token: token))["data"]!["canned"]!.AsArray());
        await chat.ApiAsync("canned.delete", new { id = Id(canned) }, token: token);
        Assert.Empty((await chat.ApiAsync("canned.list", new { }, token: token))["data"]!["canned"]!.AsArray());

        Assert.True((await chat.ApiAsync("settings.get", new { }, token: token))["data"]!["settings"]!["receiptsRead"]!.GetValue<bool>());
        await chat.ApiAsync("settings.set", new { receiptsRead = false }, token: token);
        Assert.False((await chat.ApiAsync("me", new { }, token: token))["data"]!["settings"]!["receiptsRead"]!.GetValue<bool>());

        var settings = (await chat.ApiAsync("config.get", new { }, token: token))["data"]!["settings"]!.AsArray();
        Assert.Contains(settings, s => s!["key"]!.GetValue<string>() == "widget.allowed_origins");
        await chat.ApiAsync("config.set", new { values = new Dictionary<string, string> { ["widget.allowed_origins"] = "https://shop.example" } }, token: token);
        using var refused = new HttpRequestMessage(HttpMethod.Get, chat.Base + "/widget/config");
        refused.Headers.Add("Origin", "https://elsewhere.example");
        Assert.Equal(HttpStatusCode.Forbidden, (await chat.Http.SendAsync(refused)).StatusCode);
        // A change that would lock out the address it comes from is refused.
        await chat.ApiAsync("config.set", new { values = new Dictionary<string, string> { ["agents.allow"] = "10.9.9.9" } }, HttpStatusCode.Conflict, token);
        await chat.ApiAsync("config.set", new { values = new Dictionary<string, string> { ["no.such"] = "x" } }, HttpStatusCode.BadRequest, token);

        var audit = (await chat.ApiAsync("audit.list", new { }, token: token))["data"]!["entries"]!.AsArray().Select(e => e!["action"]!.GetValue<string>()).ToList();
        Assert.Contains("config.set", audit);
        Assert.Contains("login", audit);
    }

    [Fact]
    public async Task DesignsAreSavedPreviewedPublishedAndDeletedAndUploadsServed()
    {
        await using var chat = await Chat.CreateAsync();
        await chat.StartServerAsync();
        var token = await chat.AdminAsync();
        async Task<JsonNode> Api(string action, object body, HttpStatusCode status = HttpStatusCode.OK) => (await chat.ApiAsync(action, body, status, token))["data"]!;

        // A PNG uploaded under its own name is served at its url, and a design takes it as the logo.
        var png = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3 };
        var asset = (await Api("asset.upload", new { name = "logo-orange.png", data = Convert.ToBase64String(png) }))["asset"]!;
        var file = asset["fileName"]!.GetValue<string>();
        Assert.Equal(png, await chat.Http.GetByteArrayAsync($"http://127.0.0.1:{chat.Port}" + asset["url"]!.GetValue<string>()));
        Assert.Equal(HttpStatusCode.NotFound, (await chat.Http.GetAsync(chat.Base + "/assets/99-0a1b2c3d.png")).StatusCode);
        await chat.ApiAsync("asset.upload", new { name = "x.png", data = "bm90IGFuIGltYWdl" }, HttpStatusCode.BadRequest, token);

        var config = (await Api("design.default", new { }))["config"]!.AsObject();
        config["header"]!["title"] = "Ask us";
        config["header"]!["logo"] = file;
        config["colors"]!["primary"] = "#ff0000";
        // What is saved keeps the colour; what the free licence shows is the built-in one.
        var preview = await Api("design.preview", new { config });
        Assert.Equal("#ff0000", preview["config"]!["colors"]!["primary"]!.GetValue<string>());
        Assert.Contains("--lc-primary:#2563eb", preview["css"]!.GetValue<string>());
        var problems = await chat.ApiAsync("design.preview", new { config = new { width = 5 } }, token: token);
        Assert.NotEmpty(problems["data"]!["problems"]!.AsArray());

        var draft = (await Api("design.save", new { config, note = "draft" }))["design"]!;
        Assert.Equal(2, (await Api("design.list", new { }))["designs"]!.AsArray().Count);
        await Api("design.publish", new { id = Id(draft) });
        var published = JsonNode.Parse(await chat.Http.GetStringAsync(chat.Base + "/widget/config"))!;
        Assert.Equal("Ask us", published["config"]!["header"]!["title"]!.GetValue<string>());
        // On the free licence the logo and the colours are the built-in design's, whatever was saved.
        Assert.Equal("", published["config"]!["header"]!["logo"]!.GetValue<string>());
        Assert.Contains("--lc-primary:#2563eb", published["css"]!.GetValue<string>());
        Assert.Equal(file, (await Api("design.get", new { }))["design"]!["config"]!["header"]!["logo"]!.GetValue<string>());

        await chat.ApiAsync("design.delete", new { id = Id(draft) }, HttpStatusCode.Conflict, token);
        var first = (await Api("design.list", new { }))["designs"]!.AsArray().First(d => Id(d) != Id(draft));
        await Api("design.delete", new { id = Id(first) });
        Assert.Single((await Api("design.list", new { }))["designs"]!.AsArray());
        Assert.Single((await Api("asset.list", new { }))["assets"]!.AsArray());
    }

    [Fact]
    public async Task LicenceAndUpdateActionsAnswerFromTheRefusingServerAndWithoutAKey()
    {
        await using var chat = await Chat.CreateAsync();
        await chat.StartServerAsync();
        var token = await chat.AdminAsync();

        var license = (await chat.ApiAsync("license.get", new { }, token: token))["data"]!;
        Assert.Contains("free", license.ToJsonString());
        var refused = await chat.ApiAsync("license.activate", new { email = "you@example.com", key = "CHA-AAAAA-BBBBB", accept = true }, HttpStatusCode.Conflict, token);
        Assert.Equal("license_refused", refused["error"]!["code"]!.GetValue<string>());
        Assert.Equal("license_not_found", refused["error"]!["details"]!["code"]!.GetValue<string>());
        Assert.Contains("No license has that key and e-mail address.", refused["error"]!["message"]!.GetValue<string>());

        var update = (await chat.ApiAsync("update.check", new { }, token: token))["data"]!["update"]!;
        Assert.Contains("no license to ask for updates with", update["problem"]!.GetValue<string>());
        Assert.Null(update["available"]);
        Assert.Equal(update["problem"]!.GetValue<string>(), (await chat.ApiAsync("update.get", new { }, token: token))["data"]!["update"]!["problem"]!.GetValue<string>());

        var network = (await chat.ApiAsync("network.get", new { }, token: token))["data"]!;
        Assert.Equal("127.0.0.1", network["address"]!.GetValue<string>());
        Assert.False(network["https"]!.GetValue<bool>());
    }

    [Fact]
    public async Task AttachmentsAndTheDashboardAreServed()
    {
        await using var chat = await Chat.CreateAsync();
        await chat.StartServerAsync();
        var token = await chat.AdminAsync();
        await using var agent = await AgentAsync(chat, token);
        var (visitor, conversation) = await VisitorWritesAsync(chat, "Kari", "kari@example.com", "Here is a picture");
        await using var _ = visitor;
        long attachment;
        using (var store = ValroVel.Server.Storage.Store.Open(Path.Combine(chat.Folder, "chat.db")))
            attachment = store.InsertAttachment(conversation, "picture.png", "image/png", [1, 2, 3]);

        using var request = new HttpRequestMessage(HttpMethod.Get, chat.Base + "/files/" + attachment);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var file = await chat.Http.SendAsync(request);
        Assert.Equal(new byte[] { 1, 2, 3 }, await file.Content.ReadAsByteArrayAsync());
        Assert.Contains("sandbox", file.Headers.GetValues("Content-Security-Policy").Single());
        Assert.Equal(HttpStatusCode.Unauthorized, (await chat.Http.GetAsync(chat.Base + "/files/" + attachment)).StatusCode);

        // The page names its files by their hashes, and they are served under those names.
        var page = await chat.Http.GetStringAsync(chat.Base + "/dashboard/");
        var script = System.Text.RegularExpressions.Regex.Match(page, "\"assets/app\\.js\\?v=([0-9a-f]{12})\"");
        Assert.True(script.Success, page);
        using var app = await chat.Http.GetAsync(chat.Base + "/dashboard/assets/app.js?v=" + script.Groups[1].Value);
        Assert.Contains("immutable", app.Headers.CacheControl!.ToString());
        Assert.Contains("conversations.list", await app.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Found, (await new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }).GetAsync(chat.Base + "/dashboard")).StatusCode);

        // The preview is one response: its stylesheet, its script and the widget are in it.
        var preview = await chat.Http.GetStringAsync(chat.Base + "/dashboard/preview");
        Assert.DoesNotContain("src=\"assets/", preview);
        Assert.DoesNotContain("href=\"assets/preview.css", preview);
        Assert.Contains("valrovelPreview", preview);
        Assert.Contains("data-flags=\"data:image/png;base64,", preview);
    }

    [Fact]
    public async Task TheWidgetsSitesAndTheAgentsAddressesAreEnforced()
    {
        await using var chat = await Chat.CreateAsync();
        await chat.RunAsync("--settings", "set", "widget.allowed_origins", "https://shop.example");
        await chat.RunAsync("--settings", "set", "agents.allow", "10.9.9.9");
        await chat.StartServerAsync();

        await Assert.ThrowsAsync<System.Net.WebSockets.WebSocketException>(() => VisitorAsync(chat, "https://elsewhere.example"));
        await using var allowed = await VisitorAsync(chat, "https://shop.example");
        await allowed.SendAsync(new { type = "hello" });
        Assert.NotNull(await allowed.ReceiveAsync("welcome"));

        // From 127.0.0.1, which agents.allow leaves out: no API, no dashboard, no agent socket.
        var refused = await chat.ApiAsync("setup.get", new { }, HttpStatusCode.Forbidden);
        Assert.Equal("forbidden", refused["error"]!["code"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.Forbidden, (await chat.Http.GetAsync(chat.Base + "/dashboard/")).StatusCode);
        await Assert.ThrowsAsync<System.Net.WebSockets.WebSocketException>(() => Peer.ConnectAsync(chat.Base + "/agent"));
    }
}
