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
}
