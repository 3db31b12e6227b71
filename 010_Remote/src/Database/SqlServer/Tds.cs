using System.Buffers.Binary;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Remote.Database.SqlServer;

/// <summary>
/// A stream that carries the TLS handshake inside TDS packets: while the wrapping is on, every record written goes out
/// as <see cref="TdsTransport.PreLogin"/> packets, and the packet headers are taken off what is read. After
/// <see cref="HandshakeDone"/> it passes bytes straight through to the stream under it.
/// </summary>
internal sealed class TdsHandshakeStream : Stream
{
    /// <summary>The stream under the packets.</summary>
    private Stream _inner;

    /// <summary>The packet header on the way in, while the wrapping is on.</summary>
    private readonly byte[] _header;

    /// <summary>The payload of the packet in <see cref="_header"/> not yet given away.</summary>
    private int _left;

    /// <summary>Wrapping on: every record is a packet's content. Off: this is the stream and nothing else.</summary>
    private bool _wrapping;

    /// <summary>A stream speaking records as the TDS packets they travel inside, until <see cref="HandshakeDone"/>.</summary>
    public TdsHandshakeStream(Stream inner)
    {
        _inner = inner;
        _header = new byte[TdsTransport.HeaderLength];
        _wrapping = true;
    }

    /// <summary>Turns the wrapping off: from here on this passes bytes straight through.</summary>
    public void HandshakeDone() => _wrapping = false;

    public override bool CanRead => true;

    public override bool CanWrite => true;

    public override bool CanSeek => false;

    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    // .NET Framework's Stream has no span or memory members to override: there these are the class's own.
#if NETFRAMEWORK
    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
#else
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
#endif
    {
        if (!_wrapping)
        {
            return await _inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        }

        // The server's answer comes wrapped in packets whose headers are taken off here.
        while (_left == 0)
        {
            await _inner.ReadExactlyAsync(_header, cancellationToken).ConfigureAwait(false);
            // The handshake packets have the same header layout: the big-endian length at offset 2
            // includes the header.
            _left = BinaryPrimitives.ReadUInt16BigEndian(_header.AsSpan(2)) - TdsTransport.HeaderLength;
            if (_left < 0)
            {
                throw new IOException("The server's answer to the TLS handshake is not in TDS packets.");
            }
        }

        // The read is capped at what remains of this packet, so the next packet's header is never
        // handed to TLS as record data.
        var read = await _inner.ReadAsync(buffer[..Math.Min(buffer.Length, _left)], cancellationToken).ConfigureAwait(false);
        _left -= read;
        return read;
    }

#if NETFRAMEWORK
    public async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
#else
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
#endif
    {
        if (!_wrapping)
        {
            await _inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            return;
        }

        // One packet per piece of at most the default packet's payload, numbered from 1 up; the last one is marked
        // as the end of the message.
        var packet = new byte[TdsTransport.HeaderLength + Math.Min(buffer.Length, TdsTransport.DefaultPacketSize - TdsTransport.HeaderLength)];
        var number = (byte)1;
        do
        {
            var take = Math.Min(buffer.Length, packet.Length - TdsTransport.HeaderLength);

            // Only the piece that empties the buffer carries end of message; an empty write still
            // sends one header-only packet.
            TdsTransport.WriteHeader(packet, TdsTransport.PreLogin, buffer.Length == take ? TdsTransport.EndOfMessage : (byte)0, TdsTransport.HeaderLength + take, number++);
            buffer[..take].CopyTo(packet.AsMemory(TdsTransport.HeaderLength));
            await _inner.WriteAsync(packet.AsMemory(0, TdsTransport.HeaderLength + take), cancellationToken).ConfigureAwait(false);
            buffer = buffer[take..];
        }
        while (buffer.Length > 0);
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    // The synchronous methods are the asynchronous ones with the waiting turned into a wait.
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override void Flush() => _inner.Flush();

    public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _inner.Dispose();
        }

