using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Stubs.LicenseServer;

namespace Server.Tests;

/// <summary>
/// A temporary chat installation: a settings.db and a data folder of its own, the licence server pointed at
/// the refusing stand-in, and the chat program run as a process against them.
/// </summary>
internal sealed class Chat : IAsyncDisposable
{
    internal static readonly (HttpListener Listener, string Url) LicenseServer = RefusingLicenseServer.StartOnFreePort();
    /// <summary>The program as it is installed: the executable named chat.</summary>
    private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "chat");
    private Process? _server;

    public string Folder { get; } = Directory.CreateTempSubdirectory("chat-").FullName;
    public string Settings => Path.Combine(Folder, "settings.db");
    public int Port { get; } = FreePort();
    public string Base => $"http://127.0.0.1:{Port}/chat";
    public HttpClient Http { get; } = new();

    /// <summary>A settings.db that listens on a free port and keeps its data in the folder.</summary>
    public static async Task<Chat> CreateAsync(bool licensedBefore = true)
    {
        var chat = new Chat();
        await chat.RunAsync("--write-config");
        await chat.RunAsync("--settings", "set", "server.listen", $"127.0.0.1:{chat.Port}");
        await chat.RunAsync("--settings", "set", "database.path", Path.Combine(chat.Folder, "chat.db"));
        await chat.RunAsync("--settings", "set", "dns.fallback_servers", "none");
        // The state a past activation leaves: the record that a licence was held here.
        if (licensedBefore)
            File.WriteAllText(Path.Combine(chat.Folder, "license.validated"),
                """{"product":"chat","first":"2026-12-01T00:00:00+00:00","last":"2026-12-01T00:00:00+00:00"}""");
        return chat;
    }

    public async Task<(int Code, string Output, string Error)> RunAsync(params string[] arguments) => await RunWithInputAsync(null, arguments);

    public async Task<(int Code, string Output, string Error)> RunWithInputAsync(string? input, params string[] arguments)
    {
        using var process = Process.Start(Start(arguments))!;
        if (input is not null) await process.StandardInput.WriteAsync(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return (process.ExitCode, await output, await error);
    }

    /// <summary>
    /// POST /api/{action} with a JSON body (and the bearer token when given); the whole answer, after its
    /// status was checked.
    /// </summary>
    public async Task<JsonNode> ApiAsync(string action, object body, HttpStatusCode expected = HttpStatusCode.OK, string? token = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Base + "/api/" + action)
        {
            Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json"),
        };
        if (token is not null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{action}: {(int)response.StatusCode} {text}");
        return JsonNode.Parse(text)!;
    }

    /// <summary>An administrator made from the command line, signed in: the token.</summary>
    public async Task<string> AdminAsync(string username = "ada", string password = "correct horse battery")
    {
        await RunWithInputAsync(password + "\n", "--add-agent", username, "--admin", "--password-stdin");
        return (await ApiAsync("login", new { username, password }))["data"]!["token"]!.GetValue<string>();
    }

    /// <summary>Runs the server and waits until /health answers.</summary>
    public async Task StartServerAsync()
    {
        _server = Process.Start(Start([]))!;
        _server.StandardInput.Close();
        for (var i = 0; i < 100; i++)
        {
            if (_server.HasExited)
                throw new InvalidOperationException("the server ended: " + await _server.StandardError.ReadToEndAsync() + await _server.StandardOutput.ReadToEndAsync());
            try
            {
                if ((await Http.GetAsync(Base + "/health")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(100);
        }
        throw new TimeoutException("the server did not answer");
    }

    private ProcessStartInfo Start(string[] arguments)
    {
        var start = new ProcessStartInfo(Program) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add("--config");
        start.ArgumentList.Add(Settings);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["WELRADEX_LICENSE_SERVER"] = LicenseServer.Url;
        return start;
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        if (_server is { HasExited: false })
        {
            _server.Kill();
            await _server.WaitForExitAsync();
        }
        _server?.Dispose();
        Http.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
