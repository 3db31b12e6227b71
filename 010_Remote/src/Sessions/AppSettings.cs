using System.Text.Json;

namespace Remote.Sessions;

/// <summary>The app-wide settings, stored as <c>settings.json</c> in the data directory.</summary>
public sealed record AppSettings
{
    /// <summary>"system", "dark" or "light".</summary>
    public string Theme { get; init; } = "system";

    /// <summary>Empty = the default.</summary>
    public string ColorScheme { get; init; } = "";

    public string FontName { get; init; } = "Cascadia Mono";
    public float FontSize { get; init; } = 11f;
    public int Scrollback { get; init; } = 10000;

    /// <summary>"block", "underline" or "bar".</summary>
    public string CursorStyle { get; init; } = "block";
    public bool CursorBlink { get; init; } = true;

    /// <summary>"flash" or "none".</summary>
    public string Bell { get; init; } = "flash";
    public bool CopyOnSelect { get; init; }
    public bool PasteOnRightClick { get; init; } = true;
    public bool ReviewMultilinePaste { get; init; } = true;
    public string ZmodemReceiveCommand { get; init; } = "rz";
    public bool WrapLines { get; init; } = true;
    public bool BoldIsBright { get; init; } = true;
    public bool ConfirmClose { get; init; } = true;
    public bool UseOpenSshKnownHosts { get; init; } = true;
    public bool StackFilePanes { get; init; }

    /// <summary>"edit" sends the entry to the editbar; "send" types it and runs it.</summary>
    public string DoubleClick { get; init; } = "edit";

    /// <summary>"ask", "ssh", "serial" or "telnet".</summary>
    public string OpenRemoteWith { get; init; } = "ask";

    /// <summary>Empty = ask every time.</summary>
    public string Editor { get; init; } = "";

    public int ConcurrentTransfers { get; init; } = 2;
    public bool AutomaticUpdates { get; init; } = true;

    public bool ShowSessionTree { get; init; } = true;

    /// <summary>Folders the user has collapsed in the tree.</summary>
    public List<string> ClosedFolders { get; init; } = [];

    public bool ShowButtonBar { get; init; } = true;
    public List<CommandButton> Buttons { get; init; } = [];

    /// <summary>The main window's placement; empty by default.</summary>
    public string Window { get; init; } = "";

    /// <summary>The settings file in <paramref name="directory"/>.</summary>
    public static string PathIn(string directory) => Path.Combine(directory, "settings.json");

    /// <summary>The settings in <paramref name="directory"/>, or defaults if there is no file yet.</summary>
    public static AppSettings Load(string directory)
    {
        // A missing file yields defaults, and so does unreadable JSON or an I/O failure; any other
        // exception still propagates.
        try
        {
            if (!File.Exists(PathIn(directory))) return new AppSettings();
            // A literal JSON null deserializes to null, so it falls back to defaults too.
            // Properties absent from the file keep their initializer values.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(PathIn(directory)), Json) ?? new AppSettings();
        }
        catch (Exception error) when (error is JsonException or IOException)
        {
            return new AppSettings();
        }
    }

    /// <summary>Writes the settings into <paramref name="directory"/>, pretty-printed.</summary>
    public void Save(string directory)
    {
        // Creating the directory first lets the first save succeed on a fresh install; it does
        // nothing if the directory already exists.
        Directory.CreateDirectory(directory);
        // Write to a sibling first, then move it over — a torn write can't leave half a settings.json.
        var temporary = PathIn(directory) + ".new";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
        // Overwrite is required because the target normally exists after the first save; without
        // it the move throws.
        File.Move(temporary, PathIn(directory), overwrite: true);
    }

    /// <summary>
    /// Camel case means the file holds keys like "fontName", so renaming a property orphans the
    /// saved value and it reverts to its default.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
