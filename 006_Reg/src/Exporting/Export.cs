using Reg.Native;
using Reg.Scripts;

namespace Reg.Exporting;

/// <summary>
/// A node of the export tree: a key or a value, with its check state (unchecked, checked or
/// indeterminate). A new node starts checked when its parent is.
/// </summary>
public sealed class ExportNode
{
    private ExportNode(RegPath key, string? valueName, RegType? type, ExportNode? parent)
    {
        Key = key;
        ValueName = valueName;
        Type = type;
        Parent = parent;
        // A child inherits only a full check. Under an indeterminate or unchecked parent it starts
        // unchecked, which keeps a freshly loaded node from turning the parent's partial choice
        // into a full one.
        State = parent?.State == Check.On ? Check.On : Check.Off;
    }

    /// <summary>A root key, on or off.</summary>
    public static ExportNode Root(RegPath key, bool on = true) =>
        new(key, null, null, null) { State = on ? Check.On : Check.Off };

    public RegPath Key { get; }
    /// <summary>
    /// The value this node stands for (its name, <c>""</c> for the key's default value), or
    /// <c>null</c> for a key node.
    /// </summary>
    public string? ValueName { get; }
    public RegType? Type { get; }
    public bool IsValue => ValueName is not null;
    public ExportNode? Parent { get; }
    public Check State { get; private set; }
    /// <summary>Whether expanding this node has something to show — loaded or not.</summary>
    public bool MayHaveChildren { get; private set; } = true;
    /// <summary>Null until <see cref="Load"/> runs.</summary>
    public List<ExportNode>? Children { get; private set; }

    /// <summary>
    /// A hive shows its full path, since it has no parent to show it under. The default value gets
    /// a readable label instead of an empty name.
    /// </summary>
    public string Name =>
        ValueName switch
        {
            null => Key.IsHive ? Key.ToString() : Key.Name,
            "" => "(Default)",
            var n => n,
        };

    /// <summary>
    /// Reads the node's values and subkeys once, on its first expansion — the tree must not
    /// read the hive as a whole when it shows.
    /// </summary>
    public void Load()
    {
        // Runs at most once per node. Values have no children, and a second expansion reuses the
        // first list.
        if (IsValue || Children is not null)
            return;
        List<ExportNode> children = [];
        using RegKey? key = RegKey.TryOpen(Key);
        if (key is not null)
        {
            try
            {
                // Values come first and subkeys second, each sorted without regard to case, the
                // way the registry compares names.
                foreach (RegValue value in key.Values().OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase))
                    children.Add(new ExportNode(Key, value.Name, value.Type, this));
                List<string> subs = key.SubKeyNames();
                subs.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string sub in subs)
                    children.Add(new ExportNode(Key.Child(sub), null, null, this));
            }
            catch (RegistryException)
            {
            }
        }
        Children = children;
        MayHaveChildren = children.Count > 0;
    }

    /// <summary>
    /// Checks or clears the node and everything under it, then sets each ancestor to checked,
    /// unchecked or indeterminate from its children.
    /// </summary>
    public void Set(bool on)
    {
        SetDown(on ? Check.On : Check.Off);
        // Only ancestors are recomputed, walking upward one level at a time. Any ancestor has
        // loaded children, because this node was reached through them, so the ! holds.
        for (ExportNode? a = Parent; a is not null; a = a.Parent)
            a.State = a.Children!.All(c => c.State == Check.On)
                ? Check.On
                : a.Children.All(c => c.State == Check.Off) ? Check.Off : Check.Partly;
    }

    /// <summary>
    /// Reaches loaded descendants only. Nodes that load later take a full check from their parent
    /// through the constructor.
    /// </summary>
    private void SetDown(Check state)
    {
        State = state;
        foreach (ExportNode child in Children ?? [])
            child.SetDown(state);
    }

    /// <summary>
    /// What the export would carry for this node. A checked key counts as one key, whatever
    /// lies beneath it.
    /// </summary>
    public (int Keys, int Values) Counted() => State switch
    {
        Check.Off => (0, 0),
        _ when IsValue => (0, 1),
        Check.On => (1, 0),
        _ => (Children ?? []).Select(c => c.Counted()).Aggregate((k: 0, v: 0), (a, b) => (a.k + b.Keys, a.v + b.Values)),
    };
}

/// <summary>
/// Writes .reg scripts: from the checked export tree — a checked key exports with everything
/// beneath it, an indeterminate key writes its checked values under one header and goes on
/// to its subkeys — and from a list of operations.
/// </summary>
public static class Exporter
{
    public static string Export(ExportNode root, bool deleteFirst)
    {
        StringWriter writer = new();
        RegFile.WriteHeader(writer);
        Write(writer, root, deleteFirst);
        return writer.ToString();
    }

