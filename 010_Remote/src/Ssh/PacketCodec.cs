using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Remote.Ssh;

/// <summary>
/// Turns message payloads into encrypted packets and back.
/// </summary>
/// <remarks>
/// RFC 4253 6: <c>packet_length(4) padding_length(1) payload padding</c>, as many random padding
/// bytes as bring the whole up to a cipher block or eight bytes, never fewer than four.
/// </remarks>
internal abstract class PacketCodec : IDisposable
{
    /// <summary>
    /// This is 256 KiB. Lengths above it are refused before any buffer is sized from them.
    /// </summary>
    public const int MaximumPacketLength = 262_144;

    public abstract byte[] Encode(uint sequence, ReadOnlySpan<byte> payload);
    public abstract ValueTask<byte[]> DecodeAsync(PacketStream stream, uint sequence, CancellationToken cancellationToken);

    public virtual void Dispose() { }

    /// <summary>
    /// Lays out <c>packet_length padding_length payload padding</c>, padded so that <paramref name="lengthCounts"/>
    /// covers the length field too - false where the length field travels in clear.
    /// </summary>
    /// <remarks>
    /// The padding is random even in the authenticated modes.
    /// </remarks>
    protected static byte[] Frame(ReadOnlySpan<byte> payload, int blockSize, bool lengthCounts, int extra)
    {
        // Example: a 10-byte payload with 16-byte blocks and the length counted gives 15. The pad
        // is then 1, raised to 17, so the packet is 32 bytes and the length field says 28.
        int counted = (lengthCounts ? 4 : 0) + 1 + payload.Length;
        // The padding is never fewer than four bytes, so it lies between four and blockSize + 3.
        int pad = blockSize - counted % blockSize;
        if (pad < 4) pad += blockSize;

        // The extra bytes at the end are room for the tag, which the caller writes. The length
        // field counts only padding_length, payload and padding.
        byte[] packet = new byte[4 + 1 + payload.Length + pad + extra];
        BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)(1 + payload.Length + pad));
        packet[4] = (byte)pad;
        payload.CopyTo(packet.AsSpan(5));
        RandomNumberGenerator.Fill(packet.AsSpan(5 + payload.Length, pad));
        return packet;
    }

    /// <summary>Checks an unauthenticated length field before it is trusted to size a buffer.</summary>
    protected static int CheckLength(uint length, int blockSize, bool lengthCounts)
    {
        // The range test comes first, so the cast to int only sees values up to
        // MaximumPacketLength. When the length is counted, length plus 4 must fill whole blocks;
        // when it travels in clear, length alone must.
        if (length < 5 || length > MaximumPacketLength
            || (((int)length + (lengthCounts ? 4 : 0)) % blockSize) != 0)
        {
            throw new SshProtocolException("The server sent a packet of an impossible length - the two sides no longer agree on the encryption.");
        }
        return (int)length;
    }

    /// <summary>Takes the payload out of a decrypted <c>padding_length ... padding</c> body.</summary>
    protected static byte[] Payload(ReadOnlySpan<byte> body)
    {
        // CheckLength has already ensured at least five bytes, so body[0] exists. The padding
        // bound keeps the payload slice from going negative.
        int pad = body[0];
        if (pad < 4 || pad > body.Length - 1)
            throw new SshProtocolException("The server sent a packet with impossible padding.");
        return body.Slice(1, body.Length - pad - 1).ToArray();
    }

    /// <summary>The per-message integrity counter: 4 big-endian bytes, wrapping at 2^32 (RFC 4253 6.4).</summary>
    protected static void Sequence(uint sequence, Span<byte> destination)
        => BinaryPrimitives.WriteUInt32BigEndian(destination, sequence);
}

/// <summary>The unencrypted packet format.</summary>
internal sealed class PlainCodec : PacketCodec
{
    public override byte[] Encode(uint sequence, ReadOnlySpan<byte> payload) => Frame(payload, 8, true, 0);

    public override async ValueTask<byte[]> DecodeAsync(PacketStream stream, uint sequence, CancellationToken cancellationToken)
    {
        byte[] header = new byte[4];
        await stream.ReadExactAsync(header, cancellationToken).ConfigureAwait(false);
        int length = CheckLength(BinaryPrimitives.ReadUInt32BigEndian(header), 8, true);
        byte[] body = new byte[length];
        await stream.ReadExactAsync(body, cancellationToken).ConfigureAwait(false);
        return Payload(body);
    }
}

/// <summary>
/// The half of NIST SP 800-38A CTR that OpenSSH's <c>aes*-ctr</c> uses: a 128-bit big-endian counter
/// incremented once per block.
/// </summary>
internal sealed class AesCtr : IDisposable
{
    private const int BlockSize = 16;

    private readonly Aes _aes;
    private readonly byte[] _counter;
    private readonly byte[] _stream = new byte[4096];
    private int _used;

