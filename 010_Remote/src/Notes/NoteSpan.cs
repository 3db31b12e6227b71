namespace Remote.Notes;

/// <summary>One run of text and how it reads.</summary>
public sealed record NoteSpan(string Text, NoteStyle Style = NoteStyle.None, string? Link = null);
