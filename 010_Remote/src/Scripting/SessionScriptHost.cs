using Remote.Files;
using Remote.Sessions;

namespace Remote.Scripting;

/// <summary>
/// The real <see cref="IScriptHost"/>: the script's commands run on the session's own remote shell,
/// its files move over the session's file channel, opened lazily on first use.
/// </summary>
public sealed class SessionScriptHost(RemoteSession session) : IScriptHost, IAsyncDisposable
{
    private IRemoteFiles? _files;

    /// <summary>The script's commands run on the session's shell as <paramref name="user"/>.</summary>
    public Task<CommandResult> RunAsync(string command, string? user, Action<string>? line, Action<string>? error, CancellationToken cancellationToken)
        => session.OpenShell(user).ExecuteAsync(command, line, cancellationToken, error);

    public async Task UploadAsync(string local, string remote, CancellationToken cancellationToken)
    {
        // The file channel opens on the first transfer only and is reused after that; a host that
        // never transfers never opens one.
        var files = _files ?? (_files = await session.OpenFilesAsync(cancellationToken).ConfigureAwait(false));
        // Sharing read-write lets a file another process still has open for writing be uploaded.
        using var source = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, useAsync: true);
        await files.UploadAsync(source, remote, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public async Task DownloadAsync(string remote, string local, CancellationToken cancellationToken)
    {
        var files = _files ?? (_files = await session.OpenFilesAsync(cancellationToken).ConfigureAwait(false));
        var directory = Path.GetDirectoryName(local);
        // A bare file name has no directory part, so it is written to the current directory
        // without creating anything.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Create truncates an existing local file, so a failed download can leave it partly
        // written.
        using var destination = new FileStream(local, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024, useAsync: true);
        await files.DownloadAsync(remote, destination, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // The field is cleared before awaiting disposal, so a second dispose call does nothing.
        if (_files is not null) { var files = _files; _files = null; await files.DisposeAsync().ConfigureAwait(false); }
    }
}