        base.Dispose(disposing);
    }

    // .NET Framework's Stream has no DisposeAsync to pass on to; Dispose does it all there.
#if !NETFRAMEWORK
    public override async ValueTask DisposeAsync()
    {
        await _inner.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }
#endif
}

/// <summary>
/// The TDS packet layer of a connection: sends a message as packets, the last one marked
/// <see cref="EndOfMessage"/>, one message at a time, and reads the server's answers back packet by packet.
/// </summary>
internal sealed class TdsTransport : IAsyncDisposable
{
    public const int HeaderLength = 8, DefaultPacketSize = 4096;

    public const byte SqlBatch = 0x01, Response = 0x04, Attention = 0x06, Login = 0x10, PreLogin = 0x12, EndOfMessage = 0x01;

    /// <summary>The least a buffer for a value spanning packets grows to, though never beyond the value's length.</summary>
    private const int Unproven = 65536;

    /// <summary>One send at a time, so the packets of two messages never mix.</summary>
    private readonly SemaphoreSlim _sending = new(1, 1);

    /// <summary>The header of the packet being read.</summary>
    private readonly byte[] _header = new byte[HeaderLength];

    /// <summary>The raw stream, or the stream TLS speaks over, which is what changes mid-life.</summary>
    private Stream _stream;

    /// <summary>The payload of the packet read by the last of <see cref="NextPacketAsync"/>, read from at <see cref="_at"/>.</summary>
    private byte[] _packet;

    /// <summary>What a value reaching across two packets is joined in.</summary>
    private byte[] _joined;

    /// <summary>The packet being sent; replaced when <see cref="PacketSize"/> changes.</summary>
    private byte[] _out;

    private int _at, _end;

    /// <summary>The packet in <see cref="_packet"/> is the last of its message.</summary>
    private bool _last;

    /// <summary>The next packet read is the first of a message.</summary>
    private bool _opening;

    private int _packetSize;

    /// <summary>Gone wrong at the byte level: the connection is closed and not used again.</summary>
    private volatile bool _broken;

    /// <summary>A transport over <paramref name="stream"/>.</summary>
    public TdsTransport(Stream stream)
    {
        _stream = stream;
        _packet = new byte[DefaultPacketSize];
        _joined = new byte[256];
        _out = new byte[DefaultPacketSize];
        _last = true;
        _opening = true;
        _packetSize = DefaultPacketSize;
    }

    /// <summary>The connection is closed and must not be used again.</summary>
    public bool Broken => _broken;

    /// <summary>The size of the packets messages are sent in, kept between 512 and 32767.</summary>
    public int PacketSize
    {
        get => _packetSize;
        // The upper bound keeps every packet length within the 16-bit field of the header.
        set => _packetSize = Math.Clamp(value, 512, 0x7FFF);
    }

    /// <summary>The stream the packets travel over.</summary>
    public Stream Stream => _stream;

    /// <summary>Speaks what arrives and is sent from here on over <paramref name="secured"/> instead of the raw stream.</summary>
    public void Use(Stream secured) => _stream = secured;

    /// <summary>
    /// Makes <paramref name="to"/> the 8-byte packet header: the type, the status, the big-endian length of the whole
    /// packet and the packet number.
    /// </summary>
    public static void WriteHeader(Span<byte> to, byte type, byte status, int length, byte packetId)
    {
        to[0] = type;
        to[1] = status;
        // The length includes the eight header bytes and is written big-endian, unlike the
        // little-endian values in the payload.
        BinaryPrimitives.WriteUInt16BigEndian(to[2..], (ushort)length);
        to[4] = 0;
        to[5] = 0;
        to[6] = packetId;
        to[7] = 0;
    }

