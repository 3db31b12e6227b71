using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Remote.Link.Crypto;

/// <summary>RFC 6238 codes, the scheme authenticator apps speak: a 30-second step, HMAC-SHA1, six digits.</summary>
public static class Totp {
    public const int Digits = 6;
    public const int StepSeconds = 30;

    /// <summary>
    /// Twenty random bytes are 160 bits, the HMAC-SHA1 block the codes are made from; in base32
    /// that is exactly 32 characters with no padding.
    /// </summary>
    public static string NewSecret() => Base32.Encode(RandomNumberGenerator.GetBytes(20));

    // An otpauth URI as authenticator apps accept it. The issuer and the account are escaped whole, so a name
    // that carried a space, an '@' or a slash cannot break the URI's structure the way it would as loose text.
    public static string Uri(string secret, string account, string issuer) =>
        $"otpauth://totp/{System.Uri.EscapeDataString(issuer)}:{System.Uri.EscapeDataString(account)}" +
        $"?secret={secret}&issuer={System.Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits={Digits}&period={StepSeconds}";

    /// <summary>
    /// Integer division floors for times after 1970, so seconds 0 to 29 are step 0 and 30 to 59 are
    /// step 1.
    /// </summary>
    public static long StepOf(DateTimeOffset at) => at.ToUnixTimeSeconds() / StepSeconds;

    /// <summary>The code for one step: an HMAC of the step over the secret, dynamically truncated to six digits.</summary>
    public static string Code(ReadOnlySpan<byte> key, long step) {
        Span<byte> message = stackalloc byte[8];
        // The step is hashed as eight big-endian bytes; a phone app computes the same code only
        // from the same byte order.
        BinaryPrimitives.WriteInt64BigEndian(message, step);
        Span<byte> mac = stackalloc byte[20];
        HMACSHA1.HashData(key, message, mac);
        // The low nibble of the last byte picks where four bytes are read from, 0 to 15, so the
        // read never runs past byte 19.
        int offset = mac[19] & 0xF;
        // The top bit is cleared so the value is never negative before the remainder; "D6" keeps
        // leading zeros, so 42 is "000042".
        int value = (BinaryPrimitives.ReadInt32BigEndian(mac[offset..]) & 0x7FFFFFFF) % 1000000;
        return value.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Verifies <paramref name="code" /> against the secret at one step either side of now, which forgives a phone
    /// whose clock runs a little fast or slow. It returns the step the code was made in, so the caller can hold on to
    /// it and pass it back as <paramref name="lastStep" />: a step no later than the last accepted one is refused
    /// even when it is the right code, so a code already spent cannot be used a second time.
    /// </summary>
    public static long? Verify(string secret, string code, DateTimeOffset now, long lastStep) {
        // Spaces are dropped so a code typed as "123 456" is still six digits.
        code = code.Replace(" ", "", StringComparison.Ordinal);
        if (code.Length != Digits || !code.All(char.IsAsciiDigit)) return null;

        byte[] key;
        try { key = Base32.Decode(secret); }
        catch (FormatException) { return null; }

        var step = StepOf(now);
        long? accepted = null;
        for (var offset = -1; offset <= 1; offset++) {
            var candidate = step + offset;
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(Code(key, candidate)),
                    System.Text.Encoding.ASCII.GetBytes(code))) continue;
            // All three steps are compared even after a match, so the time taken does not tell
            // which step matched; the earliest step later than lastStep is kept.
            if (candidate > lastStep) accepted ??= candidate;
        }
        return accepted;
    }
}
