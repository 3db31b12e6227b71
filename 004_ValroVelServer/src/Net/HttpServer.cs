using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using ValroVel.Server.Configuration;
using ValroVel.Server.Support;

namespace ValroVel.Server.Net;

/// <summary>
/// The public face of the server. A plain HTTP/1.1 server over <see cref="Socket"/>: a socket per listening
/// endpoint, an accept loop per listener, a handler task per connection, IPv6 dual mode, SO_REUSEADDR outside Windows.
///
/// The connection cap is enforced here, not left to the OS. Beyond the cap plus a little headroom
/// (<see cref="Reserve"/>) a connection is closed without an answer. Within the headroom only a request that the
/// priority check lets through is served, such as a visitor sending a message; the rest get a 503. Each address is
/// allowed a number of simultaneous connections and a number of new ones per minute, so one box can exhaust neither.
///
/// Reconfiguring is <see cref="Apply"/> and <see cref="Listen"/>: the limits take effect on the next connection, and
/// new listeners are bound before the old ones are let go.
/// </summary>
internal sealed class HttpServer
{
    /// <summary>How long a connection gets to send the request line and the headers.</summary>
    private static readonly TimeSpan HeadTimeout = TimeSpan.FromSeconds(15);
    /// <summary>How long the TLS handshake gets before the connection is dropped.</summary>
    private static readonly TimeSpan TlsTimeout = TimeSpan.FromSeconds(10);

    private readonly Func<HttpContext, Task> _handler;
    private readonly Func<HttpRequest, bool> _priority;

    private readonly Dictionary<IPEndPoint, Listener> _listeners = new();
    private readonly object _sync = new();

    private readonly ConnectionCounter _perClient;
    private ServerConfig _config;
    private TlsCertificates? _tls;
    /// <summary>New connections an address may make in a minute — see <see cref="NewConnectionLimiter"/>.</summary>
    private RateLimiter _newConnections;
    /// <summary>Connections held in reserve beyond <see cref="ServerConfig.MaxConnections"/> — <see cref="Reserve"/>.</summary>
    private int _reserve;
    private int _open;
    private CancellationToken _stopping;

    public HttpServer(ServerConfig config, TlsCertificates? tls, Func<HttpContext, Task> handler,
        Func<HttpRequest, bool>? priority = null)
    {
        _config = config;
        _tls = tls;
        _handler = handler;
        // With no priority check, nothing gets through the headroom: past the cap, every request
        // gets a 503.
        _priority = priority ?? (_ => false);
        _perClient = new ConnectionCounter(int.MaxValue, config.MaxConnectionsPerIp);
        _newConnections = NewConnectionLimiter(config);
        _reserve = Reserve(config);
    }

    /// <summary>Connections held open right now.</summary>
    public int OpenConnections => Volatile.Read(ref _open);

    /// <summary>What is being listened on, as asked.</summary>
    public IReadOnlyList<IPEndPoint> Listening
    {
        get { lock (_sync) return [.. _listeners.Keys]; }
    }

    /// <summary>The endpoints taking agents.</summary>
    public IReadOnlyList<IPEndPoint> ListeningForAgents
    {
        get { lock (_sync) return _listeners.Where(listener => listener.Value.Agents).Select(listener => listener.Key).ToList(); }
    }

    /// <summary>The limiter for new connections per address, built from the configured rate per minute.</summary>
    private static RateLimiter NewConnectionLimiter(ServerConfig config) =>
        new(config.ConnectionsPerMinutePerIp, Math.Max(10, config.ConnectionsPerMinutePerIp / 2d));

    /// <summary>
    /// How many connections are allowed beyond <see cref="ServerConfig.MaxConnections"/>, so a request the priority
    /// check lets through is still answered.
    /// </summary>
    private static int Reserve(ServerConfig config) => Math.Max(20, config.MaxConnections / 50);

