using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValroVel.Server.Configuration;
using ValroVel.Server.Dashboard;
using ValroVel.Server.Design;
using ValroVel.Server.Net;
using ValroVel.Server.Storage;
using ValroVel.Server.Support;

namespace ValroVel.Server.Chat;

/// <summary>
/// The HTTP and WebSocket endpoints:
///   /agent               agent connection (WebSocket)
///   /api/*               agent HTTP calls (what lets a tool work without a connection)
///   /valrovel.js         the widget a visitor downloads
///   /widget/config       the look of the chat
///   /widget/flags.png    the prompt's two-flag picture
///   /assets/{fileName}   a file the design uses (logo, background, sound)
///   /files/{id}          a chat attachment (by agent, by token)
///   /dashboard/          the agents' dashboard, its preview, its pages and its files
///   /twilio/sms          an inbound SMS
///   /twilio/status       a delivery status callback for an outbound SMS
///   /health              the running server
///
/// All under the chat's base path, when it has one.
/// </summary>
internal sealed class Endpoints
{
    private readonly Hub _hub;
    private readonly AgentApi _api;
    private readonly CancellationToken _stopping;

    // What never changes while the process runs, made once: the widget is not rebuilt
    // and rehashed for every visitor who asks.
    private readonly (byte[] Bytes, string ETag) _branded;

    // No "Powered by" line, made by taking the branding out of the one widget rather
    // than keeping a second copy to drift from it.
    private readonly (byte[] Bytes, string ETag) _plain;

    private readonly byte[] _flags;
    private readonly string _flagsETag;
    /// <summary>
    /// Replaced whole by Apply when the per-minute rate changes; never changed in place here.
    /// </summary>
    private RateLimiter _requests;

    /// <summary>
    /// 262144 bytes is 256 KiB, the largest Twilio body read.
    /// </summary>
    private const int TwilioBodyLimit = 262144;

    public Endpoints(Hub hub, AgentApi api, CancellationToken stopping)
    {
        _hub = hub;
        _api = api;
        _stopping = stopping;
        _requests = RequestLimiterFor(hub.Config);

        // The resource's byte order mark, if it has one, does not go out with the script.
        string source = Encoding.UTF8.GetString(Resource("ValroVel.valrovel.js")).TrimStart('\uFEFF');
        // Both forms are built here, so a design change that turns branding on or off only picks
        // the other pair.
        _branded = Script(source);
        _plain = Script(WithoutBranding(source));

        _flags = Resource("ValroVel.flags.png");
        // The first 16 of the 64 hex digits of the SHA-256, lowercased and quoted, since an entity
        // tag is a quoted string.
        _flagsETag = $"\"{Convert.ToHexString(SHA256.HashData(_flags))[..16].ToLowerInvariant()}\"";
    }

    private static (byte[] Bytes, string ETag) Script(string source)
    {
        // The header is added after minifying, so the minifier cannot strip it. The hash covers
        // the exact bytes sent, so the ETag changes when the source, the minifier's output or the
        // header does.
        byte[] bytes = Encoding.UTF8.GetBytes(ScriptHeader + ScriptMinifier.Minify(source));
        return (bytes, $"\"{Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant()}\"");
    }

    /// <summary>The widget with its "Powered by" line gone.</summary>
    internal static string WithoutBranding(string source)
    {
        int at = source.IndexOf(BrandingContent, StringComparison.Ordinal);
        // The line must occur exactly once: the second search starts one past the first match, so
        // a missing line and a repeated one both throw here, at construction, and the server does
        // not start.
        if (at < 0 || source.IndexOf(BrandingContent, at + 1, StringComparison.Ordinal) >= 0)
        {
            throw new InvalidOperationException(
                "The widget's \"Powered by\" line is not as Endpoints.BrandingContent has it.");
        }

        string plain = source.Remove(at, BrandingContent.Length);
        // A mention of the branding domain left after the removal, in any case, also throws, so
        // the plain widget never names it.
        if (plain.Contains("brightwave.example", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The widget names brightwave.example outside its \"Powered by\" line.");
        }

        return plain;
    }

