namespace Welradex.Licensing;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// Reads the hardware identity of a Mac directly from IOKit and the kernel - not by
/// running anything.
///
/// A process may not be allowed to read a value, which is why every field degrades to ""
/// instead of throwing.
///
/// SerialNumber and UUID are two keys out of the IOPlatformExpertDevice property table;
/// other values come from sysctl.
/// </summary>
[SupportedOSPlatform("macos")]
internal static partial class MacPlatform
{
    /// <summary>kCFStringEncodingUTF8.</summary>
    private const uint Utf8 = 0x08000100;

    /// <summary>The serial number and the platform UUID, or blanks on a fault.</summary>
    public static (string Serial, string Uuid) SerialAndUuid()
    {
        try
        {
            // IOServiceGetMatchingService consumes the matching dictionary's reference, so it is
            // never released here. Port 0 asks for the default main port.
            uint entry = IOServiceGetMatchingService(0, IOServiceMatching(CString("IOPlatformExpertDevice")));
            if (entry == 0)
                return ("", "");
            try
            {
                // Both keys are read from the one registry entry, and the entry is released below
                // whatever either read returns.
                return (Property(entry, "IOPlatformSerialNumber"), Property(entry, "IOPlatformUUID"));
            }
            finally
            {
                IOObjectRelease(entry);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only a missing library or symbol is absorbed here. Any other exception reaches the
            // caller.
            return ("", "");
        }
    }

    /// <summary>One sysctl value as a string, or "" when it cannot be read.</summary>
    public static string Sysctl(string name)
    {
        try
        {
            var query = CString(name);
            nuint size = 0;
            // the first call only reports how long the answer is.
            if (sysctlbyname(query, null, ref size, 0, 0) != 0 || size == 0 || size > 4096)
                return "";
            // A first answer of zero or over 4096 bytes is taken as unreadable. The second call
            // rewrites size with the count actually written, and the decode below uses that count.
            var value = new byte[size];
            if (sysctlbyname(query, value, ref size, 0, 0) != 0)
                return "";
            // Decoding stops at the first NUL. A value with none is decoded over all size bytes.
            int nul = Array.IndexOf(value, (byte)0);
            return System.Text.Encoding.UTF8.GetString(value, 0, nul < 0 ? (int)size : nul).Trim();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return "";
        }
    }

    /// <summary>Reads one string property of an IOKit registry entry, or "" when it is absent.</summary>
    private static string Property(uint entry, string name)
    {
        // Keys are built for each read and follow the Create rule, hence the CFRelease in the
        // outer finally.
        var key = CFStringCreateWithCString(0, CString(name), Utf8);
        if (key == 0)
            return "";
        try
        {
            // The copied property is also owned here and is released in the inner finally, after
            // the decode.
            var value = IORegistryEntryCreateCFProperty(entry, key, 0, 0);
            if (value == 0)
                return "";
            try
            {
                // A property that is present but not a string, such as data or a number, reads as
                // blank.
                if (CFGetTypeID(value) != CFStringGetTypeID())
                    return "";
                // CFStringGetCString returns false when the text plus its NUL does not fit, so a
                // value of 256 bytes or more comes back blank rather than cut short.
                var buffer = new byte[256];
                return CFStringGetCString(value, buffer, buffer.Length, Utf8)
                    ? System.Text.Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0) is var nul and >= 0 ? nul : buffer.Length).Trim()
                    : "";
            }
            finally
            {
                CFRelease(value);
            }
        }
        finally
        {
            CFRelease(key);
        }
    }

    /// <summary>A C string for the imports, and for sysctl's name argument.</summary>
    private static byte[] CString(string text) => System.Text.Encoding.UTF8.GetBytes(text + "\0");

    /// <summary>
    /// IOServiceMatching's dictionary is handed straight to IOServiceGetMatchingService, which
    /// takes over its reference.
    /// </summary>
    [LibraryImport(IoKit, EntryPoint = "IOServiceMatching")]
    private static partial nint IOServiceMatching([MarshalAs(UnmanagedType.LPArray)] byte[] name);

    [LibraryImport(IoKit)]
    private static partial uint IOServiceGetMatchingService(uint mainPort, nint matching);

    [LibraryImport(IoKit)]
    private static partial nint IORegistryEntryCreateCFProperty(uint entry, nint key, nint allocator, uint options);

    [LibraryImport(IoKit)]
    private static partial int IOObjectRelease(uint entry);

    [LibraryImport(CoreFoundation, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPArray)] byte[] text, uint encoding);

    [LibraryImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool CFStringGetCString(nint text, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] buffer, nint size, uint encoding);

    [LibraryImport(CoreFoundation)]
    private static partial nuint CFGetTypeID(nint value);

    [LibraryImport(CoreFoundation)]
    private static partial nuint CFStringGetTypeID();

    [LibraryImport(CoreFoundation)]
    private static partial void CFRelease(nint value);

    /// <summary>
    /// sysctlbyname(3): the name is a C string, <c>newValue</c> is 0 and the value comes
    /// back as raw bytes in the caller's byte[].
    /// </summary>
    [LibraryImport("/usr/lib/libSystem.B.dylib")]
    private static partial int sysctlbyname(
        [MarshalAs(UnmanagedType.LPArray)] byte[] name,
        [Out, MarshalAs(UnmanagedType.LPArray)] byte[]? value,
        ref nuint size,
        nint newValue,
        nuint newSize);
}
