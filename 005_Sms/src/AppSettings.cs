using System.Text.Json;

namespace Sms;

/// <summary>The program's preferences and window state, in settings.json in the data folder.</summary>
public sealed record AppSettings
{
    /// <summary>system, light or dark.</summary>
    public string Theme { get; init; } = "system";

    /// <summary>How often Twilio is asked for new messages, in seconds.</summary>
    public int CheckEvery { get; init; } = 30;

    /// <summary>How many days back a number's messages are fetched when it is first chosen.</summary>
    public int HistoryDays { get; init; } = 30;

    public bool Notify { get; init; } = true;
    public bool CloseToTray { get; init; }

    /// <summary>The one number whose conversations are listed; "" for every number.</summary>
    public string ShowNumber { get; init; } = "";

    /// <summary>The conversation list's width, at 96 dpi.</summary>
    public int ListWidth { get; init; } = 300;

    /// <summary>"left,top,width,height,maximized"; "" until the window was first closed.</summary>
    public string Window { get; init; } = "";

    public bool AutomaticUpdates { get; init; } = true;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static string FileIn(string directory) => Path.Combine(directory, "settings.json");

    public static AppSettings Load(string directory)
    {
        try
        {
            var file = FileIn(directory);
            return File.Exists(file)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file), Options) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }

    public void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        var file = FileIn(directory);
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(this, Options));
        File.Move(file + ".tmp", file, overwrite: true);
    }
}
