/*
 * Records what a planned set of registry operations will overwrite, turns that record into a .reg
 * text that puts the old state back, and reads such files back into the same entry model.
 * Backup.Capture walks the operations, queries the live registry for existence and values, and
 * builds three kinds of entries: whole-key snapshots, keys that did not exist, and single values.
 * ToRegFile writes the entries in that order under a fixed comment header, and FromRegFile
 * rebuilds entries from the parsed operations of such a file. BackupStore saves these files under
 * a "backups" folder, lists them from their header lines and raises Changed after saves and
 * deletes. Compared holds one row of a comparison between a backup entry and the current state.
 */
using System.Globalization;

using Reg.Native;
using Reg.Scripts;

namespace Reg.Backups;

public sealed class Backup
{
    public List<BackupEntry> Entries { get; } = [];

    public required DateTimeOffset Taken { get; init; }

    public required string Description { get; init; }

    /// <summary>
    /// Set by BackupStore.Save after writing, or by FromRegFile when a path is passed; null for a
    /// backup that was never saved.
    /// </summary>
    public string? File { get; set; }

    /// <summary>
    /// Written right after the .reg header by ToRegFile; IsBackup looks for it anywhere in a text
    /// to tell backup files apart.
    /// </summary>
    private const string Mark = "; Welradex Registry backup";

    /// <summary>
    /// A whole-key entry counts as many items as its snapshot reports; every other entry counts as
    /// one.
    /// </summary>
    public int Count => Entries.Sum(e => e is KeyWas k ? k.Snapshot.Count : 1);

    /// <summary>
    /// Only reads the registry, through RegKey and Snapshots, and changes nothing.
    /// </summary>
    public static Backup Capture(IEnumerable<Operation> operations, string description, DateTimeOffset now)
    {
        // Each path is queried at most once, so repeated operations on the same key cost one
        // registry lookup.
        var existedCache = new Dictionary<RegPath, bool>();
        var wholeKeys = new List<RegPath>();
        var absentKeys = new List<RegPath>();
        var namedValues = new List<(RegPath Key, string Name)>();
        var wholeValues = new List<RegPath>();

        bool Exists(RegPath path)
        {
            if (!existedCache.TryGetValue(path, out var exists))
            {
                existedCache[path] = exists = RegKey.Exists(path);
            }

            return exists;
        }

        // Adds the first path in key.SelfAndAncestors() that does not exist, so deleting that one
        // path later removes everything the operation creates; nothing is added if all of them
        // exist.
        void NoteAbsent(RegPath key)
        {
            foreach (var path in key.SelfAndAncestors())
            {
                if (Exists(path)) continue;

                absentKeys.Add(path);
                return;
            }
        }

        // True when the key lies at or under none of the keys that will be snapshotted whole.
        bool Outside(RegPath key) => !Contains(key, wholeKeys);

        foreach (var operation in operations)
        {
            switch (operation)
            {
                case CreateKey create:
                    NoteAbsent(create.Key);
                    break;

                // Deleting an existing key loses its whole subtree, so the key is snapshotted
                // whole; deleting a missing key loses nothing and is skipped.
                case DeleteKey delete when Exists(delete.Key):
                    wholeKeys.Add(delete.Key);
                    break;

                case DeleteKey:
                    break;

                case SetValue set:
                    NoteAbsent(set.Key);
                    namedValues.Add((set.Key, set.Value.Name));
                    break;

                case DeleteValue delete:
                    namedValues.Add((delete.Key, delete.Name));
                    break;

                case DeleteAllValues all:
                    wholeValues.Add(all.Key);
                    break;

                // Both names are recorded: the old one disappears and the new one may overwrite an
                // existing value.
                case RenameValue rename:
                    namedValues.Add((rename.Key, rename.Name));
                    namedValues.Add((rename.Key, rename.NewName));
                    break;

                // The source is snapshotted if it exists, and the target path under the same
                // parent is noted as absent so restoring can remove it.
                case RenameKey rename:
                    if (Exists(rename.Key))
                    {
                        wholeKeys.Add(rename.Key);
                    }

                    if (rename.Key.Parent is not null)
                    {
                        NoteAbsent(rename.Key.Parent.Child(rename.NewName));
                    }

                    break;
            }
        }

        wholeKeys = Outermost(wholeKeys);
        // Absent keys under a snapshotted key are dropped, because restoring that snapshot already
        // covers them.
        absentKeys = Outermost(absentKeys.Where(Outside));

        var backup = new Backup
        {
            Taken = now,
            Description = description,
        };

        foreach (var key in wholeKeys)
        {
            backup.Entries.Add(new KeyWas(Snapshots.Take(key, 2000000)));
        }

        foreach (var key in absentKeys)
        {
            backup.Entries.Add(new KeyWasAbsent(key));
        }

        // Case-insensitive on names, so a value recorded from DeleteAllValues is not recorded
        // again by a later named operation.
        var remembered = new HashSet<(RegPath, string)>(new NameComparer());
        // Keys covered by a whole snapshot or an absent entry are skipped; a key that cannot be
        // opened yields no entries.
        foreach (var key in wholeValues.Distinct().Where(k => !TouchesOnlyKept(k)))
        {
            using var opened = RegKey.Open(key, false);
            foreach (var value in opened?.Values() ?? [])
            {
                if (remembered.Add((key, value.Name)))
                {
                    backup.Entries.Add(new ValueWas(key, value.Name, value));
                }
            }
        }

        foreach (var (key, name) in namedValues)
        {
            if (TouchesOnlyKept(key)) continue;
            // The pair is marked as seen before the key is opened, so a duplicate for a missing
            // key is also skipped.
            if (!remembered.Add((key, name))) continue;

            using var opened = RegKey.Open(key, false);
            if (opened is null) continue;

            // A missing value is still stored with a null Value; ToRegFile writes it as a value
            // deletion, so restoring removes a value the change created.
            var value = opened.GetValue(name);
            backup.Entries.Add(new ValueWas(key, name, value));
        }

        return backup;

        bool TouchesOnlyKept(RegPath key) => Contains(key, wholeKeys) || Contains(key, absentKeys);

        // Keeps only keys that are not under another listed key; for A, A\B and C the result is A
        // and C.
        static List<RegPath> Outermost(IEnumerable<RegPath> keys)
        {
            var distinct = keys.Distinct().ToList();
            return distinct
                .Where(key => !distinct.Any(other => !other.Equals(key) && key.IsAtOrUnder(other)))
                .ToList();
        }
    }

