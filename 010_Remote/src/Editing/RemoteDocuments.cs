using System.Text;
using Remote.Networking;

namespace Remote.Editing;

/// <summary>The files the editor opens and saves on one server.
/// A read or write that the login is denied is done once more over an elevated
/// connection, which is closed again when the call is done.</summary>
public static class RemoteDocuments
{
    /// <summary>
    /// This type is private, so the catch in HeadAsync can only match the stop signal from Head.
    /// Other IO failures still propagate.
    /// </summary>
    private sealed class Enough : IOException;

    /// <summary>
    /// Dropped connections and refused sudo are never counted as denials, so they are not retried
    /// over an elevated connection. Other SSH errors count only by their message text, matched
    /// without regard to case.
    /// </summary>
    public static bool IsDenied(Exception exception) => exception switch
        {
        Sftp.SftpException denied => denied.Status == Sftp.SftpStatus.PermissionDenied,
        Ssh.SshException denied => denied is not Ssh.SshDisconnectedException and not Files.SudoRefusedException
                                   && (denied.Message.Contains("Permission denied", StringComparison.OrdinalIgnoreCase)
                                       || denied.Message.Contains("Operation not permitted", StringComparison.OrdinalIgnoreCase)),
        _ => false
        };

    /// <summary>Reads a file for the editor. A denied read is tried again over the elevated
    /// connection, unless <paramref name="mayElevate"/> refuses it.</summary>
    public static async Task<RemoteRead> ReadAsync(Files.IRemoteFiles files, string path, long largest,
                                     Func<CancellationToken, Task<Files.IRemoteFiles>>? elevate,
                                     Func<string, Task<bool>>? mayElevate,
                                     CancellationToken cancellationToken = default)
    {
        try
            {
            (byte[] content, Files.FileItem file) = await ReadPlainAsync(files, path, largest, cancellationToken).ConfigureAwait(false);
            return new RemoteRead(content, file);
            }
        catch (Ssh.SshException denied) when (IsDenied(denied) && elevate is not null)
            {
            // The denial message is passed to mayElevate. A refusal rethrows the original denial
            // unchanged.
            if (mayElevate is not null && !await mayElevate(denied.Message).ConfigureAwait(false)) throw;

            // The elevated connection is opened only after a denial, and only for this one call.
            Files.IRemoteFiles root = await elevate(cancellationToken).ConfigureAwait(false);
            try
                {
                (byte[] content, Files.FileItem file) = await ReadPlainAsync(root, path, largest, cancellationToken).ConfigureAwait(false);

                return new RemoteRead(content, file, Elevated(root));
                }
            finally
                {
                // The elevated connection is closed whether the retried read succeeds or throws.
                if (root is not null) await root.DisposeAsync();
                }
            }
    }

    /// <summary>Reads a file over the given connection. Folders and files larger than
    /// <paramref name="largest"/> are refused.</summary>
    private static async Task<(byte[] content, Files.FileItem file)> ReadPlainAsync(Files.IRemoteFiles files, string path,
                                                                   long largest, CancellationToken cancellationToken)
    {
        Files.FileItem file = await files.StatAsync(path, cancellationToken).ConfigureAwait(false);

        if (file.IsDirectory) throw new IOException($"{path} is a folder.");

        if (file.Size > largest)
            throw new IOException($"{Files.RemotePath.Name(path)} has {file.Size:N0} bytes: too large for the editor, " +
                                  $"which opens files of up to {largest / (1024 * 1024)} MB.");

        // The whole file is buffered, so memory use is bounded by largest.
        var content = new MemoryStream();

        // The size was checked by the stat above, but the file can grow before or during the
        // download. Capped refuses anything past the limit.
        await files.DownloadAsync(path, new Capped(content, largest), 0L, null, cancellationToken).ConfigureAwait(false);
        return (content.ToArray(), file);
    }

    /// <summary>Keeps the first bytes written to it. Once it has them all, it ends the
    /// download by throwing.</summary>
    private sealed class Head(int count) : Stream
    {
    private readonly MemoryStream _taken = new();

