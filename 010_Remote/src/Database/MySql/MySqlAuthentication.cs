using System.Security.Cryptography;
using System.Text;

namespace Remote.Database.MySql;

// The ways of signing in to MySQL, and what each sends in place of the password
// (https://dev.mysql.com/doc/dev/mysql-server/8.5.0/page_caching_sha2_authentication_exchanges.html,
// https://dev.mysql.com/doc/dev/mysql-server/8.5.0/page_protocol_com_change_user.html). Which
// one is used, and when what is sent, is up to the connection.
internal static class MySqlAuthentication
{
    public const string NativePassword = "mysql_native_password";
    public const string CachingSha2Password = "caching_sha2_password";
    public const string Sha256Password = "sha256_password";
    public const string ClearPassword = "mysql_clear_password";
    public const string OldPassword = "mysql_old_password";

    // The results of a look in the server's cache, in the exchange caching_sha2_password has
    // after its own.
    public const byte FastAuthenticationSucceeded = 0x03;
    public const byte FullAuthenticationNeeded = 0x04;

    // The requests for the server's RSA key: by sha256_password, and by caching_sha2_password.
    public const byte Sha256KeyRequest = 0x01;
    public const byte CachingSha2KeyRequest = 0x02;

    /// <summary>
    /// mysql_old_password is left out, so a handshake that names it falls back to
    /// mysql_native_password. Only a switch request from the server sets it, and FirstAnswer then
    /// refuses it.
    /// </summary>
    public static bool Known(string plugin) =>
        plugin == NativePassword || plugin == CachingSha2Password || plugin == Sha256Password ||
        plugin == ClearPassword;

    // What these two send in place of the password: a hash of it, xor-ed with a hash that
    // takes in the server's scramble. An empty password is sent as nothing.
    public static byte[] NativeScramble(string password, ReadOnlySpan<byte> scramble)
    {
        // No bytes at all, rather than the hash of an empty string, are what stands for an account
        // without a password.
        if (password.Length == 0)
        {
            return [];
        }
        byte[] first = SHA1.HashData(Encoding.UTF8.GetBytes(password));
        byte[] second = SHA1.HashData(first);
        // For mysql_native_password the scramble comes before the double hash. CachingSha2Scramble
        // puts them the other way round, and the server rejects the answer if the order is
        // swapped.
        byte[] hash = SHA1.HashData([..scramble, ..second]);
        // The result is as long as the digest: 20 bytes here, 32 for SHA-256.
        return Xor(first, hash);
    }

    public static byte[] CachingSha2Scramble(string password, ReadOnlySpan<byte> scramble)
    {
        if (password.Length == 0)
        {
            return [];
        }
        byte[] first = SHA256.HashData(Encoding.UTF8.GetBytes(password));
        byte[] second = SHA256.HashData(first);
        // Unlike mysql_native_password, the double hash comes first and the scramble after it.
        byte[] hash = SHA256.HashData([..second, ..scramble]);
        return Xor(first, hash);
    }

    // The password as it is, with the NUL MySQL keeps at its end, for a line under TLS.
    public static byte[] ClearText(string password)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(password);
        // For example, "abc" becomes the four bytes 61 62 63 00.
        return [..bytes, 0];
    }

    // The password for a line without TLS: with its NUL, xor-ed with the scramble of the
    // handshake so it cannot be replayed, and encrypted with the server's RSA key.
    public static byte[] EncryptPassword(string password, ReadOnlySpan<byte> scramble, ReadOnlySpan<byte> publicKeyPem)
    {
        if (scramble.IsEmpty)
        {
            throw MySqlWire.NotTheProtocol("a sign-in without a scramble");
        }
        byte[] bytes = ClearText(password);
        for (int i = 0; i < bytes.Length; i++)
        {
            // The scramble repeats as often as the password needs. With a 20-byte scramble, byte
            // 20 of the password is xor-ed with scramble[0] again.
            bytes[i] ^= scramble[i % scramble.Length];
        }
        RSA rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(Encoding.ASCII.GetString(publicKeyPem));
            // The padding is OAEP with SHA-1, which the server undoes with its private key.
            return rsa.Encrypt(bytes, RSAEncryptionPadding.OaepSHA1);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            // The sign-in cannot go on without the encrypted password, so the line is given up.
            throw new DatabaseException("The server's RSA key, which the password is to be encrypted with, could not be used: " + ex.Message, null, connectionLost: true, ex);
        }
        finally
        {
            rsa.Dispose();
        }
    }

    /// <summary>
    /// Right has to be at least as long as left; only left's length is walked.
    /// </summary>
    private static byte[] Xor(byte[] left, byte[] right)
    {
        byte[] result = new byte[left.Length];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = (byte)(left[i] ^ right[i]);
        }
        return result;
    }
}
