using System.Diagnostics;
using Welradex.Licensing;
using ValroVel.Server.Configuration;
using ValroVel.Server.Licensing;

namespace ValroVel.Server.Hosting;

/// <summary>
/// <c>chat --install</c>: run as a Windows service or a systemd unit, activated with a licence.
/// Uninstalling removes the service and nothing else: the settings and the database stay.
/// </summary>
internal static class InstallCommand
{
    /// <summary>
    /// This flag is not in HelpText. It is only added by RunAgain.
    /// </summary>
    private const string ThisBuild = "--this-build";

    public const string HelpText =
        "  --install --email EMAIL --license-key KEY [--name NAME] [--accept-license]\n" +
        "                           run as a Windows service or a systemd unit, activated with\n" +
        "                           that license (sudo, or an elevated prompt). Nothing is\n" +
        "                           installed unless the license server accepts the two\n" +
        "  --install --refresh      bring the installation here up to date with the license it\n" +
        "                           has: the license server's latest build, or this one\n" +
        "  --uninstall              remove the service (settings and database stay)";

    /// <summary>
    /// <c>--install</c> installs, and brings the installation this machine already has up to date
    /// (<c>--refresh</c>): one command, whether or not there is one.
    /// </summary>
    public static Task<int> RunAsync(
        List<string> arguments, string configPath, bool configGiven, InstallHost? host = null)
    {
        host ??= new InstallHost();

        // Remove both tests for --refresh and strips it, so the install path never sees it. Remove
        // takes only the first occurrence. The same call strips --this-build from the list for the
        // refresh.
        if (!arguments.Remove("--refresh"))
            return InstallAsync(host, arguments, configPath, configGiven);

        // "--install --refresh --this-build" is the re-exec at the end of a refresh: the build the
        // licence server has was put in place, and the installation is refreshed with that one.
        return RefreshAsync(host, configPath, configGiven, arguments.Remove(ThisBuild));
    }

    private static async Task<int> InstallAsync(
        InstallHost host, List<string> arguments, string configPath, bool configGiven)
    {
        string? refusal = host.Refusal("--install");
        if (refusal != null)
        {
            Console.Error.WriteLine($"chat: {refusal}");
            return 1;
        }

        string? email = LicenseCommands.Option(arguments, "--email");
        string? key = LicenseCommands.Option(arguments, "--license-key");
        string? name = LicenseCommands.Option(arguments, "--name");

        // Exit code 2 marks a usage error, and 1 marks a refusal or failure. The refresh path
        // follows the same rule.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(key))
        {
            Console.Error.WriteLine(
                "chat: --install needs the license the server is installed with: chat --install --email you@example.com --license-key CHA-XXXXX-XXXXX-XXXXX-XXXXX");
            Console.Error.WriteLine("chat: the e-mail address is your account's in the license portal (https://license-portal.example" +
                ") and the key your Chat license's there; the free license has one too. Nothing was installed.");
            Console.Error.WriteLine("chat: (an installation that is here and has its license is brought up to date with \"chat --install --refresh\")");
            return 2;
        }

        var existing = host.Existing();

        string how;
        // Consent comes before the licence request, so a declined agreement costs no activation.
        // The data directory is null when nothing is installed yet. 'how' is passed to TakeAsync
        // with the licence.
        if (!host.Consent(existing?.DataDirectory, arguments, out how))
            return 1;

        // The licence first: a server that cannot account for itself installs nothing and writes
        // nothing. The e-mail address and the licence key are what asks.
        Activation activation;
        try
        {
            // The licence server is asked before anything touches the machine. Every failure here
            // returns with the machine unchanged.
            activation = await LicenseManager.AskAsync(email!, key!, name, host.Identity);
        }
        catch (LicenseException ex)
        {
            string refused = ex.Code switch
            {
                "network" => $"the license could not be checked: {ex.Message}",
                "no_fingerprint" => ex.Message,
                _ => $"the license server does not accept that e-mail address and license key: {ex.Message}"
            };
            Console.Error.WriteLine($"chat: {refused}");

            string? advice = ChatLicensing.Advice(ex.Code);
            if (advice != null)
                Console.Error.WriteLine($"chat: {advice}");

            Console.Error.WriteLine("chat: nothing was installed, and nothing on this machine has changed");
            return 1;
        }

        // The activation is already taken at this point, so an Install failure leaves the licence
        // server counting this machine. The message tells the user that running the same command
        // again reuses it.
        var installed = host.Install(configPath, configGiven);
        if (installed == null)
        {
            Console.Error.WriteLine(
                "chat: the server was not installed (see above). The license server has this machine as activated now: the same command takes that activation up again once this is put right.");
            return 1;
        }

        // The licence is written into the installation's data directory, which is then handed to
        // the account the server runs as, whether or not the licence could be written.
        ServerLicense installedLicense;
        try
        {
            var licensing = new LicenseManager(installed.DataDirectory, host.Identity);

            installedLicense = await licensing.TakeAsync(activation, LicenseCommands.WhoIsRunning(), how);
        }
        catch (Exception ex) when (ex is LicenseException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(
                $"chat: the server is installed, but its license could not be written to {installed.DataDirectory}: {ex.Message}");
            Console.Error.WriteLine(
                "chat: \"chat --activate\" with the same e-mail address and key writes it once that is put right");
            return 1;
        }
        finally
        {
            // This runs whether TakeAsync succeeds, throws a caught exception, or throws one that
            // escapes, so the data directory always goes to the service account after Install
            // succeeded.
            host.Own(installed.DataDirectory);
        }

        LicenseCommands.SayActivated(installedLicense);

        // Only an installation that was here before this command is restarted.
        if (existing != null)
            Console.WriteLine($"chat: {host.Restart()}");

        return 0;
    }