    public AesCtr(ReadOnlySpan<byte> key, ReadOnlySpan<byte> iv)
    {
        _aes = Aes.Create();
        _aes.Key = key.ToArray();
        // Only the first 16 bytes of the IV are used; a shorter IV throws.
        _counter = iv[..BlockSize].ToArray();
        // No keystream yet: the first transform fills it.
        _used = _stream.Length;
    }

    /// <summary>
    /// Unused keystream carries over between calls, so pieces of any size may be transformed as
    /// long as they come in stream order. Input and output may be the same span, because each byte
    /// is read before it is overwritten.
    /// </summary>
    public void Transform(ReadOnlySpan<byte> input, Span<byte> output)
    {
        int count = 0;
        while (count < input.Length)
        {
            if (_used == _stream.Length) Refill();
            int chunk = Math.Min(input.Length - count, _stream.Length - _used);
            ReadOnlySpan<byte> keystream = _stream.AsSpan(_used, chunk);
            for (int i = 0; i < chunk; i++) output[count + i] = (byte)(input[count + i] ^ keystream[i]);
            _used += chunk;
            count += chunk;
        }
    }

    private void Refill()
    {
        // The buffer holds 4096 bytes, which is 256 consecutive counter blocks encrypted together.
        // That gives the same keystream as encrypting each counter in turn. The counter wraps to
        // zero after all ones.
        for (int i = 0; i < _stream.Length; i += BlockSize)
        {
            _counter.CopyTo(_stream, i);
            // Big-endian increment, carrying into the higher bytes.
            for (int b = BlockSize - 1; b >= 0 && ++_counter[b] == 0; b--) { }
        }
        _aes.EncryptEcb(_stream, _stream, PaddingMode.None);
        _used = 0;
    }

    public void Dispose() => _aes.Dispose();
}

/// <summary>
/// <c>aes128-ctr</c> / <c>aes256-ctr</c> with <c>hmac-sha2-256</c> / <c>hmac-sha2-512</c>
/// (<c>-etm</c> or not) - the suite every OpenSSH server from the last decade can negotiate.
/// </summary>
/// <remarks>
/// Encrypt-then-MAC puts the tag over the ciphertext and leaves the four-byte length field in clear;
/// MAC-then-encrypt covers the plaintext and encrypts the length as part of it.
/// </remarks>
internal sealed class CtrHmacCodec : PacketCodec
{
    private readonly MacAlgorithm mac;
    private readonly AesCtr _cipher;
    private readonly IncrementalHash _hmac;
    /// <summary>
    /// Encode and DecodeAsync share one keystream and one HMAC, so an instance must serve only one
    /// direction.
    /// </summary>
    private readonly byte[] _tag;

    public CtrHmacCodec(byte[] key, byte[] iv, MacAlgorithm mac, byte[] macKey)
    {
        this.mac = mac;
        _cipher = new AesCtr(key, iv);
        _hmac = IncrementalHash.CreateHMAC(mac.Hash, macKey);
        _tag = new byte[64]; // A SHA-512 tag is the longest we ever read back.
    }

    public override byte[] Encode(uint sequence, ReadOnlySpan<byte> payload)
    {
        // The length field falls inside the cipher blocks only in MAC-then-encrypt. In
        // encrypt-then-MAC it stays in clear, outside them.
        byte[] packet = Frame(payload, 16, !mac.EncryptThenMac, mac.TagSize);
        Span<byte> body = packet.AsSpan(0, packet.Length - mac.TagSize);
        Span<byte> number = stackalloc byte[4];
        Sequence(sequence, number);

        if (mac.EncryptThenMac)
        {
            // The length field stays in clear but is still covered by the tag, together with the
            // sequence number.
            _cipher.Transform(body[4..], body[4..]);
            _hmac.AppendData(number);
            _hmac.AppendData(body);
            _hmac.GetHashAndReset(_tag);
        }
        else
        {
            _hmac.AppendData(number);
            _hmac.AppendData(body);
            _hmac.GetHashAndReset(_tag);
            // This tag covers the plaintext, so it must be computed before the packet is encrypted
            // in place.
            _cipher.Transform(body, body);
        }

        _tag.AsSpan(0, mac.TagSize).CopyTo(packet.AsSpan(body.Length));
        return packet;
    }

