using System.Text.Json;
using System.Text.Json.Serialization;

namespace Reg;

/// <summary>What the application remembers between runs, in one file.</summary>
public sealed record AppSettings
{
    /// <summary>
    /// Read back as "system" when the file has no theme, since missing properties keep these
    /// initial values.
    /// </summary>
    public string Theme { get; init; } = "system";

    public List<Favorite> Favorites { get; init; } = [];

    /// <summary>The key we are sitting in when we leave, to restore.</summary>
    public string? LastKey { get; init; }

    public List<string> History { get; init; } = [];

    public List<string> RecentFiles { get; init; } = [];

    // Find options
    public bool SearchKeys { get; init; } = true;
    public bool SearchValues { get; init; } = true;
    public bool SearchData { get; init; } = true;
    public bool SearchCase { get; init; }
    public bool SearchWhole { get; init; }
    public bool SearchRegex { get; init; }

    public int[]? Window { get; init; }
    public int TreeWidth { get; init; } = 280;
    public int ExplainHeight { get; init; } = 120;
    public bool ShowExplanation { get; init; } = true;
    public bool ExportDeleteFirst { get; init; }
    public bool AutomaticUpdates { get; init; } = true;

    public static string FileIn(string directory) => Path.Combine(directory, "settings.json");

    /// <summary>The defaults when there is no file yet, or when it cannot be read.</summary>
    public static AppSettings Load(string directory)
    {
        try
        {
            var file = FileIn(directory);
            // A file holding the JSON literal null deserializes to null, which also falls back to
            // the defaults.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file), Options) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only unreadable or malformed files fall back; any other exception still reaches the
            // caller.
            return new AppSettings();
        }
    }

    public void Save(string directory)
    {
        // Creating the folder first lets the first save succeed on a machine that has never run
        // the application.
        Directory.CreateDirectory(directory);
        var file = FileIn(directory);
        // Replaced through a temporary within the folder.
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(this, Options));
        // The move replaces the file in one step, so an interrupted write leaves the old settings
        // whole rather than half a file.
        File.Move(file + ".tmp", file, overwrite: true);
    }

    /// <summary>The most recently used items first, up to a size.</summary>
    public static List<string> Remember(IEnumerable<string> list, string item, int max = 20) =>
        new[] { item }.Concat(list.Where(i => !i.Equals(item, StringComparison.OrdinalIgnoreCase))).Take(max).ToList();

    /// <summary>
    /// With null properties left out on write, LastKey and Window are simply absent until set, and
    /// load back as null.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
