using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welradex.Licensing;

/// <summary>
/// Names the one product a license file belongs to. The container magic is written in the open. The salt
/// is folded into the key. Both differ per product, so one product's license file is useless to another.
/// </summary>
public sealed record LicenseFileFormat(string Magic, string Salt);

/// <summary>
/// Stores the license in an AES-256-GCM container keyed to the machine's fingerprint rather than to the
/// file. A license file moved to another machine simply fails to decrypt. Layout: the product magic (open,
/// and also authenticated as associated data), a 12-byte nonce, the 16-byte GCM tag, then the ciphertext.
/// This gives both confidentiality and integrity. The key is HKDF-derived from the fingerprint under the
/// product's salt and only ever exists in memory.
/// </summary>
public static class LicenseFile
{
    /// <summary>The HKDF info label, shared by every product: the salt is what separates products, not this label.</summary>
    private static readonly byte[] Info = "license.dat"u8.ToArray();

    /// <summary>
    /// GCM's standard 96-bit nonce; a fresh random one per write, so rewriting under the same
    /// machine key never reuses a nonce.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static string PathIn(string directory) => Path.Combine(directory, "license.dat");

    /// <summary>
    /// Encrypt and write the license to the given path, replacing any previous one. The file is written to
    /// a sibling temp file first and then moved into place.
    /// </summary>
    public static void Write(string path, LicenseFileFormat format, string rawFingerprint, StoredLicense license)
    {
        byte[] magic = Encoding.ASCII.GetBytes(format.Magic);
        byte[] plain = Encoding.UTF8.GetBytes(Serialize(license));
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] ciphertext = new byte[plain.Length];
        byte[] tag = new byte[TagSize];

        using (var gcm = new AesGcm(DeriveKey(format, rawFingerprint), TagSize))
            gcm.Encrypt(nonce, plain, ciphertext, tag, associatedData: magic);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temp file sits beside the target, so the final move stays on one volume and readers
        // see either the old file or the new one, never a partial write.
        string temporary = path + ".tmp";
        using (var file = File.Open(temporary, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            // Readable by other local users would still be exposure.
            UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite,
        }))
        {
            file.Write(magic);
            file.Write(nonce);
            file.Write(tag);
            file.Write(ciphertext);
        }

        // A crash before this line leaves only the ".tmp" sibling behind and the previous license
        // intact.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Try to read the product's stored license. Returns null when there is nothing usable. When there is
    /// no file, <paramref name="reason"/> is "no_license". It is "unreadable" in every other case: the file
    /// cannot be read, it is too short, it carries a different product's magic, it fails to decrypt (a
    /// tampered file or a different machine's fingerprint), or its payload is not a license. On success
    /// <paramref name="reason"/> is empty.
    /// </summary>
    public static StoredLicense? TryRead(string path, LicenseFileFormat format, string rawFingerprint,
        out string reason)
    {
        reason = "no_license";
        byte[] all;
        try
        {
            if (!File.Exists(path))
                return null;
            all = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            reason = "unreadable";
            return null;
        }

        // From here on the file exists, so every rejection is a corrupt or foreign file rather
        // than a missing one.
        reason = "unreadable"; // any structural rejection below is a corrupt/foreign file, not a missing one
        byte[] magic = Encoding.ASCII.GetBytes(format.Magic);
        // The length test uses <=, so a file holding only the header with an empty ciphertext is
        // rejected as well.
        if (all.Length <= magic.Length + NonceSize + TagSize
            || !all.AsSpan(0, magic.Length).SequenceEqual(magic))
            return null;

        ReadOnlySpan<byte> nonce = all.AsSpan(magic.Length, NonceSize);
        ReadOnlySpan<byte> tag = all.AsSpan(magic.Length + NonceSize, TagSize);
        ReadOnlySpan<byte> ciphertext = all.AsSpan(magic.Length + NonceSize + TagSize);
        var plain = new byte[ciphertext.Length];
        try
        {
            using var gcm = new AesGcm(DeriveKey(format, rawFingerprint), TagSize);
            // The magic is passed as associated data, so editing the open header also fails the
            // tag check, not just editing the ciphertext.
            gcm.Decrypt(nonce, ciphertext, tag, plain, associatedData: magic);
        }
        catch (CryptographicException)
        {
            // A wrong fingerprint, a wrong salt and a tampered file all end here and cannot be
            // told apart.
            return null;
        }

        // Decryption can succeed while the payload is still not a license; reason stays
        // "unreadable" in that case.
        var license = Deserialize(plain);
        if (license is not null)
            reason = "";
        return license;
    }

    /// <summary>
    /// Delete the stored license if present. Returns true when a file was removed. Returns false when there
    /// was nothing to remove or the removal failed.
    /// </summary>
    public static bool Delete(string path)
    {
        try
        {
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// 32 bytes gives the AES-256 key; the same fingerprint and salt always yield the same key,
    /// which is why nothing needs storing.
    /// </summary>
    private static byte[] DeriveKey(LicenseFileFormat format, string rawFingerprint) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(rawFingerprint),
            outputLength: 32, salt: Encoding.ASCII.GetBytes(format.Salt), info: Info);

    /// <summary>
    /// Every member <see cref="StoredLicense"/> has a typed seat for. All other members are kept in
    /// <see cref="StoredLicense.Extra"/>, so a file written by a newer client round-trips through an older
    /// one without loss.
    /// </summary>
    private static readonly string[] Members = ["server", "blob", "activation", "saved_at"];

    private static string Serialize(StoredLicense license)
    {
        var root = new JsonObject
        {
            ["server"] = license.Server,
            ["blob"] = JsonNode.Parse(license.BlobJson),
            ["activation"] = new JsonObject { ["id"] = license.ActivationId, ["secret"] = license.ActivationSecret },
        };
        // Extra members are written before saved_at, so an Extra key named "saved_at" is always
        // overwritten by the real stamp.
        foreach (var (name, value) in license.Extra ?? new Dictionary<string, JsonNode?>())
            root[name] = value?.DeepClone();
        // Stored in UTC to whole seconds; sub-second precision is dropped on the round trip.
        root["saved_at"] = license.SavedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        return root.ToJsonString();
    }

    private static StoredLicense? Deserialize(byte[] json)
    {
        try
        {
            var root = JsonNode.Parse(json)?.AsObject();
            // Only blob and activation are required; a missing server, id, secret or stamp reads
            // as "", 0, "" or MinValue instead of rejecting the file.
            if (root?["blob"] is not JsonObject blob || root["activation"] is not JsonObject activation)
                return null;
            // Ordinal keys keep member names exactly as written, so unknown members survive
            // unchanged for the next Serialize.
            var rest = root.Where(member => Array.IndexOf(Members, member.Key) < 0)
                .ToDictionary(member => member.Key, member => member.Value?.DeepClone(), StringComparer.Ordinal);
            return new StoredLicense(
                Server: root["server"] is JsonValue s && s.TryGetValue<string>(out var srv) ? srv : "",
                BlobJson: blob.ToJsonString(),
                ActivationId: activation["id"] is JsonValue i && i.TryGetValue<long>(out var id) ? id : 0,
                ActivationSecret: activation["secret"] is JsonValue v && v.TryGetValue<string>(out var sec) ? sec : "",
                SavedAt: root["saved_at"] is JsonValue stamp && stamp.TryGetValue<string>(out var w)
                    && DateTimeOffset.TryParse(w, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
                        ? parsed : DateTimeOffset.MinValue,
                Extra: rest);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}
