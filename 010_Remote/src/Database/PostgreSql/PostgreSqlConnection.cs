using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace Remote.Database.PostgreSql;

/// <summary>
/// One connection to a PostgreSQL server, spoken without a driver.
///
/// A connection does one thing at a time. A query has the connection to itself until the server
/// says it is ready again, and this program runs them one at a time anyway. <see cref="ExecuteAsync"/>
/// therefore reads what is left of the last one first, so that a query that was not read to its
/// end does not strand the connection.
/// </summary>
public sealed class PostgreSqlConnection : IDatabaseConnection
{
    readonly DatabaseTarget _target;
    readonly PostgreSqlLine _line;
    int _processId;
    byte[] _secretKey;

    volatile bool _broken;            // once, never false again
    volatile string _serverVersion = "";
    int _disposed;

    // Whether the server is in the middle of a query, up to its next ReadyForQuery.
    bool _busy;
    PostgreSqlReader _reader;

    readonly Dictionary<string, string> _parameters = new(StringComparer.Ordinal);

    // 'I', 'T' or 'E', from the last ReadyForQuery; read wherever a reader wants it.
    public char TransactionStatus { get; private set; } = 'I';

    PostgreSqlConnection(DatabaseTarget target, Stream stream, string secured)
    {
        _target = target;
        _line = new PostgreSqlLine(stream);
        Secured = secured;
    }

    public DatabaseKind Kind => DatabaseKind.PostgreSql;

    // The server's own, as it announces it once the connection is open.
    public string ServerVersion => _serverVersion;

    // With what the line is encrypted ("TLS 1.2", "TLS 1.3"); "" is a line that is not.
    public string Secured { get; }

    // One of the server's own settings ("server_version", "server_encoding", …); the whole set is
    // taken when it is opened and kept up to date after that.
    public string Parameter(string name)
    {
        lock (_parameters) return _parameters.GetValueOrDefault(name);
    }

    /// <summary>
    /// Opens a line to the server and signs in: with SCRAM-SHA-256, MD5 or a plain password,
    /// whichever the server asks for, and refuses a server that asks for anything else.
    /// The target's timeout, where it has one, limits opening and signing in together.
    /// </summary>
    public static async Task<IDatabaseConnection> ConnectAsync(DatabaseTarget target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (target.Username.Contains('\0') || target.Database.Contains('\0') || (target.Password?.Contains('\0') ?? false))
            throw new DatabaseException("A user name, a password or the name of a database cannot have a character with the code zero in it.");

        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (target.TimeoutSeconds > 0)
            limit.CancelAfter(TimeSpan.FromSeconds(target.TimeoutSeconds));
        Stream stream = null;
        try
        {
            stream = await OpenLineAsync(target, limit.Token).ConfigureAwait(false);
            (stream, string secured) = await SecureAsync(stream, target, mustBeSecured: false, limit.Token).ConfigureAwait(false);
            var connection = new PostgreSqlConnection(target, stream, secured);
            await connection.SignInAsync(limit.Token).ConfigureAwait(false);
            return connection;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            await CloseAsync(stream).ConfigureAwait(false);
            throw stream is null
                ? PostgreSqlLine.Lost(Where(target) + " did not answer within " + target.TimeoutSeconds + " seconds.")
                : PostgreSqlLine.Lost(Where(target) + " took the connection, but signing in was not done within " + target.TimeoutSeconds + " seconds.");
        }
        catch
        {
            await CloseAsync(stream).ConfigureAwait(false);
            throw;
        }
    }

    static string Where(DatabaseTarget target) => target.Open is null ? target.Host + ":" + target.EffectivePort : "The server";
    static async ValueTask CloseAsync(Stream stream)
    {
        if (stream is null) return;
        try { await stream.DisposeAsync().ConfigureAwait(false); }
        catch (Exception e) when (PostgreSqlLine.IsBreak(e)) { }   // an attempt that has already gone; nothing to tell
    }