    /// <summary>
    /// Binds the listeners; <see cref="RunAsync"/> starts accepting on them. An endpoint in
    /// <see cref="ServerConfig.AgentListen"/> takes the agents.
    /// </summary>
    public void Start()
    {
        lock (_sync)
        {
            foreach (var endpoint in _config.AllListen)
                _listeners[endpoint] = new Listener(Bind(endpoint)) { Agents = _config.AgentListen.Contains(endpoint) };
        }
    }

    /// <summary>An endpoint bound the way every listener is bound.</summary>
    private Socket Bind(IPEndPoint endpoint)
    {
        var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            // An IPv6 any-address with DualMode is IPv4 too, so the same port is not bound twice on a dual-stack machine.
            if (endpoint.AddressFamily == AddressFamily.InterNetworkV6 && endpoint.Address.Equals(IPAddress.IPv6Any))
                socket.DualMode = true;
            // SO_REUSEADDR lets a restart take a port back while old connections linger; on Windows it would let
            // another process share the port, so it is left off there.
            if (!OperatingSystem.IsWindows())
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(endpoint);
            socket.Listen(512);
        }
        catch
        {
            // A socket that fails to bind or listen is disposed here before the exception goes on,
            // so Listen can retry the address without leaking it.
            socket.Dispose();
            throw;
        }

