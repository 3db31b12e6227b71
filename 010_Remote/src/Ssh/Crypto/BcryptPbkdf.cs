using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Remote.Ssh.Crypto;

/// <summary>
/// The key derivation OpenSSH protects its private key files with: OpenBSD's <c>bcrypt_pbkdf</c>, PBKDF2
/// in spirit, with SHA-512 and a Blowfish-based hash as its round function.
/// </summary>
internal static class BcryptPbkdf
{
    private const int HashSize = 32;

    /// <summary>The 18 P entries and four S boxes Blowfish starts from: the fraction of pi.</summary>
    private static readonly Lazy<uint[]> InitialState = new(() =>
    {
        var bytes = Pi.FractionBytes(4 * (18 + 4 * 256));
        var words = new uint[18 + 4 * 256];
        for (int i = 0; i < words.Length; i++) words[i] = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(4 * i));
        return words;
    });

    public static byte[] DeriveKey(byte[] passphrase, ReadOnlySpan<byte> salt, int rounds, int length)
    {
        if (rounds < 1 || length < 1 || length > HashSize * HashSize)
            throw new ArgumentOutOfRangeException(nameof(rounds), "The key file asks for a key derivation out of range.");
        var key = new byte[length];
        // The output is spread: byte i of block n lands at i * stride + n, so every block
        // contributes to the whole key.
        int stride = (length + HashSize - 1) / HashSize;
        int amount = (length + stride - 1) / stride;
        var sha2Pass = SHA512.HashData(passphrase);
        var countSalt = new byte[salt.Length + 4];
        salt.CopyTo(countSalt);
        int left = length;
        for (uint count = 1; left > 0; count++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(countSalt.AsSpan(salt.Length), count);
            var temp = Hash(sha2Pass, SHA512.HashData(countSalt));
            var output = (byte[])temp.Clone();
            for (int round = 1; round < rounds; round++)
            {
                temp = Hash(sha2Pass, SHA512.HashData(temp));
                for (int i = 0; i < output.Length; i++) output[i] ^= temp[i];
            }
            int taken = 0;
            for (; taken < Math.Min(amount, left); taken++)
            {
                int destination = taken * stride + (int)(count - 1);
                if (destination >= length) break;
                key[destination] = output[taken];
            }
            left -= taken;
        }
        return key;
    }

    /// <summary>bcrypt_hash: Blowfish keyed by both hashes, then "OxychromaticBlowfishSwatDynamite" enciphered 64 times.</summary>
    private static byte[] Hash(byte[] sha2Pass, byte[] sha2Salt)
    {
        var state = (uint[])InitialState.Value.Clone();
        Expand(state, sha2Salt, sha2Pass);
        for (int i = 0; i < 64; i++)
        {
            Expand(state, null, sha2Salt);
            Expand(state, null, sha2Pass);
        }
        var text = "OxychromaticBlowfishSwatDynamite"u8;
        var data = new uint[HashSize / 4];
        for (int i = 0; i < data.Length; i++) data[i] = BinaryPrimitives.ReadUInt32BigEndian(text[(4 * i)..]);
        for (int i = 0; i < 64; i++)
            for (int j = 0; j < data.Length; j += 2)
                Encipher(state, ref data[j], ref data[j + 1]);
        // The words come out little-endian, as OpenBSD writes them.
        var result = new byte[HashSize];
        for (int i = 0; i < data.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(4 * i), data[i]);
        return result;
    }

    /// <summary>Blowfish's key schedule with a salt (the "expensive" one); a null salt is the plain schedule.</summary>
    private static void Expand(uint[] state, byte[]? salt, byte[] key)
    {
        int at = 0;
        for (int i = 0; i < 18; i++) state[i] ^= Word(key, ref at);
        at = 0;
        uint left = 0, right = 0;
        for (int i = 0; i < state.Length; i += 2)
        {
            if (salt != null)
            {
                left ^= Word(salt, ref at);
                right ^= Word(salt, ref at);
            }
            Encipher(state, ref left, ref right);
            state[i] = left;
            state[i + 1] = right;
        }
    }

    /// <summary>The next four bytes of the data as a big-endian word, going round to its start.</summary>
    private static uint Word(byte[] data, ref int at)
    {
        uint word = 0;
        for (int i = 0; i < 4; i++)
        {
            if (at >= data.Length) at = 0;
            word = word << 8 | data[at++];
        }
        return word;
    }

    private static void Encipher(uint[] state, ref uint left, ref uint right)
    {
        uint l = left ^ state[0], r = right;
        for (int i = 1; i <= 16; i += 2)
        {
            r ^= F(state, l) ^ state[i];
            l ^= F(state, r) ^ state[i + 1];
        }
        left = r ^ state[17];
        right = l;
    }

    private static uint F(uint[] s, uint x) =>
        ((s[18 + (x >> 24)] + s[18 + 256 + (x >> 16 & 0xFF)]) ^ s[18 + 512 + (x >> 8 & 0xFF)]) + s[18 + 768 + (x & 0xFF)];
}
