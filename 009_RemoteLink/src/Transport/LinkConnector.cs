using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Remote.Link.Transport;

/// <summary>
/// A Gateway's address: a host, or a full URL. A bare host gets the
/// Gateway's own default port.
/// </summary>
public sealed record GatewayAddress(Uri Base)
{
    /// <summary>
    /// Used only for an address given without a scheme.
    /// </summary>
    public const int DefaultPort = 5631;

    public static GatewayAddress Parse(string text)
    {
        text = text.Trim();
        if (text.Length == 0) throw new FormatException("The Gateway's address is empty.");
        var hasScheme = text.Contains("://", StringComparison.Ordinal);
        // Text without "://" is read as https, so a plain host parses as an absolute URI.
        if (!hasScheme) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http" or "wss" or "ws") ||
            uri.Host.Length == 0) throw new FormatException($"\"{text}\" is not an address of a Gateway.");
        // ws and wss are stored as http and https, and Socket turns them back. Query and fragment
        // are dropped.
        var builder = new UriBuilder(uri)
        {
            Scheme = uri.Scheme is "http" or "ws" ? "http" : "https",
            Query = string.Empty,
            Fragment = string.Empty,
        };
        // A bare host gets the Gateway's default port; a URL without a port
        // keeps its scheme's own.
        if (!hasScheme && uri.IsDefaultPort) builder.Port = DefaultPort;
        else if (uri.IsDefaultPort) builder.Port = -1;
        // Relative paths resolve against the last segment. With a base path of "/gw", "api"
        // becomes "/api"; with "/gw/" it becomes "/gw/api".
        if (!builder.Path.EndsWith('/')) builder.Path += "/";
        return new GatewayAddress(builder.Uri);
    }

    /// <summary>
    /// A path starting with "/" replaces the base path instead of joining it.
    /// </summary>
    public Uri Http(string path) => new(Base, path);

    public Uri Socket(string pathAndQuery)
    {
        var uri = new Uri(Base, pathAndQuery);
        var builder = new UriBuilder(uri) { Scheme = uri.Scheme == "http" ? "ws" : "wss" };
        // A default port is left out of the URI text, so 443 under wss is not written.
        if (uri.IsDefaultPort) builder.Port = -1;
        return builder.Uri;
    }

    /// <summary>The address a person gave, for places that show it back.</summary>
    public override string ToString() => Base.AbsolutePath == "/" ? Base.GetLeftPart(UriPartial.Authority) : Base.ToString().TrimEnd('/');
}

/// <summary>
/// How a connection decides a certificate: when any is accepted, every
/// certificate passes; a pinned SHA-256 of the certificate decides alone
/// when given; otherwise every problem the system reports refuses.
/// </summary>
public sealed record CertificatePolicy(string? PinnedSha256, bool AcceptAny)
{
    public static CertificatePolicy Default { get; } = new(null, false);

    /// <summary>Accepts any certificate.</summary>
    public static CertificatePolicy AnyCertificate { get; } = new(null, true);

    /// <summary>
    /// Fingerprint yields lowercase hex with no separators and the comparison is exact. A pin must
    /// therefore be 64 hex digits without colons or spaces.
    /// </summary>
    public static CertificatePolicy Pinned(string sha256) => new(sha256.ToLowerInvariant(), false);

    public static string Fingerprint(X509Certificate certificate) =>
        Convert.ToHexStringLower(SHA256.HashData(certificate.GetRawCertData()));

    public RemoteCertificateValidationCallback Callback(Action<X509Certificate, SslPolicyErrors>? seen = null) =>
        (_, certificate, _, errors) =>
        {
            // Called for every certificate before the decision, including refused ones. The
            // certificate passed may be null.
            seen?.Invoke(certificate!, errors);
            if (AcceptAny) return true;
            // With a pin, errors the system reports, such as an untrusted chain or a wrong name,
            // are ignored. Only the hash decides.
            if (PinnedSha256 is not null) return certificate is not null && Fingerprint(certificate) == PinnedSha256;
            return errors == SslPolicyErrors.None;
        };
}

