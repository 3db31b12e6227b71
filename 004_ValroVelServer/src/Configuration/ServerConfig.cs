using System.Globalization;
using System.Net;
using ValroVel.Server.Net;
using ValroVel.Server.Storage;
using ValroVel.Server.Support;
using Welradex.Licensing;

namespace ValroVel.Server.Configuration;

/// <summary>
/// Everything said about the server, read from the settings database (<see cref="ChatSettings"/>).
///
/// An older INI configuration beside the database is imported into it once; with no
/// database at all the defaults are the settings themselves (<see cref="ServerConfig.Load"/>).
/// What a load complained about without stopping the start is in <see cref="Warnings"/>.
/// </summary>
internal sealed class ServerConfig
{
    /// <summary>
    /// Default for agents.allow: loopback plus the private IPv4 ranges and IPv6 unique local
    /// addresses.
    /// </summary>
    const string LocalNetworks = "127.0.0.1, ::1, 10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16, fc00::/7";

    /// <summary>
    /// Where the server listens; by default only 127.0.0.1:8181. Exposing a chat widget
    /// to the world is a deliberate thing to do, so so is this.
    /// </summary>
    public IReadOnlyList<IPEndPoint> Listen { get; private init; } = [];

    /// <summary>
    /// Where the chat lives under its host, e.g. <c>/chat</c>; empty for the root.
    /// </summary>
    public string BasePath { get; private init; } = "/chat";

    /// <summary>
    /// The scheme and host the world reaches the server at, e.g. <c>https://chat.example.com</c>
    /// (no path: <see cref="BasePath"/> is added to it).
    /// </summary>
    public string? PublicUrl { get; private init; }

    /// <summary>
    /// Whose <c>X-Forwarded-For</c> and <c>Forwarded</c> may be believed: a proxy in one of these
    /// ranges is trusted, and the address behind it is then the client's.
    ///
    /// <para>An address not listed is its own client. So a reverse proxy reached over its own
    /// network must be listed here, or every visitor behind it looks like the same address.</para>
    /// </summary>
    public IpAllowList TrustedProxies { get; private init; } = IpAllowList.Nobody;

    /// <summary>
    /// Whether Cloudflare's addresses (<see cref="Net.Cloudflare"/>) are trusted as proxies too.
    /// </summary>
    public bool Cloudflare { get; private init; }

    /// <summary>
    /// Whether the forwarding headers sent by <paramref name="address"/> are believed: it is
    /// one of <see cref="TrustedProxies"/>, or one of Cloudflare's while <see cref="Cloudflare"/> is on.
    /// </summary>
    public bool IsProxy(IPAddress address) =>
        TrustedProxies.Contains(address) || (Cloudflare && Net.Cloudflare.Addresses.Contains(address));

    /// <summary>
    /// TLS: either a certificate pair in PEM files, or one PKCS#12 bundle with the
    /// password it is protected with.
    /// </summary>
    public string? TlsCertificate { get; private init; }
    public string? TlsKey { get; private init; }
    public string? TlsPfx { get; private init; }
    /// <summary>
    /// Kept as typed and not resolved as a path, unlike the three above.
    /// </summary>
    public string? TlsPfxPassword { get; private init; }

    /// <summary>
    /// The certificate alone stands for the PEM pair, because a certificate without its key never
    /// passes FromValues.
    /// </summary>
    public bool TlsEnabled => TlsCertificate is not null || TlsPfx is not null;

    /// <summary>
    /// Where the chat answers to its agents: the dashboard, and nothing else. Empty means the same
    /// place as the widget (<see cref="Listen"/>).
    /// </summary>
    public IReadOnlyList<IPEndPoint> AgentListen { get; private init; } = [];

    public bool AgentsApart => AgentListen.Count > 0;

    /// <summary>
    /// Every address this server answers from: the chat's, and the agents' where they
    /// have an address of their own (<see cref="AgentsApart"/>).
    /// </summary>
    public IReadOnlyList<IPEndPoint> AllListen =>
        AgentsApart ? [..Listen, ..AgentListen] : Listen;

    /// <summary>
    /// An address the server can be reached at from the machine it runs on, whatever
    /// <c>server.listen</c> names it as: <c>0.0.0.0</c> becomes <c>127.0.0.1</c> and
    /// <c>[::]</c> becomes <c>[::1]</c>. This is what <see cref="DashboardUrl"/> points at
    /// when nothing better is known.
    /// </summary>
    public string LocalUrl(IPEndPoint endpoint) =>
        (TlsEnabled ? "https://" : "http://") + Reachable(endpoint);

