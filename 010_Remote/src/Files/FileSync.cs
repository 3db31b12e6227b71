using System.IO;
using Remote.Ssh;

namespace Remote.Files;

/// <summary>What was compared on both ends, and what it would mean to write from the one to the other.</summary>
/// <param name="Target">Where a link points, as it is to be written at the far end.</param>
/// <param name="Note">Why an entry is blocked.</param>
public sealed record SyncEntry(string Name, string From, string To, SyncKind Kind, long Size, DateTimeOffset? Modified, string? Target = null, bool ToFolder = false, string Note = "");

/// <summary>What would have to be done to make the one end look like the other.</summary>
public sealed class SyncPlan
{
    /// <summary>The folders at the far end that are not there yet.</summary>
    public List<string> Folders { get; } = new();

    /// <summary>
    /// Every file, link or blocked name that was compared and found to differ, in the order the
    /// walk met them; files and links found the same are only counted in Same.
    /// </summary>
    public List<SyncEntry> Entries { get; } = new();

    /// <summary>Things that can not be compared at all - a folder that can not be read is only ever one row saying so.</summary>
    public List<string> Problems { get; } = new();

    /// <summary>Files and links that are already there and as new.</summary>
    public int Same { get; set; }

    /// <summary>Links left out because they were said to be.</summary>
    public int LinksSkipped { get; set; }

    /// <summary>The files that are worth writing. <paramref name="newerToo"/> is asked for rather than decided, because a file there that is newer may be one meant to be kept.</summary>
    public IEnumerable<SyncEntry> Files(bool newerToo) => Entries.Where(entry => entry.Kind is SyncKind.New or SyncKind.Changed || (newerToo && entry.Kind == SyncKind.NewerThere));

    /// <summary>
    /// The links to be written as links at the far end, as the link callback chose.
    /// </summary>
    public IEnumerable<SyncEntry> Links => Entries.Where(entry => entry.Kind == SyncKind.Link);

    /// <summary>
    /// How many entries are of the one kind; blocked entries count here too.
    /// </summary>
    public int Count(SyncKind kind) => Entries.Count(entry => entry.Kind == kind);

    /// <summary>Nothing to do - the ends agree.  A problem, or a name that can not be made at the far end, does not count against this.</summary>
    public bool Nothing => Folders.Count == 0 && !Entries.Any(entry => entry.Kind != SyncKind.Blocked);
}

/// <summary>Looks at what is in a folder at one end, and what would have to be done for that to be so at the other.  A folder at the far end that is not there is listed to be made.  Nothing is deleted - a file there that has gone from here is left where it is.</summary>
public static class FileSync
{
    /// <summary>How deep into the tree to go, so that a loop made by a link that points back up the tree is stopped rather than followed for ever.</summary>
    private const int Deepest = 100;

