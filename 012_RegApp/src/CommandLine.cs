/*
 * Carries out the program's command-line commands and returns an exit code: 0 done, 1 failed, 2
 * wrong use, and 5 when no license lets the registry commands run. Run takes the first argument as
 * the command and reads each option with Value. A first switch turns away the registry-reading and
 * registry-changing commands when the license manager says the copy may not run. A second switch
 * then does the work. The script and restore commands share one BackupStore made from the data
 * folder, and each hands its operations to a ChangeRunner on that store. LicenseStatus prints the
 * license state for --license-status.
 */
namespace Reg.App;

using System.Text.Json.Nodes;

using Reg.Backups;
using Reg.Changes;
using Reg.Explaining;
using Reg.Licensing;
using Reg.Native;
using Reg.Scripts;
using Reg.Updating;

/// <summary>
/// The program's commands on the command line: the things a script can do, and those of the license and of updating.
/// The commands that read or change the registry run once a license has been activated on this computer.
/// </summary>
internal static class CommandLine
{
    /// <summary>
    /// Printed as it stands by -h, /? and --help. The raw string literal drops the indentation of
    /// the closing quotes from every line, so the text starts at the left margin.
    /// </summary>
    public const string Help = """
        registry.exe [--data DIR] [KEY | FILE]   start the program, at the key or with the script file open

        registry.exe [--data DIR] COMMAND

          --run FILE [--yes]                run a script (.reg, reg commands, PowerShell's registry commands),
                                            after backing up everything it changes (--yes: without asking)
          --check FILE                      read a script and list what it would change, changing nothing
          --export KEY --out FILE           export the key with everything in it as a .reg file
          --search TEXT [--under KEY] [--keys] [--values] [--data] [--case] [--whole] [--regex]
                                            search the registry (everywhere, or under KEY); --keys, --values
                                            and --data choose what is looked at (all three when none is given)
          --backups                         list the backups, the newest first
          --restore BACKUP [--yes]          put back what a backup keeps (its file, or its number in --backups)
          --explain KEY                     what the key is, and what its values mean

          --activate --email ADDRESS --license-key KEY [--name COMPUTER] [--accept-license]
                                            activate the (free) license on this computer: the program and
                                            the commands above run once it is, and it brings updates
          --deactivate [--force]            give the license back, so it can go on another computer
          --license-status [--refresh] [--json]
                                            the license of this computer
          --fingerprint                     this computer's fingerprint, as the license server knows it
          --license-agreement [--third-party]
                                            the license agreement (or the third-party notices)
          --accept-license                  accept the license agreement
          -u, --update [--check]            install the latest build (--check: only say whether there is one);
                                            updates come with the license: of an activated copy
          -v, --version     -h, --help

          --data DIR                        the data folder, in place of %LOCALAPPDATA%\Welradex\Registry

        Exit codes: 0 done, 1 failed, 2 wrong use (--update --check: a newer build is there), 5 no license
        was ever activated on this computer: activate one first (the free license is enough).
        """;