    private static bool Contains(RegPath key, List<RegPath> roots) => roots.Any(root => key.IsAtOrUnder(root));

    /// <summary>
    /// Compares keys by RegPath equality and names ignoring case, with a hash built the same way so
    /// equal pairs hash alike.
    /// </summary>
    private sealed class NameComparer : IEqualityComparer<(RegPath Key, string Name)>
    {
        public bool Equals((RegPath Key, string Name) x, (RegPath Key, string Name) y)
        {
            return x.Key.Equals(y.Key) && x.Name.Equals(y.Name, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode((RegPath Key, string Name) obj)
        {
            return HashCode.Combine(obj.Key, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name));
        }
    }

    public string ToRegFile()
    {
        var writer = new StringWriter();
        RegFile.WriteHeader(writer);

        writer.Write(Mark + "\r\n");
        writer.Write("; Taken: " + Taken.ToString("o", CultureInfo.InvariantCulture) + "\r\n");
        // Line endings become spaces so the description stays on the one comment line that
        // FromRegFile and BackupStore.Info read back.
        writer.Write("; Before: " + Description.ReplaceLineEndings(" ") + "\r\n");
        writer.Write("; Items: " + Count.ToString(CultureInfo.InvariantCulture) + "\r\n");
        writer.Write("; Running this file puts back what was there before the change.\r\n\r\n");

        // Each whole key is first written with the flag set and then rewritten from its snapshot;
        // FromRegFile recognises exactly this delete-then-create pair of the same key as a
        // whole-key entry.
        foreach (var keep in Entries.OfType<KeyWas>())
        {
            RegFile.WriteKey(writer, keep.Key, true);
            writer.Write("\r\n");
            WriteSnapshot(writer, keep.Snapshot);
        }

        // An absent key is written with the flag set and no following create, which FromRegFile
        // reads back as KeyWasAbsent.
        foreach (var absent in Entries.OfType<KeyWasAbsent>())
        {
            RegFile.WriteKey(writer, absent.Key, true);
            writer.Write("\r\n");
        }

        // Values are grouped so each key heading is written once, followed by all its restored or
        // deleted values.
        foreach (var group in Entries.OfType<ValueWas>().GroupBy(v => v.Key))
        {
            RegFile.WriteKey(writer, group.Key, false);
            foreach (var value in group)
            {
                if (value.Value is not null)
                {
                    RegFile.WriteValue(writer, value.Value);
                }
                else
                {
                    RegFile.WriteDeletedValue(writer, value.Name);
                }
            }

            writer.Write("\r\n");
        }

        return writer.ToString();
    }

