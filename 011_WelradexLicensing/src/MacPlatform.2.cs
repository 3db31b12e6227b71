using System.Runtime.InteropServices;
using System.Text;

namespace Welradex.Licensing;

/// <summary>Mac hardware facts for <see cref="MachineId.Of"/>: IOKit for the
/// serial and UUID, sysctl for the model. These are framework calls, not terminal tools. Every
/// function here answers "" for missing facts, so a framework this process cannot load answers
/// the same way instead of throwing.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static partial class MacPlatform
{
    private const string IoKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string LibSystem = "/usr/lib/libSystem.B.dylib";
    private const uint Utf8 = 0x08000100; // kCFStringEncodingUTF8

    public static (string Serial, string Uuid) SerialAndUuid()
    {
        try
        {
            // IOServiceMatching's dictionary is consumed by IOServiceGetMatchingService, so only
            // the entry it returns is released here; a zero entry means no platform device
            // matched.
            var entry = IOServiceGetMatchingService(0, IOServiceMatching(CString("IOPlatformExpertDevice")));
            if (entry == 0)
                return ("", "");
            // The entry is released even when reading a property throws, so each call leaks
            // nothing.
            try
            {
                return (Property(entry, "IOPlatformSerialNumber"), Property(entry, "IOPlatformUUID"));
            }
            finally
            {
                IOObjectRelease(entry);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return ("", "");
        }
    }

    /// <summary>One sysctl, e.g. "hw.model" - "" when there is no such thing or no way to ask.</summary>
    public static string Sysctl(string name)
    {
        try
        {
            var bytes = CString(name);
            nuint size = 0;
            // The first call passes no buffer and only asks for the size. A fact larger than 4096
            // bytes or of zero length is answered as "" rather than allocated.
            if (sysctlbyname(bytes, null, ref size, 0, 0) != 0 || size is 0 or > 4096)
                return "";
            var buffer = new byte[size];
            // The second call may shrink size to the bytes actually written, which the decode
            // below relies on when no terminator is found.
            if (sysctlbyname(bytes, buffer, ref size, 0, 0) != 0)
                return "";
            // String sysctls end in a null byte; decoding stops there, so trailing padding never
            // reaches the result.
            var end = Array.IndexOf(buffer, (byte)0);
            return Encoding.UTF8.GetString(buffer, 0, end < 0 ? (int)size : end).Trim();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return "";
        }
    }

    /// <summary>A string property of this Mac's entry, "" when it is not a string.</summary>
    private static string Property(uint entry, string name)
    {
        // The CFString key is created here and released in the outer finally, after the value it
        // was used to fetch.
        var key = CFStringCreateWithCString(0, CString(name), Utf8);
        if (key == 0)
            return "";
        try
        {
            var value = IORegistryEntryCreateCFProperty(entry, key, 0, 0);
            if (value == 0)
                return "";
            try
            {
                // A property that exists but is data or a number, not a string, answers "" instead
                // of being misread.
                if (CFGetTypeID(value) != CFStringGetTypeID())
                    return "";
                // 256 bytes holds the serial and UUID; a longer string makes CFStringGetCString
                // fail, and the property then answers "".
                var buffer = new byte[256];
                if (!CFStringGetCString(value, buffer, buffer.Length, Utf8))
                    return "";
                var end = Array.IndexOf(buffer, (byte)0);
                return Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end).Trim();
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

    /// <summary>The C-string, UTF-8-encoded and null-terminated, for an unmanaged import.</summary>
    private static byte[] CString(string text) => Encoding.UTF8.GetBytes(text + '\0');

    [LibraryImport(IoKit, EntryPoint = "IOServiceMatching")]
    private static partial nint IOServiceMatching(byte[] name);

    [LibraryImport(IoKit)]
    private static partial uint IOServiceGetMatchingService(uint mainPort, nint matching);

    [LibraryImport(IoKit)]
    private static partial nint IORegistryEntryCreateCFProperty(uint entry, nint key, nint allocator, uint options);

    [LibraryImport(IoKit)]
    private static partial int IOObjectRelease(uint entry);

    [LibraryImport(CoreFoundation)]
    private static partial nint CFStringCreateWithCString(nint allocator, byte[] text, uint encoding);

    [LibraryImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool CFStringGetCString(nint text, byte[] buffer, nint size, uint encoding);

    [LibraryImport(CoreFoundation)]
    private static partial nuint CFGetTypeID(nint value);

    [LibraryImport(CoreFoundation)]
    private static partial nuint CFStringGetTypeID();

    [LibraryImport(CoreFoundation)]
    private static partial void CFRelease(nint value);

    [LibraryImport(LibSystem, EntryPoint = "sysctlbyname")]
    private static partial int sysctlbyname(byte[] name, byte[] value, ref nuint size, nint newValue, nuint newSize);
}
