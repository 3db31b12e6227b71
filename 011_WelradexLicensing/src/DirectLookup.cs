using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Welradex.Licensing;

/// <summary>
/// Resolves names for <c>SocketsHttpHandler</c> when the framework resolver has failed -
/// and only then. See <see cref="LicenseLookup"/> for why this exists and for why the
/// connection is still pinned to the name the certificate has to name.
/// </summary>
internal sealed class DirectLookup
{
    /// <summary>QTYPE A.</summary>
    private const ushort TypeA = 1;

    /// <summary>QTYPE AAAA.</summary>
    private const ushort TypeAaaa = 28;

    // Test seams. The framework lookup is passed in because DnsEndPoint.Host is not
    // publicly settable and cannot be forced down a path that works; the resolvers
    // are fed in by whatever lists them; and the notice goes to the standard error
    // stream or the test.
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> _system;
    /// <summary>
    /// A function rather than a list, so the default instance sees every later UseResolvers call
    /// instead of the list that held when it was built.
    /// </summary>
    private readonly Func<IReadOnlyList<IPEndPoint>> _resolvers;
    private readonly Action<string> _notice;
    private readonly TimeSpan _timeout;

    public DirectLookup(
        Func<string, CancellationToken, Task<IPAddress[]>>? system = null,
        IReadOnlyList<IPEndPoint>? resolvers = null,
        Action<string>? notice = null,
        TimeSpan? timeout = null)
    {
        _system = system ?? ((host, cancellationToken) => Dns.GetHostAddressesAsync(host, cancellationToken));
        // Every configured address is asked on port 53, the standard DNS port.
        _resolvers = resolvers is null
            ? () => [.. LicenseLookup.Resolvers.Select(address => new IPEndPoint(address, 53))]
            : () => resolvers;
        _notice = notice ?? Console.Error.WriteLine;
        _timeout = timeout ?? TimeSpan.FromSeconds(3);
    }

    /// <summary>
    /// A handler that resolves its own connections: through the name system, and, if that
    /// fails, directly through the resolvers.
    /// </summary>
    public SocketsHttpHandler Handler() => new()
    {
        ConnectCallback = ConnectAsync
    };

    /// <summary>
    /// Connects to each resolved address in turn until one accepts, with the name
    /// resolved here, with a fallback. A literal address is connected to as it is.
    /// </summary>
    public async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var endpoint = context.DnsEndPoint;

        // Only the host the request itself names - not a proxy's - may be asked about
        // directly.
        var askDirectly = string.Equals(
            context.InitialRequestMessage.RequestUri?.IdnHost,
            endpoint.Host,
            StringComparison.OrdinalIgnoreCase);

        // A literal address skips resolution entirely, so neither the system resolver nor the
        // direct fallback is ever asked about it.
        var addresses = IPAddress.TryParse(endpoint.Host, out _)
            ? [IPAddress.Parse(endpoint.Host)]
            : await ResolveAsync(endpoint.Host, askDirectly, cancellationToken).ConfigureAwait(false);

