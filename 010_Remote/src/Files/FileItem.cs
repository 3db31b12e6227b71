namespace Remote.Files;

/// <summary>One entry of a remote folder — a file, a folder, or a link.</summary>
/// <param name="Name">The entry's name within its folder.</param>
/// <param name="FullPath">The entry's full path.</param>
/// <param name="IsDirectory">Whether the entry is a folder.</param>
/// <param name="Size">The size in bytes; zero for folders.</param>
/// <param name="Modified">The date of modification, when the protocol reports one.</param>
/// <param name="Attributes">The rights to read, write and run, as the nine letters <see cref="RemotePath.ModeText"/> writes.</param>
/// <param name="Mode">The POSIX mode, twelve bits, where the protocol has one.</param>
/// <param name="Owner">The owner, as the protocol names it.</param>
/// <param name="Group">The group the entry belongs to, as the protocol names it.</param>
/// <param name="IsLink">Whether the entry is a link.</param>
/// <param name="LinkTarget">The path a link points at.</param>
public sealed record FileItem(
	string Name,
	string FullPath,
	bool IsDirectory,
	long Size,
	System.DateTimeOffset? Modified,
	string Attributes = "",
	uint? Mode = null,
	string Owner = "",
	string Group = "",
	bool IsLink = false,
	string LinkTarget = null);

/// <summary>What a volume can hold, and how much of it is free.</summary>
/// <param name="Free">The bytes a caller may use.</param>
/// <param name="Total">The bytes the volume holds in all.</param>
public sealed record FileSpace(long Free, long Total);

/// <summary>Paths on the remote file system.</summary>
/// <remarks>
/// <para>
/// The remote path is a string of its own and never one of the machine running the program: its
/// separator is "/", whatever the separator of the system running the program happens to be.
/// It is manipulated with this class only.
/// </para>
/// </remarks>
public static class RemotePath
{
	/// <summary>Appends a name to a folder.</summary>
	/// <param name="directory">The folder.</param>
	/// <param name="name">The name.</param>
	public static string Combine(string directory, string name)
	{
		// A name that begins with "/" is taken whole and the folder is dropped, so "/etc" joined
		// to "/home/a" gives "/etc".
		if (name.StartsWith('/'))
		{
			return name;                                           // an absolute path answers for itself
		}

		// A folder ending in "/" takes the name directly, so "/" and "x" give "/x" and never
		// "//x".
		return directory.EndsWith('/') ? directory + name : directory + "/" + name;
	}

	/// <summary>The folder a path is in; "/" for a path that is one of the root's own.</summary>
	/// <param name="path">The path.</param>
	public static string Parent(string path)
	{
		// Trailing separators are cut so "/a/b/" reads as "/a/b"; a lone "/" is kept as it is,
		// since trimming it would leave nothing.
		string folded = path.Length > 1 ? path.TrimEnd('/') : path;
		int separator = folded.LastIndexOf('/');

		// A separator at index 0 or none at all means the path sits under the root or has no
		// folder, so both give "/"; "/a" gives "/" and "/a/b" gives "/a".
		return separator <= 0 ? "/" : folded.Substring(0, separator);
	}

	/// <summary>The last name on the path.</summary>
	/// <param name="path">The path.</param>
	public static string Name(string path)
	{
		string folded = path.Length > 1 ? path.TrimEnd('/') : path;

		// With no separator LastIndexOf gives -1 and the whole text is the name; "/" itself gives
		// an empty name.
		return folded.Substring(folded.LastIndexOf('/') + 1);
	}

	/// <summary>Nine letters, as "ls -l" writes them — the rights of the owner, its group and everyone else, read, write, run; a set-id or sticky bit shows in the run letter, a capital where the run is withheld.</summary>
	/// <param name="mode">The POSIX mode.</param>
	public static string ModeText(uint mode)
	{
		char[] letters = new char[9];

		for (int i = 0; i < 9; i++)
		{
			// Bit 0x100 is the owner's read right, and each later letter shifts one bit lower, so
			// 0x1ED (0755) gives "rwxr-xr-x".
			letters[i] = (mode & (0x100u >> i)) != 0 ? "rwx"[i % 3] : '-';
		}

		// The set-user-id, set-group-id and sticky bits are laid over the run letters after the
		// nine are written, so they must come last; 0x9ED (04755) gives "rwsr-xr-x".
		if ((mode & 0x800u) != 0) { letters[2] = letters[2] == 'x' ? 's' : 'S'; }
		if ((mode & 0x400u) != 0) { letters[5] = letters[5] == 'x' ? 's' : 'S'; }
		if ((mode & 0x200u) != 0) { letters[8] = letters[8] == 'x' ? 't' : 'T'; }

		return new string(letters);
	}

	/// <summary>The mode that nine letters show, or ten with the kind of entry first; null where they show none.</summary>
	/// <param name="text">The letters.</param>
	public static uint? ParseModeText(string text)
	{
		// Ten letters, as "ls -l" writes them, carry the kind of entry first, such as "d" or "l",
		// and that letter is dropped.
		if (text.Length == 10)
		{
			text = text.Substring(1);                              // the kind of entry, which is not a right
		}

		if (text.Length != 9)
		{
			return null;
		}

		uint mode = 0;

		for (int i = 0; i < 9; i++)
		{
			char c = text[i];
			// Only the third, sixth and ninth letters can carry a special bit, matching the places
			// ModeText writes one.
			uint special = i switch { 2 => 0x800u, 5 => 0x400u, 8 => 0x200u, _ => 0 };

			// A lower-case "s" or "t" sets the run bit as well as the special bit, so the text is
			// the exact reverse of ModeText.
			if (c is 'r' or 'w' or 'x' or 's' or 't')
			{
				mode |= 0x100u >> i;
			}
			else if (c != '-' && c != 'S' && c != 'T')
			{
				return null;
			}

			if (c is 'S' or 'T' or 's' or 't')
			{
				mode |= special;
			}
		}

		return mode;
	}

	/// <summary>A path between apostrophes that read no further into the command line.</summary>
	/// <param name="path">The path.</param>
	public static string Quote(string path) => "'" + path.Replace("'", "'\\''") + "'";
}
