using System.Security.Cryptography;
using Rfc7748 = Org.BouncyCastle.Math.EC.Rfc7748;

namespace Remote.Ssh.Crypto;

/// <summary>Curve25519 Diffie-Hellman (RFC 7748), over BouncyCastle's implementation.</summary>
internal static class X25519
{
    /// <summary>A fresh random scalar; the clamping is done where it is used.</summary>
    public static byte[] GeneratePrivateKey() => RandomNumberGenerator.GetBytes(Rfc7748.X25519.ScalarSize);

    /// <summary>The public value of a scalar: the scalar times the base point.</summary>
    public static byte[] PublicKey(byte[] privateKey)
    {
        var result = new byte[Rfc7748.X25519.PointSize];
        Rfc7748.X25519.ScalarMultBase(privateKey, 0, result, 0);
        return result;
    }

    /// <summary>The scalar times the other side's point, the 32 bytes of the shared secret.</summary>
    public static byte[] ScalarMult(byte[] scalar, ReadOnlySpan<byte> u)
    {
        var result = new byte[Rfc7748.X25519.PointSize];
        Rfc7748.X25519.ScalarMult(scalar, 0, u.ToArray(), 0, result, 0);
        return result;
    }
}
