/*
 * A span of source text, given by start and length, with its kind.
 */
using System;

namespace Remote.Scripting;

public readonly record struct Token(int Start,Int32 Length,TokenKind Kind);
