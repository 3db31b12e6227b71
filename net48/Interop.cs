// The attributes of .NET's source-generated interop and regular expressions, which the net48 reference assemblies
// lack; the generator beside this folder (Generator/) writes what they ask for. And Marshal.QueryInterface with the
// interface's id passed in, as newer .NET takes it (.NET Framework takes it by ref).
namespace System.Runtime.InteropServices
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class LibraryImportAttribute(string libraryName) : Attribute
    {
        public string LibraryName { get; } = libraryName;
        public string? EntryPoint { get; set; }
        public StringMarshalling StringMarshalling { get; set; }
        public bool SetLastError { get; set; }
    }

    internal enum StringMarshalling
    {
        Custom = 0,
        Utf8 = 1,
        Utf16 = 2,
    }

    internal static class InteropPolyfill
    {
        extension(Marshal)
        {
            public static int QueryInterface(IntPtr pUnk, in Guid iid, out IntPtr ppv)
            {
                var id = iid;
                return Marshal.QueryInterface(pUnk, ref id, out ppv);
            }
        }
    }
}

namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None, int matchTimeoutMilliseconds = -1) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
        public int MatchTimeoutMilliseconds { get; } = matchTimeoutMilliseconds;
    }
}
