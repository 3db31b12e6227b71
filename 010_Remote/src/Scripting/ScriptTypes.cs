using System.Globalization;
using Remote.Files;

namespace Remote.Scripting;

/// <summary>Where a script's commands run and its files go: a session, in the program.</summary>
public interface IScriptHost
{
    /// <summary>Runs a command as <paramref name="user"/> (null: the one signed in), handing on its output a line at a time.</summary>
    Task<CommandResult> RunAsync(string command, string? user, Action<string>? line, Action<string>? error, CancellationToken cancellationToken);

    Task UploadAsync(string local, string remote, CancellationToken cancellationToken);

    Task DownloadAsync(string remote, string local, CancellationToken cancellationToken);
}

/// <summary>What a line of a run's log is.</summary>
public enum LogKind
{
    /// <summary>The script's own line, about to run; the tag is its number.</summary>
    Source,
    /// <summary>What the runner says about what it does.</summary>
    Note,
    /// <summary>What the script's echo writes.</summary>
    Echo,
    /// <summary>A command as it is sent; the tag is the prompt.</summary>
    Prompt,
    /// <summary>What a command writes.</summary>
    Output,
    /// <summary>What a command writes to its errors.</summary>
    Error,
    /// <summary>How a command or transfer ended; the tag is "ok" when it succeeded.</summary>
    Status,
}

/// <summary>One line of a run's log.</summary>
public sealed record LogEntry(LogKind Kind, string Text, string? Tag = null);

/// <summary>How a run ended, and the line that ended it (0 when the script ran to its end).</summary>
public sealed record ScriptResult(bool Succeeded, string Message, int Line);

/// <summary>A line of a script that cannot be read, with its number (counted from 1).</summary>
public sealed class ScriptException(string message, int line) : Exception(message)
{
    public int Line { get; } = line;
}

/// <summary>Times and sizes as a run's log writes them.</summary>
public static class ConsoleText
{
    /// <summary>"0.4 s", "2 min 5 s", "1 h 3 min".</summary>
    public static string Took(TimeSpan time) =>
        time.TotalSeconds < 60 ? time.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s"
        : time.TotalHours < 1 ? $"{(int)time.TotalMinutes} min {time.Seconds} s"
        : $"{(int)time.TotalHours} h {time.Minutes} min";

    /// <summary>"512 bytes", "1.5 KB", "20.0 MB" (1 KB = 1024 bytes).</summary>
    public static string Size(long bytes)
    {
        if (bytes < 1024) return bytes == 1 ? "1 byte" : bytes.ToString(CultureInfo.InvariantCulture) + " bytes";
        string[] units = ["KB", "MB", "GB", "TB", "PB", "EB"];
        double size = bytes;
        var unit = -1;
        do { size /= 1024; unit++; } while (size >= 1024 && unit < units.Length - 1);
        return size.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[unit];
    }
}
