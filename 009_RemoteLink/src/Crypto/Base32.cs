/*
 * Converts bytes to and from base32 text by passing bits through an integer buffer, five bits per
 * character. Encoding pads a final partial group with zero bits. Decoding accepts lower case,
 * skips spaces, hyphens and '=', and drops fewer than eight leftover bits.
 */
using System.Text;

namespace Remote.Link.Crypto;

/// <summary>
/// RFC 4648 base32, unpadded and upper-case.
/// </summary>
public static class Base32 {
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(ReadOnlySpan<byte> data) {
        var output = new StringBuilder((data.Length * 8 + 4) / 5);
        var buffer = 0;
        var bits = 0;
        foreach (var b in data) {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5) {
                output.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        // Leftover bits are shifted up to fill one character; one byte leaves three bits after its
        // first character, shifted left by two.
        if (bits > 0) output.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return output.ToString();
    }

    public static byte[] Decode(string text) {
        var bytes = new List<byte>(text.Length * 5 / 8);
        var buffer = 0;
        var bits = 0;
        foreach (var raw in text.ToUpperInvariant()) {
            if (raw is ' ' or '-' or '=') continue;
            var value = Alphabet.IndexOf(raw);
            if (value < 0) throw new FormatException($"'{raw}' is not a base32 character.");
            buffer = (buffer << 5) | value;
            bits += 5;
            // Five bits per character means at most one byte completes per character, so a single
            // check suffices.
            if (bits >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        return [.. bytes];
    }
}
