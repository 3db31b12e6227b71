using System;
using System.Collections.Generic;
using System.Linq;

namespace Remote.Notes;

/// <summary>
/// A note the people running one machine keep about it: what it is, where it is,
/// what belongs on it, who to call when it breaks, what must not be done to it.
/// </summary>
public sealed record ServerNote
{
    /// <summary>
    /// A fresh identity is drawn for every note built without one, so two notes made alike still
    /// differ by Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Title { get; init; } = "";
    public string Category { get; init; } = "";
    public NoteFormat Format { get; init; } = NoteFormat.Markdown;
    public string Body { get; init; } = "";

    /// <summary>
    /// Show it as a popup when the pointer rests on the server.
    /// </summary>
    public bool OnHover { get; init; }

    /// <summary>
    /// CreatedAt and ChangedAt each read the clock on their own, so a new note's two times can
    /// differ by a few ticks.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ChangedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>The title to show for a note, given to it when nobody typed one.</summary>
    public string DisplayTitle
    {
        get
        {
            // Only blank space counts as no title: a title of spaces falls through to the body.
            string given = Title.Trim();
            if (given.Length > 0) return given;

            // The first line with any words left, after heading, list and quote marks are stripped
            // from its front, stands in: "## Disk layout" gives "Disk layout". Trim also drops a
            // trailing '\r' from Windows line ends.
            string firstWords = Body.Split('\n')
                .Select(line => line.Trim().TrimStart('#', '-', '*', '>', ' '))
                .FirstOrDefault(line => line.Length > 0) ?? "";
            // The result is never longer than 60 characters: a longer line keeps 57 and gains
            // "...", making exactly 60. An empty body gives "(untitled)".
            return firstWords.Length == 0
                ? "(untitled)"
                : firstWords.Length <= 60 ? firstWords : firstWords[..57] + "...";
        }
    }

    /// <summary>How a note's body is shown in the pad.</summary>
    public static string FormatName(NoteFormat format) => format switch
    {
        NoteFormat.Text => "Plain text",
        NoteFormat.Markdown => "Markdown",
        NoteFormat.Checklist => "Checklist",
        NoteFormat.Fields => "Fields",
        NoteFormat.Commands => "Commands",
        _ => format.ToString(),
    };
}

/// <summary>
/// A label someone can pin to a note, and the colour its tab is drawn in, so the pad
/// reads at a glance instead of being a flat list.
/// </summary>
public sealed record NoteCategory(string Name, string Color)
{
    /// <summary>
    /// Categories a server can start with. They are just starting points.
    /// </summary>
    public static readonly IReadOnlyList<NoteCategory> Starting =
    [
        new("General", "#64748B"),
        new("Access", "#3B82F6"),
        new("Runbook", "#10B981"),
        new("Contacts", "#F59E0B"),
        new("Hardware", "#8B5CF6"),
        new("Warning", "#EF4444"),
    ];

    /// <summary>
    /// Colours somebody can give a category, as hex, for a tab's mark and row.
    /// </summary>
    public static readonly IReadOnlyList<string> Palette =
    [
        "#3B82F6", // BLUE
        "#10B981", // EMERALD
        "#F59E0B", // AMBER
        "#EF4444", // RED
        "#8B5CF6", // VIOLET
        "#06B6D4", // CYAN
        "#EC4899", // PINK
        "#84CC16", // LIME
        "#F97316", // ORANGE
        "#64748B", // SLATE
    ];
}
