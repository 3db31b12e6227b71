/*
 * Picks an optional `--config PATH` pair out of the arguments, then dispatches on the first
 * remaining argument. With no argument it runs the server, through the Windows service wrapper
 * when that accepts the run and in the console otherwise; any other word runs one command and
 * returns its exit code. Commands turn the log down to warnings on standard error, so their
 * answers on standard output stay readable. Listed failure kinds become one `chat:` line and an
 * exit code rather than a stack trace: 0 for success, 1 for failure, 2 for a usage mistake, and a
 * separate code when a license is required.
 */
using System.Runtime.InteropServices;
using ValroVel.Server.Configuration;
using ValroVel.Server.Licensing;
using ValroVel.Server.Support;

namespace ValroVel.Server.Hosting;

/// <summary><c>chat [--config PATH] [command]</c>: runs the server, or one of its commands.</summary>
internal static class Program
{
    /// <summary>
    /// Help prints this, then the help texts of the install, update and license commands.
    /// </summary>
    private const string Usage = """
        Welradex Chat: a live-chat server you host yourself.

        Usage: chat [--config PATH] [COMMAND]

          (no command)             run the server until Ctrl-C or the service manager stops it
          --cli [COMMAND ...]      the maintenance shell: one command, or a prompt ("help" lists them)
          --settings [list | get KEY | set KEY VALUE | unset KEY | import FILE | export]
                                   the settings, kept in settings.db
          --check-config           read the settings and say what is wrong with them
          --reload                 make the running server apply the settings
          --server-status          where the server listens and whether it answers
          --add-agent USER [--admin] [--name NAME] [--password-stdin]
                                   add an agent, or an administrator
          --reset-password USER    set an agent's new password
          --list-agents            the agents
          --write-config [FILE.conf]
                                   write chat.conf.example to FILE, or create settings.db with
                                   the defaults
        """;

    public static async Task<int> Main(string[] args)
    {
        // A list, so the `--config` pair can be removed before the command is picked.
        var arguments = args.ToList();
        var configGiven = false;
        var configPath = ServerConfig.DefaultPath;
        // The pair may sit anywhere: `chat --list-agents --config /etc/c.conf` leaves the command
        // `--list-agents` with no arguments. Only the first `--config` is removed.
        var at = arguments.IndexOf("--config");
        if (at >= 0)
        {
            // A trailing `--config` has no path after it, which is a usage mistake, hence 2.
            if (at + 1 >= arguments.Count)
            {
                Console.Error.WriteLine("chat: --config needs a path");
                return 2;
            }
            configPath = arguments[at + 1];
            // Passed to every loader, so each one knows the operator named the file rather than
            // taking the default.
            configGiven = true;
            arguments.RemoveRange(at, 2);
        }

        // Everything after the command belongs to it; with no arguments at all the command is null
        // and the rest is empty.
        var command = arguments.Count > 0 ? arguments[0] : null;
        var rest = arguments.Skip(1).ToList();
        // A command's answer is its output; what it logs on the way goes to standard error.
        if (command is not null) Log.Configure(null, "text", "warn", stderrToo: true);
        try
        {
            // For null, `WindowsService.Run` is tried first on Windows, and when it returns true
            // its code is the answer; otherwise the server runs in the foreground with no outside
            // stop token. License commands are tried only after every fixed name, so they cannot
            // shadow one.
            return command switch
            {
                null => OperatingSystem.IsWindows() && WindowsService.Run(ChatPaths.WindowsServiceName,
                        stopping => RunServerAsync(configPath, configGiven, true, stopping), out var code)
                    ? code
                    : await RunServerAsync(configPath, configGiven, false, default),
                "--help" or "-h" => Help(),
                "--cli" => await ChatShell.RunAsync(configPath, configGiven, rest, Console.In, Console.Out, Console.Error, !Console.IsInputRedirected),
                "--settings" => SettingsCommand.Run(configPath, rest, Console.Out, Console.Error),
                "--check-config" => await ChatShell.ExecuteAsync(configPath, configGiven, ["check"], Console.Out, Console.Error),
                "--reload" => ChatShell.Reload(configPath, Console.Out, Console.Error),
                "--server-status" => await StatusCommand.RunAsync(configPath, configGiven, Console.Out),
                "--add-agent" => ChatShell.WithStore(configPath, configGiven, Console.Error, store => AgentCommands.Add(store, rest, Console.Out, Console.Error)),
                "--reset-password" => ChatShell.WithStore(configPath, configGiven, Console.Error, store => AgentCommands.ResetPassword(store, rest, Console.Out, Console.Error)),
                "--list-agents" => ChatShell.WithStore(configPath, configGiven, Console.Error, store => AgentCommands.List(store, Console.Out)),
                "--write-config" => WriteConfig(configPath, rest.FirstOrDefault()),
                "--install" => await InstallCommand.RunAsync(rest, configPath, configGiven),
                "--uninstall" => Installer.Refusal("--uninstall") is { } refusal ? Refuse(refusal) : Installer.Uninstall(),
                "--update" => await UpdateCommand.RunAsync(rest, () => Path.GetDirectoryName(ServerConfig.Load(configPath, configGiven).DatabasePath)!),
                _ when LicenseCommands.Handles(command) => await LicenseCommands.RunAsync(command, rest, ServerConfig.Load(configPath, configGiven)),
                _ => Unknown(command),
            };
        }
        catch (LicenseRequiredException e)
        {
            // Its own exit code lets a script tell a missing license apart from an ordinary
            // failure.
            Console.Error.WriteLine("chat: " + e.Message);
            return LicenseRequired.ExitCode;
        }
        catch (Exception e) when (e is FormatException or FileNotFoundException or SqliteException or DllNotFoundException)
        {
            // Only these exception types become a message; any other one propagates out of Main.
            Console.Error.WriteLine("chat: " + e.Message);
            return 1;
        }
    }

