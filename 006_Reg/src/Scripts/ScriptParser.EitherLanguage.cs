/*
 * Turns reg add and reg delete command lines into registry operations, and marks words with token
 * kinds for display. ParseRegLine splits the text into commands, drops a leading call or @, checks
 * the tool word and dispatches on the action word. RegAdd and RegDelete each take the key through
 * RegKeyArgument, read their switches through Switch and map the key through View for /reg:32.
 * Only then do they append a CreateKey, SetValue, DeleteKey, DeleteValue or DeleteAllValues to
 * _script.Operations, so a non-warning problem in a command's key, switches or data returns before
 * anything is added. DataOf converts /d text into a RegValue of the type /t names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Reg.Scripts;

public sealed partial class ScriptParser {
    /// <summary>
    /// A reg add or reg delete command, taken apart into its key, its value name, its
    /// data and its type; other reg commands are left out and reported.
    /// </summary>
    private void ParseRegLine(int p, int end) {
        _script.Formats.Add("reg.exe");
        _keyDeleted = false;
        // SplitCommandLine yields one argument list per command in p..end, and each is handled on
        // its own: every problem ends with continue, so one bad command only skips itself.
        foreach (var line in SplitCommandLine(p, end)) {
            var args = line;
            // a leading call is what cmd runs another batch file with (call reg add ...); a @ suppresses the echo of the line it starts
            while (args.Count > 0 && (args[0].Value.Equals("call", StringComparison.OrdinalIgnoreCase) || args[0].Value == "@")) {
                Add(args[0].Start, args[0].Length, TokenKind.Ignored);
                args = args.Slice(1, args.Count - 1);
            }
            if (args.Count == 0) continue;
            // TrimStart covers @reg written without a space, which the loop above leaves alone
            // because that word is not @ by itself.
            string tool = args[0].Value.TrimStart('@');
            if (!tool.Equals("reg", StringComparison.OrdinalIgnoreCase) && !tool.Equals("reg.exe", StringComparison.OrdinalIgnoreCase)) {
                // The warning spans from the tool word to the end of the last argument, so the
                // whole skipped command is marked.
                Error(args[0].Start, args[^1].Start + args[^1].Length - args[0].Start, $"Only reg commands are run from a command line: \"{Shorten(args[0].Value)}\" is left out.", warning: true);
                continue;
            }
            Add(args[0].Start, args[0].Length, TokenKind.Command);
            // This count check must come before args[1] is read below; RegKeyArgument relies on it
            // too, since it reads args[1] for its own message.
            if (args.Count < 2) { Error(args[0].Start, args[0].Length, "reg needs what to do: reg add or reg delete."); continue; }
            var action = args[1];
            Add(action.Start, action.Length, TokenKind.Command);

            switch (action.Value.ToLowerInvariant()) {
                case "add": RegAdd(args); continue;
                case "delete": RegDelete(args); continue;
                // These actions only read or copy the registry: their arguments are marked Ignored
                // and no operation is added.
                case "export" or "query" or "compare" or "save":
                    foreach (var a in args.Slice(2, args.Count - 2)) Add(a.Start, a.Length, TokenKind.Ignored);
                    Error(action.Start, action.Length, $"reg {action.Value.ToLowerInvariant()} changes nothing: it is left out.", warning: true);
                    continue;
                case "import":
                    Error(action.Start, args[^1].Start + args[^1].Length - action.Start, "reg import runs a .reg file: open that file here (File, Open) to see what it changes and run it from here.");
                    continue;
                default:
                    Error(action.Start, action.Length, $"reg {action.Value} is not run from here: only reg add and reg delete are.");
                    continue;
            }
        }
    }

    /// <summary>reg add KeyName [/v ValueName | /ve] [/t RegType] [/s Separator] [/d Data] [/f] [/reg:32 | /reg:64].</summary>
    private void RegAdd(List<Arg> args) {
        // On failure RegKeyArgument has already reported the problem; rest holds every word after
        // the key.
        if (!RegKeyArgument(args, out var key, out var rest)) return;

        string? value = null;        // the value's name; "" is the key's default value
        var type = RegType.String;
        Arg? typeAt = null;
        string? data = null;
        Arg? dataAt = null;
        string separator = "\\0";    // /s's separator; \0 is reg.exe's way of saying the empty one
        // 0 means no view switch was given; only 32 changes the key (see View), and 64 leaves it
        // as written.
        int view = 0;

        for (int i = 0; i < rest.Count; i++) {
            var at = rest[i];
            string? name = Switch(at);
            // A word that is not a switch, such as stray data without /d or a quoted "/f", drops
            // the whole command rather than being guessed at.
            if (name == null) { Error(at.Start, at.Length, $"\"{Shorten(at.Value)}\" is not a switch of reg add (/v, /ve, /t, /s, /d, /f, /reg:32, /reg:64)."); return; }
            Add(at.Start, at.Length, TokenKind.Switch);
            switch (name) {
                case "f": break;                      // /f answers the confirmation reg.exe otherwise asks, so accepts the change
                case "ve": value = ""; break;
                case "v" or "t" or "s" or "d": {
                    // /v, /t, /s and /d each consume the next word, so i steps past it; one of
                    // them as the last word has nothing to take.
                    if (i + 1 >= rest.Count) { Error(at.Start, at.Length, $"/{name} needs what follows it."); return; }
                    var got = rest[++i];
                    switch (name) {
                        case "v": value = got.Value; Add(got.Start, got.Length, TokenKind.ValueName); break;
                        case "t":
                            Add(got.Start, got.Length, TokenKind.TypeTag);
                            // The word is marked as a type before it is checked, and an unknown
                            // type name ends the command.
                            if (!RegValue.TryParseTypeName(got.Value, out type)) { Error(got.Start, got.Length, $"\"{got.Value}\" is not a type: REG_SZ, REG_EXPAND_SZ, REG_MULTI_SZ, REG_DWORD, REG_QWORD, REG_BINARY, REG_NONE."); return; }
                            typeAt = got;
                            break;
                        case "s": separator = got.Value; Add(got.Start, got.Length, TokenKind.String); break;
                        default: data = got.Value; dataAt = got; Add(got.Start, got.Length, TokenKind.String); break;
                    }
                    break;
                }
                case "reg:32": view = 32; break;
                case "reg:64": view = 64; break;
                default: Error(at.Start, at.Length, $"/{name} is not a switch of reg add."); return;
            }
        }

        // View runs after every switch has been read, so /reg:32 applies wherever it stands on the
        // line; args[2] is the key word its warning marks.
        key = View(key, view, args[2]);
        int line = LineOf(args[0].Start);

        if (value == null) {
            // Only the key is created; any /t or /d is dropped with a warning pointed at the
            // command's first character.
            if (data != null || typeAt != null) Error(args[0].Start, 1, "reg add with /t or /d and no /v or /ve sets nothing: /v names the value (/ve is the default one).", warning: true);
            _script.Operations.Add(new CreateKey(line, key));
            return;
        }
        // This is where a data problem is reported: the /d word, else the /t word (as for /t
        // REG_DWORD with no /d, which DataOf reads as 0), else the key word.
        dataAt ??= typeAt ?? args[2];
        // A missing /d is passed as empty text, which DataOf reads per type as an empty string, an
        // empty list, 0 or no bytes.
        var regValue = DataOf(value, type, data ?? "", separator, dataAt.Value);
        if (regValue is not null) _script.Operations.Add(new SetValue(line, key, regValue));
    }

    /// <summary>reg delete KeyName [/v ValueName | /ve | /va] [/f] [/reg:32 | /reg:64].</summary>
    private void RegDelete(List<Arg> args) {
        if (!RegKeyArgument(args, out var key, out var rest)) return;

        string? value = null;
        bool allValues = false;
        int view = 0;
        for (int i = 0; i < rest.Count; i++) {
            var at = rest[i];
            string? name = Switch(at);
            Add(at.Start, at.Length, TokenKind.Switch);
            switch (name) {
                case "f": break;
                // /v as the last word fails the when clause and falls to default, so it is
                // reported as not a switch of reg delete.
                case "v" when i + 1 < rest.Count: { var v = rest[++i]; value = v.Value; Add(v.Start, v.Length, TokenKind.ValueName); break; }
                case "ve": value = ""; break;
                case "va": allValues = true; break;
                case "reg:32": view = 32; break;
                case "reg:64": view = 64; break;
                default: Error(at.Start, at.Length, $"\"{Shorten(at.Value)}\" is not a switch of reg delete (/v, /ve, /va, /f, /reg:32, /reg:64)."); return;
            }
        }

        // Captured before View: /reg:32 turns HKCR into HKCR\WOW6432Node, which is no longer a
        // hive, and the check below must still refuse to delete it.
        bool wasHive = key.IsHive;
        key = View(key, view, args[2]);
        int line = LineOf(args[0].Start);
        // The checks run in order: /va wins over /v and /ve, and a value name wins over deleting
        // the key itself.
        if (allValues) { _script.Operations.Add(new DeleteAllValues(line, key)); return; }
        if (value != null) { _script.Operations.Add(new DeleteValue(line, key, value)); return; }
        // The hive rule applies only to deleting the key; the values of a hive can still be
        // deleted above.
        if (wasHive || key.IsHive) { Error(args[2].Start, args[2].Length, "A hive cannot be deleted."); return; }
        _script.Operations.Add(new DeleteKey(line, key));
    }

    /// <summary>The key argument of reg add or reg delete, after the word that names the action; \\computer is another machine's registry, which is not changed from here.</summary>
    private bool RegKeyArgument(List<Arg> args, out RegPath key, out List<Arg> options) {
        key = null!;
        options = [];
        // args[1] is the action word, named in the message, e.g. "reg delete needs the key: reg
        // delete HKCU\Software\Example ...".
        if (args.Count < 3) { Error(args[1].Start, args[1].Length, $"reg {args[1].Value.ToLowerInvariant()} needs the key: reg {args[1].Value.ToLowerInvariant()} HKCU\\Software\\Example ..."); return false; }
        var keyArg = args[2];
        Add(keyArg.Start, keyArg.Length, TokenKind.Key);
        // A leading \\ is the remote-computer form of the key argument.
        if (keyArg.Value.StartsWith(@"\\", StringComparison.Ordinal))
            { Error(keyArg.Start, keyArg.Length, "A key of another computer (\\\\computer\\...) is not changed from here: only this computer's."); return false; }
        if (!RegPath.TryParse(keyArg.Value, out key))
            { Error(keyArg.Start, keyArg.Length, $"\"{Shorten(keyArg.Value)}\" is not a key: it starts with HKLM, HKCU, HKCR, HKU or HKCC."); return false; }
        // options is every word after the key, read as switches by the caller.
        options = args[3..];
        return true;
    }

    /// <summary>The switch a word is, without its leading - or /, in lower case: a quoted word, or one of a single character, is no switch.</summary>
    private static string? Switch(Arg arg) {
        // A quoted "/f" is data, and a lone - or / is too short to name a switch.
        if (arg.Quoted || arg.Value.Length <= 1) return null;
        // For example, "/REG:32" gives "reg:32" and "-ve" gives "ve"; a word starting with any
        // other character gives null.
        return arg.Value[0] is '-' or '/' ? arg.Value[1..].ToLowerInvariant() : null;
    }

    /// <summary>/reg:32 picks the 32-bit view: under HKLM\SOFTWARE, HKCR and HKCU\Software\Classes that is the WOW6432Node branch, and the key it becomes is reported.</summary>
    private RegPath View(RegPath key, int view, Arg keyArg) {
        // /reg:64 and no view switch both leave the key as written.
        if (view != 32) return key;
        var parts = key.Parts;
        // branch is the index in Parts where WOW6432Node goes: after SOFTWARE (1), at the top of
        // HKCR (0), after Software\Classes (2), or -1 for any other key.
        int branch = key.Hive switch {
            Hive.LocalMachine when parts.Length >= 1 && parts[0].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase) => 1,
            Hive.ClassesRoot => 0,
            Hive.CurrentUser when parts.Length >= 2 && parts[0].Equals("Software", StringComparison.OrdinalIgnoreCase) && parts[1].Equals("Classes", StringComparison.OrdinalIgnoreCase) => 2,
            _ => -1
        };
        // The key is left unchanged when it has no 32-bit branch, or already names WOW6432Node at
        // that place, so the node is never inserted twice.
        if (branch < 0 || parts.Length > branch && parts[branch].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)) return key;
        // For example, HKLM\SOFTWARE\Example becomes HKLM\SOFTWARE\WOW6432Node\Example, and
        // HKCR\.txt becomes HKCR\WOW6432Node\.txt.
        var narrowed = new RegPath(key.Hive, string.Join('\\', parts.Take(branch).Concat(new[] { "WOW6432Node" }).Concat(parts.Skip(branch))));
        Error(keyArg.Start, keyArg.Length, $"/reg:32 is the 32-bit view: this is {narrowed.Short}.", warning: true);
        return narrowed;
    }

    /// <summary>data, as the type named: a DWORD or QWORD as 0x1f or decimal, REG_MULTI_SZ split the way /s says (\0 by default), and any other type as hexadecimal digits in pairs.</summary>
    private RegValue? DataOf(string name, RegType type, string data, string separator, Arg where) {
        switch (type) {
            case RegType.String or RegType.ExpandString:
                return RegValue.String(name, data, type);
            case RegType.MultiString: {
                // Empty data is an empty list, not a list of one empty string; otherwise the text
                // is split on the separator, so with the default two characters \0, a\0b gives a
                // and b, and a\0\0b keeps an empty item between them.
                var items = data.Length == 0 ? Array.Empty<string>()
                    : data.Split(separator == @"\0" ? @"\0" : separator, StringSplitOptions.None);
                return RegValue.Multi(name, items);
            }
            case RegType.DWord or RegType.DWordBigEndian or RegType.QWord: {
                // No /d reads as 0.
                if (data.Length == 0) data = "0";
                // A DWORD or big-endian DWORD above 0xffffffff is refused unless ParseNumber
                // marked it negative; a QWORD takes any value ParseNumber accepts.
                if (!ParseNumber(data, out ulong number, out bool negative) || type != RegType.QWord && number > uint.MaxValue && !negative) {
                    Error(where.Start, where.Length, $"\"{Shorten(data)}\" is not a number for {RegValue.TypeName(type)}: decimal (31) or hexadecimal (0x1f).");
                    return null;
                }
                if (type == RegType.QWord) return RegValue.QWord(name, number);
                var value = RegValue.DWord(name, (uint)number);
                // The big-endian form is the DWORD with the bytes RegValue.DWord produced put in
                // reverse order, and its type changed.
                return type == RegType.DWord ? value : value with {
                    Type = RegType.DWordBigEndian, Data = Enumerable.Reverse(value.Data).ToArray()
                };
            }
            default: {
                // Every type not handled above comes here; spaces and commas are dropped, so
                // "01,a0 ff" and "01a0ff" give the same three bytes.
                string digits = data.Replace(" ", "").Replace(",", "");
                // An odd count would leave half a byte; empty data passes and gives zero bytes.
                if (digits.Length % 2 != 0 || !digits.All(char.IsAsciiHexDigit)) {
                    Error(where.Start, where.Length, $"{RegValue.TypeName(type)} data is hexadecimal digits, two to a byte: 01a0ff.");
                    return null;
                }
                return new RegValue(name, type, Convert.FromHexString(digits));
            }
        }
    }
}
