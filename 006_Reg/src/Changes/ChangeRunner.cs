using System.Collections.Generic;
using Reg.Backups;
using Reg.Native;
using Reg.Scripts;

namespace Reg.Changes;

/// <summary>The outcome of running a set of <see cref="Operation">operations</see>.</summary>
/// <param name="Done">How many succeeded before the stop, if any.</param>
/// <param name="Failed">The one that did not, if any.</param>
/// <param name="Error">Why it did not.</param>
/// <param name="Backup">What was changed, as we found it - null if nothing was.</param>
public sealed record RunResult(int Done, Operation? Failed, string? Error, Backup? Backup)
{
    /// <summary>True if every operation ran.</summary>
    public bool Succeeded => Failed is null && Error is null;
}

/// <summary>
/// Runs scripts, keeping a backup of what it is about to change.
/// </summary>
public sealed class ChangeRunner
{
    private readonly BackupStore store;

    /// <summary>Raised when the previous <see cref="Run"/> changed something; an interface refreshes on it.</summary>
    public event System.Action? Changed;

    /// <summary>A change runner keeping its backups in <paramref name="backups"/>.</summary>
    public ChangeRunner(BackupStore backups) => store = backups;

    /// <summary>Make these changes, backing them up first.</summary>
    /// <param name="operations">The changes, in order.</param>
    /// <param name="description">How to name the backup - the file the script came from, as a rule.</param>
    /// <remarks>
    /// The backup is made in full BEFORE the first change; if it cannot be made, nothing is changed.
    /// </remarks>
    public RunResult Run(IReadOnlyList<Operation> operations, string description)
    {
        if (operations.Count == 0) return new RunResult(0, null, null, null);
        Backup? backup;
        try
        {
            backup = Backup.Capture(operations, description, System.DateTimeOffset.Now);
            // A backup with no entries is not saved and is reported as null, so nothing appears in
            // the store for a run that found nothing to keep.
            if (backup.Entries.Count > 0) store.Save(backup);
        }
        catch (System.Exception e) when (e is RegistryException or System.IO.IOException or System.UnauthorizedAccessException)
        {
            // The first operation is reported as the failed one only so the result carries a place
            // to point at; none of them ran.
            return new RunResult(0, operations[0], "The backup could not be made, so nothing was changed: " + e.Message, null);
        }

        int done = 0;
        try
        {
            foreach (Operation o in operations)
            {
                Apply(o);
                done++;
            }
        }
        catch (RegistryException e)
        {
            // Stop at the first that will not go - carrying on after one refusal would have
            // the script do some of what it says and none of the rest, which is worse.
            return new RunResult(done, operations[done], e.Message, backup.Entries.Count > 0 ? backup : null);
        }
        finally
        {
            // Raised from finally so a partial run still refreshes the interface; a run stopped
            // before any change raises nothing.
            if (done > 0) Changed?.Invoke();
        }
        return new RunResult(done, null, null, backup.Entries.Count > 0 ? backup : null);
    }

    /// <summary>One operation done, for real.</summary>
    public static void Apply(Operation operation)
    {
        switch (operation)
        {
            case CreateKey c:
                RegKey.Create(c.Key).Dispose();
                break;
            case DeleteKey d:
                RegKey.DeleteTree(d.Key);
                break;
            case SetValue s:
                using (RegKey key = RegKey.Create(s.Key)) key.SetValue(s.Value);
                break;
            case DeleteValue v:
                using (RegKey? key = RegKey.Open(v.Key, write: true))
                {
                    if (key is null) break;             // the key has gone - the value with it
                    key.DeleteValue(v.Name);
                }
                break;
            case DeleteAllValues a:
                using (RegKey? key = RegKey.Open(a.Key, write: true))
                {
                    // The null-forgiving operator holds because the empty sequence stands in
                    // whenever the key is null, so the body never runs with no key.
                    foreach (RegValue v in key?.Values() ?? System.Linq.Enumerable.Empty<RegValue>()) key!.DeleteValue(v.Name);
                }
                break;
            case RenameKey r:
                RegKey.Rename(r.Key, r.NewName);
                break;
            case RenameValue r:
                using (RegKey key = RegKey.Open(r.Key, write: true) ?? throw RegistryException.From(NativeMethods.ErrorFileNotFound, "Renaming a value of", r.Key))
                {
                    RegValue value = key.GetValue(r.Name)
                        ?? throw new RegistryException($"{r.Key} has no value \"{(r.Name.Length == 0 ? "(Default)" : r.Name)}\" to rename.", NativeMethods.ErrorFileNotFound, r.Key.ToString());
                    // A rename that differs only in letter case is let through, since the lookup
                    // finds the same value under the new name; without this check, such a rename
                    // would be refused as a clash with itself.
                    if (key.GetValue(r.NewName) is not null
                        && !r.Name.Equals(r.NewName, System.StringComparison.OrdinalIgnoreCase))
                        throw new RegistryException($"{r.Key} has a value \"{r.NewName}\" already.", NativeMethods.ErrorAlreadyExists, r.Key.ToString());
                    // The delete comes before the set so that a case-only rename leaves one value
                    // with the new spelling rather than removing the value just written.
                    key.DeleteValue(r.Name);
                    key.SetValue(value with { Name = r.NewName });
                }
                break;
        }
    }