    /// <summary>
    /// Sends <paramref name="payload"/> as one message: as packets of up to <see cref="PacketSize"/>, the last one marked
    /// <see cref="EndOfMessage"/>. Serialised, so one message's packets all go out before the next message's.
    /// Nothing is sent when <paramref name="still"/> says, once it is this send's turn, that it is no longer wanted.
    /// </summary>
    public async Task SendAsync(byte type, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken, Func<bool>? still = null)
    {
        ThrowIfBroken();
        await _sending.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // This is checked after the lock is taken, so a request that has meanwhile become
            // unwanted sends nothing.
            if (still is not null && !still())
            {
                return;
            }

            ThrowIfBroken();

            // _out is reallocated only here, under the lock, so a change to PacketSize takes
            // effect from the next message.
            if (_out.Length != _packetSize)
            {
                _out = new byte[_packetSize];
            }

            // The packet number is a byte, so after 255 it wraps to 0.
            var number = (byte)1;
            var most = _out.Length - HeaderLength;

            do
            {
                var take = Math.Min(payload.Length, most);

                // An empty payload still goes out as a single header-only packet marked end of
                // message.
                WriteHeader(_out, type, take == payload.Length ? EndOfMessage : (byte)0, HeaderLength + take, number++);
                payload[..take].CopyTo(_out.AsMemory(HeaderLength));
                await _stream.WriteAsync(_out.AsMemory(0, HeaderLength + take), cancellationToken).ConfigureAwait(false);

                payload = payload[take..];
            }
            while (payload.Length > 0);

            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsLineError(exception))
        {
            // Once packets may have gone out partly, the stream cannot be resynchronised, so the
            // connection is closed.
            throw Fail($"The connection to the server was lost: {exception.Message}", exception);
        }
        catch (OperationCanceledException)
        {
            // A cancelled write may leave a packet half sent, so the connection is closed rather
            // than reused.
            Close();
            throw;
        }
        finally
        {
            _sending.Release();
        }
    }

    /// <summary>
    /// Announces that the next packet read is the first of a message rather than the rest of the one just read. Must be
    /// called between two messages.
    /// </summary>
    public void BeginMessage() => _opening = true;

    /// <summary>The whole of the next message, its packets' payloads joined.</summary>
    public async ValueTask<byte[]> ReadMessageAsync(CancellationToken cancellationToken)
    {
        BeginMessage();
        var message = new MemoryStream();

        do
        {
            await NextPacketAsync(cancellationToken).ConfigureAwait(false);
            message.Write(_packet, 0, _end);
            // Marks the payload as used, so a later byte read does not hand out these bytes again.
            _at = _end;

            // Bounds memory while reading the answers exchanged before login, when the peer is not
            // yet known to be SQL Server.
            if (message.Length > 1024 * 1024)
            {
                // Far more than any answer to the first messages of a connection is.
                throw Fail("This is not an SQL Server: its first answer does not end.");
            }
        }
        while (!_last);

        return message.ToArray();
    }

    /// <summary>
    /// Reads the current message to its end without using its content, so the next read starts at the header of the
    /// next message.
    /// </summary>
    public async ValueTask FinishMessageAsync(CancellationToken cancellationToken)
    {
        // Whatever is still unread in the current packet is dropped first.
        _at = _end;

        while (!_last)
        {
            await NextPacketAsync(cancellationToken).ConfigureAwait(false);
            _at = _end;
        }
    }

    public ValueTask<byte> ReadByteAsync(CancellationToken cancellationToken)
    {
        if (_at >= _end)
        {
            return ReadByteFromNextPacketAsync(cancellationToken);
        }

        // When the byte is already buffered, it is returned without an await.
        return new ValueTask<byte>(_packet[_at++]);
    }

    /// <summary>
    /// <paramref name="count"/> bytes, as one run of the current packet where they fit in it; otherwise gathered across
    /// packets in one buffer reused between reads, so the result is only good until the next read.
    /// </summary>
    public ValueTask<ReadOnlyMemory<byte>> ReadAsync(int count, CancellationToken cancellationToken)
    {
        if (count < 0)
        {
            throw new InvalidDataException("a length below nothing");
        }

        if (_end - _at >= count)
        {
            // The run points into _packet, which the next packet read can overwrite.
            var run = new ReadOnlyMemory<byte>(_packet, _at, count);
            _at += count;

            return ValueTask.FromResult(run);
        }

        return ReadJoinedAsync(count, cancellationToken);
    }

    /// <summary>Exactly <paramref name="to"/>'s length of the stream's bytes, across packets as often as there are.</summary>
    public async ValueTask ReadExactAsync(Memory<byte> to, CancellationToken cancellationToken)
    {
        while (to.Length > 0)
        {
            if (_at == _end)
            {
                await NextPacketAsync(cancellationToken).ConfigureAwait(false);
            }

            var next = Math.Min(to.Length, _end - _at);
            _packet.AsMemory(_at, next).CopyTo(to);
            _at += next;
            to = to[next..];
        }
    }

    /// <summary>Skips <paramref name="count"/> bytes, a packet's payload at a time.</summary>
    public async ValueTask SkipAsync(long count, CancellationToken cancellationToken)
    {
        if (count < 0)
        {
            throw new InvalidDataException("a length below nothing");
        }

        while (count > 0)
        {
            if (_at == _end)
            {
                await NextPacketAsync(cancellationToken).ConfigureAwait(false);
            }

            // The cast cannot overflow, because the result is never larger than the int _end -
            // _at.
            var next = (int)Math.Min(count, _end - _at);
            _at += next;
            count -= next;
        }
    }

    public async ValueTask<ushort> ReadUInt16Async(CancellationToken cancellationToken)
    {
        var run = await ReadAsync(2, cancellationToken).ConfigureAwait(false);

        return BinaryPrimitives.ReadUInt16LittleEndian(run.Span);
    }

    public async ValueTask<int> ReadInt32Async(CancellationToken cancellationToken)
    {
        var run = await ReadAsync(4, cancellationToken).ConfigureAwait(false);

        return BinaryPrimitives.ReadInt32LittleEndian(run.Span);
    }

    public async ValueTask<uint> ReadUInt32Async(CancellationToken cancellationToken)
    {
        var run = await ReadAsync(4, cancellationToken).ConfigureAwait(false);

        return BinaryPrimitives.ReadUInt32LittleEndian(run.Span);
    }

    public async ValueTask<ulong> ReadUInt64Async(CancellationToken cancellationToken)
    {
        var run = await ReadAsync(8, cancellationToken).ConfigureAwait(false);

        return BinaryPrimitives.ReadUInt64LittleEndian(run.Span);
    }

    private async ValueTask NextPacketAsync(CancellationToken cancellationToken)
    {
        ThrowIfBroken();

        // Once the end-of-message packet is used up, reading on is an error unless BeginMessage
        // has marked that a new message starts.
        if (_last && !_opening)
        {
            // The message's last packet has been read, and more of it is asked for.
            throw Fail("The server's answer ends in the middle of what it was saying.");
        }

        try
        {
            await _stream.ReadExactlyAsync(_header, cancellationToken).ConfigureAwait(false);

            // The packet's own length, a big-endian word at offset 2, counts its header too.
            var length = BinaryPrimitives.ReadUInt16BigEndian(_header.AsSpan(2)) - HeaderLength;

            // Every packet from the server must be a response packet whose length covers at least
            // its own header. Anything else closes the connection.
            if (_header[0] != Response || length < 0)
            {
                throw Fail("What the server sent is not TDS, the protocol of SQL Server.");
            }

            // The buffer only grows, so a buffer enlarged by one large packet is kept for later
            // ones.
            if (_packet.Length < length)
            {
                _packet = new byte[length];
            }

            await _stream.ReadExactlyAsync(_packet.AsMemory(0, length), cancellationToken).ConfigureAwait(false);

            _at = 0;
            _end = length;
            _last = (_header[1] & EndOfMessage) != 0;
            // Clearing _opening here is what makes a read past this message's last packet fail
            // above.
            _opening = false;
        }
        catch (Exception exception) when (IsLineError(exception))
        {
            // An end of stream while a header or payload is being read means the server hung up.
            throw Fail(exception is EndOfStreamException ? "The server closed the connection." : $"The connection to the server was lost: {exception.Message}", exception);
        }
        catch (OperationCanceledException)
        {
            // A cancelled read leaves the position inside a packet unknown, so the connection
            // cannot be read from again.
            Close();
            throw;
        }
    }

    /// <summary>Closes the line at the byte level and says such a connection must not be used again.</summary>
    public DatabaseException Fail(string message, Exception? inner = null)
    {
        Close();

        return new DatabaseException(message, null, true, inner);
    }

    /// <summary>Refuses to use a closed connection.</summary>
    public void ThrowIfBroken()
    {
        if (_broken)
        {
            throw new DatabaseException("The connection to the server is closed.", null, true, null);
        }
    }

    /// <summary>
    /// Stream and socket failures, plus use of a stream that is already disposed or closed, count
    /// as the connection going down.
    /// </summary>
    private static bool IsLineError(Exception ex) => ex is IOException or SocketException or ObjectDisposedException or NotSupportedException or InvalidOperationException;

    private void Close()
    {
        _broken = true;

        try
        {
            // Errors from disposing a stream that is already failing are dropped, since the
            // connection is being marked broken either way.
            _stream.Dispose();
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        Close();

        return ValueTask.CompletedTask;
    }

    /// <summary>The byte of <see cref="ReadByteAsync"/> once the current packet is used up.</summary>
    private async ValueTask<byte> ReadByteFromNextPacketAsync(CancellationToken token)
    {
        while (_at == _end)
        {
            await NextPacketAsync(token).ConfigureAwait(false);
        }

        return _packet[_at++];
    }

    /// <summary>The value which does not fit one packet's payload, joined while it is arriving.</summary>
    private async ValueTask<ReadOnlyMemory<byte>> ReadJoinedAsync(int count, CancellationToken token)
    {
        var got = 0;

        while (got < count)
        {
            if (_at == _end)
            {
                await NextPacketAsync(token).ConfigureAwait(false);
            }

            var next = Math.Min(count - got, _end - _at);

            if (_joined.Length < got + next)
            {
                // Doubled, at least to Unproven, and never beyond the count actually wanted.
                Array.Resize(ref _joined, (int)Math.Min(count, Math.Max(_joined.Length * 2L, Math.Max(got + next, Unproven))));
            }

            Buffer.BlockCopy(_packet, _at, _joined, got, next);
            _at += next;
            got += next;
        }

        // The result points into _joined, which the next joined read overwrites.
        return new ReadOnlyMemory<byte>(_joined, 0, count);
    }
}

