// Stand-in for a Remote Link Gateway, on 127.0.0.1 only: the calls Remote.Link's ViewerLink and HostLink make.
// One account, the user and password it was started with, signs in at POST api/v1/signin for a token; a viewer
// presents it on link/viewer, lists the hosts and opens sessions; a host signs in on link/host (enrolled with
// the one-use code this stand-in shows, then by proving its key, or as a quick host named by its key) and is
// offered each session with a ticket signed by this Gateway's key; link/relay pairs a session's viewer and host
// and passes their records through unread, as they are sealed end to end. Everything lives in memory while it runs.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Remote.Link;
using Remote.Link.Identity;
using Remote.Link.Tickets;
using Remote.Link.Transport;

namespace Stubs.LinkGateway;

public sealed class LinkGatewayStandIn : IAsyncDisposable
{
    /// <summary>A host the Gateway knows: enrolled (nine digits) or quick (its key's fingerprint, while connected).</summary>
    private sealed class Host
    {
        public required string Id;
        public required byte[] Key;
        public bool Quick;
        public JsonElement Info;
        public ControlConnection? Control;
    }

    /// <summary>An opened session's meeting place: the secret both sides present, each side's socket once there.</summary>
    private sealed class Relay
    {
        public required string Secret;
        public readonly TaskCompletionSource<WebSocket> Viewer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<WebSocket> Host = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int Ended;
    }

    /// <summary>The name the Gateway gives itself in welcomes, challenges and tickets.</summary>
    public const string Name = "Link gateway stand-in";

    private readonly WebApplication _app;
    private readonly string _user, _password;
    private readonly LinkKey _key = LinkKey.Create();
    private readonly ConcurrentDictionary<string, Host> _hosts = new();
    private readonly ConcurrentDictionary<string, (string Host, DateTimeOffset Expires)> _codes = new();
    private readonly ConcurrentDictionary<string, Relay> _relays = new();
    private readonly ConcurrentDictionary<string, byte> _tokens = new();
    private readonly ConcurrentDictionary<ControlConnection, byte> _viewers = new();

    /// <summary>The Gateway's address, such as http://127.0.0.1:5631/.</summary>
    public string Url { get; private set; } = "";

    /// <summary>The code the next host enrolls with, as an operator hands it out; a new one is made once it is used.</summary>
    public string EnrollCode { get; private set; } = Digits();

    private LinkGatewayStandIn(string user, string password, int port)
    {
        _user = user;
        _password = password;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        _app.UseWebSockets();
        _app.MapPost("/api/v1/signin", SignIn);
        Control("/link/viewer", ViewerAsync);
        Control("/link/host", HostAsync);
        _app.Map("/link/relay", RelayAsync);
    }

    /// <summary>Starts one for the account <paramref name="user"/>; port 0 picks a free one.</summary>
    public static async Task<LinkGatewayStandIn> StartAsync(string user, string password, int port = 0)
    {
        var standIn = new LinkGatewayStandIn(user, password, port);
        await standIn._app.StartAsync();
        standIn.Url = standIn._app.Urls.First().TrimEnd('/') + "/";
        return standIn;
    }

    public static async Task Main(string[] args)
    {
        string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        if (Option("--user") is not { } user || Option("--password") is not { } password)
        {
            Console.Error.WriteLine("Usage: LinkGateway [--port 5631] --user NAME --password PASSWORD");
            Environment.Exit(2);
            return;
        }
        await using var standIn = await StartAsync(user, password,
            int.Parse(Option("--port") ?? GatewayAddress.DefaultPort.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
        Console.WriteLine($"Link gateway stand-in on {standIn.Url} for {user}; a host enrolls with {standIn.EnrollCode} (Ctrl-C ends it)");
        await standIn._app.WaitForShutdownAsync();
    }

    private static string Digits() => RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(CultureInfo.InvariantCulture);

    private static string? Text(JsonElement element, string name) => ControlConnection.Text(element, name);

    private static bool Unattended(JsonElement info) =>
        info.ValueKind == JsonValueKind.Object && info.TryGetProperty("unattended", out var u) && u.ValueKind == JsonValueKind.True;

    private static JsonElement Info(JsonElement message) => message.TryGetProperty("info", out var info) ? info : default;

    /// <summary>Ends with the request, or when the stand-in stops.</summary>
    private CancellationTokenSource Until(HttpContext context) =>
        CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, _app.Lifetime.ApplicationStopping);

    /// <summary>A control socket: its connection, until the request ends or the stand-in stops.</summary>
    private void Control(string path, Func<ControlConnection, CancellationToken, Task> run) =>
        _app.Map(path, async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using var cancel = Until(context);
            await using var control = new ControlConnection(await context.WebSockets.AcceptWebSocketAsync());
            await run(control, cancel.Token);
        });

