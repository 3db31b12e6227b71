/*
 * Wraps a P-256 ECDSA key used as a link identity. Keys are generated here or imported from PKCS#8
 * or SubjectPublicKeyInfo bytes, and imported keys must pass a curve check before a LinkKey is
 * built. The constructor exports the public bytes once and derives the fingerprint from them, so
 * comparison and display both rest on those bytes. Signing and private export need the private
 * half, while verification works with either kind.
 */
using System.Security.Cryptography;
using Remote.Link.Crypto;
using Remote.Link.Secure;

namespace Remote.Link.Identity;

/// <summary>
/// A P-256 link key. The public half is its identity, fingerprinted as the
/// lower-case hex SHA-256 of its SubjectPublicKeyInfo bytes. Its signatures are
/// IEEE P1363, a fixed sixty-four bytes.
/// </summary>
public sealed class LinkKey : IDisposable
{
    private readonly BouncyEcdsa _key;

    /// <summary>
    /// Takes the SubjectPublicKeyInfo snapshot once, and Fingerprint and SameAs both use this array
    /// rather than a fresh export.
    /// </summary>
    private LinkKey(BouncyEcdsa key, bool hasPrivate)
    {
        _key = key;
        HasPrivateKey = hasPrivate;
        PublicKey = key.ExportSubjectPublicKeyInfo();
        Fingerprint = FingerprintOf(PublicKey);
    }

    public bool HasPrivateKey { get; }
    public byte[] PublicKey { get; }
    public string Fingerprint { get; }
    public string PublicKeyBase64 => Convert.ToBase64String(PublicKey);

    public static LinkKey Create() => new(BouncyEcdsa.Create(ECCurve.NamedCurves.nistP256), hasPrivate: true);

    /// <summary>
    /// Malformed PKCS#8 is not caught here and surfaces as the library's CryptographicException,
    /// unlike in FromPublic.
    /// </summary>
    public static LinkKey FromPrivate(ReadOnlySpan<byte> pkcs8)
    {
        var ecdsa = BouncyEcdsa.Create();
        ecdsa.ImportPkcs8PrivateKey(pkcs8, out _);
        Require(ecdsa);
        return new LinkKey(ecdsa, hasPrivate: true);
    }

    public static LinkKey FromPublic(ReadOnlySpan<byte> spki)
    {
        var ecdsa = BouncyEcdsa.Create();
        // A read count shorter than the input means bytes followed the key structure, and such
        // input is refused as bad_key.
        try { ecdsa.ImportSubjectPublicKeyInfo(spki, out var read); if (read != spki.Length) throw new LinkProtocolException("bad_key", "The public key has bytes after its end."); Require(ecdsa); }
        catch (CryptographicException ex) { ecdsa.Dispose(); throw new LinkProtocolException("bad_key", "The public key cannot be read: " + ex.Message); }
        return new LinkKey(ecdsa, hasPrivate: false);
    }

    public static LinkKey FromPublicBase64(string base64)
    {
        // Input that is not base64 gets the same bad_key code as a key that cannot be read.
        try { return FromPublic(Convert.FromBase64String(base64)); }
        catch (FormatException) { throw new LinkProtocolException("bad_key", "The public key is not base64."); }
    }

    public static string FingerprintOf(ReadOnlySpan<byte> spki) => Convert.ToHexStringLower(SHA256.HashData(spki));

    /// <summary>Up to the first eight groups of four characters, separated by spaces.</summary>
    public static string Readable(string fingerprint) => string.Join(' ',
        Enumerable.Range(0, Math.Min(8, fingerprint.Length / 4)).Select(i=>fingerprint.Substring(i*4, 4)));

    public byte[] ExportPrivate() => HasPrivateKey ? _key.ExportPkcs8PrivateKey()
        : throw new InvalidOperationException("This is a public key only.");

    /// <summary>
    /// Signs the SHA-256 of the data in P1363 form, r then s at 32 bytes each for P-256, which is
    /// why Verify demands exactly 64 bytes.
    /// </summary>
    public byte[] Sign(ReadOnlySpan<byte> data) =>
        HasPrivateKey ? _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
        : throw new InvalidOperationException("This is a public key only.");

    /// <summary>
    /// Any other length returns false without reaching VerifyData, so DER-encoded signatures are
    /// rejected rather than parsed.
    /// </summary>
    public bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature) =>
        signature.Length == 64
        && _key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>
    /// Compares the SPKI bytes in constant time, and arrays of different lengths compare unequal.
    /// </summary>
    public bool SameAs(LinkKey other) => CryptographicOperations.FixedTimeEquals(PublicKey, other.PublicKey);

    public void Dispose() => _key.Dispose();

    /// <summary>
    /// Reads only the public parameters and compares the curve's OID with the fixed value. On a
    /// mismatch it disposes the key itself before throwing, so callers need not.
    /// </summary>
    private static void Require(ECDsa key)
    {
        var parameters = key.ExportParameters(false);
        if (parameters.Curve.Oid.Value != "1.2.840.10045.3.1.7")
        {
            key.Dispose();
            throw new LinkProtocolException("bad_key", "Only P-256 keys are spoken.");
        }
    }

    /// <summary>
    /// The bytes a handshake message is signed over: the label in ASCII, a zero
    /// byte, then each of the parts.
    /// </summary>
    public static byte[] Labelled(string label, params ReadOnlySpan<byte[]> parts)
    {
        var bytes = new LinkWriter(64);
        bytes.Bytes(System.Text.Encoding.ASCII.GetBytes(label)).U8(0);
        foreach (var part in parts) bytes.Bytes(part);
        return bytes.ToArray();
    }
}
