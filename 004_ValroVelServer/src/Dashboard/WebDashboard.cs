using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroVel.Server.Dashboard;

/// <summary>
/// The dashboard: the web interface an operator works from. It is static HTML, CSS and
/// JavaScript, served under one folder so the agent can be reverse-proxied at a url of its
/// own: <c>/dashboard/</c> is the page that opens the agent, and <c>/dashboard/preview</c>
/// shows what mounting it looks like.
///
/// The files are embedded in the assembly, and the page's references to them carry the hash of
/// their content in the url, so a changed file at the same path is still fetched.
/// <c>VALROVEL_DASHBOARD_WWWROOT</c> serves the folder from disk instead, for developing the
/// interface without rebuilding, and <see cref="FileAsync"/> tells the two apart so the
/// browser revalidates what can change.
/// </summary>
internal static partial class WebDashboard
{
    /// Where the dashboard is mounted: the page that opens the agent, and its preview.
    public const string Folder = "/dashboard";
    /// <summary>
    /// Both paths derive from Folder, so moving the mount means changing Folder alone; Page keeps
    /// its trailing slash so relative "assets/..." references resolve under the folder.
    /// </summary>
    public const string Page = Folder + "/";
    public const string Preview = Folder + "/preview";

    /// When set, the folder is served from disk rather than from the assembly, read afresh on
    /// every request.
    private static readonly string? DevelopmentRoot =
        Environment.GetEnvironmentVariable("VALROVEL_DASHBOARD_WWWROOT") is { Length: > 0 } root ? root : null;

