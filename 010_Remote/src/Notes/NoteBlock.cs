/*
 * Holds one note block as its kind plus ordered spans, with optional init-only attributes; its
 * plain text is rebuilt by joining the span texts in order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Remote.Notes;

public sealed record NoteBlock ( NoteBlockKind Kind, IReadOnlyList<NoteSpan> Spans )
{
    public int Level { get; init; }
    public string Marker { get; init; } = "";
    public bool Done { get; init; }
    /// <summary>
    /// Stays -1 unless set when the block is created.
    /// </summary>
    public int Line { get; init; } = -1;
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";
    public bool Hidden { get; init; }
    /// <summary>
    /// Recomputed on every read, and an empty span list yields an empty string.
    /// </summary>
    public string Text => string.Concat ( Spans.Select ( span => span.Text ) );
}
