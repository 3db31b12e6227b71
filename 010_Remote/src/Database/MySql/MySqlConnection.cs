using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Remote.Database.MySql;

// A line to a MySQL or MariaDB server (https://dev.mysql.com/doc/dev/mysql-server/8.5.0/PAGE_PROTOCOL.html),
// and what is kept of the encryption it can be under. TCP only; TLS 1.2 or 1.3, whose
// contents a viewer cannot read.
public sealed class MySqlConnection : IDatabaseConnection
{
    // The largest packet this side tells the server it can take at once; what is longer goes in
    // several.
    private const uint MaximumPacketSize = 0x40000000;

    private readonly DatabaseTarget _target;
    private readonly MySqlPacketStream _packets;
    private MySqlReader? _reading;
    private bool _disposed;
    // What the sign-in asked since sending its first answer, so what comes next can be read
    // right.
    private bool _waitingForKey;
    private string _plugin = "";
    private byte[] _scramble = [];

    /// <summary>
    /// The only way in is ConnectAsync, so every connection has signed in before anyone can use it.
    /// </summary>
    private MySqlConnection(DatabaseTarget target, Stream stream)
    {
        _target = target;
        _packets = new MySqlPacketStream(stream);
    }

    public DatabaseKind Kind =>
        DatabaseKind.MySql;

    // The server as it names itself, for the header of the view.
    public string ServerVersion
    {
        get;
        private set;
    } = "";

    // Which encryption the line is under, if any.
    public string Secured
    {
        get;
        private set;
    } = "";

    // The number the server gave this connection, for the commands that name one.
    public uint ConnectionId
    {
        get;
        private set;
    }

    // SERVER_STATUS_IN_TRANS.
    public bool InTransaction =>
        (Status & 0x0001) != 0;

    internal MySqlPacketStream Packets =>
        _packets;

    // What the two sides understand, after the sign-in. What the client has fixed from then on.
    internal uint Capabilities
    {
        get;
        private set;
    }

    // The server's word, for the most recently answered command.
    internal ushort Status
    {
        get;
        set;
    }

    public static async Task<IDatabaseConnection> ConnectAsync(DatabaseTarget target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Prefer tries TLS, and where setting it up fails, tries again without it. To
        // Verify and Require there is no such fallback — what they ask is a guarantee.
        try
        {
            return await ConnectAsync(target, target.Tls, cancellationToken).ConfigureAwait(false);
        }
        catch (TlsFailedException) when (target.Tls == DatabaseTls.Prefer)
        {
            return await ConnectAsync(target, DatabaseTls.Off, cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task<MySqlConnection> ConnectAsync(DatabaseTarget target, DatabaseTls tls, CancellationToken cancellationToken)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Without a timeout, only the caller's token limits opening the line and signing in. With
        // one, the deadline covers both together.
        if (target.TimeoutSeconds > 0)
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(target.TimeoutSeconds));
        }
        Stream? stream = null;
        try
        {
            stream = await OpenAsync(target, deadline.Token).ConfigureAwait(false);
            MySqlConnection connection = new (target, stream);
            await connection.SignInAsync(tls, deadline.Token).ConfigureAwait(false);
            return connection;
        }
        catch (Exception ex)
        {
            // A stream that was opened but not signed in on is closed here, because the connection
            // never gets to own it.
            if (stream is not null)
            {
                // Quietly, so what went wrong first is the thing that is said.
                await CloseQuietlyAsync(stream).ConfigureAwait(false);
            }
            // A cancellation the caller did not ask for can only come from the deadline, so it is
            // reported as a timeout.
            if (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                throw new DatabaseException($"{Where(target)} did not answer within {target.TimeoutSeconds} seconds.", connectionLost: true);
            }
            throw;
        }
    }

    // Whom the connection was for, for what is said about it when it does not get there.
    private static string Where(DatabaseTarget target) =>
        target.Host.Length > 0 ? $"{target.Host}:{target.EffectivePort}" : "The database server";