    /// <summary>Runs the command line's first argument.</summary>
    public static int Run(List<string> args, string directory)
    {
        // The store is made before any command runs, even commands that never touch backups. This
        // way --run, --restore and --backups all use the one folder under the given data
        // directory.
        var store = new BackupStore(directory);
        // The when clause makes only the seven registry commands consult the license. Any other
        // first argument matches no case here, because this switch has no default, and goes on to
        // the second switch.
        switch (args[0])
        {
            // These commands need a license activated on this computer; help, the license commands and updating carry on below.
            case "--run" or "--check" or "--export" or "--search" or "--backups" or "--restore" or "--explain"
                when !new LicenseManager(directory).MayRun:
            Console.Error.WriteLine("registry: " + Welradex.Licensing.LicenseRecord.NotYet("Welradex Registry", "registry.exe --activate --email ADDRESS --license-key KEY --accept-license"));
            // Code 5 lets a calling script tell a missing license apart from wrong use, which gets
            // code 2.
            return 5;
        }

        // Every case returns. An argument that matches none of them drops through to the error at
        // the end of Run.
        switch (args[0])
        {
            case "-h" or "/?" or "--help":
                Console.WriteLine(CommandLine.Help);
                return 0;

            case "--fingerprint":
                Console.WriteLine(new LicenseManager(directory).Current.Fingerprint);
                return 0;

            case "--license-agreement":
                // --third-party may stand anywhere among the arguments, not only right after
                // --license-agreement.
                Console.WriteLine((args.Contains("--third-party") ? LicenseAgreement.ThirdParty : LicenseAgreement.Text).ToPlainText(78));
                return 0;

            case "--accept-license":
                // The acceptance is stored in the data folder under the current user name and UTC
                // time, with the same "flag" tag that --activate passes to the license manager.
                LicenseAgreement.Accept(directory, Environment.UserName, "flag", DateTimeOffset.UtcNow);
                Console.WriteLine(LicenseAgreement.Text.Title + ", last modified " + LicenseAgreement.Text.Date + ": accepted.");
                return 0;

            case "--activate":
                {
                    // Each value is whatever argument follows its flag, even another flag. A flag
                    // that is missing, or last on the line, gives null and the usage error below.
                    string? email = Value("--email", ref args), key = Value("--license-key", ref args);
                    if (email == null || key == null)
                    {
                        Console.Error.WriteLine("registry: --activate needs --email ADDRESS and --license-key KEY.");
                        return 2;
                    }

                    // Activation goes on if an acceptance is already stored in the data folder by
                    // an earlier --accept-license, or if the flag is on this same line.
                    if (!LicenseAgreement.IsAccepted(directory) && !args.Contains("--accept-license"))
                    {
                        Console.Error.WriteLine($"registry: activating needs the {LicenseAgreement.Text.Title} (last modified {LicenseAgreement.Text.Date}) accepted.");
                        Console.Error.WriteLine("Read it with \"registry.exe --license-agreement\" (or at https://welradex.example/legal/registry), then add --accept-license.");
                        return 2;
                    }

                    // This manager gets Console.Error.WriteLine as a second argument. The task is
                    // waited on with GetAwaiter().GetResult(), so an exception from activation
                    // comes out unwrapped instead of as an AggregateException. --name is optional,
                    // and null is passed on when it is missing.
                    var license = new LicenseManager(directory, Console.Error.WriteLine).ActivateAsync(email, key, Value("--name", ref args), Environment.UserName, "flag").GetAwaiter().GetResult();
                    // An activation can succeed and still not be in force for this build. In that
                    // case Outdated is set and the reason is printed, but the exit code stays 0
                    // because the activation itself went through.
                    if (license.Outdated is { } outdated)
                    {
                        Console.WriteLine($"registry: activated, licensed to {outdated.Licensee ?? email} - but the license is not in force on this version: {RegistryLicensing.Explain(license)}.");
                    }
                    else
                    {
                        Console.WriteLine($"registry: activated - {license.Entitlements.TierName}, licensed to {license.Payload?.Licensee ?? email}. This copy now gets updates.");
                    }

                    return 0;
                }

            case "--deactivate":
                // The command reports the license as given back whenever this call returns without
                // throwing.
                new LicenseManager(directory).DeactivateAsync(args.Contains("--force")).GetAwaiter().GetResult();
                Console.WriteLine("registry: the license was given back; the program asks for a license the next time it starts.");
                return 0;

            case "--license-status":
                {
                    var manager = new LicenseManager(directory);
                    // Without --refresh, the status shows the manager's current state as loaded,
                    // with no refresh first.
                    if (args.Contains("--refresh"))
                    {
                        manager.RefreshAsync().GetAwaiter().GetResult();
                    }

                    CommandLine.LicenseStatus(manager, args.Contains("--json"));
                    return 0;
                }

            case "-u" or "--update":
                {
                    // The update key comes from the license server, for an activated copy; it is fetched before updating.
                    var fetched = new LicenseManager(directory);
                    // Current is read only after the fetch has finished, so the updater is built
                    // from the license state as it stands after the fetch.
                    RegistryUpdates.FetchKeyAsync(fetched).GetAwaiter().GetResult();
                    var updater = RegistryUpdates.Updater(fetched.Current);
                    var result = (args.Contains("--check") ? updater.CheckAsync() : updater.UpdateAsync()).GetAwaiter().GetResult();
                    (result.Failed ? Console.Error : Console.Out).WriteLine("registry: " + result.Message);
                    // With --check, a result that did not fail and has a newer build gives 2, and
                    // no newer build gives 0. Without --check, Available is ignored, so an install
                    // that succeeds gives 0 and any failure gives 1.
                    return result.Failed ? 1 : args.Contains("--check") && result.Available ? 2 : 0;
                }

            case "-v" or "--version":
                Console.WriteLine(Program.Version);
                return 0;

            case "--run" or "--check":
                {
                    // Value(args[0]) reads the argument after whichever of --run or --check was
                    // given. Both commands share this case up to the --check exit below.
                    string? file = Value(args[0], ref args);
                    if (file is null || !File.Exists(file))
                    {
                        Console.Error.WriteLine("registry: " + args[0] + " needs a script file that is there.");
                        return 2;
                    }

                    // RegFile.ReadText turns the file's bytes into text, and the parser returns
                    // operations and problems together. Nothing in the registry changes before the
                    // confirmation further down.
                    var script = ScriptParser.Parse(RegFile.ReadText(File.ReadAllBytes(file)));
                    foreach (ScriptProblem issue in script.Problems)
                    {
                        // Lines are stored counting from zero, hence the + 1 in the numbers
                        // printed. A warning is printed as a note; whether the run stops is
                        // decided only by HasErrors below.
                        Console.Error.WriteLine($"  line {issue.Line + 1}: {(issue.Warning ? "note" : "cannot be run")}: {issue.Message}");
                    }

                    foreach (Operation operation in script.Operations)
                    {
                        (string detail, string effect) = ChangeRunner.Preview(operation);
                        // The line number is right-aligned in 5 columns and the action padded to
                        // 17, so the keys line up. The target is added only when it is not empty,
                        // and Preview's detail only when it gave one.
                        Console.WriteLine($"  {operation.Line + 1,5}  {operation.Action,-17} {operation.Key}" + (operation.Target.Length > 0 ? "  " + operation.Target : "") + $"  [{effect}" + (detail.Length > 0 ? ": " + detail : "") + "]");
                    }

                    // Errors stop both --run and --check with code 1, after the full listing. A
                    // check of a broken script therefore fails too.
                    if (script.HasErrors)
                    {
                        Console.Error.WriteLine("registry: the script has lines that cannot be run; nothing was changed.");
                        return 1;
                    }

                    if (args[0] == "--check")
                    {
                        Console.WriteLine($"registry: {script.Operations.Count} changes; nothing was changed.");
                        return 0;
                    }

                    // --yes skips the question. Otherwise only an answer starting with y or Y goes
                    // on. An empty line, or end of input where ReadLine returns null, cancels with
                    // code 1.
                    if (!args.Contains("--yes"))
                    {
                        Console.Write($"Run {script.Operations.Count} changes, with a backup first? [y/N] ");
                        if (!(Console.ReadLine()?.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase) == true))
                        {
                            return 1;
                        }
                    }

                    // The description holds only the file name, not the full path. The backup file
                    // is printed before success is checked, so it is shown even when the run stops
                    // partway.
                    var result = new ChangeRunner(store).Run(script.Operations, "Ran " + Path.GetFileName(file) + " (command line)");
                    if (result.Backup?.File is { } backup)
                    {
                        Console.WriteLine("registry: backed up to " + backup);
                    }

                    if (!result.Succeeded)
                    {
                        // Done counts the changes made before the stop, as in "stopped after 3 of
                        // 10 changes".
                        Console.Error.WriteLine($"registry: stopped after {result.Done} of {script.Operations.Count} changes: {result.Error}");
                        return 1;
                    }

                    Console.WriteLine($"registry: {result.Done} changes made.");
                    return 0;
                }

            case "--export":
                {
                    // Because || short-circuits, --out is looked up only once the key has parsed.
                    // Both failures give the same usage error.
                    if (!RegPath.TryParse(Value("--export", ref args), out RegPath exportFrom) || Value("--out", ref args) is not { } exportTo)
                    {
                        Console.Error.WriteLine("registry: --export needs a KEY and --out FILE.");
                        return 2;
                    }

                    // The whole .reg text is built in memory first, so a failure while reading the
                    // tree writes no file at all. File.WriteAllText then replaces any file already
                    // at the path.
                    using var writer = new StringWriter();
                    RegFile.WriteHeader(writer);
                    RegFile.WriteTree(writer, exportFrom, false);
                    File.WriteAllText(exportTo, writer.ToString(), RegFile.FileEncoding);
                    Console.WriteLine($"registry: {exportFrom} exported to {exportTo}.");
                    return 0;
                }

            case "--search":
                {
                    // The pattern { Length: > 0 } fails for both null and an empty string, so
                    // empty text is refused just like missing text.
                    if (Value("--search", ref args) is not { Length: > 0 } text)
                    {
                        Console.Error.WriteLine("registry: --search needs the text to look for.");
                        return 2;
                    }

                    // When none of the three flags is given, all three are searched; when any is
                    // given, only those are. For example, --values alone gives KeyNames false,
                    // ValueNames true and Data false.
                    bool anyWhat = args.Contains("--keys") || args.Contains("--values") || args.Contains("--data");
                    var query = new Reg.Searching.SearchQuery
                    {
                        Text = text,
                        KeyNames = !anyWhat || args.Contains("--keys"),
                        ValueNames = !anyWhat || args.Contains("--values"),
                        Data = !anyWhat || args.Contains("--data"),
                        MatchCase = args.Contains("--case"),
                        Whole = args.Contains("--whole"),
                        Regex = args.Contains("--regex"),
                        Under = RegPath.TryParse(Value("--under", ref args), out RegPath under) ? new[] { under } : Array.Empty<RegPath>(),
                    };

                    // The same engine as the program's own search; each hit is written as a line as it comes.
                    var search = new Reg.Searching.RegistrySearch(query);
                    // The search runs as a task while this thread polls it. Wait(100) returns
                    // after at most 100 ms, and the hits queued so far are printed. The loop
                    // breaks only after draining the queue that follows a finished wait, so hits
                    // queued just before the end are still shown.
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    var run = search.RunAsync();
                    int shown = 0;
                    do
                    {
                        bool finished = run.Wait(100);
                        while (search.Hits.TryDequeue(out Reg.Searching.SearchHit? hit))
                        {
                            shown++;
                            // A hit with a value name is printed as key, name and data, with the
                            // empty name shown as (Default). A hit without a value name is a key
                            // match, and only the key is printed.
                            Console.WriteLine(hit.ValueName is { } valueName ? $"{hit.Key}  {(valueName.Length == 0 ? "(Default)" : valueName)} = {hit.Data}" : hit.Key.ToString());
                        }

                        if (finished)
                        {
                            break;
                        }
                    }
                    while (true);

                    // The counts use N0 digit grouping, so 1234 prints as 1,234 in an English
                    // culture, and the time has two decimals. Unreadable keys are mentioned only
                    // when there was at least one.
                    Console.WriteLine($"registry: {shown:N0} found in {search.KeysSearched:N0} keys and {search.ValuesSearched:N0} values in {clock.Elapsed.TotalSeconds:0.00} s" + (search.Denied > 0 ? $" ({search.Denied:N0} keys could not be read)" : "") + ".");
                    return 0;
                }

            case "--backups":
                {
                    // The backups are numbered from 1, in the order List returns them. --restore
                    // reads the same numbers from the same List call, so the two commands agree
                    // only while that order stays the same.
                    var backups = store.List();
                    for (int i = 0; i < backups.Count; i++)
                    {
                        Console.WriteLine($"  {i + 1,4}  {backups[i].Taken.LocalDateTime:g}  {backups[i].Items,6} items  {backups[i].Description}");
                    }

                    Console.WriteLine(backups.Count == 0 ? "registry: no backups." : $"registry: {backups.Count} backups in {store.Folder}.");
                    return 0;
                }

            case "--restore":
                {
                    string toRestore = Value("--restore", ref args) ?? "";
                    var backups = store.List();
                    // A whole number from 1 to the count picks that backup. Anything else is taken
                    // as a file path, including an out-of-range number: with two backups, "3" is
                    // looked for as a file named 3. A missing value becomes "", which fails the
                    // existence check.
                    string? file = int.TryParse(toRestore, out int number) && number >= 1 && number <= backups.Count ? backups[number - 1].File : toRestore;
                    if (file is null || !File.Exists(file))
                    {
                        Console.Error.WriteLine("registry: --restore needs a backup: its file, or its number in --backups.");
                        return 2;
                    }

                    var backup = store.Load(file);
                    // Compare sets the backup against the registry as it is now, and Restore turns
                    // the differences into operations. No differences means nothing to put back,
                    // and the exit code is 0.
                    var operations = Reg.Backups.Comparison.Restore(Reg.Backups.Comparison.Compare(backup));
                    if (operations.Count == 0)
                    {
                        Console.WriteLine("registry: everything in the backup is as it is now.");
                        return 0;
                    }

                    if (!args.Contains("--yes"))
                    {
                        Console.Write($"Put back {operations.Count} changes from {backup.Taken.LocalDateTime:g}, with a backup first? [y/N] ");
                        if (!(Console.ReadLine()?.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase) == true))
                        {
                            return 1;
                        }
                    }

                    // Putting a backup back goes through the same runner and store as --run.
                    // Unlike --run, both outcomes are written to standard output here, and the new
                    // backup's file is not printed.
                    var result = new ChangeRunner(store).Run(operations, $"Restored the backup of {backup.Taken.LocalDateTime:g} (command line)");
                    Console.WriteLine(result.Succeeded ? $"registry: {result.Done} changes made." : $"registry: stopped after {result.Done}: {result.Error}");
                    return result.Succeeded ? 0 : 1;
                }

