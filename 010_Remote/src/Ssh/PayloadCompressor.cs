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
    private readonly Feed _input = new();
    private readonly ZLibStream _zlib;
    private readonly byte[] _buffer = new byte[16 * 1024];

    public PayloadDecompressor() => _zlib = new ZLibStream(_input, CompressionMode.Decompress);

    public byte[] Decompress(byte[] packet)
    {
        _input.Set(packet);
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

    /// <summary>The bytes of the current packet; reading past them gives nothing rather than waiting.</summary>
    private sealed class Feed : Stream
    {
        private byte[] _data = [];
        private int _at;

        public void Set(byte[] data) => (_data, _at) = (data, 0);

        public override int Read(byte[] buffer, int offset, int count)
        {
            int take = Math.Min(count, _data.Length - _at);
            Array.Copy(_data, _at, buffer, offset, take);
            _at += take;
            return take;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
