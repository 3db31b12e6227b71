using System.Buffers.Binary;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace Remote.Ssh;

/// <summary>
/// <c>chacha20-poly1305@openssh.com</c>: the original ChaCha20 (64-bit nonce) keyed twice from the 64-byte key -
/// the last 32 bytes encrypt the length field, the first 32 the rest - with the packet number as the nonce, and a
/// Poly1305 tag over the encrypted length and body, keyed from the main cipher's first block.
/// </summary>
/// <remarks>.NET's ChaCha20Poly1305 is the IETF form and cannot do this, so BouncyCastle's engines are used.</remarks>
internal sealed class ChaChaPolyCodec : PacketCodec
{
    private const int TagSize = 16;

    private readonly byte[] _mainKey;
    private readonly byte[] _lengthKey;

    public ChaChaPolyCodec(byte[] key)
    {
        _mainKey = key[..32];
        _lengthKey = key[32..64];
    }

    public override byte[] Encode(uint sequence, ReadOnlySpan<byte> payload)
    {
        // The padding counts from padding_length on: the length field is apart, as in the other
        // authenticated modes.
        byte[] packet = Frame(payload, 8, false, TagSize);
        int length = packet.Length - TagSize;
        Cipher(_lengthKey, sequence).ProcessBytes(packet, 0, 4, packet, 0);
        var main = Cipher(_mainKey, sequence);
        var polyKey = PolyKey(main);
        main.ProcessBytes(packet, 4, length - 4, packet, 4);
        Tag(polyKey, packet.AsSpan(0, length), packet.AsSpan(length));
        return packet;
    }

    public override async ValueTask<byte[]> DecodeAsync(PacketStream stream, uint sequence, CancellationToken cancellationToken)
    {
        byte[] header = new byte[4];
        await stream.ReadExactAsync(header, cancellationToken).ConfigureAwait(false);
        byte[] clear = new byte[4];
        Cipher(_lengthKey, sequence).ProcessBytes(header, 0, 4, clear, 0);
        int length = CheckLength(BinaryPrimitives.ReadUInt32BigEndian(clear), 8, false);

        byte[] packet = new byte[4 + length + TagSize];
        header.CopyTo(packet, 0);
        await stream.ReadExactAsync(packet.AsMemory(4), cancellationToken).ConfigureAwait(false);
        var main = Cipher(_mainKey, sequence);
        var polyKey = PolyKey(main);
        // The tag is checked before anything is decrypted.
        Span<byte> expected = stackalloc byte[TagSize];
        Tag(polyKey, packet.AsSpan(0, 4 + length), expected);
        if (!CryptographicOperations.FixedTimeEquals(expected, packet.AsSpan(4 + length)))
            throw new SshProtocolException("A packet from the server failed its integrity check: it was corrupted or tampered with on the way.");
        main.ProcessBytes(packet, 4, length, packet, 4);
        return Payload(packet.AsSpan(4, length));
    }

    private static ChaChaEngine Cipher(byte[] key, uint sequence)
    {
        byte[] nonce = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(nonce, sequence);
        var engine = new ChaChaEngine(20);
        engine.Init(true, new ParametersWithIV(new KeyParameter(key), nonce));
        return engine;
    }

    /// <summary>The Poly1305 key is the first half of the main cipher's block 0; the body starts at block 1.</summary>
    private static byte[] PolyKey(ChaChaEngine main)
    {
        byte[] block = new byte[64];
        main.ProcessBytes(block, 0, 64, block, 0);
        return block[..32];
    }

    private static void Tag(byte[] polyKey, ReadOnlySpan<byte> data, Span<byte> tag)
    {
        var poly = new Poly1305();
        poly.Init(new KeyParameter(polyKey));
        poly.BlockUpdate(data);
        poly.DoFinal(tag);
    }
}
