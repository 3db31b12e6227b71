using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Reg.Scripts;

public sealed partial class ScriptParser {
    /// <summary>The PowerShell tokens from a line up to the end of its statement, which goes on past the end of a line after a backtick, a pipeline, a comma or an =, inside open brackets, and into an else, catch or finally.</summary>
    private List<PsToken> LexPowerShell(int p, out int after) {
        var tokens = new List<PsToken>();
        int depth = 0;
        int i = p;

        while (i < _text.Length) {
            char c = _text[i];
            if (c is '\t' or ' ') { i++; continue; }

            // a backtick at the end of a line carries the statement onto the next one
            if (c == '`' && i + 1 < _text.Length && _text[i + 1] is '\n' or '\r') {
                Add(i, 1, TokenKind.Operator);
                // Skips the backtick and the line break after it, CRLF or LF.
                i += _text[i + 1] == '\r' && i + 2 < _text.Length && _text[i + 2] == '\n' ? 3 : 2;
                continue;
            }
            if (c is '\n' or '\r') {
                int length = c == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n' ? 2 : 1;
                var last = tokens.LastOrDefault();
                // Inside brackets, or after a comma, | or =, the statement carries on onto the
                // next line.
                bool joined = depth > 0 || last?.Kind is PsKind.Comma or PsKind.Pipe or PsKind.Assign;
                // an else, catch or finally on the line after a block's } is taken as part of the if or try
                if (!joined && last?.Kind == PsKind.RBrace) {
                    string? word = NextWord(i + length);
                    if (word != null && (word.Equals("else", StringComparison.OrdinalIgnoreCase) || word.Equals("elseif", StringComparison.OrdinalIgnoreCase)
                        || word.Equals("catch", StringComparison.OrdinalIgnoreCase) || word.Equals("finally", StringComparison.OrdinalIgnoreCase))) joined = true;
                }
                if (!joined) { after = i + length; return tokens; }
                // Runs of line breaks are kept as one NewLine token.
                if (last?.Kind != PsKind.NewLine) tokens.Add(new PsToken(PsKind.NewLine, i, length, null));
                i += length;
                continue;
            }
            if (c == '#') {
                int comment = i;
                while (comment < _text.Length && _text[comment] is not ('\r' or '\n')) comment++;
                Add(i, comment - i, TokenKind.Comment);
                i = comment; continue;
            }
            if (c == '<' && i + 1 < _text.Length && _text[i + 1] == '#') {
                // A block comment with no #> runs to the end of the text.
                int blockEnd = _text.IndexOf("#>", i + 2, StringComparison.Ordinal);
                blockEnd = blockEnd < 0 ? _text.Length : blockEnd + 2;
                Add(i, blockEnd - i, TokenKind.Comment);
                i = blockEnd; continue;
            }
            switch (c) {
                case '"' or '\'': {
                    var (text, end) = c switch { '"' => DoubleQuoted(i), _ => SingleQuoted(i) };
                    tokens.Add(new PsToken(PsKind.String, i, end - i, text));
                    Add(i, end - i, TokenKind.String);
                    i = end; continue;
                }
                case '$': {
                    var (name, end) = VariableName(i);
                    tokens.Add(new PsToken(PsKind.Variable, i, end - i, name));
                    Add(i, end - i, TokenKind.Variable);
                    i = end; continue;
                }
                case '@' when i + 1 < _text.Length && _text[i + 1] == '(':
                    // @( counts as an opening bracket for depth and is closed by a ).
                    tokens.Add(new PsToken(PsKind.AtParen, i, 2, null)); Add(i, 2, TokenKind.Operator); depth++; i += 2; continue;
                case '(' or '{':
                    tokens.Add(new PsToken(c == '(' ? PsKind.LParen : PsKind.LBrace, i, 1, null)); Add(i, 1, TokenKind.Operator); depth++; i++; continue;
                case ')' or '}':
                    // Never below zero, so a stray } or ) does not make later lines part of this
                    // statement.
                    tokens.Add(new PsToken(c == ')' ? PsKind.RParen : PsKind.RBrace, i, 1, null)); Add(i, 1, TokenKind.Operator); depth = Math.Max(0, depth - 1); i++; continue;
                case ',' or '=' or '|' or ';' or '!':
                    tokens.Add(new PsToken(c switch {
                        ',' => PsKind.Comma, ';' => PsKind.Semicolon, '|' => PsKind.Pipe, '=' => PsKind.Assign, _ => PsKind.Other
                    }, i, 1, null));
                    Add(i, 1, TokenKind.Operator); i++; continue;
                case '[': {
                    // a type between [ ] stops at its ], or at the end of the line where the ] is left out
                    int typeEnd = i, types = 0;
                    // Counts nested brackets so [byte[]] stops at its last ], not the first.
                    do {
                        if (_text[typeEnd] == '[') types++;
                        else if (_text[typeEnd] == ']') types--;
                        typeEnd++;
                    } while (typeEnd < _text.Length && types > 0 && _text[typeEnd] is not ('\n' or '\r'));
                    // The brackets are dropped and the name trimmed: [ byte[] ] gives byte[].
                    tokens.Add(new PsToken(PsKind.TypeName, i, typeEnd - i, _text[(i + 1)..(types == 0 ? typeEnd - 1 : typeEnd)].Trim()));
                    Add(i, typeEnd - i, TokenKind.TypeTag);
                    i = typeEnd; continue;
                }
                // redirecting a stream is not a registry action: the > and what follows it are
                // skipped, so New-Item x > nul is written as New-Item x, and 2>&1 is left out
                case '2' or '>' when c is '>' || (i + 1 < _text.Length && _text[i + 1] == '>'): {
                    int end = i + (c == '2' ? 2 : 1);
                    if (end < _text.Length && _text[end] is '&' or '>') end++;
                    while (end < _text.Length && _text[end] is '\t' or ' ') end++;
                    while (end < _text.Length && !char.IsWhiteSpace(_text[end]) && _text[end] is not (';' or '|' or '}')) end++;
                    tokens.Add(new PsToken(PsKind.Redirect, i, end - i, null));
                    Add(i, end - i, TokenKind.Ignored);
                    i = end; continue;
                }
            }
            // -Path, -Force
            if (c == '-' && i + 1 < _text.Length && char.IsAsciiLetter(_text[i + 1])) {
                int end = i + 1;
                while (end < _text.Length && (char.IsAsciiLetterOrDigit(_text[end]) || _text[end] == '_')) end++;
                // -Force:$false ties the value to the parameter with : and does not step over a line to find one
                bool colon = end < _text.Length && _text[end] == ':';
                // The colon is coloured with the parameter but not kept in its name.
                tokens.Add(new PsToken(PsKind.Parameter, i, end - i, _text[(i + 1)..end], colon)); Add(i, end - i + (colon ? 1 : 0), TokenKind.Switch); i = end + (colon ? 1 : 0); continue;
            }
            // -10, 0x40
            if (char.IsAsciiDigit(c) || (c == '-' && i + 1 < _text.Length && char.IsAsciiDigit(_text[i + 1]))) {
                int end = i + 1;
                while (end < _text.Length && (char.IsAsciiLetterOrDigit(_text[end]) || _text[end] == '.')) end++;
                string word = _text[i..end];
                if (ParseNumber(word, out ulong number, out bool negative)) {
                    // A negative number is kept as a signed long, -5 not its two's complement, so
                    // casts and types see its sign.
                    tokens.Add(new PsToken(PsKind.Number, i, end - i, negative ? (object)(-(long)ParseMagnitude(word)) : number));
                    Add(i, end - i, TokenKind.Number); i = end; continue;
                }
            }
            // a bare word: a command, or a parameter's value written without quotes; backticks in it are dropped
            int wordEnd = i;
            while (wordEnd < _text.Length && !char.IsWhiteSpace(_text[wordEnd])
                   && _text[wordEnd] is not ('(' or ')' or ',' or ';' or '=' or '{' or '|' or '}')) wordEnd++;
            // A character that ends words, like ( or ), must still move the lexer on, so it
            // becomes one Other token.
            if (wordEnd == i) { tokens.Add(new PsToken(PsKind.Other, i, 1, null)); i++; continue; }
            tokens.Add(new PsToken(PsKind.Word, i, wordEnd - i, _text[i..wordEnd].Replace("`", "")));
            i = wordEnd; continue;
        }
        after = _text.Length;
        return tokens;
    }

