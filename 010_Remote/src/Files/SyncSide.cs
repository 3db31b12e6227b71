using System.Diagnostics.CodeAnalysis;
using System.IO;
using Remote.Ssh;

namespace Remote.Files;

/// <summary>One end of a comparison: what is found out about a file from the end it is at, and how the names are written there.</summary>
public interface ISyncSide
{
    /// <summary>Whether names that differ only in case are the same name at this end.</summary>
    bool IgnoresCase { get; }

    /// <summary>
    /// What joins a folder and a name in paths at this end, also used to tell whether one path is
    /// inside another.
    /// </summary>
    char Separator { get; }

    /// <summary>What a name from the other end is called here, with characters this end can not take replaced.</summary>
    string Name(string name);

    /// <summary>The path for something with that name, in the folder it sits in.</summary>
    string Combine(string folder, string name);

    /// <summary>What there is at a path.  Links are listed as links, not followed.</summary>
    Task<IReadOnlyList<FileItem>> ListAsync(string path, CancellationToken cancellationToken);

    /// <summary>The file a link leads to at that end, or null when it leads nowhere.</summary>
    Task<FileItem?> FollowAsync(FileItem link, CancellationToken cancellationToken);

    /// <summary>Where a link points, as written at this end.</summary>
    Task<string> TargetAsync(FileItem link, CancellationToken cancellationToken);

    /// <summary>The path a path comes to once the links in it are resolved, so that a folder reached more than one way is known to be the same.</summary>
    Task<string> RealAsync(string path, CancellationToken cancellationToken);

    /// <summary>What a link pointing at <paramref name="target"/> is written as at this end.</summary>
    string LinkText(string target);
}

/// <summary>The local end: this machine's own files.</summary>
public sealed class LocalSide : ISyncSide
{
    /// <summary>
    /// Case is always ignored here, whatever file system the path is on.
    /// </summary>
    public bool IgnoresCase => true;

    public char Separator => Path.DirectorySeparatorChar;

    /// <summary>
    /// Each character this platform will not take in a name becomes '_', so two names may come to
    /// the same one.
    /// </summary>
    public string Name(string name) => new(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    public string Combine(string folder, string name) => Path.Combine(folder, name);

    public Task<IReadOnlyList<FileItem>> ListAsync(string path, CancellationToken cancellationToken) => Task.Run(() => LocalFiles.List(path), cancellationToken);

    public Task<FileItem?> FollowAsync(FileItem link, CancellationToken cancellationToken) => Task.Run(() =>
    {
        try
        {
            // Resolved to the end of a chain of links, so a link to a link still gives the final
            // file or folder.
            var at = (link.IsDirectory ? (FileSystemInfo)new DirectoryInfo(link.FullPath) : new FileInfo(link.FullPath)).ResolveLinkTarget(true);
            // A target that does not exist means the link leads nowhere; the result keeps the
            // link's own name and path so it is written under the link's name.
            return at is { Exists: true } ? LocalFiles.Item(at) with { Name = link.Name, FullPath = link.FullPath, IsLink = false, LinkTarget = null } : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }, cancellationToken);

    /// <summary>
    /// Local links have their target read when listed, so an empty string here means none was read.
    /// </summary>
    public Task<string> TargetAsync(FileItem link, CancellationToken cancellationToken) => Task.FromResult(link.LinkTarget ?? "");

    public Task<string> RealAsync(string path, CancellationToken cancellationToken) => Task.Run(() =>
    {
        // A path that is not a link resolves to itself made full; only a link in the last part of
        // the path is resolved this way.
        try { return new DirectoryInfo(path).ResolveLinkTarget(true)?.FullName ?? Path.GetFullPath(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Path.GetFullPath(path); }
    }, cancellationToken);

    /// <summary>A <paramref name="target"/> rooted at '/' is kept as it is; any other has its '/' turned into '\'.</summary>
    public string LinkText(string target) => target.StartsWith('/') ? target : target.Replace('/', '\\');
}

/// <summary>The remote end, asked through <see cref="IRemoteFiles"/>.</summary>
public sealed class RemoteSide : ISyncSide
{
    private readonly IRemoteFiles files;

    /// <summary>Listings already got from the far end, used instead of asking again for a folder they hold.</summary>
    private readonly RemoteListing? listing;

    public RemoteSide(IRemoteFiles files, RemoteListing? listing = null)
    {
        this.files = files;
        this.listing = listing;
    }

    public bool IgnoresCase => false;

    public char Separator => '/';

    public string Name(string name) => name;

    public string Combine(string folder, string name) => RemotePath.Combine(folder, name);

    /// <summary>
    /// A folder the listing already holds is answered from it, without a round trip.
    /// </summary>
    public Task<IReadOnlyList<FileItem>> ListAsync(string path, CancellationToken cancellationToken) => listing?.Of(path) is { } known ? Task.FromResult(known) : files.ListAsync(path, cancellationToken);

    public async Task<FileItem?> FollowAsync(FileItem link, CancellationToken cancellationToken)
    {
        try
        {
            var at = await files.StatAsync(link.FullPath, cancellationToken).ConfigureAwait(false);
            // Stat follows links, so a link that is still reported as one is taken to lead
            // nowhere; a failed stat is too, short of the connection going.
            return at.IsLink ? null : at with { Name = link.Name, FullPath = link.FullPath, LinkTarget = null };
        }
        catch (SshException ex) when (ex is not SshDisconnectedException) { return null; }
    }

    /// <summary>
    /// Asked of the far end only when the listing did not bring the target along.
    /// </summary>
    public async Task<string> TargetAsync(FileItem link, CancellationToken cancellationToken) => link.LinkTarget ?? await files.ReadLinkAsync(link.FullPath, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Failures are left to the caller, which treats an unreadable path as its own real path.
    /// </summary>
    public Task<string> RealAsync(string path, CancellationToken cancellationToken) => files.ResolveAsync(path, cancellationToken);

    /// <summary>A <paramref name="target"/> rooted at a drive is kept as it is; any other has its '\' turned into '/'.</summary>
    public string LinkText(string target) => Path.IsPathRooted(target) && !target.StartsWith('/') && !target.StartsWith('\\') ? target : target.Replace('\\', '/');
}