    private static void Write(TextWriter writer, ExportNode node, bool deleteFirst)
    {
        // Values are written by their indeterminate parent, never on their own.
        if (node.IsValue || node.State == Check.Off)
            return;
        if (node.State == Check.On)
        {
            // A fully checked key writes its whole subtree as it is on disk now, including
            // children that were never loaded in the tree.
            RegFile.WriteTree(writer, node.Key, deleteFirst);
            return;
        }
        // A key checked indeterminately and its checked values beneath it: the ticked values,
        // their own header.
        List<ExportNode> values = node.Children!.Where(c => c.IsValue && c.State == Check.On).ToList();
        // The header is written only when there is at least one ticked value, so an indeterminate
        // key with only subkey choices adds no empty block.
        if (values.Count > 0)
        {
            using RegKey? key = RegKey.TryOpen(node.Key);
            RegFile.WriteKey(writer, node.Key, delete: false);
            foreach (ExportNode value in values)
                if (key?.GetValue(value.ValueName!) is { } read)
                    RegFile.WriteValue(writer, read);
            // A blank line ends the key's block.
            writer.Write("\r\n");
        }
        foreach (ExportNode child in node.Children!.Where(c => !c.IsValue))
            Write(writer, child, deleteFirst);
    }

    /// <summary>
    /// The operations as a .reg script. <see cref="RenameKey"/> deletes the old key, then
    /// writes its whole tree under the new name; a renamed value is deleted, then written under
    /// its new name.
    /// </summary>
    public static string ToRegFile(IEnumerable<Operation> operations)
    {
        StringWriter writer = new();
        RegFile.WriteHeader(writer);
        // The key whose block is open, or null. Consecutive operations on the same key share a
        // single header.
        RegPath? open = null;
        void Open(RegPath key, bool delete = false)
        {
            // A key's block stays open across the operations that follow it — but a delete
            // always closes: `[-key]\r\n` must end right after its own `-`.
            if (!delete && key.Equals(open))
                return;
            if (open is not null)
                writer.Write("\r\n");
            RegFile.WriteKey(writer, key, delete);
            // A delete block never stays open. A later operation on that key opens a fresh header
            // after it.
            open = delete ? null : key;
            if (delete)
                writer.Write("\r\n");
        }
        foreach (Operation operation in operations)
        {
            switch (operation)
            {
                case CreateKey create:
                    Open(create.Key);
                    break;
                case DeleteKey delete:
                    Open(delete.Key, delete: true);
                    break;
                case SetValue set:
                    Open(set.Key);
                    RegFile.WriteValue(writer, set.Value);
                    break;
                case DeleteValue delete:
                    Open(delete.Key);
                    RegFile.WriteDeletedValue(writer, delete.Name);
                    break;
                case DeleteAllValues all:
                    Open(all.Key);
                    using (RegKey? key = RegKey.TryOpen(all.Key))
                        foreach (RegValue value in key?.Values() ?? [])
                            RegFile.WriteDeletedValue(writer, value.Name);
                    break;
                case RenameValue rename:
                    Open(rename.Key);
                    using (RegKey? key = RegKey.TryOpen(rename.Key))
                    {
                        // The old name is deleted before the new one is written, since names
                        // ignore case: a rename that changes only the case keeps the value.
                        RegFile.WriteDeletedValue(writer, rename.Name);
                        if (key?.GetValue(rename.Name) is { } value)
                            RegFile.WriteValue(writer, value with { Name = rename.NewName });
                    }
                    break;
                case RenameKey rename:
                    RegPath? parent = rename.Key.Parent;
                    // A hive has no parent and cannot be renamed, so the operation writes nothing.
                    if (parent is not null)
                    {
                        // The old key is deleted before the copy is written, because importing the
                        // script applies it from top to bottom and a name that differs only in
                        // letter case is the same key. The delete leaves no block open, and the
                        // moved tree writes its own headers.
                        Open(rename.Key, delete: true);
                        if (RegKey.Exists(rename.Key))
                        {
                            // The subtree as it is now, moved to where the renamed key will live:
                            // a rename carries the subkeys with it.
                            StringWriter before = new();
                            RegFile.WriteTree(before, rename.Key, deleteFirst: false);
                            string source = "[" + rename.Key;
                            string target = "[" + parent.Child(rename.NewName);
                            // Only header lines for the key itself or its descendants are
                            // rewritten. The check on the next character keeps a sibling whose
                            // name begins the same way, such as Foo next to Foobar, under its own
                            // name.
                            foreach (string line in before.ToString().Split("\r\n"))
                                writer.Write((line.StartsWith(source, StringComparison.OrdinalIgnoreCase)
                                    && line.Length > source.Length && line[source.Length] is '\\' or ']'
                                    ? target + line[source.Length..]
                                    : line) + "\r\n");
                        }
                    }
                    break;
            }
        }
        if (open is not null)
            writer.Write("\r\n");
        // Trailing blank lines collapse to one line end, so the file ends the same way whatever
        // the last operation was.
        return writer.ToString().TrimEnd('\r', '\n') + "\r\n";
    }
}
