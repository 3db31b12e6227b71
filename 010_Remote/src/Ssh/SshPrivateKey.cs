using System.Numerics;
using System.Security.Cryptography;
using Remote.Ssh.Crypto;

namespace Remote.Ssh;

/// <summary>A key with its private half, which is what a client authenticates with when there is
/// no agent to sign for it.</summary>
public sealed class SshPrivateKey : ISshSigner, IDisposable
{
    private readonly byte[]? _ed25519Seed;
    private readonly RSA? _rsa;
    private readonly ECDsa? _ecdsa;

    private SshPrivateKey(SshPublicKey publicKey, string comment, byte[]? seed, RSA? rsa, ECDsa? ecdsa)
    {
        PublicKey = publicKey;
        Comment = comment;
        _ed25519Seed = seed;
        _rsa = rsa;
        _ecdsa = ecdsa;
    }

    public SshPublicKey PublicKey { get; }
    public string Comment { get; }

    /// <summary>A key from an Ed25519 seed, the 32 bytes that are the private key.</summary>
    public static SshPrivateKey FromEd25519Seed(ReadOnlySpan<byte> seed, string comment = "")
    {
        if (seed.Length != Ed25519.SeedSize)
        {
            throw new SshKeyException("An Ed25519 private key is 32 bytes.");
        }
        var blob = new SshWriter().String("ssh-ed25519").Binary(Ed25519.PublicKeyFromSeed(seed)).ToArray();
        // Going through Parse gives the same checks and blob form as a key from a server.
        return new SshPrivateKey(SshPublicKey.Parse(blob), comment, seed.ToArray(), null, null);
    }

    /// <summary>An RSA key that already exists, in whatever size it is.</summary>
    public static SshPrivateKey FromRsa(RSA rsa, string comment = "")
    {
        // Only the public half is exported, to build the blob; the RSA object itself is kept and
        // does the signing.
        var p = rsa.ExportParameters(false);
        var blob = new SshWriter().String("ssh-rsa").MpInt(p.Exponent!).MpInt(p.Modulus!).ToArray();
        return new SshPrivateKey(SshPublicKey.Parse(blob), comment, null, rsa, null);
    }

    /// <summary>An ECDSA key on one of the curves SSH uses.</summary>
    public static SshPrivateKey FromEcdsa(ECDsa ecdsa, string comment = "")
    {
        var p = ecdsa.ExportParameters(false);
        // The coordinate length, not the curve name, picks the SSH name, so any curve with 32, 48
        // or 66 byte coordinates is accepted here.
        var size = p.Q.X!.Length;
        // SSH names only these three curves, and the size of a coordinate tells them apart
        var name = size is 32 ? "nistp256" : size is 48 ? "nistp384" : size is 66 ? "nistp521"
            : throw new SshKeyException("The key is on a curve SSH does not use (it has nistp256, nistp384 and nistp521).");
        var point = new byte[1 + 2 * size];
        // 4 marks an uncompressed point, which Parse requires.
        point[0] = 4;
        p.Q.X.CopyTo(point, 1);
        p.Q.Y!.CopyTo(point, 1 + size);
        var blob = new SshWriter().String("ecdsa-sha2-" + name).String(name).Binary(point).ToArray();
        return new SshPrivateKey(SshPublicKey.Parse(blob), comment, null, null, ecdsa);
    }

    /// <summary>Signs with the key, with whichever of its algorithms the signature asks for.</summary>
    public ValueTask<byte[]> SignAsync(string algorithm, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        => ValueTask.FromResult(Sign(algorithm, data.Span));

    public byte[] Sign(string algorithm, ReadOnlySpan<byte> data)
    {
        // An RSA key can be asked for rsa-sha2-256, rsa-sha2-512 or ssh-rsa; other keys only for
        // their own type.
        if (SshPublicKey.KeyTypeOf(algorithm) != PublicKey.Type)
        {
            throw new SshKeyException($"A {PublicKey.Type} key cannot make a {algorithm} signature.");
        }
        if (_ed25519Seed is { } seed)
        {
            return new SshWriter().String(algorithm).Binary(Ed25519.Sign(seed, data)).ToArray();
        }
        if (_rsa is { } rsa)
        {
            var signature = rsa.SignData(data, SshPublicKey.RsaHash(algorithm), RSASignaturePadding.Pkcs1);
            return new SshWriter().String(algorithm).Binary(signature).ToArray();
        }
        {
            // SSH sends an ECDSA signature as two separate numbers, while .NET gives the two side
            // by side in one run of bytes, which is why they are taken apart here
            var signature = _ecdsa!.SignData(data, SshPublicKey.EcdsaHash(algorithm), DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            // The two halves are of equal length, r first then s; MpInt strips their leading zeros
            // and adds one where the top bit is set.
            var half = signature.Length / 2;
            var contents = new SshWriter().MpInt(signature.AsSpan(0, half)).MpInt(signature.AsSpan(half)).ToArray();
            return new SshWriter().String(algorithm).Binary(contents).ToArray();
        }
    }

    /// <summary>
    /// The seed is zeroed in place, so the key can no longer sign once disposed; the RSA and ECDsa
    /// objects passed in are disposed with it.
    /// </summary>
    public void Dispose()
    {
        if (_ed25519Seed != null)
        {
            CryptographicOperations.ZeroMemory(_ed25519Seed);
        }
        _rsa?.Dispose();
        _ecdsa?.Dispose();
    }
}
