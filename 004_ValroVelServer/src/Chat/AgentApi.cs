/*
 * Handles every request an agent's client makes once it has been parsed. That covers sign-in
 * behind address, pair and username failure limiters, the first-run creation of the initial
 * administrator, and session checks and extension. A single dispatcher, HandleAsync, routes each
 * named action to its handler: conversations, visitors, canned responses, designs, assets,
 * licensing, updates, settings and SMS. Plain reads go straight to the Store, while anything
 * touching live rooms, seats, presence or broadcasts runs inside the hub's lock through
 * _hub.Locked. Slow work such as password hashing, phone lookups and license register calls is
 * done before that lock is taken. Handlers return a JsonObject to send, or null when there is
 * nothing to reply, and report refusals by throwing ApiException.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValroVel.Server.Configuration;
using ValroVel.Server.Design;
using ValroVel.Server.Hosting;
using ValroVel.Server.Licensing;
using ValroVel.Server.Net;
using ValroVel.Server.Storage;
using ValroVel.Server.Support;
using Welradex.Licensing;

namespace ValroVel.Server.Chat;

/// <summary>
/// Every action an agent takes: signing in and out, handling conversations, and the dashboard's management of
/// agents, settings, widget design and updates. Returns the JSON for a reply; only administrators reach the
/// ones that change the server.
/// </summary>
internal sealed class AgentApi
{
    /// <summary>
    /// The hub owns the live state and the lock; Store and Config below are read through it on
    /// every use, so a reloaded configuration is seen without rebuilding this object.
    /// </summary>
    private readonly Hub _hub;
    /// <summary>
    /// Caps concurrent password verifications in LoginAsync at the processor count, never fewer
    /// than two: a one-core machine gets 2 slots, an eight-core one 8. Callers beyond that wait
    /// asynchronously for a slot rather than piling work onto the thread pool.
    /// </summary>
    private readonly SemaphoreSlim _hashing = new(Math.Max(2, Environment.ProcessorCount));
    /// <summary>
    /// Failure limiter shared by the "ip:", "pair:" and "setup:" keys; Apply replaces it with a new
    /// instance, which is why it is not readonly.
    /// </summary>
    private RateLimiter _failures;
    /// <summary>
    /// Failure limiter keyed by "user:" plus the lowercased username, built with ten times the
    /// figures of _failures.
    /// </summary>
    private RateLimiter _usernameFailures;

    /// <summary>
    /// Both limiters are built from the configuration the hub holds at construction; later changes
    /// reach them only through Apply.
    /// </summary>
    public AgentApi(Hub hub)
    {
        _hub = hub;
        (_failures, _usernameFailures) = FailureLimitersFor(hub.Config);
    }

    /// <summary>
    /// Read afresh from the hub each time, so values such as SessionHours and SessionMaxDays follow
    /// a configuration reload.
    /// </summary>
    private ServerConfig Config => _hub.Config;

    /// <summary>
    /// Builds both limiters from LoginAttemptsPer15Minutes: the first argument is the setting
    /// divided by 15, the second the setting itself. With 15 attempts the address limiter gets
    /// (1.0, 15) and the username limiter, ten times both, gets (10.0, 150).
    /// </summary>
    private static (RateLimiter Address, RateLimiter Username) FailureLimitersFor(ServerConfig config)
    {
        var per15Minutes = config.LoginAttemptsPer15Minutes;
        return (new RateLimiter(per15Minutes / 15.0, per15Minutes), new RateLimiter(per15Minutes * 10 / 15.0, per15Minutes * 10));
    }

    /// <summary>
    /// Called with the new and the previous configuration. Only a changed attempt count rebuilds
    /// the limiters, and rebuilding discards every failure counted so far; any other setting change
    /// leaves existing lockouts in place.
    /// </summary>
    public void Apply(ServerConfig config, ServerConfig old)
    {
        if (config.LoginAttemptsPer15Minutes != old.LoginAttemptsPer15Minutes)
            (_failures, _usernameFailures) = FailureLimitersFor(config);
    }

    private Store Store => _hub.Store;

    // --- signing in and out -------------------------------------------------

    public async Task<JsonObject> LoginAsync(string username, string password, string client, string ip, string rateKey)
    {
        // Two limiters: one per address (a spray of usernames from the same place is locked out), and one per
        // username from anywhere (a botnet that spreads its tries across many addresses still gets locked out
        // once it keeps trying the same name). A username that has hit its own limit is locked only for an
        // address that has failed recently itself, so a real agent signing in from a clean address still gets in.
        // Normalise the case: ".max" and ".MAX" are the same name to the database (which compares without regard
        // to case), so they must be the same name to the limiters too, or a name is locked out twice over.
        username = username.Trim();
        // rateKey, not ip, names the caller for limiting; ip is kept only for logs and the audit
        // trail. The pair and user keys use the lowercased name, so one name typed in different
        // cases shares a bucket.
        var ipKey = "ip:" + rateKey;
        var pairKey = "pair:" + rateKey + ":" + username.ToLowerInvariant();
        var userKey = "user:" + username.ToLowerInvariant();
        // Refused when the address bucket or the address-and-name bucket cannot take another
        // failure, or when the name's own bucket is empty and the address bucket is not full.
        // Example: a name exhausted by failures from elsewhere, tried from an address whose bucket
        // is full, fails the third test's second half and goes on to verification.
        if (!_failures.CanTake(ipKey) || !_failures.CanTake(pairKey) ||
            (!_usernameFailures.CanTake(userKey) && !_failures.IsFull(ipKey)))
        {
            Log.Debug("sign-in throttled", ("username", username), ("ip", ip));
            // The wait shown is the longer of the address and pair waits; the username limiter's
            // wait is not part of the figure.
            throw ApiException.RateLimited(
                $"Too many failed sign-ins. Try again in {Math.Max(_failures.RetryAfterSeconds(ipKey), _failures.RetryAfterSeconds(pairKey))} seconds.");
        }

        // A real agent and an unknown one take equally long to answer (one hash either way), so the response
        // time does not reveal whether a username exists.
        var credentials = Store.GetAgentCredentials(username);

        // Only as many verifications as there are processors (at least two) run at once, so a flood of sign-in
        // attempts cannot tie up the whole machine.
        await _hashing.WaitAsync();
        bool valid;
        try
        {
            // Task.Run moves the CPU-heavy verification off the request thread. With no
            // credentials, PasswordHasher.Decoy stands in as the hash, and whatever it yields is
            // overruled below by the null check.
            valid = await Task.Run(() => PasswordHasher.Verify(password, credentials?.Hash ?? PasswordHasher.Decoy));
        }
        finally
        {
            // Released in finally, so a Verify that throws cannot keep a slot and shrink the pool
            // for the life of the process.
            _hashing.Release();
        }

        // An unknown name always fails here, because credentials is tested before valid.
        if (credentials is null || !valid)
        {
            // One wrong password charges all three buckets: once for the address, once for the
            // address with this name and once for the name from anywhere.
            _failures.TryTake(ipKey);
            _failures.TryTake(pairKey);
            _usernameFailures.TryTake(userKey);
            // For an unknown name the audit entry carries no agent id, only the name as typed.
            Store.Audit(credentials?.Agent.Id, "login.failed", username, ip);
            Log.Warn("failed sign-in", ("username", username), ("ip", ip));
            throw ApiException.Unauthorized("Wrong username or password.");
        }

        // credentials is a nullable struct, hence .Value; it is known to hold a value past the
        // check above.
        var agent = credentials.Value.Agent;
        // A disabled account is refused only after its password proves right, and this refusal
        // charges no limiter.
        if (agent.Disabled)
        {
            Store.Audit(agent.Id, "login.disabled", null, ip);
            throw ApiException.Forbidden("This account is disabled.");
        }

        // Checked (and the seat taken) only once the password is right.
        try
        {
            // AdmitSignIn runs under the hub lock, where seats are counted. A refusal with code
            // seat_limit is audited with the client name and rethrown; any other ApiException
            // passes through unaudited.
            await _hub.Locked(() => _hub.AdmitSignIn(agent));
        }
        catch (ApiException e) when (e.Code == "seat_limit")
        {
            Store.Audit(agent.Id, "login.seat_limit", client, ip);
            throw;
        }

        // Only the address-and-name bucket is cleared on success; the address and username buckets
        // keep the failures they have counted.
        _failures.Reset(pairKey);
        // When NeedsRehash reports the stored hash as out of date, the password just verified is
        // hashed again and stored, so the record is brought up to date on a successful sign-in.
        if (PasswordHasher.NeedsRehash(credentials.Value.Hash))
            Store.SetPasswordHash(agent.Id, PasswordHasher.Hash(password));

        // Only the token's hash goes into the store. The raw token leaves the server once, in this
        // reply, and Authenticate hashes what the client sends in order to find the session.
        var token = Secrets.NewToken();
        var now = Clock.Now;
        // The first expiry is now plus SessionHours; KeepAlive later pushes it forward, never past
        // SessionMaxDays after creation.
        var session = Store.CreateSession(agent.Id, Secrets.HashToken(token), client, ip, now + Clock.Hours(Config.SessionHours));
        Store.TouchAgentLogin(agent.Id);
        Store.Audit(agent.Id, "login", client, ip);
        Log.Info("agent signed in", ("agent", agent.Username), ("ip", ip), ("client", client));
        // The reply carries the raw token, the session's expiry and the agent's payload. The third
        // argument is true, as it is for an agent's own row in agents.list.
        return new JsonObject
        {
            ["token"] = token,
            ["expiresAt"] = session.ExpiresAt,
            ["agent"] = Payloads.Agent(agent, _hub.StatusOf(agent.Id), true, _hub.TextsChats(agent))
        };
    }

    // --- the first administrator ---------------------------------------------

    private string DataDirectory => Path.GetDirectoryName(Config.DatabasePath)!;

    /// <summary>True while no one is signed up: the only way in is the setup code.</summary>
    public bool SetupOpen => Store.CountAgents() == 0;

    /// <summary>The setup code, if the page should be asking for it.</summary>
    public string? OpenSetupCode()
    {
        // Once any agent exists, the setup code file is removed on the next call here, so it
        // cannot be shown again; null tells the page not to ask for it.
        if (!SetupOpen)
        {
            SetupCode.Clear(DataDirectory);
            return null;
        }
        return SetupCode.Get(DataDirectory);
    }

    /// <summary>
    /// The page reads this to choose between the setup form and the sign-in form; 10 is the figure
    /// reported to it and is not read from PasswordHasher here.
    /// </summary>
    public JsonObject SetupState() => new()
    {
        ["open"] = SetupOpen,
        ["minimumPasswordLength"] = 10
    };

    public async Task<JsonObject> SetupAsync(Args args, string ip, string rateKey)
    {
        // Setup attempts are limited per address under their own "setup:" key in the same limiter
        // as sign-ins. This limit is checked before anything else, including whether setup is
        // still open.
        var key = "setup:" + rateKey;
        if (!_failures.CanTake(key))
            throw ApiException.RateLimited($"Too many wrong setup codes. Try again in {_failures.RetryAfterSeconds(key)} seconds.");
        // An early refusal; the same test is repeated under the hub lock below, and that one
        // decides.
        if (!SetupOpen)
            throw ApiException.Conflict("The setup is done: there is an administrator. Sign in.");

        // Trying a wrong code counts against the address like a failed sign-in.
        if (!SetupCode.Matches(DataDirectory, args.String("code", 64)))
        {
            _failures.TryTake(key);
            Store.Audit(null, "setup.failed", "a wrong setup code", ip);
            Log.Warn("first-run setup: a wrong setup code", ("ip", ip));
            throw ApiException.Forbidden("That is not the setup code. On the server, \"chat --server-status\" shows it.");
        }

        // Same character rule as IsUsername. args.String caps the length at 64 before the trim,
        // and the test here refuses anything under two characters once it is trimmed.
        var username = args.String("username", 64).Trim();
        if (username.Length < 2 || !username.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '@'))
            throw ApiException.BadRequest("The username is 2 to 64 letters, digits, . - _ and @.");
        // A missing or empty display name falls back to the username.
        var displayName = args.OptString("displayName", 80) is { Length: > 0 } named ? named : username;
        // A missing password becomes the empty string and goes through PasswordHasher's check like
        // any other.
        var password = args.Password("password") ?? "";
        if (PasswordHasher.Weakness(password) is { } weak)
            throw ApiException.BadRequest(weak);

        // The password is hashed on the thread pool, the same as every other sign-in.
        var hash = await Task.Run(() => PasswordHasher.Hash(password));

        // Creating the administrator runs under the hub lock, so two requests holding the code
        // cannot both find zero agents.
        await _hub.Locked(() =>
        {
            // Checked again now there is nothing to race it - two people with the code could otherwise both get in.
            if (!SetupOpen)
                throw ApiException.Conflict("The setup is done: there is an administrator. Sign in.");
            // Role "admin", with true in the place SaveAgentAsync fills with receivesNew.
            var agent = Store.CreateAgent(username, displayName, hash, "admin", true);
            Store.Audit(agent.Id, "agent.create", agent.Username + " (" + agent.Role + ") by the first-run setup", ip);
        });
        // The code is cleared only once the agent exists; an exception above leaves it in place
        // for another try.
        SetupCode.Clear(DataDirectory);
        Log.Info("first-run setup done: the first administrator was made", ("agent", username), ("ip", ip));

        // And signed in on the spot.
        return await LoginAsync(username, password, args.OptString("client", 100) ?? "http", ip, rateKey);
    }

    /// <summary>The agent a request is signed in as, and its session; throws if the request is not.</summary>
    public (Agent Agent, AgentSession Session) Authenticate(string token, string ip)
    {
        // A string that is not shaped like a token is refused before any hashing or database
        // lookup.
        if (!Secrets.LooksLikeToken(token))
            throw ApiException.Unauthorized("Sign in first.");
        // Store.GetSession is given the current time. A token never issued and one whose session
        // it no longer returns both get the expiry message.
        var session = Store.GetSession(Secrets.HashToken(token), Clock.Now) ?? throw ApiException.Unauthorized("The session has expired. Sign in again.");
        var agent = Store.GetAgent(session.AgentId);
        // A deleted or disabled agent has this session removed at once, so later requests with the
        // same token stop at GetSession.
        if (agent is null || agent.Disabled)
        {
            Store.DeleteSession(session.Id);
            throw ApiException.Unauthorized("This account is no longer active.");
        }
        // Every authenticated request moves the session's expiry forward through KeepAlive.
        KeepAlive(session, ip);
        return (agent, session);
    }

    /// <summary>
    /// Moves the session's expiry forward by the session length (at most to the longest a session may last):
    /// every action keeps the agent signed in. Returns false once the longest one ran out, so the caller ends it
    /// instead.
    /// </summary>
    public bool KeepAlive(AgentSession session, string ip)
    {
        var now = Clock.Now;
        // cap is the hard end of the session. Example: with SessionHours 8 and SessionMaxDays 30,
        // a session 29 days and 20 hours old would reach past the cap with now plus 8 hours, so
        // its expiry becomes the cap and four hours remain.
        var cap = session.CreatedAt + Clock.Days(Config.SessionMaxDays);
        // SessionAlive catches a session deleted or expired in the store since it was read, such
        // as one ended by sign-out or a password change elsewhere.
        if (now >= cap || !Store.SessionAlive(session.Id, now))
            return false;
        // Records the new expiry together with the address of the latest request.
        Store.TouchSession(session.Id, Math.Min(now + Clock.Hours(Config.SessionHours), cap), ip);
        return true;
    }

    /// <summary>
    /// Checks that the agents signed in are still allowed to be: a changed administration policy (the
    /// agents.allow or agents.session_max_days settings) or a session that has run out is applied to someone
    /// already signed in, not only to the next sign-in.
    /// </summary>
    public async Task RevalidateAsync()
    {
        // The connections are read under the lock; the checks themselves run outside it.
        var connections = await _hub.Locked(() => _hub.AgentConnections().ToList());
        // One clock reading and one configuration snapshot serve every connection, so all are
        // judged by the same rules even if a reload lands partway through.
        var now = Clock.Now;
        var config = Config;
        var ended = new List<(AgentConnection Connection, string Reason)>();
        foreach (var connection in connections)
        {
            // Store reads happen outside the hub lock, on a copied list, so a connection that
            // closes in the meantime is still in the list and may be ended below.
            var agent = Store.GetAgent(connection.Agent.Id);
            var cap = connection.SessionCreatedAt + Clock.Days(config.SessionMaxDays);
            // The order of tests chooses the reason: a missing or disabled account is reported
            // ahead of the allow list, and the allow list ahead of expiry.
            if (agent is null || agent.Disabled)
                ended.Add((connection, "This account is no longer active."));
            else if (!config.AgentAllow.Contains(connection.Address))
                ended.Add((connection, "Agents can no longer connect from this address (agents.allow)."));
            else if (now >= cap || !Store.SessionAlive(connection.SessionId, now))
                ended.Add((connection, "The session has ended. Sign in again."));
            else
                Store.TouchSession(connection.SessionId, Math.Min(now + Clock.Hours(config.SessionHours), cap), null);
        }
        // One lock for all of them, not one each.
        if (ended.Count > 0)
            await _hub.Locked(() =>
            {
                // Each connection is given the reason chosen for it above, and the end is logged
                // with the agent and session.
                foreach (var (connection, reason) in ended)
                {
                    Log.Info("agent session ended", ("agent", connection.Agent?.Username), ("session", connection.SessionId), ("reason", reason));
                    connection.End(reason);
                }
            });
    }

    /// <summary>
    /// Builds the agent's own state: its row, the runtime settings, widget availability, server
    /// details and license. The "me" action calls it under the hub lock, since it reads live status
    /// and availability.
    /// </summary>
    public JsonObject Me(Agent agent) => new()
    {
        ["agent"] = Payloads.Agent(agent, _hub.StatusOf(agent.Id), true, _hub.TextsChats(agent)),
        ["settings"] = _hub.Settings.ToJson(),
        ["availability"] = new JsonObject
        {
            ["online"] = _hub.WidgetOnline,
            ["agents"] = _hub.AgentsAvailable,
            ["mode"] = _hub.Settings.Availability
        },
        ["server"] = _hub.ServerJson(),
        ["license"] = _hub.LicenseJson()
    };

    // --- the action dispatcher ------------------------------------------------

    private static readonly HashSet<string> AdminActions =
    [
        "agent.save", "agent.delete", "conversation.archive", "conversation.delete",
        "settings.set", "design.list", "design.get", "design.preview", "design.save", "design.publish", "design.delete", "design.default",
        "asset.list", "asset.upload", "asset.delete", "audit.list",
        "license.get", "license.activate", "license.deactivate", "license.refresh", "seat.release",
        "sms.settings.get", "sms.settings.set", "sms.test", "sms.usage",
        "update.get", "update.check", "update.set", "update.install", "network.get",
        "config.get", "config.set"
    ];

    /// <summary>
    /// Runs one named action for an authenticated context. Membership in AdminActions is tested
    /// before any argument is read, so a non-administrator is refused without side effects. Every
    /// other action is open to any signed-in agent, and some of them, such as visitor.merge, apply
    /// a narrower check of their own. A null result means no reply body.
    /// </summary>
    public async Task<JsonNode?> HandleAsync(AgentContext context, string action, Args args)
    {
        if (AdminActions.Contains(action) && !context.Agent.IsAdmin)
            throw ApiException.Forbidden("Only administrators can do this.");
        var agent = context.Agent;

        switch (action)
        {
            case "me":
                // Re-read, so a change made just now by someone else is what the reply shows.
                return await _hub.Locked(() => Me(Store.GetAgent(agent.Id) ?? agent));

            // The store session is deleted first, so the token stops working even if a later step
            // throws. The sign-out is then audited, and the hub closes this session's connections
            // and records the sign-out under its lock.
            case "logout":
                Store.DeleteSession(context.Session.Id);
                Store.Audit(agent.Id, "logout", null, context.Ip);
                // Hanging up and freeing the seat are rooms-and-seats bookkeeping: under the same lock.
                await _hub.Locked(() =>
                {
                    _hub.EndSessions(agent.Id, [context.Session.Id], "Signed out.");
                    _hub.SignedOut(agent.Id, context.Session.Id);
                });
                return null;

            case "password.change":
                return await ChangePasswordAsync(context, args);

            case "presence.set":
            {
                // Choice's second argument is the default, so a missing status means online; the
                // values after it are the allowed ones.
                var status = args.Choice("status", "online", "online", "away", "offline");
                // Status belongs to a live WebSocket, so a request without a Connection, such as
                // one over plain HTTP, is refused.
                if (context.Connection is null)
                    throw ApiException.BadRequest("Presence belongs to a live connection; set it over the WebSocket.");
                await _hub.Locked(() => _hub.SetStatus(agent.Id, status));
                return new JsonObject { ["status"] = status };
            }

            // --- agents ---

            case "agents.list":
                // The third argument is true only for an administrator or for the caller's own
                // row; an ordinary agent sees everyone else's rows with it false.
                return await _hub.Locked(() => new JsonObject
                {
                    ["agents"] = Payloads.Array(Store.ListAgents(),
                        a => Payloads.Agent(a, _hub.StatusOf(a.Id), agent.IsAdmin || a.Id == agent.Id, _hub.TextsChats(a)))
                });

            case "agent.save":
                return await SaveAgentAsync(context, args);

            case "agent.delete":
                return await DeleteAgentAsync(context, args);

            // --- conversations ---

            case "conversations.list":
                return await ListConversationsAsync(agent, args);

            case "conversation.get":
                return await GetConversationAsync(args);

            case "conversation.accept":
            {
                var id = args.Long("id");
                // Accept is given the agent re-read from the store, not the copy held in the
                // context, so a change since sign-in is seen. GetAgent may return null here, and
                // Accept receives it as it is.
                return await _hub.Locked(() => ConversationResult(_hub.Accept(Store.GetAgent(agent.Id), id)));
            }

            case "conversation.transfer":
            {
                var id = args.Long("id");
                var target = args.Long("agentId");
                var note = args.OptString("note", 300);
                // Transfer, close and reopen act as the agent in the context. target is the
                // receiving agent's id and note is at most 300 characters.
                return await _hub.Locked(() => ConversationResult(_hub.Transfer(agent, id, target, note)));
            }

            case "conversation.close":
            {
                var id = args.Long("id");
                return await _hub.Locked(() => ConversationResult(_hub.CloseByAgent(agent, id)));
            }

            case "conversation.reopen":
            {
                var id = args.Long("id");
                return await _hub.Locked(() => ConversationResult(_hub.Reopen(agent, id)));
            }

            case "conversation.archive":
            {
                var id = args.Long("id");
                // archived defaults to true, so unarchiving needs an explicit false; the audit
                // action name follows the flag.
                var archived = args.Bool("archived", true);
                return await _hub.Locked(() =>
                {
                    var conversation = _hub.Archive(id, archived);
                    Store.Audit(agent.Id, archived ? "conversation.archive" : "conversation.unarchive", $"#{id}", context.Ip);
                    return ConversationResult(conversation);
                });
            }

            case "conversation.delete":
            {
                var id = args.Long("id");
                await _hub.Locked(() =>
                {
                    // The hub returns a summary of the removed conversation, used only for the
                    // audit text, for example "#42 with (visitor name), 7 message(s)".
                    var summary = _hub.Delete(id);
                    Store.Audit(agent.Id, "conversation.delete", $"#{id} with {summary.VisitorName}, {summary.MessageCount} message(s)", context.Ip);
                });
                return null;
            }

            case "conversation.start":
            {
                // An operator starts a chat with a visitor who has been here.
                var visitorId = args.Long("visitorId");
                // The first message may be empty here, and it is capped at MaxMessageLength like
                // any web message.
                var body = args.String("body", Config.MaxMessageLength, allowEmpty: true);
                return await _hub.Locked(() =>
                {
                    var (conversation, message) = _hub.StartWebChat(agent, visitorId, body);
                    var result = ConversationResult(conversation);
                    result["message"] = Payloads.Message(message);
                    return result;
                });
            }

            case "sms.start":
            {
                // An operator starting a text chat themselves: the visitor is texted right away. Needs SMS
                // configured, like relaying an incoming text would.
                var gateway = _hub.RequireSms();
                // Normalize is given the gateway's sending number so it can read the typed number
                // against it. A null result becomes an InvalidPhone refusal.
                var phone = PhoneNumbers.Normalize(args.String("phone", 32), gateway.Settings.From)
                    ?? throw ApiException.InvalidPhone("That is not a phone number. Use the international format, e.g. +15551234567.");
                // The first text is capped at 1600 characters, separately from MaxMessageLength,
                // which applies to web chats.
                var body = args.String("body", 1600, allowEmpty: true);
                // Checked with Twilio Lookup when that is turned on, so a number that is not one is not stored as one.
                if (_hub.Lookup is { } lookup && await lookup.LookupAsync(phone) is { } check)
                {
                    // When lookup is off or returns null, this block is skipped and the normalized
                    // number stands; when Twilio answers, its form of the number replaces ours.
                    if (!check.Valid)
                        throw ApiException.InvalidPhone("Twilio says that is not a phone number. Check it, with its country code (+44...).");
                    phone = check.Phone;
                }
                // Starting the conversation and sending the first text happen under the hub lock,
                // after the awaited lookup has finished.
                return await _hub.Locked(() =>
                {
                    var (conversation, message) = _hub.StartSms(agent, phone, body);
                    var result = ConversationResult(conversation);
                    result["message"] = Payloads.Message(message);
                    return result;
                });
            }

            // --- talking ---

            case "message.send":
                return await SendMessageAsync(agent, args);

            case "typing":
            {
                var id = args.Long("conversationId");
                var on = args.Bool("on");
                // Typing signals and read marks go through the hub only and return no body.
                await _hub.Locked(() => _hub.AgentTyping(agent, id, on));
                return null;
            }

            case "read":
            {
                var id = args.Long("conversationId");
                var upTo = args.Long("upTo");
                await _hub.Locked(() => _hub.AgentRead(id, upTo));
                return null;
            }

            // --- visitors ---

            case "visitors.online":
                // Visitors are listed newest arrival first by OnlineSince. conversationId is the
                // visitor's open web conversation, or null when there is none.
                return await _hub.Locked(() => new JsonObject
                {
                    ["visitors"] = Payloads.Array(_hub.OnlineVisitors.OrderByDescending(v => v.OnlineSince), presence =>
                    {
                        var json = Payloads.Visitor(presence.Visitor, presence);
                        json["conversationId"] = Store.GetOpenConversation(presence.Visitor.Id, "web")?.Id;
                        return json;
                    })
                });

            case "visitor.get":
            {
                var id = args.Long("id");
                return await _hub.Locked(() =>
                {
                    // An unknown id is a NotFound; the whole reply is built under the lock so
                    // presence and stored rows agree.
                    var visitor = Store.GetVisitor(id) ?? throw ApiException.NotFound("No such visitor.");
                    // Moved into another visitor: show the one they are now.
                    if (visitor.MergedInto is { } keep)
                    {
                        // MergedInto is followed one step, and the kept visitor is taken to exist
                        // (the !). id is switched so presence, activity, conversations, visits,
                        // contacts and matches all describe the kept visitor.
                        visitor = Store.GetVisitor(keep)!;
                        id = visitor.Id;
                    }
                    return new JsonObject
                    {
                        ["visitor"] = Payloads.Visitor(visitor, _hub.Presence(id)),
                        // What this person has done on the site; the chat's activity tab pages the rest.
                        ["activity"] = Payloads.Array(Store.ListActivity(id, null, 50), Payloads.Activity),
                        ["conversations"] = Payloads.Array(Store.ListVisitorConversations(id, 20), s => _hub.ConversationJson(s)),
                        ["visits"] = Payloads.Array(Store.ListVisits(id, 20), Payloads.Visit),
                        ["contacts"] = Payloads.Array(Store.ListContacts(id), Payloads.Contact),
                        ["matches"] = MatchesJson(id)
                    };
                });
            }

            case "visit.activity":
            {
                // One visit's activity (its pages, searches, events), up to 500 rows.
                var visit = args.Long("id");
                // Read straight from the store without the hub lock, since nothing in this reply
                // touches live state.
                var found = Store.GetVisit(visit) ?? throw ApiException.NotFound("No such visit.");
                return new JsonObject
                {
                    ["visit"] = Payloads.Visit(found),
                    ["activity"] = Payloads.Array(Store.ListVisitActivity(visit, 500), Payloads.Activity)
                };
            }

            case "visitor.activity":
            {
                // Older slices of the person's activity, a page at a time.
                var id = args.Long("id");
                // before is the cursor for the next older page. hasMore is inferred from a full
                // page, so when exactly limit rows remain the client asks once more and gets none.
                // Example: limit 50 with 50 rows left gives hasMore true, then an empty page.
                var before = args.OptLong("before");
                var limit = args.Int("limit", 50, 1, 200);
                var rows = Store.ListActivity(id, before, limit);
                return new JsonObject
                {
                    ["activity"] = Payloads.Array(rows, Payloads.Activity),
                    ["hasMore"] = rows.Count == limit
                };
            }

            case "visitor.merge":
            {
                // id is the visitor being moved into visitor "into".
                var id = args.Long("id");
                var into = args.Long("into");
                // The match test and the merge both run under one lock, so the match list the test
                // uses is the one the merge acts on.
                return await _hub.Locked(() =>
                {
                    // An agent may fold together two visitors who share something (same e-mail, phone number
                    // or address); combining two people who share nothing is an administrator's call.
                    if (!agent.IsAdmin && !Store.FindMatches(into).Any(m => m.VisitorId == id))
                        throw ApiException.Forbidden("Only administrators can merge visitors who share no e-mail address, phone number or address.");
                    // Read before the merge, so the audit can still name the visitor being folded
                    // away; it may be null, and the audit then shows an empty name.
                    var from = Store.GetVisitor(id);
                    // MergeVisitors returns the kept visitor, whose row and presence form the
                    // reply.
                    var kept = _hub.MergeVisitors(id, into);
                    Store.Audit(agent.Id, "visitor.merge", $"{from?.DisplayName} (visitor {id}) into {kept.DisplayName} (visitor {into})", context.Ip);
                    return new JsonObject { ["visitor"] = Payloads.Visitor(kept, _hub.Presence(kept.Id)) };
                });
            }

            case "visitors.search":
            {
                // Everyone who has chatted, searched rather than listed whole.
                var q = args.String("q", 100);
                // The search runs outside the lock and returns at most 50 visitors; only their
                // presence is read under it.
                var found = Store.SearchVisitors(q, 50);
                return await _hub.Locked(() => new JsonObject
                {
                    ["visitors"] = Payloads.Array(found, v => Payloads.Visitor(v, _hub.Presence(v.Id)))
                });
            }

            // --- canned responses ---

            case "canned.list":
                // Open to every signed-in agent, and read without the lock.
                return new JsonObject { ["canned"] = Payloads.Array(Store.ListCanned(), Payloads.Canned) };

            case "canned.save":
                return await SaveCannedAsync(agent, args);

            case "canned.delete":
            {
                var id = args.Long("id");
                // DeleteCanned returns false when no row had that id. On success a canned.changed
                // message is broadcast to all agents under the hub lock.
                if (!Store.DeleteCanned(id))
                    throw ApiException.NotFound("No such canned response.");
                await _hub.Locked(() => _hub.BroadcastAgents(new JsonObject { ["type"] = "canned.changed" }));
                return null;
            }

            // --- server settings ---

            case "settings.get":
                // Open to every agent; only settings.set is administrator-only.
                return new JsonObject { ["settings"] = _hub.Settings.ToJson() };

            case "settings.set":
                return await SetSettingsAsync(context, args);

            // --- the widget's design ---

            case "design.list":
                // Up to 100 saved designs, each with false as the second argument where design.get
                // passes true, plus the version the widget is served now.
                return new JsonObject
                {
                    ["designs"] = Payloads.Array(Store.ListDesigns(100), d => Payloads.Design(d, false)),
                    ["published"] = _hub.Design.Current.Version
                };

            case "design.get":
            {
                var id = args.OptLong("id");
                // Without an id, the published design is returned.
                var design = id is null ? Store.GetPublishedDesign() : Store.GetDesign(id.Value);
                if (design is null)
                    throw ApiException.NotFound("No such design.");
                return WithLicense(new JsonObject { ["design"] = Payloads.Design(design, true) });
            }

            case "design.default":
            {
                // Compiles DefaultConfig through the hub's design service, so the reply has the
                // same shape as a preview; its problems are discarded.
                var (config, effective, css, _) = _hub.Design.Compile(DesignCompiler.DefaultConfig());
                return WithLicense(new JsonObject { ["config"] = config, ["effective"] = effective, ["css"] = css });
            }

            case "design.preview":
            {
                // A preview stores nothing and returns its problems instead of refusing, unlike
                // design.save.
                var (config, effective, css, warnings) = _hub.Design.Compile(args.Node("config"));
                return WithLicense(new JsonObject
                {
                    ["config"] = config, ["effective"] = effective, ["css"] = css,
                    ["problems"] = Payloads.Array(warnings, p => (JsonNode?)p)
                });
            }

            case "design.save":
                return await SaveDesignAsync(context, args);

            case "design.publish":
            {
                var id = args.Long("id");
                // The store marks the design published first. Reload makes the design service pick
                // it up, and only then are agents told of the new version under the lock.
                var design = Store.PublishDesign(id) ?? throw ApiException.NotFound("No such design.");
                _hub.Design.Reload(); // so the widget is served this design at once
                Store.Audit(agent.Id, "design.publish", "version " + design.Version, context.Ip);
                await _hub.Locked(() => _hub.DesignPublished(design.Version));
                return new JsonObject { ["design"] = Payloads.Design(design, false) };
            }

            case "design.delete":
            {
                var id = args.Long("id");
                // DeleteDesign returns false both for the published design and for an unknown id,
                // hence the one combined message.
                if (!Store.DeleteDesign(id))
                    throw ApiException.Conflict("The published design cannot be deleted (or it does not exist).");
                return null;
            }

            case "asset.list":
                // Each asset's address is built under Config.BasePath.
                return new JsonObject { ["assets"] = Payloads.Array(Store.ListAssets(), a => Payloads.Asset(a, Config.BasePath)) };

            case "asset.upload":
                // UploadAsset is synchronous and returns its result without awaiting.
                return UploadAsset(context, args);

            case "asset.delete":
            {
                var id = args.Long("id");
                var asset = Store.GetAsset(id) ?? throw ApiException.NotFound("No such file.");
                var published = Store.GetPublishedDesign();
                // Use is found by plain text search of the published design's JSON for the file
                // name in quotes: for logo.png it looks for "logo.png" with its quote marks.
                // Unpublished designs that use the file do not block deletion.
                if (published?.Config.Contains("\"" + asset.FileName + "\"", StringComparison.Ordinal) == true)
                    throw ApiException.Conflict("The published design uses this file. Publish a design without it first.");
                Store.DeleteAsset(id);
                Store.Audit(agent.Id, "asset.delete", asset.Name, context.Ip);
                return null;
            }

            // --- the audit trail ---

            case "audit.list":
            {
                var before = args.OptLong("before");
                // Pages of 100 entries from the cursor before; hasMore is true whenever a page is
                // full, as in visitor.activity.
                var entries = Store.ListAudit(before, 100);
                return new JsonObject
                {
                    ["entries"] = Payloads.Array(entries, Payloads.Audit),
                    ["hasMore"] = entries.Count == 100
                };
            }

            // --- the license ---

            case "license.get":
                // LicenseDetails reads seat use from the hub, so it runs under the lock.
                return await _hub.Locked(LicenseDetails);

            case "license.agreement":
                // The wording itself, compiled into the server (thirdParty: the third-party notices). Everyone
                // signed in can read it.
                var agreement = args.Bool("thirdParty") ? LicenseAgreement.ThirdParty : LicenseAgreement.Text;
                // The agreement's title, version and date go with its text, so the page can show
                // which edition it is displaying.
                return new JsonObject
                {
                    ["title"] = agreement.Title,
                    ["version"] = agreement.Version,
                    ["date"] = agreement.Date,
                    ["text"] = agreement.ToPlainText(10000)
                };

            case "license.activate":
                return await ActivateAsync(context, args);

            case "license.deactivate":
            {
                // A computer that no longer exists cannot run this itself. Forcing frees this server's seat
                // locally even when the register cannot be reached - the matching change is made there by hand.
                var force = args.Bool("force");
                // whenUnreachable is appended to a network refusal only when not forcing; it
                // points the administrator to the forced route.
                await LicenseCall(() => _hub.License.DeactivateAsync(force),
                    force ? null : " To give up the license here anyway, deactivate with force (then release the server in the license portal).");
                Store.Audit(agent.Id, "license.deactivate", force ? "forced" : null, context.Ip);
                return await _hub.Locked(LicenseDetails);
            }

            case "license.refresh":
                // Asks the register again; its refusals become the same answers as activation's,
                // and the reply is the fresh details.
                await LicenseCall(_hub.License.RefreshAsync, null);
                return await _hub.Locked(LicenseDetails);

            case "seat.release":
            {
                var targetId = args.Long("agentId");
                // Releasing your own seat is refused; signing out frees it instead.
                if (targetId == agent.Id)
                    throw ApiException.Conflict("That is you: sign out instead.");
                var target = Store.GetAgent(targetId) ?? throw ApiException.NotFound("No such agent.");
                // The target's seat is released under the lock with a message naming the
                // administrator who did it.
                await _hub.Locked(() => _hub.ReleaseSeat(target.Id, agent.DisplayName + " signed you out to free your seat of the license."));
                Store.Audit(agent.Id, "seat.release", target.Username, context.Ip);
                return null;
            }

            // --- live updates ---

            case "update.get":
                // Updates throws Unavailable when the hub has no update service, so both
                // update.get and update.check fail the same way on such a server.
                return UpdateJson();

            case "update.check":
                await Updates.CheckAsync();
                return UpdateJson();

            case "update.set":
            {
                var updates = Updates;
                // automatic defaults to the current value, so a call without it changes nothing
                // and writes no audit entry.
                var automatic = args.Bool("automatic", updates.Automatic);
                if (automatic != updates.Automatic)
                {
                    updates.SetAutomatic(automatic);
                    Store.Audit(agent.Id, "update.set", "automatic updates " + (automatic ? "on" : "off"), context.Ip);
                    Log.Info("automatic updates turned " + (automatic ? "on" : "off"), ("by", agent.Username));
                }
                return UpdateJson();
            }

            case "update.install":
                return await InstallUpdateAsync(context);

            // --- the rest of the dashboard's own settings (the dashboard tab), the same the file and command line set ---

            case "config.get":
                // The list is built afresh on each call from the configuration and stores.
                return new JsonObject { ["settings"] = ConfigJson() };

            case "config.set":
                return await SetConfigAsync(context, args);

            // --- SMS (the SMS tab) ---

            case "sms.settings.get":
                return SmsSettingsJson();

            case "sms.settings.set":
                return await SetSmsSettingsAsync(context, args);

            case "sms.test":
            {
                var current = _hub.Gateway.Settings;
                // Each credential falls back to the stored one when it is not sent, so the saved
                // settings can be tested without resending the token; with neither, the test is
                // refused.
                var accountSid = args.OptString("accountSid", 34) ?? current.AccountSid ?? throw ApiException.BadRequest("accountSid is required.");
                var authToken = args.Password("authToken") is { Length: > 0 } given
                    ? given
                    : current.AuthToken ?? throw ApiException.BadRequest("authToken is required.");
                // The account SID's shape is checked before any request is made to Twilio.
                if (!SmsSettings.IsAccountSid(accountSid))
                    throw ApiException.BadRequest("An account SID is AC followed by 32 letters and digits (the Twilio console shows it).");
                return await _hub.Gateway.TestAsync(accountSid, authToken);
            }

            case "sms.usage":
                // days defaults to 30 and is kept between 1 and 90; refresh is passed on to the
                // gateway as given.
                return await _hub.Gateway.UsageAsync(args.Int("days", 30, 1, 90), args.Bool("refresh"));

            case "network.get":
                // The address the dashboard is being viewed from, which is the one an agent's allow list is checked
                // against when it is being changed from here (so the page can warn before it locks itself out) - and
                // whether the request really came over HTTPS.
                return new JsonObject { ["address"] = context.Ip, ["https"] = context.Https, ["proxied"] = context.Proxied,
                    ["trustedProxies"] = Config.TrustedProxies.IsEmpty ? null : Config.TrustedProxies.ToString(),
                    ["cloudflare"] = Config.Cloudflare,
                    ["agentsAllow"] = Config.AgentAllow.ToString() };

            default:
                // Any action name not matched above is refused with its name quoted back.
                throw ApiException.BadRequest($"Unknown action \"{action}\".");
        }
    }

    // --- the dashboard's own settings (the dashboard tab) ---

    /// <summary>The dashboard's own settings, each with its value and where that value comes from.</summary>
    private JsonArray ConfigJson()
    {
        // One configuration snapshot and the settings stored from the dashboard are read once,
        // then DashboardSettings.Reference is walked in its own order.
        var config = Config;
        var dashboard = Store.GetServerSettings();
        // When the configuration came from a file, the settings database beside that file is
        // opened to learn which keys the server's own settings set; otherwise no key counts as set
        // there.
        IReadOnlyDictionary<string, string> server = config.FromFile
            ? new ChatSettings(ChatSettings.DatabaseFor(config.SourcePath)).Values()
            : new Dictionary<string, string>();
        var result = new JsonArray();
        foreach (var entry in DashboardSettings.Reference)
        {
            // The value comes from the loaded configuration; null means the key is not set.
            var value = config.Values.GetValueOrDefault(entry.Key);
            // Secret entries never send their value, though set still tells whether one exists.
            // source gives the dashboard precedence over the server's settings, and those over the
            // default: a key stored in both reports "dashboard".
            result.Add(new JsonObject
            {
                ["key"] = entry.Key,
                ["section"] = entry.Section,
                ["description"] = entry.Description,
                ["kind"] = entry.Kind,
                ["choices"] = entry.Choices is null ? null : Payloads.Array(entry.Choices, c => (JsonNode?)c),
                ["default"] = entry.Default,
                ["secret"] = entry.Secret,
                ["value"] = entry.Secret ? null : value,
                ["set"] = value is not null,
                ["source"] = dashboard.ContainsKey(entry.Key) ? "dashboard" : server.ContainsKey(entry.Key) ? "server" : "default"
            });
        }
        return result;
    }

    private async Task<JsonNode?> SetConfigAsync(AgentContext context, Args args)
    {
        // ChangeSettings is a delegate the host supplies; without it the dashboard cannot change
        // these settings.
        var change = _hub.ChangeSettings ?? throw ApiException.Unavailable("This server cannot change its settings from here.");
        // Case-insensitive, so "Server.X" and "server.x" in one request land on one entry, the
        // later one winning; keys are stored lowercased.
        var changes = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var values = args.Node("values") as JsonObject ?? throw ApiException.BadRequest("values is required: {\"key\": \"value\"}.");
        foreach (var (key, node) in values)
        {
            // A key the dashboard may not change refuses the whole request before anything is
            // applied. The message tells a real server-only key apart from an unknown one.
            if (!DashboardSettings.Changeable(key))
                throw ApiException.BadRequest(ServerConfig.Keys.Contains(key)
                    ? key + " is not changed here: \"chat --settings\" on the server changes it."
                    : "There is no setting " + key + ".");
            // Strings are trimmed; any other JSON value is kept as its JSON text, so 5 becomes "5"
            // and true becomes "true", while JSON null stays null.
            var value = node is null ? null : node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>().Trim() : node.ToJsonString();
            // Each value must be one line of at most 2000 characters, checked after trimming.
            if (value is { Length: > 2000 } || value?.Contains('\n') == true)
                throw ApiException.BadRequest(key + ": one line, at most 2000 characters.");
            // An empty or null value is stored as null, which the audit below records as
            // (default).
            changes[key.ToLowerInvariant()] = string.IsNullOrEmpty(value) ? null : value;
        }
        // An empty values object applies nothing and just returns the current list.
        if (changes.Count == 0)
            return new JsonObject { ["done"] = "nothing changed", ["settings"] = ConfigJson() };

        // The second argument to change vets the proposed configuration: null accepts it, a string
        // refuses with that text. When the caller's address does not parse, the check lets the
        // change through.
        string done;
        try
        {
            // Refused when the new allow list would shut out the address the change is being made from.
            done = await change(changes, next =>
                !IPAddress.TryParse(context.Ip, out var address) || next.AgentAllow.Contains(address)
                    ? null
                    : "agents.allow would not let in the address you are connecting from (" + context.Ip + "): add it (or its network), or you are signed out and cannot sign in again from here.");
        }
        catch (FormatException e)
        {
            // A FormatException from applying the change is taken as a bad value and passed on as
            // BadRequest with its own text.
            throw ApiException.BadRequest(e.Message);
        }
        catch (Exception e) when (e is not ApiException and not OperationCanceledException)
        {
            // Any other failure, apart from ApiException and cancellation, becomes a Conflict
            // saying nothing was changed; an ApiException passes through as it is.
            throw ApiException.Conflict("The settings were not changed: " + e.Message);
        }

        // Secret keys from the reference list are masked in the audit, for example "a = 1, b =
        // (secret), c = (default)"; the log line below lists key names only.
        var secrets = DashboardSettings.Reference.Where(entry => entry.Secret).Select(entry => entry.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Store.Audit(context.Agent.Id, "config.set",
            string.Join(", ", changes.Select(c => c.Key + " = " + (c.Value is null ? "(default)" : secrets.Contains(c.Key) ? "(secret)" : c.Value))),
            context.Ip);
        Log.Info("server settings changed in the dashboard", ("by", context.Agent.Username), ("keys", string.Join(", ", changes.Keys)), ("done", done));
        return new JsonObject { ["done"] = done, ["settings"] = ConfigJson() };
    }

    // --- live updates ---

    private ServerUpdates Updates => _hub.Updates ?? throw ApiException.Unavailable("This server does not look for updates.");

    private JsonObject UpdateJson() => new() { ["update"] = Updates.Json() };

    private async Task<JsonNode?> InstallUpdateAsync(AgentContext context)
    {
        // While an install is running, a repeat request only returns the current state. Otherwise,
        // if no update is known yet, a check runs first. Install returns null to proceed or a
        // reason, which becomes a Conflict.
        var updates = Updates;
        if (!updates.Installing)
        {
            if (!updates.Watch.State.IsAvailable)
                await updates.CheckAsync();
            if (updates.Install(context.Agent.Username, context.Agent.Id, context.Ip) is { } refused)
                throw ApiException.Conflict(refused);
        }
        return UpdateJson();
    }

    // --- the license ---

    private JsonObject WithLicense(JsonObject result)
    {
        // Adds the design service's locked paths and branding to a design reply, so the editor
        // gets both with every design result.
        result["locked"] = Payloads.Array(_hub.Design.Locked, path => (JsonNode?)path);
        result["branding"] = _hub.Design.Branding;
        return result;
    }

    /// <summary>
    /// Callers run this inside _hub.Locked, since it reads agents in use and seats from the hub.
    /// </summary>
    private JsonObject LicenseDetails()
    {
        // The current license is read once and supplies the machine fingerprint and whether
        // activation is possible.
        var license = _hub.License.Current;
        return new JsonObject
        {
            ["license"] = _hub.License.DetailsJson(_hub.AgentsInUse),
            ["seats"] = _hub.SeatsJson(),
            ["machine"] = new JsonObject { ["fingerprint"] = license.Fingerprint, ["canActivate"] = license.CanActivate },
            ["agreement"] = LicenseAgreement.ToJson(_hub.License.Directory),
            ["portal"] = "https://license.example"
        };
    }

    private async Task<JsonNode?> ActivateAsync(AgentContext context, Args args)
    {
        // Every check runs before the register is called: the e-mail's shape first, then
        // acceptance of the agreement.
        var email = args.String("email", 254);
        var key = args.String("key", 100);
        var name = args.OptString("name", 128);
        if (!Args.IsEmail(email))
            throw ApiException.BadRequest("That e-mail address does not look right: use the address of the license portal account.");
        if (!args.Bool("accept"))
            throw ApiException.BadRequest("The " + LicenseAgreement.Text.Title + " has to be accepted to activate.");
        // The activation is labelled with the administrator's username. The audit then reads tier
        // and agent count from the license as it stands after the call.
        await LicenseCall(() => _hub.License.ActivateWithKeyAsync(email, key, name, context.Agent.Username + " (administration)", "admin"), null);
        Store.Audit(context.Agent.Id, "license.activate",
            $"{_hub.License.Current.Entitlements.Tier}, {_hub.License.Current.Entitlements.Agents} agent(s)", context.Ip);
        return await _hub.Locked(LicenseDetails);
    }

    /// <summary>Runs a call to the license register, turning its refusals into answers the dashboard shows.</summary>
    private static async Task LicenseCall(Func<Task> call, string? whenUnreachable)
    {
        // The register's error code picks the reply: "network" becomes Unavailable with
        // whenUnreachable appended, "no_fingerprint" and "not_activated" become Conflict, and any
        // other code becomes license_refused with the code under details.
        try
        {
            await call();
        }
        catch (LicenseException e)
        {
            // ChatLicensing.Advice may add a sentence of advice for the code; without one, the
            // message stands alone.
            var message = e.Message + (ChatLicensing.Advice(e.Code) is { } advice ? " " + advice : "");
            if (e.Code == "network")
                throw ApiException.Unavailable(message + whenUnreachable);
            if (e.Code is "no_fingerprint" or "not_activated")
                throw ApiException.Conflict(message);
            throw new ApiException("license_refused", message) { Data = { ["details"] = new JsonObject { ["code"] = e.Code } } };
        }
    }

    // --- SMS ---

    private JsonObject SmsSettingsJson()
    {
        // The webhook and status addresses exist only when a public URL is set, and are built from
        // PublicBase. licensed comes from the license's entitlements, and active tells whether the
        // hub currently holds an SMS service.
        var gateway = _hub.Gateway;
        return new JsonObject
        {
            ["settings"] = gateway.Settings.ToJson(),
            ["webhookUrl"] = Config.PublicUrl is null ? null : Config.PublicBase + "/twilio/sms",
            ["statusUrl"] = Config.PublicUrl is null ? null : Config.PublicBase + "/twilio/status",
            ["publicUrl"] = Config.PublicUrl is not null,
            ["licensed"] = _hub.License.Entitlements.Sms,
            ["active"] = _hub.Sms is not null
        };
    }

    private async Task<JsonNode?> SetSmsSettingsAsync(AgentContext context, Args args)
    {
        // Snapshot of the stored settings, used as the value for any field the request leaves out.
        var current = _hub.Gateway.Settings;

        // A field left out keeps its value; one sent empty is cleared.
        string? Field(string name, int max, Func<string, bool> valid, string problem)
        {
            // An absent name returns the stored value of the matching field; a present one is read
            // and shape-checked below.
            if (!args.Has(name))
                return name switch
                {
                    "accountSid" => current.AccountSid,
                    "from" => current.From,
                    _ => current.MessagingServiceSid
                };
            // A non-null value must pass the shape test given for the field, or the request is
            // refused with that field's message.
            var value = args.OptString(name, max);
            if (value is not null && !valid(value))
                throw ApiException.BadRequest(problem);
            return value;
        }

        // The account SID is at most 34 characters and must pass IsAccountSid.
        var accountSid = Field("accountSid", 34, SmsSettings.IsAccountSid, "An account SID is AC followed by 32 letters and digits (the Twilio console shows it).");
        string? from;
        // The sending number is normalized rather than only shape-checked. Absent keeps the stored
        // one; a value must normalize without a reference number; present and empty clears it.
        if (!args.Has("from"))
            from = current.From;
        else if (args.OptString("from", 32) is { } given)
            from = PhoneNumbers.Normalize(given, null) ?? throw ApiException.BadRequest("The number to send from is an E.164 number such as +15551234567.");
        else
            from = null;
        var messagingServiceSid = Field("messagingServiceSid", 34, SmsSettings.IsMessagingServiceSid, "A messaging service SID is MG followed by 32 letters and digits.");
        // The auth token keeps its stored value unless the key is sent. Sent empty clears it, and
        // sent non-empty must pass IsAuthToken.
        var authToken = current.AuthToken;
        if (args.Has("authToken"))
        {
            var token = args.Password("authToken") ?? "";
            if (token.Length > 0 && !SmsSettings.IsAuthToken(token))
                throw ApiException.BadRequest("That does not look like a Twilio auth token (32 letters and digits).");
            authToken = token.Length > 0 ? token : null;
        }
        // enabled and lookup default to their stored values when left out.
        var settings = new SmsSettings(args.Bool("enabled", current.Enabled), accountSid, authToken, from, messagingServiceSid, args.Bool("lookup", current.Lookup));
        // Turning SMS on needs Complete settings; a disabled set may be saved incomplete.
        if (settings.Enabled && !settings.Complete)
            throw ApiException.BadRequest("To turn SMS on, fill in the account SID, the auth token and a number to send from (or a messaging service).");
        if (settings.Enabled && Config.PublicUrl is null)
            throw ApiException.Conflict("SMS needs server.public_url in the server's settings (chat --settings set server.public_url https://..., then chat --reload): Twilio signs every webhook with the address it calls, and the server checks it.");
        // Saved to the store before the gateway switches to the new settings. The change is then
        // audited and logged through Describe, and ServerChanged runs under the hub lock.
        settings.Save(Store);
        _hub.Gateway.Settings = settings;
        Store.Audit(context.Agent.Id, "sms.settings.set", settings.Describe(), context.Ip);
        Log.Info("sms settings changed", ("by", context.Agent.Username), ("settings", settings.Describe()));
        await _hub.Locked(_hub.ServerChanged);
        return SmsSettingsJson();
    }

    // --- conversations ---

    private JsonObject ConversationResult(Conversation conversation) => new()
    {
        ["conversation"] = Store.GetConversationSummary(conversation.Id) is { } summary ? _hub.ConversationJson(summary) : null
    };

    private async Task<JsonNode?> ListConversationsAsync(Agent agent, Args args)
    {
        // filter defaults to open, and the values after it are the allowed ones.
        var filter = args.Choice("filter", "open", "open", "waiting", "active", "mine", "sms", "web", "closed", "offline", "archived", "all");
        var q = args.OptString("q", 100);
        // before holds optional updatedAt and id; the last row's pair, sent back as the next
        // request's before, asks for the following page.
        var before = args.Object("before");
        var beforeUpdatedAt = before.OptLong("updatedAt");
        var beforeId = before.OptLong("id");
        var limit = args.Int("limit", 50, 1, 200);
        // The store queries run outside the lock; only the JSON that reads live state is built
        // under it.
        var rows = Store.ListConversations(filter, agent.Id, q, beforeUpdatedAt, beforeId, limit);
        // unreadOpen counts across all open conversations, not only the rows on this page.
        var unread = Store.CountUnreadOpen();
        return await _hub.Locked(() => new JsonObject
        {
            ["conversations"] = Payloads.Array(rows, s => _hub.ConversationJson(s)),
            ["hasMore"] = rows.Count == limit,
            ["unreadOpen"] = unread
        });
    }

    /// <summary>Up to ten other visitors who share something with this one, and why.</summary>
    private JsonArray MatchesJson(long visitorId)
    {
        var result = new JsonArray();
        // FindMatches can list one visitor several times, once per shared detail. Grouping gives
        // one entry with several reasons, and Take(10) counts visitors, not matches.
        foreach (var group in Store.FindMatches(visitorId).GroupBy(m => m.VisitorId).Take(10))
        {
            var visitor = Store.GetVisitor(group.Key);
            // A matched visitor that no longer exists is skipped, so fewer than ten entries may
            // come back.
            if (visitor is null)
                continue;
            // The count comes from at most 50 conversations, so a visitor with more still shows
            // 50.
            var conversations = Store.ListVisitorConversations(visitor.Id, 50);
            // lastConversationAt is the latest UpdatedAt among those conversations, or null when
            // there are none.
            result.Add(new JsonObject
            {
                ["visitor"] = Payloads.Visitor(visitor, _hub.Presence(visitor.Id)),
                ["reasons"] = Payloads.Array(group, m => new JsonObject { ["kind"] = m.Kind, ["value"] = m.Value }),
                ["conversations"] = conversations.Count,
                ["lastConversationAt"] = conversations.Count > 0 ? (JsonNode?)conversations.Max(c => c.Conversation.UpdatedAt) : null
            });
        }
        return result;
    }

    private async Task<JsonNode?> GetConversationAsync(Args args)
    {
        var id = args.Long("id");
        var before = args.OptLong("before");
        // limit defaults to 100 and is kept between 1 and 500.
        var limit = args.Int("limit", 100, 1, 500);
        return await _hub.Locked(() =>
        {
            // The whole reply is built under one lock, so the conversation, its messages and
            // presence agree.
            var summary = Store.GetConversationSummary(id) ?? throw ApiException.NotFound("No such conversation.");
            // The conversation's visitor is taken to exist (the !).
            var visitor = Store.GetVisitor(summary.Conversation.VisitorId)!;
            var messages = Store.ListMessages(id, before, limit, 0);
            return new JsonObject
            {
                ["conversation"] = _hub.ConversationJson(summary),
                ["visitor"] = Payloads.Visitor(visitor, _hub.Presence(visitor.Id)),
                ["messages"] = Payloads.Array(messages, m => Payloads.Message(m)),
                ["hasMore"] = messages.Count == limit,
                ["matches"] = MatchesJson(visitor.Id)
            };
        });
    }

    private async Task<JsonNode?> SendMessageAsync(Agent agent, Args args)
    {
        var conversationId = args.Long("conversationId");
        var kind = args.Choice("kind", "text", "text", "link");
        var clientId = args.OptString("clientId", 64);
        var cannedId = args.OptLong("cannedId");
        string? url = null;
        string? linkMode = null;
        string body;
        // A link needs a url. Its body is optional, up to 300 characters, and falls back to the
        // url itself. linkMode is set only when the request sends it and is null otherwise.
        if (kind == "link")
        {
            url = args.OptUrl("url") ?? throw ApiException.BadRequest("url is required for a link.");
            body = args.OptString("body", 300) ?? url;
            linkMode = args.Has("linkMode") ? args.Choice("linkMode", "newtab", "newtab", "push") : null;
        }
        else
        {
            body = args.String("body", Config.MaxMessageLength, allowEmpty: true);
            // A text that names a cannedId is sent as kind "canned", with the id passed along.
            if (cannedId is not null)
                kind = "canned";
        }
        // The agent is re-read from the store under the lock, as in conversation.accept; clientId
        // is passed through to the hub.
        return await _hub.Locked(() => new JsonObject
        {
            ["message"] = Payloads.Message(_hub.AgentSays(Store.GetAgent(agent.Id), conversationId, kind, body, url, linkMode, cannedId, clientId))
        });
    }

    // --- agents ---

    private async Task<JsonNode?> ChangePasswordAsync(AgentContext context, Args args)
    {
        // Both passwords are required, and the new one is checked by PasswordHasher before the
        // current one is verified, so a refused new password costs no limiter attempt.
        var current = args.Password("current") ?? throw ApiException.BadRequest("current is required.");
        var next = args.Password("new") ?? throw ApiException.BadRequest("new is required.");
        if (PasswordHasher.Weakness(next) is { } weak)
            throw ApiException.BadRequest(weak);
        // Reads the stored hash for the signed-in agent; without one the agent no longer exists.
        var hash = Store.GetPasswordHash(context.Agent.Id) ?? throw ApiException.NotFound("No such agent.");

        // A wrong current password counts against the same limiter as a failed sign-in.
        var pairKey = "pair:" + context.RateKey + ":" + context.Agent.Username.ToLowerInvariant();
        // pairKey is built exactly as in LoginAsync, so wrong current passwords and failed
        // sign-ins from the same place for the same name share one bucket.
        if (!_failures.CanTake(pairKey))
            throw ApiException.RateLimited("Too many attempts. Try again later.");
        if (!await Task.Run(() => PasswordHasher.Verify(current, hash)))
        {
            _failures.TryTake(pairKey);
            Store.Audit(context.Agent.Id, "password.change.failed", null, context.Ip);
            throw ApiException.Forbidden("The current password is not right.");
        }

        // The new hash is computed before anything is changed.
        var newHash = await Task.Run(() => PasswordHasher.Hash(next));
        Store.SetPasswordHash(context.Agent.Id, newHash);
        // Every other session of the agent ends; this one stays.
        var ended = Store.DeleteSessionsForAgent(context.Agent.Id, context.Session.Id);
        Store.Audit(context.Agent.Id, "password.change", null, context.Ip);
        // ended holds the ids of the deleted sessions, and the hub closes their live connections
        // under its lock.
        await _hub.Locked(() => _hub.EndSessions(context.Agent.Id, ended, "The password was changed. Sign in again."));
        return null;
    }

    private async Task<JsonNode?> SaveAgentAsync(AgentContext context, Args args)
    {
        // No id means a new agent; an id means an update to that agent.
        var id = args.OptLong("id");
        var displayName = args.String("displayName", 80);
        var role = args.Choice("role", "agent", "agent", "admin");
        var receivesNew = args.Bool("receivesNew", true);
        var disabled = args.Bool("disabled");
        var password = args.Password("password");
        // An empty password means leave it unchanged, the same as not sending one.
        if (password is { Length: 0 })
            password = null;
        if (password is not null && PasswordHasher.Weakness(password) is { } weak)
            throw ApiException.BadRequest(weak);

        // phoneGiven tells absent from sent: absent keeps the stored number, and sent empty clears
        // it (phone stays null).
        var phoneGiven = args.Has("phone");
        string? phone = null;
        if (phoneGiven && args.OptString("phone", 32) is { } given)
        {
            // Without a number to send from, only a number in the international format can be read.
            var from = _hub.Gateway?.Settings.From;
            // Without a sending number, a value not starting with '+' is refused without trying;
            // with one, Normalize is given it to read the number against.
            phone = (from is null && !given.TrimStart().StartsWith('+') ? null : PhoneNumbers.Normalize(given, from))
                ?? throw ApiException.InvalidPhone("That is not a phone number. Use the international format, e.g. +15551234567.");
            // The server's own sending number cannot be an agent's mobile.
            if (phone == from)
                throw ApiException.BadRequest("That is the number the server texts from. Enter the agent's own mobile number.");
            // An optional Twilio lookup, as in sms.start: an invalid answer refuses, and a valid
            // one replaces the number with Twilio's form.
            if (_hub.Lookup is { } lookup && await lookup.LookupAsync(phone) is { } check)
            {
                if (!check.Valid)
                    throw ApiException.InvalidPhone("Twilio says that is not a phone number. Check it, with its country code (+44...).");
                phone = check.Phone;
            }
        }
        // relayGiven makes the same absent-or-sent distinction for smsRelay.
        var relayGiven = args.Has("smsRelay");
        var relay = args.Bool("smsRelay");
        // Hashing happens before the lock, so other requests are not held up by it.
        var hash = password is null ? null : await Task.Run(() => PasswordHasher.Hash(password));

        // Stores the mobile number and whether chats are texted to it, where either was sent.
        void ApplyPhone(Agent agent)
        {
            // Nothing is written when neither the number nor the relay flag was sent.
            if (!phoneGiven && !relayGiven)
                return;
            var number = phoneGiven ? phone : agent.Phone;
            // Example: relay not sent and the number cleared gives texts false, so clearing an
            // agent's number also stops texting chats to it.
            var texts = relayGiven ? relay : agent.SmsRelay && number is not null;
            if (texts && number is null)
                throw ApiException.BadRequest("Texting chats to the agent needs their mobile number.");
            try
            {
                // A uniqueness failure in the database is reported as the same clash the early
                // check below reports.
                Store.SetAgentPhone(agent.Id, number, texts);
            }
            catch (SqliteException e) when (e.IsConstraint)
            {
                throw ApiException.Conflict("Another agent has this mobile number.");
            }
        }

        // Everything after this point runs under the hub lock.
        return await _hub.Locked(() =>
        {
            // A number already held by a different agent is refused before any change is made.
            if (phone is not null && Store.GetAgentByPhone(phone) is { } holder && holder.Id != id)
                throw ApiException.Conflict("Another agent has this mobile number.");
            // A new agent asked to receive texts needs a number in this request.
            if (id is null && relayGiven && relay && phone is null)
                throw ApiException.BadRequest("Texting chats to the agent needs their mobile number.");

            Agent saved;
            if (id is null)
            {
                // The username is read only on creation; an existing agent's username is not
                // changed here.
                var username = args.String("username", 64);
                if (!IsUsername(username))
                    throw ApiException.BadRequest("A username is 2 to 64 letters, digits, dots, dashes, underscores or @.");
                if (hash is null)
                    throw ApiException.BadRequest("A new agent needs a password.");
                try
                {
                    // A uniqueness failure from the database means the username exists; the
                    // username test does not distinguish letter case, so the database's comparison
                    // decides.
                    saved = Store.CreateAgent(username, displayName, hash, role, receivesNew);
                }
                catch (SqliteException e) when (e.IsConstraint)
                {
                    throw ApiException.Conflict("The username " + username + " is taken.");
                }
                // CreateAgent takes no disabled flag, so a new disabled agent is created and then
                // updated.
                if (disabled)
                    Store.UpdateAgent(saved.Id, displayName, role, receivesNew, true);
                ApplyPhone(saved);
                // Re-read so the reply and audit show the number and relay flag ApplyPhone stored.
                saved = Store.GetAgent(saved.Id)!;
                Store.Audit(context.Agent.Id, "agent.create", $"{saved.Username} ({role}){RelayAudit(saved)}", context.Ip);
            }
            else
            {
                var existing = Store.GetAgent(id.Value) ?? throw ApiException.NotFound("No such agent.");
                // Guards the last active administrator. Example: with one active admin, demoting
                // or disabling that admin is refused; with two, it is allowed.
                if (existing.IsAdmin && !existing.Disabled && (role != "admin" || disabled) && Store.CountActiveAdmins() <= 1)
                    throw ApiException.Conflict("This is the last administrator: make someone else an administrator first.");
                // An administrator cannot disable the account they are using.
                if (existing.Id == context.Agent.Id && disabled)
                    throw ApiException.Conflict("You cannot disable your own account.");
                // The phone change is applied before the other fields, so a number clash refuses
                // the whole update before anything else is written.
                ApplyPhone(existing);
                Store.UpdateAgent(existing.Id, displayName, role, receivesNew, disabled);
                if (hash is not null)
                    Store.SetPasswordHash(existing.Id, hash);
                saved = Store.GetAgent(existing.Id)!;
                // Disabling or a password reset ends the agent's sessions; for someone else, all
                // of them.
                if (disabled || hash is not null)
                {
                    // An administrator resetting their own password keeps the session they are using.
                    var keep = existing.Id == context.Agent.Id ? (long?)context.Session.Id : null;
                    var ended = Store.DeleteSessionsForAgent(existing.Id, keep);
                    _hub.EndSessions(existing.Id, ended, disabled ? "This account has been disabled." : "The password was reset. Sign in again.");
                }
                // The audit text reads, for example, "name: role agent, disabled, password reset,
                // a mobile number".
                Store.Audit(context.Agent.Id, "agent.update",
                    $"{saved.Username}: role {role}, {(disabled ? "disabled" : "enabled")}{(hash is not null ? ", password reset" : "")}{RelayAudit(saved)}",
                    context.Ip);
            }
            // The hub is told of the saved agent before the reply is returned.
            _hub.AgentChanged(saved);
            return new JsonObject { ["agent"] = Payloads.Agent(saved, _hub.StatusOf(saved.Id), true, _hub.TextsChats(saved)) };
        });
    }

    private async Task<JsonNode?> DeleteAgentAsync(AgentContext context, Args args)
    {
        var id = args.Long("id");
        // Every step runs under one lock, so the last-administrator count cannot change between
        // the test and the deletion.
        return await _hub.Locked<JsonNode?>(() =>
        {
            var agent = Store.GetAgent(id) ?? throw ApiException.NotFound("No such agent.");
            if (agent.Id == context.Agent.Id)
                throw ApiException.Conflict("You cannot delete your own account.");
            // Only an active administrator counts as the last one; a disabled one can be deleted
            // freely.
            if (agent.IsAdmin && !agent.Disabled && Store.CountActiveAdmins() <= 1)
                throw ApiException.Conflict("This is the last administrator.");
            // null keeps no session: every session of the agent is deleted and its connections
            // closed.
            var ended = Store.DeleteSessionsForAgent(agent.Id, null);
            _hub.EndSessions(agent.Id, ended, "This account has been deleted.");
            // Their open chats go back to waiting for someone else.
            foreach (var conversation in Store.OpenConversationsForAgent(agent.Id))
                Store.AssignConversation(conversation.Id, null, "waiting");
            // The agent is deleted only after its open conversations have been put back into
            // waiting.
            Store.DeleteAgent(agent.Id);
            Store.Audit(context.Agent.Id, "agent.delete", agent.Username, context.Ip);
            // The hub is told after the deletion has been audited.
            _hub.AgentDeleted();
            return null;
        });
    }

    /// <summary>
    /// Audit suffix: ", chats texted to their mobile" when relaying, ", a mobile number" when only
    /// a number is set, otherwise empty.
    /// </summary>
    private static string RelayAudit(Agent agent) =>
        agent.SmsRelay ? ", chats texted to their mobile" : agent.Phone is null ? "" : ", a mobile number";

    /// <summary>
    /// 2 to 64 characters, each an ASCII letter or digit or one of . - _ @; the same rule as
    /// first-run setup.
    /// </summary>
    private static bool IsUsername(string value) =>
        value.Length is >= 2 and <= 64 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '@');

    // --- canned responses ---

    private async Task<JsonNode?> SaveCannedAsync(Agent agent, Args args)
    {
        var id = args.OptLong("id");
        // category defaults to the empty string; shortcut may be null, meaning none.
        var category = args.OptString("category", 60) ?? "";
        var shortcut = args.OptString("shortcut", 32);
        // char.IsLetterOrDigit accepts any Unicode letter or digit, unlike the ASCII-only test for
        // usernames.
        if (shortcut is not null && !shortcut.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_'))
            throw ApiException.BadRequest("A shortcut is letters, digits, - _ and . only (typed after a slash: /thanks).");
        var title = args.String("title", 100);
        var body = args.String("body", Config.MaxMessageLength, allowEmpty: true);
        CannedResponse saved;
        try
        {
            if (id is null)
                saved = Store.InsertCanned(category, shortcut, title, body, agent.Id);
            else
            {
                // UpdateCanned returns false when no row had that id.
                if (!Store.UpdateCanned(id.Value, category, shortcut, title, body))
                    throw ApiException.NotFound("No such canned response.");
                saved = Store.GetCanned(id.Value)!;
            }
        }
        catch (SqliteException e) when (e.IsConstraint)
        {
            // A uniqueness failure from the database is reported as a shortcut clash.
            throw ApiException.Conflict("Another canned response already uses the shortcut /" + shortcut + ".");
        }
        // Other agents are sent a canned.changed message under the hub lock.
        await _hub.Locked(() => _hub.BroadcastAgents(new JsonObject { ["type"] = "canned.changed" }));
        return new JsonObject { ["canned"] = Payloads.Canned(saved) };
    }

    // --- server settings ---

    private async Task<JsonNode?> SetSettingsAsync(AgentContext context, Args args)
    {
        var current = _hub.Settings;
        // Each field falls back to its current value when left out. Web auto-close runs 0 to 43200
        // minutes (30 days), SMS auto-close 0 to 525600 (365 days), and continueDays 0 to 365; a
        // sent smsAutoReply may clear it.
        var updated = new RuntimeSettings(
            args.Choice("availability", current.Availability, "always", "presence"),
            args.Bool("receiptsDelivery", current.ReceiptsDelivery),
            args.Bool("receiptsRead", current.ReceiptsRead),
            args.Choice("linkDefault", current.LinkDefault, "newtab", "push"),
            args.Int("autoCloseWebMinutes", current.AutoCloseWebMinutes, 0, 43200),
            args.Int("autoCloseSmsMinutes", current.AutoCloseSmsMinutes, 0, 525600),
            args.Has("smsAutoReply") ? args.OptString("smsAutoReply", 320) : current.SmsAutoReply,
            args.Int("continueDays", current.ContinueDays, 0, 365));
        // Saved first, then audited as the whole settings JSON, then handed to the hub under its
        // lock.
        updated.Save(Store);
        Store.Audit(context.Agent.Id, "settings.set", updated.ToJson().ToJsonString(), context.Ip);
        await _hub.Locked(() => _hub.SettingsChanged(updated));
        return new JsonObject { ["settings"] = updated.ToJson() };
    }

    // --- the widget's design ---

    private async Task<JsonNode?> SaveDesignAsync(AgentContext context, Args args)
    {
        // Compile returns a normalized config, and that, not the raw input, is what gets stored;
        // the CSS is then produced from it.
        var (config, _, _, problems) = _hub.Design.Compile(args.Node("config") ?? throw ApiException.BadRequest("config is required."));
        var css = DesignCompiler.Css(config);
        // Any problem refuses the save: the first five appear in the message and all of them go
        // under details.
        if (problems.Count > 0)
        {
            var error = ApiException.BadRequest("The design has problems: " + string.Join(" ", problems.Take(5)));
            error.Data["details"] = Payloads.Array(problems, p => (JsonNode?)p);
            throw error;
        }
        var publish = args.Bool("publish");
        var note = args.OptString("note", 200);
        // The design is stored with the publish flag in one call, and the audit action follows the
        // flag.
        var design = Store.InsertDesign(config.ToJsonString(), css, note, context.Agent.Id, publish);
        Store.Audit(context.Agent.Id, publish ? "design.publish" : "design.save", "version " + design.Version, context.Ip);
        // Publishing on save reloads the design service and tells agents, as design.publish does.
        if (publish)
        {
            _hub.Design.Reload();
            await _hub.Locked(() => _hub.DesignPublished(design.Version));
        }
        return WithLicense(new JsonObject { ["design"] = Payloads.Design(design, true) });
    }

    private JsonNode UploadAsset(AgentContext context, Args args)
    {
        var name = args.String("name", 100);
        // Caps the base64 text before decoding, with integer division: for MaxAssetBytes 300000
        // that is 300000 / 3 * 4 + 8 = 400008 characters, enough for the 400000 that 300000 bytes
        // encode to.
        var data = args.OptString("data", Config.MaxAssetBytes / 3 * 4 + 8) ?? throw ApiException.BadRequest("data (base64) is required.");
        byte[] bytes;
        try
        {
            // Text that is not base64 is refused as a bad request.
            bytes = Convert.FromBase64String(data);
        }
        catch (FormatException)
        {
            throw ApiException.BadRequest("data must be base64.");
        }
        // The decoded size is checked exactly, since the text cap allows a little over.
        if (bytes.Length > Config.MaxAssetBytes)
            throw new ApiException("too_large", $"The file can be at most {Config.MaxAssetBytes / 1024} KB.");
        // The type is taken from the bytes themselves, never from the file name.
        var contentType = Sniff(bytes) ?? throw ApiException.BadRequest("Only PNG, JPEG, GIF and WebP images can be uploaded.");
        // A lowercase hex SHA-256 of the bytes is stored with the asset.
        var sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var asset = Store.InsertAsset(name, contentType, bytes, sha256, context.Agent.Id);
        Store.Audit(context.Agent.Id, "asset.upload", $"{name} ({bytes.Length} bytes)", context.Ip);
        return new JsonObject { ["asset"] = Payloads.Asset(asset, Config.BasePath) };
    }

    /// <summary>The image type the bytes start like, or null when they are not one of the images taken.</summary>
    public static string? Sniff(ReadOnlySpan<byte> data)
    {
        // Signatures are tested in order against fixed leading bytes; input shorter than a
        // signature matches none of them and falls through.
        if (data.StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            return "image/png";
        if (data.StartsWith(new byte[] { 255, 216, 255 }))
            return "image/jpeg";
        if (data.StartsWith("GIF87a"u8) || data.StartsWith("GIF89a"u8))
            return "image/gif";
        // WebP needs at least 12 bytes, with "RIFF" at the start and "WEBP" at offset 8; the four
        // bytes between are not checked.
        if (data.Length >= 12 && data.StartsWith("RIFF"u8) && data.Slice(8, 4).SequenceEqual("WEBP"u8))
            return "image/webp";
        return null;
    }
}
