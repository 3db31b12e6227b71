namespace Remote.Notes;

/// <summary>How a run of a note's text reads; the styles add up.</summary>
[Flags]
public enum NoteStyle
{
    None = 0,
    Bold = 1,
    Italic = 2,
    Strike = 4,
    Code = 8,
}

/// <summary>How a note's body is written, and so how it is shown.</summary>
public enum NoteFormat
{
    Text,
    Markdown,
    Checklist,
    Fields,
    Commands,
}

/// <summary>What a block of a shown note is.</summary>
public enum NoteBlockKind
{
    Paragraph,
    Heading,
    Bullet,
    Numbered,
    Task,
    Quote,
    Code,
    Rule,
    Field,
    Command,
    Space,
}
