using System.Numerics;
using System.Threading;

namespace Remote.Ssh.Crypto;

/// <summary>
/// Binary digits of pi, from Machin's formula with big integer arithmetic.
/// </summary>
/// <remarks>
/// The result is cached and recomputed only when more bits are asked for. Machin's formula is <c>pi / 4 = 4 arctan(1/5) - arctan(1/239)</c>, with <c>arctan(1/x) = 1/x - 1/(3 x^3) + 1/(5 x^5) - ...</c> summed in fixed point with guard bits.
/// </remarks>
internal static class Pi
{
    private const int GuardBits = 64;

    private static readonly Lock Gate = new();
    private static BigInteger _cached;
    private static int _cachedBits;

    /// <summary>pi * 2^<paramref name="bits"/>, truncated.</summary>
    public static BigInteger Scaled(int bits)
    {
        using Lock.Scope scope = Gate.EnterScope();
        if (_cachedBits < bits)
        {
            _cached = Compute(bits);
            _cachedBits = bits;
        }

        // The cache may hold more bits than asked for; shifting off the excess truncates exactly
        // as a direct computation would.
        return _cached >> _cachedBits - bits;
    }

    /// <summary>The fractional digits, 8 * <paramref name="count"/> bits, as a big-endian byte string for seeding a generator.</summary>
    public static byte[] FractionBytes(int count)
    {
        int bits = count * 8;
        // Subtracting 3 * 2^bits leaves only the fractional part.
        BigInteger fraction = Scaled(bits) - (new BigInteger(3) << bits);
        byte[] raw = fraction.ToByteArray(isUnsigned: true, isBigEndian: true);

        byte[] result = new byte[count];
        // ToByteArray drops leading zero bytes, so the digits are right-aligned and the front
        // zero-filled.
        raw.CopyTo(result, count - raw.Length);

        return result;
    }

    private static BigInteger Compute(int bits)
    {
        // Fixed point with 64 guard bits absorbs the truncation error of each division.
        BigInteger one = BigInteger.One << (bits + GuardBits);

        // Machin's formula times 4: pi = 16 arctan(1/5) - 4 arctan(1/239).
        return (16 * ArcTanInverse(5, one) - 4 * ArcTanInverse(239, one)) >> GuardBits;
    }

    private static BigInteger ArcTanInverse(int x, BigInteger one)
    {
        BigInteger power = one / x;
        BigInteger sum = power;
        int xSquared = x * x;

        for (int k = 3; !power.IsZero; k += 2)
        {
            power /= xSquared;
            // k = 3, 7, 11 have bit 1 set and are subtracted; 5, 9 are added, matching the series'
            // alternating signs.
            sum = (k & 2) == 0 ? sum + power / k : sum - power / k;
        }

        return sum;
    }
}
