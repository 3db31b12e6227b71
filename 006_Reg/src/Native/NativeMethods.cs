/*
 * Declares the native calls the registry code makes: the Win32 key and value functions of
 * advapi32, NtQueryKey and NtSetValueKey of ntdll, and SHLoadIndirectString of shlwapi, with the
 * status codes and access masks used with them. Each call returns its status as an int, with zero
 * for success, and RegistryException.From turns nonzero codes into a message. Keys travel as
 * KeyHandle, so keys returned through out parameters own their handle and are closed by
 * RegCloseKey on release. A predefined hive root wrapped without ownership is never closed.
 */
using System.Runtime.InteropServices;

namespace Reg.Native;

/// <summary>The Win32 Registry API (`RegOpenKeyEx` & Co., advapi32), a little ntdll and a little shlwapi for the indirect strings.</summary>
internal static partial class NativeMethods
{
    // The relevant return codes of the Windows Registry API.
    public const int ErrorFileNotFound = 0x2;
    public const int ErrorPathNotFound = 0x3;
    public const int ErrorAccessDenied = 0x5;
    public const int ErrorAlreadyExists = 0xB7;
    public const int ErrorMoreData = 0xEA;
    public const int ErrorNoMoreItems = 0x103;
    public const int ErrorKeyDeleted = 0x3FA;
    public const int ErrorChildMustBeVolatile = 0x3FD;

    // The access rights of the Registry API, values of `winreg.h`.
    public const uint KeyQueryValue = 0x0001;
    public const uint KeySetValue = 0x0002;
    public const uint KeyCreateSubKey = 0x0004;
    public const uint KeyEnumerateSubKeys = 0x0008;
    public const uint Delete = 0x0001_0000;
    /// <summary>
    /// Combined masks: KeyRead contains the KeyQueryValue and KeyEnumerateSubKeys bits (0x2_0019
    /// &amp; 0x9 = 0x9), and KeyWrite contains the KeySetValue and KeyCreateSubKey bits (0x2_0006
    /// &amp; 0x6 = 0x6).
    /// </summary>
    public const uint KeyRead = 0x0002_0019;
    public const uint KeyWrite = 0x0002_0006;
    /// <summary>
    /// Not a right but a flag ORed into the access mask to open the 64-bit view of the registry,
    /// also from a 32-bit process.
    /// </summary>
    public const uint KeyWow6464 = 0x0100;

    /// <summary>
    /// Takes the raw handle rather than a KeyHandle because KeyHandle.ReleaseHandle calls it with
    /// its own handle field while that safe handle is being released.
    /// </summary>
    [LibraryImport("advapi32.dll")]
    public static partial int RegCloseKey(nint key);


    /// <summary>
    /// The generated marshaller builds the out KeyHandle with its public parameterless constructor,
    /// so every opened or created key owns its handle.
    /// </summary>
    [LibraryImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial int RegOpenKeyEx(KeyHandle key, string subKey, uint options, uint access, out KeyHandle result);

    [LibraryImport("advapi32.dll", EntryPoint = "RegCreateKeyExW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial int RegCreateKeyEx(KeyHandle key, string subKey, uint reserved, string? className, uint options,
                                             uint access, nint security, out KeyHandle result, out uint disposition);

    /// <summary>
    /// Name lengths come back in characters without the terminator, so an enumeration buffer needs
    /// one more; maxValueLength is in bytes and lastWritten is a FILETIME.
    /// </summary>
    [LibraryImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW")]
    public static unsafe partial int RegQueryInfoKey(KeyHandle key, char* className, ref uint classLength, nint reserved,
                                                     out uint subKeys, out uint maxSubKeyLength, out uint maxClassLength,
                                                     out uint values, out uint maxValueNameLength, out uint maxValueLength,
                                                     out uint securityLength, out long lastWritten);

    /// <summary>
    /// nameLength goes in as the buffer size in characters and comes back as the name length
    /// without terminator; ErrorNoMoreItems marks the end of the enumeration.
    /// </summary>
    [LibraryImport("advapi32.dll", EntryPoint = "RegEnumKeyExW")]
    public static unsafe partial int RegEnumKeyEx(KeyHandle key, uint index, char* name, ref uint nameLength, nint reserved,
                                                  nint className, nint classLength, nint lastWritten);

    [LibraryImport("advapi32.dll", EntryPoint = "RegEnumValueW")]
    public static unsafe partial int RegEnumValue(KeyHandle key, uint index, char* name, ref uint nameLength, nint reserved,
                                                  out uint type, byte* data, ref uint dataLength);

    /// <summary>
    /// With a null data pointer the call reports only the type and the needed size in dataLength; a
    /// buffer that is too small yields ErrorMoreData.
    /// </summary>
    [LibraryImport("advapi32.dll", EntryPoint = "RegQueryValueExW", StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial int RegQueryValueEx(KeyHandle key, string name, nint reserved, out uint type,
                                                     byte* data, ref uint dataLength);

    [LibraryImport("advapi32.dll", EntryPoint = "RegSetValueExW", StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial int RegSetValueEx(KeyHandle key, string name, uint reserved, uint type, byte* data, uint dataLength);

    /// <summary>
    /// A null or empty name addresses the key's default value.
    /// </summary>
    [LibraryImport("advapi32.dll", EntryPoint = "RegDeleteValueW", StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial int RegDeleteValue(KeyHandle key, string? name);

    /// <summary>
    /// With a null subKey the key itself stays but loses all its subkeys and values.
    /// </summary>
    [LibraryImport("advapi32.dll", EntryPoint = "RegDeleteTreeW", StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial int RegDeleteTree(KeyHandle key, string? subKey);

    [LibraryImport("advapi32.dll", EntryPoint = "RegDeleteKeyExW", StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial int RegDeleteKeyEx(KeyHandle key, string subKey, uint access, uint reserved);

    [LibraryImport("advapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial int RegRenameKey(KeyHandle key, string? subKey, string newName);


    /// <summary>NtQueryKey's information about an open key (the pathname in `KeyNameInformation`).</summary>
    [LibraryImport("ntdll.dll")]
    public static unsafe partial int NtQueryKey(KeyHandle key, int informationClass, byte* information, uint length,
                                                out uint resultLength);

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct UnicodeString
    {   // the layout of `UNICODE_STRING`
        /// <summary>
        /// Length and MaximumLength count bytes, not characters, and Buffer needs no terminator:
        /// the name "Path" gives Length 8.
        /// </summary>
        public ushort Length;
        public ushort MaximumLength;
        public char* Buffer;
    }

    /// <summary>NtSetValueKey writes a value with a real type and a real length (the Win32 API can do neither: type 0, terminators).</summary>
    [LibraryImport("ntdll.dll")]
    public static unsafe partial int NtSetValueKey(KeyHandle key, UnicodeString* name, uint titleIndex, uint type,
                                                   byte* data, uint length);

    /// <summary>Loads the indirect string `@file,-id` (a display name or a description of shell32/-extensions).</summary>
    [LibraryImport("shlwapi.dll", EntryPoint = "SHLoadIndirectString", StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial int SHLoadIndirectString(string source, char* output, uint outputLength, nint reserved);
}
