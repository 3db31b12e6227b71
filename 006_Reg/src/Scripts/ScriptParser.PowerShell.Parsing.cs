/*
 * Parses PowerShell statements by recursive descent over the tokens LexPowerShell made, sharing
 * one index i by reference. ParseStatements loops over statements until the tokens end or, inside
 * a block, until a closing brace; ParseStatement decides what each statement is. The if and try
 * blocks are entered; a literal assignment is stored in _variables for later lookups; loops,
 * functions and the like are reported and skipped; any other word goes to Command. Block,
 * SkipBalanced and SkipToEnd move i past a block, past a bracketed group, or to the end of a
 * statement. Every path advances i, which is what lets the loops end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Reg.Scripts;

public sealed partial class ScriptParser {
    private void ParseStatements(List<PsToken> tokens, ref int i, bool inBlock) {
        while (i < tokens.Count) {
            var token = tokens[i];
            if (token.Kind is PsKind.Semicolon or PsKind.NewLine) { i++; continue; }
            if (token.Kind == PsKind.RBrace) {
                // Inside a block the } is left for Block to consume; at top level a stray } is
                // just stepped over.
                if (inBlock) return;
                i++; continue;
            }
            // ParseStatement always moves i forward, which keeps this loop from running forever.
            ParseStatement(tokens, ref i);
        }
    }

    private void ParseStatement(List<PsToken> tokens, ref int i) {
        var token = tokens[i];
        // Only a Word token carries text that can name a keyword or command.
        string? word = token.Kind == PsKind.Word ? (string)token.Value! : null;

        // if ( ) { } else { }, and try { } catch { } finally { }
        if (word != null && (word.Equals("if", StringComparison.OrdinalIgnoreCase) || word.Equals("try", StringComparison.OrdinalIgnoreCase))) {
            Add(token.Start, token.Length, TokenKind.Command);
            i++;
            // The condition is skipped without being evaluated, so the if-block's commands are
            // always taken, as if the condition held.
            if (word.Equals("if", StringComparison.OrdinalIgnoreCase)) SkipBalanced(tokens, ref i, PsKind.LParen, PsKind.RParen);
            Block(tokens, ref i, take: true);
            // an else / catch / finally on a line of its own, after the closing }
            while (i < tokens.Count && tokens[i].Kind == PsKind.NewLine) i++;
            while (i < tokens.Count && tokens[i].Kind == PsKind.Word
                   && tokens[i].Value is string next
                   && (next.Equals("else", StringComparison.OrdinalIgnoreCase) || next.Equals("elseif", StringComparison.OrdinalIgnoreCase) || next.Equals("catch", StringComparison.OrdinalIgnoreCase) || next.Equals("finally", StringComparison.OrdinalIgnoreCase))) {
                var other = tokens[i];
                Add(other.Start, other.Length, TokenKind.Command);
                i++;
                if (next.Equals("elseif", StringComparison.OrdinalIgnoreCase)) SkipBalanced(tokens, ref i, PsKind.LParen, PsKind.RParen);
                else if (next.Equals("catch", StringComparison.OrdinalIgnoreCase) && i < tokens.Count && tokens[i].Kind == PsKind.TypeName) i++;
                // Records where the block starts so its size can be checked after it is skipped.
                int blockStart = i;
                Block(tokens, ref i, take: false);
                // An empty { } takes two tokens, so more means the skipped block held something;
                // only then is the warning given. Skipped finally blocks get no warning.
                if (!next.Equals("finally", StringComparison.OrdinalIgnoreCase) && i > blockStart + 2)
                    Error(other.Start, other.Length, $"The commands of \"{next}\" are left out: only those of the first block are taken.", warning: true);
                // the next else / catch / finally may be on a line of its own too
                while (i < tokens.Count && tokens[i].Kind == PsKind.NewLine) i++;
            }
            return;
        }

        // A block that stands alone as a statement is parsed like the body of an if.
        if (token.Kind == PsKind.LBrace) { Block(tokens, ref i, take: true); return; }    // a { } on a statement of its own

        // $variable = a value
        if (token.Kind == PsKind.Variable && i + 1 < tokens.Count && tokens[i + 1].Kind == PsKind.Assign) {
            string name = (string)token.Value!;
            // Steps over the variable and the =.
            i += 2;
            object? value = Expression(tokens, ref i, out bool ok);
            // Only a value that could be evaluated is stored: $k = 'HKCU:\Software\Example' makes
            // later uses of $k known, while a failed value leaves $k unknown, so uses of it are
            // reported.
            if (ok) _variables[name] = value;
            // Anything after the value on the same statement is skipped.
            SkipToEnd(tokens, ref i, token);
            return;
        }

        // a loop, a function, a param block or a switch needs PowerShell itself
        if (word != null && word.ToLowerInvariant() is "foreach" or "for" or "while" or "param" or "do" or "function" or "switch") {
            Add(token.Start, token.Length, TokenKind.Command);
            Error(token.Start, token.Length, $"\"{word}\" needs PowerShell itself to run: only the registry commands, variables, if and try are taken here.");
            // The whole construct is skipped to the end of its statement, so none of its registry
            // commands are taken.
            SkipToEnd(tokens, ref i, token);
            return;
        }

        // A statement that starts with a string, a number or punctuation is reported and skipped.
        if (word == null) { Error(token.Start, token.Length, "Not understood as one of PowerShell's registry commands."); SkipToEnd(tokens, ref i, token); return; }
        Command(tokens, ref i);
    }

    /// <summary>Goes through a block { }: taken when it is wanted, and left out when it is not.</summary>
    private void Block(List<PsToken> tokens, ref int i, bool take) {
        while (i < tokens.Count && tokens[i].Kind == PsKind.NewLine) i++;
        if (i >= tokens.Count || tokens[i].Kind != PsKind.LBrace) {
            // No error is added when the tokens run out, only when something other than { stands
            // where the block was expected.
            if (i < tokens.Count) Error(tokens[i].Start, tokens[i].Length, "A block in braces { } was expected here.");
            return;
        }
        i++;
        // The block's statements are parsed until its }, which is consumed below.
        if (take) ParseStatements(tokens, ref i, inBlock: true);
        else {
            // An unwanted block is skipped by counting braces; the matching } is consumed as well.
            int depth = 1;
            while (i < tokens.Count && depth > 0) {
                depth += tokens[i].Kind == PsKind.LBrace ? 1 : tokens[i].Kind == PsKind.RBrace ? -1 : 0;
                i++;
            }
            return;
        }
        if (i < tokens.Count && tokens[i].Kind == PsKind.RBrace) i++;
    }

    private static void SkipBalanced(List<PsToken> tokens, ref int i, PsKind open, PsKind close) {
        // Does nothing unless i stands on the opener, so callers can use it whether or not a
        // bracket follows.
        if (i >= tokens.Count || tokens[i].Kind != open) return;
        int depth = 0;
        do {
            // For parentheses, @( counts as an opener too, so "( @(1) )" is skipped as one group.
            if (tokens[i].Kind is PsKind.LParen or PsKind.AtParen && open == PsKind.LParen) depth++;
            else if (tokens[i].Kind == close) depth--;
            // When the loop ends, i stands just past the matching close.
            i++;
        } while (i < tokens.Count && depth > 0);
    }

    /// <summary>Goes to the end of a statement: a semicolon, the end of a line or a closing }, outside brackets.</summary>
    private void SkipToEnd(List<PsToken> tokens, ref int i, PsToken from) {
        int depth = 0;
        while (i < tokens.Count) {
            var kind = tokens[i].Kind;
            // The terminator is not consumed, so ParseStatements or Block still sees it; a } that
            // closes the enclosing block stops the skip there.
            if (depth == 0 && kind is PsKind.Semicolon or PsKind.NewLine or PsKind.RBrace) return;
            // Brackets opened inside the statement hide the ; and newlines they contain.
            depth += kind is PsKind.LParen or PsKind.LBrace or PsKind.AtParen ? 1 : kind is PsKind.RParen or PsKind.RBrace ? -1 : 0;
            i++;
        }
    }
}
