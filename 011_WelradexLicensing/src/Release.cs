using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Welradex.Licensing;

/// <summary>
/// <para>One signed file the server serves per product and edition: where to get the build and what it must
/// hash to, so the client verifies the installer it received rather than the connection.</para>
/// <para>Every field is signed, so a mirrored copy cannot redirect the download.</para>
/// </summary>
public sealed record ReleaseManifest(
    string Product,
    string Edition,
    string Version,
    string Url,
    string Sha256,
    long Size,
    DateTimeOffset PublishedAt,
    string? Notes);

public static class Release
{
    /// <summary>The largest installer size a manifest may state; a larger one is read as corrupt.</summary>
    public const long MaximumSize = 256L * 1024 * 1024;

    public const string DownloadScheme = "Download";

    /// <summary>"product-edition": the channel name the release paths are built from.</summary>
    public static string Channel(string product, string edition) => $"{product}-{edition}";

    /// <summary>The two paths the server serves for one channel. A consumer asks for these rather than
    /// building the channel name itself, so the names cannot drift apart.</summary>
    public static string ManifestPath(string product, string edition)
        => $"/api/v1/releases/{Channel(product, edition)}/manifest.json";

    public static string HistoryPath(string product, string edition)
        => $"/api/v1/releases/{Channel(product, edition)}/releases.json";

    /// <summary>When a build was cut, from its version: the minor part counts days from the first day.</summary>
    public static DateTimeOffset? BuildDay(string version)
        => Version.TryParse(version, out var v) ? FirstDay.AddDays(v.Minor) : null;

    /// <summary>Whether a build is one a licence with updates until the given day covers. An unknown cover,
    /// or a version that does not parse, counts as covered.</summary>
    public static bool Covers(string version, DateTimeOffset? updatesUntil)
        => updatesUntil is not { } until || BuildDay(version) is not { } built || built <= until;

    public static bool TryRead(string manifestJson, string product, string edition,
        out ReleaseManifest? manifest, out string? reason, string? publicKeyPem = null)
    {
        manifest = null;
        if (!LicenseBlob.TryOpen(manifestJson, out var root, out reason, publicKeyPem))
        {
            // Only a bad signature gets its own message; any other failure to open the blob is
            // reported as unreadable.
            reason = reason == "bad_signature"
                ? "the release manifest is not signed by this build's license key"
                : "the release manifest could not be read";
            return false;
        }
        // The signed product and edition must match the ones asked for, so a validly signed
        // manifest for another channel is refused.
        if (root.ValueKind != JsonValueKind.Object || Text(root, "product") != product || Text(root, "edition") != edition)
        {
            reason = "the release manifest is not for " + product + " on " + edition;
            return false;
        }
        if (!TryReadBuild(root, product, edition, out var build))
        {
            reason = "the release manifest does not say what it should";
            return false;
        }
        manifest = build;
        return true;
    }

    /// <summary>The builds listed in a signed history file, oldest first. Entries that do not read as
    /// builds are skipped; a file that is not signed, not readable or not for this product and edition
    /// is an error.</summary>
    public static bool TryReadHistory(string historyJson, string product, string edition,
        out IReadOnlyList<ReleaseManifest> builds, out string? reason, string? publicKeyPem = null)
    {
        builds = [];
        if (!LicenseBlob.TryOpen(historyJson, out var root, out reason, publicKeyPem))
        {
            reason = reason == "bad_signature"
                ? "the list of releases is not signed by this build's license key"
                : "the list of releases could not be read";
            return false;
        }
        if (root.ValueKind != JsonValueKind.Object || Text(root, "product") != product
            || Text(root, "edition") != edition || !root.TryGetProperty("releases", out var found)
            || found.ValueKind != JsonValueKind.Array)
        {
            reason = "the list of releases is not for " + product + " on " + edition;
            return false;
        }
        var all = new List<ReleaseManifest>();
        // Non-object entries and entries that fail TryReadBuild are skipped silently rather than
        // failing the whole history.
        foreach (var entry in found.EnumerateArray())
            if (entry.ValueKind == JsonValueKind.Object && TryReadBuild(entry, product, edition, out var build))
                all.Add(build);
        var oldestFirst = new List<ReleaseManifest>();
        // Version.Parse cannot throw here, because TryReadBuild admits only versions that parse.
        // Versions compare numerically, so 1.10 sorts after 1.9.
        oldestFirst.AddRange(all.OrderBy(build => Version.Parse(build.Version)));
        builds = oldestFirst.AsReadOnly();
        return true;
    }

    /// <summary>One build entry's fields into a manifest; the product and edition come from the
    /// document around it.</summary>
    private static bool TryReadBuild(JsonElement entry, string product, string edition, out ReleaseManifest build)
    {
        build = null!;
        var version = Text(entry, "version");
        // The hash must be exactly 64 hex digits, and the size must lie in 1 through MaximumSize
        // bytes; everything is checked before the manifest is built.
        if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(Text(entry, "url"))
            || Text(entry, "sha256") is not { Length: 64 } sha
            || !sha.All(char.IsAsciiHexDigit)
            || !entry.TryGetProperty("size", out var size) || !size.TryGetInt64(out var bytes) || bytes <= 0
            || bytes > MaximumSize || !Version.TryParse(version, out _))
            return false;
        build = new ReleaseManifest(
            product,
            edition,
            version!,
            Text(entry, "url")!,
            sha!.ToLowerInvariant(),
            bytes,
            Time(entry, "published_at") ?? BuildDay(version!) ?? DateTimeOffset.UnixEpoch,
            Text(entry, "notes"));
        return true;
    }

    /// <summary>Whether the candidate version is newer than the current one; a current version that
    /// does not parse counts as older.</summary>
    public static bool IsNewer(string current, string candidate)
        => Version.TryParse(candidate, out var newer)
        && (!Version.TryParse(current, out var now) || newer > now);

    /// <summary>For a manifest read from a local file: the download URL must be on the server the
    /// file came from, so an operator cannot be handed one pointing anywhere else. A download URL
    /// obtained over the network needs no such check - it is signed, and a wrong file fails its own
    /// sha256 no matter what URL it came with.</summary>
    public static bool IsOnServer(string url, string server)
        => Uri.TryCreate(url, UriKind.Absolute, out var where)
        && Uri.TryCreate(server, UriKind.Absolute, out var whose)
        && string.Equals(where.Scheme, whose.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(where.Host, whose.Host, StringComparison.OrdinalIgnoreCase)
        && where.Port == whose.Port;

    /// <summary>This process's version: the informational version up to the +commit suffix the SDK
    /// appends, else the assembly version.</summary>
    public static string VersionOf(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (string.IsNullOrEmpty(informational))
            return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        // "1.4.0+abc123" gives "1.4.0"; a string without '+' is returned whole.
        return informational.Split('+')[0];
    }

    internal static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.String
            ? field.GetString()
            : null;

    internal static DateTimeOffset? Time(JsonElement root, string name) =>
        Text(root, name) is { } text
            && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)
            ? at
            : null;

    private static readonly DateTimeOffset FirstDay = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
}