/// <summary>
/// Decodes the fixed layouts SQL Server sends its date, time, money, decimal, GUID and float values in.
/// </summary>
internal static class TdsValues
{
    private static readonly long Year1900 = new DateTime(1900, 1, 1).Ticks;
    private static readonly decimal TenThousandth = 0.0001m;

    /// <summary>Ticks per stored unit of a time, by its number of decimals.</summary>
    private static readonly long[] TicksPerUnit = [10_000_000, 1_000_000, 100_000, 10_000, 1_000, 100, 10, 1];

    /// <summary>Days since 1900-01-01 then three-hundredths of a second since midnight, both little-endian whole numbers.</summary>
    public static DateTime DateTime8(ReadOnlySpan<byte> value)
    {
        Exactly(value, 8);

        // Three-hundredths of a second turned into milliseconds, as (value * 10 + 1) / 3.
        var days = BinaryPrimitives.ReadInt32LittleEndian(value);
        // Rounds three-hundredths to the nearest millisecond: 1 unit gives 11 / 3 = 3 ms, 2 units
        // give 21 / 3 = 7 ms, and 300 units give 3001 / 3 = 1000 ms.
        var milliseconds = (BinaryPrimitives.ReadUInt32LittleEndian(value[4..]) * 10L + 1) / 3;

        // The day count is signed, so negative values give dates before 1900-01-01.
        return new DateTime(Year1900 + days * TimeSpan.TicksPerDay + milliseconds * TimeSpan.TicksPerMillisecond, DateTimeKind.Unspecified);
    }

