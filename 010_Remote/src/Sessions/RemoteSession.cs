/*
 * Keeps one SSH session to a profile's server. It dials the server directly or through a proxy,
 * checks the host key against known_hosts, signs in by trying methods in turn, and runs one or
 * more terminals over the one connection. ConnectAsync takes a semaphore and calls
 * ConnectCoreAsync, which moves State through Connecting, Authenticating and Connected, starts
 * every listed terminal and then hooks the connection's end to OnEndedAsync, which may dial again
 * with growing delays. The user name, password and passphrase typed during sign-in are kept in
 * fields and reused by redials, by sudo for files and shells, and by terminals that answer sudo's
 * prompt. Each terminal reads its channel on its own task, watches the output for sudo's prompt
 * and the switch marks, and reports a shell's end back to the session, which then ends either that
 * terminal alone or the whole connection.
 */
using System.Text;
using Remote.Files;
using Remote.Licensing;
using Remote.Sftp;
using Remote.Ssh;

namespace Remote.Sessions;

/// <summary>
/// States reported through StateChanged. Disconnected is the start state and what a failed
/// ConnectAsync leaves behind; Reconnecting is set only by the redial loop after an unexpected
/// drop.
/// </summary>
public enum SessionState
{
    Disconnected,
    Connecting,
    Authenticating,
    Connected,
    Reconnecting
}

/// <summary>
/// One connection to a server. Owns the SSH connection, the terminals opened on it and, when asked,
/// dials it again after a drop.
///
/// The passwords given during a sign-in are kept for the life of the session so the reconnect can
/// repeat the sign-in without asking again.
/// </summary>
public sealed class RemoteSession : IAsyncDisposable
{
    readonly ISecretProtector _secrets;
    readonly KnownHosts _knownHosts;
    readonly ISessionPrompts _prompts;
    readonly Action<string> _log;
    readonly string _logDirectory;
    /// <summary>
    /// DropAsync swaps this to null atomically, so each connection is disposed by one caller only.
    /// OnEndedAsync and the terminal readers compare against it by reference to tell whether an
    /// ended connection is still the current one.
    /// </summary>
    SshConnection? _connection;
    /// <summary>
    /// Cancelled only by DisposeAsync. It bounds keep-alives, reconnect delays and terminal reads
    /// and writes, so disposing the session stops all of them.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Lets one connect run at a time, whether it comes from ConnectAsync or from the redial loop,
    /// so two ConnectCoreAsync runs never set _connection together.
    /// </summary>
    readonly SemaphoreSlim _connecting = new(1, 1);
    /// <summary>
    /// Guarded by locking the list itself; Terminals hands out copies so callers can iterate while
    /// terminals are added or removed.
    /// </summary>
    readonly List<Terminal> _terminals = [];
    /// <summary>
    /// Sign-in answers kept for the session's life. _typedPassword is set only after the server
    /// accepted or partly accepted it, _typedPassphrase after the key file opened with it,
    /// _typedUser when the profile names no user, and _sudoPassword after a sudo command opened
    /// with it.
    /// </summary>
    string? _sudoPassword, _typedPassword, _typedPassphrase, _typedUser;
    /// <summary>
    /// Marks an intended end. It stops OnEndedAsync from dialing again and keeps the terminal
    /// readers from reporting a shell end.
    /// </summary>
    bool _closing;

    // The prompt sudo is given, and the marks the switch command prints so the terminal can tell
    // from its output whether sudo started the other user's shell or the signed-in user's login
    // shell was started instead.
    const string SudoPromptStart = "[sudo] password for ";
    /// <summary>
    /// The fixed end lets WatchSudoAsync find the prompt at the very end of the output and cut out
    /// the user name that sudo puts in place of %p.
    /// </summary>
    const string SudoPromptEnd = " (Welradex Remote): ";
    /// <summary>
    /// The marks are looked for in the terminal's raw output, so the printf commands below must
    /// print exactly these characters, or the switch is never seen.
    /// </summary>
    const string SwitchedMark = "\x1b]7373;welradex-remote-switched\x7";
    const string SwitchedPrint = "printf '\\033]7373;welradex-remote-switched\\007'";
    const string ReturnedMark = "\x1b]7373;welradex-remote-returned\x7";
    const string ReturnedPrint = "printf '\\033]7373;welradex-remote-returned\\007'";

    /// <summary>
    /// Only stores what it is given; nothing is dialed until ConnectAsync.
    /// </summary>
    public RemoteSession(SessionProfile profile, ISecretProtector secrets, KnownHosts knownHosts, ISessionPrompts prompts, Action<string> log, string logDirectory)
    {
        Profile = profile;
        _secrets = secrets;
        _knownHosts = knownHosts;
        _prompts = prompts;
        _log = log;
        _logDirectory = logDirectory;
    }

    public SessionProfile Profile { get; }
    /// <summary>
    /// Written only through Set, which also raises StateChanged.
    /// </summary>
    public SessionState State { get; private set; } = SessionState.Disconnected;
    /// <summary>Who the session signed in as: the profile's user name, or the one typed at the prompt.</summary>
    public string SignedInUser { get; private set; } = "";
    public SshConnection? Connection => _connection;
    /// <summary>
    /// A connection that has dropped before OnEndedAsync runs still shows the Connected state, but
    /// this already reads false.
    /// </summary>
    public bool IsConnected => State == SessionState.Connected && _connection is { IsConnected: true };

    /// <summary>
    /// Raised on the thread that changed the state. During a redial or a shell end, that thread is
    /// a background task.
    /// </summary>
    public event Action<SessionState, string?>? StateChanged;

