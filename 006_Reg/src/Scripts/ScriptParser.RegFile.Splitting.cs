/*
 * PsKind names the kinds of token LexPowerShell produces and the parser branches on.
 */
using System;

namespace Reg.Scripts;

public sealed partial class ScriptParser {
    private enum PsKind { Word, Parameter, String, Number, Variable, TypeName, LParen, RParen, LBrace, RBrace, AtParen, Comma, Semicolon, Pipe, NewLine, Assign, Redirect, Other }
}
