using System.Text;
using Reg.Explaining;
using Reg.Scripts;

namespace Reg.Tests;

/// <summary>The rules the jobs rest on: scripts, paths, values and the commands written for them. No registry.</summary>
public class RuleTests
{
    private static readonly RegPath Key = new(Hive.CurrentUser, @"Software\Example");

    private static string Describe(Operation operation) => operation switch
    {
        SetValue s => $"{s.Line} set {s.Key.Short} {s.Value.ShownName} {RegValue.TypeName(s.Value.Type)} {Convert.ToHexString(s.Value.Data)}",
        _ => $"{operation.Line} {operation.Action} {operation.Key.Short} {operation.Target}".TrimEnd(),
    };

    [Fact]
    public void RegFilesOfVersion4And5AreReadWithTheirOwnStrings()
    {
        const string Body = """

            ; a comment
            [HKEY_CURRENT_USER\Software\Example]
            @="x"
            "Path"=hex(2):41,42,00
            "Long"=hex:01,02,\
              03
            "Count"=dword:0000001f
            "Gone"=-
            [-HKEY_CURRENT_USER\Software\Old]
            """;
        const string Version5 = "Windows Registry Editor Version 5.00\r\n";
        var five = ScriptParser.Parse(Version5 + Body);
        Assert.Empty(five.Problems);
        Assert.Equal([".reg"], five.Formats);
        Assert.Equal(
        [
            @"3 Create key HKCU\Software\Example",
            @"4 set HKCU\Software\Example (Default) REG_SZ 78000000",
            @"5 set HKCU\Software\Example Path REG_EXPAND_SZ 414200",
            @"6 set HKCU\Software\Example Long REG_BINARY 010203",
            @"8 set HKCU\Software\Example Count REG_DWORD 1F000000",
            @"9 Delete value HKCU\Software\Example Gone",
            @"10 Delete key HKCU\Software\Old",
        ], five.Operations.Select(Describe));
        Assert.Contains(new Token(Version5.Length + Body.IndexOf("; a comment"), 11, TokenKind.Comment), five.Tokens);

        // REGEDIT4 keeps its strings one byte a character: they are made UTF-16.
        var four = ScriptParser.Parse("REGEDIT4\r\n" + Body);
        Assert.Equal(@"5 set HKCU\Software\Example Path REG_EXPAND_SZ 410042000000", Describe(four.Operations[2]));
    }

    [Fact]
    public void BadRegFileLinesAreProblemsAndRunNothing()
    {
        var script = ScriptParser.Parse("""
            Windows Registry Editor Version 5.00
            "Early"="no key yet"
            [HKEY_NOWHERE\X]
            [HKEY_CURRENT_USER\Software\Example]
            "Big"=dword:123456789
            "Bytes"=hex:1,xyz
            "Open=1
            something else
            [-HKEY_CURRENT_USER\Software\Gone]
            "After"="deleted"
            """);
        Assert.True(script.HasErrors);
        Assert.Equal([1, 2, 4, 5, 6, 7, 9], script.Problems.Select(p => p.Line));
        Assert.Equal([@"3 Create key HKCU\Software\Example", @"8 Delete key HKCU\Software\Gone"], script.Operations.Select(Describe));
        Assert.Contains("before any key", script.Problems[0].Message);
        Assert.Contains("under a deleted key", script.Problems[^1].Message);
    }

