using System.Collections.Concurrent;
using CS = System.StringComparison;
using static System.Convert;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Reg.Native;

namespace Reg.Searching;

/// <summary>
/// Searches key names, value names and value data across the HKCU, HKLM
/// and HKU trees (symbolic links are not followed). Walks on
/// <see cref="Work"/> worker tasks that share one queue.
/// </summary>
public sealed class RegistrySearch
{
    /// <summary>Past this many hits, searching stops and hits are dropped.</summary>
    public const int MaxHits = 200_000;

    private readonly SearchQuery _query;
    private readonly Func<string, bool> _matches;
    private readonly string? _hexQuery;
    /// <summary>The matches found so far, at most <see cref="MaxHits"/>.</summary>
    public ConcurrentQueue<SearchHit> Hits { get; } = new();

    // one entry per key still to search. Submitters bump _pending before
    // adding, the worker that brings it to zero completes the queue.
    // A LIFO stack, not a FIFO, so the walk goes depth-first.
    private readonly BlockingCollection<RegPath> _queue = new(new ConcurrentStack<RegPath>());
    /// <summary>
    /// Half the cores, at least 2 and at most 8.
    /// </summary>
    private readonly int _workers = Math.Clamp(Environment.ProcessorCount / 2, 2, 8);
    private const uint Access = 9;

    private int _pending;
    // counters the workers update atomically while the UI polls them
    private long _keys, _values;
    private int _hits;
    private CancellationToken _cancel;
    private int _denied;   // keys that could not be opened
    private int _queued;   // keys waiting, backpressure against fan-out

    public RegistrySearch(SearchQuery query)
    {
        _query = query;
        _matches = Matcher(query);
        // a query of hex digit pairs (spaces and commas ignored) is also matched,
        // lower-cased, against the lower-cased hex of the data. Whole-match does
        // not apply to it.
        var hex = query.Text.Replace(" ", "").Replace(",", "");
        // Odd-length, regex or single-digit queries get no hex form. For example, "DE AD" becomes
        // "dead".
        _hexQuery = query.Regex || hex.Length < 2 || hex.Length % 2 != 0 || !hex.All(char.IsAsciiHexDigit)
            ? null
            : hex.ToLowerInvariant();
    }

    public long KeysSearched => Interlocked.Read(ref _keys);
    public long ValuesSearched => Interlocked.Read(ref _values);
    public int HitCount => Volatile.Read(ref _hits);
    public int Denied => Volatile.Read(ref _denied);
    public bool Truncated => HitCount >= MaxHits;

    /// <summary>Walks on <see cref="Work"/> workers; the search is done when every
    /// queued key has been searched. Cancel stops it; whatever the waiter later
    /// reads from <see cref="Hits"/> is what was matched so far.</summary>
    public Task RunAsync(CancellationToken cancel = default) => Task.Run(() =>
    {
        // symbolic links are never followed: the two hive roots are walked
        // directly, and the USERS tree contributes its top-level members
        // except the current user's (HKCU, covered already). HKEY_CLASSES_ROOT is
        // not searched: a merged view that mostly mirrors HKCU\Software\Classes
        // and HKLM\Software\Classes, so walking it would only repeat both.
        var roots = _query.Under is { Count: > 0 } under ? under : Everywhere;
        foreach (var root in roots)
        {
            // Pending is raised before each add, so no worker can bring it to zero while roots are
            // still being queued.
            Interlocked.Increment(ref _pending);
            Interlocked.Increment(ref _queued);
            _queue.Add(root, CancellationToken.None);
        }
        // Set before the workers start, because Walk reads it directly and not through the
        // worker's token.
        _cancel = cancel;
        var workers = RunWorkers(roots, cancel);
        try { Task.WaitAll(workers, CancellationToken.None); }
        catch (AggregateException e) when (e.InnerExceptions.All(inner => inner is OperationCanceledException)) { }
    }, CancellationToken.None);

