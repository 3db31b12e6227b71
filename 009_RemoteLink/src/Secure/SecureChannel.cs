/*
 * Turns a record transport into an encrypted, two-way message channel. ConnectAsync is the
 * viewer's side and AcceptAsync the host's: each runs the hello exchange, derives keys and builds
 * two RecordSealers, one to seal outgoing records and one to open incoming ones. Send and
 * SendBulkAsync frame each message as channel, kind and payload and queue it. RunAsync starts the
 * single write loop, which writes interactive messages ahead of bulk ones and splits long messages
 * into fragments. RunAsync then reads, opens and reassembles records for the handler. Nothing
 * queued is written until RunAsync has been called, and every exit path goes through
 * CloseCoreAsync, which runs only once.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Remote.Link.Identity;
using Remote.Link.Transport;

namespace Remote.Link.Secure;

/// <summary>One protocol message: a channel, what on it, and its payload.</summary>
public readonly record struct LinkMessage(byte Channel, byte Kind, ReadOnlyMemory<byte> Payload)
{
    /// <summary>
    /// Parses with a nesting limit of 32 and clones the root so the element outlives the disposed
    /// document; a payload that is not JSON becomes a "bad_json" LinkProtocolException.
    /// </summary>
    public JsonElement Json()
    {
        try { using var doc = JsonDocument.Parse(Payload, new JsonDocumentOptions { MaxDepth = 32 }); return doc.RootElement.Clone(); }
        catch (JsonException) { throw new LinkProtocolException("bad_json", $"A message on channel {Channel} is not JSON."); }
    }
}

/// <summary>
/// An encrypted message channel over a record transport: a handshake that
/// derives a key for each direction, then sealed records. A message longer
/// than one record is split into fragments on a channel of its own and put
/// back together on the other side, up to <see cref="MaxMessage"/> bytes.
/// </summary>
public sealed class SecureChannel : IAsyncDisposable
{
    /// <summary>
    /// A framed message up to this length travels in one record; a longer one is cut into fragments
    /// carrying 262142 message bytes each plus a two-byte header.
    /// </summary>
    public const int MaxRecordPayload = 262144;
    /// <summary>The largest payload a bulk message may carry.</summary>
    public const int MaxBulk = 65536;
    /// <summary>
    /// 67,108,864 bytes: Frame checks payload plus two against it, and so does reassembly of
    /// fragments.
    /// </summary>
    public const int MaxMessage = 64 * 1024 * 1024;
    /// <summary>
    /// Reserved: Frame refuses it, and on fragments the low bit of the kind byte marks the last
    /// one.
    /// </summary>
    private const byte FragmentChannel = 255;

    private readonly Transport.IRecordTransport _transport;
    private readonly RecordSealer _sealer;
    private readonly RecordSealer _opener;
    /// <summary>
    /// TryWrite on this unbounded queue fails only after the writer is completed at close.
    /// </summary>
    private readonly Channel<byte[]> _interactive = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// FullMode Wait makes a bulk sender wait for room instead of dropping the message.
    /// </summary>
    private readonly Channel<byte[]> _bulk = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(32) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// Cancelled only after the write loop has drained or two seconds have passed; it ends
    /// receiving, bulk waits and the write loop.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Counts wake-ups for the write loop: one per queued message, plus one at close so the loop
    /// sees that the queues are complete.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly TaskCompletionSource _closeDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _interactiveBytes;
    private Task? _writer;
    /// <summary>
    /// 0 while open; Interlocked.Exchange sets it to 1 once.
    /// </summary>
    private int _closed;
    /// <summary>
    /// Null unless a fragmented message is part-way through; only the receive loop touches it.
    /// </summary>
    private MemoryStream? _fragments;
    private long _bytesSent;
    private long _bytesReceived;

    private SecureChannel(IRecordTransport transport, SessionKeys keys, bool isViewer, byte[] viewerHello,
        byte[] hostHello, Identity.LinkKey peer)
    {
        _transport = transport;
        // The viewer seals with the viewer-to-host key and opens with host-to-viewer, and the host
        // does the opposite, so each side's sealer matches the other side's opener.
        _sealer = isViewer ? new RecordSealer(keys.ViewerToHost, keys.ViewerToHostSalt)
                           : new RecordSealer(keys.HostToViewer, keys.HostToViewerSalt);
        _opener = isViewer ? new RecordSealer(keys.HostToViewer, keys.HostToViewerSalt)
                           : new RecordSealer(keys.ViewerToHost, keys.ViewerToHostSalt);
        ViewerHello = viewerHello;
        HostHello = hostHello;
        Peer = peer;
        IsViewer = isViewer;
    }

    public LinkKey Peer { get; }
    public bool IsViewer { get; }
    public byte[] ViewerHello { get; }
    public byte[] HostHello { get; }
    public long QueuedInteractiveBytes => Interlocked.Read(ref _interactiveBytes);
    public long BytesSent => Interlocked.Read(ref _bytesSent);
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);
    public event Action<Exception?>? Closed;

    /// <summary>
    /// Viewer side: sends a hello with a fresh ephemeral and a 32-byte nonce, then reads the host's
    /// reply. checkHost may throw to refuse the host. On any failure the host key is disposed; on
    /// success the channel owns it as Peer.
    /// </summary>
    public static async Task<SecureChannel> ConnectAsync(IRecordTransport transport, LinkKey viewer,
        Action<LinkKey> checkHost, CancellationToken cancel)
    {
        using var ephemeral = Handshake.NewEphemeral();
        var nonce = RandomNumberGenerator.GetBytes(32);
        var viewerHello = Handshake.ViewerHello(ephemeral, nonce, viewer);
        await transport.SendAsync(viewerHello, cancel);

        // A null record means the transport ended.
        var reply = await transport.ReceiveAsync(cancel)
            ?? throw new LinkProtocolException("closed", "The Host closed the connection during the handshake.");
        var hello = Handshake.ReadHostHello(viewerHello, reply);
        var host = Identity.LinkKey.FromPublic(hello.Identity);
        try
        {
            checkHost(host);                        // before anything is derived from what it said
            var keys = Handshake.DeriveKeys(ephemeral, hello.Point, viewerHello, reply);
            return new SecureChannel(transport, keys, isViewer: true, viewerHello, reply, host);
        }
        catch { host.Dispose(); throw; }
    }

    /// <summary>
    /// Host side: waits for the viewer's hello, answers it, then derives the same keys. The
    /// viewer's key is handed back as Peer.
    /// </summary>
    public static async Task<SecureChannel> AcceptAsync(IRecordTransport transport, LinkKey host,
        CancellationToken cancel)
    {
        var viewerHello = await transport.ReceiveAsync(cancel)
            ?? throw new LinkProtocolException("closed", "The viewer closed the connection before its hello.");
        var hello = Handshake.ReadViewerHello(viewerHello);
        var viewer = Identity.LinkKey.FromPublic(hello.Identity);
        try
        {
            using var ephemeral = Handshake.NewEphemeral();
            var nonce = RandomNumberGenerator.GetBytes(32);
            var hostHello = Handshake.HostHello(viewerHello, ephemeral, nonce, host);
            await transport.SendAsync(hostHello, cancel);
            var keys = Handshake.DeriveKeys(ephemeral, hello.Point, viewerHello, hostHello);
            return new SecureChannel(transport, keys, isViewer: false, viewerHello, hostHello, viewer);
        }
        catch { viewer.Dispose(); throw; }
    }

    /// <summary>Queues an interactive message; false once the channel is closing.</summary>
    public bool Send(byte channel, byte kind, ReadOnlySpan<byte> payload)
    {
        // A send that races with close can still pass this check; TryWrite then fails and the
        // counter is rolled back.
        if (Volatile.Read(ref _closed) != 0) return false;
        var message = Frame(channel, kind, payload);
        // Added before the write so the write loop's subtraction can never come first and take the
        // count below zero.
        Interlocked.Add(ref _interactiveBytes, message.Length);
        if (!_interactive.Writer.TryWrite(message))
        {
            Interlocked.Add(ref _interactiveBytes, -message.Length);
            return false;
        }
        _signal.Release();
        return true;
    }

    public bool SendJson(byte channel, byte kind, JsonNode json) =>
        Send(channel, kind, Encoding.UTF8.GetBytes(json.ToJsonString()));

    public bool SendSession(JsonObject json) => SendJson(Channels.Session, Channels.SessionJson, json);

    /// <summary>
    /// Queues a bulk message. Unlike <see cref="Send"/> it waits for room in a
    /// queue of 32 rather than dropping the message; interactive messages are
    /// written ahead of it. False once the channel is closing.
    /// </summary>
    public async ValueTask<bool> SendBulkAsync(byte channel, byte kind, ReadOnlyMemory<byte> payload, CancellationToken cancel)
    {
        // An oversized payload throws rather than returning false.
        if (payload.Length > MaxBulk)
            throw new ArgumentException($"A bulk message is at most {MaxBulk} bytes.", nameof(payload));
        if (Volatile.Read(ref _closed) != 0) return false;
        // Closing turns the wait into a false result, but if the caller's own token was cancelled
        // the exception propagates.
        try
        {
            // Linked with the closing token so a wait for room ends when the channel closes.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancel, _closing.Token);
            await _bulk.Writer.WriteAsync(Frame(channel, kind, payload.Span), wait.Token);
        }
        catch (Exception ex) when ((ex is ChannelClosedException or OperationCanceledException) && !cancel.IsCancellationRequested)
        { return false; }
        _signal.Release();
        return true;
    }

    /// <summary>
    /// Reads messages until the transport ends, putting fragmented messages back
    /// together and calling the handler for each.
    /// </summary>
    public async Task RunAsync(Func<LinkMessage, ValueTask> handler, CancellationToken cancel)
    {
        // Started once, by the first call.
        _writer ??= Task.Run(() => WriteLoopAsync(_closing.Token), CancellationToken.None);
        Exception? failure = null;
        // Cancellation after close or by the caller returns quietly. Any other exception is kept
        // and rethrown, and the finally then closes with "protocol error".
        try
        {
            using var receiving = CancellationTokenSource.CreateLinkedTokenSource(cancel, _closing.Token);
            while (true)
            {
                var record = await _transport.ReceiveAsync(receiving.Token);
                if (record is null) return;
                Interlocked.Add(ref _bytesReceived, record.Length);
                // Open throws on a wrong version byte, an out-of-order sequence number or a bad
                // tag, which ends the loop.
                var message = _opener.Open(record);
                if (message.Length < 2) throw new LinkProtocolException("truncated", "A message has no channel and kind.");
                if (message[0] == FragmentChannel)
                {
                    _fragments ??= new MemoryStream();
                    // After 256 full fragments the stream holds 67,108,352 bytes, so a further
                    // fragment body over 512 bytes is refused.
                    if (_fragments.Length + message.Length - 2 > MaxMessage)
                        throw new LinkProtocolException("too_large", "A fragmented message is longer than 64 MiB.");
                    _fragments.Write(message, 2, message.Length - 2);
                    if ((message[1] & 1) == 0) continue;              // not the last fragment
                    message = _fragments.ToArray();
                    _fragments = null;
                    // The reassembled bytes must begin with a real channel and kind of their own.
                    if (message.Length < 2 || message[0] == FragmentChannel)
                        throw new LinkProtocolException("bad_fragment", "A fragmented message has no channel and kind of its own.");
                }
                else if (_fragments is not null)
                    throw new LinkProtocolException("bad_fragment", "A message came between the fragments of another.");
                // The handler is awaited before the next record is read, so a slow handler holds
                // up receiving. The payload is a view into the message array.
                await handler(new LinkMessage(message[0], message[1], message.AsMemory(2)));
            }
        }
        catch (OperationCanceledException) when (Volatile.Read(ref _closed) != 0 || cancel.IsCancellationRequested) { return; }
        catch (Exception ex) { failure = ex; throw; }
        finally { await CloseCoreAsync(failure is null ? "closed" : "protocol error", failure); }
    }

    public Task CloseAsync(string reason = "closed") => CloseCoreAsync(reason, null);

    private async Task CloseCoreAsync(string reason, Exception? failure)
    {
        // Runs once; later callers wait for the first close to finish.
        if (Interlocked.Exchange(ref _closed, 1) != 0) { await _closeDone.Task; return; }
        // Order matters here. The queues are completed and the writer is woken and given up to two
        // seconds to drain, and only then is it cancelled and the transport closed. Cancelling
        // earlier would drop queued messages.
        try
        {
            _interactive.Writer.TryComplete();
            _bulk.Writer.TryComplete();
            _signal.Release();
            if (_writer is not null) await Task.WhenAny(_writer, Task.Delay(2000));
            _closing.Cancel();
            await _transport.CloseAsync(reason);
        }
        finally { _closeDone.TrySetResult(); }
        // Raised once, after later close callers have been released, with the failure or null.
        Closed?.Invoke(failure);
    }

    /// <summary>
    /// Interactive messages always go first; a bulk message is taken only when the interactive
    /// queue is empty.
    /// </summary>
    private async Task WriteLoopAsync(CancellationToken cancel)
    {
        try
        {
            while (true)
            {
                if (_interactive.Reader.TryRead(out var message))
                {
                    // The count drops when a message is dequeued, not when it is sent.
                    Interlocked.Add(ref _interactiveBytes, -message.Length);
                    await WriteMessageAsync(message, cancel);
                    continue;
                }
                if (_bulk.Reader.TryRead(out message))
                {
                    await WriteMessageAsync(message, cancel);
                    continue;
                }
                // Completion is done only when a queue is both completed and empty, so the loop
                // exits only after draining both.
                if (_interactive.Reader.Completion.IsCompleted && _bulk.Reader.Completion.IsCompleted) return;
                // A surplus release just costs one extra pass through the loop.
                await _signal.WaitAsync(cancel);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
        catch (Exception) { _transport.Abort(); }
    }

    /// <summary>
    /// A 600,000-byte message becomes fragments of 262142, 262142 and 75716 bytes. Only the last
    /// has flag 1.
    /// </summary>
    private async Task WriteMessageAsync(byte[] message, CancellationToken cancel)
    {
        if (message.Length <= MaxRecordPayload)
        {
            await WriteRecordAsync(message, cancel);
            return;
        }
        for (var offset = 0; offset < message.Length; offset += MaxRecordPayload - 2)
        {
            var count = Math.Min(MaxRecordPayload - 2, message.Length - offset);
            var fragment = new byte[count + 2];
            fragment[0] = FragmentChannel;
            fragment[1] = (byte)(offset + count == message.Length ? 1 : 0);
            message.AsSpan(offset, count).CopyTo(fragment.AsSpan(2));
            await WriteRecordAsync(fragment, cancel);
        }
    }

    private async Task WriteRecordAsync(byte[] plain, CancellationToken cancel)
    {
        // Seal throws once this direction reaches its record limit. The write loop then aborts the
        // transport.
        var record = _sealer.Seal(plain);
        Interlocked.Add(ref _bytesSent, record.Length);
        await _transport.SendAsync(record, cancel);
    }

    /// <summary>
    /// Builds the two-byte header ahead of the payload that RunAsync reads back.
    /// </summary>
    private static byte[] Frame(byte channel, byte kind, ReadOnlySpan<byte> payload)
    {
        if (channel == FragmentChannel)
            throw new ArgumentException("Channel 255 is the fragments'.", nameof(channel));
        if (payload.Length + 2 > MaxMessage)
            throw new ArgumentException("A message is at most 64 MiB.", nameof(payload));
        var message = new byte[payload.Length + 2];
        message[0] = channel;
        message[1] = kind;
        payload.CopyTo(message.AsSpan(2));
        return message;
    }

    /// <summary>
    /// Closes first so the write loop is done with the sealer before it is disposed. It then
    /// releases the peer key, the transport and the token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
        _sealer.Dispose();
        _opener.Dispose();
        Peer.Dispose();
        await _transport.DisposeAsync();
        _closing.Dispose();
    }
}
