using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Remote.Vnc;

/// <summary>
/// A connection to a computer that is serving its screen over VNC.
/// 
/// <para>
/// The receiving loop runs on a thread of the pool even when it never returns from a read on the
/// network.
/// </para>
/// 
/// <para>
/// There is no encryption in it at all: only the security types None and VNC authentication are
/// offered, and against a server that offers neither, the handshake fails before a byte of screen data
/// has arrived.
/// </para>
/// </summary>
public sealed class VncClient : IAsyncDisposable
{
    /// Refuse a mouse pointer larger than this.
    private const int MaximumCursorSize = 512;

    private const int SecurityNone = 1;
    private const int SecurityVncAuthentication = 2;

    /// Held while something is being written to the server, so two writers never mix their messages.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// Canceled when this client stops, for whatever reason.
    private readonly CancellationTokenSource _closing = new();
    private readonly TaskCompletionSource _runEnded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Stream _stream;
    private readonly RfbReader _reader;
    private readonly VncOptions _options;

    /// Handed to the ZRLE decoder for the tiles it finishes, made once rather than for every rectangle.
    private readonly ZrleDecoder.TileSink _tileSink;

    /// Whether to ask for the whole screen once the update being read has ended. A resize asks for its
    /// new pixels this way.
    private bool _fullUpdateWanted;
    private Exception? _failure;
    private volatile bool _closedByUs;
    private int _started;
    private int _streamDisposed;
    private int _handlerThread;
    private volatile int _width;
    private volatile int _height;

    private void Raise(Action? handler)
    {
        if (handler is null) return;
        // Records the thread that runs a handler, so that `DisposeAsync` called from inside that
        // handler can tell it would be waiting on its own loop. It is cleared again even when the
        // handler throws.
        Volatile.Write(ref _handlerThread, Environment.CurrentManagedThreadId);
        try
        {
            handler();
        }
        finally
        {
            Volatile.Write(ref _handlerThread, 0);
        }
    }

    private void Raise<T>(Action<T>? handler, T argument)
    {
        if (handler is null) return;
        Volatile.Write(ref _handlerThread, Environment.CurrentManagedThreadId);
        try
        {
            handler(argument);
        }
        finally
        {
            Volatile.Write(ref _handlerThread, 0);
        }
    }

    private void Raise(Action<int, int>? handler, int width, int height)
    {
        if (handler is null) return;
        Volatile.Write(ref _handlerThread, Environment.CurrentManagedThreadId);
        try
        {
            handler(width, height);
        }
        finally
        {
            Volatile.Write(ref _handlerThread, 0);
        }
    }

    private VncClient(Stream stream, VncOptions options)
    {
        _stream = stream;
        _reader = new RfbReader(stream);
        _options = options;
        _tileSink = WriteTile;
    }

    /// <summary>The way of signing in the two sides have agreed on: None or VNC authentication.</summary>
    public string SecurityType { get; private set; } = "";

    /// <summary>The protocol version the two sides have agreed on, such as 3.8.</summary>
    public string ProtocolVersion { get; private set; } = "";

    /// The newest minor protocol version this client speaks.
    private const int ClientMinor = 8;

    /// <summary>The name the server gives its desktop.</summary>
    public string DesktopName { get; private set; } = "";

    /// <summary>The width of the server's screen, in pixels.</summary>
    public int Width => _width;

    /// <summary>The height of the server's screen, in pixels.</summary>
    public int Height => _height;

    /// <summary>
    /// The server's screen, kept so that a rectangle that has not changed need not be asked for again and
    /// sent back over the network. Read under <see cref="FramebufferLock"/>.
    /// </summary>
    public int[] Framebuffer => _framebuffer;

    private volatile int[] _framebuffer = [];

    /// <summary>
    /// Held while the screen is read or written, because a resize runs on the receiving loop while the
    /// screen is drawn on another thread entirely.
    /// </summary>
    public object FramebufferLock { get; } = new();

    /// <summary>Raised when a rectangle of the screen has been drawn anew.</summary>
    public event Action<VncRectangle>? Updated;

    /// <summary>Raised when the server's screen has changed size, with its new width and height.</summary>
    public event Action<int, int>? Resized;

    /// <summary>Raised when the server rings its bell.</summary>
    public event Action? Bell;

    /// <summary>Raised with the text the server has put on its clipboard.</summary>
    public event Action<string>? ClipboardReceived;

    /// <summary>Raised when the server sends the mouse pointer it wants drawn.</summary>
    public event Action<VncCursor>? CursorChanged;

    /// <summary>Raised once when the connection has ended, with what ended it, or null when this client closed it.</summary>
    public event Action<Exception?>? Closed;

    /// <summary>
    /// Connects to a computer and signs in over a stream that has already been made with it.
    /// <para>
    /// A server that does not answer the handshake is given up on when <paramref name="cancellationToken"/>
    /// is canceled or after <see cref="VncOptions.HandshakeTimeout"/>; the stream is then disposed.
    /// </para>
    /// </summary>
    public static async Task<VncClient> ConnectAsync(
        Stream stream, VncOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(options);

        var client = new VncClient(stream, options);

        // A server that never answers is only waited for so long.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Reading does not watch a token, and so would sit on the answer of a computer that has stopped
        // answering until the operating system gives up. Ending the stream ends it now.
        var registration = deadline.Token.UnsafeRegister(static state => ((VncClient)state!).DisposeStream(), client);
        try
        {
            await client.HandshakeAsync(deadline, cancellationToken).ConfigureAwait(false);
            // The registration is removed before the last check of the deadline, so a deadline
            // that fires now cannot dispose the stream of a client that is being returned; one
            // that fired earlier is caught by the check and fails the connection.
            registration.Dispose();
            deadline.Token.ThrowIfCancellationRequested();
            return client;
        }
        catch (Exception ex)
        {
            registration.Dispose();
            client.DisposeStream();
            // The caller's cancellation is checked first because it also cancels the linked
            // deadline. Without this order a caller who gave up would be told that the server did
            // not answer.
            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException("Connecting was canceled.", ex, cancellationToken);
            if (deadline.IsCancellationRequested)
                throw new VncException(
                    VncErrorKind.ConnectionClosed,
                    "The server did not answer within " +
                    $"{options.HandshakeTimeout.TotalSeconds:0.#} seconds.",
                    ex);
            throw;
        }
    }

