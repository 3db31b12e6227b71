/*
 * Handles one HTTP/1.1 exchange over a raw stream: it reads a Content-Length body and writes a
 * single response head with an optional body. RespondAsync is the core writer, and JsonAsync,
 * ErrorAsync and TextAsync encode their payloads and pass them through it. WriteRawAsync writes a
 * head the caller has built. The Responded flag is state shared by these methods: once it is set,
 * later RespondAsync calls write nothing.
 */
namespace ValroVel.Server.Net;

using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// One request/response exchange.  Sends exactly one complete response; after a 101 the same stream is
/// handed to the WebSocket — there is nothing else on the wire.
/// </summary>
internal sealed class HttpContext(HttpRequest request, Stream stream, byte[]? leftover = null)
{
    /// <summary>
    /// One token source is created per call, so these 30 seconds bound the whole body read, not
    /// each chunk.
    /// </summary>
    private static readonly TimeSpan BodyTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Bytes already read past the request head; they are the start of the body.
    /// </summary>
    private byte[]? _leftover = leftover;

    public HttpRequest Request { get; } = request;

    public Stream Stream { get; } = stream;

    /// <summary>
    /// Reads the body up to <paramref name="limit"/> bytes.  Sets the status (413) and returns null when
    /// it will not fit — before reading, so an oversized body is never buffered.
    /// </summary>
    public async Task<byte[]?> ReadBodyAsync(int limit)
    {
        long length = Request.ContentLength;
        if (length > limit)
        {
            await ErrorAsync(413, "too_large", "The request body is too large.");
            return null;
        }
        using var buffer = new MemoryStream();
        byte[] already = _leftover ?? [];
        // Leftover bytes beyond the declared length are dropped: with a length of 100 and 150
        // leftover bytes, only 100 are kept.
        buffer.Write(already, 0, (int)Math.Min(already.Length, length));
        using var timeout = new CancellationTokenSource(BodyTimeout);
        var chunk = new byte[16384];
        while (buffer.Length < length)
        {
            // Each read is capped at the bytes still owed, so nothing past the body is consumed.
            // With a length of 40000 and 1000 leftover bytes, full reads take 16384, 16384, then
            // 6232.
            int n = await Stream.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, length - buffer.Length)), timeout.Token);
            if (n == 0)
                throw new IOException("The client closed the connection before the end of the body.");
            buffer.Write(chunk, 0, n);
        }
        // The body is stored on the request as well as returned, so later handlers can use it
        // without reading again.
        return Request.Body = buffer.ToArray();
    }

    public bool Responded { get; private set; }

    public int Status { get; private set; }

    /// <summary>
    /// Codes not listed get the generic phrase "Status".
    /// </summary>
    public static string ReasonPhrase(int status) => status switch
    {
        101 => "Switching Protocols",
        200 => "OK",
        204 => "No Content",
        302 => "Found",
        304 => "Not Modified",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        408 => "Request Timeout",
        413 => "Content Too Large",
        426 => "Upgrade Required",
        429 => "Too Many Requests",
        500 => "Internal Server Error",
        501 => "Not Implemented",
        503 => "Service Unavailable",
        _ => "Status",
    };

    public async Task RespondAsync(int status, string? contentType, ReadOnlyMemory<byte> body, IEnumerable<KeyValuePair<string, string>>? headers = null)
    {
        // Only the first response reaches the wire, so a later error call after a reply cannot add
        // a second head.
        if (Responded)
            return;
        Responded = true;
        Status = status;
        // The keys are case-insensitive, so caller headers replace these defaults instead of
        // sending duplicates.
        var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Cache-Control"] = "no-store",
            ["X-Content-Type-Options"] = "nosniff",
            ["Referrer-Policy"] = "no-referrer",
        };
        if (headers is not null)
            foreach (var (name, value) in headers)
                all[name] = value;
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(status.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(ReasonPhrase(status)).Append("\r\n");
        // Content-Type, Content-Length and Connection are set after the caller's headers, so they
        // override any caller values.
        if (contentType is not null)
            all["Content-Type"] = contentType;
        // HEAD returns the headers a GET would — including the length — with no body (RFC 9110 §9.3.2).
        bool sendBody = Request.Method != "HEAD" && status is not 204 and not 304;
        // HEAD keeps the real body length, but 204 and 304 always report 0.
        all["Content-Length"] = (status is 204 or 304 ? 0 : body.Length).ToString(CultureInfo.InvariantCulture);
        all["Connection"] = "close";
        foreach (var (name, value) in all)
            sb.Append(name).Append(": ").Append(value).Append("\r\n");
        sb.Append("\r\n");
        // The head is ASCII-encoded, so any non-ASCII character in a header value is sent as '?'.
        await Stream.WriteAsync(Encoding.ASCII.GetBytes(sb.ToString()));
        if (sendBody && body.Length > 0)
            await Stream.WriteAsync(body);
        await Stream.FlushAsync();
    }

    public Task JsonAsync(int status, JsonNode body, IEnumerable<KeyValuePair<string, string>>? headers = null) =>
        RespondAsync(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body.ToJsonString()), headers);

    public Task ErrorAsync(int status, string code, string message, IEnumerable<KeyValuePair<string, string>>? headers = null) =>
        JsonAsync(status, new JsonObject { ["ok"] = false, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, headers);

    public Task TextAsync(int status, string text) =>
        RespondAsync(status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));

    /// <summary>Sends a raw response head (the 101 Switching Protocols head), then the stream is taken.</summary>
    public async Task WriteRawAsync(string head)
    {
        // Setting Responded makes later RespondAsync calls no-ops, so nothing is written over the
        // upgraded stream.
        Responded = true;
        Status = 101;
        await Stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await Stream.FlushAsync();
    }
}