    private IResult SignIn(JsonElement body)
    {
        if (Text(body, "user") != _user || Text(body, "password") != _password)
        {
            return Results.Json(new { ok = false, error = new { code = "bad_credentials", message = "The user name or the password is wrong." } }, statusCode: 401);
        }
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = 0;
        return Results.Json(new { ok = true, token, account = new { username = _user, name = _user, role = "admin" } });
    }

    /// <summary>A viewer: its token and key, then listings and openings until it goes.</summary>
    private async Task ViewerAsync(ControlConnection control, CancellationToken cancel)
    {
        var auth = await control.ReadAsync(cancel);
        var key = auth is { } a && Text(a, "type") == "auth" && _tokens.ContainsKey(Text(a, "token") ?? "") ? Text(a, "key") : null;
        if (key is null)
        {
            await control.ReplyAsync("", false, null, "unauthorized", "The Gateway does not know this token: sign in again.");
            return;
        }
        // Tickets name the viewer by its key's fingerprint, which the host checks against the key on the relay.
        var viewer = LinkKey.FingerprintOf(Convert.FromBase64String(key));
        await control.SendAsync(new JsonObject
        {
            ["type"] = "welcome", ["account"] = _user, ["name"] = _user, ["role"] = "admin",
            ["gateway"] = new JsonObject { ["name"] = Name },
        });
        _viewers[control] = 0;
        try
        {
            await control.RunAsync(message =>
            {
                var rid = Text(message, "rid") ?? "";
                switch (Text(message, "type"))
                {
                    case "hosts":
                        return control.ReplyAsync(rid, true, new JsonObject { ["hosts"] = new JsonArray([.. _hosts.Values.Select(Listed)]) });
                    case "open":
                        // Off the loop: the host may take a while to answer.
                        _ = OpenAsync(control, rid, viewer, message);
                        break;
                }
                return Task.CompletedTask;
            }, cancel);
        }
        finally
        {
            _viewers.TryRemove(control, out _);
        }
    }

    private JsonNode Listed(Host host) => new JsonObject
    {
        ["id"] = host.Id, ["name"] = Text(host.Info, "name") ?? "", ["online"] = host.Control is not null,
        ["os"] = Text(host.Info, "os"), ["user"] = Text(host.Info, "user"), ["key"] = Convert.ToBase64String(host.Key),
        ["rights"] = new JsonArray([.. Rights.All.Select(r => (JsonNode)r)]), ["unattended"] = Unattended(host.Info),
    };

