using System.Formats.Asn1;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Remote.Link.Crypto;
using Remote.Ssh.Crypto;

namespace Remote.Ssh;

/// <summary>
/// Reads private key files in the formats OpenSSH, PuTTYgen and <c>ssh-keygen</c> write. (Not DSA &mdash; that has
/// been refused since OpenSSH 7.0.)
/// </summary>
public static class PrivateKeyFile
{
  private const string OpenSshMagic = "openssh-key-v1\0";

  /// <summary>Loads a key file. <paramref name="passphrase"/> may be null when the file is not protected.</summary>
  public static SshPrivateKey Load(string path, string? passphrase = null)
  {
    string text;
    try
    {
      var info = new FileInfo(path);
      // Files over 256 KiB are refused before reading, which keeps whole-file reads of large
      // non-key files out of memory.
      if (info.Length > 256 * 1024) throw new SshKeyException(path + " is too large to be a key file.");
      text = File.ReadAllText(path);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      throw new SshKeyException("The key file " + path + " could not be read: " + ex.Message, ex);
    }

    // The file name stands in as the comment when the key carries none of its own.
    return Parse(text, passphrase, Path.GetFileName(path));
  }

  /// <summary>Whether the key file at <paramref name="path"/> is protected by a passphrase (and so needs one).</summary>
  public static bool NeedsPassphrase(string path)
  {
    try
    {
      // Loading with no passphrase succeeds only for unprotected keys. A passphrase exception
      // means one is needed; every other key error counts as "no".
      Load(path, null).Dispose();
      return false;
    }
    catch (SshKeyPassphraseException)
    {
      return true;
    }
    catch (SshKeyException)
    {
      return false;
    }
  }

  /// <summary>
  /// Reads the public half of a private key file &mdash; deciphering it when it is protected by a passphrase. Used
  /// to recognise, in the agent, the keys this program may sign with.
  /// </summary>
  public static SshPublicKey? ReadPublicKey(string path, out string comment)
  {
    comment = "";
    string text;
    try
    {
      var file = new FileInfo(path);
      if (file.Length > 256 * 1024) return null;
      text = File.ReadAllText(path).Replace("\r\n", "\n").Trim();
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      return null;
    }

    // Read first so its comment is on hand whichever path below returns, including the fallback
    // for keys that cannot be opened.
    var fromPub = ReadPublicFile(path + ".pub", out var pubComment);

    try
    {
      if (text.StartsWith("PuTTY-User-Key-File-", StringComparison.Ordinal))
      {
        var lines = text.Split('\n');
        for (var i = 1; i < lines.Length; i++)
        {
          if (lines[i].StartsWith("Comment:", StringComparison.Ordinal)) comment = lines[i][8..].Trim();
          else if (lines[i].StartsWith("Public-Lines:", StringComparison.Ordinal) &&
                   int.TryParse(lines[i][13..].Trim(), out var count))
            return SshPublicKey.Parse(Convert.FromBase64String(string.Concat(
              lines.Skip(i + 1).Take(count).Select(static l => l.Trim()))));
        }

        return null;
      }

      var pem = ReadPem(text);
      var type = pem.Type;
      var body = pem.Body;

      if (type == "OPENSSH PRIVATE KEY" && body.Length > OpenSshMagic.Length &&
          Encoding.ASCII.GetString(body, 0, OpenSshMagic.Length) == OpenSshMagic)
      {
        // bcrypt-pbkdf and AES together take too long to spend during listing; the public half is in the clear.
        comment = pubComment;
        // Skips cipher name, KDF name and KDF options to reach the key count and the public key
        // stored in the clear. No passphrase is needed.
        var reader = new SshReader(body.AsSpan(OpenSshMagic.Length));
        reader.ReadString();
        reader.ReadString();
        reader.ReadBinary();
        // Files with several keys give no result, matching ParseOpenSsh, which refuses them.
        return reader.ReadUInt32() == 1 ? SshPublicKey.Parse(reader.ReadBinary()) : null;
      }

      // PEM keys are rare (and small); deciphering them is cheap enough.
      using var key = Parse(text, null);
      comment = pubComment;
      return key.PublicKey;
    }
    catch (Exception ex) when (ex is SshKeyPassphraseException or SshProtocolException or FormatException)
    {
      comment = pubComment;
      // Damaged or locked keys fall back to the ".pub" beside them. Other key errors, such as
      // unsupported types, list nothing.
      return fromPub; // an encrypted key the program cannot open is still worth listing &mdash; via its ".pub".
    }
    catch (SshKeyException)
    {
      return null;
    }
  }