    // exactly _workers walkers on long-running tasks sharing the queue
    private Task[] RunWorkers(IReadOnlyList<RegPath> roots, CancellationToken cancel) =>
        Enumerable.Range(0, _workers)
            .Select(_ => Task.Factory.StartNew(() => Work(roots, cancel),
                cancel, TaskCreationOptions.LongRunning, TaskScheduler.Default))
            .ToArray();

    private void Work(IReadOnlyList<RegPath> roots, CancellationToken cancel)
    {
        try
        {
            foreach (var path in _queue.GetConsumingEnumerable(cancel))
            {
                // Taken off the waiting count as soon as it is dequeued, so the fan-out check in
                // Walk sees only keys no worker has started on yet.
                Interlocked.Decrement(ref _queued);
                // Once the hit cap is reached, keys still queued are drained without being opened.
                // Roots are searched even when they are links.
                try { if (!Truncated) Search(path, roots.Contains(path)); }
                finally { if (Interlocked.Decrement(ref _pending) == 0) _queue.CompleteAdding(); }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Search(RegPath path, bool isRoot)
    {
        using var key = RegKey.TryOpen(path, Access);
        if (key is null) { Interlocked.Increment(ref _denied); return; }
        // a walked link target is not followed (that is a cycle), but the root
        // itself is searched wherever it points: what was explicitly named is walked
        if (!isRoot && Snapshots.LinkTarget(key) is not null) return;
        Walk(key);
    }

    /// <summary>Searches the key's values and subkey names. Subkeys go to the
    /// queue while it is short; otherwise they are walked here (back pressure
    /// against a giant single subtree).</summary>
    private void Walk(RegKey key)
    {
        if (_cancel.IsCancellationRequested || Truncated) return;
        var path = key.Path;
        Interlocked.Increment(ref _keys);

        if (_query.ValueNames || _query.Data)
        {
            List<RegValue> values;
            try { values = key.Values(); }
            catch (RegistryException) { values = []; }   // restricted subtree, skip values
            Interlocked.Add(ref _values, values.Count);
            foreach (var value in values)
            {
                // The default value is matched under the shown name "(Default)". A value-name hit
                // skips the data check, so one value yields at most one hit.
                if (_query.ValueNames && _matches(value.Name.Length == 0 ? "(Default)" : value.Name))
                {
                    Hit(new SearchHit(path, HitKind.ValueName, value.Name, value.Type, value.Display));
                    continue;
                }
                if (_query.Data && DataMatches(value))
                    Hit(new SearchHit(path, HitKind.Data, value.Name, value.Type, value.Display));
            }
        }

        List<string> subkeys;
        try { subkeys = key.SubKeyNames(); }
        catch (RegistryException) { return; }            // restricted subtree
        foreach (var subkey in subkeys)
        {
            if (_query.KeyNames && _matches(subkey))
                Hit(new SearchHit(path.Child(subkey), HitKind.Key, null, null, ""));
            // The queue is fed only while fewer than four keys per worker wait. Past that, the
            // subtree is walked on this thread.
            if (Volatile.Read(ref _queued) < _workers * 4)
            {
                // farmed out to the workers
                Interlocked.Increment(ref _pending);
                Interlocked.Increment(ref _queued);
                _queue.Add(path.Child(subkey));
                continue;
            }
            // backpressure: this subtree is open anyway, so walk it here
            // instead of opening and reading it all over again on a worker
            using var child = key.OpenChild(subkey, Access);
            if (child is null) { Interlocked.Increment(ref _denied); continue; }
            // symlinks are never followed, neither queued ones (Search) nor
            // walked ones (this is where a link nested inside a subtree lands)
            if (Snapshots.LinkTarget(child) is not null) continue;
            Walk(child);
        }
    }

    private void Hit(SearchHit hit)
    {
        // The counter keeps rising past the cap, so Truncated becomes true and the hits beyond the
        // cap are counted but never stored.
        if (Interlocked.Increment(ref _hits) <= MaxHits) Hits.Enqueue(hit);
    }

    /// <summary>Matches value data: strings as text, multi-strings per element,
    /// numbers in decimal or hex, anything else as its hex pairs (no separator)
    /// or as UTF-16 text.</summary>
    private bool DataMatches(RegValue value)
    {
        switch (value.Type)
        {
            case RegType.String or RegType.ExpandString or RegType.Link:
                return _matches(value.Text);
            case RegType.MultiString:
                return value.Strings.Any(_matches);
            // A DWord is matched as decimal, as padded hex and as short hex. For example, 255
            // gives "255", "0x000000ff" and "0xff".
            case RegType.DWord or RegType.DWordBigEndian when value.Number32 is { } n32:
                return _matches(n32.ToString(CultureInfo.InvariantCulture))
                    || _matches("0x" + n32.ToString("x8"))
                    || _matches("0x" + n32.ToString("x"));
            case RegType.QWord when value.Number64 is { } n64:
                return _matches(n64.ToString(CultureInfo.InvariantCulture))
                    || _matches("0x" + n64.ToString("x16"))
                    || _matches("0x" + n64.ToString("x"));
        }
        // raw bytes in every other shape: their lower-cased hex pairs, no
        // separator between the bytes; a hex query counts only where it
        // starts on a byte boundary. Failing that, the bytes as UTF-16 text.
        if (value.Data.Length == 0) return false;
        if (_hexQuery is not null && ToHexStringLower(value.Data).Contains(_hexQuery))
        {
            var hex = ToHexStringLower(value.Data);
            var start = hex.IndexOf(_hexQuery, CS.Ordinal);
            while (start >= 0)
            {
                // Only an even offset lines up with a whole byte. For example, query "23" in
                // "0123" starts at 1 and spans two bytes, so it is skipped.
                if (start % 2 == 0) return true;
                start = hex.IndexOf(_hexQuery, start + 1, CS.Ordinal);
            }
        }
        // A zero second byte suggests UTF-16 text with an ASCII first character; trailing NULs are
        // trimmed before matching.
        return value.Data.Length >= 4 && value.Data.Length % 2 == 0 && value.Data[1] == 0
            && _matches(Encoding.Unicode.GetString(value.Data).TrimEnd('\0'));
    }

    public static IReadOnlyList<RegPath> Everywhere
    {
        get
        {
            List<RegPath> roots = [new(Hive.CurrentUser, ""), new(Hive.LocalMachine, "")];
            using var users = RegKey.TryOpen(new RegPath(Hive.Users, ""), NativeMethods.KeyRead);
            foreach (var sid in users?.SubKeyNames() ?? [])
                // skip the current user's own keys (reached through HKCU)
                if (!sid.StartsWith(Hives.CurrentUserSid, StringComparison.OrdinalIgnoreCase)
                    || Hives.CurrentUserSid.Length == 0)
                    roots.Add(new RegPath(Hive.Users, sid));
            return roots;
        }
    }

    /// <summary>The matching rule: ordinal, case-sensitive or ignoring case,
    /// whole text or substring.</summary>
    /// <remarks>Regex: matching timeout, the query is user input.</remarks>
    public static Func<string, bool> Matcher(SearchQuery query)
    {
        if (query.Regex)
        {
            var options = RegexOptions.CultureInvariant
                          | (query.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            // The pattern is wrapped in a non-capturing group, so alternations like "a|b" are
            // anchored as a whole.
            var pattern = new Regex(query.Whole ? $"^(?:{query.Text})$" : query.Text,
                options, TimeSpan.FromSeconds(1));
            return text =>
            {
                // A match that times out counts as no match instead of ending the search.
                try { return pattern.IsMatch(text); }
                catch (RegexMatchTimeoutException) { return false; }
            };
        }

        var comparison = query.MatchCase ? CS.Ordinal : CS.OrdinalIgnoreCase;
        var needle = query.Text;
        return query.Whole
            ? text => text.Equals(needle, comparison)
            : text => text.Contains(needle, comparison);
    }
}
