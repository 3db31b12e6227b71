// Cryptography of newer .NET that .NET Framework lacks, over its own algorithms and BouncyCastle: RSA keys from PKCS#1,
// PKCS#8 (also encrypted) and PEM, ECDSA signatures in the IEEE P1363 form (the only one .NET Framework makes), the
// exception a wrong AES-GCM tag throws, one-call HMAC, PBKDF2, CBC and ECB, hashing from and into spans, and
// BouncyCastle's MACs over spans (its .NET Framework build takes arrays only).
using System.Text;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    internal enum DSASignatureFormat
    {
        IeeeP1363FixedFieldConcatenation,
        Rfc3279DerSequence,
    }

    internal sealed class AuthenticationTagMismatchException(string message, Exception? inner = null) : CryptographicException(message, inner);

    internal static class KeysPolyfill
    {
        extension(ECDsa key)
        {
            public byte[] SignData(ReadOnlySpan<byte> data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat) =>
                key.SignHash(Hash(data, hashAlgorithm, signatureFormat));

            public bool VerifyData(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat) =>
                key.VerifyHash(Hash(data, hashAlgorithm, signatureFormat), signature.ToArray());
        }

        extension(HMACSHA1)
        {
            public static int HashData(ReadOnlySpan<byte> key, ReadOnlySpan<byte> source, Span<byte> destination)
            {
                using var hmac = new HMACSHA1(key.ToArray());
                byte[] mac = hmac.ComputeHash(source.ToArray());
                mac.CopyTo(destination);
                return mac.Length;
            }
        }

        extension(HMACSHA1)
        {
            public static byte[] HashData(ReadOnlySpan<byte> key, ReadOnlySpan<byte> source)
            {
                using var hmac = new HMACSHA1(key.ToArray());
                return hmac.ComputeHash(source.ToArray());
            }
        }

        extension(Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
            {
                using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
                return pbkdf2.GetBytes(outputLength);
            }
        }

        extension(IncrementalHash hash)
        {
            public void AppendData(ReadOnlySpan<byte> data) => hash.AppendData(data.ToArray());

            public int GetHashAndReset(Span<byte> destination)
            {
                byte[] digest = hash.GetHashAndReset();
                digest.CopyTo(destination);
                return digest.Length;
            }
        }

        extension(SymmetricAlgorithm algorithm)
        {
            public byte[] DecryptCbc(ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> iv, PaddingMode paddingMode = PaddingMode.PKCS7) =>
                Transform(algorithm, CipherMode.CBC, paddingMode, iv.ToArray(), false, ciphertext.ToArray());

            public int EncryptEcb(ReadOnlySpan<byte> plaintext, Span<byte> destination, PaddingMode paddingMode)
            {
                byte[] done = Transform(algorithm, CipherMode.ECB, paddingMode, null, true, plaintext.ToArray());
                done.CopyTo(destination);
                return done.Length;
            }
        }

        extension(IMac mac)
        {
            public void BlockUpdate(ReadOnlySpan<byte> input) => mac.BlockUpdate(input.ToArray(), 0, input.Length);

            public int DoFinal(Span<byte> output)
            {
                byte[] done = new byte[mac.GetMacSize()];
                int length = mac.DoFinal(done, 0);
                done.AsSpan(0, length).CopyTo(output);
                return length;
            }
        }

        extension(RSA key)
        {
            public byte[] SignData(ReadOnlySpan<byte> data, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) =>
                key.SignData(data.ToArray(), hashAlgorithm, padding);

            public bool VerifyData(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) =>
                key.VerifyData(data.ToArray(), signature.ToArray(), hashAlgorithm, padding);

            public void ImportRSAPrivateKey(ReadOnlySpan<byte> source, out int bytesRead) =>
                Import(key, source, out bytesRead, der => new RsaPrivateCrtKeyParameters(RsaPrivateKeyStructure.GetInstance(der)));

            public void ImportPkcs8PrivateKey(ReadOnlySpan<byte> source, out int bytesRead) =>
                Import(key, source, out bytesRead, PrivateKeyFactory.CreateKey);

            /// <summary>The password in bytes, as PBES2 takes it (UTF-8).</summary>
            public void ImportEncryptedPkcs8PrivateKey(ReadOnlySpan<byte> passwordBytes, ReadOnlySpan<byte> source, out int bytesRead)
            {
                char[] pass = Encoding.UTF8.GetChars(passwordBytes.ToArray());
                Import(key, source, out bytesRead, der => PrivateKeyFactory.DecryptKey(pass, der));
            }

            /// <summary>A public or private key in PEM ("PUBLIC KEY", "RSA PUBLIC KEY", "RSA PRIVATE KEY", "PRIVATE KEY").</summary>
            public void ImportFromPem(ReadOnlySpan<char> input)
            {
                string pem = input.ToString();
                Import(key, [], out _, _ => new PemReader(new IO.StringReader(pem)).ReadObject() switch
                {
                    AsymmetricCipherKeyPair pair => pair.Private,
                    AsymmetricKeyParameter single => single,
                    _ => throw new CryptographicException("The PEM holds no RSA key."),
                });
            }
        }

        private static byte[] Transform(SymmetricAlgorithm algorithm, CipherMode mode, PaddingMode padding, byte[]? iv, bool encrypt, byte[] input)
        {
            algorithm.Mode = mode;
            algorithm.Padding = padding;
            if (iv is not null) algorithm.IV = iv;
            using var transform = encrypt ? algorithm.CreateEncryptor() : algorithm.CreateDecryptor();
            return transform.TransformFinalBlock(input, 0, input.Length);
        }

        private static byte[] Hash(ReadOnlySpan<byte> data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
        {
            if (signatureFormat != DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                throw new PlatformNotSupportedException("Only IEEE P1363 signatures are made here.");
            using var hash = IncrementalHash.CreateHash(hashAlgorithm);
            hash.AppendData(data.ToArray());
            return hash.GetHashAndReset();
        }

        /// <summary>What BouncyCastle reads from the bytes, into the RSA key; what it finds wrong is a CryptographicException.</summary>
        private static void Import(RSA key, ReadOnlySpan<byte> source, out int bytesRead, Func<byte[], AsymmetricKeyParameter> read)
        {
            try
            {
                byte[] der = source.ToArray();
                key.ImportParameters(read(der) switch
                {
                    RsaPrivateCrtKeyParameters full => DotNetUtilities.ToRSAParameters(full),
                    RsaKeyParameters half when !half.IsPrivate => DotNetUtilities.ToRSAParameters(half),
                    _ => throw new CryptographicException("The key is not an RSA key."),
                });
                bytesRead = der.Length;
            }
            catch (Exception ex) when (ex is IO.IOException or ArgumentException or InvalidCastException or InvalidOperationException or SecurityUtilityException or InvalidCipherTextException)
            {
                throw new CryptographicException(ex.Message, ex);
            }
        }
    }

    /// <summary>Apart from KeysPolyfill: static members of two extensions may not share a form in one class.</summary>
    internal static class Sha256Polyfill
    {
        extension(HMACSHA256)
        {
            public static byte[] HashData(ReadOnlySpan<byte> key, ReadOnlySpan<byte> source)
            {
                using var hmac = new HMACSHA256(key.ToArray());
                return hmac.ComputeHash(source.ToArray());
            }
        }
    }
}