    public static IPEndPoint Reachable(IPEndPoint endpoint) => endpoint.Address.Equals(IPAddress.Any)
        ? new(IPAddress.Loopback, endpoint.Port)
        : endpoint.Address.Equals(IPAddress.IPv6Any) ? new(IPAddress.IPv6Loopback, endpoint.Port) : endpoint;

    /// <summary>Where the settings database is when no other is named.</summary>
    public static string DefaultPath => ChatPaths.DefaultSettingsFile;

    /// <summary>The default of <see cref="DatabasePath"/> on its own.</summary>
    static string DefaultDatabasePath => ChatPaths.DefaultDatabaseFile;

    /// <summary>
    /// SMS through Twilio (off until the account, its token and a sender are there).
    /// </summary>
    public string? TwilioAccountSid { get; private init; }
    public string? TwilioAuthToken { get; private init; }
    public string? TwilioFrom { get; private init; }
    /// <summary>
    /// Either this or TwilioFrom supplies the sender. TwilioFrom is checked as E.164 and this is
    /// not.
    /// </summary>
    public string? TwilioMessagingServiceSid { get; private init; }

    /// <summary>
    /// Whether the server can send and verify SMS at all: the account, its token, and a
    /// number or messaging service for a message to come from.
    /// </summary>
    public bool TwilioEnabled => TwilioAccountSid is not null && TwilioAuthToken is not null && (TwilioFrom is not null || TwilioMessagingServiceSid is not null);

    /// <summary>
    /// Absolute, resolved against the configuration's folder. Null when log.file is unset.
    /// </summary>
    public string? LogFile { get; private init; }

    /// <summary>Everything <see cref="Load"/> complained about that did not stop the start (deprecated or not understood settings).</summary>
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// The settings this configuration was read from. <see cref="FromFile"/> says whether
    /// they existed (no database at all means the defaults), and <see cref="Values"/> holds
    /// the values that were set.
    /// </summary>
    public string SourcePath { get; private init; } = "";
    /// <summary>
    /// False only for the configuration built from the defaults when no database exists.
    /// </summary>
    public bool FromFile { get; private init; }
    public IReadOnlyDictionary<string, string> Values { get; private init; } = new Dictionary<string, string>();

    /// <summary>
    /// Always absolute: database.path resolved against the configuration's folder, or ChatPaths'
    /// default.
    /// </summary>
    public string DatabasePath { get; private init; } = "";

    // MARK: - Widget

    /// <summary>Origins allowed to embed the widget, e.g. https://www.example.com (empty means any).</summary>
    public IReadOnlyList<string> AllowedOrigins { get; private init; } = [];

    /// <summary>
    /// When the widget makes its connection: on every page (<c>always</c>) or only
    /// once it is needed (<c>lazy</c>).
    /// </summary>
    public string WidgetConnect { get; private init; } = "always";

    // MARK: - Agents

    /// <summary>Who may open the dashboard (the password is protection, not a switch).</summary>
    public IpAllowList AgentAllow { get; private init; } = IpAllowList.Nobody;

    /// <summary>
    /// Allowed from 1 to 720 hours. SessionMaxDays is allowed from 1 to 365 days.
    /// </summary>
    public int SessionHours { get; private init; } = 12;
    public int SessionMaxDays { get; private init; } = 14;

    // MARK: - Presence

    /// <summary>
    /// How long after an agent's page goes away they may still come back before they are
    /// marked absent.
    /// </summary>
    public int PresenceGraceSeconds { get; private init; } = 20;

    // MARK: - Twilio

    public string TwilioApiBase { get; private init; } = "https://api.twilio.com";
    /// <summary>
    /// Both bases are stored without trailing slashes.
    /// </summary>
    public string TwilioLookupBase { get; private init; } = "https://lookups.twilio.com";

    /// <summary>
    /// Whether incoming webhooks must carry Twilio's signature. Off is for testing a
    /// webhook with curl; anyone can post anything to it then.
    /// </summary>
    public bool TwilioValidateSignature { get; private init; } = true;

