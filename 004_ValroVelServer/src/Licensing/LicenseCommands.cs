using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using ValroVel.Server.Configuration;
using ValroVel.Server.Support;
using Welradex.Licensing;

namespace ValroVel.Server.Licensing;

/// <summary>
/// The server's command-line licensing: <c>chat --fingerprint</c>, <c>--activate</c>, <c>--license-status</c>,
/// <c>--deactivate</c>, <c>--license-agreement</c> and <c>--accept-license</c>. It runs against the license
/// manager of the server's own data directory.
/// </summary>
internal static class LicenseCommands
{
    /// <summary>
    /// "--license" is listed here but has no case in RunAsync, so it falls to the default arm and
    /// runs StatusAsync.
    /// </summary>
    public static bool Handles(string command) => command is
        "--activate" or "--deactivate" or "--license-status" or "--accept-license" or "--license" or "--fingerprint" or "--license-agreement";

    /// <summary>Runs one of them; the return is the process's exit code.</summary>
    public static async Task<int> RunAsync(string command, List<string> arguments, ServerConfig config)
    {
        // The data directory is the folder that holds the database file.
        var directory = Path.GetDirectoryName(config.DatabasePath)!;
        // Permissions are restricted only on a directory this command creates. An existing
        // directory keeps its own.
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
            FilePermissions.RestrictDirectory(directory);
        }

