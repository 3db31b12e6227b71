using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using BigInteger = Org.BouncyCastle.Math.BigInteger;
#if NETFRAMEWORK
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
#endif

namespace Remote.Link.Crypto;

/// <summary>
/// ECDSA on the NIST curves, carried out by BouncyCastle: the link keys and SSH's ECDSA keys. Mono has no ECDsa of
/// its own (ECDsa.Create is not implemented there); the key goes in and out as .NET's ECParameters, so .NET's key
/// formats work on it where .NET has them.
/// </summary>
public sealed class BouncyEcdsa : ECDsa
{
    private readonly BouncyEcKey _key = new();

    public static new BouncyEcdsa Create() => new();

    public static new BouncyEcdsa Create(ECCurve curve)
    {
        var key = new BouncyEcdsa();
        key.GenerateKey(curve);
        return key;
    }

    public static new BouncyEcdsa Create(ECParameters parameters)
    {
        var key = new BouncyEcdsa();
        key.ImportParameters(parameters);
        return key;
    }

    public override void GenerateKey(ECCurve curve) => KeySizeValue = _key.Generate(curve);

    public override void ImportParameters(ECParameters parameters) => KeySizeValue = _key.Import(parameters);

    public override ECParameters ExportParameters(bool includePrivateParameters) => _key.Export(includePrivateParameters);

    /// <summary>The signature in IEEE P1363 form: r and s side by side, each as long as the field.</summary>
    public override byte[] SignHash(byte[] hash)
    {
        var signer = new ECDsaSigner();
        signer.Init(true, new ParametersWithRandom(_key.Private, new SecureRandom()));
        var rs = signer.GenerateSignature(hash);
        return [.. BigIntegers.AsUnsignedByteArray(_key.Size, rs[0]), .. BigIntegers.AsUnsignedByteArray(_key.Size, rs[1])];
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        if (signature.Length != 2 * _key.Size) return false;
        var signer = new ECDsaSigner();
        signer.Init(false, _key.Public);
        return signer.VerifySignature(hash, new BigInteger(1, signature, 0, _key.Size), new BigInteger(1, signature, _key.Size, _key.Size));
    }

#if NETFRAMEWORK
    // The key formats of newer .NET, which .NET Framework's ECDsa lacks.
    public byte[] ExportSubjectPublicKeyInfo() => SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_key.Public).GetDerEncoded();

    public byte[] ExportPkcs8PrivateKey() => PrivateKeyInfoFactory.CreatePrivateKeyInfo(_key.Private).GetDerEncoded();

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead) =>
        KeySizeValue = _key.Import(BouncyEcKey.Read(source, out bytesRead, d => PublicKeyFactory.CreateKey(SubjectPublicKeyInfo.GetInstance(d))));

    public void ImportPkcs8PrivateKey(ReadOnlySpan<byte> source, out int bytesRead) =>
        KeySizeValue = _key.Import(BouncyEcKey.Read(source, out bytesRead, d => PrivateKeyFactory.CreateKey(PrivateKeyInfo.GetInstance(d))));

    /// <summary>The password in bytes, as PBES2 takes it (UTF-8).</summary>
    public void ImportEncryptedPkcs8PrivateKey(ReadOnlySpan<byte> passwordBytes, ReadOnlySpan<byte> source, out int bytesRead)
    {
        char[] pass = System.Text.Encoding.UTF8.GetChars(passwordBytes.ToArray());
        KeySizeValue = _key.Import(BouncyEcKey.Read(source, out bytesRead, d => PrivateKeyFactory.DecryptKey(pass, EncryptedPrivateKeyInfo.GetInstance(d))));
    }

    /// <summary>A SEC1 "EC PRIVATE KEY", which names its curve.</summary>
    public void ImportECPrivateKey(ReadOnlySpan<byte> source, out int bytesRead) =>
        KeySizeValue = _key.Import(BouncyEcKey.Read(source, out bytesRead, d =>
        {
            var sec1 = ECPrivateKeyStructure.GetInstance(d);
            var curve = DerObjectIdentifier.GetInstance(sec1.Parameters ?? throw new CryptographicException("The key does not name its curve."));
            return new ECPrivateKeyParameters(sec1.GetKey(), new ECNamedDomainParameters(curve, ECNamedCurveTable.GetByOid(curve)));
        }));
#endif
}

/// <summary>
/// ECDH on the NIST curves, carried out by BouncyCastle: SSH's ecdh-sha2-nistp* exchanges and the link's handshake.
/// Mono has no ECDiffieHellman of its own.
/// </summary>
public sealed class BouncyEcdh : ECDiffieHellman
{
    private readonly BouncyEcKey _key = new();

    public static new BouncyEcdh Create(ECCurve curve)
    {
        var key = new BouncyEcdh();
        key.GenerateKey(curve);
        return key;
    }

    public static new BouncyEcdh Create(ECParameters parameters)
    {
        var key = new BouncyEcdh();
        key.ImportParameters(parameters);
        return key;
    }

    public override void GenerateKey(ECCurve curve) => KeySizeValue = _key.Generate(curve);

    public override void ImportParameters(ECParameters parameters) => KeySizeValue = _key.Import(parameters);

    public override ECParameters ExportParameters(bool includePrivateParameters) => _key.Export(includePrivateParameters);

    public override ECDiffieHellmanPublicKey PublicKey => new Half(_key.Export(false));