    /// <summary>What happens to an SMS with an attachment: refused, or stored for an agent to open.</summary>
    public string SmsMedia { get; private init; } = "reject";
    /// <summary>
    /// The default is 5 MiB = 5,242,880 bytes. A setting must lie between 1 KiB and 50 MiB.
    /// </summary>
    public int SmsMediaMaxBytes { get; private init; } = 5 * 1024 * 1024;
    /// <summary>
    /// Null when twilio.media_reject_reply is unset.
    /// </summary>
    public string? SmsMediaRejectReply { get; private init; }

    // MARK: - Limits

    public int MaxConnections { get; private init; } = 5000;
    /// <summary>
    /// FromValues sets every property from its own fallbacks. A default changed in an initializer
    /// here alone changes nothing a load returns, so change both places.
    /// </summary>
    public int MaxConnectionsPerIp { get; private init; } = 30;
    public int ConnectionsPerMinutePerIp { get; private init; } = 120;
    public int HttpRequestsPerMinutePerIp { get; private init; } = 300;
    public int VisitorMessagesPerMinute { get; private init; } = 30;
    public int AgentRequestsPerMinute { get; private init; } = 600;
    public int LoginAttemptsPer15Minutes { get; private init; } = 10;
    public int NewVisitorsPerHourPerIp { get; private init; } = 60;
    /// <summary>
    /// Allowed from 100 to 100,000.
    /// </summary>
    public int MaxMessageLength { get; private init; } = 4000;
    /// <summary>
    /// 16 KiB = 16,384 bytes, allowed from 4 KiB to 1 MiB.
    /// </summary>
    public int MaxVisitorFrameBytes { get; private init; } = 16 * 1024;
    /// <summary>
    /// 2 MiB = 2,097,152 bytes, allowed from 64 KiB to 64 MiB.
    /// </summary>
    public int MaxAgentFrameBytes { get; private init; } = 2 * 1024 * 1024;
    public int MaxAssetBytes { get; private init; } = 512 * 1024;

    // MARK: - Retention

    public int ActivityDays { get; private init; } = 90;
    /// <summary>
    /// Each retention setting accepts 0 to 36,500 days.
    /// </summary>
    public int VisitorDays { get; private init; } = 90;
    public int AuditDays { get; private init; } = 365;

    // MARK: - Health, DNS and logging

    /// <summary>Who may ask for the server's health.</summary>
    public IpAllowList HealthAllow { get; private init; } = IpAllowList.Nobody;

    /// <summary>Where name lookups fall back to when the system has no resolver of its own.</summary>
    public IReadOnlyList<IPAddress> DnsFallbackServers { get; private init; } = LicenseLookup.DefaultResolvers;

    /// <summary>
    /// Stored lowercased by choice(): text or json. LogLevel is one of debug, info, warn or error.
    /// </summary>
    public string LogFormat { get; private init; } = "text";
    public string LogLevel { get; private init; } = "info";

    /// <summary>
    /// Lazy because finding the keys builds a whole configuration. That happens once, on first use
    /// of Keys, and Lazy's default mode lets only one thread run it.
    /// </summary>
    static readonly Lazy<HashSet<string>> LazyKeys = new(KnownKeys);

    /// <summary>Which settings exist: from names, not from the defaults of a configuration built to find out.</summary>
    public static IReadOnlySet<string> Keys => LazyKeys.Value;

    /// <summary>
    /// Reads the configuration and hands its DNS fallback servers to the license lookup
    /// (<see cref="LicenseLookup.UseResolvers"/>).
    /// </summary>
    public static ServerConfig Load(string path, bool mustExist)
    {
        // Read throws on bad settings, so resolvers are only handed over from a configuration that
        // passed every check.
        var config = Read(path, mustExist);
        LicenseLookup.UseResolvers(config.DnsFallbackServers);
        return config;
    }

