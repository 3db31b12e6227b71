using System.Text;
using Reg.Backups;
using Reg.Changes;
using Reg.Explaining;
using Reg.Exporting;
using Reg.Native;
using Reg.Scripts;
using Reg.Searching;

namespace Reg.Tests;

/// <summary>The core's jobs on the registry: the stand-in over a temporary folder (<see cref="StandIn"/>).</summary>
public class RegistryTests
{
    private const string Header = "Windows Registry Editor Version 5.00\r\n\r\n";

    [Fact]
    public void AScriptIsBackedUpThenAppliedAndReadBack()
    {
        var key = StandIn.Key("Run");
        StandIn.Run(Header + $"[{key}]\r\n\"Kept\"=\"before\"\r\n\"Gone\"=dword:00000001\r\n");
        var store = new BackupStore(Directory.CreateTempSubdirectory("reg-data-").FullName);

        var result = StandIn.Run(Header + $"""
            [{key}\Sub]
            @="default"
            "Path"=hex(2):25,00,54,00,45,00,4d,00,50,00,25,00,00,00
            "List"=hex(7):61,00,00,00,62,00,00,00,00,00
            "Big"=qword:0000000100000002
            "Raw"=hex:00,ff
            "Nothing"=hex(0):

            [{key}]
            "Kept"="after"
            "Gone"=-
            """, store);

        // What was there before the change is in the store, read back from its file.
        var backup = store.Load(Assert.Single(store.List()).File);
        Assert.Equal(result.Backup!.File, backup.File);
        Assert.Contains(backup.Entries, e => e is KeyWasAbsent { Key: var absent } && absent.Equals(key.Child("Sub")));
        Assert.Equal("before", Assert.Single(backup.Entries.OfType<ValueWas>(), v => v.Name == "Kept").Value!.Text);
        Assert.Equal(1u, Assert.Single(backup.Entries.OfType<ValueWas>(), v => v.Name == "Gone").Value!.Number32);

        // Names keep their case and are found without it.
        using var opened = RegKey.Open(new RegPath(Hive.CurrentUser, key.Sub.ToUpperInvariant()))!;
        Assert.Equal(["Sub"], opened.SubKeyNames());
        Assert.Equal(["Kept"], opened.Values().Select(v => v.Name));
        Assert.Equal("after", opened.GetValue("KEPT")!.Text);
        Assert.Null(opened.GetValue("Gone"));
        using var sub = opened.OpenChild("sub")!;
        Assert.Equal(["", "Path", "List", "Big", "Raw", "Nothing"], sub.Values().Select(v => v.Name));
        Assert.Equal("default", sub.GetValue("")!.Text);
        Assert.Equal((RegType.ExpandString, "%TEMP%"), (sub.GetValue("Path")!.Type, sub.GetValue("Path")!.Text));
        Assert.Equal(["a", "b"], sub.GetValue("List")!.Strings);
        Assert.Equal(0x100000002ul, sub.GetValue("Big")!.Number64);
        Assert.Equal(new byte[] { 0, 0xff }, sub.GetValue("Raw")!.Data);
        Assert.Equal((RegType.None, 0), (sub.GetValue("Nothing")!.Type, sub.GetValue("Nothing")!.Data.Length));
        Assert.Equal((0, 6), (sub.Info().SubKeys, sub.Info().Values));
        Assert.InRange(sub.Info().LastWritten, DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddMinutes(1));
    }

    [Fact]
    public void AWriteToTheMachinesHiveIsRefusedWithoutRoot()
    {
        var key = StandIn.Key("Refused", Hive.LocalMachine);
        string script = Header + $"[{key}]\r\n\"Setting\"=dword:00000001\r\n";

        // Without root, the place is said to be refused before anything runs, and the run stops at it.
        string said = StandIn.RunWithoutRoot(script);
        Assert.Contains($"refused: {key.Parent!.Parent}\n", said);
        Assert.Contains("done: 0; Creating " + key + ": Windows denies access (the program does not run as administrator).", said);
        Assert.False(RegKey.Exists(key));

        // Root may.
        if (!Environment.IsPrivilegedProcess) return;
        StandIn.Run(script);
        using var made = RegKey.Open(key)!;
        Assert.Equal(1u, made.GetValue("Setting")!.Number32);
    }