public static class LinkConnector
{
    /// <summary>The client's WebSocket, validating per <paramref name="policy"/>.</summary>
    public static async Task<ClientWebSocket> OpenAsync(Uri address, CertificatePolicy policy,
        CancellationToken cancel, IReadOnlyDictionary<string, string>? headers = null, Action<X509Certificate, SslPolicyErrors>? seen = null)
    {
        var socket = new ClientWebSocket();
        // A ping goes out every 20 seconds.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // A connection whose peer stops answering is closed.
        socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(20);
        socket.Options.RemoteCertificateValidationCallback = policy.Callback(seen);
        socket.Options.SetRequestHeader("User-Agent", "Remote-Link/1");
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            socket.Options.SetRequestHeader(name, value);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // Connecting gives up after 20 seconds even if the caller's token never fires.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await socket.ConnectAsync(address, timeout.Token);
            return socket;
        }
        catch
        {
            // On any failure the socket is disposed here. On success the caller owns it.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>One direct-mode host, as "host:port" or a full URL, with port 5633 by default.</summary>
    public static Uri DirectAddress(string host, int port = 5633)
    {
        var text = host.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "wss://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) throw new FormatException($"\"{host}\" is not an address.");
        // The path is always /link/direct and any scheme becomes wss. A port is filled in only
        // when the address used its scheme's default, so a plain host gets 5633.
        var builder = new UriBuilder(uri) { Scheme = "wss", Path = "/link/direct", Query = string.Empty };
        if (uri.IsDefaultPort) builder.Port = port;
        return builder.Uri;
    }
}

/// <summary>
/// The data channels' reliable transport: one binary WebSocket message is
/// one record.
/// </summary>
public sealed class WebSocketRecordTransport : IRecordTransport, IAsyncDisposable
{
    /// <summary>The largest record accepted either way.</summary>
    public const int MaxRecord = 1024 * 1024;

    private readonly WebSocket _socket;
    /// <summary>
    /// Disposed together with the transport, after the socket.
    /// </summary>
    private readonly IDisposable? _owner;

    public WebSocketRecordTransport(WebSocket socket, IDisposable? owner = null)
    {
        _socket = socket;
        _owner = owner;
    }

    public WebSocket Socket => _socket;

    public async ValueTask SendAsync(ReadOnlyMemory<byte> record, CancellationToken cancel)
    {
        // The same limit the receiving side applies to incoming records.
        if (record.Length > MaxRecord) throw new ArgumentException("A record is at most 1 MiB.", nameof(record));
        await _socket.SendAsync(record, WebSocketMessageType.Binary, endOfMessage: true, cancel);
    }

    // The buffer starts at 64 KiB and grows to what the largest record
    // needed, up to MaxRecord. The copy out is the record's own size.
    private byte[] _buffer = new byte[64 * 1024];

    /// <summary>The next record, or null when the peer closed or the connection ended.</summary>
    public async ValueTask<byte[]?> ReceiveAsync(CancellationToken cancel)
    {
        var length = 0;
        while (true)
        {
            if (length == _buffer.Length)
            {
                if (_buffer.Length >= MaxRecord)
                    throw new LinkProtocolException("too_large", "A record is longer than 1 MiB.");
                // 64 KiB doubles to 128, 256, 512 and 1024. A record that fills 1 MiB and goes on
                // is refused.
                Array.Resize(ref _buffer, Math.Min(_buffer.Length * 2, MaxRecord));
            }
            ValueWebSocketReceiveResult result;
            try
            {
                // The buffer is shared across calls, so only one receive may run at a time.
                result = await _socket.ReceiveAsync(_buffer.AsMemory(length), cancel);
            }
            catch (WebSocketException) when (_socket.State is WebSocketState.CloseReceived or WebSocketState.Closed or WebSocketState.Aborted)
            {
                // A socket the peer closed or that was aborted ends the stream.
                return null;
            }
            if (result.MessageType == WebSocketMessageType.Close) return null;
            if (result.MessageType != WebSocketMessageType.Binary)
                throw new LinkProtocolException("unexpected", "A data channel carries binary messages only.");
            length += result.Count;
            if (result.EndOfMessage) break;
        }
        // Copied so the record stays intact when the next receive reuses the buffer.
        return _buffer.AsSpan(0, length).ToArray();
    }

    /// <summary>Sends a close, giving up after three seconds.</summary>
    public async Task CloseAsync(string reason)
    {
        try
        {
            // In CloseReceived the peer has sent its close and ours is still owed.
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, Truncate(reason), timeout.Token);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException or IOException) { }
    }

    /// <summary>Ends the connection immediately, without asking.</summary>
    public void Abort() => _socket.Abort();

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        _owner?.Dispose();
        return ValueTask.CompletedTask;
    }

    private static string Truncate(string reason) => reason.Length <= 60 ? reason : reason[..60];
}