    static ServerConfig Read(string path, bool mustExist)
    {
        var settings = new ChatSettings(ChatSettings.DatabaseFor(path));
        string? imported = null;
        // An older INI configuration found for this path goes into the database
        // first, once, and the file is renamed away; if it cannot be imported,
        // it is read as it is.
        string? readable = ChatSettings.ImportableFor(path);
        // Null when there is no older INI file to import.
        if (readable is not null)
        {
            try
            {
                // keptAt is where the settings the import replaced were kept, or null if it
                // replaced none.
                string? keptAt = settings.Import(readable);
                imported = readable + " was imported into " + settings.Path + " and renamed " + Path.GetFileName(readable) + ".imported"
                    + (keptAt is null ? "" : " (the settings it replaced are in " + keptAt + ")") + ": change them with \"chat --settings\" from now on.";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException)
            {
                // The INI file is read instead of the database. The database is not consulted on
                // this start, even if it exists.
                var file = FromIni(readable);
                file.Warnings.Add(readable + " could not be imported into " + settings.Path + " (" + e.Message + "), so it is read as it is: "
                    + "\"chat --check-config\" run as root (as an administrator on Windows) imports it.");
                return file;
            }
        }
        if (settings.Exists)
        {
            ServerConfig config;
            // Relative paths in the database are resolved against the database's own folder.
            try { config = FromValues(new SettingValues(settings.Values(), null), settings.Path, Path.GetDirectoryName(settings.Path)!, true); }
            catch (FormatException e) when (imported is not null) { throw new FormatException(e.Message + "\n(" + imported + ")", e); }
            if (imported is not null) config.Warnings.Add(imported);
            return config;
        }
        if (mustExist)
        {
            throw new FileNotFoundException("The settings database " + settings.Path + " does not exist (\"chat --write-config\" creates one to start from).");
        }
        // With no values, every property takes its fallback and no path setting is resolved.
        var fromDefaults = FromValues(SettingValues.Empty, settings.Path, AppContext.BaseDirectory, false);
        fromDefaults.Warnings.Add("No settings at " + settings.Path + ": running with the defaults (http://127.0.0.1:8181, no TLS, no SMS).");
        return fromDefaults;
    }

    /// <summary>
    /// Reads <paramref name="path"/> as an INI configuration file, for <see cref="Read"/>
    /// when such a file cannot be imported into the database.
    /// </summary>
    public static ServerConfig FromIni(string path)
        => FromValues(SettingValues.From(IniFile.Load(path)), Path.GetFullPath(path), Path.GetDirectoryName(Path.GetFullPath(path))!, true);

