using System.Globalization;
using System.IO;
using System.Text;

using Remote.Ssh;

namespace Remote.Files;

/// <summary>
/// Handles every file operation by starting one command at a time in the remote operating system's shell, the way a
/// person would at the command prompt with mkdir, rm, chmod, ls, and the rest. Nothing of the server has to run but the
/// ordinary shell and its utilities, which makes this dialect the one to use where simply nothing is installed into the
/// server at all. Every file that appears here carries only what a long listing prints: the name, the size, the modified
/// time, the permissions, the owner and group, and where a link points.
/// </summary>
public sealed class ShellFiles(SshConnection connection, Func<string, CancellationToken, Task<(SshChannel Channel, byte[] Received)>>? open = null, string? user = null) : IRemoteFiles
{
	private readonly string? account = user;

	/// <summary>The shell the commands run in, as the given user where there is one.</summary>
	public RemoteShell Shell { get; } = new(connection, open, user);

	public string Protocol => account != null ? $"Shell commands as {account}" : "Shell commands";

	/// <inheritdoc/>
	public bool Limited => true;

	public async Task<string> HomeAsync(CancellationToken cancellationToken) => (await RunAsync("pwd", cancellationToken).ConfigureAwait(false)).Trim();

	public async Task<string> ResolveAsync(string path, CancellationToken cancellationToken) =>
		(await RunAsync("cd -- " + RemotePath.Quote(path) + " && pwd", cancellationToken).ConfigureAwait(false)).Trim();

	public async Task<IReadOnlyList<FileItem>> ListAsync(string path, CancellationToken cancellationToken)
	{
		// LC_ALL=C fixes the English month names and the column layout ParseLine and ParseDate
		// expect.
		string text = await RunAsync("cd -- " + RemotePath.Quote(path) + " && TZ=UTC LC_ALL=C ls -la", cancellationToken).ConfigureAwait(false);
		return [.. text.Split('\n').Select(line => Remote.Files.ShellFiles.ParseLine(line.TrimEnd('\r'), path)).OfType<FileItem>().Where(item => item.Name is not "." and not "..")];
	}

	public async Task<FileItem> StatAsync(string path, CancellationToken cancellationToken)
	{
		// -d describes a folder itself rather than its contents, and -L follows a link so the
		// answer is about the target.
		string text = await RunAsync("TZ=UTC LC_ALL=C ls -ladL -- " + RemotePath.Quote(path), cancellationToken).ConfigureAwait(false);
		string line = text.Split('\n')[0].TrimEnd('\r');
		FileItem item = Remote.Files.ShellFiles.ParseLine(line, RemotePath.Parent(path)) ?? throw new SshException($"The server's answer about {path} cannot be read.");
		// The listing prints the path as given, so the name and full path are replaced with the
		// ones asked for.
		return item with { Name = RemotePath.Name(path), FullPath = path };
	}

