/*
 * Compares a backup with the live registry and turns chosen differences back into a script.
 * Compare handles three kinds of backup entry: whole kept subtrees, keys that did not exist, and
 * single values. It opens each key now and builds a tree of Compared nodes, each marked with a
 * Difference. Restore walks the nodes the caller picked and appends operations that undo each
 * difference: it deletes added keys, recreates missing ones from their snapshot, and sets or
 * deletes values. A key that cannot be listed counts as empty.
 */
using Reg.Native;
using Reg.Scripts;

namespace Reg.Backups;

/// <summary>Compares a backup with the registry as it stands now, and
/// builds a script that puts back what was chosen.</summary>
public static class Comparison
{
    /// <summary>Everything in the backup, compared with how it stands now.</summary>
    public static List<Compared> Compare(Backup backup)
    {
        var result = new List<Compared>();

        // Each kept subtree is compared recursively, down to every kept subkey.
        foreach (KeyWas k in backup.Entries.OfType<KeyWas>())
            result.Add(CompareWhole(k.Snapshot));

        // The key did not exist when the backup was taken. If it exists now, its values and direct
        // subkey names are listed as Added, one level deep. State comes from Exists, so children
        // are listed only when the key can also be opened.
        foreach (KeyWasAbsent a in backup.Entries.OfType<KeyWasAbsent>())
        {
            using RegKey? key = RegKey.TryOpen(a.Key);
            var c = new Compared {
                Key = a.Key, WasAbsent = true, Whole = true,
                State = RegKey.Exists(a.Key) ? Difference.Added : Difference.Same,
            };
            if (key is not null)
            {
                foreach (RegValue v in SafeValues(key))
                    c.Children.Add(new Compared { Key = a.Key, ValueName = v.Name,
                        Now = v, Whole = true, State = Difference.Added });
                foreach (string child in SafeSubKeys(key))
                    c.Children.Add(new Compared { Key = a.Key.Child(child), Whole = true,
                        State = Difference.Added });
            }
            result.Add(c);
        }

        // Values are grouped so each key is opened once. The parent is not Whole, so Restore goes
        // through its values instead of deleting the key.
        foreach (IGrouping<RegPath, ValueWas> group in backup.Entries
            .OfType<ValueWas>().GroupBy(v => v.Key))
        {
            using RegKey? key = RegKey.TryOpen(group.Key);
            var parent = new Compared { Key = group.Key, State = Difference.Same };
            foreach (ValueWas v in group)
            {
                // If the key cannot be opened, every value in the group reads as absent now.
                RegValue? now = key?.GetValue(v.Name);
                // A null backup value means the value did not exist then. For example, backup null
                // and present now gives Added, which Restore turns into DeleteValue.
                Difference d = (v.Value, now) switch {
                    (RegValue a, RegValue b) => a.SameData(b) ? Difference.Same : Difference.Changed,
                    (null, null) => Difference.Same,
                    (null, _) => Difference.Added,
                    (_, null) => Difference.Missing,
                };
                parent.Children.Add(new Compared { Key = group.Key, ValueName = v.Name,
                    Before = v.Value, Now = now, State = d });
            }
            // A group is Changed if any value differs, whichever kind of difference it is.
            parent.State = parent.Children.All(c => c.State == Difference.Same)
                ? Difference.Same : Difference.Changed;
            result.Add(parent);
        }

        // Sorting by path text, ignoring case, interleaves the three kinds of entry.
        result.Sort((a, b) => string.Compare(a.Key.ToString(), b.Key.ToString(),
            StringComparison.OrdinalIgnoreCase));
        return result;
    }

