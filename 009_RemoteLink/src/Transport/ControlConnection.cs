using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Remote.Link.Transport;

/// <summary>
/// The JSON stream with <c>rid</c> correlation, over a live socket.
///
/// One send lock, one reader, and a table of waiters: a command names the
/// <c>rid</c> it is answered under, and the answer is handed to whoever is
/// waiting for it, wherever it is in the program. Events and requests from
/// the peer go to the handler passed to <see cref="RunAsync"/>, one at a
/// time, in order.
/// </summary>
public sealed class ControlConnection : IAsyncDisposable
{
    /// <summary>
    /// Control JSON never approaches this: it exists so that a peer that
    /// never ends a message cannot make us buffer without end.
    /// </summary>
    private const int MaxMessage = 64 * 1024;

    private readonly WebSocket _socket;
    /// <summary>
    /// Incremented atomically, so concurrent requests get distinct rids: c1, c2, and so on.
    /// </summary>
    private long _nextRid;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _waiting = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _closing = new();

    public ControlConnection(WebSocket socket) => _socket = socket;

    public bool IsOpen => _socket.State == WebSocketState.Open && !_closing.IsCancellationRequested;

    /// <summary>
    /// One message, or null when the peer has closed or the socket ended.
    /// </summary>
    public async Task<JsonElement?> ReadAsync(CancellationToken cancel)
    {
        // Starts at 8 KiB and doubles to 16, 32 and 64. A message of exactly 64 KiB still fits,
        // because the check runs only when more is expected.
        var buffer = new byte[Math.Min(8 * 1024, MaxMessage)];
        var length = 0;
        while (true)
        {
            if (length == buffer.Length)
            {
                if (buffer.Length >= MaxMessage) throw new LinkProtocolException("too_large", "A control message is longer than 64 KiB.");
                Array.Resize(ref buffer, Math.Min(buffer.Length * 2, MaxMessage));
            }

            ValueWebSocketReceiveResult received;
            try
            {
                received = await _socket.ReceiveAsync(buffer.AsMemory(length), cancel);
            }
            catch (WebSocketException) when (_socket.State != WebSocketState.Open)
            {
                // A receive that fails on a socket that is no longer open counts as the end. On an
                // open socket the failure propagates.
                return null;
            }
            if (received.MessageType == WebSocketMessageType.Close) return null;
            if (received.MessageType != WebSocketMessageType.Text)
                throw new LinkProtocolException("unexpected", "A control connection carries JSON in text frames.");
            length += received.Count;
            if (received.EndOfMessage) break;
        }

        JsonDocument document;
        try
        {
            // The depth limit: a message cannot be buried a thousand arrays
            // deep to make parsing it expensive.
            document = JsonDocument.Parse(buffer.AsMemory(0, length), new JsonDocumentOptions { MaxDepth = 16 });
        }
        catch (JsonException)
        {
            throw new LinkProtocolException("bad_json", "A control message is not JSON.");
        }
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new LinkProtocolException("bad_json", "A control message is not a JSON object.");
            // Cloned because the document is disposed on leaving this block, and the element must
            // outlive it.
            return document.RootElement.Clone();
        }
    }

    public async Task SendAsync(JsonObject message, CancellationToken cancel = default)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        // The bytes are made before taking the lock, so the lock is held only for the send. A
        // WebSocket allows one send at a time.
        await _sendLock.WaitAsync(cancel);
        try
        {
            await _socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, cancel);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Sends a command and waits for the answer that bears its <c>rid</c>.</summary>
    public async Task<JsonElement> RequestAsync(JsonObject message, TimeSpan timeout, CancellationToken cancel = default)
    {
        var rid = "c" + Interlocked.Increment(ref _nextRid).ToString(CultureInfo.InvariantCulture);
        // Overwrites any rid the caller set, in the caller's own object.
        message["rid"] = rid;
        // The reader loop completes this. Asynchronous continuations keep the requester's code
        // from running on the reader and holding up the next read.
        var waiter = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so an answer that comes back at once finds its waiter instead
        // of reaching the handler.
        _waiting[rid] = waiter;
        try
        {
            await SendAsync(message, cancel);
            // The timeout starts after the send, so time spent waiting for the send lock is not
            // counted.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel, _closing.Token);
            deadline.CancelAfter(timeout);
            using var registration = deadline.Token.Register(() => waiter.TrySetCanceled());
            try
            {
                return Ok(await waiter.Task);
            }
            catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
            {
                // A cancellation by the caller propagates as it is. Any other cancellation comes
                // from the connection closing or from the timeout.
                throw new LinkRemoteException(_closing.IsCancellationRequested ? "closed" : "timeout",
                    _closing.IsCancellationRequested ? "The connection closed before the answer came." : "No answer came in time.");
            }
        }
        finally
        {
            // Once this entry is removed, an answer that arrives late is no longer matched and
            // goes to the handler.
            _waiting.TryRemove(rid, out _);
        }
    }

    public Task ReplyAsync(string rid, bool ok, JsonObject? fields = null, string? code = null, string? message = null)
    {
        // The fields object itself becomes the reply, and type, rid and ok overwrite fields of the
        // same name.
        var reply = fields ?? [];
        reply["type"] = "reply";
        reply["rid"] = rid;
        reply["ok"] = ok;
        if (!ok)
            reply["error"] = new JsonObject
            {
                ["code"] = code ?? "error",
                ["message"] = message ?? string.Empty,
            };
        return SendAsync(reply);
    }

    /// <summary>
    /// Reads until the connection ends, feeding handlers in order. Replies
    /// go to whoever sent the command; every other message goes to
    /// <paramref name="handler"/>. Returns when the socket closes, when
    /// <paramref name="cancel"/> is cancelled, or when handling fails.
    /// </summary>
    public async Task RunAsync(Func<JsonElement, Task> handler, CancellationToken cancel)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, _closing.Token);
        try
        {
            while (await ReadAsync(linked.Token) is { } message)
            {
                // Only replies whose rid is still awaited are taken here. Any other reply reaches
                // the handler.
                if (Text(message, "type") == "reply" && Text(message, "rid") is { } rid && _waiting.TryRemove(rid, out var waiter))
                {
                    waiter.TrySetResult(message);
                    continue;
                }
                // Awaited before the next read. A handler that awaits RequestAsync on this
                // connection waits for an answer that cannot be read until the handler returns, so
                // the request times out.
                await handler(message);
            }
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested) { }
        finally
        {
            _closing.Cancel();
            // Pending requests end as "closed" instead of waiting out their timeouts.
            foreach (var waiter in _waiting.Values) waiter.TrySetCanceled();
        }
    }

    /// <summary>The answer's fields, or an exception naming what the peer refused.</summary>
    public static JsonElement Ok(JsonElement reply)
    {
        // Only a JSON true counts as success. A missing ok, or "true" given as a string, is a
        // refusal.
        if (reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True) return reply;
        var code = "error";
        var message = "The request was refused.";
        if (reply.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            // A missing or non-string code or message keeps the default.
            code = Text(error, "code") ?? code;
            message = Text(error, "message") ?? message;
        }
        throw new LinkRemoteException(code, message);
    }

    public static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public async Task CloseAsync(string reason = "bye")
    {
        // Cancelled first, so pending requests end as "closed" and the reader in RunAsync is
        // cancelled, even if the close below fails.
        _closing.Cancel();
        try
        {
            if (_socket.State == WebSocketState.Open)
                // Sending a close must never be what fails the teardown.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                {
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, timeout.Token);
                }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException or IOException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Closed before the socket is disposed, because the close is sent on it.
        await CloseAsync();
        _socket.Dispose();
        _sendLock.Dispose();
    }
}

/// <summary>A refusal or failure the peer reported, with its stable code.</summary>
public sealed class LinkRemoteException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
