/*
 * Carries out the service commands for installing, finding, restarting and removing the chat
 * server. On Linux, Install copies the build into the program folder, creates the service account,
 * prepares its folders and writes a systemd unit plus a pair of update units. On Windows it
 * registers two services that run the same executable, one of them with --update. Existing reads
 * back the command line the installed service runs, and EnsureUpdater and RefreshUpdater use that
 * to rewrite the update units through WriteUpdater. Every outside program (id, useradd, chown,
 * systemctl, sc) goes through Run, which returns its exit code and combined output instead of
 * throwing.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using ValroVel.Server.Configuration;

namespace ValroVel.Server.Hosting;

/// <summary>
/// Installs the server as a service: on Linux a systemd unit run by its own account (welradex-chat),
/// with the program under /opt/welradex/chat and the helper units that install its updates; on Windows
/// the WelradexChat service. Uninstalling removes the services; the settings and the database stay.
/// </summary>
internal static class Installer
{
    /// <summary>Whether this process may change the machine: root, or an elevated prompt.</summary>
    public static bool IsRoot => Environment.IsPrivilegedProcess;

    /// <summary>chat.conf.example: every setting, what it is, and its default.</summary>
    public static string ExampleConfig()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValroVel.chat.conf.example")!;
        return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
    }

    /// <summary>Each setting of the example with the value it shows ("server.listen" → "127.0.0.1:8181").</summary>
    public static IReadOnlyDictionary<string, string> ExampleValues()
    {
        // Keys are matched case-insensitively, and TryAdd keeps the first value when a key appears
        // twice in the example.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var section = "";
        foreach (var raw in ExampleConfig().Split('\n'))
        {
            // Trim also strips the '\r' that a CRLF file leaves after splitting on '\n'.
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
                section = line[1..^1];
            else if (section.Length > 0 && line.TrimStart('#', ' ').Split('=', 2) is [var key, var value]
                     && key.Trim().All(c => char.IsAsciiLetterLower(c) || c == '_') && ServerConfig.Keys.Contains(section + "." + key.Trim()))
                values.TryAdd(section + "." + key.Trim(), value.Trim());
        }
        return values;
    }

    /// <summary>Why <paramref name="verb"/> cannot be done here, or null.</summary>
    public static string? Refusal(string verb)
    {
        // On Windows the only condition is elevation; the systemd checks below apply to Linux
        // only.
        if (OperatingSystem.IsWindows())
            return IsRoot ? null : $"{verb} changes the machine's services: run it from an elevated prompt";
        if (!OperatingSystem.IsLinux())
            return $"{verb} installs a systemd unit or a Windows service; on this system, run \"chat\" by hand or under your own service manager";
        if (!IsRoot)
            return $"{verb} changes the machine's services: run it with sudo";
        // /run/systemd/system exists only while systemd is the running init, so a Linux machine
        // with another init is turned away here.
        if (!Directory.Exists("/run/systemd/system"))
            return $"{verb} installs a systemd unit, and this machine does not run systemd: run \"chat\" under your own service manager";
        return null;
    }

    /// <summary>The installation this machine has: its program, settings and data, as its service runs them.</summary>
    public static Installation? Existing()
    {
        string? command;
        if (OperatingSystem.IsWindows())
        {
            // sc qc prints a line such as "BINARY_PATH_NAME   : \"C:\\chat\\chat.exe\" --config
            // ...". Splitting at the first ':' only keeps the drive letter's colon inside the
            // value.
            var (code, output) = Run("sc", "qc", ChatPaths.WindowsServiceName);
            command = code == 0
                ? output.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith("BINARY_PATH_NAME", StringComparison.Ordinal))?.Split(':', 2)[1].Trim()
                : null;
        }
        else
        {
            // On Linux the command is whatever follows "ExecStart=" on the unit's first such line.
            command = File.Exists(ChatPaths.UnitFile)
                ? File.ReadLines(ChatPaths.UnitFile).Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith("ExecStart=", StringComparison.Ordinal))?["ExecStart=".Length..]
                : null;
        }
        // The result is null when no service is registered, sc fails, or the unit has no ExecStart
        // line.
        if (command is null) return null;
        var words = Words(command);
        if (words.Count == 0) return null;
        // When "--config" is missing or is the last word, the default settings path stands in.
        var configAt = words.IndexOf("--config");
        var settings = configAt >= 0 && configAt + 1 < words.Count ? words[configAt + 1] : ServerConfig.DefaultPath;
        string data;
        try
        {
            // The data folder is the directory of the configured database. If the settings cannot
            // be read, the default database's folder is used.
            data = Path.GetDirectoryName(ServerConfig.Load(settings, false).DatabasePath)!;
        }
        catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException or Support.SqliteException)
        {
            data = Path.GetDirectoryName(ChatPaths.DefaultDatabaseFile)!;
        }
        // The first word of the service command is the program path.
        return new Installation(words[0], settings, data);
    }

    /// <summary>Installs (or reinstalls) the service with <paramref name="configPath"/>; 0 when it is in place and started.</summary>
    public static int Install(string configPath, bool configGiven)
    {
        try
        {
            // Only IO, access and invalid-operation failures become a message and exit code 1;
            // other exceptions propagate to the caller.
            return OperatingSystem.IsWindows() ? InstallWindows(configPath, configGiven) : InstallLinux(configPath, configGiven);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine("chat: " + e.Message);
            return 1;
        }
    }

    private static int InstallLinux(string configPath, bool configGiven)
    {
        // The legacy migration runs before the account, files or units are touched, and each step
        // it reports is echoed.
        var migration = new ChatLegacyMigration(Run);
        if (migration.IsNeeded)
            foreach (var step in migration.Migrate())
                Console.WriteLine("chat: " + step);

        // "id -u" fails when the account is missing. Only then is a system account with a nologin
        // shell created, with its home set to the data folder without creating that folder. A
        // failed useradd aborts the install, and Install turns that into exit code 1.
        if (Run("id", "-u", ChatPaths.ServiceUser).Code != 0
            && Run("useradd", "--system", "--home-dir", ChatPaths.DataDirectory, "--no-create-home", "--shell", "/usr/sbin/nologin", ChatPaths.ServiceUser) is { Code: not 0 } useradd)
            throw new InvalidOperationException($"the account {ChatPaths.ServiceUser} could not be made: {useradd.Output.Trim()}");

        // The program: this build's folder, copied whole, and the command that runs it.
        var from = AppContext.BaseDirectory;
        // BaseDirectory ends with a separator, hence the TrimEnd. Copying is skipped when the
        // build already runs from the program folder, with links followed.
        if (!SamePath(from.TrimEnd('/'), ChatPaths.ProgramDirectory))
        {
            Directory.CreateDirectory(ChatPaths.ProgramDirectory);
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(ChatPaths.ProgramDirectory, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Each file is written next to its target as ".new" and then moved over the
                // target, so the target is replaced by a rename rather than rewritten in place.
                File.Copy(file, target + ".new", overwrite: true);
                File.Move(target + ".new", target, overwrite: true);
            }
            var program = Environment.ProcessPath is { } running && SamePath(Path.GetDirectoryName(running)!, from.TrimEnd('/'))
                ? Path.Combine(ChatPaths.ProgramDirectory, Path.GetFileName(running))
                : ChatPaths.Binary;
            if (program != ChatPaths.Binary) File.Copy(program, ChatPaths.Binary, overwrite: true);
            // 0b111_101_101 is mode 0755: the owner can read, write and run the file, and everyone
            // else can read and run it.
            File.SetUnixFileMode(ChatPaths.Binary, (UnixFileMode)0b111_101_101);
        }
        // File.Exists follows the link, so a dangling link also counts as missing. File.Delete
        // does not fail when nothing is there.
        if (!File.Exists(ChatPaths.BinaryLink) || new FileInfo(ChatPaths.BinaryLink).LinkTarget != ChatPaths.Binary)
        {
            File.Delete(ChatPaths.BinaryLink);
            File.CreateSymbolicLink(ChatPaths.BinaryLink, ChatPaths.Binary);
        }

        // The settings the service runs with, and the folders it writes, owned by its account.
        var settings = Path.GetFullPath(configGiven ? configPath : ChatPaths.SettingsFile);
        var store = new ChatSettings(ChatSettings.DatabaseFor(settings));
        // The settings database is created empty only when it does not exist yet, so a reinstall
        // keeps existing settings.
        if (!store.Exists) store.Create([]);
        var data = Path.GetDirectoryName(ServerConfig.Load(settings, false).DatabasePath)!;
        // Both folders are created and then given recursively to the service account. chown's
        // result is not checked.
        foreach (var directory in new[] { data, ChatPaths.LogDirectory })
        {
            Directory.CreateDirectory(directory);
            Run("chown", "-R", $"{ChatPaths.ServiceUser}:{ChatPaths.ServiceUser}", directory);
        }
        // Only the group of the settings store changes, to the service account's group; its owner
        // stays as it was.
        Run("chgrp", ChatPaths.ServiceUser, store.Path);

        // In this unit, CAP_NET_BIND_SERVICE lets the unprivileged account listen on ports below
        // 1024, SIGHUP serves as reload, and a failed process is restarted after five seconds.
        File.WriteAllText(ChatPaths.UnitFile, $"""
            [Unit]
            Description=Welradex Chat server
            After=network-online.target
            Wants=network-online.target

            [Service]
            User={ChatPaths.ServiceUser}
            Group={ChatPaths.ServiceUser}
            ExecStart={ChatPaths.Binary} --config {settings}
            ExecReload=/bin/kill -HUP $MAINPID
            Restart=on-failure
            RestartSec=5
            AmbientCapabilities=CAP_NET_BIND_SERVICE
            NoNewPrivileges=true

            [Install]
            WantedBy=multi-user.target

            """);
        // The update units are written before daemon-reload, so systemd loads all three units in
        // one pass.
        WriteUpdater(ChatPaths.Binary, settings, data);
        Run("systemctl", "daemon-reload");
        // This starts the server and arms the update path unit. A non-zero exit aborts with
        // systemd's output and a pointer to the journal.
        var enabled = Run("systemctl", "enable", "--now", ChatPaths.ServiceUnit, ChatPaths.UpdateUnit + ".path");
        if (enabled.Code != 0)
            throw new InvalidOperationException($"systemd did not start {ChatPaths.ServiceUnit}: {enabled.Output.Trim()} (journalctl -u {ChatPaths.ServiceUnit} says why)");
        Console.WriteLine($"chat: installed {ChatPaths.ServiceUnit}, running {ChatPaths.Binary} --config {settings} as {ChatPaths.ServiceUser}");
        return 0;
    }

    private static int InstallWindows(string configPath, bool configGiven)
    {
        // The services' files and migration live beside the running executable, or beside the
        // app's base directory when ProcessPath is unknown.
        var directory = Path.GetDirectoryName(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "chat.exe"))!;
        foreach (var step in ChatLegacyMigration.MigrateWindowsFiles(directory))
            Console.WriteLine("chat: " + step);
        var binary = Environment.ProcessPath ?? Path.Combine(directory, "chat.exe");
        var settings = Path.GetFullPath(configGiven ? configPath : ServerConfig.DefaultPath);
        // The main service starts automatically and the update service on demand. Both carry the
        // same --config path.
        foreach (var (name, arguments, display) in new[]
        {
            (ChatPaths.WindowsServiceName, $"\"{binary}\" --config \"{settings}\"", "Welradex Chat"),
            (ChatPaths.WindowsUpdateServiceName, $"\"{binary}\" --config \"{settings}\" --update", "Welradex Chat update"),
        })
        {
            // An existing service keeps its start type and display name; only its command line is
            // rewritten.
            var exists = Run("sc", "query", name).Code == 0;
            var (code, output) = exists
                ? Run("sc", "config", name, "binPath=", arguments)
                : Run("sc", "create", name, "binPath=", arguments, "start=", name == ChatPaths.WindowsServiceName ? "auto" : "demand", "DisplayName=", display);
            if (code != 0)
                throw new InvalidOperationException($"the {name} service could not be set up: {output.Trim()}");
        }
        // WindowsService.Start returns a problem description or null, and a description is thrown
        // so Install reports it.
        if (WindowsService.Start(ChatPaths.WindowsServiceName) is { } problem)
            throw new InvalidOperationException(problem);
        Console.WriteLine($"chat: installed the {ChatPaths.WindowsServiceName} service, running {binary} --config {settings}");
        return 0;
    }

    /// <summary>Removes the services; the program, the settings and the database stay. 0 when nothing is left installed.</summary>
    public static int Uninstall()
    {
        // On Windows the results of stop and delete are ignored, so this branch reports success
        // whether or not the services existed.
        if (OperatingSystem.IsWindows())
        {
            foreach (var name in new[] { ChatPaths.WindowsServiceName, ChatPaths.WindowsUpdateServiceName })
            {
                Run("sc", "stop", name);
                Run("sc", "delete", name);
            }
        }
        else
        {
            // The main unit file is the marker for an installation on Linux; without it nothing is
            // stopped or deleted.
            if (!File.Exists(ChatPaths.UnitFile))
            {
                Console.Error.WriteLine($"chat: {ChatPaths.ServiceUnit} is not installed here; nothing was changed");
                return 1;
            }
            Run("systemctl", "disable", "--now", ChatPaths.ServiceUnit, ChatPaths.UpdateUnit + ".path");
            // The main unit and both update units are deleted after they are stopped and disabled;
            // missing files do not fail.
            foreach (var unit in new[] { ChatPaths.UnitFile, ChatPaths.UpdateUnitFile, ChatPaths.UpdatePathUnitFile })
                File.Delete(unit);
            Run("systemctl", "daemon-reload");
        }
        Console.WriteLine("chat: the service is removed; the settings and the database stay where they were");
        return 0;
    }

    /// <summary>Restarts the installed service when it runs; says what happened.</summary>
    public static string RestartIfRunning()
    {
        if (OperatingSystem.IsWindows()) return WindowsService.RestartIfRunning(ChatPaths.WindowsServiceName);
        // "is-active --quiet" exits 0 only while the unit is active, so a stopped service is left
        // stopped.
        if (Run("systemctl", "is-active", "--quiet", ChatPaths.ServiceUnit).Code != 0)
            return $"the {ChatPaths.ServiceUnit} service is not running, so nothing was restarted";
        var (code, output) = Run("systemctl", "restart", ChatPaths.ServiceUnit);
        return code == 0
            ? $"the {ChatPaths.ServiceUnit} service was restarted and runs the new build"
            : $"*WARNING* the {ChatPaths.ServiceUnit} service did not restart: {output.Trim()} (systemctl status {ChatPaths.ServiceUnit})";
    }

    /// <summary>Whether two paths name the same file, links followed.</summary>
    public static bool SamePath(string a, string b)
    {
        // Real resolves the path to the final target of any chain of links. A path that is not a
        // link, or cannot be resolved, stands as its full path.
        static string Real(string path)
        {
            var full = Path.GetFullPath(path);
            try
            {
                return File.ResolveLinkTarget(full, returnFinalTarget: true)?.FullName ?? full;
            }
            catch (IOException)
            {
                return full;
            }
        }
        // Windows paths compare case-insensitively; elsewhere case matters.
        return string.Equals(Real(a), Real(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Sets up the helper that installs updates for the running service, where the installation has none
    /// yet; says so when it did. Nothing on a machine without the installation or without root.
    /// </summary>
    public static string? EnsureUpdater()
    {
        // Nothing happens unless this is Linux as root and the path unit is absent. The binary,
        // settings and data folder come from the installed service.
        if (!OperatingSystem.IsLinux() || !IsRoot || File.Exists(ChatPaths.UpdatePathUnitFile) || Existing() is not { } installed)
            return null;
        WriteUpdater(installed.Binary, installed.Settings, installed.DataDirectory);
        Run("systemctl", "daemon-reload");
        Run("systemctl", "enable", "--now", ChatPaths.UpdateUnit + ".path");
        return $"set up {ChatPaths.UpdateUnit}.path, so the server can install its updates by itself from now on";
    }

    /// <summary>Points the update helper at <paramref name="binary"/> where it ran another; says so, or "".</summary>
    public static string RefreshUpdater(string binary)
    {
        // The trailing space in the search makes the match exact, so a binary "/x/chat" is not
        // mistaken for "/x/chat2".
        if (!OperatingSystem.IsLinux() || !IsRoot || !File.Exists(ChatPaths.UpdateUnitFile) || Existing() is not { } installed
            || File.ReadAllText(ChatPaths.UpdateUnitFile).Contains($"ExecStart={binary} ", StringComparison.Ordinal))
            return "";
        WriteUpdater(binary, installed.Settings, installed.DataDirectory);
        Run("systemctl", "daemon-reload");
        return $"chat: the update helper runs {binary} from now on";
    }

    /// <summary>The helper units: the path unit starts the service when the server writes its request.</summary>
    private static void WriteUpdater(string binary, string settings, string data)
    {
        // The request file lives in the data folder, which the service account owns.
        var request = Path.Combine(data, ChatPaths.UpdateRequestName);
        File.WriteAllText(ChatPaths.UpdateUnitFile, $"""
            [Unit]
            Description=Welradex Chat update, as the server asked for it

            [Service]
            Type=oneshot
            ExecStart={binary} --config {settings} --update --requested {request}

            """);
        // PathExists makes systemd act as soon as the request file appears. The oneshot unit then
        // runs the update with --requested naming that file.
        File.WriteAllText(ChatPaths.UpdatePathUnitFile, $"""
            [Unit]
            Description=Welradex Chat update requests

            [Path]
            PathExists={request}

            [Install]
            WantedBy=multi-user.target

            """);
    }

    /// <summary>A command line's words, with double quotes keeping spaces in one.</summary>
    private static List<string> Words(string command)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        var quoted = false;
        // The appended space flushes the last word. Quote characters toggle quoting and are
        // dropped, and repeated spaces add no empty words. For example, "\"C:\\Program
        // Files\\chat.exe\" --config x" gives three words, the first with its space kept; an
        // unclosed quote makes the rest one word.
        foreach (var c in command + " ")
        {
            if (c == '"') quoted = !quoted;
            else if (c == ' ' && !quoted)
            {
                if (word.Length > 0) words.Add(word.ToString());
                word.Clear();
            }
            else word.Append(c);
        }
        return words;
    }

    private static (int Code, string Output) Run(string file, params string[] arguments)
    {
        try
        {
            var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            // ArgumentList passes each argument as-is, so paths with spaces need no quoting.
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            using var process = Process.Start(info)!;
            // Stderr is drained in the background while stdout is read, so a child that fills one
            // pipe cannot stall on it. Stderr's text follows stdout's in the result.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A program that cannot be started gives code -1 and a message in place of output.
            return (-1, $"{file} could not be run: {e.Message}");
        }
    }
}
