using System.Numerics;
using System.Security.Cryptography;
using Remote.Link.Crypto;
using Remote.Ssh.Crypto;

namespace Remote.Ssh;

/// <summary>A public key in the form SSH sends it.</summary>
public sealed class SshPublicKey : IEquatable<SshPublicKey>
{
    private readonly byte[] _blob;
    private readonly byte[]? _ed25519;
    private readonly RSAParameters? _rsa;
    private readonly ECParameters? _ecdsa;

    private SshPublicKey(string type, byte[] blob, int bits, byte[]? ed25519, RSAParameters? rsa, ECParameters? ecdsa)
    {
        Type = type;
        _blob = blob;
        Bits = bits;
        _ed25519 = ed25519;
        _rsa = rsa;
        _ecdsa = ecdsa;
    }

    /// <summary>The key type, which is also how a signature starts.</summary>
    public string Type { get; }

    /// <summary>How big the key is, in bits.</summary>
    public int Bits { get; }

    /// <summary>The key as a server sends it.</summary>
    public ReadOnlySpan<byte> Blob => _blob;

    /// <summary>The fingerprint as "ssh-keygen -l -f" shows it: the SHA-256 of the key, in base64
    /// without the equal signs at the end.</summary>
    public string Sha256Fingerprint => "SHA256:" + Convert.ToBase64String(
        SHA256.HashData(_blob)).TrimEnd('=');

    /// <summary>The same fingerprint as old SSH showed it, with colons between bytes.</summary>
    public string Md5Fingerprint => "MD5:" + string.Join(':',
        MD5.HashData(_blob).Select(b => b.ToString("x2")));

    /// <summary>The signature algorithms that can be asked for this key: an RSA key can sign with
    /// SHA-2 or with the old SHA-1, every other key can sign only one way.</summary>
    public IReadOnlyList<string> SignatureAlgorithms =>
        Type == "ssh-rsa" ? ["rsa-sha2-512", "rsa-sha2-256", "ssh-rsa"] : [Type];

    /// <summary>The key type a signature must say it comes from.</summary>
    public static string KeyTypeOf(string signatureAlgorithm) => signatureAlgorithm switch
    {
        "rsa-sha2-256" or "rsa-sha2-512" => "ssh-rsa",
        _ => signatureAlgorithm
    };

    // ------------- from the wire -------------

    /// <summary>Reads a key the way a server sends one.</summary>
    public static SshPublicKey Parse(ReadOnlySpan<byte> blob)
    {
        // A copy is kept because the span may not outlive this call, and the fingerprint and
        // equality use these exact bytes.
        var whole = blob.ToArray();
        var reader = new SshReader(blob);
        var type = reader.ReadString();
        switch (type)
        {
            case "ssh-ed25519":
            {
                var key = reader.ReadBinary();
                if (key.Length != Ed25519.PublicKeySize)
                {
                    throw new SshProtocolException("An Ed25519 key of the wrong length.");
                }
                // Ed25519 keys are counted as 255 bits, the size of the field they work in.
                return new SshPublicKey(type, whole, 255, key.ToArray(), null, null);
            }
            case "ssh-rsa":
            {
                var exponent = reader.ReadMpInt();
                var modulus = reader.ReadMpInt();
                // a key small enough to break is not one to use, and one large enough to make
                // an exchange take minutes is not either
                var bits = (int)modulus.GetBitLength();
                if (bits is < 1024 or > 16384)
                {
                    throw new SshProtocolException($"An RSA key of {bits} bits is not one this program accepts.");
                }
                var parameters = new RSAParameters { Exponent = exponent.ToByteArray(true, true), Modulus = modulus.ToByteArray(true, true) };
                return new SshPublicKey(type, whole, bits, null, parameters, null);
            }
            case "ecdsa-sha2-nistp256" or "ecdsa-sha2-nistp384" or "ecdsa-sha2-nistp521":
            {
                var curveName = reader.ReadString();
                var point = reader.ReadBinary();
                var (curve, size) = Curve(type);
                // the curve is named twice, once in the key type and once before the point, and
                // the two must agree; the point must be an uncompressed one of the curve's size
                if (type != "ecdsa-sha2-" + curveName || point.Length != 1 + 2 * size || point[0] != 4)
                {
                    throw new SshProtocolException("An ECDSA key that does not say what it should.");
                }
                var parameters = new ECParameters { Curve = curve, Q = { X = point.Slice(1, size).ToArray(), Y = point.Slice(1 + size, size).ToArray() } };
                // The nistp521 coordinate is 66 bytes, which would give 528, so the bit count is
                // taken from the name instead.
                return new SshPublicKey(type, whole, type[^3..] == "521" ? 521 : size * 8, null, null, parameters);
            }
            default:
                throw new SshProtocolException($"A key of type {type} is not one this program knows.");
        }
    }