    [Fact]
    public void RegCommandsAreReadAsTheyWouldRun()
    {
        var script = ScriptParser.Parse("""
            @echo off
            reg add "HKCU\Software\Example" /v Count /t REG_DWORD /d 0x10 /f
            reg add HKCU\Software\Example /ve /d "a \"quoted\" text" /f
            reg add HKCU\Software\Example /v List /t REG_MULTI_SZ /d "a\0b" /f
            reg add HKCU\Software\Example /v Big /t REG_QWORD /d 4294967296 /f
            reg add HKCU\Software\Example /v Raw /t REG_BINARY /d 01a0ff /f
            C:\Users\me>reg delete HKCU\Software\Example /v Count /f
            reg delete HKCU\Software\Example /va /f
            reg add HKLM\SOFTWARE\Example /reg:32 /f
            reg delete HKCU\Software\Example /f
            """);
        Assert.Equal(["reg.exe"], script.Formats);
        Assert.Equal(
        [
            @"1 set HKCU\Software\Example Count REG_DWORD 10000000",
            @"2 set HKCU\Software\Example (Default) REG_SZ " + Convert.ToHexString(RegValue.StringBytes("a \"quoted\" text")),
            @"3 set HKCU\Software\Example List REG_MULTI_SZ " + Convert.ToHexString(RegValue.Multi("", ["a", "b"]).Data),
            @"4 set HKCU\Software\Example Big REG_QWORD 0000000001000000",
            @"5 set HKCU\Software\Example Raw REG_BINARY 01A0FF",
            @"6 Delete value HKCU\Software\Example Count",
            @"7 Delete all values HKCU\Software\Example",
            @"8 Create key HKLM\SOFTWARE\WOW6432Node\Example",
            @"9 Delete key HKCU\Software\Example",
        ], script.Operations.Select(Describe));
        // The 32-bit view is said, as a note.
        Assert.True(Assert.Single(script.Problems).Warning);

        var bad = ScriptParser.Parse("""
            reg add HKCU\Software\Example /v N /t REG_FOO /d 1
            reg add HKCU\Software\Example /v N /t REG_DWORD /d lots
            reg add \\server\HKLM\Software\Example /f
            reg query HKCU\Software\Example
            reg import other.reg
            reg delete HKCU
            reg delete HKCR /reg:32 /f
            """);
        Assert.Equal([(0, false), (1, false), (2, false), (3, true), (4, false), (5, false), (6, true), (6, false)], bad.Problems.Select(p => (p.Line, p.Warning)));
        Assert.Empty(bad.Operations);
    }

    [Fact]
    public void PowerShellRegistryCommandsAreReadAsTheyWouldRun()
    {
        var script = ScriptParser.Parse("""
            New-Item -Path 'HKCU:\Software\Example' -Force | Out-Null
            New-ItemProperty -Path 'HKCU:\Software\Example' -Name 'Count' -PropertyType DWord -Value 5 -Force
            Set-ItemProperty -Path HKCU:\Software\Example -Name Text -Value 'it''s' -Type String
            $key = 'Registry::HKEY_LOCAL_MACHINE\SOFTWARE\Example'
            Set-ItemProperty -Path $key -Name Raw -Value ([byte[]](1,2)) -Type Binary
            Rename-ItemProperty -Path HKCU:\Software\Example -Name Count -NewName Total
            Remove-ItemProperty -Path HKCU:\Software\Example -Name Text
            Rename-Item -Path HKCU:\Software\Example -NewName Sample
            Remove-Item -Path HKCU:\Software\Sample -Recurse
            """);
        Assert.Empty(script.Problems);
        Assert.Equal(["PowerShell"], script.Formats);
        Assert.Equal(
        [
            @"0 Create key HKCU\Software\Example",
            @"1 set HKCU\Software\Example Count REG_DWORD 05000000",
            @"2 set HKCU\Software\Example Text REG_SZ " + Convert.ToHexString(RegValue.StringBytes("it's")),
            @"4 set HKLM\SOFTWARE\Example Raw REG_BINARY 0102",
            @"5 Rename value HKCU\Software\Example Count to Total",
            @"6 Delete value HKCU\Software\Example Text",
            @"7 Rename key HKCU\Software\Example to Sample",
            @"8 Delete key HKCU\Software\Sample",
        ], script.Operations.Select(Describe));

        var bad = ScriptParser.Parse("""
            New-ItemProperty -Path HKCU:\Software\Example -Value 1
            Remove-Item -Path HKCU:\Software\Ex*
            Set-ItemProperty -Path HKCU:\Software\Example -Name N -Value (Get-ItemPropertyValue -Path HKCU:\Software\Other -Name M)
            Get-ChildItem HKCU:\Software | Remove-Item
            Set-ItemProperty -Path HKCU:\Software\Example -Name N -Value 1 -Type Bogus
            Set-ItemProperty -Path HKCU:\Software\Example -Name N -Value [
            """);
        Assert.Equal([0, 1, 2, 3, 4], bad.Problems.Where(p => !p.Warning).Select(p => p.Line).Distinct());
        Assert.Empty(bad.Operations);
    }