	public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken) => RunAsync("mkdir -- " + RemotePath.Quote(path), cancellationToken);

	public Task DeleteFileAsync(string path, CancellationToken cancellationToken) => RunAsync("rm -f -- " + RemotePath.Quote(path), cancellationToken);

	public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken) => RunAsync("rmdir -- " + RemotePath.Quote(path), cancellationToken);

	public Task RenameAsync(string from, string to, CancellationToken cancellationToken) =>
		RunAsync("mv -- " + RemotePath.Quote(from) + " " + RemotePath.Quote(to), cancellationToken);

	public Task SetModeAsync(string path, uint mode, CancellationToken cancellationToken) =>
		RunAsync("chmod " + Convert.ToString(mode & 4095, 8) + " -- " + RemotePath.Quote(path), cancellationToken);

	public Task SetOwnerAsync(string path, string owner, string group, CancellationToken cancellationToken)
	{
		// Names are limited to letters, digits, '-', '.' and '_' because they go into the command
		// unquoted.
		static bool Name(string text) => text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
		if (!Name(owner) || !Name(group) || (owner.Length is 0 && group.Length is 0))
		{
			throw new SshException("An owner or group is a name or a number, without spaces or punctuation.");
		}

		// An empty group leaves the group unchanged; an empty owner with a group gives ":group",
		// which changes only the group.
		return RunAsync($"chown {owner}{(group.Length > 0 ? ":" + group : "")} -- {RemotePath.Quote(path)}", cancellationToken);
	}

	public async Task DownloadAsync(string path, Stream destination, long offset, IProgress<long>? progress, CancellationToken cancellationToken)
	{
		// tail counts bytes from one, so resuming after 100 bytes asks for +101.
		string command = offset > 0 ? $"tail -c +{offset + 1} -- {RemotePath.Quote(path)}" : "cat -- " + RemotePath.Quote(path);
		(SshChannel channel, byte[] received) = await OpenAsync(command, cancellationToken).ConfigureAwait(false);
		await using (channel.ConfigureAwait(false))
		{
			// Bytes the shell already sent while the channel was opening belong at the start of
			// the file and are written first.
			if (received.Length > 0)
			{
				await destination.WriteAsync(received, cancellationToken).ConfigureAwait(false);
				progress?.Report(received.Length);
			}

			byte[] buffer = new byte[65536];
			while (await channel.ReadAsync(buffer, cancellationToken).ConfigureAwait(false) is var read and > 0)
			{
				await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
				progress?.Report(read);
			}

			await FinishAsync(channel, command, cancellationToken).ConfigureAwait(false);
		}
	}

	public async Task UploadAsync(Stream source, string path, long offset, IProgress<long>? progress, CancellationToken cancellationToken)
	{
		// A positive offset appends to what is there, which assumes the remote file already holds
		// exactly that many bytes; the offset itself is not sent.
		string command = $"cat {(offset > 0 ? ">>" : ">")} {RemotePath.Quote(path)}";
		(SshChannel channel, _) = await OpenAsync(command, cancellationToken).ConfigureAwait(false);
		await using (channel.ConfigureAwait(false))
		{
			byte[] buffer = new byte[32768];
			try
			{
				int read;
				while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
				{
					await channel.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
					progress?.Report(read);
				}

				// cat only ends and reports its status once it sees end of input; reading to the
				// end then drains any output before the exit status is checked.
				await channel.SendEofAsync(cancellationToken).ConfigureAwait(false);
				while (await channel.ReadAsync(buffer, cancellationToken).ConfigureAwait(false) > 0)
				{
				}
			}
			catch (SshException)
			{
				// A command that stopped early says why better than the broken channel does.
				await channel.Completion.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
				// Only a known non-zero exit replaces the channel error, with the command's own
				// complaint; otherwise the original exception is rethrown.
				if (channel.ExitStatus is not null and not 0)
				{
					await FinishAsync(channel, command, cancellationToken).ConfigureAwait(false);
				}

				throw;
			}

			await FinishAsync(channel, command, cancellationToken).ConfigureAwait(false);
		}
	}

	public async Task<FileSpace?> SpaceAsync(string path, CancellationToken cancellationToken)
	{
		try
		{
			// -P keeps each filesystem on one line, even with a long device name, and -k fixes the
			// unit at 1024 bytes; the second line holds device, total, used and available.
			string[] words = (await RunAsync("LC_ALL=C df -Pk -- " + RemotePath.Quote(path), cancellationToken).ConfigureAwait(false))
				.Split('\n').ElementAtOrDefault(1)?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
			// Any shape other than expected gives null, the same as a failed command, so missing
			// space figures never stop the caller.
			return words.Length >= 4 && long.TryParse(words[1], out long total) && long.TryParse(words[3], out long free)
				? new FileSpace(free * 1024, total * 1024) : null;
		}
		catch (SshException)
		{
			return null;
		}
	}

	public ValueTask DisposeAsync() => ValueTask.CompletedTask;

	private Task<(SshChannel Channel, byte[] Received)> OpenAsync(string command, CancellationToken cancellationToken) => Shell.OpenAsync(command, cancellationToken);

	public async Task<string> ReadLinkAsync(string path, CancellationToken cancellationToken) =>
		(await RunAsync("readlink -- " + RemotePath.Quote(path), cancellationToken).ConfigureAwait(false)).TrimEnd('\r', '\n');

	public Task CreateLinkAsync(string path, string target, CancellationToken cancellationToken) =>
		RunAsync("ln -s -- " + RemotePath.Quote(target) + " " + RemotePath.Quote(path), cancellationToken);

	public Task SetModifiedAsync(string path, DateTimeOffset modified, CancellationToken cancellationToken)
	{
		string stamp = modified.UtcDateTime.ToString("yyyyMMddHHmm.ss", CultureInfo.InvariantCulture);
		return RunAsync("TZ=UTC touch -t " + stamp + " -- " + RemotePath.Quote(path), cancellationToken);
	}

	private Task<string> RunAsync(string command, CancellationToken cancellationToken) => Shell.RunAsync(command, cancellationToken);

	private static Task FinishAsync(SshChannel channel, string command, CancellationToken cancellationToken) => RemoteShell.FinishAsync(channel, command, cancellationToken);

	/// <summary>Reads one entry of a long directory listing into an item, skipping a header and anything not laid out that way.</summary>
	/// <param name="line">The line of the listing.</param>
	/// <param name="directory">where the entry is, since the listing itself never spells the whole way</param>
	internal static FileItem? ParseLine(string line, string directory)
	{
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		// A header such as "total 12" or an error line has fewer than nine words or an unknown
		// type letter, and is skipped rather than failing the whole listing.
		if (words.Length < 9 || words[0].Length < 10 || "-dlbcps".IndexOf(words[0][0]) < 0)
		{
			return null;
		}

		// A device file prints two numbers where the size stands, which moves the size one field on.
		int metadata = 4;
		// Device files print "major, minor" before the date, so a trailing comma on the fifth
		// field means the size stands one field later and the date starts one later too.
		if (words[4].EndsWith(',') && words.Length >= 10)
		{
			metadata = 5;
		}

		// The name is cut from the raw line, not from the split words, so runs of spaces inside a
		// name survive; this skips the mode, links, owner, group, size and three date fields.
		int index = 0;
		foreach (int _ in Enumerable.Range(0, metadata + 4))
		{
			while (index < line.Length && line[index] == ' ')
			{
				index++;
			}
			while (index < line.Length && line[index] != ' ')
			{
				index++;
			}
		}

		// The character after the last skipped field is the single separating space, hence the +1;
		// a line that ends there yields an empty name and is dropped below.
		string name = index < line.Length ? line[(index + 1)..] : "";
		string? link = null;
		bool symbolic = words[0][0] == 'l';
		if (symbolic)
		{
			// Only the first " -> " splits name from target, so a target holding that text stays
			// whole, while a name holding it would be cut short.
			int arrow = name.IndexOf(" -> ", StringComparison.Ordinal);
			if (arrow > 0)
			{
				link = name[(arrow + 4)..];
				name = name[..arrow];
			}
		}

		if (name.Length is 0)
		{
			return null;
		}

		_ = long.TryParse(words[metadata], out long size);
		return new FileItem(
			name,
			RemotePath.Combine(directory, name),
			words[0][0] == 'd' || (symbolic && link != null && link.EndsWith('/')),
			size,
			ParseDate(words[metadata + 1], words[metadata + 2], words[metadata + 3]),
			words[0][1..10],
			RemotePath.ParseModeText(words[0][..10]),
			words[2],
			words[3],
			symbolic,
			link);
	}

	/// <summary>
	/// Reads the date the listing printed, which is a clock in this year for a recent file and one from the correct year
	/// for an old file.
	/// </summary>
	/// <param name="timeOrYear">what stands where the time would</param>
	private static DateTimeOffset? ParseDate(string month, string day, string timeOrYear)
	{
		int m = Array.IndexOf([
				"Jan",
				"Feb",
				"Mar",
				"Apr",
				"May",
				"Jun",
				"Jul",
				"Aug",
				"Sep",
				"Oct",
				"Nov",
				"Dec"], month) + 1;
		if (m is 0 || !int.TryParse(day, out int d))
		{
			return null;
		}

		try
		{
			if (timeOrYear.Contains(':'))
			{
				string[] words = timeOrYear.Split(':');
				DateTime now = DateTime.UtcNow;
				// An impossible day such as 30 Feb throws ArgumentOutOfRangeException here, which
				// the catch turns into an unknown date.
				DateTime stamp = new(now.Year, m, d, int.Parse(words[0]), int.Parse(words[1]), 0, DateTimeKind.Utc);
				// A clock time carries no year, so the current year is assumed and moved back one
				// when that lands more than two days ahead, as a file stamped in December and read
				// in January would.
				return stamp > now.AddDays(2) ? stamp.AddYears(-1) : stamp;
			}

			return new DateTime(int.Parse(timeOrYear), m, d, 0, 0, 0, DateTimeKind.Utc);
		}
		catch (Exception exception) when (exception is FormatException or ArgumentOutOfRangeException)
		{
			return null;
		}
	}
}

