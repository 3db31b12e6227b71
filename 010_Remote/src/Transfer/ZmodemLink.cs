/*
 * Runs ZMODEM file transfers over a byte link in both directions. Incoming bytes are pushed in
 * through Receive, queued as chunks in a channel, and consumed one at a time through a shared
 * cursor (_current, _at) by ByteAsync and EscapedAsync, which feed HeaderAsync and DataAsync.
 * SendAsync waits for the receiver's ZRINIT, then offers each file with ZFILE, streams ZDATA
 * subpackets from the position the receiver asks for, and closes each file with ZEOF before ending
 * with ZFIN and "OO". ReceiveAsync answers with ZRINIT and writes incoming data to a .part file,
 * or to the existing file when resuming, renaming it on ZEOF. Reading calls must not overlap,
 * because the channel is created for a single reader and all of them move the same cursor.
 */
using System.Buffers.Binary;
using System.Text;
using System.Threading.Channels;

namespace Remote.Transfer;

/// <summary>ZMODEM over a link whose bytes arrive through <see cref="Receive"/> and leave through the write delegate: receives files into a folder and frames the files it offers.</summary>
public sealed class ZmodemLink
{
    /// <summary>
    /// Every outgoing frame goes straight through this delegate as one array; nothing here buffers
    /// between calls.
    /// </summary>
    readonly Func<ReadOnlyMemory<byte>, CancellationToken, Task> write;

    /// <summary>
    /// Framing bytes: a header starts with Pad then Dle, and HeaderAsync treats a Dle that has no
    /// Pad before it as a cancel byte rather than a header start.
    /// </summary>
    const byte Pad = 42;
    const byte Dle = 24;
    const byte Xon = 17;
    /// <summary>
    /// The byte after Pad Dle selects the header format: hex digits with CRC-16, binary with
    /// CRC-16, or binary with CRC-32.
    /// </summary>
    const byte Hex = 66;
    const byte Bin16 = 65;
    const byte Bin32 = 67;

    /// <summary>
    /// Frame types, carried as the first header byte and read back as Header.Type.
    /// </summary>
    internal const int ZRQINIT = 0;
    internal const int ZRINIT = 1;
    internal const int ZSINIT = 2;
    internal const int ZACK = 3;
    internal const int ZFILE = 4;
    internal const int ZSKIP = 5;
    internal const int ZNAK = 6;
    internal const int ZABORT = 7;
    internal const int ZFIN = 8;
    internal const int ZRPOS = 9;
    internal const int ZDATA = 10;
    internal const int ZEOF = 11;
    internal const int ZFERR = 12;
    internal const int ZCRC = 13;
    internal const int ZCHALLENGE = 14;
    internal const int ZCOMPL = 15;
    internal const int ZCAN = 16;
    internal const int ZFREECNT = 17;
    internal const int ZCOMMAND = 18;

    /// <summary>
    /// Subpacket end markers, sent after a Dle. EscapedAsync reports them with 0x100 set so they
    /// cannot be confused with data. The sender ends the last block of a file with EndE and every
    /// other block with EndG, and ends the ZFILE info block with EndW. The receiver acknowledges
    /// EndQ and EndW with ZACK, and keeps reading subpackets only after EndG or EndQ.
    /// </summary>
    const byte EndE = 104;
    const byte EndG = 105;
    const byte EndQ = 106;
    const byte EndW = 107;

    /// <summary>
    /// Capability bits carried in P3 (Header.Flags) of ZRINIT. ReceiveAsync advertises the first
    /// three, and the sending side reads CanCrc32 and EscapeControls from the receiver's ZRINIT.
    /// </summary>
    const byte CanFullDuplex = 1;
    const byte CanOverlapIo = 2;
    const byte CanCrc32 = 32;
    const byte EscapeControls = 64;

    /// <summary>
    /// Block size used when sending. The receive buffer holds eight of these plus slack, and a
    /// resume position in an existing file is rounded down to a multiple of it, which relies on it
    /// being a power of two.
    /// </summary>
    const int SubpacketSize = 1024;

    /// <summary>
    /// Chunks queued by Receive, in arrival order; _current is the chunk being read and _at is the
    /// index of its next unread byte.
    /// </summary>
    readonly Channel<byte[]> _incoming;
    byte[] _current;
    int _at;
    /// <summary>
    /// Consecutive cancel (Dle) bytes seen outside a valid frame; Cancel throws when it reaches
    /// five, and any ordinary byte resets it.
    /// </summary>
    int _cancels;
    /// <summary>
    /// Set from the receiver's ZRINIT in ReadyAsync; when true, AddEscaped escapes every control
    /// byte, not just the fixed set.
    /// </summary>
    bool _escapeControls;
    /// <summary>
    /// Last byte written by AddEscaped or AddData, used to escape a CR that follows '@';
    /// AddBinaryHeader clears it at the start of each header.
    /// </summary>
    byte _lastSent;

    /// <summary>The largest file a ZMODEM position can describe.</summary>
    public const long LargestFile = 4294967295L;

    // ZFILE conversion flags: send the file as it is, or resume it.
    const byte AsItIs = 1;
    /// <summary>
    /// Placed in P3 of ZFILE when the file should be resumed; ReceiveAsync compares Flags with it
    /// to decide whether to append to an existing file.
    /// </summary>
    const byte GoOn = 3;

    // The receiver skipped the file.
    const long NoMore = -2L;

    /// <summary>
    /// Format byte of the last accepted header; ReceiveAsync uses it to decide whether the
    /// subpackets that follow carry CRC-32 or CRC-16.
    /// </summary>
    byte _lastKind;

    /// <param name="write">Sends bytes to the link.</param>
    public ZmodemLink(Func<ReadOnlyMemory<byte>, CancellationToken, Task> write)
    {
        this.write = write;
        // Fifteen seconds, used for every ordinary wait on a header or a subpacket byte.
        Timeout = 15000;
        // Unbounded, so Receive never has to wait for the reading side to catch up.
        _incoming = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        // Empty, so the first read goes to the channel.
        _current = [];
        _lastKind = Hex;
    }

    /// <summary>Milliseconds to wait for anything to arrive.</summary>
    internal int Timeout { get; set; }

