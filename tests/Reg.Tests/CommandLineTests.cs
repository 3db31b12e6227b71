using System.Text;
using Reg.Backups;
using Reg.Licensing;
using Reg.Native;

namespace Reg.Tests;

/// <summary>The commands of registry --help, run as the program under Mono on the registry stand-in, behind the licence gate.</summary>
public class CommandLineTests
{
    private const string Header = "Windows Registry Editor Version 5.00\r\n\r\n";

    [Fact]
    public void RunAppliesTheScriptAfterABackup()
    {
        using var app = new RegistryApp();
        var key = StandIn.Key("CommandRun");
        StandIn.Run(Header + $"[{key}]\r\n\"Kept\"=\"before\"\r\n");
        string script = app.File("change.reg", Header + $"[{key}]\r\n\"Kept\"=\"after\"\r\n\"Count\"=dword:00000003\r\n");

        // Asked first, and not answered yes: nothing changes.
        var declined = app.Answer("n\n", "--run", script);
        Assert.Equal(1, declined.Code);
        Assert.Contains("Run 3 changes, with a backup first? [y/N]", declined.Output);
        using (var untouched = RegKey.Open(key)!) Assert.Equal("before", untouched.GetValue("Kept")!.Text);

        var run = app.Run("--run", script, "--yes");
        Assert.True(run.Code == 0, run.Error);
        Assert.Contains($"5  Set value         {key}  Count  [New value]", run.Output);
        Assert.Contains("registry: 3 changes made.", run.Output);
        using (var changed = RegKey.Open(key)!)
            Assert.Equal(("after", 3u), (changed.GetValue("Kept")!.Text, changed.GetValue("Count")!.Number32));
        // What was there before is in the data folder's backups.
        var store = new BackupStore(app.Folder);
        var backup = store.Load(Assert.Single(store.List()).File);
        Assert.Equal("Ran change.reg (command line)", backup.Description);
        Assert.Equal("before", Assert.Single(backup.Entries.OfType<ValueWas>(), v => v.Name == "Kept").Value!.Text);
        Assert.Contains(backup.Entries.OfType<ValueWas>(), v => v is { Name: "Count", Value: null });
    }

    [Fact]
    public void CheckPreviewsTheScriptAndRefusesABadLine()
    {
        using var app = new RegistryApp();
        var key = StandIn.Key("CommandCheck");
        StandIn.Run(Header + $"[{key}]\r\n\"Old\"=\"x\"\r\n");

        // A REGEDIT4 file in the ANSI code page (kernel32's GetACP, the stand-in's under Mono).
        string ansi = Path.Combine(app.Folder, "ansi.reg");
        File.WriteAllBytes(ansi, Encoding.Latin1.GetBytes($"REGEDIT4\r\n\r\n[{key}]\r\n\"Café\"=\"naïve\"\r\n\"Old\"=-\r\n"));
        var check = app.Run("--check", ansi);
        Assert.True(check.Code == 0, check.Error);
        Assert.Contains($"4  Set value         {key}  Café  [New value]", check.Output);
        Assert.Contains($"5  Delete value      {key}  Old  [Deletes: REG_SZ  x]", check.Output);
        Assert.Contains("registry: 3 changes; nothing was changed.", check.Output);
        using (var same = RegKey.Open(key)!) Assert.Equal(["Old"], same.Values().Select(v => v.Name));

        var bad = app.Run("--check", app.File("bad.reg", Header + $"[{key}]\r\n\"Count\"=dword:123456789\r\n"));
        Assert.Equal(1, bad.Code);
        Assert.Contains("line 4: cannot be run: dword: takes up to 8 hexadecimal digits", bad.Error);
        Assert.Contains("registry: the script has lines that cannot be run; nothing was changed.", bad.Error);
        Assert.Equal(2, app.Run("--check", Path.Combine(app.Folder, "missing.reg")).Code);
    }

