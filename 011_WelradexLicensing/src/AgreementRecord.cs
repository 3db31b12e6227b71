/*
 * Records an operator's acceptance of a legal text as a small JSON file and reads it back. Read
 * turns a missing, unreadable or malformed record into null, so callers see it as no acceptance.
 * Write stores the text's version, writes a temporary file and then moves it into place.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welradex.Licensing;

public sealed record AgreementAcceptance(string Version, DateTimeOffset At, string By, string How);

/// The community rule happens here: a protection is never established on its
/// own, an operator accepts the agreement and then enables it. Enabling
/// without an acceptance of the current text enables nothing.
public static class AgreementRecord
{
    public const string FileName = "license-agreement.json";
    public static AgreementAcceptance? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // A missing key or a non-string value throws here, and the catch below turns either
            // into null.
            var version = root.GetProperty("version").GetString();
            // A missing or null timestamp becomes "", which fails to parse and also ends in null.
            var acceptedAt = DateTimeOffset.Parse(root.GetProperty("accepted_at").GetString() ?? "",
                CultureInfo.InvariantCulture);
            return version is null
                ? null
                : new AgreementAcceptance(
                    version,
                    acceptedAt,
                    root.TryGetProperty("by", out var by) ? by.GetString() ?? "" : "",
                    root.TryGetProperty("how", out var how) ? how.GetString() ?? "" : "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            // A damaged record counts as no acceptance at all.
            return null;
        }
    }

    public static AgreementAcceptance Write(string path, LegalText text, string by, string how,
        DateTimeOffset now)
    {
        var record = new AgreementAcceptance(text.Version, now, by, how);
        // GetFullPath gives even a bare file name a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        // The stored time is UTC to whole seconds, such as 2026-10-08T09:30:00Z. The returned
        // record keeps the exact `now`.
        File.WriteAllText(temp, new JsonObject
        {
            ["v"] = 1,
            ["agreement"] = text.Title,
            ["version"] = record.Version,
            ["accepted_at"] = now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture),
            ["by"] = by,
            ["how"] = how,
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
        // Moving the finished temporary file replaces the old record only once the new text is
        // fully written.
        File.Move(temp, path, overwrite: true);
        return record;
    }
}