    [Fact]
    public void PathsAreReadInEveryNotationAndWrittenInEach()
    {
        string[] same =
        [
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Example", @"HKLM\SOFTWARE\Example", @"hklm:\software\example\", "\"HKLM\\\\SOFTWARE\\Example\"",
            @"Registry::HKEY_LOCAL_MACHINE\SOFTWARE\Example", @"Microsoft.PowerShell.Core\Registry::HKLM\SOFTWARE\Example",
            @"Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Example", @"\REGISTRY\MACHINE\SOFTWARE\Example", "HKLM/SOFTWARE/Example",
        ];
        var path = RegPath.Parse(same[0]);
        Assert.All(same, text => Assert.Equal(path, RegPath.Parse(text)));
        Assert.Equal(path.GetHashCode(), RegPath.Parse(same[2]).GetHashCode());
        Assert.Equal((@"HKLM\SOFTWARE\Example", @"HKLM:\SOFTWARE\Example"), (path.Short, path.PowerShell));
        Assert.Equal(@"Registry::HKEY_CLASSES_ROOT\.txt", RegPath.Parse(@"HKCR\.txt").PowerShell);
        Assert.Equal(("Example", @"HKEY_LOCAL_MACHINE\SOFTWARE"), (path.Name, path.Parent!.ToString()));
        Assert.True(path.Child("Sub").IsAtOrUnder(path) && !RegPath.Parse(@"HKLM\SOFTWARE\Examples").IsAtOrUnder(path));
        Assert.Equal(["HKEY_LOCAL_MACHINE", @"HKEY_LOCAL_MACHINE\SOFTWARE", path.ToString()], path.SelfAndAncestors().Select(p => p.ToString()));
        Assert.True(RegPath.Parse("HKU").IsHive);
        Assert.True(RegPath.TryParseKernel(@"\REGISTRY\USER\S-1-5-18\Software", out var user) && user!.Short == @"HKU\S-1-5-18\Software");
        Assert.False(RegPath.TryParse(@"HKEY_NOWHERE\X", out _));
        Assert.False(RegPath.TryParse("  ", out _));
        Assert.Throws<FormatException>(() => RegPath.Parse(@"C:\Windows"));
    }

    [Fact]
    public void ValuesKeepTheirTextAndNumbersAndComeBackFromTheirRegLines()
    {
        RegValue[] values =
        [
            RegValue.String("", "a \"quoted\" \\ text"), RegValue.String("Path", "%TEMP%\\x", RegType.ExpandString),
            RegValue.Multi("List", ["one", "", "three"]), RegValue.DWord("Count", 0xfffffffe), RegValue.QWord("Big", ulong.MaxValue),
            new("Raw", RegType.Binary, Enumerable.Range(0, 60).Select(i => (byte)i).ToArray()), new("Nothing", RegType.None, []),
            new("Lines", RegType.String, RegValue.StringBytes("two\r\nlines")), new("Odd", (RegType)0x1234, [1, 2, 3]),
        ];
        Assert.Equal("a \"quoted\" \\ text", values[0].Text);
        Assert.Equal(["one", "", "three"], values[2].Strings);
        Assert.Equal((0xfffffffeu, "0xfffffffe (4294967294)"), (values[3].Number32!.Value, values[3].Display));
        Assert.Equal(ulong.MaxValue, values[4].Number64);
        Assert.Equal("two ⏎ lines", values[7].Display);
        Assert.Equal("00 01 02 ... (60 bytes)", RegValue.Hex(values[5].Data, 3));
        Assert.Equal("0x1234", RegValue.TypeName(values[8].Type));
        Assert.All(Enum.GetValues<RegType>(), t => Assert.True(RegValue.TryParseTypeName(RegValue.TypeName(t).ToLowerInvariant(), out var back) && back == t));
        Assert.False(RegValue.TryParseTypeName("0x1234", out _));

        // Each value's .reg line is read back as the same value.
        var lines = new StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n[HKEY_CURRENT_USER\\Software\\Example]\r\n");
        foreach (var value in values) lines.Append(RegFile.ValueLine(value)).Append("\r\n");
        var script = ScriptParser.Parse(lines.ToString());
        Assert.Empty(script.Problems);
        Assert.Equal(values, script.Operations.OfType<SetValue>().Select(s => s.Value), Same);
        Assert.Contains("\\\r\n  ", RegFile.ValueLine(values[5]));
    }