    /// <summary>
    /// Every setting this build knows: the names read while building a configuration from
    /// the defaults alone, lowercased and compared regardless of case.
    /// </summary>
    static HashSet<string> KnownKeys()
    {
        var values = SettingValues.Empty;
        // Every setting is read through text() whatever the values, so building from nothing records
        // every name. A setting read only under some condition would be missing from Keys. This
        // build must not throw: the defaults have to pass every check, or Keys fails.
        FromValues(values, "", AppContext.BaseDirectory, false);
        return values.ReadKeys.Select(key => key.ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Validates every setting (collecting as many problems as possible), resolves the TLS
    /// paths (relative to the configuration file) and builds the configuration. Throws
    /// <see cref="FormatException"/> with all problems when there are any.
    /// </summary>
    public static ServerConfig FromValues(SettingValues values, string source, string baseDirectory, bool fromFile)
    {
        // Problems are collected rather than thrown one by one, so a single load reports all of
        // them.
        var errors = new List<string>();
        string? text(string key) => values.Get(key);

        // A bad or out-of-range value is an error but still yields the fallback, so building goes
        // on and later checks still run. Parsing is culture-invariant: "1,000" and "1e3" are
        // rejected, while surrounding spaces and a leading sign are accepted.
        int number(string key, int fallback, int min, int max)
        {
            string? value = text(key);
            if (value is null)
                return fallback;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) || number < min || number > max)
            {
                errors.Add($"{key} must be a whole number from {min} to {max}{values.Where(key)}.");
                return fallback;
            }
            return number;
        }

        bool boolean(string key, bool fallback)
        {
            // Matching ignores case. Any other word is an error and the fallback is used.
            switch (text(key)?.ToLowerInvariant())
            {
                case null: return fallback;
                case "true" or "yes" or "1" or "on": return true;
                case "false" or "no" or "0" or "off": return false;
                default:
                    errors.Add($"{key} must be true or false{values.Where(key)}.");
                    return fallback;
            }
        }

        string choice(string key, string fallback, string[] choices)
        {
            // The value is lowercased before comparing and returned lowercased, so "JSON" is
            // stored as "json".
            string? value = text(key)?.ToLowerInvariant();
            if (value is null)
                return fallback;
            if (!choices.Contains(value))
            {
                errors.Add($"{key} must be one of: {string.Join(", ", choices)}{values.Where(key)}.");
                return fallback;
            }
            return value;
        }

        IpAllowList allowList(string key, string? fallback, bool emptyMeansAnyone)
        {
            // The fallback is parsed only when the key is absent. A parse error leaves the list as
            // Nobody.
            try { return IpAllowList.Parse(text(key) ?? fallback, emptyMeansAnyone); }
            catch (FormatException e) { errors.Add(key + ": " + e.Message); return IpAllowList.Nobody; }
        }

        string? path(string key)
        {
            string? value = text(key);
            // A rooted value replaces baseDirectory in Path.Combine. A relative one, such as
            // certs/chat.pem with base /etc/chat, gives /etc/chat/certs/chat.pem.
            return value is null ? null : Path.GetFullPath(Path.Combine(baseDirectory, value));
        }

        // server.listen: port numbers ([::]:8181), an interface ([::1]:8181)
        var listen = new List<IPEndPoint>();
        // An address without a port parses with port 0, and the range check rejects it.
        foreach (string item in (text("server.listen") ?? "127.0.0.1:8181").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (IPEndPoint.TryParse(item, out var endpoint) && endpoint.Port is > 0 and <= 65535)
                listen.Add(endpoint);
            else
                errors.Add($"server.listen: \"{item}\" is not an address:port (use [::]:8443 for IPv6).");
        }
        if (listen.Count == 0)
            errors.Add($"server.listen must name at least one address:port, e.g. 127.0.0.1:8181{values.Where("server.listen")}.");

        // dns.fallback_servers: where lookups fall back to when the OS has no
        // resolver of its own - or nowhere
        var fallbackServers = new List<IPAddress>(LicenseLookup.DefaultResolvers);
        if (text("dns.fallback_servers") is { } fallback)
        {
            // A value that is present, even an empty one, replaces the defaults. "none" alone
            // leaves no servers, and duplicates are removed when the property is set.
            fallbackServers.Clear();
            foreach (string item in fallback.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (IPAddress.TryParse(item, out var address))
                    fallbackServers.Add(address);
                else if (!item.Equals("none", StringComparison.OrdinalIgnoreCase))
                    errors.Add($"dns.fallback_servers: \"{item}\" is not an address (1.1.1.1, 2606:4700:4700::1111) - or \"none\", to ask nobody.");
            }
        }

        // agents.listen: an address of their own, never one that server.listen
        // already serves
        var agentListen = new List<IPEndPoint>();
        // Unset or empty means the agents share server.listen.
        foreach (string item in (text("agents.listen") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!(IPEndPoint.TryParse(item, out var endpoint) && endpoint.Port is > 0 and <= 65535))
            {
                errors.Add($"agents.listen: \"{item}\" is not an address:port (use [::]:8444 for IPv6).");
                continue;
            }
            if (listen.FirstOrDefault(open => Overlap(open, endpoint)) is { } taken)
                errors.Add($"agents.listen: {endpoint} is what server.listen has ({taken}). The agents' side needs a port of its own, e.g. {endpoint.Address}:{(endpoint.Port < 65535 ? endpoint.Port + 1 : endpoint.Port - 1)}.");
            else
                agentListen.Add(endpoint);
        }

        // server.base_path: so the chat can live under any path of a domain (and
        // several chats on one machine, each under its own). Never a trailing slash;
        // "/" is the same as none.
        var basePath = "/" + (text("server.base_path") ?? "/chat").Trim('/');
        // Unset gives /chat, "chat/" gives /chat, and "/" or "" give "/", which is stored as
        // empty. The check skips the leading slash and accepts only ASCII letters.
        if (basePath.Length > 1 && !basePath.Skip(1).All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or '_'))
            errors.Add("server.base_path may only contain letters, digits, - _ . and /.");

        string? publicUrl = text("server.public_url")?.TrimEnd('/');
        if (publicUrl is not null && !(Uri.TryCreate(publicUrl, UriKind.Absolute, out var publicUri)
            && publicUri.Scheme is "http" or "https" && publicUri.AbsolutePath == "/" && string.IsNullOrEmpty(publicUri.Query)))
        {
            errors.Add("server.public_url must be the scheme and host the world reaches the server at, e.g. https://chat.example.com (no path: base_path is added to it).");
        }

