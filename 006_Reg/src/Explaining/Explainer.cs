using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Reg.Native;

namespace Reg.Explaining;

/// <summary>
/// Explains what a key is and what a value's contents mean, by its path and its name. What the
/// catalog knows, it says; what it does not, it says nothing about.
/// </summary>
public static partial class Explainer
{
    private static readonly ConcurrentDictionary<string, string> Guids = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Read once, on first use. The hivelist values are named by kernel path and hold a device
    /// path, which DosPath turns into a drive-letter path. Empty values are skipped.
    /// </summary>
    private static readonly Lazy<List<(string Kernel, string File)>> HiveList = new(() =>
    {
        List<(string Kernel, string File)> result = [];
        using RegKey? list = RegKey.TryOpen(new RegPath(Hive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\hivelist"));
        foreach (RegValue v in list?.Values() ?? [])
        {
            if (v.IsText && v.Text.Length > 0)
                result.Add((v.Name, DosPath(v.Text)));
        }

        // Longest kernel names first, so HiveFile's first prefix match is the deepest hive that
        // holds the key and not an outer one whose name is a prefix of it.
        result.Sort((a, b) => b.Kernel.Length.CompareTo(a.Kernel.Length));
        return result;
    });

    /// <summary>Account names by SID, asked of the machine once each.</summary>
    private static readonly ConcurrentDictionary<string, string> Accounts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Brings a path to the form the catalog's patterns are written in: a user's hives as HKCU or
    /// HKCR, Software\Classes as HKCR, WOW6432Node dropped, a numbered control set as
    /// CurrentControlSet. The notes say what was changed.
    /// </summary>
    public static (string[] Parts, List<string> Notes) Normalize(RegPath path)
    {
        List<string> notes = [];
        RegPath work = Hives.Friendly(path);
        string hive = RegPath.HiveShort(work.Hive);
        List<string> parts = work.Parts.ToList();

        // A named user's own keys show under their own hive (NTUSER.DAT as HKCU, UsrClass.dat's root
        // as HKCR) and no catalog line need count their SIDs; nor those below .DEFAULT.
        if (work.Hive == Hive.Users && parts.Count > 0 && LooksLikeSid(parts[0].Replace("_Classes", "")))
        {
            string sid = parts[0].Replace("_Classes", "");
            notes.Add("For the user " + (Account(sid) ?? sid));
            hive = parts[0].EndsWith("_Classes", StringComparison.OrdinalIgnoreCase) ? "HKCR" : "HKCU";
            parts.RemoveAt(0);
        }
        else if (work.Hive == Hive.Users && parts.Count > 0 && parts[0].Equals(".DEFAULT", StringComparison.OrdinalIgnoreCase))
        {
            notes.Add("For the sign-in screen (LocalSystem's profile)");
            hive = "HKCU";
            parts.RemoveAt(0);
        }

        // Runs after the user step, so HKU\<sid>\Software\Classes also folds to HKCR once the SID
        // has become HKCU.
        if (hive is "HKLM" or "HKCU" && parts.Count >= 2 && parts[0].Equals("Software", StringComparison.OrdinalIgnoreCase)
                                   && parts[1].Equals("Classes", StringComparison.OrdinalIgnoreCase))
        {
            notes.Add(hive == "HKLM" ? "The classes of every user (part of HKEY_CLASSES_ROOT)" : "Your own classes (part of HKEY_CLASSES_ROOT, winning over the computer's)");
            hive = "HKCR";
            parts.RemoveRange(0, 2);
        }

        // Every WOW6432Node segment is removed, wherever it falls in the path, so 32-bit views
        // match the same catalog lines as the 64-bit ones.
        if (parts.RemoveAll(p => p.Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)) > 0)
            notes.Add("What 32-bit programs see (WOW6432Node)");

        // Only SYSTEM\ControlSetNNN directly under HKLM is renamed; ControlSet001 becomes
        // CurrentControlSet, so one catalog line serves every numbered set.
        if (hive == "HKLM" && parts.Count >= 2 && parts[0].Equals("SYSTEM", StringComparison.OrdinalIgnoreCase)
                           && ControlSet().IsMatch(parts[1]))
        {
            notes.Add("In " + parts[1] + ", a control set (CurrentControlSet is the one in use)");
            parts[1] = "CurrentControlSet";
        }

        // The hive short name goes first, so a catalog pattern's first segment is always the hive,
        // for example HKLM.
        parts.Insert(0, hive);
        return (parts.ToArray(), notes);
    }

    [GeneratedRegex(@"^ControlSet\d{3}$", RegexOptions.IgnoreCase)]
    private static partial Regex ControlSet();

    /// <summary>
    /// The most specific description that fits the path, or nothing where the catalog has no line for it.
    /// </summary>
    public static KnownKey? Known(RegPath path) => Best(Normalize(path).Parts);

    private static KnownKey? Best(string[] parts)
    {
        KnownKey? best = null;
        int bestScore = -1;
        foreach (KnownKey key in KnownKeys.All)
        {
            if (!Matches(key.Parts, 0, parts, 0))
                continue;
            // The most specific line wins: the one with the most literal characters in its pattern.
            int literal = key.Pattern.Count(c => c is not '*' and not '\\');
            if (literal > bestScore) { best = key; bestScore = literal; }
        }

        return best;
    }

    /// <summary>
    /// Backtracking match. "**" takes zero or more whole segments; every other pattern segment
    /// takes exactly one. Both arrays must be used up together.
    /// </summary>
    private static bool Matches(string[] pattern, int p, string[] parts, int i)
    {
        if (p == pattern.Length)
            return i == parts.Length;
        if (pattern[p] == "**")
        {
            // a runs up to parts.Length inclusive, so "**" can also take nothing at the end of a
            // path.
            for (int a = i; a <= parts.Length; a++)
                if (Matches(pattern, p + 1, parts, a))
                    return true;
            return false;
        }

        return i < parts.Length && SegmentMatches(pattern[p], parts[i]) && Matches(pattern, p + 1, parts, i + 1);
    }

    /// <summary>
    /// The name pattern: <c>*</c> stands for anything, including nothing, within a name; <c>[*]</c>
    /// for a name that is itself <c>*</c>.
    /// </summary>
    private static bool SegmentMatches(string pattern, string name)
    {
        if (pattern == "[*]")
            return name == "*";
        if (!pattern.Contains('*'))
            return pattern.Equals(name, StringComparison.OrdinalIgnoreCase);
        // Pieces are found left to right. "a*b*c" splits into a, b and c: a must begin the name, b
        // is the first b after a, and c must end it.
        string[] pieces = pattern.Split('*');
        int at = 0;
        for (int i = 0; i < pieces.Length; i++)
        {
            string piece = pieces[i];
            if (i == 0)
            {
                if (!name.StartsWith(piece, StringComparison.OrdinalIgnoreCase)) return false;
                at = piece.Length;
            }
            else if (i == pieces.Length - 1)
            {
                // The last piece must end the name without overlapping what the earlier pieces
                // used, so "ab*b" does not match "ab".
                return name.Length - at >= piece.Length && name.EndsWith(piece, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                int found = name.IndexOf(piece, at, StringComparison.OrdinalIgnoreCase);
                if (found < 0) return false;
                at = found + piece.Length;
            }
        }

        // Reached only when the pattern is "*" alone split into two empty pieces, which is handled
        // by the last-piece branch, or when the first piece is the whole pattern.
        return true;
    }

    /// <summary>An explanation of the key, whether or not the catalog has anything to say of it: the
    /// key's facts are always there.</summary>
    public static Explanation ExplainKey(RegPath path)
    {
        (string[] parts, List<string> notes) = Normalize(path);
        KnownKey? known = Best(parts);
        string? inside = null;
        KnownKey? parent = null;
        // With no line for the key itself, the nearest catalog ancestor is searched for, dropping
        // one segment at a time but never the hive alone.
        if (known is null)
            for (int i = parts.Length - 1; i >= 1 && parent is null; i--)
                parent = Best(parts[..i]);
        inside = parent?.Title;

        (string title, string about) = known is not null
            ? (known.Title, known.About)
            : Dynamic(path, parts) ?? ((path.Name, parent?.About ?? ""));
        Explanation result = new()
        {
            Title = title,
            About = about,
            Inside = known is null ? inside : null
        };

        using RegKey? key = RegKey.TryOpen(path);
        // TryOpen failing while Exists succeeds is taken to mean the key is there but unreadable.
        if (key is null) result.Facts.Add(("State", RegKey.Exists(path) ? "This user may not read it" : "Not there"));
        else
        {
            try
            {
                KeyInfo info = key.Info();
                result.Facts.Add(("Last written", info.LastWritten.LocalDateTime.ToString("f", CultureInfo.CurrentCulture)));
                result.Facts.Add(("Holds", $"{info.SubKeys:N0} {(info.SubKeys == 1 ? "key" : "keys")}, {info.Values:N0} {(info.Values == 1 ? "value" : "values")}"));
                if (info.Class.Length > 0) result.Facts.Add(("Class", info.Class));
            }
            catch (RegistryException denied) { result.Facts.Add(("State", denied.Message)); }

            if (Snapshots.LinkTarget(key) is { } link)
                result.Facts.Add(("A link to", link.ToString()));
            string? kernel = key.KernelName();
            string? file = kernel is not null ? HiveFile(kernel) : null;
            if (file is not null) result.Facts.Add(("Kept in", file));
        }

        result.Facts.Add(("Applies to", path.Hive switch
        {
            Hive.CurrentUser => "You (" + Environment.UserName + ")",
            Hive.LocalMachine => "The computer: every user",
            Hive.ClassesRoot => "You, and every user where you have no key of your own",
            Hive.CurrentConfig => "The computer",
            _ => notes.FirstOrDefault(n => n.StartsWith("For ", StringComparison.Ordinal))?[4..] ?? "Every loaded user",
        }));
        // The "For" note has been used as Applies to, so it is not listed again.
        foreach (string note in notes.Where(n => !n.StartsWith("For ", StringComparison.Ordinal)))
            result.Facts.Add(("Note", note));

        if (Annotate(path) is { } also) result.Facts.Add(("Is", also));
        // Named values are listed only from the key's own line. A parent's hints and the "*"
        // catch-all are not carried over.
        foreach (ValueHint v in (known ?? parent)?.Values ?? [])
            if (known is not null && v.Name != "*")
                result.KnownValues.Add((v.Name.Length == 0 ? "(Default)" : v.Name, v.About));
        return result;
    }

    /// <summary>Keys the catalog has no line for but whose shape says what they are: a ProgID under
    /// HKCR, a software maker's key under Software.</summary>
    private static (string Title, string About)? Dynamic(RegPath path, string[] parts)
    {
        switch (parts)
        {
            // Only a direct child of HKCR counts as a ProgID. Extensions (.xyz) and CLSID-like {…}
            // names are left out.
            case ["HKCR", { } progId] when !progId.StartsWith('.') && !progId.StartsWith('{'):
                return ("A file type: " + progId,
                    "A ProgID: a kind of file and how it is opened. Extensions (.xyz) name it as their default value; its shell key has the commands of its right-click menu, DefaultIcon its icon, CurVer the newer ProgID that stands for it.");
            // Exactly three segments, such as HKLM\Software\Contoso; parts[2] is the maker's name.
            case [{ } tree, var software, _] when (tree is "HKLM" or "HKCU") && software.Equals("Software", StringComparison.OrdinalIgnoreCase):
                return ("Programs by " + parts[2], $"The settings {parts[2]}'s programs keep for {(parts[0] == "HKLM" ? "every user of the computer" : "you")}. What they mean is theirs to say.");
            default:
                return null;
        }
    }

    /// <summary>The file a hive is kept in, by SYSTEM\CurrentControlSet\Control\hivelist; HARDWARE
    /// lives in memory only.</summary>
    private static string? HiveFile(string kernel)
    {
        foreach ((string name, string file) in HiveList.Value)
        {
            // A kernel name matches a hive only when it equals the hive's name or goes on after a
            // backslash, so a hive named ...\SOFTWARE does not claim a sibling named
            // ...\SOFTWAREX.
            if (kernel.Equals(name, StringComparison.OrdinalIgnoreCase) || kernel.StartsWith(name + '\\', StringComparison.OrdinalIgnoreCase))
                return file;
        }

        // HARDWARE has no hivelist entry with a file, so it is named here. Any other key without a
        // match has no file to report.
        return kernel.StartsWith(@"\REGISTRY\MACHINE\HARDWARE", StringComparison.OrdinalIgnoreCase)
            ? "Memory only: made anew at every start"
            : null;
    }

    private static string DosPath(string device)
    {
        unsafe
        {
            char* target = stackalloc char[512];
            // Each drive letter's device name is asked for in turn. A letter with no mapping
            // returns 0 and is passed over.
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
                uint length = QueryDosDevice(letter + ":", target, 512);
                if (length == 0) continue;
                // The buffer may hold several NUL-separated names; only the first is read, up to
                // its NUL.
                string mount = new(target);
                // The device must be followed by a backslash, so \Device\HarddiskVolume1 does not
                // match \Device\HarddiskVolume10.
                if (device.StartsWith(mount + '\\', StringComparison.OrdinalIgnoreCase))
                    return letter + ":" + device[mount.Length..];
            }

            // With no drive mapped to it, the device path is shown as it stands.
            return device;
        }
    }

    [LibraryImport("kernel32.dll", EntryPoint = "QueryDosDeviceW", StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial uint QueryDosDevice(string device, char* target, uint max);

    /// <summary>What a named value means where its key's line describes it; the exact name first, then
    /// the line's <c>*</c> entry for the rest.</summary>
    public static string? ValueAbout(RegPath key, string name)
    {
        KnownKey? known = Known(key);
        return (known?.Values.FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? known?.Values.FirstOrDefault(v => v.Name == "*"))?.About;
    }

    /// <summary>A value's data, turned into what it means: catalog meanings first, then startup
    /// approvals, UserAssist counts, times by their shapes, sizes, indirect strings, missing files,
    /// expanded variables, GUIDs and accounts. Where nothing is known, nothing is guessed.</summary>
    public static string? Meaning(RegPath key, RegValue value)
    {
        try
        {
            return MeaningOf(key, value);
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException
                                      or FormatException or OverflowException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static string? MeaningOf(RegPath key, RegValue value)
    {
        string[] parts = Normalize(key).Parts;
        KnownKey? known = Best(parts);
        ValueHint? hint = known?.Values.FirstOrDefault(v => v.Name.Equals(value.Name, StringComparison.OrdinalIgnoreCase));
        // A DWORD is preferred; otherwise a QWORD. Both are null for other types, which skips the
        // catalog meanings.
        ulong? number = value.Number32 is { } small ? small : value.Number64;
        if (hint?.Meanings is { Count: > 0 } meanings && number is { } n)
        {
            if (hint.Flags)
            {
                // A set of bits: every named bit that is set, by its word.
                List<string> reading = meanings.Where(m => m.Value != 0 && (n & m.Value) == m.Value).Select(m => m.Meaning).ToList();
                if (reading.Count > 0) return string.Join(", ", reading);
                return n == 0 ? "None" : null;     // Bits the catalog was never told: nothing guessed.
            }

            if (hint.AtLeast)                      // A ladder: each rung names itself and everything below it.
                return meanings.Where(m => n >= m.Value).Select(m => m.Meaning).LastOrDefault();
            if (meanings.FirstOrDefault(m => m.Value == n) is { Meaning: { } word }) return word;
        }

        string path = string.Join('\\', parts);
        if (path.Contains(@"\Explorer\StartupApproved\", StringComparison.OrdinalIgnoreCase) && value.Data.Length >= 4)
        {
            // StartupApproved data: bit 0 of the first byte is set for an entry that is turned
            // off, and bytes 4–11 may hold the FILETIME it was turned off.
            bool disabled = (value.Data[0] & 1) == 1;
            return disabled && value.Data.Length >= 12 && FileTime(BinaryPrimitives.ReadInt64LittleEndian(value.Data.AsSpan(4))) is { } off
                ? "Turned off " + Date(off)
                : disabled ? "Turned off" : "On";
        }

        if (path.Contains(@"\Explorer\UserAssist\", StringComparison.OrdinalIgnoreCase)
            && parts[^1].Equals("Count", StringComparison.OrdinalIgnoreCase))
            return UserAssist(value);

        string name = value.Name;
        bool timeName = name.Contains("Time", StringComparison.OrdinalIgnoreCase) || name.Contains("Date", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Install", StringComparison.OrdinalIgnoreCase) || name.Contains("Last", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Stamp", StringComparison.OrdinalIgnoreCase) || name.Contains("Created", StringComparison.OrdinalIgnoreCase);
        // Unix seconds from 2000 through 2099, taken for a time only when the name says so.
        if (value.Number32 is { } seconds && timeName && seconds is >= 946684800u and < 4102444800u)
            return Date(DateTimeOffset.FromUnixTimeSeconds(seconds));
        // A FILETIME in 100-ns ticks: taken for a time only when its name or its type says so.
        if ((value.Number64.HasValue || (value.Type == RegType.Binary && value.Data.Length == 8))
            && FileTime(BinaryPrimitives.ReadInt64LittleEndian(value.Data)) is { } fileTime && (timeName || value.Type == RegType.QWord))
            return Date(fileTime);
        // Any 16-byte binary is tried as a SYSTEMTIME. SystemTime rejects field values out of
        // range.
        if (value.Type == RegType.Binary && value.Data.Length == 16 && SystemTime(value.Data) is { } systemTime) return Date(systemTime);
        if (value.Type == RegType.String && name.Equals("InstallDate", StringComparison.OrdinalIgnoreCase)
            && DateTime.TryParseExact(value.Text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
            return day.ToString("D", CultureInfo.CurrentCulture);
        if (name.Equals("EstimatedSize", StringComparison.OrdinalIgnoreCase) && value.Number32 is { } size)
            return Size(size * 1024L);                                   // Recorded in KB.

        if (value.IsText && value.Text is { Length: > 0 } text)
        {
            if (text[0] == '@' && Hives.Indirect(text) is { } resolved) return resolved;
            // Checked before variable expansion, so a missing startup file is reported in place of
            // the expanded text.
            if (Missing(path, value, text) is { } gone) return "⚠ Not found: " + gone;
            if (value.Type == RegType.ExpandString && text.Contains('%') && Environment.ExpandEnvironmentVariables(text) is { } expanded && expanded != text) return expanded;
            if (IsGuid(text) && Guid(text) is { } guid) return guid;
            if (LooksLikeSid(text) && Account(text) is { } account) return account;
        }

        // A zero second byte is taken as the high byte of an ASCII character in UTF-16LE.
        if (value.Type == RegType.Binary && value.Data.Length >= 4 && value.Data.Length % 2 == 0 && value.Data[1] == 0
            && Utf16Text(value.Data) is { } quoted) return "Text: " + quoted;   // UTF-16 text kept as binary.
        if (IsGuid(name) && Guid(name) is { } guidName) return guidName;
        // Only for 0 or 1, for a key with no catalog line, and for a name shaped like a switch:
        // NoDrives=1 reads "Yes".
        return value.Number32 is <= 1 and var flag && known is null && BooleanName().IsMatch(name)
            ? flag == 1 ? "Yes" : "No"
            : null;
    }

    [GeneratedRegex("^(Enable|Disable|Hide|Show|No[A-Z]|Allow|Is[A-Z]|Use[A-Z]|Prevent|Block)")]
    private static partial Regex BooleanName();

    private static string Date(DateTimeOffset when) => when.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);

    private static string Size(long bytes) => bytes switch
    {
        >= 1 << 30 => $"{bytes / 1024.0 / 1024 / 1024:0.##} GB",
        >= 1 << 20 => $"{bytes / 1024.0 / 1024:0.#} MB",
        _ => $"{bytes / 1024.0:0.#} KB",
    };

    /// <summary>A FILETIME, where its ticks fall between the late 1990s and the 2090s; anything else is
    /// taken for some other number.</summary>
    private static DateTimeOffset? FileTime(long ticks) =>
        ticks is < 124976736000000000L or > 155000000000000000L ? null : DateTimeOffset.FromFileTime(ticks);

    /// <summary>A SYSTEMTIME whose fields all make a plausible local time, or nothing.</summary>
    private static DateTimeOffset? SystemTime(byte[] data)
    {
        // Fields are little-endian WORDs. Bytes 4–5 (day of week) and 14–15 (milliseconds) are not
        // read.
        ushort y = BinaryPrimitives.ReadUInt16LittleEndian(data), mo = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)),
            d = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6)), h = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8)),
            m = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(10)), s = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(12));
        // DaysInMonth is called only after year and month are in range, because the || stops at
        // the first failure; it rejects dates such as 31 April.
        return y is < 1995 or > 2090 || mo is < 1 or > 12 || d is < 1 or > 31 || h > 23 || m > 59 || s > 59 || d > DateTime.DaysInMonth(y, mo)
            ? null
            : new DateTimeOffset(new DateTime(y, mo, d, h, m, s, DateTimeKind.Local));
    }

    /// <summary>UTF-16 text kept in binary data: at least two characters and no control characters
    /// but tabs, cut at 200.</summary>
    private static string? Utf16Text(byte[] data)
    {
        string text = Encoding.Unicode.GetString(data).TrimEnd('\0');
        // Trailing NULs are trimmed first. Any other control character except tab makes the data
        // not text.
        return text.Length < 2 || !text.All(c => !char.IsControl(c) || c == '\t') ? null
            : text.Length > 200 ? text[..200] + "..." : text;
    }

    /// <summary>A UserAssist entry: its ROT13'd name with a known folder's GUID resolved, its run count
    /// and its last run.</summary>
    private static string UserAssist(RegValue value)
    {
        string name = Rot13(value.Name);
        // A 38-character braced GUID at the start is swapped for that folder's path and keeps the
        // rest, so {…}\app.exe becomes C:\…\app.exe.
        if (name.Length > 38 && name[0] == '{' && name[37] == '}' && KnownFolder(name[..38]) is { } folder)
            name = folder + name[38..];
        // Entries of at least 68 bytes hold the run count at offset 4 and a FILETIME at offset 60.
        // Shorter entries give only the name.
        if (value.Data.Length >= 68)
        {
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(value.Data.AsSpan(4));
            DateTimeOffset? last = FileTime(BinaryPrimitives.ReadInt64LittleEndian(value.Data.AsSpan(60)));
            return $"{name}: started {count} {(count == 1 ? "time" : "times")}" + (last is { } ago ? ", last " + Date(ago) : "");
        }

        return name;
    }

    /// <summary>ROT13 of ASCII letters; everything else stays.</summary>
    public static string Rot13(string text)
    {
        char[] chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            chars[i] = chars[i] switch
            {
                >= 'a' and <= 'z' => (char)('a' + (chars[i] - 'a' + 13) % 26),
                >= 'A' and <= 'Z' => (char)('A' + (chars[i] - 'A' + 13) % 26),
                _ => chars[i],
            };

        return new string(chars);
    }

    /// <summary>
    /// The file a value points at, where it is not there: only for values meant to point at one
    /// (a startup entry, a COM server, a shell command, an App Path, a service's image or DLL,
    /// an uninstall command or folder).
    /// </summary>
    private static string? Missing(string path, RegValue value, string text)
    {
        string name = value.Name;
        // Run and RunOnce check every value. COM servers, commands and App Paths check only the
        // default value. ServiceDll is checked under any key.
        bool pointed = path.EndsWith(@"\CurrentVersion\Run", StringComparison.OrdinalIgnoreCase) ||
                       path.EndsWith(@"\CurrentVersion\RunOnce", StringComparison.OrdinalIgnoreCase) ||
                       (name.Length == 0 && (path.EndsWith(@"\InprocServer32", StringComparison.OrdinalIgnoreCase)
                                             || path.EndsWith(@"\LocalServer32", StringComparison.OrdinalIgnoreCase)
                                             || path.EndsWith(@"\command", StringComparison.OrdinalIgnoreCase)
                                             || path.Contains(@"\App Paths\", StringComparison.OrdinalIgnoreCase))) ||
                       (name.Equals("ImagePath", StringComparison.OrdinalIgnoreCase) && path.Contains(@"\Services\", StringComparison.OrdinalIgnoreCase)) ||
                       name.Equals("ServiceDll", StringComparison.OrdinalIgnoreCase) ||
                       (path.Contains(@"\Uninstall\", StringComparison.OrdinalIgnoreCase) && (name == "UninstallString" || name == "InstallLocation"));
        if (!pointed || FileOf(text) is not { } file) return null;
        // A folder also counts as present, for InstallLocation.
        return File.Exists(file) || Directory.Exists(file) ? null : file;
    }

    /// <summary>
    /// The file a command line or a folder value points at: the quoted part, or the part up to a
    /// program's extension, or the first word; only a fully qualified path counts.
    /// </summary>
    public static string? FileOf(string command)
    {
        string text = Environment.ExpandEnvironmentVariables(command.Trim());
        // \??\ is the native-path prefix that ImagePath values often carry.
        if (text.StartsWith(@"\??\", StringComparison.Ordinal)) text = text[4..];
        // \SystemRoot\ is 12 characters. Cutting 11 keeps its backslash, which then follows the
        // Windows folder.
        if (text.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) text = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + text[11..];
        else if (text.StartsWith(@"system32\", StringComparison.OrdinalIgnoreCase) || text.StartsWith(@"SysWOW64\", StringComparison.OrdinalIgnoreCase))
            text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), text);

        string file;
        if (text.StartsWith('"'))
        {
            int close = text.IndexOf('"', 1);
            file = close < 0 ? text[1..] : text[1..close];
        }
        else
        {
            Match run = ProgramFile().Match(text);
            // An unquoted path with spaces is cut after the first program extension; with none,
            // only the first word is kept.
            file = run.Success ? run.Value : text.Split(' ')[0];
        }

        file = file.Trim();
        // Relative names such as "rundll32.exe" give null, so they are never reported as missing.
        return file.Length < 4 || !Path.IsPathFullyQualified(file) || file.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ? null : file;
    }

    [GeneratedRegex(@"^.+?\.(exe|dll|sys|cmd|bat|com|scr|cpl|ocx|vbs|js|ps1|msc)(?=$|[\s,])", RegexOptions.IgnoreCase)]
    private static partial Regex ProgramFile();

    /// <summary>A GUID in braces, as the registry writes them.</summary>
    public static bool IsGuid(string text) =>
        text.Length == 38 && text[0] == '{' && text[^1] == '}' && System.Guid.TryParse(text, out _);

    /// <summary>A text of the shape of a SID: S-1- followed by digits and dashes.</summary>
    public static bool LooksLikeSid(string text) =>
        text.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase) && text.Length > 6 && text[4..].All(c => char.IsAsciiDigit(c) || c == '-');

    /// <summary>The name of a GUID: a class, interface or AppID, a type library, a known folder or a
    /// device class, looked up once per GUID.</summary>
    public static string? Guid(string guid) => Guids.GetOrAdd(guid, g =>
    {
        // Looked up in CLSID, then Interface, then AppID; the first default value or indirect
        // LocalizedString wins.
        foreach (string tree in new[] { @"CLSID\" + g, @"Interface\" + g, @"AppID\" + g })
        {
            using RegKey? key = RegKey.TryOpen(new RegPath(Hive.ClassesRoot, tree));
            if (key?.GetValue("") is { IsText: true, Text.Length: > 0 } value) return value.Text.StartsWith('@') ? Hives.Indirect(value.Text) ?? value.Text : value.Text;
            if (key?.GetValue("LocalizedString") is { IsText: true } localized && Hives.Indirect(localized.Text) is { } resolved) return resolved;
        }

        using RegKey? lib = RegKey.TryOpen(new RegPath(Hive.ClassesRoot, @"TypeLib\" + g));
        // Only the first version subkey is read.
        if (lib?.SubKeyNames().FirstOrDefault() is { } version)
        {
            using RegKey? named = RegKey.TryOpen(lib.Path.Child(version));
            if (named?.GetValue("") is { IsText: true, Text.Length: > 0 } description) return description.Text;
        }

        using RegKey? known = RegKey.TryOpen(new RegPath(Hive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FolderDescriptions\" + g));
        if (known?.GetValue("Name") is { IsText: true } folder) return "Known folder: " + folder.Text;
        using RegKey? device = RegKey.TryOpen(new RegPath(Hive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Class\" + g));
        if (device?.GetValue("") is { IsText: true, Text.Length: > 0 } clazz) return "Device class: " + clazz.Text;
        if (device?.GetValue("Class") is { IsText: true } kind) return "Device class: " + kind.Text;
        return null;
    });

    /// <summary>An account's name by its SID: the service accounts by themselves, the rest asked of the
    /// machine (a SID that maps to nobody has no name).</summary>
    public static string? Account(string sid) => Accounts.GetOrAdd(sid, s =>
    {
        switch (s)
        {
            case "S-1-5-18": return "LocalSystem";
            case "S-1-5-19": return "LocalService";
            case "S-1-5-20": return "NetworkService";
        }

        try { return new SecurityIdentifier(s).Translate(typeof(NTAccount)).Value; }
        catch (Exception e) when (e is ArgumentException or IdentityNotMappedException or SystemException) { return null; }
    });

    /// <summary>The path of a known folder by its GUID, as UserAssist names begin with.</summary>
    private static unsafe string? KnownFolder(string guid)
    {
        if (!System.Guid.TryParse(guid, out Guid id))
            return null;
        try
        {
            // Failure returns before the free, so only a returned path is freed.
            if (SHGetKnownFolderPath(&id, 0, 0, out nint path) != 0)
                return null;
            string? result = Marshal.PtrToStringUni(path);
            Marshal.FreeCoTaskMem(path);
            return result;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // The caught exceptions are for a Windows version without this entry point.
            return null;                           // A version of Windows without the call's entry.
        }
    }

    [LibraryImport("shell32.dll")]
    private static unsafe partial int SHGetKnownFolderPath(Guid* id, uint flags, nint token, out nint path);

    /// <summary>
    /// A readable name for a key whose own name says little: a program's display name under
    /// Uninstall, a service's display name, a network profile, a user profile's account, a network
    /// interface's connection, a driver or device description, a file type, a GUID, a SID.
    /// </summary>
    public static string? Annotate(RegPath key)
    {
        try
        {
            return AnnotateKey(key);
        }
        catch (Exception e) when (e is RegistryException or ArgumentException or IOException)
        {
            return null;
        }
    }

    private static string? AnnotateKey(RegPath key)
    {
        if (key.IsHive || key.Parent is null) return null;
        string[] parts = Normalize(key).Parts;
        string parent = string.Join('\\', parts[..^1]);
        string name = key.Name;
        if (parent.EndsWith(@"\CurrentVersion\Uninstall", StringComparison.OrdinalIgnoreCase))
            return Display(key, "DisplayName");

        if (parent.Equals(@"HKLM\SYSTEM\CurrentControlSet\Services", StringComparison.OrdinalIgnoreCase))
            return Display(key, "DisplayName") is { } service && !service.Equals(name, StringComparison.OrdinalIgnoreCase)
                ? service
                : null;

        if (parent.Equals(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Profiles", StringComparison.OrdinalIgnoreCase))
            return Display(key, "ProfileName");

        // A .bak profile key, left beside a damaged profile, is named after the same account.
        if (parent.Equals(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", StringComparison.OrdinalIgnoreCase))
            return (LooksLikeSid(name) ? Account(name.Replace(".bak", "")) : null) ?? Display(key, "ProfileImagePath");

        // The interface key's name is a GUID; its connection name is kept under the network
        // adapter class.
        if (parent.Equals(@"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces", StringComparison.OrdinalIgnoreCase))
            return Display(new RegPath(Hive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\" + name + @"\Connection"), "Name");

        // Seven parts means HKLM\SYSTEM\CurrentControlSet\Control\Class\{class}\0000, a driver
        // instance.
        if (parts.Length == 7 && parent.StartsWith(@"HKLM\SYSTEM\CurrentControlSet\Control\Class\", StringComparison.OrdinalIgnoreCase)
            && name.All(char.IsAsciiDigit))
            return Display(key, "DriverDesc");

        if (parts.Length == 7 && parent.StartsWith(@"HKLM\SYSTEM\CurrentControlSet\Enum\", StringComparison.OrdinalIgnoreCase))
        {
            string? term = Display(key, "FriendlyName") ?? Display(key, "DeviceDesc");
            // DeviceDesc is often "@file.inf,%id%;Text". Only what follows the last semicolon is
            // kept.
            return term is { } named && named.Contains(';') ? named[(named.LastIndexOf(';') + 1)..] : term;
        }

        // An extension names its ProgID as the default value; the ProgID's own default is the
        // friendlier name. An extension that names itself, or has no ProgID, falls back to Content
        // Type.
        if (parts.Length == 2 && parts[0] == "HKCR" && name.StartsWith('.') && name.Length > 1)
            return Display(key, "") is { } progId && !progId.Equals(name, StringComparison.OrdinalIgnoreCase)
                ? Display(new RegPath(Hive.ClassesRoot, progId), "") ?? progId
                : Display(key, "Content Type");

        if (IsGuid(name)) return Guid(name);
        if (LooksLikeSid(name.Replace("_Classes", "")))
        {
            string? who = Account(name.Replace("_Classes", ""));
            return who is null ? null : name.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase) ? who + " (classes)" : who;
        }

        return name.Equals(".DEFAULT", StringComparison.OrdinalIgnoreCase) && key.Parent.IsHive && key.Hive == Hive.Users
            ? "The sign-in screen"
            : null;
    }

    internal static string? Display(RegPath at, string valueName)
    {
        using RegKey? key = RegKey.TryOpen(at);
        // A "@dll,-id" string is resolved; if that fails, the raw text is shown.
        return key?.GetValue(valueName) is { IsText: true, Text.Length: > 0 } value
            ? (value.Text.StartsWith('@') ? Hives.Indirect(value.Text) ?? value.Text : value.Text)
            : null;
    }
}
