using System.IO.Compression;

namespace Remote.Ssh;

/// <summary>
/// <c>zlib@openssh.com</c>, sending side: one zlib stream for the whole connection, flushed (a sync flush) at the
/// end of every packet so the other side can inflate each packet as it comes.
/// </summary>
internal sealed class PayloadCompressor : IDisposable
{
    private readonly MemoryStream _output = new();
    private readonly ZLibStream _zlib;

    public PayloadCompressor() => _zlib = new ZLibStream(_output, CompressionLevel.Optimal, leaveOpen: true);

    public byte[] Compress(ReadOnlySpan<byte> payload)
    {
        _output.SetLength(0);
        _zlib.Write(payload);
        _zlib.Flush();
        return _output.ToArray();
    }

    public void Dispose() => _zlib.Dispose();
}

/// <summary><c>zlib@openssh.com</c>, receiving side: the one zlib stream the other side keeps, fed a packet at a time.</summary>
internal sealed class PayloadDecompressor : IDisposable
{
    // Holds the current packet; reading past it gives nothing rather than waiting.
    private readonly MemoryStream _input = new();
    private readonly ZLibStream _zlib;
    private readonly byte[] _buffer = new byte[16 * 1024];

    public PayloadDecompressor() => _zlib = new ZLibStream(_input, CompressionMode.Decompress);

    public byte[] Decompress(byte[] packet)
    {
        _input.SetLength(0);
        _input.Write(packet);
        _input.Position = 0;
        using var output = new MemoryStream();
        int read;
        // Every packet ends on a sync flush, so all of its bytes inflate from what was fed.
        while ((read = _zlib.Read(_buffer)) > 0)
        {
            output.Write(_buffer, 0, read);
            if (output.Length > PacketCodec.MaximumPacketLength)
                throw new SshProtocolException("A compressed packet from the server inflates past the largest packet allowed.");
        }
        return output.ToArray();
    }

    public void Dispose() => _zlib.Dispose();
}