    public override async ValueTask<byte[]> DecodeAsync(PacketStream stream, uint sequence, CancellationToken cancellationToken)
    {
        if (mac.EncryptThenMac)
        {
            byte[] header = new byte[4];
            await stream.ReadExactAsync(header, cancellationToken).ConfigureAwait(false);
            int length = CheckLength(BinaryPrimitives.ReadUInt32BigEndian(header), 16, false);

            byte[] rest = new byte[length + mac.TagSize];
            await stream.ReadExactAsync(rest, cancellationToken).ConfigureAwait(false);
            // The tag is checked before decrypting, so nothing unauthenticated is decrypted or
            // parsed.
            Verify(sequence, header, rest.AsSpan(0, length), rest.AsSpan(length));
            _cipher.Transform(rest.AsSpan(0, length), rest.AsSpan(0, length));
            return Payload(rest.AsSpan(0, length));
        }

        // Here the length is itself encrypted, so one block must be decrypted to learn how much to
        // read. That length is checked before the tag can be.
        byte[] first = new byte[16];
        await stream.ReadExactAsync(first, cancellationToken).ConfigureAwait(false);
        _cipher.Transform(first, first);
        int bodyLength = CheckLength(BinaryPrimitives.ReadUInt32BigEndian(first), 16, true);

        byte[] packet = new byte[4 + bodyLength + mac.TagSize];
        first.CopyTo(packet, 0);
        // A bodyLength of at least 5, with bodyLength plus 4 a multiple of 16, makes the packet at
        // least 16 bytes. So the read after the first block is never negative.
        await stream.ReadExactAsync(packet.AsMemory(16), cancellationToken).ConfigureAwait(false);
        // Only the remaining ciphertext is decrypted; the tag bytes after it stay as received.
        _cipher.Transform(packet.AsSpan(16, 4 + bodyLength - 16), packet.AsSpan(16, 4 + bodyLength - 16));
        Verify(sequence, packet.AsSpan(0, 4), packet.AsSpan(4, bodyLength), packet.AsSpan(4 + bodyLength));
        return Payload(packet.AsSpan(4, bodyLength));
    }

    private void Verify(uint sequence, ReadOnlySpan<byte> header, ReadOnlySpan<byte> body, ReadOnlySpan<byte> tag)
    {
        Span<byte> number = stackalloc byte[4];
        Sequence(sequence, number);
        _hmac.AppendData(number);
        _hmac.AppendData(header);
        _hmac.AppendData(body);
        _hmac.GetHashAndReset(_tag);
        // Only the first TagSize bytes of the 64-byte buffer hold this tag.
        if (!CryptographicOperations.FixedTimeEquals(_tag.AsSpan(0, mac.TagSize), tag))
            throw new SshProtocolException("A packet from the server failed its integrity check: it was corrupted or tampered with on the way.");
    }

    public override void Dispose()
    {
        _cipher.Dispose();
        _hmac.Dispose();
    }
}

/// <summary>
/// <c>aes128-gcm@openssh.com</c> / <c>aes256-gcm@openssh.com</c> - the suites OpenSSH has actually
/// preferred for years. The four-byte length field is in clear and authenticated as associated data;
/// the twelve-byte nonce is four fixed bytes followed by an eight-byte invocation counter that
/// advances with every packet (RFC 5647 7.1).
/// </summary>
internal sealed class GcmCodec : PacketCodec
{
    private const int TagSize = 16;

    private readonly AesGcm _gcm;
    private readonly byte[] _nonce;

    public GcmCodec(byte[] key, byte[] iv)
    {
        _gcm = new AesGcm(key, TagSize);
        // The first four nonce bytes stay fixed; bytes 4 to 11 are the invocation counter.
        _nonce = iv[..12].ToArray();
    }

    public override byte[] Encode(uint sequence, ReadOnlySpan<byte> payload)
    {
        // Padding brings padding_length, payload and padding to a multiple of 16, with the clear
        // length left out.
        byte[] packet = Frame(payload, TagSize, false, TagSize);
        Span<byte> data = packet.AsSpan(4, packet.Length - 4 - TagSize);
        // The clear length field is the associated data: it is authenticated but not encrypted.
        _gcm.Encrypt(_nonce, data, data, packet.AsSpan(packet.Length - TagSize), packet.AsSpan(0, 4));
        // Each side advances the nonce once per packet, so sender and receiver stay in step.
        NextNonce();
        return packet;
    }

    public override async ValueTask<byte[]> DecodeAsync(PacketStream stream, uint sequence, CancellationToken cancellationToken)
    {
        byte[] header = new byte[4];
        await stream.ReadExactAsync(header, cancellationToken).ConfigureAwait(false);
        int length = CheckLength(BinaryPrimitives.ReadUInt32BigEndian(header), TagSize, false);

        byte[] rest = new byte[length + TagSize];
        await stream.ReadExactAsync(rest, cancellationToken).ConfigureAwait(false);
        try { _gcm.Decrypt(_nonce, rest.AsSpan(0, length), rest.AsSpan(length), rest.AsSpan(0, length), header); }
        catch (AuthenticationTagMismatchException)
        {
            throw new SshProtocolException("A packet from the server failed its integrity check: it was corrupted or tampered with on the way.");
        }
        NextNonce();
        return Payload(rest.AsSpan(0, length));
    }

    private void NextNonce()
    {
        // Only the eight counter bytes are incremented. A carry out of byte 4 is dropped, so the
        // fixed field never changes.
        for (int i = 11; i >= 4 && ++_nonce[i] == 0; i--) { }
    }

    public override void Dispose() => _gcm.Dispose();
}
