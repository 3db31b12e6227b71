namespace Reg.Native;

/// <summary>
/// One key's statistics: how many keys are under it and how many values it has, the last write
/// time, the class name if it has one, and the longest value's byte count.
/// </summary>
public sealed record KeyInfo(
    int SubKeys,
    int Values,
    DateTimeOffset LastWritten,
    string Class,
    int MaxValueData);

/// <summary>
/// One open key, over the native API, always in the 64-bit view of the registry.
/// </summary>
public sealed class RegKey : IDisposable
{
    /// <summary>
    /// Access masks are OR'd with Wow64_64Key at every open, so a 32-bit process still sees the
    /// 64-bit view; never pass these masks to the API without that flag.
    /// </summary>
    private const uint KeyRead = 0x20019;
    private const uint KeyReadWrite = 0x2001F;
    private const uint KeyQueryValue = 0x0001;
    private const uint DeleteAccess = 0x10000;
    private const uint Wow64_64Key = 0x0100;
    /// <summary>
    /// Both not-found codes mean the key is absent; other failures such as access denied are
    /// reported, not treated as absence.
    /// </summary>
    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int ErrorMoreData = 234;
    private const int ErrorNoMoreItems = 259;
    private const int MaxKeyName = 256;
    /// <summary>
    /// Value names may be up to 16383 characters plus the terminator, so this buffer is
    /// heap-allocated rather than placed on the stack.
    /// </summary>
    private const int MaxValueName = 16384;
    private const uint KeyNameBuffer = 4096;
    private const int KeyNameInformation = 3;

    /// <summary>
    /// The handle is owned here and released by Dispose; callers must dispose every RegKey,
    /// including ones returned by OpenChild.
    /// </summary>
    private readonly KeyHandle _handle;

    private RegKey(KeyHandle handle, RegPath path)
    {
        _handle = handle;
        Path = path;
    }

    public RegPath Path { get; }

    internal KeyHandle Handle => _handle;

    public void Dispose() => _handle.Dispose();

    /// <summary>
    /// The predefined handle of a hive root.
    /// </summary>
    internal static KeyHandle HiveHandle(Hive hive) => new(hive switch
    {
        Hive.ClassesRoot => unchecked((nint)(int)0x80000000u),
        Hive.CurrentUser => unchecked((nint)(int)0x80000001u),
        Hive.LocalMachine => unchecked((nint)(int)0x80000002u),
        Hive.Users => unchecked((nint)(int)0x80000003u),
        _ => unchecked((nint)(int)0x80000005u),
    });

    /// <summary>
    /// The key at the path, read-only unless write access is asked for.
    /// </summary>
    public static RegKey Open(RegPath path, bool write = false) =>
        Open(path, write ? KeyReadWrite : KeyRead);

    /// <summary>
    /// The key at the path with the given access; null when it does not exist.
    /// </summary>
    internal static RegKey Open(RegPath path, uint access)
    {
        // A hive path passes a null subkey, which opens the predefined root itself.
        var result = NativeMethods.RegOpenKeyEx(HiveHandle(path.Hive), path.IsHive ? null : path.Sub, 0, access | Wow64_64Key, out var handle);

        if (result == 0)
        {
            return new RegKey(handle, path);
        }

        // The handle is disposed even on failure, since the out parameter always gets a handle
        // object.
        handle.Dispose();

        if (result == ErrorFileNotFound || result == ErrorPathNotFound)
        {
            return null;
        }

        throw RegistryException.From(result, "Opening", path);
    }

    /// <summary>
    /// Unlike Open, every failure, access denied included, yields null rather than an exception.
    /// </summary>
    public static RegKey TryOpen(RegPath path, uint access = KeyRead)
    {
        if (NativeMethods.RegOpenKeyEx(HiveHandle(path.Hive), path.IsHive ? null : path.Sub, 0, access | Wow64_64Key, out var handle) == 0)
        {
            return new RegKey(handle, path);
        }

        handle.Dispose();
        return null;
    }

