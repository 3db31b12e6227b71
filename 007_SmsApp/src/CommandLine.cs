/*
 * Handles the program's command-line requests: RunAsync picks a command from the first argument,
 * reads its options with two local helpers, and then prints a text, calls the license manager,
 * runs the updater or hands a send to SendAsync. SendAsync checks its inputs and loads the
 * pictures. It then resolves sender and recipient to E.164 and sends through a MessageSync built
 * over the account, message and block stores with a Twilio client. Status prints the license and
 * the numbers it keeps in service, as text or JSON. The result is an exit code: 0 on success, 2
 * for bad usage, 1 for a failure, 5 when no license lets the program run, and 2 from update
 * --check when a build is available.
 */
using Sms.Accounts;
using Sms.Blocking;
using Sms.Licensing;
using Sms.Messages;
using Sms.Phones;
using Sms.Syncing;
using Sms.Twilio;
using Sms.Updating;
using Welradex.Licensing;

namespace Sms.App;

/// <summary>Command-line use.</summary>
/// <remarks>The first argument decides; with none, the program starts. sms.exe --help
/// lists the commands without starting a copy of the program, which pops up a window
/// nobody asked for.</remarks>
internal static class CommandLine
{
    /// <summary>
    /// A raw string literal: the whitespace before the closing quotes is cut from every line, so
    /// the text prints flush left. The options listed here match the literal strings in RunAsync's
    /// cases and its Has and Value calls.
    /// </summary>
    private const string Help = """
        sms.exe [--data DIR] [command]

          (no command)                      start the program
          --send --to NUMBER [--from NUMBER] [--body TEXT] [--picture FILE ...]
                                            send a message with the Twilio account set up in the program
                                            (--from: one of its numbers; the first one in service by default;
                                            --picture: a JPEG, PNG, GIF or BMP to send with it - an MMS -, up to 10)
          --activate --email ADDRESS --license-key KEY [--name COMPUTER] [--accept-license]
                                            activate a license on this computer
          --deactivate [--force]            give the license back, so it can go on another computer
          --license-status [--refresh] [--json]
                                            the license in force, and the phone numbers it keeps in service
          --fingerprint                     this computer's fingerprint, as the license server knows it
          --license-agreement [--third-party]
                                            the license agreement (or the third-party notices)
          --accept-license                  accept the license agreement
          -u, --update [--check]            install the latest build (--check: only say whether there is one);
                                            updates come with the license: of an activated copy, the free license included
          -v, --version     -h, --help

          --data DIR                        the data folder, in place of %LOCALAPPDATA%\Welradex\SMS
        """;