        try
        {
            return command switch
            {
                "--fingerprint" => Fingerprint(directory),
                "--activate" => await ActivateAsync(directory, arguments),
                "--deactivate" => await DeactivateAsync(directory, arguments),
                // The agreement and its acceptance land beside license.dat, so they are the owner's files like it.
                "--license-agreement" => ShowAgreement(directory, arguments),
                "--accept-license" => AcceptCommand(directory),
                // --license (singular) is the older spelling of --license-status.
                _ => await StatusAsync(directory, arguments),
            };
        }
        finally
        {
            // Run as root, the files written here end up root's; they are handed back to the
            // owner of the data directory.
            FixOwnership(directory);
        }
    }

    private static int Fingerprint(string directory)
    {
        var license = new LicenseManager(directory, null, null).Current;
        // The fingerprint goes to stdout even when the machine cannot be activated. The
        // explanation goes to stderr with exit code 1.
        Console.WriteLine(license.Fingerprint);

        if (!license.CanActivate)
        {
            Console.Error.WriteLine(
                $"chat: only {license.ComponentCount} of the 5 machine identifiers could be read - " +
                $"this machine cannot be activated (a container without access to its host's hardware, usually)");
            return 1;
        }

        return 0;
    }

    private static async Task<int> ActivateAsync(string directory, List<string> arguments)
    {
        // The agreement check comes before any prompt or network call. A refusal ends the command
        // with exit code 1.
        if (Gate(directory, arguments) is { } refusal) { return refusal; }

        var licenses = new LicenseManager(directory, null, null);

        // Option removes each name and its value from the arguments. "--license-id" is taken
        // later, on the password path only.
        var email = Option(arguments, "--email");
        var licenseKey = Option(arguments, "--license-key");
        var licensee = Option(arguments, "--name");

        try
        {
            // With both e-mail and key on the command line nothing is asked. Otherwise only the
            // missing ones are prompted for.
            if (email is null || licenseKey is null)
            {
                Console.WriteLine("chat: activating against https://license.welradex.com");
                // An empty e-mail answer throws a LicenseException with code "invalid_request".
                // The catch below turns it into exit code 1.
                email ??= NullIfEmpty(Prompt("E-mail: ")) ?? throw new LicenseException("invalid_request", "An e-mail address is needed to activate.");
                // An empty answer becomes null, which selects the password path.
                licenseKey ??= NullIfEmpty(Prompt("License key (leave empty to sign in with the account's password instead): "));
            }

            var who = WhoIsRunning();

            var license = licenseKey is not null
                ? await licenses.ActivateWithKeyAsync(email, licenseKey, licensee, who, "--activate")
                : await licenses.ActivateWithPasswordAsync(
                    email,
                    ReadSecret("Password: "),
                    Prompt("Two-factor code (or a recovery code): "),
                    long.TryParse(Option(arguments, "--license-id"), out var id) ? id : null,
                    licensee, who, "--activate");

            SayActivated(license);
            return 0;
        }
        catch (LicenseException exception)
        {
            Console.Error.WriteLine($"chat: activation failed: {exception.Message}");
            // Advice may have nothing for a code. Then only the message is shown.
            if (ChatLicensing.Advice(exception.Code) is { } advice)
            {
                Console.Error.WriteLine($"chat: {advice}");
            }
            return 1;
        }
    }

    public static void SayActivated(ServerLicense license)
    {
        var payload = license.Payload;
        var entitlements = license.Entitlements;

        Console.WriteLine($"chat: activated: {entitlements.TierName}, {Agents(entitlements)}" +
            (payload.Licensee is null ? "" : $", licensed to {payload.Licensee}"));
        Console.WriteLine($"chat: SMS {YesNo(entitlements.Sms)}, the whole designer {YesNo(entitlements.Design)}, Powered-by link {YesNo(entitlements.Branding)}");
        // Expiry is the renewal deadline. The end of the license term is LicenseExpiresAt, shown
        // by --license-status.
        Console.WriteLine($"chat: the server renews this license on its own (next by {payload.Expiry:yyyy-MM-dd HH:mm} UTC); a running server takes it up within a minute");
    }

    private static async Task<int> DeactivateAsync(string directory, List<string> arguments)
    {
        // Remove both reports the flag and strips it from the arguments.
        var force = arguments.Remove("--force");

        try
        {
            await new LicenseManager(directory, null, null).DeactivateAsync(force);
            Console.WriteLine(
                "chat: deactivated - the license can be activated on another server. A running server goes on " +
                "with the free license (one agent, no SMS, the built-in design) until it stops, and does not " +
                "start again until a license is activated");
            return 0;
        }
        catch (LicenseException exception)
        {
            Console.Error.WriteLine($"chat: deactivation failed: {exception.Message}");
            // Only a network failure gets the --force hint. Other failures just report and exit 1.
            if (exception.Code == "network")
            {
                Console.Error.WriteLine(
                    "chat: the local license is kept, so the activation is not lost - " +
                    "--force removes it anyway (then release the server in the license portal)");
            }
            return 1;
        }
    }

    private static async Task<int> StatusAsync(string directory, List<string> arguments)
    {
        var manager = new LicenseManager(directory, null, null);

        // --refresh asks the server even though the cached license is still valid, so that the
        // licensee, a changed term and a change to the entitlements show up without waiting for the
        // regular renewal.
        string? failure = null;
        // Remove is on the left of &&, so --refresh is stripped even when the server is
        // unlicensed. A refresh is tried only for a licensed one.
        if (arguments.Remove("--refresh") && manager.Current.Licensed)
        {
            try { await manager.RefreshAsync(); } catch (LicenseException exception) { failure = exception.Message; }
        }

        // Current is read again, so a license renewed just above is the one reported.
        var license = manager.Current;

        if (arguments.Remove("--json"))
        {
            // The details without the in-use count - that is the running server's memory. With the
            // agreement, so that a script reading this finds out whether it is still unaccepted.
            var json = manager.DetailsJson(0);
            // DetailsJson still emits the key, so it is removed explicitly.
            json.Remove("agentsInUse");
            json["fingerprint"] = license.Fingerprint;
            json["agreement"] = LicenseAgreement.ToJson(directory);
            Console.WriteLine(json.ToJsonString());
            // The JSON path never prints a refresh failure. The exit code still tells a script
            // whether the license is valid.
            return license.Valid ? 0 : 1;
        }

        if (failure is not null)
        {
            Console.Error.WriteLine($"chat: could not renew the license: {failure}");
        }

        var entitlements = license.Entitlements;
        if (license.Valid)
        {
            var payload = license.Payload;
            // A license can lack a Licensee until it is renewed, hence the placeholder.
            Console.WriteLine($"chat: licensed to {payload.Licensee ?? "(shown after the next renewal: chat --license-status --refresh)"}");
            Console.WriteLine($"chat: {entitlements.TierName} ({Agents(entitlements)}), fingerprint {license.Fingerprint}");
            Console.WriteLine($"chat: signed {payload.IssuedAt:yyyy-MM-dd HH:mm} UTC, to be renewed by {payload.Expiry:yyyy-MM-dd HH:mm} UTC" +
                (payload.LicenseExpiresAt is { } term ? $"; the license ends {term:yyyy-MM-dd}" : ""));
        }
        else
        {
            Console.WriteLine($"chat: the free license ({Explain(license.Reason)})");
            Console.WriteLine($"chat: fingerprint {license.Fingerprint}");
        }

        Console.WriteLine(
            $"chat: {Agents(entitlements)} at once, SMS {YesNo(entitlements.Sms)}, the whole designer {YesNo(entitlements.Design)}, " +
            $"Powered-by link {YesNo(entitlements.Branding)}");

        if (!license.Valid)
        {
            // LicenseRecord.Seen separates a lapsed server from one that was never activated.
            Console.WriteLine(LicenseRecord.Seen(directory)
                // Activated once already, and lapsed.
                ? "chat: \"chat --activate\" licenses this server"
                // Never activated: the server does not start until it is.
                : "chat: \"chat --activate\" licenses this server - the server does not start until a license (the free one too) is activated");
        }

        return license.Valid ? 0 : 1;
    }

    /// <summary>The everyday words for the reasons for not honouring a license file.</summary>
    public static string Explain(string? reason) => reason switch
    {
        "no_license" => "this server has never been activated",
        "unreadable" => "license.dat cannot be read: it belongs to another machine, or the hardware changed",
        "bad_signature" => "license.dat was not signed by the Welradex license server",
        "wrong_product" => "license.dat is a license of another Welradex product",
        "wrong_machine" => "license.dat was issued for another machine",
        "expired" => "the license has lapsed - \"chat --license-status --refresh\" renews it, or renew it in the license portal",
        _ => reason ?? "unknown",
    };

    /// <summary>
    /// The license agreement has to be accepted before an activation goes ahead; an acceptance
    /// that was just given is recorded. The return is the exit code of a refusal, or <c>null</c>.
    /// </summary>
    public static int? Gate(string? directory, List<string> arguments)
    {
        // Consent strips --accept-license from the arguments, so a later parser never sees it.
        if (!Consent(directory, arguments, out var how))
        {
            return 1;
        }

        // how is null when the agreement was already accepted. The existing record, with its time
        // and "by", is then not rewritten.
        if (how is not null)
        {
            LicenseAgreement.Accept(directory!, WhoIsRunning(), how, DateTimeOffset.UtcNow);
        }

        return null;
    }

    /// <summary>
    /// The license agreement has to be accepted on this server before it runs - by the
    /// <c>--accept-license</c> flag, or by answering the question.
    /// </summary>
    /// <param name="how"><c>null</c> if the agreement had already been accepted; otherwise what was just done - "<c>--accept-license</c>" or "<c>prompt</c>".</param>
    public static bool Consent(string? directory, List<string> arguments, out string? how)
    {
        how = null;
        // The flag is removed before the acceptance check, so it is stripped even when it is not
        // needed.
        var flag = arguments.Remove("--accept-license");

        // A null directory never counts as accepted. It falls through to the flag or the question.
        if (directory is not null && LicenseAgreement.IsAccepted(directory))
        {
            return true;
        }

        if (flag)
        {
            how = "--accept-license";
            // This goes to stderr, so stdout stays for the command's own output.
            Console.Error.WriteLine($"chat: accepted the {LicenseAgreement.Text.Title} (last modified {LicenseAgreement.Text.Date})");
            return true;
        }

        // The question needs a reader and a writer that are the user's terminal; without one,
        // the user is told how to accept the agreement instead.
        (TextReader Reader, TextWriter Writer, IDisposable? Owned)? terminal = Terminal();
        // This pattern also matches a null terminal, the no-terminal case.
        if (terminal is not { Reader: { } reader, Writer: { } writer })
        {
            Console.Error.WriteLine(
                $"chat: the {LicenseAgreement.Text.Title} has not been accepted on this server. Read it with " +
                $"\"chat --license-agreement\" (or at {LicenseAgreement.Url}) and add --accept-license to accept it");
            return false;
        }

        // A null Owned (the console's own streams) makes the using a no-op, so Console.In and
        // Console.Error are not closed.
        using (terminal.Value.Owned)
        {
            writer.Write(
                "Before this server is activated, its license agreement has to be accepted. " +
                $"Here it is; it is also at {LicenseAgreement.Url}.\n\n");
            // The text is wrapped at 78 columns.
            writer.Write(LicenseAgreement.Text.ToPlainText(78));
            writer.Write($"\nDo you accept the {LicenseAgreement.Text.Title} (last modified {LicenseAgreement.Text.Date})? Type yes to accept: ");

            // Only "yes" counts, trimmed and case-insensitive: "y" is a refusal. End of input
            // (null) is a refusal too.
            if (!string.Equals(reader.ReadLine()?.Trim(), "yes", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("chat: the license agreement was not accepted - nothing was done");
                return false;
            }
        }

        // how is set only after a yes. Every refusal path leaves it null.
        how = "prompt";
        return true;
    }

    /// <summary>The terminal the agreement is asked on, or <c>null</c> where there is none to ask on.</summary>
    private static (TextReader Reader, TextWriter Writer, IDisposable? Owned)? Terminal()
    {
        // Where stdin is not redirected, the question goes to the console itself. Otherwise, on Linux,
        // /dev/tty is opened for it; elsewhere there is no device file to open instead.
        if (!Console.IsInputRedirected)
        {
            // The question goes to stderr so that piped stdout is left alone.
            return (Console.In, Console.Error, null);
        }

        if (!OperatingSystem.IsLinux())
        {
            return null;
        }

        try
        {
            // /dev/tty is opened twice, once for reading and once for writing.
            var reader = new StreamReader(new FileStream("/dev/tty", FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            try
            {
                // AutoFlush: the question is written without a line end, and has to be on the terminal before the answer is read.
                var writer = new StreamWriter(new FileStream("/dev/tty", FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                return (reader, writer, new Both(reader, writer));
            }
            catch
            {
                // If the writer cannot be opened, the reader is closed before rethrowing. The
                // outer catch turns IO or permission failures into null.
                reader.Dispose();
                throw;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // No terminal after all (no /dev/tty, or this process may not open it).
            return null;
        }
    }

    /// <summary>
    /// <c>--license-agreement</c>: shows the agreement, and on which version it has been accepted on
    /// this server. <c>--third-party</c> shows the third-party notices instead.
    /// </summary>
    private static int ShowAgreement(string directory, List<string> arguments)
    {
        if (arguments.Remove("--third-party"))
        {
            Console.Write(LicenseAgreement.ThirdParty.ToPlainText(78));
            return 0;
        }

        Console.Write(LicenseAgreement.Text.ToPlainText(78));
        Console.WriteLine();

        var accepted = LicenseAgreement.Accepted(directory);
        Console.WriteLine(accepted is null
            ? "Not accepted on this server yet: chat --accept-license"
            : LicenseAgreement.Text.IsAcceptedBy(accepted.Version)
                ? $"Accepted on this server on {accepted.At:yyyy-MM-dd} by {accepted.By} ({LegalText.Words(accepted.Version)})."
                : $"The agreement {LegalText.Words(accepted.Version)} was accepted on this server; this one was last modified {LicenseAgreement.Text.Date}: chat --accept-license");
        Console.WriteLine($"Third-party notices: chat --license-agreement --third-party");
        return 0;
    }

    private static int AcceptCommand(string directory)
    {
        var acceptance = LicenseAgreement.Accept(directory, WhoIsRunning(), "--accept-license", DateTimeOffset.UtcNow);
        Console.WriteLine($"chat: accepted the {LicenseAgreement.Text.Title} ({LegalText.Words(acceptance.Version)})");
        return 0;
    }

    /// <summary>
    /// As root, hands the files a command wrote over to whoever owns the server's data directory.
    /// </summary>
    public static void FixOwnership(string directory)
    {
        // Root is recognised by user name. Under sudo the name is root, so sudo runs are handed
        // over too.
        if (OperatingSystem.IsWindows() || Environment.UserName != "root")
        {
            return;
        }

        foreach (var file in new[]
        {
            LicenseFile.PathIn(directory),
            LicenseCheckState.PathIn(directory),
            LicenseAgreement.PathIn(directory),   // the acceptance - the owner's like license.dat
            LicenseRecord.PathIn(directory),      // that there is a license here
        })
        {
            // Files this run did not produce are skipped. The acceptance can exist without
            // license.dat.
            if (!File.Exists(file))
            {
                continue;
            }

            try
            {
                // --reference copies both owner and group from the directory. WaitForExit keeps
                // the command from exiting before chown finishes.
                using var chown = Process.Start(new ProcessStartInfo("chown", new[] { $"--reference={directory}", file }) { UseShellExecute = false });
                chown?.WaitForExit();
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // Process.Start throws Win32Exception when chown cannot be started. The user is
                // then given the command to run by hand.
                Console.Error.WriteLine($"chat: could not give {file} to the owner of {directory} ({exception.Message}): chown welradex-chat:welradex-chat {file}");
            }
        }
    }

    /// <summary>
    /// An <c>--option value</c> anywhere on the command line. Removed from the arguments once taken.
    /// </summary>
    public static string? Option(List<string> arguments, string name)
    {
        // The name matches case-insensitively. A name in last position has no value: null is
        // returned and the name stays in the list.
        var index = arguments.FindIndex(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= arguments.Count)
        {
            return null;
        }

        // The next argument is taken as is, even if it looks like an option. "--email --name"
        // gives the e-mail "--name".
        var value = arguments[index + 1];
        arguments.RemoveRange(index, 2);
        return value;
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private static string Prompt(string label)
    {
        // The label is written only for a terminal. Redirected input is read line by line, in the
        // order of the prompts.
        if (!Console.IsInputRedirected)
        {
            Console.Write(label);
        }
        // End of input gives "" rather than null.
        return Console.ReadLine()?.Trim() ?? "";
    }

    private static string ReadSecret(string label)
    {
        if (Console.IsInputRedirected)
        {
            // A redirected secret is not trimmed, unlike Prompt, so surrounding spaces are kept.
            return Console.ReadLine() ?? "";
        }

        Console.Write(label);
        var secret = new StringBuilder();
        while (true)
        {
            // intercept: true keeps the typed characters from being echoed.
            var key = Console.ReadKey(true);
            if (key.Key is ConsoleKey.Enter)
            {
                Console.WriteLine();
                return secret.ToString();
            }
            if (key.Key is ConsoleKey.Backspace)
            {
                // A backspace on an empty secret is ignored. Other control keys are dropped.
                if (secret.Length > 0) { secret.Length--; }
            }
            else if (!char.IsControl(key.KeyChar))
            {
                secret.Append(key.KeyChar);
            }
        }
    }

    /// <summary>
    /// Who runs the command - with the account that invoked sudo, where there is one and it is another.
    /// </summary>
    public static string WhoIsRunning()
    {
        var user = Environment.UserName;

        // An empty SUDO_USER, or one equal to the current user, is ignored. Otherwise the result
        // reads "root (sudo from admin)".
        if (Environment.GetEnvironmentVariable("SUDO_USER") is { Length: > 0 } invoking && invoking != user)
        {
            return user + " (sudo from " + invoking + ")";
        }

        return user;
    }

    /// <summary>
    /// A negative count reads "agents without limit". 1 gives "1 agent", and 0 gives "0 agents".
    /// </summary>
    private static string Agents(LicenseEntitlements entitlements) =>
        entitlements.AgentsUnlimited ? "agents without limit" : $"{entitlements.Agents} {(entitlements.Agents == 1 ? "agent" : "agents")}";

    private static string YesNo(bool value) => value ? "yes" : "no";

    public static string HelpText =>
        "  --activate --email EMAIL --license-key KEY [--name NAME] [--accept-license]\n" +
        "                           license this server against https://license.welradex.com\n" +
        "                           (without a key: the account's password and two-factor code)\n" +
        "  --deactivate [--force]   give the license back (it can then go on another server)\n" +
        "  --license-status [--json] [--refresh]\n" +
        "                           the license, and what it allows\n" +
        "  --fingerprint            this machine's fingerprint\n" +
        "  --license-agreement [--third-party]\n" +
        "                           the license agreement (or the third-party notices)\n" +
        "  --accept-license         accept the license agreement";

    /// <summary>
    /// Closes both ends of the terminal <c>Terminal()</c> had to open itself because the process's own
    /// streams were no longer the terminal.
    /// </summary>
    private sealed class Both(IDisposable first, IDisposable second) : IDisposable
    {
        /// <summary>
        /// The reader is closed first, then the writer.
        /// </summary>
        public void Dispose() { first.Dispose(); second.Dispose(); }
    }
}
