namespace Welradex.Licensing;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Tells this copy whether it is the one that was published.
///
/// An executable without a signature is not judged. One whose signature does not verify
/// is foreign; one that verifies is foreign unless its code-signing certificate names the
/// publisher, or the vendor of the host that runs it, as its organization.
/// </summary>
internal static partial class Provenance
{
    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2 - Authenticode's verification policy.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = Guid.Parse("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>True when the running executable was signed by someone else.</summary>
    internal static bool IsForeign => Measured.Value;

    // One answer for the life of the process.
    private static readonly Lazy<bool> Measured = new(Measure);

    /// <summary>
    /// Runs once per process through Lazy. If it throws, Lazy keeps the exception, and every later
    /// read of IsForeign rethrows it.
    /// </summary>
    private static bool Measure()
    {
        // Off Windows no check is made, and the copy always counts as published.
        if (!OperatingSystem.IsWindows())
            return false;

        // No path, no identity to check.
        var path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path))
            return false;

        int result = VerifyTrust(path);
        // An unsigned file is not judged. Any other nonzero answer, such as an invalid or
        // untrusted signature, marks the copy foreign.
        if (result == TrustNoSignature)
            return false;
        if (result != 0)
            return true;

        var organization = SignerOrganization(path);
        // The match is exact and case-sensitive. A null organization equals neither name, so it
        // counts as foreign.
        return organization != Organization && organization != HostOrganization;
    }

    /// <summary>
    /// The organization named in the file's code-signing certificate, or null when the
    /// certificate is not for code signing, names none, or cannot be read.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? SignerOrganization(string path)
    {
        try
        {
            // CreateFromSignedFile yields the Authenticode signer certificate, which is reloaded
            // from its raw bytes to use the X509Certificate2 extension and name APIs.
            using var certificate = X509CertificateLoader.LoadCertificate(X509Certificate.CreateFromSignedFile(path).GetRawCertData());
            // A certificate with no enhanced key usage extension at all also fails this test.
            if (!certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                    .SelectMany(extension => extension.EnhancedKeyUsages.Cast<Oid>())
                    .Any(usage => usage.Value == CodeSigningUsage))
                return null;

            // Multi-valued RDNs are skipped, and the first single O attribute in enumeration order
            // wins.
            return certificate.SubjectName.EnumerateRelativeDistinguishedNames(true)
                .Where(name => !name.HasMultipleElements && name.GetSingleElementType().Value == OrganizationNameOid)
                .Select(name => name.GetSingleElementValue())
                .FirstOrDefault();
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// WinVerifyTrust's answer for the file: 0 when its signature verifies,
    /// TrustNoSignature when it carries none.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static int VerifyTrust(string path)
    {
        // The same settings, with the state action switched to close.
        WintrustData CloseAction(WintrustData open) => open with { dwStateAction = WtdStateActionClose };

        unsafe
        {
            // Pinning keeps the path pointer valid across both WinVerifyTrust calls, and info and
            // open stay on this stack frame for both.
            fixed (char* name = path)
            {
                var info = new WintrustFileInfo { cbStruct = (uint)sizeof(WintrustFileInfo), pcwszFilePath = (nint)name };
                // No UI is shown, revocation is not checked, and URL retrieval is cache-only.
                var open = new WintrustData
                {
                    cbStruct = (uint)sizeof(WintrustData),
                    dwUIChoice = WtdUiNone,
                    fdwRevocationChecks = WtdRevokeNone,
                    dwUnionChoice = WtdChoiceFile,
                    pInfo = (nint)(&info),
                    dwStateAction = WtdStateActionVerify,
                    dwProvFlags = WtdSaferFlag | WtdRevocationCheckNone | WtdCacheOnlyUrlRetrieval,
                };

                var genericVerifyV2 = GenericVerifyV2;
                int result = WinVerifyTrust(
                    hwnd: 0,
                    pgActionID: in genericVerifyV2,
                    pWVTData: (nint)(&open));

                // The state left open by the verify call is released by a close call.
                var close = CloseAction(open);
                // close is copied from open after the verify call, so it carries the hWVTStateData
                // that call stored. The close call's own answer is ignored, and the verify answer
                // is returned.
                WinVerifyTrust(hwnd: 0, pgActionID: in genericVerifyV2, pWVTData: (nint)(&close));

                return result;
            }
        }
    }
}
