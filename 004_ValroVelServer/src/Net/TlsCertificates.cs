using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

using ValroVel.Server.Support;

namespace ValroVel.Server.Net;

/// <summary>
/// The server certificate, kept current. When a connection asks for options,
/// the files' timestamps are checked at most once a minute, and the certificate
/// is re-read when they changed; a connection accepted a moment later sees the
/// new one.
/// </summary>
internal sealed class TlsCertificates
{
    public string Subject { get; private set; } = "";

    private readonly string? _certificate, _key, _pfx, _pfxPassword;
    private readonly object _sync = new();

    /// <summary>
    /// Replaced as a whole by reloads. A connection keeps whichever context it was handed.
    /// </summary>
    private SslStreamCertificateContext _context;
    private DateTime _loadedStamp;
    private long _nextCheck;

    public TlsCertificates(string? certificate, string? key, string? pfx, string? pfxPassword)
    {
        _certificate = certificate;
        _key = key;
        _pfx = pfx;
        _pfxPassword = pfxPassword;
        // Errors here are not caught, so the server can't be constructed without a certificate
        // that loads. Only later reloads fall back to the previous one.
        _context = Load();
        _loadedStamp = Stamp();
        // The first timestamp check comes a minute after startup.
        _nextCheck = Environment.TickCount64 + 60_000;
    }

    public DateTime NotAfter { get; private set; }

    /// <summary>True when configured with the same files and password, whatever their content.</summary>
    public bool Matches(string? certificate, string? key, string? pfx, string? pfxPassword) =>
        _certificate == certificate && _key == key && _pfx == pfx && _pfxPassword == pfxPassword;

    /// <summary>Re-reads the files now if they changed since the last load.</summary>
    public bool Refresh()
    {
        lock (_sync)
        {
            // Restarting the timer keeps an Options call right after a manual refresh from
            // checking again. Load errors propagate to the caller, and because the stamp stays
            // old, the next check retries.
            _nextCheck = Environment.TickCount64 + 60_000;
            var stamp = Stamp();
            if (stamp == _loadedStamp) return false;
            _context = Load();
            _loadedStamp = stamp;
            Log.Info("TLS certificate reloaded", ("subject", Subject), ("expires", NotAfter.ToString("u")));
            return true;
        }
    }

    /// <summary>Options for one connection, picking up a newly issued certificate once a minute at most.</summary>
    public SslServerAuthenticationOptions Options()
    {
        long now = Environment.TickCount64;
        // The check outside the lock keeps the common path lock-free. It is repeated inside
        // because another thread may have done the check meanwhile.
        if (now >= _nextCheck)
        {
            lock (_sync)
            {
                if (now >= _nextCheck)
                {
                    // The timer moves before loading, so a change that fails to load is retried a
                    // minute later rather than on every connection.
                    _nextCheck = now + 60_000;
                    var stamp = Stamp();
                    if (stamp != _loadedStamp)
                    {
                        try
                        {
                            _context = Load();
                            // The stamp advances only after a successful load. A half-replaced
                            // pair is therefore tried again at the next check.
                            _loadedStamp = stamp;
                            Log.Info("TLS certificate reloaded", ("subject", Subject), ("expires", NotAfter.ToString("u")));
                        }
                        catch (Exception e)
                        {
                            // Keep serving on the one that still works.
                            Log.Warn("TLS certificate changed but could not be loaded; keeping the previous one",
                                ("error", e.Message));
                        }
                    }
                }
            }
        }

        return new SslServerAuthenticationOptions
        {
            ServerCertificateContext = _context,
            ClientCertificateRequired = false,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            // HTTP/1.1 only is the contract of a hand-written HTTP layer.
            ApplicationProtocols = [SslApplicationProtocol.Http11],
        };
    }

    // The newest write time of the configured files. The files may be replaced
    // one at a time, so a pair that doesn't belong together yet just fails to
    // load and is tried again a minute later.
    private DateTime Stamp() => new[] { _certificate, _key, _pfx }
        .Where(f => f != null)
        .Select(f => File.GetLastWriteTimeUtc(f!))
        .DefaultIfEmpty(DateTime.MinValue)
        .Max();

    private SslStreamCertificateContext Load()
    {
        X509Certificate2 server;
        var intermediates = new X509Certificate2Collection();
        if (_pfx != null)
        {
            var collection = X509CertificateLoader.LoadPkcs12CollectionFromFile(_pfx, _pfxPassword);
            // The first entry with a private key is taken as the leaf, whatever its position in
            // the bundle.
            server = collection.FirstOrDefault(c => c.HasPrivateKey)
                     ?? throw new InvalidOperationException(_pfx + " has no certificate with a private key.");
            // The rest of the bundle is shipped as the chain, not just the leaf.
            foreach (var extra in collection)
                if (!ReferenceEquals(extra, server))
                    intermediates.Add(extra);
        }
        else
        {
            // Without a PFX, both the certificate and key paths must be set.
            server = X509Certificate2.CreateFromPemFile(_certificate!, _key!);
            var pem = new X509Certificate2Collection();
            pem.ImportFromPemFile(_certificate!);
            // The first PEM block is the leaf the key belongs to. Any blocks after it are sent as
            // the chain.
            foreach (var extra in pem.Skip(1))
                intermediates.Add(extra);
            // On Windows, SslStream can't use the key of a certificate built from
            // a separate PEM key file; a round trip through PFX gives it one it can use.
            if (OperatingSystem.IsWindows())
                server = X509CertificateLoader.LoadPkcs12(server.Export(X509ContentType.Pfx), password: null);
        }

        Subject = server.Subject;
        NotAfter = server.NotAfter;
        // Every load logs this warning while less than 14 days remain.
        if (NotAfter < DateTime.Now.AddDays(14))
            Log.Warn("the TLS certificate expires soon", ("subject", Subject), ("expires", NotAfter.ToString("u")));
        // With offline set, no intermediates or revocation data are fetched, so the chain consists
        // only of what the files hold.
        return SslStreamCertificateContext.Create(server, intermediates, offline: true);
    }
}
