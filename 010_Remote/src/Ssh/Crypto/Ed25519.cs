using System.Numerics;
using System.Security.Cryptography;

namespace Remote.Ssh.Crypto;

/// <summary>
/// RFC 8032 signatures. Verification is what the SSH client needs to authenticate a host key; <see cref="Sign"/> produces the matching signature.
/// </summary>
/// <remarks>
/// Group operations work in extended projective coordinates, so an addition needs no modular inverse; only encoding a point pays for one.
/// </remarks>
internal static class Ed25519
{
    public const int PublicKeySize = 32;
    public const int SeedSize = 32;
    public const int SignatureSize = 64;

    /// <summary>The field prime, <c>2^255 - 19</c>.</summary>
    private static readonly BigInteger P = (BigInteger.One << 255) - 19;

    /// <summary>The group order, <c>2^252 + 27742317777372353535851937790883648493</c>.</summary>
    private static readonly BigInteger L = (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");

    /// <summary>The curve constant, <c>-121665/121666</c>.</summary>
    private static readonly BigInteger D = Mod(-121665 * Inverse(121666));
    /// <summary>
    /// Doubled once here so Add multiplies by 2d in a single step instead of doubling on every
    /// call.
    /// </summary>
    private static readonly BigInteger D2 = D * 2 % P;

    /// <summary>
    /// Because P = 8k + 5, 2 is not a square mod P, so 2^((P-1)/4) squares to -1; Recover uses it
    /// to correct its candidate root.
    /// </summary>
    private static readonly BigInteger SqrtMinusOne = BigInteger.ModPow(2, (P - BigInteger.One) / 4, P);

    private static readonly Point Base = BasePoint();
    /// <summary>
    /// The identity (0, 1) with Z = 1 and T = x*y = 0; Multiply starts from it, so a zero scalar
    /// yields the identity.
    /// </summary>
    private static readonly Point Neutral = new(BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);

    /// <summary>Computes the public key from a 32-byte seed.</summary>
    public static byte[] PublicKeyFromSeed(ReadOnlySpan<byte> seed)
    {
        Span<byte> expanded = stackalloc byte[SignatureSize];
        SHA512.HashData(seed, expanded);

        // Only the first 32 bytes of the SHA-512 digest become the secret scalar; the second half
        // is for nonces in Sign.
        return Encode(Multiply(Base, Clamp(expanded[..32])));
    }

    /// <summary>Produces the 64-byte signature.</summary>
    public static byte[] Sign(ReadOnlySpan<byte> seed, ReadOnlySpan<byte> message)
    {
        Span<byte> expanded = stackalloc byte[SignatureSize];
        SHA512.HashData(seed, expanded);

        BigInteger secret = Clamp(expanded[..32]);
        byte[] publicKey = Encode(Multiply(Base, secret));

        // The nonce is derived from the second half of the expanded seed and the whole message, which makes the signature deterministic for a given message.
        BigInteger nonce = HashToScalar(expanded[32..], message, default);
        byte[] commitment = Encode(Multiply(Base, nonce));

        BigInteger challenge = HashToScalar(commitment, publicKey, message);
        // Both terms are non-negative, so a plain % L stays in [0, L) and fits the 32 bytes
        // written below.
        BigInteger response = (nonce + challenge * secret) % L;

        byte[] signature = new byte[SignatureSize];
        commitment.CopyTo(signature, 0);
        // Little-endian and unsigned; a response below 2^253 never fills the 32 bytes, and the
        // trailing zero bytes of the new array are the padding.
        response.TryWriteBytes(signature.AsSpan(32), out _, isUnsigned: true, isBigEndian: false);
        return signature;
    }

    /// <summary>Checks a signature. Anything malformed is simply not valid.</summary>
    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        if (publicKey.Length != PublicKeySize || signature.Length != SignatureSize)
        {
            return false;
        }

        // The response has to be a canonical scalar. Accepting s and s + L as the same signature would be harmless here, but there is no reason to call something valid that the signer did not produce.
#if NETFRAMEWORK
        BigInteger response = BigInteger.Create(signature[32..], isUnsigned: true, isBigEndian: false);
#else
        BigInteger response = new BigInteger(signature[32..], isUnsigned: true, isBigEndian: false);
#endif
        if (response >= L)
        {
            return false;
        }

        // Either encoding may fail to decode, when y is not below P or no x exists; both cases
        // reject rather than throw.
        if (Decode(publicKey) is not { } publicPoint || Decode(signature[..32]) is not { } commitment)
        {
            return false;
        }

        // The challenge hashes R exactly as received, not a re-encoding, so it matches what Sign
        // hashed.
        BigInteger challenge = HashToScalar(signature[..32], publicKey, message);

        // The defining equation [s]B = R + [k]A, compared as projective points.
        return Same(Multiply(Base, response), Add(commitment, Multiply(publicPoint, challenge)));
    }

