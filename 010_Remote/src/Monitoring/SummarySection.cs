namespace Remote.Monitoring;

/// <summary>
/// One section of the right-hand summary panel, a metric's reading across the systems.
/// </summary>
/// <param name="Title">The section's title.</param>
/// <param name="Lines">Its lines.</param>
public sealed record SummarySection(string Title, IReadOnlyList<SummaryLine> Lines);

/// <summary>
/// One line of a summary section.
/// </summary>
/// <param name="Text">Its text.</param>
/// <param name="Wrong">Whether it is a warning.</param>
public sealed record SummaryLine(string Text, bool Wrong = false);
