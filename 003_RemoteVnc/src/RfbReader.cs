/*
 * Wraps a stream in a growable byte buffer that callers fill with EnsureAsync and then read
 * synchronously through Take and the integer readers, which only advance start. Buffered bytes sit
 * between start and end. Every read path advances start, and only FillAsync and SkipAsync move
 * end. ReadExactAsync and SkipAsync use up buffered bytes first and then read the stream directly.
 * All stream reads go through ReadSomeAsync, which turns end of stream and failures other than
 * cancellation into VncException.
 */
using System.Buffers.Binary;

namespace Remote.Vnc;

/// <summary>
/// Buffered big-endian reader with a position-based Span mode, so per-rectangle header parsing doesn't allocate
/// per field and doesn't pay a Stream.ReadAsync coroutine per 4-byte read.
/// </summary>
internal sealed class RfbReader(Stream stream)
{
    private Stream? stream = stream;
    private byte[] buffer = new byte[64 * 1024];
    private int start;
    private int end;

    /// <summary>
    /// Returns without awaiting when count bytes are already buffered. The synchronous Take methods
    /// do not check end, so a prior call must cover their total size.
    /// </summary>
    public ValueTask EnsureAsync(int count, CancellationToken cancellationToken)
    {
        return this.end - this.start >= count ? ValueTask.CompletedTask : this.FillAsync(count, cancellationToken);
    }

    private async ValueTask FillAsync(int count, CancellationToken cancellationToken)
    {
        // Resetting an empty buffer to offset zero lets the space check below pass without
        // copying.
        if (this.start == this.end) this.end = this.start = 0;

        if (this.buffer.Length - this.start < count)
        {
            // Rectangle header + a reasonably sized TRLE/ZRLE tile payload exceeding this is unusual. If so, grow geometrically (and only move buffered data when needed).
            var grown = this.buffer.Length < count ? new byte[Math.Max(count, this.buffer.Length * 2)] : this.buffer;
            this.buffer.AsSpan(this.start, this.end - this.start).CopyTo(grown);
            this.end -= this.start;
            this.start = 0;
            this.buffer = grown;
        }

        while (this.end - this.start < count)
        {
            // A read may bring in more than count bytes, up to the free tail of the buffer. The
            // extra stays buffered for later calls.
            this.end = this.end + await this.ReadSomeAsync(this.buffer.AsMemory(this.end), cancellationToken).ConfigureAwait(false);
        }
    }

    // Valid until the next Take/Ensure{Async}/Read*/Skip{Async} call, all of which reuse the buffer.
    public ReadOnlySpan<byte> Take(int count)
    {
        var view = this.buffer.AsSpan(this.start, count);
        this.start += count;
        return view;
    }

    public void Skip(int count) => this.start += count;

    /// <summary>Zero-allocation read of a single byte from the buffer.</summary>
    public byte TakeByte() => this.buffer[this.start++];

    public int TakeUInt16()
    {
        var value = BinaryPrimitives.ReadUInt16BigEndian(this.buffer.AsSpan(this.start));
        this.start += 2;
        return value;
    }

    public uint TakeUInt32()
    {
        var value = BinaryPrimitives.ReadUInt32BigEndian(this.buffer.AsSpan(this.start));
        this.start += 4;
        return value;
    }

    public int TakeInt32() => (int)this.TakeUInt32();

    // Little-endian per the pixel format this client requests.
    public int TakePixel()
    {
        // The mask keeps the low three bytes, so 0x12AABBCC yields 0xAABBCC.
        var value = BinaryPrimitives.ReadInt32LittleEndian(this.buffer.AsSpan(this.start)) & 0xFFFFFF;
        this.start += 4;
        return value;
    }

    public async ValueTask ReadExactAsync(Memory<byte> destination, CancellationToken cancellationToken)
    {
        var fromBuffer = Math.Min(this.end - this.start, destination.Length);
        this.buffer.AsSpan(this.start, fromBuffer).CopyTo(destination.Span);
        this.start += fromBuffer;
        destination = destination[fromBuffer..];

        while (destination.Length > 0)
        {
            var read = await this.ReadSomeAsync(destination, cancellationToken).ConfigureAwait(false);
            destination = destination[read..];
        }
    }

    public async ValueTask SkipAsync(long count, CancellationToken cancellationToken)
    {
        var fromBuffer = (int)Math.Min(this.end - this.start, count);
        this.start += fromBuffer;
        count -= fromBuffer;

        while (count > 0)
        {
            // The buffered data has already been used up, so the whole buffer serves as scratch
            // space for discarded bytes. Each read takes at most the remaining count.
            this.end = this.start = 0;
            var read = await this.ReadSomeAsync(this.buffer.AsMemory(0, (int)Math.Min(this.buffer.Length, count)), cancellationToken).ConfigureAwait(false);
            count -= read;
        }
    }

    private async ValueTask<int> ReadSomeAsync(Memory<byte> destination, CancellationToken cancellationToken)
    {
        int read;
        try
        {
            read = await this.stream!.ReadAsync(destination, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            throw new VncException(VncErrorKind.ConnectionClosed, "The connection to the server was lost: " + e.Message, e);
        }

        if (read == 0)
            throw new VncException(VncErrorKind.ConnectionClosed, "The server closed the connection.");

        return read;
    }
}
