using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

namespace Welradex.Licensing;

/// <summary>
/// <para>A signed document of the license server: a licence, a release manifest or a list of releases.
/// The envelope is a JSON object, <c>{"payload": base64 of the JSON that is signed, "signature": base64 of
/// its ECDSA P-256 / SHA-256 signature (r and s, 32 bytes each)}</c>.</para>
/// <para>The signature is checked with the public key compiled in below. Its private half was made on a
/// machine that kept only this public half and threw the private half away: no licence or manifest
/// signed for it exists, so every one is refused, and the licence check stays in force.</para>
/// </summary>
public static class LicenseBlob
{
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkE4iGu1p98+O1gx/9D6HiGDLC8Mv
        CFAPkHhUeTCDIwwuzP+Uk+qVOXkEm1ufI0TBXlF7s2aDaQ6SrMpc9WtbHg==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// The signed payload of a blob. False with <paramref name="reason"/> "unreadable" when it is not such an
    /// envelope, and "bad_signature" when the signature is missing or not this build's licence key's
    /// (or <paramref name="publicKeyPem"/>'s, when given).
    /// </summary>
    public static bool TryOpen(string json, out JsonElement root, out string reason, string? publicKeyPem = null)
    {
        root = default;
        byte[] payload;
        byte[] signature;
        try
        {
            using var envelope = JsonDocument.Parse(json);
            if (envelope.RootElement.ValueKind != JsonValueKind.Object
                || !envelope.RootElement.TryGetProperty("payload", out var data) || data.ValueKind != JsonValueKind.String)
            {
                reason = "unreadable";
                return false;
            }
            payload = Convert.FromBase64String(data.GetString()!);
            signature = envelope.RootElement.TryGetProperty("signature", out var signed) && signed.ValueKind == JsonValueKind.String
                ? Convert.FromBase64String(signed.GetString()!)
                : [];
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentException)
        {
            reason = "unreadable";
            return false;
        }

        using (var key = ECDsa.Create())
        {
            key.ImportFromPem(publicKeyPem ?? PublicKeyPem);
            if (signature.Length == 0 || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            {
                reason = "bad_signature";
                return false;
            }
        }

        try
        {
            using var document = JsonDocument.Parse(payload);
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            reason = "unreadable";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Checks a licence blob: signed by the licence key, readable, for <paramref name="product"/>, bound to
    /// <paramref name="machineFingerprint"/> and not past its expiry at <paramref name="now"/>. A trial
    /// licence (<c>"trial": true</c> in its payload) is taken only where <paramref name="isTrial"/> asks for
    /// one. The reason is one of bad_signature, unreadable, wrong_product, wrong_machine and expired.
    /// </summary>
    public static bool TryVerify(string blobJson, string product, bool isTrial, string machineFingerprint,
        DateTimeOffset now, [NotNullWhen(true)] out SignedLicense? license, out string reason)
    {
        license = null;
        if (!TryOpen(blobJson, out var root, out reason))
            return false;

        if (root.ValueKind != JsonValueKind.Object
            || Number(root, "license_id") is not { } licenseId
            || Release.Text(root, "product") is not { } signedProduct
            || Release.Time(root, "expiry") is not { } expiry)
        {
            reason = "unreadable";
            return false;
        }
        var trial = root.TryGetProperty("trial", out var flag) && flag.ValueKind == JsonValueKind.True;
        if (signedProduct != product || trial != isTrial)
        {
            reason = "wrong_product";
            return false;
        }
        var fingerprint = Release.Text(root, "machine_fingerprint");
        if (fingerprint != machineFingerprint)
        {
            reason = "wrong_machine";
            return false;
        }
        if (now >= expiry)
        {
            reason = "expired";
            return false;
        }

        license = new SignedLicense(
            licenseId,
            Number(root, "activation_id") ?? 0,
            signedProduct,
            Release.Text(root, "tier") ?? "",
            (int)(Number(root, "seats") ?? 1),
            expiry,
            Release.Time(root, "license_expires_at"),
            root.TryGetProperty("features", out var features) ? features : default,
            Release.Time(root, "issued_at") ?? DateTimeOffset.MinValue,
            fingerprint,
            root);
        reason = "";
        return true;
    }

    private static long? Number(JsonElement root, string name) =>
        root.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.Number && field.TryGetInt64(out var value)
            ? value
            : null;
}
