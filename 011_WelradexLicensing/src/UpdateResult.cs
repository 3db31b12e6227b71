using System.Globalization;

namespace Welradex.Licensing;

/// <summary>
/// What an update check or install came to: whether a newer build is available and was installed, or why
/// not; the build it is about (<see cref="Manifest"/>) and, where the licence's updates ended before the
/// newest build, that newest one (<see cref="Newest"/>).
/// </summary>
public sealed record UpdateResult
{
    public UpdateResult(bool available, bool installed, bool failed, string current, ReleaseManifest? manifest,
        string message, ReleaseManifest? published = null)
    {
        Available = available;
        Installed = installed;
        Failed = failed;
        Current = current;
        Manifest = manifest;
        Message = message;
        Newest = published;
    }

    public bool Available { get; init; }
    public bool Installed { get; init; }
    public bool Failed { get; init; }

    /// <summary>This copy's version.</summary>
    public string Current { get; init; }

    public ReleaseManifest? Manifest { get; init; }
    public string Message { get; init; }

    /// <summary>The newest build published, when it is past what the licence's updates cover.</summary>
    public ReleaseManifest? Newest { get; init; }
}

/// <summary>What the last update check found: the version running, the one available and its notes, when it
/// was checked, and the problem when the check failed.</summary>
public sealed record UpdateState(string Current, string? Available, string? Notes, DateTimeOffset? CheckedAt, string? Problem)
{
    public bool IsAvailable => Available is not null;
}

/// <summary>How far a download has come.</summary>
public sealed class DownloadProgress(string version, long received, long size)
{
    public string Version { get; } = version;
    public long Received { get; } = received;
    public long Total { get; } = size;

    /// <summary>0 to 100; 100 for a download of nothing.</summary>
    public int Percent => Total <= 0 ? 100 : (int)(Received * 100 / Total);

    /// <summary>A size as a person reads it: "812 bytes", "4.2 KB", "27.0 MB".</summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => bytes.ToString(CultureInfo.InvariantCulture) + " bytes",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB",
        < 1024L * 1024 * 1024 => (bytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB",
        _ => (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB",
    };
}

/// <summary>
/// Shows a download's progress on the console's error stream: one line redrawn in a terminal, and only the
/// first and last report where the stream goes to a file.
/// </summary>
public sealed class ConsoleDownload(string? program) : IProgress<DownloadProgress>, IDisposable
{
    private bool _drawn;

    public void Report(DownloadProgress value)
    {
        var line = $"{(program is null ? "" : program + ": ")}downloading version {value.Version}: {value.Percent}% "
            + $"({DownloadProgress.Size(value.Received)} of {DownloadProgress.Size(value.Total)})";
        if (!Console.IsErrorRedirected)
            Console.Error.Write("\r" + line);
        else if (!_drawn || value.Received >= value.Total)
            Console.Error.WriteLine(line);
        _drawn = true;
    }

    public void Dispose()
    {
        if (_drawn && !Console.IsErrorRedirected)
            Console.Error.WriteLine();
    }
}