    // The line itself: a forward the caller owns, or a TCP connection to the name or address
    // given. A refusal says what it means rather than the socket's word for it.
    static async Task<Stream> OpenLineAsync(DatabaseTarget target, CancellationToken cancellationToken)
    {
        if (target.Open is { } open)
        {
            try { return await open(cancellationToken).ConfigureAwait(false); }
            catch (Exception e) when (PostgreSqlLine.IsBreak(e))
            { throw PostgreSqlLine.Lost("The line to the server could not be opened: " + e.Message, e); }
        }

        string where = Where(target);
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(target.Host, target.EffectivePort, cancellationToken).ConfigureAwait(false);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch (Exception e)
        {
            socket.Dispose();
            throw e switch
            {
                SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData }
                    => PostgreSqlLine.Lost("The name " + target.Host + " could not be found.", e),
                SocketException { SocketErrorCode: SocketError.ConnectionRefused }
                    => PostgreSqlLine.Lost(where + " refused the connection: nothing listens there.", e),
                OperationCanceledException => e,
                _ => PostgreSqlLine.Lost("Could not connect to " + where + ": " + e.Message, e),
            };
        }
    }

    // TLS where the account asks for it and the server offers it; everything to the server
    // after this travels it.
    static async Task<(Stream stream, string secured)> SecureAsync(
        Stream stream, DatabaseTarget target, bool mustBeSecured, CancellationToken cancellationToken)
    {
        if (target.Tls == DatabaseTls.Off) return (stream, "");   // the line stays as it is

        await PostgreSqlLine.WriteAsync(stream, PostgreSqlMessage.SslRequest(), cancellationToken).ConfigureAwait(false);
        byte answer = await PostgreSqlLine.ReadByteAsync(stream, cancellationToken).ConfigureAwait(false);

        if (answer == (byte)'N')
        {
            // Going on without TLS only where the account allows it and the caller does not insist.
            if (target.Tls != DatabaseTls.Prefer || mustBeSecured)
                throw PostgreSqlLine.Lost("The server does not offer TLS, and this connection is set not to go without it.");
            return (stream, "");
        }
        if (answer != (byte)'S')
            throw PostgreSqlLine.Lost(answer == (byte)'E'
                ? "The server does not understand a request for TLS: it is too old for it, or it is not a PostgreSQL server."
                : "What answered a request for TLS is not a PostgreSQL server.");

        var tls = new SslStream(stream, leaveInnerStreamOpen: false);
        try
        {
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = target.Host,
                RemoteCertificateValidationCallback = target.Tls == DatabaseTls.Verify
                    ? (_, _, _, errors) => errors == SslPolicyErrors.None
                    : (_, _, _, _) => true,
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (AuthenticationException e)
        {
            throw PostgreSqlLine.Lost(target.Tls == DatabaseTls.Verify
                ? "The server's certificate is not one this computer trusts for the name " + target.Host + ": " + e.Message
                : "TLS with the server could not be agreed on: " + e.Message, e);
        }
        catch (Exception e) when (PostgreSqlLine.IsBreak(e))
        { throw PostgreSqlLine.Lost("The connection to the server was lost while TLS was being set up: " + e.Message, e); }

        return (tls, tls.SslProtocol switch
        {
            SslProtocols.Tls12 => "TLS 1.2",
            SslProtocols.Tls13 => "TLS 1.3",
            _ => "TLS",
        });
    }

    // The parameters it is opened with. Without a database, PostgreSQL uses the one named like
    // the user.
    internal static List<KeyValuePair<string, string>> StartupParameters(DatabaseTarget target)
    {
        var parameters = new List<KeyValuePair<string, string>> { new("user", target.Username) };
        if (target.Database.Length > 0) parameters.Add(new("database", target.Database));
        // Everything this program reads is UTF-8 and is written as ISO dates and times, and the
        // way a number is written is the one that reads back as it was taken, whatever the
        // server's own settings are set to; application_name is what a server's own view of what
        // is connected calls this one by.
        parameters.Add(new("client_encoding", "UTF8"));
        parameters.Add(new("DateStyle", "ISO, MDY"));
        parameters.Add(new("extra_float_digits", "3"));
        parameters.Add(new("application_name", "Welradex Remote"));
        return parameters;
    }

    // Sends the startup message and answers whatever the server asks before it will say it is
    // ready.
    async Task SignInAsync(CancellationToken cancellationToken)
    {
        await _line.WriteAsync(PostgreSqlMessage.Startup(StartupParameters(_target)), cancellationToken).ConfigureAwait(false);

        PostgreSqlScram scram = null;
        bool signedIn = false;
        for (; ; )
        {
            (byte type, ReadOnlyMemory<byte> content) = await _line.ReadMessageAsync(cancellationToken).ConfigureAwait(false);

            switch ((char)type)
            {
                case 'R':
                    if (signedIn) throw Unexpected(type);
                    byte[] response = Authenticate(content.Span, ref scram, ref signedIn);
                    if (response is not null) await _line.WriteAsync(response, cancellationToken).ConfigureAwait(false);
                    break;

                case 'S':
                    NoteParameter(content.Span);
                    break;

                case 'K':
                    if (!signedIn) throw Unexpected(type);
                    NoteKey(content.Span);
                    break;

                case 'Z':   // ready for a query: signed in
                    if (!signedIn) throw Unexpected(type);
                    NoteReady(content.Span);
                    return;

                case 'E':
                    throw PostgreSqlError.Parse(content.Span).ToException();

                case 'N':   // notices before it is signed in; nothing to report them with
                case 'v':   // negotiation of the protocol version: nothing was asked for
                    break;

                default:
                    throw Unexpected(type);
            }
        }
    }

    // null answers the message with nothing: the last SCRAM message is itself the answer.
    byte[] Authenticate(ReadOnlySpan<byte> content, ref PostgreSqlScram scram, ref bool signedIn)
    {
        var reader = new PostgreSqlBody(content);
        int code = reader.Int32();
        switch (code)
        {
            case 0:   // AuthenticationOk
                if (scram is { ServerVerified: false })
                    throw PostgreSqlLine.Lost("The server ended the SCRAM sign-in without proving that it knows this user's password.");
                signedIn = true;
                return null;

            case 3:   // cleartext password
                return PostgreSqlMessage.Password(PasswordAskedFor());

            case 5:   // md5 password, with a four-byte salt
                return PostgreSqlMessage.Password(Md5Answer(_target.Username, PasswordAskedFor(), reader.Take(4)));

            case 10:  // SASL: a list of the ways a server will take
                var offered = new List<string>();
                while (reader.Left > 0)
                {
                    string mechanism = reader.Text();
                    if (mechanism is null or { Length: 0 }) break;
                    offered.Add(mechanism);
                }
                if (!offered.Contains(PostgreSqlScram.Mechanism))
                    throw new DatabaseException(offered.Contains(PostgreSqlScram.MechanismWithChannelBinding)
                        ? "The server only offers SCRAM-SHA-256-PLUS, the sign-in that is bound to the TLS channel, which this program does not have. It can sign in with SCRAM-SHA-256, MD5 or a plain password."
                        : "The server only offers ways of signing in that this program does not have: " + string.Join(", ", offered) + ".");
                scram = new PostgreSqlScram("", PasswordAskedFor());   // the server has its own user name here
                return PostgreSqlMessage.SaslInitialResponse(PostgreSqlScram.Mechanism, Encoding.UTF8.GetBytes(scram.ClientFirst));

            case 11:  // SASLContinue
                if (scram is null) throw Unexpected((byte)'R');
                return PostgreSqlMessage.SaslResponse(Encoding.UTF8.GetBytes(scram.ClientFinal(Encoding.UTF8.GetString(reader.Rest()))));

            case 12:  // SASLFinal
                if (scram is null) throw Unexpected((byte)'R');
                scram.VerifyServerFinal(Encoding.UTF8.GetString(reader.Rest()));
                return null;   // the sign-in is still to be ended by AuthenticationOk
        }

        string sort = code switch
        {
            2 => "Kerberos V5",
            6 => "SCM credentials",
            7 or 8 => "GSSAPI",
            9 => "SSPI",
            _ => "number " + code,
        };
        throw new DatabaseException("The server asks for a way of signing in that this program does not have (" + sort + "). It can sign in with SCRAM-SHA-256, MD5 or a plain password.");
    }

    string PasswordAskedFor() =>
        _target.Password ?? throw new DatabaseException("The server asks for the password of " + _target.Username + ", and none was given.");

    // PostgreSQL's md5 password, a legacy this program does not reach for but answers for a
    // server that still insists: "md5" followed by the hex of md5(hex of md5(password+user) + salt).
    // Neither md5 is used to decide anything here, only to answer the server with the one it asked for.
#pragma warning disable CA5351
    internal static string Md5Answer(string user, string password, ReadOnlySpan<byte> salt) =>
        "md5" + Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(
                    [.. Encoding.ASCII.GetBytes(Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(password + user)))), .. salt]));
