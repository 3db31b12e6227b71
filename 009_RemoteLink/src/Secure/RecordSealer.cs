using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Remote.Link.Secure;

/// <summary>
/// AES-GCM on the records of one direction.
///
/// <para>A record is a version byte, a big-endian sequence number, the
/// ciphertext and a sixteen-byte tag; the version byte and the sequence number
/// are authenticated as associated data. The nonce is built from the salt with
/// the sequence number written over its last eight bytes. Records must arrive in
/// order, and once a direction has sealed or opened two to the forty-eight
/// records it stops.</para>
/// </summary>
public sealed class RecordSealer : IDisposable
{
    /// <summary>
    /// Version byte, 8-byte sequence number and 16-byte tag; a 100-byte payload seals to a 125-byte
    /// record.
    /// </summary>
    public const int Overhead = 1 + 8 + 16;
    public const ulong Limit = 1UL << 48;
    private readonly AesGcm _aes;
    private readonly byte[] _salt;
    private ulong _sequence;

    public RecordSealer(byte[] key, byte[] salt)
    {
        _aes = new AesGcm(key, tagSizeInBytes: 16);
        _salt = salt;
    }

    public ulong Sequence => _sequence;

    public byte[] Seal(ReadOnlySpan<byte> payload)
    {
        // Checked before sealing, so a sequence number, and with it a nonce under this key, is
        // never used past the limit.
        if (_sequence >= Limit)
            throw new LinkProtocolException("exhausted", "This direction has sealed as many records as it may.");
        var record = new byte[Overhead + payload.Length];
        record[0] = Handshake.SealedType;
        BinaryPrimitives.WriteUInt64BigEndian(record.AsSpan(1, 8), _sequence);
        Span<byte> nonce = stackalloc byte[12];
        Nonce(nonce, _sequence);
        _aes.Encrypt(nonce, payload, record.AsSpan(9, payload.Length), record.AsSpan(9 + payload.Length, 16),
            record.AsSpan(0, 9));
        // Advanced only after encryption succeeds, so the next record takes the next number.
        _sequence++;
        return record;
    }

    public byte[] Open(ReadOnlySpan<byte> record)
    {
        if (record.Length < Overhead || record[0] != Handshake.SealedType)
            throw new LinkProtocolException("unexpected", "A record after the handshake is not a sealed one.");
        var sequence = BinaryPrimitives.ReadUInt64BigEndian(record.Slice(1, 8));
        // Any replayed, dropped or reordered record fails here, before decryption is tried.
        if (sequence != _sequence)
            throw new LinkProtocolException("sequence", $"Record {sequence} arrived where {_sequence} was next.");
        if (_sequence >= Limit)
            throw new LinkProtocolException("exhausted", "This direction has opened as many records as it may.");
        var plain = new byte[record.Length - Overhead];
        Span<byte> nonce = stackalloc byte[12];
        Nonce(nonce, sequence);
        try
        {
            _aes.Decrypt(nonce, record.Slice(9, plain.Length), record.Slice(9 + plain.Length, 16), plain,
                record.Slice(0, 9));
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new LinkProtocolException("tag", "A record's tag does not check: it was changed, or sealed with another key.");
        }
        // A record whose tag fails does not advance the expected sequence.
        _sequence++;
        return plain;
    }

    private void Nonce(Span<byte> nonce, ulong sequence)
    {
        // The salt may be at most twelve bytes or CopyTo throws; only its first four bytes survive
        // the overwrite below.
        _salt.CopyTo(nonce);
        BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], sequence);
    }

    public void Dispose() => _aes.Dispose();
}
