using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Remote.Link;
using Remote.Link.Identity;
using Remote.Link.Tickets;
using Remote.Link.Transport;

namespace Remote.Link.Client;

/// <summary>What a host tells people about itself; the client decides what to show.</summary>
/// <param name="Name">A free-form name for the host.</param>
/// <param name="Os">The host's operating system and architecture.</param>
/// <param name="Agent">The software that answered on the host.</param>
/// <param name="User">The account the host acts under.</param>
/// <param name="Console">Whether a user is logged in on the console.</param>
/// <param name="Direct">Whether the host can also wait for connections itself.</param>
/// <param name="Unattended">Whether the host runs without anyone attending it.</param>
public sealed record HostInfo(string Name, string Os, string Agent, string User, bool Console, bool Direct, bool Unattended)
{
    /// <summary>The descriptor for the JSON messages that carry it.</summary>
    public JsonObject ToJson() => new()
    {
        ["name"] = Name,
        ["os"] = Os,
        ["agent"] = Agent,
        ["user"] = User,
        ["console"] = Console,
        ["direct"] = Direct,
        ["unattended"] = Unattended,
    };
}

/// <summary>A call offered to a host: a ticket to verify, and whether to take it.</summary>
/// <param name="Rid">Correlates the answer; the offer itself carries no acknowledgement.</param>
/// <param name="Session">The session id the ticket names.</param>
/// <param name="RelaySecret">The rendezvous key for the relay.</param>
/// <param name="Ticket">The verified ticket.</param>
/// <param name="TimeoutSeconds">How long the host has to decide.</param>
public sealed record SessionOffer(string Rid, string Session, string RelaySecret, SessionTicket Ticket, int TimeoutSeconds);

/// <summary>A host's standing relationship with its Gateway: signs in, takes calls, leaves.</summary>
public sealed class HostLink : IAsyncDisposable
{
    readonly ControlConnection _control;
    readonly GatewayAddress _gateway;
    readonly CertificatePolicy _policy;
    readonly TicketMemory _tickets = new();

    HostLink(ControlConnection control, GatewayAddress gateway, CertificatePolicy policy, string hostId, LinkKey gatewayKey, string gatewayName)
    {
        _control = control; _gateway = gateway; _policy = policy;
        HostId = hostId; GatewayKey = gatewayKey; GatewayName = gatewayName;
    }
    /// <summary>This host's publishable name.</summary>
    public string HostId { get; }
    /// <summary>The Gateway's signing key, used to verify the tickets it issues.</summary>
    public LinkKey GatewayKey { get; }
    /// <summary>The Gateway's name, for showing alongside the address.</summary>
    public string GatewayName { get; }
    /// <summary>The code this host advertises (quick connect only).</summary>
    public string? Code { get; private init; }

    /// <summary>True until <see cref="RunAsync"/> sees the connection close.</summary>
    public bool IsOpen => _control.IsOpen;

    /// <summary>Signs a standing host in: proves the enrollment by signing what the Gateway names
    /// with the key it presents, then restores the name and key the Gateway recorded.</summary>
    /// <param name="gatewayKey">The Gateway's signing key, provisioned out of band: the challenge
    /// names whatever key presents itself, so it is compared with this afterwards; a Gateway
    /// holding another key is not this host's Gateway at all.</param>
    public static async Task<HostLink> ConnectAsync(GatewayAddress gateway, CertificatePolicy policy,
        LinkKey key, string hostId, LinkKey gatewayKey, HostInfo info, CancellationToken cancel)
    {
        var control = await OpenAsync(gateway, policy, cancel);
        try
        {
            var challenge = await ChallengeAsync(control, cancel);
            // The challenge carries whatever key the far end chooses to present; only comparing it
            // with the key provisioned at enrollment tells this Gateway apart from an impostor.
            if (!challenge.GatewayKey.SameAs(gatewayKey))
            {
                // The presented key is disposed on both paths because the link keeps its own copy
                // built from the provisioned key, never the one the challenge brought.
                challenge.GatewayKey.Dispose();
                throw new LinkRemoteException("wrong_gateway",
                    $"The Gateway at {gateway} has another signing key " +
                    $"({LinkKey.Readable(challenge.GatewayKey.Fingerprint)}) than the one this host enrolled " +
                    "with: it is not this host's Gateway.");
            }
            challenge.GatewayKey.Dispose();
            // The signed bytes bind the Gateway's fresh nonce to this host's name under a fixed
            // label, so a proof cannot be replayed on another connection or presented for another
            // host.
            var proof = key.Sign(LinkKey.Labelled("remote-link host v1", [challenge.Nonce, Encoding.ASCII.GetBytes(hostId)]));
            await control.SendAsync(new JsonObject { ["type"] = "hello", ["host"] = hostId, ["version"] = 1, ["proof"] = Convert.ToBase64String(proof), ["info"] = info.ToJson() }, cancel);
            var reply = await control.ReadAsync(cancel) ?? throw new LinkRemoteException("closed", "The Gateway closed the connection.");
            // Only a message typed "reply" is checked for failure here; any other first message
            // lets sign-in go ahead without one.
            if (ControlConnection.Text(reply, "type") == "reply") ControlConnection.Ok(reply);
            // A fresh public-only key is built so that disposing the link never disposes the
            // caller's gatewayKey.
            return new HostLink(control, gateway, policy, hostId, LinkKey.FromPublic(gatewayKey.PublicKey), challenge.Name);
        }
        catch
        {
            // Every failure after the socket opens, including a wrong Gateway, closes the
            // connection before the exception leaves, so a caller never holds a half-signed-in
            // socket.
            await control.DisposeAsync();
            throw;
        }
    }

