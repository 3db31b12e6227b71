using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welradex.Licensing;

/// <summary>A refusal or failure of the license server, by its code (license_not_found, network, ...).</summary>
public sealed class LicenseException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;

    /// <summary>Whether the license server answered: a refusal, not a server that could not be reached.</summary>
    public bool Answered => Code != "network";
}

/// <summary>
/// What an activation or a status check gave back: the signed licence blob, the activation (0: the one the
/// blob names), its secret (null: keep the stored one) and the download key for updates.
/// </summary>
public sealed record LicenseReply(string BlobJson, long ActivationId, string? ActivationSecret, string? DownloadKey);

/// <summary>What the license portal records about an activated machine: its name, a note, the edition and the build.</summary>
public sealed record ActivationDetails(string MachineName, string? Note, string Edition, string Version)
{
    /// <summary>This build's edition, the platform it runs on ("linux-x64", "win-x64"): the release channel
    /// its updates come from.</summary>
    public static string ThisEdition => RuntimeInformation.RuntimeIdentifier;
}

/// <summary>
/// The license server's client. The server is <see cref="TestServer"/> when one is set, else the live
/// license server; every answer that is not a success is thrown as a <see cref="LicenseException"/> with
/// the code of the server's <c>{"error":{"code","message"}}</c>, and a server that cannot be reached as
/// the code "network".
/// </summary>
public sealed class LicenseClient : IDisposable
{
    /// <summary>
    /// The license server to use instead of the live one, for tests and development only: the environment
    /// variable WELRADEX_LICENSE_SERVER (a base URL such as http://127.0.0.1:5480), unless the process sets
    /// another. With a literal address no name is looked up.
    /// </summary>
    public static string? TestServer { get; set; } =
        Environment.GetEnvironmentVariable("WELRADEX_LICENSE_SERVER") is { Length: > 0 } server ? server : null;

    private readonly string _product;
    private readonly HttpClient _http;

    public LicenseClient(string product, string userAgent)
    {
        _product = product;
        Server = (TestServer ?? "https://license.example").TrimEnd('/');
        _http = new HttpClient(NetworkFailure.Handler(), disposeHandler: true) { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    /// <summary>The server this client asks.</summary>
    public string Server { get; }

    public Task<LicenseReply> ActivateWithKeyAsync(string key, string email, string fingerprint,
        ActivationDetails details, CancellationToken cancellationToken = default) =>
        ReplyAsync("/api/v1/activations", Activation(fingerprint, details, new JsonObject
        {
            ["license_key"] = key,
            ["email"] = email,
        }), null, cancellationToken);

    /// <summary>Signs in to the account, and returns the token an activation is made with.</summary>
    public async Task<string> LoginAsync(string email, string password, string totp, CancellationToken cancellationToken = default)
    {
        var answer = await PostAsync("/api/v1/login", new JsonObject
        {
            ["email"] = email,
            ["password"] = password,
            ["totp"] = totp.Length > 0 ? totp : null,
        }, null, cancellationToken).ConfigureAwait(false);
        return answer["token"]?.GetValue<string>()
            ?? throw new LicenseException("invalid_response", $"{Server} answered the sign-in without a token.");
    }

    public Task<LicenseReply> ActivateWithTokenAsync(string token, long? licenseId, string fingerprint,
        ActivationDetails details, CancellationToken cancellationToken = default) =>
        ReplyAsync("/api/v1/activations", Activation(fingerprint, details, new JsonObject
        {
            ["license_id"] = licenseId,
        }), token, cancellationToken);

    public Task<LicenseReply> StatusAsync(long activationId, string secret, string fingerprint,
        CancellationToken cancellationToken = default) =>
        ReplyAsync($"/api/v1/activations/{activationId}/status", Proof(secret, fingerprint), null, cancellationToken);

    /// <summary>Frees the seat this activation holds.</summary>
    public Task DeactivateAsync(long activationId, string secret, string fingerprint,
        CancellationToken cancellationToken = default) =>
        PostAsync($"/api/v1/activations/{activationId}/deactivate", Proof(secret, fingerprint), null, cancellationToken);

    private JsonObject Activation(string fingerprint, ActivationDetails details, JsonObject body)
    {
        body["product"] = _product;
        body["fingerprint"] = fingerprint;
        body["machine_name"] = details.MachineName;
        body["note"] = details.Note;
        body["edition"] = details.Edition;
        body["version"] = details.Version;
        return body;
    }

    private JsonObject Proof(string secret, string fingerprint) => new()
    {
        ["product"] = _product,
        ["secret"] = secret,
        ["fingerprint"] = fingerprint,
    };

    private async Task<LicenseReply> ReplyAsync(string path, JsonObject body, string? token, CancellationToken cancellationToken)
    {
        var answer = await PostAsync(path, body, token, cancellationToken).ConfigureAwait(false);
        if (answer["blob"] is not JsonObject blob)
            throw new LicenseException("invalid_response", $"{Server} answered without a license.");
        return new LicenseReply(
            blob.ToJsonString(),
            answer["activation_id"]?.GetValue<long>() ?? 0,
            answer["activation_secret"]?.GetValue<string>(),
            answer["download_key"]?.GetValue<string>());
    }

    private async Task<JsonObject> PostAsync(string path, JsonObject body, string? token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Server + path) { Content = JsonContent.Create(body) };
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        string text;
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new LicenseException("network", Server + " could not be reached: " + NetworkFailure.Why(ex, Server));
        }

        using (response)
        {
            JsonObject? answer;
            try
            {
                answer = text.Length > 0 ? JsonNode.Parse(text) as JsonObject : new JsonObject();
            }
            catch (JsonException)
            {
                answer = null;
            }
            if (answer?["error"] is JsonObject error)
                throw new LicenseException(error["code"]?.GetValue<string>() ?? "server_error",
                    error["message"]?.GetValue<string>() ?? $"{Server} refused ({(int)response.StatusCode}).");
            if (!response.IsSuccessStatusCode || answer is null)
                throw new LicenseException("server_error", $"{Server} answered {(int)response.StatusCode} {response.ReasonPhrase} without saying why.");
            return answer;
        }
    }

    public void Dispose() => _http.Dispose();
}
