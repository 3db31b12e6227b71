using System.Buffers.Binary;
using Konscious.Security.Cryptography;

namespace Remote.Link.Crypto;

/// <summary>
/// Unkeyed BLAKE2b (RFC 7693) with a digest of 1 to 64 bytes, as Argon2id feeds it: an adapter over
/// Konscious' implementation.
/// </summary>
internal sealed class Blake2b
{
    private readonly HMACBlake2B _hash;

    public Blake2b(int outputBytes)
    {
        // An unkeyed hash: the key is empty, and the size is in bits.
        _hash = new HMACBlake2B(outputBytes * 8);
        _hash.Initialize();
    }

    /// <summary>Four bytes, little-endian: RFC 9106's LE32.</summary>
    public void Update(uint value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        _hash.TransformBlock(bytes, 0, 4, null, 0);
    }

    public void Update(ReadOnlySpan<byte> data)
    {
        var bytes = data.ToArray();
        _hash.TransformBlock(bytes, 0, bytes.Length, null, 0);
    }

    public byte[] Final()
    {
        _hash.TransformFinalBlock([], 0, 0);
        return _hash.Hash!;
    }

    public static byte[] Hash(ReadOnlySpan<byte> input, int outputBytes)
    {
        var digest = new Blake2b(outputBytes);
        digest.Update(input);
        return digest.Final();
    }
}
