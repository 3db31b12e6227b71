namespace Remote.Sftp;

using System.Buffers.Binary;
using Remote.Ssh;

/// <summary>SSH File Transfer Protocol (version 3) over an SSH channel.</summary>
public sealed class SftpClient : IAsyncDisposable
{
  private const byte Init = 1, VersionReply = 2, Open = 3, Close = 4, Read = 5, Write = 6, LStat = 7, SetStat = 9,
    OpenDir = 11, ReadDir = 12, Remove = 13, MakeDir = 14, RemoveDir = 15, RealPath = 16, Stat = 17,
    Rename = 18, ReadLink = 19, SymbolicLink = 20, StatusReply = 101, HandleReply = 102, DataReply = 103,
    NameReply = 104, AttributesReply = 105, Extended = 200, ExtendedReply = 201;

  public const int BlockSize = 32 * 1024;  // the interval between positions in a file, for a pipelined transfer

  private const int Pipeline = 32;  // block-sized requests kept outstanding at once

  // A longer packet can only be a malformation of the server, not something to allocate for.
  private const int MaximumPacket = 512 * 1024;

  private readonly SshChannel _channel;
  private readonly Task _reader;
  private readonly Dictionary<uint, TaskCompletionSource<byte[]>> _pending = [];
  private readonly Lock _gate = new();

  private uint _nextId;
  private Exception? _failure;

  private SftpClient(SshChannel channel, int version, IReadOnlyDictionary<string, string> extensions, byte[] leftover)
  {
    _channel = channel;
    Version = version;
    Extensions = extensions;
    _reader = Task.Run(() => ReadLoopAsync(leftover));
  }

  /// <summary>The version the server answered with.</summary>
  public int Version { get; }

  /// <summary>
  /// In a SYMLINK packet, whether the first name is what the link points to (OpenSSH; the protocol itself
  /// puts the link first). Whether the server's version names OpenSSH decides it, for want of any
  /// better clue.
  /// </summary>
  public bool LinkTargetFirst { get; set; }

  /// <summary>The extensions the server announced (name and its version).</summary>
  public IReadOnlyDictionary<string, string> Extensions { get; }

  /// <summary>
  /// Starts SFTP on a connection the user has logged in to. Fails with <see cref="SftpUnavailableException"/>
  /// when the server offers no SFTP.
  /// </summary>
  public static async Task<SftpClient> OpenAsync(SshConnection connection, CancellationToken cancellationToken)
  {
    SshChannel channel;

    try
    {
      channel = await connection.OpenSessionAsync(cancellationToken).ConfigureAwait(false);
    }
    catch (SshChannelOpenException exception)
    {
      throw new SftpUnavailableException("The server allows no further channel on this connection: " + exception.Message);
    }

    try
    {
      bool started = await channel.RequestSubsystemAsync("sftp", cancellationToken).ConfigureAwait(false);
      if (!started) throw new SftpUnavailableException("The server has no SFTP (its sftp subsystem is not set up, or not allowed for this account).");
    }
    catch
    {
      // The channel is closed when the subsystem is refused or the request fails, so it is not
      // left open.
      await channel.CloseAsync().ConfigureAwait(false);
      throw;
    }

    var sftp = await StartAsync(channel, [], cancellationToken).ConfigureAwait(false);
    sftp.LinkTargetFirst = connection.ServerVersion.Contains("OpenSSH", StringComparison.OrdinalIgnoreCase);
    return sftp;
  }