    private static ulong ParseMagnitude(string word) {
        // The sign is taken off first, so the value is the magnitude and never wraps.
        ParseNumber(word.TrimStart('-'), out ulong number, out _);
        return number;
    }

    private string? NextWord(int i) {
        while (i < _text.Length && char.IsWhiteSpace(_text[i])) i++;
        int end = i;
        while (end < _text.Length && char.IsAsciiLetter(_text[end])) end++;
        // Null when no letter follows: only a word like else or catch is looked at.
        return end > i ? _text[i..end] : null;
    }

    /// <summary>'single quoted': nothing is substituted, and '' is one '.</summary>
    private (string Text, int End) SingleQuoted(int p) {
        var result = new StringBuilder();
        int q = p + 1;
        while (q < _text.Length) {
            if (_text[q] == '\'') {
                if (q + 1 < _text.Length && _text[q + 1] == '\'') { result.Append('\''); q += 2; continue; }
                return (result.ToString(), q + 1);
            }
            result.Append(_text[q++]);
        }
        // An unclosed string takes the rest of the text, so the statement ends there.
        Error(p, q - p, "The string has no closing quote.");
        return (result.ToString(), q);
    }

    /// <summary>"double quoted": `n, `t are characters, `" is one ", and $name / $($name) are put in.</summary>
    private (string Text, int End) DoubleQuoted(int p) {
        var result = new StringBuilder();
        int q = p + 1;
        while (q < _text.Length) {
            char c = _text[q];
            if (c == '`' && q + 1 < _text.Length) {
                result.Append(_text[q + 1] switch {
                    'n' => '\n', 'r' => '\r', 't' => '\t', '0' => '\0', var other => other
                });
                q += 2; continue;
            }
            if (c == '"') {
                if (q + 1 < _text.Length && _text[q + 1] == '"') { result.Append('"'); q += 2; continue; }
                return (result.ToString(), q + 1);
            }
            if (c == '$' && q + 1 < _text.Length) {
                if (char.IsAsciiLetter(_text[q + 1]) || _text[q + 1] is '_' or '{' or '(') {
                    if (_text[q + 1] == '(') {
                        // only $( $variable ) is taken: anything else runs a command
                        int close = _text.IndexOf(')', q);
                        string inside = close >= 0 ? _text[(q + 2)..close].Trim() : "";
                        // Greater than zero, not just found, because the ) cannot be at the start
                        // of the text.
                        if (close > 0 && inside.StartsWith('$')) {
                            result.Append(VariableText(inside[1..], q, close + 1 - q));
                            q = close + 1; continue;
                        }
                        Error(q, 2, "Only a variable is put into a string here: \"$name\" or \"$($name)\".");
                        // The $ is kept as text and the rest of the string is still read.
                        result.Append(c); q++; continue;
                    }
                    var (name, end) = VariableName(q);
                    Add(q, end - q, TokenKind.Variable);
                    result.Append(VariableText(name, q, end - q));
                    q = end; continue;
                }
            }
            result.Append(c); q++;
        }
        Error(p, q - p, "The string has no closing quote.");
        return (result.ToString(), q);
    }

