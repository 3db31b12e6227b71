using System.Security.Cryptography;
using System.Text;

using Remote.Link.Crypto;
using Remote.Link.Identity;

namespace Remote.Link.Secure;

/// <summary>
/// The handshake: each side's ephemeral key, the transcript both sign, the keys the two derive.
/// </summary>
/// <remarks>
/// <para>
/// The viewer's hello carries its ephemeral P-256 point, a 32-octet random and its identity's public
/// key. The Host's hello carries the same for the Host, plus the Host's signature over the viewer's
/// hello and the unsigned part of its own.
/// </para>
/// <para>
/// The viewer's proof signs both hellos, including the Host's signature. Both peers run the key
/// agreement and HKDF the shared secret, with the SHA-256 of both hellos as salt, into the session keys.
/// </para>
/// </remarks>
public static class Handshake
{
    /// <summary>The message type of a viewer's hello - 1.</summary>
    public const byte ViewerHelloType = 1;

    /// <summary>The message type of a Host's hello - 2.</summary>
    public const byte HostHelloType = 2;

    /// <summary>The message type of a sealed record - 16.</summary>
    public const byte SealedType = 16;

    /// <summary>The framing version this implementation speaks - 1.</summary>
    public const byte Version = 1;

    /// <summary>
    /// Distinct labels for the two transcripts keep a Host signature from being replayed as a
    /// viewer proof over the same bytes, and the reverse.
    /// </summary>
    private const string HostLabel = "remote-link v1 host";

    private const string ViewerLabel = "remote-link v1 viewer";

    /// <summary>
    /// Changing this info string or either label changes every derived key and signature, so both
    /// peers must change together.
    /// </summary>
    private static readonly byte[] KeysInfo = Encoding.ASCII.GetBytes("remote-link v1 keys");

    /// <summary>The transcript the Host's signature covers - the viewer's hello and the Host's unsigned hello, hashed.</summary>
    public static byte[] HostTranscript(ReadOnlySpan<byte> viewerHello, ReadOnlySpan<byte> unsignedHostHello) =>
        SHA256.HashData(LinkKey.Labelled(HostLabel, [viewerHello.ToArray(), unsignedHostHello.ToArray()]));

    /// <summary>The transcript the viewer's proof signs - both hellos, including the Host's signature.</summary>
    public static byte[] ViewerTranscript(ReadOnlySpan<byte> viewerHello, ReadOnlySpan<byte> hostHello) =>
        SHA256.HashData(LinkKey.Labelled(ViewerLabel, [viewerHello.ToArray(), hostHello.ToArray()]));

    /// <summary>The viewer's proof, base64.</summary>
    public static string ViewerProof(LinkKey viewer, ReadOnlySpan<byte> viewerHello, ReadOnlySpan<byte> hostHello) =>
        Convert.ToBase64String(viewer.Sign(ViewerTranscript(viewerHello, hostHello)));

    /// <summary>
    /// A fresh P-256 key for the session.
    /// </summary>
    public static BouncyEcdh NewEphemeral() => BouncyEcdh.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>Our side's point: the 65 octets a hello carries.</summary>
    public static byte[] PointOf(ECDiffieHellman key)
    {
        // The X and Y copies assume both coordinates export as exactly 32 octets, the P-256 field
        // size; the 0x04 prefix marks the point as uncompressed.
        ECParameters parameters = key.ExportParameters(false);
        byte[] point = new byte[65];
        point[0] = 4;
        parameters.Q.X!.CopyTo(point, 1);
        parameters.Q.Y!.CopyTo(point, 33);
        return point;
    }

    /// <summary>The Viewer's hello - its ephemeral point, its random, its identity's public key.</summary>
    public static byte[] ViewerHello(ECDiffieHellman ephemeral, ReadOnlySpan<byte> random, LinkKey identity) =>
        new LinkWriter(200)
            .U8(ViewerHelloType).U8(Version).Bytes(PointOf(ephemeral)).Bytes(random)
                .Blob16(identity.PublicKey).ToArray();

    /// <summary>The Host's hello - its own half, followed by its signature over the viewer's hello and that half.</summary>
    /// <param name="viewerHello">The Viewer's hello this reply answers.</param>
    /// <param name="ephemeral">This Host's ephemeral key.</param>
    /// <param name="random">This reply's 32-octet random.</param>
    /// <param name="identity">This Host's identity - its key signs the transcript.</param>
    public static byte[] HostHello(ReadOnlySpan<byte> viewerHello, ECDiffieHellman ephemeral, ReadOnlySpan<byte> random, LinkKey identity)
    {
        // The writer is kept open so the signature can be appended to the very bytes it covers.
        LinkWriter unsigned =
            new LinkWriter(300)
                .U8(HostHelloType).U8(Version).Bytes(PointOf(ephemeral)).Bytes(random)
                .Blob16(identity.PublicKey);
        byte[] inner = unsigned.ToArray();
        byte[] signature = identity.Sign(HostTranscript(viewerHello, inner));
        // The signature comes last, which is why ReadHostHello can cut the signed part at the
        // position just before it.
        return unsigned.Blob16(signature).ToArray();
    }

