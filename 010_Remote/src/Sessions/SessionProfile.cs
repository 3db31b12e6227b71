using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Remote.Database;
using Remote.Ssh;

namespace Remote.Sessions;

/// <summary>A saved connection.</summary>
public sealed partial record SessionProfile
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string Folder { get; init; } = "";
    public SessionProtocol Protocol { get; init; }
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public string Username { get; init; } = "";
    public AuthenticationType AuthType { get; init; }
    public string? Password { get; init; }

    /// <summary>A password that was typed rather than saved, used to connect and never written to disk.</summary>
    [JsonIgnore]
    public string? TypedPassword { get; init; }


    /// <summary>The password to actually authenticate with. A stored one wins over one that was typed.</summary>
    [JsonIgnore]
    public string? PasswordToUse => Password ?? TypedPassword;
    public string? PrivateKeyPath { get; init; }
    public string? PrivateKeyPassphrase { get; init; }
    /// <summary>
    /// Seconds between keep-alive messages on an idle connection.
    /// </summary>
    public int KeepAliveSeconds { get; init; } = 30;
    public bool Compression { get; init; }
    public bool AutoReconnect { get; init; } = true;
    public bool ConnectOnStartup { get; init; }
    /// <summary>
    /// Adds older algorithms to the default set that Algorithms starts from.
    /// </summary>
    public bool AllowLegacyAlgorithms { get; init; }
    /// <summary>
    /// Null means no preference: the defaults are offered as they are.
    /// </summary>
    public List<string>? KeyExchange { get; init; }
    public List<string>? HostKeyAlgorithms { get; init; }
    public List<string>? Ciphers { get; init; }
    public List<string>? Macs { get; init; }
    public ProxyKind ProxyKind { get; init; }
    public string ProxyHost { get; init; } = "";
    public int ProxyPort { get; init; }
    public string ProxyUser { get; init; } = "";
    public string? ProxyPassword { get; init; }
    public string TerminalType { get; init; } = "xterm-256color";
    public string ColorScheme { get; init; } = "";
    public bool BackspaceSendsDelete { get; init; } = true;
    public bool LocalEcho { get; init; }
    public string StartupCommand { get; init; } = "";

    /// <summary>Become another user once the login completes.</summary>
    public bool SudoOnConnect { get; init; }

    /// <summary>The user to become. Empty means <c>root</c>.</summary>
    public string SudoUser { get; init; } = "";

    /// <summary>The directory to open in the first <c>Files</c> pane when the login completes.</summary>
    public string StartDirectory { get; init; } = "";

    public bool LogOutput { get; init; }
    public string FilesUser { get; init; } = "";
    public string RemoteDirectory { get; init; } = "";
    public string LocalDirectory { get; init; } = "";
    public string Database { get; init; } = "";

    /// <summary>Whether the server requires an encrypted connection, and how strictly to check it.</summary>
    public DatabaseTls DatabaseTls { get; init; }

    public string Domain { get; init; } = "";
    public bool FullScreen { get; init; }
    public int DesktopScale { get; init; } = 100;
    public bool Clipboard { get; init; } = true;
    public bool WindowsKeys { get; init; } = true;
    public bool ViewOnly { get; init; }

    /// <summary>
    /// The id of another saved profile whose connection this one is carried through.
    /// </summary>
    public Guid? TunnelThrough { get; init; }
    public bool LinkDirect { get; init; }
    public string LinkHostId { get; init; } = "";
    public string LinkCertificate { get; init; } = "";
    public string LinkHostKey { get; init; } = "";
    /// <summary>
    /// Kept empty on copies made for a gateway host or a code.
    /// </summary>
    public List<LinkHostName> LinkHosts { get; init; } = new();
    /// <summary>
    /// Never saved, so a profile loaded from disk is never bound to a one-time code.
    /// </summary>
    [JsonIgnore] public string LinkCode { get; init; } = "";
    public Guid? LinkGateway { get; init; }

    /// <summary>A Link profile that is neither direct nor bound to a host or a code: the gateway itself.</summary>
    [JsonIgnore]
    public bool IsGateway => Protocol == SessionProtocol.Link && LinkDirect == false
        && LinkHostId.Length == 0 && LinkCode.Length == 0;

    /// <summary>The same session as reached through its gateway.</summary>
    public SessionProfile ForGatewayHost(string hostId, string name)
    {
        // The id is the first 16 bytes of SHA-256 over this profile's id and the host id, so the
        // same gateway and host always yield the same id across runs, and a different host or
        // gateway yields a different one.
        var identity = System.Runtime.CompilerServices.RuntimeHelpers.GetSubArray(
            SHA256.HashData(Encoding.UTF8.GetBytes(Id.ToString("N") + "/" + hostId)), ..16);
        // The copy is cut loose from the gateway's folder and host list, points back at the
        // gateway through LinkGateway, and is marked temporary so it never connects on startup.
        return this with
        {
            Id = new Guid(identity), Name = name, Folder = "",
            LinkHostId = hostId, LinkCode = "", LinkHosts = new List<LinkHostName>(),
            LinkGateway = Id, ConnectOnStartup = false, Temporary = true,
        };
    }

    /// <summary>
    /// Expects a code of at least six characters; a shorter one throws when the name is built. For
    /// "123456789" the name reads "Code 123 456 789". Each call gets a fresh id, unlike a host
    /// copy.
    /// </summary>
    public SessionProfile ForCode(string code, bool viewOnly) => this with
    {
        Id = Guid.NewGuid(), Name = $"Code {code[..3]} {code[3..6]} {code[6..]}", Folder = "",
        LinkHostId = "", LinkCode = code, LinkHosts = new List<LinkHostName>(), LinkGateway = Id,
        ViewOnly = viewOnly, ConnectOnStartup = false, Temporary = true,
    };

    /// <summary>
    /// Set on the copies from ForGatewayHost and ForCode, which are made on demand and not kept as
    /// saved connections.
    /// </summary>
    public bool Temporary { get; init; }

    /// <summary>
    /// Set once when the profile is created; a copy made with "with" keeps the original's time.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastConnectedAt { get; init; }

    /// <summary>The user to switch to after logging in; empty for no switch.</summary>
    [JsonIgnore]
    public string SwitchUser => SudoOnConnect ? (SudoUser.Trim().Length > 0 ? SudoUser.Trim() : "root") : "";

    /// <summary>The port to connect to, falling back to the protocol's default when none is set.</summary>
    [JsonIgnore]
    public int EffectivePort => Port > 0
        ? Port
        : Protocol == SessionProtocol.Link && LinkDirect ? 5633 : DefaultPort(Protocol);

    /// <summary>What the session identifies: the database for SQLite, which has no account or host.</summary>
    [JsonIgnore]
    public string Target => Protocol switch
    {
        SessionProtocol.Sqlite => Path.GetFileName(this.Database),
        SessionProtocol.Editor => Name,
        SessionProtocol.Link => (Username.Length > 0 ? Username + "@" : "") + Host
            + (Port > 0 ? ":" + Port : ""),
        _ => (Username.Length > 0 ? Username + "@" : "") + Host
            + (EffectivePort == DefaultPort(Protocol) ? "" : ":" + EffectivePort),
    };

    /// <summary>What the connection is, where it is a database.</summary>
    [JsonIgnore]
    public DatabaseKind? DatabaseKind => Protocol switch
    {
        SessionProtocol.MySql or SessionProtocol.MariaDb => Remote.Database.DatabaseKind.MySql,
        SessionProtocol.PostgreSql => Remote.Database.DatabaseKind.PostgreSql,
        SessionProtocol.SqlServer => Remote.Database.DatabaseKind.SqlServer,
        SessionProtocol.Sqlite => Remote.Database.DatabaseKind.Sqlite,
        _ => null,
    };


    /// <summary>
    /// Editor sessions have no host or port; DefaultPort gives 0 and Target shows the name instead.
    /// </summary>
    [JsonIgnore]
    public bool IsEditor => Protocol == SessionProtocol.Editor;

    /// <summary>
    /// Any protocol not listed, SSH included, reads as "SSH", matching the fallback port of 22.
    /// </summary>
    public static string ProtocolName(SessionProtocol protocol) => protocol switch
    {
        SessionProtocol.Rdp => "Remote Desktop (RDP)",
        SessionProtocol.Vnc => "VNC",
        SessionProtocol.MySql => "MySQL",
        SessionProtocol.MariaDb => "MariaDB",
        SessionProtocol.PostgreSql => "PostgreSQL",
        SessionProtocol.SqlServer => "SQL Server",
        SessionProtocol.Sqlite => "SQLite",
        SessionProtocol.Editor => "Editor",
        SessionProtocol.Link => "Remote Host",
        _ => "SSH",
    };

    /// <summary>The user's name for the session, falling back to where it connects.</summary>
    [JsonIgnore]
    public string DisplayName => Name.Length > 0 ? Name : Target;

    /// <summary>The port a protocol conventionally uses, shown when none is given explicitly.</summary>
    public static int DefaultPort(SessionProtocol protocol) => protocol switch
    {
        SessionProtocol.Rdp => 3389,
        SessionProtocol.Vnc => 5900,
        SessionProtocol.MySql or SessionProtocol.MariaDb => 3306,
        SessionProtocol.PostgreSql => 5432,
        SessionProtocol.SqlServer => 1433,
        SessionProtocol.Sqlite => 0,
        SessionProtocol.Editor => 0,
        SessionProtocol.Link => Remote.Link.Transport.GatewayAddress.DefaultPort,
        _ => 22,
    };

    /// <summary>
    /// The user's lists narrow the offer but cannot add to it: each list is cut down to what the
    /// defaults and the library both support, and legacy algorithms only join the defaults when
    /// allowed.
    /// </summary>
    public SshAlgorithms Algorithms()
    {
        // The legacy set must be chosen before intersecting, or a user list naming a legacy
        // algorithm would always be cut out.
        var defaults = AllowLegacyAlgorithms ? SshAlgorithms.Default.WithLegacy() : SshAlgorithms.Default;
        var supported = SshAlgorithms.Supported;
        return (defaults with
        {
            KeyExchange = Intersect(KeyExchange, defaults.KeyExchange, supported.KeyExchange),
            HostKey = Intersect(HostKeyAlgorithms, defaults.HostKey, supported.HostKey),
            Ciphers = Intersect(Ciphers, defaults.Ciphers, supported.Ciphers),
            Macs = Intersect(Macs, defaults.Macs, supported.Macs),
        }).WithCompression(Compression);
    }

    // No list of the user's keeps the defaults; a list keeps its own order and only the names
    // both the defaults and the library have.
    private static IReadOnlyList<string> Intersect(List<string>? chosen, IReadOnlyList<string> defaults, IReadOnlyList<string> supported) =>
        chosen is null or [] ? defaults : [.. chosen.Where(name => defaults.Contains(name) && supported.Contains(name))];
}