    [Fact]
    public void AnExportedKeyIsReadBackAsTheSameKey()
    {
        var key = StandIn.Key("Export");
        StandIn.Run(Header + $"""
            [{key}]
            @="the \"default\" with \\ in it"
            "Name \"quoted\""="x"
            "Long"=hex:{string.Join(",", Enumerable.Range(0, 100).Select(i => i.ToString("x2")))}
            "Multi"=hex(7):61,00,00,00,00,00
            "Odd"=hex(5):01,02,03,04

            [{key}\Child\Grandchild]
            "Count"=dword:0000002a
            """);
        // A string without its terminator is written as it is, through NtSetValueKey.
        using (var open = RegKey.Open(key, write: true)!)
            open.SetValue(new RegValue("Unterminated", RegType.String, Encoding.Unicode.GetBytes("abc")));
        var before = Snapshots.Take(key);

        using var writer = new StringWriter();
        RegFile.WriteHeader(writer);
        RegFile.WriteTree(writer, key, deleteFirst: true);
        var script = ScriptParser.Parse(writer.ToString());
        Assert.Empty(script.Problems);
        Assert.Equal(new DeleteKey(2, key), script.Operations[0]);

        // Run, the export takes the key back to what it was once it was changed.
        StandIn.Run(Header + $"[{key}]\r\n\"Added\"=\"y\"\r\n[-{key}\\Child]\r\n");
        Assert.True(new ChangeRunner(new BackupStore(Directory.CreateTempSubdirectory("reg-data-").FullName)).Run(script.Operations, "export").Succeeded);
        AssertSame(before, Snapshots.Take(key));
        using var again = RegKey.Open(key)!;
        Assert.Equal(6, again.GetValue("Unterminated")!.Data.Length);

        // A script's renames that change only the letter case, as the .reg file the Script page exports.
        StandIn.Run(Exporter.ToRegFile([new RenameValue(-1, key, "Odd", "ODD"), new RenameKey(-1, key.Child("Child"), "CHILD")]));
        Assert.Contains("ODD", again.Values().Select(value => value.Name));
        Assert.True(RegKey.Exists(key.Child("CHILD").Child("Grandchild")));
    }

    private static void AssertSame(KeySnapshot expected, KeySnapshot actual)
    {
        Assert.Equal(expected.Key.ToString(), actual.Key.ToString());
        Assert.Equal(expected.Values.Select(v => (v.Name, v.Type, Convert.ToHexString(v.Data))), actual.Values.Select(v => (v.Name, v.Type, Convert.ToHexString(v.Data))));
        Assert.Equal(expected.SubKeys.Count, actual.SubKeys.Count);
        foreach (var (e, a) in expected.SubKeys.Zip(actual.SubKeys)) AssertSame(e, a);
    }

