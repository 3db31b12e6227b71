using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Remote.App;

/// <summary>The passwords Navicat exports with its connections, read as it encrypts them.</summary>
internal sealed partial class NavicatImportDialog
{
	/// <summary>
	/// A connection's password as the .ncx file keeps it, in hexadecimal: from Navicat 12, AES-128-CBC with PKCS#7 padding
	/// under its fixed key and IV, the password in UTF-8; before it (Navicat 11), Blowfish under the SHA-1 of "3DC5CA39" in
	/// Navicat's own chaining (the vector the cipher of eight 0xFF bytes; each block deciphered and XORed with the vector,
	/// which then takes in the block; a short last block XORed with the vector enciphered), the password in ASCII.
	/// Null where there is none, or none that can be read.
	/// </summary>
	internal static string? Password(string value)
	{
		byte[] sealedBytes;
		try { sealedBytes = Convert.FromHexString(value); }
		catch (FormatException) { return null; }
		if (sealedBytes.Length == 0) return null;
		if (sealedBytes.Length % 16 == 0)
			try
			{
				using var aes = Aes.Create();
				aes.Key = "libcckeylibcckey"u8.ToArray();
				return new UTF8Encoding(false, true).GetString(aes.DecryptCbc(sealedBytes, "libcciv libcciv "u8.ToArray(), PaddingMode.PKCS7));
			}
			catch (Exception error) when (error is CryptographicException or ArgumentException) { }
		var key = new KeyParameter(SHA1.HashData("3DC5CA39"u8.ToArray()));
		var (encipher, decipher) = (new BlowfishEngine(), new BlowfishEngine());
		encipher.Init(true, key);
		decipher.Init(false, key);
		var vector = Enumerable.Repeat((byte)0xFF, 8).ToArray();
		encipher.ProcessBlock(vector, 0, vector, 0);
		var plain = new byte[sealedBytes.Length];
		int at = 0;
		for (; at + 8 <= plain.Length; at += 8)
		{
			decipher.ProcessBlock(sealedBytes, at, plain, at);
			for (int i = 0; i < 8; i++) (plain[at + i], vector[i]) = ((byte)(plain[at + i] ^ vector[i]), (byte)(vector[i] ^ sealedBytes[at + i]));
		}
		encipher.ProcessBlock(vector, 0, vector, 0);
		for (int i = at; i < plain.Length; i++) plain[i] = (byte)(sealedBytes[i] ^ vector[i - at]);
		return plain.All(b => b is > 0 and < 0x80) ? Encoding.ASCII.GetString(plain) : null;
	}
}