    /// <summary>
    /// The second figure is a third of the per-minute rate, never under 20: 120 a minute gives 40,
    /// and 30 a minute gives 20.
    /// </summary>
    private static RateLimiter RequestLimiterFor(ServerConfig config) =>
        new(config.HttpRequestsPerMinutePerIp,
            Math.Max(20, config.HttpRequestsPerMinutePerIp / 3.0));

    public void Apply(ServerConfig config, ServerConfig old)
    {
        // Only on a change, so a reload that leaves the rate alone keeps the existing limiter and
        // what it has counted.
        if (config.HttpRequestsPerMinutePerIp != old.HttpRequestsPerMinutePerIp)
        {
            // The new limiter is published whole, so another thread reads either the old one or
            // the new one.
            Volatile.Write(ref _requests, RequestLimiterFor(config));
        }
    }

    /// <summary>A PNG or the widget itself, read from the program.</summary>
    private static byte[] Resource(string name)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"{name} is missing from the build.");
        using MemoryStream copy = new();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Answers one request: the address's share of requests first (429 past it), then the route
    /// (404 for none), then the handler that route has. An <see cref="ApiException"/> a handler
    /// throws before it answered goes back as <c>{"ok":false,"error":{code,message}}</c>.
    /// </summary>
    public async Task HandleAsync(HttpContext context)
    {
        HttpRequest request = context.Request;
        if (!Volatile.Read(ref _requests).TryTake(request.RateKey))
        {
            await context.ErrorAsync(429, "rate_limited", "Too many requests from this address: wait a minute.",
                [new KeyValuePair<string, string>("Retry-After", "60")]);
            return;
        }

        string? path = Route(request);
        try
        {
            Task handling = path switch
            {
                null => context.TextAsync(404, "Not found."),
                "" => VisitorSocketAsync(context),
                "/agent" => AgentSocketAsync(context),
                "/valrovel.js" => ScriptAsync(context),
                "/widget/config" => WidgetConfigAsync(context),
                "/widget/flags.png" => FlagsAsync(context),
                "/health" => HealthAsync(context),
                "/twilio/sms" or "/twilio/status" => TwilioAsync(context, path),
                _ when path.StartsWith("/assets/", StringComparison.Ordinal) => AssetAsync(context, path["/assets/".Length..]),
                _ when path.StartsWith("/files/", StringComparison.Ordinal) => FileAsync(context, path["/files/".Length..]),
                _ when path.StartsWith("/api/", StringComparison.Ordinal) => ApiAsync(context, path["/api/".Length..]),
                _ when path.StartsWith(WebDashboard.Folder, StringComparison.Ordinal) => DashboardAsync(context, path),
                _ => context.TextAsync(404, "Not found."),
            };
            await handling;
        }
        catch (ApiException exception) when (!context.Responded)
        {
            await context.ErrorAsync(exception.HttpStatus, exception.Code, exception.Message);
        }
    }

    /// <summary>
    /// What the web listener takes over from the one on its own port: the agent's
    /// address, its API and attachments, the dashboard and its preview, and /health.
    /// </summary>
    public bool Priority(HttpRequest request)
    {
        // A null route is never the chat's, so it is never taken over.
        string? path = Route(request);
        return path is not null && (path is "/agent" or "/health" or "/dashboard/" or "/dashboard/preview"
            || path.StartsWith("/api/", StringComparison.Ordinal)
            || path.StartsWith("/files/", StringComparison.Ordinal));
    }

    /// <summary>The standard's own path, or null. Agents kept apart, the agents' listener
    /// and the public one serve different things.</summary>
    private string? Route(HttpRequest request)
    {
        if (!_hub.Config.AgentsApart)
        {
            // The chat's one port: a path the chat does not know may still be the
            // dashboard's own.
            string? relative = Relative(request.Path);
            // If the path is outside the base or not one the chat answers, the dashboard's own
            // path is tried instead, which may itself be null.
            return relative is null || !Known(relative) ? WebDashboard.OwnPath(request.Path) : relative;
        }

        return request.OnAgentListener ? AgentsPath(request) : PublicPath(request);
    }

    /// <summary>What the public port answers to, once the chat's mount is gone: the
    /// standard's paths at their root. The root's index and whatever else the chat does
    /// not claim belong to the site behind it.</summary>
    private string? PublicPath(HttpRequest request)
    {
        string path = request.Path;
        if (path.EndsWith('/'))
        {
            // A path ending in a slash is the chat's root, or a WebSocket asking for it
            // under any path.
            if (!(request.Header("Upgrade")?.Contains("websocket", StringComparison.OrdinalIgnoreCase) ?? false)
                && Relative(path) != "")
            {
                return null;
            }
            return "";
        }

        // Their last one or two sections, which is where every one of them lives.
        int slash = path.LastIndexOf('/');
        // Only the last section is compared: "/site/chat/valrovel.js" gives "/valrovel.js".
        if (path[slash..] is "/valrovel.js" or "/health")
        {
            return path[slash..];
        }
        // The slash before the last one, for the two-section paths: "/x/widget/config" gives
        // "/widget/config". A path whose last slash is at 0 has no second section.
        int second = slash > 0 ? path.LastIndexOf('/', slash - 1) : -1;
        if (second >= 0)
        {
            string tail = path[second..];
            if (tail is "/widget/config" or "/widget/flags.png" or "/twilio/sms" or "/twilio/status"
                || tail.StartsWith("/assets/", StringComparison.Ordinal)
                && !WebDashboard.Holds(tail["/assets/".Length..]))
            {
                return tail;
            }
        }

        // Anything else is answered only when it is the chat's root.
        return Relative(path) == "" ? "" : null;
    }

    /// <summary>What the agents' own listener answers: the dashboard at its own paths,
    /// and /health.</summary>
    private static string? AgentsPath(HttpRequest request)
    {
        string path = request.Path;
        if (WebDashboard.OwnPath(path) is { } dashboard)
        {
            return dashboard;
        }

        // /health does not add up to much there, but what it answers may as well be
        // what the chat answers.
        if (path.EndsWith("/health", StringComparison.Ordinal))
        {
            return "/health";
        }

        // Any other read of the dashboard's folder is sent on to its page.
        return request.Method is "GET" or "HEAD" && WebDashboard.FolderName(path) is not null
            ? "/dashboard"
            : null;
    }

    /// <summary>A path the chat itself answers, once its base is taken off.</summary>
    private static bool Known(string path)
    {
        return path is "/agent" or "/valrovel.js" or "/widget/config" or "/widget/flags.png" or "/twilio/sms"
            or "/twilio/status" or "/health" or "/dashboard/" or "/dashboard" or "/dashboard/preview" or ""
            || (path.StartsWith("/assets/", StringComparison.Ordinal)
                || path.StartsWith("/files/", StringComparison.Ordinal)
                || path.StartsWith("/api/", StringComparison.Ordinal))
                && path.IndexOf('/', 1) == path.LastIndexOf('/');
    }

    /// <summary>The path with the chat's base taken off: null for one outside it.</summary>
    private string? Relative(string path)
    {
        string baseUrl = _hub.Config.BasePath;
        if (baseUrl.Length == 0)
        {
            // With no base, "/" is the root and every other path is unchanged.
            return path == "/" ? "" : path;
        }

        if (path == baseUrl || path == baseUrl + "/")
        {
            return "";
        }

        // The base is matched with its slash, so with base "/chat", "/chat/x" gives "/x" but
        // "/chatroom" gives null.
        return path.StartsWith(baseUrl + "/", StringComparison.Ordinal) ? path[baseUrl.Length..] : null;
    }

    private async Task VisitorSocketAsync(HttpContext context)
    {
        string? origin = context.Request.Header("Origin");
        // Checked before the handshake, so a refused site gets a 403 rather than a socket.
        if (!OriginAllowed(origin))
        {
            Log.Debug("visitor websocket from a site that is not allowed",
                ("origin", origin), ("ip", context.Request.ClientIp));
            await context.ErrorAsync(403, "forbidden", "The chat is not available on this site.");
            return;
        }

        WebSocket? socket = await WebSocketHandshake.AcceptAsync(context);
        if (socket is null)
        {
            return;
        }

        VisitorConnection connection = new(socket, context.Request, _hub);
        await connection.RunAsync(_stopping);
    }

    private async Task AgentSocketAsync(HttpContext context)
    {
        ServerConfig config = _hub.Config;
        // The address the request is actually from: an agent behind a proxy appears at the proxy.
        if (!config.AgentAllow.Contains(context.Request.ClientAddress))
        {
            Log.Warn("agent connection from an address that is not allowed",
                ("ip", context.Request.ClientIp));
            await context.ErrorAsync(403, "forbidden", "Agents cannot connect from this address (agents.allow).");
            return;
        }

        WebSocket? socket = await WebSocketHandshake.AcceptAsync(context);
        if (socket is null)
        {
            return;
        }

        AgentConnection connection = new(socket, context.Request, _hub, _api);
        await connection.RunAsync(_stopping);
    }

    private bool OriginAllowed(string? origin)
    {
        IReadOnlyList<string> allowed = _hub.Config.AllowedOrigins;
        // With no list, any site. With one, a request has to name an origin on it.
        return allowed.Count == 0 || (origin is not null && allowed.Contains(origin.TrimEnd('/').ToLowerInvariant()));
    }

    // ---- /valrovel.js --------------------------------------------------------

    /// <summary>The widget's own name leading the script it serves.</summary>
    internal const string ScriptHeader = "/* Brightwave Chat visitor widget */\n";

    /// <summary>
    /// The "Powered by" line as the widget builds it, down to the quotes.
    /// </summary>
    internal const string BrandingContent =
        ", 'Powered by ', h('a', { href: 'https://brightwave.example/', target: '_blank', rel: 'noopener noreferrer' }, 'Brightwave')";

    private async Task ScriptAsync(HttpContext context)
    {
        if (!await RequireMethodAsync(context, "GET", "HEAD"))
        {
            return;
        }

        (byte[] body, string etag) = _hub.Design.Branding ? _branded : _plain;
        Dictionary<string, string> headers = new()
        {
            ["Cache-Control"] = "public, max-age=300",
            ["ETag"] = etag,
            ["Cross-Origin-Resource-Policy"] = "cross-origin",
        };

        // An exact string match: a list of tags or a weak "W/" tag gets the full body.
        if (context.Request.Header("If-None-Match") == etag)
        {
            // A 304 carries the same headers, so a cache refreshes its lifetime and tag.
            await context.RespondAsync(304, null, default, headers);
            return;
        }

        await context.RespondAsync(200, "text/javascript; charset=utf-8", body, headers);
    }

    // ---- /widget/config --------------------------------------------------------

    private async Task WidgetConfigAsync(HttpContext context)
    {
        if (!await RequireMethodAsync(context, "GET", "HEAD"))
        {
            return;
        }

        // A visitor's widget may ask from another origin.
        string? origin = context.Request.Header("Origin");
        Dictionary<string, string> headers = new()
        {
            ["Cache-Control"] = "public, max-age=60",
            // The reply depends on the origin; without this a proxy hands one site's reply to
            // every other until it is cached again.
            ["Vary"] = "Origin",
            ["Cross-Origin-Resource-Policy"] = "cross-origin",
        };

        // With no Origin header at all, the reply goes out without Access-Control-Allow-Origin and
        // is not refused.
        if (_hub.Config.AllowedOrigins.Count == 0)
        {
            // Nothing says who may ask, so anyone may.
            headers["Access-Control-Allow-Origin"] = "*";
        }
        else if (origin is not null && OriginAllowed(origin))
        {
            headers["Access-Control-Allow-Origin"] = origin;
        }
        else if (origin is not null)
        {
            // A named origin that is not on the list is refused outright.
            await context.ErrorAsync(403, "forbidden", "The chat is not available on this site.");
            return;
        }

        // Written when the settings or the design are, not on each request.
        DesignService.Published design = _hub.Design.Current;
        headers["ETag"] = design.ETag;

        if (context.Request.Header("If-None-Match") == design.ETag)
        {
            await context.RespondAsync(304, null, default, headers);
            return;
        }

        await context.RespondAsync(200, "application/json; charset=utf-8", design.Payload, headers);
    }

    // ---- /widget/flags.png -----------------------------------------------------

    private async Task FlagsAsync(HttpContext context)
    {
        if (!await RequireMethodAsync(context, "GET", "HEAD"))
        {
            return;
        }

        Dictionary<string, string> headers = new()
        {
            ["Cache-Control"] = "public, max-age=86400",
            ["ETag"] = _flagsETag,
            ["Cross-Origin-Resource-Policy"] = "cross-origin",
            ["Content-Security-Policy"] = "default-src 'none'; sandbox",
        };

        if (context.Request.Header("If-None-Match") == _flagsETag)
        {
            await context.RespondAsync(304, null, default, headers);
            return;
        }

        await context.RespondAsync(200, "image/png", _flags, headers);
    }

    // ---- a file the design uses --------------------------------------------------

    private async Task AssetAsync(HttpContext context, string fileName)
    {
        if (!await RequireMethodAsync(context, "GET", "HEAD"))
        {
            return;
        }

        // The dashboard's own files: public like the design's.
        if (WebDashboard.Holds(fileName))
        {
            await WebDashboard.FileAsync(context, fileName);
            return;
        }

        // "{id}-{8 hex digits of its SHA-256}.{ext}". The file's id is what answers; the name must
        // match it. Checked against the same expression DesignCompiler
        // fingerprints by, so one only ever asks for what another considers valid.
        int dash = fileName.IndexOf('-');
        // The pattern is tested first, so the id is parsed only from a name it accepts.
        if (!DesignCompiler.AssetPattern().IsMatch(fileName)
            || !long.TryParse(fileName.AsSpan(0, dash), out long id)
            || _hub.Store.GetAsset(id) is not { } asset
            || asset.FileName != fileName
            || _hub.Store.GetAssetData(id) is not { } data)
        {
            await context.TextAsync(404, "Not found.");
            return;
        }

        await context.RespondAsync(200, asset.ContentType, data, new Dictionary<string, string>
        {
            ["Cache-Control"] = "public, max-age=31536000, immutable",
            ["Cross-Origin-Resource-Policy"] = "cross-origin",
            ["Content-Security-Policy"] = "default-src 'none'; sandbox",
        });
    }

    private async Task DashboardAsync(HttpContext context, string path)
    {
        if (!await RequireMethodAsync(context, "GET", "HEAD"))
        {
            return;
        }

        ServerConfig config = _hub.Config;
        if (path == "/dashboard")
        {
            // Sent on to the folder's own page.
            await context.RespondAsync(302, null, default,
                [new KeyValuePair<string, string>("Location", (WebDashboard.FolderName(context.Request.Path) ?? "/dashboard"[1..]) + "/")]);
            return;
        }

        // Only from the addresses agents may use.
        if (!config.AgentAllow.Contains(context.Request.ClientAddress))
        {
            Log.Warn("the dashboard was asked for from an address that is not allowed",
                ("ip", context.Request.ClientIp), ("path", context.Request.Path));
            await WebDashboard.RefusedAsync(context, 403, "Not available", config.Cloudflare, new[]
            {
                $"The Chat dashboard is not available from this address ({context.Request.ClientIp}).",
                "The chat server lets agents in from the addresses of its setting agents.allow. On the server: chat --settings set agents.allow LIST, then chat --reload.",
            });
            return;
        }

        if (path == "/dashboard/preview")
        {
            await WebDashboard.PreviewAsync(context, config.Cloudflare);
            return;
        }

        await WebDashboard.PageAsync(context, config.Cloudflare);
    }

    private async Task FileAsync(HttpContext context, string idText)
    {
        // The method and the caller's address are checked before anything is looked up.
        if (!await RequireMethodAsync(context, "GET", "HEAD") || !await RequireAgentAddressAsync(context))
        {
            return;
        }

        // Only for an agent whose token is good.
        _api.Authenticate(Bearer(context.Request), context.Request.ClientIp);

        if (!long.TryParse(idText, out long id) || _hub.Store.GetAttachment(id) is not { } file)
        {
            await context.ErrorAsync(404, "not_found", "No such file.");
            return;
        }

        // Whatever the sender called it, only safe characters go into the name; and
        // sandboxed either way.
        var (attachment, data) = file;
        // Only ASCII letters, digits, '-', '.' and '_' are kept: "my report (1).pdf" becomes
        // "myreport1.pdf". No quote can survive into the header, and a name with nothing left
        // becomes "file".
        string name = new string(attachment.Name.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());

        await context.RespondAsync(200, attachment.ContentType, data, new Dictionary<string, string>
        {
            ["Content-Disposition"] = $"inline; filename=\"{(name.Length > 0 ? name : "file")}\"",
            ["Content-Security-Policy"] = "default-src 'none'; sandbox",
            ["Cache-Control"] = "private, no-store",
        });
    }

    // ---- /api/* --------------------------------------------------------------

    private async Task ApiAsync(HttpContext context, string action)
    {
        if (!await RequireMethodAsync(context, "POST") || !await RequireAgentAddressAsync(context))
        {
            return;
        }

        HttpRequest request = context.Request;
        string? contentType = request.Header("Content-Type");
        // Checked as a prefix, so "application/json; charset=utf-8" passes.
        if (contentType is null || !contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
        {
            throw ApiException.BadRequest("Send the request as application/json.");
        }

        // Capped at the same size as an agent's socket frame.
        byte[]? body = await context.ReadBodyAsync(
            _hub.Config.MaxAgentFrameBytes);
        if (body is null)
        {
            return; // ReadBodyAsync already answered.
        }

        JsonDocument document;
        try
        {
            // An empty body is, for the calls that take none, an empty object.
            document = JsonDocument.Parse(body.Length == 0 ? "{}"u8.ToArray() : body, new JsonDocumentOptions { MaxDepth = 32 });
        }
        catch (JsonException)
        {
            throw ApiException.BadRequest("The body is not JSON.");
        }

        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw ApiException.BadRequest("The body must be a JSON object.");
            }

            Args args = new(document.RootElement);
            JsonNode data;
            try
            {
                // Login and the two setup calls are the only ones taken without a bearer token.
                if (action == "login")
                {
                    data = await _api.LoginAsync(
                        args.String("username", 64, false),
                        args.Password("password") ?? "",
                        args.OptString("client", 100, false) ?? "http",
                        request.ClientIp, request.RateKey);
                }
                else if (action == "setup.get")
                {
                    data = _api.SetupState();
                }
                else if (action == "setup")
                {
                    data = await _api.SetupAsync(args, request.ClientIp, request.RateKey);
                }
                else
                {
                    (Agent agent, AgentSession session) = _api.Authenticate(Bearer(request), request.ClientIp);

                    // A seat is taken for the call, so that an API caller and a connected agent
                    // between them never take more agents than the licence says. A logout is not
                    // a new call: the seat it takes was taken on the login that opened the
                    // session, and refusing to close a session in which a licence has since
                    // lapsed would strand it.
                    if (action != "logout")
                    {
                        await _hub.Locked(() => _hub.TakeApiSeat(agent));
                    }

                    data = await _api.HandleAsync(
                        new AgentContext(agent, session, request.ClientIp, request.RateKey, null,
                            request.IsHttps, request.FromProxy), action, args);
                }
            }
            catch (ApiException exception)
            {
                JsonObject problem = new() { ["code"] = exception.Code, ["message"] = exception.Message };
                // Details go out only when the exception carries a JsonNode under "details".
                // Exceptions other than ApiException are not caught here.
                if (exception.Data["details"] is JsonNode details)
                {
                    problem["details"] = details;
                }

                await context.JsonAsync(exception.HttpStatus, new JsonObject { ["ok"] = false, ["error"] = problem });
                return;
            }

            await context.JsonAsync(200, new JsonObject { ["ok"] = true, ["data"] = data });
        }
    }

    private static string? Bearer(HttpRequest request)
    {
        string? header = request.Header("Authorization");
        // The scheme is matched in any case. 7 is the length of "Bearer ". A missing header or
        // another scheme gives null.
        return header is not null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    /// <summary>The agent-side calls' gate: the address the request is actually from, which is the proxy's for an agent behind one.</summary>
    private async Task<bool> RequireAgentAddressAsync(HttpContext context)
    {
        if (_hub.Config.AgentAllow.Contains(context.Request.ClientAddress))
        {
            return true;
        }

        Log.Warn("agent request from an address that is not allowed",
            ("ip", context.Request.ClientIp), ("path", context.Request.Path));
        await context.ErrorAsync(403, "forbidden", "Agents cannot connect from this address (agents.allow).");
        return false;
    }

    /// <summary>
    /// Twilio's two ways into this server: the message Twilio delivered, and the report
    /// of what became of a message it was asked to deliver.
    /// </summary>
    private async Task TwilioAsync(HttpContext context, string path)
    {
        // Checked before the method, so a server without SMS answers 404 to any method.
        SmsGateway? sms = _hub.Sms;
        if (sms is null)
        {
            // No SMS set up here, so nothing answers Twilio.
            await context.TextAsync(404, "SMS is not configured.");
            return;
        }
        if (!await RequireMethodAsync(context, "POST")
            || await context.ReadBodyAsync(TwilioBodyLimit) is null)
        {
            return;
        }

        if (path == "/twilio/sms")
        {
            await sms.HandleInboundAsync(context);
        }
        else
        {
            await sms.HandleStatusAsync(context);
        }
    }

    // ---- /health ---------------------------------------------------------------

    private async Task HealthAsync(HttpContext context)
    {
        if (!await RequireMethodAsync(context, "GET", "HEAD"))
        {
            return;
        }

        if (!_hub.Config.HealthAllow.Contains(context.Request.ClientAddress))
        {
            await context.ErrorAsync(403, "forbidden", "Not from this address (health.allow).");
            return;
        }

        bool database = _hub.Store.Ping();
        (int agents, int agentConnections, int visitors, int visitorConnections) =
            await _hub.Locked(_hub.Counts);
        int agentsInUse = await _hub.Locked(() => _hub.AgentsInUse);

        JsonObject body = new()
        {
            ["status"] = database ? "ok" : "error",
            ["version"] = typeof(Endpoints).Assembly.GetName().Version?.ToString(3),
            ["uptimeSeconds"] = (Clock.Now - _hub.StartedAt) / 1000,
            ["startedAt"] = _hub.StartedAt,
            ["connections"] = new JsonObject
            {
                ["agents"] = agents,
                ["agentConnections"] = agentConnections,
                ["visitors"] = visitors,
                ["visitorConnections"] = visitorConnections,
            },
            ["database"] = new JsonObject { ["status"] = database ? "ok" : "error", ["schema"] = Store.SchemaVersion, ["sqlite"] = Sqlite.Version },
            ["setup"] = _api.SetupOpen,
            ["availability"] = _hub.WidgetOnline ? "online" : "offline",
            ["sms"] = _hub.Sms is not null,
            ["license"] = new JsonObject
            {
                ["tier"] = _hub.License.Entitlements.Tier,
                ["agents"] = _hub.License.Entitlements.Agents,
                ["agentsInUse"] = agentsInUse,
            },
        };

        // Only the database decides the status: 503 when it does not answer the ping.
        await context.JsonAsync(database ? 200 : 503, body);
    }

    private static async Task<bool> RequireMethodAsync(HttpContext context, params string[] methods)
    {
        // Compared exactly, so "get" is refused. The Allow header lists them, e.g. "GET, HEAD".
        if (!methods.Contains(context.Request.Method))
        {
            await context.ErrorAsync(405, "method_not_allowed", "Method not allowed.", [new KeyValuePair<string, string>("Allow", string.Join(", ", methods))]);
            return false;
        }

        return true;
    }
}
