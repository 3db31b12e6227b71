using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValroVel.Server.Hosting;

/// The last self-update, as the updater left it beside the binary in `update.outcome`.
internal sealed record UpdateOutcome(DateTimeOffset At, bool Ok, bool Installed, string? From, string? To, string Message)
{
    public static string PathFor(string binary) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(binary))!, "update.outcome");

    /// The updater's last answer, or null when there is none: it is written and replaced whole, so what is
    /// on disk is always one complete account.
    public static UpdateOutcome? Read(string path)
    {
        try
        {
            var file = new FileInfo(path);
            // The size limit stops an oversized file from being read whole.
            if (!file.Exists || file.Length > 65536)
            {
                return null;
            }
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            // Only "at" is required; a missing flag counts as false, a missing text as null, and a
            // missing message as "".
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("at", out var at)
                || !at.TryGetInt64(out var milliseconds))
            {
                return null;
            }
            return new UpdateOutcome(
                DateTimeOffset.FromUnixTimeMilliseconds(milliseconds),
                Flag(root, "ok"),
                Flag(root, "installed"),
                Text(root, "from"),
                Text(root, "to"),
                Text(root, "message") ?? "");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException
            or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// Written to a sibling temporary file, then moved over the old one, so a reader never sees half of it.
    public void Write(string path)
    {
        var json = new JsonObject
        {
            ["at"] = At.ToUnixTimeMilliseconds(),
            ["ok"] = Ok,
            ["installed"] = Installed,
            ["from"] = From,
            ["to"] = To,
            ["message"] = Message,
        };
        // The temporary file sits in the same directory, so the move stays on one volume. A ".new"
        // left by a failed write is overwritten next time.
        var temporary = path + ".new";
        File.WriteAllText(temporary, json.ToJsonString() + "\n");
        if (!OperatingSystem.IsWindows())
        {
            // Mode 0644 is set before the move, so the file appears with it.
            File.SetUnixFileMode(
                temporary,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        }
        File.Move(temporary, path, overwrite: true);
    }

    private static bool Flag(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.True;

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
}
