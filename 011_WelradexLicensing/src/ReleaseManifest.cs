namespace Welradex.Licensing;

/// <summary>
/// What the update server says about an edition's current release.
/// </summary>
public sealed record ReleaseManifest(
    string Product,
    string Edition,
    string Version,
    string Url,
    string Sha256,
    long Size,
    DateTimeOffset PublishedAt,
    string Notes);
