namespace ValroVel.Server.Net;

using System.Globalization;
using System.Net;
using System.Text;

/// <summary>
/// An HTTP/1.1 request as the reactor saw it — the head parsed, the body read into <see cref="Body"/> on
/// demand.  No web framework: every header the protocol depends on is explicit below.
/// </summary>
internal sealed class HttpRequest
{
    public const int MaxHeadBytes = 16 * 1024;
    public const int MaxHeaders = 64;

    public required string Method { get; init; }

    /// <summary>
    /// The request target exactly as it appeared, query string included — the link-scope token is part
    /// of it.
    /// </summary>
    public required string Target { get; init; }

    /// <summary>The path alone, undecoded.</summary>
    public required string Path { get; init; }

    public required string QueryString { get; init; }

    /// <summary>
    /// Case-insensitive (<see cref="StringComparer.OrdinalIgnoreCase"/>).  A repeated header is joined with
    /// a comma, except the ones that may appear only once — those are rejected at parse.
    /// </summary>
    public required Dictionary<string, string> Headers { get; init; }

    public required IPAddress SocketAddress { get; init; }

    public byte[] Body { get; set; } = [];

    /// <summary>
    /// Stays 0 when no Content-Length header was sent.
    /// </summary>
    public long ContentLength { get; private init; }

    public string? Header(string name) => Headers.TryGetValue(name, out string? value) ? value : null;

    public bool IsHttps { get; set; }

    /// <summary>True when the request arrived on the agent/admin listener rather than the visitor one.</summary>
    public bool OnAgentListener { get; set; }

    /// <summary>The resolved client address — never the raw proxy chain.</summary>
    public IPAddress ClientAddress { get; set; } = IPAddress.None;

    /// <summary>Whether <see cref="ResolveClient"/> found the immediate peer in a trusted-proxy set.</summary>
    public bool FromProxy { get; private set; }

    /// <summary>For logs and the audit trail: the client, or "unknown" if none resolved.</summary>
    public string ClientIp => ClientAddress.Equals(IPAddress.None) ? "unknown" : ClientAddress.ToString();

    public string RateKey => IpAllowList.RateKey(ClientAddress);

    public Dictionary<string, string> Query() => ParsePairs(QueryString, UriDecode);

    /// <summary>The body as an urlencoded form.  Unknown fields are ignored.</summary>
    public Dictionary<string, string> Form() => ParsePairs(Encoding.UTF8.GetString(Body), WebUtilityDecode);