    /// <summary>A smalldatetime's two words: days since 1900-01-01 and minutes since midnight.</summary>
    public static DateTime DateTime4(ReadOnlySpan<byte> value)
    {
        Exactly(value, 4);

        var days = BinaryPrimitives.ReadUInt16LittleEndian(value);
        var minutes = BinaryPrimitives.ReadUInt16LittleEndian(value[2..]);

        return new DateTime(Year1900 + days * TimeSpan.TicksPerDay + minutes * TimeSpan.TicksPerMinute, DateTimeKind.Unspecified);
    }

    /// <summary>A date's stored day number, since 0001-01-01.</summary>
    public static DateOnly Date(ReadOnlySpan<byte> value)
    {
        Exactly(value, 3);

        // The three bytes are a little-endian day count that DateOnly takes directly as its day
        // number.
        return DateOnly.FromDayNumber(value[0] | (value[1] << 8) | (value[2] << 16));
    }

    /// <summary>The number of bytes a time of the given number of decimals is stored in.</summary>
    public static int TimeLength(int scale) => scale switch
    {
        <= 2 => 3,
        <= 4 => 4,
        _ => 5
    };

    /// <summary>A time's stored units since midnight, at the number of decimals it was declared with.</summary>
    public static TimeSpan Time(ReadOnlySpan<byte> value, int scale)
    {
        // The scale indexes TicksPerUnit, which has entries for 0 to 7 only.
        if (scale is < 0 or > 7)
        {
            throw new InvalidDataException($"a time with {scale} decimals");
        }

        Exactly(value, TimeLength(scale));

        var ticks = 0L;

        // The bytes form a little-endian whole number, so they are folded in from the last byte to
        // the first.
        for (var i = value.Length - 1; i >= 0; i--)
        {
            ticks = (ticks << 8) | value[i];
        }

        // At scale 3 a unit is 10,000 ticks, one millisecond. At scale 7 a unit is one tick.
        return new TimeSpan(ticks * TicksPerUnit[scale]);
    }

