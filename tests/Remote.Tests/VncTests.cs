/*
 * Plays the server half of an RFB 3.8 session over a loopback socket and checks what VncClient
 * makes of it: the password exchange, the desktop details from ServerInit, framebuffer pixels from
 * Raw and ZRLE rectangles, and the pointer shape. Server holds both ends of one TCP connection.
 * Each test starts the scripted handshake without awaiting it, lets VncClient connect over
 * ClientStream, and only then awaits the handshake, since each side waits on the other's bytes.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Remote.Vnc;

namespace Remote.Tests;

/// <summary>VncClient against an RFB 3.8 server that the test plays itself over a loopback socket.</summary>
public class VncTests
{
    private const string Password = "secret12";
    /// <summary>
    /// Sixteen bytes, the size of the authentication challenge; the eight-character password fills
    /// one DES key exactly.
    /// </summary>
    private static readonly byte[] Challenge = [.. Enumerable.Range(1, 16).Select(i => (byte)(i * 7))];

    /// <summary>The server's side of the connection.</summary>
    private sealed class Server : IDisposable
    {
        private readonly TcpClient _client;
        public readonly NetworkStream Stream;
        public Stream ClientStream { get; }

        private Server(TcpClient server, TcpClient client)
        {
            _client = server;
            Stream = server.GetStream();
            ClientStream = client.GetStream();
        }

        public static async Task<Server> StartAsync()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var server = await listener.AcceptTcpClientAsync();
            listener.Stop();
            return new Server(server, client);
        }

        public async Task<byte[]> ReadAsync(int count)
        {
            var bytes = new byte[count];
            await Stream.ReadExactlyAsync(bytes);
            return bytes;
        }

        public Task WriteAsync(params byte[] bytes) => Stream.WriteAsync(bytes).AsTask();

        /// <summary>Version, VNC authentication checked against the password, then ServerInit.</summary>
        public async Task<bool> HandshakeAsync(int width, int height)
        {
            await WriteAsync("RFB 003.008\n"u8.ToArray());
            Assert.Equal("RFB 003.008\n", Encoding.ASCII.GetString(await ReadAsync(12)));
            await WriteAsync(1, 2);
            Assert.Equal(2, (await ReadAsync(1))[0]);
            await WriteAsync(Challenge);
            var response = await ReadAsync(16);
            if (!response.SequenceEqual(Expected()))
            {
                var reason = "Authentication failed"u8.ToArray();
                // Result 1 means failure. RFB 3.8 follows it with a four-byte big-endian reason
                // length, written here in the low byte only because the reason is shorter than 256
                // bytes.
                await WriteAsync([0, 0, 0, 1, 0, 0, 0, (byte)reason.Length, .. reason]);
                return false;
            }
            await WriteAsync(0, 0, 0, 0);
            Assert.Equal(1, (await ReadAsync(1))[0]); // shared
            // ServerInit holds the width and height, a 16-byte pixel format left zeroed, the
            // name's length at offset 20, then the name.
            var init = new byte[24 + 4];
            BinaryPrimitives.WriteUInt16BigEndian(init, (ushort)width);
            BinaryPrimitives.WriteUInt16BigEndian(init.AsSpan(2), (ushort)height);
            BinaryPrimitives.WriteUInt32BigEndian(init.AsSpan(20), 4);
            "desk"u8.CopyTo(init.AsSpan(24));
            await WriteAsync(init);
            // SetPixelFormat takes 20 bytes, with bits per pixel at offset 4. The next 4 bytes
            // start SetEncodings, whose count sits at offset 22, and its four-byte encodings are
            // then read and dropped.
            var settings = await ReadAsync(24);
            Assert.Equal(0, settings[0]); // SetPixelFormat
            Assert.Equal(32, settings[4]);
            await ReadAsync(BinaryPrimitives.ReadUInt16BigEndian(settings.AsSpan(22)) * 4);
            return true;
        }

        /// <summary>The DES answer worked out with .NET's own DES, the key's bits reversed per byte.</summary>
        private static byte[] Expected()
        {
            var key = Encoding.ASCII.GetBytes(Password).Select(b => (byte)((b * 0x0202020202UL & 0x010884422010UL) % 1023)).ToArray();
            using var des = DES.Create();
            des.Key = key;
            // The challenge is two DES blocks, so ECB without padding yields exactly the 16-byte
            // response.
            return des.EncryptEcb(Challenge, PaddingMode.None);
        }

        public async Task SendRectangleAsync(int x, int y, int width, int height, int encoding, byte[] data)
        {
            // FramebufferUpdate is message type 0 and a padding byte, then a rectangle count of
            // one at offset 2, then the rectangle's position, size and signed encoding.
            var header = new byte[16];
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), 1);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)x);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(6), (ushort)y);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(8), (ushort)width);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(10), (ushort)height);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(12), encoding);
            await WriteAsync([.. header, .. data]);
        }

        public void Dispose()
        {
            _client.Dispose();
            ClientStream.Dispose();
        }
    }

    private static VncOptions Options(string password) => new() { Password = _ => Task.FromResult(password) };

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        using var server = await Server.StartAsync();
        var serving = server.HandshakeAsync(4, 4);
        // The wrong password gives a different DES response. The server sends the failure, and the
        // client puts the server's reason text into the exception.
        var refused = await Assert.ThrowsAsync<VncException>(() => VncClient.ConnectAsync(server.ClientStream, Options("wrong"), default));
        Assert.False(await serving);
        Assert.Equal(VncErrorKind.AuthenticationFailed, refused.Kind);
        Assert.Equal("Authentication failed", refused.ServerReason);
    }

    [Fact]
    public async Task RawZrleAndCursorUpdatesReachTheScreen()
    {
        using var server = await Server.StartAsync();
        var serving = server.HandshakeAsync(70, 3);
        await using var client = await VncClient.ConnectAsync(server.ClientStream, Options(Password), default);
        Assert.True(await serving);
        Assert.Equal(("3.8", "VNC authentication", "desk", 70, 3),
            (client.ProtocolVersion, client.SecurityType, client.DesktopName, client.Width, client.Height));

        var updates = new System.Collections.Concurrent.BlockingCollection<VncRectangle>();
        var cursors = new System.Collections.Concurrent.BlockingCollection<VncCursor>();
        client.Updated += updates.Add;
        client.CursorChanged += cursors.Add;
        // Both events are hooked before RunAsync starts, so no update is missed. The 10 bytes read
        // next are the FramebufferUpdateRequest the client sends first.
        _ = client.RunAsync(default);
        await server.ReadAsync(10); // the first update request

        // Framebuffer holds one int per pixel, row by row at 70 wide. It is read under
        // FramebufferLock because the receive loop writes to it.
        int Pixel(int x, int y) { lock (client.FramebufferLock) return client.Framebuffer[y * 70 + x]; }
        void Updated() => Assert.True(updates.TryTake(out _, TimeSpan.FromSeconds(10)));

        // Raw: B, G, R, unused.
        await server.SendRectangleAsync(1, 1, 2, 1, 0, [0x30, 0x20, 0x10, 0xFF, 0x03, 0x02, 0x01, 0x00]);
        Updated();
        // The bytes 0x30, 0x20, 0x10 become 0x102030, with red in the high byte, and the pixel
        // left of the rectangle stays 0.
        Assert.Equal((0x102030, 0x010203, 0), (Pixel(1, 1), Pixel(2, 1), Pixel(0, 1)));

        // ZRLE, one zlib stream across two rectangles: a 70 x 3 rectangle of a solid tile and a packed
        // palette tile, then a 3 x 2 one in plain RLE and one in palette RLE.
        var compressed = new MemoryStream();
        var zlib = new ZLibStream(compressed, CompressionLevel.Optimal);
        async Task SendZrleAsync(int x, int y, int width, int height, byte[] tiles)
        {
            zlib.Write(tiles);
            // Flush ends each chunk on a byte boundary without closing the stream, and emptying
            // compressed afterwards leaves only the new bytes. The client therefore has to keep
            // one inflater across rectangles. The data goes out behind its length in four
            // big-endian bytes.
            zlib.Flush();
            var data = compressed.ToArray();
            compressed.SetLength(0);
            await server.SendRectangleAsync(x, y, width, height, 16, [(byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length, .. data]);
            Updated();
        }
        // ZRLE tiles are 64 pixels wide, so this rectangle splits into a 64 x 3 tile and a 6 x 3
        // tile. The first is subencoding 1, solid, whose three-byte pixel AA BB CC reads as
        // 0xCCBBAA. The second is subencoding 2, a two-colour palette.
        await SendZrleAsync(0, 0, 70, 3, [
            1, 0xAA, 0xBB, 0xCC,
            // 6 x 3, two colours, one bit each, rows padded to a byte: 101010, 010101, 111111
            2, 1, 1, 1, 2, 2, 2, 0b1010_1000, 0b0101_0100, 0b1111_1100]);
        Assert.Equal(0xCCBBAA, Pixel(0, 0));
        Assert.Equal(0xCCBBAA, Pixel(63, 2));
        // Bit 1 picks the second palette entry, 0x020202, and bit 0 the first, so row 0, 101010,
        // alternates starting with 0x020202.
        Assert.Equal([0x020202, 0x010101, 0x020202, 0x010101, 0x020202, 0x010101], Enumerable.Range(64, 6).Select(x => Pixel(x, 0)));
        Assert.Equal([0x010101, 0x020202], new[] { Pixel(64, 1), Pixel(65, 1) });
        Assert.Equal(0x020202, Pixel(69, 2));

        // Subencoding 128 is plain RLE: each pixel is followed by a length byte plus one. So 9,9,9
        // with 3 fills four pixels, and 8,8,8 with 1 fills two.
        await SendZrleAsync(0, 0, 3, 2, [128, 9, 9, 9, 3, 8, 8, 8, 1]);
        Assert.Equal([0x090909, 0x090909, 0x090909, 0x090909, 0x080808, 0x080808], new[] { Pixel(0, 0), Pixel(1, 0), Pixel(2, 0), Pixel(0, 1), Pixel(1, 1), Pixel(2, 1) });
        // 130 is palette RLE with two entries. 0x81 is index 1 with the high bit set, so a length
        // byte follows: 3 gives four pixels of 0x060606. The bare 0 gives one pixel of 0x050505,
        // and 0x81, 0 gives one more of 0x060606.
        await SendZrleAsync(3, 0, 3, 2, [130, 5, 5, 5, 6, 6, 6, 0x81, 3, 0, 0x81, 0]);
        Assert.Equal([0x060606, 0x060606, 0x060606, 0x060606, 0x050505, 0x060606], new[] { Pixel(3, 0), Pixel(4, 0), Pixel(5, 0), Pixel(3, 1), Pixel(4, 1), Pixel(5, 1) });

        // The pointer: 2 x 2 pixels, and a mask that shows the left column only.
        await server.SendRectangleAsync(1, 0, 2, 2, -239, [1, 2, 3, 0, 4, 5, 6, 0, 7, 8, 9, 0, 10, 11, 12, 0, 0x80, 0x80]);
        // Encoding -239 carries the pointer, with the rectangle's x and y as its hotspot (1, 0).
        // After four bytes per pixel comes one mask byte per row, where 0x80 keeps only the left
        // pixel.
        Assert.True(cursors.TryTake(out var cursor, TimeSpan.FromSeconds(10)));
        Assert.Equal((2, 2, 1, 0), (cursor.Width, cursor.Height, cursor.HotspotX, cursor.HotspotY));
        // Shown pixels become ARGB with alpha 0xFF, built from B, G, R bytes, so 1, 2, 3 gives
        // 0xFF030201. Masked pixels are 0.
        Assert.Equal([unchecked((int)0xFF030201), 0, unchecked((int)0xFF090807), 0], cursor.Pixels);
    }
}