    /// <summary>Offers the session to the host, by id or by code, and tells the viewer where to meet it.</summary>
    private async Task OpenAsync(ControlConnection viewer, string rid, string fingerprint, JsonElement request)
    {
        var session = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        try
        {
            var id = Text(request, "host")
                ?? (Text(request, "code") is { } code && _codes.TryGetValue(code, out var shown) && shown.Expires > DateTimeOffset.UtcNow ? shown.Host : null)
                ?? throw new LinkRemoteException("bad_code", "No computer shows that code now.");
            if (!_hosts.TryGetValue(id, out var host) || host.Control is not { } control)
            {
                throw new LinkRemoteException("offline", "That computer is not connected to the Gateway.");
            }
            var ticket = SessionTicket.Create(session, host.Id, _user, Text(host.Info, "name") ?? host.Id, Name,
                Text(request, "mode") ?? "", Rights.All, Unattended(host.Info), fingerprint, DateTimeOffset.UtcNow);
            var signature = ticket.Sign(_key);
            var secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            _relays[session] = new Relay { Secret = secret };
            // The host's refusal, or its silence, comes back to the viewer under the host's own code.
            await control.RequestAsync(new JsonObject
            {
                ["type"] = "offer", ["session"] = session, ["relay"] = secret, ["ticket"] = ticket.Base64,
                ["signature"] = signature, ["timeout"] = 30,
            }, TimeSpan.FromSeconds(35));
            await viewer.ReplyAsync(rid, true, new JsonObject
            {
                ["session"] = session, ["relay"] = secret, ["ticket"] = ticket.Base64, ["signature"] = signature,
                ["host"] = new JsonObject { ["id"] = host.Id, ["name"] = ticket.Name, ["key"] = Convert.ToBase64String(host.Key) },
            });
        }
        catch (LinkRemoteException refused)
        {
            _relays.TryRemove(session, out _);
            await viewer.ReplyAsync(rid, false, null, refused.Code, refused.Message);
        }
    }

    /// <summary>A host: the challenge, its sign-in, then its requests until it goes; offers go out from OpenAsync.</summary>
    private async Task HostAsync(ControlConnection control, CancellationToken cancel)
    {
        var nonce = RandomNumberGenerator.GetBytes(32);
        await control.SendAsync(new JsonObject
        {
            ["type"] = "challenge", ["nonce"] = Convert.ToBase64String(nonce),
            ["gateway"] = new JsonObject { ["key"] = _key.PublicKeyBase64, ["name"] = Name },
        });
        if (await control.ReadAsync(cancel) is not { } first)
        {
            return;
        }
        var answer = new JsonObject();
        Host host;
        try
        {
            host = Admit(first, nonce, answer);
        }
        catch (Exception e) when (e is LinkRemoteException or LinkProtocolException or FormatException)
        {
            var code = e is LinkRemoteException r ? r.Code : e is LinkProtocolException p ? p.Code : "bad_proof";
            await control.ReplyAsync(Text(first, "rid") ?? "", false, null, code, e.Message);
            return;
        }
        host.Info = Info(first);
        host.Control = control;
        await control.ReplyAsync(Text(first, "rid") ?? "", true, answer);
        Presence(host.Id, true);
        try
        {
            await control.RunAsync(message =>
            {
                switch (Text(message, "type"))
                {
                    case "status":
                        host.Info = Info(message);
                        break;
                    case "code":
                        var expires = DateTimeOffset.UtcNow.AddMinutes(10);
                        return control.ReplyAsync(Text(message, "rid") ?? "", true, new JsonObject
                        {
                            ["code"] = Code(host.Id, expires), ["expires"] = expires.ToUnixTimeSeconds(),
                        });
                    // An audit event is taken and not kept: the stand-in has no trail.
                }
                return Task.CompletedTask;
            }, cancel);
        }
        finally
        {
            // A host that signed in again meanwhile stays online on its newer connection.
            if (host.Control == control)
            {
                host.Control = null;
                foreach (var code in _codes.Where(c => c.Value.Host == host.Id))
                {
                    _codes.TryRemove(code);
                }
                if (host.Quick)
                {
                    _hosts.TryRemove(new(host.Id, host));
                }
                Presence(host.Id, false);
            }
        }
    }