    /// <summary>A datetime2: its time of day, then the number of days since 0001-01-01.</summary>
    public static DateTime DateTime2(ReadOnlySpan<byte> value, int scale)
    {
        var length = TimeLength(scale);
        Exactly(value, length + 3);

        // The time bytes come first and the three date bytes after them, the reverse of the order
        // they are added in.
        return new DateTime(Date(value[length..]).DayNumber * TimeSpan.TicksPerDay + Time(value[..length], scale).Ticks, DateTimeKind.Unspecified);
    }

    /// <summary>A datetimeoffset: a datetime2 in UTC, then the minutes it is ahead of UTC by.</summary>
    public static DateTimeOffset DateTimeWithOffset(ReadOnlySpan<byte> value, int scale)
    {
        var length = TimeLength(scale);
        Exactly(value, length + 5);

        var offset = TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(value[(length + 3)..]));

        // The stored date and time are in UTC. Adding the offset gives the local clock reading
        // that DateTimeOffset expects: 10:00 UTC with +60 minutes becomes 11:00+01:00.
        return new DateTimeOffset(DateTime2(value[..(length + 3)], scale).Ticks + offset.Ticks, offset);
    }

    /// <summary>A money: ten-thousandths of a unit in four bytes, or eight, high word first.</summary>
    public static decimal Money(ReadOnlySpan<byte> value)
    {
        if (value.Length == 4)
        {
            // Four bytes hold a smallmoney; 12345 stored becomes 1.2345.
            return BinaryPrimitives.ReadInt32LittleEndian(value) * TenThousandth;
        }

        Exactly(value, 8);

        // The first four bytes are the signed high half and the next four the unsigned low half.
        // For example, high 1 and low 0 is 4294967296 ten-thousandths, which is 429496.7296.
        return (((long)BinaryPrimitives.ReadInt32LittleEndian(value) << 32) | BinaryPrimitives.ReadUInt32LittleEndian(value[4..])) * TenThousandth;
    }

    /// <summary>
    /// A decimal or numeric: a sign byte (zero is negative), then the unscaled digits as a little-endian number. A
    /// <c>decimal</c> where it holds the value exactly, otherwise the value's invariant text.
    /// </summary>
    public static object? Number(ReadOnlySpan<byte> value, int scale)
    {
        if (value.Length is not (5 or 9 or 13 or 17) || scale is < 0 or > 38)
        {
            throw new InvalidDataException($"a decimal of {value.Length} bytes with {scale} decimals");
        }

        var negative = value[0] == 0;
        var digits = value[1..];

        // Sixteen bytes of digits fit a decimal only when the top four bytes are zero. Shorter
        // values always fit in 96 bits.
        if (scale <= 28 && (digits.Length <= 12 || BinaryPrimitives.ReadUInt32LittleEndian(digits[12..]) == 0))
        {
            // At most 28 decimals and at most 96 bits of magnitude, so `decimal` is that number exactly.
            Span<byte> bits = stackalloc byte[12];
            // Shorter digit runs leave the upper bytes of the stackalloc buffer at zero, so the
            // decimal's high words read as zero.
            digits[..Math.Min(12, digits.Length)].CopyTo(bits);

            return new decimal(BinaryPrimitives.ReadInt32LittleEndian(bits), BinaryPrimitives.ReadInt32LittleEndian(bits[4..]), BinaryPrimitives.ReadInt32LittleEndian(bits[8..]), negative, (byte)scale);
        }

#if NETFRAMEWORK
        var text = BigInteger.Create(digits, isUnsigned: true, isBigEndian: false).ToString(CultureInfo.InvariantCulture);
#else
        var text = new BigInteger(digits, isUnsigned: true, isBigEndian: false).ToString(CultureInfo.InvariantCulture);
#endif

        if (scale > 0)
        {
            // Pads so there is at least one digit before the point: digits 5 at scale 3 become
            // "0005", then "0.005".
            text = text.PadLeft(scale + 1, '0');
            text = text[..^scale] + "." + text[^scale..];
        }

        // A value that is all zeros gets no minus sign even when the sign byte says negative, so
        // "-0.00" is never produced.
        return negative && text.AsSpan().IndexOfAnyExcept('0', '.') >= 0 ? "-" + text : text;
    }

    /// <summary>A GUID's bytes, in the .NET layout this type is built of.</summary>
    public static Guid Uuid(ReadOnlySpan<byte> value)
    {
        Exactly(value, 16);

        // Guid's span constructor reads the first three fields little-endian, which matches the
        // byte order these values arrive in.
        return new Guid(value.ToArray());
    }

    /// <summary>A 32-bit float's four bytes, as the double its own shortest form reads back as.</summary>
    public static double Real(ReadOnlySpan<byte> value)
    {
        Exactly(value, 4);

        var single = BinaryPrimitives.ReadSingleLittleEndian(value);

        // NaN and the infinities are returned as they are.
        if (!float.IsFinite(single))
        {
            return single;
        }

        // Going through the shortest round-trip text gives the double the float prints as: 0.1f
        // becomes 0.1, not 0.100000001490116.
        return double.Parse(single.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>Refuses a value whose length is not the one its type has.</summary>
    public static void Exactly(ReadOnlySpan<byte> value, int length)
    {
        if (value.Length != length)
        {
            throw new InvalidDataException($"a value of {value.Length} bytes where its type has {length}");
        }
    }
}
