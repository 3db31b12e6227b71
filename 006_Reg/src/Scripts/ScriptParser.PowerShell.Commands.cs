/*
 * Reads one PowerShell registry command from its tokens and turns it into registry operations.
 * Command consumes tokens up to the end of the statement and collects values given by name and by
 * position through Expression, Single and Cast. These evaluate literals, known variables, arrays
 * and casts into plain objects such as strings, long or ulong numbers, bools, byte arrays and
 * object arrays. RegistryCommand then resolves shortened parameter names, fills positional slots
 * from Positions, parses each path and adds CreateKey, SetValue, DeleteValue, DeleteKey, RenameKey
 * or RenameValue operations, with ValueOf choosing and checking a value's registry type. The ok
 * flag threaded through the value readers drops the whole command when any value could not be
 * read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Reg.Scripts;

public sealed partial class ScriptParser {
    /// <summary>
    /// A registry command: a command from the list the parameters are known for, with
    /// its values taken from the parameters named and from the ones given by position.
    /// A variable's value is followed where it is known; what another command puts into
    /// a value is not known.
    /// </summary>
    private void Command(List<PsToken> tokens, ref int i) {
        var command = tokens[i];
        string written = (string)command.Value!;
        // An alias maps to its full name; otherwise the written name is matched against Cmdlets
        // without regard to case and replaced by the spelling there. null means an unknown
        // command, which is only reported after its arguments have been read.
        string? name = Aliases.TryGetValue(written, out var full) ? full
            : Array.Find(Cmdlets, c => c.Equals(written, StringComparison.OrdinalIgnoreCase));
        Add(command.Start, command.Length, TokenKind.Command);
        i++;

        // Keyed without regard to case, so -path and -Path are one entry; a parameter given twice
        // keeps its last value.
        var named = new Dictionary<string, (object? Value, PsToken At)>(StringComparer.OrdinalIgnoreCase);
        var positional = new List<(object? Value, PsToken At)>();
        bool known = true;
        while (i < tokens.Count && tokens[i].Kind is not (PsKind.RBrace or PsKind.Semicolon or PsKind.NewLine or PsKind.Pipe)) {
            var word = tokens[i];
            // The lexer captures a redirection and its target as one token, so stepping over that
            // one token drops both.
            if (word.Kind == PsKind.Redirect) { i++; continue; }
            if (word.Kind == PsKind.Parameter) {
                string parameter = (string)word.Value!;
                i++;
                // -Force alone reads as true; -Force:$false has Colon set, so it falls through and
                // reads the value after the colon like any other parameter.
                if (IsSwitch(parameter) && !word.Colon) { named[parameter] = (true, word); continue; }
                // This keeps a parameter from taking the next statement as its value; marking the
                // command unknown makes sure no operation is added.
                if (i >= tokens.Count || tokens[i].Kind is PsKind.RBrace or PsKind.Semicolon or PsKind.NewLine or PsKind.Pipe) {
                    Error(word.Start, word.Length, $"-{parameter} needs a value after it."); known = false; break;
                }
                var at = tokens[i];
                // Expression moves i past the whole value, including any comma-joined items, and
                // sets ok false if any part could not be read.
                object? value = Expression(tokens, ref i, out bool ok);
                known &= ok;
                named[parameter] = (value, at);
                continue;
            }
            // A value with no parameter name before it is positional, kept in written order for
            // RegistryCommand to place.
            var start = tokens[i];
            object? got = Expression(tokens, ref i, out bool good);
            known &= good;
            positional.Add((got, start));
        }

        // a pipeline: only | Out-Null and | Out-Default are taken
        if (i < tokens.Count && tokens[i].Kind == PsKind.Pipe) {
            // The lexer carries a statement on past a newline after a pipe, so those newline
            // tokens are skipped before the target is read.
            i++;
            while (i < tokens.Count && tokens[i].Kind == PsKind.NewLine) i++;
            if (i < tokens.Count && tokens[i].Kind == PsKind.Word && tokens[i].Value is string pipedInto
                && (pipedInto.Equals("Out-Null", StringComparison.OrdinalIgnoreCase) || pipedInto.Equals("Out-Default", StringComparison.OrdinalIgnoreCase))) {
                Add(tokens[i].Start, tokens[i].Length, TokenKind.Ignored);
                i++;
            } else if (i < tokens.Count) {
                // Any other pipeline target drops the whole command, and the rest of the statement
                // is skipped so parsing resumes after it.
                Error(tokens[i].Start, tokens[i].Length, "A pipeline into another command needs PowerShell itself to run: only \"| Out-Null\" is taken here.");
                SkipToEnd(tokens, ref i, tokens[i]);
                return;
            }
        }

        // This is checked only after the arguments are read, so i already stands at the end of the
        // statement for the caller.
        if (name == null) {
            Error(command.Start, command.Length,
                $"\"{written}\" is not one of PowerShell's registry commands that are run here: "
                + string.Join(", ", "New-Item", "New-ItemProperty", "Set-ItemProperty", "Remove-ItemProperty", "Remove-Item", "Rename-Item", "Rename-ItemProperty", "Set-Item") + ".");
            return;
        }
        // A command with a value that could not be read adds nothing; commands listed in Harmless
        // and the location commands are passed over.
        if (!known || Harmless.Contains(name) || name is "Push-Location" or "Pop-Location" or "Set-Location") {
            if (name is "Push-Location" or "Set-Location")
                Error(command.Start, command.Length, $"{name} changes nothing here: paths are taken as they are written, so write them in full (HKCU:\\...).", warning: true);
            return;
        }

        RegistryCommand(name, command, named, positional);
    }

    /// <summary>True for a switch: it is not followed by a value.</summary>
    private static bool IsSwitch(string parameter) => parameter.ToLowerInvariant() switch {
        "force" or "debug" or "recurse" or "confirm" or "verbose" or "whatif" or "passthru" or "usetransaction" => true,
        _ => false
    };

    /// <summary>A value: a string, a number or a variable, a ( ) grouping, an array joined by commas, and a type cast before any of them: [UInt32]256, [byte[]]@(0x01).</summary>
    private object? Expression(List<PsToken> tokens, ref int i, out bool ok) {
        // For example, -Name a, b gives object[] { "a", "b" }, while -Name a gives "a" itself
        // rather than an array of one.
        ok = true;
        var items = new List<object?> { Single(tokens, ref i, ref ok) };
        bool commas = false;
        while (i < tokens.Count && tokens[i].Kind == PsKind.Comma) {
            commas = true;
            i++;
            while (i < tokens.Count && tokens[i].Kind == PsKind.NewLine) i++;
            if (i >= tokens.Count) break;
            items.Add(Single(tokens, ref i, ref ok));
        }
        // A newline after a comma continues the list, and a trailing comma at the end of the
        // tokens just ends it.
        return commas ? items.ToArray() : items[0];
    }

    /// <summary>One value or type cast, without the commas an array value joins with.</summary>
    private object? Single(List<PsToken> tokens, ref int i, ref bool ok) {
        // Running out of tokens marks the value as unread.
        if (i >= tokens.Count) { ok = false; return null; }
        var first = tokens[i];
        switch (first.Kind) {
            case PsKind.String: i++; return first.Value;
            case PsKind.Number:
                i++;
                // A number that fits in a long becomes a long, so the readers below can match on
                // long; a larger one stays a ulong and, with no type given, becomes a QWORD. The
                // lexer already hands over negative numbers as long.
                return first.Value is ulong n && n <= long.MaxValue ? (long)n : first.Value;
            case PsKind.Word:
                // a bare word is taken as the text it is
                i++;
                return first.Value;
            case PsKind.Variable:
                i++;
                return Variable((string)first.Value!, first.Start, first.Length);
            case PsKind.TypeName: {
                i++;
                // The cast applies only to the single value right after it, so [byte[]]1,2 gives
                // an array of a one-byte array and the number 2.
                object? value = Single(tokens, ref i, ref ok);
                return Cast((string)first.Value!, value, first, ref ok);
            }
            case PsKind.LParen or PsKind.AtParen: {
                i++;
                var items = new List<object?>();
                // @( ) is always an array; ( ) becomes one only when a comma is met or it holds
                // some count other than one item.
                bool isArray = first.Kind == PsKind.AtParen;
                while (i < tokens.Count && tokens[i].Kind != PsKind.RParen) {
                    // Semicolons and newlines separate items just as commas do, but only a comma
                    // forces an array.
                    if (tokens[i].Kind is PsKind.Comma or PsKind.Semicolon or PsKind.NewLine) { isArray |= tokens[i].Kind == PsKind.Comma; i++; continue; }
                    // A word naming a known command or alias inside brackets would have to be run
                    // to give a value, so the brackets are skipped and the command dropped.
                    if (tokens[i].Kind == PsKind.Word && tokens[i].Value is string called && (Array.Exists(Cmdlets, c => c.Equals(called, StringComparison.OrdinalIgnoreCase)) || Aliases.ContainsKey(called))) {
                        Error(tokens[i].Start, tokens[i].Length, "The output of a command is not used as a value here: that needs PowerShell itself.");
                        ok = false;
                        SkipBalanced(tokens, ref i, PsKind.LParen, PsKind.RParen);
                        return null;
                    }
                    object? item = Single(tokens, ref i, ref ok);
                    // An array read inside plain ( ) is spread into this one, so ((1,2)) gives 1,
                    // 2 rather than a nested array.
                    if (item is object[] spread && !isArray) { items.AddRange(spread); isArray = true; } else items.Add(item);
                }
                // Steps past the ) when there is one; a missing ) simply ends at the last token of
                // the statement.
                if (i < tokens.Count) i++;
                // For example, (5) gives 5 and () gives an empty array.
                return isArray || items.Count != 1 ? items.ToArray() : items[0];
            }
            default:
                Error(first.Start, first.Length, "Not understood as a value.");
                // The token is stepped over so the calling loops keep moving.
                ok = false; i++; return null;
        }
    }

    /// <summary>A type cast: [UInt32]256, [byte[]]@(0x01, 0x02), [int]'48879'.</summary>
    private object? Cast(string type, object? value, PsToken at, ref bool ok) {
        // Dropping "system." lets System.UInt32 and UInt32 match alike.
        string lower = type.ToLowerInvariant().Replace("system.", "");
        try {
            switch (lower) {
                case "byte[]":
                    // An array is cast element by element, a string becomes its ASCII bytes, and
                    // any other value becomes one byte; Convert.ToByte throws OverflowException
                    // for 256 or -1, which is caught below.
                    return value is object[] listed ? listed.Select(item => Convert.ToByte(item, CultureInfo.InvariantCulture)).ToArray()
                        : value is string text ? Encoding.ASCII.GetBytes(text)
                        : new[] { Convert.ToByte(value, CultureInfo.InvariantCulture) };
                case "string[]":
                    return value is object[] items ? items.Select(s => Convert.ToString(s, CultureInfo.InvariantCulture)).ToArray<object?>()
                        : new object?[] { Convert.ToString(value, CultureInfo.InvariantCulture) };
                case "uint32" or "uint64" or "int" or "int32" or "int64" or "ulong" or "uint" or "long":
                    // a number written between quotes is read as the number it is,
                    // decimal or 0x hexadecimal: '0x40' becomes 64; any other text
                    // is not a number
                    if (value is string numeric) {
                        if (!ParseNumber(numeric, out ulong number, out bool negative)) throw new FormatException();
                        // A negative number is rebuilt from its digits without the sign, so '-5'
                        // gives the long -5.
                        return negative ? -(long)ParseMagnitude(numeric) : (long)number;
                    }
                    // A value that is not a string is returned as it is, so [UInt32]256 stays the
                    // long 256; the registry type is chosen later by ValueOf, not by this cast.
                    return value;
                case "string":
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                default:
                    return value;    // any other type leaves the value as it is
            }
        } catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException) {
            // Conversion failures become this one error, and ok set to false drops the command.
            Error(at.Start, at.Length, $"The value is not a {type}.");
            ok = false;
            return null;
        }
    }

    /// <summary>One registry command, its values given by name and by position.</summary>
    private void RegistryCommand(string name, PsToken nameToken, Dictionary<string, (object? Value, PsToken At)> named, List<(object? Value, PsToken At)> positional) {
        var given = new Dictionary<string, (object? Value, PsToken At)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (written, value) in named) {
            // a shortened parameter name is still a name, where it is the start of one parameter only
            var candidates = Array.FindAll(Parameters, p => p.StartsWith(written, StringComparison.OrdinalIgnoreCase));
            string? parameter = Array.Find(Parameters, p => p.Equals(written, StringComparison.OrdinalIgnoreCase))
                ?? (candidates.Length == 1 ? candidates[0] : written.ToLowerInvariant() switch { "pspath" or "lp" => "LiteralPath", "pt" => "PropertyType", _ => null });
            // An unresolved name drops the whole command.
            if (parameter == null) { Error(value.At.Start, value.At.Length, $"-{written} is not a parameter of {name} that is understood here."); return; }
            // LiteralPath shares the Path slot and Type shares PropertyType, so the rest of the
            // method looks up Path and PropertyType only.
            given[parameter switch { "LiteralPath" => "Path", "Type" => "PropertyType", var p => p }] = value;
        }
        // Positions gives, for each command, the parameter names that positional values fill in
        // order.
        string[] order = Positions[name];
        int next = 0;
        // Slots already given by name are skipped; with an order of Path then Name, New-Item -Path
        // HKCU:\X Child puts Child into Name.
        foreach (var (value, at) in positional) {
            while (next < order.Length && given.ContainsKey(order[next])) next++;
            // More positional values than free slots drops the command.
            if (next >= order.Length) { Error(at.Start, at.Length, $"{name} takes no more values by position here."); return; }
            given[order[next++]] = (value, at);
        }

        // text reads a parameter as one string, "" when absent; list reads it as strings, one per
        // array item, and as empty when absent.
        string text(string p) => given.TryGetValue(p, out var value) ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) ?? "" : "";
        IEnumerable<string> list(string p) => given.TryGetValue(p, out var value) ? value.Value switch {
            object[] items => items.Select(o => Convert.ToString(o, CultureInfo.InvariantCulture) ?? ""),
            var only => new[] { Convert.ToString(only, CultureInfo.InvariantCulture) ?? "" }
        } : [];

        // Every command needs -Path, by name or by position.
        if (!given.TryGetValue("Path", out var path)) { Error(nameToken.Start, nameToken.Length, $"{name} needs -Path: the key, as HKCU:\\Software\\Example."); return; }
        int line = LineOf(nameToken.Start);

        var keys = new List<RegPath>();
        // -Path may be an array, and each key it names gets the same operation below.
        foreach (object? written in path.Value as object[] is { } several ? several : new[] { path.Value }) {
            string keyText = Convert.ToString(written, CultureInfo.InvariantCulture) ?? "";
            // a path with wildcards names keys that are only known when the registry is read
            if (keyText.Contains('*') || keyText.Contains('?')) {
                Error(path.At.Start, path.At.Length, $"A path with wildcards needs PowerShell itself to know what it means: write each key in full.");
                return;
            }
            if (!RegPath.TryParse(keyText, out var key)) { Error(path.At.Start, path.At.Length, $"\"{Shorten(keyText)}\" is not a key of the registry: HKCU:\\..., HKLM:\\..., or Registry::HKEY_..."); return; }
            Retag(path.At, TokenKind.Key);
            keys.Add(key);
        }
        // For New-Item, -Name is the name of a child key; for every other command it is a value's
        // name.
        if (given.TryGetValue("Name", out var valueName)) Retag(valueName.At, name == "New-Item" ? TokenKind.Key : TokenKind.ValueName);

        foreach (var key in keys) switch (name) {
            case "New-Item": {
                // For example, New-Item -Path HKCU:\Software -Name Example creates
                // HKCU\Software\Example.
                var item = given.ContainsKey("Name") ? key.Child(text("Name")) : key;
                _script.Operations.Add(new CreateKey(line, item));
                // -Value on New-Item sets the new key's default value as a REG_SZ.
                if (given.TryGetValue("Value", out var defaultValue)) _script.Operations.Add(new SetValue(line, item, RegValue.String("", Convert.ToString(defaultValue.Value, CultureInfo.InvariantCulture) ?? "", RegType.String)));
                break;
            }
            case "New-ItemProperty" or "Set-ItemProperty": {
                // The checks inside this loop do not depend on the key, so a problem is found on
                // the first key, before any operation for it is added.
                if (!given.ContainsKey("Name")) { Error(nameToken.Start, nameToken.Length, $"{name} needs -Name: the value's name."); return; }
                string? kind = given.TryGetValue("PropertyType", out var t) ? Convert.ToString(t.Value, CultureInfo.InvariantCulture) : null;
                if (given.TryGetValue("PropertyType", out var type)) Retag(type.At, TokenKind.TypeTag);
                object? value = given.TryGetValue("Value", out var v) ? v.Value : null;
                // A problem with the value is reported on the value word, or on the command name
                // when -Value is absent.
                var at = given.TryGetValue("Value", out var valueAt) ? valueAt.At : nameToken;
                // newItem is true only for New-ItemProperty, which decides whether ValueOf warns
                // about a type left out.
                var regValue = ValueOf(text("Name"), value, kind, name == "New-ItemProperty", at);
                if (regValue == null) return;
                _script.Operations.Add(new SetValue(line, key, regValue));
                break;
            }
            case "Remove-ItemProperty": {
                if (!given.ContainsKey("Name")) { Error(nameToken.Start, nameToken.Length, "Remove-ItemProperty needs -Name: the value's name."); return; }
                // "(default)" names the default value, which is stored under the empty name; each
                // name in a list gives its own DeleteValue.
                foreach (string value in list("Name")) _script.Operations.Add(new DeleteValue(line, key, value == "(default)" ? "" : value));
                break;
            }
            case "Remove-Item":
                // A bare hive path such as HKCU:\ is refused.
                if (key.IsHive) { Error(path.At.Start, path.At.Length, "A hive cannot be deleted."); return; }
                _script.Operations.Add(new DeleteKey(line, key));
                break;
            // A missing -Value writes an empty string.
            case "Set-Item":
                // the key's default value: an empty Name
                _script.Operations.Add(new SetValue(line, key, RegValue.String("", text("Value"), RegType.String)));
                break;
            case "Rename-Item": {
                // -NewName is the key's new name, without a path
                string replacement = text("NewName");
                // A backslash would move the key rather than rename it, so the name must be a
                // single non-empty part.
                if (replacement.Length == 0 || replacement.Contains('\\')) {
                    Error(nameToken.Start, nameToken.Length, "Rename-Item needs -NewName: the key's new name, without a path.");
                    return;
                }
                _script.Operations.Add(new RenameKey(line, key, replacement));
                break;
            }
            case "Rename-ItemProperty":
                // Both names are required; an empty -NewName counts as missing.
                if (!given.ContainsKey("Name") || text("NewName").Length == 0) { Error(nameToken.Start, nameToken.Length, "Rename-ItemProperty needs -Name and -NewName."); return; }
                _script.Operations.Add(new RenameValue(line, key, text("Name"), text("NewName")));
                break;
        }
    }

    /// <summary>The token given emphasis as a registry element kind, where it is one of the strings a command is given by name.</summary>
    private void Retag(PsToken at, TokenKind kind) {
        // Only literal strings and bare words are marked; a variable or number keeps its own
        // highlighting.
        if (at.Kind is PsKind.String or PsKind.Word) _script.Tokens.Add(new Token(at.Start, at.Length, kind));
    }

    /// <summary>A value of the type given, or its type taken from its value when no type is given.</summary>
    private RegValue? ValueOf(string name, object? value, string? kind, bool newItem, PsToken at) {
        // Type names are matched without regard to case; a missing -PropertyType leaves type null
        // so that it is taken from the value.
        var type = kind?.ToLowerInvariant() switch {
            "string" => RegType.String, "expandstring" => RegType.ExpandString,
            "binary" => RegType.Binary, "dword" => RegType.DWord,
            "multistring" => RegType.MultiString, "qword" => RegType.QWord,
            "none" or "unknown" => RegType.None,
            _ => (RegType?)null
        };
        // A type name that was given but is not known ends the command, rather than being
        // inferred.
        if (kind != null && type == null) { Error(at.Start, at.Length, $"\"{kind}\" is not a type: String, ExpandString, Binary, DWord, MultiString, QWord."); return null; }
        // For example, 1 and -1 give a DWORD, 5000000000 a QWORD, 'a','b' a MultiString, $true a
        // DWORD, and 1,2 no type at all.
        type ??= value switch {
            null or string => RegType.String,
            byte[] => RegType.Binary,
            object[] items when items.All(item => item is string) => RegType.MultiString,
            object[] => null,
            long n when n is >= int.MinValue and <= uint.MaxValue => RegType.DWord,
            long or ulong => RegType.QWord,
            bool => RegType.DWord,
            _ => RegType.String
        };
        // Only an array of numbers reaches this error; the message names the two ways to write
        // one.
        if (type == null) { Error(at.Start, at.Length, "An array of numbers is written as REG_BINARY with -PropertyType Binary or a [byte[]] cast, and as REG_MULTI_SZ with -PropertyType MultiString."); return null; }
        // New-ItemProperty takes a string or a number as what it is, without -PropertyType,
        // and makes a REG_SZ or a DWord of it; Set-ItemProperty keeps the type of a value
        // that exists, which is not known here.
        if (!newItem && kind == null && value is string or long)
            Error(at.Start, at.Length, $"Without -Type, a value that exists keeps its type in PowerShell; here it is written as {RegValue.TypeName(type.Value)}.", warning: true);

        // The value is written as what it is: a string is text and a number is a number.
        string Text(object? o) => (o switch { null => "", bool b => b ? "True" : "False", _ => Convert.ToString(o, CultureInfo.InvariantCulture) }) ?? "";
        // Every conversion failure below becomes the one error in the catch.
        try {
            switch (type) {
                case RegType.String or RegType.ExpandString:
                    return RegValue.String(name, Text(value), type.Value);
                case RegType.MultiString: {
                    // An array gives one string per item, a single value gives one, and no value
                    // gives an empty list.
                    IEnumerable<string> items = value is object[] list ? list.Select(Text) : value != null ? new[] { Text(value) } : Array.Empty<string>();
                    return RegValue.Multi(name, items);
                }
                case RegType.DWord or RegType.QWord:
                    // A ulong is cast to long and back to ulong below, which keeps its bits, so a
                    // QWORD above long.MaxValue survives unchanged.
                    long number = value switch {
                        null => 0,
                        bool b => b ? 1 : 0,
                        long n => n,
                        ulong u => (long)u,
                        // PowerShell reads 0x... and a minus sign as what they are
                        string text when ParseNumber(text, out ulong magnitude, out bool negative) => negative ? -(long)ParseMagnitude(text) : (long)magnitude,
                        _ => throw new FormatException()
                    };
                    if (type == RegType.DWord)
                        // a DWORD takes -2147483648 to 0xffffffff; a larger number is an error, not wrapped
                        return number is < int.MinValue or > uint.MaxValue ? throw new OverflowException() : RegValue.DWord(name, (uint)number);
                    return RegValue.QWord(name, (ulong)number);
                default:
                    // Binary and None take bytes: 0x01,0xff gives two bytes, 256 alone or in a
                    // list overflows, and the text "01,ff" is read as hexadecimal digits.
                    return new RegValue(name, type.Value, value switch {
                        null => [],
                        byte[] bytes => bytes,
                        object[] items => items.Select(item => Convert.ToByte(item, CultureInfo.InvariantCulture)).ToArray(),
                        long one => [checked((byte)one)],
                        string text => text.Replace(",", "").Replace(" ", "") is var digits && digits.Length % 2 == 0 && digits.All(char.IsAsciiHexDigit) ? Convert.FromHexString(digits) : throw new FormatException(),
                        _ => throw new FormatException()
                    });
            }
        } catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException) {
            // The message names the chosen type, e.g. "cannot be written as REG_DWORD" for
            // 5000000000 given with -PropertyType DWord.
            Error(at.Start, at.Length, $"The value cannot be written as {RegValue.TypeName(type.Value)}.");
            return null;
        }
    }
}
