using Remote.Database;
using Remote.Licensing;
using Remote.Link;
using Remote.Link.Identity;
using Remote.Notes;
using Remote.Scripting;
using Remote.Sessions;
using Remote.Ssh;
using Remote.Updating;
using Welradex.Licensing;

namespace Remote.App;

/// <summary>What every window shares: the sessions, the settings, the keys, the licence and the log of
/// the program. Holds no window.</summary>
internal sealed class AppServices : IDisposable
{
    private readonly Lock _logGate = new();
    private readonly Lock _linkGate = new();
    private LinkKey? _linkIdentity;

    /// <summary>The connection tokens of this computer, kept for the whole run.</summary>
    public Dictionary<string, string> LinkTokens { get; } = new(StringComparer.OrdinalIgnoreCase);

    public AppServices(string directory, string? keyDirectory = null, string? updatedFrom = null)
    {
        Directory = directory;
        System.IO.Directory.CreateDirectory(directory);

        Settings = AppSettings.Load(directory);
        Sessions = new SessionStore(directory);
        Memory = new SessionMemoryStore(directory);
        Keys = new KeyRing(directory, keyDirectory);
        Scripts = new ScriptStore(directory);
        SqlScripts = new SqlScriptStore(directory);
        Diagrams = new DiagramStore(directory);

        // What is kept for a session is kept only for the sessions there are.
        Sessions.Changed += () =>
        {
            Memory.Keep(Sessions.All.Select(s => s.Id));

            // The SQL texts and diagrams as well.
            SqlScripts.Keep(Sessions.All.Select(s => s.Id));
            Diagrams.Keep(Sessions.All.Select(s => s.Id));
        };

        // Log is a method of this object; it needs only Directory, which is already set.
        License = new LicenseManager(directory, Log);
        Updates = RemoteUpdates.For(License, updatedFrom, Log);

        Secrets = new DpapiSecretProtector();

        // Notes are made after Secrets, because the note store is given it.
        Notes = new NoteStore(directory, Secrets);

        // The notes, too, are kept only for the sessions there are.
        Sessions.Changed += () => Notes.Keep(Sessions.All.Select(s => s.Id));

        // Made last, since it reads Settings.UseOpenSshKnownHosts.
        KnownHosts = MakeKnownHosts();
    }

    public string Directory { get; }

    /// <summary>The preferences — changed in <see cref="Save"/>.</summary>
    public AppSettings Settings { get; private set; }

    /// <summary>Raised after the preferences were changed.</summary>
    public event Action? SettingsChanged;

    public SessionStore Sessions { get; }

    /// <summary>What is remembered of each session.</summary>
    public SessionMemoryStore Memory { get; }

    public KeyRing Keys { get; }

    public ScriptStore Scripts { get; }

    public SqlScriptStore SqlScripts { get; }

    public DiagramStore Diagrams { get; }

    public string LogDirectory => DataDirectory.Logs(Directory);

    /// <summary>Supplied by the application window: opens the session of this id.</summary>
    public Func<Guid, RemoteSession?>? OpenSession
    {
        get; set;
    }

    /// <summary>Supplied by the application window: opens a file of a session's server (its path) in the editor over
    /// that session. Returns <c>true</c> when the editor took it.</summary>
    public Func<SessionProfile, string, bool>? EditRemote { get; set; }

    /// <summary>Supplied by the application window: opens a tab of this session.</summary>
    public Action<SessionProfile>? OpenTab { get; set; }

    /// <summary>The servers the licence of this computer covers.</summary>
    public LicensedServers Licensed => new(License.Entitlements, Sessions.All);

    /// <summary>Whether the remote hosts are shown on this computer —
    /// <see cref="ShowRemoteHostAnyway"/>, or the licence given to it.</summary>
    public bool RemoteHostShown => ShowRemoteHostAnyway || License.Entitlements.Link;

