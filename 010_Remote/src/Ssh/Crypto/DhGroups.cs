using System.Numerics;
using System.Security.Cryptography;

namespace Remote.Ssh.Crypto;

/// <summary>
/// The MODP groups of 1024, 2048 and 4096 bits from RFC 2409 and RFC 3526, each with generator 2.
/// </summary>
/// <remarks>
/// These are the groups behind <c>diffie-hellman-group1-sha1</c>, <c>diffie-hellman-group14-sha256</c> and <c>diffie-hellman-group16-sha512</c>. Each prime is built on first use from the binary digits of pi with the construction the RFCs give.
/// </remarks>
internal static class DhGroups
{
    /// <summary>The 1024 bit group, <c>diffie-hellman-group1-sha1</c>. Weak by current standards and kept for older servers.</summary>
    public static BigInteger Group1 => Prime1024.Value;

    /// <summary>The 2048 bit group, <c>diffie-hellman-group14-sha256</c>.</summary>
    public static BigInteger Group14 => Prime2048.Value;

    /// <summary>The 4096 bit group, <c>diffie-hellman-group16-sha512</c>.</summary>
    public static BigInteger Group16 => Prime4096.Value;

    public static readonly BigInteger Generator = 2;

    /// <summary>
    /// The offsets are the RFC constants; the 2048 and 4096 bit primes are those RFC 3526 lists.
    /// </summary>
    private static readonly Lazy<BigInteger> Prime1024 = new(() => Oakley(1024, 129093));
    private static readonly Lazy<BigInteger> Prime2048 = new(() => Oakley(2048, 124476));
    private static readonly Lazy<BigInteger> Prime4096 = new(() => Oakley(4096, 240904));

    // p = 2^n - 2^(n-64) - 1 + 2^64 * (floor(2^(n-130) pi) + K), with K the offset the RFC gives for each size.
    private static BigInteger Oakley(int bits, int offset)
        => (BigInteger.One << bits) - (BigInteger.One << (bits - 64)) - 1
            + ((Pi.Scaled(bits - 130) + offset) << 64);

    /// <summary>Miller-Rabin on the small primes as bases, then random ones.</summary>
    public static bool IsProbablePrime(BigInteger n, int rounds = 16)
    {
        if (n < 2)
        {
            return false;
        }

        ReadOnlySpan<int> smallPrimes = [2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37];
        foreach (int p in smallPrimes)
        {
            if (n == p)
            {
                return true;
            }

            if ((n % p).IsZero)
            {
                return false;
            }
        }

        // Writes n - 1 = d * 2^r with d odd.
        BigInteger minus = n - 1, d = minus;
        int r = 0;
        while (d.IsEven)
        {
            d >>= 1; r++;
        }

        int bytes = n.GetByteCount(true);
        for (int round = 0; round < rounds; round++)
        {
            // The first twelve rounds use fixed bases; later ones draw a in [2, n - 2]. With the
            // default 16 rounds, four are random.
#if NETFRAMEWORK
            BigInteger a = round < smallPrimes.Length ? smallPrimes[round] : BigInteger.Create(RandomNumberGenerator.GetBytes(bytes), true) % (n - 3) + 2;
#else
            BigInteger a = round < smallPrimes.Length ? smallPrimes[round] : new BigInteger(RandomNumberGenerator.GetBytes(bytes), true) % (n - 3) + 2;
#endif
            BigInteger x = BigInteger.ModPow(a, d, n);

            if (x.IsOne || x == minus)
            {
                continue;
            }

            bool composite = true;
            // Up to r - 1 squarings; reaching n - 1 means a is not a witness, else n is composite.
            for (int i = 1; i < r; i++)
            {
                x = BigInteger.ModPow(x, 2, n);
                if (x == minus)
                {
                    composite = false; break;
                }
            }

            if (composite)
            {
                return false;
            }
        }

        return true;
    }
}