  /// <summary>The public key file held beside a private key file.</summary>
  private static SshPublicKey? ReadPublicFile(string path, out string comment)
  {
    comment = "";
    try
    {
      if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) return null;
      var parts = File.ReadAllText(path).Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
      if (parts.Length < 2) return null;
      var key = SshPublicKey.Parse(Convert.FromBase64String(parts[1]));
      comment = parts.Length > 2 ? parts[2].Trim() : "";
      // The first field must name the same type as the decoded blob; otherwise the file is not
      // used.
      return key.Type == parts[0] ? key : null; // A file whose two fields disagree is not a key file.
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException
                                 or SshProtocolException)
    {
      return null;
    }
  }

  /// <summary>Parses a key file's text.</summary>
  public static SshPrivateKey Parse(string text, string? passphrase, string comment = "")
  {
    // CRLF is normalized first so every later line split sees plain "\n".
    text = text.Replace("\r\n", "\n").Trim();

    try
    {
      if (text.StartsWith("PuTTY-User-Key-File-", StringComparison.Ordinal))
        return ParsePutty(text, passphrase);

      var (type, headers, body) = ReadPem(text);

      return type switch
      {
        "OPENSSH PRIVATE KEY" => ParseOpenSsh(body, passphrase, comment),
        "RSA PRIVATE KEY" => SshPrivateKey.FromRsa(ImportRsa(Legacy(headers, body, passphrase)), comment),
        "EC PRIVATE KEY" => SshPrivateKey.FromEcdsa(
          ImportEc(Legacy(headers, body, passphrase), headers.ContainsKey("DEK-Info")), comment),
        "PRIVATE KEY" => ParsePkcs8(body, comment),
        "ENCRYPTED PRIVATE KEY" => ParseEncryptedPkcs8(body, passphrase, comment),
        "DSA PRIVATE KEY" => throw new SshKeyException(
          "This is a DSA key. DSA is no longer accepted by SSH servers; make an Ed25519 or RSA key instead."),
        _ => throw new SshKeyException("This is a \"" + type + "\", not a private key SSH signs in with.")
      };
    }
    catch (SshProtocolException ex)
    {
      throw new SshKeyException("The key file is damaged: it ends in the middle of the key.", ex);
    }
    catch (FormatException ex)
    {
      throw new SshKeyException("The key file is damaged: its contents are not valid base64.", ex);
    }
  }

  private static (string Type, Dictionary<string, string> Headers, byte[] Body) ReadPem(string text)
  {
    var lines = text.Split('\n').Select(static l => l.Trim()).ToList();
    var begin = lines.FindIndex(static l => l.StartsWith("-----BEGIN ", StringComparison.Ordinal) &&
                                            l.EndsWith("-----", StringComparison.Ordinal));
    var end = lines.FindIndex(static l => l.StartsWith("-----END ", StringComparison.Ordinal));

    // An END marker before BEGIN, or none at all, is rejected here, so the Take count below is
    // never negative.
    if (begin < 0 || end < begin)
    {
      throw new SshKeyException(
        text.StartsWith("ssh-", StringComparison.Ordinal) || text.StartsWith("ecdsa-", StringComparison.Ordinal)
          ? "This is a public key. Signing in needs the private key: the file without \".pub\"."
          : "This file is not a private key.");
    }

    // Strips "-----BEGIN " (11 characters) and the closing "-----" (5), leaving the label, such as
    // "RSA PRIVATE KEY".
    var type = lines[begin][11..^5];
    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    var base64 = new StringBuilder();

    foreach (var line in lines.Skip(begin + 1).Take(end - begin - 1))
    {
      var colon = line.IndexOf(':');
      // Header lines count only before the first base64 line. A colon later in the body cannot
      // start a header, and body lines never hold one.
      if (colon > 0 && base64.Length == 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
      else base64.Append(line);
    }

    return (type, headers, Convert.FromBase64String(base64.ToString()));
  }

  // --- old-style (PEM-encrypted) keys ---

  private static byte[] Legacy(Dictionary<string, string> headers, byte[] body, string? passphrase)
  {
    if (!headers.TryGetValue("DEK-Info", out var dek)) return body;

    var pass = Passphrase(passphrase);
    var fields = dek.Split(',');
    // A missing IV gives an empty array; slicing its first eight bytes below then throws out of
    // range, not as a key error.
    var iv = Convert.FromHexString(fields.ElementAtOrDefault(1) ?? "");

    var keyLength = fields[0] switch
    {
      "AES-128-CBC" => 16,
      "AES-192-CBC" => 24,
      "AES-256-CBC" => 32,
      "DES-EDE3-CBC" => 24,
      _ => throw new SshKeyException(
        "The key file is encrypted with " + fields[0] + ", which this program does not read. " +
        "Convert it with: ssh-keygen -p -f <file>")
    };

    // OpenSSL's EVP_BytesToKey with MD5, salted with the first eight bytes of the IV.
    byte[] key = [], block = [];
    while (key.Length < keyLength)
    {
      block = MD5.HashData([.. block, .. pass, .. iv.AsSpan(0, 8)]);
      key = [.. key, .. block];
    }

    try
    {
      if (fields[0] == "DES-EDE3-CBC")
      {
        using var des = TripleDES.Create();
        des.Key = key[..keyLength];
        return des.DecryptCbc(body, iv, PaddingMode.PKCS7);
      }

      using var aes = Aes.Create();
      aes.Key = key[..keyLength];
      return aes.DecryptCbc(body, iv, PaddingMode.PKCS7);
    }
    catch (CryptographicException)
    {
      // With PKCS#7 padding, a wrong key almost always shows up as bad padding, so it is read as a
      // wrong passphrase.
      throw new SshKeyPassphraseException("That passphrase does not open the key.", true);
    }
  }

  private static RSA ImportRsa(byte[] der)
  {
    var rsa = RSA.Create();
    try
    {
      rsa.ImportRSAPrivateKey(der, out _);
      return rsa;
    }
    catch (CryptographicException)
    {
      rsa.Dispose();
      throw new SshKeyPassphraseException("That passphrase does not open the key.", true);
    }
  }

  private static ECDsa ImportEc(byte[] der, bool decrypted)
  {
    var ec = BouncyEcdsa.Create();
    try
    {
      ec.ImportECPrivateKey(der, out _);
      return ec;
    }
    catch (CryptographicException)
    {
      ec.Dispose();
      // Fallback for EC keys the platform importer rejects. The curve comes from the SEC1
      // parameters field, since no outer algorithm identifier exists here.
      var fallback = ReadSec1(der, null);
      if (fallback is not null) return fallback;
      // Only a decrypted body points to the passphrase. An unencrypted one that fails to parse is
      // simply damaged.
      throw decrypted
        ? new SshKeyPassphraseException("That passphrase does not open the key.", true)
        : new SshKeyException("The key file is damaged.");
    }
  }

  // --- SEC1 (RFC 5915): the body of an "EC PRIVATE KEY", and of a PKCS#8 "PRIVATE KEY" ---

  private static ECDsa? ReadSec1(byte[] der, string? curve)
  {
    try
    {
      var reader = new AsnReader(der, AsnEncodingRules.BER).ReadSequence();
      if (!reader.TryReadInt32(out var version) || version != 1) return null;

      var key = reader.ReadOctetString();
      byte[]? point = null;

      while (reader.HasData)
      {
        var tag = reader.PeekTag();
        if (tag is { TagClass: TagClass.ContextSpecific, TagValue: 0 })
          curve = reader.ReadSequence(tag).ReadObjectIdentifier();
        else if (tag is { TagClass: TagClass.ContextSpecific, TagValue: 1 })
          point = reader.ReadSequence(tag).ReadBitString(out _);
        else
          reader.ReadEncodedValue();
      }

      var (namedCurve, size) = curve switch
      {
        "1.2.840.10045.3.1.7" => (ECCurve.NamedCurves.nistP256, 32),
        "1.3.132.0.34" => (ECCurve.NamedCurves.nistP384, 48),
        "1.3.132.0.35" => (ECCurve.NamedCurves.nistP521, 66),
        _ => default
      };

      if (size == 0 || key.Length == 0 || key.Length > size) return null;

      var parameters = new ECParameters { Curve = namedCurve, D = new byte[size] };
      // SEC1 may drop leading zero bytes from the scalar, so it is right-aligned into a zeroed
      // curve-sized buffer. For example, a 31-byte P-256 key goes to offset 1 of 32.
      key.CopyTo(parameters.D, size - key.Length);
      CryptographicOperations.ZeroMemory(key);

      // Only an uncompressed point (0x04, X, Y) is used. Anything else leaves Q unset for
      // ImportParameters to derive from D.
      if (point is not null && point.Length == 1 + (2 * size) && point[0] == 4)
        parameters.Q = new ECPoint { X = point[1..(1 + size)], Y = point[(1 + size)..] };

      var ecdsa = BouncyEcdsa.Create();
      try
      {
        ecdsa.ImportParameters(parameters);
        return ecdsa;
      }
      catch (CryptographicException)
      {
        ecdsa.Dispose();
        return null;
      }
      finally
      {
        CryptographicOperations.ZeroMemory(parameters.D);
      }
    }
    catch (Exception ex) when (ex is AsnContentException or CryptographicException)
    {
      return null;
    }
  }

  // --- PKCS#8 (RFC 5208) "PRIVATE KEY": RFC 5958 adds an Ed25519 key (RFC 8410) that .NET cannot open. ---

  private static readonly byte[] Ed25519Pkcs8 =
  [
    0x30, 0x2E, 0x02, 0x01, 0x00, 0x30, 0x05, 0x06, 0x03, 0x2B, 0x65, 0x70, 0x04, 0x22, 0x04, 0x20
  ];

  private static ECDsa? ReadPkcs8Ec(byte[] der)
  {
    try
    {
      var outer = new AsnReader(der, AsnEncodingRules.BER).ReadSequence();
      outer.ReadInteger();

      var algorithm = outer.ReadSequence();
      if (algorithm.ReadObjectIdentifier() != "1.2.840.10045.2.1") return null; // not an EC key.

      // In PKCS#8 the curve OID sits in the algorithm parameters, not inside the SEC1 body. It is
      // passed down so ReadSec1 can use it when the inner field is absent.
      var curve = algorithm.HasData && algorithm.PeekTag().HasSameClassAndValue(Asn1Tag.ObjectIdentifier)
        ? algorithm.ReadObjectIdentifier()
        : null;

      return ReadSec1(outer.ReadOctetString(), curve);
    }
    catch (AsnContentException)
    {
      return null;
    }
  }

  private static SshPrivateKey ParsePkcs8(byte[] der, string comment)
  {
    // A 48-byte PKCS#8 whose 16-byte prefix matches exactly is read as an Ed25519 seed in the last
    // 32 bytes. Any other length or prefix goes on to the RSA and EC importers.
    if (der.Length == Ed25519Pkcs8.Length + 32 &&
        der.AsSpan(0, Ed25519Pkcs8.Length).SequenceEqual(Ed25519Pkcs8))
      return SshPrivateKey.FromEd25519Seed(der.AsSpan(Ed25519Pkcs8.Length), comment);

    var rsa = RSA.Create();
    try
    {
      rsa.ImportPkcs8PrivateKey(der, out _);
      return SshPrivateKey.FromRsa(rsa, comment);
    }
    catch (CryptographicException)
    {
      rsa.Dispose();
    }

    var ecdsa = BouncyEcdsa.Create();
    try
    {
      ecdsa.ImportPkcs8PrivateKey(der, out _);
      return SshPrivateKey.FromEcdsa(ecdsa, comment);
    }
    catch (CryptographicException)
    {
      ecdsa.Dispose();
    }

    var fallback = ReadPkcs8Ec(der);
    if (fallback is not null) return SshPrivateKey.FromEcdsa(fallback, comment);

    throw new SshKeyException(
      "The key file holds a kind of key SSH does not sign in with (it takes Ed25519, RSA and ECDSA keys).");
  }

  private static SshPrivateKey ParseEncryptedPkcs8(byte[] der, string? passphrase, string comment)
  {
    var pass = Passphrase(passphrase);

    var rsa = RSA.Create();
    try
    {
      rsa.ImportEncryptedPkcs8PrivateKey(pass, der, out _);
      return SshPrivateKey.FromRsa(rsa, comment);
    }
    catch (CryptographicException)
    {
      rsa.Dispose();
    }

    var ecdsa = BouncyEcdsa.Create();
    try
    {
      ecdsa.ImportEncryptedPkcs8PrivateKey(pass, der, out _);
      return SshPrivateKey.FromEcdsa(ecdsa, comment);
    }
    catch (CryptographicException)
    {
      ecdsa.Dispose();
      // The last failure is reported as a passphrase error even if the key is of an unsupported
      // kind, because the two cannot be told apart here.
      throw new SshKeyPassphraseException(
        "That passphrase does not open the key (or the key is of a kind SSH does not sign in with).", true);
    }
  }

  private static byte[] Passphrase(string? passphrase)
  {
    // Null and empty both mean "no passphrase". Raising the non-retry form lets NeedsPassphrase
    // answer true and lets callers prompt.
    if (passphrase is not { Length: > 0 })
      throw new SshKeyPassphraseException("The key is protected by a passphrase.", false);
    return Encoding.UTF8.GetBytes(passphrase);
  }

  // --- OpenSSH's own format (the file ssh-keygen writes today) ---

  private static SshPrivateKey ParseOpenSsh(byte[] data, string? passphrase, string fallbackComment)
  {
    if (data.Length < OpenSshMagic.Length ||
        Encoding.ASCII.GetString(data, 0, OpenSshMagic.Length) != OpenSshMagic)
      throw new SshKeyException("The key file is not in a format this program reads.");

    var outer = new SshReader(data.AsSpan(OpenSshMagic.Length));
    var cipherName = outer.ReadString();
    var kdfName = outer.ReadString();
    var kdfOptions = outer.ReadBinary();
    if (outer.ReadUInt32() != 1)
      throw new SshKeyException("The key file holds more than one key, which this program does not read.");

    outer.ReadBinary(); // The public key, in the clear.
    var encrypted = outer.ReadBinary().ToArray();

    if (cipherName != "none")
    {
      if (kdfName != "bcrypt")
        throw new SshKeyException("The key file is protected with " + kdfName + ", which this program does not read.");

      var (keyLength, ctr) = cipherName switch
      {
        "aes256-ctr" => (32, true),
        "aes192-ctr" => (24, true),
        "aes128-ctr" => (16, true),
        "aes256-cbc" => (32, false),
        "aes192-cbc" => (24, false),
        "aes128-cbc" => (16, false),
        _ => throw new SshKeyException(
          "The key file is encrypted with " + cipherName + ", which this program does not read. " +
          "Change it with: ssh-keygen -p -Z aes256-ctr -f <file>")
      };

      var pass = Passphrase(passphrase);
      var kdf = new SshReader(kdfOptions);
      var salt = kdf.ReadBinary();
      var rounds = (int)kdf.ReadUInt32();
      // The rounds cap bounds how long a hostile file can make the KDF run. CBC and the block
      // check need whole 16-byte blocks; CTR is held to the same rule because ssh-keygen pads to
      // the block size.
      if (rounds > 4096 || encrypted.Length % 16 != 0)
        throw new SshKeyException("The key file is damaged.");

      var material = BcryptPbkdf.DeriveKey(pass, salt, rounds, keyLength + 16);

      if (ctr)
        using (var cipher = new AesCtr(material.AsSpan(0, keyLength), material.AsSpan(keyLength)))
          cipher.Transform(encrypted, encrypted);
      else
        using (var aes = Aes.Create())
        {
          aes.Key = material[..keyLength];
          encrypted = aes.DecryptCbc(encrypted, material.AsSpan(keyLength), PaddingMode.None);
        }
    }

    var reader = new SshReader(encrypted);
    // The private section opens with the same 32-bit check value written twice. A wrong passphrase
    // decrypts to noise, and the two words then differ, so this is the only sign that the
    // passphrase was wrong before parsing starts.
    if (reader.ReadUInt32() != reader.ReadUInt32())
      throw cipherName == "none"
        ? new SshKeyException("The key file is damaged.")
        : new SshKeyPassphraseException("That passphrase does not open the key.", true);

    var type = reader.ReadString();
    switch (type)
    {
      case "ssh-ed25519":
        reader.ReadBinary(); // The public half.
        var pair = reader.ReadBinary();
        if (pair.Length != 64) throw new SshKeyException("The key file is damaged.");
        // The 64-byte field is the seed followed by the public key; only the 32-byte seed is kept.
        return SshPrivateKey.FromEd25519Seed(pair[..32].ToArray(), Comment(ref reader, fallbackComment));

      case "ssh-rsa":
        var n = reader.ReadMpInt();
        var e = reader.ReadMpInt();
        var d = reader.ReadMpInt();
        var inverseQ = reader.ReadMpInt();
        var p = reader.ReadMpInt();
        var q = reader.ReadMpInt();
        var rsaKey = Rsa(n, e, d, p, q, inverseQ);
        return SshPrivateKey.FromRsa(rsaKey, Comment(ref reader, fallbackComment));

      case "ecdsa-sha2-nistp256" or "ecdsa-sha2-nistp384" or "ecdsa-sha2-nistp521":
        // The public point follows and is checked for uncompressed form and curve size in Ecdsa.
        reader.ReadBinary(); // The curve, again; it follows from the type.
        var point = reader.ReadBinary().ToArray();
        return SshPrivateKey.FromEcdsa(Ecdsa(type, point, reader.ReadMpInt()),
          Comment(ref reader, fallbackComment));

      default:
        throw new SshKeyException(
          "A key of type " + type + " is not one this program signs in with (it takes Ed25519, RSA and ECDSA keys).");
    }
  }

  /// <summary>
  /// The comment inside the private part of an OpenSSH key file; when it is absent or empty, the given
  /// fallback stands in.
  /// </summary>
  private static string Comment(ref SshReader reader, string fallback) =>
    reader.Remaining >= 4 && reader.ReadString() is { Length: > 0 } comment ? comment : fallback;

  private static RSA Rsa(BigInteger n, BigInteger e, BigInteger d, BigInteger p, BigInteger q, BigInteger inverseQ)
  {
    // Fixed widths: the modulus length is rounded up to whole bytes, and primes take half of it
    // rounded up. A 2047-bit n gives 256 bytes and 128-byte primes. The RSAParameters importer
    // wants every CRT field at these exact lengths.
    var modulusSize = (int)((n.GetBitLength() + 7) / 8);
    var primeSize = (modulusSize + 1) / 2;

    return RSA.Create(new RSAParameters
    {
      Modulus = Fixed(n, modulusSize),
      Exponent = e.ToByteArray(isUnsigned: true, isBigEndian: true),
      D = Fixed(d, modulusSize),
      P = Fixed(p, primeSize),
      Q = Fixed(q, primeSize),
      DP = Fixed(d % (p - 1), primeSize),
      DQ = Fixed(d % (q - 1), primeSize),
      InverseQ = Fixed(inverseQ, primeSize)
    });
  }

  private static ECDsa Ecdsa(string type, byte[] point, BigInteger d)
  {
    var (curve, size) = SshPublicKey.Curve(type);
    if (point.Length != 1 + (2 * size) || point[0] != 4) throw new SshKeyException("The key file is damaged.");

    return BouncyEcdsa.Create(new ECParameters
    {
      Curve = curve,
      Q = new ECPoint { X = point[1..(1 + size)], Y = point[(1 + size)..] },
      D = Fixed(d, size)
    });
  }

  private static byte[] Fixed(BigInteger value, int size)
  {
    var raw = value.ToByteArray(isUnsigned: true, isBigEndian: true);
    // A value wider than its slot cannot belong to this key size, so the file is treated as
    // damaged rather than truncated.
    if (raw.Length > size) throw new SshKeyException("The key file is damaged.");

    var padded = new byte[size];
    raw.CopyTo(padded, size - raw.Length);
    return padded;
  }

  // --- PuTTY's format 2 (PuTTY 0.52 through 0.74) and the v2-compatible forms of format 3 (PuTTY 0.75 and later) ---

  private static SshPrivateKey ParsePutty(string text, string? passphrase)
  {
    var lines = text.Split('\n');
    var header = lines[0];
    int formatVersion;
    if (header.StartsWith("PuTTY-User-Key-File-2:", StringComparison.Ordinal)) formatVersion = 2;
    else if (header.StartsWith("PuTTY-User-Key-File-3:", StringComparison.Ordinal)) formatVersion = 3;
    else throw new SshKeyException("This PuTTY key file is of a version this program does not read.");
    var type = header[(header.IndexOf(':') + 1)..].Trim();

    var headers = new Dictionary<string, string>(StringComparer.Ordinal);
    var publicBlob = Array.Empty<byte>();
    var privateBlob = Array.Empty<byte>();

    for (var i = 1; i < lines.Length; i++)
    {
      var colon = lines[i].IndexOf(':');
      if (colon < 0) continue;

      var name = lines[i][..colon];
      var value = lines[i][(colon + 1)..].Trim();

      if (name == "Public-Lines" || name == "Private-Lines")
      {
        var count = int.Parse(value);
        var body = Convert.FromBase64String(string.Concat(lines.Skip(i + 1).Take(count).Select(static l => l.Trim())));
        if (name == "Public-Lines") publicBlob = body; else privateBlob = body;
        // Skip the base64 lines just consumed so none is taken for a header.
        i += count;
      }
      else
      {
        headers[name] = value;
      }
    }

    var cipher = headers.GetValueOrDefault("Encryption", "none");
    var comment = headers.GetValueOrDefault("Comment", "");
    byte[] pass = [];
    if (cipher != "none")
    {
      if (cipher != "aes256-cbc")
        throw new SshKeyException("The PuTTY key file is encrypted with " + cipher + ", which this program does not read.");
      if (formatVersion == 3)
        throw new SshKeyException(
          "This PuTTY key (format 3) is protected by a passphrase, which this program cannot open. In PuTTYgen, load " +
          "it and choose Conversions, Export OpenSSH key, then use that file.");

      pass = Passphrase(passphrase);
      // PuTTY's own key derivation: two SHA-1 hashes, the second taking over if 160 bits ran short of 256.
      List<byte> seedStep0 = [0, 0, 0, 0, .. pass];
      var step0 = SHA1.HashData(CollectionsMarshal.AsSpan(seedStep0));
      List<byte> seedStep1 = [0, 0, 0, 1, .. pass];
      var step1 = SHA1.HashData(CollectionsMarshal.AsSpan(seedStep1));
      byte[] keyDerived = [.. step0, .. step1];

      using var aes = Aes.Create();
      aes.Key = keyDerived[..32];
      privateBlob = aes.DecryptCbc(privateBlob, new byte[16], PaddingMode.None);
    }

    // The MAC covers type, cipher, comment and both blobs, the private one as decrypted. A changed
    // header or a wrong passphrase both make it mismatch.
    var macInput = new SshWriter(256).String(type).String(cipher).String(comment)
      .Binary(publicBlob).Binary(privateBlob).ToArray();

    // Format 2 keys its MAC with "putty-private-key-file-mac-key" followed by the passphrase, hashed with SHA-1,
    // and uses HMAC-SHA-1; format 3 (unencrypted) uses HMAC-SHA-256 with an empty key.
    var mac = formatVersion == 2
      ? HMACSHA1.HashData(SHA1.HashData([.. "putty-private-key-file-mac-key"u8.ToArray(), .. pass]), macInput)
      : HMACSHA256.HashData(Array.Empty<byte>(), macInput);
    // FixedTimeEquals returns false when lengths differ, so a missing Private-MAC header fails the
    // check instead of passing.
    if (!CryptographicOperations.FixedTimeEquals(mac,
          Convert.FromHexString(headers.GetValueOrDefault("Private-MAC", ""))))
      throw cipher == "none"
        ? new SshKeyException("The PuTTY key file is damaged: its check value does not match.")
        : new SshKeyPassphraseException("That passphrase does not open the key.", true);

    var publicReader = new SshReader(publicBlob);
    publicReader.ReadString();
    var privateReader = new SshReader(privateBlob);

    switch (type)
    {
      case "ssh-ed25519":
        return SshPrivateKey.FromEd25519Seed(privateReader.ReadBinary(), comment);

      case "ssh-rsa":
        // In PuTTY's public blob e comes before n, the reverse of OpenSSH's private section. The
        // private blob holds d, p, q, then iqmp, in the order Rsa's parameters expect.
        var e = publicReader.ReadMpInt();
        var n = publicReader.ReadMpInt();
        var rsa = Rsa(n, e, privateReader.ReadMpInt(),
          privateReader.ReadMpInt(), privateReader.ReadMpInt(), privateReader.ReadMpInt());
        return SshPrivateKey.FromRsa(rsa, comment);

      case "ecdsa-sha2-nistp256" or "ecdsa-sha2-nistp384" or "ecdsa-sha2-nistp521":
        publicReader.ReadBinary();
        return SshPrivateKey.FromEcdsa(Ecdsa(type, publicReader.ReadBinary().ToArray(), privateReader.ReadMpInt()),
          comment);

      default:
        throw new SshKeyException(
          "A key of type " + type + " is not one this program signs in with (it takes Ed25519, RSA and ECDSA keys).");
    }
  }
}
