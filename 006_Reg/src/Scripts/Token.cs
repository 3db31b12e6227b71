namespace Reg.Scripts;

/// One lexeme, in the original source text.
public readonly record struct Token(int Start, int Length, TokenKind Kind);