    /// <summary>The start of a hex ZMODEM header, by which a transfer announces itself.</summary>
    public static ReadOnlySpan<byte> Signature => "**\u0018B0"u8;

    /// <summary>Decoded bytes from the server, and the only way into the link.</summary>
    public void Receive(ReadOnlySpan<byte> data)
    {
        // Empty chunks are dropped because the readers take chunk[0] as soon as a chunk is
        // dequeued. The span is copied because the caller owns its memory.
        if (data.Length > 0)
            _incoming.Writer.TryWrite(data.ToArray());
    }

    /// <summary>Whatever has arrived and not been used, handed back when the transfer ends.</summary>
    public byte[] Leftover()
    {
        // Collects the unread tail of the current chunk and then every queued chunk, in order, and
        // resets the cursor so the link starts empty.
        var kept = new List<byte>(_current.AsSpan(_at).ToArray());
        _current = [];
        _at = 0;
        while (_incoming.Reader.TryRead(out var chunk))
            kept.AddRange(chunk);
        return [.. kept];
    }

    /// <summary>The line was torn down before the transfer finished.</summary>
    public bool LineLost { get; set; }

    /// <summary>The name a half-written file was kept under when its bytes could still be trusted -- the bytes they are and the modification time the sender announced, so sending the same file again resumes it rather than starting over.</summary>
    public string? HalfKept { get; private set; }

    // ------------------------------------------------------------- reading

    bool Available => _at < _current.Length || _incoming.Reader.TryPeek(out _);

    /// <summary>The next byte, or -1 when none arrived within <paramref name="timeout"/> milliseconds.</summary>
    ValueTask<int> ByteAsync(int timeout, CancellationToken cancellationToken)
    {
        // Fast path: a byte still in the current chunk is returned without awaiting.
        if (_at < _current.Length)
            return new ValueTask<int>(_current[_at++]);
        if (_incoming.Reader.TryRead(out var chunk))
        {
            _current = chunk;
            // Byte 0 is returned now, so the cursor starts at 1.
            _at = 1;
            return new ValueTask<int>(chunk[0]);
        }
        // Nothing is queued, so the read suspends until bytes arrive or the timeout passes.
        return WaitForByteAsync(timeout, cancellationToken);
    }

    /// <summary>
    /// Only valid right after a ByteAsync call that returned a byte, since that call left _at at 1
    /// or more inside the current chunk.
    /// </summary>
    void Unread() => _at--;

    /// <summary>Counts a cancel byte; five in a row end the transfer.</summary>
    void Cancel()
    {
        // Five in a row: EscapedAsync counts its first Dle as 1, so four more Dle bytes after it
        // reach 5 and throw.
        if (++_cancels >= 5)
            throw new ZmodemException("The transfer was canceled on the server.", cancelledByOtherSide: true);
    }

    /// <summary>The next byte with ZDLE escapes undone and flow control dropped: 0x100 or'd with a subpacket end, -1 on timeout, -2 on a bad escape.</summary>
    async ValueTask<int> EscapedAsync(int timeout, CancellationToken cancellationToken)
    {
        // Flow-control bytes, with and without the high bit, are dropped wherever they appear, so
        // they never reach the data.
        int b;
        do
        {
            b = await ByteAsync(timeout, cancellationToken).ConfigureAwait(false);
            if (b < 0) return -1;
        }
        while (b is Xon or 0x13 or 0x91 or 0x93);

        // An ordinary byte breaks any run of cancels.
        if (b != Dle)
        {
            _cancels = 0;
            return b;
        }

        // The Dle that opened the escape counts as the first possible cancel.
        _cancels = 1;
        while (true)
        {
            b = await ByteAsync(timeout, cancellationToken).ConfigureAwait(false);
            if (b < 0) return -1;
            switch (b)
            {
                case Xon or 0x13 or 0x91 or 0x93:
                    continue;
                case Dle:
                    Cancel();
                    continue;
                case EndE or EndG or EndQ or EndW:
                    _cancels = 0;
                    return 0x100 | b;
                // 'l' and 'm' stand for 0x7F and 0xFF, which the xor rule below cannot express.
                case 'l':
                    _cancels = 0;
                    return 0x7F;
                case 'm':
                    _cancels = 0;
                    return 0xFF;
                default:
                    _cancels = 0;
                    // A valid escaped byte has bit 6 set and bit 5 clear, and xor 0x40 restores
                    // it. For example, Dle 0x58 gives 0x18 and Dle 0xD1 gives 0x91, the reverse of
                    // AddEscaped. Anything else returns -2.
                    return (b & 0x60) == 0x40 ? b ^ 0x40 : -2;
            }
        }
    }

