/*
 * Starts the server as its own process on a data folder made by Chat, then talks to it over HTTP
 * and its API. The tests check health output, the widget script and its config, a settings reload
 * applied to the running server, and the setup code that makes the first administrator.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using ValroVel.Server.Chat;

namespace Server.Tests;

/// <summary>The server run as a process, behind the licence gate: a data folder a past activation left.</summary>
public class ServerTests
{
    [Fact]
    public async Task ServesHealthTheWidgetAndItsConfig()
    {
        await using var chat = await Chat.CreateAsync();
        await chat.StartServerAsync();

        // Health reports the server, the database and the licence tier. The tier is free on this
        // folder.
        var health = JsonNode.Parse(await chat.Http.GetStringAsync(chat.Base + "/health"))!;
        Assert.Equal("ok", health["status"]!.GetValue<string>());
        Assert.Equal("ok", health["database"]!["status"]!.GetValue<string>());
        Assert.Equal("free", health["license"]!["tier"]!.GetValue<string>());

        // The free tier carries the "Powered by" line; the plain widget is the same script without it.
        using var script = await chat.Http.GetAsync(chat.Base + "/valrovel.js");
        // On the free tier the served script carries a "Powered by" line after the fixed
        // ScriptHeader.
        var branded = await script.Content.ReadAsStringAsync();
        Assert.StartsWith(Endpoints.ScriptHeader, branded);
        Assert.Contains("Powered by", branded);
        // The embedded script source passed through WithoutBranding loses the branding text, which
        // is how the plain widget is made from the same source.
        var source = new StreamReader(typeof(Endpoints).Assembly.GetManifestResourceStream("ValroVel.valrovel.js")!).ReadToEnd();
        Assert.DoesNotContain("brightwave", Endpoints.WithoutBranding(source));
        using var again = new HttpRequestMessage(HttpMethod.Get, chat.Base + "/valrovel.js");
        // Sending the ETag back in If-None-Match gets 304, so a client can keep using its cached
        // copy.
        again.Headers.TryAddWithoutValidation("If-None-Match", script.Headers.ETag!.Tag);
        Assert.Equal(HttpStatusCode.NotModified, (await chat.Http.SendAsync(again)).StatusCode);

        var config = JsonNode.Parse(await chat.Http.GetStringAsync(chat.Base + "/widget/config"))!;
        // With nothing configured, the widget config has the default position, and its CSS sets
        // the default primary colour variable.
        Assert.Equal("bottom-right", config["config"]!["position"]!.GetValue<string>());
        Assert.Contains("--lc-primary:#2563eb", config["css"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.NotFound, (await chat.Http.GetAsync(chat.Base + "/nothing/here")).StatusCode);
    }

    [Fact]
    public async Task AReloadAppliesChangedSettingsToTheRunningServer()
    {
        await using var chat = await Chat.CreateAsync();
        await chat.StartServerAsync();
        // ConfigFrom sends the Origin header a browser would send and returns only the status
        // code.
        async Task<HttpStatusCode> ConfigFrom(string origin)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, chat.Base + "/widget/config");
            request.Headers.Add("Origin", origin);
            return (await chat.Http.SendAsync(request)).StatusCode;
        }
        // Before any origins are set, a request from any origin gets the config.
        Assert.Equal(HttpStatusCode.OK, await ConfigFrom("https://elsewhere.example"));

        // Settings are written while the server runs but have no effect until --reload. After the
        // reload, other origins get 403 and the listed origin gets 200.
        await chat.RunAsync("--settings", "set", "widget.allowed_origins", "https://shop.example");
        var reload = await chat.RunAsync("--reload");
        Assert.Equal(0, reload.Code);
        Assert.StartsWith("Reloaded:", reload.Output);
        Assert.Equal(HttpStatusCode.Forbidden, await ConfigFrom("https://elsewhere.example"));
        Assert.Equal(HttpStatusCode.OK, await ConfigFrom("https://shop.example"));
    }

    [Fact]
    public async Task TheFirstAdministratorIsMadeWithTheSetupCode()
    {
        await using var chat = await Chat.CreateAsync();
        await chat.StartServerAsync();
        Assert.True((await chat.ApiAsync("setup.get", new { }))["data"]!["open"]!.GetValue<bool>());

        // The setup code is written to a file in the data folder and also printed by
        // --server-status.
        var code = File.ReadAllText(Path.Combine(chat.Folder, "setup-code")).Trim();
        Assert.Contains(code, (await chat.RunAsync("--server-status")).Output);

        // A wrong setup code gets 403 with the error code forbidden. The right one creates the
        // administrator ada.
        var wrong = await chat.ApiAsync("setup", new { code = "wrong", username = "ada", password = "correct horse battery" }, HttpStatusCode.Forbidden);
        Assert.Equal("forbidden", wrong["error"]!["code"]!.GetValue<string>());
        await chat.ApiAsync("setup", new { code, username = "ada", password = "correct horse battery" });
        // Once an administrator exists, setup is closed, both in the API and in the health output.
        Assert.False((await chat.ApiAsync("setup.get", new { }))["data"]!["open"]!.GetValue<bool>());
        Assert.False(JsonNode.Parse(await chat.Http.GetStringAsync(chat.Base + "/health"))!["setup"]!.GetValue<bool>());
        Assert.Contains("ada", (await chat.RunAsync("--list-agents")).Output);
    }
}
