/*
 * Serves one agent console over a WebSocket. Each incoming JSON message is read through Args, and
 * a socket that has not signed in may only send "auth". After sign-in, every request re-checks the
 * account against the store, keeps the session alive at intervals, and is passed to AgentApi with
 * an AgentContext. A successful reply echoes the request's rid. An ApiException becomes an error
 * reply with its code, message and any details, and other failures are logged and reported as
 * "internal". On close, a signed-in connection is removed from the hub under the hub's lock.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValroVel.Server.Net;
using ValroVel.Server.Storage;
using ValroVel.Server.Support;

namespace ValroVel.Server.Chat;

// One WebSocket per signed-in console. Everything the console shows comes from here: requests in, replies out,
// and pushes the hub makes when something happens for their queue.
internal sealed class AgentConnection : WebSocketSession
{
    private readonly Hub _hub;
    private readonly AgentApi _api;
    /// <summary>
    /// Tick-count milliseconds of the last sign-in or keep-alive; compared against 300000 so
    /// KeepAlive runs at most once every five minutes.
    /// </summary>
    private long _lastTouch;

    public AgentConnection(WebSocket socket, HttpRequest request, Hub hub, AgentApi api)
        : base(socket, request, hub.Config.MaxAgentFrameBytes, hub.Config.AgentRequestsPerMinute)
    {
        _hub = hub;
        _api = api;
    }

    public Agent? Agent { get; set; }
    public long SessionId { get; private set; }
    public long SessionCreatedAt { get; private set; }
    private AgentSession? _session;

    protected override async Task OnMessageAsync(JsonElement message)
    {
        var args = new Args(message);
        // Declared outside the try so both catch blocks can echo it; if reading rid itself throws,
        // it stays null and the error goes out without one.
        string? rid = null;
        try
        {
            rid = args.OptString("rid", 40);
            var type = args.String("type", 64);

            if (!Identified)
            {
                if (type != "auth")
                {
                    SendProtocolError("unauthorized", "Authenticate first (auth).", rid);
                    // The error is sent first, then the socket is closed, so the console learns
                    // why it was dropped.
                    Close(WebSocketCloseStatus.PolicyViolation, "auth first");
                    return;
                }
                await AuthAsync(args, rid);
                return;
            }

            // Re-read the account on every request, so a role change or a disabled login takes effect at once.
            var agent = _hub.Store.GetAgent(Agent!.Id);
            if (agent == null || agent.Disabled)
            {
                End("This account is no longer active.");
                return;
            }
            Agent = agent;

            // Keep the session alive while the console is open, at most once every five minutes.
            if (Environment.TickCount64 - _lastTouch > 300000L)
            {
                _lastTouch = Environment.TickCount64;
                // A false result means the session is gone server-side, so the connection is ended
                // instead of serving the request.
                if (!_api.KeepAlive(_session!, Address.ToString()))
                {
                    End("The session has expired. Sign in again.");
                    return;
                }
            }

            var ctx = new AgentContext(agent, _session!, Address.ToString(), RateKey, this, IsHttps, FromProxy);
            var data = await _api.HandleAsync(ctx, type, args);
            // Without a rid, a successful request gets no reply at all, while failures below are
            // still reported.
            if (rid != null) Send(new JsonObject { ["type"] = "reply", ["rid"] = rid, ["ok"] = true, ["data"] = data });
        }
        catch (ApiException e)
        {
            var error = new JsonObject { ["type"] = "reply", ["ok"] = false,
                ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message } };
            if (rid != null) error["rid"] = rid;
            // Details are attached only when the thrower stored a JsonNode under "details" in the
            // exception's Data.
            if (e.Data["details"] is JsonNode details) ((JsonObject)error["error"]!)["details"] = details;
            Send(error);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Error("an agent request failed", ("agent", Agent?.Username), ("error", e.ToString()));
            SendProtocolError("internal", "Something went wrong on the server.", rid);
        }
    }

    // Ends the session cleanly: tell the console why, then close.
    public void End(string reason)
    {
        Send(new JsonObject { ["type"] = "session.ended", ["reason"] = reason });
        Close(WebSocketCloseStatus.PolicyViolation, "session ended");
    }

    private async Task AuthAsync(Args args, string? rid)
    {
        // Protocol is optional; only an explicit value other than 1 is refused.
        if (args.OptLong("protocol") is { } protocol && protocol != 1)
            throw new ApiException("unsupported_protocol", "This server speaks protocol 1.");

        var status = args.Choice("status", "online", "online", "away", "offline");
        var token = args.OptString("token", 64);
        // With a token, username and password are never read; without one, both are required.
        string? username = token == null ? args.String("username", 64) : null;
        string? password = token == null ? args.Password("password") ?? throw ApiException.BadRequest("password is required.") : null;
        var client = args.OptString("client", 100) ?? "websocket";
        var ip = Address.ToString();

        JsonObject? login = null;
        if (token == null)
        {
            login = await _api.LoginAsync(username!, password!, client, ip, RateKey);
            token = login["token"]!.GetValue<string>();
        }
        // Runs on both paths, so a password login also validates the token it was just issued.
        var (_, session) = _api.Authenticate(token, ip);

        // The account and session checks, the seat claim and the hub registration all run inside
        // one locked callback.
        var data = await _hub.Locked(() =>
        {
            var agent = _hub.Store.GetAgent(session.AgentId);
            if (agent == null || agent.Disabled || !_hub.Store.SessionAlive(session.Id, Clock.Now))
                throw ApiException.Unauthorized("The session has ended. Sign in again.");

            // If no seat is free this throws before Identified is set, so the connection stays
            // unauthenticated and its next non-auth message closes it.
            _hub.RequireSeat(agent);
            _session = session;
            SessionId = session.Id;
            SessionCreatedAt = session.CreatedAt;
            _lastTouch = Environment.TickCount64;
            Agent = agent;
            Identified = true;
            _hub.AgentConnected(this, agent);
            _hub.SetStatus(agent.Id, status);
            return _api.Me(agent);
        });

        var agentNow = Agent!;
        // The token only goes back to whoever signed in with the password.
        if (login != null)
        {
            // Cloned because a JsonNode can belong to only one parent, and these values still sit
            // inside the login object.
            data["token"] = login["token"]!.DeepClone();
            data["expiresAt"] = login["expiresAt"]!.DeepClone();
        }

        Log.Info("agent connected", ("agent", agentNow.Username), ("ip", ip), ("session", session.Id));
        Send(new JsonObject { ["type"] = "reply", ["rid"] = rid, ["ok"] = true, ["data"] = data });
    }

    protected override async Task OnClosedAsync()
    {
        // A connection that never finished auth was never registered with the hub, so there is
        // nothing to undo.
        if (!Identified || Agent == null) return;
        Log.Info("agent disconnected", ("agent", Agent.Username), ("session", SessionId));
        await _hub.Locked(() => _hub.AgentDisconnected(this));
    }
}

// To know who is asking for what: which account, which session, from where.
internal sealed record AgentContext(Agent Agent, AgentSession Session, string Ip, string RateKey, AgentConnection Connection,
    // HTTPS to this server, here or at the proxy in front of it.
    bool Https = false,
    // The request came through a trusted proxy.
    bool Proxied = false);