            case "--explain":
                {
                    // The key is the argument right after --explain; a missing or unparsable key
                    // gives the usage error.
                    if (!RegPath.TryParse(Value("--explain", ref args), out RegPath explainKey))
                    {
                        Console.Error.WriteLine("registry: --explain needs a KEY.");
                        return 2;
                    }

                    Explanation explanation = Explainer.ExplainKey(explainKey);
                    Console.WriteLine(explanation.Title);
                    if (explanation.Inside is { } inside)
                    {
                        Console.WriteLine("Inside: " + inside);
                    }

                    Console.WriteLine(explanation.About);
                    Console.WriteLine();
                    foreach ((string tag, string fact) in explanation.Facts)
                    {
                        // Each tag, with its colon, is padded to 14 columns so the facts line up.
                        Console.WriteLine($"{tag + ":",-14}{fact}");
                    }

                    using RegKey? opened = RegKey.TryOpen(explainKey);
                    // When TryOpen gives null, ?? [] lists no values, while the title, description
                    // and facts above are still printed.
                    foreach (RegValue value in opened?.Values() ?? [])
                    {
                        string? meaning = Explainer.Meaning(explainKey, value);
                        // Each value line shows its shown name, type name and display text, plus "
                        // -> " and a meaning when Explainer has one for this key and value.
                        Console.WriteLine($"  {value.ShownName} ({RegValue.TypeName(value.Type)}) = {value.Display}" + (meaning == null ? "" : "  -> " + meaning));
                    }

                    return 0;
                }
        }

        // Reached only when neither switch returned, that is, when the first argument is no known
        // command.
        Console.Error.WriteLine("registry: " + args[0] + " is not a command. \"registry.exe --help\" lists them.");
        return 2;
    }

    /// <summary>Writes the license of this computer, as text or as JSON.</summary>
    private static void LicenseStatus(LicenseManager manager, bool json)
    {
        // The JSON and the text are both built from one read of Current, so they describe the same
        // state.
        AppLicense license = manager.Current;
        if (json)
        {
            // Missing parts become JSON nulls, and dates are written with the round-trip "o"
            // format, for example 2030-01-01T00:00:00.0000000+00:00.
            var document = new JsonObject
            {
                ["tier"] = license.Entitlements.Tier,
                ["valid"] = license.Valid,
                ["licensed"] = license.Licensed,
                ["reason"] = license.Reason,
                ["licensee"] = license.Signed?.Licensee,
                ["updatesUntil"] = license.Signed?.UpdatesUntil?.ToString("o"),
                ["renewBy"] = license.Payload?.Expiry.ToString("o"),
                ["expiresAt"] = license.Payload?.LicenseExpiresAt?.ToString("o"),
            };

            Console.WriteLine(document.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            return;
        }

        // There are three states: in force shows the tier; activated but not in force shows
        // Explain's reason; and otherwise the copy is reported as not activated.
        Console.WriteLine("License:        " + (license.Valid ? license.Entitlements.TierName + ", activated" : license.Licensed ? "activated, not in force: " + RegistryLicensing.Explain(license) : "not activated (no updates)"));
        // Details are printed only when there is a signed payload. Renew by is printed in UTC to
        // the minute, and Updates until as a date only when it is set.
        if (license.Signed is { } payload)
        {
            Console.WriteLine("Licensed to:    " + (payload.Licensee ?? "(unknown)"));
            Console.WriteLine($"Renew by:       {payload.Expiry:yyyy-MM-dd HH:mm} UTC");
            if (payload.UpdatesUntil is { } until)
            {
                Console.WriteLine($"Updates until:  {until:yyyy-MM-dd}");
            }
        }
    }

    /// <summary>Whether <paramref name="name" /> is on the line.</summary>
    private static bool Has(string name, ref List<string> args) => args.Contains(name);

    /// <summary>The value that follows <paramref name="name" />, when there is one.</summary>
    private static string? Value(string name, ref List<string> args)
    {
        // Only the first occurrence of name counts. The list is only read here, never changed,
        // even though it is passed by ref.
        int index = args.IndexOf(name);
        // Null when name is absent or is the last argument. Otherwise the next argument comes back
        // as it is, so "--email --license-key K" yields "--license-key" as the email.
        return index >= 0 && index + 1 < args.Count ? args[index + 1] : null;
    }
}