    /// <summary>
    /// A child key opened under this one; null when it cannot be opened.
    /// </summary>
    public RegKey OpenChild(string name, uint access = KeyRead)
    {
        // The name is relative to this key; the child's path is derived from this key's path, not
        // looked up.
        if (NativeMethods.RegOpenKeyEx(_handle, name, 0, access | Wow64_64Key, out var handle) == 0)
        {
            return new RegKey(handle, Path.Child(name));
        }

        handle.Dispose();
        return null;
    }

    /// <summary>
    /// Whether the key exists at all. A hive always does.
    /// </summary>
    public static bool Exists(RegPath path)
    {
        if (path.IsHive)
        {
            return true;
        }

        // Only query access is asked for, so a key the caller cannot read still counts as
        // existing; any result other than not-found means it exists.
        var result = NativeMethods.RegOpenKeyEx(HiveHandle(path.Hive), path.Sub, 0, KeyQueryValue | Wow64_64Key,
            out var handle);
        handle.Dispose();

        return result != ErrorFileNotFound && result != ErrorPathNotFound;
    }

    public static RegKey Create(RegPath path)
    {
        if (path.IsHive)
        {
            // Hives cannot be created, so creating one just opens it for writing.
            return Open(path, true) ?? throw RegistryException.From(ErrorFileNotFound, "Opening", path);
        }

        // RegCreateKeyEx opens the key when it already exists and makes every missing key along
        // the path.
        var result = NativeMethods.RegCreateKeyEx(HiveHandle(path.Hive), path.Sub, 0, null, 0,
            KeyReadWrite | Wow64_64Key, 0, out var handle, out _);

        if (result != 0)
        {
            handle.Dispose();
            throw RegistryException.From(result, "Creating", path);
        }

        return new RegKey(handle, path);
    }

    /// <summary>
    /// The key and everything under it, removed; false when it isn't there. A hive itself
    /// cannot be removed.
    /// </summary>
    public static bool DeleteTree(RegPath path)
    {
        var parent = path.Parent;

        if (parent is null)
        {
            throw new RegistryException($"{path} is a hive, which cannot be deleted.", NativeMethods.ErrorAccessDenied, path.ToString());
        }

        // Checking first lets a missing key return false before the parent is opened for delete
        // access, which could fail on its own.
        if (!Exists(path))
        {
            return false;
        }

        using var holder = Open(parent, DeleteAccess | KeyReadWrite) ?? throw RegistryException.From(ErrorFileNotFound, "Deleting", path);
        // RegDeleteTree empties the key and everything under it; the key itself is removed by the
        // next call.
        var result = NativeMethods.RegDeleteTree(holder._handle, path.Name);

        if (result == ErrorFileNotFound || result == ErrorPathNotFound)
        {
            return false;
        }
        else if (result != 0)
        {
            throw RegistryException.From(result, "Deleting", path);
        }

        // The delete goes through the 64-bit view like every open; not-found is accepted because
        // the tree deletion may already have taken the key.
        result = NativeMethods.RegDeleteKeyEx(holder._handle, path.Name, Wow64_64Key, 0);

        switch (result)
        {
            case 0:
                break;
            case ErrorFileNotFound:
                break;
            case ErrorPathNotFound:
                break;
            default:
                throw RegistryException.From(result, "Deleting", path);
        }

        return true;
    }

    /// <summary>
    /// Renames the key in place, under the same parent, without copying its contents.
    /// </summary>
    public static void Rename(RegPath path, string newName)
    {
        var parent = path.Parent;

        if (parent is null)
        {
            throw new RegistryException($"{path} is a hive, which cannot be renamed.", NativeMethods.ErrorAccessDenied, path.ToString());
        }

        using var holder = Open(parent, DeleteAccess | KeyReadWrite) ?? throw RegistryException.From(ErrorFileNotFound, "Renaming", path);
        // RegRenameKey takes a name relative to the parent, so the key stays under the same parent
        // and keeps its values and subkeys.
        var result = NativeMethods.RegRenameKey(holder._handle, path.Name, newName);

        if (result != 0)
        {
            throw RegistryException.From(result, "Renaming", path);
        }
    }