    /// <summary>
    /// Looked up by extension without regard to case; an extension not listed here is served as
    /// application/octet-stream.
    /// </summary>
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".svg"] = "image/svg+xml",
        [".png"] = "image/png"
    };

    /// <summary>
    /// Version is the first 12 hex digits of the content's SHA-256. Gzipped is null when a
    /// compressed form isn't kept.
    /// </summary>
    private sealed record Asset(byte[] Bytes, byte[]? Gzipped, string Version, string ContentType);

    /// <summary>
    /// Keyed by the requested name, "marks/" prefix included. A name not in the build is stored as
    /// null, so it isn't looked up again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Asset> Cache = new(StringComparer.Ordinal);

    /// The pages carry inline scripts and styles, which their policies allow.
    private const string Inline = " 'unsafe-inline'";
    /// <summary>
    /// Finished HTML of the two pages, with hashed references, built once per name when the files
    /// are embedded.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Shells = new(StringComparer.Ordinal);

    /// The markings are addressed <c>marks/&lt;file&gt;</c>, one folder below the rest.
    private const string MarksFolder = "marks/";

    /// A path is the dashboard's when its last word is one of its pages, or the folder before
    /// that word is one of its own: the assets (and the markings under them), the API and the
    /// files. The widget's flags are answered wherever they are asked for. Everything else is
    /// none of its business, and null.
    public static string? OwnPath(string path)
    {
        // Any path ending in a slash, wherever it is mounted, is taken as the page.
        if (path.EndsWith('/')) return Page;

        // The pages are one word: the folder, the agent and the widget's script, and the preview.
        int slash = path.LastIndexOf('/');
        string word = path[slash..];
        if (word is Folder or "/agent" or "/valrovel.js") return path[slash..];
        if (word is "/preview") return Preview;

        // The widget's flags, under whatever folder asked for them.
        if (word is "/flags.png" && path.EndsWith("/widget/flags.png", StringComparison.Ordinal)) return "/widget/flags.png";

        // The markings: marks/<file> under the assets folder.
        int mark = slash > 0 ? path.LastIndexOf('/', slash - 1) : -1;
        // mark > 0 leaves at least one character before "/marks/", so the search for the folder
        // above it can start at mark - 1.
        if (mark > 0 && path[mark..(slash + 1)] == "/marks/")
        {
            int home = path.LastIndexOf('/', mark - 1);
            // For example, "/x/dashboard/assets/marks/a.svg" comes back as "/assets/marks/a.svg".
            if (home >= 0 && path[home..(mark + 1)] == "/assets/") return path[home..];
        }

        // For example, "/x/dashboard/api/state" gives "/api/state". A path with a single slash has
        // mark -1 and gives null.
        return mark >= 0 && path[mark..(slash + 1)] is "/assets/" or "/api/" or "/files/" ? path[mark..] : null;
    }

    /// The last word of a path, when it is a plain name of at most 64 letters, digits, '-', '_'
    /// or '~'; null otherwise.
    public static string FolderName(string path)
    {
        string name = path[(path.LastIndexOf('/') + 1)..];
        // Only 1 to 64 characters are accepted, and none may be a slash or a dot.
        return name.Length is > 0 and <= 64 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '~') ? name : null!;
    }

    /// A Host header shaped like a name or a bracketed address, with an optional port.
    [GeneratedRegex(@"^(?:[A-Za-z0-9](?:[A-Za-z0-9.-]{0,251}[A-Za-z0-9])?|\[[0-9A-Fa-f:.]{2,45}\])(?::[0-9]{1,5})?$")]
    private static partial Regex HostPattern();

    /// The page, under the policy the agent runs under. Cloudflare Web Analytics is allowed only
    /// when asked for: its beacon script, and the address it reports to on the request's own host.
    public static Task PageAsync(Net.HttpContext context, bool cloudflare)
    {
        // The page may not be framed (DENY and frame-ancestors 'none'), but frame-src 'self' lets
        // it frame the preview. connect-src adds its own sockets and, when asked for, the beacon.
        return HtmlAsync(context, 200, Shell("index.html"), string.Join("; ",
            "default-src 'none'",
            "script-src 'self'" + Inline + Analytics(cloudflare),
            "style-src 'self'" + Inline,
            "img-src 'self' data: blob:",
            "connect-src 'self'" + Sockets(context.Request) + Beacon(context.Request, cloudflare),
            "font-src 'self'",
            "frame-src 'self'",
            "manifest-src 'self'",
            "form-action 'self'",
            "base-uri 'none'",
            "frame-ancestors 'none'"
        ), "DENY");
    }

    /// The mock-up of another site the dashboard is mounted into, put together as one page.
    /// It may only be framed by its own site, and reaches out to nothing unless Cloudflare's
    /// beacon is asked for.
    public static Task PreviewAsync(Net.HttpContext context, bool cloudflare)
    {
        // frame-ancestors 'self' and SAMEORIGIN agree, so the page can frame it. Without the
        // beacon the preview may connect nowhere.
        return HtmlAsync(context, 200, PreviewPage(), string.Join("; ",
            "default-src 'none'",
            "script-src 'self'" + Inline + Analytics(cloudflare),
            "style-src 'self'" + Inline,
            "img-src 'self' data: blob:",
            "font-src 'self' data:",
            cloudflare ? "connect-src" + Beacon(context.Request, cloudflare) : "connect-src 'none'",
            "form-action 'none'",
            "base-uri 'none'",
            "frame-ancestors 'self'"
        ), "SAMEORIGIN");
    }

    /// A plain page for a request the dashboard refuses, in the dashboard's own look: the title
    /// and each paragraph the caller gives are encoded into it.
    public static Task RefusedAsync(Net.HttpContext context, int status, string title, bool cloudflare, params string[] paragraphs)
    {
        // Title and paragraphs are HTML-encoded. The asset references are relative and get their
        // hashes from Versioned below.
        var html = new StringBuilder()
            .Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n<meta name=\"robots\" content=\"noindex, nofollow\">\n")
            .Append("<meta name=\"color-scheme\" content=\"light dark\">\n<title>").Append(WebUtility.HtmlEncode(title)).Append(" - Chat</title>\n")
            .Append("<link rel=\"icon\" href=\"assets/icon.svg\" type=\"image/svg+xml\">\n<script src=\"assets/theme.js\"></script>\n")
            .Append("<link rel=\"stylesheet\" href=\"assets/admin.css\">\n</head>\n<body class=\"plain\">\n<main class=\"message-page\">\n    <div class=\"card narrow\">\n")
            .Append("        <p class=\"brand\"><img class=\"brand-logo on-light\" src=\"assets/logo-full.svg\" alt=\"Welradex Labs Chat\" width=\"198\" height=\"50\">")
            .Append("<img class=\"brand-logo on-dark\" src=\"assets/logo-full-dark.svg\" alt=\"Welradex Labs Chat\" width=\"198\" height=\"50\"></p>\n")
            .Append("        <h1>").Append(WebUtility.HtmlEncode(title)).Append("</h1>\n");
        foreach (string paragraph in paragraphs) html.Append("        <p>").Append(WebUtility.HtmlEncode(paragraph)).Append("</p>\n");
        html.Append("    </div>\n</main>\n</body>\n</html>\n");
        // Uses the same policy, with no sockets and no frames allowed.
        return HtmlAsync(context, status, Versioned(html.ToString()), DefaultPolicy(context.Request, cloudflare), "DENY");
    }

    private static string DefaultPolicy(Net.HttpRequest request, bool cloudflare)
    {
        // connect-src is left out when the beacon isn't asked for, so it falls back to default-src
        // 'none'. img-src has no data: here.
        return "default-src 'none'; script-src 'self'" + Inline + Analytics(cloudflare) +
               "; style-src 'self'" + Inline + "; img-src 'self'; " + (cloudflare ? "connect-src" + Beacon(request, cloudflare) + "; " : "") +
               "base-uri 'none'; form-action 'none'; frame-ancestors 'none'";
    }

    /// <summary>
    /// The leading space lets this be appended straight onto a source list.
    /// </summary>
    private static string Analytics(bool cloudflare) => cloudflare ? " https://static.cloudflareinsights.com" : "";

    private static string Beacon(Net.HttpRequest request, bool cloudflare)
    {
        if (!cloudflare) return "";
        const string origin = " https://cloudflareinsights.com";
        string? host = request.Header("Host")?.Trim();
        // The host is one the server has already routed the request by; match its shape anyway
        // rather than put a header into a policy.
        if (host is null || !HostPattern().IsMatch(host)) return origin;
        string scheme = request.IsHttps ? "https" : "http";
        return origin + $" {scheme}://{host.ToLowerInvariant()}/cdn-cgi/rum";
    }

    /// The dashboard's own sockets: the same host, plain and secure.
    private static string Sockets(Net.HttpRequest request)
    {
        string? host = request.Header("Host")?.Trim();
        // Both ws and wss are listed whatever the request's scheme. A Host header that doesn't
        // match the pattern adds nothing, which leaves only 'self'.
        return host is null || !HostPattern().IsMatch(host) ? "" : " ws://" + host.ToLowerInvariant() + " wss://" + host.ToLowerInvariant();
    }

    private static Task HtmlAsync(Net.HttpContext context, int status, string html, string policy, string framing)
    {
        var headers = new Dictionary<string, string>
        {
            ["Content-Security-Policy"] = policy,
            ["X-Frame-Options"] = framing,
            ["Cross-Origin-Opener-Policy"] = "same-origin",
            ["Permissions-Policy"] = "camera=(), microphone=(), geolocation=(), payment=(), usb=(), interest-cohort=()"
        };
        // Browsers ignore this header over plain HTTP, so it is only sent on HTTPS. 31536000
        // seconds is 365 days.
        if (context.Request.IsHttps) headers["Strict-Transport-Security"] = "max-age=31536000";
        return context.RespondAsync(status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html), headers);
    }

    /// <summary>
    /// The cache is only used for embedded files; from disk, each request reads and versions the
    /// page afresh.
    /// </summary>
    private static string Shell(string name) => DevelopmentRoot is null ? Shells.GetOrAdd(name, Read) : Read(name);

    private static string Read(string name)
    {
        // Without its shell the page cannot be served at all, so a missing file is an error rather
        // than a 404.
        Asset asset = Find(name) ?? throw new InvalidOperationException(name + " of the dashboard is missing from the build.");
        return Versioned(Encoding.UTF8.GetString(asset.Bytes));
    }

    /// <summary>
    /// This key contains spaces, and no file name accepted by Find can, so it never shares an entry
    /// with a file read through Shell.
    /// </summary>
    private static string PreviewPage() => DevelopmentRoot is null ? Shells.GetOrAdd("preview.html in one piece", _ => BuildPreview()) : BuildPreview();

    /// The preview is one response: its stylesheet and script are put into the file in place of
    /// their references, and the widget and its flags go in with them, so the whole mock-up is a
    /// single request. A file that no longer names one of them is an error rather than a preview
    /// that silently loses it.
    private static string BuildPreview()
    {
        string Text(string name)
        {
            // Text goes through Find, so in development it reads the disk; the widget and flags
            // below always come from the assembly.
            Asset asset = Find(name) ?? throw new InvalidOperationException(name + " of the dashboard is missing from the build.");
            return Encoding.UTF8.GetString(asset.Bytes);
        }

        string html = Text("preview.html");
        // Escaping "</style" keeps the quoted stylesheet from closing its own element.
        html = Put(html, "<link rel=\"stylesheet\" href=\"assets/preview.css\">",
            "<style>\n" + Text("preview.css").Replace("</style", "<\\/style", StringComparison.OrdinalIgnoreCase) + "</style>");
        html = Put(html, "<script src=\"assets/preview.js\"></script>", "<script>\n" + InScript(Text("preview.js")) + "</script>");
        // The flags are inlined as a data: URL, which img-src allows. Base64 turns every 3 bytes
        // into 4 characters.
        return Put(html, "<script src=\"valrovel.js\" data-preview async></script>",
            "<script data-preview data-flags=\"data:image/png;base64," + Convert.ToBase64String(Built("ValroVel.flags.png")) + "\">\n" +
            InScript(Encoding.UTF8.GetString(Built("ValroVel.valrovel.js"))) + "</script>");
    }

    private static string Put(string html, string named, string inPlace)
    {
        // Only the first occurrence is replaced. A missing one stops the build of the preview.
        int at = html.IndexOf(named, StringComparison.Ordinal);
        return at < 0 ? throw new InvalidOperationException("preview.html no longer names " + named + ": the preview cannot be put together.") : html[..at] + inPlace + html[(at + named.Length)..];
    }

    /// A file quoted into a script may not end that script, or open an HTML comment inside it.
    private static string InScript(string script) =>
        script.Replace("</script", "<\\/script", StringComparison.OrdinalIgnoreCase).Replace("<!--", "<\\!--", StringComparison.Ordinal);

    /// One of the files the build embedded in the server's assembly.
    private static byte[] Built(string resource)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException(resource + " is missing from the build.");
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    /// References inside the page carry the hash of the asset they name, so a reload always
    /// reaches the version present at the time.
    [GeneratedRegex("\"assets/([A-Za-z0-9._-]+)\"")]
    private static partial Regex FileReference();
    /// <summary>
    /// Only double-quoted "assets/name" references with no slash are rewritten. One whose file
    /// isn't found keeps its original text.
    /// </summary>
    private static string Versioned(string html) => FileReference().Replace(html, match =>
        Find(match.Groups[1].Value) is { } asset ? $"\"assets/{match.Groups[1].Value}?v={asset.Version}\"" : match.Value);

    /// Whether a name is one of the dashboard's own files, other than its two pages.
    public static bool Holds(string name) => name is not ("index.html" or "preview.html") && Find(name) is not null;

    public static async Task FileAsync(Net.HttpContext context, string name)
    {
        Net.HttpRequest request = context.Request;
        // The two pages answer 404 here; they are only served through their own handlers, with
        // their policies and hashed references.
        if (!Holds(name) || Find(name) is not { } asset) { await context.TextAsync(404, "Not found."); return; }
        // HTTP requires entity tags to be quoted.
        string tag = '"' + asset.Version + '"';
        // Content-addressed by the version: the same name never holds other bytes, and a changed
        // file is requested under a different one, so a request naming the current version may
        // be held for good. Anything served from disk can change under the same name, and is
        // revalidated.
        var headers = new Dictionary<string, string>
        {
            ["ETag"] = tag,
            ["Vary"] = "Accept-Encoding",
            ["Cache-Control"] = DevelopmentRoot is null && request.Query().GetValueOrDefault("v") == asset.Version ? "public, max-age=31536000, immutable" : "no-cache"
        };
        // Matching is an exact string comparison, so a list of tags or a weak tag gets the full
        // body. The 304 carries the same caching headers.
        if (request.Header("If-None-Match") == tag) { await context.RespondAsync(304, null, ReadOnlyMemory<byte>.Empty, headers); return; }
        // A compressed form only exists for files that were worth compressing (see Make).
        if (asset.Gzipped is not null && (request.Header("Accept-Encoding") ?? "").Contains("gzip", StringComparison.OrdinalIgnoreCase))
        {
            headers["Content-Encoding"] = "gzip";
            await context.RespondAsync(200, asset.ContentType, asset.Gzipped, headers);
        }
        else await context.RespondAsync(200, asset.ContentType, asset.Bytes, headers);
    }

    private static Asset? Find(string name)
    {
        // The folder of marks is one deep and its file names are bounded like the rest; what is
        // left is the embedded path.
        string asset = name.StartsWith(MarksFolder, StringComparison.Ordinal) ? name[MarksFolder.Length..] : name;
        // Names are 1 to 64 characters, must not start with a dot, and hold only letters, digits,
        // '-', '.' and '_'. With no separator left, the path can't climb out of the folder;
        // "marks/" is the one level allowed.
        bool unsafeName = asset.Length == 0 || asset.Length > 64 || asset[0] == '.' || asset.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_');
        if (unsafeName) return null;

        // A development build reads the folder at once, which is where the next edit of a
        // stylesheet has to be visible; a shipped one has the files embedded and keeps them.
        if (DevelopmentRoot is not null)
        {
            try
            {
                // Equal lengths mean no "marks/" prefix was removed.
                string path = asset.Length == name.Length ? Path.Combine(DevelopmentRoot, name) : Path.Combine(DevelopmentRoot, "marks", asset);
                // Each request hashes and compresses the file again, so edits show at once under a
                // new version.
                return File.Exists(path) ? Make(name, File.ReadAllBytes(path)) : null;
            }
            // A file removed between the check and the read is simply not there.
            catch (IOException) { return null; }
        }

        // The factory may run more than once under contention; either way the stored result comes
        // from the same embedded bytes.
        return Cache.GetOrAdd(name, Load);
    }

    private static Asset? Load(string name)
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValroVel.dashboard." + name.Replace('/', '.'));
        // Resource names use dots, so "marks/a.svg" is looked up as
        // "ValroVel.dashboard.marks.a.svg".
        if (stream is null) return null;
        using var content = new MemoryStream();
        stream.CopyTo(content);
        return Make(name, content.ToArray());
    }

    private static Asset Make(string name, byte[] bytes)
    {
        string contentType = Types.GetValueOrDefault(Path.GetExtension(name), "application/octet-stream");
        byte[]? gzipped = null;
        // PNG is already deflate-compressed: a second pass saves nothing.
        if (bytes.Length >= 1024 && contentType != "image/png")
        {
            // Files under 1024 bytes keep no compressed form and are always sent plain.
            using var compressed = new MemoryStream();
            // leaveOpen keeps the MemoryStream readable, and disposing the GZipStream first writes
            // the gzip trailer. ToArray must come after this block.
            using (var gzip = new GZipStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
                gzip.Write(bytes);
            gzipped = compressed.ToArray();
        }
        // For example, a version looks like "3f9a0c1b2d4e": 12 hex digits, which is 48 bits of the
        // hash.
        return new Asset(bytes, gzipped, Convert.ToHexStringLower(SHA256.HashData(bytes))[..12], contentType);
    }
}
