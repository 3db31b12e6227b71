using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Remote.Database.PostgreSql;

// The sign-in the server asks of its clients today: SCRAM-SHA-256 as RFC 5802 and RFC 7677 describe it. The password never
// crosses in clear; both sides prove they know it over a salt and a nonce that change every time, and this type computes
// the client's proof and checks the server's.
//
// A username's "," and "=" are SCRAM's own punctuation, so they go as "=2C" and "=3D".
//
// The password is prepared the way SASLprep does it, as far as the platform's NFKC allows; see Prepare.
internal sealed class PostgreSqlScram
{
    // The mechanism's name, and that of its channel-binding form.
    public const string Mechanism = "SCRAM-SHA-256";
    public const string MechanismWithChannelBinding = "SCRAM-SHA-256-PLUS";

    /// <summary>
    /// n: this client does not do channel binding; the empty field is the missing authorisation
    /// identity.
    /// </summary>
    private const string Gs2Header = "n,,";

    // A count above this is refused, so that a server cannot keep the sign-in hashing for ever.
    private const int MostIterations = 10000000;

    // NormalizeString's form for NFKC.
    private const int NormalizationKC = 5;

    private readonly string _password;
    private readonly string _clientNonce;
    private readonly string _clientFirstBare;
    private byte[] _serverSignature;

    public PostgreSqlScram(string user, string password, string clientNonce = null)
    {
        _password = Prepare(password);
        // 18 bytes make exactly 24 base64 characters with no padding, and base64 never uses the
        // comma SCRAM splits on.
        _clientNonce = clientNonce ?? Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
        // "=" is replaced before ",", or the "=" of each "=2C" would itself turn into "=3D".
        _clientFirstBare = "n=" + user.Replace("=", "=3D", StringComparison.Ordinal).Replace(",", "=2C", StringComparison.Ordinal)
            + ",r=" + _clientNonce;
    }

    // Whether the server's part of the sign-in has been checked out.
    public bool ServerVerified { get; private set; }

    // The client's first message: the GS2 header, saying that no channel binding is used, and the bare part.
    public string ClientFirst => Gs2Header + _clientFirstBare;

    // The server's first message, "r=<nonce>,s=<salt>,i=<iterations>": an extension (m=) is refused, and so is a number of
    // rounds out of bounds. What is given back is the client's final message, its proof included.
    public string ClientFinal(string serverFirst)
    {
        string nonce = null, salt = null, iterations = null;
        foreach (var item in serverFirst.Split(','))
        {
            // Only the first r, s and i count; a repeat of any is ignored.
            if (item.StartsWith("r=", StringComparison.Ordinal)) nonce ??= item[2..];
            else if (item.StartsWith("s=", StringComparison.Ordinal)) salt ??= item[2..];
            else if (item.StartsWith("i=", StringComparison.Ordinal)) iterations ??= item[2..];
            else if (item.StartsWith("m=", StringComparison.Ordinal)) throw Failed("The server asks for an extension of SCRAM that this program does not have.");
        }
        if (nonce is null || salt is null || iterations is null) throw Failed("The server's part of the SCRAM sign-in is not what the mechanism prescribes.");
        // The server's nonce must extend this side's own.
        if (nonce.Length <= _clientNonce.Length || !nonce.StartsWith(_clientNonce, StringComparison.Ordinal))
            throw Failed("The server's part of the SCRAM sign-in does not belong to this sign-in.");
        byte[] saltBytes;
        try { saltBytes = Convert.FromBase64String(salt); }
        catch (FormatException) { throw Failed("The server's part of the SCRAM sign-in has a salt that cannot be read."); }
        if (!int.TryParse(iterations, NumberStyles.None, CultureInfo.InvariantCulture, out var iterationCount)
            || iterationCount < 1 || iterationCount > MostIterations)
            throw Failed($"The server asks for {iterations} rounds of hashing in the SCRAM sign-in, which is not a number this program goes along with.");

        // 32 bytes, the length of a SHA-256 output, as SCRAM-SHA-256 has it.
        var saltedPassword = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(_password), saltBytes, iterationCount, HashAlgorithmName.SHA256, 32);
        var clientKey = HMACSHA256.HashData(saltedPassword, "Client Key"u8);
        var storedKey = SHA256.HashData(clientKey);

        // The proof signs the whole exchange: the GS2 header as the channel binding, the nonce, and both first messages.
        var bind = Convert.ToBase64String(Encoding.ASCII.GetBytes(Gs2Header));
        var final = $"c={bind},r={nonce}";
        // The messages are joined with commas in this order, client first bare, server first,
        // client final without its proof; the server joins them the same way.
        var authenticationMessage = Encoding.UTF8.GetBytes(_clientFirstBare + "," + serverFirst + "," + final);
        var clientSignature = HMACSHA256.HashData(storedKey, authenticationMessage);
        // The proof is the client key XORed with the signature; both are 32 bytes, so the loop
        // covers every byte.
        for (var i = 0; i < clientSignature.Length; i++) clientSignature[i] ^= clientKey[i];

        _serverSignature = HMACSHA256.HashData(HMACSHA256.HashData(saltedPassword, "Server Key"u8), authenticationMessage);
        // Cleared once nothing more is made from them; the server signature is all that is kept.
        CryptographicOperations.ZeroMemory(saltedPassword);
        CryptographicOperations.ZeroMemory(clientKey);