    /// <summary>Enrolls a host against the Gateway's operator with a one-use code.</summary>
    public static async Task<HostLink> EnrollAsync(GatewayAddress gateway, CertificatePolicy policy, LinkKey key, string code, HostInfo info, CancellationToken cancel)
    {
        var control = await OpenAsync(gateway, policy, cancel);
        try
        {
            var challenge = await ChallengeAsync(control, cancel);
            await control.SendAsync(new JsonObject { ["type"] = "enroll", ["rid"] = "e1", ["code"] = code, ["key"] = key.PublicKeyBase64, ["info"] = info.ToJson() }, cancel);
            var reply = await control.ReadAsync(cancel) ?? throw new LinkRemoteException("closed", "The Gateway closed the connection.");
            var ok = ControlConnection.Ok(reply);
            // Enrollment trusts the key the challenge presents, because there is nothing to
            // compare it with yet; that key becomes GatewayKey and has to be kept for later
            // sign-ins.
            return new HostLink(control, gateway, policy, ControlConnection.Text(ok, "host") ?? throw new LinkProtocolException("bad_reply", "The enrollment's answer names no host."), challenge.GatewayKey, challenge.Name);
        }
        catch
        {
            await control.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Stands up as an instant host: no enrollment, no agreed name; the Gateway names it from its
    /// public key and mints a code, which <see cref="Code"/> carries.
    /// </summary>
    public static async Task<HostLink> QuickAsync(GatewayAddress gateway, CertificatePolicy policy, LinkKey key, HostInfo info, CancellationToken cancel)
    {
        var control = await OpenAsync(gateway, policy, cancel);
        try
        {
            var challenge = await ChallengeAsync(control, cancel);
            await control.SendAsync(new JsonObject { ["type"] = "quick", ["rid"] = "q1", ["key"] = key.PublicKeyBase64, ["info"] = info.ToJson() }, cancel);
            var reply = await control.ReadAsync(cancel) ?? throw new LinkRemoteException("closed", "The Gateway closed the connection.");
            var ok = ControlConnection.Ok(reply);
            // Quick connect has no agreed name: the Gateway derives one from the public key and
            // returns it together with the code.
            return new HostLink(control, gateway, policy, ControlConnection.Text(ok, "host")!, challenge.GatewayKey, challenge.Name)
            {
                Code = ControlConnection.Text(ok, "code"),
            };
        }
        catch
        {
            await control.DisposeAsync();
            throw;
        }
    }

    static async Task<ControlConnection> OpenAsync(GatewayAddress gateway, CertificatePolicy policy, CancellationToken cancel) =>
        new(await LinkConnector.OpenAsync(gateway.Socket("link/host"), policy, cancel));

    static async Task<Challenge> ChallengeAsync(ControlConnection control, CancellationToken cancel)
    {
        // The Gateway has to speak first; a closed connection or any other opening message ends
        // the handshake.
        var first = await control.ReadAsync(cancel) ?? throw new LinkRemoteException("closed", "The Gateway closed the connection.");
        if (ControlConnection.Text(first, "type") != "challenge"
            || ControlConnection.Text(first, "nonce") is not { } nonceText
            || !first.TryGetProperty("gateway", out var gateway))
            throw new LinkProtocolException("unexpected", "The Gateway did not begin with a challenge.");
        var nonce = Convert.FromBase64String(nonceText);
        // Only a 32-byte nonce is accepted, so a short or empty challenge cannot be signed.
        if (nonce.Length != 32)
            throw new LinkProtocolException("bad_challenge", "The challenge is not 32 bytes.");
        return new Challenge(
            nonce,
            LinkKey.FromPublicBase64(ControlConnection.Text(gateway, "key") ?? ""),
            ControlConnection.Text(gateway, "name") ?? "");
    }

    /// <summary>Answers offers from clients until the connection closes. Offers that fail to
    /// verify are refused here; the rest go to <paramref name="offered"/>, which must answer
    /// with <see cref="AnswerAsync"/> (<b>off</b> the call: a client waits on that answer).</summary>
    public Task RunAsync(Func<SessionOffer, Task> offered, CancellationToken cancel) =>
        _control.RunAsync(async message =>
        {
            // Messages that are not offers, and offers without a rid, are dropped silently because
            // there is no rid to answer them with.
            if (ControlConnection.Text(message, "type") != "offer" || ControlConnection.Text(message, "rid") is not { } rid) return;
            SessionTicket ticket;
            try
            {
                ticket = SessionTicket.Verify(
                    ControlConnection.Text(message, "ticket") ?? "",
                    ControlConnection.Text(message, "signature") ?? "",
                    GatewayKey, HostId, DateTimeOffset.UtcNow);
                // The ticket has to name the session this offer claims, and TicketMemory refuses a
                // ticket it has seen before, so a captured offer cannot be replayed.
                if (ticket.Session != ControlConnection.Text(message, "session") || !_tickets.TryUse(ticket, DateTimeOffset.UtcNow))
                    throw new LinkProtocolException("bad_ticket", "The ticket is not for this offer, or was used before.");
            }
            catch (LinkProtocolException problem)
            {
                // A refused ticket is answered here under the offer's rid, and the handler never
                // sees that offer.
                await _control.ReplyAsync(rid, false, null, "bad_ticket", problem.Message);
                return;
            }
            // When no numeric timeout is given, the host gets 30 seconds to decide.
            var timeout = message.TryGetProperty("timeout", out var seconds) && seconds.ValueKind == JsonValueKind.Number
                ? seconds.GetInt32() : 30;
            // The handler is not awaited, so a handler that waits for a person to decide does not
            // hold up the loop that reads later messages.
            offered(new SessionOffer(rid, ticket.Session, ControlConnection.Text(message, "relay") ?? "", ticket, timeout));
        }, cancel);

    /// <summary>Answers an offer, accepting or refusing it; a refusal may name a code and a message.</summary>
    public Task AnswerAsync(SessionOffer offer, bool accept, string? code = null, string? message = null) =>
        _control.ReplyAsync(offer.Rid, accept, null, code, message);

    /// <summary>Opens the host's side of the relay for an accepted offer.</summary>
    public async Task<IRecordTransport> OpenRelayAsync(SessionOffer offer, CancellationToken cancel) =>
        new WebSocketRecordTransport(await LinkConnector.OpenAsync(
            _gateway.Socket($"link/relay?session={Uri.EscapeDataString(offer.Session)}&key={Uri.EscapeDataString(offer.RelaySecret)}&side=host"), _policy, cancel), null);

    /// <summary>Asks the Gateway for a code and when it expires.</summary>
    public async Task<(string Code, DateTimeOffset ExpiresAt)> RequestCodeAsync(CancellationToken cancel = default)
    {
        var reply = await _control.RequestAsync(new JsonObject { ["type"] = "code" }, TimeSpan.FromSeconds(15), cancel);
        // expires is read as Unix seconds; for example, 1700000000 becomes 2023-11-14 22:13:20
        // UTC.
        return (ControlConnection.Text(reply, "code")!, DateTimeOffset.FromUnixTimeSeconds(reply.GetProperty("expires").GetInt64()));
    }

    /// <summary>Tells the Gateway its answers to presence questions have changed.</summary>
    public Task SendStatusAsync(HostInfo info) =>
        _control.SendAsync(new JsonObject { ["type"] = "status", ["info"] = info.ToJson() });

    /// <summary>Contributes a fact the Gateway cannot see itself to the audit trail.</summary>
    public Task AuditAsync(string evt, string session, JsonObject? detail = null) =>
        _control.SendAsync(new JsonObject { ["type"] = "audit", ["event"] = evt, ["session"] = session, ["detail"] = detail });

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        await _control.DisposeAsync();
        // GatewayKey is owned by the link, so it is released only after the connection has closed.
        GatewayKey.Dispose();
    }

    /// <summary>Whether the failure means this host has to enroll: the Gateway does not know
    /// this host or its key, or the address does not answer as a WebSocket.</summary>
    public static bool NeedsEnrollment(Exception ex) => ex switch
    {
        LinkRemoteException { Code: "unknown_host" or "bad_proof" } => true,
        WebSocketException { WebSocketErrorCode: WebSocketError.NotAWebSocket } => true,
        _ => false,
    };

    sealed record Challenge(byte[] Nonce, LinkKey GatewayKey, string Name);
}