    /// <summary>Compares a whole kept subtree with the registry as it now stands.</summary>
    private static Compared CompareWhole(KeySnapshot snapshot)
    {
        using RegKey? key = RegKey.TryOpen(snapshot.Key);
        // Snapshot is kept on every key node so Restore can recreate the whole subtree.
        var c = new Compared { Key = snapshot.Key, Whole = true, Snapshot = snapshot };

        // The key is gone, so every kept value and subkey below it is marked Missing.
        if (key is null)
        {
            c.State = Difference.Missing;
            foreach (RegValue v in snapshot.Values)
                c.Children.Add(new Compared { Key = snapshot.Key, ValueName = v.Name,
                    Before = v, Whole = true, State = Difference.Missing });
            foreach (KeySnapshot sub in snapshot.SubKeys)
                c.Children.Add(CompareWhole(sub));
            return c;
        }

        var now = SafeValues(key).ToDictionary(v => v.Name, StringComparer.OrdinalIgnoreCase);
        foreach (RegValue v in snapshot.Values)
        {
            // Removing each match leaves only the values created since the backup.
            now.Remove(v.Name, out RegValue? here);
            c.Children.Add(new Compared { Key = snapshot.Key, ValueName = v.Name,
                Before = v, Now = here, Whole = true,
                State = here is null ? Difference.Missing
                    : v.SameData(here) ? Difference.Same : Difference.Changed });
        }
        foreach (RegValue v in now.Values)
            c.Children.Add(new Compared { Key = snapshot.Key, ValueName = v.Name,
                Now = v, Whole = true, State = Difference.Added });

        // Subkeys use the same approach: whatever remains after matching snapshot names was added
        // later.
        var subKeys = new HashSet<string>(SafeSubKeys(key), StringComparer.OrdinalIgnoreCase);
        foreach (KeySnapshot sub in snapshot.SubKeys)
        {
            subKeys.Remove(sub.Key.Name);
            c.Children.Add(CompareWhole(sub));
        }
        // Extra subkeys carry no snapshot and are Whole, so Restore deletes them.
        foreach (string extra in subKeys.Order(StringComparer.OrdinalIgnoreCase))
            c.Children.Add(new Compared { Key = snapshot.Key.Child(extra), Whole = true,
                State = Difference.Added });

        c.State = c.Children.All(x => x.State == Difference.Same)
            ? Difference.Same : Difference.Changed;
        return c;
    }

    private static List<RegValue> SafeValues(RegKey key)
    {
        // A read failure gives an empty list, so the kept items show as Missing instead of
        // stopping the comparison.
        try { return key.Values(); }
        catch (RegistryException) { return []; }
    }

    private static List<string> SafeSubKeys(RegKey key)
    {
        try { return key.SubKeyNames(); }
        catch (RegistryException) { return []; }
    }

    /// <summary>
    /// Builds a script that puts each of these back the way it was.
    /// </summary>
    public static List<Operation> Restore(IEnumerable<Compared> chosen)
    {
        var operations = new List<Operation>();
        // Operations keep the order of the chosen items, and each item appends its own.
        foreach (Compared c in chosen)
            Restore(c, operations);
        return operations;
    }

    private static void Restore(Compared item, List<Operation> operations)
    {
        if (!item.IsKey)
        {
            // If Before exists, the old data is written back. Otherwise the value did not exist
            // then and is removed.
            if (item.State == Difference.Same) return;
            operations.Add(item.Before is RegValue before
                ? new SetValue(-1, item.Key, before)
                : new DeleteValue(-1, item.Key, item.ValueName));
            return;
        }

        // A key that appeared since the backup is deleted with its whole subtree.
        if (item.State == Difference.Added && (item.WasAbsent || item.Whole))
        {
            // the key, and everything the backup kept of it, must go
            operations.Add(new DeleteKey(-1, item.Key));
            return;
        }

        if (item.State == Difference.Missing && item.Snapshot is not null)
        {
            Recreate(item.Snapshot, operations);
            return;
        }

        // Changed keys, and Same keys, recurse. Same values add nothing.
        foreach (Compared child in item.Children)
            Restore(child, operations);
    }

    /// <summary>Creates the key, its values and its subkeys as the snapshot kept them.</summary>
    private static void Recreate(KeySnapshot snapshot, List<Operation> operations)
    {
        // The key is created before its values and subkeys, so each parent exists before anything
        // is written under it.
        operations.Add(new CreateKey(-1, snapshot.Key));
        foreach (RegValue v in snapshot.Values)
            operations.Add(new SetValue(-1, snapshot.Key, v));
        foreach (KeySnapshot sub in snapshot.SubKeys)
            Recreate(sub, operations);
    }
}