    [Fact]
    public void SearchFindsKeyNamesValueNamesAndData()
    {
        var key = StandIn.Key("Search");
        StandIn.Run(Header + $"""
            [{key}\A Needle Key]
            [{key}\Other]
            "NeedleName"="x"
            "Text"="a needle in data"
            "Number"=dword:000000ff
            "Bytes"=hex:de,ad,be,ef
            """);
        List<string> Find(SearchQuery query)
        {
            var search = new RegistrySearch(query);
            search.RunAsync().Wait();
            return search.Hits.Select(h => $"{h.Kind} {h.Key.Name} {h.ValueName}").Order().ToList();
        }

        Assert.Equal(["Data Other Text", "Key A Needle Key ", "ValueName Other NeedleName"], Find(new SearchQuery { Text = "needle", Under = [key] }));
        Assert.Equal(["ValueName Other NeedleName"], Find(new SearchQuery { Text = "Needle", MatchCase = true, KeyNames = false, Under = [key] }));
        Assert.Equal(["Key A Needle Key "], Find(new SearchQuery { Text = "a needle key", Whole = true, Under = [key] }));
        Assert.Equal(["Data Other Number"], Find(new SearchQuery { Text = "255", Under = [key] }));
        Assert.Equal(["Data Other Bytes"], Find(new SearchQuery { Text = "AD BE", Under = [key] }));
        Assert.Empty(Find(new SearchQuery { Text = "dbe", Under = [key] }));
        Assert.Equal(["Data Other Text"], Find(new SearchQuery { Text = "^a n[e]+dle", Regex = true, KeyNames = false, Under = [key] }));
    }

    [Fact]
    public void ABackupIsComparedWithTheRegistryAndPutBack()
    {
        var key = StandIn.Key("Restore");
        StandIn.Run(Header + $"[{key}]\r\n\"A\"=\"one\"\r\n\"B\"=dword:00000001\r\n[{key}\\Kept]\r\n\"C\"=\"c\"\r\n");
        var store = new BackupStore(Directory.CreateTempSubdirectory("reg-data-").FullName);
        var result = StandIn.Run(Header + $"[{key}]\r\n\"A\"=\"two\"\r\n\"B\"=-\r\n[-{key}\\Kept]\r\n[{key}\\New]\r\n", store);

        var rows = Comparison.Compare(store.Load(result.Backup!.File!));
        string State(string name) => rows.SelectMany(r => r.Children.Prepend(r)).Single(r => r.Name == name).StateText;
        Assert.Equal("Different now", State("A"));
        Assert.Equal("Not there now: restoring puts it back", State("B"));
        Assert.Equal("Not there now: restoring puts it back", State("Kept"));
        Assert.Equal("Did not exist before: restoring deletes it", State("New"));

        Assert.True(new ChangeRunner(store).Run(Comparison.Restore(rows), "restore").Succeeded);
        using var restored = RegKey.Open(key)!;
        Assert.Equal("one", restored.GetValue("A")!.Text);
        Assert.Equal(1u, restored.GetValue("B")!.Number32);
        Assert.Equal(["Kept"], restored.SubKeyNames());
        Assert.Equal("c", restored.OpenChild("Kept")!.GetValue("C")!.Text);
        Assert.All(Comparison.Compare(store.Load(result.Backup!.File!)).SelectMany(r => r.Children.Prepend(r)),
            r => Assert.Contains(r.State, new[] { Difference.Same }));
    }

    [Fact]
    public void TheExplainerSaysWhatAKnownKeyAndItsValuesAre()
    {
        var advanced = new RegPath(Hive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced");
        StandIn.Run(Header + $"[{advanced}]\r\n\"Hidden\"=dword:00000002\r\n\"NoSuchOption\"=dword:00000001\r\n[{advanced}\\Inner]\r\n");

        var explained = Explainer.ExplainKey(advanced);
        Assert.Equal("File Explorer and taskbar options", explained.Title);
        Assert.Contains(("Holds", "1 key, 2 values"), explained.Facts);
        Assert.Contains(("Hidden", "Whether hidden files are shown."), explained.KnownValues);
        Assert.Equal("Not shown", Explainer.Meaning(advanced, RegValue.DWord("Hidden", 2)));
        Assert.Null(Explainer.Meaning(advanced, RegValue.DWord("NoSuchOption", 1)));

        // A key with no line of its own is told by the nearest one above it; a missing one says so.
        var inner = Explainer.ExplainKey(advanced.Child("Inner"));
        Assert.Equal(("Inner", "File Explorer and taskbar options"), (inner.Title, inner.Inside));
        Assert.Contains(("State", "Not there"), Explainer.ExplainKey(advanced.Child("Missing")).Facts);
    }
}
