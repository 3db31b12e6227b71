using System.IO.Compression;
using System.Runtime.InteropServices;

namespace Remote.Link.Codecs;

/// <summary>Decodes one of the frames <see cref="TileEncoder"/> makes, and says which parts are new.</summary>
public sealed class TileDecoder {
    const int TileSize = TileEncoder.TileSize;
    readonly byte[] _previous;

    public int Width { get; }
    public int Height { get; }

    /// <summary>The picture when the last frame was applied: BGRA, four bytes a pixel, rows tightly packed.</summary>
    public byte[] Picture { get; }

    public TileDecoder(int width, int height) {
        if (width is < 1 or > 16384 || height is < 1 or > 16384)
            throw new LinkProtocolException("bad_size", "A picture is 1 to 16384 pixels each way.");
        Width = width; Height = height;
        Picture = new byte[width * height * 4];
        _previous = new byte[Picture.Length];
        // Both pictures start white, so a copy or difference in an early frame has a defined base.
        Array.Fill(Picture, (byte)255);
        Array.Fill(_previous, (byte)255);
    }

    /// <summary>Applies one frame and returns the rectangles it changed.</summary>
    public List<(int X, int Y, int W, int H)> Apply(ReadOnlySpan<byte> deflated) {
        byte[] bytes;
        using (var pipe = new MemoryStream(deflated.ToArray()))
        using (var inflate = new DeflateStream(pipe, CompressionMode.Decompress))
        using (var inflated = new MemoryStream()) {
            // A frame of every tile as raw pixels, plus its headers, is the most there ever is to inflate; past
            // that the frame is a bomb rather than a big screen.
            var cap = (long)Width * Height * 3 + 524288 + 64;
            var block = new byte[65536];
            int count;
            while ((count = inflate.Read(block)) > 0) {
                inflated.Write(block, 0, count);
                if (inflated.Length > cap)
                    throw new LinkProtocolException("too_large", "A tile frame inflates to more than its picture can hold.");
            }
            bytes = inflated.ToArray();
        }
        var reader = new LinkReader(bytes);
        // The count is not checked against the tile total; the loop simply reads that many tiles.
        var tiles = reader.U16();
        var changed = new List<(int X, int Y, int W, int H)>(tiles);
        var columns = (Width + TileSize - 1) / TileSize;
        var rows = (Height + TileSize - 1) / TileSize;
        Span<int> palette = stackalloc int[16];

        for (var i = 0; i < tiles; i++) {
            var tx = reader.U16();
            var ty = reader.U16();
            // Without this check a tile place past the edge would make the width or height
            // negative or index outside the picture.
            if (tx >= columns || ty >= rows) throw new LinkProtocolException("bad_tile", $"Tile {tx},{ty} is outside the picture.");
            var x = tx * TileSize;
            var y = ty * TileSize;
            var w = Math.Min(TileSize, Width - x);
            var h = Math.Min(TileSize, Height - y);
            var kind = reader.U8();

            switch (kind) {
                case 0: {                                        // solid: a tile that is one colour
                    // The wire carries no alpha, so decoded pixels are always opaque.
                    var colour = reader.U8() | reader.U8() << 8 | reader.U8() << 16 | unchecked((int)0xFF000000);
                    for (var row = 0; row < h; row++)
                        MemoryMarshal.Cast<byte, int>(Picture.AsSpan(((y + row) * Width + x) * 4, w * 4)).Fill(colour);
                    break;
                }
                case 1: case 4: {                                // raw pixels, whole or as a difference from the last
                    var pixels = reader.Bytes(w * h * 3);
                    var read = 0;
                    for (var row = 0; row < h; row++) {
                        var shown = Picture.AsSpan(((y + row) * Width + x) * 4, w * 4);
                        var behind = _previous.AsSpan(((y + row) * Width + x) * 4, w * 4);
                        for (var i2 = 0; i2 < w; i2++) {
                            for (var channel = 0; channel < 3; channel++) {
                                // The encoder's difference wraps as a byte, and adding it back wraps the same way.
                                shown[i2 * 4 + channel] = kind == 1
                                    ? pixels[read]
                                    : (byte)(pixels[read] + behind[i2 * 4 + channel]);
                                read++;
                            }
                            shown[i2 * 4 + 3] = 255;
                        }
                    }
                    break;
                }
                case 2: {                                        // a palette, a nibble a pixel
                    var colours = reader.U8();
                    if (colours is < 2 or > 16) throw new LinkProtocolException("bad_tile", "A palette has 2 to 16 colours.");
                    palette.Clear();
                    for (var c = 0; c < colours; c++)
                        palette[c] = reader.U8() | reader.U8() << 8 | reader.U8() << 16 | unchecked((int)0xFF000000);
                    var rowBytes = (w + 1) / 2;
                    for (var row = 0; row < h; row++) {
                        var packed = reader.Bytes(rowBytes);
                        var shown = MemoryMarshal.Cast<byte, int>(Picture.AsSpan(((y + row) * Width + x) * 4, w * 4));
                        for (var i2 = 0; i2 < w; i2++) {
                            var index = i2 % 2 == 0 ? packed[i2 / 2] >> 4 : packed[i2 / 2] & 0xF;
                            if (index >= colours) throw new LinkProtocolException("bad_tile", "A palette index is beyond the palette.");
                            shown[i2] = palette[index];
                        }
                    }
                    break;
                }
                case 3: {                                        // moved, from somewhere already on screen
                    var sourceX = reader.U16();
                    var sourceY = reader.U16();
                    // The reader's values are unsigned 16-bit, so only the far edges need
                    // checking.
                    if (sourceX + w > Width || sourceY + h > Height)
                        throw new LinkProtocolException("bad_tile", "A copy reads from outside the picture.");
                    for (var row = 0; row < h; row++)
                        _previous.AsSpan(((sourceY + row) * Width + sourceX) * 4, w * 4)
                                 .CopyTo(Picture.AsSpan(((y + row) * Width + x) * 4, w * 4));
                    break;
                }
                default:
                    throw new LinkProtocolException("bad_tile", $"Tile kind {kind} is not one of the protocol's.");
            }
            // Tiles with the same place are not merged; each is returned as it was applied.
            changed.Add((x, y, w, h));
        }

        // Copies read the picture as it was before this frame, so the changed tiles are carried over to it only
        // once every tile in the frame has been applied.
        foreach (var (x, y, w, h) in changed)
            for (var row = 0; row < h; row++)
                Picture.AsSpan(((y + row) * Width + x) * 4, w * 4)
                       .CopyTo(_previous.AsSpan(((y + row) * Width + x) * 4, w * 4));
        return changed;
    }
}