    public unsafe KeyInfo Info()
    {
        // The length is in characters, and on return holds the class name length without its
        // terminator.
        uint nameLength = MaxKeyName;
        var name = stackalloc char[(int)nameLength];

        var result = NativeMethods.RegQueryInfoKey(_handle, name, ref nameLength, 0,
            out var subKeys, out _, out _, out var values, out _,
            out var maxValueData, out _, out var lastWrite);

        if (result != 0)
        {
            throw RegistryException.From(result, "Reading", Path);
        }

        // Counts come back as unsigned; the cast assumes they fit in an int.
        return new((int)subKeys, (int)values, DateTimeOffset.FromFileTime(lastWrite),
            new string(name, 0, (int)nameLength), (int)maxValueData);
    }

    public unsafe List<string> SubKeyNames()
    {
        List<string> names = [];
        // Key names are at most 255 characters, so one stack buffer of 256 serves every index.
        var name = stackalloc char[MaxKeyName];
        uint index = 0;

        while (true)
        {
            // The length is reset on each pass because the call overwrites it with the returned
            // name length.
            uint nameLength = MaxKeyName;
            var result = NativeMethods.RegEnumKeyEx(_handle, index, name, ref nameLength, 0, 0, 0, 0);

            if (result == ErrorNoMoreItems)
            {
                break;
            }
            else if (result != 0)
            {
                throw RegistryException.From(result, "Listing the keys of", Path);
            }

            names.Add(new string(name, 0, (int)nameLength));

            index++;
        }

        return names;
    }

    /// <summary>
    /// All values of the key, in the order the registry lists them.
    /// </summary>
    public unsafe List<RegValue> Values()
    {
        List<RegValue> values = [];
        var name = new char[MaxValueName];
        // At least 256 bytes, so an empty key or one with only small values still gets a usable
        // buffer.
        var data = new byte[Math.Max(256, Info().MaxValueData)];
        uint index = 0;

        while (true)
        {
            // Both lengths are in-out and must be reset to the full buffer size before every call.
            var nameLength = (uint)name.Length;
            var dataLength = (uint)data.Length;
            uint type;
            int result;

            fixed (char* namePointer = name)
            fixed (byte* dataPointer = data)
            {
                result = NativeMethods.RegEnumValue(_handle, index, namePointer, ref nameLength, 0, out type, dataPointer, ref dataLength);
            }

            if (result == ErrorNoMoreItems)
            {
                break;
            }

            // The value grew since the maximum was read: widen the buffer and read the same index again.
            if (result == ErrorMoreData)
            {
                // Doubling covers a reported length that stays too small because the value keeps
                // growing.
                data = new byte[Math.Max(dataLength, data.Length * 2)];
                continue;
            }
            else if (result != 0)
            {
                throw RegistryException.From(result, "Reading the values of", Path);
            }

            // The data is copied out because the buffer is reused for the next value.
            values.Add(new(new string(name, 0, (int)nameLength), (RegType)type, data.AsSpan(0, (int)dataLength).ToArray()));

            index++;
        }

        return values;
    }

    /// <summary>
    /// One value's bytes and storage type by name, the default value under the empty name;
    /// null when the key has no such value.
    /// </summary>
    public unsafe RegValue GetValue(string name)
    {
        uint dataLength = 0;
        // The first query passes no buffer and only learns the size; ErrorMoreData counts as
        // success at this stage.
        var result = NativeMethods.RegQueryValueEx(_handle, name, 0, out var type, null, ref dataLength);

        while (true)
        {
            switch (result)
            {
                case ErrorFileNotFound:
                    return null;
                case 0:
                case ErrorMoreData:
                    var data = new byte[(int)dataLength];
                    fixed (byte* pointer = data)
                    {
                        result = NativeMethods.RegQueryValueEx(_handle, name, 0, out type, pointer, ref dataLength);
                    }
                    if (result == 0)
                    {
                        // The value may have shrunk between the size query and the read; keep only
                        // the bytes the read reports.
                        return new(name, (RegType)type, dataLength == (uint)data.Length ? data : data.AsSpan(0, (int)dataLength).ToArray());
                    }
                    // If the read failed, for example because the value grew, the loop re-enters
                    // the switch with the new result and length.
                    continue;
                default:
                    throw RegistryException.From(result, $"Reading \"{name}\" of", Path);
            }
        }
    }

