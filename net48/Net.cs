// Sockets, TLS and WebSockets of newer .NET that .NET Framework lacks: connecting with a cancellation token, Unix
// domain sockets, TLS set up from options, WebSocket sending and receiving from memory, the WebSocket client's
// keep-alive, which there is kept for the code that sets it and not used (the framework's own client decides it), and
// the certificate checks of the WebSocket client and the HTTP handler, applied where the framework has a place for them.
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text;

namespace System.Net.Security
{
    internal sealed class SslClientAuthenticationOptions
    {
        public string? TargetHost { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; }
        public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
    }
}

// In the namespace every file has, so that code naming System.Net.Security's types in full finds it too.
namespace System
{
    using System.Net.Security;

    internal static class SslPolyfill
    {
        extension(SslStream stream)
        {
            public Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken cancellationToken)
            {
                // .NET Framework takes the certificate check when the stream is made; Mono's stream takes it later too,
                // through the method its own constructor calls.
                if (options.RemoteCertificateValidationCallback is { } check)
                    typeof(SslStream).GetMethod("SetAndVerifyValidationCallback", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(stream, [check]);
                // None leaves the choice to the system, as in .NET.
                var protocols = options.EnabledSslProtocols == SslProtocols.None ? SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls : options.EnabledSslProtocols;
                return stream.AuthenticateAsClientAsync(options.TargetHost ?? "", null, protocols, false).WaitAsync(cancellationToken);
            }
        }
    }
}

namespace System.Net.Sockets
{
    /// <summary>The path of a Unix domain socket, as sockaddr_un holds it: the family, then the path and a zero.</summary>
    internal sealed class UnixDomainSocketEndPoint(string path) : EndPoint
    {
        public override AddressFamily AddressFamily => AddressFamily.Unix;

        public override SocketAddress Serialize()
        {
            byte[] bytes = Encoding.UTF8.GetBytes(path);
            var address = new SocketAddress(AddressFamily.Unix, 2 + bytes.Length + 1);
            for (int i = 0; i < bytes.Length; i++) address[2 + i] = bytes[i];
            return address;
        }

        public override EndPoint Create(SocketAddress socketAddress)
        {
            var bytes = new byte[socketAddress.Size - 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = socketAddress[2 + i];
            return new UnixDomainSocketEndPoint(Encoding.UTF8.GetString(bytes).TrimEnd('\0'));
        }

        public override string ToString() => path;
    }

    internal static class SocketsPolyfill
    {
        extension(Socket socket)
        {
            public async ValueTask ConnectAsync(string host, int port, CancellationToken cancellationToken)
            {
                // A cancelled connection attempt goes no further: closing the socket ends it.
                using (cancellationToken.Register(socket.Dispose))
                    await socket.ConnectAsync(host, port).WaitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}

namespace System.Net.WebSockets
{
    internal readonly struct ValueWebSocketReceiveResult(int count, WebSocketMessageType messageType, bool endOfMessage)
    {
        public int Count { get; } = count;
        public WebSocketMessageType MessageType { get; } = messageType;
        public bool EndOfMessage { get; } = endOfMessage;
    }

    internal static class WebSocketsPolyfill
    {
        internal static readonly ConditionalWeakTable<object, object?> Kept = new();

        extension(WebSocket socket)
        {
            public async ValueTask SendAsync(ReadOnlyMemory<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken) =>
                await socket.SendAsync(MemoryMarshal.TryGetArray(buffer, out var segment) ? segment : new ArraySegment<byte>(buffer.ToArray()),
                    messageType, endOfMessage, cancellationToken).ConfigureAwait(false);

            public async ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
            {
                // Memory that is no array's is filled from one.
                bool whole = MemoryMarshal.TryGetArray<byte>(buffer, out var segment);
                if (!whole) segment = new ArraySegment<byte>(new byte[buffer.Length]);
                var result = await socket.ReceiveAsync(segment, cancellationToken).ConfigureAwait(false);
                if (!whole) segment.AsMemory(0, result.Count).CopyTo(buffer);
                return new ValueWebSocketReceiveResult(result.Count, result.MessageType, result.EndOfMessage);
            }
        }

        extension(ClientWebSocketOptions options)
        {
            public TimeSpan KeepAliveTimeout
            {
                get => Kept.TryGetValue(options, out var value) && value is TimeSpan timeout ? timeout : Threading.Timeout.InfiniteTimeSpan;
                set => Keep(options, value);
            }

            /// <summary>
            /// The framework's client has no check of its own: it asks the ServicePointManager's, as Mono's does once
            /// its TLS defaults say so. That check hands a connection to the one set here, in the flow that opens it.
            /// </summary>
            public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback
            {
                get => Check.Value;
                set
                {
                    Check.Value = value;
                    AskServicePointManager();
                }
            }
        }

        private static readonly AsyncLocal<RemoteCertificateValidationCallback?> Check = new();
        private static bool _asked;

        private static void AskServicePointManager()
        {
            if (_asked) return;
            _asked = true;
            // Where no check was set, the system's own decides, as by default.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                Check.Value is { } check ? check(sender, certificate, chain, errors) : errors == SslPolicyErrors.None;
            var mono = Type.GetType("Mono.Security.Interface.MonoTlsSettings, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            if (mono?.GetProperty("DefaultSettings")?.GetValue(null) is { } defaults)
                mono.GetProperty("UseServicePointManagerCallback")?.SetValue(defaults, (bool?)true);
        }

        internal static void Keep(object owner, object? value)
        {
            Kept.Remove(owner);
            Kept.Add(owner, value);
        }
    }
}

namespace System.Net.Http
{
    internal static class SslOptionsPolyfill
    {
        extension(SocketsHttpHandler handler)
        {
            /// <summary>Of the options, the certificate check is applied, through the framework handler's own.</summary>
            public SslClientAuthenticationOptions SslOptions
            {
                get => WebSockets.WebSocketsPolyfill.Kept.TryGetValue(handler, out var value) && value is SslClientAuthenticationOptions ssl ? ssl : new();
                set
                {
                    WebSockets.WebSocketsPolyfill.Keep(handler, value);
                    if (value.RemoteCertificateValidationCallback is { } check)
                        handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => check(request, certificate, chain, errors);
                }
            }
        }
    }
}