        // Only socket errors are kept, so when every address refuses, the last refusal is what the
        // caller sees.
        SocketException? last = null;
        foreach (var address in addresses)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };
            try
            {
                await socket.ConnectAsync(new IPEndPoint(address, endpoint.Port), cancellationToken)
                            .ConfigureAwait(false);

                // The stream owns the socket from here: the handler disposes it when the
                // connection closes.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (SocketException exception)
            {
                socket.Dispose();
                last = exception;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        // Reached with last still null only when resolution gave no addresses at all.
        throw last ?? new SocketException((int)SocketError.HostNotFound);
    }

    /// <summary>
    /// The system resolver first, always. The resolvers only ever see a name this machine
    /// cannot resolve, and only when the request is to the host it names.
    /// </summary>
    public async Task<IPAddress[]> ResolveAsync(string host, bool askDirectly, CancellationToken cancellationToken)
    {
        SocketException failure;
        try
        {
            var found = await _system(host, cancellationToken).ConfigureAwait(false);
            if (found.Length > 0)
            {
                return found;
            }

            // An empty result counts as a failure, so the fallback gets its chance and the error
            // message still has something to quote.
            failure = new SocketException((int)SocketError.NoData);
        }
        catch (SocketException exception)
        {
            failure = exception;
        }

        var resolvers = _resolvers();
        // A proxy's host, an empty resolver list or a name that cannot be written as plain labels
        // rethrows the system's own error unchanged.
        if (!askDirectly || resolvers.Count == 0 || !Askable(host))
        {
            throw failure;
        }

        var (resolver, addresses) = await AskAsync(host, resolvers, cancellationToken).ConfigureAwait(false);
        if (resolver is null)
        {
            throw new HttpRequestException(
#if !NETFRAMEWORK
                HttpRequestError.NameResolutionError,
#endif
                $"{failure.Message}; {string.Join(", ", resolvers.Select(r => r.Address))} were asked directly too, and none answered",
                failure);
        }

        // Printed only after a direct answer, so a machine whose resolver works never sees it.
        _notice(
            $"Welradex: this machine could not look up {host} ({failure.Message}), " +
            $"so {resolver.Address} was asked directly and answered. The request went " +
            $"through - but this machine's own name resolution is not working, and " +
            $"that needs looking at.");
        return addresses;
    }

    /// <summary>
    /// Only names a DNS question carries as plain labels go out: letters, digits, hyphens
    /// and underscores, labels of 1 to 63 characters, 253 characters in all.
    /// </summary>
    private static bool Askable(string host)
    {
        // 253 characters is the longest name that still fits the 255-byte wire form with its
        // length bytes and root label.
        if (host.Length is 0 or > 253)
        {
            return false;
        }

        var labels = host.Split('.');
        return labels.All(label =>
            label.Length is > 0 and <= 63 &&
            label.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));
    }

    /// <summary>
    /// Asks the resolvers together - in the configured order, all of them at once -
    /// and takes the first to answer with addresses. Whoever loses to a faster one has
    /// its question and its socket cancelled.
    /// </summary>
    private async Task<(IPEndPoint? Resolver, IPAddress[] Addresses)> AskAsync(
        string host,
        IReadOnlyList<IPEndPoint> resolvers,
        CancellationToken cancellationToken)
    {
        // One budget for the whole race, not one for each resolver.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(_timeout);

        // Every question shares one token, so cancelling it ends all of the races still running,
        // and the timeout ends any that never answer.
        var pending = resolvers.Select(resolver => AskResolverAsync(resolver, host, limit.Token)).ToList();
        while (pending.Count > 0)
        {
            var first = await Task.WhenAny(pending).ConfigureAwait(false);
            pending.Remove(first);

            // Does not throw: each question turns its own errors and cancellation into an empty
            // answer.
            var (resolver, addresses) = await first.ConfigureAwait(false);
            if (addresses.Length > 0)
            {
                // The losers are wasted packets, not unfinished work the caller is behind.
                limit.Cancel();
                return (resolver, addresses);
            }
        }

        // Everyone refused or timed out - and if this method's own caller cancelled, that is
        // the error to report, not a failure to resolve the name.
        cancellationToken.ThrowIfCancellationRequested();
        // A null resolver tells the caller that nobody answered with addresses.
        return (null, []);
    }

    private static async Task<(IPEndPoint Resolver, IPAddress[] Addresses)> AskResolverAsync(
        IPEndPoint resolver,
        string host,
        CancellationToken cancellationToken)
    {
        try
        {
            using var socket = new Socket(resolver.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            await socket.ConnectAsync(resolver, cancellationToken).ConfigureAwait(false);

            var buffer = new byte[4096];
            // AAAA is asked only when A comes back empty, so a name with IPv4 addresses never
            // returns IPv6 ones.
            foreach (var type in new ushort[] { TypeA, TypeAaaa })
            {
                // A fresh random identifier for each question; Parse drops any reply that does not
                // carry it.
                var id = (ushort)RandomNumberGenerator.GetInt32(0, 65536);
                await socket.SendAsync(Query(id, host, type), SocketFlags.None, cancellationToken)
                            .ConfigureAwait(false);

                // One datagram is read per question; a non-matching reply makes Parse return
                // empty, and the next type is asked.
                var length = await socket.ReceiveAsync(buffer.AsMemory(), SocketFlags.None, cancellationToken)
                                         .ConfigureAwait(false);
                var found = Parse(buffer.AsSpan(0, length), id, type);
                if (found.Length > 0)
                {
                    return (resolver, found);
                }
            }
        }
        catch (Exception exception) when (
            exception is SocketException or OperationCanceledException or FormatException or ObjectDisposedException)
        {
            // A silent resolver, a refused packet, an odd answer or losing the race is an
            // empty answer from this resolver, not a failure of the lookup.
        }

        return (resolver, []);
    }

    // ------------------------------------------------------------------
    // The DNS wire format (RFC 1035), for the two questions this class asks: the
    // framework handler has no way of being pointed at a nameserver that is not the
    // system's. Kept small and in one place; records of other types and the name
    // compression of the answer are read past, never interpreted.
    // ------------------------------------------------------------------

    /// <summary>The question for a name: identifier, one question, and nothing else.</summary>
    internal static byte[] Query(ushort id, string host, ushort type)
    {
        // Header of 12 bytes, then one length byte per label plus the characters; the dots counted
        // in host.Length fill the length slots after the first, and the +2 covers the first length
        // byte and the root. For "a.bc": 12 + 4 + 2 + 4 = 22 bytes.
        var query = new byte[12 + host.Length + 2 + 4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(query, id);
        query[2] = 0x01; // recursion desired
        query[5] = 1;    // one question

        var at = 12;
        foreach (var label in host.Split('.'))
        {
            query[at++] = (byte)label.Length;
            foreach (var c in label)
            {
                // Askable has already limited the characters to ASCII, so casting each one to a
                // byte loses nothing.
                query[at++] = (byte)c;
            }
        }
        query[at++] = 0; // the root label

        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(at), type);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(at + 2), 1); // class IN
        return query;
    }

    /// <summary>
    /// The addresses of a matching response - empty for a different one, a failure, or
    /// nothing of that type. Throws on a malformed answer, which the caller asks past
    /// like any other bad datagram.
    /// </summary>
    internal static IPAddress[] Parse(ReadOnlySpan<byte> message, ushort id, ushort type)
    {
        // A truncated answer is treated as empty instead of retried over TCP.
        if (message.Length < 12 || System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(message) != id ||
            (message[2] & 0x80) == 0 || // a response
            (message[2] & 0x02) != 0 || // not truncated
            (message[3] & 0x0F) != 0) // NOERROR
        {
            return [];
        }

        var questions = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(message[4..]);
        var answers = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(message[6..]);
        var p = 12;
        // Questions are skipped by count, not checked against the name that was asked.
        for (var i = 0; i < questions; i++)
        {
            // The question's type and class, after its name.
            p = SkipName(message, p) + 4;
        }

        var found = new List<IPAddress>();
        for (var i = 0; i < answers; i++)
        {
            p = SkipName(message, p);
            if (p + 10 > message.Length)
            {
                throw new FormatException("the answer ends in the middle of a record");
            }

            var recordType = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(message[p..]);
            var recordClass = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(message[(p + 2)..]);
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(message[(p + 8)..]);
            p += 10;
            if (p + length > message.Length)
            {
                throw new FormatException("the answer ends in the middle of a record");
            }

            // The length check keeps a record of the right type but the wrong size from becoming
            // an address.
            if (recordType == type && recordClass == 1 && length == (type == TypeA ? 4 : 16))
            {
                found.Add(new IPAddress(message.Slice(p, length).ToArray()));
            }

            p += length;
        }

        return [.. found];
    }

    /// <summary>The offset just past a name - three shapes (RFC 1035 4.1.4): labels
    /// ending with the root, a pointer, or labels ending with a pointer.</summary>
    private static int SkipName(ReadOnlySpan<byte> message, int at)
    {
        while (true)
        {
            if (at >= message.Length)
            {
                throw new FormatException("the answer ends in the middle of a name");
            }

            var first = message[at];
            if (first == 0)
            {
                return at + 1; // the root
            }

            if ((first & 0xC0) == 0xC0)
            {
                // A pointer's target is never followed, so a pointer loop cannot stall the parse.
                return at + 2; // a pointer: two bytes, and never anything after it
            }

            // A label length byte plus its characters; for 3 followed by "www", at moves ahead by
            // 4.
            at += first + 1;
        }
    }

    /// <summary>The shared default: the configured resolvers, a three-second budget.</summary>
    public static readonly DirectLookup Default = new();
}
