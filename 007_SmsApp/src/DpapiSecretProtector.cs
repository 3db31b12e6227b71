using System.Security.Cryptography;
using System.Text;
using Sms.Accounts;

namespace Sms.App;

/// <summary>The Twilio secret bound to the Windows account of the user who saved it.</summary>
internal sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// The same bytes must be given to Unprotect, or secrets protected with them can no longer be
    /// read.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Welradex.Sms.Account.Secret.v1");

    public string Protect(string secret) => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser));

    public string Unprotect(string protectedSecret)
    {
        try
        {
            // A string that is not Base64 fails with FormatException; data of another user or
            // computer fails with CryptographicException.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Both failures become InvalidOperationException, which is the one callers catch.
            throw new InvalidOperationException("The saved Twilio secret cannot be decrypted (it was saved by another Windows user or on another computer): enter it again under File, Twilio account.", ex);
        }
    }
}
