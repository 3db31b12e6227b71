/*
 * Runs the `--settings` subcommand against the settings database that sits beside the config path,
 * after first folding in an importable legacy file if one is found. The first argument picks list,
 * get, set, unset, import or export. Writes pass through three steps in order: Changes turns the
 * arguments into key/value pairs, where an empty value means unset; Known rejects keys the server
 * does not have; Acceptable builds the whole configuration before and after the change and refuses
 * only problems the change adds. It returns 0 on success, 1 for an unknown key, an unset `get` or
 * refused settings, and 2 for malformed usage.
 */
using ValroVel.Server.Configuration;

namespace ValroVel.Server.Hosting;

internal static class SettingsCommand
{
    public static int Run(
        string configPath, IReadOnlyList<string> arguments, TextWriter output, TextWriter error)
    {
        var settings = new ChatSettings(ChatSettings.DatabaseFor(configPath));
        // The import happens before any action, so even `list` or `get` sees the imported
        // settings. Its message goes to the error writer, which keeps the output writer to the
        // requested data.
        if (ChatSettings.ImportableFor(configPath) is { } legacy)
        {
            var backup = settings.Import(legacy);
            error.WriteLine(
                $"Imported {legacy} into {settings.Path} (the file is renamed {Path.GetFileName(legacy)}.imported)"
                + (backup is null ? "." : $"; the settings it replaced are in {backup}."));
        }
        // With no arguments the command lists. The key is lowercased before `Known` checks it
        // against `ServerConfig.Keys`.
        var action = arguments.Count > 0 ? arguments[0] : "list";
        var key = arguments.Count > 1 ? arguments[1].ToLowerInvariant() : null;
        switch (action)
        {
            case "list" when arguments.Count <= 1:
            {
                var values = settings.Values();
                if (values.Count == 0)
                {
                    output.WriteLine($"Nothing is set in {settings.Path}: every setting has its default (chat.conf.example lists them).");
                    return 0;
                }
                foreach (var (setting, value) in values)
                {
                    output.WriteLine($"{setting} = {value}");
                }
                return 0;
            }
            case "get" when key is not null && arguments.Count == 2:
                if (!Known(key, error))
                {
                    return 1;
                }
                if (settings.Get(key) is { } current)
                {
                    output.WriteLine(current);
                    return 0;
                }
                error.WriteLine($"chat: {key} is not set: it has its default (chat.conf.example).");
                return 1;
            // `set` needs either a value after the key or a KEY=VALUE form, so a bare `set KEY`
            // falls through to the usage message. `unset` takes one or more keys and shares this
            // block.
            case "set" when key is not null && (arguments.Count >= 3 || arguments[1].Contains('=')):
            case "unset" when key is not null:
            {
                var changes = Changes(action, arguments);
                if (changes is null)
                {
                    error.WriteLine("chat: --settings set KEY VALUE, or set KEY=VALUE KEY=VALUE ... for several at once.");
                    return 2;
                }
                // `All` stops at the first unknown key, so only that one is reported.
                if (!changes.All(change => Known(change.Key, error)))
                {
                    return 1;
                }
                // The changes are applied to a copy of the stored values, so the check sees the
                // result without touching the database. An empty value removes the key from the
                // copy.
                var values = settings.Values().ToDictionary(entry => entry.Key, entry => entry.Value);
                foreach (var (name, value) in changes)
                {
                    if (value.Length == 0)
                    {
                        values.Remove(name);
                    }
                    else
                    {
                        values[name] = value;
                    }
                }
                // Save only settings the server will accept: a bad line sits in the database and keeps the
                // server from starting while you are nowhere near it.
                if (!Acceptable(settings, settings.Values(), values, error))
                {
                    return 1;
                }
                settings.Set(changes);
                foreach (var (name, value) in changes)
                {
                    output.WriteLine(value.Length == 0 ? $"Unset {name} (it has its default now)." : $"Set {name} = {value}");
                }
                output.WriteLine($"Saved in {settings.Path}. \"chat --reload\" applies it to the running server.");
                return 0;
            }
            case "import" when key is not null && arguments.Count == 2:
            {
                var path = arguments[1];
                // The empty `before` makes every problem in the file count as new, so any problem
                // at all refuses the import. The file's own parsed values are checked, not a
                // rebuild of its entries.
                var file = IniFile.Load(path);
                // A file the server cannot use - mistyped key, unreadable SSL file - must not replace the
                // settings it would then kill the server with.
                if (!Acceptable(settings, [], file.Entries, error, SettingValues.From(file)))
                {
                    return 1;
                }
                // The file replaces all stored settings rather than merging with them, so keys it
                // lacks go back to their defaults.
                settings.ReplaceAll(file.Entries);
                output.WriteLine($"Imported {path} into {settings.Path}: its settings replace all of those before."
                    + " \"chat --reload\" applies them to the running server.");
                return 0;
            }
            case "export" when arguments.Count == 1:
                output.Write(IniFile.Format(
                    settings.Values(),
                    $"Welradex Chat settings, exported from {settings.Path} on {DateTime.Now:yyyy-MM-dd HH:mm}.\n"
                    + "\"chat --settings import FILE\" reads this back; chat.conf.example documents every key."));
                return 0;
            default:
                error.WriteLine(
                    "chat: --settings"
                    + " [list | get KEY | set KEY VALUE | set KEY=VALUE ... | unset KEY ... | import FILE.conf | export]");
                return 2;
        }
    }