    public byte[] Bytes => _taken.ToArray();
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => _taken.Length;
    public override long Position { get => _taken.Length; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count)
        {
        Write(buffer.AsSpan(offset, count));
        }

    // .NET Framework's Stream has no span or memory members to override: there these are the class's own.
#if NETFRAMEWORK
    public void Write(ReadOnlySpan<byte> buffer)
#else
    public override void Write(ReadOnlySpan<byte> buffer)
#endif
        {
        // Only the bytes still missing are kept. For example, with count 4096 and 3000 already
        // taken, a 2000-byte chunk adds just 1096. A count of 0 keeps nothing and stops on the
        // first write.
        _taken.Write(buffer[..(int)Math.Min(buffer.Length, count - _taken.Length)]);
        // Throwing is the only way this stream can end the download early. HeadAsync catches this
        // exception and treats it as success.
        if (_taken.Length >= count) throw new Enough();
        }

#if NETFRAMEWORK
    public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
#else
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
#endif
        {
        Write(buffer.Span);
        return ValueTask.CompletedTask;
        }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
        Write(buffer.AsSpan(offset, count));
        return Task.CompletedTask;
        }
    }

    /// <summary>Passes what is written on to the inner stream. It throws once more than the
    /// limit has been written.</summary>
    private sealed class Capped(Stream inner, long limit) : Stream
    {
    private long _written;

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => _written;
    public override long Position { get => _written; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count)
        {
        Write(buffer.AsSpan(offset, count));
        }

    // .NET Framework's Stream has no span or memory members to override: there these are the class's own.
#if NETFRAMEWORK
    public void Write(ReadOnlySpan<byte> buffer)
#else
    public override void Write(ReadOnlySpan<byte> buffer)
#endif
        {
        // The count is updated before forwarding, so the chunk that crosses the limit never
        // reaches the inner stream. A file of exactly the limit passes.
        _written += buffer.Length;
        if (_written > limit) throw new IOException("The file is too large for the editor.");

        inner.Write(buffer);
        }

#if NETFRAMEWORK
    public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
#else
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
#endif
        {
        Write(buffer.Span);
        return ValueTask.CompletedTask;
        }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
        Write(buffer.AsSpan(offset, count));
        return Task.CompletedTask;
        }
    }

    /// <summary>Writes a file and checks its size on the server. A denied write is done again
    /// over the elevated connection. The file then gets back the mode, owner and group it had
    /// before.</summary>
    public static async Task<RemoteSaved> SaveAsync(Files.IRemoteFiles files, string path, byte[] content,
                                      Func<CancellationToken, Task<Files.IRemoteFiles>>? elevate,
                                      CancellationToken cancellationToken = default)
    {
        try
            {
            await files.UploadAsync(new MemoryStream(content, false), path, 0L, null, cancellationToken).ConfigureAwait(false);
            // A write over the login connection gets the same size check as an elevated one.
            return new RemoteSaved(await CheckedAsync(files, path, content.Length, cancellationToken).ConfigureAwait(false));
            }
        catch (Ssh.SshException denied) when (IsDenied(denied) && elevate is not null)
            {
            // The denied write is not retried over the login connection. Only the elevated
            // connection is used from here on.
            Files.IRemoteFiles root = await elevate(cancellationToken).ConfigureAwait(false);
            try
                {
                // The stat is taken over the elevated connection because the login may not be
                // allowed to see the file. A null result means a new file, which keeps whatever
                // mode and owner the upload gives it.
                Files.FileItem? before = await TryStatAsync(root, path, cancellationToken).ConfigureAwait(false);
                // A folder is refused before anything is uploaded over it.
                if (before is not null && before.IsDirectory) throw new IOException($"{path} is a folder.");

                await root.UploadAsync(new MemoryStream(content, false), path, 0L, null, cancellationToken).ConfigureAwait(false);

                // The size check runs before any restore, so a short write throws and nothing is
                // changed.
                Files.FileItem after = await CheckedAsync(root, path, content.Length, cancellationToken).ConfigureAwait(false);

                bool restored = false;
                if (before is not null)
                    {
                    // The mode is set back only when the old one was known and now differs.
                    if (before.Mode is { } mode && after.Mode != mode)
                        {
                        await root.SetModeAsync(path, mode, cancellationToken).ConfigureAwait(false);
                        restored = true;
                        }

                    // An empty owner or group counts as unknown and does not trigger a restore.
                    // When either one differs, both are set together.
                    if ((before.Owner.Length > 0 && after.Owner != before.Owner)
                        || (before.Group.Length > 0 && after.Group != before.Group))
                        {
                        await root.SetOwnerAsync(path, before.Owner, before.Group, cancellationToken).ConfigureAwait(false);
                        restored = true;
                        }

                    // The file is stat'ed again so the returned item shows the mode and owner it
                    // now has, not the ones just after the upload.
                    if (restored) after = await root.StatAsync(path, cancellationToken).ConfigureAwait(false);
                    }

                return new RemoteSaved(after, Elevated(root), restored);
                }
            finally
                {
                // The elevated connection is closed whether the save, the check or the restore
                // fails.
                if (root is not null) await root.DisposeAsync();
                }
            }
    }

    /// <summary>The first <paramref name="count"/> bytes of a file, or the whole file if it is
    /// shorter.</summary>
    public static async Task<byte[]> HeadAsync(Files.IRemoteFiles files, string path, int count, CancellationToken cancellationToken)
    {
        var head = new Head(count);
        try
            {
            // A file shorter than count ends the download normally, and whatever was written is
            // returned.
            await files.DownloadAsync(path, head, 0L, null, cancellationToken).ConfigureAwait(false);
            }
        catch (Enough)
        {
        }

        return head.Bytes;
    }

    /// <summary>Whether a listed file is text. The file's kind decides this, or else its first
    /// bytes do. A file whose first bytes cannot be read counts as text.</summary>
    public static async Task<bool> IsTextAsync(Files.IRemoteFiles files, Files.FileItem item, CancellationToken cancellationToken)
    {
        // Files larger than the editor opens never count as text, whatever they hold.
        if (item.Size > TextFile.Largest) return false;
        switch (Files.FileKinds.Of(item.Name))
            {
            case Files.FileKind.Image or Files.FileKind.Archive or Files.FileKind.Pdf or Files.FileKind.Binary
                or Files.FileKind.Media or Files.FileKind.Document:
                return false;

            // Only plain and key files are sniffed, and only when non-empty. An empty file falls
            // to the default case and counts as text.
            case Files.FileKind.File or Files.FileKind.Key when item.Size > 0:
                try
                    {
                    return TextFile.StartsAsText(await HeadAsync(files, item.FullPath, 4096, cancellationToken).ConfigureAwait(false));
                    }
                catch (Ssh.SshException failed) when (failed is not Ssh.SshDisconnectedException)
                    {
                    // A head that cannot be read counts as text. A dropped connection still
                    // propagates.
                    return true;
                    }

            default:
                return true;
            }
    }

    public static async Task<Files.FileItem?> TryStatAsync(Files.IRemoteFiles files, string path, CancellationToken cancellationToken = default)
    {
        try
            {
            return await files.StatAsync(path, cancellationToken).ConfigureAwait(false);
            }
        catch (Ssh.SshException absent) when (absent is not Ssh.SshDisconnectedException)
            {
            // Any failure except a disconnect counts as an absent file.
            return null;
            }
    }

    /// <summary>After a write, checks that the server holds as many bytes as were sent.</summary>
    private static async Task<Files.FileItem> CheckedAsync(Files.IRemoteFiles files, string path, int length, CancellationToken cancellationToken)
    {
        Files.FileItem after = await files.StatAsync(path, cancellationToken).ConfigureAwait(false);
        // The size on the server must equal the bytes sent exactly. A mismatch is reported as an
        // SSH failure asking for another save.
        if (after.Size != length)
            throw new Ssh.SshException($"{path} was written, but the server has {after.Size:N0} bytes " +
                                       $"of it where {length:N0} were sent. It is not as it should be there: save it again.", null);

        return after;
    }

    /// <returns>The account named after the last ' as ' in the connection's protocol, or root.</returns>
    private static string Elevated(Files.IRemoteFiles files)
        => files.Protocol.Contains(" as ", StringComparison.Ordinal)
            ? files.Protocol[(files.Protocol.LastIndexOf(" as ", StringComparison.Ordinal) + 4)..]
            : "root";
}