  /// <summary>Starts SFTP on a channel whose subsystem is already running (<paramref name="received"/> is the server's reply to it).</summary>
  public static async Task<SftpClient> StartAsync(SshChannel channel, byte[] received, CancellationToken cancellationToken)
  {
    try
    {
      try
      {
        // The INIT packet carries no request id: its length is 5, one type byte and the version 3.
        await channel.WriteAsync(new SshWriter(256).UInt32(5).Byte(Init).UInt32(3).Memory, cancellationToken).ConfigureAwait(false);
      }
      catch (SshException exception) when (exception is not SshDisconnectedException && channel.IsClosed)
      {
        // A server that closes the channel at once has no working SFTP: say so in words.
        throw new SftpUnavailableException("The server closed SFTP as soon as it was opened.");
      }

      var buffer = new PacketBuffer(received);
      byte[]? reply = (await buffer.ReadPacketAsync(channel, cancellationToken).ConfigureAwait(false))
        ?? throw new SftpUnavailableException("The server closed SFTP as soon as it was opened.");

      // A startup file that writes a word of text makes everything the server says before SFTP arrives ahead
      // of this reply, so it is not SFTP at all: say so, rather than by the bytes they start with.
      if (reply[0] != VersionReply)
      {
        throw new SftpUnavailableException(
          "The server did not answer as SFTP does. Something on it writes text at sign-in (a message in a start-up file), which breaks SFTP.");
      }

      var (version, extensions) = ReadVersion(reply);
      // Bytes that arrived after the version reply belong to later packets and are handed to the
      // read loop, so none are lost.
      return new SftpClient(channel, version, extensions, buffer.Leftover());
    }
    catch (SshProtocolException exception)
    {
      // A malformed answer is reported as a missing SFTP, after the channel is closed.
      await channel.CloseAsync().ConfigureAwait(false);
      throw new SftpUnavailableException("The server did not answer as SFTP does: " + exception.Message);
    }
    catch
    {
      await channel.CloseAsync().ConfigureAwait(false);
      throw;
    }
  }

  private static (int Version, Dictionary<string, string> Extensions) ReadVersion(byte[] packet)
  {
    // The version reply has no request id, so only the type byte is skipped. Extension pairs
    // follow until the end; a repeated name keeps its last value.
    var reader = new SshReader(packet.AsSpan(1));
    int version = (int)reader.ReadUInt32();
    var extensions = new Dictionary<string, string>(StringComparer.Ordinal);

    while (!reader.AtEnd)
    {
      extensions[reader.ReadString()] = reader.ReadString();
    }

    return (version, extensions);
  }

  // -- operations -----------------------------------------------------------------------------------

  public async Task<string> RealPathAsync(string path, CancellationToken cancellationToken = default)
  {
    var reply = await RequestAsync(RealPath, w => w.String(path), path, cancellationToken).ConfigureAwait(false);
    // An empty list of names gives back the path as it was asked for.
    return ReadNames(Expect(reply, NameReply, path)).FirstOrDefault()?.Name ?? path;
  }

  public async Task<SftpAttributes> StatAsync(string path, CancellationToken cancellationToken = default)
  {
    var reply = await RequestAsync(Stat, w => w.String(path), path, cancellationToken).ConfigureAwait(false);
    return ReadAttributes(Expect(reply, AttributesReply, path));
  }

  public async Task<SftpAttributes> LStatAsync(string path, CancellationToken cancellationToken = default)
  {
    var reply = await RequestAsync(LStat, w => w.String(path), path, cancellationToken).ConfigureAwait(false);
    return ReadAttributes(Expect(reply, AttributesReply, path));
  }

  public async Task SetStatAsync(string path, SftpAttributes attributes, CancellationToken cancellationToken = default)
  {
    var reply = await RequestAsync(SetStat, w => { w.String(path); attributes.Write(w); }, path, cancellationToken).ConfigureAwait(false);
    ExpectOk(reply, path);
  }

  /// <summary>The target of a link (without following further links).</summary>
  public async Task<string> ReadLinkAsync(string path, CancellationToken cancellationToken = default)
  {
    var reply = await RequestAsync(ReadLink, w => w.String(path), path, cancellationToken).ConfigureAwait(false);
    // An empty list of names gives an empty string.
    return ReadNames(Expect(reply, NameReply, path)).FirstOrDefault()?.Name ?? "";
  }

