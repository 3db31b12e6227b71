// Networking of newer .NET that .NET Framework lacks. SocketsHttpHandler has its shape only: there the framework's
// own handler makes every connection and cannot be handed one, so ConnectCallback is kept for the code that sets it
// and not called, and names are looked up by the system as .NET Framework does.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace System.Net.Http
{
    internal sealed class SocketsHttpHandler : HttpClientHandler
    {
        public Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? ConnectCallback { get; set; }
    }

    internal sealed class SocketsHttpConnectionContext(DnsEndPoint endPoint, HttpRequestMessage request)
    {
        public DnsEndPoint DnsEndPoint { get; } = endPoint;
        public HttpRequestMessage InitialRequestMessage { get; } = request;
    }

    /// <summary>What kind of failure an HttpRequestException is; .NET Framework never says, so it reads Unknown there.</summary>
    internal enum HttpRequestError
    {
        Unknown = 0,
        NameResolutionError,
        ConnectionError,
        SecureConnectionError,
        HttpProtocolError,
        ExtendedConnectNotSupported,
        VersionNegotiationError,
        UserAuthenticationError,
        ProxyTunnelError,
        InvalidResponse,
        ResponseEnded,
        ConfigurationLimitExceeded,
    }

    internal static class HttpPolyfill
    {
        extension(HttpRequestException exception)
        {
            public HttpRequestError HttpRequestError => HttpRequestError.Unknown;
        }
    }
}

namespace System.Net
{
    internal static class NetPolyfill
    {
        extension(Dns)
        {
            public static Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, CancellationToken cancellationToken) =>
                Dns.GetHostAddressesAsync(hostNameOrAddress).WaitAsync(cancellationToken);
        }

        extension(Socket socket)
        {
            public async ValueTask<int> SendAsync(ReadOnlyMemory<byte> buffer, SocketFlags socketFlags, CancellationToken cancellationToken) =>
                await socket.SendAsync(Segment(buffer), socketFlags).WaitAsync(cancellationToken).ConfigureAwait(false);

            public async ValueTask<int> ReceiveAsync(Memory<byte> buffer, SocketFlags socketFlags, CancellationToken cancellationToken)
            {
                if (MemoryMarshal.TryGetArray<byte>(buffer, out var segment))
                    return await socket.ReceiveAsync(segment, socketFlags).WaitAsync(cancellationToken).ConfigureAwait(false);
                // Memory that is no array's is filled from one.
                var copy = new byte[buffer.Length];
                int read = await socket.ReceiveAsync(new ArraySegment<byte>(copy), socketFlags).WaitAsync(cancellationToken).ConfigureAwait(false);
                copy.AsMemory(0, read).CopyTo(buffer);
                return read;
            }
        }

        private static ArraySegment<byte> Segment(ReadOnlyMemory<byte> buffer) =>
            MemoryMarshal.TryGetArray(buffer, out var segment) ? segment : new ArraySegment<byte>(buffer.ToArray());
    }
}
