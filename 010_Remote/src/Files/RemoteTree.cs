using System.Buffers;
using System.Text;

using Remote.Ssh;

namespace Remote.Files;

/// <summary>
/// Folder-wide work done by one command on the host: totals, permission changes
/// by mask, ownership changes, copies, moves and recursive tree lists, and the
/// host's account tables. Paths are single-quoted for the shell, so a weird name
/// remains data all the way through the command line.
/// </summary>
public static class RemoteTree
{
    /// <summary>
    /// Largest number of items one recursive total counts when the host is walked
    /// item by item. Past it the figure stops and says it stopped, rather than
    /// walking an unbounded remote tree.
    /// </summary>
    public const int WalkLimit = 50_000;

    private const string AccountsDivider = "---WELRADEX-REMOTE-GROUPS---";

    /// <summary>
    /// The account page one command returns: the passwd database, then the group
    /// database after an explicit divider. getent, when present, also consults NIS
    /// and LDAP; the shared-file fallback has to read both databases itself. The
    /// divider is one command's framing convention - never shown, never saved as
    /// an account name.
    /// </summary>
    internal const string AccountsCommand =
        "(getent passwd || cat /etc/passwd) 2>/dev/null; " +
        "echo " + AccountsDivider + "; " +
        "(getent group || cat /etc/group) 2>/dev/null";

    /// <summary>
    /// awk program that groups a long listing by mode, owner and group, counting
    /// the entries and summing the sizes of regular files: one record per group,
    /// fields in a fixed order, parsed in C#.
    /// </summary>
    private const string SummaryScript =
        "NF >= 5 && length($1) >= 10 && $2 ~ /^[0-9]+$/ && substr($1, 1, 1) ~ /^[-dbcps]$/ { " +
            "k = substr($1, 1, 10) \" \" $3 \" \" $4; n[k]++; if (substr($1, 1, 1) == \"-\") s[k] += $5 } " +
        "END { for (k in n) print n[k], s[k] + 0, k }";

    /// <summary>
    /// Totals over items and everything under the folders among them. Links are
    /// never followed, so a link among them cannot send the walk anywhere. A shell
    /// does it in one command; otherwise the folders are walked one by one. The
    /// summary says whether the figure is the whole of what was counted, or
    /// stopped early.
    /// </summary>
    public static async Task<TreeSummary> SummarizeAsync(IRemoteFiles files, RemoteShell? shell,
        IReadOnlyList<FileItem> items, bool recursive, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        var summary = new TreeSummary();
        foreach (var item in items)
            summary.Add(item);

        var folders = recursive ? Folders(items) : null;
        if (folders is null || folders.Count == 0)
            return summary;

        if (shell is not null)
        {
            try
            {
                // LC_ALL=C fixes the column layout of ls. Its errors are discarded, so an
                // unreadable subfolder only leaves its entries out of the count.
                var listing = await shell.RunAsync(
                    $"LC_ALL=C ls -lAR -- {Paths(folders)} 2>/dev/null | awk {RemotePath.Quote(SummaryScript)}",
                    cancellationToken).ConfigureAwait(false);
                foreach (var line in listing.Split('\n'))
                {
                    var fields = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Each awk record is "count size mode owner group". A line with any other
                    // shape, or a mode the parser rejects, is skipped and not counted.
                    if (fields.Length != 5 || !int.TryParse(fields[0], out var entries) ||
                        !long.TryParse(fields[1], out var size) ||
                        RemotePath.ParseModeText(fields[2]) is not { } mode) continue;
                    // The first character of the mode is 'd' for folders, so directory entries are
                    // told apart from files. Only regular files added size in the awk script.
                    summary.Add(mode, fields[3], fields[4], fields[2][0] is 'd', size, entries);
                }
                progress?.Report(summary.Count);
                return summary;
            }
            catch (SshException e) when (e is not SshDisconnectedException)
            {
                // Commands were refused or the output was unusable. Counting still
                // has to work, the way it always did before this path existed.
            }
        }

        foreach (var folder in folders)
        {
            // A folder that cannot be listed marks the total as incomplete instead of failing, and
            // the walk moves on to the next folder.
            await WalkAsync(files, folder.FullPath, async child =>
            {
                summary.Add(child);
                // Progress is reported every 200 entries, so a large walk does not flood the
                // caller with reports.
                if (summary.Count % 200 == 0) progress?.Report(summary.Count);
                // Complete turns false once the limit is reached. Returning false then stops
                // WalkAsync at every level of the recursion.
                if (summary.Count >= WalkLimit) summary.Complete = false;
                await Task.CompletedTask.ConfigureAwait(false);
                return summary.Count < WalkLimit;
            }, () => summary.Complete = false, cancellationToken).ConfigureAwait(false);
        }

        progress?.Report(summary.Count);
        return summary;
    }

