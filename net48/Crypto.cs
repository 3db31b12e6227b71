// Cryptography of newer .NET that .NET Framework lacks, or that Mono does not carry out: AES-GCM over BouncyCastle,
// HKDF (RFC 5869) over HMAC, loading a certificate, the parts of a distinguished name, and a PEM public key.
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography
{
    internal sealed class AesGcm : IDisposable
    {
        private readonly byte[] _key;
        private readonly int _tagSize;

        public AesGcm(byte[] key, int tagSizeInBytes)
        {
            _key = (byte[])key.Clone();
            _tagSize = tagSizeInBytes;
        }

        public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
        {
            // BouncyCastle writes the ciphertext with the tag after it.
            byte[] sealedText = Run(true, nonce, plaintext, associatedData);
            sealedText.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
            sealedText.AsSpan(plaintext.Length, _tagSize).CopyTo(tag);
        }

        public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
        {
            byte[] sealedText = new byte[ciphertext.Length + tag.Length];
            ciphertext.CopyTo(sealedText);
            tag.CopyTo(sealedText.AsSpan(ciphertext.Length));
            Run(false, nonce, sealedText, associatedData).CopyTo(plaintext);
        }

        private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> input, ReadOnlySpan<byte> associatedData)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
            byte[] output = new byte[gcm.GetOutputSize(input.Length)];
            int length = gcm.ProcessBytes(input.ToArray(), 0, input.Length, output, 0);
            try { gcm.DoFinal(output, length); }
            catch (InvalidCipherTextException ex) { throw new AuthenticationTagMismatchException("The computed authentication tag did not match the input authentication tag.", ex); }
            return output;
        }

        public void Dispose() => Array.Clear(_key, 0, _key.Length);
    }

    internal static class HKDF
    {
        public static byte[] DeriveKey(HashAlgorithmName hashAlgorithmName, byte[] ikm, int outputLength, byte[]? salt = null, byte[]? info = null)
        {
            Func<byte[], HMAC> hmac = hashAlgorithmName.Name switch
            {
                "SHA256" => key => new HMACSHA256(key),
                "SHA384" => key => new HMACSHA384(key),
                "SHA512" => key => new HMACSHA512(key),
                "SHA1" => key => new HMACSHA1(key),
                _ => throw new CryptographicException($"HKDF over {hashAlgorithmName.Name} is not supported here."),
            };
            // Extract: the pseudorandom key is the HMAC of the input key under the salt (zeros when there is none).
            byte[] prk, zeros;
            using (var probe = hmac([])) zeros = new byte[probe.HashSize / 8];
            using (var extract = hmac(salt is { Length: > 0 } ? salt : zeros))
                prk = extract.ComputeHash(ikm);
            // Expand: T(n) = HMAC(PRK, T(n-1) | info | n), until there are enough bytes.
            var output = new byte[outputLength];
            byte[] previous = [];
            using var expand = hmac(prk);
            for (int done = 0, counter = 1; done < outputLength; counter++)
            {
                previous = expand.ComputeHash([.. previous, .. info ?? [], (byte)counter]);
                int take = Math.Min(previous.Length, outputLength - done);
                Array.Copy(previous, 0, output, done, take);
                done += take;
            }
            return output;
        }
    }

    internal static class CryptoPolyfill
    {
        extension(ECDsa key)
        {
            /// <summary>Imports an EC public key from its PEM ("-----BEGIN PUBLIC KEY-----", SubjectPublicKeyInfo).</summary>
            public void ImportFromPem(string input)
            {
                string base64 = string.Concat(input.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("-----", StringComparison.Ordinal)));
                var info = new AsnReader(Convert.FromBase64String(base64), AsnEncodingRules.DER).ReadSequence();
                var algorithm = info.ReadSequence();
                if (algorithm.ReadObjectIdentifier() != "1.2.840.10045.2.1")
                    throw new CryptographicException("The PEM holds no EC public key.");
                string curve = algorithm.ReadObjectIdentifier();
                byte[] point = info.ReadBitString(out _);
                // An uncompressed point: 4, then X and Y of equal length.
                if (point.Length < 3 || point[0] != 4) throw new CryptographicException("The EC public key is not an uncompressed point.");
                int size = (point.Length - 1) / 2;
                key.ImportParameters(new ECParameters
                {
                    Curve = ECCurve.CreateFromValue(curve),
                    Q = new ECPoint { X = point.AsSpan(1, size).ToArray(), Y = point.AsSpan(1 + size, size).ToArray() },
                });
            }
        }
    }
}

namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509CertificateLoader
    {
        public static X509Certificate2 LoadCertificate(byte[] data) => new(data);
    }

    /// <summary>One relative distinguished name of a certificate's subject or issuer: a SET of type-and-value pairs.</summary>
    internal sealed class X500RelativeDistinguishedName
    {
        private readonly List<(Oid Type, string? Value)> _elements;

        internal X500RelativeDistinguishedName(List<(Oid Type, string? Value)> elements) => _elements = elements;

        public bool HasMultipleElements => _elements.Count > 1;

        public Oid GetSingleElementType() => HasMultipleElements ? throw new InvalidOperationException("The name has several elements.") : _elements[0].Type;

        public string? GetSingleElementValue() => HasMultipleElements ? throw new InvalidOperationException("The name has several elements.") : _elements[0].Value;
    }

    internal static class X500Polyfill
    {
        extension(X500DistinguishedName name)
        {
            public IEnumerable<X500RelativeDistinguishedName> EnumerateRelativeDistinguishedNames(bool reversed = true)
            {
                var names = new List<X500RelativeDistinguishedName>();
                var sequence = new AsnReader(name.RawData, AsnEncodingRules.DER).ReadSequence();
                while (sequence.HasData)
                {
                    var set = sequence.ReadSetOf();
                    var elements = new List<(Oid, string?)>();
                    while (set.HasData)
                    {
                        var pair = set.ReadSequence();
                        var type = new Oid(pair.ReadObjectIdentifier());
                        // A value that is some kind of string is read as one; another kind has no text.
                        string? value = pair.PeekTag().TagClass == TagClass.Universal && pair.PeekTag().TagValue is 12 or 19 or 20 or 22 or 26 or 28 or 30
                            ? pair.ReadCharacterString((UniversalTagNumber)pair.PeekTag().TagValue) : null;
                        elements.Add((type, value));
                    }
                    names.Add(new X500RelativeDistinguishedName(elements));
                }
                // The encoding holds the names from the root down; reversed lists them as they are written, the most specific first.
                if (reversed) names.Reverse();
                return names;
            }
        }
    }
}