    /// <summary>The server, until <paramref name="stopping"/> or Ctrl-C or SIGTERM.</summary>
    private static async Task<int> RunServerAsync(string configPath, bool configGiven, bool asService, CancellationToken stopping)
    {
        // Warnings are logged after `Log.Configure`, so they reach the configured file or format.
        var config = ServerConfig.Load(configPath, configGiven);
        Log.Configure(config.LogFile, config.LogFormat, config.LogLevel);
        foreach (var warning in config.Warnings)
            Log.Warn(warning);

        // Cancelled by whichever comes first: the service manager's token, Ctrl-C or SIGTERM.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        Console.CancelKeyPress += (_, e) =>
        {
            // Without this, Ctrl-C ends the process at once and the host never gets to shut down.
            e.Cancel = true;
            stop.Cancel();
        };
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            // Cancelling the default SIGTERM handling likewise lets the shutdown run through.
            context.Cancel = true;
            stop.Cancel();
        });

        // The logging callback reapplies log settings whenever the host reports changed settings.
        // The updater gets the settings path only when `--config` was given, and null otherwise.
        await using var host = ServerHost.Start(config, stop.Token,
            logging: changed => Log.Configure(changed.LogFile, changed.LogFormat, changed.LogLevel),
            updates: new UpdatesHost { AsWindowsService = asService, Settings = configGiven ? configPath : null });
        Log.Info("listening", ("on", ChatShell.Listening(config)), ("dashboard", config.DashboardUrl));
        // Returns once `stop` is cancelled; `await using` then disposes the host before the signal
        // registration and the token source.
        await host.WaitAsync();
        return 0;
    }

    /// <summary>chat.conf.example into a file of the operator's, or a settings.db with the defaults.</summary>
    private static int WriteConfig(string configPath, string? file)
    {
        // With a file, only the example text is written, a file that already exists is never
        // overwritten, and settings.db is left alone.
        if (file is not null)
        {
            if (File.Exists(file)) return Refuse($"{file} is there already; nothing was written");
            File.WriteAllText(file, Installer.ExampleConfig());
            Console.WriteLine($"chat: wrote {file}: change it, then \"chat --settings import {file}\"");
            return 0;
        }
        // Without a file, the database path comes from configPath. `Create` gets an empty list, so
        // the database starts with the defaults the message names.
        var settings = new ChatSettings(ChatSettings.DatabaseFor(configPath));
        if (settings.Exists) return Refuse($"{settings.Path} is there already; nothing was written (chat --settings changes it)");
        settings.Create([]);
        Console.WriteLine($"chat: created {settings.Path} with the defaults (http://127.0.0.1:8181, no TLS, no SMS): \"chat --settings set KEY VALUE\" changes them");
        return 0;
    }

    private static int Help()
    {
        Console.WriteLine(Usage);
        Console.WriteLine(InstallCommand.HelpText);
        Console.WriteLine(UpdateCommand.HelpText);
        Console.WriteLine(LicenseCommands.HelpText);
        return 0;
    }

    /// <summary>
    /// Refusals exit 1, while an unknown command in Unknown exits 2 like other usage mistakes.
    /// </summary>
    private static int Refuse(string why)
    {
        Console.Error.WriteLine("chat: " + why);
        return 1;
    }

    private static int Unknown(string command)
    {
        Console.Error.WriteLine($"chat: there is no command \"{command}\" (chat --help lists them)");
        return 2;
    }
}
