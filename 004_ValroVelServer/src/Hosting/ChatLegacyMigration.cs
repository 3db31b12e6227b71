namespace ValroVel.Server.Hosting;

// Brings an install on the former ValroVel names (its directories, its file names
// and its systemd unit) onto the current Welradex Chat ones.
internal sealed class ChatLegacyMigration(
    Func<string, string[], (int Code, string Output)> run,
    string fileRoot = "/")
{
    // Old directory => new directory.
    private static readonly (string Old, string New)[] Directories =
    [
        ("/etc/valrovel", "/etc/welradex/chat"),
        ("/var/lib/valrovel", "/var/lib/welradex/chat"),
        ("/var/log/valrovel", "/var/log/welradex/chat"),
    ];

    /// <summary>
    /// Order matters: MapPath stops at the first match, so whole file paths come before their
    /// directories. Otherwise "/var/lib/valrovel/valrovel.db" would become
    /// "/var/lib/welradex/chat/valrovel.db" instead of ".../chat.db". The bare file names come
    /// last, after the paths that hold them.
    /// </summary>
    private static readonly (string Old, string New)[] Replacements =
    [
        ("/var/lib/valrovel/valrovel.db", "/var/lib/welradex/chat/chat.db"),
        ("/etc/valrovel/valrovel.conf", "/etc/welradex/chat/chat.conf"),
        ("/var/log/valrovel/valrovel.log", "/var/log/welradex/chat/chat.log"),
        ("/var/lib/valrovel", "/var/lib/welradex/chat"),
        ("/var/log/valrovel", "/var/log/welradex/chat"),
        ("/etc/valrovel", "/etc/welradex/chat"),
        ("valrovel.db", "chat.db"),
        ("valrovel.log", "chat.log"),
    ];

    /// <summary>
    /// True while an old directory or the old systemd unit file exists under fileRoot.
    /// </summary>
    public bool IsNeeded => Directories.Any(d => Directory.Exists(Under(d.Old)))
        || File.Exists(Under("/etc/systemd/system/valrovel.service"));

    // A path on the old names, mapped to its place on the current ones.
    public static string MapPath(string path)
    {
        foreach (var (old, current) in Replacements)
        {
            // Matching only the whole path or a prefix ending at "/" keeps "/etc/valrovelx" from
            // being mapped.
            if (path == old || path.StartsWith(old + "/", StringComparison.Ordinal))
            {
                // The tail is kept: "/var/log/valrovel/old/a.log" becomes
                // "/var/log/welradex/chat/old/a.log".
                path = current + path[old.Length..];
                break;
            }
        }
        return path;
    }

    /// <summary>
    /// Moves an installation on the old names onto the current ones: its service is stopped and its
    /// unit removed, its directories moved, the valrovel.* files in them renamed, and the file names
    /// in chat.conf and settings.db rewritten. Returns what was done, a line each.
    /// </summary>
    public IReadOnlyList<string> Migrate()
    {
        var steps = new List<string>();
        var unit = Under("/etc/systemd/system/valrovel.service");
        if (File.Exists(unit))
        {
            run("systemctl", ["disable", "--now", "valrovel"]);
            File.Delete(unit);
            steps.Add("stopped and removed the valrovel service");
        }
        foreach (var (old, current) in Directories)
        {
            MoveDirectory(old, current, steps);
            RenameLegacyFiles(Under(current), current, steps);
        }
        var conf = Under("/etc/welradex/chat/chat.conf");
        if (File.Exists(conf) && Rewrite(conf))
            steps.Add("updated the file names in /etc/welradex/chat/chat.conf");
        var settings = Under("/etc/welradex/chat/settings.db");
        if (File.Exists(settings) && new ValroVel.Server.Configuration.ChatSettings(settings).Rewrite(Replace))
            steps.Add("updated the file names in /etc/welradex/chat/settings.db");
        return steps;
    }

    // On Windows the directory stays where it is: the valrovel.* files in it, in
    // data and in logs get their current names, and the file names in chat.conf
    // and settings.db are updated.
    public static IReadOnlyList<string> MigrateWindowsFiles(string directory)
    {
        var steps = new List<string>();
        RenameLegacyFiles(directory, directory, steps);
        RenameLegacyFiles(Path.Combine(directory, "data"), Path.Combine(directory, "data"), steps);
        RenameLegacyFiles(Path.Combine(directory, "logs"), Path.Combine(directory, "logs"), steps);
        var conf = Path.Combine(directory, "chat.conf");
        if (File.Exists(conf) && Rewrite(conf))
        {
            steps.Add("updated the file names in " + conf);
        }
        var settings = Path.Combine(directory, "settings.db");
        if (File.Exists(settings) && new ValroVel.Server.Configuration.ChatSettings(settings).Rewrite(Replace))
        {
            steps.Add("updated the file names in " + settings);
        }
        return steps;
    }

    private static void RenameLegacyFiles(string path, string shown, List<string> steps)
    {
        if (!Directory.Exists(path))
        {
            return;
        }
        foreach (var source in Directory.EnumerateFiles(path, "valrovel.*"))
        {
            var name = Path.GetFileName(source);
            // Example files keep their old names.
            if (name.EndsWith(".example", StringComparison.Ordinal))
            {
                continue;
            }
            // Only the leading name changes: "valrovel.conf" becomes "chat.conf".
            var target = Path.Combine(path, "chat" + name["valrovel".Length..]);
            // A file already under the new name wins. The old one stays and no step is recorded.
            if (!File.Exists(target))
            {
                File.Move(source, target);
                steps.Add($"renamed {shown.TrimEnd('/')}/{name} to {Path.GetFileName(target)}");
            }
        }
    }

    private static string Replace(string text)
    {
        foreach (var (old, current) in Replacements)
        {
            // Every occurrence anywhere in the text is replaced, in table order.
            text = text.Replace(old, current, StringComparison.Ordinal);
        }
        return text;
    }

    // The old names in a file rewritten to the current ones - the rest of the
    // file stays as the operator wrote it.
    private static bool Rewrite(string file)
    {
        var text = File.ReadAllText(file);
        var replaced = Replace(text);
        // An unchanged file is not written and is not reported as a step.
        if (replaced == text)
        {
            return false;
        }
        File.WriteAllText(file, replaced);
        return true;
    }

    private void MoveDirectory(string legacy, string current, List<string> steps)
    {
        var from = Under(legacy);
        var to = Under(current);
        if (!Directory.Exists(from))
        {
            return;
        }
        if (!Directory.Exists(to))
        {
            // Directory.Move needs the new parent to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            try
            {
                Directory.Move(from, to);
            }
            catch (IOException)
            {
                // The two directories are on different mounts: copy, then delete.
                Copy(from, to);
                Directory.Delete(from, recursive: true);
            }
            steps.Add("moved " + legacy + " to " + current);
            return;
        }
        // Both exist: what the new one does not have yet is moved over.
        foreach (var entry in Directory.EnumerateFileSystemEntries(from))
        {
            var place = Path.Combine(to, Path.GetFileName(entry));
            // An entry the new directory already has is left in the old one, which then stays.
            if (!File.Exists(place) && !Directory.Exists(place))
            {
                if (Directory.Exists(entry))
                {
                    Copy(entry, place);
                    Directory.Delete(entry, recursive: true);
                }
                else
                {
                    File.Copy(entry, place);
                    File.Delete(entry);
                }
            }
        }
        if (!Directory.EnumerateFileSystemEntries(from).Any())
        {
            // Non-recursive: the old directory goes only when nothing is left in it.
            Directory.Delete(from);
            steps.Add("moved " + legacy + " into " + current);
        }
        else
        {
            steps.Add($"*WARNING* moved {legacy} into {current}, except what {current} already had - the rest is left in {legacy}");
        }
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var entry in Directory.EnumerateFiles(from))
        {
            // overwrite: false makes a name already at the destination throw instead of being
            // replaced.
            File.Copy(entry, Path.Combine(to, Path.GetFileName(entry)), overwrite: false);
        }
        foreach (var entry in Directory.EnumerateDirectories(from))
        {
            Copy(entry, Path.Combine(to, Path.GetFileName(entry)));
        }
    }

    /// <summary>
    /// The leading '/' is trimmed because Path.Combine would otherwise drop fileRoot. With fileRoot
    /// "/tmp/r", "/etc/valrovel" becomes "/tmp/r/etc/valrovel".
    /// </summary>
    private string Under(string absolutePath) => Path.Combine(fileRoot, absolutePath.TrimStart('/'));
}