    /// The changes `set` and `unset` ask for: "set KEY VALUE" (the value may hold spaces), or one or more
    /// KEY=VALUE arguments for several settings at once.
    private static List<KeyValuePair<string, string>>? Changes(
        string action, IReadOnlyList<string> arguments)
    {
        // For example, `set server.motd hello world` gives `rest` as [server.motd, hello, world].
        var rest = arguments.Skip(1).ToList();
        if (action == "unset")
        {
            return rest.Select(name => new KeyValuePair<string, string>(name.ToLowerInvariant(), ""))
                .ToList();
        }
        if (!rest[0].Contains('='))
        {
            // The words after the key are joined with single spaces and trimmed, so that example
            // yields the value "hello world".
            return [new(rest[0].ToLowerInvariant(), string.Join(' ', rest.Skip(1)).Trim())];
        }
        // Every pair needs a key before its '='. An argument like "=x" or "name" among the pairs
        // returns null, which the caller reports as usage error 2.
        if (!rest.All(pair => pair.IndexOf('=') > 0))
        {
            return null;
        }
        // Only the first '=' splits a pair, so "a.b=c=d" gives key "a.b" and value "c=d".
        return rest.Select(pair =>
            new KeyValuePair<string, string>(
                pair[..pair.IndexOf('=')].Trim().ToLowerInvariant(),
                pair[(pair.IndexOf('=') + 1)..].Trim()))
            .ToList();
    }

    private static bool Known(string key, TextWriter error)
    {
        if (ServerConfig.Keys.Contains(key))
        {
            return true;
        }
        error.WriteLine(
            $"chat: {key} is not a setting (chat.conf.example lists them, as section.key: server.listen, limits.max_connections, ...).");
        return false;
    }

    /// Builds the whole settings from `after` (or its parsed values) and writes a warning for every warning
    /// that is new to it. Problems already there pass, so an `unset` that removes one also fixes one.
    private static bool Acceptable(
        ChatSettings settings,
        IEnumerable<KeyValuePair<string, string>> before,
        IEnumerable<KeyValuePair<string, string>> after,
        TextWriter error,
        SettingValues? afterValues = null)
    {
        // Both checks use the same source and directory, so relative paths such as SSL files
        // resolve the same way before and after.
        var directory = Path.GetDirectoryName(settings.Path);
        var (beforeProblems, beforeWarnings) = Check(new SettingValues(before), settings.Path, directory);
        var (afterProblems, afterWarnings) = Check(afterValues ?? new SettingValues(after), settings.Path, directory);
        // `Except` compares the message text, so a problem that was already present passes.
        var added = afterProblems.Except(beforeProblems).ToList();
        if (added.Count > 0)
        {
            error.WriteLine("chat: refused - the settings would have problems:\n  " + string.Join("\n  ", added));
            return false;
        }
        foreach (var warning in afterWarnings.Except(beforeWarnings))
        {
            error.WriteLine($"warning: {warning}");
        }
        if (afterProblems.Count > 0)
        {
            // This note lists every remaining problem, including old ones, so the user sees them
            // even when the save goes ahead.
            error.WriteLine(
                "note: the settings still have problems:\n  " + string.Join("\n  ", afterProblems));
        }
        return true;
    }

    private static (List<string> Problems, List<string> Warnings) Check(
        SettingValues values, string source, string? directory)
    {
        try
        {
            // A successful build means no problems, and only its warnings are returned.
            return ([], ServerConfig.FromValues(values, source, directory, true).Warnings);
        }
        catch (FormatException exception)
        {
            // Each line of the exception message after the first becomes one problem, trimmed,
            // with blank lines dropped.
            return (
                exception.Message.Split('\n')
                    .Skip(1)
                    .Select(line => line.Trim())
                    .Where(line => line.Length > 0)
                    .ToList(),
                []);
        }
    }
}