    private static async Task<Stream> OpenAsync(DatabaseTarget target, CancellationToken cancellationToken)
    {
        // A stream opened by the target is used as it is. Only its IO and socket failures are
        // given the wording of a failed connect.
        if (target.Open is not null)
        {
            try
            {
                return await target.Open(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException)
            {
                throw new DatabaseException("Could not connect to " + Where(target) + ": " + ex.Message, null, connectionLost: true, ex);
            }
        }
        Socket socket = new (SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(target.Host, target.EffectivePort, cancellationToken).ConfigureAwait(false);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // The stream owns the socket, and closes it with itself.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch (Exception ex)
        {
            socket.Dispose();
            // Anything else, cancellation included, passes unchanged, so ConnectAsync can still
            // tell a timeout from the rest.
            throw ex is SocketException { SocketErrorCode: SocketError.ConnectionRefused }
                ? new DatabaseException(Where(target) + " refused the connection: nothing listens there.", null, connectionLost: true, ex)
                : ex is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData }
                    ? new DatabaseException($"The name {target.Host} could not be found.", null, connectionLost: true, ex)
                    : ex is IOException or SocketException
                        ? new DatabaseException("Could not connect to " + Where(target) + ": " + ex.Message, null, connectionLost: true, ex)
                        : ex;
        }
    }

    private static async Task CloseQuietlyAsync(Stream stream)
    {
        try
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
        }
    }

