using System.IO.Compression;

namespace Remote.Link.Codecs;

/// <summary>
/// Divides a BGRA picture into 64×64 tiles, keeps the picture it last sent, and writes each tile that changed in
/// one of five forms. Kind 0 is a tile all one colour: its colour, three bytes. Kind 2 is a palette of two to sixteen
/// colours and a nibble per pixel. Kind 1 is the raw pixels, three bytes each. Kind 4 is those pixels as differences
/// from what the tile was, used when most of it is unchanged. Kind 3 is a tile whose pixels moved from elsewhere on
/// the last picture: only the place they came from. The whole message is deflated.
/// </summary>
public sealed class TileEncoder {
    public const int TileSize = 64;

    readonly byte[] _previous;
    readonly int _columns, _rows;
    bool _hasPrevious;

    public int Width { get; }
    public int Height { get; }

    public TileEncoder(int width, int height) {
        if (width is < 1 or > 16384 || height is < 1 or > 16384)
            throw new ArgumentOutOfRangeException(nameof(width), "A picture is 1 to 16384 pixels each way.");
        Width = width; Height = height;
        // The last sent picture is held packed at width times four bytes a row, whatever stride
        // the caller captures at.
        _previous = new byte[width * height * 4];
        _columns = (width + TileSize - 1) / TileSize;
        _rows = (height + TileSize - 1) / TileSize;
    }

    /// <summary>Returns null when nothing changed — so an idle screen costs nothing.
    /// The picture is BGRA with the stride it was captured at.</summary>
    public byte[]? Encode(ReadOnlySpan<byte> picture, int stride, bool full, IReadOnlyList<MoveRect>? moves = null) {
        // With nothing sent yet there is nothing to compare against or copy from, so every tile is
        // sent whole.
        full |= !_hasPrevious;
        var tiles = new LinkWriter(64 * 1024);
        // The count goes first but is only known after the loop, so two bytes are held here and
        // filled in big-endian at the end.
        tiles.U16(0);                            // the count, when it is known

        var count = 0;
        Span<int> scratch = stackalloc int[16];

        for (var ty = 0; ty < _rows; ty++)
        for (var tx = 0; tx < _columns; tx++) {
            var x = tx * TileSize;
            var y = ty * TileSize;
            // Tiles on the right and bottom edges are narrower or shorter when the size is not a
            // multiple of 64.
            var w = Math.Min(TileSize, Width - x);
            var h = Math.Min(TileSize, Height - y);
            // An unchanged tile writes nothing at all, not even its place.
            if (!full && Same(picture, stride, x, y, w, h)) continue;

            count++;
            tiles.U16(tx).U16(ty);

            // A tile whose pixels the capture saw move here costs only where they came from, and the decoder
            // draws it from the copy it already holds.
            if (moves is not null && !full && Copied(picture, stride, x, y, w, h, moves) is (var sx, var sy)) {
                tiles.U8(3).U16(sx).U16(sy);
                continue;
            }

            // The order matters: solid is three bytes, so it is tried before the palette, which
            // would refuse a single colour anyway.
            var solid = Solid(picture, stride, x, y, w, h);
            if (solid is { } c) {
                tiles.U8(0).U8((byte)c).U8((byte)(c >> 8)).U8((byte)(c >> 16));
                continue;
            }
            var palette = Palette(picture, stride, x, y, w, h, scratch);
            if (palette > 0) {
                WritePalette(tiles, picture, stride, x, y, w, h, scratch[..palette]);
                continue;
            }
            // A full frame has to stand alone, so it never refers to the previous picture through
            // differences.
            WriteRawOrDelta(tiles, picture, stride, x, y, w, h, allowDelta: !full);
        }

        // The stored picture is updated after every tile is written, because copies and
        // differences read the previous frame.
        for (var row = 0; row < Height; row++)
            picture.Slice(row * stride, Width * 4).CopyTo(_previous.AsSpan(row * Width * 4, Width * 4));
        _hasPrevious = true;
        // The picture is still stored when nothing changed, so the next comparison is against this
        // frame.
        if (count == 0) return null;

        var bytes = tiles.ToArray();
        bytes[0] = (byte)(count >> 8); bytes[1] = (byte)count;

        using var pipe = new MemoryStream(bytes.Length / 4 + TileSize);
        using (var deflate = new DeflateStream(pipe, CompressionLevel.Fastest, leaveOpen: true)) deflate.Write(bytes);
        return pipe.ToArray();
    }

    /// <summary>Forgets what was sent, so the next change is a full frame again — when a new viewer has just arrived.</summary>
    public void Reset() => _hasPrevious = false;

    bool Same(ReadOnlySpan<byte> picture, int stride, int x, int y, int w, int h) {
        for (var row = 0; row < h; row++) {
            var now = picture.Slice((y + row) * stride + x * 4, w * 4);
            var was = _previous.AsSpan(((y + row) * Width + x) * 4, w * 4);
            if (!now.SequenceEqual(was)) return false;
        }
        return true;
    }

