using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace ValroVel.Server.Support;

/// <summary>
/// The server's log: one line a record, as text (<c>time LEVEL message key=value</c>) or as JSON, to a
/// file or to standard output - or to standard error, for a command whose output is its answer.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static string? _file;
    private static bool _json;
    private static int _least = 1;
    private static bool _stderr;

    /// <summary>
    /// Where and how to log: <paramref name="file"/> (standard output when null), <paramref name="format"/>
    /// text or json, <paramref name="level"/> the least that is written (debug, info, warn, error);
    /// <paramref name="stderrToo"/> also writes to standard error, in place of standard output.
    /// </summary>
    public static void Configure(string? file, string format, string level, bool stderrToo = false)
    {
        lock (Gate)
        {
            _file = string.IsNullOrWhiteSpace(file) ? null : file;
            _json = string.Equals(format, "json", StringComparison.OrdinalIgnoreCase);
            _least = Math.Max(0, Array.IndexOf(Levels, level.ToLowerInvariant()));
            _stderr = stderrToo;
            if (_file is not null)
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
        }
    }

    private static readonly string[] Levels = ["debug", "info", "warn", "error"];

    public static void Debug(string message, params (string Key, object? Value)[] fields) => Write(0, message, fields);
    public static void Info(string message, params (string Key, object? Value)[] fields) => Write(1, message, fields);
    public static void Warn(string message, params (string Key, object? Value)[] fields) => Write(2, message, fields);
    public static void Error(string message, params (string Key, object? Value)[] fields) => Write(3, message, fields);

    private static void Write(int level, string message, (string Key, object? Value)[] fields)
    {
        if (level < _least) return;
        var time = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        string line;
        if (_json)
        {
            var record = new JsonObject { ["time"] = time, ["level"] = Levels[level], ["msg"] = message };
            foreach (var (key, value) in fields)
                record[key] = Text(value);
            line = record.ToJsonString();
        }
        else
        {
            var text = new StringBuilder().Append(time).Append(' ').Append(Levels[level].ToUpperInvariant()).Append(' ').Append(message);
            foreach (var (key, value) in fields)
            {
                var shown = Text(value);
                text.Append(' ').Append(key).Append('=')
                    .Append(shown.Length == 0 || shown.Any(c => c is ' ' or '"' or '=' || char.IsControl(c)) ? System.Text.Json.JsonSerializer.Serialize(shown) : shown);
            }
            line = text.ToString();
        }

        lock (Gate)
        {
            try
            {
                if (_file is not null) File.AppendAllText(_file, line + Environment.NewLine);
                else if (!_stderr) Console.Out.WriteLine(line);
                if (_stderr) Console.Error.WriteLine(line);
            }
            catch (IOException)
            {
                // A log that cannot be written must not take the server down with it.
            }
        }
    }

    private static string Text(object? value) => value switch
    {
        null => "",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
}