    public async Task<DbReader> ExecuteAsync(string sql, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sql);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _packets.ThrowIfLost();
        // A line carries one statement at a time. Until the reader before has been released, its
        // rows are still coming in.
        if (_reading is not null)
        {
            throw new InvalidOperationException("The result of the statement before has to be read to its end, or disposed of, before the next is sent.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        MySqlReader reader = new (this);
        // This is set before anything is sent, so that Release can recognise this reader, and a
        // second ExecuteAsync is refused meanwhile.
        _reading = reader;
        try
        {
            _packets.StartCommand();
            await _packets.WriteAsync(MySqlWire.Query(sql), cancellationToken).ConfigureAwait(false);
            await reader.StartAsync(cancellationToken).ConfigureAwait(false);
            return reader;
        }
        catch (Exception ex) when (Breaks(ex))
        {
            // A failure that breaks the line marks the packet stream lost, so every later call
            // stops at ThrowIfLost.
            Lose(ex);
            throw;
        }
    }

    // MySQL stops a statement only when asked over a second connection: one is opened to the
    // same target, without a default database, and the statement killed by the id the server
    // answered this connection's sign-in with. KILL QUERY leaves this connection itself open.
    public async Task CancelAsync()
    {
        IDatabaseConnection? second = null;
        try
        {
            // Without a default database, a database that has gone or is not allowed does not stop
            // the KILL. The public ConnectAsync is used, so Prefer can still fall back to no TLS.
            second = await ConnectAsync(_target with { Database = "" }, CancellationToken.None).ConfigureAwait(false);
            using CancellationTokenSource limit = new (TimeSpan.FromSeconds(_target.TimeoutSeconds > 0 ? _target.TimeoutSeconds : 15));
            // The connection's id came back from the server itself, and is a number.
            _ = await DatabaseConnector.RunAsync(second, "KILL QUERY " + ConnectionId.ToString(CultureInfo.InvariantCulture), limit.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is DatabaseException or OperationCanceledException)
        {
        }
        finally
        {
            if (second is not null)
            {
                await second.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose does nothing, so COM_QUIT goes out once at most.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // A line that is idle is told COM_QUIT, which has no answer, so nothing is waited on.
        // Anything else is simply closed with the stream.
        if (!_packets.Lost && _reading is null)
        {
            try
            {
                using CancellationTokenSource limit = new (TimeSpan.FromSeconds(2));
                _packets.StartCommand();
                // COM_QUIT.
                await _packets.WriteAsync(new byte[] { 0x01 }, limit.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is DatabaseException or OperationCanceledException)
            {
            }
        }
        await _packets.DisposeAsync().ConfigureAwait(false);
    }

    // Whether what went wrong leaves the line unusable.
    internal static bool Breaks(Exception ex) =>
        ex is OperationCanceledException || ex is DatabaseException { ConnectionLost: true };

    internal void Lose(Exception ex)
    {
        if (!_packets.Lost)
        {
            // Only the first failure is kept, so later ones do not hide the cause.
            _packets.Fail(ex is OperationCanceledException ? "a statement was given up half way" : ex.Message, ex);
        }
    }

    // The reader of the current statement is done, and the line free for the next.
    internal void Release(MySqlReader reader)
    {
        // A reader that is no longer the current one frees nothing, so a late dispose cannot
        // release the line under the next statement.
        if (ReferenceEquals(_reading, reader))
        {
            _reading = null;
            _packets.Trim();
        }
    }

    // Signing in (https://dev.mysql.com/doc/dev/mysql-server/8.5.0/page_protocol_connection_phase_packets_protocol_handshake_response.html).
    // The server's handshake is read and answered, and the exchange of the sign-in plugin
    // followed until the server says OK or refuses.
    private async Task SignInAsync(DatabaseTls tls, CancellationToken cancellationToken)
    {
        MySqlHandshake handshake;
        try
        {
            ReadOnlyMemory<byte> packet = await _packets.ReadAsync(cancellationToken).ConfigureAwait(false);
            // The server may refuse before any handshake, with an ERR packet in its place.
            if (packet.Span.Length >= 1 && packet.Span[0] == 0xFF)
            {
                MySqlError refused = MySqlError.Parse(packet.Span);
                throw refused.ToException(connectionLost: false);
            }
            handshake = MySqlHandshake.Parse(packet.Span);
        }
        catch (DatabaseException ex) when (ex is not MySqlException)
        {
            throw new DatabaseException(Where(_target) + " does not answer as a MySQL or MariaDB server: " + ex.Message, null, connectionLost: true, ex);
        }

        ConnectionId = handshake.ConnectionId;
        Status = handshake.Status;
        // MariaDB puts "5.5.5-" before its version, for clients that would not take a 10.
        ServerVersion = handshake.ServerVersion.StartsWith("5.5.5-", StringComparison.Ordinal) &&
            handshake.ServerVersion.Contains("MariaDB", StringComparison.OrdinalIgnoreCase)
            ? handshake.ServerVersion[6..]
            : handshake.ServerVersion;

        uint server = handshake.Capabilities;
        // CLIENT_PROTOCOL_41 and CLIENT_SECURE_CONNECTION.
        if ((server & 0x0200) == 0 || (server & 0x8000) == 0)
        {
            throw new DatabaseException("The server (" + ServerVersion + ") is older than MySQL 4.1; this program does not speak its protocol.", connectionLost: false);
        }

        // Always asked: long password, long flag, protocol 4.1, transactions and secure
        // connection. Of what the server offers: multiple statements and results, plugin
        // authentication, length-encoded authentication data and OK in place of EOF.
        uint flags = 0xA205 | (server & 0x012B0000);
        if (_target.Database.Length > 0)
        {
            // CLIENT_CONNECT_WITH_DB.
            flags |= 0x0008;
        }
        // Any encryption is done before the password is sent. CLIENT_SSL.
        bool secured = tls != DatabaseTls.Off && (server & 0x0800) != 0;
        // Under Require and Verify, a server without TLS is refused before the password is sent.
        if (!secured && (tls == DatabaseTls.Require || tls == DatabaseTls.Verify))
        {
            throw new DatabaseException("The server (" + ServerVersion + ") does not offer TLS, and the connection is set to have it or not be made.", connectionLost: false);
        }

        MySqlPacketWriter response = new ();
        // CLIENT_SSL goes into what is sent. It is added to flags only once TLS is up, so a line
        // that stays in the clear never claims it.
        response.WriteUInt32(secured ? flags | 0x0800 : flags);
        response.WriteUInt32(MaximumPacketSize);
        // The character set of the connection's text, then 23 reserved octets.
        response.WriteByte(CharacterSet(ServerVersion));
        for (int i = 0; i < 23; i++)
        {
            response.WriteByte(0);
        }
        // The request for TLS is these first 32 bytes of the answer: 4 of flags, 4 of packet size,
        // 1 of character set and 23 reserved. The full answer repeats them under TLS.
        if (secured)
        {
            flags |= 0x0800;
            // This much goes in the clear, as the request for TLS; what goes after it goes
            // under TLS.
            await _packets.WriteAsync(response.Written, cancellationToken).ConfigureAwait(false);
            await EncryptAsync(tls == DatabaseTls.Verify, cancellationToken).ConfigureAwait(false);
        }
        // From here on, Capabilities is what the rest of the connection reads the protocol by.
        Capabilities = flags;

        // The plugin named in the handshake is used only if it is one this side has. Otherwise
        // mysql_native_password is tried, and the server may ask for a switch.
        _scramble = handshake.Scramble;
        // CLIENT_PLUGIN_AUTH.
        _plugin = (flags & 0x00080000) != 0 && MySqlAuthentication.Known(handshake.Plugin)
            ? handshake.Plugin
            : MySqlAuthentication.NativePassword;
        // FirstAnswer runs after EncryptAsync, because it looks at Secured to choose between the
        // password as it is and a request for the RSA key.
        byte[] first = FirstAnswer();
        response.WriteNulTerminated(_target.Username);
        // CLIENT_PLUGIN_AUTH_LENENC_CLIENT_DATA.
        if ((flags & 0x00200000) != 0)
        {
            // With length encoding, an answer of any length fits. Without it, one byte holds the
            // length, so 255 bytes is the limit.
            response.WriteLengthEncodedInteger((ulong)first.Length);
        }
        else if (first.Length <= 255)
        {
            response.WriteByte((byte)first.Length);
        }
        else
        {
            throw new DatabaseException("The password is longer than this server's protocol can carry.", connectionLost: false);
        }
        response.WriteBytes(first);
        if ((flags & 0x0008) != 0)
        {
            response.WriteNulTerminated(_target.Database);
        }
        if ((flags & 0x00080000) != 0)
        {
            response.WriteNulTerminated(_plugin);
        }
        await _packets.WriteAsync(response.Written, cancellationToken).ConfigureAwait(false);

        // Each packet from the server either ends the sign-in, gets one answer, or is passed over.
        // Errors leave by exception.
        while (true)
        {
            ReadOnlyMemory<byte> packet = await _packets.ReadAsync(cancellationToken).ConfigureAwait(false);
            SignInStep step = NextStep(packet.Span, out byte[] answer);
            switch (step)
            {
                case SignInStep.SignedIn:
                    return;
                case SignInStep.Answer:
                    await _packets.WriteAsync(answer, cancellationToken).ConfigureAwait(false);
                    break;
                // The OK that caching_sha2_password's fast path says is to come follows in a
                // packet of its own, which the loop reads next.
                case SignInStep.Wait:
                    break;
            }
        }
    }

    // The character set the connection asks for: utf8mb4 (45) from MySQL 5.5.3 on, and for a
    // version that cannot be read; utf8 (33) before it.
    private static byte CharacterSet(string serverVersion)
    {
        // "5.1.73-log" splits into 5, 1, 73, which is before 5.5.3 and gets 33. "8.0.36" and
        // "10.6.12-MariaDB" get 45. So does "abc", which cannot be read.
        string[] split = serverVersion.Split('.', '-');
        if (split.Length >= 3 && int.TryParse(split[0], out int major) &&
            int.TryParse(split[1], out int minor) && int.TryParse(split[2], out int patch) &&
            (major, minor, patch).CompareTo((5, 5, 3)) < 0)
        {
            return 33;
        }
        return 45;
    }

    private async Task EncryptAsync(bool verify, CancellationToken cancellationToken)
    {
        SslPolicyErrors errors = SslPolicyErrors.None;
        // The SslStream goes into the packet stream before the handshake. If TLS fails, disposing
        // the packets then closes it as well as the socket under it.
        SslStream encrypted = new (_packets.Stream);
        // Only Verify holds the server's certificate to what this computer trusts; Prefer and
        // Require take it as it comes.
        _packets.Replace(encrypted);
        try
        {
            await encrypted.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = _target.Host,
                RemoteCertificateValidationCallback = (_, _, _, found) =>
                {
                    // The errors are kept even where they are accepted, so a failure can be put
                    // down to the certificate when there was a fault with it.
                    errors = found;
                    // Returning false ends the TLS handshake with an AuthenticationException,
                    // which becomes a TlsFailedException below.
                    return !verify || found == SslPolicyErrors.None;
                },
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.Security.Authentication.AuthenticationException or IOException or SocketException or ObjectDisposedException)
        {
            // TlsFailedException is the only failure that lets Prefer try again in the clear. A
            // rejected certificate goes the same way, but only Verify rejects one.
            throw new TlsFailedException(errors == SslPolicyErrors.None
                ? "TLS with " + Where(_target) + " could not be set up: " + ex.Message
                : $"The certificate of {Where(_target)} is not one this computer trusts for that name ({errors}).", ex);
        }
        Secured = encrypted.SslProtocol switch
        {
            System.Security.Authentication.SslProtocols.Tls12 => "TLS 1.2",
            System.Security.Authentication.SslProtocols.Tls13 => "TLS 1.3",
            var other => other.ToString(),
        };
    }

    // What is sent first for the plugin in use: the scramble made of the password, the
    // password itself under TLS, or a request for the server's RSA key.
    private byte[] FirstAnswer()
    {
        string password = _target.Password ?? "";
        bool secured = Secured.Length > 0;
        // This is reset on every call, because a switch of plugin calls it again and a key request
        // from before must not carry over.
        _waitingForKey = false;
        return _plugin switch
        {
            MySqlAuthentication.NativePassword => MySqlAuthentication.NativeScramble(password, _scramble),
            MySqlAuthentication.CachingSha2Password => MySqlAuthentication.CachingSha2Scramble(password, _scramble),
            MySqlAuthentication.Sha256Password when password.Length == 0 => [ 0 ],
            MySqlAuthentication.Sha256Password when secured => MySqlAuthentication.ClearText(password),
            MySqlAuthentication.Sha256Password => FirstRequest(),
            MySqlAuthentication.ClearPassword when secured => MySqlAuthentication.ClearText(password),
            MySqlAuthentication.ClearPassword => throw new DatabaseException("The server asks for the password as it is (mysql_clear_password). That is only done on a line encrypted with TLS, which this one is not.", connectionLost: false),
            MySqlAuthentication.OldPassword => throw new DatabaseException("The account's password is kept the way MySQL did before version 4.1 (mysql_old_password), which this program does not sign in with.", connectionLost: false),
            _ => throw new DatabaseException("The server asks for a way of signing in that this program does not have: " + _plugin + ".", connectionLost: false),
        };
        byte[] FirstRequest()
        {
            // Without TLS, sha256_password first asks for the server's RSA key, which the
            // password is then encrypted with.
            _waitingForKey = true;
            return [ MySqlAuthentication.Sha256KeyRequest ];
        }
    }

    // What the next packet from the server is asking for, and what the answer to it is.
    private SignInStep NextStep(ReadOnlySpan<byte> packet, out byte[] answer)
    {
        answer = [];
        if (packet.IsEmpty)
        {
            throw MySqlWire.NotTheProtocol("an empty packet in the sign-in");
        }
        switch (packet[0])
        {
            // OK.
            case 0x00:
                Status = MySqlOk.Parse(packet).Status;
                return SignInStep.SignedIn;
            // ERR.
            case 0xFF:
                throw MySqlError.Parse(packet).ToException(connectionLost: false);
            // A switch to another way of signing in.
            case 0xFE:
                // A switch is 0xFE alone when it names no plugin and carries no scramble.
                if (packet.Length == 1)
                {
                    // A switch that names nothing is to the way from before MySQL 4.1.
                    _plugin = MySqlAuthentication.OldPassword;
                }
                else
                {
                    MySqlPacketReader say = new (packet[1..]);
                    _plugin = Encoding.ASCII.GetString(say.ReadNulTerminatedOrRest());
                    // The switch brings a new scramble, which takes the place of the handshake's
                    // for every hash and encryption that follows.
                    _scramble = MySqlWire.WithoutClosingZero(say.ReadRest().ToArray());
                }
                answer = FirstAnswer();
                return SignInStep.Answer;
            // More data of the plugin's exchange.
            case 0x01:
                ReadOnlySpan<byte> data = packet[1..];
                // After a key request, the data is the server's RSA public key in PEM. The
                // password is encrypted with it and sent as the answer.
                if (_waitingForKey)
                {
                    // The flag is cleared first, so that a second 0x01 packet is not taken as
                    // another key.
                    _waitingForKey = false;
                    answer = MySqlAuthentication.EncryptPassword(_target.Password ?? "", _scramble, data);
                    return SignInStep.Answer;
                }
                // caching_sha2_password's fast path (https://dev.mysql.com/doc/dev/mysql-server/8.5.0/page_caching_sha2_authentication_exchanges.html):
                // the server had the password cached, and an OK follows in a packet of its own,
                // which is not answered.
                if (_plugin == MySqlAuthentication.CachingSha2Password && data.Length == 1 &&
                    data[0] == MySqlAuthentication.FastAuthenticationSucceeded)
                {
                    return SignInStep.Wait;
                }
                // What is asked when the server does not have the password cached: the password,
                // as it is under TLS, or else encrypted with the server's RSA key.
                if (_plugin == MySqlAuthentication.CachingSha2Password && data.Length == 1 &&
                    data[0] == MySqlAuthentication.FullAuthenticationNeeded)
                {
                    // Under TLS the password goes as it is. Without it, the server's key is asked
                    // for first, and the 0x01 case above answers it.
                    if (Secured.Length > 0)
                    {
                        answer = MySqlAuthentication.ClearText(_target.Password ?? "");
                    }
                    else
                    {
                        _waitingForKey = true;
                        answer = [ MySqlAuthentication.CachingSha2KeyRequest ];
                    }
                    return SignInStep.Answer;
                }
                throw MySqlWire.NotTheProtocol("sign-in data that " + _plugin + " does not expect");
            default:
                throw MySqlWire.NotTheProtocol($"packet 0x{packet[0]:X2} in the sign-in");
        }
    }

    // TLS that could not be set up; only this makes Prefer try again without it.
    private sealed class TlsFailedException(string message, Exception inner) : DatabaseException(message, null, connectionLost: true, inner);

    // What comes next on the line during the sign-in, as an answer to what the server's plugin sent.
    private enum SignInStep
    {
        SignedIn,
        Answer,
        Wait,
    }
}