    /// <summary>
    /// With shell set, a first terminal is made, or the existing first one is resized, before
    /// dialing, so that ConnectCoreAsync starts it once signed in. With shell false, no terminal is
    /// added, but any terminals already listed are still started. Any failure, cancel included,
    /// drops the half-built connection, reports Disconnected with "Canceled" or the exception's
    /// message, and rethrows.
    /// </summary>
    public async Task ConnectAsync(int columns, int rows, CancellationToken cancellationToken, bool shell = true)
    {
        if (shell)
        {
            lock (_terminals)
                if (_terminals.Count == 0) AddTerminal(columns, rows);
                else _terminals[0].Size(columns, rows);
        }
        // Cleared before dialing, so a connection made after DisconnectAsync can still be dialed
        // again after a later drop.
        _closing = false;
        // The linked token ends the connect when either the caller cancels or the session is
        // disposed.
        using var both = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        // The wait sits before the try. A cancel while waiting therefore neither releases a
        // semaphore it never took nor drops a connection that a running redial is building.
        await _connecting.WaitAsync(both.Token).ConfigureAwait(false);
        try
        {
            await ConnectCoreAsync(both.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await DropAsync().ConfigureAwait(false);
            Set(SessionState.Disconnected, ex is OperationCanceledException ? "Canceled" : ex.Message);
            throw;
        }
        finally
        {
            _connecting.Release();
        }
    }

    /// <summary>
    /// Dials, has VerifyHostKeyAsync check the key during the handshake, signs in, starts every
    /// listed terminal on the new connection and only then reports Connected. First connects and
    /// redials both run it while holding _connecting.
    /// </summary>
    async Task ConnectCoreAsync(CancellationToken cancellationToken)
    {
        var profile = Profile;
        Set(SessionState.Connecting, $"Connecting to {profile.Host}:{profile.EffectivePort}");
        // The proxy password is unprotected from its stored form; one that cannot be unprotected
        // becomes null instead of failing the dial.
        var proxy = profile.ProxyKind == ProxyKind.None
            ? null
            : new ProxySettings(profile.ProxyKind, profile.ProxyHost, profile.ProxyPort,
                profile.ProxyUser, Secret(profile.ProxyPassword));
        // Twenty seconds bounds reaching the server, directly or through the proxy.
        var transport = await ProxyConnector.ConnectAsync(
            profile.Host, profile.EffectivePort, proxy, TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
        var algorithms = profile.Algorithms();
        algorithms = algorithms with { HostKey = _knownHosts.Prefer(profile.Host, profile.EffectivePort, algorithms.HostKey) };
        var connection = await SshConnection.ConnectAsync(
            transport,
            new SshConnectionOptions
            {
                Algorithms = algorithms,
                SoftwareVersion = "WelradexRemote_" + RemoteLicensing.Version,
                HostKeyVerifier = VerifyHostKeyAsync
            },
            cancellationToken).ConfigureAwait(false);
        // Stored before sign-in, so that when authentication fails the caller's DropAsync still
        // finds it and disposes it.
        _connection = connection;
        // Removed again in DropAsync.
        connection.BannerReceived += _prompts.Banner;
        _log($"{profile.Target}: {connection.ServerVersion}, {connection.Negotiated.KeyExchange}, {connection.Negotiated.Summary}, host key {connection.HostKey.Sha256Fingerprint}");

        Set(SessionState.Authenticating, "Signing in");
        await AuthenticateAsync(connection, cancellationToken).ConfigureAwait(false);
        // Terminals start only after sign-in, because each needs SignedInUser to decide on a
        // switch command. StartAsync ignores a terminal already started on this same connection.
        foreach (var terminal in Terminals)
            await terminal.StartAsync(connection, cancellationToken).ConfigureAwait(false);
        Set(SessionState.Connected, "Connected");

        // Hooked only after Connected, so a drop during sign-in takes the caller's error path
        // instead of the redial loop. The connection is passed along so that OnEndedAsync can
        // ignore the end of a connection that has already been replaced.
        _ = connection.Ended.ContinueWith(ended => OnEndedAsync(connection, ended.Result), TaskScheduler.Default);
        // Each connection gets its own keep-alive loop when the profile sets a positive interval.
        if (profile.KeepAliveSeconds > 0)
            _ = Task.Run(() => KeepAliveAsync(connection, TimeSpan.FromSeconds(profile.KeepAliveSeconds)));
    }

    // The command a new terminal runs instead of a plain shell when the profile switches to another
    // user: sudo starts that user's shell, in the start directory, and prints the switched mark;
    // when sudo fails, the returned mark is printed and the signed-in user's login shell is started.
    internal static string? SwitchCommand(SessionProfile profile, string signedInUser)
    {
        // Null means a plain shell. That is the answer when no switch user is set, when it is
        // already the signed-in user, or when the name fails SudoCommand's check.
        var user = profile.SwitchUser;
        if (user.Length == 0 || user == signedInUser || !SudoCommand.IsUserName(user))
            return null;
        // Example: switching to deploy with start directory ~/app makes the inner script print the
        // switched mark, cd to ~deploy/ plus the quoted app, and exec $0. It runs as sudo -u
        // deploy -- sh -c with that script and "$SHELL" as its argument.
        var go = Go(profile, user);
        // Inside sh -c, $0 is the "$SHELL" passed after the script. That value was expanded by the
        // signed-in user's shell, so the same shell program replaces sh as the target user once
        // the mark is printed and the cd is done.
        var inner = SwitchedPrint + "; " + (go.Length > 0 ? go + "; " : "") + "exec \"$0\"";
        // The -p prompt carries the fixed start and end that WatchSudoAsync looks for, and root
        // needs no -u because it is sudo's default target. Once sudo exits for any reason, the
        // returned mark is printed and the signed-in user's login shell takes over.
        return $"sudo -p '{SudoPromptStart}%p{SudoPromptEnd}'{(user == "root" ? "" : " -u " + user)} -- sh -c {RemotePath.Quote(inner)} \"$SHELL\"" +
            $"; {ReturnedPrint}; exec \"$SHELL\" -l";
    }

    // The 'cd' to the profile's start directory; a leading '~' names the home of the user switched
    // to, or the signed-in user's own.
    static string Go(SessionProfile profile, string? switchedTo)
    {
        // Example: "~/app" switched to deploy gives cd -- ~deploy/ followed by the quoted app, "~"
        // alone gives cd -- ~deploy, and an absolute path is quoted whole. With no switch the
        // tilde stays bare. The tilde part is left unquoted so the shell still expands it.
        var go = profile.StartDirectory.Trim();
        var user = switchedTo is null ? "~" : "~" + switchedTo;
        return go.Length > 0
            ? "cd -- " + (go == "~" ? user : go.StartsWith("~/", StringComparison.Ordinal)
                ? user + "/" + RemotePath.Quote(go[2..]) : RemotePath.Quote(go))
            : "";
    }

    // What is typed into a plain shell after the sign-in: the 'cd' to the start directory and, when
    // the profile switches to another user, the sudo command that does it as that user.
    internal static string? AfterSignIn(SessionProfile profile, string signedInUser)
    {
        // Decides whether to switch by the same three tests as SwitchCommand.
        var switching = profile.SwitchUser.Length > 0 && profile.SwitchUser != signedInUser && SudoCommand.IsUserName(profile.SwitchUser);
        var go = Go(profile, switching ? profile.SwitchUser : null);
        if (!switching)
            return go.Length > 0 ? go : null;
        // With no start directory, sudo -s starts the target user's shell. With one, sh -c runs
        // the cd and then execs the signed-in user's $SHELL as the target user. No marks are
        // printed, so the terminal only watches for the password prompt.
        var line = "sudo -p '[sudo] password for %p (Welradex Remote): '"
            + (profile.SwitchUser == "root" ? "" : " -u " + profile.SwitchUser);
        return go.Length > 0
            ? line + " -- sh -c " + RemotePath.Quote(go + "; exec \"$0\"") + " \"$SHELL\""
            : line + " -s";
    }

    async ValueTask VerifyHostKeyAsync(SshPublicKey key, CancellationToken cancellationToken)
    {
        // Called during the handshake: returning accepts the key, and throwing ends the
        // connection.
        var (host, port) = (Profile.Host, Profile.EffectivePort);
        var check = _knownHosts.Check(host, port, key);
        if (check.Status == HostKeyStatus.Trusted) return;
        // A revoked key fails without asking, and the redial loop treats this exception as final.
        if (check.Status == HostKeyStatus.Revoked)
            throw new SshHostKeyException($"The key {host} presented is marked as revoked in known_hosts: it must not be trusted.");
        // Any other status is put to the user, together with what known_hosts already holds for
        // this host and port.
        var accepted = await _prompts.AcceptHostKeyAsync(new HostKeyQuestion(host, port, key, check.Status, check.Known), cancellationToken).ConfigureAwait(false);
        if (!accepted)
            throw new SshHostKeyException((check.Status == HostKeyStatus.Changed ? "The host key of " : "The host key of ") + host + (check.Status == HostKeyStatus.Changed ? " has changed and was not accepted." : " was not accepted."));
        // An accepted changed key replaces the recorded one instead of being added beside it.
        if (check.Status == HostKeyStatus.Changed) _knownHosts.Replace(host, port, key);
        else _knownHosts.Add(host, port, key);
    }

    async Task AuthenticateAsync(SshConnection connection, CancellationToken cancellationToken)
    {
        var profile = Profile;
        // A user name typed once is kept in _typedUser, so redials do not ask again.
        var user = profile.Username.Length > 0 ? profile.Username : _typedUser;
        if (string.IsNullOrEmpty(user))
        {
            var answers = await _prompts.AnswersAsync(profile.DisplayName, new SshPromptRequest("", "Signing in to " + profile.Host,
                [new SshPrompt("User name:", true)]), cancellationToken).ConfigureAwait(false);
            var typed = answers?.FirstOrDefault();
            // An empty or dismissed answer counts as a cancel, which ConnectAsync reports as
            // "Canceled".
            if (string.IsNullOrEmpty(typed)) throw new OperationCanceledException("The sign-in was canceled.");
            user = typed;
            _typedUser = user;
        }
        SignedInUser = user;
        // The none request learns which methods the server offers. A server that needs no sign-in
        // succeeds here, and the loop below never runs.
        var result = await connection.AuthenticateNoneAsync(user, cancellationToken).ConfigureAwait(false);
        var offered = result.Methods;

        // The profile's method first, then the others in a fixed order.
        var first = profile.AuthType switch
        {
            AuthenticationType.Password => "password",
            AuthenticationType.KeyboardInteractive => "keyboard-interactive",
            _ => "publickey"
        };
        // Example: AuthType Password gives the order password, publickey, keyboard-interactive.
        var order = new[] { first }.Concat(new[] { "publickey", "keyboard-interactive", "password" }.Where(m => m != first)).ToArray();
        // Methods used up since the last partial success; a method is used up when it has nothing
        // left to try.
        var exhausted = new HashSet<string>();

        var keys = new Queue<ISshSigner>();
        var keysLoaded = false;
        var passwordTries = 0;
        var questionTries = 0;
        var storedPasswordUsed = false;

        // Each pass picks the first method in order that the server's latest reply still lists and
        // that is not used up.
        while (!result.Success)
        {
            var method = order.FirstOrDefault(m => result.Methods.Contains(m) && !exhausted.Contains(m));
            // offered keeps the last non-empty method list, so the message can still name the
            // methods when the final reply listed none.
            if (method is null)
                throw new SshAuthenticationException(offered.Count > 0
                    ? $"{profile.Host} did not accept the sign-in for {user}. It takes: {string.Join(", ", offered)}."
                    : $"{profile.Host} did not accept the sign-in for {user}.");

            switch (method)
            {
                case "publickey":
                    // Keys are loaded, and passphrases asked for, only once publickey is actually
                    // reached.
                    if (!keysLoaded)
                    {
                        keysLoaded = true;
                        foreach (var key in await LoadKeysAsync(cancellationToken).ConfigureAwait(false)) keys.Enqueue(key);
                    }
                    // Each key is tried once; an empty queue marks publickey as used up.
                    if (!keys.TryDequeue(out var signer)) { exhausted.Add(method); continue; }
                    result = await connection.AuthenticatePublicKeyAsync(user, signer, cancellationToken, profile.AllowLegacyAlgorithms).ConfigureAwait(false);
                    (signer as IDisposable)?.Dispose();
                    break;

                case "password":
                {
                    string? password = null;
                    // The remembered or stored password is tried once without a prompt, then up to
                    // three typed ones. The first prompt already shows as a retry if the stored
                    // password was refused. storedPasswordUsed is shared with
                    // keyboard-interactive, so a stored password is offered once in all.
                    if (!storedPasswordUsed && !string.IsNullOrEmpty(_typedPassword ?? Secret(profile.PasswordToUse)))
                    {
                        storedPasswordUsed = true;
                        password = _typedPassword ?? Secret(profile.PasswordToUse);
                    }
                    else if (passwordTries++ < 3)
                        password = await _prompts.SecretAsync(profile.DisplayName, $"Password for {user}@{profile.Host}:", retry: passwordTries > 1 || storedPasswordUsed, cancellationToken).ConfigureAwait(false)
                            ?? throw new OperationCanceledException("The sign-in was canceled.");
                    // Null only when the stored try and all three prompts are spent.
                    if (password is null) { exhausted.Add(method); continue; }
                    result = await connection.AuthenticatePasswordAsync(user, password, cancellationToken).ConfigureAwait(false);
                    // A reply that carries a message ends the sign-in with that message as the
                    // error; no other method is tried.
                    if (result.Message is { } message) throw new SshAuthenticationException(message);
                    // Only an accepted password is kept, for redials and sudo.
                    if (result.Success || result.PartialSuccess) _typedPassword = password;
                    break;
                }

                default:
                    // Three keyboard-interactive rounds in all. The count is not reset by a
                    // partial success, nor are the password counters.
                    if (questionTries++ >= 3) { exhausted.Add(method); continue; }
                    result = await connection.AuthenticateKeyboardInteractiveAsync(user, async (request, token) =>
                    {
                        // A single question that is not echoed is taken for the password.
                        if (!storedPasswordUsed && request.Prompts is { Count: 1 } prompts && prompts[0] is { Echo: false })
                        {
                            // The remembered password comes before the profile's stored one, the
                            // same order as the password method.
                            var stored = _typedPassword ?? Secret(profile.PasswordToUse);
                            if (!string.IsNullOrEmpty(stored)) { storedPasswordUsed = true; return [stored]; }
                        }

                        return await _prompts.AnswersAsync(profile.DisplayName, request, token).ConfigureAwait(false);
                    }, cancellationToken).ConfigureAwait(false);
                    break;
            }

            // A partial success means one factor passed and another is needed, so every method may
            // be tried again.
            if (result.PartialSuccess) exhausted.Clear();
            if (result.Methods.Count > 0) offered = result.Methods;
        }
    }

    async Task<List<ISshSigner>> LoadKeysAsync(CancellationToken cancellationToken)
    {
        var keys = new List<ISshSigner>();
        var profile = Profile;
        // The key file is read unless the profile signs in by agent only.
        if (!string.IsNullOrEmpty(profile.PrivateKeyPath) && profile.AuthType != AuthenticationType.Agent)
        {
            var passphrase = _typedPassphrase ?? Secret(profile.PrivateKeyPassphrase);
            // Four tries: the remembered or stored passphrase, which may be null, then up to three
            // typed ones. The fourth failure is not caught and ends the sign-in.
            const int passphraseAttempts = 4;
            for (var attempt = 0; attempt < passphraseAttempts; attempt++)
                try
                {
                    keys.Add(PrivateKeyFile.Load(Environment.ExpandEnvironmentVariables(profile.PrivateKeyPath), passphrase));
                    // Kept only once the file has opened with it, so redials skip the prompt.
                    _typedPassphrase = passphrase;
                    break;
                }
                catch (SshKeyPassphraseException ex) when (attempt + 1 < passphraseAttempts)
                {
                    // The prompt shows as a retry only when the passphrase was reported wrong and
                    // one had actually been given. A key that merely needs a passphrase gets a
                    // plain first prompt.
                    passphrase = await _prompts.SecretAsync(profile.DisplayName, "Passphrase for the key " + Path.GetFileName(profile.PrivateKeyPath!) + ":", retry: ex.Wrong && (attempt > 0 || passphrase is not null), cancellationToken).ConfigureAwait(false)
                        ?? throw new OperationCanceledException("The sign-in was canceled.");
                }
        }
        // Agent keys follow the file's key for PublicKey and Agent profiles. Password and
        // keyboard-interactive profiles that fall back to publickey get only the key file.
        if (profile.AuthType is AuthenticationType.PublicKey or AuthenticationType.Agent)
            keys.AddRange(await SshAgent.IdentitiesAsync(cancellationToken).ConfigureAwait(false));
        if (profile.AuthType == AuthenticationType.Agent && keys.Count == 0)
            _log($"{profile.Target}: no SSH agent is running, or it holds no keys");
        return keys;
    }

    string? Secret(string? stored)
    {
        // Empty input, or a stored secret whose unprotect throws InvalidOperationException,
        // becomes null, so callers fall through to prompting.
        if (string.IsNullOrEmpty(stored)) return null;
        try { return _secrets.Unprotect(stored); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Open the server's files. With a user named other than the signed-in one, sudo starts an SFTP
    /// server as that user; when none can be started, shell commands run through sudo instead.
    /// </summary>
    public async Task<IRemoteFiles> OpenFilesAsync(CancellationToken cancellationToken, string? asUser = null)
    {
        var connection = _connection is { IsConnected: true } open ? open : throw new SshDisconnectedException("The session is not connected.");
        var user = asUser?.Trim() ?? "";
        // A named user other than the signed-in one goes through sudo; a blank or same name opens
        // files as the signed-in user.
        if (user.Length > 0 && user != SignedInUser)
        {
            var sudo = Sudo(connection, user);
            // Runs the first executable sftp-server found in a list of install paths. When none is
            // found, it writes to stderr and exits with status 127.
            var (channel, leftover) = await sudo("for s in /usr/lib/openssh/sftp-server /usr/libexec/openssh/sftp-server /usr/lib/ssh/sftp-server /usr/libexec/sftp-server /usr/lib/sftp-server /usr/libexec/ssh/sftp-server; do if [ -x \"$s\" ]; then exec \"$s\"; fi; done; echo 'no sftp-server was found' >&2; exit 127", cancellationToken).ConfigureAwait(false);
            try
            {
                var client = await SftpClient.StartAsync(channel, leftover, cancellationToken).ConfigureAwait(false);
                // Set from the server's version text.
                client.LinkTargetFirst = connection.ServerVersion.Contains("OpenSSH", StringComparison.OrdinalIgnoreCase);
                return new SftpFiles(client, user);
            }
            catch (SftpUnavailableException ex)
            {
                _log($"{Profile.Target}: no SFTP server for sudo to start as {user} ({ex.Message}); using shell commands for files");
                // The same sudo starter serves the shell-command fallback, so each of its commands
                // runs as that user.
                return new ShellFiles(connection, sudo, user);
            }
        }
        try
        {
            return new SftpFiles(await SftpClient.OpenAsync(connection, cancellationToken).ConfigureAwait(false));
        }
        catch (SftpUnavailableException ex)
        {
            _log($"{Profile.Target}: no SFTP ({ex.Message}); using shell commands for files");
            return new ShellFiles(connection, null);
        }
    }

    public RemoteShell OpenShell(string? asUser = null)
    {
        var connection = _connection is { IsConnected: true } open ? open : throw new SshDisconnectedException("The session is not connected.");
        var user = asUser?.Trim() ?? "";
        // A blank name, or the signed-in user's own, gets a plain shell without sudo.
        return user.Length == 0 || user == SignedInUser
            ? new RemoteShell(connection)
            : new RemoteShell(connection, Sudo(connection, user), user);
    }

    /// <summary>
    /// The way a command is started by sudo as 'user'. The password sudo asks for is the signed-in
    /// user's; the one given is remembered for the next time sudo asks.
    /// </summary>
    Func<string, CancellationToken, Task<(SshChannel Channel, byte[] Leftover)>> Sudo(SshConnection connection, string user)
    {
        // Each call opens one command through sudo. given holds the last password handed to sudo
        // in this call, and it is kept only when the opening succeeded, so later calls start with
        // it.
        return async (command, cancellationToken) =>
        {
            string? given = null;
            var opened = await SudoCommand.OpenAsync(connection, user, command, async (retry, token) =>
            {
                return given = await SudoPasswordAsync(retry, user, token).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
            _sudoPassword = given ?? _sudoPassword;
            return opened;
        };
    }

    async Task<string?> SudoPasswordAsync(bool retry, string user, CancellationToken cancellationToken)
    {
        // The first ask tries the remembered sudo password, then the sign-in password, then the
        // profile's. A retry, or having nothing stored, prompts instead. The prompt names the
        // signed-in user because sudo asks for that user's password, not the target's.
        if (!retry)
        {
            var stored = _sudoPassword ?? _typedPassword ?? Secret(Profile.PasswordToUse);
            if (!string.IsNullOrEmpty(stored)) return stored;
        }
        return await _prompts.SecretAsync(Profile.DisplayName,
            $"sudo asks for the password of {SignedInUser} on {Profile.Host}, to work as {user}:",
            retry, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Open a tunnel through the server to a host and port, as a stream.
    /// </summary>
    public async Task<Stream> OpenTunnelAsync(string host, int port, CancellationToken cancellationToken)
    {
        var connection = _connection is { IsConnected: true } open ? open : throw new SshDisconnectedException("The session is not connected.");
        var tunnel = await connection.OpenTunnelAsync(host, port, cancellationToken).ConfigureAwait(false);
        return tunnel.AsStream();
    }

    async Task KeepAliveAsync(SshConnection connection, TimeSpan interval)
    {
        try
        {
            // Tied to one connection, not to the session, so each redial starts a fresh loop.
            while (connection.IsConnected)
            {
                await Task.Delay(interval, _lifetime.Token).ConfigureAwait(false);
                if (!connection.IsConnected) break;
                // Fifteen seconds is the wait for each answer, separate from the interval between
                // probes.
                if (!await connection.KeepAliveAsync(TimeSpan.FromSeconds(15), _lifetime.Token).ConfigureAwait(false))
                {
                    _log($"{Profile.Target}: the server no longer answers");
                    await connection.DisposeAsync().ConfigureAwait(false);
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is SshException or OperationCanceledException or ObjectDisposedException) { }
    }

    async Task OnEndedAsync(SshConnection connection, Exception? reason)
    {
        // Only an unexpected drop of the current connection is handled; the end of a replaced
        // connection or an intended close is ignored.
        if (!ReferenceEquals(connection, _connection) || _closing) return;
        var why = reason?.Message ?? "The connection was closed";
        _log($"{Profile.Target}: {why}");
        // Dropped first, so terminals let go of their channels and IsConnected reads false while
        // waiting to dial.
        await DropAsync().ConfigureAwait(false);
        if (!Profile.AutoReconnect) { Set(SessionState.Disconnected, why); return; }

        var attempt = 0;
        // Up to 12 tries, waiting 2, 4, 8, 15 and 30 seconds, then 60 for each try after that. All
        // 12 together wait at most 2+4+8+15+30+7×60 = 479 s before giving up.
        while (attempt < MaximumReconnects && !_closing)
        {
            var delay = ReconnectDelays[Math.Min(attempt, ReconnectDelays.Length - 1)];
            Set(SessionState.Reconnecting, $"{why}. Connecting again in {delay} s");
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delay), _lifetime.Token).ConfigureAwait(false);
                // Takes the same semaphore as ConnectAsync, so a user's connect and a redial never
                // run together.
                await _connecting.WaitAsync(_lifetime.Token).ConfigureAwait(false);
                try
                {
                    // Checked again after the waits, since a disconnect may have come in the
                    // meantime.
                    if (_closing) return;
                    // On success ConnectCoreAsync hooks the new connection's end, so a later drop
                    // starts a fresh loop.
                    await ConnectCoreAsync(_lifetime.Token).ConfigureAwait(false);
                    return;
                }
                finally { _connecting.Release(); }
            }
            catch (OperationCanceledException) { await DropAsync().ConfigureAwait(false); Set(SessionState.Disconnected, why); return; }
            catch (SshException ex)
            {
                await DropAsync().ConfigureAwait(false);
                // A sign-in or a host key which was refused will be refused the next time too,
                // so it is not retried.
                if (ex is SshAuthenticationException or SshHostKeyException) { Set(SessionState.Disconnected, ex.Message); return; }
                // Any other SSH failure becomes the reason shown with the next countdown.
                why = ex.Message;
            }
            attempt++;
        }
        // Reached when all attempts failed or a close came between them.
        Set(SessionState.Disconnected, why);
    }

    public async Task DisconnectAsync()
    {
        // Set first, so the end that the drop causes is not taken for a failure and dialed again.
        _closing = true;
        await DropAsync().ConfigureAwait(false);
        Set(SessionState.Disconnected, "Disconnected");
    }

    async Task DropAsync()
    {
        // The exchange lets each connection be dropped once even when several paths drop at the
        // same time. Terminals are dropped every time, so their channels and logs are let go even
        // when no connection is left.
        var connection = Interlocked.Exchange(ref _connection, null);
        foreach (var terminal in Terminals) terminal.Drop();
        if (connection is null) return;
        connection.BannerReceived -= _prompts.Banner;
        await connection.DisposeAsync().ConfigureAwait(false);
    }

    void Set(SessionState state, string? text)
    {
        State = state;
        StateChanged?.Invoke(state, text);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling _lifetime stops every background loop and wait tied to it before the
        // connection is dropped.
        _closing = true;
        _lifetime.Cancel();
        await DropAsync().ConfigureAwait(false);
    }

    // Every terminal shares the session's one connection; this is a copy of the list, taken under
    // its lock.
    public IReadOnlyList<Terminal> Terminals { get { lock (_terminals) return _terminals.ToArray(); } }


    public Terminal AddTerminal(int columns, int rows)
    {
        lock (_terminals)
        {
            // Example: with terminals 1 and 3 open, the new one gets 2.
            var number = 1;
            // The lowest number no other terminal of the session has.
            while (_terminals.Any(other => other.Number == number)) number++;
            var terminal = new Terminal(this, number, columns, rows);
            _terminals.Add(terminal);
            return terminal;
        }
    }

    async Task ShellEndedAsync(Terminal terminal, string why)
    {
        // Called by a terminal's reader when its shell ends on a connection that is still current.
        bool endsAlone;
        lock (_terminals)
        {
            // More than one terminal over one connection, so ending one ends its
            // channel and not the connection and the others with it.
            endsAlone = _terminals.Count > 1 && _terminals.Contains(terminal);
            if (endsAlone) _terminals.Remove(terminal);
        }
        if (endsAlone)
        {
            terminal.Drop();
            _log($"{Profile.Target}: terminal {terminal.Number}: {why}");
            terminal.Gone(why);
            return;
        }
        // The last terminal's shell ending closes the session as an intended close, so no redial
        // follows. The terminal stays in the list, so a later ConnectAsync resizes it and starts
        // it on the new connection.
        _closing = true;
        await DropAsync().ConfigureAwait(false);
        Set(SessionState.Disconnected, why);
    }

    const int MaximumReconnects = 12;

    /// <summary>
    /// Indexed by attempt; the last delay repeats for every later attempt.
    /// </summary>
    static readonly int[] ReconnectDelays = [2, 4, 8, 15, 30, 60];

    /// <summary>
    /// One terminal of a session: its own channel on the session's connection, pseudo terminal, shell
    /// or run command, window and output.
    /// </summary>
    public sealed class Terminal
    {
        /// <summary>
        /// Lines typed into a shell wait at most 4 s for it to settle. Settled means 250 ms without
        /// output after at least some output.
        /// </summary>
        const long QuietWaitMilliseconds = 4000;
        const long QuietMilliseconds = 250;

        readonly RemoteSession _session;
        SshChannel? _shell;
        /// <summary>
        /// The connection this terminal was last started on; it makes StartAsync run once per
        /// connection.
        /// </summary>
        SshConnection? _startedOn;
        FileStream? _outputLog;
        /// <summary>
        /// Output is checked for sudo's prompt until this time; MinValue turns that off.
        /// </summary>
        DateTime _sudoWatchUntil;

        // Whether the terminal is waiting for the mark that tells which user's shell the switch
        // reached, and the output so far in which it and sudo's prompt are looked for.
        volatile bool _switching;
        /// <summary>
        /// TickCount64 of the latest output, or 0 until the first output after a start; always read
        /// and written through Interlocked.
        /// </summary>
        long _lastOutput;
        readonly StringBuilder _sudoTail = new();
        // The size of the terminal, used when a pseudo terminal is opened.
        int _columns, _rows;
        /// <summary>
        /// Set by CloseAsync, so the reader does not report the end as a shell ending.
        /// </summary>
        volatile bool _closed;

        internal Terminal(RemoteSession session, int number, int columns, int rows)
        {
            _session = session;
            Number = number;
            (_columns, _rows) = (columns, rows);
        }

        // The number of the terminal on its session, 1 for the first.
        public int Number { get; }

        public event Action<ReadOnlyMemory<byte>>? Output;
        public event Action<string>? Ended;

        /// <summary>
        /// Only stores the size for the next pseudo terminal; unlike ResizeAsync, the open channel
        /// is not told.
        /// </summary>
        internal void Size(int columns, int rows) => (_columns, _rows) = (columns, rows);

        /// <summary>Open this terminal's channel and start it on the session's connection.</summary>
        public async Task OpenAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The session must be connected. On any failure the terminal is removed from the
                // session, so the next redial does not start it.
                if (_session.State != SessionState.Connected || _session._connection is not { } connection || !connection.IsConnected)
                    throw new SshDisconnectedException("The session is not connected.");
                await StartAsync(connection, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                lock (_session._terminals) _session._terminals.Remove(this);
                throw;
            }
        }

        internal async Task StartAsync(SshConnection connection, CancellationToken cancellationToken)
        {
            // Exchanging the new connection in and comparing it with the old one makes a second
            // start on the same connection do nothing, whether it comes from ConnectCoreAsync or
            // OpenAsync.
            if (Interlocked.Exchange(ref _startedOn, connection) == connection) return;
            var profile = _session.Profile;
            // Zero means no output yet, so QuietAsync waits for the new shell's first output.
            Interlocked.Exchange(ref _lastOutput, 0);
            // A switch is asked for first; when the server refuses to run it, a plain shell is
            // started instead.
            SshChannel? shell = null;
            var command = SwitchCommand(profile, _session.SignedInUser);
            if (command is not null)
            {
                shell = await OpenPtyAsync(connection, cancellationToken).ConfigureAwait(false);
                // Watching is set up before the command runs and before the reader starts, so the
                // very first output is already checked for sudo's prompt.
                WatchForSudo(switching: true);
                if (!await shell.RequestExecAsync(command, cancellationToken).ConfigureAwait(false))
                {
                    // The server would not run the command after all; give the terminal its shell.
                    await shell.CloseAsync().ConfigureAwait(false);
                    shell = null;
                    // Watching stops, since a plain shell prints no marks.
                    _switching = false; _sudoWatchUntil = DateTime.MinValue;
                }
            }
            // True for a plain shell, the only case where the startup command and the cd or sudo
            // line are typed here. After a switch, the startup command waits for the switched mark
            // instead.
            var typed = shell is null;
            shell ??= await OpenPtyAsync(connection, cancellationToken).ConfigureAwait(false);
            if (typed && !await shell.RequestShellAsync(cancellationToken).ConfigureAwait(false))
                throw new SshException("The server would not start a shell. The account may be for file transfer only.");
            _shell = shell;
            // Opened on every start, so each redial begins a new log file.
            OpenOutputLog();
            // The output is read on its own, so a slow reader of it cannot hold up
            // the dispatch and answering of the connection's other channels.
            _ = Task.Run(() => ReadAsync(connection, shell));
            // Typing runs in the background, after the reader has started, so QuietAsync can see
            // output arrive.
            if (typed && (profile.StartupCommand.Length > 0 || AfterSignIn(profile, _session.SignedInUser) is not null))
                _ = TypeAfterSignInAsync(shell, profile);
        }

        async Task<SshChannel> OpenPtyAsync(SshConnection connection, CancellationToken cancellationToken)
        {
            var profile = _session.Profile;
            var channel = await connection.OpenSessionAsync(cancellationToken).ConfigureAwait(false);
            // The reader decodes output as UTF-8 when it watches for sudo, the same encoding asked
            // for here.
            await channel.SetEnvironmentAsync("LANG", "en_US.UTF-8", cancellationToken).ConfigureAwait(false);
            if (!await channel.RequestPtyAsync(profile.TerminalType, _columns, _rows,
                    profile.BackspaceSendsDelete, cancellationToken).ConfigureAwait(false))
            {
                // A refused pseudo terminal closes the channel before failing, so no half-open
                // channel is left.
                await channel.CloseAsync().ConfigureAwait(false);
                throw new SshException("The server would not give this session a terminal.");
            }
            return channel;
        }

        // Start looking at the output, for the next 30 seconds, for sudo's prompt and, when
        // switching, for the switch's marks.
        void WatchForSudo(bool switching)
        {
            // The tail and the flags change under the tail's lock, the same lock WatchSudoAsync
            // uses to read them.
            lock (_sudoTail)
            {
                _sudoTail.Clear();
                _switching = switching;
                _sudoWatchUntil = DateTime.UtcNow.AddSeconds(30);
            }
        }

        // Types the startup command and then the 'cd' or sudo line into a plain shell, once its
        // output has settled.
        async Task TypeAfterSignInAsync(SshChannel shell, SessionProfile profile)
        {
            try
            {
                // Waiting for quiet lets the login messages and the prompt appear before anything
                // is typed.
                await QuietAsync().ConfigureAwait(false);
                if (profile.StartupCommand.Length > 0)
                    await shell.WriteAsync(Encoding.UTF8.GetBytes(profile.StartupCommand + "\r"), _session._lifetime.Token).ConfigureAwait(false);
                var typed = AfterSignIn(profile, _session.SignedInUser);
                if (typed is not null)
                {
                    // Only a sudo line needs watching, for its password prompt. switching is false
                    // because this line prints no marks.
                    if (typed.StartsWith("sudo ", StringComparison.Ordinal)) WatchForSudo(switching: false);
                    await shell.WriteAsync(Encoding.UTF8.GetBytes(typed + "\r"), _session._lifetime.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is SshException or OperationCanceledException or ObjectDisposedException) { }
        }

        /// <summary>
        /// Used after a switch succeeds, to type the startup command into the switched user's
        /// shell.
        /// </summary>
        async Task TypeStartupAsync(SshChannel shell, string command)
        {
            try
            {
                await QuietAsync().ConfigureAwait(false);
                await shell.WriteAsync(Encoding.UTF8.GetBytes(command + "\r"), _session._lifetime.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SshException or OperationCanceledException or ObjectDisposedException) { }
        }

        // Waits until there has been output and none for a short time since, or until the wait
        // has gone on long enough.
        async Task QuietAsync()
        {
            // Example: with output last seen 300 ms ago it returns at once. With no output at all,
            // it waits the full 4 s in 50 ms steps and then lets the typing go ahead.
            var started = Environment.TickCount64;
            while (Environment.TickCount64 - started < QuietWaitMilliseconds)
            {
                var last = Interlocked.Read(ref _lastOutput);
                if (last != 0 && Environment.TickCount64 - last >= QuietMilliseconds) return;
                await Task.Delay(50, _session._lifetime.Token).ConfigureAwait(false);
            }
        }

        public async Task SendAsync(ReadOnlyMemory<byte> data)
        {
            // Input while no channel is open is dropped, as are SSH errors and cancels while
            // writing.
            if (_shell is { } shell && !shell.IsClosed)
                try { await shell.WriteAsync(data, _session._lifetime.Token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is SshException or OperationCanceledException) { }
        }

        public async Task ResizeAsync(int columns, int rows)
        {
            // Stored even when no channel is open, so the next pseudo terminal opens at this size.
            _columns = columns; _rows = rows;
            if (_shell is { } shell && !shell.IsClosed)
                try { await shell.ChangeWindowAsync(columns, rows, _session._lifetime.Token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is SshException or OperationCanceledException) { }
        }

        public async Task CloseAsync()
        {
            // Set before the channel closes, so the reader sees it and does not report a shell end
            // to the session.
            _closed = true;
            lock (_session._terminals) _session._terminals.Remove(this);
            // The channel is taken out before Drop clears the field, so it can still be told to
            // close.
            var shell = Interlocked.Exchange(ref _shell, null);
            Drop();
            if (shell is not null)
                try { await shell.CloseAsync().ConfigureAwait(false); }
                catch (Exception ex) when (ex is SshException or ObjectDisposedException) { }
        }

        // Let go of the channel without speaking to it, and close the output log.
        internal void Drop()
        {
            // Used when the connection itself is gone, so there is no channel left to talk to.
            _shell = null;
            _outputLog?.Dispose();
            _outputLog = null;
        }

        async Task ReadAsync(SshConnection connection, SshChannel shell)
        {
            // One 64 KB buffer serves every read. The memory given to Output is valid only during
            // the call, because the next read overwrites it.
            var buffer = new byte[64 * 1024];
            try
            {
                while (true)
                {
                    int read;
                    // A read of zero means the channel's output has ended.
                    while ((read = await shell.ReadAsync(buffer, _session._lifetime.Token).ConfigureAwait(false)) > 0)
                    {
                        _outputLog?.Write(buffer, 0, read);
                        Output?.Invoke(buffer.AsMemory(0, read));
                        System.Threading.Interlocked.Exchange(ref _lastOutput, Environment.TickCount64);
                        // Watching runs on the reader's task, so the next read waits for it,
                        // including any password it types.
                        if (_switching || _sudoWatchUntil > DateTime.UtcNow) await WatchSudoAsync(shell, buffer.AsMemory(0, read)).ConfigureAwait(false);
                    }
                    // A fallback shell is opened only for a switch that ended without a mark, on
                    // the current connection, with neither the session nor the terminal closing.
                    // Anything else goes on to report the end.
                    if (!_switching || !ReferenceEquals(connection, _session._connection) || _session._closing || _closed) break;
                    // The switch command ended without printing either mark: the terminal gets a
                    // plain shell of the signed-in user instead.
                    _switching = false; _sudoWatchUntil = DateTime.MinValue;
                    // The short wait lets the exit status arrive for the log line.
                    await shell.Completion.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                    _session._log($"{_session.Profile.Target}: sudo did not make the session {_session.Profile.SwitchUser} (status {shell.ExitStatus}); the shell is {_session.SignedInUser}'s");
                    _session._prompts.Banner($"sudo did not make this session {_session.Profile.SwitchUser}. The shell is {_session.SignedInUser}'s.");
                    SshChannel? plain = null;
                    try
                    {
                        plain = await OpenPtyAsync(connection, _session._lifetime.Token).ConfigureAwait(false);
                        if (!await plain.RequestShellAsync(_session._lifetime.Token).ConfigureAwait(false))
                        { await plain.CloseAsync().ConfigureAwait(false); plain = null; }
                    }
                    catch (SshException) { plain = null; }
                    // When no fallback shell can be had, the end is reported as usual.
                    if (plain is null) break;
                    // The loop goes on reading the new shell. _switching is now false, so that
                    // shell's end leaves the loop.
                    _shell = shell = plain; plain = null;
                }
                // Reported only for a connection that is still current, and not after CloseAsync
                // or a session close, since those ends are expected.
                if (!_closed && ReferenceEquals(connection, _session._connection) && !_session._closing)
                {
                    // Give the server a moment to report the exit status.
                    await shell.Completion.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                    // Example: exit status 1 gives "The remote shell ended (status 1)"; status 0,
                    // or no status, gives the plain text.
                    await _session.ShellEndedAsync(this, shell.ExitStatus is { } status && status != 0 ? $"The remote shell ended (status {status})" : "The remote shell ended").ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is SshException or OperationCanceledException) { }
        }

        internal void Gone(string why) => Ended?.Invoke(why);

        /// <summary>
        /// Runs after every read while watching. It decides the switch's result from the marks, or
        /// types the stored password when sudo's prompt is waiting.
        /// </summary>
        async Task WatchSudoAsync(SshChannel shell, ReadOnlyMemory<byte> data)
        {
            var profile = _session.Profile;
            string output;
            // Whether the output showed the switched mark, and whether it showed the returned one.
            var switched = false;
            var returned = false;
            lock (_sudoTail)
            {
                // The tail keeps decoded output across reads, so a mark or prompt split between
                // two reads is still found.
                _sudoTail.Append(Encoding.UTF8.GetString(data.Span));
                // Marks are looked for only while switching; otherwise only the prompt is.
                var tail = _switching ? _sudoTail.ToString() : "";
                if (tail.Contains(SwitchedMark, StringComparison.Ordinal) || tail.Contains(ReturnedMark, StringComparison.Ordinal))
                {
                    // When both marks appear, the switched one wins.
                    switched = tail.Contains(SwitchedMark, StringComparison.Ordinal);
                    returned = !switched;
                    _switching = false; _sudoWatchUntil = DateTime.MinValue;
                    _sudoTail.Clear();
                }
                else if (_sudoTail.Length > 600) _sudoTail.Remove(0, _sudoTail.Length - 300);
                output = _sudoTail.ToString();
            }
            if (switched)
            {
                _session._log($"{profile.Target}: the shell is {profile.SwitchUser}'s (sudo)");
                // Typed here because StartAsync types only into plain shells.
                if (profile.StartupCommand.Length > 0) _ = TypeStartupAsync(shell, profile.StartupCommand);
                return;
            }
            if (returned)
            {
                _session._log($"{profile.Target}: sudo did not make the session {profile.SwitchUser}; the shell is {_session.SignedInUser}'s");
                _session._prompts.Banner($"sudo did not make this session {profile.SwitchUser}. The shell is {_session.SignedInUser}'s.");
                return;
            }
            // After the watch window only marks are looked for, not the prompt.
            if (_sudoWatchUntil <= DateTime.UtcNow) return;
            // sudo's prompt, with the user name it filled in, at the end of the output so far.
            var at = output.LastIndexOf(SudoPromptStart, StringComparison.Ordinal);
            // The prompt must end the output so far, which means sudo is waiting now; a prompt
            // followed by more text has already been answered.
            if (at < 0 || !output.EndsWith(SudoPromptEnd, StringComparison.Ordinal)) return;
            var named = output[(at + SudoPromptStart.Length)..^SudoPromptEnd.Length];
            // A name that is empty, still has the percent sign of %p, or holds whitespace is not
            // one that sudo filled in, such as an echo of the -p text itself.
            if (named.Length == 0 || named.Contains('%') || named.Any(char.IsWhiteSpace)) return;
            // Watching stops before answering, so the password is typed at most once per watch.
            _sudoWatchUntil = DateTime.MinValue;
            // The same order as SudoPasswordAsync. When nothing is stored, the user types the
            // password in the terminal.
            var stored = _session._sudoPassword ?? _session._typedPassword ?? _session.Secret(profile.PasswordToUse);
            if (!string.IsNullOrEmpty(stored))
                await shell.WriteAsync(Encoding.UTF8.GetBytes(stored + "\r"), _session._lifetime.Token).ConfigureAwait(false);
        }

        void OpenOutputLog()
        {
            var profile = _session.Profile;
            if (!profile.LogOutput) return;
            // A directory or file that cannot be made is only logged; the terminal runs on without
            // a log file.
            try
            {
                Directory.CreateDirectory(_session._logDirectory);
                // Example: display name "web 1" becomes web_1, and a second terminal writes
                // web_1-2 followed by the local date and time and .log.
                var safe = string.Concat(profile.DisplayName.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));
                // A second terminal's output is its own file; the first keeps the session's own.
                var file = Path.Combine(_session._logDirectory,
                    $"{safe}{(Number > 1 ? $"-{Number}" : "")}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
                _outputLog?.Dispose();
                // FileShare.Read lets the log be read while it grows, and WriteThrough sends each
                // write straight to disk.
                _outputLog = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
            }
            catch (IOException ex) { _session._log($"{profile.Target}: the session's output cannot be logged: {ex.Message}"); }
            catch (UnauthorizedAccessException ex) { _session._log($"{profile.Target}: the session's output cannot be logged: {ex.Message}"); }
        }
    }
}