/// <summary>
/// Handles the computer this program itself is on, which has no server and no protocol, so a listing and a path on it
/// are read straight from the file system.
/// </summary>
public static class LocalFiles
{
	public static IReadOnlyList<FileItem> List(string path)
	{
		List<FileItem> items = [];
		// The enumeration itself can still throw for an unreadable folder; only a failure
		// describing one entry is skipped.
		foreach (FileSystemInfo entry in new DirectoryInfo(path).EnumerateFileSystemInfos())
		{
			try
			{
				items.Add(Item(entry));
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
			}
		}

		return items;
	}

	/// <summary>Describes one entry from what the file system itself reports about it.</summary>
	/// <param name="entry">the file or the folder</param>
	public static FileItem Item(FileSystemInfo entry) => new(
		entry.Name,
		entry.FullName,
		entry is DirectoryInfo,
		entry is FileInfo file ? file.Length : 0,
		new DateTimeOffset(entry.LastWriteTimeUtc),
		AttributeText(entry.Attributes),
		null,
		"",
		"",
		entry.LinkTarget != null,
		entry.LinkTarget);

	/// <summary>The mounted disks an ordinary computer offers where a remote one offers its one root.</summary>
	public static IReadOnlyList<string> Drives() => [.. DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => drive.RootDirectory.FullName)];

	/// <summary>The free and the total space around a folder, or null where the file system does not answer.</summary>
	/// <param name="path">Somewhere on the file system, a folder or a file.</param>
	public static FileSpace? Space(string path)
	{
		try
		{
			// The space is that of the drive holding the path's root, so a relative path is made
			// full first.
			DriveInfo drive = new(Path.GetPathRoot(Path.GetFullPath(path))!);
			return new FileSpace(drive.AvailableFreeSpace, drive.TotalSize);
		}
		catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	private static string AttributeText(FileAttributes attributes)
	{
		StringBuilder text = new();
		if (attributes.HasFlag(FileAttributes.ReadOnly))
		{
			text.Append('R');
		}

		if (attributes.HasFlag(FileAttributes.Hidden))
		{
			text.Append('H');
		}

		if (attributes.HasFlag(FileAttributes.System))
		{
			text.Append('S');
		}

		if (attributes.HasFlag(FileAttributes.Archive))
		{
			text.Append('A');
		}

		return text.ToString();
	}
}
