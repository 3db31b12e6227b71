// Matching a name with the wildcards * and ? (FileSystemName of newer .NET), which .NET Framework lacks.
namespace System.IO.Enumeration
{
    internal static class FileSystemName
    {
        /// <summary>Whether the name matches the expression: * stands for any run of characters, ? for any one, and \
        /// makes the character after it stand for itself.</summary>
        public static bool MatchesSimpleExpression(ReadOnlySpan<char> expression, ReadOnlySpan<char> name, bool ignoreCase = true)
        {
            if (expression.IsEmpty) return name.IsEmpty;
            if (expression[0] == '*')
            {
                for (int skip = 0; skip <= name.Length; skip++)
                    if (MatchesSimpleExpression(expression[1..], name[skip..], ignoreCase)) return true;
                return false;
            }
            bool escaped = expression[0] == '\\' && expression.Length > 1;
            char wanted = escaped ? expression[1] : expression[0];
            if (name.IsEmpty) return false;
            bool same = (!escaped && wanted == '?') || (ignoreCase ? char.ToUpperInvariant(wanted) == char.ToUpperInvariant(name[0]) : wanted == name[0]);
            return same && MatchesSimpleExpression(expression[(escaped ? 2 : 1)..], name[1..], ignoreCase);
        }
    }
}

// Symbolic links (LinkTarget, ResolveLinkTarget, CreateSymbolicLink of newer .NET), which .NET Framework lacks: read
// and made with the C library's readlink and symlink, as Mono runs on Unix.
namespace System.IO
{
    using System.Runtime.InteropServices;
    using System.Text;

    internal static class LinksPolyfill
    {
        [DllImport("libc", SetLastError = true)]
        private static extern nint readlink(string path, byte[] buffer, nint size);

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        extension(File)
        {
            public static FileSystemInfo CreateSymbolicLink(string path, string pathToTarget) => new FileInfo(Link(path, pathToTarget));
        }

        private static string Link(string path, string target) =>
            symlink(target, path) == 0 ? path : throw new IOException($"The link {path} could not be made (error {Marshal.GetLastWin32Error()}).");

        extension(FileSystemInfo info)
        {
            /// <summary>What the link points at, as it is written; null where this is no link.</summary>
            public string? LinkTarget => ReadLink(info.FullName);

            public FileSystemInfo? ResolveLinkTarget(bool returnFinalTarget)
            {
                string? target = ReadLink(info.FullName);
                if (target is null) return null;
                string path = info.FullName;
                // A link to a link is followed to the end where asked, as far as the system would (40 steps).
                for (int hops = 0; target is not null && hops < 40; hops++, target = returnFinalTarget ? ReadLink(path) : null)
                    path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path) ?? "/", target));
                return info is DirectoryInfo ? new DirectoryInfo(path) : new FileInfo(path);
            }
        }

        private static string? ReadLink(string path)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix) return null;
            var buffer = new byte[4096];
            nint length = readlink(path, buffer, buffer.Length);
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, (int)length);
        }
    }

    /// <summary>Apart from LinksPolyfill: static members of two extensions may not share a form in one class.</summary>
    internal static class FolderLinksPolyfill
    {
        extension(Directory)
        {
            public static FileSystemInfo CreateSymbolicLink(string path, string pathToTarget)
            {
                File.CreateSymbolicLink(path, pathToTarget);
                return new DirectoryInfo(path);
            }
        }
    }
}
