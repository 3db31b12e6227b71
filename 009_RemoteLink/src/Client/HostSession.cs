using System.Text.Json;
using System.Text.Json.Nodes;
using Remote.Link.Identity;
using Remote.Link.Secure;
using Remote.Link.Tickets;
using Remote.Link.Transport;

namespace Remote.Link.Client;

/// <summary>The host end's control session: the first thing a viewer says is who it is.
/// </summary>
/// <remarks>The host may refuse, and either end may take it back. Ending it takes the
/// stream with it either way, which is the whole point.</remarks>
public sealed class HostSession : LinkSession
{
    private HostSession(SecureChannel channel) : base(channel) { }

    /// <summary>The viewer, once <see cref="AcceptAsync"/> has said yes.</summary>
    public ViewerIdentity Viewer { get; private set; } = default!;

    /// <summary>The whole auth message, for callers that accept a method of their own.
    /// </summary>
    public JsonElement Auth { get; private set; }

    /// <summary>Waits for the viewer to say who it is, checks the way it came in, and
    /// either lets it through or refuses it.</summary>
    public static async Task<HostSession> AcceptAsync(
        IRecordTransport transport,
        LinkKey hostKey,
        SessionTicket? ticket,
        Func<JsonElement, Task<ViewerIdentity?>>? password,
        CancellationToken cancel)
    {
        SecureChannel channel;
        try
        {
            channel = await SecureChannel.AcceptAsync(transport, hostKey, cancel);
        }
        catch (Exception)
        {
            // The transport is disposed here only because no session exists yet to own it; once
            // one does, RefuseAsync disposes it instead.
            await transport.DisposeAsync();
            throw;
        }
        var session = new HostSession(channel);
        try
        {
            // A viewer that never says a word must not hold a connection open forever.
            var auth = await session.FirstAsync(TimeSpan.FromSeconds(30), cancel);
            if (ControlConnection.Text(auth, "type") != "auth")
            {
                throw new LinkRemoteException(
                    "unauthenticated", "The first message is not an auth.");
            }
            byte[] proof;
            try
            {
                proof = Convert.FromBase64String(ControlConnection.Text(auth, "proof") ?? "");
            }
            catch (FormatException)
            {
                // Undecodable proof becomes an empty one, so it fails the key check below as
                // bad_proof rather than escaping as a format error.
                proof = [];
            }
            // "Show me you hold the key" covers both credentials alike: a password is
            // sealed to the channel, and a bearer can be taken off one that has none.
            if (!channel.Peer.Verify(
                    Handshake.ViewerTranscript(channel.ViewerHello, channel.HostHello), proof))
            {
                throw new LinkRemoteException(
                    "bad_proof", "The viewer's proof does not check with its key.");
            }

            ViewerIdentity who;
            // A ticket, when given, decides the method outright; a password sign-in is then
            // refused even if a password callback is also supplied.
            if (ticket is not null)
            {
                // The bearer fields are checked byte for byte against the ticket the
                // viewer was handed, which together with the key check is proof it is.
                if (ControlConnection.Text(auth, "method") != "ticket"
                    || ControlConnection.Text(auth, "ticket") != ticket.Base64)
                {
                    throw new LinkRemoteException(
                        "bad_ticket", "The viewer's ticket is not this session's.");
                }
                // Ordinal comparison: the fingerprint must match exactly, so a ticket copied to a
                // viewer with another key is refused even when its text matches.
                if (!string.Equals(ticket.Viewer, channel.Peer.Fingerprint, StringComparison.Ordinal))
                {
                    throw new LinkRemoteException(
                        "bad_ticket", "The ticket names another viewer's key.");
                }
                who = new ViewerIdentity(
                    ticket.Account, ticket.Name, "ticket", ticket.Rights, ticket.Mode,
                    ticket.Unattended, ticket);
            }
            else if (password is not null
                     && ControlConnection.Text(auth, "method") == "password")
            {
                // A null from the callback means wrong credentials; the callback owns the whole
                // check and can read any field of the auth message.
                who = await password(auth)
                    ?? throw new LinkRemoteException(
                        "bad_credentials", "The user name or the password is wrong.");
            }
            else
            {
                // Reached with no ticket and either no password callback or a method other than
                // "password".
                throw new LinkRemoteException(
                    "unauthenticated", "This host takes no sign-in of that kind here.");
            }

            // Viewer and Auth are set only after every check passes, so a refused session never
            // exposes them.
            session.Viewer = who;
            session.Auth = auth;
            return session;
        }
        catch (Exception failure)
        {
            // "auth" never got out in this direction, so say the failure in its place;
            // the viewer is waiting on exactly one of the two.
            var code = failure is LinkRemoteException r ? r.Code
                       : failure is LinkProtocolException p ? p.Code : "error";
            // Every failure, including a timeout or a password callback that throws, sends exactly
            // one "refused" before rethrowing, so the viewer never waits on silence.
            await session.RefuseAsync(code, failure.Message);
            throw;
        }
    }

    /// <summary>Says the viewer may have the desktop, on these rights.</summary>
    public void Welcome(IReadOnlyList<string> rights, string mode, JsonObject fields)
    {
        // These keys are written last and overwrite any caller field of the same name.
        fields["type"] = "welcome";
        fields["rights"] = new JsonArray(
            rights.Select(r => (JsonNode)r).ToArray());
        fields["mode"] = mode;
        Channel.SendSession(fields);
    }

    /// <summary>Says why the viewer may not have the desktop, and closes.</summary>
    public async Task RefuseAsync(string code, string message)
    {
        Channel.SendSession(new JsonObject { ["type"] = "refused", ["code"] = code, ["message"] = message });
        await Channel.CloseAsync("refused");
        await DisposeAsync();
    }
}