    private static readonly IEqualityComparer<RegValue> Same = EqualityComparer<RegValue>.Create((a, b) => a!.SameAs(b), v => v.Name.GetHashCode());

    [Fact]
    public void CommandsWrittenForAValueReadBackAsThatValue()
    {
        RegValue[] values =
        [
            RegValue.String("Text", "say \"hi\" C:\\dir\\"), RegValue.String("", "default"), RegValue.String("Path", "%TEMP%", RegType.ExpandString),
            RegValue.Multi("List", ["a", "b"]), RegValue.DWord("Count", 0x80000000), RegValue.QWord("Big", 1ul << 40),
            new("Raw", RegType.Binary, [0, 0xab]), new("Nothing", RegType.None, [1]),
        ];
        foreach (var value in values)
        {
            var reg = ScriptParser.Parse(CommandWriter.RegAdd(Key, value));
            Assert.Empty(reg.Problems);
            Assert.True(value.SameAs(Assert.IsType<SetValue>(Assert.Single(reg.Operations)).Value), CommandWriter.RegAdd(Key, value));
            if (value.Type == RegType.None) continue;
            var ps = ScriptParser.Parse(CommandWriter.PowerShell(Key, value));
            Assert.DoesNotContain(ps.Problems, p => !p.Warning);
            Assert.True(value.SameAs(Assert.IsType<SetValue>(Assert.Single(ps.Operations)).Value), CommandWriter.PowerShell(Key, value));
        }

        // What has no command form is written as a comment that runs nothing.
        var link = new RegValue("Link", RegType.Link, RegValue.StringBytes("x"));
        Assert.StartsWith("rem ", CommandWriter.RegAdd(Key, link));
        Assert.StartsWith("# ", CommandWriter.PowerShell(Key, link));
        Assert.Empty(ScriptParser.Parse(CommandWriter.RegAdd(Key, link)).Operations);
    }

    [Fact]
    public void CatalogLinesAreFoundByTheMostSpecificPattern()
    {
        Assert.Equal("Installed programs", Explainer.Known(RegPath.Parse(@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"))!.Title);
        Assert.Equal("An installed program", Explainer.Known(RegPath.Parse(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\App"))!.Title);
        Assert.Equal("The right-click menu of every file", Explainer.Known(RegPath.Parse(@"HKLM\SOFTWARE\Classes\*\shell"))!.Title);
        Assert.Equal("The right-click menu of a file type", Explainer.Known(RegPath.Parse(@"HKCR\txtfile\shell"))!.Title);
        Assert.Equal("What a menu command runs", Explainer.Known(RegPath.Parse(@"HKCR\Directory\Background\shell\cmd\command"))!.Title);
        Assert.Equal("A service or driver", Explainer.Known(RegPath.Parse(@"HKLM\SYSTEM\ControlSet001\Services\Spooler"))!.Title);
        Assert.Null(Explainer.Known(RegPath.Parse(@"HKCU\Software\Contoso")));

        var services = RegPath.Parse(@"HKLM\SYSTEM\CurrentControlSet\Services\x");
        Assert.Equal("Kernel driver, Can interact with the desktop", Explainer.Meaning(services, RegValue.DWord("Type", 0x101)));
        Assert.Equal("Disabled", Explainer.Meaning(services, RegValue.DWord("Start", 4)));
        var framework = RegPath.Parse(@"HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
        Assert.Equal(".NET Framework 4.8", Explainer.Meaning(framework, RegValue.DWord("Release", 528449)));
        Assert.Equal("Yes", Explainer.Meaning(RegPath.Parse(@"HKCU\Software\Contoso"), RegValue.DWord("EnableThing", 1)));
        Assert.Equal("Yes: msiexec removes it", Explainer.Meaning(RegPath.Parse(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\App"), RegValue.DWord("WindowsInstaller", 1)));
    }
}
