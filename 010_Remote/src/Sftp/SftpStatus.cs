namespace Remote.Sftp;

/// <summary>The status codes of SFTP version 3.</summary>
public enum SftpStatus : uint
{
    Ok = 0,
    EndOfFile = 1,
    NoSuchFile = 2,
    PermissionDenied = 3,
    Failure = 4,
    BadMessage = 5,
    NoConnection = 6,
    ConnectionLost = 7,
    Unsupported = 8,
}

/// <summary>How a file is opened (the pflags of SFTP version 3).</summary>
[Flags]
public enum OpenFlags : uint
{
    Read = 1,
    Write = 2,
    Append = 4,
    Create = 8,
    Truncate = 0x10,
    Exclusive = 0x20,
}

/// <summary>The free and total bytes of the filesystem that holds a path.</summary>
public sealed record SftpSpace(long Free, long Total);
