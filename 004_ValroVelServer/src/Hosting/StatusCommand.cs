using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValroVel.Server.Configuration;
using ValroVel.Server.Licensing;
using ValroVel.Server.Storage;

namespace ValroVel.Server.Hosting;

/// <summary>
/// What the server looks like just now: where it listens, whether it answers there, how
/// up it is, whether it is really a service, whether there are agents yet (when not,
/// the setup code, so "what now" is one command). It asks the running server about its
/// numbers on the addresses these settings name; what is printed is the file's and what
/// the server that answers there says.
/// </summary>
internal static class StatusCommand
{
    /// <summary>
    /// Returns 0 only when the public listeners answer and, if agents have listeners of their own,
    /// those answer too. Otherwise it returns 3. A given probe handler replaces the network one,
    /// and it is not disposed here.
    /// </summary>
    public static async Task<int> RunAsync(string configPath, bool configGiven, TextWriter output, HttpMessageHandler? probe = null)
    {
        var config = ServerConfig.Load(configPath, configGiven);
        // The setup code is looked for in the folder that holds the database.
        var dataDirectory = Path.GetDirectoryName(config.DatabasePath)!;

        var health = await AskAsync(config, config.Listen, probe);
        var agents = config.AgentsApart ? await AskAsync(config, config.AgentListen, probe) : null;
        var reachedAt = (config.PublicUrl ?? LocalAddress(config)) + config.BasePath;

        output.WriteLine($"Welradex Chat {ServerVersion.Current}");
        output.WriteLine();
        Line(output, "settings", config.FromFile
            ? config.SourcePath
            : $"none at {config.SourcePath}: the defaults");
        Line(output, "database", config.DatabasePath + (File.Exists(config.DatabasePath)
            ? ""
            : " (not there yet: the server makes it when it starts)"));
        Line(output, "service", Service());
        var first = true;
        foreach (var endpoint in config.Listen)
        {
            // Only the first row carries the label; the other rows get an empty one so they line
            // up under it.
            Line(output, first ? "listens on" : "", Describe(endpoint)
                + (config.TlsEnabled ? ", with TLS of its own" : ", plain HTTP (TLS is a proxy's in front, if any)")
                + (first && config.AgentsApart ? "   - the public side: the widget and the visitors" : ""));
            first = false;
        }
        Line(output, "answers", health.Text);
        if (agents is not null)
        {
            first = true;
            foreach (var endpoint in config.AgentListen)
            {
                Line(output, first ? "agents on" : "", Describe(endpoint)
                    + (config.TlsEnabled ? ", with TLS of its own" : ", plain HTTP (TLS is a proxy's in front, if any)")
                    + (first ? "   - the dashboard, the agents' API and WebSocket (agents.listen)" : ""));
                first = false;
            }
            Line(output, "answers", agents.Answered ? agents.Text.Split(": version")[0]
                : "no: nothing answers there - the server is not running, or it has not read these settings yet (chat --reload)");
        }

        Line(output, "base path", (config.BasePath.Length == 0 ? "/ (none)" : config.BasePath)
            + (config.AgentsApart ? "   - the folder the world has the public side in (a proxy may give either side any folder)" : ""));
        Line(output, "reached at", reachedAt
            + (config.PublicUrl is null ? "   (server.public_url is not set: this is the first address it listens on)" : "   (server.public_url)"));
        Line(output, "dashboard", config.DashboardUrl + "   - the Chat dashboard for Web, in a browser"
            + (config.AgentsApart ? ": the agents' side itself (behind a proxy, the folder the proxy gives it)" : ""));
        if (!config.AgentsApart)
        {
            Line(output, "", "It shares the public addresses. A port of its own, which the public one then has nothing of:");
            Line(output, "", "chat --settings set agents.listen 127.0.0.1:8182, then chat --reload (and point what is in front at it)");
        }
        Line(output, "widget", $"<script src=\"{reachedAt}/valrovel.js\" async></script>");

        // Who is believed behind the address, and who may be told where they are: what a
        // firewall in front would be configured with, and what a misconfigured server shows at
        // once.
        Line(output, "proxies", (config.TrustedProxies.IsEmpty
            ? "none believed"
            : "believes " + config.TrustedProxies) + " (server.trusted_proxies); Cloudflare "
            + (config.Cloudflare ? "on" : "off") + " (server.cloudflare)");
        Line(output, "agents", $"may connect from {config.AgentAllow} (agents.allow)");
        Line(output, "names", "the license server is looked up by the system; "
            + (config.DnsFallbackServers.Count == 0
                ? "nobody else is asked (dns.fallback_servers = none)"
                : "when it cannot, " + string.Join(", ", config.DnsFallbackServers) + " are asked directly (dns.fallback_servers)"));
        // This line appears only when a running server put a license object in its health answer.
        if (health.Body?["license"] is JsonObject license)
            Line(output, "license", $"{license["tier"]}, {license["agents"]} agent seat(s), {license["agentsInUse"]} in use   (chat --license-status has the rest)");
        var setupCode = SetupCode.Read(dataDirectory);
        // The running server when there is one; otherwise whether a setup code is kept here.
        var open = health.Body?["setup"]?.GetValue<bool>() ?? setupCode is not null;

        output.WriteLine();
        if (open && setupCode is not null)
        {
            output.WriteLine("First-run setup: there is no agent yet. Open the dashboard and enter the setup code");
            output.WriteLine();
            output.WriteLine("    " + setupCode);
            output.WriteLine();
            output.WriteLine("to make the first administrator - or add one here: chat --add-agent admin --admin");
        }
        else if (open)
        {
            output.WriteLine("First-run setup: there is no agent yet, and the dashboard asks for a setup code. It is kept in");
            output.WriteLine(Path.Combine(dataDirectory, "setup-code") + ", which this account cannot read: run this as "
                + (OperatingSystem.IsWindows() ? "an administrator" : "root (sudo chat --server-status)") + ".");
            output.WriteLine("Or add the first administrator from the command line: chat --add-agent admin --admin");
        }
        else if (!health.Answered && !File.Exists(config.DatabasePath))
        {
            output.WriteLine("The server has not run here yet. When it first starts it makes its database and, while there is no agent,");
            output.WriteLine("a setup code for the dashboard's first-run setup: this command shows it then.");
        }
        else
        {
            output.WriteLine("The setup is done" + (health.Answered
                ? ": there is an agent who can sign in."
                : ", or the server has not made a setup code: chat --list-agents lists the agents."));
        }
        output.WriteLine();
        output.WriteLine("The settings: chat --settings, or the shell, chat --cli (settings, agents, reload).");
        return health.Answered && (agents is null || agents.Answered) ? 0 : 3;
    }