    /// <summary>The name after a $: letters, digits, _ and :, as in $env:USERNAME, or ${ }.</summary>
    private (string Name, int End) VariableName(int p) {
        int q = p + 1;
        if (q < _text.Length && _text[q] == '{') {
            int close = _text.IndexOf('}', q);
            // ${ with no } takes the name to the end of the text.
            return close >= 0 ? (_text[(q + 1)..close], close + 1) : (_text[(q + 1)..], _text.Length);
        }
        while (q < _text.Length && (char.IsAsciiLetterOrDigit(_text[q]) || _text[q] is ':' or '_')) q++;
        // a trailing colon is punctuation: $Path: in a string ends the name at the variable
        if (q > p + 1 && _text[q - 1] == ':') q--;
        return (_text[(p + 1)..q], q);
    }

    /// <summary>A variable's value, as text, for a string.</summary>
    private string VariableText(string name, int start, int length) => Variable(name, start, length) switch {
        null => "",
        string s => s,
        IEnumerable<object?> list => string.Join(" ", list),
        var value => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""
    };

    /// <summary>The value a variable is given, where it is given in the script.</summary>
    private object? Variable(string name, int start, int length) {
        if (name.StartsWith("env:", StringComparison.OrdinalIgnoreCase))
            return Environment.GetEnvironmentVariable(name[4..]) ?? "";
        switch (name.ToLowerInvariant()) {
            case "true": return true;
            case "false": return false;
            case "null": return null;
        }
        if (_variables.TryGetValue(name, out var value)) return value;
        Error(start, length, $"${name} is given no value before this line: only variables given a literal ($name = 'HKCU:\\...') are known here.");
        // An unknown variable is empty text, so the command still runs and is reported where it is
        // used.
        return "";
    }
}