    /// <param name="link">Asked what to do about a link on the one end, and told what it points at.</param>
    /// <param name="progress">What is being looked at just now.</param>
    public static async Task<SyncPlan> PlanAsync(ISyncSide from, string source, ISyncSide to, string destination, TimeSpan tolerance, Func<FileItem, string, CancellationToken, Task<LinkChoice>> link, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // One plan is filled by the whole walk, so a problem in one folder is a row in it and the
        // walk goes on.
        var plan = new SyncPlan();
        string real;

        // A path that can not be resolved stands for itself, so the loop check still has something
        // to compare; it may then miss a loop, which the depth limit catches.
        async Task<string> RealAsync(string path)
        {
            try { return await from.RealAsync(path, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (Unreadable(ex)) { return path; }
        }

        real = await RealAsync(source).ConfigureAwait(false);

        // The separator is added before comparing so that "/a/bc" is not taken to be inside
        // "/a/b"; a folder counts as inside itself.
        bool Inside(string path, string folder) => path == folder || path.StartsWith(folder.TrimEnd(from.Separator) + from.Separator, from.IgnoresCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

        // The real paths of the folders a link has been followed out of on the way down, so that a link pointing back above one of them is not followed.
        var followed = new List<string>();

        // folder is where to list on the one end, real is its resolved path for the loop check,
        // target is the matching folder at the far end, under is the name relative to the source,
        // and there says whether target exists, so that a folder still to be made is not listed.
        async Task WalkAsync(string folder, string real, string target, string under, bool there, int depth)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(under.Length > 0 ? under : folder);

            // Keyed the way the far end compares names, so "A.txt" here finds "a.txt" there when
            // that end ignores case.
            var have = new Dictionary<string, FileItem>(to.IgnoresCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            IReadOnlyList<FileItem> items;
            try
            {
                items = await from.ListAsync(folder, cancellationToken).ConfigureAwait(false);
                if (there)
                    foreach (var existing in await to.ListAsync(target, cancellationToken).ConfigureAwait(false))
                        have[existing.Name] = existing;
            }
            catch (Exception ex) when (Unreadable(ex))
            {
                plan.Problems.Add((under.Length > 0 ? under : folder) + ": " + ex.Message);
                return;
            }

            // Sorted by ordinal name so the plan comes out in the same order every time, whatever
            // order either end lists in.
            foreach (var listed in items.OrderBy(item => item.Name, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // item may be replaced by what a link leads to; listed keeps the link itself, for
                // the followed stack below.
                var item = listed;
                var name = under.Length > 0 ? under + "/" + item.Name : item.Name;
                // The far end may not take every character, so the name is mapped before it is
                // looked up and joined.
                var leaf = to.Name(item.Name);
                var path = to.Combine(target, leaf);

                have.TryGetValue(leaf, out var existing);

                // For a followed folder link this becomes the resolved folder; for a plain folder
                // it is built from the parent's real path without asking again.
                var into = real;

                try
                {
                    if (item.IsLink)
                    {
                        var points = await from.TargetAsync(item, cancellationToken).ConfigureAwait(false);

                        var decided = await link(item with { LinkTarget = points }, points, cancellationToken).ConfigureAwait(false);
                        // Skipped links are counted and nothing is written for them, nor are they
                        // gone into.
                        if (decided == LinkChoice.Skip) { plan.LinksSkipped++; continue; }
                        if (decided == LinkChoice.Link)
                        {
                            var text = to.LinkText(points);
                            // A link already there that points at the same text is left alone; one
                            // pointing elsewhere, or a file, is listed to be overwritten.
                            if (existing is not null && existing.IsLink && await to.TargetAsync(existing, cancellationToken).ConfigureAwait(false) == text)
                                plan.Same++;
                            else if (existing is not null && existing.IsDirectory && !existing.IsLink)
                                plan.Entries.Add(new SyncEntry(name, item.FullPath, path, SyncKind.Blocked, 0, null, null, false, "a folder of that name is there, where the link would go"));
                            else
                                plan.Entries.Add(new SyncEntry(name, item.FullPath, path, SyncKind.Link, 0, null, text, item.IsDirectory));
                            // A link written as a link is never gone into, even when it leads to a
                            // folder.
                            continue;
                        }

                        {
                            var resolved = await from.FollowAsync(item, cancellationToken).ConfigureAwait(false);
                            if (resolved is null) { plan.Problems.Add(name + ": the link leads nowhere (" + points + ")"); continue; }
                            // From here on the link is treated as the file or folder it leads to,
                            // with its own name and path kept.
                            item = resolved;
                        }

                        if (item.IsDirectory)
                        {
                            var at = await RealAsync(item.FullPath).ConfigureAwait(false);
                            // A followed folder is not gone into when it holds the folder being
                            // walked, or any folder a link was followed out of above, since that
                            // would list the same tree again.
                            if (Inside(real, at) || followed.Any(before => before == at || Inside(before, at)))
                            {
                                plan.Problems.Add(name + ": the link leads back to a folder it is in (" + points + "), and is not followed");
                                continue;
                            }
                            into = at;
                        }
                    }
                    else if (item.IsDirectory)
                    {
                        into = real.TrimEnd(from.Separator) + from.Separator + item.Name;
                    }

                    // A link already at the far end is judged by what it leads to, so a link to a
                    // folder there takes a folder; one leading nowhere becomes null and is treated
                    // as missing.
                    if (existing is not null && existing.IsLink)
                    {
                        existing = await to.FollowAsync(existing, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (Unreadable(ex))
                {
                    plan.Problems.Add(name + ": " + ex.Message);
                    continue;
                }

                if (item.IsDirectory)
                {
                    // A file or a link to a file standing where the folder would go blocks the
                    // whole folder, and nothing below it is listed.
                    if (existing is not null && !existing.IsDirectory) plan.Entries.Add(new SyncEntry(name, item.FullPath, path, SyncKind.Blocked, 0, null, null, false, "a file of that name is there, where the folder would go"));
                    else if (depth >= Deepest) plan.Problems.Add(name + ": too many folders deep, and not gone into");
                    else
                    {
                        // A missing folder is listed to be made and then walked with there false,
                        // so every file under it comes out as new.
                        if (existing is null) plan.Folders.Add(path);
                        // Pushed before and popped after the walk so the list holds only the link
                        // folders on the current path down.
                        if (listed.IsLink) followed.Add(real);
                        await WalkAsync(item.FullPath, into, path, name, existing is not null, depth + 1).ConfigureAwait(false);
                        if (listed.IsLink) followed.RemoveAt(followed.Count - 1);
                    }
                }
                else if (existing is not null && existing.IsDirectory) plan.Entries.Add(new SyncEntry(name, item.FullPath, path, SyncKind.Blocked, item.Size, item.Modified, null, false, "a folder of that name is there, where the file would go"));
                else
                {
                    // Only a file gets here, with existing already followed if it was a link at
                    // the far end.
                    var kind = Compare(item, existing, tolerance);
                    if (kind is null) plan.Same++;
                    else plan.Entries.Add(new SyncEntry(name, item.FullPath, path, kind.Value, item.Size, item.Modified));
                }
            }
        }

        // The destination is taken to exist; if it does not, its listing fails and the whole walk
        // is one problem row.
        await WalkAsync(source, real, destination, "", true, 0).ConfigureAwait(false);

        return plan;
    }

    /// <summary>Whether a file is there, and whether it is as new; times closer together than <paramref name="tolerance"/> count as the same.</summary>
    public static SyncKind? Compare(FileItem file, FileItem? existing, TimeSpan tolerance)
    {
        // Anything not there is new, whatever its time or size.
        if (existing is null) return SyncKind.New;
        var gap = file.Modified is { } here && existing.Modified is { } there ? here - there : (TimeSpan?)null;
        // The far copy being newer by more than the tolerance wins over a size difference, so it
        // is not overwritten unless asked.
        if (gap is { } delta && delta < -tolerance) return SyncKind.NewerThere;
        // With either time unknown only the size decides; e.g. with a 2 s tolerance, times 1 s
        // apart and equal size are the same.
        if (file.Size != existing.Size || (gap is { } difference && difference > tolerance)) return SyncKind.Changed;
        return null;
    }

    /// <summary>Things that mean a place could not be looked at, and so the walk should say so about it and carry on with the rest - short of the connection going, which means there is nothing left to carry on with.</summary>
    private static bool Unreadable(Exception ex) => ex is IOException or UnauthorizedAccessException || (ex is SshException and not SshDisconnectedException);
}

/// <summary>What a sync plan would do with one name.</summary>
public enum SyncKind
{
    /// <summary>Not at the far end yet.</summary>
    New,
    /// <summary>There, but of another size or older.</summary>
    Changed,
    /// <summary>There and newer than this end's: written only when asked.</summary>
    NewerThere,
    /// <summary>A link, to be made as a link.</summary>
    Link,
    /// <summary>Cannot be written: something of the other sort has the name there.</summary>
    Blocked,
}

/// <summary>What to do about a link: copy what it points at, make it as a link, or leave it out.</summary>
public enum LinkChoice
{
    Follow,
    Link,
    Skip,
}
