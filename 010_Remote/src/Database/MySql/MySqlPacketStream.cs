using System.Buffers.Binary;

namespace Remote.Database.MySql;

/// <summary>
/// The packets of a MySQL line: each one a three-byte length and a sequence number before its
/// contents, and contents of 16 MiB or more split over several.
/// </summary>
/// <remarks>
/// What <see cref="ReadAsync"/> gives lies in the stream's own buffer, and holds only until the next read.
/// </remarks>
internal sealed class MySqlPacketStream(Stream stream) : IAsyncDisposable
{
    /// <summary>The longest a single packet's contents are; one this long is continued in the next.</summary>
    private const int Longest = 0xFFFFFF;

    /// <summary>The size the buffer starts at, and goes back to once a larger packet has been read.</summary>
    private const int UsualSize = 65536;

    private byte[] _buffer = new byte[UsualSize];
    private readonly byte[] _header = new byte[4];
    private byte _sequence;
    private string? _lost;
    private Exception? _cause;

    /// <summary>The stream under the packets: a socket, a tunnel or the TLS over either.</summary>
    public Stream Stream { get; private set; } = stream;

    /// <summary>Whether the line is given up.</summary>
    public bool Lost => _lost is not null;

    /// <summary>Puts the stream that TLS runs over in the place of the one under it.</summary>
    public void Replace(Stream encrypted) => Stream = encrypted;

    /// <summary>A command starts the count of packets again.</summary>
    public void StartCommand() => _sequence = 0;

    /// <summary>Gives the line up, with why; every later use says so.</summary>
    public void Fail(string why, Exception cause)
    {
        _lost ??= why;
        _cause ??= cause;
    }

    public void ThrowIfLost()
    {
        if (_lost is not null)
            throw new DatabaseException("The connection to the server is lost (" + _lost.TrimEnd('.') + "); open it again.", null, connectionLost: true, _cause);
    }

    /// <summary>Lets a buffer that was grown for a large packet go.</summary>
    public void Trim()
    {
        if (_buffer.Length > UsualSize) _buffer = new byte[UsualSize];
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> contents, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                int length = Math.Min(contents.Length, Longest);
                BinaryPrimitives.WriteUInt32LittleEndian(_header, (uint)length);
                _header[3] = _sequence++;
                await Stream.WriteAsync(_header, cancellationToken).ConfigureAwait(false);
                await Stream.WriteAsync(contents[..length], cancellationToken).ConfigureAwait(false);
                contents = contents[length..];
                // A packet of the longest length says another follows, even an empty one.
                if (length < Longest) break;
            }
            await Stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or ObjectDisposedException)
        {
            throw new DatabaseException("The connection to the server was lost: " + ex.Message, null, connectionLost: true, ex);
        }
    }

    /// <summary>The contents of the next packet, joined with those it continues in.</summary>
    public async ValueTask<ReadOnlyMemory<byte>> ReadAsync(CancellationToken cancellationToken)
    {
        int total = 0;
        while (true)
        {
            await FillAsync(_header, cancellationToken).ConfigureAwait(false);
            int length = (int)(BinaryPrimitives.ReadUInt32LittleEndian(_header) & 0xFFFFFF);
            _sequence = (byte)(_header[3] + 1);
            if (total + length > _buffer.Length)
            {
                if (total + (long)length > Array.MaxLength) throw MySqlWire.NotTheProtocol("a packet larger than memory holds");
                Array.Resize(ref _buffer, (int)Math.Min(Array.MaxLength, Math.Max(_buffer.Length * 2L, total + (long)length)));
            }
            await FillAsync(_buffer.AsMemory(total, length), cancellationToken).ConfigureAwait(false);
            total += length;
            if (length < Longest) return _buffer.AsMemory(0, total);
        }
    }

    private async ValueTask FillAsync(Memory<byte> into, CancellationToken cancellationToken)
    {
        try
        {
            await Stream.ReadExactlyAsync(into, cancellationToken).ConfigureAwait(false);
        }
        catch (EndOfStreamException ex)
        {
            throw new DatabaseException("The server closed the connection.", null, connectionLost: true, ex);
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or ObjectDisposedException)
        {
            throw new DatabaseException("The connection to the server was lost: " + ex.Message, null, connectionLost: true, ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await Stream.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or ObjectDisposedException)
        {
        }
    }
}
