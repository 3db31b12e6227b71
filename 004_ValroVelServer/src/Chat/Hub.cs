using System.Text;
using System.Text.Json.Nodes;
using ValroVel.Server.Configuration;
using ValroVel.Server.Design;
using ValroVel.Server.Hosting;
using ValroVel.Server.Licensing;
using ValroVel.Server.Net;
using ValroVel.Server.Storage;
using ValroVel.Server.Support;

namespace ValroVel.Server.Chat;

/// <summary>
/// The live picture of the server: the agents connected and what each of them is
/// subscribed to, the visitors connected and what each is looking at, the presence grace
/// periods and the atomic "take a conversation". It is memory, because presence is
/// something that has to be <i>now</i> and a server with several processes would answer it
/// differently; everything that has to outlive a restart is written through
/// <see cref="Store"/> too, so losing this object only forgets who is watching.
/// </summary>
/// <remarks>
/// Two kinds of time live here, and they must not be confused:
/// <list type="bullet">
/// <item><description><b>Connection presence</b> is the socket: when one goes away the person is
/// given <see cref="ServerConfig.PresenceGraceSeconds"/> to come back before "went
/// offline" is announced. A reconnect — a page reload, a moment of network — is not
/// news.</description></item>
/// <item><description><b>The agent's own status</b> (<c>available</c>, away, busy,
/// <c>dnd</c>) is set and never decays on its own.</description></item>
/// </list>
/// Changes are made under <see cref="_gate"/>, through <see cref="Locked{T}"/>; a scheduled
/// deadline (<see cref="Later"/>) takes it too.
/// </remarks>
internal sealed class Hub
{
    bool _lastAvailable;
    CancellationToken _stopping;
    /// <summary>Delivery statuses the carrier reported before their message was known, by external id, with when they arrived.</summary>
    readonly Dictionary<string, (string Delivery, long At)> _earlyStatuses = new(StringComparer.Ordinal);
    /// <summary>
    /// How long after an agent last acted on a conversation a text from them without a
    /// number still goes to that conversation.
    /// </summary>
    static readonly long RelayMemory = Clock.Minutes(10);
    /// <summary>How long an API seat lasts without use.</summary>
    static readonly long ApiSeatMilliseconds = Clock.Minutes(2);

    const string RelayHelp = """
        Chat commands (12 is the chat's number, the # each text starts with):
        your answer - goes to the chat you are in; when two could be meant, it is held and you are asked which
        #12 your answer - answers chat 12
        #12 - switches to chat 12, and sends a held answer there
        #list - the open chats
        #info 12 - chat 12's visitor: e-mail, phone, IP, browser, page and visits (#info: the chat you are in)
        #end 12 - closes chat 12 (#end: the chat you are in)
        #help - this list
        Never text STOP, END, CANCEL or QUIT alone: Twilio then stops texting you.
        """;

    readonly SemaphoreSlim _gate = new(1, 1);
    readonly Dictionary<long, AgentPresence> _agents = new();
    readonly Dictionary<long, VisitorPresence> _visitors = new();

    /// <summary>When this server started; a chat's availability can depend on how long it has been on.</summary>
    public long StartedAt { get; } = Clock.Now;
    ServerConfig _config;
    ValroVel.Server.Net.RateLimiter _newVisitorLimiter;
    ValroVel.Server.Net.RateLimiter _visitorMessageLimiter;
    ValroVel.Server.Net.RateLimiter _addressMessageLimiter;
    /// <summary>The conversation each agent last acted on by text, and when.</summary>
    readonly Dictionary<long, (long Conversation, long At)> _relayActed = new();
    /// <summary>Which conversations an agent has been texted about, and has not answered.</summary>
    readonly Dictionary<long, HashSet<long>> _relayTexted = new();
    /// <summary>A text an agent sent while two chats were in play and said neither of their numbers.</summary>
    readonly Dictionary<long, (string Text, string Sid, long At)> _relayHeld = new();

    /// <summary>Agents holding a seat through the API, with when they last used it.</summary>
    readonly Dictionary<long, long> _apiSeats = new();
    /// <summary>When each seat holder took their seat.</summary>
    readonly Dictionary<long, long> _seatedAt = new();

    public Hub(ServerConfig config, Store store, DesignService design, LicenseManager license)
    {
        _config = config;
        Store = store;
        Design = design;
        License = license;
        Settings = RuntimeSettings.Load(store);
        // At start no one is connected, so visits left open by an earlier run are ended.
        store.EndOpenVisits();
        // The first availability is recorded so the first real change is broadcast and an
        // unchanged one is not.
        _lastAvailable = WidgetOnline;
        _newVisitorLimiter = NewVisitorLimiterFor(config);
        (_visitorMessageLimiter, _addressMessageLimiter) = MessageLimitersFor(config);
    }

    public ValroVel.Server.Net.RateLimiter NewVisitorLimiter => Volatile.Read(in _newVisitorLimiter);
    public ValroVel.Server.Net.RateLimiter VisitorMessageLimiter => Volatile.Read(in _visitorMessageLimiter);
    public ValroVel.Server.Net.RateLimiter AddressMessageLimiter => Volatile.Read(in _addressMessageLimiter);
    /// <summary>One page's activity reports: a page load and a report for every page view.</summary>
    public ValroVel.Server.Net.RateLimiter VisitorActivityLimiter { get; } = new(30, 20);
    /// <summary>
    /// Lookups of a number our system does not know: the account's own balance is at stake,
    /// and a lookup of a number we <i>do</i> know replies from the database.
    /// </summary>
    public ValroVel.Server.Net.RateLimiter PhoneCheckLimiter { get; } = new(20, 10);
    public ValroVel.Server.Net.RateLimiter AddressPhoneCheckLimiter { get; } = new(60, 30);

    public ServerConfig Config => Volatile.Read(in _config);

    /// <summary>
    /// Example: 30 new visitors an hour gives the limiter 0.5 and 30.
    /// </summary>
    static ValroVel.Server.Net.RateLimiter NewVisitorLimiterFor(ServerConfig config) => new(config.NewVisitorsPerHourPerIp / 60.0, config.NewVisitorsPerHourPerIp);

    /// <summary>
    /// Example: 12 messages a minute gives 12 and 5 for a visitor (the second never below 5), and
    /// 48 and 24 for an address.
    /// </summary>
    static (ValroVel.Server.Net.RateLimiter PerVisitor, ValroVel.Server.Net.RateLimiter PerAddress) MessageLimitersFor(ServerConfig config) => (
        new ValroVel.Server.Net.RateLimiter(config.VisitorMessagesPerMinute, Math.Max(5, config.VisitorMessagesPerMinute / 3.0)),
        new ValroVel.Server.Net.RateLimiter(config.VisitorMessagesPerMinute * 4, config.VisitorMessagesPerMinute * 2));

    public void Apply(ServerConfig config)
    {
        var old = Config;
        // A limiter is replaced only when its own setting changes, so the counts kept so far
        // survive other changes.
        if (config.NewVisitorsPerHourPerIp != old.NewVisitorsPerHourPerIp)
        {
            Volatile.Write(ref _newVisitorLimiter, NewVisitorLimiterFor(config));
        }
        if (config.VisitorMessagesPerMinute != old.VisitorMessagesPerMinute)
        {
            var (perVisitor, perAddress) = MessageLimitersFor(config);
            Volatile.Write(ref _visitorMessageLimiter, perVisitor);
            Volatile.Write(ref _addressMessageLimiter, perAddress);
        }
        // Readers take limiters and the config with Volatile.Read outside the gate, so each field
        // is swapped whole.
        Volatile.Write(ref _config, config);
        if (config.WidgetConnect != Design.Connect)
        {
            Design.Connect = config.WidgetConnect;
            BroadcastVisitors(new JsonObject { ["type"] = "design", ["version"] = Design.Current.Version, ["rev"] = Design.Current.Rev }); // widgets reconnect
        }
        ServerChanged();
    }

    public Store Store { get; }
    public DesignService Design { get; }
    /// <summary>The license: how many agents and whether texting it allows.</summary>
    public LicenseManager License { get; }
    /// <summary>The settings the administration changes while the server runs.</summary>
    public RuntimeSettings Settings { get; private set; }
    /// <summary>Whether a newer server is out; <c>null</c> when update checking is off.</summary>
    public ServerUpdates? Updates { get; set; }
    /// <summary>How texts go out and come in; until you configure it, nothing does.</summary>
    public SmsGateway? Gateway { get; set; }
    /// <summary>Saves the administration's changes to the text files and applies them; set where the settings page comes from.</summary>
    public Func<IReadOnlyDictionary<string, string>, Func<ServerConfig, string>, Task<string?>>? ChangeSettings { get; set; }
    /// <summary>The texting gateway, while texting is set up <i>and</i> the license allows it.</summary>
    public SmsGateway? Sms => Gateway is { Ready: true } gateway && License.Entitlements.Sms ? gateway : null;
    /// <summary>
    /// The texting gateway while its <i>lookup</i> service is on (and texting is too):
    /// what tells whether a number texts, and where, before anyone tries to reach it.
    /// </summary>
    public SmsGateway? Lookup { get { var sms = Sms; return sms is { Settings: { Lookup: true } } ? sms : null; } }

    /// <summary>The texting gateway, or the reason there is none.</summary>
    public SmsGateway RequireSms()
    {
        if (!License.Entitlements.Sms)
        {
            throw ApiException.NotLicensed("SMS needs a Chat subscription.");
        }
        return Sms ?? throw ApiException.Unavailable("SMS is not set up on this server (the administration's SMS settings).");
    }

