using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Remote.Link.Identity;
using Remote.Link.Secure;
using Remote.Link.Tickets;
using Remote.Link.Transport;

namespace Remote.Link.Client;

/// <summary>
/// A Link connection without a care for what is said over it. The daemon rides one, tracks its
/// account's hosts and fires the network. The viewer runs one on every host socket: S1 is the only mutually
/// authenticated connection in the system (the standing identity proves itself against the Host's), and the
/// word then is the Host's alone, so nothing on the viewer ever trusts the daemon's say-so again.
/// </summary>
public abstract class LinkSession : IAsyncDisposable
{
    public SecureChannel Channel { get; }

    /// <summary>
    /// Completes when the connection is gone; the overview reads its reason here to drop the host's card without
    /// waiting for a refresh to notice the gap.
    /// </summary>
    public Task Loop { get; }

    public void Start(Func<LinkMessage, ValueTask> received) => _handler.TrySetResult(received);


    /// <summary>
    /// Continuations run off the receive loop, so whatever awaits the first message or the handler
    /// cannot stall the loop that completes them.
    /// </summary>
    readonly TaskCompletionSource<JsonElement> _first = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource<Func<LinkMessage, ValueTask>> _handler = new(TaskCreationOptions.RunContinuationsAsynchronously);

    protected LinkSession(SecureChannel channel)
    {
        Channel = channel;

        // Counted from the moment the channel is up: the first message is either on its way or the connection is gone.
        Loop = channel.RunAsync(HandleAsync, CancellationToken.None);
        // Once the loop ends, any wait still on the first message fails with the loop's own error,
        // or with a "closed" error when there is none. If the first message already came,
        // TrySetException does nothing.
        Loop.ContinueWith(task => _first.TrySetException(task.Exception?.InnerException
            ?? new LinkProtocolException("closed", "The other side closed the session.")),
            TaskScheduler.Default);
    }

    protected async Task<JsonElement> FirstAsync(TimeSpan timeout, CancellationToken cancel)
        => await _first.Task.WaitAsync(timeout, cancel);

    /// <summary>
    /// The first message is kept for FirstAsync before any handler exists. Later messages wait here
    /// until Start or DisposeAsync supplies one, so none is dropped.
    /// </summary>
    async ValueTask HandleAsync(LinkMessage message)
    {
        if (!_first.Task.IsCompleted)
        {
            // Anything other than channel 0 as the first message ends the loop, which fails the
            // pending first-message wait.
            if (message.Channel != Channels.Session)
                throw new LinkProtocolException("unexpected", "The first message of a session is not on channel 0.");

            _first.TrySetResult(message.Json());
            return;
        }

        await (await _handler.Task)(message);
    }

    public async ValueTask DisposeAsync()
    {
        // A no-op handler releases a loop still waiting for Start, so disposing the channel is not
        // held up behind it.
        _handler.TrySetResult(_ => ValueTask.CompletedTask);
        await Channel.DisposeAsync();
    }
}

/// <summary>A viewer's session with one Host, ready for its data: handshake, auth and stream are behind it.</summary>
public sealed class ViewerSession : LinkSession
{
    ViewerSession(SecureChannel channel) : base(channel) { }

    public JsonElement Welcome { get; private set; }

    public IReadOnlyList<string> Rights { get; private set; } = [];
    public string Mode { get; private set; } = "";

    /// <summary>
    /// The authenticated Host as found on its socket, still unproven: the caller reads the name in the
    /// certificate back from the handshake and refuses unless it is the one the pool vouched for.
    /// </summary>
    public static async Task<ViewerSession> StartAsync(
        IRecordTransport transport, LinkKey identity, Action<LinkKey> checkHost, JsonObject auth, CancellationToken cancel)
    {
        SecureChannel channel;
        try
        {
            channel = await SecureChannel.ConnectAsync(transport, identity, checkHost, cancel);
        }
        catch (Exception failure)
        {
            // The channel never took the transport, so it is closed here. Once a channel exists,
            // closing goes through the session instead.
            await transport.DisposeAsync();
            // Rethrowing through the capture keeps the original stack. The throw after it never
            // runs and is there only for the compiler's flow analysis.
            ExceptionDispatchInfo.Capture(failure).Throw();
            throw;
        }

        var session = new ViewerSession(channel);
        try
        {
            auth["type"] = "auth";
            // The proof is bound to both hellos of this handshake, so it cannot be replayed into a
            // different session.
            auth["proof"] = Handshake.ViewerProof(identity, channel.ViewerHello, channel.HostHello);
            channel.SendSession(auth);

            // The answer to auth must be the session's first message. A refusal, a timeout or a
            // closed link all end in an exception and a disposed session.
            var answer = await session.FirstAsync(TimeSpan.FromSeconds(30), cancel);
            if (ControlConnection.Text(answer, "type") == "refused")
                throw new LinkRemoteException(ControlConnection.Text(answer, "code") ?? "refused", ControlConnection.Text(answer, "message") ?? "The Host refused the session.");

            if (ControlConnection.Text(answer, "type") != "welcome")
                throw new LinkProtocolException("unexpected", "The Host did not answer the auth with a welcome.");

            session.Welcome = answer;
            // A welcome without rights grants none. The mode falls back to an empty string the
            // same way.
            session.Rights = answer.TryGetProperty("rights", out var rights)
                ? [.. rights.EnumerateArray().Select(r => r.GetString())] : [];
            session.Mode = ControlConnection.Text(answer, "mode") ?? "";

            return session;
        }
        catch (Exception failure)
        {
            await session.DisposeAsync();
            ExceptionDispatchInfo.Capture(failure).Throw();
            throw;
        }
    }
}

public sealed record ViewerIdentity(
    string Account, string Name, string Method, IReadOnlyList<string> Rights, string Mode, bool Unattended, SessionTicket Ticket);
