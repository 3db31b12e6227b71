using System.Net.Http.Headers;
using System.Text.Json;
using Welradex.Licensing;
using ValroVel.Server.Configuration;
using ValroVel.Server.Licensing;
using ValroVel.Server.Storage;
using ValroVel.Server.Support;

namespace ValroVel.Server.Hosting;

/// <summary>
/// <c>chat --update</c>: looks for a new build on the update server, installs it, and restarts
/// the running service on it.
/// </summary>
internal static class UpdateCommand
{
    /// <summary>The help line for the verbs this file interprets.</summary>
    public const string HelpText = """
          --update [--check] [--no-restart]
                                   install the latest build from https://license.welradex.com and
                                   restart the service onto it (sudo, or an elevated prompt); --check
                                   only says whether there is one (exit 2 when there is). The builds
                                   come with the license: an activated server asks with its key
        """;

    /// <summary>The swap itself, for this executable (shared with the maintenance shell's update).</summary>
    public static SelfUpdater Updater(string? downloadKey)
        => new("chat", ServerVersion.Current, $"ValroVel/{ServerVersion.Current}") { DownloadKey = downloadKey, WithoutKey = ChatLicensing.WithoutKey };

    /// <summary>Runs <c>chat --update</c>; <c>--check</c> only says whether there is a newer build. Returns the process exit code.</summary>
    public static async Task<int> RunAsync(List<string> arguments, Func<string> dataDirectory)
    {
        // Remove reports whether the flag was there and takes it out, so only positional arguments
        // stay behind.
        var checkOnly = arguments.Remove("--check");
        var restart = !arguments.Remove("--no-restart");
        // A run from the command line writes no outcome file.
        if (!arguments.Remove("--requested"))
            return await RunAsync(Updater(await KeyAsync(dataDirectory)), checkOnly, restart, null);

        // Run as the service's update helper, which records how it ended (for the dashboard).
        // Under Windows, when started as a service of its own, it runs as that service;
        // otherwise it runs here. The argument names the request file that asked for it.
        var request = arguments.FirstOrDefault(a => !a.StartsWith('-'));
        // When run as a Windows service, the helper is given no request file, so none is deleted
        // on that path.
        if (OperatingSystem.IsWindows() && WindowsService.Run("WelradexChatUpdate", _ => RequestedAsync(null, dataDirectory), out var exitCode))
            return exitCode;
        return await RequestedAsync(request, dataDirectory);
    }

    /// <summary>The license key recorded on this machine's state, for asking the update server.</summary>
    /// <remarks>
    /// When the recorded state cannot be read on this machine, this says so before the
    /// download is tried without the key.
    /// </remarks>
    internal static async Task<string?> KeyAsync(Func<string> dataDirectory, IMachineIdentitySource? identity = null)
    {
        // Settings may not load on a machine whose pieces are half replaced - which is exactly
        // when --update runs: then there is no directory to speak of, and the update gets
        // tried without the key, as before.
        try
        {
            var directory = dataDirectory();
            var license = new LicenseManager(directory, identity);
            // Ownership is put right in finally, whether verification succeeds or throws.
            if (license.Current.DownloadKey is null && license.Current.Licensed)
            {
                // A licensed state without a download key is verified once, which records the key.
                try
                {
                    await license.VerifyAsync();
                }
                catch (LicenseException) { }
                finally { LicenseCommands.FixOwnership(directory); }
            }
            var current = license.Current;
            // The key is still returned after the warning, whether it is null or not.
            if (current is not null && !current.Licensed && current.Reason == "unreadable")
                await Console.Error.WriteLineAsync("chat: the license in " + directory + " cannot be read"
                    + (OperatingSystem.IsLinux() && !Installer.IsRoot ? ": run this with sudo" : " on this machine (chat --license-status says more)"));
            return license.Current.DownloadKey;
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException or SqliteException)
        {
            await Console.Error.WriteLineAsync("chat: where this server keeps its license could not be told from its settings: " + ex.Message);
            return null;
        }
    }