    /// <summary>The host a first message signs in: a known one proving its key, a new enrollment, or a quick host.</summary>
    private Host Admit(JsonElement message, byte[] nonce, JsonObject answer)
    {
        switch (Text(message, "type"))
        {
            case "hello":
                var id = Text(message, "host") ?? "";
                if (!_hosts.TryGetValue(id, out var known) || known.Quick)
                {
                    throw new LinkRemoteException("unknown_host", "The Gateway has no host of that name: enroll it.");
                }
                using (var key = LinkKey.FromPublic(known.Key))
                {
                    if (!key.Verify(LinkKey.Labelled("remote-link host v1", [nonce, Encoding.ASCII.GetBytes(id)]),
                            Convert.FromBase64String(Text(message, "proof") ?? "")))
                    {
                        throw new LinkRemoteException("bad_proof", "The proof does not check with the key this host enrolled with.");
                    }
                }
                return known;
            case "enroll":
                if (Text(message, "code") != EnrollCode)
                {
                    throw new LinkRemoteException("bad_code", "That enrollment code is not this Gateway's, or it was used.");
                }
                EnrollCode = Digits();
                _app.Logger.LogInformation("The next host enrolls with {Code}.", EnrollCode);
                var enrolled = new Host { Id = Digits(), Key = KeyOf(message) };
                _hosts[enrolled.Id] = enrolled;
                answer["host"] = enrolled.Id;
                return enrolled;
            case "quick":
                var quickKey = KeyOf(message);
                var quick = new Host { Id = LinkKey.FingerprintOf(quickKey), Key = quickKey, Quick = true };
                _hosts[quick.Id] = quick;
                answer["host"] = quick.Id;
                answer["code"] = Code(quick.Id, DateTimeOffset.MaxValue);
                return quick;
            default:
                throw new LinkRemoteException("unexpected", "The Gateway expected a hello, an enrollment or a quick host.");
        }
    }

    private static byte[] KeyOf(JsonElement message)
    {
        using var key = LinkKey.FromPublicBase64(Text(message, "key") ?? "");
        return key.PublicKey;
    }

    /// <summary>A nine-digit code a viewer opens the host with until it expires or the host goes.</summary>
    private string Code(string host, DateTimeOffset expires)
    {
        var code = Digits();
        _codes[code] = (host, expires);
        return code;
    }

    /// <summary>Tells every signed-in viewer that a host came or went.</summary>
    private void Presence(string host, bool online)
    {
        foreach (var viewer in _viewers.Keys)
        {
            _ = viewer.SendAsync(new JsonObject { ["type"] = "presence", ["host"] = host, ["online"] = online });
        }
    }

    /// <summary>One side of a session's relay: waits for the other side, then passes its messages on as they are.</summary>
    private async Task RelayAsync(HttpContext context)
    {
        var query = context.Request.Query;
        var side = query["side"].ToString();
        if (!context.WebSockets.IsWebSocketRequest || side is not ("viewer" or "host")
            || !_relays.TryGetValue(query["session"].ToString(), out var relay) || relay.Secret != query["key"].ToString()
            || (side == "viewer" ? relay.Viewer : relay.Host).Task.IsCompleted)
        {
            context.Response.StatusCode = 404;
            return;
        }
        using var cancel = Until(context);
        var socket = await context.WebSockets.AcceptWebSocketAsync();
        (side == "viewer" ? relay.Viewer : relay.Host).TrySetResult(socket);
        try
        {
            var other = await (side == "viewer" ? relay.Host : relay.Viewer).Task.WaitAsync(TimeSpan.FromSeconds(60), cancel.Token);
            await PumpAsync(socket, other, cancel.Token);
            if (Interlocked.Increment(ref relay.Ended) == 2)
            {
                relay.Done.TrySetResult();
            }
            // This socket stays open until the other side has said all it had to say on it.
            await relay.Done.Task.WaitAsync(cancel.Token);
        }
        catch (Exception e) when (e is TimeoutException or OperationCanceledException)
        {
        }
        finally
        {
            _relays.TryRemove(new(query["session"].ToString(), relay));
        }
    }

    private static async Task PumpAsync(WebSocket from, WebSocket to, CancellationToken cancel)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var got = await from.ReceiveAsync(buffer.AsMemory(), cancel);
                if (got.MessageType == WebSocketMessageType.Close)
                {
                    await to.CloseOutputAsync(from.CloseStatus ?? WebSocketCloseStatus.NormalClosure, from.CloseStatusDescription, cancel);
                    return;
                }
                await to.SendAsync(buffer.AsMemory(0, got.Count), got.MessageType, got.EndOfMessage, cancel);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or InvalidOperationException or ObjectDisposedException)
        {
            // One side dropped: the other goes with it.
            from.Abort();
            to.Abort();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        _key.Dispose();
    }
}
