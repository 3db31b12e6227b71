using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using System.Text;

namespace Remote.Vnc;

/// <summary>
/// The answer to VNC authentication's challenge: the 16 bytes encrypted with DES, keyed by the password.
/// BouncyCastle's DES is used because .NET's refuses the weak keys a short password makes.
/// </summary>
internal static class VncDes
{
    public static byte[] Respond(string password, byte[] challenge)
    {
        // The first eight bytes of the password, padded with zeros, each with its bits in reverse order,
        // as the protocol has always done it.
        var key = new byte[8];
        var bytes = Encoding.Latin1.GetBytes(password);
        for (int i = 0; i < Math.Min(8, bytes.Length); i++)
        {
            byte b = bytes[i], reversed = 0;
            for (int bit = 0; bit < 8; bit++)
                reversed |= (byte)(((b >> bit) & 1) << (7 - bit));
            key[i] = reversed;
        }

        var des = new DesEngine();
        des.Init(true, new KeyParameter(key));
        var response = new byte[16];
        des.ProcessBlock(challenge, 0, response, 0);
        des.ProcessBlock(challenge, 8, response, 8);
        return response;
    }
}
