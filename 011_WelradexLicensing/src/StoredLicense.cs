using System.Text.Json.Nodes;

namespace Welradex.Licensing;

/// <summary>
/// What a license file holds: the server that issued the licence, its signed blob, the activation and its
/// secret, when it was saved, and every other member of the file (<see cref="Extra"/>), the download key
/// among them.
/// </summary>
public sealed record StoredLicense(
    string Server,
    string BlobJson,
    long ActivationId,
    string ActivationSecret,
    DateTimeOffset SavedAt,
    IReadOnlyDictionary<string, JsonNode?>? Extra)
{
    private const string DownloadKeyMember = "download_key";

    /// <summary>The key update requests are sent with, when the server gave one.</summary>
    public string? DownloadKey =>
        Extra?.GetValueOrDefault(DownloadKeyMember) is JsonValue value && value.TryGetValue<string>(out var key) && key.Length > 0
            ? key
            : null;

    /// <summary>This licence with <paramref name="downloadKey"/> kept beside it; null keeps the one it has.</summary>
    public StoredLicense WithDownloadKey(string? downloadKey)
    {
        if (downloadKey is null)
            return this;
        var extra = new Dictionary<string, JsonNode?>(Extra?.ToDictionary(p => p.Key, p => p.Value) ?? new Dictionary<string, JsonNode?>(), StringComparer.Ordinal)
        {
            [DownloadKeyMember] = downloadKey,
        };
        return this with { Extra = extra };
    }
}
