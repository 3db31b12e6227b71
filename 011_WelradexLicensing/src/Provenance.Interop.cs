/*
 * Supplies the constants, native structures and WinVerifyTrust import that Provenance uses to
 * check the running executable's Authenticode signature and its signer's organization.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Welradex.Licensing;

internal static partial class Provenance
{
    private const string CodeSigningUsage = "1.3.6.1.5.5.7.3.3";
    private const string OrganizationNameOid = "2.5.4.10";
    private const string Organization = "WELRADEX LABS INC.";
    /// <summary>
    /// Measure treats this result as an unsigned file and returns false, rather than calling the
    /// copy foreign.
    /// </summary>
    private const int TrustNoSignature = -2146762496;
    private const string HostOrganization = "Microsoft Corporation";
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    /// <summary>
    /// Combined with the next two flags into dwProvFlags, so revocation is not checked and URL
    /// retrieval stays within the local cache.
    /// </summary>
    private const uint WtdRevocationCheckNone = 16;
    private const uint WtdSaferFlag = 256;
    private const uint WtdCacheOnlyUrlRetrieval = 4096;

    /// <summary>
    /// The fields stay in native order because the import reads this struct through a raw pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint cbStruct;

        public nint pPolicyCallbackData;

        public nint pSipClientData;

        public uint dwUIChoice;

        public uint fdwRevocationChecks;

        public uint dwUnionChoice;

        public nint pInfo;

        public uint dwStateAction;

        /// <summary>
        /// The verify call sets this; the close call's copy carries it back so that the state is
        /// released.
        /// </summary>
        public nint hWVTStateData;

        public nint pwszUrlReference;

        public uint dwProvFlags;

        public uint dwUIContext;

        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;

        public nint pcwszFilePath;

        public nint hFile;

        public nint pgKnownSubject;
    }

    [LibraryImport("wintrust.dll")]
    private static partial int WinVerifyTrust(nint hwnd, in Guid pgActionID, nint pWVTData);
}
