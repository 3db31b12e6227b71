// Native libraries of newer .NET that .NET Framework lacks: loading one and finding its exports (with the C library's
// dlopen and dlsym, as Mono runs on Unix), and reading UTF-8 strings. A resolver of library names has no hook here:
// Mono maps a name to a file by the dllmap of the assembly's .config beside it instead.
using System.Reflection;
using System.Text;

namespace System.Runtime.InteropServices
{
    internal delegate nint DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath);

    internal static class NativeLibrary
    {
        [DllImport("libc")]
        private static extern nint dlopen(string fileName, int flags);

        [DllImport("libc")]
        private static extern nint dlsym(nint handle, string symbol);

        public static void SetDllImportResolver(Assembly assembly, DllImportResolver resolver) { }

        public static nint Load(string libraryPath)
        {
            // RTLD_NOW
            nint handle = dlopen(libraryPath, 2);
            return handle != 0 ? handle : throw new DllNotFoundException($"{libraryPath} could not be loaded.");
        }

        public static nint GetExport(nint handle, string name)
        {
            nint address = dlsym(handle, name);
            return address != 0 ? address : throw new EntryPointNotFoundException($"{name} is not in the library.");
        }
    }

    internal static class MarshalPolyfill
    {
        extension(Marshal)
        {
            public static string? PtrToStringUTF8(nint ptr)
            {
                if (ptr == 0) return null;
                int length = 0;
                while (Marshal.ReadByte(ptr, length) != 0) length++;
                return PtrToStringUTF8(ptr, length);
            }

            public static string PtrToStringUTF8(nint ptr, int byteLen)
            {
                var bytes = new byte[byteLen];
                Marshal.Copy(ptr, bytes, 0, byteLen);
                return Encoding.UTF8.GetString(bytes);
            }
        }
    }
}