    [Fact]
    public void ExportWritesTheKeyAsARegFile()
    {
        using var app = new RegistryApp();
        var key = StandIn.Key("CommandExport");
        StandIn.Run(Header + $"[{key}\\Child]\r\n\"Name\"=\"value\"\r\n\"Count\"=dword:0000002a\r\n");
        string file = Path.Combine(app.Folder, "out.reg");

        var export = app.Run("--export", key.ToString(), "--out", file);
        Assert.True(export.Code == 0, export.Error);
        Assert.Contains($"registry: {key} exported to {file}.", export.Output);
        // UTF-16 with its byte order mark, as regedit writes it.
        Assert.Equal([0xff, 0xfe], File.ReadAllBytes(file)[..2]);
        Assert.Equal(Header + $"[{key}]\r\n\r\n[{key}\\Child]\r\n\"Name\"=\"value\"\r\n\"Count\"=dword:0000002a\r\n\r\n", File.ReadAllText(file));
        Assert.Equal(2, app.Run("--export", key.ToString()).Code);
        // A key that is not there fails as the other commands fail: its message, exit code 1.
        var missing = app.Run("--export", key + "\\Missing", "--out", file);
        Assert.Equal((1, $"registry: Reading {key}\\Missing: it does not exist.\n"), (missing.Code, missing.Error));
    }

    [Fact]
    public void SearchTakesItsOptions()
    {
        using var app = new RegistryApp();
        var key = StandIn.Key("CommandSearch");
        StandIn.Run(Header + $"[{key}\\Needle Key]\r\n[{key}\\Other]\r\n\"NeedleName\"=\"x\"\r\n\"Text\"=\"a needle here\"\r\n");
        string[] Found(params string[] options)
        {
            var search = app.Run(["--search", .. options, "--under", key.ToString()]);
            Assert.True(search.Code == 0, search.Error);
            return search.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(l => !l.StartsWith("registry:")).Order().ToArray();
        }

        Assert.Equal([$"{key}\\Needle Key", $"{key}\\Other  NeedleName = x", $"{key}\\Other  Text = a needle here"], Found("needle"));
        Assert.Equal([$"{key}\\Needle Key"], Found("needle", "--keys"));
        Assert.Equal([$"{key}\\Other  NeedleName = x"], Found("needle", "--values"));
        Assert.Equal([$"{key}\\Other  Text = a needle here"], Found("needle", "--data"));
        Assert.Equal([$"{key}\\Needle Key", $"{key}\\Other  NeedleName = x"], Found("Needle", "--case"));
        Assert.Equal([$"{key}\\Needle Key"], Found("needle key", "--whole"));
        Assert.Equal([$"{key}\\Other  Text = a needle here"], Found("^a n[e]+dle", "--regex"));
        Assert.StartsWith("registry: 0 found in 3 keys and 2 values in ", app.Run("--search", "nothing like it", "--under", key.ToString()).Output);
    }

    [Fact]
    public void DataIsTheFolderOnlyBeforeTheCommand()
    {
        // Without --data DIR first the program keeps to its own data folder, and a --data after --search is the search's.
        using var app = new RegistryApp(byDefault: true);
        var key = StandIn.Key("CommandDataAfter");
        StandIn.Run(Header + $"[{key}]\r\n\"Needle\"=\"x\"\r\n\"Text\"=\"a needle here\"\r\n");

        var search = app.Run("--search", "needle", "--data", "--under", key.ToString());
        Assert.True(search.Code == 0, search.Error);
        Assert.StartsWith($"{key}  Text = a needle here\nregistry: 1 found", search.Output);
    }

    [Fact]
    public void BackupsAreListedAndOneIsPutBack()
    {
        using var app = new RegistryApp();
        Assert.Contains("registry: no backups.", app.Run("--backups").Output);
        var key = StandIn.Key("CommandRestore");
        StandIn.Run(Header + $"[{key}]\r\n\"A\"=\"one\"\r\n");
        Assert.Equal(0, app.Run("--run", app.File("first.reg", Header + $"[{key}]\r\n\"A\"=\"two\"\r\n\"B\"=\"new\"\r\n"), "--yes").Code);
        Assert.Equal(0, app.Run("--run", app.File("second.reg", Header + $"[{key}]\r\n\"C\"=\"c\"\r\n"), "--yes").Code);

        var list = app.Run("--backups");
        Assert.True(list.Code == 0, list.Error);
        Assert.Matches(@"^\s+1  .+  \s+1 items  Ran second\.reg \(command line\)\n\s+2  .+  \s+2 items  Ran first\.reg \(command line\)\nregistry: 2 backups in ", list.Output);

        // The second newest puts A back to what it was before it, and deletes B that did not exist then; C stays.
        var restore = app.Run("--restore", "2", "--yes");
        Assert.True(restore.Code == 0, restore.Error);
        Assert.Contains("registry: 2 changes made.", restore.Output);
        using (var restored = RegKey.Open(key)!) Assert.Equal([("A", "one"), ("C", "c")], restored.Values().Select(v => (v.Name, v.Text)));
        Assert.Contains("registry: everything in the backup is as it is now.", app.Run("--restore", "3", "--yes").Output);
        Assert.Equal(2, app.Run("--restore", "9").Code);
    }