    /// <summary>
    /// The label is left-aligned in 11 columns, so "reached at" (10 characters) is followed by two
    /// spaces before the text.
    /// </summary>
    private static void Line(TextWriter output, string label, string text)
        => output.WriteLine($"  {label,-11} {text}");

    /// <summary>
    /// A listen endpoint, in words that also say what a wildcard address means: 0.0.0.0 is
    /// every address of the machine, and behind a proxy it is reachable directly too
    /// unless something keeps other machines out - which is why under a proxy the listener
    /// with the proxy in front of it should be bound to it (server.listen chat=127.0.0.1:8180).
    /// </summary>
    private static string Describe(IPEndPoint endpoint) => endpoint.Address switch
    {
        var address when address.Equals(IPAddress.Any) => $"port {endpoint.Port} on every IPv4 address of this machine (0.0.0.0:{endpoint.Port})",
        // A dual-stack listener takes IPv6 and, mapped, IPv4.
        var address when address.Equals(IPAddress.IPv6Any) => $"port {endpoint.Port} on every address of this machine, IPv4 and IPv6 ([::]:{endpoint.Port})",
        var address when IPAddress.IsLoopback(address) => $"{endpoint} - this machine only (a proxy in front, or a test)",
        _ => endpoint.ToString(),
    };

    /// <summary>
    /// This assumes at least one listen endpoint; the first one is the address used when public_url
    /// is unset.
    /// </summary>
    private static string LocalAddress(ServerConfig config)
        => (config.TlsEnabled ? "https://" : "http://") + Reachable(config.Listen[0]);

    /// <summary>What on this machine to ask of an endpoint: a wildcard listen, asked by its loopback.</summary>
    private static IPEndPoint Reachable(IPEndPoint endpoint)
        => endpoint.Address.Equals(IPAddress.Any) ? new IPEndPoint(IPAddress.Loopback, endpoint.Port)
            : endpoint.Address.Equals(IPAddress.IPv6Any) ? new IPEndPoint(IPAddress.IPv6Loopback, endpoint.Port)
            : endpoint;

    /// <summary>
    /// Asks a listener what it is and how it is doing - the same /health the monitoring reads.
    /// The endpoints are asked in turn; the first that answers with its version is the one
    /// spoken of. A 403 with an error is the answer of a server whose <c>health.allow</c> is
    /// stricter than this machine - it is running. The certificate of the listener is not
    /// checked - a self-signed one is expected here.
    /// </summary>
    private static async Task<Health> AskAsync(ServerConfig config, IReadOnlyList<IPEndPoint> endpoints, HttpMessageHandler? probe)
    {
        // The caller's probe is not disposed with the client. The 2-second connect limit makes an
        // empty endpoint fail well inside the 4-second limit for the whole request. No system
        // proxy is used, so loopback requests go straight to the listener.
        using var client = new HttpClient(probe ?? new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
            ConnectTimeout = TimeSpan.FromSeconds(2),
            UseProxy = false,
        }, disposeHandler: probe is null) { Timeout = TimeSpan.FromSeconds(4) };

