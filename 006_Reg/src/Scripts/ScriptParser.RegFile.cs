/*
 * Holds the fixed word lists the parser consults and its two small records. ParseLine and
 * IsPowerShellWord use BatchWords, Cmdlets and Aliases to pick the language of a line; Command
 * uses Harmless to skip read-only cmdlets; RegistryCommand uses Positions and Parameters to give
 * each value a parameter.
 */
using System;
using System.Collections.Generic;

namespace Reg.Scripts;

public sealed partial class ScriptParser {
    /// <summary>
    /// cd is also an alias of Set-Location; being listed here keeps a cd line treated as cmd.
    /// </summary>
    private static readonly HashSet<string> BatchWords = new(StringComparer.OrdinalIgnoreCase)
        { "echo", "pause", "exit", "setlocal", "endlocal", "cls", "title", "goto", "chcp", "color", "timeout", "cd", "pushd", "popd" };

    private static readonly string[] Cmdlets = { "New-Item", "New-ItemProperty", "Set-ItemProperty", "Remove-ItemProperty", "Remove-Item", "Set-Item", "Rename-Item", "Rename-ItemProperty", "Test-Path", "Get-Item", "Get-ItemProperty", "Get-ItemPropertyValue", "Get-ChildItem", "Write-Host", "Write-Output", "Out-Null", "Push-Location", "Pop-Location", "Set-Location" };
    /// <summary>
    /// del, rm and rmdir all map to Remove-Item, and md and mkdir map to New-Item, so the
    /// cmd-looking words are read as the PowerShell cmdlets.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase) {
        ["ni"] = "New-Item", ["sp"] = "Set-ItemProperty", ["rp"] = "Remove-ItemProperty", ["ri"] = "Remove-Item", ["del"] = "Remove-Item", ["rm"] = "Remove-Item", ["rmdir"] = "Remove-Item", ["si"] = "Set-Item", ["rni"] = "Rename-Item", ["rnp"] = "Rename-ItemProperty",
        ["gi"] = "Get-Item", ["gp"] = "Get-ItemProperty", ["gci"] = "Get-ChildItem", ["dir"] = "Get-ChildItem", ["ls"] = "Get-ChildItem",
        ["md"] = "New-Item", ["mkdir"] = "New-Item", ["cd"] = "Set-Location", ["write"] = "Write-Output"
    };
    private static readonly HashSet<string> Harmless = new(StringComparer.OrdinalIgnoreCase) { "Test-Path", "Get-Item", "Get-ItemProperty", "Get-ItemPropertyValue", "Get-ChildItem", "Write-Host", "Write-Output", "Out-Null" };
    /// <summary>
    /// The order of each array is the order in which values given by position are assigned.
    /// </summary>
    private static readonly Dictionary<string, string[]> Positions = new(StringComparer.OrdinalIgnoreCase) {
        ["New-Item"] = new[] { "Path" },
        ["New-ItemProperty"] = new[] { "Path", "Name", "Value" },
        ["Set-ItemProperty"] = new[] { "Path", "Name", "Value" },
        ["Remove-ItemProperty"] = new[] { "Path", "Name" },
        ["Remove-Item"] = new[] { "Path" },
        ["Set-Item"] = new[] { "Path", "Value" },
        ["Rename-Item"] = new[] { "Path", "NewName" },
        ["Rename-ItemProperty"] = new[] { "Path", "Name", "NewName" }
    };
    /// <summary>
    /// Shortened parameter names are matched by prefix against this list, so adding a name can make
    /// a prefix ambiguous; -N already fits both Name and NewName.
    /// </summary>
    private static readonly string[] Parameters = ["Path", "LiteralPath", "Name", "Value", "PropertyType", "Type", "NewName", "ItemType", "ErrorAction", "Force", "Recurse", "WhatIf", "Confirm", "PassThru", "Verbose"];

    /// <summary>
    /// Colon is set when a parameter was written with a colon directly after it, as in
    /// -Force:$false.
    /// </summary>
    private sealed record PsToken(PsKind Kind, int Start, int Length, object? Value, bool Colon = false);
    /// <summary>
    /// Quoted is true if any part of the word was in quotes, which keeps it from being taken as a
    /// switch.
    /// </summary>
    private readonly record struct Arg(string Value, int Start, int Length, bool Quoted);
}
