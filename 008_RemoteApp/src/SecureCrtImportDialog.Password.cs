using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Remote.App;

/// <summary>The passwords SecureCRT keeps with its sessions, read as it encrypts them.</summary>
internal sealed partial class SecureCrtImportDialog
{
	/// <summary>
	/// A session's password: its "Password V2" (from SecureCRT 7.3.3: "02:" and AES-256-CBC, the key the SHA-256 of the
	/// configuration passphrase, none here, the IV zero; inside, the length, the UTF-8 password and its SHA-256), else
	/// its older "Password" ("u" and two Blowfish-CBC ciphers with SecureCRT's fixed keys, the IV zero, four bytes either side
	/// of the inner one; inside, the UTF-16 password and its null). Null where there is none that can be read: none kept,
	/// one under a passphrase of the user's own ("03:", or one the checksum refuses), a damaged value.
	/// </summary>
	internal static string? Password(string? v2, string? v1)
	{
		try
		{
			if (v2 is not null && v2.StartsWith("02:", StringComparison.Ordinal))
			{
				using var aes = Aes.Create();
				aes.Key = SHA256.HashData(Array.Empty<byte>());
				var plain = aes.DecryptCbc(Convert.FromHexString(v2[3..]), new byte[16], PaddingMode.None);
				var length = plain.Length >= 4 ? BitConverter.ToInt32(plain, 0) : -1;
				if (length >= 0 && 4 + length + 32 <= plain.Length
					&& SHA256.HashData(plain.AsSpan(4, length).ToArray()).AsSpan().SequenceEqual(plain.AsSpan(4 + length, 32)))
					return Encoding.UTF8.GetString(plain, 4, length);
			}
			if (v1 is { Length: > 1 } && v1[0] == 'u')
			{
				var outer = Blowfish([0x24, 0xA6, 0x3D, 0xDE, 0x5B, 0xD3, 0xB3, 0x82, 0x9C, 0x7E, 0x06, 0xF4, 0x08, 0x16, 0xAA, 0x07], Convert.FromHexString(v1[1..]));
				var plain = Blowfish([0x5F, 0xB0, 0x45, 0xA2, 0x94, 0x17, 0xD9, 0x16, 0xC6, 0xC6, 0xA2, 0xFF, 0x06, 0x41, 0x82, 0xB7], outer[4..^4]);
				for (int at = 0; at + 1 < plain.Length; at += 2)
					if (plain[at] == 0 && plain[at + 1] == 0) return Encoding.Unicode.GetString(plain, 0, at);
			}
		}
		catch (Exception error) when (error is FormatException or ArgumentException or CryptographicException or CryptoException) { }
		return null;

		static byte[] Blowfish(byte[] key, byte[] sealedBytes)
		{
			var cbc = new CbcBlockCipher(new BlowfishEngine());
			cbc.Init(false, new ParametersWithIV(new KeyParameter(key), new byte[8]));
			var plain = new byte[sealedBytes.Length];
			for (int at = 0; at < plain.Length; at += 8) cbc.ProcessBlock(sealedBytes, at, plain, at);
			return plain;
		}
	}
}
