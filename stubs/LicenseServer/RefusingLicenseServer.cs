// Stand-in for the Welradex license server (licences and updates). It listens on 127.0.0.1 only and refuses
// every request, in the envelope Welradex.Licensing parses: {"error":{"code","message"}}. It never issues a
// licence, a download key or a release.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Stubs.LicenseServer;

public static class RefusingLicenseServer
{
    /// <summary>Starts answering on http://127.0.0.1:<paramref name="port"/>/ until the listener is closed.</summary>
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                Refuse(context);
            }
        });
        return listener;
    }

    /// <summary>Starts on a port that is free now; returns the listener and its base URL.</summary>
    public static (HttpListener Listener, string Url) StartOnFreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return (Start(port), $"http://127.0.0.1:{port}");
    }

    private static void Refuse(HttpListenerContext context)
    {
        var path = context.Request.Url?.AbsolutePath ?? "";
        var (status, code, message) = path switch
        {
            "/api/v1/activations" => (404, "license_not_found", "No license has that key and e-mail address."),
            "/api/v1/login" => (401, "invalid_login", "That e-mail address and password do not sign in."),
            _ when path.StartsWith("/api/v1/activations/", StringComparison.Ordinal)
                => (404, "activation_not_found", "This machine has no activation on the license server."),
            _ when path.StartsWith("/api/v1/releases/", StringComparison.Ordinal)
                => (403, "forbidden", "The download key is not valid."),
            _ => (404, "not_found", "There is nothing at " + path + "."),
        };
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = new { code, message } }));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5480;
        using var listener = Start(port);
        Console.WriteLine($"License server stand-in refusing everything on http://127.0.0.1:{port}/ (Ctrl-C ends it)");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
        done.Wait();
    }
}
