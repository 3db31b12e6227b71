// File.Open with the options of newer .NET, where .NET Framework has only the mode, access and share; and the path
// members .NET Framework lacks.
namespace System.IO
{
    internal sealed class FileStreamOptions
    {
        public FileMode Mode { get; set; } = FileMode.Open;
        public FileAccess Access { get; set; } = FileAccess.Read;
        public FileShare Share { get; set; } = FileShare.Read;
        public FileOptions Options { get; set; }
        public int BufferSize { get; set; } = 4096;

        /// <summary>The permissions a file made on Unix gets; null leaves them to the system.</summary>
        public UnixFileMode? UnixCreateMode { get; set; }
    }

    internal static class FilesPolyfill
    {
        extension(File)
        {
            public static FileStream Open(string path, FileStreamOptions options)
            {
                bool made = options.UnixCreateMode is not null && !File.Exists(path);
                var stream = new FileStream(path, options.Mode, options.Access, options.Share, Math.Max(1, options.BufferSize), options.Options);
                // The permissions are set once the file is there, before anything is written to it.
                if (made && Environment.OSVersion.Platform == PlatformID.Unix) File.SetUnixFileMode(path, options.UnixCreateMode!.Value);
                return stream;
            }
        }

        extension(Path)
        {
            /// <summary>
            /// Whether a path names its place whatever the current folder and drive are: on Unix one that starts at /,
            /// on Windows one with a drive and a separator after it (C:\), or a UNC or device path (\\server, \\?\).
            /// </summary>
            public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length >= 2 && path[0] is '\\' or '/' ? path[1] is '\\' or '/' or '?'
                : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/';
        }
    }
}