    /// <summary>Runs a command-line request, returning the exit code.</summary>
    public static async Task<int> RunAsync(List<string> args, string directory, Uri? twilioApi)
    {
        // args[0] is read unguarded, so the list must hold at least one argument; only the first
        // picks the command, while options may follow in any order because Has and Value search
        // the whole list.
        var command = args[0];
        switch (command)
        {
            case "-h" or "/?" or "--help":
                Console.WriteLine(Help);
                return 0;

            case "-v" or "--version":
                Console.WriteLine(SmsLicensing.Version);
                return 0;

            case "--fingerprint":
            {
                var license = new LicenseManager(directory);
                Console.WriteLine(license.Current.Fingerprint);
                return 0;
            }

            case "--license-agreement":
                // --third-party anywhere in the arguments switches to the notices; either text is
                // turned into plain text for the console.
                Console.WriteLine((Has("--third-party") ? LicenseAgreement.ThirdParty : LicenseAgreement.Text).ToPlainText());
                return 0;

            case "--accept-license":
                // Records the acceptance for the data folder with the current user name, the
                // source "flag" and the time in UTC, then echoes the title and date of the
                // accepted text.
                LicenseAgreement.Accept(directory, Environment.UserName, "flag", DateTimeOffset.UtcNow);
                Console.WriteLine($"{LicenseAgreement.Text.Title}, last modified {LicenseAgreement.Text.Date}: accepted.");
                return 0;

            case "--activate":
            {
                var email = Value("--email");
                var key = Value("--license-key");
                if (email is null || key is null)
                {
                    Console.Error.WriteLine("sms: --activate needs --email ADDRESS and --license-key KEY.");
                    return 2;
                }

                // Activation goes ahead only if the agreement was accepted earlier for this folder
                // or --accept-license is given alongside; otherwise it exits with 2 before the
                // manager is built.
                if (!LicenseAgreement.IsAccepted(directory) && !Has("--accept-license"))
                {
                    Console.Error.WriteLine($"sms: activating needs the {LicenseAgreement.Text.Title} (last modified {LicenseAgreement.Text.Date}) accepted.");
                    Console.Error.WriteLine("Read it with \"sms.exe --license-agreement\" (or at https://vendor.example/legal/sms), then add --accept-license.");
                    return 2;
                }

                // Progress goes to standard error through the callback; a missing --name is passed
                // as null, and the default cancellation token is used.
                var license = await new LicenseManager(directory, Console.Error.WriteLine)
                    .ActivateAsync(email, key, Value("--name"), Environment.UserName, "flag", default);
                // Outdated is non-null when the activation went through but the license does not
                // cover this version; the command still exits with 0 and prints Explain() instead
                // of the tier.
                var outdated = license.Outdated;
                Console.WriteLine(outdated is null
                    ? $"sms: activated - {license.Entitlements.TierName}, licensed to {license.Payload?.Licensee ?? email}."
                    : $"sms: activated, licensed to {outdated.Licensee ?? email} - but the license is not in force on this version: {license.Explain()}.");
                return 0;
            }

            case "--deactivate":
                // The printed message follows any DeactivateAsync that returns without throwing.
                await new LicenseManager(directory).DeactivateAsync(Has("--force"));
                Console.WriteLine("sms: the license was given back; the next start asks for a license.");
                return 0;

            case "--license-status":
            {
                var license = new LicenseManager(directory);
                // With --refresh the license is refreshed before printing; without it, the stored
                // license is shown as it stands.
                if (Has("--refresh"))
                {
                    await license.RefreshAsync();
                }

                Status(license, new AccountStore(directory), Has("--json"));
                return 0;
            }

            case "-u" or "--update":
            {
                var license = new LicenseManager(directory);
                await SmsUpdates.FetchKeyAsync(license); // the key, too: the updates it lets you have
                var updater = SmsUpdates.Updater(license.Current);
                UpdateResult result = Has("--check") ? await updater.CheckAsync() : await updater.UpdateAsync();
                (result.Failed ? Console.Error : Console.Out).WriteLine("sms: " + result.Message);
                // 1 when the update or check failed, 2 when --check finds a build, 0 otherwise;
                // for example --check with nothing new returns 0, and a plain --update that
                // succeeds returns 0 whether or not a build was available.
                return result.Failed ? 1 : Has("--check") && result.Available ? 2 : 0;
            }

            case "--send":
            {
                var license = new LicenseManager(directory);
                // Sending is refused with exit 5 when the license does not let the program run,
                // before any send argument is looked at.
                if (!license.MayRun)
                {
                    Console.Error.WriteLine("sms: " + LicenseRecord.NotYet("Welradex SMS", "sms.exe --activate --email ADDRESS --license-key KEY --accept-license"));
                    return 5;
                }

                var to = Value("--to");
                var from = Value("--from");
                var body = Value("--body");
                var pictures = new List<string>();
                // Every --picture that has an argument after it contributes that argument, in
                // order; for example --picture a.png --body hi --picture b.gif yields a.png and
                // b.gif, while a --picture at the very end is dropped.
                pictures.AddRange(args
                    .Select((a, i) => (a, i))
                    .Where(p => p.a == "--picture" && p.i + 1 < args.Count)
                    .Select(p => args[p.i + 1]));
                return await SendAsync(directory, to, from, body, pictures, twilioApi);
            }

            default:
                Console.Error.WriteLine($"sms: {args[0]} is not a command. \"sms.exe --help\" lists them.");
                return 2;
        }

        // Matches whole arguments only.
        bool Has(string name) => args.Contains(name);

        string? Value(string name)
        {
            // Takes the argument after the first occurrence of the name; for --send --to +15550100
            // --body, Value("--to") is "+15550100" and Value("--body") is null, since index 3 plus
            // one reaches the count of 4.
            var index = args.IndexOf(name);
            return index < 0 || index + 1 >= args.Count ? null : args[index + 1];
        }
    }