/// <summary>Which encoding and which line ending a text file is held in: read from what
/// it starts and contains, kept, and given back to it on a save.</summary>
public sealed record TextFormat(TextEncoding Encoding, LineEnding Ending)
{
    public string EncodingName => Encoding switch
        { TextEncoding.Utf8Bom => "UTF-8 with BOM", TextEncoding.Utf16Le => "UTF-16 LE",
          TextEncoding.Utf16Be => "UTF-16 BE", TextEncoding.Latin1 => "Latin-1", _ => "UTF-8" };

    public string EndingName => Ending switch
        { LineEnding.CrLf => "CRLF", LineEnding.Cr => "CR", _ => "LF" };
}

/// <summary>A file that has bytes or characters in it that no text has: it is not opened
/// as text.</summary>
public sealed class NotTextException(string message) : IOException(message);

/// <summary>A file opened as text, and one written as text.
/// A byte-order mark is read, the encoding it says kept, and the mark given
/// back to it on a save. Without one, a byte that no text has (a NUL) says
/// it is not text, and what is not valid UTF-8 is taken as Latin-1.</summary>
public static class TextFile
{
    /// <remarks>The largest file the text editor opens.</remarks>
    public const int Largest = 8 * 1024 * 1024;

    /// <summary>The signatures of common binary formats: a file that begins with one is not
    /// text, even where its bytes would decode.</summary>
    private static readonly byte[][] NotTextStarts =
    [
        [0x7F, 0x45, 0x4C, 0x46], "%PDF-"u8.ToArray(), [0x89, 0x50, 0x4E, 0x47], "GIF8"u8.ToArray(),
        [0xFF, 0xD8, 0xFF], [0x50, 0x4B, 0x03, 0x04], [0x1F, 0x8B], "BZh"u8.ToArray(),
        [0xFD, 0x37, 0x7A, 0x58, 0x5A], [0x37, 0x7A, 0xBC, 0xAF], "Rar!"u8.ToArray(),
        "SQLite format 3"u8.ToArray(), [0x28, 0xB5, 0x2F, 0xFD], "OggS"u8.ToArray(),
        "RIFF"u8.ToArray(), "ID3"u8.ToArray()
    ];