    /// <summary>Shows the remote hosts without the licence. Never saved.</summary>
    internal static bool ShowRemoteHostAnyway { get; set; }

    /// <summary>Whether this session is shown: a remote host only where <see cref="RemoteHostShown"/>.</summary>
    public bool Shows(SessionProfile session) => session.Protocol != SessionProtocol.Link || RemoteHostShown;

    /// <summary>The key of this computer in the link — made on first use and kept, protected, in the data
    /// directory.</summary>
    public LinkKey LinkIdentity
    {
        get
        {
            // The lock makes sure only one key is made and written, even when two threads ask at
            // once.
            lock (_linkGate)
            {
                if (_linkIdentity is not null)
                {
                    return _linkIdentity;
                }

                string path = System.IO.Path.Combine(Directory, "link-identity");
                try
                {
                    if (System.IO.File.Exists(path))
                    {
                        // The file holds the protected Base64 of the private key; it is trimmed so
                        // a line end added to it does no harm.
                        return _linkIdentity = LinkKey.FromPrivate(Convert.FromBase64String(Secrets.Unprotect(System.IO.File.ReadAllText(path).Trim())));
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or FormatException or System.Security.Cryptography.CryptographicException)
                {
                    // A key that cannot be read is made anew.
                    Log($"link-identity cannot be read ({ex.Message}); a new viewer key is made");
                }

                // Reached when there is no file or it could not be read; the new key overwrites
                // the old file.
                LinkKey fresh = LinkKey.Create();
                System.IO.File.WriteAllText(path, Secrets.Protect(Convert.ToBase64String(fresh.ExportPrivate())));

                return _linkIdentity = fresh;
            }
        }
    }

    public ISecretProtector Secrets { get; }

    public NoteStore Notes { get; }

    public LicenseManager License { get; }

    /// <summary>The downloads of new versions of the program.</summary>
    public RemoteUpdates Updates { get; }

    public KnownHosts KnownHosts { get; private set; }

    private KnownHosts MakeKnownHosts()
    {
        return new KnownHosts(
            DataDirectory.KnownHosts(Directory),
            Settings.UseOpenSshKnownHosts ? new[] { DataDirectory.OpenSshKnownHosts } : null);
    }

    /// <summary>Changed from an open window — taken in effect at once and saved, so that it is kept after
    /// the run as well.</summary>
    public void Save(AppSettings settings)
    {
        // The new settings take effect even if they could not be written to disk.
        Settings = settings;
        try
        {
            settings.Save(Directory);
        }
        catch (IOException ex)
        {
            Log("the settings could not be saved: " + ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            Log("the settings could not be saved: " + ex.Message);
        }

        // Made again so that a change of the OpenSSH known_hosts choice takes effect at once.
        KnownHosts = MakeKnownHosts();

        // Every window takes the change at once.
        SettingsChanged?.Invoke();
    }

    /// <summary>A plain log file; a failure to write it is ignored.</summary>
    public void Log(string message)
    {
        try
        {
            // The lock keeps the size check, the move and the append together, so two threads
            // cannot move the file twice or write into the moved one.
            lock (_logGate)
            {
                System.IO.Directory.CreateDirectory(LogDirectory);
                string path = System.IO.Path.Combine(LogDirectory, "remote.log");

                // One copy is kept of the running log, so that it never grows without limit.
                if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 2 * 1024 * 1024)
                {
                    System.IO.File.Move(path, path + ".1", overwrite: true);
                }

                System.IO.File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public void LogError(string where, Exception exception) => Log($"{where}: {exception}");

    /// <summary>
    /// The order matters: temporary sessions are dropped before Memory.Keep runs, so what is
    /// remembered of them goes too.
    /// </summary>
    public void Dispose()
    {
        Updates.Dispose();

        // Temporary sessions are not kept.
        Sessions.DropTemporary();

        // What is remembered of sessions that are gone goes too.
        Memory.Keep(Sessions.All.Select(s => s.Id));
    }
}