  /// <summary>Creates a link at path pointing to target. Some servers put the two the other way round.</summary>
  public async Task SymbolicLinkAsync(string path, string target, CancellationToken cancellationToken = default)
  {
    var reply = await RequestAsync(SymbolicLink,
      w => { w.String(LinkTargetFirst ? target : path); w.String(LinkTargetFirst ? path : target); },
      path, cancellationToken).ConfigureAwait(false);
    ExpectOk(reply, path);
  }

  public async Task<IReadOnlyList<SftpEntry>> ListDirectoryAsync(string path, CancellationToken cancellationToken = default)
  {
    var reply = await RequestAsync(OpenDir, w => w.String(path), path, cancellationToken).ConfigureAwait(false);
    byte[] handle = ReadHandle(Expect(reply, HandleReply, path));
    var entries = new List<SftpEntry>();

    try
    {
      while (true)
      {
        byte[] names = await RequestAsync(ReadDir, w => w.Binary(handle), path, cancellationToken).ConfigureAwait(false);

        // The end of a listing comes as an EndOfFile status. Any other status goes through Expect
        // and throws.
        if (names[0] == StatusReply && ReadStatus(names).Status == SftpStatus.EndOfFile)
        {
          break;
        }

        entries.AddRange(ReadNames(Expect(names, NameReply, path)).Where(e => e.Name is not "." and not ".."));
      }
    }
    finally
    {
      // The handle is closed whether the listing finished or failed.
      await CloseHandleAsync(handle).ConfigureAwait(false);
    }

    return entries;
  }

  public async Task RemoveFileAsync(string path, CancellationToken cancellationToken = default)
  {
    var reply = await RequestAsync(Remove, w => w.String(path), path, cancellationToken).ConfigureAwait(false);
    ExpectOk(reply, path);
  }

  public async Task MakeDirectoryAsync(string path, CancellationToken cancellationToken = default)
  {
    var reply = await RequestAsync(MakeDir, w => { w.String(path); new SftpAttributes().Write(w); }, path, cancellationToken).ConfigureAwait(false);
    ExpectOk(reply, path);
  }

  public async Task RemoveDirectoryAsync(string path, CancellationToken cancellationToken = default)
  {
    var reply = await RequestAsync(RemoveDir, w => w.String(path), path, cancellationToken).ConfigureAwait(false);
    ExpectOk(reply, path);
  }

  public async Task RenameAsync(string from, string to, bool replace = false, CancellationToken cancellationToken = default)
  {
    byte[] reply;

    // Without the extension, the plain rename request is used even when replace is asked for.
    if (replace && Extensions.ContainsKey("posix-rename@openssh.com"))
    {
      reply = await RequestAsync(Extended, w => w.String("posix-rename@openssh.com").String(from).String(to), from, cancellationToken).ConfigureAwait(false);
    }
    else
    {
      reply = await RequestAsync(Rename, w => w.String(from).String(to), from, cancellationToken).ConfigureAwait(false);
    }

    ExpectOk(reply, from);
  }

  /// <summary>How much room the filesystem holding <paramref name="path"/> has; null where the server cannot say.</summary>
  public async Task<SftpSpace?> SpaceAsync(string path, CancellationToken cancellationToken = default)
  {
    if (!Extensions.ContainsKey("statvfs@openssh.com"))
    {
      return null;
    }

    var reply = await RequestAsync(Extended,
      w => w.String("statvfs@openssh.com").String(path), path, cancellationToken).ConfigureAwait(false);

    // Any answer that is not an extended reply, an error status included, gives null.
    return reply[0] == ExtendedReply ? ReadSpace(reply) : null;
  }