    /// <summary>
    /// The gate is a SemaphoreSlim of one and not reentrant. An action run here must not wait on
    /// Locked itself, and it runs synchronously.
    /// </summary>
    public async Task<T> Locked<T>(Func<T> action)
    {
        await _gate.WaitAsync();
        try
        {
            return action();
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task Locked(Action action) => Locked(() => { action(); return 0; });
    public void Start(CancellationToken stopping) => _stopping = stopping;

    /// <summary>After a delay — disconnect grace, automatic close.</summary>
    CancellationTokenSource Later(TimeSpan delay, Action action)
    {
        // The caller keeps the source to cancel the action. A cancel after the delay but before
        // the gate is taken still stops it.
        var cancel = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, cancel.Token);
                if (!cancel.IsCancellationRequested && !_stopping.IsCancellationRequested)
                {
                    // Take the gate for the deadline itself: a reconnect that won the race
                    // has cancelled us by then, and one that arrives while this closes the
                    // books waits it out rather than racing it.
                    await Locked(() => { if (!cancel.IsCancellationRequested && !_stopping.IsCancellationRequested) action(); });
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception failure) { Log.Error("a scheduled task failed", ("error", failure.ToString())); }
        });
        return cancel;
    }

    public (int Agents, int AgentSessions, int Visitors, int VisitorSessions) Counts() => (
        _agents.Count, _agents.Values.Sum(a => a.Connections.Count),
        _visitors.Count, _visitors.Values.Sum(v => v.Sessions.Count));

    static byte[] Encode(JsonNode message) => Encoding.UTF8.GetBytes(message.ToJsonString());

    /// <summary>Sends a message to every connected agent, optionally only some of them.</summary>
    public void BroadcastAgents(JsonNode message, Func<AgentPresence, bool>? filter = null)
    {
        var frame = Encode(message);
        foreach (var presence in _agents.Values)
        {
            if (filter is not null && !filter(presence))
            {
                continue;
            }
            foreach (var connection in presence.Connections)
            {
                connection.SendRaw(frame);
            }
        }
    }

    public void SendToAgent(long agentId, JsonNode message)
    {
        if (_agents.TryGetValue(agentId, out var presence))
        {
            var frame = Encode(message);
            foreach (var connection in presence.Connections)
            {
                connection.SendRaw(frame);
            }
        }
    }

    public void SendToVisitor(long visitorId, JsonNode message, VisitorConnection? except = null)
    {
        if (_visitors.TryGetValue(visitorId, out var presence))
        {
            var frame = Encode(message);
            foreach (var session in presence.Sessions)
            {
                if (!ReferenceEquals(session, except))
                {
                    session.SendRaw(frame);
                }
            }
        }
    }

    void BroadcastVisitors(JsonNode message)
    {
        var frame = Encode(message);
        foreach (var presence in _visitors.Values)
        {
            foreach (var session in presence.Sessions)
            {
                session.SendRaw(frame);
            }
        }
    }

    // --------------------------------------------------------------- agents

    public string StatusOf(long agentId) => _agents.TryGetValue(agentId, out var p) ? p.Status : "offline";
    public IEnumerable<AgentPresence> OnlineAgents => _agents.Values.Where(a => a.Available);

    /// <summary>Whether any connection is open for this agent: alive enough to hold or be offered a chat.</summary>
    public bool AgentOnline(long agentId) => _agents.TryGetValue(agentId, out var p) && p.Connections.Count > 0;

    public void AgentConnected(AgentConnection connection, Storage.Agent agent)
    {
        if (!_agents.TryGetValue(agent.Id, out var presence))
        {
            presence = new AgentPresence(agent) { Since = Clock.Now };
            _agents[agent.Id] = presence;
        }
        // A reconnect within the grace period cancels the "offline" announcement.
        presence.OfflineTimer?.Cancel();
        presence.OfflineTimer = null;
        presence.Agent = agent;
        // A reconnect reclaims a released seat, so the next disconnect is given the grace period
        // again.
        presence.SeatReleased = false;
        presence.Connections.Add(connection);
        BroadcastPresence(presence);
        AvailabilityMayHaveChanged();
    }

    public void AgentDisconnected(AgentConnection connection)
    {
        var agent = connection.Agent;
        // A connection the presence does not hold, such as one already removed, changes nothing.
        if (agent is null || !_agents.TryGetValue(agent.Id, out var presence) || !presence.Connections.Remove(connection))
        {
            return;
        }
        if (presence.Connections.Count > 0)
        {
            return;
        }
        if (presence.SeatReleased)
        {
            // The seat was given to someone else; there is nothing to keep alive here.
            _agents.Remove(agent.Id);
            BroadcastAgents(new JsonObject { ["type"] = "presence", ["agentId"] = agent.Id, ["displayName"] = agent.DisplayName, ["status"] = "offline" });
            AvailabilityMayHaveChanged();
            return;
        }
        // The grace length is read when the connection closes. A later change of the setting does
        // not alter a timer already running.
        presence.OfflineTimer = Later(TimeSpan.FromSeconds(Config.PresenceGraceSeconds), () =>
        {
            // The presence is checked again because a connection may have come back without this
            // timer being cancelled in time.
            if (_agents.TryGetValue(agent.Id, out var current) && current.Connections.Count == 0)
            {
                current.OfflineTimer = null;
                _agents.Remove(agent.Id);
                BroadcastAgents(new JsonObject { ["type"] = "presence", ["agentId"] = agent.Id, ["displayName"] = agent.DisplayName, ["status"] = "offline" });
                AvailabilityMayHaveChanged();
            }
        });
    }

    public void SetStatus(long agentId, string status)
    {
        // The same status set again changes nothing, so Since keeps the time of the last real
        // change.
        if (_agents.TryGetValue(agentId, out var presence) && presence.Status != status)
        {
            presence.Status = status;
            presence.Since = Clock.Now;
            BroadcastPresence(presence);
            AvailabilityMayHaveChanged();
        }
    }

    /// <summary>
    /// The agent's stored profile changed: their presence and open connections take on the
    /// new one, and every agent is told.
    /// </summary>
    public void AgentChanged(Storage.Agent agent)
    {
        if (_agents.TryGetValue(agent.Id, out var presence))
        {
            presence.Agent = agent;
            foreach (var connection in presence.Connections)
            {
                connection.Agent = agent;
            }
        }
        AvailabilityMayHaveChanged();
        BroadcastAgents(new JsonObject { ["type"] = "agents.changed" });
    }

    /// <summary>The agent's stored profile is gone.</summary>
    public void AgentDeleted()
    {
        AvailabilityMayHaveChanged();
        BroadcastAgents(new JsonObject { ["type"] = "agents.changed" });
    }

    /// <summary>Ends the agent's connections — all of them, or just the named sessions.</summary>
    public void EndSessions(long agentId, IReadOnlyCollection<long>? sessionIds, string reason)
    {
        if (!_agents.TryGetValue(agentId, out var presence))
        {
            return;
        }
        foreach (var connection in presence.Connections.ToList())
        {
            if (sessionIds is null || sessionIds.Contains(connection.SessionId))
            {
                connection.End(reason);
            }
        }
    }

    /// <summary>Every open agent connection.</summary>
    public IEnumerable<AgentConnection> AgentConnections() => _agents.Values.SelectMany(p => p.Connections);

    /// <summary>
    /// A presence kept during its grace period has no connections and shows as offline, whatever
    /// its status.
    /// </summary>
    void BroadcastPresence(AgentPresence presence) =>
        BroadcastAgents(new JsonObject
        {
            ["type"] = "presence",
            ["agentId"] = presence.Agent.Id,
            ["displayName"] = presence.Agent.DisplayName,
            ["status"] = presence.Connections.Count > 0 ? presence.Status : "offline",
        });

    // ----------------------------------------------------- widget availability

    /// <summary>Whether anyone would answer a chat right now: an available agent, or one who gets chats by text.</summary>
    public bool AgentsAvailable => _agents.Values.Any(a => a.Available) || RelayAgents().Count > 0;
    /// <summary>
    /// Whether a visitor is shown the chat as online: always, when the settings say so,
    /// otherwise when someone would answer.
    /// </summary>
    public bool WidgetOnline => Settings.Availability == "always" || AgentsAvailable;

    void AvailabilityMayHaveChanged()
    {
        // Visitors and agents hear only a change of the chat's online state.
        var online = WidgetOnline;
        if (online == _lastAvailable)
        {
            return;
        }
        _lastAvailable = online;
        BroadcastVisitors(new JsonObject { ["type"] = "presence", ["online"] = online, ["agents"] = AgentsAvailable });
        BroadcastAgents(new JsonObject { ["type"] = "availability", ["online"] = online, ["agents"] = AgentsAvailable, ["mode"] = Settings.Availability });
    }

    /// <summary>
    /// The runtime settings changed; agents get the new settings, widgets the receipt
    /// settings, and everyone is told whether the chat is online now.
    /// </summary>
    public void SettingsChanged(RuntimeSettings settings)
    {
        Settings = settings;
        BroadcastAgents(new JsonObject { ["type"] = "settings.changed", ["settings"] = settings.ToJson() });
        BroadcastVisitors(new JsonObject { ["type"] = "receipts", ["delivery"] = settings.ReceiptsDelivery, ["read"] = settings.ReceiptsRead });
        _lastAvailable = !WidgetOnline; // force the check below to see the settings' mode too
        AvailabilityMayHaveChanged();
    }

    // ------------------------------------------------------------- design

    public void DesignPublished(long version)
    {
        BroadcastVisitors(new JsonObject { ["type"] = "design", ["version"] = version, ["rev"] = Design.Current.Rev });
        BroadcastAgents(new JsonObject { ["type"] = "design.changed", ["version"] = version });
    }

    // ------------------------------------------------------- server state

    /// <summary>What an agent's app and the administration show about the server.</summary>
    public JsonObject ServerJson() => new()
    {
        ["version"] = ServerVersion.Current,
        ["protocol"] = 1,
        ["sms"] = Sms is not null,
        ["smsFrom"] = Sms?.Settings.From,
        ["basePath"] = Config.BasePath,
        ["publicBase"] = Config.PublicUrl is null ? null : Config.PublicBase,
        ["maxMessageLength"] = Config.MaxMessageLength,
        ["maxAssetBytes"] = Config.MaxAssetBytes,
        ["update"] = Updates?.Watch.State.Available,
    };

    /// <summary>The license's summary, with the seats in use.</summary>
    public JsonObject LicenseJson() => License.SummaryJson(AgentsInUse);

    /// <summary>The license changed: the design is reloaded, the seats enforced and the agents told.</summary>
    public void LicenseChanged()
    {
        Design.Reload();
        BroadcastVisitors(new JsonObject { ["type"] = "design", ["version"] = Design.Current.Version, ["rev"] = Design.Current.Rev });
        EnforceSeats();
        ServerChanged();
    }

    /// <summary>The server's version, texting, update and licence details changed; agents' apps update.</summary>
    public void ServerChanged()
    {
        BroadcastAgents(new JsonObject { ["type"] = "server.changed", ["server"] = ServerJson(), ["license"] = LicenseJson() });
        AvailabilityMayHaveChanged();
    }

    // ------------------------------------------------------------ visitors

    public VisitorPresence? Presence(long visitorId) => _visitors.GetValueOrDefault(visitorId);
    public bool VisitorOnline(long visitorId) => _visitors.ContainsKey(visitorId);
    public IEnumerable<VisitorPresence> OnlineVisitors => _visitors.Values;

    public VisitorPresence VisitorConnected(VisitorConnection session, Storage.Visitor visitor, PageInfo page)
    {
        var firstTab = !_visitors.TryGetValue(visitor.Id, out var presence);
        // A new presence is made only for the visitor's first tab. Later tabs join it.
        presence ??= new VisitorPresence(visitor) { OnlineSince = Clock.Now };
        if (firstTab)
        {
            _visitors[visitor.Id] = presence;
        }
        presence.OfflineTimer?.Cancel();
        presence.OfflineTimer = null;
        presence.Visitor = visitor;
        presence.Sessions.Add(session);
        // The tab that connected last is the one a pushed link goes to.
        presence.Focused = session;
        presence.SetPage(page);
        if (firstTab)
        {
            BroadcastAgents(new JsonObject { ["type"] = "visitor.online", ["visitor"] = Payloads.Visitor(visitor, presence) });
        }
        else
        {
            BroadcastVisitorPage(presence);
        }
        return presence;
    }

    public void VisitorDisconnected(VisitorConnection session)
    {
        var visitor = session.Visitor;
        if (visitor is null || !_visitors.TryGetValue(visitor.Id, out var presence) || !presence.Sessions.Remove(session))
        {
            return;
        }
        if (ReferenceEquals(presence.Focused, session))
        {
            // Let whatever tab was there last be it until one speaks again.
            presence.Focused = presence.Sessions.LastOrDefault();
        }
        // The visitor stays online while any tab is left.
        if (presence.Sessions.Count > 0)
        {
            return;
        }
        // Tabs close and reload in series: wait before announcing "gone".
        presence.OfflineTimer = Later(TimeSpan.FromSeconds(12), () =>
        {
            // The visitor is checked again so a tab that reconnected during the 12 seconds keeps
            // them online.
            if (_visitors.TryGetValue(visitor.Id, out var current) && current.Sessions.Count == 0)
            {
                _visitors.Remove(visitor.Id);
                Store.EndVisits(visitor.Id);
                BroadcastAgents(new JsonObject { ["type"] = "visitor.offline", ["visitorId"] = visitor.Id });
                // The open chat is sent again so agents see the visitor no longer online in it.
                if (Store.GetOpenConversation(visitor.Id, "web") is { } open)
                {
                    ConversationChanged(open.Id);
                }
            }
        });
    }

    public void BroadcastVisitorPage(VisitorPresence presence) =>
        BroadcastAgents(new JsonObject
        {
            ["type"] = "visitor.page",
            ["visitorId"] = presence.Visitor.Id,
            ["url"] = presence.Url,
            ["title"] = presence.Title,
            ["widgetOpen"] = presence.WidgetOpen,
            ["tabs"] = presence.Sessions.Count,
            ["pageViews"] = presence.Visitor.PageViews,
        });

    public void VisitorUpdated(Storage.Visitor visitor)
    {
        var presence = Presence(visitor.Id);
        if (presence is not null)
        {
            presence.Visitor = visitor;
            foreach (var session in presence.Sessions)
            {
                session.Visitor = visitor;
            }
        }
        BroadcastAgents(new JsonObject { ["type"] = "visitor.updated", ["visitor"] = Payloads.Visitor(visitor, presence) });
    }

    /// <summary>
    /// Makes <paramref name="sourceId"/> <i>the same visitor</i> as <paramref name="targetId"/>:
    /// the source's conversations, texts, seen addresses and contact records become the
    /// target's, the source is remembered as the one it became, and nobody keeps chatting
    /// under a second identity. Refused — with the reason, for the administration to show —
    /// when both have a conversation open, since their history can only be one flow.
    /// </summary>
    public ValroVel.Server.Storage.Visitor MergeVisitors(long sourceId, long targetId)
    {
        ValroVel.Server.Storage.Visitor Find(long id)
        {
            var person = Store.GetVisitor(id);
            return person is null || person.MergedInto is not null ? throw ApiException.NotFound("No such visitor.") : person;
        }
        if (sourceId == targetId) throw ApiException.BadRequest("That is the same visitor.");
        var source = Find(sourceId);
        var target = Find(targetId);
        var refused = MergeRefusal(source, target);
        if (refused is not null) throw ApiException.Conflict(refused);
        return Merge(source, target, tellWidget: true);
    }

    /// <summary>Whether two contact details are both given and not the same.</summary>
    internal static bool Differ(string? one, string? other) => !string.IsNullOrEmpty(one) && !string.IsNullOrEmpty(other) && !string.Equals(one, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>Why two visitors cannot become one — or <c>null</c> when they can.</summary>
    string? MergeRefusal(ValroVel.Server.Storage.Visitor source, ValroVel.Server.Storage.Visitor target)
    {
        // Both web or both SMS conversations open cannot be merged. One of each can.
        foreach (var channel in new[] { "web", "sms" })
        {
            if (Store.GetOpenConversation(source.Id, channel) is { } a && Store.GetOpenConversation(target.Id, channel) is { } b)
            {
                return $"Both have an open {(channel == "sms" ? "SMS conversation" : "chat")} " +
                    $"(#{a.Id} and #{b.Id}). Close one of them first.";
            }
        }
        // One visitor, one number for the device: two numbers the same visitor texts from
        // would be two visitors with this identity.
        if (source.Phone is not null && target.Phone is not null)
        {
            return $"Both text from a number of their own ({source.Phone} and {target.Phone}), " +
                "and one visitor has one SMS number.";
        }
        return null;
    }

    /// <summary>
    /// Makes <paramref name="source"/> part of <paramref name="target"/>: its connections
    /// become the target's, the agents are told, and — when asked — the widget gets the
    /// joined conversation.
    /// </summary>
    ValroVel.Server.Storage.Visitor Merge(ValroVel.Server.Storage.Visitor source, ValroVel.Server.Storage.Visitor target, bool tellWidget)
    {
        Store.MergeVisitors(source, target);
        // The target is read again after the merge, since the store changed it.
        var canonical = Store.GetVisitor(target.Id)!;

        // One identity from now on: any connections of the source's own are this one's.
        if (_visitors.Remove(source.Id, out var gone))
        {
            gone.OfflineTimer?.Cancel();
            gone.OfflineTimer = null;
            BroadcastAgents(new JsonObject { ["type"] = "visitor.offline", ["visitorId"] = source.Id });
            // A source with no open tab only disappears from the list.
            if (gone.Sessions.Count > 0)
            {
                foreach (var session in gone.Sessions)
                {
                    session.Visitor = canonical;
                }
                // Tabs already connected as the target take the source's tabs too, and its timer
                // is cancelled so they are not announced gone.
                if (_visitors.TryGetValue(target.Id, out var existing))
                {
                    existing.OfflineTimer?.Cancel();
                    existing.OfflineTimer = null;
                    existing.Sessions.AddRange(gone.Sessions);
                    existing.Visitor = canonical;
                    BroadcastVisitorPage(existing);
                }
                else
                {
                    // Otherwise the source's presence, with its tabs and page, becomes the
                    // target's.
                    gone.Visitor = canonical;
                    _visitors[target.Id] = gone;
                    BroadcastAgents(new JsonObject { ["type"] = "visitor.online", ["visitor"] = Payloads.Visitor(canonical, gone) });
                }
            }
        }
        if (tellWidget && VisitorOnline(target.Id))
        {
            // The widget now holds both chats' transcripts as one: refetch instead of waiting
            // for a relayed event it has no reason to parse.
            var open = Store.GetOpenConversation(target.Id, "web");
            var push = new JsonObject { ["type"] = "conversation", ["conversation"] = VisitorConversationState(open), ["messages"] = open is null ? new JsonArray() : VisitorMessages(open) };
            SendToVisitor(target.Id, push);
        }
        // And the agents hear the merge itself, so open dashboards let go of the old id.
        BroadcastAgents(new JsonObject { ["type"] = "visitor.merged", ["visitorId"] = source.Id, ["into"] = target.Id, ["visitor"] = Payloads.Visitor(canonical, Presence(target.Id)) });
        // Open conversations are sent again so agents see them under the merged visitor.
        foreach (var channel in new[] { "web", "sms" })
        {
            if (Store.GetOpenConversation(target.Id, channel) is { } conversation)
            {
                ConversationChanged(conversation.Id);
            }
        }
        return canonical;
    }

    // -------------------------------------------------------- conversations

    public JsonObject ConversationJson(ConversationSummary summary) =>
        Payloads.Conversation(summary, summary.Conversation.Channel == "web" && VisitorOnline(summary.Conversation.VisitorId));

    /// <summary>Tells every agent a conversation's current state.</summary>
    public ConversationSummary? ConversationChanged(long conversationId)
    {
        var summary = Store.GetConversationSummary(conversationId);
        if (summary is not null)
        {
            BroadcastAgents(new JsonObject { ["type"] = "conversation", ["conversation"] = ConversationJson(summary) });
        }
        return summary;
    }

    /// <summary>What a visitor's widget knows about their conversation.</summary>
    public JsonObject? VisitorConversationState(Storage.Conversation? conversation)
    {
        if (conversation is null)
        {
            return null;
        }
        var agent = conversation.AgentId is { } agentId ? Store.GetAgent(agentId) : null;
        // With read receipts off, the widget is always told 0 for what the agent has read.
        return new JsonObject
        {
            ["id"] = conversation.Id,
            ["status"] = conversation.Status,
            ["agentName"] = agent?.DisplayName,
            ["lastReadAgent"] = Settings.ReceiptsRead ? conversation.LastReadAgent : 0L,
        };
    }

    /// <summary>The messages of a conversation the visitor is shown.</summary>
    public JsonArray VisitorMessages(Storage.Conversation conversation) =>
        Payloads.Array(Store.ListMessages(conversation.Id, null, 100, conversation.VisitorFrom), m => Payloads.VisitorMessage(m));

    void TellVisitor(Storage.Conversation conversation, bool withMessages = false)
    {
        // Only a web chat has a widget to tell.
        if (conversation.Channel != "web")
        {
            return;
        }
        var push = new JsonObject { ["type"] = "conversation", ["conversation"] = VisitorConversationState(conversation) };
        if (withMessages)
        {
            push["messages"] = VisitorMessages(conversation);
        }
        SendToVisitor(conversation.VisitorId, push);
    }

    /// <summary>Stores a message and sends it to the agents and, for a web chat, to the visitor.</summary>
    Storage.Message Post(Storage.Conversation conversation, string senderType, long? senderId, string? senderName, string kind, string body,
        string? url = null, string? linkMode = null, long? cannedId = null, long? attachmentId = null, string? externalId = null,
        string? delivery = null, string? clientId = null, string? evt = null, VisitorConnection? except = null, bool agentsOnly = false)
    {
        var message = Store.InsertMessage(conversation.Id, senderType, senderId, senderName, kind, body, url, linkMode, cannedId, attachmentId, externalId, delivery, clientId, evt);
        var summary = Store.GetConversationSummary(conversation.Id)!;
        BroadcastAgents(new JsonObject { ["type"] = "message", ["message"] = Payloads.Message(message), ["conversation"] = ConversationJson(summary) });
        // Messages marked for agents only never reach the widget.
        if (conversation.Channel == "web" && !agentsOnly)
        {
            SendToVisitor(conversation.VisitorId, new JsonObject { ["type"] = "message", ["message"] = Payloads.VisitorMessage(message) }, except);
        }
        return message;
    }

    Storage.Message SystemMessage(Storage.Conversation conversation, string evt, string? name, string body) =>
        Post(conversation, "system", null, name, "system", body, evt: evt);

    void Notify(long agentId, string kind, long conversationId, string title, string body, string channel) =>
        SendToAgent(agentId, NotifyJson(kind, conversationId, title, body, channel));

    /// <summary>
    /// A body over 200 characters is cut to 200 and gets an ellipsis.
    /// </summary>
    static JsonObject NotifyJson(string kind, long conversationId, string title, string body, string channel) => new()
    {
        ["type"] = "notify",
        ["kind"] = kind,
        ["conversationId"] = conversationId,
        ["title"] = title,
        ["body"] = body.Length > 200 ? body[..200] + "…" : body,
        ["channel"] = channel,
    };

    /// <summary>Notifies the agents who receive new chats — or, when none of them is connected, every connected agent.</summary>
    void NotifyNewConversation(Storage.Conversation conversation, string visitorName, string body, long? continues = null)
    {
        var recipients = _agents.Values.Where(a => a.Connections.Count > 0 && a.Agent.ReceivesNew && !a.Agent.Disabled).ToList();
        // When no connected agent receives new chats, every connected, enabled agent is notified
        // instead, so a new chat is never announced to no one.
        if (recipients.Count == 0)
        {
            recipients = _agents.Values.Where(a => a.Connections.Count > 0 && !a.Agent.Disabled).ToList();
        }
        var title = conversation.Channel == "sms"
            ? "New SMS from " + visitorName
            : conversation.Offline
                ? "Offline message from " + visitorName
                : "New chat from " + visitorName + (continues is { } earlier ? $" (continues #{earlier})" : "");
        var notice = NotifyJson("new_conversation", conversation.Id, title, body, conversation.Channel);
        var ids = recipients.Select(a => a.Agent.Id).ToHashSet();
        BroadcastAgents(notice, presence => ids.Contains(presence.Agent.Id));
    }

    Storage.Conversation Require(long conversationId) =>
        Store.GetConversation(conversationId) ?? throw ApiException.NotFound("No such conversation.");

    /// <summary>A visitor wrote in the widget: into their open chat, a continued one, or a new one.</summary>
    public (Storage.Message Message, Storage.Conversation Conversation) VisitorSays(Storage.Visitor visitor, string body, string? clientId, VisitorConnection? from)
    {
        var conversation = Store.GetOpenConversation(visitor.Id, "web");
        // A resend with the same client id returns the stored message. Only an open chat is
        // checked, so a resend after it closed starts a new chat.
        if (conversation is not null && clientId is not null && Store.GetMessageByClientId(conversation.Id, clientId) is { } repeated)
        {
            return (repeated, conversation);
        }
        var isNew = conversation is null;
        long? continues = null;
        if (conversation is null)
        {
            var ip = from?.Address.ToString() ?? visitor.Ip;
            // This may merge the visitor into an earlier one. The replaced visitor is what the
            // message below is posted under.
            var earlier = ContinueEarlier(ref visitor, ip);
            if (earlier is not null)
            {
                conversation = earlier;
                continues = earlier.Id;
            }
            else
            {
                conversation = Store.CreateConversation(visitor.Id, "web", "waiting", null, false, ip);
                TellVisitor(conversation);
                var presence = Presence(visitor.Id);
                Store.InsertActivity(visitor.Id, conversation.Id, "conversation_started", presence?.Url, presence?.Title, null);
            }
        }
        // The tab that sent the message is not echoed. Other tabs of the same visitor receive it.
        var message = Post(conversation, "visitor", visitor.Id, visitor.DisplayName, "text", body, clientId: clientId, except: from);
        // A continued conversation counts as new, so agents are notified as for a new chat, with
        // the number it continues.
        if (isNew)
        {
            NotifyNewConversation(conversation, visitor.DisplayName, body, continues);
        }
        else if (conversation.AgentId is { } agentId)
        {
            Notify(agentId, "message", conversation.Id, visitor.DisplayName, body, "web");
        }
        RelayVisitorMessage(conversation, visitor, body, isNew);
        return (message, conversation);
    }

    /// <summary>
    /// A new chat from an address that chatted within the last days continues that closed
    /// conversation, merging the two visitors when they can be one.
    /// </summary>
    Storage.Conversation? ContinueEarlier(ref Storage.Visitor visitor, string ip)
    {
        // Zero or fewer days turns continuing off.
        var days = Settings.ContinueDays;
        if (days <= 0)
        {
            return null;
        }
        var earlier = Store.LastConversationFrom(ip, visitor.Id, Clock.Now - Clock.Days(days));
        // An earlier conversation that is still open is not continued.
        if (earlier is null || earlier.IsOpen)
        {
            return null;
        }
        var same = earlier.VisitorId == visitor.Id;
        if (!same)
        {
            var other = Store.GetVisitor(earlier.VisitorId);
            if (other is null || other.MergedInto is not null
                || Differ(visitor.Email, other.Email) || Differ(visitor.AnyPhone, other.AnyPhone)
                || MergeRefusal(visitor, other) is not null)
            {
                return null;
            }
            var before = visitor;
            // The new visitor is merged into the earlier one, whose identity stays. The widget is
            // told below, after the conversation is reopened.
            visitor = Merge(visitor, other, tellWidget: false);
            Store.Audit(null, "visitor.merge", $"{before.DisplayName} (visitor {before.Id}) into {visitor.DisplayName} (visitor {visitor.Id}): a new chat from the same address {ip}", ip);
        }
        // The conversation goes back to waiting with no agent, as a fresh chat would.
        Store.AssignConversation(earlier.Id, null, "waiting");
        var reopened = Store.GetConversation(earlier.Id)!;
        // Agents only: the notice marks where the new chat begins, and the visitor is not shown
        // it.
        var notice = Post(reopened, "system", null, visitor.DisplayName, "system",
            visitor.DisplayName + " started a new chat" + (same ? "" : " from the same address") + ". The messages above are not shown to them.",
            evt: Events.Continued, agentsOnly: true);
        // The conversation is read again after SetContinued, so the widget and the caller see it
        // with its continued mark.
        Store.SetContinued(earlier.Id, notice.Id, ip);
        var continued = Store.GetConversation(earlier.Id)!;
        TellVisitor(continued);
        var presence = Presence(visitor.Id);
        Store.InsertActivity(visitor.Id, continued.Id, "conversation_continued", presence?.Url, presence?.Title, null);
        return continued;
    }

    /// <summary>A visitor left a message while the chat was offline.</summary>
    public Storage.Conversation VisitorLeavesMessage(Storage.Visitor visitor, string body)
    {
        var conversation = Store.GetOpenConversation(visitor.Id, "web")
            ?? Store.CreateConversation(visitor.Id, "web", "waiting", null, true, null);
        var presence = Presence(visitor.Id);
        Store.InsertActivity(visitor.Id, conversation.Id, "offline_message", presence?.Url, presence?.Title, null);
        Post(conversation, "visitor", visitor.Id, visitor.DisplayName, "text", body);
        NotifyNewConversation(conversation, visitor.DisplayName, body);
        return conversation;
    }

    public void VisitorEnds(Storage.Visitor visitor)
    {
        if (Store.GetOpenConversation(visitor.Id, "web") is { } open)
        {
            Close(open, "visitor", Events.ClosedByVisitor, null, "The visitor ended the chat.");
            RelayToAgents(open, $"#{open.Id} {visitor.DisplayName} ended the chat.");
        }
    }

    public void VisitorTyping(Storage.Visitor visitor, bool on)
    {
        if (Store.GetOpenConversation(visitor.Id, "web") is { } open)
        {
            BroadcastAgents(new JsonObject { ["type"] = "typing", ["conversationId"] = open.Id, ["from"] = "visitor", ["visitorId"] = visitor.Id, ["on"] = on });
        }
    }

    public void VisitorRead(Storage.Visitor visitor, long upTo)
    {
        var open = Store.GetOpenConversation(visitor.Id, "web");
        if (open is null)
        {
            return;
        }
        // The read mark never goes past the last message. It is broadcast only when the store
        // reports a change.
        upTo = Math.Min(upTo, Store.LastMessageId(open.Id));
        if (Store.SetReadByVisitor(open.Id, upTo) && Settings.ReceiptsRead)
        {
            BroadcastAgents(new JsonObject { ["type"] = "read", ["conversationId"] = open.Id, ["by"] = "visitor", ["upTo"] = upTo });
        }
    }

    /// <summary>A visitor gave their name, e-mail or phone.</summary>
    public Storage.Visitor VisitorIdentifies(Storage.Visitor visitor, string? name, string? email, string? phone = null)
    {
        if (name is null && email is null && phone is null)
        {
            return visitor;
        }
        Store.SetVisitorIdentity(visitor.Id, name, email, phone);
        var updated = Store.GetVisitor(visitor.Id)!;
        var presence = Presence(visitor.Id);
        // The contact is recorded with the focused tab's address when the visitor is connected,
        // and the stored IP otherwise.
        var address = presence?.Focused?.Address.ToString() ?? updated.Ip;
        if (email is not null)
        {
            Store.RecordContact(visitor.Id, "email", email, address);
        }
        if (phone is not null)
        {
            Store.RecordContact(visitor.Id, "phone", phone, address);
        }
        Store.InsertActivity(visitor.Id, null, "identified", presence?.Url, presence?.Title, null);
        VisitorUpdated(updated);
        if (Store.GetOpenConversation(visitor.Id, "web") is { } open)
        {
            ConversationChanged(open.Id);
        }
        return updated;
    }

    /// <summary>An agent writes in a conversation; an agent who has not taken it takes it.</summary>
    public Storage.Message AgentSays(Storage.Agent agent, long conversationId, string kind, string body, string? url, string? linkMode, long? cannedId, string? clientId)
    {
        var conversation = Require(conversationId);
        if (!conversation.IsOpen)
        {
            throw ApiException.Conflict("This conversation is closed. Reopen it to reply.");
        }
        // A repeat is answered before the SMS check, so a retry succeeds even if texting went away
        // since the first attempt.
        if (clientId is not null && Store.GetMessageByClientId(conversation.Id, clientId) is { } repeated)
        {
            return repeated;
        }
        var sms = conversation.Channel == "sms";
        if (sms)
        {
            RequireSms();
        }
        VisitorPresence? pushTo = null;
        if (kind == "link")
        {
            linkMode ??= Settings.LinkDefault;
            if (sms)
            {
                linkMode = null;
            }
            else if (linkMode == "push")
            {
                pushTo = Presence(conversation.VisitorId);
                if (pushTo?.Focused is null)
                {
                    throw ApiException.Conflict("The visitor is not on the site right now, so their page cannot be changed. Send the link to open in a new tab instead.");
                }
                var origin = pushTo.Origin;
                // Only the scheme, host and port are compared. A page on the same host but another
                // port or scheme is refused.
                if (origin is null || !Uri.TryCreate(url, UriKind.Absolute, out var target)
                    || !string.Equals(target.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase))
                {
                    throw ApiException.BadRequest("Only a page on the visitor's own site (" + (origin ?? "unknown") + ") can be pushed. Send other links to open in a new tab.");
                }
            }
        }
        // A link is sent as the text, a space and the address, and that whole length is held to
        // 1600. For example, 1590 characters of text with a 20-character address is 1611 and
        // refused.
        if (sms && (kind == "link" ? body.Length + 1 + (url?.Length ?? 0) : body.Length) > 1600)
        {
            throw ApiException.BadRequest("An SMS can be at most 1600 characters.");
        }
        // Answering a chat that is unassigned or waiting takes it first, so the "joined" message
        // comes before the answer.
        if (conversation.AgentId is null || conversation.Status == "waiting")
        {
            conversation = Take(conversation, agent);
        }
        // Texts start as "queued". The carrier's reports move them on through SmsDelivery.
        var message = Post(conversation, "agent", agent.Id, agent.DisplayName, kind, body, url, linkMode, cannedId, null, null, sms ? "queued" : null, clientId);
        if (pushTo?.Focused is { } focused)
        {
            focused.Send(new JsonObject { ["type"] = "navigate", ["url"] = url, ["messageId"] = message.Id });
            Store.InsertActivity(conversation.VisitorId, conversation.Id, "pushed", url, null, null);
        }
        if (sms)
        {
            var visitor = Store.GetVisitor(conversation.VisitorId)!;
            // A link whose text is the address itself is sent once, not twice.
            var text = kind == "link" ? body == url ? url : body + " " + url : body;
            Sms!.Enqueue(message.Id, conversation.Id, visitor.Phone, text);
        }
        return message;
    }

    /// <summary>Makes the conversation the agent's; the visitor and the agents are told.</summary>
    public Storage.Conversation Take(Storage.Conversation conversation, Storage.Agent agent)
    {
        if (!conversation.IsOpen)
        {
            throw ApiException.Conflict("This conversation is closed.");
        }
        // Taking a chat already active as one's own adds no second "joined" message.
        if (conversation.AgentId == agent.Id && conversation.Status == "active")
        {
            return conversation;
        }
        Store.AssignConversation(conversation.Id, agent.Id, "active");
        var taken = Store.GetConversation(conversation.Id)!;
        SystemMessage(taken, Events.Joined, agent.DisplayName, agent.DisplayName + " joined the chat");
        TellVisitor(taken);
        ConversationChanged(taken.Id);
        return taken;
    }

    public Storage.Conversation Accept(Storage.Agent agent, long conversationId)
    {
        var conversation = Require(conversationId);
        // An administrator may take a chat another agent has. A waiting one may be taken by
        // anyone.
        if (conversation.AgentId is { } owner && owner != agent.Id && conversation.Status == "active" && !agent.IsAdmin)
        {
            throw ApiException.Conflict((Store.GetAgent(owner)?.DisplayName ?? "another agent") + " already has this conversation.");
        }
        return Take(conversation, agent);
    }

    public Storage.Conversation Transfer(Storage.Agent by, long conversationId, long targetId, string? note)
    {
        var conversation = Require(conversationId);
        if (!conversation.IsOpen)
        {
            throw ApiException.Conflict("This conversation is closed.");
        }
        if (conversation.AgentId is { } owner && owner != by.Id && !by.IsAdmin)
        {
            throw ApiException.Forbidden("Only the agent who has the conversation, or an administrator, can transfer it.");
        }
        var target = Store.GetAgent(targetId) ?? throw ApiException.NotFound("No such agent.");
        if (target.Disabled)
        {
            throw ApiException.Conflict(target.DisplayName + "'s account is disabled.");
        }
        // A transfer needs a target who can answer: connected, or with chats texted to them.
        if (!AgentOnline(target.Id) && !TextsChats(target))
        {
            throw ApiException.Conflict(target.DisplayName + " is not online, and chats are not texted to them.");
        }
        if (conversation.AgentId == target.Id)
        {
            throw ApiException.Conflict(target.DisplayName + " already has this conversation.");
        }
        Store.AssignConversation(conversation.Id, target.Id, "active");
        var transferred = Store.GetConversation(conversation.Id)!;
        SystemMessage(transferred, Events.Transferred, target.DisplayName, by.DisplayName + " transferred the chat to " + target.DisplayName);
        TellVisitor(transferred);
        var summary = ConversationChanged(transferred.Id);
        Notify(target.Id, "transfer", transferred.Id, by.DisplayName + " transferred a chat to you", note ?? summary!.VisitorName, transferred.Channel);
        RelayTransfer(transferred, by, note);
        return transferred;
    }

    public Storage.Conversation CloseByAgent(Storage.Agent agent, long conversationId)
    {
        var conversation = Require(conversationId);
        if (!conversation.IsOpen)
        {
            return conversation;
        }
        return Close(conversation, "agent:" + agent.Id, Events.ClosedByAgent, agent.DisplayName, agent.DisplayName + " ended the chat");
    }

    Storage.Conversation Close(Storage.Conversation conversation, string closedBy, string evt, string? name, string text)
    {
        // The closing message is posted first, while the chat is still open. The widget is told
        // after it closed.
        SystemMessage(conversation, evt, name, text);
        Store.CloseConversation(conversation.Id, closedBy);
        var closed = Store.GetConversation(conversation.Id)!;
        TellVisitor(closed);
        ConversationChanged(closed.Id);
        return closed;
    }

    public Storage.Conversation Reopen(Storage.Agent agent, long conversationId)
    {
        var conversation = Require(conversationId);
        // Reopening an open chat takes it instead.
        if (conversation.IsOpen)
        {
            return Accept(agent, conversationId);
        }
        // A visitor has at most one open conversation per channel, so a closed one is not reopened
        // beside another.
        if (Store.GetOpenConversation(conversation.VisitorId, conversation.Channel) is { } open)
        {
            throw ApiException.Conflict($"This visitor already has an open conversation (#{open.Id}); continue there.");
        }
        Store.AssignConversation(conversation.Id, agent.Id, "active");
        var reopened = Store.GetConversation(conversation.Id)!;
        SystemMessage(reopened, Events.Reopened, agent.DisplayName, agent.DisplayName + " reopened the chat");
        TellVisitor(reopened, withMessages: true);
        ConversationChanged(reopened.Id);
        return reopened;
    }

    public Storage.Conversation Archive(long conversationId, bool archived)
    {
        var conversation = Require(conversationId);
        if (conversation.IsOpen)
        {
            throw ApiException.Conflict("Only a closed conversation can be archived. Close it first.");
        }
        if (conversation.IsArchived != archived)
        {
            Store.SetArchived(conversation.Id, archived);
            ConversationChanged(conversation.Id);
        }
        return Store.GetConversation(conversation.Id)!;
    }

    public ConversationSummary Delete(long conversationId)
    {
        var summary = Store.GetConversationSummary(conversationId) ?? throw ApiException.NotFound("No such conversation.");
        var conversation = summary.Conversation;
        if (conversation.IsOpen)
        {
            throw ApiException.Conflict("Only a closed conversation can be deleted. Close it first.");
        }
        Store.DeleteConversation(conversation.Id);
        BroadcastAgents(new JsonObject { ["type"] = "conversation.deleted", ["conversationId"] = conversation.Id, ["visitorId"] = conversation.VisitorId });
        // The widget is cleared only when the visitor has no other open chat left to show.
        if (conversation.Channel == "web" && Store.GetOpenConversation(conversation.VisitorId, "web") is null)
        {
            SendToVisitor(conversation.VisitorId, new JsonObject { ["type"] = "conversation", ["conversation"] = null, ["messages"] = new JsonArray() });
        }
        return summary;
    }

    /// <summary>An agent starts a chat with a visitor on the site.</summary>
    public (Storage.Conversation Conversation, Storage.Message Message) StartWebChat(Storage.Agent agent, long visitorId, string body)
    {
        var presence = Presence(visitorId) ?? throw ApiException.Conflict("The visitor has left the site.");
        if (Store.GetOpenConversation(visitorId, "web") is { } open)
        {
            throw ApiException.Conflict($"This visitor already has an open conversation (#{open.Id}).");
        }
        var conversation = Store.CreateConversation(visitorId, "web", "active", agent.Id, false, null);
        Store.InsertActivity(visitorId, conversation.Id, "invited", presence.Url, presence.Title, null);
        TellVisitor(conversation, withMessages: true);
        var message = Post(conversation, "agent", agent.Id, agent.DisplayName, "text", body);
        ConversationChanged(conversation.Id);
        return (conversation, message);
    }

    /// <summary>An agent texts a number.</summary>
    public (Storage.Conversation Conversation, Storage.Message Message) StartSms(Storage.Agent agent, string phone, string body)
    {
        RequireSms();
        var visitor = Store.GetVisitorByPhone(phone) ?? Store.CreateSmsVisitor(phone);
        // An open SMS conversation with the number is reused and not duplicated.
        var conversation = Store.GetOpenConversation(visitor.Id, "sms") ?? Store.CreateConversation(visitor.Id, "sms", "active", agent.Id, false, null);
        var message = AgentSays(agent, conversation.Id, "text", body, null, null, null, null);
        ConversationChanged(conversation.Id);
        return (Store.GetConversation(conversation.Id)!, message);
    }

    public void AgentTyping(Storage.Agent agent, long conversationId, bool on)
    {
        var conversation = Require(conversationId);
        // Typing reaches the visitor only in an open web chat. The other agents hear it in any
        // case, and the typing agent does not.
        if (conversation.Channel == "web" && conversation.IsOpen)
        {
            SendToVisitor(conversation.VisitorId, new JsonObject { ["type"] = "typing", ["on"] = on, ["name"] = agent.DisplayName });
        }
        BroadcastAgents(new JsonObject
        {
            ["type"] = "typing",
            ["conversationId"] = conversation.Id,
            ["from"] = "agent",
            ["agentId"] = agent.Id,
            ["name"] = agent.DisplayName,
            ["on"] = on,
        }, presence => presence.Agent.Id != agent.Id);
    }

    public void AgentRead(long conversationId, long upTo)
    {
        var conversation = Require(conversationId);
        upTo = Math.Min(upTo, Store.LastMessageId(conversation.Id));
        if (!Store.SetReadByAgent(conversation.Id, upTo))
        {
            return;
        }
        ConversationChanged(conversation.Id);
        if (conversation.Channel == "web" && Settings.ReceiptsRead)
        {
            SendToVisitor(conversation.VisitorId, new JsonObject { ["type"] = "read", ["upTo"] = upTo });
        }
    }

    // ------------------------------------------------------------------ sms

    /// <summary>A text came in from a visitor's number, with the pictures accepted and the count of those refused.</summary>
    public void SmsReceived(string from, string body, string sid, IReadOnlyList<(string Name, string ContentType, byte[] Data)> media, int mediaRejected)
    {
        // A text whose id was stored before is a repeat delivery of the same text and adds
        // nothing.
        if (Store.GetMessageByExternalId(sid) is not null)
        {
            return;
        }
        var visitor = Store.GetVisitorByPhone(from) ?? Store.CreateSmsVisitor(from);
        Store.TouchVisitor(visitor.Id, null, null, null, null);
        var conversation = Store.GetOpenConversation(visitor.Id, "sms");
        var isNew = conversation is null;
        conversation ??= Store.CreateConversation(visitor.Id, "sms", "waiting", null, false, null);
        Store.InsertActivity(visitor.Id, conversation.Id, "sms_received", null, null, null);
        var summary = body;
        var stored = 0;
        // One text can become several messages; each gets an external id of its own.
        string ExternalId() => stored++ == 0 ? sid : $"{sid}#{stored - 1}";
        // A text with neither words nor pictures is still posted, as an empty message, so every
        // text leaves a message behind.
        if (body.Length > 0 || media.Count == 0 && mediaRejected == 0)
        {
            Post(conversation, "visitor", visitor.Id, visitor.DisplayName, "text", body, externalId: ExternalId(), delivery: "received");
        }
        // For example, a text with words and two pictures is stored under sid, sid#1 and sid#2.
        // The first stored message always keeps the bare sid the repeat check above looks for.
        foreach (var (name, contentType, data) in media)
        {
            var attachmentId = Store.InsertAttachment(conversation.Id, name, contentType, data);
            Post(conversation, "visitor", visitor.Id, visitor.DisplayName, "attachment", name, attachmentId: attachmentId, externalId: ExternalId(), delivery: "received");
            // With no words, the notification and the relay show the first picture's name in
            // brackets.
            summary = summary.Length > 0 ? summary : "[" + name + "]";
        }
        if (mediaRejected > 0)
        {
            Post(conversation, "system", null, null, "system",
                mediaRejected == 1 ? "The sender attached a picture, which was not accepted." : $"The sender attached {mediaRejected} pictures, which were not accepted.",
                externalId: ExternalId(), evt: "media_rejected");
            summary = summary.Length > 0 ? summary : "[picture not accepted]";
        }
        if (isNew)
        {
            NotifyNewConversation(conversation, visitor.DisplayName, summary);
        }
        else if (conversation.AgentId is { } agentId)
        {
            Notify(agentId, "message", conversation.Id, visitor.DisplayName, summary, "sms");
        }
        RelayVisitorMessage(conversation, visitor, summary, isNew);
    }

    /// <summary>How far along a delivery status is; a status never goes back.</summary>
    static int DeliveryRank(string? delivery) => delivery switch
    {
        "accepted" or "scheduled" or "queued" or "sending" => 1,
        "sent" => 2,
        "delivered" or "read" => 3,
        "canceled" or "failed" or "undelivered" => 4,
        _ => 0,
    };

    public void SmsDelivery(long messageId, string delivery, string? externalId)
    {
        var message = Store.GetMessage(messageId);
        if (message is null)
        {
            return;
        }
        // A status that came in before the message had its external id is merged here. The further
        // one wins, so a "delivered" that came early is not replaced by the "sent" given now.
        if (externalId is not null && _earlyStatuses.Remove(externalId, out var early) && DeliveryRank(early.Delivery) > DeliveryRank(delivery))
        {
            delivery = early.Delivery;
        }
        // A status never moves back. For example, a message at "delivered" (3) ignores a later
        // "sent" (2). Only an unset delivery takes any status, even an unknown one (0). A status
        // that is not taken still records an external id the message lacked.
        if (DeliveryRank(delivery) <= DeliveryRank(message.Delivery) && message.Delivery is not null)
        {
            if (externalId is not null && message.ExternalId is null)
            {
                Store.SetDelivery(messageId, message.Delivery, externalId);
            }
            return;
        }
        Store.SetDelivery(messageId, delivery, externalId);
        BroadcastAgents(new JsonObject { ["type"] = "message.status", ["conversationId"] = message.ConversationId, ["messageId"] = messageId, ["delivery"] = delivery });
    }

    /// <summary>The carrier reported a status; one for a message not known yet is kept for a while.</summary>
    public void SmsStatusCallback(string externalId, string delivery)
    {
        if (Store.GetMessageByExternalId(externalId) is { } message)
        {
            // The message already carries this external id, so none is passed.
            SmsDelivery(message.Id, delivery, null);
            return;
        }
        var now = Clock.Now;
        // Early statuses older than ten minutes are pruned only when another unknown status
        // arrives.
        foreach (var stale in _earlyStatuses.Where(entry => now - entry.Value.At > Clock.Minutes(10)).Select(entry => entry.Key).ToList())
        {
            _earlyStatuses.Remove(stale);
        }
        // At 10000 waiting entries, a new one is dropped rather than stored.
        if (_earlyStatuses.Count < 10000)
        {
            _earlyStatuses[externalId] = (delivery, now);
        }
    }

    /// <summary>Closes conversations that have been idle for the configured minutes; a web chat whose visitor is on the site stays open.</summary>
    public int AutoClose()
    {
        var closed = 0;
        var now = Clock.Now;
        foreach (var (channel, minutes) in new[] { ("web", Settings.AutoCloseWebMinutes), ("sms", Settings.AutoCloseSmsMinutes) })
        {
            // Zero or fewer minutes turns automatic closing off for that channel.
            if (minutes <= 0)
            {
                continue;
            }
            foreach (var conversation in Store.IdleConversations(channel, now - Clock.Minutes(minutes)))
            {
                // An idle web chat whose visitor is still on the site stays open. SMS
                // conversations close regardless.
                if (channel != "web" || !VisitorOnline(conversation.VisitorId))
                {
                    Close(conversation, "system", Events.ClosedAutomatically, null, $"The chat was closed after {minutes} minutes without messages.");
                    closed++;
                }
            }
        }
        return closed;
    }

    // ----------------------------------------------------------- receptionist

    /// <summary>Whether an agent is at their computer with their app — the only thing that counts as taking chats.</summary>
    bool TakingChats(long agentId) => _agents.TryGetValue(agentId, out var p) && p.Available && p.Connections.Count > 0;
    /// <summary>A chat lands on someone's computer — one of them is signed in with their available status.</summary>
    bool DashboardAgentsTakingChats => _agents.Values.Any(a => a.Available && a.Connections.Count > 0);
    /// <summary>Who the agents who receive their new chats as texts currently are.</summary>
    List<Storage.Agent> RelayAgents() => Sms is null ? [] : Store.ListRelayAgents().Where(a => !TakingChats(a.Id)).ToList();
    /// <summary>Whether chats are texted to this agent: they relay, and texting is set up.</summary>
    public bool TextsChats(Storage.Agent agent) => agent.Relays && Sms is not null;

    /// <summary>Texts the agent a chat was transferred to: who it is from and what was said last.</summary>
    void RelayTransfer(Storage.Conversation conversation, Storage.Agent by, string? note)
    {
        var visitor = Store.GetVisitor(conversation.VisitorId);
        var facts = new[] { visitor.Email, visitor.AnyPhone }
            .Where(c => !string.IsNullOrEmpty(c) && c != visitor.DisplayName).ToList();
        var last = Store.ListMessages(conversation.Id, null, 50, 0).LastOrDefault(m => m.SenderType == "visitor");
        RelayToAgents(conversation,
            $"{by.DisplayName} transferred chat #{conversation.Id} from {visitor.DisplayName}" +
            (facts.Count > 0 ? $" ({string.Join(", ", facts)})" : "") + " to you" + (string.IsNullOrWhiteSpace(note) ? "." : $": {note}") +
            (last is null ? "" : $"\nLast from {visitor.DisplayName}: {last.Body}") +
            $"\n(Reply #{conversation.Id} to answer, #info {conversation.Id} for details.)");
    }

    /// <summary>
    /// The result is never longer than max: Fit("abcdef", 4) is "abc…".
    /// </summary>
    static string Fit(string text, int max) => text.Length > max ? text[..(max - 1)] + "…" : text;

    /// <summary>A visitor messaged: a new chat is texted with who it is from, a message in an ongoing one as it is.</summary>
    void RelayVisitorMessage(Storage.Conversation conversation, Storage.Visitor visitor, string body, bool isNew)
    {
        if (!isNew)
        {
            RelayToAgents(conversation, $"#{conversation.Id} {visitor.DisplayName}: {body}");
            return;
        }
        var facts = new[] { visitor.Email, visitor.AnyPhone }
            .Where(c => !string.IsNullOrEmpty(c) && c != visitor.DisplayName).ToList();
        RelayToAgents(conversation,
            $"New {(conversation.Channel == "sms" ? "SMS" : "chat")} #{conversation.Id} from {visitor.DisplayName}" +
            (facts.Count > 0 ? $" ({string.Join(", ", facts)})" : "") + $": {body}\n(Reply to answer, #help for more.)");
    }

    /// <summary>
    /// Texts a conversation's news: to its agent when they relay and are not at their
    /// computer, or — when no one has it and no one is taking chats — to every relaying agent.
    /// </summary>
    void RelayToAgents(Storage.Conversation conversation, string text)
    {
        if (Sms is not { } gateway)
        {
            return;
        }
        // A chat with an agent goes only to that agent, and only when they relay and are not at
        // their dashboard. A chat with no one goes to every relaying agent, unless someone is
        // taking chats at a dashboard.
        List<Storage.Agent> recipients = conversation.AgentId is { } id
            ? Store.GetAgent(id) is { Relays: true } owner && !TakingChats(owner.Id) ? [owner] : []
            : DashboardAgentsTakingChats ? [] : RelayAgents();
        // A relayed text is cut to 1600 characters, the limit an agent's answer is held to as
        // well.
        text = Fit(text, 1600);
        foreach (var agent in recipients)
        {
            gateway.EnqueueToAgent(conversation.Id, agent.Phone, text);
            if (!_relayTexted.TryGetValue(agent.Id, out var texted))
            {
                _relayTexted[agent.Id] = texted = [];
            }
            // Each chat texted about stays in play for the agent until they act on one by text,
            // which clears them all.
            texted.Add(conversation.Id);
        }
    }

    /// <summary>An agent has answered or taken this chat by text.</summary>
    void RelayActed(Storage.Agent agent, long conversationId)
    {
        _relayActed[agent.Id] = (conversationId, Clock.Now);
        _relayTexted.Remove(agent.Id);
    }

    /// <summary>The open chats a text from this agent may be about: the ones they were texted about, and the one they recently acted on.</summary>
    List<ConversationSummary> RelayInPlay(Storage.Agent agent)
    {
        // The texted set is copied so that adding the acted-on chat does not write it into
        // _relayTexted.
        var ids = _relayTexted.GetValueOrDefault(agent.Id) is { } texted ? new HashSet<long>(texted) : [];
        // The chat last acted on stays in play for RelayMemory, 10 minutes, after the act.
        if (_relayActed.TryGetValue(agent.Id, out var acted) && acted.At > Clock.Now - RelayMemory)
        {
            ids.Add(acted.Conversation);
        }
        return RelayOpen(agent).Where(s => ids.Contains(s.Conversation.Id)).ToList();
    }

    public (bool Handled, string? Reply) RelayFromAgent(string from, string body, string sid, bool hasMedia)
    {
        // Handled is false, with no reply, when texting is off or the number is not an enabled
        // agent's.
        if (Sms is null || Store.GetAgentByPhone(from) is not { Disabled: false } agent)
        {
            return (false, null);
        }
        // A known agent's number is always handled here, even with relaying off, so their texts
        // never become a visitor's.
        if (!agent.SmsRelay)
        {
            return (true, "Chats are not texted to this number. An administrator can turn that on for your account.");
        }
        var text = body.Trim();
        long? picked = null;
        if (text.StartsWith('#'))
        {
            // Example: "#12 thanks" gives the word "12" and the rest "thanks". "#end #12" gives
            // "end" and "12", because the number's own # is trimmed below.
            var space = text.IndexOfAny([' ', '\n', '\t']);
            var word = (space < 0 ? text : text[..space])[1..].ToLowerInvariant();
            var rest = space < 0 ? "" : text[(space + 1)..].Trim();
            switch (word)
            {
                case "help":
                    return (true, RelayHelp);
                case "list":
                    return (true, RelayList(agent));
                case "end":
                    return (true, RelayEnd(agent, long.TryParse(rest.TrimStart('#'), out var closing) ? closing : null));
                case "info":
                    return (true, RelayInfo(agent, long.TryParse(rest.TrimStart('#'), out var shown) ? shown : null));
            }
            // A word that is neither a command nor a positive number leaves the whole text, #
            // included, to be sent as an answer.
            if (long.TryParse(word, out var number) && number > 0)
            {
                picked = number; // "#12 answer this"
                text = rest;
            }
        }
        var conversation = RelayTarget(agent, picked, out var problem);
        if (conversation is null)
        {
            // Two chats could be meant: hold the text until the intended one is known, rather than
            // leaving it to chance.
            if (picked is null && text.Length > 0 && problem is not null && problem.StartsWith("Which chat", StringComparison.Ordinal))
            {
                _relayHeld[agent.Id] = (text, sid, Clock.Now);
            }
            return (true, problem);
        }
        var name = Store.GetConversationSummary(conversation.Id)?.VisitorName;
        if (text.Length == 0)
        {
            // Bare number: this agent's chat from now on. Anything else they said then goes there.
            RelayActed(agent, conversation.Id);
            // A held text is delivered only if it is no older than RelayMemory. An older one is
            // dropped, and the bare number just switches the chat.
            if (_relayHeld.Remove(agent.Id, out var held) && held.At > Clock.Now - RelayMemory)
            {
                // They answered the which-chat question: deliver the text that was held.
                return (true, RelaySend(agent, conversation, held.Text, held.Sid) ?? $"Sent to #{conversation.Id} ({name}).");
            }
            return (true, hasMedia ? "Pictures are not passed on, only text." : $"Now answering #{conversation.Id} ({name}).");
        }
        // A held text is dropped only here and when it is delivered. A later text without a number
        // can replace it.
        if (picked is not null)
        {
            // An exact reply is its own; the text it answered must not be delivered later too.
            _relayHeld.Remove(agent.Id);
        }
        // A failure to post (closed under them, taken by a colleague) is told to the agent by text.
        return (true, RelaySend(agent, conversation, text, sid) ?? (hasMedia ? "Pictures are not passed on, only the text." : null));
    }

    /// <summary>Posts what an agent texted to their chat; a failure to post (closed under them, taken by a colleague) comes back as text.</summary>
    string? RelaySend(Storage.Agent agent, Storage.Conversation conversation, string text, string sid)
    {
        try
        {
            // The client id comes from the text's id. A repeated delivery of the same text then
            // returns the stored message rather than posting it twice.
            var message = AgentSays(agent, conversation.Id, "text", Fit(text, Config.MaxMessageLength), null, null, null, "sms-" + sid);
            // Texting an answer counts as having read the chat up to it.
            AgentRead(conversation.Id, message.Id);
        }
        catch (ApiException failure)
        {
            return $"#{conversation.Id}: {failure.Message}";
        }
        RelayActed(agent, conversation.Id);
        return null;
    }

    /// <summary>The chat a text is meant for: the number the agent gave, or theirs when exactly one chat is in play; otherwise it says why there is none.</summary>
    Storage.Conversation? RelayTarget(Storage.Agent agent, long? picked, out string? problem)
    {
        problem = null;
        if (picked is null)
        {
            var singled = RelayInPlay(agent);
            // When nothing is in play, every chat the agent may take counts, so a single open chat
            // needs no number.
            var options = singled.Count > 0 ? singled : RelayOpen(agent);
            if (options.Count != 1)
            {
                problem = options.Count == 0
                    ? "There is no open chat to answer."
                    : "Which chat is that for? " + string.Join(", ", options.Take(6).Select(s => $"#{s.Conversation.Id} {s.VisitorName}")) +
                      $". Reply with its number (#{options[0].Conversation.Id}) to send it there, or start with it: #{options[0].Conversation.Id} your answer.";
                return null;
            }
            picked = options[0].Conversation.Id;
        }
        var conversation = Store.GetConversation(picked.Value);
        if (conversation is null)
        {
            problem = $"There is no chat #{picked}.";
            return null;
        }
        if (!conversation.IsOpen)
        {
            problem = $"#{picked} is closed.";
            return null;
        }
        // A waiting chat someone else was given can still be answered. Only an active one of
        // another agent is refused.
        if (conversation.AgentId is { } owner && owner != agent.Id && conversation.Status == "active")
        {
            problem = $"{Store.GetAgent(owner)?.DisplayName ?? "Another agent"} has #{picked}.";
            return null;
        }
        return conversation;
    }

    /// <summary>Open chats this agent may take: theirs and the ones no one has.</summary>
    List<ConversationSummary> RelayOpen(Storage.Agent agent) =>
        Store.ListConversations("open", agent.Id, null, null, null, 100)
            .Where(s => s.Conversation.AgentId == agent.Id || s.Conversation.Status == "waiting").ToList();

    string RelayList(Storage.Agent agent)
    {
        var open = RelayOpen(agent);
        if (open.Count == 0)
        {
            return "No open chats.";
        }
        // "current" marks a chat only when exactly one is in play, the same case in which a text
        // without a number would go there.
        var current = RelayInPlay(agent) is { Count: 1 } inPlay ? inPlay[0].Conversation.Id : 0;
        var lines = new StringBuilder("Open chats:");
        foreach (var summary in open.Take(15))
        {
            var conversation = summary.Conversation;
            lines.Append($"\n#{conversation.Id} {summary.VisitorName}")
                 .Append(conversation.Status == "waiting" ? " (waiting)" : "")
                 .Append(conversation.Id == current ? " - current" : "");
        }
        // Fifteen chats are listed and the rest only counted, so the list fits one text.
        if (open.Count > 15)
        {
            lines.Append($"\nand {open.Count - 15} more");
        }
        return Fit(lines.ToString(), 1600);
    }

    /// <summary>The visitor's details and the chat's, for a glance by text.</summary>
    string RelayInfo(Storage.Agent agent, long? picked)
    {
        Storage.Conversation? conversation;
        if (picked is { } number)
        {
            conversation = Store.GetConversation(number);
            if (conversation is null)
            {
                return $"There is no chat #{number}.";
            }
        }
        else
        {
            var singled = RelayInPlay(agent);
            var options = singled.Count > 0 ? singled : RelayOpen(agent);
            if (options.Count != 1)
            {
                return options.Count == 0 ? "Which chat? Say its number: #info 12." : $"Which chat? Say its number: #info {options[0].Conversation.Id}.";
            }
            conversation = options[0].Conversation;
        }
        var summary = Store.GetConversationSummary(conversation.Id)!;
        var visitor = Store.GetVisitor(conversation.VisitorId);
        var connected = Presence(visitor.Id);
        var now = Clock.Now;
        var lines = new List<string> { $"#{conversation.Id} {visitor.DisplayName}" };
        void Fact(string label, string? value) { if (!string.IsNullOrWhiteSpace(value)) lines.Add($"{label}: {value}"); }
        Fact("Name", visitor.Name != visitor.DisplayName ? visitor.Name : null);
        Fact("E-mail", visitor.Email);
        Fact("Phone", visitor.AnyPhone);
        Fact("IP", visitor.Ip);
        Fact("Browser", BrowserOf(visitor.UserAgent));
        Fact("Language", string.Join(", ", new[] { visitor.Language, visitor.Timezone }.Where(v => !string.IsNullOrEmpty(v))));
        if (conversation.Channel == "web")
        {
            // Where they are now, or when they were last seen.
            lines.Add(connected is null
                ? $"Not on the site now (last seen {Ago(now - visitor.LastSeen)})"
                : $"On the site for {Ago(now - connected.OnlineSince, false)}, {connected.Sessions.Count} tab{(connected.Sessions.Count == 1 ? "" : "s")}{(connected.WidgetOpen ? ", chat open" : "")}");
            Fact("Page", connected is null ? null : string.Join(" ", new[] { connected.Title, connected.Url }.Where(v => !string.IsNullOrEmpty(v))));
            Fact("Came from", connected?.Referrer);
        }
        lines.Add($"Visits: first seen {Ago(now - visitor.FirstSeen)}, {visitor.PageViews} page{(visitor.PageViews == 1 ? "" : "s")} viewed");
        lines.Add($"Chat: {(conversation.Channel == "sms" ? "SMS, " : "")}{conversation.Status}{(summary.AgentName is { } who ? " with " + who : "")}, started {Ago(now - conversation.CreatedAt)}, {summary.MessageCount} message{(summary.MessageCount == 1 ? "" : "s")}");
        return Fit(string.Join("\n", lines), 1600);
    }

    /// <summary>"12 min ago", "5 h ago", "3 days ago" for a duration in milliseconds — enough for a glance.</summary>
    static string Ago(long milliseconds, bool ago = true)
    {
        var minutes = Math.Max(0L, milliseconds) / 60_000;
        // Under 48 hours (2880 minutes) the age is given in hours, after that in days. For
        // example, 90 minutes is "1 h" and 3000 minutes is "2 days". A negative duration counts as
        // zero.
        var said = minutes switch { < 1 => ago ? (string?)null : "under a minute", < 60 => $"{minutes} min", < 2880 => $"{minutes / 60} h", _ => $"{minutes / 1440} days" };
        return said is null ? "just now" : ago ? said + " ago" : said;
    }

    /// <summary>The browser and system a user agent string names, in a word or two — "Chrome 126 on Windows".</summary>
    internal static string? BrowserOf(string? userAgent)
    {
        if (string.IsNullOrEmpty(userAgent))
        {
            return null;
        }
        // The order matters: Edge and Opera and Chrome claim "Safari" too, and every
        // Chromium browser names itself Chrome.
        string? BrowserName() =>
            Version("Edg/", "Edge")
            ?? Version("OPR/", "Opera")
            ?? Version("SamsungBrowser/", "Samsung Internet")
            ?? Version("Firefox/", "Firefox")
            ?? Version("FxiOS/", "Firefox")
            ?? Version("CriOS/", "Chrome")
            ?? Version("Chrome/", "Chrome")
            ?? (userAgent.Contains("Safari/", StringComparison.Ordinal) ? Version("Version/", "Safari") : null);
        // "Windows NT 10.0" is Windows 10 and 11 alike.
        var system = userAgent switch
        {
            var ua when ua.Contains("Windows", StringComparison.Ordinal) => "Windows",
            var ua when ua.Contains("Android", StringComparison.Ordinal) => "Android",
            var ua when ua.Contains("iPhone", StringComparison.Ordinal) => "iPhone",
            var ua when ua.Contains("iPad", StringComparison.Ordinal) => "iPad",
            var ua when ua.Contains("CrOS", StringComparison.Ordinal) => "ChromeOS",
            var ua when ua.Contains("Mac OS X", StringComparison.Ordinal) => "macOS",
            var ua when ua.Contains("Linux", StringComparison.Ordinal) => "Linux",
            _ => null,
        };
        // The system is matched in a fixed order. Android user agents also name Linux, and iPhone
        // and iPad ones name Mac OS X, so those come first.
        var browser = BrowserName();
        if (browser is null && system is null)
        {
            // A user agent with no known browser or system is shown as it is, up to 120
            // characters.
            return Fit(userAgent, 120);
        }
        // TrimEnd drops the trailing space a version without digits leaves.
        return string.Join(" on ", new[] { browser?.TrimEnd(), system }.Where(v => v is not null));

        string? Version(string token, string name)
        {
            var at = userAgent.IndexOf(token, StringComparison.Ordinal);
            if (at < 0)
            {
                return null;
            }
            // Only the leading digits are kept, so "Chrome/126.0.6478" gives "Chrome 126". A token
            // with no digits after it gives the name and a trailing space.
            var version = new string(userAgent[(at + token.Length)..].TakeWhile(char.IsAsciiDigit).ToArray());
            return $"{name} {version}";
        }
    }

    /// <summary>
    /// <c>#end</c>: the chat number is optional <i>only</i> when exactly one chat is an
    /// answer's target — the same rule a text without a number follows. Otherwise it asks
    /// for the number.
    /// </summary>
    string RelayEnd(Storage.Agent agent, long? picked)
    {
        var conversation = RelayTarget(agent, picked, out var problem);
        if (conversation is null)
        {
            // "Which chat?" is answered with how to say the number for #end.
            return problem!.StartsWith("Which chat", StringComparison.Ordinal) ? "Which chat? Say its number: #end 12." : problem;
        }
        CloseByAgent(agent, conversation.Id);
        // The closed chat stops being the one a text without a number goes to.
        _relayActed.Remove(agent.Id);
        _relayTexted.GetValueOrDefault(agent.Id)?.Remove(conversation.Id);
        return $"#{conversation.Id} is closed.";
    }

    // ---------------------------------------------------------------- seats

    /// <summary>How many seats are in use.</summary>
    public int AgentsInUse => SeatHolders().Count;

    /// <summary>
    /// Who holds a seat — connected agents and recent API users — with since when, and
    /// whether the app took it. Lapsed API seats are dropped here.
    /// </summary>
    List<(long Agent, long Since, bool ViaApp)> SeatHolders()
    {
        // This read has side effects. Lapsed API seats are dropped, seat times of holders who are
        // gone are forgotten, and a holder seen for the first time gets now as Since. So even
        // AgentsInUse changes these maps.
        var now = Clock.Now;
        foreach (var lapsed in _apiSeats.Where(pair => now - pair.Value > ApiSeatMilliseconds).Select(pair => pair.Key).ToList())
        {
            _apiSeats.Remove(lapsed);
        }
        var connected = _agents.Values.Where(presence => presence.Seated).Select(presence => presence.Agent.Id).ToHashSet();
        // An agent who is both connected and holding an API seat counts once. ViaApp is then true.
        var holders = connected.Union(_apiSeats.Keys).ToList();
        foreach (var gone in _seatedAt.Keys.Except(holders).ToList())
        {
            _seatedAt.Remove(gone);
        }
        return holders.Select(id =>
        {
            // Since is when this list first counted the agent. A seat held without a break keeps
            // its first time, and ReleaseSeat clears it so a return starts afresh.
            if (!_seatedAt.TryGetValue(id, out var since))
            {
                since = now;
                _seatedAt[id] = since;
            }
            return (id, since, connected.Contains(id));
        }).ToList();
    }

    bool Seated(long agentId) => SeatHolders().Any(holder => holder.Agent == agentId);

    /// <summary>
    /// Agents on the seats: the <see cref="SeatHolders"/> with their names, since when, and
    /// whether the app or the API took the seat — for the administration to look at.
    /// </summary>
    public JsonArray SeatsJson() =>
        Payloads.Array(SeatHolders().OrderBy(h => h.Since), h =>
        {
            var agent = AgentOf(h.Agent);
            return new JsonObject
            {
                ["agentId"] = h.Agent,
                ["username"] = agent?.Username,
                ["displayName"] = agent?.DisplayName,
                ["role"] = agent?.Role,
                ["since"] = h.Since,
                ["via"] = h.ViaApp ? "app" : "api",
            };
        });

    Storage.Agent? AgentOf(long agentId) => _agents.TryGetValue(agentId, out var presence) ? presence.Agent : Store.GetAgent(agentId);

    /// <summary>Refuses an agent who holds no seat while every seat of the license is taken.</summary>
    public void RequireSeat(Storage.Agent agent)
    {
        var limit = License.Entitlements.Agents;
        var holders = SeatHolders();
        // A negative limit means no limit. A holder already seated is always let through, even
        // when the count is over the limit.
        if (limit >= 0 && !holders.Any(h => h.Agent == agent.Id) && holders.Count >= limit)
        {
            throw ApiException.SeatLimit(SeatLimitMessage(limit));
        }
    }

    /// <summary>Taking a seat through the API: like signing in, except that the seat is
    /// <i>renewed</i> by use and lapses after <see cref="ApiSeatMilliseconds"/> without it.</summary>
    public void TakeApiSeat(Storage.Agent agent)
    {
        RequireSeat(agent);
        _apiSeats[agent.Id] = Clock.Now;
    }

    /// <summary>
    /// Checks a <i>sign-in</i> against the seats. When they are all taken an administrator
    /// signs in by taking a seat from someone else — a non-administrator first, the most
    /// recently seated first; anyone else over the limit is refused.
    /// </summary>
    public void AdmitSignIn(Storage.Agent agent)
    {
        var limit = License.Entitlements.Agents;
        var holders = SeatHolders();
        if (limit >= 0 && !holders.Any(h => h.Agent == agent.Id) && holders.Count >= limit)
        {
            if (!agent.IsAdmin)
            {
                throw ApiException.SeatLimit(SeatLimitMessage(limit));
            }
            // Non-administrators sort before administrators (false before true), and within each
            // group the latest Since comes first. With seats taken at 9:00 by an agent and 9:30 by
            // another, the 9:30 agent loses the seat.
            var holder = holders
                .Select(h => (h.Agent, h.Since, Admin: AgentOf(h.Agent)?.IsAdmin ?? false))
                .OrderBy(h => h.Admin).ThenByDescending(h => h.Since)
                .FirstOrDefault();
            // With every seat taken but no holder to displace, the default tuple comes back with
            // agent 0. For example, a license of 0 agents and nobody seated: 0 >= 0 counts as
            // full, and the administrator is refused rather than taking a seat from no one.
            if (holder.Agent == 0)
            {
                throw ApiException.SeatLimit(SeatLimitMessage(limit));
            }
            Log.Info("an administrator signing in took a seat", ("admin", agent.Username), ("from", holder.Agent));
            Store.Audit(agent.Id, "seat.take", AgentOf(holder.Agent)?.Username, null);
            ReleaseSeat(holder.Agent, $"{agent.DisplayName} (an administrator) needed a seat, and " +
                "every seat of this license was in use. Sign in again once one is free.");
        }
        // The admitted agent is entered as a holder at once, before any connection is counted. The
        // entry lapses after ApiSeatMilliseconds unless it is renewed.
        _apiSeats[agent.Id] = Clock.Now;
    }

    /// <summary>An agent signed out of a session: with no other session left, the seat is
    /// released, and the presence gone when no connection is open.</summary>
    public void SignedOut(long agentId, long sessionId)
    {
        // Their one API seat ends with their one session.
        _apiSeats.Remove(agentId);
        // All() is also true when no connection is open. A presence kept alive only by its grace
        // timer is then removed here at once.
        if (_agents.TryGetValue(agentId, out var presence)
            && presence.Connections.All(c => c.SessionId == sessionId))
        {
            // With the seat released, the last connection to close removes the presence without a
            // grace period.
            presence.SeatReleased = true;
            if (presence.Connections.Count == 0)
            {
                presence.OfflineTimer?.Cancel();
                presence.OfflineTimer = null;
                _agents.Remove(agentId);
                BroadcastAgents(new JsonObject { ["type"] = "presence", ["agentId"] = agentId, ["displayName"] = presence.Agent.DisplayName, ["status"] = "offline" });
            }
            AvailabilityMayHaveChanged();
        }
    }

    /// <summary>
    /// <b>Signs the agent out</b> — ends their sessions and connections and drops their API
    /// seat, so the seat is free for someone else.
    /// </summary>
    public void ReleaseSeat(long agentId, string reason)
    {
        var sessions = Store.DeleteSessionsForAgent(agentId, null);
        _apiSeats.Remove(agentId);
        // Forgetting the seat time means a later return is seated as new, not as the earliest
        // holder.
        _seatedAt.Remove(agentId);
        if (_agents.TryGetValue(agentId, out var presence))
        {
            // This is set before the connections are ended, so their disconnects remove the
            // presence at once instead of starting a grace timer.
            presence.SeatReleased = true;
            EndSessions(agentId, null, reason);
            if (presence.Connections.Count == 0)
            {
                presence.OfflineTimer?.Cancel();
                presence.OfflineTimer = null;
                _agents.Remove(agentId);
                BroadcastAgents(new JsonObject { ["type"] = "presence", ["agentId"] = agentId, ["displayName"] = presence.Agent.DisplayName, ["status"] = "offline" });
            }
            AvailabilityMayHaveChanged();
        }
        Log.Info("agent signed out to free a seat", ("agent", agentId), ("sessions", sessions.Count));
    }

    /// <summary>When the license allows fewer agents than hold seats, signs the surplus out — non-administrators and the most recently seated first.</summary>
    public void EnforceSeats()
    {
        var limit = License.Entitlements.Agents;
        var holders = SeatHolders();
        // Example: with a limit of 3 and 5 holders, two are signed out, chosen by the same order
        // AdmitSignIn uses to take a seat.
        if (limit < 0 || holders.Count <= limit)
        {
            return;
        }
        var surplus = holders
            .Select(h => (h.Agent, h.Since, Admin: AgentOf(h.Agent)?.IsAdmin ?? false))
            .OrderBy(h => h.Admin).ThenByDescending(h => h.Since)
            .Take(holders.Count - limit)
            .ToList();
        foreach (var holder in surplus)
        {
            Log.Warn("the license allows fewer agents: signing an agent out", ("agent", holder.Agent), ("limit", limit));
            ReleaseSeat(holder.Agent, limit == 1
                ? "The license now allows one agent at a time, and you were signed out. Sign in again once the seat is free."
                : $"The license now allows {limit} agents at a time, and you were signed out. Sign in again once a seat is free.");
        }
    }

    string SeatLimitMessage(int limit) => limit == 1
        ? "This license allows one agent at a time, and another agent is signed in. " +
          "Try again once they have signed out."
        : $"All {limit} agent seats of this license are in use. Try again once someone has signed out.";

    /// <summary>The events of system messages.</summary>
    public static class Events
    {
        /// <summary>
        /// These values are stored with each system message, so changing one leaves older messages
        /// with the former value.
        /// </summary>
        public const string Joined = "joined";
        public const string Transferred = "transferred";
        public const string ClosedByAgent = "closed_by_agent";
        public const string ClosedByVisitor = "closed_by_visitor";
        public const string ClosedAutomatically = "closed_auto";
        public const string Reopened = "reopened";
        public const string Continued = "continued";
    }
}
