using System.Diagnostics;
using System.Linq;
using ValroVel.Server.Licensing;

namespace ValroVel.Server.Hosting;

/// <summary>
/// How a running server comes to install an update, and how to tell that it has.
///
/// A server cannot replace the executable it is running, and all of these exist because of
/// it. The routes, best first:
///
/// path unit (Linux) - A `.path` unit watches a request file in the data directory: writing
/// the request is the whole interface, and the unit runs the updater.
///
/// windows service - Under a service, where the updater service can be started, it asks the
/// service manager to start that service.
///
/// child - Where the server can write to its own folder, it starts <c>chat --update</c> itself.
///
/// Otherwise nothing here can be asked, and the administrator is told how to set it up.
/// </summary>
internal static class UpdateRoutes
{
    // Cached for five minutes per directory: a server asks as often as it is watched.
    private static (string Directory, bool Writable, long Probed)? _probed;
    private static readonly Lock Probing = new();

    /// <summary>
    /// The route to use, given where the server keeps its data, whether this process runs as a
    /// Windows service, and the server settings file the child would be started with (null: the
    /// default location, which is what the child computes for itself).
    /// </summary>
    public static UpdateRouting For(string dataDirectory, bool asWindowsService, string? settings = null)
    {
        // The unit counts only if it watches this data directory's request file; a unit for
        // another folder falls through to the child.
        if (OperatingSystem.IsLinux())
        {
            var request = Path.Combine(dataDirectory, "update.request");
            // Compared as exact strings: a path written any other way does not match.
            if (Watched("/etc/systemd/system/welradex-chat-update.path") == request)
                return new(PathUnit(request), null);
        }
        else if (OperatingSystem.IsWindows() && asWindowsService && WindowsService.CanStart("WelradexChatUpdate"))
        {
            // Only a process running as a service, where that service can be started, takes this
            // route.
            return new(UpdaterService("WelradexChatUpdate"), null);
        }

        // Without a known executable path there is no child to start.
        var binary = Environment.ProcessPath;
        if (binary is not null && CanWrite(Path.GetDirectoryName(binary)!))
            return new(Child(binary, settings), null);

        // Nothing here can be asked, and saying only that would tell the administrator this
        // server cannot be updated - which is not what it means: say how to set it up.
        return new(null, OperatingSystem.IsWindows()
            ? "This server cannot install updates by itself yet. Run \"chat --update\" on it once, from an "
            + "elevated prompt in the server's folder: that installs the latest build, and sets up what lets "
            + "the server install the ones after it."
            : "This server cannot install updates by itself yet. Run \"sudo chat --update\" on it once: that "
            + "installs the latest build, and sets up what lets the server install the ones after it.");
    }

    /// <summary>
    /// The request file a unit watches, or null when there is no such unit.
    ///
    /// Read straight out of the unit's file: its first <c>PathExists=</c> line.
    /// </summary>
    public static string? Watched(string unitFile)
    {
        try
        {
            if (!File.Exists(unitFile)) return null;
            // Lines are trimmed first. "  PathExists=/srv/chat/update.request " gives
            // "/srv/chat/update.request", and a commented "#PathExists=" line is skipped.
            var request = File.ReadLines(unitFile).Select(line => line.Trim())
                .FirstOrDefault(line => line.StartsWith(PathExists, StringComparison.Ordinal));
            return request?[PathExists.Length..].Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A unit file that cannot be read counts as no unit.
            return null;
        }
    }

    private const string PathExists = "PathExists=";

    /// <summary>
    /// The request is one write, and nothing is asked back: how the update went is for the
    /// outcome file and the journal.
    /// </summary>
    private static UpdateRoute PathUnit(string request) =>
        new("welradex-chat-update.path", () =>
        {
            try
            {
                // The unit reacts to the file existing; the text is only for whoever reads it.
                File.WriteAllText(request,
                    $"chat {ServerVersion.Current} asked for \"chat --update\" at {DateTimeOffset.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\n");
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return $"the request could not be written to {request}: {ex.Message}";
            }
        },
        "nothing took the request up: \"systemctl status welradex-chat-update.path\" on the server says whether the unit that watches for it runs, and \"journalctl -u welradex-chat-update\" what the update said")
        // An expired request is withdrawn, so it does not fire afterwards.
        { GiveUp = () =>
        {
            // File.Delete throws nothing for a file that is gone, so a request the unit already
            // took is no error.
            try { File.Delete(request); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        } };

    /// <summary>
    /// Asks the service's manager to start the updater service, each time.
    /// </summary>
    private static UpdateRoute UpdaterService(string name) =>
        new($"the {name} service", () => OperatingSystem.IsWindows()
                ? WindowsService.Start(name)
                : "not on Windows",
            Unanswered: $"the {name} service did not say how the update went: \"sc query {name}\" on the server says how it is");

    /// <summary>The child: <c>chat --update --requested</c>, with the server's settings file where there is one.</summary>
    private static UpdateRoute Child(string binary, string? settings)
    {
        // Captured by both lambdas: Ended reports on the process the latest Begin started, and on
        // none before any.
        Process? process = null;
        return new("chat --update", () =>
        {
            try
            {
                // Each argument goes through ArgumentList as it stands, so a settings path with
                // spaces needs no quoting.
                var startInfo = new ProcessStartInfo(binary) { UseShellExecute = false, CreateNoWindow = true };
                startInfo.ArgumentList.Add("--update");
                startInfo.ArgumentList.Add("--requested");
                if (settings is not null)
                {
                    startInfo.ArgumentList.Add("--config");
                    startInfo.ArgumentList.Add(settings);
                }

                process = Process.Start(startInfo);
                // Process.Start can return null without throwing when no process was started.
                return process is null ? $"{binary} --update could not be started" : null;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                return $"{binary} --update could not be started: {ex.Message}";
            }
        },
        "\"chat --update\" did not say how it went")
        { Ended = () => process is { HasExited: true } p
            ? $"\"chat --update\" ended (exit code {p.ExitCode}) without saying how it went"
            : null };
    }

    /// <summary>
    /// Whether the server can put files where it lives. An exclusive create of a temp file,
    /// deleted on close, is the check; the answer is cached for five minutes per directory.
    /// </summary>
    private static bool CanWrite(string directory)
    {
        lock (Probing)
        {
            // TickCount64 counts milliseconds, so 300,000 is five minutes. Only one directory is
            // cached; asking about another probes again and replaces it.
            if (_probed is (var d, var writable, var probed) && d == directory && Environment.TickCount64 - probed < 300_000)
                return writable;

            var ok = true;
            try
            {
                // The process id keeps two servers probing one folder apart; DeleteOnClose removes
                // the file on dispose.
                using var probe = new FileStream(
                    Path.Combine(directory, $".chat-update-{Environment.ProcessId}.tmp"),
                    FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ok = false;
            }

            // A failure is cached too, so a folder made writable is noticed within five minutes.
            _probed = (directory, ok, Environment.TickCount64);
            return ok;
        }
    }
}
