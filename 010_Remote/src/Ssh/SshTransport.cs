/*
 * Runs the SSH transport over one stream: the identification lines, every key exchange, and the
 * sealing and opening of each packet with the agreed codec, compression and sequence number.
 * ConnectAsync must finish first. After that, ReceiveAsync hands service packets to the caller and
 * runs in place any exchange the peer starts, while SendAsync writes packets and may start an
 * exchange once the byte or time limit passes. An exchange started on this side only sends our
 * KEXINIT; it is completed inside ReceiveAsync when the peer's KEXINIT arrives, and until then
 * _exchange holds SendAsync back. Every packet written goes through WriteAsync under _writeLock,
 * so sequence numbers match the order of bytes on the wire.
 */
using System.Security.Cryptography;
using System.Text;

namespace Remote.Ssh;

/// <summary>
/// Carries packets across a stream: identification, key exchange,
/// encryption, and packet numbers.
/// </summary>
/// <remarks>
/// When packets travel in both directions at once, key exchange from one
/// side overtakes data on the other. Anything sent while one runs waits
/// for it; nothing received from the exchange itself reaches the message
/// loop.
/// </remarks>
internal sealed class SshTransport
    : IAsyncDisposable
{
    /// <summary>
    /// Outgoing bytes are written to the raw stream directly, while every read goes through _input,
    /// whose BytesRead count feeds both the rekey limit and the silent-close check in ConnectAsync.
    /// </summary>
    private readonly Stream _stream;
    private readonly PacketStream _input;
    private readonly bool _isServer;
    private readonly SshAlgorithms _algorithms;
    private PayloadCompressor? _compressor;
    private PayloadDecompressor? _decompressor;
    /// <summary>
    /// Both directions start with the plain codec and are replaced only when a NEWKEYS is sent or
    /// received, so each exchange's packets travel under the keys of the exchange before it.
    /// </summary>
    private PacketCodec _encoder = new PlainCodec();
    private PacketCodec _decoder = new PlainCodec();

    public SshTransport(Stream stream, SshAlgorithms algorithms,
        string softwareVersion, bool isServer = false)
    {
        _stream = stream;
        _input = new PacketStream(stream);
        _algorithms = algorithms;
        _isServer = isServer;
        LocalVersion = "SSH-2.0-" + softwareVersion;
    }

    /// <summary>
    /// Kept without the trailing CRLF, which is added only when the greeting is written, because
    /// the bare string is what goes into KexContext as this side's version.
    /// </summary>
    public string LocalVersion { get; }
    public string RemoteVersion { get; private set; } = "";
    public SshNegotiated? Negotiated { get; private set; }
    /// <summary>
    /// Set from the exchange hash of the first exchange only and reused by every later DeriveKey
    /// call; it stays empty until then.
    /// </summary>
    public byte[] SessionId { get; private set; } = [];
    public SshPublicKey? ServerHostKey { get; private set; }

    /// <summary>Algorithms the server said it accepts for signing, when it said so.</summary>
    public IReadOnlyList<string> ServerSignatureAlgorithms { get; private set; } = [];

    /// <summary>
    /// Called with the server's host key during the first key exchange,
    /// once the server's signature over the exchange has been checked.
    /// </summary>
    public Func<SshPublicKey, CancellationToken, ValueTask>? HostKeyVerifier { get; init; }

    /// <summary>
    /// Read only when acting as server: the signature algorithms these keys support are offered in
    /// KEXINIT, and the first key that supports the chosen algorithm signs the exchange.
    /// </summary>
    public IReadOnlyList<ISshSigner> HostKeys { get; init; } = [];

    /// <summary>
    /// Completed exchanges; zero means the next one is the first, which alone carries the strict
    /// and ext-info markers and the host-key verifier call.
    /// </summary>
    public int Exchanges { get; private set; }

    /// <summary>
    /// Sends our identification, reads the other side's and runs the first
    /// key exchange.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        byte[] greeting = Encoding.ASCII.GetBytes(LocalVersion + "\r\n");
        try
        {
            await _stream.WriteAsync(greeting, cancellationToken)
                .ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (IOException e)
        {
            throw new SshDisconnectedException("The connection to the server was lost: " + e.Message, null, e);
        }

        // A snapshot of the bytes read, so a failure can tell a connection closed with no data at
        // all from one that sent something other than an identification line.
        long before = _input.BytesRead;
        try
        {
            RemoteVersion = await ReadVersionAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SshDisconnectedException ex)
        {
            // Nothing arrived before the stream ended: the connection was
            // closed on connect. If something did arrive, it was not an
            // identification.
            if (_input.BytesRead <= before)
                throw new SshDisconnectedException(
                    "The server closed the connection without a word. " +
                    "It may not be an SSH server, or it refuses connections from here.",
                    null, ex);
            throw new SshProtocolException("What answered is not an SSH server.");
        }

        // Our KEXINIT goes out before the peer's is read, so both sides send theirs without
        // waiting for each other.
        await StartExchangeAsync(cancellationToken).ConfigureAwait(false);
        var first = await ReadPacketAsync(cancellationToken).ConfigureAwait(false);
        // Debug and ignore packets before the peer's KEXINIT are skipped here, but each still
        // advances _receiveSequence, which the strict check in ExchangeAsync later looks at.
        while (first.Length > 0 && first[0] is SshMessage.Debug or SshMessage.Ignore)
            first = await ReadPacketAsync(cancellationToken).ConfigureAwait(false);
        if (first.Length == 0 || first[0] != SshMessage.KexInit)
        {
            if (first.Length > 0 && first[0] == SshMessage.Disconnect)
                throw Disconnected(first);
            throw new SshProtocolException("The server did not start with a key exchange.");
        }
        await ExchangeAsync(first, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the other side's identification (RFC 4253 §4.2). A server may
    /// send other lines before it; a client may not.
    /// </summary>
    private async Task<string> ReadVersionAsync(CancellationToken cancellationToken)
    {
        int total = 0;
        // Up to 64 lines are read in search of the identification, and 16 KiB in total; a client
        // reading a server may skip non-SSH lines, while a server gives up after the first such
        // line from a client.
        for (int lines = 0; lines < 64; lines++)
        {
            var line = new StringBuilder();
            while (true)
            {
                byte b = await _input.ReadByteAsync(cancellationToken).ConfigureAwait(false);
                if (b == '\n') break;
                if (++total > 16 * 1024 || line.Length > 512)
                    throw new SshProtocolException(
                        "What answered is not an SSH server.");
                line.Append((char)b);
            }

            string text = line.ToString().TrimEnd('\r');
            // SSH-1.99 is accepted because such a peer also speaks version 2; any other version is
            // refused, and its name is taken from the second dash-separated field.
            if (text.StartsWith("SSH-", StringComparison.Ordinal))
            {
                if (!text.StartsWith("SSH-2.0-", StringComparison.Ordinal)
                    && !text.StartsWith("SSH-1.99-", StringComparison.Ordinal))
                    throw new SshProtocolException(
                        "The server speaks " +
                        text.Split('-').ElementAtOrDefault(1) +
                        " of the protocol; only SSH 2 is supported.");
                return text;
            }
            if (_isServer) break;
        }
        throw new SshProtocolException("What answered is not an SSH server.");
    }

    /// <summary>
    /// Reads the next packet the service should see. Key exchanges the
    /// other side starts in the meantime are run in between.
    /// </summary>
    public async ValueTask<byte[]> ReceiveAsync(CancellationToken cancellationToken)
    {
        // The loop returns only service messages; disconnects are turned into exceptions,
        // extension info is stored, and a peer's KEXINIT runs a whole exchange before the next
        // packet is read.
        while (true)
        {
            byte[] payload = await ReadPacketAsync(cancellationToken).ConfigureAwait(false);
            if (payload.Length == 0)
                throw new SshProtocolException("The server sent an empty packet.");
            switch (payload[0])
            {
                case SshMessage.Disconnect:
                    throw Disconnected(payload);
                case SshMessage.Ignore or SshMessage.Debug or SshMessage.Unimplemented:
                    continue;
                case SshMessage.ExtInfo:
                    ReadExtensions(payload);
                    continue;
                case SshMessage.KexInit:
                    await ExchangeAsync(payload, cancellationToken).ConfigureAwait(false);
                    continue;
                default:
                    return payload;
            }
        }
    }

    /// <summary>
    /// Non-null from the moment our KEXINIT is queued until the new keys are in use in both
    /// directions; it is volatile because SendAsync reads it before taking the lock.
    /// </summary>
    private volatile TaskCompletionSource? _exchange;
    /// <summary>
    /// Every WriteAsync call is made while this is held, which keeps sequence numbering, codec
    /// swaps and compressor changes between whole packets.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>Sends a packet unless a key exchange beats it to the connection.</summary>
    public async ValueTask SendAsync(
        ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
    {
        while (true)
        {
            // Waiting happens outside the lock, so the exchange can take the lock for its own
            // packets meanwhile.
            var exchange = _exchange;
            if (exchange != null)
                await exchange.Task.WaitAsync(cancellationToken).ConfigureAwait(false);

            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A new exchange may have begun while this one waited.
                if (_exchange != null) continue;
                // The continue above still passes through finally, so the lock is released before
                // the loop checks for an exchange again.
                await WriteAsync(payload).ConfigureAwait(false);
            }
            finally { _writeLock.Release(); }
            break;
        }

        // Counts both directions since the last exchange: with 600 MiB sent and 500 MiB read, the
        // total of 1100 MiB passes the 1024 MiB limit and a KEXINIT is sent; if one is already
        // under way StartExchangeAsync returns at once.
        if (_bytesSent + _input.BytesRead - _bytesAtExchange > RekeyAfterBytes
            || DateTime.UtcNow - _exchangedAt > RekeyAfter)
            await StartExchangeAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Starts a key exchange unless one is already under way.</summary>
    public Task RekeyAsync(CancellationToken cancellationToken = default) =>
        StartExchangeAsync(cancellationToken);

    // Marks authentication as done and starts delayed compression. Done
    // under the write lock, so it begins between two packets.
    public async Task AuthenticatedAsync()
    {
        // Taking the lock means no packet is being sealed while the compressor is swapped in.
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            _authenticated = true;
            StartCompression();
        }
        finally { _writeLock.Release(); }
    }

    // 1 GiB (RFC 4253 §9), counted in both directions since the last exchange.
    private const long RekeyAfterBytes = 1L << 30;
    /// <summary>
    /// Counts encoded packet bytes after compression and MAC, not payload bytes.
    /// </summary>
    private long _bytesSent;
    private long _bytesAtExchange;

    // Or when an hour has passed (RFC 4253 §9).
    private static readonly TimeSpan RekeyAfter = TimeSpan.FromHours(1);
    /// <summary>
    /// Starts at construction, so the first hour is counted from the moment the transport is
    /// created.
    /// </summary>
    private DateTime _exchangedAt = DateTime.UtcNow;

    /// <summary>Tells the other side why the connection ends. Failures are ignored.</summary>
    public async Task DisconnectAsync(string reason)
    {
        if (_disposed) return;
        try
        {
            // Two seconds cover both getting the lock and the write, so a connection that is stuck
            // still lets disconnecting finish.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _writeLock.WaitAsync(timeout.Token).ConfigureAwait(false);
            try
            {
                // Disconnect payload: reason code, the description, and an empty language tag.
                await WriteAsync(new SshWriter(256)
                    .Byte(SshMessage.Disconnect)
                    .UInt32(SshDisconnect.ByApplication).String(reason).String("")
                    .Memory).WaitAsync(timeout.Token).ConfigureAwait(false);
            }
            finally { _writeLock.Release(); }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException
            or ObjectDisposedException or SshException or TimeoutException)
        {
            // The connection is likely in whatever state led to the
            // decision to disconnect, and cannot be trusted to send one.
        }
    }

    // -- Wire ------------------------------------------------------------------

    // Packet numbers count packets in each direction and wrap at 2^32
    // (RFC 4253 §6.4).
    private uint _sendSequence;
    /// <summary>
    /// Both counters are uint and wrap on overflow as the protocol expects; only strict exchanges
    /// reset them to zero after NEWKEYS.
    /// </summary>
    private uint _receiveSequence;

    private async ValueTask<byte[]> ReadPacketAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The sequence number is advanced even when decoding fails, so it always counts the
            // packets read.
            var packet = await _decoder.DecodeAsync(
                _input, _receiveSequence++, cancellationToken).ConfigureAwait(false);
            // Decompression runs after decoding, the reverse of Seal, which compresses before
            // encoding.
            return _decompressor == null ? packet : _decompressor.Decompress(packet);
        }
        catch (IOException e)
        {
            throw new SshDisconnectedException("The connection to the server was lost: " + e.Message, null, e);
        }
        catch (ObjectDisposedException e)
        {
            throw new SshDisconnectedException("The connection was closed.", null, e);
        }
    }

    private async Task WriteAsync(ReadOnlyMemory<byte> payload)
    {
        // Sealing takes the send sequence number, which is why callers must hold the lock.
        byte[] packet = Seal(payload.Span);
        try
        {
            await _stream.WriteAsync(packet).ConfigureAwait(false);
        }
        catch (IOException e)
        {
            throw new SshDisconnectedException("The connection to the server was lost: " + e.Message, null, e);
        }
        catch (ObjectDisposedException e)
        {
            throw new SshDisconnectedException("The connection was closed.", null, e);
        }
        _bytesSent += packet.Length;
    }

    private byte[] Seal(ReadOnlySpan<byte> payload) =>
        _encoder.Encode(_sendSequence++,
            _compressor == null ? payload : _compressor.Compress(payload));

    private static SshDisconnectedException Disconnected(byte[] payload)
    {
        // Skips the message number; the description string is optional here, and the language tag
        // after it is not read.
        var r = new SshReader(payload.AsSpan(1));
        uint code = r.ReadUInt32();
        string description = r.Remaining > 0 ? r.ReadString() : "";
        string reason = code switch
        {
            SshDisconnect.ProtocolError => "a protocol error",
            SshDisconnect.KeyExchangeFailed => "the key exchange failed",
            SshDisconnect.MacError => "a packet failed its integrity check",
            SshDisconnect.ServiceNotAvailable => "the service is not available",
            SshDisconnect.ByApplication => "it ended the session",
            SshDisconnect.TooManyConnections => "too many connections",
            SshDisconnect.AuthCancelledByUser => "the sign-in was canceled",
            SshDisconnect.NoMoreAuthMethodsAvailable => "no way of signing in is left",
            _ => "reason " + code,
        };
        return new SshDisconnectedException(
            description.Length > 0
                ? "The server closed the connection: " + Printable(description)
                : "The server closed the connection (" + reason + ").",
            code, null);
    }

    internal static string Printable(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
            sb.Append(char.IsControl(c) && c != '\n' && c != '\t' ? ' ' : c);
        return sb.ToString().Trim();
    }

    // Only server-sig-algs is used; other extensions are skipped (RFC 8308).
    private void ReadExtensions(byte[] payload)
    {
        var r = new SshReader(payload.AsSpan(1));
        uint count = r.ReadUInt32();
        // The count read from the packet is not trusted on its own; reading also stops at the end
        // of the payload.
        for (int i = 0; i < count && !r.AtEnd; i++)
        {
            string name = r.ReadString();
            var value = r.ReadBinary();
            if (name == "server-sig-algs")
            {
                string list = Encoding.ASCII.GetString(value);
                // The value is a comma-separated name list; an empty value leaves no algorithms at
                // all.
                ServerSignatureAlgorithms = list.Length == 0 ? [] : list.Split(',');
            }
        }
    }

    // -- Key exchange (RFC 4253 §7) ---------------------------------------------

    private async Task StartExchangeAsync(CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A KEXINIT already sent and not yet finished means an exchange is under way, so a
            // second call does nothing; this is what lets ExchangeAsync call this whether or not
            // this side started the exchange.
            if (_localKexInit != null) return;
            // Set before the KEXINIT is written and while the lock is held, so any SendAsync that
            // gets the lock afterwards finds it and waits.
            _exchange = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _localKexInit = BuildKexInit();
            await WriteAsync(_localKexInit).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    private byte[]? _localKexInit;

    private byte[] BuildKexInit()
    {
        bool first = Exchanges == 0;
        var kex = _algorithms.KeyExchange.AsEnumerable();
        if (first)
            kex = _isServer
                ? kex.Append("kex-strict-s-v00@openssh.com")
                : kex.Append("ext-info-c").Append("kex-strict-c-v00@openssh.com");

        // A server offers every signature algorithm its host keys can sign with.
        var hostKeys = _isServer
            ? HostKeys.SelectMany(k => k.PublicKey.SignatureAlgorithms).Distinct()
            : _algorithms.HostKey.AsEnumerable();

        return new SshWriter(1024)
            .Byte(SshMessage.KexInit)
            .Raw(RandomNumberGenerator.GetBytes(16))
            .NameList(kex)
            .NameList(hostKeys)
            .NameList(_algorithms.Ciphers)
            .NameList(_algorithms.Ciphers)
            .NameList(_algorithms.Macs)
            .NameList(_algorithms.Macs)
            .NameList(_algorithms.Compression)
            .NameList(_algorithms.Compression)
            .NameList([])   // languages
            .NameList([])
            .Boolean(false) // guess
            .UInt32(0)      // reserved
            .ToArray();
    }

    /// <summary>
    /// The name lists of a KEXINIT that decide the algorithms chosen, and
    /// whether a guessed packet follows it.
    /// </summary>
    private sealed record KexInit(
        string[] Exchange,
        string[] HostKey,
        string[] CipherToServer,
        string[] CipherToClient,
        string[] MacToServer,
        string[] MacToClient,
        string[] CompressionToServer,
        string[] CompressionToClient,
        bool GuessFollows)
    {
        public static KexInit Parse(byte[] payload)
        {
            // Skips the message number and then the cookie; the two language lists are read only
            // to reach the guess flag, and the reserved field is never read.
            var r = new SshReader(payload.AsSpan(1));
            r.Take(16); // cookie
            var init = new KexInit(
                r.ReadNameList(),
                r.ReadNameList(),
                r.ReadNameList(),
                r.ReadNameList(),
                r.ReadNameList(),
                r.ReadNameList(),
                r.ReadNameList(),
                r.ReadNameList(),
                GuessFollows: false);
            r.ReadNameList();
            r.ReadNameList();
            return init with { GuessFollows = r.ReadBoolean() };
        }
    }

    private async Task ExchangeAsync(byte[] remoteKexInit, CancellationToken cancellationToken)
    {
        // When the peer started the exchange this sends our KEXINIT in reply; when we started it,
        // this returns at once and _localKexInit is ours.
        await StartExchangeAsync(cancellationToken).ConfigureAwait(false);
        bool first = Exchanges == 0;

        var local = KexInit.Parse(_localKexInit!);
        var remote = KexInit.Parse(remoteKexInit);
        // Negotiation is always done from the client's preferences, so the two KEXINITs are put in
        // client and server roles whichever side this is.
        var (client, server) = _isServer ? (remote, local) : (local, remote);

        // Strict key exchange is agreed on in the first exchange only, when
        // both sides offer it. It requires the KEXINIT to be the first
        // packet received.
        if (first)
        {
            _strict = client.Exchange.Contains("kex-strict-c-v00@openssh.com")
                && server.Exchange.Contains("kex-strict-s-v00@openssh.com");
            // The peer's KEXINIT advanced the counter from 0 to 1; any debug or ignore packet read
            // before it makes the count higher, and strict mode then refuses the connection.
            if (_strict && _receiveSequence != 1)
                throw new SshProtocolException(
                    "The server sent something before its key exchange.");
        }

        string kexName = Choose("key exchange",
            client.Exchange.Where(n => !n.StartsWith("kex-strict-", StringComparison.Ordinal)
                && n != "ext-info-c"),
            server.Exchange);
        string hostKeyName = Choose("host key",
            client.HostKey, server.HostKey);
        var cipherToServer = SshAlgorithms.Cipher(
            Choose("cipher", client.CipherToServer, server.CipherToServer));
        var cipherToClient = SshAlgorithms.Cipher(
            Choose("cipher", client.CipherToClient, server.CipherToClient));

        // An authenticated cipher carries its own integrity, so no MAC is chosen for that
        // direction and the MAC lists are not consulted.
        var macToServer = cipherToServer.Authenticated
            ? null
            : SshAlgorithms.Mac(Choose("MAC", client.MacToServer, server.MacToServer));
        var macToClient = cipherToClient.Authenticated
            ? null
            : SshAlgorithms.Mac(Choose("MAC", client.MacToClient, server.MacToClient));

        string compressionToServer = Choose("compression",
            client.CompressionToServer, server.CompressionToServer);
        string compressionToClient = Choose("compression",
            client.CompressionToClient, server.CompressionToClient);

        // A packet the other side sent on a guess is dropped when the guess
        // was wrong (RFC 4253 §7).
        bool discardGuess = remote.GuessFollows && (remote.Exchange.FirstOrDefault() != local.Exchange.FirstOrDefault()
            || remote.HostKey.FirstOrDefault() != local.HostKey.FirstOrDefault());

        var method = KeyExchangeMethod.Create(kexName);
        KexResult result;

        // The first block hashes the shared secret, exchange hash, letter and session id; further
        // blocks hash the secret, the hash and everything derived so far. For example, a 64-byte
        // chacha20 key from a SHA-256 method takes two 32-byte blocks.
        byte[] DeriveKey(char letter, int length)
        {
            if (length == 0) return [];
            var seed = method.HashData(
                [.. result.SharedSecret, .. result.ExchangeHash, (byte)letter, .. SessionId]);
            while (seed.Length < length)
                seed = [.. seed, .. method.HashData([.. result.SharedSecret, .. result.ExchangeHash, .. seed])];
            return seed[..length];
        }

        // The two versions and the two KEXINIT payloads are handed over as they were sent and
        // received, in client and server roles.
        var kexContext = new KexContext
        {
            ClientVersion = _isServer ? RemoteVersion : LocalVersion,
            ServerVersion = _isServer ? LocalVersion : RemoteVersion,
            ClientKexInit = _isServer ? remoteKexInit : _localKexInit!,
            ServerKexInit = _isServer ? _localKexInit! : remoteKexInit,
            Send = SendExchangePacketAsync,
            Receive = async token =>
            {
                var packet = await ReceiveExchangePacketAsync(first, token).ConfigureAwait(false);
                // The flag is cleared after one drop, so only the first packet after a wrong guess
                // is lost.
                if (discardGuess)
                {
                    discardGuess = false;
                    packet = await ReceiveExchangePacketAsync(first, token).ConfigureAwait(false);
                }
                return packet;
            },
        };
        if (_isServer)
        {
            // The host key used to sign is the first one whose public key supports the chosen
            // signature algorithm.
            var hostKey = HostKeys.FirstOrDefault(k => k.PublicKey.SignatureAlgorithms.Contains(hostKeyName))
                ?? throw new SshProtocolException("No host key for " + hostKeyName);
            result = await method.ServerAsync(kexContext, hostKey, hostKeyName, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            result = await method.ClientAsync(kexContext, cancellationToken).ConfigureAwait(false);
            // Only the client checks the host key, and before any new key is taken into use.
            await CheckHostKeyAsync(result, hostKeyName, first, cancellationToken).ConfigureAwait(false);
        }

        // The session id must be set before DeriveKey runs, since the first exchange's keys are
        // derived from it too.
        if (first) SessionId = result.ExchangeHash;
        // Letters A and B give the IVs, C and D the cipher keys, E and F the MAC keys,
        // client-to-server first; a length of zero gives an empty array.
        var toServerKeys = SshAlgorithms.Codec(cipherToServer, macToServer,
            DeriveKey('C', cipherToServer.KeySize), DeriveKey('A', cipherToServer.IvSize),
            DeriveKey('E', macToServer?.KeySize ?? 0));
        var toClientKeys = SshAlgorithms.Codec(cipherToClient, macToClient,
            DeriveKey('D', cipherToClient.KeySize), DeriveKey('B', cipherToClient.IvSize),
            DeriveKey('F', macToClient?.KeySize ?? 0));
        // A server encrypts with the server-to-client keys and decrypts with client-to-server
        // ones; a client the other way round.
        var (newEncoder, newDecoder) = _isServer ? (toClientKeys, toServerKeys) : (toServerKeys, toClientKeys);

        // NEWKEYS itself goes out under the old keys; every packet after it
        // uses the new ones (RFC 4253 §7.3).
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // NEWKEYS is written with the old encoder and the new one is put in place under the
            // same lock, so no other packet can slip between the two.
            await WriteAsync(new byte[] { SshMessage.NewKeys }).ConfigureAwait(false);
            _encoder.Dispose();
            _encoder = newEncoder;
            if (_strict) _sendSequence = 0;
        }
        finally { _writeLock.Release(); }

        // The peer's NEWKEYS is still read with the old decoder; only packets after it use the new
        // one.
        var peerNewKeys = await ReceiveExchangePacketAsync(first, cancellationToken).ConfigureAwait(false);
        if (peerNewKeys.Length != 1 || peerNewKeys[0] != SshMessage.NewKeys)
            throw new SshProtocolException("The key exchange did not end as it should.");
        _decoder.Dispose();
        _decoder = newDecoder;
        if (_strict) _receiveSequence = 0;

        Negotiated = new SshNegotiated(kexName, hostKeyName,
            cipherToServer.Name, cipherToClient.Name,
            macToServer?.Name ?? "", macToClient?.Name ?? "",
            compressionToServer, compressionToClient);

        Exchanges++;
        // The byte and time counters start over only once both directions use the new keys.
        _bytesAtExchange = _bytesSent + _input.BytesRead;
        _exchangedAt = DateTime.UtcNow;
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Compression agreed in this exchange starts here if authentication is already done,
            // and again between packets because the lock is held.
            if (_authenticated) StartCompression();
            // Clearing this lets the next StartExchangeAsync begin a fresh exchange; releasing
            // _exchange after it wakes every waiting SendAsync.
            _localKexInit = null;
            var waiting = _exchange;
            _exchange = null;
            waiting?.TrySetResult();
        }
        finally { _writeLock.Release(); }
    }

    private async Task CheckHostKeyAsync(
        KexResult result, string algorithm, bool first, CancellationToken cancellationToken)
    {
        var hostKey = SshPublicKey.Parse(result.HostKey);
        // The signature over the exchange hash is checked before the verifier sees the key, so a
        // key that fails here is never offered for approval.
        if (!hostKey.Verify(result.ExchangeHash, result.Signature, algorithm))
            throw new SshProtocolException(
                "The server could not prove that it holds its host key: its signature " +
                "over the key exchange is wrong.");

        if (!first)
        {
            // A rekey must present the key accepted in the first exchange.
            if (!hostKey.Equals(ServerHostKey))
                throw new SshProtocolException(
                    "The server presented another host key in the middle of the connection.");
            return;
        }

        if (HostKeyVerifier != null)
            await HostKeyVerifier(hostKey, cancellationToken).ConfigureAwait(false);
        ServerHostKey = hostKey;
    }

    // The first name in the client's list that the server also supports
    // (RFC 4253 §7.1).
    private static string Choose(string what, IEnumerable<string> client, string[] server) =>
        client.FirstOrDefault(server.Contains)
        ?? throw new SshNegotiationException(what, server);

    // -- Packets during the exchange, around the lock ---------------------------

    private async ValueTask SendExchangePacketAsync(ReadOnlyMemory<byte> payload)
    {
        // Exchange packets skip the _exchange wait that SendAsync does, since they belong to the
        // exchange itself, but still take the lock to keep packet order.
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try { await WriteAsync(payload).ConfigureAwait(false); }
        finally { _writeLock.Release(); }
    }

    /// <remarks>Strict mode refuses to ignore a packet during the first exchange.</remarks>
    private async ValueTask<byte[]> ReceiveExchangePacketAsync(
        bool first, CancellationToken cancellationToken)
    {
        while (true)
        {
            var packet = await ReadPacketAsync(cancellationToken).ConfigureAwait(false);
            if (packet.Length == 0)
                throw new SshProtocolException("The server sent an empty packet.");
            switch (packet[0])
            {
                // Numbers 30 to 49 are left to the key exchange method; they and NEWKEYS are the
                // only packets handed back to the exchange.
                case >= 30 and <= 49:
                case SshMessage.NewKeys:
                    return packet;
                case SshMessage.Disconnect:
                    throw Disconnected(packet);
                // Outside the first strict exchange, debug and ignore packets are dropped; any
                // other message, unimplemented included, ends the exchange with an error.
                case SshMessage.Ignore or SshMessage.Debug
                    when !(first && _strict):
                    break;
                default:
                    throw new SshProtocolException(
                        $"The server sent message {packet[0]} in the middle of the key exchange.");
            }
        }
    }

    private bool _disposed, _authenticated;
    private bool _strict;

    private void StartCompression()
    {
        var n = Negotiated;
        // Before the first exchange nothing is negotiated yet, so nothing starts; ExchangeAsync
        // calls this again once it completes.
        if (n == null) return;
        string sending = _isServer ? n.CompressionToClient : n.CompressionToServer;
        string receiving = _isServer ? n.CompressionToServer : n.CompressionToClient;
        // The existing compressor or decompressor is kept when one is already running, so a rekey
        // does not reset its state.
        if (sending == "zlib@openssh.com")
            _compressor ??= new PayloadCompressor();
        if (receiving == "zlib@openssh.com")
            _decompressor ??= new PayloadDecompressor();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // Senders still waiting for an exchange get a disconnect exception instead of waiting
        // forever.
        _exchange?.TrySetException(new SshDisconnectedException(
            "The connection was closed.", null, null));
        await _stream.DisposeAsync().ConfigureAwait(false);
        _encoder.Dispose();
        _decoder.Dispose();
        _compressor?.Dispose();
        _decompressor?.Dispose();
    }
}
