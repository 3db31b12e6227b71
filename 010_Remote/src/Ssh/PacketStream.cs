namespace Remote.Ssh;

/// <summary>Reads exact byte counts off the transport stream.</summary>
/// <remarks>
/// Owns the read buffer because the transport may return any chunk boundary, including the middle
/// of a packet, and because the packets are taken small and in bulk otherwise (one read per byte
/// would cost a system call apiece on a large download).
/// </remarks>
internal sealed class PacketStream
{
    private readonly byte[] _buffer = new byte[64 * 1024];
    private int _start;
    private int _end;

    public PacketStream(Stream stream) => Stream = stream;

    public Stream Stream { get; }

    /// <summary>Octets taken off the transport.</summary>
    public long BytesRead { get; private set; }

    /// <summary>Fills the whole destination or fails with the connection's state.</summary>
    public async ValueTask ReadExactAsync(Memory<byte> destination, CancellationToken cancellationToken)
    {
        while (destination.Length > 0)
        {
            // Buffered bytes are always used up first, so the direct read below never overtakes
            // data already buffered.
            if (_start == _end)
            {
                if (destination.Length >= _buffer.Length)
                {
                    // A full block's worth of payload goes straight in, so a download is not copied twice.
                    int direct = await ReadSomeAsync(destination, cancellationToken).ConfigureAwait(false);
                    destination = destination.Slice(direct);
                    continue;
                }
                // The buffer is empty here, so resetting both ends loses nothing and lets the next
                // read use all 64 KiB.
                _start = 0;
                _end = 0;
                _end = await ReadSomeAsync(_buffer, cancellationToken).ConfigureAwait(false);
            }
            int take = Math.Min(destination.Length, _end - _start);
            _buffer.AsMemory(_start, take).CopyTo(destination);
            _start += take;
            destination = destination.Slice(take);
        }
    }

    private async ValueTask<int> ReadSomeAsync(Memory<byte> destination, CancellationToken cancellationToken)
    {
        int count;
        // Transport failures and a disposed stream both surface as disconnections.
        try { count = await Stream.ReadAsync(destination, cancellationToken).ConfigureAwait(false); }
        catch (IOException e) { throw new SshDisconnectedException("The connection to the server was lost: " + e.Message, null, e); }
        catch (ObjectDisposedException e) { throw new SshDisconnectedException("The connection was closed.", null, e); }
        // End of stream is the shape every clean close takes - DISCONNECT, or just the pipe going away.
        if (count == 0) throw new SshDisconnectedException("The server closed the connection.");
        // This counts bytes taken off the transport, including those still waiting in the buffer.
        BytesRead += count;
        return count;
    }

    /// <summary>Reads one octet - the type byte that starts every message.</summary>
    public async ValueTask<byte> ReadByteAsync(CancellationToken cancellationToken)
    {
        byte[] one = new byte[1];
        await ReadExactAsync(one, cancellationToken).ConfigureAwait(false);
        return one[0];
    }
}
