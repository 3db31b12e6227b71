namespace Remote.Scripting;

/// <summary>What a piece of text in an editor is, for its colour: a script's words, and the SQL and code the other
/// editors colour with the same kinds.</summary>
public enum TokenKind
{
    Plain,
    Text,
    Comment,
    Keyword,
    Name,
    Number,
    Operator,
    Option,
    Program,
    User,
    Value,
    Variable,
    ShellString,
    ShellVariable,
    ShellAssignment,
    /// <summary>Where something is still to be written.</summary>
    Empty,
    /// <summary>A secret, not shown.</summary>
    Hidden,
    Error,
    /// <summary>A variable that is not set where it is used.</summary>
    WrongName,
}
