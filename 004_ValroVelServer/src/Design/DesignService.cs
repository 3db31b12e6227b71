/*
 * Keeps a prebuilt, hashed JSON snapshot of the store's published design, ready to serve along
 * with its revision and ETag. The constructor seeds a default design if the store has none, then
 * builds the first snapshot. Build normalizes the stored config, applies entitlement restrictions,
 * and attaches CSS, the connect value and the branding flag. Reload and a changed Connect rebuild
 * the snapshot and swap it in with a volatile write.
 */
namespace ValroVel.Server.Design;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ValroVel.Server.Licensing;
using ValroVel.Server.Storage;

internal sealed class DesignService
{
    private readonly Store _store;
    private string _connect;
    private readonly Func<LicenseEntitlements> _entitlements;
    private Published _published;

    public DesignService(Store store, string connect, Func<LicenseEntitlements>? entitlements = null)
    {
        _store = store;
        _connect = connect;
        // With no provider given, entitlements fall back to the free tier.
        _entitlements = entitlements ?? (() => LicenseEntitlements.Free);
        var current = store.GetPublishedDesign();
        if (current is null)
        {
            var normalized = DesignCompiler.Normalize(DesignCompiler.DefaultConfig(), AssetExists, out _);
            current = store.InsertDesign(
                normalized.ToJsonString(), DesignCompiler.Css(normalized), "Default design"
            );
        }
        _published = Build(current);
    }

    public Published Current => Volatile.Read(ref _published);

    public IReadOnlyList<string> Locked =>
        _entitlements().Design ? [] : DesignCompiler.FreeLocked;

    public bool Branding => _entitlements().Branding;

    public bool AssetExists(string fileName)
    {
        // A name like "42-logo.png" yields id 42; it counts only if asset 42 has exactly that file
        // name.
        var dash = fileName.IndexOf('-');
        return dash > 0
            && long.TryParse(fileName[..dash], out var id)
            && _store.GetAsset(id)?.FileName == fileName;
    }

    public (JsonObject Normalized, JsonObject Effective, string Css, List<string> Warnings)
        Compile(JsonNode input)
    {
        var normalized = DesignCompiler.Normalize(input, AssetExists, out var warnings);
        // When entitled, the deep clone keeps the returned normalized and effective objects
        // independent of each other.
        var effective = _entitlements().Design ? normalized.DeepClone().AsObject() : DesignCompiler.Restrict(normalized);
        return (normalized, effective, DesignCompiler.Css(effective), warnings);
    }

    public JsonObject Effective(JsonObject config) =>
        _entitlements().Design ? config : DesignCompiler.Restrict(config);

    public string Connect
    {
        get => Volatile.Read(ref _connect);
        set
        {
            // An unchanged value skips the rebuild, so the revision stays the same.
            if (value == Connect)
            {
                return;
            }
            Volatile.Write(ref _connect, value);
            Reload();
        }
    }

    public void Reload()
    {
        var design = _store.GetPublishedDesign();
        // With no published design, the current snapshot is kept.
        if (design is not null)
        {
            Volatile.Write(ref _published, Build(design));
        }
    }

    private Published Build(DesignVersion design)
    {
        var effective = Effective(DesignCompiler.Normalize(
            JsonNode.Parse(design.Config), AssetExists, out _
        ));
        var envelope = new JsonObject
        {
            ["version"] = design.Version,
            ["rev"] = "",
            ["config"] = effective,
            ["css"] = DesignCompiler.Css(effective),
            ["connect"] = Connect,
            ["branding"] = _entitlements().Branding
        };
        var hash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(envelope.ToJsonString())
        ));
        // For version 3 this gives "d3-" plus the first 12 hex digits in lowercase.
        var rev = "d" + design.Version + "-" + hash[..12].ToLowerInvariant();
        envelope["rev"] = rev;
        // The ETag is the rev in double quotes.
        return new(design.Version, rev, Encoding.UTF8.GetBytes(envelope.ToJsonString()), "\"" + rev + "\"");
    }

    public sealed record Published(
        long Version, string Rev, byte[] Payload, string ETag
    );
}