    [Fact]
    public void ExplainSaysWhatTheKeyIsAndWhatItsValuesMean()
    {
        using var app = new RegistryApp();
        var settings = new RegPath(Hive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
        StandIn.Run(Header + $"[{settings}]\r\n\"ProxyEnable\"=dword:00000001\r\n");

        var explain = app.Run("--explain", settings.ToString());
        Assert.True(explain.Code == 0, explain.Error);
        Assert.StartsWith("Proxy and Internet settings\n", explain.Output);
        Assert.Contains("Applies to:   You (", explain.Output);
        Assert.Contains("  ProxyEnable (REG_DWORD) = 0x00000001 (1)  -> Through the proxy server\n", explain.Output);
    }

    [Fact]
    public void TheRegistryCommandsAreRefusedWithoutAPastLicence()
    {
        using var app = new RegistryApp(licensedBefore: false);
        var key = StandIn.Key("CommandGate");
        string script = app.File("gate.reg", Header + $"[{key}]\r\n\"A\"=\"a\"\r\n");
        foreach (string[] command in new string[][]
        {
            ["--run", script, "--yes"], ["--check", script], ["--export", key.ToString(), "--out", script], ["--search", "a"],
            ["--backups"], ["--restore", "1", "--yes"], ["--explain", key.ToString()],
        })
        {
            var refused = app.Run(command);
            Assert.Equal(5, refused.Code);
            Assert.Contains("registry.exe --activate --email ADDRESS --license-key KEY --accept-license", refused.Error);
        }
        Assert.False(RegKey.Exists(key));
    }

    [Fact]
    public void LicenceCommandsAreRefusedByTheStandInWithTheirAdvice()
    {
        using var app = new RegistryApp();
        var status = app.Run("--license-status");
        Assert.Equal((0, "License:        not activated (no updates)\n"), (status.Code, status.Output));

        // The agreement is accepted first (here, or with --accept-license on the same line).
        Assert.Equal(2, app.Run("--activate", "--email", "ada@example.com", "--license-key", "REG-0000").Code);
        var accept = app.Run("--accept-license");
        Assert.Equal((0, "Welradex Registry License Agreement, last modified 17 October 2026: accepted.\n"), (accept.Code, accept.Output));
        var activate = app.Run("--activate", "--email", "ada@example.com", "--license-key", "REG-0000");
        Assert.Equal(1, activate.Code);
        Assert.Contains("registry: No license has that key and e-mail address.", activate.Error);
        Assert.Contains("registry: Check the e-mail address and the license key", activate.Error);

        var update = app.Run("--update", "--check");
        Assert.Equal(1, update.Code);
        Assert.Contains("this copy has no license to ask for updates with", update.Error);

        // Given back, the licence is forgotten here, the record of a past one too: the registry commands are refused again.
        var deactivate = app.Run("--deactivate", "--force");
        Assert.True(deactivate.Code == 0, deactivate.Error);
        Assert.False(File.Exists(Path.Combine(app.Folder, "license.validated")));
        Assert.Equal(5, app.Run("--backups").Code);
    }

    [Fact]
    public void OfflineCommandsSayTheFingerprintAgreementVersionAndHelp()
    {
        using var app = new RegistryApp();
        var fingerprint = app.Run("--fingerprint");
        Assert.Equal(0, fingerprint.Code);
        Assert.Matches("^[0-9a-f]{64}\n$", fingerprint.Output);
        Assert.Equal(fingerprint.Output, app.Run("--fingerprint").Output);

        var agreement = app.Run("--license-agreement");
        Assert.Equal(0, agreement.Code);
        Assert.StartsWith("WELRADEX REGISTRY LICENSE AGREEMENT", agreement.Output);
        Assert.Contains("Last modified 17 October 2026", agreement.Output);
        Assert.Equal(0, app.Run("--license-agreement", "--third-party").Code);

        var version = app.Run("--version");
        Assert.Equal((0, RegistryLicensing.Version + "\n"), (version.Code, version.Output));
        var help = app.Run("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("--restore BACKUP [--yes]", help.Output);
        Assert.Equal(2, app.Run("--no-such-command").Code);
    }
}