    /// <summary>
    /// Brings an installation up to date with its licence: verifies the licence against the licence
    /// server, updates the executable when the server has a later build, and reinstalls the service,
    /// keeping the settings and the database, pointing at that executable.
    /// </summary>
    private static async Task<int> RefreshAsync(
        InstallHost host, string configPath, bool configGiven, bool thisBuild)
    {
        string? refusal = host.Refusal("--install --refresh");
        if (refusal != null)
        {
            Console.Error.WriteLine($"chat: {refusal}");
            return 1;
        }

        var installed = host.Existing();
        if (installed == null)
        {
            Console.Error.WriteLine(
                "chat: the Chat server is not installed as a service here, so there is nothing to refresh. It is installed with its license: chat --install --email you@example.com --license-key CHA-XXXXX-XXXXX-XXXXX-XXXXX");
            Console.Error.WriteLine("chat: nothing was changed");
            return 1;
        }

        // Only the database each settings file points to is compared. A different --config path
        // that resolves to the same database is accepted.
        if (configGiven && !Installer.SamePath(
                ChatSettings.DatabaseFor(configPath), ChatSettings.DatabaseFor(installed.Settings)))
        {
            Console.Error.WriteLine(
                $"chat: --install --refresh takes the installation as it is, with the settings it runs with ({installed.Settings}): leave --config out");
            Console.Error.WriteLine("chat: nothing was changed");
            return 2;
        }

        var licensing = new LicenseManager(installed.DataDirectory, host.Identity);
        // The local licence is checked first, so a missing one fails without a network call.
        if (!licensing.Current.Licensed)
        {
            Console.Error.WriteLine(
                $"chat: the installation here has no license to refresh it with ({LicenseCommands.Explain(licensing.Current.Reason)}; " +
                $"it is looked for in {installed.DataDirectory}). " +
                "With one: chat --install --email you@example.com --license-key CHA-XXXXX-XXXXX-XXXXX-XXXXX");
            Console.Error.WriteLine("chat: nothing was changed");
            return 1;
        }

        ServerLicense license;
        try
        {
            license = await licensing.VerifyAsync();
        }
        catch (LicenseException ex)
        {
            // Answered separates a licence the server rejected from a server that could not be
            // reached. Both leave the installation untouched.
            Console.Error.WriteLine(ex.Answered
                ? $"chat: the license server no longer stands by this installation's license: {ex.Message}"
                : $"chat: this installation's license could not be checked with the license server: {ex.Message}");

            string? advice = ChatLicensing.Advice(ex.Code);
            if (advice != null)
                Console.Error.WriteLine($"chat: {advice}");

            Console.Error.WriteLine("chat: nothing was changed");
            return 1;
        }

        // This comes before the paths split, so the in-place update, the re-run and the reinstall
        // all find the directory already handed over.
        host.Own(installed.DataDirectory);

        // When the command runs from the installed executable itself, the updater replaces it in
        // place and the service is not reinstalled.
        var updater = host.Updater(license.DownloadKey);

        // Running from the installation's own executable, update in place.
        if (Installer.SamePath(host.Binary, installed.Binary))
            return await host.Update(updater);

        // Installing from any other build's: if the licence server has a later build, that build is
        // put in place of this executable and run again with --this-build, which installs it.
        if (!thisBuild)
        {
            UpdateResult result;
            try
            {
                result = await updater.UpdateInTerminalAsync("chat");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine(
                    $"chat: the license server has a later build than this one, but it could not be put in place of {host.Binary}: {ex.Message}");
                Console.Error.WriteLine("chat: nothing of the installation was changed");
                return 1;
            }

            if (result.Failed)
            {
                Console.Error.WriteLine(
                    $"chat: the license server did not say which build is its newest: {result.Message}");
                Console.Error.WriteLine("chat: nothing of the installation was changed");
                return 1;
            }

            // The new build now sits at host.Binary and is run with --this-build. That run skips
            // this block, so it installs itself instead of looking for a later build again. Its
            // exit code becomes this command's.
            if (result.Installed)
            {
                Console.WriteLine(
                    $"chat: the license server has version {result.Manifest?.Version}, later than this build ({result.Current}): " +
                    $"it is in place of {host.Binary} now, and is what is installed");

                return host.Again(host.Binary);
            }
        }

        Console.WriteLine($"chat: the license server has no later build than this one ({ServerVersion.Current}): it is installed over the installation");

        // Reinstalls with the installation's own settings path, passed as given, so the service
        // keeps pointing at the same settings and database.
        if (host.Install(installed.Settings, true) == null)
        {
            Console.Error.WriteLine("chat: the installation was not refreshed (see above)");
            return 1;
        }

        Console.WriteLine($"chat: {host.Restart()}");
        return 0;
    }

