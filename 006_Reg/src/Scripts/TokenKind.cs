namespace Reg.Scripts;

/// <summary>What a piece of text is, where it appears in a script.</summary>
public enum TokenKind
{
    /// <summary>
    /// Text after a ; that is not read.
    /// </summary>
    Comment,
    /// <summary>A line in [brackets].</summary>
    Header,
    /// <summary>Part of a path.</summary>
    Key,
    /// <summary>The - on a deleted key.</summary>
    DeleteMark,
    /// <summary>A value name, which may be the @ of the default value.</summary>
    ValueName,
    /// <summary>A string value.</summary>
    String,
    /// <summary>A decimal or hexadecimal number.</summary>
    Number,
    /// <summary>Binary data, a list of bytes in h:xx,xx…</summary>
    Hex,
    /// <summary>The word in any other kind of data.</summary>
    TypeTag,
    /// <summary>
    /// The = between a name and its data.
    /// </summary>
    Operator,
    /// <summary>add, set, delete, find and so on.</summary>
    Command,
    /// <summary>/f, /v, /d and so on.</summary>
    Switch,
    /// <summary>A %VARIABLE% left for later.</summary>
    Variable,
    /// <summary>A line that is shown, and skipped.</summary>
    Ignored,
}