    /// <summary>
    /// Writes one value, whatever the key already holds under its name.
    /// </summary>
    public unsafe void SetValue(RegValue value)
    {
        // fixed over an empty array yields a null pointer, paired with length 0.
        fixed (byte* data = value.Data)
        {
            // String data without its terminating NUL is written through the native call, which
            // stores exactly the bytes given; the ordinary write is the fallback.
            if (value.Type is RegType.String or RegType.ExpandString or RegType.MultiString && !Terminated(value.Data)
                && NtSet(value, data) is 0)
            {
                return;
            }

            var result = NativeMethods.RegSetValueEx(_handle, value.Name, 0,
                (uint)value.Type, data, (uint)value.Data.Length);

            if (result != 0)
            {
                throw RegistryException.From(result, $"Writing \"{value.ShownName}\" of", Path);
            }
        }
    }

    /// <summary>Whether <paramref name="data"/> already ends the way a string buffer ends - a two byte
    /// terminator, and a whole number of characters.</summary>
    private static bool Terminated(byte[] data) =>
        data.Length >= 2 && data.Length % 2 == 0 && data[^1] == 0 && data[^2] == 0;

    /// <summary>
    /// The same write through <c>NtSetValueKey</c>, with the byte count exactly as given.
    /// </summary>
    private unsafe int NtSet(RegValue value, byte* data)
    {
        fixed (char* name = value.Name)
        {
            NativeMethods.UnicodeString text = new()
            {
                Length = (ushort)(value.Name.Length * sizeof(char)),
                MaximumLength = (ushort)(value.Name.Length * sizeof(char)),
                Buffer = name,
            };

            return NativeMethods.NtSetValueKey(_handle, &text, 0, (uint)value.Type, data, (uint)value.Data.Length);
        }
    }

    /// <summary>
    /// Deletes one value; whether the value existed.
    /// </summary>
    public bool DeleteValue(string name)
    {
        var result = NativeMethods.RegDeleteValue(_handle, name);

        if (result == ErrorFileNotFound)
        {
            return false;
        }
        else if (result != 0)
        {
            throw RegistryException.From(result, $"Deleting \"{(name.Length == 0 ? "(Default)" : name)}\" of", Path);
        }

        return true;
    }

    /// <summary>
    /// Where this key actually lives, traced from its kernel name; null when it cannot be traced.
    /// </summary>
    public RegPath RealPath() =>
        KernelName() is { } kernel && RegPath.TryParseKernel(kernel, out var path) ? Hives.Friendly(path) : null;

    /// <summary>
    /// The kernel's own name for this key, such as <c>\REGISTRY\MACHINE\SOFTWARE</c>; null when it
    /// cannot be read. The name's length comes first, in bytes, followed by the characters.
    /// </summary>
    public unsafe string KernelName()
    {
        byte* buffer = stackalloc byte[(int)KeyNameBuffer];

        if (NativeMethods.NtQueryKey(_handle, KeyNameInformation, buffer, KeyNameBuffer, out _) is not 0)
        {
            return null;
        }

        // The first field is the name's byte length; dividing by two gives characters, e.g. 56
        // bytes gives 28 characters.
        var length = *(uint*)buffer / sizeof(char);

        // The character count is clamped to what the 4096-byte buffer holds after the 4-byte
        // length, at most 2046 characters.
        return new((char*)(buffer + sizeof(uint)), 0, (int)Math.Min(length, (KeyNameBuffer - sizeof(uint)) / sizeof(char)));
    }
}