    /// <summary>
    /// Writes a key before its subkeys, depth first, so a reader always meets a parent before its
    /// children.
    /// </summary>
    private static void WriteSnapshot(TextWriter writer, KeySnapshot snapshot)
    {
        RegFile.WriteKey(writer, snapshot.Key, false);
        foreach (var value in snapshot.Values)
        {
            RegFile.WriteValue(writer, value);
        }

        writer.Write("\r\n");

        foreach (var below in snapshot.SubKeys)
        {
            WriteSnapshot(writer, below);
        }
    }

    /// <summary>
    /// Header fields are optional: Taken stays DateTimeOffset.MinValue and Description stays empty
    /// when their lines are missing or unparsable.
    /// </summary>
    public static Backup FromRegFile(string text, string? file = null)
    {
        var taken = DateTimeOffset.MinValue;
        var description = "";
        // Only the first 12 lines are searched for header comments, matching the lines ToRegFile
        // writes at the top.
        foreach (var line in text.Split('\n').Take(12))
        {
            var l = line.Trim();
            if (l.StartsWith("; Taken: ", StringComparison.Ordinal))
            {
                DateTimeOffset.TryParse(l["; Taken: ".Length..], CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out taken);
            }
            else if (l.StartsWith("; Before: ", StringComparison.Ordinal))
            {
                description = l["; Before: ".Length..];
            }
        }

        var backup = new Backup { Taken = taken, Description = description, File = file };
        var operations = ScriptParser.Parse(text).Operations;

        for (var i = 0; i < operations.Count; i++)
        {
            switch (operations[i])
            {
                // A key deletion immediately followed by creating the same key starts a snapshot;
                // the following CreateKey and SetValue operations at or under that key form its
                // contents.
                case DeleteKey d when i + 1 < operations.Count
                                      && operations[i + 1] is CreateKey c && c.Key.Equals(d.Key):
                    {
                        var snapshots = new Dictionary<RegPath, KeySnapshot>();
                        var keep = new KeySnapshot(d.Key);
                        snapshots[d.Key] = keep;
                        i += 2;
                        while (i < operations.Count &&
                               operations[i].Key.IsAtOrUnder(d.Key) &&
                               operations[i] is CreateKey or SetValue)
                        {
                            if (!snapshots.TryGetValue(operations[i].Key, out var current))
                            {
                                current = new KeySnapshot(operations[i].Key);
                                snapshots[current.Key] = current;
                                var parent = current.Key.Parent!;
                                // A key whose parent has no snapshot yet is attached to a
                                // snapshotted ancestor found from parent.SelfAndAncestors(); the
                                // root key is always present, so the search finds one.
                                var home = snapshots.GetValueOrDefault(parent)
                                           ?? parent.SelfAndAncestors().Reverse()
                                               .Select(p => snapshots.GetValueOrDefault(p))
                                               .First(p => p is not null)!;
                                home.SubKeys.Add(current);
                            }

                            if (operations[i] is SetValue set)
                            {
                                current.Values.Add(set.Value);
                            }

                            i++;
                        }

                        // Steps back one because the loop has already moved past the last consumed
                        // operation; for DeleteKey A, CreateKey A, SetValue A, DeleteKey C, i ends
                        // at 4, drops to 3, and the for loop then handles DeleteKey C.
                        i--;
                        backup.Entries.Add(new KeyWas(keep));
                        break;
                    }

                // A deletion without a matching create means the key did not exist before.
                case DeleteKey d:
                    backup.Entries.Add(new KeyWasAbsent(d.Key));
                    break;

                case SetValue s:
                    backup.Entries.Add(new ValueWas(s.Key, s.Value.Name, s.Value));
                    break;

                // A value deletion means the value did not exist before, stored as a null Value.
                case DeleteValue d:
                    backup.Entries.Add(new ValueWas(d.Key, d.Name, null));
                    break;
            }
        }

        return backup;
    }

    public static bool IsBackup(string text) => text.Contains(Mark, StringComparison.Ordinal);
}

public sealed record BackupInfo(string File, DateTimeOffset Taken, string Description, int Items, long Size);

/// <summary>
/// All files live in a "backups" subfolder of the given directory, created on first save.
/// </summary>
public sealed class BackupStore
{
    public BackupStore(string directory)
    {
        Folder = Path.Combine(directory, "backups");
    }

    public string Folder { get; }

    public event Action? Changed;

    public string Save(Backup backup)
    {
        Directory.CreateDirectory(Folder);

        // The local time with milliseconds names the file; a name clash adds _2, _3 and so on
        // until the name is free.
        var stamp = backup.Taken.ToLocalTime().ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);
        var file = Path.Combine(Folder, stamp + ".reg");

        var suffix = 2;
        while (System.IO.File.Exists(file))
        {
            file = Path.Combine(Folder, $"{stamp}_{suffix}.reg");
            suffix++;
        }