    /// <summary>The encodings this client can decode, by their numbers in the protocol.</summary>
    private const int EncodingRaw = 0;
    private const int EncodingCopyRect = 1;
    private const int EncodingRre = 2;
    private const int EncodingHextile = 5;
    private const int EncodingZrle = 16;
    private const int EncodingCursor = -239;
    private const int EncodingDesktopSize = -223;
    private const int EncodingLastRect = -224;

    /// The longest reason text that is read, and the longest desktop name that is accepted.
    private const int MaximumReasonLength = 4096;
    private const int MaximumNameLength = 65536;

    /// <summary>
    /// Starts the loop that receives the screen. It runs until the connection ends, and can be started
    /// once.
    /// </summary>
    public Task RunAsync(CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
            throw new InvalidOperationException("The receive loop of a VNC client is started once.");

        // Runs on the pool so that the caller's thread is never held by the first read, even when
        // that read never returns.
        return Task.Run(() => ReceiveAsync(cancellationToken), CancellationToken.None);
    }

    private async Task ReceiveAsync(CancellationToken cancellationToken)
    {
        Exception? failure = null;
        try
        {
            using var registration = cancellationToken.UnsafeRegister(static state =>
                ((VncClient)state!).CloseByUs(), this);
            try
            {
                await ReceiveLoopAsync(_closing.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failure recorded by a writer wins over the exception that surfaced here, which
                // is then only the read breaking on the disposed stream. When this client closed
                // the connection itself, the end is reported as null.
                failure = Volatile.Read(ref _failure) ?? (_closedByUs ? null : ex);
            }

            // Shutdown comes before the ZRLE decoder is disposed, so that no writer can still be
            // going and the stream is ended before anyone hears of it.
            Shutdown();
            _zrle?.Dispose();

            // Raised on this thread. `DisposeAsync` does not wait for the loop to end when it is called
            // from a handler on this thread.
            this.Raise(Closed, failure);
        }
        finally
        {
            // Set in a finally block so that `DisposeAsync` is never left waiting, even when a
            // handler of `Closed` throws.
            _runEnded.TrySetResult();
        }

        // The failure is thrown again with its first stack trace kept, so the task `RunAsync`
        // returned faults with it. A close by this client completes the task without an error.
        if (failure is not null)
            ExceptionDispatchInfo.Throw(failure);
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        this.QueueUpdateRequest(false);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await _reader.EnsureAsync(1, cancellationToken).ConfigureAwait(false);
            int type = _reader.TakeByte();
            switch (type)
            {
                case 0:
                    await ReadFramebufferUpdateAsync(cancellationToken).ConfigureAwait(false);
                    break;

                case 1:
                    await _reader.EnsureAsync(5, cancellationToken).ConfigureAwait(false);
                    _reader.Skip(3);
                    int count = _reader.TakeUInt16();
                    // SetColourMapEntries: three bytes of padding, then the first colour and the
                    // count. Each entry is six bytes and is skipped, because this client asks for
                    // true colour. Widening to long keeps 65535 entries, 393210 bytes, from
                    // overflowing.
                    await _reader.SkipAsync(count * (long)6, cancellationToken).ConfigureAwait(false);
                    break;

                case 2:
                    this.Raise(Bell);
                    break;

                case 3:
                    await ReadServerCutTextAsync(cancellationToken).ConfigureAwait(false);
                    break;

                default:
                    throw new VncException(VncErrorKind.Protocol,
                        "The server sent a message this client does not know " +
                        $"(type {type}); the session cannot go on.");
            }
        }
    }

    /// <summary>
    /// Text the server has put on its clipboard, in Latin-1. Text longer than the options allow is
    /// skipped.
    /// </summary>
    private async ValueTask ReadServerCutTextAsync(CancellationToken cancellationToken)
    {
        await _reader.EnsureAsync(7, cancellationToken).ConfigureAwait(false);
        _reader.Skip(3);
        uint length = _reader.TakeUInt32();

        // A negative setting counts as zero, so any text but an empty one is skipped. The length
        // is skipped as it arrives and never allocated, so a server that claims four gigabytes
        // costs no memory.
        if (length > (uint)Math.Max(0, _options.MaximumClipboardLength))
        {
            await _reader.SkipAsync(length, cancellationToken).ConfigureAwait(false);
            return;
        }

        byte[] block = await ReadBlockAsync((int)length, cancellationToken).ConfigureAwait(false);
        this.Raise(ClipboardReceived, Encoding.Latin1.GetString(block, 0, (int)length));
    }

    /// <summary>Reads a stretch of a message of the given length, growing its buffer only as the bytes arrive.</summary>
    private async ValueTask<byte[]> ReadBlockAsync(int length, CancellationToken cancellationToken)
    {
        // Starts at a streaming buffer's worth and doubles from there. Sizing to `length` up front hands a
        // server a memory request of an arbitrary size the moment it has written four bytes.
        var block = new byte[Math.Min(length, MaximumNameLength)];
        int filled = 0;
        while (filled < length)
        {
            if (filled == block.Length)
                Array.Resize(ref block, checked((int)Math.Min(length, block.Length * 2L)));

            int count = block.Length - filled;
            await _reader.ReadExactAsync(block.AsMemory(filled, count), cancellationToken).ConfigureAwait(false);
            filled += count;
        }

        return block;
    }

    #region Things this computer does

    /// <summary>
    /// Points at a spot on the server's screen. <paramref name="buttonMask"/> names the buttons that are
    /// held down at the moment — one per bit, left button 1, middle 2, right 4 — rather than the buttons
    /// that have changed, so that releasing each of three buttons one at a time sends three messages that
    /// each say which ones are still down.
    /// </summary>
    public Task SendPointerAsync(int x, int y, int buttonMask, CancellationToken cancellationToken = default)
    {
        if (_options.ViewOnly)
            return Task.CompletedTask;

        // Clamped onto the screen because the message holds coordinates of 16 bits without a sign.
        // Before the first screen is known, or on a screen of zero width, the point becomes 0,0.
        x = Math.Clamp(x, 0, Math.Max(0, _width - 1));
        y = Math.Clamp(y, 0, Math.Max(0, _height - 1));

        // PointerEvent is six bytes: its type, the button mask, then x and y, big-endian.
        return this.SendAsync([5, (byte)buttonMask, (byte)(x >> 8), (byte)x, (byte)(y >> 8), (byte)y], cancellationToken);
    }