    /// <summary>What <see cref="Apply"/> is about to do, for one line - says so when it will not.</summary>
    public static (string Now, string After) Preview(Operation operation)
    {
        try
        {
            switch (operation)
            {
                case CreateKey c:
                    // Previews open keys read-only and never create them, so looking at a script
                    // changes nothing.
                    return RegKey.Exists(c.Key) ? ("(exists)", "Same as now") : ("", "New key");
                case DeleteKey d:
                {
                    using RegKey? key = RegKey.TryOpen(d.Key, NativeMethods.KeyRead);
                    // A key that exists but cannot be opened for reading is told apart from one
                    // that is not there at all.
                    if (key is null) return RegKey.Exists(d.Key) ? ("(cannot be read)", "Deletes") : ("", "Not there");
                    KeyInfo k = key.Info();
                    return ($"{k.SubKeys} keys, {k.Values} values in it", "Deletes it all");
                }
                case SetValue s:
                {
                    using RegKey? key = RegKey.TryOpen(s.Key, NativeMethods.KeyRead);
                    RegValue? now = key?.GetValue(s.Value.Name);
                    // Data equal to what is there already reads "Same as now", so a rerun script
                    // shows which lines will make no difference.
                    return now is null ? ("", key is null ? "New key and value" : "New value")
                        : now.SameData(s.Value) ? (now.Display, "Same as now") : (Typed(now), "Changes");
                }
                case DeleteValue v:
                {
                    using RegKey? key = RegKey.TryOpen(v.Key, NativeMethods.KeyRead);
                    RegValue? now = key?.GetValue(v.Name);
                    return now is null ? ("", "Not there") : (Typed(now), "Deletes");
                }
                case DeleteAllValues a:
                {
                    using RegKey? key = RegKey.TryOpen(a.Key, NativeMethods.KeyRead);
                    int n = key?.Info().Values ?? 0;
                    return n == 0 ? ("", "Not there") : ($"{n} values", "Deletes");
                }
                case RenameKey r:
                    return RegKey.Exists(r.Key) ? ("(exists)", "Renames") : ("", "Not there");
                case RenameValue r:
                {
                    using RegKey? key = RegKey.TryOpen(r.Key, NativeMethods.KeyRead);
                    RegValue? now = key?.GetValue(r.Name);
                    return now is null ? ("", "Not there") : (Typed(now), "Renames");
                }
            }
        }
        catch (RegistryException e)
        {
            // A refusal while previewing becomes the line's message instead of an exception, so
            // one unreadable key does not stop the preview of the rest.
            return ("", e.Message);
        }
        // Reached only by an operation kind not handled above, which previews as blank.
        return ("", "");
    }

    /// <summary>A value's data with its kind, as the editor shows it.</summary>
    private static string Typed(RegValue value) => RegValue.TypeName(value.Type) + "  " + value.Display;

    /// <summary>
    /// The places among <paramref name="operations"/> that the current user cannot change - so the refusal can be said
    /// BEFORE the first change and the attempt, and its backup, not made at all. Each place is asked about once.
    /// At most <paramref name="max"/> are returned.
    /// </summary>
    public static System.Collections.Generic.List<RegPath> Refused(System.Collections.Generic.IEnumerable<Operation> operations, int max = 5)
    {
        var refused = new System.Collections.Generic.List<RegPath>();
        var seen = new System.Collections.Generic.HashSet<RegPath>();
        foreach (Operation o in operations)
        {
            // Deleting or renaming a key changes its parent.
            RegPath key = o is DeleteKey or RenameKey ? (o.Key.Parent ?? o.Key) : o.Key;
            // The place asked about is one on the key's path that exists.
            var place = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Reverse(key.SelfAndAncestors()), RegKey.Exists) ?? key;
            // Several operations under the same existing ancestor are checked once, and that place
            // is reported only once.
            if (!seen.Add(place)) continue;
            // The open with write access is made only to learn whether it is refused; the handle
            // is released at once.
            try { using RegKey? r = RegKey.Open(place, 0x2001Fu); }
            catch (RegistryException e) when (e.AccessDenied)
            {
                refused.Add(place);
                // Stops early once max places are found, so a script touching many refused keys is
                // not walked to the end. With the default of 5, the sixth refused place is never
                // looked for.
                if (refused.Count >= max) break;
            }
        }
        return refused;
    }
}