    /// <summary>The tile's place in the destination is in a move, and the pixels there are this frame's copies of
    /// what the move's source held last frame — so the copy the capture noticed can lend them. Equal up to alpha:
    /// two readings of the same pixel that differ only in alpha are the same colour as far as what is on the
    /// screen goes.</summary>
    (int X, int Y)? Copied(ReadOnlySpan<byte> picture, int stride, int x, int y, int w, int h, IReadOnlyList<MoveRect> moves) {
        foreach (var move in moves) {
            // The whole tile has to sit inside the move's destination; a tile only partly covered
            // is sent some other way.
            if (x < move.X || y < move.Y || x + w > move.X + move.Width || y + h > move.Y + move.Height) continue;
            var sx = move.SourceX + (x - move.X);
            var sy = move.SourceY + (y - move.Y);
            // The source is checked against the picture bounds, so a move reported partly off
            // screen is passed over rather than read past the buffer.
            if (sx < 0 || sy < 0 || sx + w > Width || sy + h > Height) continue;
            var same = true;
            for (var row = 0; row < h && same; row++)
                same = SameColours(picture.Slice((y + row) * stride + x * 4, w * 4),
                                   _previous.AsSpan(((sy + row) * Width + sx) * 4, w * 4));
            if (same) return (sx, sy);
        }
        return null;
    }

    static bool SameColours(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) {
        var xs = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>(a);
        var ys = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>(b);
        // The mask keeps the three colour bytes of a little-endian BGRA pixel, so the alpha byte
        // is ignored.
        for (var i = 0; i < xs.Length; i++) if (((xs[i] ^ ys[i]) & 0xFFFFFF) != 0) return false;
        return true;
    }

    // -- choosing a form -------------------------------------------------------

    static int? Solid(ReadOnlySpan<byte> picture, int stride, int x, int y, int w, int h) {
        var first = System.Runtime.InteropServices.MemoryMarshal.Read<int>(picture.Slice(y * stride + x * 4)) & 0xFFFFFF;
        for (var row = 0; row < h; row++) {
            var pixels = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>(picture.Slice((y + row) * stride + x * 4, w * 4));
            for (var i = 0; i < pixels.Length; i++)
                if ((pixels[i] & 0xFFFFFF) != first) return null;
        }
        return first;
    }

    static int Palette(ReadOnlySpan<byte> picture, int stride, int x, int y, int w, int h, Span<int> palette) {
        var count = 0;
        for (var row = 0; row < h; row++) {
            var pixels = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>(picture.Slice((y + row) * stride + x * 4, w * 4));
            for (var i = 0; i < pixels.Length; i++) {
                var colour = pixels[i] & 0xFFFFFF;
                if (palette[..count].Contains(colour)) continue;
                // A seventeenth colour cannot be indexed by four bits, so the tile falls back to
                // raw or difference pixels.
                if (count == 16) return 0;              // more colours than a nibble carries
                palette[count++] = colour;
            }
        }
        return count < 2 ? 0 : count;                   // two or more, or a solid tile is smaller
    }

    static void WritePalette(LinkWriter tiles, ReadOnlySpan<byte> picture, int stride, int x, int y, int w, int h, ReadOnlySpan<int> palette) {
        tiles.U8(2).U8(palette.Length);
        foreach (var c in palette) tiles.U8((byte)c).U8((byte)(c >> 8)).U8((byte)(c >> 16));

        // Two pixels to a byte, rounded up, so an odd edge width leaves the low nibble of the last
        // byte zero.
        var rowBytes = (w + 1) / 2;
        for (var row = 0; row < h; row++) {
            var pixels = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>(picture.Slice((y + row) * stride + x * 4, w * 4));
            var packed = tiles.Reserve(rowBytes);
            // Reserved bytes are cleared first because nibbles are set with OR.
            packed.Clear();
            for (var i = 0; i < w; i++) {
                // Every pixel's colour was gathered by Palette, so the index is always found.
                var index = (byte)palette.IndexOf(pixels[i] & 0xFFFFFF);
                ref var packedByte = ref packed[i / 2];
                packedByte |= (byte)(i % 2 == 0 ? index << 4 : index);
            }
        }
    }

    void WriteRawOrDelta(LinkWriter tiles, ReadOnlySpan<byte> picture, int stride, int x, int y, int w, int h, bool allowDelta) {
        var start = tiles.Length;
        tiles.U8(1);
        // The raw form is written straight away while unchanged bytes are counted, and is turned
        // into differences in place afterwards.
        var payload = tiles.Reserve(w * h * 3);

        var equal = 0;
        var written = 0;
        for (var row = 0; row < h; row++) {
            var now = picture.Slice((y + row) * stride + x * 4, w * 4);
            var was = _previous.AsSpan(((y + row) * Width + x) * 4, w * 4);
            for (var i = 0; i < w; i++)
                for (var channel = 0; channel < 3; channel++) {
                    var value = now[i * 4 + channel];
                    if ((byte)(value - was[i * 4 + channel]) == 0) equal++;
                    payload[written++] = value;
                }
        }

        // When most of a changed tile is what it was, each pixel as a difference from what it was is mostly
        // zeros, and the deflate over the whole message is what makes it small.
        if (allowDelta && equal * 2 > w * h * 3) {
            tiles.At(start, 1)[0] = 4;
            written = 0;
            for (var row = 0; row < h; row++) {
                var was = _previous.AsSpan(((y + row) * Width + x) * 4, w * 4);
                for (var i = 0; i < w; i++)
                    for (var channel = 0; channel < 3; channel++)
                        payload[written++] -= was[i * 4 + channel];
            }
        }
    }
}