  private static SftpSpace ReadSpace(byte[] reply)
  {
    // The replies after this point carry a type byte and a request id, so five bytes are skipped.
    var reader = new SshReader(reply.AsSpan(5));
    reader.ReadUInt64();  // block size
    ulong fragmentSize = reader.ReadUInt64();
    ulong blocks = reader.ReadUInt64();
    reader.ReadUInt64();  // free blocks
    ulong available = reader.ReadUInt64();
    // The counts are in units of the fragment size: 1000 available fragments of 4096 bytes make
    // 4096000 bytes.
    return new SftpSpace((long)(available * fragmentSize), (long)(blocks * fragmentSize));
  }

  // -- transfers ------------------------------------------------------------------------------------

  /// <summary>Writes the file to the stream from <paramref name="offset"/> on, overlapping the reads on the protocol too.</summary>
  public async Task DownloadAsync(string path, Stream destination, long offset,
    IProgress<long>? progress, CancellationToken cancellationToken)
  {
    byte[] handle = await OpenFileAsync(path, (uint)OpenFlags.Read, cancellationToken).ConfigureAwait(false);
    var requests = new Queue<(long At, int Length, Task<byte[]> Reply)>();

    try
    {
      long next = offset;
      bool ended = false;

      while (!ended || requests.Count > 0)
      {
        // Keep a fixed window of requests in the air: the server needs no user to send them one at a time.
        while (!ended && requests.Count < Pipeline)
        {
          requests.Enqueue((next, BlockSize, ReadRequest(handle, next, BlockSize, path, cancellationToken)));
          next += BlockSize;
        }

        var (at, length, pending) = requests.Dequeue();
        // Replies are taken in the order of their offsets, so the destination is always written
        // sequentially even with many requests in flight.
        var reply = await pending.ConfigureAwait(false);

        while (true)
        {
          // A status reply on a later request past the end is EndOfFile again and just ends this
          // block. Any other status throws.
          if (reply[0] == StatusReply)
          {
            var (status, message) = ReadStatus(reply);
            if (status != SftpStatus.EndOfFile) throw Failure(status, message, path);

            ended = true;
            break;
          }

          byte[] data = ReadData(Expect(reply, DataReply, path));
          await destination.WriteAsync(data, cancellationToken).ConfigureAwait(false);
          progress?.Report(data.LongLength);

          // A reply may be shorter than asked for without the file having ended: the rest of the block is
          // asked for again, unless the end has been seen already.
          if (data.Length >= length || ended)
          {
            break;
          }

          at += data.Length;
          length -= data.Length;
          // Asked for 32768 at 0 and got 16384, the next request is for 16384 at 16384.
          reply = await ReadRequest(handle, at, length, path, cancellationToken).ConfigureAwait(false);
        }
      }
    }
    finally
    {
      Abandon(requests.Select(r => r.Reply));
      await CloseHandleAsync(handle).ConfigureAwait(false);
    }
  }

  // A pipelined operation can be cut short by a failure, while replies are still in the air: each one has to be
  // read, or a failure of its own would go unobserved without any exception reaching anyone.
  private static void Abandon(IEnumerable<Task<byte[]>> replies)
  {
    foreach (var reply in replies)
    {
      // Only faulted replies are observed here; the ones that succeeded are ignored.
      reply.ContinueWith(static t => t.Exception!, TaskContinuationOptions.OnlyOnFaulted);
    }
  }