    /// <summary>
    /// Runs <paramref name="binary"/> with "--install --refresh --this-build", and gives its exit back:
    /// the tail of a refresh, in its own process. Standard output and standard error are handed on as
    /// they are.
    /// </summary>
    internal static int RunAgain(string binary)
    {
        // Without shell execution, the child shares this console's standard streams. Each
        // ArgumentList entry is passed as a single argument.
        var information = new ProcessStartInfo(binary)
        {
            UseShellExecute = false
        };
        information.ArgumentList.Add("--install");
        information.ArgumentList.Add("--refresh");
        information.ArgumentList.Add(ThisBuild);

        try
        {
            using var process = Process.Start(information);
            process!.WaitForExit();
            return process.ExitCode;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Console.Error.WriteLine(
                $"chat: {binary} could not be run: {ex.Message}. Run \"{binary} --install --refresh\" to install it.");
            return 1;
        }
    }
}

/// <summary>Where the running Chat server is installed, if it is.</summary>
internal sealed record Installation(string Binary, string Settings, string DataDirectory);

/// <summary>
/// Where <see cref="InstallCommand"/> touches the machine — its service manager, its identity and
/// its licence server: supplied here, and replaceable with none of the machine in them.
/// </summary>
internal sealed class InstallHost
{
    /// <summary>
    /// A non-null text is printed as the reason, and the command stops with exit code 1 before
    /// reading any option.
    /// </summary>
    public Func<string, string?> Refusal { get; init; } = Installer.Refusal;

    public Func<Installation?> Existing { get; init; } = Installer.Existing;

    /// <summary>Installs; null when it did not.</summary>
    public Func<string, bool, Installation?> Install { get; init; } = static (configPath, configGiven) =>
    {
        // Installer.Install returns 0 on success. Existing is read again afterwards, so the paths
        // returned are the ones the service manager now holds.
        return Installer.Install(configPath, configGiven) != 0 ? null : Installer.Existing();
    };

    public Func<string> Restart { get; init; } = Installer.RestartIfRunning;

    public Welradex.Licensing.IMachineIdentitySource? Identity { get; init; }

    /// <summary>The executable this command is running from.</summary>
    public string Binary { get; init; } = Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "chat");

    public AgreementConsent Consent { get; init; } = LicenseCommands.Consent;

    public Func<string, Welradex.Licensing.SelfUpdater> Updater { get; init; } = UpdateCommand.Updater;

    public Func<Welradex.Licensing.SelfUpdater, Task<int>> Update { get; init; } =
        static updater => UpdateCommand.RunAsync(updater, false, true, null);

    /// <summary>
    /// Runs another binary with this build's leftover sub-command, and gives its exit back: see
    /// <see cref="InstallCommand.RunAgain"/>.
    /// </summary>
    public Func<string, int> Again { get; init; } = static binary => InstallCommand.RunAgain(binary);

    /// <summary>
    /// Hands the data directory to the account the server runs as:
    /// <see cref="LicenseCommands.FixOwnership"/> by default.
    /// </summary>
    public Action<string> Own { get; init; } = LicenseCommands.FixOwnership;
}