    /// <summary>A Viewer's hello, read from its record.</summary>
    public static ViewerHelloMessage ReadViewerHello(ReadOnlySpan<byte> record)
    {
        LinkReader reader = new(record);
        if (reader.U8() != ViewerHelloType)
            throw new LinkProtocolException("unexpected", "The first record is not a ViewerHello.");
        byte version = reader.U8();
        if (version != Version)
            throw new LinkProtocolException("unsupported_version", $"The viewer speaks version {version}; this side speaks {Version}.");
        byte[] point = reader.Bytes(65).ToArray();
        byte[] random = reader.Bytes(32).ToArray();
        byte[] identity = reader.Blob16().ToArray();
        // Trailing bytes are refused so that no unsigned extra data can ride alongside the hello.
        if (reader.Remaining != 0)
            throw new LinkProtocolException("bad_hello", "The ViewerHello is longer than its layout.");
        return new ViewerHelloMessage(point, random, identity);
    }

    /// <summary>A Host's hello, read and its signature checked against the Viewer's hello it answers.</summary>
    /// <param name="viewerHello">
    /// The Viewer's hello this reply answers, message type and all as the viewer wrote it.
    /// </param>
    /// <param name="record">The message body, exactly as read off the wire.</param>
    public static HostHelloMessage ReadHostHello(ReadOnlySpan<byte> viewerHello, ReadOnlySpan<byte> record)
    {
        LinkReader reader = new(record);
        if (reader.U8() != HostHelloType)
            throw new LinkProtocolException("unexpected", "The answer is not a HostHello.");
        byte version = reader.U8();
        if (version != Version)
            throw new LinkProtocolException("unsupported_version", $"The Host speaks version {version}; this side speaks {Version}.");
        byte[] point = reader.Bytes(65).ToArray();
        byte[] random = reader.Bytes(32).ToArray();
        byte[] identity = reader.Blob16().ToArray();
        // The signed span runs from the type byte through the identity, exactly as HostHello wrote
        // it.
        int innerEnd = reader.Position;
        byte[] signature = reader.Blob16().ToArray();
        if (reader.Remaining != 0)
            throw new LinkProtocolException("bad_hello", "The HostHello is longer than its layout.");
        using LinkKey host = LinkKey.FromPublic(identity);
        // This shows only that the hello was signed by the key it carries; whether that key
        // belongs to the expected Host is for the caller to decide.
        if (!host.Verify(HostTranscript(viewerHello, record[..innerEnd]), signature))
            throw new LinkProtocolException("bad_signature", "The Host's signature over the handshake does not check.");
        return new HostHelloMessage(point, random, identity);
    }

    /// <summary>The record keys both sides derive, bound to the transcript.</summary>
    /// <remarks>
    /// The four keys split a single 72-octet HKDF output: viewer-to-host key (32), host-to-viewer
    /// key (32), viewer-to-host salt (4), host-to-viewer salt (4).
    /// </remarks>
    public static SessionKeys DeriveKeys(BouncyEcdh ours, ReadOnlySpan<byte> theirPoint, ReadOnlySpan<byte> viewerHello, ReadOnlySpan<byte> hostHello)
    {
        // Only the 65-octet uncompressed form is accepted: 0x04, then 32 octets of X and 32 of Y.
        if (theirPoint.Length != 65 || theirPoint[0] != 4)
            throw new LinkProtocolException("bad_key", "The ephemeral key is not an uncompressed P-256 point.");
        ECParameters parameters = new()
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = theirPoint.Slice(1, 32).ToArray(), Y = theirPoint.Slice(33, 32).ToArray() },
        };
        byte[] shared;
        try
        {
            using ECDiffieHellman theirs = BouncyEcdh.Create(parameters);
            // Creating the key from the peer's point is what rejects coordinates that are not on
            // the curve, and that failure becomes bad_key.
            shared = ours.DeriveRawSecretAgreement(theirs.PublicKey);
        }
        catch (CryptographicException ex)
        {
            throw new LinkProtocolException("bad_key", $"The ephemeral key is not a point of P-256: {ex.Message}");
        }
        // The salt binds both hello messages: either side changing one of its own contributions - its
        // ephemeral point, its random, its identity - derives different record keys.
        byte[] salt = SHA256.HashData([.. viewerHello, .. hostHello]);
        // The 72 octets requested cover 32 + 32 + 4 + 4, the slices taken below.
        byte[] full = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 72,
            salt: salt, info: KeysInfo);
        // The shared secret is not needed once the keys are derived from it.
        CryptographicOperations.ZeroMemory(shared);
        // Each direction gets its own key and salt, so no key is shared between the two
        // directions.
        return new SessionKeys(
            full[..32],
            full[32..64],
            full[64..68],
            full[68..72]);
    }
}

/// <summary>A Viewer's hello, as read - its three components, raw.</summary>
public sealed record ViewerHelloMessage(byte[] Point, byte[] Random, byte[] Identity);

/// <summary>A Host's hello, as read and verified - its three components, raw.</summary>
public sealed record HostHelloMessage(byte[] Point, byte[] Random, byte[] Identity);

/// <summary>The two 32-octet record keys and their 4-octet salts both sides derive.</summary>
public sealed record SessionKeys(byte[] ViewerToHost, byte[] HostToViewer, byte[] ViewerToHostSalt, byte[] HostToViewerSalt);
