using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welradex.Licensing;

/// <summary>
/// A trace that this machine has held one of a product's licenses. The license file is encrypted and
/// minimal. This record is non-sensitive bookkeeping: a product name and the first and last dates a license
/// was noted.
/// </summary>
public static class LicenseRecord
{
    /// <summary>The record's file name.</summary>
    public const string FileName = "license.validated";

    public static string PathIn(string directory) => Path.Combine(directory, FileName);

    /// <summary>
    /// Whether this machine has ever held one of this product's licenses. This only asks whether there is
    /// a record. Unreadable state reads as "never".
    /// </summary>
    public static bool Seen(string directory)
    {
        // File.Exists already returns false on most access problems; the catch covers the rest.
        try { return File.Exists(PathIn(directory)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Note that this machine holds a license now. Best-effort: failures are ignored. A note within a day
    /// of the last one is skipped, so the trace is at most one day coarse.
    /// </summary>
    /// <param name="now">The time to stamp; null means the current UTC time.</param>
    public static void Note(string directory, string product, DateTimeOffset? now = null)
    {
        DateTimeOffset when = now ?? DateTimeOffset.UtcNow;
        string path = PathIn(directory);
        try
        {
            DateTimeOffset? first = null;
            // An empty or corrupt record throws JsonException, which the catch below swallows, so
            // that note is skipped and the file is left unchanged.
            if (File.Exists(path) && JsonDocument.Parse(File.ReadAllText(path)).RootElement is { } existing)
            {
                first = Time(existing, "first");
                // With a record from the future, when - last is negative and the note is skipped
                // until the clock passes it.
                if (Time(existing, "last") is { } last && when - last < TimeSpan.FromDays(1))
                    return; // noted less than a day ago
            }

            Directory.CreateDirectory(directory);
            // Written in place rather than via a temp file; a torn write parses as corrupt and
            // blocks later notes until the file is forgotten.
            File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["product"] = product,
                ["first"] = (first ?? when).ToString("O"),
                ["last"] = when.ToString("O"),
            }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    /// <summary>
    /// Drop this product's record. Best-effort: failures are ignored.
    /// </summary>
    public static void Forget(string directory)
    {
        try { File.Delete(PathIn(directory)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The text the program shows before there is a license to run against. It points to the license
    /// portal and to how to activate on this machine.
    /// </summary>
    public static string NotYet(string product, string activate) =>
        $"{product} needs a license before it runs - the free license too. Get yours (free or paid) on the license portal, {Portal.DisplayUrl}, then activate it on this machine: {activate}";

    /// <summary>
    /// Parses with the current culture and no styles, unlike the check state's reader; the "O"
    /// format written above round-trips regardless.
    /// </summary>
    private static DateTimeOffset? Time(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(value.GetString(), out var time)
                ? time
                : null;
}