    /// <summary>The shared secret as it comes: the X coordinate of the shared point, as long as the field.</summary>
#if NETFRAMEWORK
    public byte[] DeriveRawSecretAgreement(ECDiffieHellmanPublicKey otherPartyPublicKey)
#else
    public override byte[] DeriveRawSecretAgreement(ECDiffieHellmanPublicKey otherPartyPublicKey)
#endif
    {
        var theirs = new BouncyEcKey();
        theirs.Import(otherPartyPublicKey.ExportParameters());
        var agreement = new ECDHBasicAgreement();
        agreement.Init(_key.Private);
        return BigIntegers.AsUnsignedByteArray(_key.Size, agreement.CalculateAgreement(theirs.Public));
    }

#if NETFRAMEWORK
    // .NET Framework asks these of every ECDiffieHellman.
    public override byte[] DeriveKeyMaterial(ECDiffieHellmanPublicKey otherPartyPublicKey) =>
        DeriveKeyFromHash(otherPartyPublicKey, HashAlgorithmName.SHA256, null, null);

    public override byte[] DeriveKeyFromHash(ECDiffieHellmanPublicKey otherPartyPublicKey, HashAlgorithmName hashAlgorithm, byte[]? secretPrepend, byte[]? secretAppend)
    {
        using var hash = IncrementalHash.CreateHash(hashAlgorithm);
        hash.AppendData([.. secretPrepend ?? [], .. DeriveRawSecretAgreement(otherPartyPublicKey), .. secretAppend ?? []]);
        return hash.GetHashAndReset();
    }
#endif

    private sealed class Half : ECDiffieHellmanPublicKey
    {
        private readonly ECParameters _parameters;

#if NETFRAMEWORK
        public Half(ECParameters parameters) : base([]) => _parameters = parameters;

        public override string ToXmlString() => throw new PlatformNotSupportedException();
#else
        public Half(ECParameters parameters) => _parameters = parameters;
#endif

        public override ECParameters ExportParameters() => _parameters;
    }
}

/// <summary>The key of the two classes above: its curve, public point and, where there is one, private scalar.</summary>
internal sealed class BouncyEcKey
{
    private ECPublicKeyParameters? _public;
    private ECPrivateKeyParameters? _private;

    public ECPublicKeyParameters Public => _public ?? throw new CryptographicException("There is no key.");
    public ECPrivateKeyParameters Private => _private ?? throw new CryptographicException("The key has no private part.");

    /// <summary>The length of a coordinate, and of each half of a signature, in bytes.</summary>
    public int Size => (Public.Parameters.Curve.FieldSize + 7) / 8;

    public int Generate(ECCurve curve)
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(Domain(curve), new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return Import(pair.Private);
    }

    /// <summary>Takes the parameters as .NET's import does: the point must lie on the curve, and without one it is
    /// worked out from the private scalar.</summary>
    public int Import(ECParameters parameters)
    {
        var domain = Domain(parameters.Curve);
        try
        {
            var d = parameters.D is null ? null : new BigInteger(1, parameters.D);
            var q = parameters.Q.X is null || parameters.Q.Y is null
                ? domain.G.Multiply(d ?? throw new CryptographicException("The key has neither a point nor a private part.")).Normalize()
                : domain.Curve.ValidatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y));
            _public = new ECPublicKeyParameters(q, domain);
            _private = d is null ? null : new ECPrivateKeyParameters(d, domain);
        }
        catch (ArgumentException ex)
        {
            throw new CryptographicException(ex.Message, ex);
        }
        return domain.Curve.FieldSize;
    }

    public int Import(AsymmetricKeyParameter key)
    {
        var domain = (key as ECKeyParameters)?.Parameters as ECNamedDomainParameters
            ?? throw new CryptographicException("The key is not one on a named curve.");
        _private = key as ECPrivateKeyParameters;
        _public = key as ECPublicKeyParameters ?? new ECPublicKeyParameters(domain.G.Multiply(_private!.D).Normalize(), domain);
        return domain.Curve.FieldSize;
    }

    public ECParameters Export(bool includePrivate)
    {
        var q = Public.Q.Normalize();
        return new ECParameters
        {
            Curve = ECCurve.CreateFromValue(((ECNamedDomainParameters)Public.Parameters).Name.Id),
            Q = new ECPoint
            {
                X = BigIntegers.AsUnsignedByteArray(Size, q.AffineXCoord.ToBigInteger()),
                Y = BigIntegers.AsUnsignedByteArray(Size, q.AffineYCoord.ToBigInteger()),
            },
            D = includePrivate ? BigIntegers.AsUnsignedByteArray(Size, Private.D) : null,
        };
    }

    /// <summary>A curve .NET names by its OID, as BouncyCastle has it.</summary>
    private static ECNamedDomainParameters Domain(ECCurve curve)
    {
        var oid = curve.Oid?.Value is { } value ? new DerObjectIdentifier(value) : null;
        var x9 = oid is null ? null : ECNamedCurveTable.GetByOid(oid);
        return x9 is null ? throw new CryptographicException("The curve is not a named one this program has.") : new ECNamedDomainParameters(oid, x9);
    }

#if NETFRAMEWORK
    /// <summary>One DER value from the start of source, turned into a key; what BouncyCastle finds wrong is a
    /// CryptographicException, as with .NET's own readers.</summary>
    public static AsymmetricKeyParameter Read(ReadOnlySpan<byte> source, out int bytesRead, Func<Asn1Object, AsymmetricKeyParameter> key)
    {
        try
        {
            var value = new Asn1InputStream(source.ToArray()).ReadObject() ?? throw new CryptographicException("The key is empty.");
            bytesRead = value.GetDerEncoded().Length;
            return key(value);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidCastException or InvalidOperationException or SecurityUtilityException or InvalidCipherTextException)
        {
            throw new CryptographicException(ex.Message, ex);
        }
    }
#endif
}