        // Writing to a temporary name and then moving means a file matching "*.reg" appears only
        // once its text is fully written.
        var temp = file + ".tmp";
        System.IO.File.WriteAllText(temp, backup.ToRegFile(), RegFile.FileEncoding);
        System.IO.File.Move(temp, file);

        backup.File = file;
        Changed?.Invoke();
        return file;
    }

    /// <summary>
    /// Files that fail with an IOException while being read are left out; the rest are sorted
    /// newest first.
    /// </summary>
    public List<BackupInfo> List()
    {
        var result = new List<BackupInfo>();
        if (!Directory.Exists(Folder)) return result;

        foreach (var file in Directory.EnumerateFiles(Folder, "*.reg"))
        {
            try
            {
                result.Add(Info(file));
            }
            catch (IOException)
            {
            }
        }

        result.Sort((a, b) => b.Taken.CompareTo(a.Taken));
        return result;
    }

    /// <summary>
    /// Reads only the first 12 lines for the header, without trimming them as FromRegFile does.
    /// </summary>
    private static BackupInfo Info(string file)
    {
        var size = new FileInfo(file).Length;
        // The file's last write time stands in when the header has no parsable Taken line; Items
        // stays 0 when its line is missing or unparsable.
        var taken = new DateTimeOffset(File.GetLastWriteTime(file));
        var description = "";
        var items = 0;

        using var reader = new StreamReader(file, detectEncodingFromByteOrderMarks: true);
        for (var line = 0; line < 12; line++)
        {
            var text = reader.ReadLine();
            if (text is null) break;

            if (text.StartsWith("; Taken: ", StringComparison.Ordinal))
            {
                if (DateTimeOffset.TryParse(text["; Taken: ".Length..], CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var parsed)) taken = parsed;
            }
            else if (text.StartsWith("; Before: ", StringComparison.Ordinal))
            {
                description = text["; Before: ".Length..];
            }
            else if (text.StartsWith("; Items: ", StringComparison.Ordinal))
            {
                int.TryParse(text["; Items: ".Length..], CultureInfo.InvariantCulture, out items);
            }
        }

        return new BackupInfo(file, taken, description, items, size);
    }

    public Backup Load(string file)
    {
        return Backup.FromRegFile(RegFile.ReadText(File.ReadAllBytes(file)), file);
    }

    /// <summary>
    /// Changed is raised once after all files are deleted; a failing delete stops the loop before
    /// it is raised.
    /// </summary>
    public void Delete(IEnumerable<string> files)
    {
        foreach (var file in files)
        {
            File.Delete(file);
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Compares against the Taken shown by List, so files without a header time are judged by their
    /// last write time.
    /// </summary>
    public int DeleteOlderThan(DateTimeOffset before)
    {
        var old = List().Where(b => b.Taken < before).Select(b => b.File).ToList();
        Delete(old);
        return old.Count;
    }
}

/// <summary>
/// A row is either a key (ValueName null) or a value of Key, with the old value in Before, the
/// current one in Now, and nested rows in Children.
/// </summary>
public sealed class Compared
{
    public required RegPath Key { get; init; }

    public string? ValueName { get; init; }

    public bool IsKey => ValueName is null;

    public RegValue? Before { get; init; }

    public RegValue? Now { get; init; }

    public Difference State { get; set; }

    public bool Whole { get; init; }

    public KeySnapshot? Snapshot { get; init; }

    public bool WasAbsent { get; init; }

    public List<Compared> Children { get; } = [];

    /// <summary>
    /// An empty value name is the key's default value and is shown as "(Default)".
    /// </summary>
    public string Name => ValueName switch
    {
        null => Key.Name,
        "" => "(Default)",
        var name => name,
    };

    /// <summary>
    /// Keys that did not exist before get their own texts; a value row that is Missing with no
    /// Before value was absent before and is absent now, so it reads "Same as now".
    /// </summary>
    public string StateText => (IsKey, WasAbsent) switch
    {
        (true, true) when State == Difference.Same => "Did not exist before, nor now",
        (true, true) => "Did not exist before: restoring deletes it",
        (_, _) => State switch
        {
            Difference.Same => "Same as now",
            Difference.Changed when IsKey => "Changed since",
            Difference.Changed => "Different now",
            Difference.Missing when Before is null && !IsKey => "Same as now",
            Difference.Missing => "Not there now: restoring puts it back",
            Difference.Added when Whole || IsKey => "Made since: restoring deletes it",
            Difference.Added => "Did not exist before: restoring deletes it",
            _ => State.ToString(),
        },
    };
}
