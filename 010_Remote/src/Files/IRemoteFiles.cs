namespace Remote.Files;

/// <summary>
/// A server's files, whichever way they are reached: SFTP (<see cref="SftpFiles"/>) or shell commands
/// (<see cref="ShellFiles"/>). Paths are the server's own, with '/' between the parts.
/// </summary>
public interface IRemoteFiles : IAsyncDisposable
{
    /// <summary>How the files are reached, for the user to see.</summary>
    string Protocol { get; }

    /// <summary>Whether only what a long listing shows is known, as with shell commands.</summary>
    bool Limited { get; }

    Task<string> HomeAsync(CancellationToken cancellationToken);
    Task<string> ResolveAsync(string path, CancellationToken cancellationToken);
    Task<IReadOnlyList<FileItem>> ListAsync(string path, CancellationToken cancellationToken);
    Task<FileItem> StatAsync(string path, CancellationToken cancellationToken);
    Task CreateDirectoryAsync(string path, CancellationToken cancellationToken);
    Task DeleteFileAsync(string path, CancellationToken cancellationToken);
    Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken);
    Task RenameAsync(string from, string to, CancellationToken cancellationToken);
    Task SetModeAsync(string path, uint mode, CancellationToken cancellationToken);
    Task SetOwnerAsync(string path, string owner, string group, CancellationToken cancellationToken);

    /// <summary>Copies the file into <paramref name="destination"/>, from <paramref name="offset"/> on to resume.</summary>
    Task DownloadAsync(string path, Stream destination, long offset = 0, IProgress<long>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>Writes <paramref name="source"/> to the file, from <paramref name="offset"/> on to resume.</summary>
    Task UploadAsync(Stream source, string path, long offset = 0, IProgress<long>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>The free and total space where the path is, or null where the server does not say.</summary>
    Task<FileSpace?> SpaceAsync(string path, CancellationToken cancellationToken);
    Task<string> ReadLinkAsync(string path, CancellationToken cancellationToken);
    Task CreateLinkAsync(string path, string target, CancellationToken cancellationToken);
    Task SetModifiedAsync(string path, DateTimeOffset modified, CancellationToken cancellationToken);
}