    /// <summary>The next header whose CRC holds, or null when nothing arrived in time.</summary>
    async Task<Header?> HeaderAsync(int timeout, CancellationToken cancellationToken)
    {
        // Records whether the previous byte was Pad; a Dle only opens a header when Pad came just
        // before it.
        bool padded = false;
        int kind;
        byte[] bytes;
        while (true)
        {
            int b = await ByteAsync(timeout, cancellationToken).ConfigureAwait(false);
            if (b < 0) return null;
            if (b == Pad)
            {
                padded = true;
                _cancels = 0;
                continue;
            }
            if (b != Dle)
            {
                padded = false;
                _cancels = 0;
                continue;
            }
            // A bare Dle outside a header counts toward the five cancels.
            if (!padded)
            {
                Cancel();
                continue;
            }

            padded = false;
            kind = await ByteAsync(timeout, cancellationToken).ConfigureAwait(false);
            // Nine bytes fit the largest header: a binary header with CRC-32, made of five header
            // bytes and a four-byte CRC.
            bytes = new byte[9];
            if (kind < 0) return null;

            // Pad Dle Dle counts as two cancels in a row and not as a header.
            if (kind == Dle)
            {
                _cancels = 1;
                Cancel();
                continue;
            }

            // A hex header is 14 hex digits holding 7 bytes: type, four parameters and a
            // big-endian CRC-16. A bad digit or CRC sends the loop back to hunting for the next
            // Pad Dle.
            if (kind == Hex)
            {
                bool ok = true;
                for (int i = 0; i < 7 && ok; i++)
                {
                    int high = HexDigit(await ByteAsync(timeout, cancellationToken).ConfigureAwait(false));
                    // The low digit is not read when the high one was invalid, so a stray byte is
                    // not consumed twice over.
                    int low = high < 0 ? -1 : HexDigit(await ByteAsync(timeout, cancellationToken).ConfigureAwait(false));
                    ok = low >= 0;
                    bytes[i] = (byte)(high << 4 | low);
                }
                if (!ok || Crc16(bytes.AsSpan(0, 5)) != (bytes[5] << 8 | bytes[6]))
                    continue;

                // Swallow the CR LF and XON that close a hex header, keeping anything else.
                int next = await ByteAsync(200, cancellationToken).ConfigureAwait(false);
                // CR and LF are also accepted with the high bit set, because HexHeader sends 0x8A
                // after CR.
                if (next is 13 or 0x8D)
                {
                    next = await ByteAsync(200, cancellationToken).ConfigureAwait(false);
                    if (next is 10 or 0x8A)
                        next = Available ? await ByteAsync(200, cancellationToken).ConfigureAwait(false) : -1;
                }
                // Only the last byte read is pushed back, and only when it is not XON; a CR
                // followed by something other than LF is dropped.
                if (next >= 0 && next != Xon)
                    Unread();
                break;
            }

            if (kind is Bin16 or Bin32)
            {
                // Five header bytes plus a 2-byte (CRC-16) or 4-byte (CRC-32) CRC, all
                // ZDLE-escaped.
                int length = kind == Bin16 ? 7 : 9;
                bool ok = true;
                for (int i = 0; i < length && ok; i++)
                {
                    int c = await EscapedAsync(timeout, cancellationToken).ConfigureAwait(false);
                    // A timeout ends the search. A bad escape (-2) or a subpacket end marker (over
                    // 255) only fails this header, and hunting resumes.
                    if (c == -1) return null;
                    ok = c is >= 0 and <= 255;
                    bytes[i] = (byte)c;
                }
                // The CRC-32 is stored low byte first, matching AddCrc.
                if (ok && (kind == Bin16
                        ? Crc16(bytes.AsSpan(0, 5)) == (bytes[5] << 8 | bytes[6])
                        : Crc32(bytes.AsSpan(0, 5)) == BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(5))))
                    break;
            }
        }
        _cancels = 0;
        // Remembered so ReceiveAsync knows which CRC the following subpackets use.
        _lastKind = (byte)kind;
        return new Header(bytes[0], bytes[1], bytes[2], bytes[3], bytes[4]);
    }

    /// <summary>Reads one data subpacket into <paramref name="buffer"/>: its end byte, or 0 when it timed out, overflowed or failed its CRC, and its length.</summary>
    async Task<(byte End, int Length)> DataAsync(byte[] buffer, bool crc32, CancellationToken cancellationToken)
    {
        // Bytes are unescaped into buffer until an end marker arrives, then the CRC that follows
        // is checked over the data plus the end byte.
        int length = 0;
        while (true)
        {
            int c = await EscapedAsync(Timeout, cancellationToken).ConfigureAwait(false);
            // A timeout and a bad escape both give End 0, and Length still reports how much was
            // read.
            if (c < 0)
                return (0, length);
            if (c > 255)
            {
                byte end = (byte)c;
                // Two CRC bytes after a CRC-16 subpacket, four after a CRC-32 one, and all of them
                // escaped.
                var crc = new byte[crc32 ? 4 : 2];
                for (int i = 0; i < crc.Length; i++)
                {
                    int b = await EscapedAsync(Timeout, cancellationToken).ConfigureAwait(false);
                    if (b is < 0 or > 255)
                        return (0, length);
                    crc[i] = (byte)b;
                }
                bool good = crc32
                    ? Crc32(buffer.AsSpan(0, length), end) == BinaryPrimitives.ReadUInt32LittleEndian(crc)
                    : Crc16(buffer.AsSpan(0, length), end) == (crc[0] << 8 | crc[1]);
                return (good ? end : (byte)0, length);
            }
            // Checked before storing, so a subpacket of exactly buffer.Length bytes still fits;
            // only one more byte before an end marker fails it.
            if (length == buffer.Length)
                return (0, length);
            buffer[length++] = (byte)c;
        }
    }

    // ------------------------------------------------------------- writing

    Task WriteAsync(List<byte> bytes, CancellationToken cancellationToken) => write(bytes.ToArray(), cancellationToken);

    /// <summary>
    /// Builds a complete hex header. For ZRQINIT every byte is zero, Table16[0] is 0, so the CRC is
    /// 0 and the frame is "**", Dle, 'B', fourteen '0' digits, CR, 0x8A and XON, which begins with
    /// Signature.
    /// </summary>
    internal static byte[] HexHeader(Header header)
    {
        Span<byte> raw = [(byte)header.Type, header.P0, header.P1, header.P2, header.P3, 0, 0];
        // The CRC covers the type and the four parameters and is stored high byte first.
        int crc = Crc16(raw[..5]);
        raw[5] = (byte)(crc >> 8);
        raw[6] = (byte)crc;
        var bytes = new List<byte> { Pad, Pad, Dle, Hex };
        bytes.AddRange(Encoding.ASCII.GetBytes(Convert.ToHexStringLower(raw)));
        bytes.Add(13);
        bytes.Add(0x8A);
        // ZACK and ZFIN go out without a trailing XON.
        if (header.Type is not (ZACK or ZFIN))
            bytes.Add(Xon);
        return [.. bytes];
    }

    Task SendHexAsync(Header header, CancellationToken cancellationToken) => write(HexHeader(header), cancellationToken);

    void AddBinaryHeader(List<byte> bytes, Header header, bool crc32)
    {
        Span<byte> raw = [(byte)header.Type, header.P0, header.P1, header.P2, header.P3];
        bytes.Add(Pad);
        bytes.Add(Dle);
        bytes.Add(crc32 ? Bin32 : Bin16);
        // Cleared so that the CR-after-'@' rule in AddEscaped starts fresh for each header.
        _lastSent = 0;
        foreach (byte b in raw)
            AddEscaped(bytes, b);
        AddCrc(bytes, crc32, crc32 ? Crc32(raw) : (uint)Crc16(raw));
    }

    /// <summary>
    /// Escapes the data, then appends Dle and the end marker unescaped, followed by a CRC taken
    /// over the data plus the end marker.
    /// </summary>
    void AddData(List<byte> bytes, ReadOnlySpan<byte> data, byte end, bool crc32)
    {
        foreach (byte b in data)
            AddEscaped(bytes, b);
        bytes.Add(Dle);
        bytes.Add(end);
        // The end marker is the last byte before the CRC, so the '@' check in AddEscaped sees it.
        _lastSent = end;
        AddCrc(bytes, crc32, crc32 ? Crc32(data, end) : (uint)Crc16(data, end));
        if (end == EndW)
            bytes.Add(Xon);
    }

    /// <summary>
    /// CRC-32 is sent low byte first and CRC-16 high byte first, matching the two checks in
    /// HeaderAsync and DataAsync.
    /// </summary>
    void AddCrc(List<byte> bytes, bool crc32, uint crc)
    {
        if (crc32)
        {
            for (int i = 0; i < 4; i++)
                AddEscaped(bytes, (byte)(crc >> 8 * i));
            return;
        }
        AddEscaped(bytes, (byte)(crc >> 8));
        AddEscaped(bytes, (byte)crc);
    }

    /// <summary>
    /// Dle and the flow-control bytes, with or without the high bit, are always escaped. CR is
    /// escaped when control escaping is on or right after an '@'. Any other byte in 0x00–0x1F or
    /// 0x80–0x9F is escaped only when control escaping is on.
    /// </summary>
    void AddEscaped(List<byte> bytes, byte b)
    {
        bool escape = b switch
        {
            0x10 or Xon or 0x13 or Dle or 0x90 or 0x91 or 0x93 => true,
            0x0D or 0x8D => _escapeControls || (_lastSent & 0x7F) == '@',
            _ => _escapeControls && (b & 0x60) == 0,
        };
        if (escape)
        {
            bytes.Add(Dle);
            b ^= 0x40;
        }
        bytes.Add(b);
        // Records the byte as it goes on the wire, which is the escaped form when an escape was
        // added.
        _lastSent = b;
    }

    /// <summary>Eight cancels and ten backspaces: ends the transfer on the other side.</summary>
    public Task AbortAsync(CancellationToken cancellationToken = default) =>
        write(new byte[] { 24, 24, 24, 24, 24, 24, 24, 24, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8 }, cancellationToken);

    // ------------------------------------------------------------- sending

    /// <summary>Waits for the receiver's ZRINIT, asking for it again up to five times.</summary>
    async Task<Header> ReadyAsync(CancellationToken cancellationToken)
    {
        // Five attempts. The first one waits at most two seconds when bytes are already queued,
        // since a ZRINIT may already be among them.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            var header = await HeaderAsync(attempt == 0 && Available ? Math.Min(2000, Timeout) : Timeout, cancellationToken).ConfigureAwait(false);
            switch (header?.Type)
            {
                case ZRINIT:
                    // The receiver's request to escape control bytes holds for everything sent
                    // after this.
                    _escapeControls = (header.Value.Flags & EscapeControls) != 0;
                    return header.Value;
                case ZABORT or ZCAN:
                    throw new ZmodemException("The server ended the transfer.", cancelledByOtherSide: true);
                case ZCHALLENGE:
                    // The challenge's four parameter bytes are echoed back in a ZACK.
                    await SendHexAsync(header.Value with { Type = ZACK }, cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    // A timeout or any other header prompts the receiver again with ZRQINIT.
                    await SendHexAsync(new Header(ZRQINIT, 0, 0, 0, 0), cancellationToken).ConfigureAwait(false);
                    break;
            }
        }
        throw new ZmodemException("The server did not say it is ready to receive.", cancelledByOtherSide: false);
    }

    /// <summary>Offers <paramref name="files"/>[<paramref name="index"/>], sends it from where the receiver asks and returns the receiver's next ZRINIT.</summary>
    async Task<Header> SendFileAsync(IReadOnlyList<ZmodemFile> files, int index, Header ready, Action<ZmodemProgress>? progress, CancellationToken cancellationToken)
    {
        var file = files[index];
        // CRC-32 is used only when the receiver's ZRINIT offered it; otherwise every frame uses
        // CRC-16.
        bool crc32 = (ready.Flags & CanCrc32) != 0;

        void Report(long done, ZmodemOutcome? outcome = null) =>
            progress?.Invoke(new ZmodemProgress(index, files.Count, file.Name, done, file.Size, outcome, file.Path));

        // Other processes may keep the file open for writing. Its length is read once, and a file
        // that later shrinks makes the send loop throw.
        using var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, useAsync: true);
        long length = stream.Length;
        // Header positions are 32 bits, so larger files cannot be addressed.
        if (length > LargestFile)
            throw new ZmodemException(file.Name + " is larger than 4 GB, which ZMODEM cannot carry.", cancelledByOtherSide: false);

        // Unix seconds, with times before 1970 clamped to 0, written in octal into the info block.
        long modified = Math.Max(0L, new DateTimeOffset(DateTime.SpecifyKind(file.ModifiedUtc, DateTimeKind.Utc)).ToUnixTimeSeconds());
        // Bytes still to send in this and the following files, taken from ZmodemFile.Size and not
        // from the open stream.
        long remaining = files.Skip(index).Sum(f => f.Size);
        // Info block: UTF-8 name and a NUL, then decimal length, octal modification time, a fixed
        // mode, 0, files left including this one, bytes left, and a NUL. For index 1 of 3 files
        // the files-left field is 2.
        byte[] info =
        [
            .. Encoding.UTF8.GetBytes(file.Name), 0,
            .. Encoding.ASCII.GetBytes(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{length} {Convert.ToString(modified, 8)} 100644 0 {files.Count - index} {remaining}")), 0,
        ];
        Report(0);

        long position = -1;
        // The file is offered up to six times. Each offer waits for headers until a ZRPOS gives
        // the start position, or a timeout or ZNAK triggers another offer.
        for (int attempt = 0; position < 0; attempt++)
        {
            if (attempt == 6)
                throw new ZmodemException("The server did not take " + file.Name + ".", cancelledByOtherSide: false);
            var frame = new List<byte>();
            AddBinaryHeader(frame, new Header(ZFILE, 0, 0, 0, file.Resume ? GoOn : AsItIs), crc32);
            AddData(frame, info, EndW, crc32);
            await WriteAsync(frame, cancellationToken).ConfigureAwait(false);

            int timeout = Timeout;
            for (bool waiting = true; waiting; )
            {
                var header = await HeaderAsync(timeout, cancellationToken).ConfigureAwait(false);
                switch (header?.Type)
                {
                    case null:
                    case ZNAK:
                        waiting = false;
                        break;
                    case ZRPOS:
                        // Clamped so a position beyond the end sends no data and goes straight to
                        // ZEOF.
                        position = Math.Min(header.Value.Position, length);
                        waiting = false;
                        Report(position);
                        break;
                    case ZSKIP:
                        Report(0, ZmodemOutcome.Skipped);
                        // The previous ZRINIT is returned unchanged, so the next file is offered
                        // under the same capabilities.
                        return ready;
                    case ZCRC:
                        // The receiver asked for a checksum of the whole file: CRC-32 over every
                        // byte, returned in the ZCRC header's position field. Seeking back to 0 is
                        // harmless because the send loop seeks again before sending.
                        stream.Position = 0;
                        uint crc = 0xFFFFFFFF;
                        var chunk = new byte[65536];
                        for (int read; (read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0; )
                            crc = Crc32Update(crc, chunk.AsSpan(0, read));
                        await SendHexAsync(Header.At(ZCRC, ~crc), cancellationToken).ConfigureAwait(false);
                        break;
                    case ZABORT or ZFIN or ZFERR or ZCAN:
                        throw new ZmodemException("The server refused " + file.Name + " and ended the transfer.", cancelledByOtherSide: true);
                    case ZRINIT:
                        // A repeated ZRINIT means the receiver has not taken the offer yet;
                        // waiting continues, but only for three seconds before the ZFILE is sent
                        // again.
                        timeout = 3000;
                        break;
                    default:
                        break;
                }
            }
        }

        // Subpackets collect in pending and go out in one write once it holds 32 KiB or the file
        // ends. That is about 32 blocks, fewer when escaping enlarges them.
        var block = new byte[SubpacketSize];
        var pending = new List<byte>(40960);
        while (true)
        {
            // The stream is positioned on every round, because a ZRPOS can move the send position
            // backwards.
            stream.Position = position;
            // An empty file, or a resend from the very end, sends no ZDATA and goes straight to
            // ZEOF.
            if (position < length)
                AddBinaryHeader(pending, Header.At(ZDATA, position), crc32);

            long interrupted = -1;
            while (position < length && interrupted < 0)
            {
                int read = await stream.ReadAsync(block.AsMemory(0, (int)Math.Min(block.Length, length - position)), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                    throw new ZmodemException(file.Name + " became shorter while it was being sent.", cancelledByOtherSide: false);
                position += read;
                // EndG asks for no acknowledgment. Only the last block of the file is marked EndE.
                AddData(pending, block.AsSpan(0, read), position >= length ? EndE : EndG, crc32);
                if (pending.Count < 32768 && position < length)
                    continue;
                await WriteAsync(pending, cancellationToken).ConfigureAwait(false);
                pending.Clear();
                Report(position);
                // The receiver is read from only when bytes are already queued, so an undisturbed
                // stream never pays the 300 ms wait in InterruptedAsync.
                if (!Available)
                    continue;
                interrupted = await InterruptedAsync(file, cancellationToken).ConfigureAwait(false);
                if (interrupted == NoMore)
                {
                    Report(position, ZmodemOutcome.Skipped);
                    return ready;
                }
            }
            if (interrupted >= 0)
            {
                // Clamped like the initial position; the outer loop then seeks there and opens a
                // new ZDATA frame.
                position = Math.Min(interrupted, length);
                continue;
            }

            // ZEOF is sent up to six times, each time waiting until a header settles the file or a
            // timeout asks for a repeat.
            long resend = -1;
            for (int attempt = 0; resend < 0; attempt++)
            {
                if (attempt == 6)
                    throw new ZmodemException("The server did not say it has all of " + file.Name + ".", cancelledByOtherSide: false);
                await SendHexAsync(Header.At(ZEOF, length), cancellationToken).ConfigureAwait(false);
                for (bool waiting = true; waiting; )
                {
                    var header = await HeaderAsync(Timeout, cancellationToken).ConfigureAwait(false);
                    switch (header?.Type)
                    {
                        case null:
                            waiting = false;
                            break;
                        case ZRINIT:
                            Report(length, ZmodemOutcome.Done);
                            // The receiver's new ZRINIT both confirms the file and becomes the
                            // ready header for the next one.
                            return header.Value;
                        case ZSKIP:
                            Report(position, ZmodemOutcome.Skipped);
                            return ready;
                        case ZRPOS:
                            // The receiver is missing data, so the outer loop resends from this
                            // position and then sends ZEOF again.
                            resend = header.Value.Position;
                            waiting = false;
                            break;
                        case ZABORT or ZFIN or ZFERR or ZCAN:
                            throw new ZmodemException("The server could not keep " + file.Name + " and ended the transfer.", cancelledByOtherSide: true);
                        default:
                            break;
                    }
                }
            }
            position = Math.Min(resend, length);
        }
    }

    /// <summary>Sends <paramref name="files"/> to the receiver waiting on the other side (the server's rz), one after the other, then ends the session: ZFIN, the receiver's ZFIN, and "OO".</summary>
    public async Task SendAsync(IReadOnlyList<ZmodemFile> files, Action<ZmodemProgress>? progress, CancellationToken cancellationToken)
    {
        try
        {
            // Each file's result becomes the ZRINIT the next file is offered under.
            var ready = await ReadyAsync(cancellationToken).ConfigureAwait(false);
            for (int index = 0; index < files.Count; index++)
                ready = await SendFileAsync(files, index, ready, progress, cancellationToken).ConfigureAwait(false);
            // The receiver answers ZFIN with its own; without an answer ZFIN is sent again, five
            // times at most, and the session is ended all the same.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                await SendHexAsync(new Header(ZFIN, 0, 0, 0, 0), cancellationToken).ConfigureAwait(false);
                Header? header;
                // Headers other than ZFIN are skipped; a timeout (null) ends this wait and ZFIN is
                // sent again.
                do header = await HeaderAsync(Timeout, cancellationToken).ConfigureAwait(false);
                while (header is { Type: not ZFIN });
                if (header is not null)
                    break;
            }
            // "OO" is sent whether or not the receiver answered ZFIN.
            await write("OO"u8.ToArray(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            // As when receiving: the other side is told to stop unless it ended the transfer itself.
            if (exception is not ZmodemException { CancelledByOtherSide: true })
                await AbortAsync(CancellationToken.None).ConfigureAwait(false);
            // An UnauthorizedAccessException, such as from opening a file to send, is rethrown as
            // a ZmodemException with the same message; other exceptions propagate unchanged.
            throw exception is UnauthorizedAccessException ? new ZmodemException(exception.Message, cancelledByOtherSide: false) : exception;
        }
    }

    /// <summary>What the receiver said while data was going out: a position to resend from, <see cref="NoMore"/> to skip the file, or -1.</summary>
    async Task<long> InterruptedAsync(ZmodemFile file, CancellationToken cancellationToken)
    {
        // A short 300 ms wait, since bytes are already known to be queued.
        var header = await HeaderAsync(300, cancellationToken).ConfigureAwait(false);
        switch (header?.Type)
        {
            case ZRPOS:
                return header.Value.Position;
            case ZABORT or ZFERR or ZCAN:
                throw new ZmodemException("The server could not keep " + file.Name + " and ended the transfer.", cancelledByOtherSide: true);
            case ZSKIP:
                return NoMore;
            default:
                // A timeout or any other header lets sending go on as it was.
                return -1;
        }
    }

    // ------------------------------------------------------------- receiving

    /// <summary>Receives what the server sends through <see cref="Receive"/> and keeps the files under <paramref name="folder"/>, returning their paths.</summary>
    public async Task<IReadOnlyList<string>> ReceiveAsync(string folder, Action<ZmodemProgress>? progress, CancellationToken cancellationToken)
    {
        // Per-file state (stream, path, part, name, size, position, modified) lives across loop
        // iterations, because one file spans several headers.
        var received = new List<string>();
        FileStream? stream = null;
        string? path = null;
        bool part = false;
        HalfKept = null;
        string name = "";
        long size = 0, position = 0;
        DateTime? modified = null;
        int count = 0;
        // Room for eight full subpackets plus slack, so a sender using blocks larger than this
        // side's own still fits.
        var buffer = new byte[8 * SubpacketSize + 64];
        var crc32 = false;
        // Four timeouts in a row end the transfer.
        int silent = 0;
        // This ZRINIT is sent at the start, after each finished file and in answer to ZRQINIT; it
        // advertises full duplex, overlapped I/O and CRC-32.
        var ready = new Header(ZRINIT, 0, 0, 0, CanFullDuplex | CanOverlapIo | CanCrc32);

        // The file index is the number already received, and the total is at least one more than
        // that, so progress never shows a total below the current file.
        void Report(ZmodemOutcome? outcome = null) =>
            progress?.Invoke(new ZmodemProgress(received.Count, Math.Max(count, received.Count + 1), name, position, size, outcome, path));

        try
        {
            await SendHexAsync(ready, cancellationToken).ConfigureAwait(false);
            for (; ; )
            {
                Header? header = await HeaderAsync(Timeout, cancellationToken).ConfigureAwait(false);
                // Subpackets use the CRC that matches the format of the header that introduced
                // them.
                crc32 = _lastKind == Bin32;
                switch (header?.Type)
                {
                    case null:
                        if (++silent == 4)
                            throw new ZmodemException("The server stopped sending.", cancelledByOtherSide: false);
                        // No file open: ask for a file again with ZRINIT. File open: ask for data
                        // from the last position written. The continue skips the reset of silent
                        // at the end of the loop.
                        await SendHexAsync(stream is null ? ready : Header.At(ZRPOS, position), cancellationToken).ConfigureAwait(false);
                        continue;


                    case ZRQINIT:
                        await SendHexAsync(ready, cancellationToken).ConfigureAwait(false);
                        break;


                    case ZSINIT:
                        // The ZSINIT data is read only so its CRC can be checked; its content is
                        // not used.
                        if ((await DataAsync(buffer, crc32, cancellationToken).ConfigureAwait(false)).End != 0)
                            await SendHexAsync(Header.At(ZACK, 1), cancellationToken).ConfigureAwait(false);
                        else
                            await SendHexAsync(new Header(ZNAK, 0, 0, 0, 0), cancellationToken).ConfigureAwait(false);
                        break;


                    case ZFILE:
                        var (end, used) = await DataAsync(buffer, crc32, cancellationToken).ConfigureAwait(false);
                        // A damaged info block is answered with ZNAK, asking the sender to offer
                        // the file again.
                        if (end == 0) { await SendHexAsync(new Header(ZNAK, 0, 0, 0, 0), cancellationToken).ConfigureAwait(false); break; }
                        // The file's name, then its size, modification time, mode, serial number and the number of files still to come.
                        if (stream is null)
                        {
                            var info = buffer.AsSpan(0, used);
                            int nul = info.IndexOf((byte)0);
                            name = SafeName(Encoding.UTF8.GetString(nul < 0 ? info : info[..nul]));
                            string[] octal = nul < 0 ? [] : Encoding.ASCII.GetString(info[(nul + 1)..]).TrimEnd('\0').Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            // Size is decimal, and the modification time is octal and kept only
                            // when positive.
                            size = octal.Length > 0 && long.TryParse(octal[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
                            modified = octal.Length > 1 && TryOctal(octal[1], out var unix) && unix > 0 ? DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime : null;
                            // Field 4 is the number of files still to come, including this one.
                            // For example, 3 on the first file makes count 3.
                            if (octal.Length > 4 && int.TryParse(octal[4], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var r) && r > 0)
                                count = Math.Max(count, received.Count + r);
                            Directory.CreateDirectory(folder);
                            var keep = Path.Combine(folder, name);
                            var partial = new FileInfo(keep + ".part");
                            position = 0;
                            // Resuming into the finished file: the sender asked to resume, and the
                            // file is no larger than announced. Its length is rounded down to a
                            // block boundary, so 5000 bytes resumes at 4096. Writing then goes
                            // straight into that file, and nothing is renamed.
                            if (header.Value.Flags == GoOn && new FileInfo(keep) is { Exists: true } settled && settled.Length <= size)
                            { part = false; path = keep; position = settled.Length & ~(long)(SubpacketSize - 1); }
                            else
                            {
                                part = true;
                                path = partial.FullName;
                                // A .part file is continued only if its last write time equals the
                                // sender's announced time. That is the time the error handler
                                // gives a half-kept file, so only a partial from the same source
                                // file is resumed.
                                if (modified is { } then && partial.Exists && partial.Length < size && partial.LastWriteTimeUtc == then)
                                    position = partial.Length;
                            }
                            // Create truncates a fresh .part. OpenOrCreate keeps the existing
                            // bytes when resuming, and Position then skips past them.
                            stream = new FileStream(path, position > 0 || !part ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, FileShare.Read, SubpacketSize << 6, useAsync: true) { Position = position };
                            Report(null);
                        }
                        // Tells the sender where to start, 0 for a new file.
                        await SendHexAsync(Header.At(ZRPOS, position), cancellationToken).ConfigureAwait(false);
                        break;


                    case ZDATA:
                        // Data before any file was opened is ignored.
                        if (stream is null) break;
                        if (header.Value.Position != position) // out of order: ask again from where it is
                        { await SendHexAsync(Header.At(ZRPOS, position), cancellationToken).ConfigureAwait(false); break; }
                        // Subpackets are read one after another until an end marker that expects
                        // no more, or until one fails.
                        for (bool more = true; more; )
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var (ended, length) = await DataAsync(buffer, crc32, cancellationToken).ConfigureAwait(false);
                            // A failed subpacket is not written; the sender is asked to resend
                            // from the last byte that was written.
                            if (ended == 0) { await SendHexAsync(Header.At(ZRPOS, position), cancellationToken).ConfigureAwait(false); break; }
                            await stream.WriteAsync(buffer.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
                            position += length;
                            silent = 0;
                            if (ended is EndQ or EndW)
                                await SendHexAsync(Header.At(ZACK, position), cancellationToken).ConfigureAwait(false);
                            // After EndE or EndW the frame is over and the next header is awaited.
                            more = ended is EndG or EndQ;
                            Report(null);
                        }
                        break;


                    case ZEOF:
                        // A ZEOF whose position differs from the bytes written is ignored and the
                        // file stays open.
                        if (stream is not null && header.Value.Position == position)
                        {
                            // The stream is closed first because the file is renamed and its time
                            // set next.
                            await stream.DisposeAsync().ConfigureAwait(false);
                            stream = null;
                            // Finished writing under its `.part` name: it now takes its own name, or a free one beside it.
                            if (part)
                            {
                                // A free name beside it, for example "report (2).txt", so an
                                // existing file is never overwritten.
                                var named = Unused(folder, name);
                                File.Move(path!, named);
                                path = named;
                            }
                            if (modified is { } time)
                                File.SetLastWriteTimeUtc(path!, time);
                            Report(ZmodemOutcome.Done);
                            received.Add(path!);
                            // Cleared so that progress reported for the next file carries no path
                            // until it is opened.
                            path = null;
                            // A fresh ZRINIT invites the next file or the sender's ZFIN.
                            await SendHexAsync(ready, cancellationToken).ConfigureAwait(false);
                        }
                        break;


                    // The sender answers ZFIN with "OO"; whatever else follows goes back to the terminal.
                    case ZFIN:
                        // The ZFIN is echoed. Then at most two 'O' bytes are consumed, and any
                        // other byte is pushed back so Leftover returns it. For example, "OX"
                        // consumes 'O' and returns 'X'.
                        await SendHexAsync(new Header(ZFIN, 0, 0, 0, 0), cancellationToken).ConfigureAwait(false);
                        var first = await ByteAsync(1500, cancellationToken).ConfigureAwait(false);
                        if (first == 'O')
                        {
                            var second = await ByteAsync(500, cancellationToken).ConfigureAwait(false);
                            if (second >= 0 && second != 'O') Unread();
                        }
                        else if (first >= 0) Unread();
                        return received;


                    case ZABORT:
                    case ZCAN:
                        throw new ZmodemException("The server ended the transfer.", cancelledByOtherSide: true);


                    case ZFREECNT:
                        // Free space is reported as the largest size a ZMODEM position can
                        // describe.
                        await SendHexAsync(Header.At(ZACK, LargestFile), cancellationToken).ConfigureAwait(false);
                        break;


                    // Commands are not run; the sender is told they completed.
                    case ZCOMMAND:
                        // The command text is read and discarded; only the framing is consumed.
                        await DataAsync(buffer, crc32, cancellationToken).ConfigureAwait(false);
                        await SendHexAsync(Header.At(ZCOMPL, 1), cancellationToken).ConfigureAwait(false);
                        break;
                }
                // Any header, including an unrecognized type, counts as a sign of life and resets
                // the timeout count.
                silent = 0;
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            // A file still open means the transfer broke mid-file; the stream is closed before the
            // file is kept or deleted.
            if (stream is not null)
            {
                await stream.DisposeAsync().ConfigureAwait(false);
                Report(ZmodemOutcome.Failed);
                // A .part is kept when it has bytes and a known modification time, and the failure
                // was not a local cancellation, or was one caused by the line dropping.
                bool kept = part && position > 0 && modified is not null && (exception is not OperationCanceledException || LineLost);
                try
                {
                    // Stamping the sender's time is what lets a later ZFILE for the same file
                    // resume this partial. A partial without that is deleted, and a resumed
                    // finished file is left as it is.
                    if (kept) { File.SetLastWriteTimeUtc(path!, modified!.Value); HalfKept = path; }
                    else if (part) File.Delete(path!);
                }
                catch (Exception unusable) when (unusable is IOException or UnauthorizedAccessException) { }
            }
            // The other side is told to stop unless it ended the transfer itself;
            // CancellationToken.None lets the abort go out even after cancellation.
            if (exception is not ZmodemException { CancelledByOtherSide: true })
                await AbortAsync(CancellationToken.None).ConfigureAwait(false);
            throw exception is UnauthorizedAccessException ? new ZmodemException(exception.Message, cancelledByOtherSide: false) : exception;
        }
    }

    /// <summary>
    /// Parses octal digits into value; an empty string or any non-octal character fails.
    /// </summary>
    static bool TryOctal(string text, out long value)
    {
        value = 0;
        foreach (var c in text)
        {
            // Above this limit, multiplying by 8 could overflow a long: 0x0FFFFFFFFFFFFFFF times 8
            // plus 7 is exactly long.MaxValue.
            if (c is < '0' or > '7' || value > 0x0FFFFFFFFFFFFFFF) return false;
            value = value * 8 + (c - '0');
        }
        return text.Length > 0;
    }

    /// <summary>
    /// Reduces a sent name to one leaf: the last path part after treating backslashes as slashes,
    /// with control and invalid characters turned into '_', spaces trimmed and trailing dots
    /// removed, at most 200 characters.
    /// </summary>
    public static string SafeName(string name)
    {
        var leaf = name.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        string result = new string(leaf.Select(c => c is < ' ' || Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        string stem = Path.GetFileNameWithoutExtension(result).ToUpperInvariant();
        // Empty names and device names get a prefix. "a/.." trims to "" and becomes "received";
        // "CON.txt" becomes "received-CON.txt"; "COM1" matches, and "COMX" does not.
        if (result.Length == 0 || result is "." or ".." || stem is "CON" or "PRN" or "AUX" or "NUL" || stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && char.IsAsciiDigit(stem[3]))
            result = "received" + (result.Length > 0 ? "-" + result : "");
        return result.Length <= 200 ? result : result[..200];
    }

    /// <summary>
    /// Numbering starts at 2 and skips names held by files and by folders alike.
    /// </summary>
    static string Unused(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        for (int n = 2; File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
        return path;
    }

    // ----------------------------------------------------------- CRCs

    static readonly ushort[] Table16 = MakeTable16();
    static readonly uint[] Table32 = MakeTable32();

    /// <summary>
    /// MSB-first table for polynomial 0x1021, used with initial value 0 and no final xor, as in the
    /// ZMODEM CRC-16.
    /// </summary>
    static ushort[] MakeTable16()
    {
        const ushort Polynomial = 0x1021;
        var t = new ushort[256];
        for (int b = 0; b < 256; b++)
        {
            ushort c = (ushort)(b << 8);
            for (int i = 0; i < 8; i++) c = (ushort)((c & 0x8000) != 0 ? (c << 1) ^ Polynomial : c << 1);
            t[b] = c;
        }
        return t;
    }

    /// <summary>
    /// Reflected table for the standard CRC-32 polynomial.
    /// </summary>
    static uint[] MakeTable32()
    {
        const uint Polynomial = 0xEDB88320;
        var t = new uint[256];
        for (uint b = 0; b < 256; b++)
        {
            uint c = b;
            for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? (c >> 1) ^ Polynomial : c >> 1;
            t[b] = c;
        }
        return t;
    }

    /// <summary>The CRC-16 of <paramref name="data"/>, taken over <paramref name="last"/> too when it is given.</summary>
    public static int Crc16(ReadOnlySpan<byte> data, byte? last = null)
    {
        ushort crc = 0;
        foreach (byte b in data) crc = (ushort)(Table16[(crc >> 8) ^ b] ^ (crc << 8));
        // The optional last byte lets the subpacket end marker be folded in without copying the
        // data.
        return last is not byte end ? crc : (ushort)(Table16[(crc >> 8) ^ end] ^ (crc << 8));
    }

    /// <summary>
    /// Raw table update with no initial value or final complement, so the ZCRC reply can run it
    /// over a file chunk by chunk.
    /// </summary>
    static uint Crc32Update(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (byte b in data) crc = Table32[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    public static uint Crc32(ReadOnlySpan<byte> data, byte? last = null)
    {
        // Standard CRC-32: the register starts at all ones and the result is complemented.
        uint crc = Crc32Update(0xFFFFFFFF, data);
        return ~(last is not byte b ? crc : Table32[(crc ^ b) & 0xFF] ^ (crc >> 8));
    }

    // ----------------------------------------------------------- helpers

    /// <summary>Waits up to <paramref name="milliseconds"/> for bytes to arrive; -1 when none did.</summary>
    async ValueTask<int> WaitForByteAsync(int milliseconds, CancellationToken stop)
    {
        // A linked source ends the wait either on the caller's cancellation or when the time runs
        // out.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop);
        limit.CancelAfter(milliseconds);
        try
        {
            // False only when the channel's writer has been completed.
            if (!await _incoming.Reader.WaitToReadAsync(limit.Token).ConfigureAwait(false))
                throw new ZmodemException("The connection ended in the middle of the transfer.", cancelledByOtherSide: false);
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            // Only the timeout becomes -1; a cancellation by the caller propagates.
            return -1;
        }
        // With a single reader, the chunk WaitToReadAsync signalled is still there to take.
        _incoming.Reader.TryRead(out var chunk);
        _current = chunk!;
        _at = 1;
        return chunk![0];
    }

    /// <summary>
    /// Accepts either case; HexHeader itself writes lowercase.
    /// </summary>
    internal static int HexDigit(int c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1,
    };

    internal readonly record struct Header(int Type, byte P0, byte P1, byte P2, byte P3)
    {
        /// <summary>
        /// Little-endian and unsigned, so the range is 0 to 4294967295; P0 = 0 and P1 = 4 give
        /// 1024.
        /// </summary>
        public long Position => (uint)(P0 | P1 << 8 | P2 << 16 | P3 << 24);

        /// <summary>
        /// The capability or conversion flags travel in the last parameter byte.
        /// </summary>
        public byte Flags => P3;

        /// <summary>
        /// Keeps the low 32 bits of position, lowest byte in P0; Position reads them back
        /// unchanged.
        /// </summary>
        public static Header At(int type, long position) =>
            new(type, (byte)position, (byte)(position >> 8), (byte)(position >> 16), (byte)(position >> 24));
    }
}
