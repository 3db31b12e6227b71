using System.IO.Compression;

namespace Remote.Vnc;

/// <summary>
/// ZRLE: rectangles cut into tiles of 64 x 64, each raw, one colour, a packed palette or run lengths,
/// all in one zlib stream that runs on from one rectangle to the next for the whole connection.
/// Pixels are CPIXELs of three bytes, as the 32-bit, depth-24 format this client asks for gives them.
/// </summary>
internal sealed class ZrleDecoder : IDisposable
{
    private const int TileSize = 64;

    /// <summary>Gets a finished tile: where it lies on the screen and its pixels, row after row.</summary>
    public delegate void TileSink(int x, int y, int width, int height, ReadOnlySpan<int> pixels);

    private readonly FedStream _input = new();
    private readonly BufferedStream _inflated;
    private readonly int[] _tile = new int[TileSize * TileSize];
    private readonly int[] _palette = new int[128];

    public ZrleDecoder()
    {
        _inflated = new BufferedStream(new ZLibStream(_input, CompressionMode.Decompress), 16 * 1024);
    }

    /// <summary>
    /// The most compressed data a rectangle can need: every tile raw behind its subencoding byte, stored
    /// without compression in deflate blocks, with room for the stream's header and its flushes.
    /// </summary>
    public static ulong MaximumCompressedLength(int width, int height)
    {
        ulong tiles = (ulong)((width + TileSize - 1) / TileSize) * (ulong)((height + TileSize - 1) / TileSize);
        ulong raw = 3UL * (ulong)width * (ulong)height + tiles;
        return raw + (raw / 65535 + 1) * 5 + 1024;
    }

    public void Decode(byte[] compressed, int length, int x, int y, int width, int height, TileSink sink)
    {
        _input.Feed(compressed, length);
        for (int tileY = 0; tileY < height; tileY += TileSize)
        {
            for (int tileX = 0; tileX < width; tileX += TileSize)
            {
                int tileWidth = Math.Min(TileSize, width - tileX);
                int tileHeight = Math.Min(TileSize, height - tileY);
                var pixels = _tile.AsSpan(0, tileWidth * tileHeight);
                DecodeTile(pixels, tileWidth, tileHeight);
                sink(x + tileX, y + tileY, tileWidth, tileHeight, pixels);
            }
        }
    }

    private void DecodeTile(Span<int> pixels, int width, int height)
    {
        int subencoding = ReadByte();
        switch (subencoding)
        {
            case 0:
                for (int i = 0; i < pixels.Length; i++) pixels[i] = ReadPixel();
                break;

            case 1:
                pixels.Fill(ReadPixel());
                break;

            case >= 2 and <= 16:
            {
                ReadPalette(subencoding);
                int bits = subencoding == 2 ? 1 : subencoding <= 4 ? 2 : 4;
                int mask = (1 << bits) - 1;
                for (int row = 0; row < height; row++)
                {
                    // Each row starts on a whole byte; the leftmost pixel is in the high bits.
                    int bitsLeft = 0, current = 0;
                    for (int column = 0; column < width; column++)
                    {
                        if (bitsLeft == 0) { current = ReadByte(); bitsLeft = 8; }
                        bitsLeft -= bits;
                        int index = (current >> bitsLeft) & mask;
                        if (index >= subencoding) throw Broken("a palette index past its palette");
                        pixels[row * width + column] = _palette[index];
                    }
                }
                break;
            }

            case 128:
                for (int i = 0; i < pixels.Length;)
                {
                    int pixel = ReadPixel();
                    int run = ReadRunLength();
                    if (run > pixels.Length - i) throw Broken("a run past the end of its tile");
                    pixels.Slice(i, run).Fill(pixel);
                    i += run;
                }
                break;

            case >= 130:
            {
                int size = subencoding - 128;
                ReadPalette(size);
                for (int i = 0; i < pixels.Length;)
                {
                    int index = ReadByte();
                    int run = 1;
                    if ((index & 0x80) != 0)
                    {
                        index &= 0x7F;
                        run = ReadRunLength();
                    }
                    if (index >= size) throw Broken("a palette index past its palette");
                    if (run > pixels.Length - i) throw Broken("a run past the end of its tile");
                    pixels.Slice(i, run).Fill(_palette[index]);
                    i += run;
                }
                break;
            }

            default:
                throw Broken($"a tile of the unknown subencoding {subencoding}");
        }
    }

    private void ReadPalette(int size)
    {
        for (int i = 0; i < size; i++) _palette[i] = ReadPixel();
    }

    /// <summary>One more than the sum of its bytes, which go on while they are 255.</summary>
    private int ReadRunLength()
    {
        int run = 1, b;
        do
        {
            b = ReadByte();
            run += b;
            if (run > TileSize * TileSize) throw Broken("a run longer than a tile");
        } while (b == 255);
        return run;
    }

    private int ReadPixel()
    {
        int b0 = ReadByte(), b1 = ReadByte(), b2 = ReadByte();
        return b0 | b1 << 8 | b2 << 16;
    }

    private int ReadByte()
    {
        int b;
        try
        {
            b = _inflated.ReadByte();
        }
        catch (InvalidDataException ex)
        {
            throw new VncException(VncErrorKind.Protocol,
                "The server sent screen data that cannot be decoded (ZRLE data that does not inflate).", ex);
        }
        return b >= 0 ? b : throw Broken("a rectangle that ends before its tiles do");
    }

    private static VncException Broken(string what) =>
        new(VncErrorKind.Protocol, $"The server sent screen data that cannot be decoded (ZRLE with {what}).");

    public void Dispose() => _inflated.Dispose();

    /// <summary>The compressed bytes of the rectangle being decoded; empty between rectangles.</summary>
    private sealed class FedStream : Stream
    {
        private byte[] _data = [];
        private int _position;
        private int _length;

        public void Feed(byte[] data, int length)
        {
            _data = data;
            _position = 0;
            _length = length;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = Math.Min(count, _length - _position);
            Array.Copy(_data, _position, buffer, offset, n);
            _position += n;
            return n;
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