    private static Dictionary<string, string> ParsePairs(string pairs, Func<string, string> decode)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty pieces such as "a=1&&b=2" are dropped. A name with no '=' gets the value "".
        foreach (string pair in pairs.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = pair.IndexOf('=');
            string name = decode(equals < 0 ? pair : pair[..equals]);
            string value = equals < 0 ? "" : decode(pair[(equals + 1)..]);
            // A repeated name keeps its first value, so "a=1&a=2" gives a = "1".
            fields.TryAdd(name, value); // first wins
        }
        return fields;
    }

    /// <summary>
    /// '+' is replaced before unescaping, so "%2B" still decodes to a literal '+'.
    /// </summary>
    private static string UriDecode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

    private static string WebUtilityDecode(string value) => System.Net.WebUtility.UrlDecode(value) ?? "";

    /// <summary>
    /// Parses the bytes up to and including the first blank line.  Null on a request no browser or client
    /// library would send — those get a 400 and a closed connection, never a guess.
    /// </summary>
    public static HttpRequest? Parse(ReadOnlySpan<byte> head, System.Net.IPAddress socketAddress, out string? error)
    {
        error = null;
        string text;
        // The decoder throws on invalid bytes, so a bad head is rejected instead of being silently
        // repaired.
        try { text = new UTF8Encoding(false, true).GetString(head); }
        catch (DecoderFallbackException) { error = "The request head is not UTF-8."; return null; }
        // The head ends in a blank line, so the last elements are empty and are skipped below.
        string[] lines = text.Split("\r\n");
        string[] request = lines[0].Split(' ');
        // The request line must be exactly three parts: a method of 1 to 10 uppercase ASCII
        // letters, a target of 1 to 4096 printable ASCII characters starting with '/', and
        // HTTP/1.1 or HTTP/1.0. Absolute-form targets and "*" fail here.
        if (request.Length != 3 || !(request[2] is "HTTP/1.1" or "HTTP/1.0") || request[0].Length is 0 or > 10 ||
            !request[0].All(char.IsAsciiLetterUpper) || request[1].Length is 0 or > 4096 || request[1][0] != '/' ||
            request[1].Any(c => c <= ' ' || c >= 0x7f))
        {
            error = "Malformed request line.";
            return null;
        }
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i];
            if (line.Length == 0)
                continue;
            // i is a line index that also counts skipped blank lines, so at most 64 header lines
            // get through.
            if (i > MaxHeaders)
            {
                error = "Too many headers.";
                return null;
            }
            int colon = line.IndexOf(':');
            // An empty name, a line that starts with whitespace (a folded continuation), or a name
            // with spaces or non-ASCII characters is rejected.
            if (colon <= 0 || line[0] is ' ' or '\t' || line[..colon].Any(c => c <= ' ' || c >= 0x7f))
            {
                error = "Malformed header line.";
                return null;
            }
            string name = line[..colon];
            string value = line[(colon + 1)..].Trim(' ', '\t');
            // Tab is the only control character allowed in a value.
            if (value.Any(c => c < ' ' && c != '\t'))
            {
                error = "Control characters in a header.";
                return null;
            }
            // A second Content-Length, Host, Authorization or Upgrade cannot be honoured just once, and RFC
            // 9112 §6.3 makes a request with a conflicting pair un-framable — so it is a 400.
            if (headers.TryGetValue(name, out string? existing))
            {
                foreach (string once in (string[])["Content-Length", "Host", "Authorization", "Upgrade"])
                    if (name.Equals(once, StringComparison.OrdinalIgnoreCase))
                    {
                        error = "Duplicate " + name + " header.";
                        return null;
                    }
                // Repeats are joined in arrival order, for example "a" then "b" gives "a, b".
                headers[name] = existing + ", " + value;
            }
            else
            {
                headers[name] = value;
            }
        }
        if (headers.ContainsKey("Transfer-Encoding"))
        {          // not supported
            error = "Transfer-Encoding is not accepted; send Content-Length.";
            return null;
        }
        long length = 0;
        // NumberStyles.None accepts digits only, so "+5", " 5" and "1,000" fail, as does any value
        // too large for a long.
        if (headers.TryGetValue("Content-Length", out string? lengthText) &&
            (!long.TryParse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture, out length) || length < 0))
        {
            error = "Invalid Content-Length.";
            return null;
        }
        string target = request[1];
        int q = target.IndexOf('?');
        string pathPart = q < 0 ? target : target[..q];
        // Checked on the raw path only; the query string is not inspected.
        if (pathPart.Contains("..") || pathPart.Contains('\\') || pathPart.Contains("//"))
        {
            error = "Invalid path.";
            return null;
        }
        return new HttpRequest
        {
            Method = request[0],
            Target = target,
            Path = pathPart,
            QueryString = q < 0 ? "" : target[(q + 1)..],
            Headers = headers,
            SocketAddress = socketAddress,
            ClientAddress = socketAddress,
            ContentLength = length,
        };
    }

    /// <summary>
    /// Decides the client address and TLS status.
    /// A <c>X-Forwarded-For</c> header is believed only when the immediate TCP peer is in
    /// <paramref name="trustedProxies"/>; otherwise the headers are hostile and are ignored wholesale.
    /// </summary>
    public void ResolveClient(IpAllowList trustedProxies, bool socketIsTls, bool cloudflare = false)
    {
        // A hop counts as a proxy if it is in the trusted set or, with Cloudflare handling on, in
        // the edge ranges.
        bool Proxy(System.Net.IPAddress address) =>
            trustedProxies.Contains(address) || (cloudflare && Cloudflare.Addresses.Contains(address));
        IsHttps = socketIsTls;
        FromProxy = Proxy(SocketAddress);
        if (!FromProxy)
        {
            ClientAddress = IpAllowList.Normalize(SocketAddress);
            return;
        }
        System.Net.IPAddress resolved = IpAllowList.Normalize(SocketAddress);
        if (Header("X-Forwarded-For") is { } chain)
        {                              // walking right to left until the first un-trusted hop
            string[] hops = chain.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A header with no entries at all resolves to no client instead of falling back to the
            // proxy.
            resolved = hops.Length == 0 ? System.Net.IPAddress.None : resolved;
            for (int i = hops.Length - 1; i >= 0; i--)
            {
                System.Net.IPAddress? hop = ParseForwarded(hops[i]);
                if (hop is null)
                {
                    resolved = System.Net.IPAddress.None; // an unparseable hop poisons the whole chain
                    break;
                }
                resolved = hop;
                if (!Proxy(hop))
                    break;
            }
        }
        else if (cloudflare && Header(Cloudflare.Header) is { } cfClient)
        {               // Cloudflare's own header, only when Cloudflare handling is on
            resolved = ParseForwarded(cfClient) ?? System.Net.IPAddress.None;
        }
        else if (Header("X-Real-IP") is { } realClient)
        {
            resolved = ParseForwarded(realClient) ?? System.Net.IPAddress.None;
        }
        ClientAddress = resolved;
        // This is honoured only from a proxy. Any value other than "https" marks the request plain
        // even on a TLS socket.
        if (Header("X-Forwarded-Proto") is { } proto)
            IsHttps = proto.Equals("https", StringComparison.OrdinalIgnoreCase);
    }

    private static System.Net.IPAddress? ParseForwarded(string entry)
    {
        if (!System.Net.IPEndPoint.TryParse(entry.Trim(), out var endpoint))
            return null;
        return IpAllowList.Normalize(endpoint.Address);
    }
}
