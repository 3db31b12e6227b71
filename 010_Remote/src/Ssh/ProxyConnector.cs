/*
 * Opens a TCP connection to an SSH server, either directly or through a SOCKS5 or HTTP CONNECT
 * proxy, and returns a stream that is positioned where the server's own bytes begin. ConnectAsync
 * chooses the endpoint to dial and applies one deadline to both the dial and the proxy handshake.
 * It then runs the handshake that matches the proxy kind. Each handshake writes requests and reads
 * replies straight on that stream. Timeouts, socket errors and broken reads are turned into
 * SshConnectException messages that name the server or the proxy; caller cancellation and the
 * handshakes' own exceptions are rethrown as they are.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Remote.Ssh;

/// <summary>The kind of proxy a connection goes through, if any.</summary>
public enum ProxyKind
{
    /// <summary>
    /// A Kind of None behaves like passing no settings: the server is dialed directly and no
    /// handshake runs.
    /// </summary>
    None,
    Socks5,
    Http,
}

/// <summary>
/// A way through a firewall proxy instead of reaching the server directly: the kind of proxy,
/// its <c>Host</c> and <c>Port</c>, and an optional user name and password to sign in with.
/// </summary>
public sealed record ProxySettings(
    ProxyKind Kind,
    string Host,
    int Port,
    string? User = null,
    string? Password = null);

/// <summary>
/// A connection could not be made at all.
/// </summary>
public sealed class SshConnectException : SshException
{
    public SshConnectException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Makes the TCP connection to the server, either directly or through a proxy. Once the
/// proxy has agreed to carry on to the server, the stream is the same kind of stream as one
/// from a direct connection.
/// </summary>
public static class ProxyConnector
{
    /// <summary>
    /// Returns a NetworkStream that owns its socket, so the caller must dispose it. The timeout
    /// covers the dial and the proxy handshake together, not each one alone.
    /// </summary>
    public static async Task<Stream> ConnectAsync(
        string host, int port, ProxySettings? proxy, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // With a proxy, the socket dials the proxy itself, and the server's host and port travel
        // only inside the handshake.
        var (targetHost, targetPort) = proxy is null || proxy.Kind == ProxyKind.None
            ? (host, port)
            : (proxy.Host, proxy.Port);

        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        // The linked source fires on the caller's token or when the timeout runs out; the catch
        // tells the two apart by checking the caller's token.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);

        try
        {
            await socket.ConnectAsync(targetHost, targetPort, limit.Token).ConfigureAwait(false);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // ownsSocket means disposing the returned stream also closes the socket.
            var stream = new NetworkStream(socket, ownsSocket: true);

            switch (proxy?.Kind)
            {
                case ProxyKind.Socks5:
                    await Socks5Async(stream, host, port, proxy, limit.Token).ConfigureAwait(false);
                    break;
                case ProxyKind.Http:
                    await HttpAsync(stream, host, port, proxy, limit.Token).ConfigureAwait(false);
                    break;
            }
            return stream;
        }
        catch (Exception error)
        {
            // Disposing the socket here also ends any stream already wrapped around it, since that
            // stream is never returned.
            socket.Dispose();
            var conduit = proxy is not null && proxy.Kind != ProxyKind.None
                ? $"the proxy {targetHost}:{targetPort}"
                : $"{host}:{port}";

            // A cancellation with the caller's token still live can only be the timeout, for
            // example "the proxy p:1080 did not answer within 10 seconds." A reply cut short
            // surfaces as an IOException, because EndOfStreamException derives from it.
            throw error switch
            {
                OperationCanceledException when cancellationToken.IsCancellationRequested => error,
                OperationCanceledException =>
                    new SshConnectException($"{conduit} did not answer within {timeout.TotalSeconds:0} seconds."),
                SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData } socketError =>
                    new SshConnectException($"The name {targetHost} could not be found.", socketError),
                SocketException { SocketErrorCode: SocketError.ConnectionRefused } socketError =>
                    new SshConnectException($"{conduit} refused the connection: nothing listens there.", socketError),
                SocketException socketError =>
                    new SshConnectException($"Could not connect to {conduit}: {socketError.Message}", socketError),
                IOException ioError =>
                    new SshConnectException($"The connection through the proxy {targetHost}:{targetPort} broke off: {ioError.Message}", ioError),
                _ => error
            };
        }
    }

    /// <summary>SOCKS5 – RFC 1928, with the user name/password sign-in of RFC 1929.</summary>
    private static async Task Socks5Async(
        Stream stream, string host, int port, ProxySettings proxy, CancellationToken cancellationToken)
    {
        // The greeting is version 5, a method count, then the methods: 0x00 for no sign-in, plus
        // 0x02 for user name and password when a user is set.
        var withPassword = proxy.User is { Length: > 0 };
        await stream.WriteAsync(
            (withPassword ? new byte[] { 0x05, 0x02, 0x00, 0x02 } : new byte[] { 0x05, 0x01, 0x00 }),
            cancellationToken).ConfigureAwait(false);

        var choice = new byte[2];
        // The proxy answers with its version and the single method it picked.
        await stream.ReadExactlyAsync(choice, cancellationToken).ConfigureAwait(false);
        if (choice[0] != 0x05)
            throw new SshConnectException($"{proxy.Host}:{proxy.Port} is not a SOCKS5 proxy.");

        // Sign-in happens only when the proxy picked 0x02 and that method was offered.
        if (choice[1] == 0x02 && withPassword)
        {
            var user = Encoding.UTF8.GetBytes(proxy.User!);
            var password = Encoding.UTF8.GetBytes(proxy.Password ?? "");
            if (user.Length > 255 || password.Length > 255)
                throw new SshConnectException("The proxy's user name or password is too long for SOCKS5.");

            // The sign-in is version 1 followed by the user name and the password, each led by a
            // one-byte length, which is why both are capped at 255 bytes. The status reply reuses
            // choice, and a second byte of 0 means success.
            byte[] signIn = [0x01, (byte)user.Length, .. user, (byte)password.Length, .. password];
            await stream.WriteAsync(signIn, cancellationToken).ConfigureAwait(false);
            await stream.ReadExactlyAsync(choice, cancellationToken).ConfigureAwait(false);
            if (choice[1] != 0x00)
                throw new SshConnectException("The proxy refused the user name and password.");
        }
        else if (choice[1] != 0x00)
        {
            throw new SshConnectException(withPassword
                ? "The proxy accepts no way of signing in that this program has."
                : "The proxy wants a user name and password.");
        }

        var name = Encoding.ASCII.GetBytes(host);
        if (name.Length > 255)
            throw new SshConnectException("The server's name is too long for SOCKS5.");
        var destination = new byte[2];
        // The port goes out big-endian: 22 becomes 0x00 0x16.
        BinaryPrimitives.WriteUInt16BigEndian(destination, (ushort)port);

        // Ask for a connection to the server by name; the proxy resolves it.
        byte[] request = [0x05, 0x01, 0x00, 0x03, (byte)name.Length, .. name, .. destination];
        await stream.WriteAsync(request, cancellationToken).ConfigureAwait(false);

        var reply = new byte[4];
        // The first four bytes of the reply are the version, a status (0 means success), a
        // reserved byte and the address type.
        await stream.ReadExactlyAsync(reply, cancellationToken).ConfigureAwait(false);
        if (reply[1] != 0x00)
        {
            var reason = reply[1] switch
            {
                2 => "its rules do not allow it.",
                3 => "the network is unreachable.",
                4 => "the host is unreachable.",
                5 => "the connection was refused.",
                6 => "it took too long.",
                _ => $"error {reply[1]}."
            };
            throw new SshConnectException($"The proxy could not connect to the server: {reason}");
        }

        // Skip the bound address and port that end the proxy's reply.
        var ahead = reply[3] switch
        {
            0x01 => 4,
            0x04 => 16,
            0x03 => await ReadByteAsync(stream, cancellationToken).ConfigureAwait(false),
            _ => throw new SshConnectException("The proxy's answer cannot be read.")
        };
        await stream.ReadExactlyAsync(new byte[ahead + 2], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// ReadExactlyAsync throws EndOfStreamException if the stream ends before the byte arrives.
    /// </summary>
    private static async Task<int> ReadByteAsync(Stream stream, CancellationToken cancellationToken)
    {
        var one = new byte[1];
        await stream.ReadExactlyAsync(one, cancellationToken).ConfigureAwait(false);
        return one[0];
    }

    /// <summary>An HTTP CONNECT request, with Basic sign-in when a user name is given.</summary>
    private static async Task HttpAsync(
        Stream stream, string host, int port, ProxySettings proxy, CancellationToken cancellationToken)
    {
        // A host containing a colon is taken to be an IPv6 literal and is bracketed: "::1" with
        // port 22 becomes "[::1]:22".
        var target = host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";
        var request = new StringBuilder($"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n");
        // The Basic credentials are "user:password" in Base64; a null password concatenates as
        // empty.
        if (proxy.User is { Length: > 0 })
            request.Append("Proxy-Authorization: Basic ")
                   .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(proxy.User + ":" + proxy.Password)))
                   .Append("\r\n");
        request.Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request.ToString()), cancellationToken).ConfigureAwait(false);

        // Read until the end of the reply's head – the CONNECT has no body worth reading.
        var header = new StringBuilder();
        // The head is read one byte at a time, so no byte sent by the server after the blank line
        // is consumed. Each byte becomes one char, and a head longer than 16 KiB means the peer is
        // not an HTTP proxy.
        while (!header.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            header.Append((char)await ReadByteAsync(stream, cancellationToken).ConfigureAwait(false));
            if (header.Length > 16 * 1024)
                throw new SshConnectException($"{proxy.Host}:{proxy.Port} is not an HTTP proxy.");
        }

        // The status line splits on spaces: "HTTP/1.1 200 Connection established" gives "HTTP/1.1"
        // and then "200".
        var line = header.ToString().Split("\r\n")[0].Split(' ');
        if (line.Length < 2 || !line[0].StartsWith("HTTP/", StringComparison.Ordinal))
            throw new SshConnectException($"{proxy.Host}:{proxy.Port} is not an HTTP proxy.");
        // Any code other than 200 fails; a 403 would be reported as "403 Forbidden" when the proxy
        // sends that reason text.
        if (line[1] != "200")
            throw new SshConnectException(line[1] == "407"
                ? "The proxy wants a user name and password (or refused the ones given)."
                : $"The proxy would not connect to the server: {string.Join(' ', line.Skip(1))}.");
    }
}