    private static BigInteger HashToScalar(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second, ReadOnlySpan<byte> third)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        hash.AppendData(first);
        hash.AppendData(second);
        hash.AppendData(third);

        Span<byte> digest = stackalloc byte[SignatureSize];
        hash.GetHashAndReset(digest);
        // 512 bits reduced mod L gives a nearly uniform scalar in [0, L).
#if NETFRAMEWORK
        return BigInteger.Create(digest, isUnsigned: true, isBigEndian: false) % L;
#else
        return new BigInteger(digest, isUnsigned: true, isBigEndian: false) % L;
#endif
    }

    private static BigInteger Clamp(ReadOnlySpan<byte> half)
    {
        Span<byte> bytes = stackalloc byte[32];
        half.CopyTo(bytes);
        // Clearing the low three bits makes the scalar a multiple of the cofactor 8; setting bit
        // 254 fixes the top bit so every scalar has the same length.
        bytes[0] &= 0xF8;
        bytes[31] &= 0x7F;
        bytes[31] |= 0x40;

#if NETFRAMEWORK
        return BigInteger.Create(bytes, isUnsigned: true, isBigEndian: false);
#else
        return new BigInteger(bytes, isUnsigned: true, isBigEndian: false);
#endif
    }

    // Unified addition for the twisted Edwards form with a = -1. The unified part is that doubling is the same addition, which is why it is used for the doublings in Multiply and why the formula has no cases.
    private static Point Add(Point p, Point q)
    {
        BigInteger a = Mod(p.Y - p.X) * Mod(q.Y - q.X) % P;
        BigInteger b = (p.Y + p.X) * (q.Y + q.X) % P;
        // T carries x*y*Z, so this is the 2d*x1*y1*x2*y2 term scaled by Z1*Z2.
        BigInteger c = p.T * D2 % P * q.T % P;
        BigInteger e = p.Z * 2 * q.Z % P;

        BigInteger f = Mod(b - a);
        BigInteger g = Mod(e - c);
        BigInteger h = (e + c) % P;
        BigInteger k = (b + a) % P;

        return new Point(f * g % P, h * k % P, g * h % P, f * k % P);
    }

    private static Point Multiply(Point point, BigInteger scalar)
    {
        Point accumulator = Neutral;
        Point doubling = point;

        // Right-to-left double-and-add: the loop count depends on the scalar's bit length and its
        // additions on its bits.
        while (!scalar.IsZero)
        {
            if (!scalar.IsEven)
            {
                accumulator = Add(accumulator, doubling);
            }

            doubling = Add(doubling, doubling);
            scalar >>= 1;
        }

        return accumulator;
    }

    // Equal projective points need not have equal coordinates, so compare after clearing the denominators: (X1 / Z1) = (X2 / Z2) is X1 Z2 = X2 Z1, and similarly for Y.
    private static bool Same(Point p, Point q)
        => Mod(p.X * q.Z - q.X * p.Z).IsZero && Mod(p.Y * q.Z - q.Y * p.Z).IsZero;

    private static byte[] Encode(Point point)
    {
        // The single field inversion of the whole computation; Z is never zero for points built by
        // Add from valid points.
        BigInteger inverse = Inverse(point.Z);
        BigInteger x = point.X * inverse % P;
        BigInteger y = point.Y * inverse % P;

        byte[] bytes = new byte[32];
        y.TryWriteBytes(bytes, out _, isUnsigned: true, isBigEndian: false);
        if (!x.IsEven)
        {
            // Bit 255 is free because y < P < 2^255; it carries the parity of x, which picks
            // between the two roots.
            bytes[31] |= 0x80;
        }

        return bytes;
    }

    private static Point? Decode(ReadOnlySpan<byte> encoded)
    {
        Span<byte> bytes = stackalloc byte[PublicKeySize];
        encoded.CopyTo(bytes);

        bool sign = (bytes[31] & 0x80) != 0;
        bytes[31] &= 0x7F;

#if NETFRAMEWORK
        BigInteger y = BigInteger.Create(bytes, isUnsigned: true, isBigEndian: false);
#else
        BigInteger y = new BigInteger(bytes, isUnsigned: true, isBigEndian: false);
#endif
        // Values from P up to 2^255 - 1 would alias canonical y values, so they are rejected.
        if (y >= P || Recover(y, sign) is not (BigInteger x))
        {
            return null;
        }

        return new Point(x, y, BigInteger.One, x * y % P);
    }

    /// <summary>Solves the curve equation for x at the given y, which gives two candidates that differ in sign.</summary>
    private static BigInteger? Recover(BigInteger y, bool sign)
    {
        BigInteger squared = y * y % P;
        // From -x^2 + y^2 = 1 + d x^2 y^2: x^2 = (y^2 - 1) / (d y^2 + 1).
        BigInteger xSquared = Mod(squared - BigInteger.One) * Inverse(D * squared + BigInteger.One) % P;

        if (xSquared.IsZero)
        {
            // x = 0 has no negative, so an encoding with the sign bit set has no point.
            return sign ? null : BigInteger.Zero;
        }

        // P = 8k + 5 for this prime, so the candidate root is xSquared^((P+3)/8). It is a root of x squared = xSquared either directly or once multiplied by the square root of -1, which takes one comparison to tell apart.
        BigInteger x = BigInteger.ModPow(xSquared, (P + 3) / 8, P);
        if (!Mod(x * x - xSquared).IsZero)
        {
            x = x * SqrtMinusOne % P;
        }

        // Neither candidate squares to xSquared, so it is not a square and no point has this y.
        if (!Mod(x * x - xSquared).IsZero)
        {
            return null;
        }

        // Picks the root whose parity matches the sign bit: odd for set, even for clear.
        return x.IsEven == sign ? P - x : x;
    }

    private static Point BasePoint()
    {
        // The published generator, the point whose y is 4/5. The x is recovered rather than copied in as a number, because a base point typed in by hand that is off by one sign would still decode as a point on the curve and produce signatures that almost verify.
        BigInteger y = 4 * Inverse(5) % P;
        BigInteger x = Recover(y, sign: false)!.Value;

        return new Point(x, y, BigInteger.One, x * y % P);
    }

    /// <summary>The inverse in the field, by Fermat's little theorem.</summary>
    private static BigInteger Inverse(BigInteger value)
        => BigInteger.ModPow(Mod(value), P - 2, P);

    private static BigInteger Mod(BigInteger value)
    {
        BigInteger remainder = value % P;
        return remainder.Sign < 0 ? remainder + P : remainder;
    }

    /// <summary>
    /// A point on the curve, in the four-coordinate projective form that makes addition division-free.
    /// </summary>
    private readonly record struct Point(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);
}