        // One line per address, not one collective "listening" — which addresses came and went, and which ones are
        // separated out for the agents, is what the log is for.
        var config = Volatile.Read(ref _config);
        Log.Info("listening", [("address", endpoint.ToString()), ("tls", Volatile.Read(ref _tls) is not null),
            ("for", !config.AgentsApart ? "everything" : config.AgentListen.Contains(endpoint) ? "the agents and the dashboard" : "the widget and the visitors")]);
        return socket;
    }

    /// <summary>
    /// Takes a new configuration and certificate set. Connections already open keep the configuration they were
    /// accepted under, and the new limits are in force from the next accept.
    /// </summary>
    public void Apply(ServerConfig config, TlsCertificates? tls)
    {
        // The limiter is replaced only when the rate changes, so a reload that changes something
        // else keeps the counts it already holds.
        if (config.ConnectionsPerMinutePerIp != Volatile.Read(ref _config).ConnectionsPerMinutePerIp)
            Volatile.Write(ref _newConnections, NewConnectionLimiter(config));
        // The counter reads its own limits — the new ones, for what it starts counting from now on.
        _perClient.MaxPerAddress = config.MaxConnectionsPerIp;
        Volatile.Write(ref _reserve, Reserve(config));
        Volatile.Write(ref _tls, tls);
        Volatile.Write(ref _config, config);
    }

    /// <summary>
    /// Makes the listening set match what the configuration is asking for, without dropping what it has already got.
    /// New addresses are bound first and leaving ones dropped last; if an address cannot be taken at all the call
    /// fails, and the addresses already in use are still there.
    /// </summary>
    public void Listen(IReadOnlyList<IPEndPoint> endpoints, IReadOnlyList<IPEndPoint> agents)
    {
        lock (_sync)
        {
            var wanted = endpoints.ToHashSet();
            var leaving = _listeners.Keys.Where(endpoint => !wanted.Contains(endpoint)).ToList();
            var added = new Dictionary<IPEndPoint, Socket>();
            // Every address is tried; the ones that work keep their socket and the ones that do not are tried again
            // below.
            var inUse = new List<IPEndPoint>();
            foreach (var endpoint in wanted.Where(endpoint => !_listeners.ContainsKey(endpoint)))
            {
                try { added[endpoint] = Bind(endpoint); }
                catch (SocketException)
                {
                    inUse.Add(endpoint);
                }
            }
            // An address that could not be taken may be held by a listener that is leaving, so the leaving listeners
            // are closed before the second try.
            var reBound = new List<IPEndPoint>();
            // Leaving listeners are closed early only when some address failed. A reload that
            // binds cleanly keeps them open until the new ones are in place.
            if (inUse.Count > 0)
                foreach (var endpoint in leaving)
                {
                    // Disposed but kept in _listeners, so the failure path below can find it and
                    // bind it again. Its accept loop ends on the disposed socket.
                    _listeners[endpoint].Socket.Dispose();
                    reBound.Add(endpoint);
                }
            try
            {
                foreach (var endpoint in inUse)
                    added[endpoint] = Bind(endpoint);
            }
            catch (SocketException failure)
            {
                // Some of the new addresses could not be taken, so nothing is changed: the new sockets are given back
                // and the closed listeners listen again.
                foreach (var socket in added.Values) socket.Dispose();
                // Only the listeners closed above are bound again, each keeping the Agents flag it
                // had.
                foreach (var endpoint in reBound)
                {
                    var agentsBefore = _listeners[endpoint].Agents;
                    try
                    {
                        var listener = StartListener(Bind(endpoint));
                        listener.Agents = agentsBefore;
                        _listeners[endpoint] = listener;
                    }
                    catch (SocketException stillTaken)
                    {
                        // It cannot be brought back, so it is no longer listening, and Listening must not say it is.
                        _listeners.Remove(endpoint);
                        Log.Error("an address could not be listened on again after a failed reload",
                            [("address", endpoint.ToString()), ("error", stillTaken.Message)]);
                    }
                }
                // Names only the addresses that are still unbound after the second try.
                throw new IOException($"Cannot listen on {string.Join(", ", inUse.Where(endpoint => !added.ContainsKey(endpoint)))}: {failure.Message}", failure);
            }
            // A leaving listener may already have been disposed above; disposing a socket a second
            // time has no effect.
            foreach (var endpoint in leaving)
            {
                _listeners[endpoint].Socket.Dispose();
                _listeners.Remove(endpoint);
                // The closing is the news here, not a warning that something has gone wrong.
                Log.Info("no longer listening", [("address", endpoint.ToString())]);
            }
            // Before RunAsync these get no accept loop; RunAsync starts one for every listener
            // present at that point.
            foreach (var (endpoint, socket) in added)
                _listeners[endpoint] = StartListener(socket);

            // Which endpoints take agents is the caller's to say, for the listeners that stay as for the new ones.
            foreach (var (endpoint, listener) in _listeners)
                listener.Agents = agents.Contains(endpoint);
        }
    }

    private Listener StartListener(Socket socket)
    {
        var listener = new Listener(socket);
        // _stopping is the default token until RunAsync sets it, and that token can never be
        // cancelled.
        if (_stopping.CanBeCanceled)
        {
            // Captured once, so this loop keeps the token that was set when it started.
            var stopping = _stopping;
            listener.Loop = Task.Run(() => AcceptLoopAsync(listener, stopping));
        }
        return listener;
    }

    /// <summary>
    /// Accepts on every listener until <paramref name="stopping"/>; then the listeners are closed and this returns
    /// when their accept loops have ended.
    /// </summary>
    public async Task RunAsync(CancellationToken stopping)
    {
        lock (_sync)
        {
            _stopping = stopping;
            foreach (var listener in _listeners.Values)
                listener.Loop = Task.Run(() => AcceptLoopAsync(listener, stopping));
        }

        // Disposing the sockets makes pending accepts end with ObjectDisposedException, which the
        // loops take as their end. The lock keeps this from interleaving with Listen.
        await using var registration = stopping.Register(() => { lock (_sync) foreach (var listener in _listeners.Values) listener.Socket.Dispose(); });

        try { await Task.Delay(Timeout.Infinite, stopping); } catch (OperationCanceledException) { }

        List<Task> loops;
        // Listeners that never got a loop have a null Loop and are skipped.
        lock (_sync) loops = _listeners.Values.Select(listener => listener.Loop).OfType<Task>().ToList();
        await Task.WhenAll(loops);
    }

    /// <summary>One listening endpoint, and whether the connections it takes are agents' — see <see cref="Agents"/>.</summary>
    private sealed class Listener
    {
        /// <summary>
        /// Whether the connections this endpoint takes are the agents'. Read at each accept, so a reload can change
        /// it without rebinding the socket.
        /// </summary>
        private volatile bool _agents;

        public Listener(Socket socket) => Socket = socket;

        public Socket Socket { get; }

        public Task? Loop { get; set; }

        public bool Agents { get => _agents; set => _agents = value; }
    }

    #region One connection

    /// <summary>The accept loop of one listener. Returns when the listener's socket is disposed.</summary>
    private async Task AcceptLoopAsync(Listener listener, CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            Socket client;
            try
            {
                client = await listener.Socket.AcceptAsync(stopping);
            }
            catch (Exception failure) when (failure is OperationCanceledException or ObjectDisposedException)
            {
                break;
            }
            catch (SocketException failure)
            {
                // A failed accept is logged and the loop goes on. Only cancellation or a disposed
                // socket ends it.
                Log.Debug("accept failed", [("error", failure.SocketErrorCode.ToString())]);
                continue;
            }

            // The connection is served by its own task, so one slow visitor never holds the accept loop.
            var agents = listener.Agents;
            _ = Task.Run(() => HandleConnectionAsync(client, agents, stopping));
        }
    }

    /// <summary>One connection, from the handshake to the last response sent on it.</summary>
    private async Task HandleConnectionAsync(Socket socket, bool agents, CancellationToken stopping)
    {
        // A socket with no IP endpoint is treated as IPAddress.None.
        var socketAddress = socket.RemoteEndPoint is IPEndPoint endpoint ? IpAllowList.Normalize(endpoint.Address) : IPAddress.None;
        // Read once per connection: a reload applies from the next accept, and one connection sees one configuration.
        var config = Volatile.Read(ref _config);
        var tls = Volatile.Read(ref _tls);
        var newConnections = Volatile.Read(ref _newConnections);
        var fromProxy = config.IsProxy(socketAddress);
        string? countedAs = null;
        Stream? stream = null;

        // Counted before any check, so every path, the rejected ones too, reaches the single
        // decrement in finally. A refused connection holds a slot until it is closed.
        var now = Interlocked.Increment(ref _open);
        try
        {
            // Turns off Nagle's algorithm so small responses go out without waiting to be
            // combined.
            socket.NoDelay = true;

            // Past the cap plus the reserve the socket is closed without an answer. With
            // MaxConnections 1000, the 1021st connection is dropped.
            if (now > config.MaxConnections + Volatile.Read(ref _reserve)) return;

            // Behind a proxy the socket address is the proxy's, and limiting on it would lump
            // every visitor together. Those connections are counted further down, once the head
            // names the client.
            if (!fromProxy)
            {
                var key = IpAllowList.RateKey(socketAddress);
                // The rate token is taken first. If TryOpen then fails, nothing was opened, so
                // countedAs stays null and finally closes nothing.
                if (!newConnections.TryTake(key) || !_perClient.TryOpen(key)) return;
                // Set only after TryOpen succeeded, so finally closes exactly what was opened.
                countedAs = key;
            }

            // With ownsSocket, disposing the stream closes the socket. From here on, finally
            // disposes the stream instead of the socket.
            stream = new NetworkStream(socket, ownsSocket: true);
            if (tls is not null)
            {
                // With leaveInnerStreamOpen false, disposing the SslStream also disposes the
                // NetworkStream, and the socket with it.
                var secured = new SslStream(stream, leaveInnerStreamOpen: false);
                stream = secured;
                // Linked to stopping, so a shutdown also cuts a handshake short.
                using var tlsTimeout = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                tlsTimeout.CancelAfter(TlsTimeout);
                await secured.AuthenticateAsServerAsync(tls.Options(), tlsTimeout.Token);
            }

            var (request, leftover) = await ReadHeadAsync(stream, socketAddress, stopping);
            if (request is null) return;
            request.OnAgentListener = agents;
            request.ResolveClient(config.TrustedProxies, socketIsTls: tls is not null, cloudflare: config.Cloudflare);
            var http = new HttpContext(request, stream, leftover);

            if (fromProxy)
            {
                var key = request.RateKey;
                // The head has been read by now, so a proxied client gets a 429 instead of the
                // bare close a direct address gets.
                if (!newConnections.TryTake(key) || !_perClient.TryOpen(key)) { await http.ErrorAsync(429, "rate_limited", "Too many connections from this address.", [new KeyValuePair<string, string>("Retry-After", "30")]); return; }
                countedAs = key;
            }

            // Last chance before the handler: a priority request gets through the headroom, anything else is told to try again.
            if (Volatile.Read(ref _open) > config.MaxConnections && !_priority(request))
            {
                await http.ErrorAsync(503, "unavailable", "The server is busy. Try again in a moment.", [new KeyValuePair<string, string>("Retry-After", "10")]);
                return;
            }

            await _handler(http);
        }
        catch (Exception failure) when (failure is IOException or SocketException or OperationCanceledException or ObjectDisposedException or AuthenticationException)
        {
            // A visitor closing a tab mid-request is the ordinary end; noise in the log would bury the signal.
            Log.Debug("connection ended", [("ip", socketAddress.ToString()), ("error", failure.GetType().Name + ": " + failure.Message)]);
        }
        catch (Exception failure)
        {
            Log.Error("unhandled error on a connection", [("ip", socketAddress.ToString()), ("error", failure.ToString())]);
        }
        finally
        {
            if (countedAs is not null) _perClient.Close(countedAs);
            Interlocked.Decrement(ref _open);
            // Disposing a connection the peer has already dropped may throw. That is ignored so
            // finally always completes.
            try { if (stream is not null) await stream.DisposeAsync(); else socket.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Reads until the blank line that ends the head. Whatever arrived with it stays with the request.
    /// A head may be at most 16 KB, so its size is known before the work.
    /// </summary>
    private static async Task<(HttpRequest? Request, byte[] Leftover)> ReadHeadAsync(Stream stream, IPAddress socketAddress, CancellationToken stopping)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        timeout.CancelAfter(HeadTimeout);

        // This is 4 KB beyond the 16 KB head limit, so a read never starts with no room left; see
        // the check at the bottom of the loop.
        var buffer = new byte[20 * 1024];
        var filled = 0;
        while (true)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(filled), timeout.Token);
            if (count == 0) return (null, Array.Empty<byte>()); // closed before asking anything
            // Up to three bytes of the terminator may have arrived in the previous read, so the
            // scan steps back three bytes to find a "\r\n\r\n" split across two reads.
            var scanFrom = Math.Max(0, filled - 3);
            filled += count;

            var headEnd = buffer.AsSpan(scanFrom, filled - scanFrom).IndexOf("\r\n\r\n"u8);
            if (headEnd >= 0)
            {
                headEnd += scanFrom;
                // The terminator can come in the same read that pushes the head past 16 KB. Such a
                // head is refused just as if it had never ended.
                if (headEnd > HttpRequest.MaxHeadBytes) return (null, Array.Empty<byte>()); // the terminator turned up behind too much head
                var request = HttpRequest.Parse(buffer.AsSpan(0, headEnd), socketAddress, out var failure);
                if (request is null)
                {
                    var body = "HTTP/1.1 400 Bad Request\r\nContent-Type: text/plain\r\nConnection: close\r\nContent-Length: " + failure.Length + "\r\n\r\n" + failure;
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(body), timeout.Token);
                    return (null, Array.Empty<byte>());
                }
                return (request, buffer.AsSpan(headEnd + 4, filled - headEnd - 4).ToArray()); // whatever followed the head, always copied out, not a view of a reused buffer
            }
            // Checked after every read, so filled is at most 16 KB when the next read starts and
            // the 20 KB buffer still has at least 4 KB free. A read into an empty slice would
            // return 0, and that would look like a closed connection.
            if (filled > HttpRequest.MaxHeadBytes) return (null, Array.Empty<byte>());
        }
    }

    #endregion
}
