using Remote.Sftp;

namespace Remote.Files;

/// <summary>Files on a remote machine serving SFTP.</summary>
public sealed class SftpFiles : IRemoteFiles
{
	private readonly SftpClient client;
	private readonly string user;

	/// <summary>Creates the files over a client already connected to the server.</summary>
	/// <param name="client">The client.</param>
	/// <param name="user">The user the connection entered under; null where it is not known.</param>
	public SftpFiles(SftpClient client, string user = null)
	{
		this.client = client;
		this.user = user;
	}

	/// <inheritdoc />
	public string Protocol => (this.user != null ? $"SFTP as {this.user}" : "SFTP");

	/// <inheritdoc />
	public bool Limited => false;

	/// <inheritdoc />
	public Task<string> HomeAsync(CancellationToken cancellationToken) => this.client.RealPathAsync(".", cancellationToken);

	/// <inheritdoc />
	public async Task<string> ResolveAsync(string path, CancellationToken cancellationToken)
	{
		// The real path comes first so that "." or a relative path is reported as the absolute
		// folder it resolves to.
		string real = await this.client.RealPathAsync(path, cancellationToken).ConfigureAwait(false);
		SftpAttributes attributes = await this.client.StatAsync(real, cancellationToken).ConfigureAwait(false);

		return attributes.IsDirectory ? real : throw new SftpException(SftpStatus.Failure, "Not a folder: " + real);
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<FileItem>> ListAsync(string path, CancellationToken cancellationToken)
	{
		IReadOnlyList<SftpEntry> entries = await this.client.ListDirectoryAsync(path, cancellationToken).ConfigureAwait(false);
		List<FileItem> items = new(entries.Count);

		foreach (SftpEntry entry in entries)
		{
			(string owner, string group) = Owners(entry);

			bool isDirectory = entry.Attributes.IsDirectory;

			// The listing describes the link itself and not what it points at, so a folder behind
			// a link would otherwise show as a file.
			if (entry.Attributes.IsSymbolicLink)
			{
				// A link answers for the entry it points at, which only a second request to its path can settle.
				try
				{
					SftpAttributes followed = await this.client.StatAsync(RemotePath.Combine(path, entry.Name), cancellationToken).ConfigureAwait(false);
					isDirectory = followed.IsDirectory;
				}
				catch (SftpException)
				{
				}
			}

			// IsLink still comes from the link's own attributes, while IsDirectory may come from
			// its target.
			items.Add(Item(entry.Name, RemotePath.Combine(path, entry.Name), entry.Attributes, owner, group, isDirectory));
		}

		return items;
	}

	/// <inheritdoc />
	public async Task<FileItem> StatAsync(string path, CancellationToken cancellationToken)
	{
		SftpAttributes attributes = await this.client.StatAsync(path, cancellationToken).ConfigureAwait(false);

		return Item(
			RemotePath.Name(path),
			path,
			attributes,
			attributes.UserId?.ToString() ?? string.Empty,
			attributes.GroupId?.ToString() ?? string.Empty,
			attributes.IsDirectory);
	}

	/// <inheritdoc />
	public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken) =>
		this.client.MakeDirectoryAsync(path, cancellationToken);

	/// <inheritdoc />
	public Task DeleteFileAsync(string path, CancellationToken cancellationToken) =>
		this.client.RemoveFileAsync(path, cancellationToken);

