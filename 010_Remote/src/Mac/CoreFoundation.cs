using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Remote.Mac;

/// <summary>The parts of Core Foundation that are needed here: text, bytes and dictionaries.</summary>
[SupportedOSPlatform("macos")]
internal static partial class CoreFoundation
{
	private const string Library = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

	/// <summary>Text is UTF-8, everywhere.</summary>
	private const uint Utf8 = 0x08000100;

	public static nint True => Constant(Library, "kCFBooleanTrue");

	/// <summary>Some text, which has to be released with <see cref="Release"/>.</summary>
	public static nint String(string text) => CFStringCreateWithCString(0, Encoding.UTF8.GetBytes(text + '\0'), Utf8);

	/// <summary>Some bytes, which has to be released with <see cref="Release"/>.</summary>
	public static nint Data(byte[] bytes) => CFDataCreate(0, bytes, bytes.Length);

	/// <summary>A dictionary of values under Core Foundation's type callbacks, which has to be released with <see cref="Release"/>.</summary>
	public static nint Dictionary(params (nint Key, nint Value)[] pairs) => CFDictionaryCreate(0, pairs.Select(p => p.Key).ToArray(), pairs.Select(p => p.Value).ToArray(), pairs.Length, Address(Library, "kCFTypeDictionaryKeyCallBacks"), Address(Library, "kCFTypeDictionaryValueCallBacks"));

	public static string? ReadString(nint value)
	{
		// Anything that is not a Core Foundation string, including a missing value, reads as null
		// instead of being taken apart as one.
		if (value == 0 || CFGetTypeID(value) != CFStringGetTypeID()) return null;
		// The maximum size for the encoding covers the worst case of every character taking its
		// longest UTF-8 form; one more byte leaves room for the terminating zero.
		var size = CFStringGetMaximumSizeForEncoding(CFStringGetLength(value), Utf8) + 1;
		var buffer = new byte[size];
		if (!CFStringGetCString(value, buffer, size, Utf8)) return null;
		// The text ends at the first zero byte, not at the end of the buffer, which is sized for
		// the worst case and usually longer.
		var end = Array.IndexOf(buffer, (byte)0);
		return Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end);
	}

	/// <summary>The bytes in it, copied into managed memory, so that nothing is lost when the value is released a moment later.</summary>
	public static byte[]? ReadData(nint value)
	{
		if (value == 0 || CFGetTypeID(value) != CFDataGetTypeID()) return null;
		// The length is read first so the managed array is exactly as long as the bytes to copy.
		var data = new byte[CFDataGetLength(value)];
		Marshal.Copy(CFDataGetBytePtr(value), data, 0, data.Length);
		return data;
	}

	/// <summary>Releases whatever a function in this class gave back. A value that is not there is skipped.</summary>
	public static void Release(nint value)
	{
		if (value != 0) CFRelease(value);
	}

	[LibraryImport(Library)]
	private static partial nint CFStringCreateWithCString(nint allocator, byte[] text, uint encoding);

	[LibraryImport(Library)]
	[return: MarshalAs(UnmanagedType.U1)]
	private static partial bool CFStringGetCString(nint text, byte[] buffer, nint size, uint encoding);

	[LibraryImport(Library)]
	private static partial nint CFStringGetLength(nint text);

	[LibraryImport(Library)]
	private static partial nint CFStringGetMaximumSizeForEncoding(nint length, uint encoding);

	[LibraryImport(Library)]
	private static partial nint CFDataCreate(nint allocator, byte[] bytes, nint length);

	[LibraryImport(Library)]
	private static partial nint CFDataGetLength(nint data);

	[LibraryImport(Library)]
	private static partial nint CFDataGetBytePtr(nint data);

	[LibraryImport(Library)]
	private static partial nint CFDictionaryCreate(nint allocator, nint[] keys, nint[] values, nint count, nint keyCallBacks, nint valueCallBacks);

	[LibraryImport(Library)]
	private static partial nuint CFGetTypeID(nint value);

	[LibraryImport(Library)]
	private static partial nuint CFStringGetTypeID();

	[LibraryImport(Library)]
	private static partial nuint CFDataGetTypeID();

	[LibraryImport(Library)]
	private static partial void CFRelease(nint value);

	/// <summary>
	/// The export is a pointer to the constant, so the value is read through it rather than taken
	/// as the address.
	/// </summary>
	public static nint Constant(string library, string name) => Marshal.ReadIntPtr(Address(library, name));

	public static nint Address(string library, string name) => NativeLibrary.GetExport(NativeLibrary.Load(library), name);
}