  /// <summary>Reads from the stream into the file from <paramref name="offset"/> on (truncating it when starting at the beginning), keeping a fixed window of requests in the air.</summary>
  public async Task UploadAsync(Stream source, string path, long offset,
    IProgress<long>? progress, CancellationToken cancellationToken)
  {
    // A resumed upload keeps what is there. Starting at zero truncates an existing file.
    uint flags = (uint)(offset > 0 ? OpenFlags.Write | OpenFlags.Create : OpenFlags.Write | OpenFlags.Create | OpenFlags.Truncate);
    byte[] handle = await OpenFileAsync(path, flags, cancellationToken).ConfigureAwait(false);
    var acknowledgements = new Queue<(Task<byte[]> Reply, int Length)>();

    try
    {
      long at = offset;

      while (true)
      {
        var block = new byte[BlockSize];
        // The block is filled completely unless the stream ends, so only the last write can be
        // short.
        int count = await source.ReadAtLeastAsync(block, BlockSize, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);

        if (count == 0)
        {
          break;
        }

        long position = at;
        int length = count;

        // The bytes are counted once the server confirms them; a failure among the replies still in the air
        // is left to the cleanup below.
        acknowledgements.Enqueue((RequestAsync(Write,
          w => w.Binary(handle).UInt64((ulong)position).Binary(block.AsSpan(0, length)), path, cancellationToken), length));

        at += length;

        // Once the window is full, the oldest write must be confirmed before another block is
        // read.
        if (acknowledgements.Count >= Pipeline)
        {
          await Acknowledge().ConfigureAwait(false);
        }
      }

      while (acknowledgements.Count > 0)
      {
        await Acknowledge().ConfigureAwait(false);
      }
    }
    finally
    {
      Abandon(acknowledgements.Select(a => a.Reply));
      await CloseHandleAsync(handle).ConfigureAwait(false);
    }

    async Task Acknowledge()
    {
      var (reply, length) = acknowledgements.Dequeue();
      // Progress counts only confirmed bytes, and in the order they were written.
      ExpectOk(await reply.ConfigureAwait(false), path);
      progress?.Report(length);
    }
  }

  private async Task<byte[]> OpenFileAsync(string path, uint flags, CancellationToken cancellationToken)
  {
    var reply = await RequestAsync(Open, w => { w.String(path).UInt32(flags); new SftpAttributes().Write(w); },
      path, cancellationToken).ConfigureAwait(false);

    return ReadHandle(Expect(reply, HandleReply, path));
  }

  private Task<byte[]> ReadRequest(byte[] handle, long offset, int length, string path, CancellationToken cancellationToken)
    => RequestAsync(Read, w => w.Binary(handle).UInt64((ulong)offset).UInt32((uint)length), path, cancellationToken);

  // A reply that never arrives must not hold the caller up: closing gives up after ten seconds.
  private async Task CloseHandleAsync(byte[] handle)
  {
    try
    {
      // This uses its own token, not the caller's, so a transfer that was cancelled still closes
      // its handle.
      using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
      // With an empty path, a failure message carries no path suffix.
      await RequestAsync(Close, w => w.Binary(handle), "", timeout.Token).ConfigureAwait(false);
    }
    catch (Exception exception) when (exception is SshException or OperationCanceledException)
    {
      // The handle is forgotten either way; a connection that has dropped has nothing left to close.
    }
  }