        return final + ",p=" + Convert.ToBase64String(clientSignature);
    }

    // The server's final message: its signature on the sign-in, which proves that the server knows the password too. An "e="
    // in it is a refusal after all.
    public void VerifyServerFinal(string serverFinal)
    {
        // A server final before any server first has no signature to check against.
        if (_serverSignature is null)
            throw Failed("The server ended the SCRAM sign-in before it had begun.");
        foreach (var item in serverFinal.Split(','))
        {
            if (item.StartsWith("e=", StringComparison.Ordinal))
                throw Failed("The server refused the SCRAM sign-in: " + item[2..]);
            if (!item.StartsWith("v=", StringComparison.Ordinal))
                continue;
            // Room to spare, so that a signature of the wrong length decodes and then fails the comparison.
            var decoded = new byte[_serverSignature.Length + 4];
            // The length written decides what is compared, and FixedTimeEquals gives false on
            // unequal lengths.
            if (Convert.TryFromBase64String(item[2..], decoded, out var written) && CryptographicOperations.FixedTimeEquals(decoded.AsSpan(0, written), _serverSignature))
            {
                ServerVerified = true;
                return;
            }
            // Only the first v= counts; a wrong one ends the search rather than letting a later
            // one be tried.
            break;
        }
        throw Failed("The server could not prove that it knows this user's password: it is not the server it says it is, or something sits between it and this computer.");
    }

    // The password as SASLprep gives it: characters mapped to nothing dropped, other spaces made plain ones, NFKC applied.
    // Where that cannot be done, or gives something SASLprep prohibits, the password goes as typed rather than being refused.
    internal static string Prepare(string password)
    {
        // ASCII comes out of SASLprep the same as it went in, so the mapping and NFKC are skipped.
        if (Ascii.IsValid(password))
            return password;
        var sb = new StringBuilder(password.Length);
        foreach (var rune in password.EnumerateRunes())
        {
            switch (rune.Value)
            {
                case 0x00AD or 0x034F or 0x1806 or 0x180B or 0x180C or 0x180D or 0x200B or 0x200C or 0x200D or 0x2060 or 0xFE0F
                    or >= 0xFE00 and <= 0xFE0E or 0xFEFF:
                    continue;
                case 0x00A0 or 0x1680 or >= 0x2000 and <= 0x200A or 0x202F or 0x205F or 0x3000:
                    sb.Append(' ');
                    break;
                default:
                    sb.Append(rune.ToString());
                    break;
            }
        }
        // A password of nothing but characters mapped to nothing is left as typed, not sent empty.
        var normalized = sb.Length == 0 ? null : Nfkc(sb.ToString());
        if (string.IsNullOrEmpty(normalized))
            return password;
        foreach (var rune in normalized.EnumerateRunes())
        {
            var v = rune.Value;
            // Prohibited: controls, private use, unassigned code points and non-characters, bidirectional and tagging marks.
            var category = Rune.GetUnicodeCategory(rune);
            if (category is System.Globalization.UnicodeCategory.Control or System.Globalization.UnicodeCategory.Surrogate
                or System.Globalization.UnicodeCategory.PrivateUse or System.Globalization.UnicodeCategory.OtherNotAssigned
                || v is 0x0340 or 0x0341 or 0x06DD or 0x070F or 0x180E or 0x200E or 0x200F or 0x2028 or 0x2029
                || v is >= 0x202A and <= 0x202E or >= 0x2061 and <= 0x2063 or >= 0x206A and <= 0x206F or >= 0x2FF0 and <= 0x2FFB
                || v is >= 0xFDD0 and <= 0xFDEF or >= 0xFFF9 and <= 0xFFFD or >= 0x1D173 and <= 0x1D17A or 0xE0001 or >= 0xE0020 and <= 0xE007F
                || (v & 0xFFFE) == 0xFFFE)
                return password;
        }
        return normalized;
    }

    // NFKC by the platform: Windows' normaliser on Windows, string.Normalize elsewhere; null where it cannot be done.
    [DllImport("kernel32.dll", EntryPoint = "NormalizeString", ExactSpelling = true)]
    private static extern unsafe int NormalizeString(int form, char* source, int sourceLength, char* destination, int destinationLength);

    private static unsafe string Nfkc(string text)
    {
        try
        {
            // string.Normalize is used where there is no kernel32; Windows calls the system
            // function directly.
            if (!OperatingSystem.IsWindows()) return text.Normalize(NormalizationForm.FormKC);
            fixed (char* src = text)
            {
                // Measured first, so a result of any length can be had without guessing an upper bound for one.
                var length = NormalizeString(NormalizationKC, src, text.Length, null, 0);
                // A length of zero or less is the function's failure, and NFKC is given up.
                if (length <= 0) return null;
                var target = new char[length];
                fixed (char* dst = target)
                {
                    // The second call can write fewer characters than measured, so only the count
                    // written is used.
                    var written = NormalizeString(NormalizationKC, src, text.Length, dst, length);
                    return written > 0 ? new string(target, 0, written) : null;
                }
            }
        }
        catch (Exception error) when (error is ArgumentException or DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every sign-in failure is marked as a lost connection.
    /// </summary>
    private static DatabaseException Failed(string message) => new(message, null, true, null);
}