	/// <inheritdoc />
	public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken) =>
		this.client.RemoveDirectoryAsync(path, cancellationToken);

	/// <inheritdoc />
	public Task RenameAsync(string from, string to, CancellationToken cancellationToken) =>
		this.client.RenameAsync(from, to, replace: false, cancellationToken);

	/// <inheritdoc />
	public Task SetModeAsync(string path, uint mode, CancellationToken cancellationToken) =>
		this.client.SetStatAsync(path, new SftpAttributes { Mode = mode & 0xFFFu }, cancellationToken);

	/// <inheritdoc />
	public async Task SetOwnerAsync(string path, string owner, string group, CancellationToken cancellationToken)
	{
		// The current ids are read first because the change sends the user and group ids together,
		// and an empty owner or group has to keep its present value.
		SftpAttributes current = await this.client.StatAsync(path, cancellationToken).ConfigureAwait(false);

		uint user = Number(owner, current.UserId, "owner");
		uint member = Number(group, current.GroupId, "group");

		await this.client.SetStatAsync(path, new SftpAttributes { UserId = user, GroupId = member }, cancellationToken).ConfigureAwait(false);
	}

	private static uint Number(string text, uint? current, string what)
	{
		if (text.Length == 0)
		{
			return current ?? 0;                                   // an empty text keeps the current number
		}

		// NumberStyles.None takes digits only, so a name, a sign or spaces are all refused here.
		if (!uint.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out uint id))
		{
			throw new SftpException(SftpStatus.Unsupported, $"Over SFTP the {what} is given by its number (as \"id\" shows it on the server), not its name.");
		}

		return id;
	}

	/// <inheritdoc />
	public Task DownloadAsync(string path, Stream destination, long offset, IProgress<long> progress, CancellationToken cancellationToken) =>
		this.client.DownloadAsync(path, destination, offset, progress, cancellationToken);

	/// <inheritdoc />
	public Task UploadAsync(Stream source, string path, long offset, IProgress<long> progress, CancellationToken cancellationToken) =>
		this.client.UploadAsync(source, path, offset, progress, cancellationToken);

	/// <inheritdoc />
	public async Task<FileSpace> SpaceAsync(string path, CancellationToken cancellationToken)
	{
		SftpSpace space = await this.client.SpaceAsync(path, cancellationToken).ConfigureAwait(false);

		// A null answer is passed on as null, for a server that cannot report free space.
		return space == null ? null : new FileSpace(space.Free, space.Total);
	}

	/// <inheritdoc />
	public Task<string> ReadLinkAsync(string path, CancellationToken cancellationToken) =>
		this.client.ReadLinkAsync(path, cancellationToken);

	/// <inheritdoc />
	public Task CreateLinkAsync(string path, string target, CancellationToken cancellationToken) =>
		this.client.SymbolicLinkAsync(path, target, cancellationToken);

	/// <inheritdoc />
	public Task SetModifiedAsync(string path, DateTimeOffset modified, CancellationToken cancellationToken) =>
		this.client.SetStatAsync(path, new SftpAttributes { Accessed = modified, Modified = modified }, cancellationToken);

	/// <inheritdoc />
	public ValueTask DisposeAsync() => this.client.DisposeAsync();

	/// <summary>The item one entry of a folder answers for.</summary>
	private static FileItem Item(string name, string path, SftpAttributes attributes, string owner, string group, bool isDirectory) =>
		new(name,
			path,
			isDirectory,
			attributes.Size ?? 0,
			attributes.Modified,
			attributes.Mode is { } mode ? RemotePath.ModeText(mode) : string.Empty,
			attributes.Mode is { } bits ? bits & 0xFFFu : null,
			owner,
			group,
			attributes.IsSymbolicLink);

	/// <summary>The owner and the group one listing shows against an entry.</summary>
	/// <remarks>
	/// <para>
	/// The long name of an entry is laid out as "ls -l" writes it, with the owner and the group in
	/// the third and fourth columns, as the server itself names them. Where the long name is not
	/// laid out so, the numbers stand in for the names.
	/// </para>
	/// </remarks>
	private static (string Owner, string Group) Owners(SftpEntry entry)
	{
		string[] columns = entry.LongName.Split(' ', StringSplitOptions.RemoveEmptyEntries);

		// Five or more columns with a ten-letter first column mark an "ls -l" layout; anything
		// else falls back to the numeric ids.
		return columns.Length >= 5 && columns[0].Length >= 10
			? (columns[2], columns[3])
			: (entry.Attributes.UserId?.ToString() ?? string.Empty, entry.Attributes.GroupId?.ToString() ?? string.Empty);
	}
}
