using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace ValroVel.Server.Net;

/// <summary>
/// The part every WebSocket client has in common, whether it is a visitor (the API) or an agent
/// (the panel): a receive loop feeding one-message-at-a-time into OnMessageAsync, a single
/// dedicated writer so sends never race, a queue with a hard cap (a client that does not read
/// fast enough is dropped rather than left to grow the process's memory), the handshake's
/// address and an abuse limiter. Subclasses supply the protocol.
/// </summary>
internal abstract class WebSocketSession
{
    private static long _nextId;
    private const int OutboxCapacity = 1024;

    private readonly WebSocket _socket;
    private readonly RateLimiter _limiter;
    private int _closing;

    /// <summary>
    /// The writer side only ever calls TryWrite, so with Wait mode a full queue of 1024 makes
    /// TryWrite return false instead of blocking, and that false is what disconnects a slow reader.
    /// SingleReader holds because only WriteLoopAsync reads.
    /// </summary>
    private readonly Channel<Outgoing> _outbox = Channel.CreateBounded<Outgoing>(
        new BoundedChannelOptions(OutboxCapacity) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });

    private readonly CancellationTokenSource _abort = new();

    /// <summary>Handles one JSON object sent by the client.</summary>
    protected abstract Task OnMessageAsync(JsonElement message);

    /// <summary>Runs once when the session has ended.</summary>
    protected abstract Task OnClosedAsync();

    protected WebSocketSession(WebSocket socket, HttpRequest request, int maxMessageBytes, double messagesPerMinute)
    {
        _socket = socket;
        Address = request.ClientAddress;
        RateKey = request.RateKey;
        IsHttps = request.IsHttps;
        FromProxy = request.FromProxy;
        UserAgent = request.Header("User-Agent");
        Origin = request.Header("Origin");
        MaxMessageBytes = maxMessageBytes;
        // The second argument is max(10, rate / 3): 60 per minute gives 20, and 24 per minute
        // gives 10.
        _limiter = new RateLimiter(messagesPerMinute, Math.Max(10, messagesPerMinute / 3));
    }

    /// <summary>
    /// Interlocked keeps ids unique across sessions built on different threads; the first is 1.
    /// </summary>
    public long Id { get; } = Interlocked.Increment(ref _nextId);
    public System.Net.IPAddress Address { get; }
    public string RateKey { get; }
    public bool IsHttps { get; }
    public bool FromProxy { get; }
    public string? UserAgent { get; }
    public string? Origin { get; }
    public long ConnectedAt { get; } = Support.Clock.Now;

    public int MaxMessageBytes { get; }

    /// <summary>
    /// Has the session identified itself since the WebSocket opened? Until it has, every receive
    /// is bounded by what is left of <see cref="IdentifyTimeout"/>, and a session that runs out
    /// of it is closed with a policy violation.
    /// </summary>
    protected bool Identified { get; set; }

    /// <summary>True while the socket is open and the session has not been closed from one side.</summary>
    public bool IsOpen => _socket.State == WebSocketState.Open && Volatile.Read(ref _closing) == 0;

    /// <summary>Runs the session until the client goes away, errs or is shut; never throws.</summary>
    public async Task RunAsync(CancellationToken stopping)
    {
        // Either a server stop or _abort ends both loops, because each of them watches this one
        // token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping, _abort.Token);
        var writer = WriteLoopAsync(linked.Token);
        try
        {
            await ReceiveLoopAsync(linked.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            Support.Log.Debug("websocket ended", ("session", Id), ("error", ex.Message));
        }
        catch (Exception ex)
        {
            Support.Log.Error("unhandled error in a websocket session", ("session", Id), ("error", ex.ToString()));
        }
        finally
        {
            // The order matters. Marking the session closing first makes Send refuse new items, so
            // OnClosedAsync cannot queue anything. Completing the queue lets the writer drain and
            // stop, and the socket is aborted only after the writer has had up to 2 seconds.
            Interlocked.Exchange(ref _closing, 1);
            _outbox.Writer.TryComplete();
            try { await OnClosedAsync(); } catch (Exception ex) { Support.Log.Error("error while closing a session", ("session", Id), ("error", ex.ToString())); }
            await Task.WhenAny(writer, Task.Delay(2000));   // give the close frame a little time
            // If the writer is still stuck after the delay, this cancels it before the socket is
            // disposed.
            _abort.Cancel();
            _socket.Abort();
            _socket.Dispose();
        }
    }

    /// <summary>Queues a JSON message; false if the session is closed or its queue is full (it is then closed too).</summary>
    public bool Send(JsonNode message)
        => Enqueue(new Outgoing(Encoding.UTF8.GetBytes(message.ToJsonString())));

    /// <summary>Queues an already-serialized UTF-8 JSON message (so a broadcast serializes once for everyone).</summary>
    public bool SendRaw(byte[] utf8Json)
        => Enqueue(new Outgoing(utf8Json));

    /// <summary>Asks the session to close politely; the queue still drains first.</summary>
    public void Close(WebSocketCloseStatus status, string reason)
    {
        // Only the first closer queues a close frame, and RunAsync's teardown also sets the flag,
        // so calls after that do nothing.
        if (Interlocked.Exchange(ref _closing, 1) == 0)
        {
            // If even the close frame cannot be queued the writer has stopped pulling: make the teardown drastic.
            if (!_outbox.Writer.TryWrite(new Outgoing(null, status, reason)))
                _abort.Cancel();

            // Completing after the close frame means everything already queued is sent first, then
            // the close.
            _outbox.Writer.TryComplete();
        }
    }

    private bool Enqueue(Outgoing item)
    {
        if (Volatile.Read(ref _closing) != 0)
            return false;

        if (_outbox.Writer.TryWrite(item))
            return true;

        Support.Log.Warn("client too slow; disconnecting", ("session", Id), ("ip", Address.ToString()));
        // A dropped slow client gets no close frame: the flag stops further sends and the cancel
        // stops both loops.
        Interlocked.Exchange(ref _closing, 1);
        _abort.Cancel();
        return false;
    }

    private async Task WriteLoopAsync(CancellationToken cancel)
    {
        try
        {
            // This ends once the queue is completed and empty.
            await foreach (var item in _outbox.Reader.ReadAllAsync(cancel))
            {
                if (item.Data is { } data)
                {
                    await _socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, endOfMessage: true, cancel);
                    continue;
                }

                if (item.CloseStatus is { } status)
                {
                    // With a deadline on the close: CloseOutputAsync waits for the peer's close frame,
                    // and a peer that does not answer (and does not close TCP) would otherwise keep
                    // this loop alive to the end of the process.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    timeout.CancelAfter(2000);
                    await _socket.CloseOutputAsync(status, item.CloseReason, timeout.Token);
                    // After the close frame, the receive loop keeps reading until the peer's close
                    // frame arrives, or until this fires 5 seconds later.
                    _abort.CancelAfter(5000);   // then wait for the client's close frame, not forever
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            _abort.Cancel();   // the receive loop finishes the teardown
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancel)
    {
        // The buffer starts at min(8192, MaxMessageBytes) and doubles up to the cap. With a cap of
        // 65536 it goes 8192, 16384, 32768, 65536, and it is kept at that size for later messages.
        var buffer = new byte[Math.Min(8192, MaxMessageBytes)];
        while (_socket.State == WebSocketState.Open)
        {
            int length = 0;
            // One message at a time, bounded in size; binary frames are refused, control frames obeyed.
            // While the session has not identified, every receive is bounded by what is left of the
            // deadline; a message that does not arrive in time closes the session.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            if (!Identified)
            {
                // The deadline is fixed at construction, so it spans every message received before
                // identifying rather than restarting per receive.
                long left = _identifyDeadline - Environment.TickCount64;
                if (left <= 0)
                {
                    Close(WebSocketCloseStatus.PolicyViolation, "Identify first.");
                    break;
                }
                deadline.CancelAfter(TimeSpan.FromMilliseconds(left));
            }
            while (true)
            {
                // Growing happens before a receive so the receive never gets an empty slice. A
                // message that ends exactly at MaxMessageBytes breaks out before this test and is
                // accepted.
                if (length == buffer.Length)
                {
                    if (buffer.Length >= MaxMessageBytes)
                    {
                        Close(WebSocketCloseStatus.MessageTooBig, "Message too big.");
                        return;
                    }
                    Array.Resize(ref buffer, Math.Min(buffer.Length * 2, MaxMessageBytes));
                }

                ValueWebSocketReceiveResult result;
                try
                {
                    result = await _socket.ReceiveAsync(buffer.AsMemory(length), deadline.Token);
                }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                {
                    // Only our own silence deadline is handled here: a shutdown propagates to RunAsync.
                    Close(WebSocketCloseStatus.PolicyViolation, "Identify first.");
                    return;
                }
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Close(WebSocketCloseStatus.NormalClosure, "");
                    return;
                }
                if (result.MessageType != WebSocketMessageType.Text)
                {
                    Close(WebSocketCloseStatus.InvalidMessageType, "Text frames only.");
                    return;
                }
                length += result.Count;
                if (result.EndOfMessage)
                    break;
            }

            // Only complete messages are counted. A refused one is dropped unparsed, and the
            // counter resets on the next accepted message.
            if (!_limiter.TryTake("messages", 1))
            {
                // 50 refusals in a row close the session.
                if (++_refusedInARow >= FloodLimit)
                {
                    Support.Log.Warn("websocket flood; disconnecting", ("session", Id), ("ip", Address.ToString()));
                    Close(WebSocketCloseStatus.PolicyViolation, "Too many messages.");
                    break;
                }
                OnRateLimited();
                continue;
            }
            _refusedInARow = 0;
            if (!IsOpen)
                break;

            JsonDocument document;
            try
            {
                // Nesting deeper than 16 fails as a JsonException and gets the bad_request reply.
                // The document reads straight from buffer, which the next receive overwrites.
                document = JsonDocument.Parse(buffer.AsMemory(0, length), new JsonDocumentOptions { MaxDepth = 16 });
            }
            catch (JsonException)
            {
                SendProtocolError("bad_request", "Each message is one JSON object.");
                continue;
            }

            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    SendProtocolError("bad_request", "Each message is one JSON object.");
                    continue;
                }

                // Awaiting here handles messages strictly in order, with no receive until the
                // handler returns. The handler's JsonElement is only valid until the document is
                // disposed just below.
                await OnMessageAsync(document.RootElement);
            }
            if (!IsOpen)
                break;
        }
    }

    private const int FloodLimit = 50;
    private int _refusedInARow;

    /// <summary>What to say to a client that sent too often; by default an error reply.</summary>
    protected virtual void OnRateLimited()
        => SendProtocolError("rate_limited", "Too many messages; slow down.");

    /// <summary>Replies to a client's request with an error.</summary>
    protected void SendProtocolError(string code, string message, string? rid = null)
    {
        var reply = new JsonObject
        {
            ["type"] = "reply",
            ["ok"] = false,
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
        };
        if (rid is not null)
            reply["rid"] = rid;
        // If this fails because the queue is full, the session is already being dropped.
        Send(reply);
    }

    /// <summary>A client that connects and never identifies is closed after this long.</summary>
    protected static readonly TimeSpan IdentifyTimeout = TimeSpan.FromSeconds(15);

    /// <summary>The same deadline, as the moment <see cref="Environment.TickCount64"/> will pass.</summary>
    private readonly long _identifyDeadline = Environment.TickCount64 + (long)IdentifyTimeout.TotalMilliseconds;

    /// <summary>
    /// An item is either a data message (Data set) or a close frame (Data null, CloseStatus set).
    /// </summary>
    private sealed record Outgoing(byte[]? Data, WebSocketCloseStatus? CloseStatus = null, string? CloseReason = null);
}
