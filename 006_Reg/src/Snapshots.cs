using Reg.Native;

namespace Reg;

/// <summary>A key and all its values and subkeys, already read.</summary>
public sealed class KeySnapshot(RegPath key)
{
    public RegPath Key { get; } = key;
    public List<RegValue> Values { get; } = [];
    public List<KeySnapshot> SubKeys { get; } = [];

    /// <summary>How many keys and values this snapshot holds, itself included.</summary>
    public int Count => 1 + Values.Count + SubKeys.Sum(s => s.Count);
}

/// <summary>Reads the tree below a key into memory, for backing up.</summary>
public static class Snapshots
{
    /// <summary>Invokes visit for each key below and including the starting key, parents before children, with its values; skipped for each key that could not be read or that links elsewhere, with the reason.</summary>
    public static void Walk(RegPath root, Action<RegPath, List<RegValue>> visit, Action<RegPath, string> skipped)
    {
        // An absent starting key is reported like error 2, not found, rather than walked as empty.
        using var key = RegKey.Open(root, false) ?? throw RegistryException.From(NativeMethods.ErrorFileNotFound, "Reading", root);
        Walk(key, visit, skipped);
    }

    /// <summary>Walks one key that is already open, opening and closing each subkey in turn.</summary>
    static void Walk(RegKey key, Action<RegPath, List<RegValue>> visit, Action<RegPath, string> skipped)
    {
        visit(key.Path, key.Values());
        var subKeys = key.SubKeyNames();
        // Sorted case-insensitively so repeated walks visit subkeys in the same order.
        subKeys.Sort(StringComparer.OrdinalIgnoreCase);
        foreach (var name in subKeys)
        {
            var child = key.Path.Child(name);
            RegKey? opened;
            try { opened = RegKey.Open(child, false); }
            catch (RegistryException ex) { skipped(child, ex.Message); continue; }
            // A subkey that vanished between listing and opening is passed over without being
            // reported.
            if (opened is null) continue;

            using (opened)
            {
                // A key that links to another one is named once rather than walked below.
                if (LinkTarget(opened) is RegPath target)
                {
                    skipped(child, $"a link to {target}, left out");
                    continue;
                }

                // A failure deeper down is reported against this child and the walk carries on
                // with its siblings.
                try { Walk(opened, visit, skipped); }
                catch (RegistryException ex) { skipped(child, ex.Message); }
            }
        }
    }

    /// <summary>Where a key leads, when it is a link to another place rather than being one, or null when it is not.</summary>
    public static RegPath? LinkTarget(RegKey key) =>
        key.Path.IsHive || key.RealPath() is not { } real || real.Equals(key.Path)
         || real.Name.Equals(key.Path.Name, StringComparison.OrdinalIgnoreCase)
            ? null
            : real;

    /// <summary>Reads the tree below a key, keys and values, into one snapshot; links are left out, any other key that cannot be read fails the whole of it, and so does a tree larger than the limit.</summary>
    public static KeySnapshot Take(RegPath root, int limit = 2_000_000)
    {
        var all = new Dictionary<RegPath, KeySnapshot>();
        KeySnapshot? top = null;
        var count = 0;
        Walk(root, (path, values) =>
        {
            var snapshot = new KeySnapshot(path);
            snapshot.Values.AddRange(values);
            if (top is null)
                top = snapshot;
            else if (path.Parent is { } parent && all.TryGetValue(parent, out var owner))
                owner.SubKeys.Add(snapshot);
            // Every visited key is indexed so later children can find their parent, which is
            // always visited first.
            all[path] = snapshot;
            // Counts the same way as KeySnapshot.Count: a key with 3 values adds 4.
            count += 1 + values.Count;
            if (count > limit)
                throw new RegistryException(
                    $"{root} holds more than {limit:N0} keys and values: too much to back up.", 0, root.ToString());
        }, (path, why) =>
        {
            // Only link skips are tolerated; any other unreadable key aborts the whole snapshot.
            if (!why.StartsWith("a link to", StringComparison.Ordinal))
                throw new RegistryException($"Backing up {path}: {why}", 0, path.ToString());
        });
        // Walk always visits the root first or throws, so top is set here.
        return top!;
    }
}
