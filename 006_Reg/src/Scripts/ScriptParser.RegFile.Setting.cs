/*
 * Drives the whole parse and reads the .reg format. The constructor records where each line
 * starts; Parse calls ParseLine over and over, and each call returns the next line to read, so a
 * continued hex value or a multi-line PowerShell statement uses up several lines. ParseLine sorts
 * each line by its first characters or word into a comment, a .reg header, a key header, a value,
 * a reg command, PowerShell, batch noise or an error. Key headers set _key and _keyDeleted, which
 * ParseValue reads for the lines after them, and _regedit4 changes how ParseValue decodes string
 * data. Add and Error append to the shared Script.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Reg.Scripts;

public sealed partial class ScriptParser {
    private ScriptParser(string text) {
        // _lineStarts already holds 0, so "a\nb" ends up as [0, 2].
        _text = text;
        for (int i = 0; i < text.Length; i++)
            if (text[i] == '\n') _lineStarts.Add(i + 1);
    }

    public static Script Parse(string text) {
        var parser = new ScriptParser(text);
        // Each ParseLine call returns a greater line number than it was given, so the loop ends.
        for (int line = 0; line < parser._lineStarts.Count; line = parser.ParseLine(line)) { }
        return parser._script;
    }

    /// <summary>The line holding an offset of the text.</summary>
    private int LineOf(int position) {
        int i = _lineStarts.BinarySearch(position);
        return i >= 0 ? i : ~i - 1;
    }

    private void Add(int start, int length, TokenKind kind) {
        // Zero-length spans are never added as tokens.
        if (length > 0) _script.Tokens.Add(new Token(start, length, kind));
    }

    /// <summary>
    /// A problem is always at least one character wide, so it can still be marked at the end of a
    /// line.
    /// </summary>
    private void Error(int start, int length, string message, bool warning = false)
        => _script.Problems.Add(new ScriptProblem(LineOf(start), start, Math.Max(1, length), message, warning));

    private int SkipSpaces(int position, int end) {
        while (position < end && _text[position] is '\t' or ' ') position++;
        return position;
    }

    // ---------------------------------------------------------------------
    // a .reg file
    // ---------------------------------------------------------------------

    /// <summary>Goes through one line of the text, and returns the line after it.</summary>
    private int ParseLine(int line) {
        int start = LineStart(line), end = LineEnd(line);
        int p = SkipSpaces(start, end);
        // A blank line, or one of spaces and tabs only, adds nothing.
        if (p >= end) return line + 1;

        // cmd shows "C:\Users\Someone>" or "PS ...>" before what was typed; a line copied
        // with its prompt is taken from what was typed
        string rest = _text[p..end];
        var prompt = PromptPattern().Match(rest);
        // The prompt is removed only if something follows it; a line that is only a prompt is then
        // read as it stands.
        if (prompt.Success && prompt.Length < rest.Length) {
            Add(p, prompt.Length, TokenKind.Ignored);
            p += prompt.Length;
            rest = _text[p..end];
        }

        char first = _text[p];
        // A line starting with ; is a .reg comment.
        if (first == ';') { Add(p, end - p, TokenKind.Comment); return line + 1; }
        if (rest.StartsWith("Windows Registry Editor Version", StringComparison.OrdinalIgnoreCase)
            || rest.TrimEnd().Equals("REGEDIT4", StringComparison.OrdinalIgnoreCase)) {
            Add(p, end - p, TokenKind.Header);
            // The flag stays until the next header line, and ParseValue reads it to decode hex(2)
            // and hex(7) data.
            _regedit4 = rest.TrimEnd().Equals("REGEDIT4", StringComparison.OrdinalIgnoreCase);
            _script.Formats.Add(".reg");
            return line + 1;
        }
        if (first == '[') { ParseKeyHeader(p, end); return line + 1; }
        // A value line starts with a quote, or with @ followed by =; "@echo off" has no = after
        // its @ and is not a value line.
        if (first == '"' || first == '@' && SkipSpaces(p + 1, end) < end && _text[SkipSpaces(p + 1, end)] == '=')
            return ParseValue(line, p);

        // anything else is cmd, cmd of PowerShell, or a command line of PowerShell
        string word = FirstWord(p, end, out int after);
        if (word.Equals("rem", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("::", StringComparison.Ordinal)) {
            Add(p, end - p, TokenKind.Comment);
            return line + 1;
        }
        string bare = word.TrimStart('@');
        if (bare.Equals("reg", StringComparison.OrdinalIgnoreCase)
            || bare.Equals("reg.exe", StringComparison.OrdinalIgnoreCase)
            || bare.Equals("call", StringComparison.OrdinalIgnoreCase)
                && FirstWord(SkipSpaces(after, end), end, out _).Equals("reg", StringComparison.OrdinalIgnoreCase)) {
            ParseRegLine(p, end);
            return line + 1;
        }
        // PowerShell is recognised by $, #, a brace, a known cmdlet, alias or try, or "if"
        // followed by (.
        if (first is '$' or '#' or '}' or '{' || IsPowerShellWord(bare)
            || bare.Equals("if", StringComparison.OrdinalIgnoreCase) && SkipSpaces(after, end) < end && _text[SkipSpaces(after, end)] == '(')
            return ParsePowerShell(p);
        // Batch commands and labels have no registry effect and are only tagged as ignored.
        if (BatchWords.Contains(bare) || bare.StartsWith(':') || bare.Equals("@echo", StringComparison.OrdinalIgnoreCase)) {
            Add(p, end - p, TokenKind.Ignored);
            return line + 1;
        }
        Error(p, end - p, $"Not understood: \"{Shorten(rest)}\" is not a line of a .reg file, a reg add or reg delete command, or one of PowerShell's registry commands.");
        return line + 1;
    }

    /// <summary>The text of the word starting at <paramref name="p"/>.</summary>
    private string FirstWord(int p, int end, out int wordEnd) {
        wordEnd = p;
        while (wordEnd < end && !char.IsWhiteSpace(_text[wordEnd])
               && _text[wordEnd] is not ('"' or '\'' or '(')) wordEnd++;
        return _text[p..wordEnd];
    }

    /// <summary>
    /// Text longer than 60 characters is cut to its first 57 and "...", which makes exactly 60.
    /// </summary>
    private static string Shorten(string text) => text.Length <= 60 ? text : text[..57] + "...";

    /// <summary>Reads a key header, [Data\Path], or [-Data\Path], which deletes the key and its values.</summary>
    private void ParseKeyHeader(int p, int end) {
        _script.Formats.Add(".reg");
        // Searches backwards from the end of the line, so the last ] on it closes the key.
        int close = _text.LastIndexOf(']', end - 1, end - p);
        if (close < 0) {
            Error(p, end - p, "A key's line ends with ]: [HKEY_LOCAL_MACHINE\\SOFTWARE\\Example].");
            // After a bad header no key is current, so the values under it are reported instead of
            // going to the key before it.
            _key = null; _keyDeleted = false;
            return;
        }
        Add(p, 1, TokenKind.Operator);
        int i = p + 1;
        // "[-" marks a key to delete.
        bool deleting = i < close && _text[i] == '-';
        if (deleting) { Add(i, 1, TokenKind.DeleteMark); i++; }
        Add(i, close - i, deleting ? TokenKind.DeleteMark : TokenKind.Key);
        Add(close, 1, TokenKind.Operator);
        // Text after the ] is reported, but the key is still read.
        TrailingComment(close + 1, end);

        string path = _text[i..close];
        if (!RegPath.TryParse(path, out var key)) {
            Error(i, close - i, $"\"{Shorten(path)}\" is not a key: it starts with one of the hives (HKEY_LOCAL_MACHINE, HKEY_CURRENT_USER, HKEY_CLASSES_ROOT, HKEY_USERS, HKEY_CURRENT_CONFIG).");
            _key = null; _keyDeleted = false;
            return;
        }

        int line = LineOf(p);
        if (deleting) {
            // Deleting a hive root is refused, but no key is current afterwards either way.
            if (key.IsHive) Error(i, close - i, "A hive cannot be deleted.");
            else _script.Operations.Add(new DeleteKey(line, key));
            _key = null;
            // Makes ParseValue say that a value under this header has no key, because it was
            // deleted.
            _keyDeleted = true;
        } else {
            // A header both creates its key and makes it the target of the values that follow.
            _script.Operations.Add(new CreateKey(line, key));
            _key = key;
            _keyDeleted = false;
        }
    }

    /// <summary>After the end of a line's own text, a line may only finish or say something aside.</summary>
    private bool TrailingComment(int p, int end) {
        p = SkipSpaces(p, end);
        if (p >= end) return true;
        if (_text[p] == ';') { Add(p, end - p, TokenKind.Comment); return true; }
        Error(p, end - p, $"Unexpected text after the end: \"{Shorten(_text[p..end])}\".");
        return false;
    }

    /// <summary>Reads a value, "Name"=data, or @=data for the key's (Default) value.</summary>
    private int ParseValue(int line, int p) {
        _script.Formats.Add(".reg");
        int lineEnd = LineEnd(line);
        int nextLine = line + 1;

        if (_key is null) {
            // No current key: the value is reported and not added.
            Error(p, lineEnd - p, _keyDeleted
                ? "A value under a deleted key ([-...]): there is no key for it to go in."
                : "A value before any key: a .reg file names the key in brackets first, [HKEY_CURRENT_USER\\...].");
            // still taken past, to the end of the value, so a continued one is one problem
            while (nextLine < LineCount && _text[LineStart(nextLine - 1)..LineEnd(nextLine - 1)].TrimEnd().EndsWith('\\'))
                nextLine++;
            return nextLine;
        }

        string name;
        if (_text[p] == '@') {
            // @ names the key's default value, whose name is stored as "".
            name = "";
            Add(p, 1, TokenKind.ValueName);
            p++;
        } else if (ReadQuoted(p, lineEnd, out name, out int afterName)) {
            Add(p, afterName - p, TokenKind.ValueName);
            p = afterName;
        } else {
            Error(p, lineEnd - p, "The value's name has no closing quote.");
            return nextLine;
        }

        p = SkipSpaces(p, lineEnd);
        // After the name, only spaces may come before the =.
        if (p >= lineEnd || _text[p] != '=') {
            Error(p, Math.Max(1, lineEnd - p), "A value's name is followed by = and its data: \"Name\"=\"text\".");
            return nextLine;
        }
        Add(p, 1, TokenKind.Operator);
        p = SkipSpaces(p + 1, lineEnd);
        if (p >= lineEnd) { Error(p - 1, 1, "Nothing after =: the data is missing (\"Name\"=- deletes the value)."); return nextLine; }

        var key = _key;
        char kind = _text[p];
        // "Name"=- deletes the value, but only if nothing but a comment follows it.
        if (kind == '-') {
            Add(p, 1, TokenKind.DeleteMark);
            if (TrailingComment(p + 1, lineEnd)) _script.Operations.Add(new DeleteValue(line, key, name));
            return nextLine;
        }
        if (kind == '"') {
            // A quoted data string always gives REG_SZ; other string types need hex(2): or
            // hex(7):.
            if (!ReadQuoted(p, lineEnd, out string text, out int afterText)) { Error(p, lineEnd - p, "The string has no closing quote."); return nextLine; }
            Add(p, afterText - p, TokenKind.String);
            if (TrailingComment(afterText, lineEnd))
                _script.Operations.Add(new SetValue(line, key, RegValue.String(name, text, RegType.String)));
            return nextLine;
        }

        var data = _text.AsSpan(p, lineEnd - p);
        if (data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase)
            || data.StartsWith("qword:", StringComparison.OrdinalIgnoreCase)) {
            // The q of qword allows up to 16 hex digits instead of 8: "dword:1f" gives 0x1F.
            bool qword = char.ToLowerInvariant(data[0]) == 'q';
            Add(p, 6, TokenKind.TypeTag);
            int start = p + 6, q = start;
            while (q < lineEnd && char.IsAsciiHexDigit(_text[q])) q++;
            Add(start, q - start, TokenKind.Number);
            int digits = q - start;
            // The digit run stops at the first character that is not a hex digit; anything after
            // it is checked by TrailingComment.
            if (digits == 0 || digits > (qword ? 16 : 8)) {
                Error(start, Math.Max(1, q - start), qword ? "qword: takes up to 16 hexadecimal digits." : "dword: takes up to 8 hexadecimal digits: dword:0000001f.");
                return nextLine;
            }
            if (TrailingComment(q, lineEnd)) {
                // This parse cannot overflow, because at most 16 hex digits reach it.
                ulong number = ulong.Parse(_text.AsSpan(start, digits), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                // The (uint) cast keeps every digit, because a DWORD has at most 8 digits here.
                _script.Operations.Add(new SetValue(line, key, qword ? RegValue.QWord(name, number) : RegValue.DWord(name, (uint)number)));
            }
            return nextLine;
        }

        RegType type = RegType.Binary;
        int dataStart = 0;
        bool understood = false;
        // "hex:" is REG_BINARY.
        if (data.StartsWith("hex:", StringComparison.OrdinalIgnoreCase)) { type = RegType.Binary; dataStart = 4; understood = true; }
        else if (data.StartsWith("hex(", StringComparison.OrdinalIgnoreCase)) {
            int close = data.IndexOf("):");
            // The number between the brackets is read as hex and cast to RegType, so hex(b): gives
            // (RegType)11; close > 4 makes sure there is at least one digit.
            if (close > 4 && uint.TryParse(data.Slice(4, close - 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint tag)) {
                type = (RegType)tag; dataStart = close + 2; understood = true;
            }
        }
        if (!understood) {
            Error(p, lineEnd - p, "The data is not understood: a .reg file has \"text\", dword:0000001f, hex:01,02 or hex(N):01,02 after =.");
            return nextLine;
        }

        // Tags "hex:" or "hex(N):" as the type.
        Add(p, dataStart, TokenKind.TypeTag);
        // On a bad byte, reading goes on after the last line the value reached, so its
        // continuation lines are not reported again.
        if (!ReadHexList(p + dataStart, line, out byte[] bytes, out int lastLine)) return lastLine + 1;
        // regedit4: strings are one byte per character from whatever the file is written
        // in, not UTF-16
        if (_regedit4 && type is RegType.ExpandString or RegType.MultiString)
            bytes = Encoding.Unicode.GetBytes(RegFile.Ansi.GetString(bytes));

        // The bytes are stored as they are, in the type the header named.
        _script.Operations.Add(new SetValue(line, key, new RegValue(name, type, bytes)));
        return lastLine + 1;
    }

    /// <summary>Reads a double-quoted, escaped string: a backslash before a " or a \ takes it as it is.</summary>
    private bool ReadQuoted(int p, int end, out string text, out int after) {
        var result = new StringBuilder();
        int i = p + 1;
        while (i < end) {
            char c = _text[i];
            // Only \" and \\ are escapes; any other backslash is kept, so "C:\temp" keeps its
            // backslash.
            if (c == '\\' && i + 1 < end && _text[i + 1] is '"' or '\\') { result.Append(_text[++i]); i++; continue; }
            if (c == '"') { text = result.ToString(); after = i + 1; return true; }
            result.Append(c); i++;
        }
        // With no closing quote, after is set to the end of the line and false is returned.
        text = ""; after = end; return false;
    }

    /// <summary>The hexadecimal numbers separated by commas, over any number of lines joined by a \.</summary>
    private bool ReadHexList(int p, int line, out byte[] bytes, out int lastLine) {
        var list = new List<byte>();
        bytes = [];
        lastLine = line;
        int end = LineEnd(line);
        int runStart = -1;   // the start of the run of hex digits being read
        // One Hex token covers a run of bytes and the commas between them, ending at a line break,
        // a comment or an error.
        void EndRun(int at) { if (runStart >= 0) { Add(runStart, at - runStart, TokenKind.Hex); runStart = -1; } }
        while (true) {
            p = SkipSpaces(p, end);
            if (p >= end) { EndRun(p); break; }
            char c = _text[p];
            // A \ that is the last character of the line, spaces aside, continues the list on the
            // next line. If there is no next line, the bytes read so far are kept.
            if (c == '\\' && SkipSpaces(p + 1, end) >= end) {
                // last character of the line: the value goes on the next one
                EndRun(p);
                Add(p, 1, TokenKind.Operator);
                if (lastLine + 1 >= LineCount) break;
                lastLine++;
                p = LineStart(lastLine); end = LineEnd(lastLine);
                continue;
            }
            // A ; ends the list; the rest of the line is a comment.
            if (c == ';') { EndRun(p); Add(p, end - p, TokenKind.Comment); break; }
            if (!char.IsAsciiHexDigit(c)) { EndRun(p); Error(p, end - p, "Hex data is bytes of two hexadecimal digits, separated by commas: 01,a0,ff."); return false; }
            int start = p;
            while (p < end && char.IsAsciiHexDigit(_text[p])) p++;
            // "123" is refused; a single digit is allowed, so "1" is the byte 0x01.
            if (p - start > 2) { EndRun(start); Error(start, p - start, "A byte is two hexadecimal digits at most."); return false; }
            if (runStart < 0) runStart = start;
            list.Add(byte.Parse(_text.AsSpan(start, p - start), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            p = SkipSpaces(p, end);
            // The comma is optional, so "01 02" is also two bytes.
            if (p < end && _text[p] == ',') p++;
        }
        bytes = list.ToArray();
        return true;
    }
}
