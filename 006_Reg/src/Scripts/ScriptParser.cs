using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Reg.Scripts;

/// <summary>
/// Reads a .reg file, reg commands of cmd, and registry commands of PowerShell, as text,
/// and classifies them line by line: the tokens the editor colours, and the operations
/// a script means to do, in the order it does them.
///
/// It is not a scanner of scripts: nothing here runs them. A command is classified when
/// it is one of the registry commands, and taken apart into its keys and values as far
/// as it is written as text; what is put there by another command, a cmdlet, a function,
/// or an expression, is not known, and is not changed.
/// </summary>
public sealed partial class ScriptParser {
    /// <summary>
    /// The whole text is kept, and every token, problem and operation is an offset into it, so it
    /// is never changed after construction.
    /// </summary>
    private readonly string _text;
    /// <summary>The offset of the first character of each line of the text.</summary>
    private readonly List<int> _lineStarts = [0];
    private readonly Script _script = new();
    /// <summary>
    /// The key of the .reg section being read; null before any key, after a [-key] and after a key
    /// line that could not be read.
    /// </summary>
    private RegPath? _key;
    /// <summary>
    /// Tells a value under a deleted key from a value before any key, so the problem names the
    /// right cause; reset by each reg or PowerShell line.
    /// </summary>
    private bool _keyDeleted;
    /// <summary>
    /// Set by a REGEDIT4 header, and switches hex(2) and hex(7) data from one byte per character to
    /// UTF-16.
    /// </summary>
    private bool _regedit4;
    /// <summary>
    /// The variables of the script that can be followed: the values given to them in the
    /// script. A variable that is not here is reported where it is used.
    /// </summary>
    private readonly Dictionary<string, object?> _variables = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Always at least one: the constructor starts the list with offset 0, so empty text still has
    /// one line.
    /// </summary>
    private int LineCount => _lineStarts.Count;
    private int LineStart(int line) => _lineStarts[line];
    /// <summary>One past the last character of the line, without its line break.</summary>
    private int LineEnd(int line) {
        // The next line's start less one is its \n; the last line ends at the end of the text.
        int end = line + 1 < _lineStarts.Count ? _lineStarts[line + 1] - 1 : _text.Length;
        // A \r before the \n is left out, so CRLF and LF text give the same line contents.
        if (end > LineStart(line) && _text[end - 1] == '\r') end--;
        return end;
    }

    /// <summary>The prompt cmd or PowerShell shows before what was typed.</summary>
    [GeneratedRegex(@"^(PS [^>\r\n]*>|[A-Za-z]:\\[^>\r\n]*>)[ \t]*")]
    private static partial Regex PromptPattern();
}
