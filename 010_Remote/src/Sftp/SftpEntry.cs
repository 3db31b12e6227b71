namespace Remote.Sftp;

/// <summary>
/// One entry of a directory listing, as the server returned it.
/// </summary>
public sealed record SftpEntry(string Name, string LongName, SftpAttributes Attributes);