#pragma warning restore CA5351

    void NoteParameter(ReadOnlySpan<byte> content)
    {
        var reader = new PostgreSqlBody(content);
        string name = reader.Text();
        string value = reader.Text();
        lock (_parameters) _parameters[name] = value;
        if (name == "server_version") _serverVersion = value;
    }

    void NoteKey(ReadOnlySpan<byte> content)
    {
        var reader = new PostgreSqlBody(content);
        _processId = reader.Int32();
        _secretKey = reader.Rest().ToArray();   // all of it, however long it is
    }

    void NoteReady(ReadOnlySpan<byte> content)
    {
        if (content.Length != 1 || content[0] is not ((byte)'I' or (byte)'T' or (byte)'E'))
            throw Unexpected((byte)'Z');
        TransactionStatus = (char)content[0];
        _busy = false;
    }

    /// <summary>
    /// Sends the text as a simple Query. Whatever kind it is, if it is a statement that returns
    /// rows, <see cref="DbReader"/> reads the rows one at a time; if it is one that does not, it
    /// reads none and still says how many rows it changed. A request for something to send next
    /// (COPY … FROM STDIN) is answered with CopyFail, so a mislabelled statement cannot hang this.
    /// </summary>
    public async Task<DbReader> ExecuteAsync(string sql, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sql);
        ThrowIfUnusable();
        if (sql.Contains('\0'))
            throw new DatabaseException("The SQL has a character with the code zero in it, which cannot be sent to PostgreSQL.");

        await DrainAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        await SendAsync(PostgreSqlMessage.Query(sql), cancellationToken).ConfigureAwait(false);
        _busy = true;
        var reader = new PostgreSqlReader(this, sql);
        _reader = reader;
        await reader.BeginAsync(cancellationToken).ConfigureAwait(false);
        return reader;
    }

    /// <summary>
    /// Asks the server, over a line of its own, to stop what this connection is doing, with the
    /// <see cref="_processId"/> and <see cref="_secretKey"/> it gave at sign-in. The line is
    /// secured as this one is. The server answers nothing and closes that line, which is waited for.
    /// </summary>
    public async Task CancelAsync()
    {
        byte[] key = _secretKey;
        if (key is null || Volatile.Read(ref _disposed) != 0) return;

        int seconds = _target.TimeoutSeconds > 0 ? _target.TimeoutSeconds : 15;
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        Stream stream = null;
        try
        {
            stream = await OpenLineAsync(_target, limit.Token).ConfigureAwait(false);
            if (Secured.Length > 0)
                (stream, _) = await SecureAsync(stream, _target, mustBeSecured: true, limit.Token).ConfigureAwait(false);
            await PostgreSqlLine.WriteAsync(stream, PostgreSqlMessage.CancelRequest(_processId, key), limit.Token).ConfigureAwait(false);
            var rest = new byte[16];
            while (await stream.ReadAsync(rest, limit.Token).ConfigureAwait(false) > 0) { }
        }
        catch (Exception) { }   // a cancel that does not arrive changes nothing
        finally { await CloseAsync(stream).ConfigureAwait(false); }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        if (!_broken)
        {
            try
            {
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _line.WriteAsync(PostgreSqlMessage.Terminate(), limit.Token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is OperationCanceledException or DatabaseException) { }
        }

        await _line.DisposeAsync().ConfigureAwait(false);
    }

    void ThrowIfUnusable()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (_broken) throw PostgreSqlLine.Lost("The connection to the server was lost; it has to be made again.");
    }

    internal bool IsReading(PostgreSqlReader reader) => _busy && !_broken && Volatile.Read(ref _disposed) == 0 && ReferenceEquals(_reader, reader);

    /// <summary>
    /// The next message the server sent, with the parameters it has reported along the way taken
    /// in. A COPY … FROM STDIN the server has started is refused with CopyFail, which the server
    /// then reports as an error.
    /// </summary>
    internal async ValueTask<(byte Type, ReadOnlyMemory<byte> Content)> NextAsync(CancellationToken cancellationToken)
    {
        try
        {
            for (; ; )
            {
                (byte type, ReadOnlyMemory<byte> content) = await _line.ReadMessageAsync(cancellationToken).ConfigureAwait(false);
                switch ((char)type)
                {
                    case 'S':   // a parameter changed
                        NoteParameter(content.Span); continue;
                    case 'A' or 'N':  // notifications and notices: passed over
                        continue;
                    case 'G':
                        await SendAsync(PostgreSqlMessage.CopyFail("This program does not send data for COPY ... FROM STDIN."), cancellationToken).ConfigureAwait(false);
                        continue;
                    case 'Z':
                        NoteReady(content.Span); break;
                }
                return (type, content);
            }
        }
        catch (DatabaseException e) when (e.ConnectionLost)
        {
            _broken = true;   // a line's having broken says the line is finished, even where the
            throw;            // caller has gone on to try to use it
        }
    }

    // A message that can go on its way without a read of it coming.
    async ValueTask SendAsync(byte[] message, CancellationToken cancellationToken) =>
        await _line.WriteAsync(message, cancellationToken).ConfigureAwait(false);

    // Reads the server's way through to the next ReadyForQuery.
    internal async ValueTask DrainAsync(CancellationToken cancellationToken)
    {
        while (_busy)
        {
            ThrowIfUnusable();
            await NextAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The exception for an error that refused a query. Where the error ends the session, the
    /// connection is marked as lost; otherwise the rest of the answer is read up to the next
    /// ReadyForQuery, so that the connection can be used again.
    /// </summary>
    internal async ValueTask<DatabaseException> RefusedAsync(PostgreSqlError error, string sql, CancellationToken cancellationToken)
    {
        if (error.EndsSession)
        {
            _broken = true;   // the server ends the session on this error
            return error.ToException(sql, connectionLost: true);
        }
        try { await DrainAsync(cancellationToken).ConfigureAwait(false); }
        catch (DatabaseException e) when (e.ConnectionLost) { return error.ToException(sql, connectionLost: true, inner: e); }
        return error.ToException(sql);
    }

    // A message that belongs nowhere in this conversation; the connection cannot be read any
    // further off after it.
    internal DatabaseException Unexpected(byte type)
    {
        _broken = true;
        string name = type is >= 0x21 and < 0x7F ? "'" + (char)type + "'" : "0x" + type.ToString("X2");
        return PostgreSqlLine.Lost("The server sent a message (" + name + ") that does not belong where it came; the connection cannot be used any further.");
    }

    internal void Break() => _broken = true;
}