    private static async Task<int> SendAsync(string directory, string? to, string? from, string? body,
        IReadOnlyList<string> pictures, Uri? twilioApi)
    {
        // A message needs a recipient and either non-blank text or at least one picture;
        // whitespace-only text with no picture counts as empty.
        if (to is null || (string.IsNullOrWhiteSpace(body) && pictures.Count == 0))
        {
            Console.Error.WriteLine("sms: --send needs --to NUMBER and --body TEXT (or --picture FILE).");
            return 2;
        }

        var attachments = new List<Attachment>();
        // Pictures are loaded before any store is opened: a file that Pictures.FromFile rejects
        // with InvalidOperationException ends the command with exit 2, and other exception types
        // propagate.
        foreach (var picture in pictures)
        {
            try
            {
                attachments.Add(Pictures.FromFile(picture));
            }
            catch (InvalidOperationException e)
            {
                Console.Error.WriteLine($"sms: {e.Message}");
                return 2;
            }
        }

        var accounts = new AccountStore(directory);
        var license = new LicenseManager(directory);
        var protector = new DpapiSecretProtector();
        var settings = AppSettings.Load(directory);
        var messages = new MessageStore(directory);
        // The default calling code for numbers written without a code is the first one the account's
        // numbers reveal, in its own order; with no account or none recognised, "1".
        var defaultCallingCode = accounts.Account?.InOrder.Select(n => Countries.CallingCodeOf(n.Number)).FirstOrDefault(c => c is not null) ?? "1";
        // The recipient is normalised with that calling code; null means it could not be read as a
        // phone number.
        var toE164 = PhoneNumber.Normalize(to, defaultCallingCode);
        if (toE164 is null)
        {
            Console.Error.WriteLine($"sms: {to} is not a phone number.");
            return 2;
        }

        // An explicit --from is only normalised here; without it, the first number the license
        // keeps in service is taken. A --from that fails to normalise reaches the same null
        // branch, whose message depends only on whether an account exists.
        var fromE164 = from is not null
            ? PhoneNumber.Normalize(from, defaultCallingCode)
            : new LicensedNumbers(license.Entitlements, accounts.Account?.Numbers ?? []).InService.FirstOrDefault();
        if (fromE164 is null)
        {
            Console.Error.WriteLine(accounts.Account is null
                ? "sms: no Twilio account is set up: start the program and set it up under File, Twilio account."
                : "sms: no phone number of the account sends messages: choose one under File, Twilio account.");
            return 1;
        }

        // Entitlements and settings are passed as functions, so the sync reads them when it needs
        // them. The factory builds a Twilio client per account from its credentials with the DPAPI
        // protector, with the version in its user agent. The using declaration disposes the sync
        // when the method returns.
        using var sync = new MessageSync(accounts, messages, new BlockList(directory),
            () => license.Entitlements, () => settings,
            account => new TwilioClient(account.Credentials(protector), null, twilioApi, "Welradex-SMS/" + SmsLicensing.Version),
            mediaCache: new MediaCache(directory));
        // Each step the sync reports is echoed on standard output.
        var progress = new Progress<string>(step => Console.WriteLine($"sms: {step}"));
        try
        {
            // A missing body becomes the empty string, which got past the check above only because
            // pictures are attached.
            var sent = await sync.SendAsync(fromE164, toE164, body ?? "", attachments, progress);
            Console.WriteLine($"sms: sent from {PhoneNumber.Display(fromE164)} to {PhoneNumber.Display(toE164)} ({sent.Sid}, {sent.Status}).");
            return 0;
        }
        catch (Exception e) when (e is TwilioException or InvalidOperationException)
        {
            // Only Twilio and InvalidOperation failures become exit 1 with their message; any
            // other exception leaves the method.
            Console.Error.WriteLine($"sms: not sent: {e.Message}");
            return 1;
        }
    }