        string? refused = null;
        foreach (var endpoint in endpoints)
        {
            var url = $"{(config.TlsEnabled ? "https" : "http")}://{Reachable(endpoint)}{config.BasePath}/health";
            try
            {
                using var response = await client.GetAsync(url);
                var body = await response.Content.ReadAsStringAsync();
                JsonNode? json = null;
                // A body that is not JSON leaves json null and counts as no Chat server.
                try { json = JsonNode.Parse(body); } catch (JsonException) { }
                // A "version" field is what marks this server's own health answer.
                if (json?["version"] is not null)
                {
                    var connections = json["connections"];
                    // A missing uptime reads as zero and is printed as "0 min".
                    var uptime = TimeSpan.FromSeconds(json["uptimeSeconds"]?.GetValue<long>() ?? 0);
                    return new(true, $"yes, on {Reachable(endpoint)}: version {json["version"]}, up {Duration(uptime)}, "
                        + $"{connections?["agents"] ?? 0} agent(s) and {connections?["visitors"] ?? 0} visitor(s) connected"
                        + (json["status"]?.ToString() == "ok" ? "" : " - the database does not answer"), json);
                }
                // Somebody answers here: a 403 can be a running server whose health.allow is
                // stricter than this machine's own view of itself; anything else belongs to no
                // Chat server at all (a license server's 400 about a missing token, say).
                refused = response.StatusCode == HttpStatusCode.Forbidden && json?["error"] is not null
                    ? $"yes, on {Reachable(endpoint)} - but it tells this address nothing about itself (health.allow)"
                    : $"something answers on {Reachable(endpoint)} with HTTP {(int)response.StatusCode}, and it is not this server's /health";
                // A 403 with an error ends the search as a running server, but with no body, so no
                // license or setup state comes from it. Any other answer moves on to the next
                // endpoint, and the text of the last such answer is kept.
                if (response.StatusCode == HttpStatusCode.Forbidden && json?["error"] is not null) return new(true, refused, null);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException or IOException) { /* nothing of this server on it */ }
        }
        // Answered stays false even when something answered with the wrong reply; only its text is
        // kept.
        return new(false, refused ?? "no: nothing answers on what it listens on - the server is not running, or these settings are not the running server's (chat --reload)", null);
    }

    /// <summary>
    /// 90000 s prints "1 d 1 h", 5400 s prints "1 h 30 min", and anything under a minute prints "0
    /// min".
    /// </summary>
    private static string Duration(TimeSpan time) => time.TotalDays >= 1 ? $"{(int)time.TotalDays} d {time.Hours} h"
        : time.TotalHours >= 1 ? $"{(int)time.TotalHours} h {time.Minutes} min"
        : $"{(int)time.TotalMinutes} min";

    /// <summary>Whether the machine registers the server (whether there would be something to stop and start).</summary>
    private static string Service()
    {
        if (OperatingSystem.IsWindows())
        {
            var (status, output) = Capture("sc.exe", "query", "WelradexChat");
            // A non-zero exit from sc query is taken to mean there is no such service.
            if (status != 0) return "WelradexChat: not installed (chat --install), or run by hand";
            // The state is the last word on the STATE line; when there is none, "installed" is
            // shown.
            var state = output.Split('\n').FirstOrDefault(line => line.Contains("STATE", StringComparison.Ordinal))
                ?.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
            return "WelradexChat: " + (state ?? "installed").ToLowerInvariant();
        }

        // Outside Windows, only a unit file at this fixed path counts as installed.
        if (!File.Exists("/etc/systemd/system/welradex-chat.service")) return "welradex-chat: not installed (chat --install), or run by hand";
        var active = Capture("systemctl", "is-active", "welradex-chat").Output.Trim();
        // An empty answer, as when systemctl cannot be started, reads as "unknown".
        return "welradex-chat: " + (active.Length > 0 ? active : "unknown");
    }

    private static (int Status, string Output) Capture(string file, params string[] arguments)
    {
        try
        {
            var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            using var process = Process.Start(info)!;
            // Standard output is read to its end before waiting, so a full pipe cannot keep the
            // child from exiting.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            // The result is -1 when the child has not exited within 5 seconds.
            return (process.HasExited ? process.ExitCode : -1, output);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // No service tool on this system (a foreground test rig).
            return (-1, "");
        }
    }

    /// <summary>
    /// Answered is also true for a 403 refusal, and Body is then null.
    /// </summary>
    private sealed record Health(bool Answered, string Text, JsonNode? Body);
}