        var origins = new List<string>();
        foreach (string item in (text("widget.allowed_origins") ?? "").Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A "*" anywhere means any origin, the same as an empty list. Items after it are not
            // checked.
            if (item == "*")
            {
                origins.Clear();
                break;
            }
            // Stored as scheme and authority only, lowercased.
            if (Uri.TryCreate(item, UriKind.Absolute, out var origin) && origin.Scheme is "http" or "https" && origin.AbsolutePath == "/")
                origins.Add(origin.GetLeftPart(UriPartial.Authority).ToLowerInvariant());
            else
                errors.Add($"widget.allowed_origins: \"{item}\" is not an origin such as https://www.example.com.");
        }

        // The configuration is built even when errors exist, so the cross-checks below can still
        // add theirs. Initializers run in order, so errors follow the order of the properties.
        var config = new ServerConfig
        {
            SourcePath = source,
            FromFile = fromFile,
            Values = values.Set,
            Listen = listen,
            BasePath = basePath == "/" ? "" : basePath,
            PublicUrl = publicUrl,
            TrustedProxies = allowList("server.trusted_proxies", null, false),
            Cloudflare = boolean("server.cloudflare", false),
            TlsCertificate = path("tls.certificate"),
            TlsKey = path("tls.key"),
            TlsPfx = path("tls.pfx"),
            TlsPfxPassword = text("tls.pfx_password"),
            DatabasePath = path("database.path") ?? DefaultDatabasePath,
            AllowedOrigins = origins,
            WidgetConnect = choice("widget.connect", "always", ["always", "lazy"]),
            AgentListen = agentListen,
            AgentAllow = allowList("agents.allow", LocalNetworks, false),
            SessionHours = number("agents.session_hours", 12, 1, 720),
            SessionMaxDays = number("agents.session_max_days", 14, 1, 365),
            PresenceGraceSeconds = number("agents.presence_grace_seconds", 20, 0, 600),
            TwilioAccountSid = text("twilio.account_sid"),
            TwilioAuthToken = text("twilio.auth_token"),
            TwilioFrom = text("twilio.from"),
            TwilioMessagingServiceSid = text("twilio.messaging_service_sid"),
            TwilioApiBase = (text("twilio.api_base") ?? "https://api.twilio.com").TrimEnd('/'),
            TwilioLookupBase = (text("twilio.lookup_base") ?? "https://lookups.twilio.com").TrimEnd('/'),
            TwilioValidateSignature = boolean("twilio.validate_signature", true),
            SmsMedia = choice("twilio.media", "reject", ["reject", "store"]),
            SmsMediaMaxBytes = number("twilio.media_max_bytes", 5 * 1024 * 1024, 1024, 50 * 1024 * 1024),
            SmsMediaRejectReply = text("twilio.media_reject_reply"),
            MaxConnections = number("limits.max_connections", 5000, 10, 1000000),
            MaxConnectionsPerIp = number("limits.max_connections_per_ip", 30, 1, 100000),
            ConnectionsPerMinutePerIp = number("limits.connections_per_minute_per_ip", 120, 1, 1000000),
            HttpRequestsPerMinutePerIp = number("limits.http_requests_per_minute_per_ip", 300, 1, 1000000),
            VisitorMessagesPerMinute = number("limits.visitor_messages_per_minute", 30, 1, 10000),
            AgentRequestsPerMinute = number("limits.agent_requests_per_minute", 600, 10, 100000),
            LoginAttemptsPer15Minutes = number("limits.login_attempts_per_15_minutes", 10, 1, 10000),
            NewVisitorsPerHourPerIp = number("limits.new_visitors_per_hour_per_ip", 60, 1, 1000000),
            MaxMessageLength = number("limits.max_message_length", 4000, 100, 100000),
            MaxVisitorFrameBytes = number("limits.max_visitor_frame_bytes", 16 * 1024, 4 * 1024, 1024 * 1024),
            MaxAgentFrameBytes = number("limits.max_agent_frame_bytes", 2 * 1024 * 1024, 64 * 1024, 64 * 1024 * 1024),
            MaxAssetBytes = number("limits.max_asset_bytes", 512 * 1024, 1024, 16 * 1024 * 1024),
            ActivityDays = number("retention.activity_days", 90, 0, 36500),
            VisitorDays = number("retention.visitor_days", 90, 0, 36500),
            AuditDays = number("retention.audit_days", 365, 0, 36500),
            HealthAllow = allowList("health.allow", "127.0.0.1, ::1", false),
            DnsFallbackServers = [.. fallbackServers.Distinct()],
            LogFile = path("log.file"),
            LogFormat = choice("log.format", "text", ["text", "json"]),
            LogLevel = choice("log.level", "info", ["debug", "info", "warn", "error"]),
        };