    /// <summary>
    /// Presses or lets go of a key named by its keysym — what character the key would have typed, and
    /// nothing to say how the key is made on a keyboard.
    /// </summary>
    public Task SendKeyAsync(uint keysym, bool down, CancellationToken cancellationToken = default)
    {
        // A keysym of zero names no key and is not sent.
        if (_options.ViewOnly || keysym == 0)
            return Task.CompletedTask;

        // KeyEvent: its type, the down flag, two bytes of padding, then the keysym, big-endian.
        var bytes = new byte[8];
        bytes[0] = 4;
        bytes[1] = (byte)(down ? 1 : 0);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), keysym);
        return this.SendAsync(bytes, cancellationToken);
    }

    /// <summary>Puts text on the server's clipboard, in Latin-1.</summary>
    public Task SendClipboardAsync(string text, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (_options.ViewOnly)
            return Task.CompletedTask;

        // Turns Windows line ends into the single line feed the protocol wants.
        byte[] latin1 = Encoding.Latin1.GetBytes(text.Replace("\r\n", "\n"));
        var message = new byte[8 + latin1.Length];
        message[0] = 6;
        // ClientCutText: its type, three bytes of padding, then the length, big-endian, then the
        // text. Characters that Latin-1 has no byte for become whatever `Encoding.Latin1` replaces
        // them with.
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), (uint)latin1.Length);
        latin1.CopyTo(message, 8);
        return this.SendAsync(message, cancellationToken);
    }

    /// <summary>Asks the server to send its whole screen.</summary>
    public Task RequestFullUpdateAsync(CancellationToken cancellationToken = default)
    {
        return this.SendAsync(this.UpdateRequest(false), cancellationToken);
    }

    /// <summary>A request for parts of the screen to be sent: the whole of it, or only those that have changed.</summary>
    private byte[] UpdateRequest(bool incremental)
    {
        var request = new byte[10];
        request[0] = 3;
        request[1] = (byte)(incremental ? 1 : 0);
        // The rectangle always starts at 0,0 and covers the whole screen as it is known now, so
        // the request after a resize already uses the new size.
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(6), (ushort)_width);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(8), (ushort)_height);
        return request;
    }

    /// <summary>Asks for an update of the screen without waiting for the request to be written.</summary>
    private void QueueUpdateRequest(bool incremental)
    {
        // Not awaited: the receiving loop must not stop reading while a write waits for the lock.
        // A failure is recorded by `SendAsync` itself, so the task is never observed for errors.
        this.SendAsync(this.UpdateRequest(incremental), CancellationToken.None);
    }

    /// <summary>
    /// Writes a message to the server once no other message is being written. A connection lost while
    /// writing ends this client rather than the caller; nothing is written once the client has stopped.
    /// </summary>
    private async Task SendAsync(byte[] message, CancellationToken cancellationToken)
    {
        if (_closing.IsCancellationRequested)
            return;

        try
        {
            if (cancellationToken.CanBeCanceled)
            {
                // Linked so that waiting for the lock ends either when the caller gives up or when
                // this client stops; without the closing token a writer could wait forever on a
                // lock whose holder is blocked on a dead stream.
                using var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _closing.Token);
                await _writeLock.WaitAsync(waiting.Token).ConfigureAwait(false);
            }
            else
            {
                await _writeLock.WaitAsync(_closing.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            await _stream.WriteAsync(message, _closing.Token).ConfigureAwait(false);
            await _stream.FlushAsync(_closing.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A write that fails because this client is already closing is not a failure of the
            // connection. Only the first failure is kept, and the receiving loop reports it from
            // `Closed`.
            if (!_closing.IsCancellationRequested)
            {
                Interlocked.CompareExchange(ref _failure,
                    new VncException(VncErrorKind.ConnectionClosed,
                        "The connection to the server was lost: " + ex.Message, ex),
                    null);
                this.Shutdown();
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Writes a message of the handshake, turning a broken connection into a <see cref="VncException"/>.</summary>
    private async ValueTask WriteAsync(byte[] message, CancellationToken cancellationToken)
    {
        try
        {
            await _stream.WriteAsync(message, cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new VncException(VncErrorKind.ConnectionClosed,
                "The connection to the server was lost: " + ex.Message, ex);
        }
    }

    /// <summary>Closes the connection at this client's own wish, so that its end is not reported as a failure.</summary>
    private void CloseByUs()
    {
        _closedByUs = true;
        this.Shutdown();
    }

    /// <summary>Stops the receiving loop and ends the stream.</summary>
    private void Shutdown()
    {
        try
        {
            // Callbacks registered on the token can throw. Those errors are ignored here, so the
            // stream is still ended.
            _closing.Cancel();
        }
        catch (AggregateException)
        {
        }

        this.DisposeStream();
    }

    /// <summary>Disposes the stream once, whoever asks first.</summary>
    private void DisposeStream()
    {
        // The deadline, a failed write, a close and the end of the loop can all ask for this at
        // once, so only the first one disposes. Errors from disposing are ignored because the
        // stream is being given up anyway.
        if (Interlocked.Exchange(ref _streamDisposed, 1) != 0) return;
        try { _stream.Dispose(); }
        catch (Exception) { }
    }

    public async ValueTask DisposeAsync()
    {
        this.CloseByUs();

        // Waits for the receiving loop to end, unless this is called from one of its own handlers, which
        // would then wait on itself.
        if (Volatile.Read(ref _started) != 0 && Volatile.Read(ref _handlerThread) != Environment.CurrentManagedThreadId)
            await _runEnded.Task.ConfigureAwait(false);
    }

    #endregion

    #region Receiving

    private async ValueTask ReadFramebufferUpdateAsync(CancellationToken cancellationToken)
    {
        // FramebufferUpdate: one byte of padding, then the number of rectangles.
        await _reader.EnsureAsync(3, cancellationToken).ConfigureAwait(false);
        _reader.Skip(1);
        int rectangles = _reader.TakeUInt16();

        for (int i = 0; i < rectangles; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await _reader.EnsureAsync(12, cancellationToken).ConfigureAwait(false);
            int x = _reader.TakeUInt16();
            int y = _reader.TakeUInt16();
            int width = _reader.TakeUInt16();
            int height = _reader.TakeUInt16();
            int encoding = _reader.TakeInt32();

            // LastRect ends the update early, for a server that sent 65535 as its count without
            // knowing the real number.
            if (encoding == EncodingLastRect)
            {
                break;
            }

            if (encoding == EncodingDesktopSize)
            {
                // The new size comes in the rectangle's width and height. This pseudo-rectangle
                // has no pixels after it, so the loop goes on to the next header.
                this.Resize(width, height);
                continue;
            }

            if (encoding == EncodingCursor)
            {
                await this.ReadCursorAsync(x, y, width, height, cancellationToken).ConfigureAwait(false);
                continue;
            }

            if (encoding is not (EncodingRaw or EncodingCopyRect or EncodingRre or EncodingHextile or EncodingZrle))
                throw new VncException(VncErrorKind.Protocol,
                    $"The server sent part of the screen in an encoding this client did not ask for (number {encoding}).");

            // Checked before any pixel is written. Every decoder below relies on the rectangle
            // lying inside `_width` by `_height` and indexes the screen without checking again.
            if (x + width > _width || y + height > _height)
                throw new VncException(VncErrorKind.Protocol,
                    $"The server sent a rectangle that does not fit its screen: {width} x {height} at {x},{y} " +
                    $"on a screen of {_width} x {_height}.");

            switch (encoding)
            {
                case EncodingRaw:
                    await ReadRawAsync(x, y, width, height, cancellationToken).ConfigureAwait(false);
                    break;
                case EncodingCopyRect:
                    await ReadCopyRectAsync(x, y, width, height, cancellationToken).ConfigureAwait(false);
                    break;
                case EncodingRre:
                    await ReadRreAsync(x, y, width, height, cancellationToken).ConfigureAwait(false);
                    break;
                case EncodingHextile:
                    await ReadHextileAsync(x, y, width, height, cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    await ReadZrleAsync(x, y, width, height, cancellationToken).ConfigureAwait(false);
                    break;
            }

            // Only a rectangle that has pixels is reported, since one of zero width or height
            // changes nothing on screen.
            if (width > 0 && height > 0)
                this.Raise(Updated, new VncRectangle(x, y, width, height));
        }

        // Asks for another batch at once — and only for the changes that have happened, unless the whole
        // picture is wanted.
        this.QueueUpdateRequest(!_fullUpdateWanted);
        // Cleared only after the request is queued. A resize inside this update then leads to
        // exactly one full request.
        _fullUpdateWanted = false;
    }

    private async ValueTask ReadRawAsync(int x, int y, int width, int height, CancellationToken cancellationToken)
    {
        if (width == 0)
            return;

        // Reads about 64 KiB at a time and never less than one row. For a width of 1920, that is
        // 7680 bytes a row and 8 rows a batch.
        int rowsAtOnce = Math.Max(1, MaximumNameLength / (width * 4));
        int row = 0;
        while (row < height)
        {
            int rows = Math.Min(rowsAtOnce, height - row);
            await _reader.EnsureAsync(rows * width * 4, cancellationToken).ConfigureAwait(false);

            lock (this.FramebufferLock)
            {
                for (int r = 0; r < rows; r++)
                {
                    var destination = _framebuffer.AsSpan((y + row) * _width + x, width);
                    CopyPixels(_reader.Take(width * 4), destination);
                    row++;
                }
            }
        }
    }

    private async ValueTask ReadCopyRectAsync(int x, int y, int width, int height, CancellationToken cancellationToken)
    {
        await _reader.EnsureAsync(4, cancellationToken).ConfigureAwait(false);
        int sourceX = _reader.TakeUInt16();
        int sourceY = _reader.TakeUInt16();

        // The source is checked against the screen here just as the destination was checked before
        // the call.
        if (sourceX + width > _width || sourceY + height > _height)
            throw new VncException(VncErrorKind.Protocol,
                $"The server asked to copy a part of the screen that is not on it: {width} x {height} " +
                $"from {sourceX},{sourceY} on a screen of {_width} x {_height}.");

        lock (this.FramebufferLock)
        {
            // Taken once under the lock. A resize can only happen on this same loop, so the array
            // stays the one that `_width` describes.
            var pixels = _framebuffer;

            // Row by row, and the bottom row first when the rectangle is moving down the screen, so that
            // what is being copied is not what is being overwritten by the copy itself.
            bool upwards = sourceY < y;
            for (int row = 0; row < height; row++)
            {
                int r = upwards ? height - 1 - row : row;
                pixels.AsSpan((sourceY + r) * _width + sourceX, width)
                      .CopyTo(pixels.AsSpan((y + r) * _width + x, width));
            }
        }
    }

    /// <summary>
    /// RRE: one colour for the whole rectangle, and then the parts of it that are not, as a colour and a
    /// position and a size each.
    /// </summary>
    private async ValueTask ReadRreAsync(int x, int y, int width, int height, CancellationToken cancellationToken)
    {
        await _reader.EnsureAsync(8, cancellationToken).ConfigureAwait(false);
        uint parts = _reader.TakeUInt32();
        // The background is read in the same eight bytes as the count, so the two take a single
        // wait.
        int background = _reader.TakePixel();

        // There is never need of more parts than the rectangle has pixels
        if ((ulong)parts > (ulong)width * (ulong)height)
            throw new VncException(VncErrorKind.Protocol,
                "The server sent screen data that cannot be decoded " +
                $"(RRE with {parts:N0} parts for a rectangle of {width} x {height}).");

        lock (this.FramebufferLock)
            this.Fill(x, y, width, height, background);

        // Read a batch at a time rather than sizing to `parts` up front and handing a server — which has
        // sent eight bytes — every byte it could have asked for
        long remaining = parts;
        while (remaining > 0)
        {
            // At most 4096 parts, or 49152 bytes, are read and held at a time, whatever count the
            // server has claimed.
            int batch = (int)Math.Min(remaining, 4096);
            await _reader.EnsureAsync(batch * 12, cancellationToken).ConfigureAwait(false);

            lock (this.FramebufferLock)
            {
                var buffer = _reader.Take(batch * 12);
                for (int part = 0; part < batch; part++)
                {
                    var b = buffer.Slice(part * 12, 12);

                    // A pixel of four bytes, of which the low three are the colour
                    int pixel = BinaryPrimitives.ReadInt32LittleEndian(b) & 0xFFFFFF;
                    int partX = BinaryPrimitives.ReadUInt16BigEndian(b[4..]);
                    int partY = BinaryPrimitives.ReadUInt16BigEndian(b[6..]);
                    int partWidth = BinaryPrimitives.ReadUInt16BigEndian(b[8..]);
                    int partHeight = BinaryPrimitives.ReadUInt16BigEndian(b[10..]);

                    if (partX + partWidth > width || partY + partHeight > height)
                        throw new VncException(VncErrorKind.Protocol,
                            "The server sent screen data that cannot be decoded " +
                            "(RRE with a part outside its rectangle).");

                    this.Fill(x + partX, y + partY, partWidth, partHeight, pixel);
                }
            }

            remaining -= batch;
        }
    }

    /// <summary>
    /// Hextile: the rectangle cut into tiles of 16 x 16, each sent the best way for it by itself.
    /// </summary>
    private async ValueTask ReadHextileAsync(int x, int y, int width, int height, CancellationToken cancellationToken)
    {
        // The background and foreground carry over from tile to tile when a tile does not set
        // them. They start at zero because the rectangle's first tile may not set them.
        int background = 0, foreground = 0;

        for (int tileY = 0; tileY < height; tileY += 16)
        {
            int tileHeight = Math.Min(16, height - tileY);

            for (int tileX = 0; tileX < width; tileX += 16)
            {
                int tileWidth = Math.Min(16, width - tileX);

                await _reader.EnsureAsync(1, cancellationToken).ConfigureAwait(false);
                int flags = _reader.TakeByte();

                // A raw tile ignores every other flag and leaves the saved colours as they were
                // for the tiles after it.
                if ((flags & 1) != 0)
                {
                    // Raw: the tile itself, pixel by pixel
                    await _reader.EnsureAsync(tileWidth * tileHeight * 4, cancellationToken).ConfigureAwait(false);
                    lock (this.FramebufferLock)
                    {
                        for (int row = 0; row < tileHeight; row++)
                            CopyPixels(_reader.Take(tileWidth * 4), _framebuffer.AsSpan((y + tileY + row) * _width + x + tileX, tileWidth));
                    }
                    continue;
                }

                // A colour of four bytes for each of the background and foreground flags, and one
                // byte for the count, taken in a single wait.
                await _reader.EnsureAsync(
                    ((flags & 2) != 0 ? 4 : 0) + ((flags & 4) != 0 ? 4 : 0) + ((flags & 8) != 0 ? 1 : 0),
                    cancellationToken).ConfigureAwait(false);

                if ((flags & 2) != 0)
                    background = _reader.TakePixel();
                if ((flags & 4) != 0)
                    foreground = _reader.TakePixel();

                int parts = (flags & 8) == 0 ? 0 : _reader.TakeByte();
                bool coloured = (flags & 16) != 0;
                int partSize = coloured ? 6 : 2;

                // At most 255 parts of six bytes, 1530 bytes. A part carries its own colour only
                // when the coloured flag is set.
                await _reader.EnsureAsync(parts * partSize, cancellationToken).ConfigureAwait(false);

                lock (this.FramebufferLock)
                {
                    // The background is painted first, and the parts are drawn over it.
                    this.Fill(x + tileX, y + tileY, tileWidth, tileHeight, background);

                    var buffer = _reader.Take(parts * partSize);
                    for (int part = 0; part < parts; part++)
                    {
                        var b = buffer.Slice(part * partSize, partSize);
                        int colour = foreground;
                        if (coloured)
                        {
                            colour = BinaryPrimitives.ReadInt32LittleEndian(b) & 0xFFFFFF;
                            b = b[4..];
                        }

                        // The position in the first byte, x in its high four bits and y in its low; the
                        // size less one in the second, width in its high four bits and height in its low
                        int partX = b[0] >> 4;
                        int partY = b[0] & 0xF;
                        int partWidth = (b[1] >> 4) + 1;
                        int partHeight = (b[1] & 0xF) + 1;

                        if (partX + partWidth > tileWidth || partY + partHeight > tileHeight)
                            throw new VncException(VncErrorKind.Protocol,
                                "The server sent screen data that cannot be decoded " +
                                "(Hextile with a part outside its tile).");

                        this.Fill(x + tileX + partX, y + tileY + partY, partWidth, partHeight, colour);
                    }
                }
            }
        }
    }

    /// <summary>
    /// ZRLE's decoder, kept from one rectangle to the next because its compressed stream runs on across
    /// them.
    /// </summary>
    private ZrleDecoder? _zrle;

    private async ValueTask ReadZrleAsync(int x, int y, int width, int height, CancellationToken cancellationToken)
    {
        await _reader.EnsureAsync(4, cancellationToken).ConfigureAwait(false);
        uint length = _reader.TakeUInt32();

        // The compressed length is checked against the most a rectangle of this size could need
        // before anything is allocated, so the size given cannot ask for more memory than the
        // pixels justify.
        if ((ulong)length > ZrleDecoder.MaximumCompressedLength(width, height))
            throw new VncException(VncErrorKind.Protocol,
                $"The server sent screen data that cannot be decoded ({length:N0} bytes of compressed data " +
                $"for a rectangle of {width} x {height}).");

        byte[] compressed = await this.ReadBlockAsync((int)length, cancellationToken).ConfigureAwait(false);
        // Made only when the first ZRLE rectangle arrives, and then kept for the rest of the
        // connection.
        _zrle ??= new ZrleDecoder();
        _zrle.Decode(compressed, (int)length, x, y, width, height, _tileSink);
    }

    /// <summary>Hands a finished tile of 64 x 64 pixels or fewer of a ZRLE rectangle to the screen.</summary>
    private void WriteTile(int x, int y, int width, int height, ReadOnlySpan<int> pixels)
    {
        // The lock is taken for each tile and not for the whole rectangle, so a thread drawing the
        // screen waits at most one tile.
        lock (this.FramebufferLock)
        {
            for (int row = 0; row < height; row++)
                pixels.Slice(row * width, width).CopyTo(_framebuffer.AsSpan((y + row) * _width + x, width));
        }
    }

    /// <summary>
    /// The mouse pointer the server wants this computer to draw, read only when something is listening
    /// for it. Its bit-mask is folded into the pixels: a pixel the mask leaves out is transparent.
    /// </summary>
    private async ValueTask ReadCursorAsync(
        int hotspotX, int hotspotY, int width, int height, CancellationToken cancellationToken)
    {
        // A pointer bigger than this is no pointer but a request for memory
        if (width > MaximumCursorSize || height > MaximumCursorSize)
            throw new VncException(VncErrorKind.Protocol,
                $"The server sent a mouse pointer of {width} x {height} pixels; this is not a VNC server that can be trusted.");

        // 32-bit pixels, then a bit-mask whose rows each end on a whole byte
        int maskStride = (width + 7) / 8;
        int pixelBytes = width * height * 4;
        int maskBytes = maskStride * height;

        // Whether anyone is listening is checked at the moment the pointer arrives, so a handler
        // added later sees only the pointers that come after it.
        if (this.CursorChanged is null)
        {
            // Such a pointer is not read at all when nothing is listening for it
            await _reader.SkipAsync(pixelBytes + maskBytes, cancellationToken).ConfigureAwait(false);
            return;
        }

        byte[] block = await this.ReadBlockAsync(pixelBytes + maskBytes, cancellationToken).ConfigureAwait(false);

        // Opaque where the mask has its bit set, transparent elsewhere
        var pixels = new int[width * height];
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                int index = row * width + column;
                // The most significant bit of each mask byte belongs to the leftmost pixel.
                bool shown = (block[pixelBytes + row * maskStride + column / 8] & (0x80 >> (column % 8))) != 0;
                pixels[index] = shown
                    ? unchecked((int)0xFF000000) | (BinaryPrimitives.ReadInt32LittleEndian(block.AsSpan(index * 4)) & 0xFFFFFF)
                    : 0;
            }
        }

        this.Raise(CursorChanged, new VncCursor(width, height, hotspotX, hotspotY, pixels));
    }

    /// <summary>
    /// DesktopSize: the whole screen changed size. The old picture is kept, cut down to the new size and
    /// laid where the old one's top left corner was, rather than starting over to black.
    /// </summary>
    private void Resize(int width, int height)
    {
        if (width == _width && height == _height)
            return;

        // Allocated outside the lock, because a size the options forbid fails here before the
        // screen in use is touched. When it fails, the old screen and its size stay as they were.
        var pixels = this.AllocateFramebuffer(width, height);
        lock (this.FramebufferLock)
        {
            // Only the overlap of the old and new size is copied, starting at the top left. The
            // rest of the new screen stays zero until the full update fills it.
            int copyWidth = Math.Min(width, _width), copyHeight = Math.Min(height, _height);
            for (int row = 0; row < copyHeight; row++)
                _framebuffer.AsSpan(row * _width, copyWidth).CopyTo(pixels.AsSpan(row * width, copyWidth));

            // The array is swapped before the width and height, all under the lock, so that anyone
            // reading under it never sees one of them without the other.
            _framebuffer = pixels;
            _width = width;
            _height = height;
        }

        // Asks for the whole new screen once this update ends: what was kept of the old one does not
        // fill it.
        _fullUpdateWanted = true;
        this.Raise(Resized, width, height);
    }

    private void Fill(int x, int y, int width, int height, int colour)
    {
        // Callers hold `FramebufferLock`, and every rectangle has been checked against the screen
        // before this is called.
        var pixels = _framebuffer;
        for (int row = 0; row < height; row++)
            pixels.AsSpan((y + row) * _width + x, width).Fill(colour);
    }

    /// <summary>Turns pixels of four bytes, little-endian, into colours of their low three bytes.</summary>
    private static void CopyPixels(ReadOnlySpan<byte> source, Span<int> destination)
    {
        if (BitConverter.IsLittleEndian)
        {
            // A reinterpretation with no copy, allowed only where the machine's order matches the
            // little-endian pixels asked for in `InitialSettings`.
            var cast = MemoryMarshal.Cast<byte, int>(source);
            for (int i = 0; i < destination.Length; i++)
                destination[i] = cast[i] & 0xFFFFFF;
            return;
        }

        for (int i = 0; i < destination.Length; i++)
            destination[i] = BinaryPrimitives.ReadInt32LittleEndian(source[(i * 4)..]) & 0xFFFFFF;
    }

    #endregion

    #region The handshake

    private async Task HandshakeAsync(CancellationTokenSource deadline, CancellationToken callerToken)
    {
        var token = deadline.Token;

        // Getting through the network at all is the first thing the deadline covers: a server that was
        // never there answers nothing at all. The deadline does not run while a password is being asked
        // for — watching for an answer is not the same thing as thinking about one.
        ArmDeadline(deadline);

        // The server opens by announcing its protocol version
        await _reader.EnsureAsync(12, token).ConfigureAwait(false);
        int protocolMinor = NegotiateVersion(_reader.Take(12));
        this.ProtocolVersion = "3." + protocolMinor;
        // The version is given back to the server with the minor number in the last digit, so 3, 7
        // or 8 becomes "RFB 003.003", "RFB 003.007" or "RFB 003.008".
        await this.WriteAsync(Encoding.ASCII.GetBytes($"RFB 003.00{protocolMinor}\n"), token).ConfigureAwait(false);

        int security;
        if (protocolMinor == 3)
        {
            // 3.3: nobody picks. The server says which way and there is no more to it than that, and at
            // zero a reason is there to be read
            await _reader.EnsureAsync(4, token).ConfigureAwait(false);
            uint type = _reader.TakeUInt32();
            if (type == 0)
                throw Refused(await this.ReadReasonAsync(token).ConfigureAwait(false));
            if (type is not (SecurityNone or SecurityVncAuthentication))
                throw Unsupported([(int)Math.Min(type, int.MaxValue)]);

            security = (int)type;
        }
        else
        {
            await _reader.EnsureAsync(1, token).ConfigureAwait(false);
            int count = _reader.TakeByte();
            if (count == 0)
                throw Refused(await this.ReadReasonAsync(token).ConfigureAwait(false));

            await _reader.EnsureAsync(count, token).ConfigureAwait(false);
            var offered = _reader.Take(count).ToArray();

            // The first of the server's offers that this client has
            security = Array.Find(offered, type => type is SecurityNone or SecurityVncAuthentication);
            if (security == 0)
                throw Unsupported([.. offered.Select(type => (int)type)]);

            await this.WriteAsync([(byte)security], token).ConfigureAwait(false);
        }

        this.SecurityType = security == SecurityNone ? "None" : "VNC authentication";

        if (security == SecurityVncAuthentication)
        {
            await _reader.EnsureAsync(16, token).ConfigureAwait(false);
            byte[] challenge = _reader.Take(16).ToArray();

            if (_options.Password is null)
                throw new VncException(VncErrorKind.PasswordRequired,
                    "The server asks for a VNC password.");

            // A password takes its owner as long as it takes to type, so the deadline, which is for a
            // server that has stopped, does not run meanwhile.
            deadline.CancelAfter(Timeout.InfiniteTimeSpan);
            string? password = await _options.Password(callerToken).ConfigureAwait(false);
            if (password is null)
                throw new OperationCanceledException("The password prompt was canceled.");
            // Armed again for the full timeout. Waiting on the person typing uses none of it.
            ArmDeadline(deadline);

            await this.WriteAsync(VncDes.Respond(password, challenge), token).ConfigureAwait(false);
        }

        // The server says whether signing in worked; before 3.8 it says nothing after None.
        if (security == SecurityVncAuthentication || protocolMinor == 8)
        {
            await _reader.EnsureAsync(4, token).ConfigureAwait(false);
            uint result = _reader.TakeUInt32();
            if (result != 0)
            {
                // Only 3.8 gives a reason for a failure
                string? reason = protocolMinor == 8
                    ? await this.ReadReasonAsync(token).ConfigureAwait(false)
                    : null;

                throw SignInFailed(security, result, reason);
            }
        }

        // The sharing-flag: whether other clients may stay connected to the screen alongside this one.
        await this.WriteAsync([(byte)(_options.Shared ? 1 : 0)], token).ConfigureAwait(false);

        // The handshake ends with a greeting that says how big the screen is, what its pixels look like
        // and what the desktop is called.
        await _reader.EnsureAsync(24, token).ConfigureAwait(false);
        int width = _reader.TakeUInt16();
        int height = _reader.TakeUInt16();
        // The server's pixel format is skipped, since this client sets its own in
        // `InitialSettings` before any screen data is asked for.
        _reader.Skip(16);

        uint nameLength = _reader.TakeUInt32();
        // Capped before anything is read, so the longest name held is 65536 bytes.
        if (nameLength > MaximumNameLength)
            throw new VncException(VncErrorKind.Protocol,
                $"The server announced a desktop name of {nameLength:N0} bytes; this is not a VNC server that can be trusted.");

        await _reader.EnsureAsync((int)nameLength, token).ConfigureAwait(false);
        this.DesktopName = DecodeText(_reader.Take((int)nameLength));

        // The size is checked against the options here, before anything of the session has
        // started.
        _framebuffer = this.AllocateFramebuffer(width, height);
        _width = width;
        _height = height;

        // This client's pixel format and the encodings it decodes
        await this.WriteAsync(this.InitialSettings(), token).ConfigureAwait(false);
    }

    /// <summary>Arms a deadline for the handshake, unless the setting this client has for it does not want one.</summary>
    private void ArmDeadline(CancellationTokenSource deadline)
    {
        var timeout = _options.HandshakeTimeout;
        // A timeout of zero or less turns the deadline off. So does one too long for
        // `CancelAfter`, which would otherwise throw.
        if (timeout > TimeSpan.Zero && timeout.TotalMilliseconds < int.MaxValue)
            deadline.CancelAfter(timeout);
    }

    /// <summary>
    /// Names the protocol version the two sides have to speak, rejecting what this client does not
    /// understand. A server newer than 3.8 is answered with 3.8, 3.7 with 3.7, and any other version
    /// from 3.3 on with 3.3.
    /// </summary>
    internal static int NegotiateVersion(ReadOnlySpan<byte> announcement)
    {
        // Twelve bytes: "RFB ", three digits, a dot, three digits and a line feed
        bool understood =
            announcement.Length == 12 &&
            announcement.StartsWith("RFB "u8) && announcement[7] == (byte)'.' && announcement[11] == '\n';
        for (int i = 4; understood && i < 11; i++)
            if (i != 7)
                understood = announcement[i] is >= (byte)'0' and <= (byte)'9';
        if (!understood)
        {
            // Shows printable ASCII as itself and every other byte as a dot, so a stray binary
            // answer still reads as one line in the message; trailing dots, such as the one the
            // line feed becomes, are trimmed.
            string said = new([.. announcement.ToArray().Select(b => b is >= 32 and < 127 ? (char)b : '.')]);
            throw new VncException(VncErrorKind.Protocol, $"This is not a VNC server: it answered \"{said.TrimEnd('.')}\" where a VNC server names its protocol version.");
        }

        int major = int.Parse(announcement.Slice(4, 3));
        int minor = int.Parse(announcement.Slice(8, 3));

        if (major < 3 || (major == 3 && minor < 3))
            throw new VncException(VncErrorKind.UnsupportedVersion,
                $"The server speaks version {major}.{minor} of the VNC protocol, and this client needs 3.3 or later.");

        // A major version above 3 speaks as 3.8. Versions from 3.4 to 3.6 are treated as 3.3,
        // because only 3.7 and 3.8 change the handshake.
        if (major > 3 || minor >= ClientMinor)
            return ClientMinor;
        return minor == 7 ? 7 : 3;
    }

    /// <summary>The reason a server gives for refusing, when it gives one at all.</summary>
    private async ValueTask<string?> ReadReasonAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _reader.EnsureAsync(4, cancellationToken).ConfigureAwait(false);
            // A longer reason is cut to 4096 bytes and the rest is left unread, which is harmless
            // because an error is thrown right after.
            int length = (int)Math.Min(_reader.TakeUInt32(), MaximumReasonLength);
            await _reader.EnsureAsync(length, cancellationToken).ConfigureAwait(false);
            string reason = DecodeText(_reader.Take(length));
            return reason.Length == 0 ? null : reason;
        }
        catch (VncException ex) when (ex.Kind == VncErrorKind.ConnectionClosed)
        {
            // A server that refuses may give no reason, and then close without having written one
            return null;
        }
    }

    /// <summary>
    /// Decodes a text as UTF-8 when it is valid as such and as Latin-1 otherwise, which decodes anything;
    /// control characters are turned into spaces and the ends are trimmed.
    /// </summary>
    private static string DecodeText(ReadOnlySpan<byte> bytes)
    {
        string text;
        try
        {
            // Throws on bytes that are not valid UTF-8 rather than putting replacement characters
            // in, so that Latin-1 gets its turn.
            text = new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (ArgumentException)
        {
            text = Encoding.Latin1.GetString(bytes);
        }

        // The length stays the same because only characters are swapped, one for one. Trimming
        // afterwards removes the spaces that control characters at the ends have become.
        return string.Create(text.Length, text, (span, source) =>
        {
            for (int i = 0; i < span.Length; i++)
                span[i] = char.IsControl(source[i]) ? ' ' : source[i];
        }).Trim();
    }

    #endregion

    #region What goes wrong

    private static VncException Refused(string? reason)
    {
        // A server that blocks sign-in attempts after too many failures says so in its reason.
        if (reason?.Contains("too many", StringComparison.OrdinalIgnoreCase) == true)
            return new VncException(VncErrorKind.TooManyAttempts,
                "The server refuses sign-in attempts for now, after too many failed ones. " +
                $"It says: {reason}", reason: reason);

        return new VncException(VncErrorKind.Refused,
            reason is null
                ? "The server refused the connection without giving a reason."
                : $"The server refused the connection: {reason}",
            reason: reason);
    }

    /// <summary>
    /// Why signing in failed: too many attempts, when the result is 2 or the reason says so; a refusal,
    /// when no password was asked for; and otherwise a password the server rejected.
    /// </summary>
    private static VncException SignInFailed(int security, uint result, string? reason)
    {
        string says = reason is null ? "" : " It says: " + reason;

        // A result of 2 means too many attempts whatever the reason says.
        if (result == 2 || reason?.Contains("too many", StringComparison.OrdinalIgnoreCase) == true)
            return new VncException(VncErrorKind.TooManyAttempts,
                "The server refuses sign-in attempts for now, after too many failed ones." + says,
                reason: reason);

        if (security != SecurityVncAuthentication)
            return new VncException(VncErrorKind.Refused,
                reason is null
                    ? "The server refused the connection without giving a reason."
                    : $"The server refused the connection: {reason}",
                reason: reason);

        return new VncException(VncErrorKind.AuthenticationFailed,
            "The server rejected the VNC password." + says, reason: reason);
    }

    private static VncException Unsupported(int[] offered)
    {
        string names = string.Join(", ",
            offered.Select(type => $"{SecurityTypeName(type)} ({type})"));

        return new VncException(VncErrorKind.AuthenticationUnsupported,
            $"The server only offers ways of signing in that this client does not have: {names}. " +
            "It can connect to servers that ask for a VNC password or for none.");
    }

    /// <summary>What a security method is called, for the sentences that say what a server refused with.</summary>
    internal static string SecurityTypeName(int type)
    {
        return type switch
        {
            1 => "None",
            2 => "VNC authentication",
            3 or 4 => "RealVNC",
            5 => "RA2",
            6 => "RA2ne",
            >= 7 and <= 15 => "RealVNC",
            16 => "Tight",
            17 => "Ultra",
            18 => "TLS",
            19 => "VeNCrypt",
            20 => "SASL",
            21 => "MD5 hash",
            22 => "xvp",
            23 => "Secure Tunnel",
            24 => "Integrated SSH",
            >= 30 and <= 35 => "Apple Remote Desktop",
            >= 128 and <= 255 => "RealVNC",
            _ => "unknown",
        };
    }

    /// <summary>Reserves the server's screen, refusing one bigger than the options of this connection allow.</summary>
    private int[] AllocateFramebuffer(int width, int height)
    {
        // Clamped to what the protocol's 16-bit sizes can hold. A setting of zero or less still
        // allows one pixel, which keeps a bad option from refusing every screen.
        int maximumWidth = Math.Clamp(_options.MaximumWidth, 1, 65_535);
        int maximumHeight = Math.Clamp(_options.MaximumHeight, 1, 65_535);
        long pixels = (long)width * height;

        // Checked against `Array.MaxLength` before allocating, so `new int[pixels]` cannot be
        // asked for more elements than an array can hold.
        if (width > maximumWidth || height > maximumHeight || pixels > Array.MaxLength)
            throw new VncException(VncErrorKind.FramebufferTooLarge,
                $"The server's screen is {width} x {height} pixels, more than the " +
                $"{maximumWidth} x {maximumHeight} this client accepts.");

        try
        {
            return new int[pixels];
        }
        catch (OutOfMemoryException ex)
        {
            throw new VncException(VncErrorKind.FramebufferTooLarge,
                $"There is not enough memory for the server's screen of {width} x {height} pixels.", ex);
        }
    }

    #endregion

    #region What this client says

    /// <summary>
    /// The pixel format this client wants and the encodings it knows how to decode, ZRLE first; the
    /// pointer is asked for only when it is drawn on this computer.
    /// </summary>
    private byte[] InitialSettings()
    {
        // ZRLE comes first because a server uses the first encoding it supports. The pointer
        // pseudo-encoding is offered only when the pointer is drawn on this computer; without it
        // the server draws the pointer into the screen itself.
        int[] encodings = _options.LocalCursor
            ? [EncodingZrle, EncodingHextile, EncodingRre, EncodingCopyRect, EncodingRaw, EncodingCursor, EncodingDesktopSize, EncodingLastRect]
            : [EncodingZrle, EncodingHextile, EncodingRre, EncodingCopyRect, EncodingRaw, EncodingDesktopSize, EncodingLastRect];
        var message = new byte[24 + 4 * encodings.Length];

        // SetPixelFormat: 32 bits a pixel, 24 of them colour, little-endian, true colour, eight bits each
        // for red, green and blue
        message[0] = 0;
        message[4] = 32;
        message[5] = 24;
        message[6] = 0;
        message[7] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(8), 255);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(10), 255);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(12), 255);
        // The shifts of red, green and blue are 16, 8 and 0, so a little-endian int read from a
        // pixel is 0x00RRGGBB and the mask of 24 bits in `CopyPixels` gives the colour directly.
        message[14] = 16;
        message[15] = 8;
        message[16] = 0;

        // SetEncodings
        message[20] = 2;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(22), (ushort)encodings.Length);

        for (int i = 0; i < encodings.Length; i++)
            BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(24 + i * 4), encodings[i]);

        return message;
    }
    #endregion
}
