/*
 * IsPowerShellWord lets ParseLine send a line to ParsePowerShell. ParsePowerShell lexes from the
 * offset to the end of the statement, which can span several lines, parses it, and returns the
 * index of the line after the last one it used, so one statement can move the parse ahead by
 * several lines.
 */
using System;
using System.Linq;

namespace Reg.Scripts;

public sealed partial class ScriptParser {
    /// <summary>
    /// cd is both an alias and a batch word, so a cd line is ignored as cmd instead of being read
    /// as PowerShell.
    /// </summary>
    private static bool IsPowerShellWord(string word)
        => Cmdlets.Contains(word, StringComparer.OrdinalIgnoreCase)
           || Aliases.ContainsKey(word) && !BatchWords.Contains(word)
           || word.Equals("try", StringComparison.OrdinalIgnoreCase)
           || word.StartsWith('$');

    private int ParsePowerShell(int p) {
        _script.Formats.Add("PowerShell");
        _keyDeleted = false;
        var tokens = LexPowerShell(p, out int after);
        int i = 0;
        ParseStatements(tokens, ref i, inBlock: false);
        // after - 1 is the last character used, usually the line break, so this gives the line
        // after the statement.
        return LineOf(Math.Max(p, after - 1)) + 1;
    }
}