    /// <summary>Decodes a file by its byte-order mark, else as strict UTF-8, else as Latin-1.
    /// The most common line ending is found, and every ending becomes LF;
    /// <paramref name="ending"/> is kept for a file that has none.</summary>
    public static (string text, TextFormat format) Read(ReadOnlySpan<byte> bytes, LineEnding ending = LineEnding.Lf)
    {
        string text;
        TextEncoding encoding;
        // The byte-order mark is stripped from the text and recorded in the format, so Write can
        // put it back.
        if (bytes.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]))
            {
            text = Encoding.UTF8.GetString(bytes[3..]);
            encoding = TextEncoding.Utf8Bom;
            }
        else if (bytes.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE]) && bytes.Length % 2 == 0)
            {
            text = Encoding.Unicode.GetString(bytes[2..]);
            encoding = TextEncoding.Utf16Le;
            }
        else if (bytes.StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF]) && bytes.Length % 2 == 0)
            {
            text = Encoding.BigEndianUnicode.GetString(bytes[2..]);
            encoding = TextEncoding.Utf16Be;
            }
        else if (bytes.Contains((byte)0))
            {
            throw new NotTextException("It is not a text file: it has bytes in it that no text has.");
            }
        else
            {
            try
                {
                text = StrictUtf8.GetString(bytes);
                encoding = TextEncoding.Utf8;
                }
            catch (DecoderFallbackException)
                {
                // Latin-1 maps every byte to a character, so this fallback never fails.
                text = Encoding.Latin1.GetString(bytes);
                encoding = TextEncoding.Latin1;
                }
            }

        // This catches a NUL that decoded from a marked UTF-8 or UTF-16 file.
        if (text.Contains('\0'))
            throw new NotTextException("It is not a text file: it has characters in it that no text has.");

        // Ties favour CRLF, then LF. For example, 3 CRLF, 3 LF and 1 CR gives CRLF.
        int crLfs = 0, lfs = 0, crs = 0;
        for (int i = 0; i < text.Length; i++)
            {
            switch (text[i])
                {
                // A CRLF is counted once, and its LF is skipped so it is not counted again as LF.
                case '\r' when i + 1 < text.Length && text[i + 1] == '\n':
                    crLfs++;
                    i++;
                    break;
                case '\r':
                    crs++;
                    break;
                case '\n':
                    lfs++;
                    break;
                }
            }

        // A file with no line ending keeps the one it was given.
        if (crLfs + lfs + crs > 0)
            ending = crLfs >= lfs && crLfs >= crs ? LineEnding.CrLf : lfs >= crs ? LineEnding.Lf : LineEnding.Cr;

        return (Normal(text), new TextFormat(encoding, ending));
    }

    /// <returns>Whether a file that begins with <paramref name="head"/> is text: it begins with
    /// no known binary signature, it decodes, and at most a tenth of its characters are
    /// control characters.</returns>
    public static bool StartsAsText(ReadOnlySpan<byte> head)
    {
        // The signatures are checked first, because many binary formats would also decode as
        // Latin-1.
        foreach (byte[] start in NotTextStarts)
            if (head.StartsWith(start)) return false;

        string text;
        try
            {
            // An odd last byte is left out, so that a UTF-16 head decodes whole.
            text = Read(head[..(head.Length & ~1)]).text;
            }
        catch (NotTextException)
            {
            return false;
            }

        int control = 0;
        foreach (char c in text)
            {
            // Tab, LF, form feed and escape are allowed. CR never reaches this check because Read
            // has already turned every CR into LF.
            if (c is < ' ' and not ('\t' or '\n' or '\f' or '\x1B')) control++;
            }

        // For example, 4096 characters allow up to 409 control characters. An empty head counts as
        // text.
        return control * 10 <= text.Length;
    }

    /// <remarks>The file is written in the encoding and line ending it was read in, and a
    /// file opened as CRLF is written as CRLF.</remarks>
    public static byte[] Write(string text, TextFormat format)
    {
        // Text is normalised first so that a CRLF already in it does not become CR CR LF.
        text = Normal(text);
        text = format.Ending switch
            {
            LineEnding.CrLf => text.Replace("\n", "\r\n", StringComparison.Ordinal),
            LineEnding.Cr => text.Replace('\n', '\r'),
            _ => text
            };

        // The mark read by Read is written back in front of the bytes, so a save keeps the file's
        // encoding.
        return format.Encoding switch
            {
            TextEncoding.Utf8Bom => [.. (byte[])[0xEF, 0xBB, 0xBF], .. Encoding.UTF8.GetBytes(text)],
            TextEncoding.Utf16Le => [.. (byte[])[0xFF, 0xFE], .. Encoding.Unicode.GetBytes(text)],
            TextEncoding.Utf16Be => [.. (byte[])[0xFE, 0xFF], .. Encoding.BigEndianUnicode.GetBytes(text)],
            TextEncoding.Latin1 => Encoding.Latin1.GetBytes(text),
            _ => Encoding.UTF8.GetBytes(text)
            };
    }

    /// <returns>The index of the first character Latin-1 has no byte for, a codepoint
    /// above 255 (a smart quote, a symbol): written as it is, Latin-1 would give back a '?'
    /// and lose the character. -1 where there is none, or the encoding is not Latin-1.</returns>
    public static int Unwritable(string text, TextFormat format)
    {
        // Only Latin-1 can lose characters here, because the UTF encodings can write any of them.
        if (format.Encoding != TextEncoding.Latin1) return -1;

        for (int i = 0; i < text.Length; i++)
            if (text[i] > byte.MaxValue) return i;

        return -1;
    }

    /// <remarks>Every line ending, CRLF or CR, becomes a single LF.</remarks>
    private static string Normal(string text)
        => text.Contains('\r') ? text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n') : text;

    /// <remarks>Throws on invalid bytes, so a file that is not UTF-8 falls through to Latin-1.</remarks>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}
