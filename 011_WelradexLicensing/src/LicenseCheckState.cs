using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welradex.Licensing;

/// <summary>
/// When the last license check was attempted, when one last succeeded, and when the next one is due.
///
/// Kept as one file in the product's data directory. Everything here is best-effort: a missing or
/// unreadable file reads as <see cref="Never"/>, and a failed write is ignored, so losing the file costs
/// at most an early check.
/// </summary>
public sealed record LicenseCheckState(DateTimeOffset? LastAttempt, DateTimeOffset? LastSuccess, DateTimeOffset? Due)
{
    /// <summary>A state that has never recorded anything.</summary>
    public static LicenseCheckState Never { get; } = new(null, null, null);

    /// <summary>The file's name in the product's data directory.</summary>
    public static string PathIn(string directory) => Path.Combine(directory, "license.check");

    /// <summary>Whether a check is due right now. Never recorded means due.</summary>
    public bool IsDue(DateTimeOffset now) => Due is not { } due || now >= due;

    /// <summary>
    /// The recorded state, or <see cref="Never"/> when the file is missing or no longer readable - it is
    /// advisory, so losing the file costs at most one early check.
    /// </summary>
    public static LicenseCheckState Read(string directory)
    {
        try
        {
            string path = PathIn(directory);
            // Missing and unreadable files both read as Never, which IsDue treats as due, so
            // either fault only brings a check forward.
            if (!File.Exists(path))
                return Never;
            using FileStream file = File.OpenRead(path);
            using JsonDocument document = JsonDocument.Parse(file);
            // Each field is parsed on its own; a missing or malformed one becomes null without
            // discarding the others.
            return new(
                Time(document.RootElement, "last_attempt"), Time(document.RootElement, "last_success"), Time(document.RootElement, "due"));
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return Never;
        }
    }

    /// <summary>
    /// Record the state. Best-effort: a failed write is ignored.
    /// </summary>
    public void Write(string directory)
    {
        // Null times are written as JSON null; Time below only accepts strings, so they read back
        // as null.
        var json = new JsonObject
        {
            ["v"] = 1,
            ["last_attempt"] = Iso(LastAttempt),
            ["last_success"] = Iso(LastSuccess),
            ["due"] = Iso(Due),
        };
        try
        {
            string path = PathIn(directory);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // A plain overwrite; a torn file reads back as Never, which only means an early check.
            File.WriteAllText(path, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Same rationale as the reader above: losing this write costs at most a little work.
        }
    }

    /// <summary>
    /// Drop the recorded state, so the next launch checks as a first launch does. Returns true when a file
    /// was removed.
    /// </summary>
    public static bool Delete(string directory)
    {
        try
        {
            string path = PathIn(directory);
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
    /// Whole seconds in UTC, matching the license file's saved_at format.
    /// </summary>
    private static string? Iso(DateTimeOffset? time) =>
        time?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// AdjustToUniversal plus AssumeUniversal makes offsetless stamps UTC and normalizes others to
    /// a zero offset, so comparisons do not depend on the local zone.
    /// </summary>
    private static DateTimeOffset? Time(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(
                element.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset time)
                ? time
                : null;
}
