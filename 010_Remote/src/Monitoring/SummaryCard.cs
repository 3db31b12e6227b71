namespace Remote.Monitoring;

/// <summary>
/// One counter's value for a whole menu, every monitor reducing its streams to these
/// identically so a ring's area, its percentage, and the right-hand total all read one
/// model whatever the platform measured.
/// </summary>
/// <param name="Title">The counter's title upon its card.</param>
/// <param name="Value">Its headline value, for example 54% or 8.4 GB.</param>
/// <param name="Fraction">
/// Its fill of a quarter ring on [0, 1], zero where the option's nature has no whole to
/// compare against.
/// </param>
/// <param name="Lines">The body lines.</param>
public sealed record SummaryCard(string Title, string Value, double Fraction, IReadOnlyList<string> Lines);
