// String and platform members of newer .NET that .NET Framework lacks.
using System.Runtime.InteropServices;

namespace System
{
    internal static class TextPolyfill
    {
        extension(string text)
        {
            public string Replace(string oldValue, string? newValue, StringComparison comparison)
            {
                if (string.IsNullOrEmpty(oldValue)) throw new ArgumentException("The string to replace is empty.", nameof(oldValue));
                var result = new Text.StringBuilder();
                int start = 0;
                for (int at; (at = text.IndexOf(oldValue, start, comparison)) >= 0; start = at + oldValue.Length)
                    result.Append(text, start, at - start).Append(newValue);
                return result.Append(text, start, text.Length - start).ToString();
            }
        }

        extension<T>(ReadOnlySpan<T> span) where T : IComparable<T>
        {
            /// <summary>Where the first item outside lowInclusive..highInclusive is; -1 where there is none.</summary>
            public int IndexOfAnyExceptInRange(T lowInclusive, T highInclusive)
            {
                for (int i = 0; i < span.Length; i++)
                    if (span[i].CompareTo(lowInclusive) < 0 || span[i].CompareTo(highInclusive) > 0) return i;
                return -1;
            }
        }

        extension(RuntimeInformation)
        {
            /// <summary>The platform as .NET names its builds: "win-x64", "linux-x64", "osx-arm64".</summary>
            public static string RuntimeIdentifier =>
                (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win" : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "osx" : "linux")
                + "-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        }

        extension(Environment)
        {
            /// <summary>Whether the process runs as root (on Unix, its effective user), or as an administrator (on Windows).</summary>
            public static bool IsPrivilegedProcess => Environment.OSVersion.Platform == PlatformID.Unix
                ? geteuid() == 0
                : new Security.Principal.WindowsPrincipal(Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(Security.Principal.WindowsBuiltInRole.Administrator);

            /// <summary>The program's file, which starts it again: under Mono the process's own file is mono, and
            /// the program is the entry assembly (Mono starts a .exe given to Process.Start with itself).</summary>
            public static string? ProcessPath => Type.GetType("Mono.Runtime") is not null && Reflection.Assembly.GetEntryAssembly() is { } entry
                ? entry.Location
                : Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;

            public static int ProcessId => Diagnostics.Process.GetCurrentProcess().Id;
        }

        [DllImport("libc")]
        private static extern uint geteuid();
    }
}