    /// <summary>The line a host file stores, which is this written out in base64 with the name in
    /// front and a comment after it.</summary>
    public string ToOpenSshString(string? comment = null)
        => Type + " " + Convert.ToBase64String(_blob) + (comment is { Length: > 0 } ? " " + comment : "");

    /// <summary>Whether a signature names this key and is a true signature over the data. A signature
    /// that does not read as it should, or that says it is over something else, is not one.</summary>
    public bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, string algorithm)
    {
        try
        {
            var reader = new SshReader(signature);
            var named = reader.ReadString();
            var bytes = reader.ReadBinary();
            // Both checks are needed: the signature must be of the algorithm that was asked for,
            // and that algorithm must belong to this key's type, so an ssh-rsa signature is
            // refused when rsa-sha2-256 was agreed.
            if (named != algorithm || KeyTypeOf(named) != Type)
            {
                return false;
            }
            if (_ed25519 != null)
            {
                return Ed25519.Verify(_ed25519, data, bytes);
            }
            if (_rsa is { } rsa)
            {
                using var key = RSA.Create(rsa);
                var size = rsa.Modulus!.Length;
                // A signature longer than the modulus cannot be padded and so cannot be valid.
                if (bytes.Length > size)
                {
                    return false;
                }
                // the signature is padded in front with zeros to the length of the modulus
                var padded = new byte[size];
                bytes.CopyTo(padded.AsSpan(size - bytes.Length));
                return key.VerifyData(data, padded, RsaHash(named), RSASignaturePadding.Pkcs1);
            }
            if (_ecdsa is { } ecdsa)
            {
                var (_, size) = Curve(Type);
                // two numbers, each as long as the degree of the curve, side by side
                var inner = new SshReader(bytes);
                var r = inner.ReadMpInt();
                var s = inner.ReadMpInt();
                var joined = new byte[2 * size];
                // TryWriteBytes fails when a number is wider than the field, which rejects an r or
                // s too large for the curve.
                if (!r.TryWriteBytes(joined.AsSpan(0, size), out var written, isUnsigned: true, isBigEndian: true)
                    || !Align(joined.AsSpan(0, size), written)
                    || !s.TryWriteBytes(joined.AsSpan(size), out written, isUnsigned: true, isBigEndian: true)
                    || !Align(joined.AsSpan(size), written))
                {
                    return false;
                }
                using var key = BouncyEcdsa.Create(ecdsa);
                return key.VerifyData(data, joined, EcdsaHash(Type), DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            return false;
        }
        catch (Exception e) when (e is SshProtocolException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Two keys are the same only when their blobs match byte for byte, and the hash code follows
    /// the same bytes.
    /// </summary>
    public bool Equals(SshPublicKey? other) => other is not null && _blob.AsSpan().SequenceEqual(other._blob);
    public override bool Equals(object? obj) => Equals(obj as SshPublicKey);
    public override int GetHashCode() { var h = new HashCode(); h.AddBytes(_blob); return h.ToHashCode(); }

    // ------------- the curves and hashes a key can use -------------

    internal static (ECCurve Curve, int Size) Curve(string type) => type switch
    {
        "ecdsa-sha2-nistp256" => (ECCurve.NamedCurves.nistP256, 32),
        "ecdsa-sha2-nistp384" => (ECCurve.NamedCurves.nistP384, 48),
        "ecdsa-sha2-nistp521" => (ECCurve.NamedCurves.nistP521, 66),
        _ => throw new SshProtocolException($"{type} is not a curve this program has."),
    };

    internal static HashAlgorithmName EcdsaHash(string type) => type switch
    {
        "ecdsa-sha2-nistp256" => HashAlgorithmName.SHA256,
        "ecdsa-sha2-nistp384" => HashAlgorithmName.SHA384,
        _ => HashAlgorithmName.SHA512,
    };

    /// <summary>
    /// Anything that is not a SHA-2 name falls back to SHA-1, which is what plain ssh-rsa
    /// signatures use.
    /// </summary>
    internal static HashAlgorithmName RsaHash(string algorithm) => algorithm switch
    {
        "rsa-sha2-512" => HashAlgorithmName.SHA512,
        "rsa-sha2-256" => HashAlgorithmName.SHA256,
        _ => HashAlgorithmName.SHA1,
    };

    /// <summary>A number that came out shorter than the curve wants, with the zeros in front of it.</summary>
    private static bool Align(Span<byte> field, int written)
    {
        if (written < field.Length)
        {
            // Moves the written bytes to the end of the field before clearing the start, so 5
            // bytes in a 32-byte field end up as 27 zeros then those 5.
            field[..written].CopyTo(field[^written..]);
            field[..^written].Clear();
        }
        return true;
    }
}