  /// <summary>Sends a request and waits for the reply carrying its id.</summary>
  private async Task<byte[]> RequestAsync(byte type, Action<SshWriter> arguments, string path, CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();
    // Continuations run asynchronously so that completing a reply never runs the caller's code on
    // the read loop, which would stall every other reply behind it.
    var reply = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
    uint id;

    lock (_gate)
    {
      // After the read loop has ended nothing can answer, so new requests fail immediately.
      if (_failure != null)
      {
        throw new SshDisconnectedException(_failure.Message, inner: _failure);
      }

      id = _nextId++;
      _pending.Add(id, reply);
    }

    var packet = new SshWriter(64).UInt32(0).Byte(type).UInt32(id);
    arguments(packet);

    byte[] bytes = packet.ToArray();
    // The length field was written as a zero placeholder and is filled in now, once the size is
    // known: the whole packet less those four bytes. A request of 13 bytes after the length field
    // gets 13 here.
    BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)(bytes.Length - 4));

    try
    {
      // The caller's token bounds only the wait below; the packet itself is always written in
      // full. A cancelled wait just forgets its id, and the reply, when it comes, finds no waiter
      // and is dropped.
      await _channel.WriteAsync(bytes, CancellationToken.None).ConfigureAwait(false);
      return await reply.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }
    catch
    {
      // A request that failed or was cancelled gives up its id here, so a late reply for it is
      // dropped.
      lock (_gate)
      {
        _pending.Remove(id);
      }

      throw;
    }
  }

  private async Task ReadLoopAsync(byte[] leftover)
  {
    Exception ending;

    try
    {
      var buffer = new PacketBuffer(leftover);

      while (true)
      {
        // The loop ends only when the channel ends or fails, never through cancellation.
        byte[]? packet = await buffer.ReadPacketAsync(_channel, CancellationToken.None).ConfigureAwait(false);

        if (packet == null)
        {
          break;
        }

        // Five bytes are the least that holds a type and a request id.
        if (packet.Length < 5)
        {
          throw new SshProtocolException("The server sent an SFTP packet that is too short.");
        }

        TaskCompletionSource<byte[]>? waiter;

        lock (_gate)
        {
          // Packets come without their length, so the type byte is at 0 and the request id at 1. A
          // reply with an unknown or forgotten id is dropped.
          _pending.Remove(BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(1)), out waiter);
        }

        waiter?.TrySetResult(packet);
      }

      ending = new SshDisconnectedException("The server closed SFTP.");
    }
    catch (Exception exception)
    {
      ending = exception;
    }

    // Whatever is still waiting must not wait for what will never arrive.
    TaskCompletionSource<byte[]>[] waiting;

    // Setting the failure under the same lock that registers requests means no request can
    // register after this sweep and then wait forever: a later one throws at once instead.
    lock (_gate)
    {
      _failure = ending;
      waiting = [.. _pending.Values];
      _pending.Clear();
    }

    foreach (var waiter in waiting)
    {
      waiter.TrySetException(new SshDisconnectedException(ending.Message, inner: ending));
    }
  }

  private static byte[] Expect(byte[] reply, byte type, string path)
  {
    if (reply[0] == type)
    {
      return reply;
    }

    if (reply[0] == StatusReply)
    {
      var (status, message) = ReadStatus(reply);
      throw Failure(status, message, path);
    }

    throw new SshProtocolException($"The server answered an SFTP request with message {reply[0]}, which is not an answer to it.");
  }

  private static void ExpectOk(byte[] reply, string path)
  {
    if (reply[0] != StatusReply)
    {
      throw new SshProtocolException($"The server answered an SFTP request with message {reply[0]}, which is not an answer to it.");
    }

    var (status, message) = ReadStatus(reply);
    if (status != SftpStatus.Ok) throw Failure(status, message, path);
  }

  private static (SftpStatus Status, string Message) ReadStatus(byte[] reply)
  {
    var reader = new SshReader(reply.AsSpan(5));
    SftpStatus status = (SftpStatus)reader.ReadUInt32();
    string message = reader.Remaining > 0 ? SshTransport.Printable(reader.ReadString()) : "";
    return (status, message);
  }

  private static SftpException Failure(SftpStatus status, string message, string path)
  {
    // Some servers send nothing, or a bare word; the common codes get a plain explanation instead.
    string detail = status switch
    {
      SftpStatus.NoSuchFile => "No such file or folder",
      SftpStatus.PermissionDenied => "Permission denied",
      SftpStatus.Unsupported => "The server does not support this",
      SftpStatus.Failure when message.Length == 0 || message.Equals("Failure", StringComparison.OrdinalIgnoreCase)
        => "The server refused (it does not say why: the name may exist already, or a folder may not be empty)",
      _ => message.Length > 0 ? message : status.ToString(),
    };

    // The path is added only when there is one.
    return new SftpException(status, path.Length > 0 ? detail + ": " + path : detail);
  }

  private static byte[] ReadHandle(byte[] reply) => new SshReader(reply.AsSpan(5)).ReadBinary().ToArray();

  private static byte[] ReadData(byte[] reply) => new SshReader(reply.AsSpan(5)).ReadBinary().ToArray();

  private static SftpAttributes ReadAttributes(byte[] reply)
  {
    var reader = new SshReader(reply.AsSpan(5));
    return SftpAttributes.Read(ref reader);
  }

  private static List<SftpEntry> ReadNames(byte[] reply)
  {
    var reader = new SshReader(reply.AsSpan(5));
    uint count = reader.ReadUInt32();
    // The capacity is capped so that a huge count from the server cannot force a large allocation
    // up front.
    var entries = new List<SftpEntry>((int)Math.Min(count, 4096));

    for (int i = 0; i < count; i++)
    {
      string name = reader.ReadString();
      string longName = reader.ReadString();
      entries.Add(new SftpEntry(name, longName, SftpAttributes.Read(ref reader)));
    }

    return entries;
  }

  public async ValueTask DisposeAsync()
  {
    // Closing the channel first ends the read loop, which fails any request still waiting.
    // Awaiting the loop then returns once that is done.
    await _channel.CloseAsync().ConfigureAwait(false);
    await _reader.ConfigureAwait(false);
  }

  /// <summary>Cuts the channel's bytes into SFTP packets, handing the rest of the channel over as bytes.</summary>
  private sealed class PacketBuffer
  {
    private byte[] _buffer;
    private int _start, _end;

    public PacketBuffer(byte[]? initial = null)
    {
      // A non-empty initial array is used as the buffer itself, already full; FillAsync moves to a
      // larger buffer when more is needed.
      _buffer = initial is { Length: > 0 } ? initial : new byte[64 * 1024];
      _end = initial?.Length ?? 0;
    }

    /// <summary>The next packet (without its length), or null when the channel ends first.</summary>
    public async ValueTask<byte[]?> ReadPacketAsync(SshChannel channel, CancellationToken cancellationToken)
    {
      if (!await FillAsync(channel, 4, cancellationToken).ConfigureAwait(false)) return null;

      uint length = BinaryPrimitives.ReadUInt32BigEndian(_buffer.AsSpan(_start));

      // Every packet holds at least its type byte; a zero length or one above the maximum is
      // rejected rather than read.
      if (length == 0 || length > MaximumPacket)
      {
        throw new SshProtocolException("The server sent an SFTP packet of an impossible length.");
      }

      _start += 4;

      // If the channel ends in the middle of a packet, the partial packet is reported as the end.
      if (!await FillAsync(channel, (int)length, cancellationToken).ConfigureAwait(false)) return null;

      var packet = _buffer.AsSpan(_start, (int)length).ToArray();
      _start += (int)length;
      return packet;
    }

    /// <summary>What the channel has sent beyond the packets: handed on by the caller.</summary>
    public byte[] Leftover() => _buffer.AsSpan(_start, _end - _start).ToArray();

    private async ValueTask<bool> FillAsync(SshChannel channel, int needed, CancellationToken cancellationToken)
    {
      if (_end - _start >= needed) return true;

      // Move to a fresh buffer when the room after the start is too small, or when more than half
      // is already consumed. The new size is at least 64 KiB or twice the need: needing 100000
      // bytes gives 200000.
      if (_buffer.Length - _start < needed || _start > _buffer.Length / 2)
      {
        var larger = new byte[Math.Max(64 * 1024, needed * 2)];
        _buffer.AsSpan(_start, _end - _start).CopyTo(larger);
        _end -= _start;
        _start = 0;
        _buffer = larger;
      }

      while (_end - _start < needed)
      {
        // A read may bring in more than one packet; the surplus stays in the buffer for the next
        // call.
        int read = await channel.ReadAsync(_buffer.AsMemory(_end), cancellationToken).ConfigureAwait(false);
        if (read == 0) return false;
        _end += read;
      }

      return true;
    }
  }
}
