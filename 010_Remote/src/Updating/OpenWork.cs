namespace Remote.Updating;

/// <summary>What is still open: drafts with work in them, and windows.</summary>
public readonly record struct OpenWork(int Drafts, int Windows)
{
    /// <summary>
    /// Counts at or below zero count as nothing open, so a negative count never blocks.
    /// </summary>
    public bool Nothing => Drafts <= 0 && Windows <= 0;
}