    /// <summary>
    /// Changes the permissions of the chosen items by mask: the set's bits are
    /// added, then the clear's bits are removed. For a recursive change, folders
    /// and entries that are already executable also gain the execute bit beside
    /// each read bit asked for, since a folder without its search bit is not what
    /// anyone meant. A shell turns the tree with one chmod; links are changed one
    /// by one.
    /// </summary>
    public static async Task ApplyModeAsync(IRemoteFiles files, RemoteShell? shell, IReadOnlyList<FileItem> items,
        uint set, uint clear, bool recursive, CancellationToken cancellationToken)
    {
        set &= 0x1ff;
        // Clear never removes a bit that set also asks for. With set 0o644 and clear 0o666, clear
        // keeps only 0o022, so the set wins where the two overlap.
        clear &= 0x1ff & ~set;
        // Both masks are reduced to the nine permission bits, so setuid, setgid and sticky are
        // never touched. A change that leaves nothing to add or remove sends no request at all.
        if (set == 0 && clear == 0) return;

        var deep = recursive && Folders(items).Count > 0;
        IReadOnlyList<FileItem> left = items;
        if (deep && shell is not null)
        {
            // chmod's own recursion repeats the given mask into a folder it finds,
            // and a link is changed as its target, never as itself.
            try
            {
                // Links are left out of the chmod so that their targets are not changed through
                // them. The links are then handled one by one in the loop below.
                await shell.RunAsync($"chmod -R {Symbolic(set, clear, true)} -- {Paths(items.Where(i => !i.IsLink))}", cancellationToken)
                    .ConfigureAwait(false);
                var rest = new List<FileItem>();
                rest.AddRange(items.Where(i => i.IsLink));
                left = rest;
            }
            catch (SshCommandsUnavailableException) { }
        }

        foreach (var item in left)
        {
            // For a link, and for an item whose mode is not known, the mode is read again by stat.
            // If it is still unknown, 0 is used as the base, so the written value is built from
            // the masks alone.
            var mode = item.IsLink || item.Mode is not { } current
                ? (await files.StatAsync(item.FullPath, cancellationToken).ConfigureAwait(false)).Mode ?? 0
                : item.Mode.Value;
            await WriteEntryAsync(item.FullPath, mode, item.IsDirectory, deep).ConfigureAwait(false);
            if (deep && item.IsDirectory && !item.IsLink)
                await WalkAsync(files, item.FullPath, async child =>
                {
                    await WriteEntryAsync(child.FullPath, child.Mode ?? 0, child.IsDirectory, true).ConfigureAwait(false);
                    return true;
                }, null, cancellationToken).ConfigureAwait(false);
        }

        async Task WriteEntryAsync(string entry, uint mode, bool folder, bool enter)
        {
            // The execute beside each read is added only on a recursive change. Clear is applied
            // last, so it overrides both set and that execute. Mode 0o600 on a folder with set
            // 0o044 and clear 0 gives 0o655.
            var value = (mode | set | (enter ? Enter(mode, folder, set, clear) : 0)) & ~clear;
            // Entries already holding the wanted value get no SETSTAT request, which keeps a walk
            // over a large tree to the entries that really change.
            if (value != mode)
                await files.SetModeAsync(entry, value, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The execute bits needed to look inside: one beside each read bit asked for,
    /// given only to folders or to entries that are already executable, and left
    /// out where the same change also asks to clear it.
    /// </summary>
    private static uint Enter(uint mode, bool directory, uint set, uint clear)
    {
        uint value = 0;
        // 0b001_001_001 is the execute bit of each of user, group and other. Any one of them makes
        // a plain file count as already executable.
        if (directory || (mode & 0b001_001_001) != 0)
        {
            foreach (var shift in new[] { 6, 3, 0 })
                if ((set & (0b100 << shift)) != 0 && (clear & (0b1u << shift)) == 0)
                    value |= 0b1u << shift;
        }
        return value;
    }

    /// <summary>
    /// chmod's own relative form of the same change: the bits asked for, the ones
    /// taken away, and - for a recursive change - the conditional execute, which
    /// sets execute on folders and on anything already executable.
    /// </summary>
    public static string Symbolic(uint set, uint clear, bool recursive)
    {
        string Letters(uint bits)
            => $"{((bits & 0b100) != 0 ? "r" : "")}{((bits & 0b010) != 0 ? "w" : "")}{((bits & 0b001) != 0 ? "x" : "")}";

        var parts = new List<string>();
        foreach (var (symbol, shift) in new[] { ('u', 6), ('g', 3), ('o', 0) })
        {
            var give = Letters(set >> shift);
            // X is added only when the letters give read without execute and that class's execute
            // is not being cleared. With set 0o750, clear 0o007 and recursive, the result is
            // "u+rwx,g+rx,o-rwx".
            if (recursive && give.Contains('r') && !give.Contains('x') && (clear >> shift & 1) == 0) give += "X";
            var take = Letters(clear >> shift);
            if (give.Length > 0) parts.Add($"{symbol}+{give}");
            if (take.Length > 0) parts.Add($"{symbol}-{take}");
        }
        // A class with nothing to give and nothing to take adds no part, so the result is empty
        // only when both masks are zero. ApplyModeAsync has already returned before that case.
        return string.Join(',', parts);
    }

    /// <summary>
    /// Changes the owner and/or group of the chosen items, with the same recursive
    /// reach as the mode. Without a shell, a name is first turned into its number
    /// from the host's account tables, since SFTP carries ids only.
    /// </summary>
    public static async Task ApplyOwnerAsync(IRemoteFiles files, RemoteShell? shell, IReadOnlyList<FileItem> items,
        string owner, string group, bool recursive, RemoteAccounts accounts, CancellationToken cancellationToken)
    {
        if (owner.Length == 0 && group.Length == 0) return;
        // The names go unquoted into the chown or chgrp command line, so only names that
        // IsAccountName accepts may reach it.
        if (!IsAccountName(owner) || !IsAccountName(group))
            throw new SshException("An owner or group is a name or a number, without spaces or punctuation.");
        var deep = recursive && Folders(items).Count > 0;
        if (shell is not null)
        {
            try
            {
                // When there is no owner, the group is changed with chgrp. -h changes a link
                // itself and not its target.
                var command = owner.Length > 0
                    ? $"chown {(deep ? "-R " : "")}-h {owner}{(group.Length > 0 ? ":" + group : "")}"
                    : $"chgrp {(deep ? "-R " : "")}-h {group}";
                await shell.RunAsync(command + " -- " + Paths(items), cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (SshCommandsUnavailableException) { }
        }

        // Without a shell the new ids go straight into SFTP's setstat, which writes
        // them as numbers and changes nothing else. A name is resolved once here so
        // the recursion below does not look it up again and again.
        var user = RemoteAccounts.Number(accounts.Users, owner);
        // Resolved once here so the recursion below does not look the name up again.
        var groupId = RemoteAccounts.Number(accounts.Groups, group);
        async Task ApplyAsync(FileItem item)
        {
            await files.SetOwnerAsync(item.FullPath, user, groupId, cancellationToken).ConfigureAwait(false);
            if (deep && item.IsDirectory && !item.IsLink)
                await WalkAsync(files, item.FullPath, async child =>
                {
                    await files.SetOwnerAsync(child.FullPath, user, groupId, cancellationToken).ConfigureAwait(false);
                    return true;
                }, null, cancellationToken).ConfigureAwait(false);
        }
        foreach (var item in items)
            await ApplyAsync(item).ConfigureAwait(false);
    }

    /// <summary>
    /// A name or numeric id a chown or chgrp argument accepts: letters, digits,
    /// and the punctuation both spellings of an account name use, with nothing to
    /// start the argument the way an option would.
    /// </summary>
    public static bool IsAccountName(string name)
        => name.Length <= 64 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-' or '$')
           && !name.StartsWith('-');

    /// <summary>
    /// The host's account tables, read over one command when there is a shell and
    /// from the passwd and group files over SFTP when there is not. A host with
    /// neither readable gives no accounts.
    /// </summary>
    public static async Task<RemoteAccounts> AccountsAsync(IRemoteFiles files, RemoteShell? shell, CancellationToken cancellationToken)
    {
        if (shell is not null)
        {
            try
            {
                var page = await shell.RunAsync(AccountsCommand, cancellationToken).ConfigureAwait(false);
                var parts = page.Split(AccountsDivider);
                // The shell's page is used only when the divider split it in two and at least one
                // user was parsed. Anything else falls through to reading the files over SFTP.
                if (parts.Length == 2 && RemoteAccounts.Parse(parts[0]) is { Count: > 0 } users)
                    return new RemoteAccounts(users, RemoteAccounts.Parse(parts[1]));
            }
            catch (SshException e) when (e is not SshDisconnectedException) { }
        }

        try
        {
            async Task<string> Read(string path)
            {
                var stream = new MemoryStream();
                try
                {
                    await files.DownloadAsync(path, stream, cancellationToken: cancellationToken).ConfigureAwait(false);
                    // At most 4 MiB is decoded. GetBuffer avoids a copy, and its length is bounded
                    // by stream.Length so unused buffer space is never read.
                    return System.Text.Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)Math.Min(stream.Length, 4 << 20));
                }
                finally { await stream.DisposeAsync(); }
            }
            var users = RemoteAccounts.Parse(await Read("/etc/passwd").ConfigureAwait(false));
            return new RemoteAccounts(users, RemoteAccounts.Parse(await Read("/etc/group").ConfigureAwait(false)));
        }
        catch (SshException e) when (e is not SshDisconnectedException)
        {
            return RemoteAccounts.None;
        }
    }

    /// <summary>
    /// One item copied over another, with its contents when that is what it is:
    /// through the shell's own recursive copy where there is one, which keeps the
    /// modes and times and never follows a link. Without shell commands the item
    /// is copied through SFTP instead, which also carries the modes across.
    /// </summary>
    public static async Task CopyAsync(IRemoteFiles files, RemoteShell? shell, FileItem from, string to, CancellationToken cancellationToken)
    {
        var folder = from.IsDirectory && !from.IsLink;
        if (shell is not null)
        {
            try
            {
                // When the target folder already exists, "from/." copies the contents into it.
                // Otherwise cp would nest the source folder inside the target.
                var contents = folder && await ExistsAsync(files, to, cancellationToken).ConfigureAwait(false);
                await shell.RunAsync(contents
                        ? $"cp -a -- {RemotePath.Quote(from.FullPath + "/.")} {RemotePath.Quote(to + "/")}"
                        : $"cp -a -- {RemotePath.Quote(from.FullPath)} {RemotePath.Quote(to)}", cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            catch (SshCommandsUnavailableException) { }
        }
        await CopyThroughAsync(files, from, to, cancellationToken).ConfigureAwait(false);
    }

    private static async Task CopyThroughAsync(IRemoteFiles files, FileItem from, string to, CancellationToken cancellationToken)
    {
        if (from.IsDirectory && !from.IsLink)
        {
            if (!await ExistsAsync(files, to, cancellationToken).ConfigureAwait(false))
                await files.CreateDirectoryAsync(to, cancellationToken).ConfigureAwait(false);
            foreach (var child in await files.ListAsync(from.FullPath, cancellationToken).ConfigureAwait(false))
                await CopyThroughAsync(files, child, RemotePath.Combine(to, child.Name), cancellationToken).ConfigureAwait(false);
            return;
        }

        // A file of whatever kind is read to its end and written again; the modes
        // follow afterwards. Through a temporary file, since SFTP has no other way
        // between two places on the host.
        var scratch = Path.Combine(Path.GetTempPath(), "WelradexRemote-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
        // DeleteOnClose removes the scratch file even when the download or upload throws.
        // CreateNew refuses to reuse a name that already exists.
        using (var stream = new FileStream(scratch, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 << 10,
                         FileOptions.DeleteOnClose | FileOptions.Asynchronous))
        {
            await files.DownloadAsync(from.FullPath, stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            // The stream is rewound so the upload starts at the first downloaded byte.
            stream.Position = 0;
            await files.UploadAsync(stream, to, 0, null, cancellationToken).ConfigureAwait(false);
            if (from.Mode is { } mode)
                await files.SetModeAsync(to, mode, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Moves one path to another, across whatever the two names span: SFTP's own
    /// rename where the server allows it, otherwise the shell's, which moves
    /// between folders exactly as a rename within one does.
    /// </summary>
    public static async Task MoveAsync(IRemoteFiles files, RemoteShell? shell, string from, string to, CancellationToken cancellationToken)
    {
        try
        {
            await files.RenameAsync(from, to, cancellationToken).ConfigureAwait(false);
        }
        catch (SshException e) when (shell is not null && e is not SshDisconnectedException)
        {
            try
            {
                await shell.RunAsync($"mv -- {RemotePath.Quote(from)} {RemotePath.Quote(to)}", cancellationToken).ConfigureAwait(false);
            }
            catch (SshCommandsUnavailableException)
            {
                // When shell commands are unavailable, the original rename error is rethrown with
                // its own stack, not the shell's.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
            }
        }
    }

    public static async Task<bool> ExistsAsync(IRemoteFiles files, string path, CancellationToken cancellationToken)
    {
        try
        {
            await files.StatAsync(path, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (SshException e) when (e is not SshDisconnectedException)
        {
            return false;
        }
    }

    /// <summary>
    /// A listing of everything under the root. A shell does it in a single find
    /// command whose records are NUL-separated; otherwise the host is walked one
    /// folder per request.
    /// </summary>
    public static async Task<RemoteListing> ListTreeAsync(IRemoteFiles files, RemoteShell? shell, string root,
        IProgress<int>? progress, CancellationToken cancellationToken)
    {
        var listing = new RemoteListing(root);

        // The trailing slash makes find enter the root even when the root is a link to a folder.
        var quoted = RemotePath.Quote(root.TrimEnd('/') + "/");
        if (shell is not null)
        {
            try
            {
                // Each record is a header, a path and a link target, each ended by
                // a NUL. Nothing needs escaping.
                var command = "LC_ALL=C find " + quoted + " -mindepth 1 " +
                    "-printf '%y %Y %s %T@ %m %u %g\\0%P\\0%l\\0' 2>/dev/null";
                var output = new StringBuilder();
                var nuls = 0;
                var told = 0;
                var first = true;
                var result = await shell.ExecuteAsync(command, piece =>
                    {
                        // Each received piece is joined to the previous one with a newline. A
                        // record that spans two pieces would gain that character.
                        if (!first) output.Append('\n');
                        first = false;
                        output.Append(piece);
                        nuls += piece.Count(c => c == '\0');
                        // Every record holds three NULs, so NULs divided by 3 counts the entries.
                        // Progress is reported every 500 entries.
                        if (nuls / 3 - told >= 500)
                        {
                            told = nuls / 3;
                            progress?.Report(told);
                        }
                    }, cancellationToken).ConfigureAwait(false);
                // A command that prints nothing and exits non-zero is one the
                // shell did not run, such as an unsupported printf conversion.
                if (nuls > 0 || result.Succeeded)
                {
                    listing.Read(output.ToString());
                    // Output that arrives with a failed exit is still kept, but the listing is
                    // marked incomplete.
                    listing.Complete = result.Succeeded;
                    progress?.Report(listing.Count);
                    return listing;
                }
            }
            catch (SshException e) when (e is not SshDisconnectedException) { }
        }

        await WalkTreeAsync(files, listing, root, progress, cancellationToken).ConfigureAwait(false);
        progress?.Report(listing.Count);
        return listing;
    }

    private static async Task WalkTreeAsync(IRemoteFiles files, RemoteListing listing, string root,
        IProgress<int>? progress, CancellationToken cancellationToken)
    {
        var waiting = new Queue<string>([root]);
        while (waiting.TryDequeue(out var folder))
        {
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<FileItem> children;
            try { children = await files.ListAsync(folder, cancellationToken).ConfigureAwait(false); }
            catch (SshException e) when (e is not SshDisconnectedException) { listing.Complete = false; continue; }
            listing.Add(folder, children);
            // The walk goes breadth first through a queue, so a deep tree cannot exhaust the call
            // stack.
            foreach (var child in children.Where(child => child.IsDirectory && !child.IsLink))
                waiting.Enqueue(child.FullPath);
            progress?.Report(listing.Count);
        }
    }

    private static List<FileItem> Folders(IReadOnlyList<FileItem> items)
        => items.Where(i => i.IsDirectory && !i.IsLink).ToList();

    private static string Paths(IEnumerable<FileItem> items)
        => string.Join(' ', items.Select(i => RemotePath.Quote(i.FullPath)));

    // Links are skipped and never followed.
    private static async Task<bool> WalkAsync(IRemoteFiles files, string path,
        Func<FileItem, Task<bool>> each, Action? unreadable, CancellationToken cancellationToken)
    {
        IReadOnlyList<FileItem> items;
        // Without an unreadable callback, a listing error propagates to the caller. With one, the
        // error is reported and the walk carries on.
        try { items = await files.ListAsync(path, cancellationToken).ConfigureAwait(false); }
        catch (SshException e) when (unreadable is not null && e is not SshDisconnectedException)
        {
            unreadable();
            return true;
        }

        foreach (var child in items)
        {
            if (child.IsLink) continue;
            if (!await each(child).ConfigureAwait(false)) return false;
            if (child.IsDirectory && !await WalkAsync(files, child.FullPath, each, unreadable, cancellationToken).ConfigureAwait(false))
                return false;
        }
        return true;
    }
}

/// <summary>
/// A change on the host, fed in as close to when it happens as the host can: the
/// shell's own watch in a channel of its own, so nothing already running is
/// touched. inotifywait is used where the host has it; elsewhere a Python or Perl
/// one, which uses the same inotify calls over the same channel. Only where
/// neither runs is <see cref="Supported"/> false, and the caller falls back to
/// looking again.
/// </summary>
public sealed class RemoteWatch : IAsyncDisposable
{
    public const string Watching = "watching", Changed = "changed", Unsupported = "unsupported";

    private const string Established = "Watches established";
    /// <summary>
    /// The same mask appears as a literal inside the Python and Perl scripts, so all three must
    /// change together.
    /// </summary>
    private const string Mask = "0xFCC"; // create, delete, move, attrib, close_write and the watches' own fate

    private const string Python =
        """
        import ctypes,os,select,sys
        d=sys.argv[1]
        if not isinstance(d,bytes):
         d=d.encode(sys.getfilesystemencoding(),"surrogateescape")
        try:
         c=ctypes.CDLL(None,use_errno=True)
         f=c.inotify_init()
         w=c.inotify_add_watch(f,d,0xFCC) if f>=0 else -1
        except Exception:
         w=-1
        if w<0:
         print("unsupported")
         sys.exit(3)
        print("watching")
        sys.stdout.flush()
        while True:
         r=select.select([f,0],[],[])[0]
         if 0 in r and not os.read(0,4096):
          break
         if f in r:
          os.read(f,65536)
          print("changed")
          sys.stdout.flush()

        """;

    // Raw syscalls through syscall(): the numbers differ by architecture. The
    // descriptor is then opened as a handle to read the events from.
    private const string Perl =
        """
        my %n=(x86_64=>[294,254],aarch64=>[26,27]);my $m=`uname -m`;chomp $m;my $n=$n{$m};
        if(!$n){print "unsupported\n";exit 3}
        my $d=$ARGV[0];my $f=syscall($n->[0],0);
        if($f<0||syscall($n->[1],$f,$d,0xFCC)<0){print "unsupported\n";exit 3}
        $|=1;print "watching\n";open(my $h,"<&=",$f);
        my $r="";vec($r,$f,1)=1;vec($r,0,1)=1;
        while(1){my $o=$r;select($o,undef,undef,undef);
         if(vec($o,0,1)){my $b;last unless sysread(STDIN,$b,4096)}
         if(vec($o,$f,1)){my $b;sysread($h,$b,65536);print "changed\n"}}
        """;

    // The host's inotifywait where it exists, then the Python or Perl watcher.
    public const string CommandStart = "watched=";

    // The path is single-quoted into a variable, so nothing in it is interpreted.
    public static string Command(string path)
        => CommandStart + RemotePath.Quote(path) +
            "; if command -v inotifywait >/dev/null 2>&1; then " +
            "inotifywait -m -e create -e delete -e move -e attrib -e close_write -e delete_self -e move_self -" +
            "-format changed -- \"$watched\" 2>&1 & w=$!; cat >/dev/null; kill $w 2>/dev/null; " +
            "elif p=$(command -v python3 || command -v python); then exec \"$p\" -c '" + Python + "' \"$watched\"; " +
            "elif command -v perl >/dev/null 2>&1; then exec perl -e '" + Perl + "' \"$watched\"; " +
            "else echo unsupported; exit 3; fi";

    private readonly Task _reading;
    private readonly CancellationTokenSource _ending = new();
    private SshChannel? _channel;
    private readonly Action<bool>? _settled;

    public RemoteWatch(RemoteShell shell, string path, Action changed, Action<bool>? settled = null)
    {
        Path = path;
        _settled = settled;
        _reading = ReadAsync(shell, changed);
    }

    public string Path { get; }
    /// <summary>Null until the host has answered whether it can watch, or the channel has ended.</summary>
    public bool? Supported
    {
        get => _supported;
        // The settled callback fires once, on the first non-null value. Later changes of Supported
        // do not call it again.
        private set { var first = _supported is null && value is not null; _supported = value; if (first) _settled?.Invoke(value!.Value); }
    }
    private bool? _supported;
    public string Reason { get; private set; } = "";

    private async Task ReadAsync(RemoteShell shell, Action changed)
    {
        try
        {
            var (channel, first) = await shell.OpenAsync(Command(Path), _ending.Token).ConfigureAwait(false);
            _channel = channel;
            var decoder = System.Text.Encoding.UTF8.GetDecoder();
            var characters = new char[8192];
            var pending = new StringBuilder();

            void Line()
            {
                // Only complete lines are handled. A partial line stays in pending until its
                // newline arrives.
                while (pending.ToString().IndexOf('\n') is >= 0 and var end)
                {
                    var completed = pending.ToString(0, end).Trim();
                    pending.Remove(0, end + 1);
                    // "Watches established" is the ready line inotifywait prints, so it counts the
                    // same as the scripts' "watching".
                    if (completed is Watching || completed.StartsWith(Established, StringComparison.Ordinal)) Supported = true;
                    else if (completed is Unsupported) Supported = false;
                    else if (completed.Contains(Changed, StringComparison.Ordinal))
                    {
                        Supported = true;
                        changed();
                    }
                    else if (completed.Length > 0 && !completed.StartsWith("Setting up watches", StringComparison.Ordinal))
                        Reason = completed;
                }
            }
            void Push(ReadOnlySpan<byte> bytes)
            {
                // Passing false keeps the decoder's state, so a multibyte character split across
                // two reads still decodes correctly.
                pending.Append(characters, 0, decoder.GetChars(bytes, characters, false));
                Line();
            }

            Push(first);
            var buffer = new byte[4096];
            while (await channel.ReadAsync(buffer, _ending.Token).ConfigureAwait(false) is > 0 and var count)
                Push(buffer.AsSpan(0, count));
            var error = SudoCommand.Clean(channel.ErrorOutput);
            // The last stderr line becomes the reason only when no stdout line has already given
            // one.
            if (Reason.Length is 0 &&
                error is { Length: > 0 and var length } && error[..length] is [.., var last] && last is not '\n')
                Reason = error[(error.LastIndexOf('\n') + 1)..].Trim();
            // The channel has ended, so from this point the folder is no longer being watched.
            Supported = false;
        }
        catch (Exception e) when (e is SshException or System.IO.IOException or OperationCanceledException or ObjectDisposedException)
        {
            if (e is not OperationCanceledException) Reason = e.Message;
            Supported = false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _ending.Cancel();
        // Any fault of the reading task is swallowed here. The channel is disposed only after the
        // reading task has stopped using it.
        await _reading.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        if (_channel is { } channel)
        {
            try { await channel.DisposeAsync().ConfigureAwait(false); }
            catch (Exception e) when (e is SshException or System.IO.IOException or ObjectDisposedException) { }
        }
        _ending.Dispose();
    }
}