    private static void Status(LicenseManager manager, AccountStore accounts, bool json)
    {
        // The current license is read as stored; LicensedNumbers splits the account's numbers into
        // those kept in service and those left out, and no account gives an empty list.
        AppLicense license = manager.Current;
        SmsEntitlements entitlements = license.Entitlements;
        LicensedNumbers numbers = new(entitlements, accounts.Account?.Numbers ?? []);
        if (json)
        {
            // Missing signed data or payload makes the licensee and dates null, and dates use the
            // round-trip "o" format; the casts to JsonNode? let each number go into its array
            // through an implicit conversion.
            var status = new System.Text.Json.Nodes.JsonObject
            {
                ["tier"] = entitlements.Tier,
                ["valid"] = license.Valid,
                ["licensed"] = license.Licensed,
                ["reason"] = license.Reason,
                ["licensee"] = license.Signed?.Licensee,
                ["updatesUntil"] = license.Signed?.UpdatesUntil?.ToString("o"),
                ["numbers"] = entitlements.Numbers,
                ["countries"] = entitlements.Countries,
                ["inService"] = new System.Text.Json.Nodes.JsonArray([.. numbers.InService.Select(n => (System.Text.Json.Nodes.JsonNode?)n)]),
                ["unlicensed"] = new System.Text.Json.Nodes.JsonArray([.. numbers.Unlicensed.Select(n => (System.Text.Json.Nodes.JsonNode?)n)]),
                ["renewBy"] = license.Payload?.Expiry.ToString("o"),
                ["expiresAt"] = license.Payload?.LicenseExpiresAt?.ToString("o"),
            };
            Console.WriteLine(status.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            return;
        }

        // Explain() is appended only when a license was activated but is not in force.
        Console.WriteLine($"License:        {entitlements.TierName}" +
            (license.Licensed && !license.Valid ? $" (the activated license is not in force: {license.Explain()})" : ""));
        if (license.Signed is { } who)
        {
            Console.WriteLine($"Licensed to:    {who.Licensee ?? "(unknown)"}");
            Console.WriteLine($"Renew by:       {who.Expiry:yyyy-MM-dd HH:mm} UTC");
            if (who.UpdatesUntil is { } updates)
            {
                Console.WriteLine($"Updates until:  {updates:yyyy-MM-dd}");
            }
        }

        // For example, two numbers in service under a limit of 3 with one more left out print "2
        // of 3 (1 out of service)"; an unlimited license prints "of unlimited".
        Console.WriteLine($"Phone numbers:  {numbers.InService.Count} of {(entitlements.NumbersUnlimited ? "unlimited" : entitlements.Numbers.ToString())}" +
            (numbers.Unlicensed.Count > 0 ? $" ({numbers.Unlicensed.Count} out of service)" : ""));
        foreach (var number in numbers.InService)
        {
            Console.WriteLine($"                {PhoneNumber.Display(number)}");
        }
        foreach (var number in numbers.Unlicensed)
        {
            Console.WriteLine($"                {PhoneNumber.Display(number)} (out of service)");
        }

        Console.WriteLine($"By country:     {(entitlements.Countries ? "yes" : "no (with a paid license)")}");
    }
}
