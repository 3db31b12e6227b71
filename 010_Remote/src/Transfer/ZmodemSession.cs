namespace Remote.Transfer;

/// <summary>One file offered in a batch: a file on disk.</summary>
public sealed record ZmodemFile(string Path, string Name, long Size, DateTime ModifiedUtc, bool Resume = false)
{
    public static ZmodemFile From(string path)
    {
        var info = new FileInfo(path);
        // Resume stays false; the size and time are read once here and may differ from the file by
        // the time it is sent.
        return new ZmodemFile(info.FullName, info.Name, info.Length, info.LastWriteTimeUtc);
    }
}

/// <summary>One line of progress while a batch moves.</summary>
public sealed record ZmodemProgress(
    int Index,
    int Count,
    string Name,
    long Done,
    long Size,
    ZmodemOutcome? Outcome = null,
    string? Path = null);

/// <summary>The other side gave the transfer up, or went away without saying a word.</summary>
public sealed class ZmodemException : IOException
{
    /// <summary>
    /// The flag separates a cancel from the other side from a silent drop; both stay IOExceptions
    /// for callers that catch those.
    /// </summary>
    public ZmodemException(string message, bool cancelledByOtherSide = false) : base(message)
        => CancelledByOtherSide = cancelledByOtherSide;

    public bool CancelledByOtherSide { get; }
}

/// <summary>How one file of a batch ended: moved whole, passed over by the receiver (as rz does with a file it has), or failed.</summary>
public enum ZmodemOutcome
{
    Done,
    Skipped,
    Failed,
}