    private static async Task<int> RequestedAsync(string? request, Func<string> dataDirectory)
    {
        // The request is taken off before the swap, so a second request racing this one stands.
        if (request is not null) { try { File.Delete(request); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
        // The outcome file sits next to this executable, or next to a "chat" in the base directory
        // when the process path is unknown.
        return await RunAsync(Updater(await KeyAsync(dataDirectory)), false, true, UpdateOutcome.PathFor(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "chat")));
    }

    /// <summary>The whole interaction; the restart is the install's own, used after an update that was actually installed.</summary>
    internal static async Task<int> RunAsync(SelfUpdater updater, bool checkOnly, bool restart, string? outcomeFile, bool onThisMachine = true)
    {
        // What is said is gathered as it is said, for the outcome file the dashboard reads.
        // onThisMachine decides whether this machine's own updater is refreshed.
        var said = new List<string>();
        // Only a real install on this machine refreshes its updater; a check never does.
        if (!checkOnly && onThisMachine && Installer.EnsureUpdater() is { } tip) await Console.Out.WriteLineAsync("chat: " + tip);
        UpdateResult result;
        try
        {
            result = checkOnly ? await updater.CheckAsync() : await updater.UpdateInTerminalAsync("chat");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A binary that could not be replaced counts as a failure: exit 1, recorded with no
            // result.
            await ComplainAsync(updater.BinaryPath + " could not be replaced: " + ex.Message + " "
                + (OperatingSystem.IsWindows() ? "(run it from an elevated prompt)" : "(run it with sudo)"));
            await RecordAsync(false, null);
            return 1;
        }
        if (result.Failed)
        {
            await ComplainAsync(result.Message);
            await RecordAsync(false, result);
            return 1;
        }
        await ReportAsync(result.Message);
        // What the build says about itself, once (the swap did not say it, and a run
        // that installed already did, from inside UpdateInTerminalAsync).
        if (result.Manifest?.Notes is { Length: > 0 } notes && result.Available && !result.Installed) await Console.Out.WriteLineAsync("  " + notes);
        if (result.Installed)
        {
            // Recorded first: the restart below may end this process along with the service.
            // A failed restart is reported below, not thrown - the files are already new and
            // a next start runs the new build.
            await RecordAsync(true, result);
            // The updater next to the binary is refreshed from the new build before the restart.
            if (onThisMachine && Installer.RefreshUpdater(updater.BinaryPath) is { Length: > 0 } refreshed) await Console.Out.WriteLineAsync(refreshed);
            // Without --no-restart the install restarts the service itself; otherwise the user is
            // told how to restart it.
            var status = restart ? Installer.RestartIfRunning() : "restart the server to run it (" + (OperatingSystem.IsWindows() ? "sc stop WelradexChat, then sc start WelradexChat" : "systemctl restart welradex-chat") + ")";
            // Only the exact success wording passes silently. Any other status is printed and the
            // outcome is written again, so the file also holds that line.
            if (!status.EndsWith("was restarted and runs the new build", StringComparison.Ordinal))
            {
                await ReportAsync(status);
                await RecordAsync(true, result);
            }
            return 0;
        }
        // Up to date (or an unactivated server, which is offered nothing).
        await RecordAsync(true, result);
        if (result.Available) await Console.Out.WriteLineAsync("chat: run \"chat --update\" to install it");
        // Exit 2 only for --check when a newer build exists. An install, an up-to-date server or a
        // plain offer all give 0.
        return checkOnly && result.Available ? 2 : 0;

        // Both helpers add to said, so the outcome holds every line in order, joined by "; ".
        async Task ReportAsync(string line) { await Console.Out.WriteLineAsync("chat: " + line); said.Add(line); }
        async Task ComplainAsync(string line) { await Console.Error.WriteLineAsync("chat: " + line); said.Add(line); }
        async Task RecordAsync(bool ok, UpdateResult? result)
        {
            // Interactive runs have no outcome file and record nothing.
            if (outcomeFile is null) return;
            try
            {
                // With no result, installed is false and both versions are null.
                new UpdateOutcome(DateTimeOffset.UtcNow, ok, result?.Installed ?? false, result?.Current, result?.Manifest?.Version,
                    string.Join("; ", said)).Write(outcomeFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                await Console.Error.WriteLineAsync("chat: " + outcomeFile + " could not be written: " + ex.Message);
            }
        }
    }
}