        // Setting only one of the PEM pair is an error.
        if ((config.TlsCertificate is null) != (config.TlsKey is null))
            errors.Add("tls.certificate and tls.key go together (PEM files); or use tls.pfx.");
        if (config.TlsCertificate is not null && config.TlsPfx is not null)
            errors.Add("Set either tls.certificate and tls.key, or tls.pfx, not both.");
        // Each named TLS file must exist at load, whatever the other TLS checks found.
        foreach (string? file in new[] { config.TlsCertificate, config.TlsKey, config.TlsPfx })
            if (file is not null && !File.Exists(file))
                errors.Add("The TLS file " + file + " does not exist.");

        // The sender counts once, whether it is twilio.from or the messaging service. Setting any
        // part without the rest, such as only twilio.account_sid, is an error.
        string?[] twilio = [config.TwilioAccountSid, config.TwilioAuthToken, config.TwilioFrom ?? config.TwilioMessagingServiceSid];
        if (twilio.Any(k => k is not null) && twilio.Any(k => k is null))
            errors.Add("SMS needs twilio.account_sid, twilio.auth_token and twilio.from (or twilio.messaging_service_sid) together.");
        if (config.TwilioEnabled && config.PublicUrl is null)
            errors.Add("SMS needs server.public_url: Twilio signs each webhook with the URL it called, and the server checks that signature against it.");
        // Checked as typed; it is not normalized first.
        if (config.TwilioFrom is not null && !PhoneNumbers.IsE164(config.TwilioFrom))
            errors.Add("twilio.from must be an E.164 number such as +15551234567.");
        // Warnings do not stop the start.
        if (!config.TwilioValidateSignature)
            config.Warnings.Add("twilio.validate_signature is off: anyone can post fake SMS messages to the webhook. Only for testing.");
        if (config.AllowedOrigins.Count == 0)
            config.Warnings.Add("widget.allowed_origins is empty: the widget can be used from any website.");

        // Reading this key also makes it a known one, so it gets this warning rather than the
        // unknown-setting one below.
        if (text("database.sqlite_library") is not null)
            config.Warnings.Add("database.sqlite_library is no longer used (the settings themselves are read with SQLite): put the library beside the program instead (" + (OperatingSystem.IsWindows() ? "sqlite3.dll" : "libsqlite3.so") + "), and unset it.");
        // This must stay after every read of a key, or settings read later would be reported as
        // unknown.
        foreach (string key in values.UnreadKeys())
            config.Warnings.Add(key + values.Where(key) + " is not a setting this build knows; it is ignored.");

        // Warnings gathered so far are dropped along with the discarded configuration.
        if (errors.Count > 0)
            throw new FormatException("The configuration " + source + " has problems:\n  " + string.Join("\n  ", errors));

        return config;
    }

    // Two sockets the chat could serve the same requests from twice.
    static bool Overlap(IPEndPoint a, IPEndPoint b) =>
        a.Port == b.Port && (a.Address.Equals(b.Address) || IsAny(a.Address) || IsAny(b.Address));

    /// <summary>
    /// Wildcards of both families. Overlap treats either as covering every address on its port.
    /// </summary>
    static bool IsAny(IPAddress address) => address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);

    /// <summary>The address a visitor reaches the chat at (identifies the chat in the widget's local storage).</summary>
    public string PublicBase => PublicUrl + BasePath;

    /// <summary>
    /// The address agents reach the chat at: a dashboard of its own with its own
    /// address (<see cref="AgentListen"/>), whose dashboard is its root; otherwise the
    /// chat's address plus <see cref="BasePath"/><c>/dashboard/</c>.
    /// </summary>
    public string DashboardUrl => AgentsApart
        ? LocalUrl(DashboardEndpoint) + "/"
        : (PublicUrl ?? LocalUrl(DashboardEndpoint)) + BasePath + "/dashboard/";

    /// <summary>
    /// The address to open the dashboard at: the agents' own first address where they
    /// have one, and the chat's first address otherwise.
    /// </summary>
    public IPEndPoint DashboardEndpoint => !AgentsApart ? Listen[0] : AgentListen[0];
}
