/*
 * Runs the program's RemoteSession against an SSH server on 127.0.0.1. The tests cover host-key
 * trust, password, key and agent sign-in, chosen algorithms and compression, a terminal feeding
 * the emulator, file access over SFTP or shell commands, tunnels, Zmodem both ways, scripts and
 * batches. Most tests share one lazily started server through helpers from RemoteSessions, and
 * each test that writes files takes a new remote folder. Because the server is on this machine,
 * tests also read and write remote folders directly as local paths.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Remote.Files;
using Remote.Scripting;
using Remote.Sessions;
using Remote.Ssh;
using Remote.Terminal;
using Remote.Transfer;
using static Remote.Tests.RemoteSessions;

namespace Remote.Tests;

/// <summary>The jobs of 010 against Debian's OpenSSH server, through the program's own session.</summary>
public class SshTests
{
    /// <summary>
    /// Started once, on first use, and shared by every test here except the one that needs a server
    /// without SFTP.
    /// </summary>
    private static SshServer Server => SshServer.Shared;

    [Fact]
    public async Task PasswordSignInRunsACommandAndTheHostKeyIsTrustedOnceThenRefusedWhenChanged()
    {
        var prompts = new TestPrompts();
        // A known-hosts file in a new temporary folder starts empty, so the first connection must
        // ask about the key.
        var known = new KnownHosts(Path.Combine(Directory.CreateTempSubdirectory().FullName, "known_hosts"));
        await using (var session = Server.Session(prompts: prompts, known: known))
        {
            await session.ConnectAsync(80, 24, Limit, shell: false);
            Assert.Equal(SshServer.User, session.SignedInUser);
            // Output and error come back separately; the error is trimmed of its newline.
            var result = await session.OpenShell().ExecuteAsync("echo hello; echo oops >&2; exit 3", null, Limit);
            Assert.Equal((3, "hello\n", "oops"), (result.Status, result.Output, result.Error.Trim()));
        }
        // Exactly one question, for an unknown key. The session still connected, so the prompt
        // accepted the key and it was recorded.
        Assert.Equal(HostKeyStatus.Unknown, Assert.Single(prompts.Questions).Status);

        // Known now: nothing is asked.
        await using (var again = Server.Session(prompts: prompts, known: known))
            await again.ConnectAsync(80, 24, Limit, shell: false);
        // Still one question: the second connection found the key on record.
        Assert.Single(prompts.Questions);

        // Another key of the same type on record: the server's is a changed key, and refusing it refuses the connection.
        using var other = SshPrivateKey.FromEd25519Seed(RandomNumberGenerator.GetBytes(32));
        known.Replace("127.0.0.1", Server.Port, other.PublicKey);
        prompts.Accept = false;
        await using var refused = Server.Session(prompts: prompts, known: known);
        await Assert.ThrowsAsync<SshHostKeyException>(() => refused.ConnectAsync(80, 24, Limit, shell: false));
        Assert.Equal(HostKeyStatus.Changed, prompts.Questions[^1].Status);
        // Refusing the changed key throws SshHostKeyException and leaves the session disconnected.
        Assert.Equal(SessionState.Disconnected, refused.State);
    }

    [Fact]
    public async Task KeysSignInPlainAndWithAPassphraseOverChaChaAndCompression()
    {
        await using (var session = Server.Session(Server.Profile(Server.KeyPath)))
        {
            await session.ConnectAsync(80, 24, Limit, shell: false);
            Assert.Equal("curve25519-sha256", session.Connection!.Negotiated.KeyExchange);
        }

        // The passphrase is asked for, since the profile has none; the cipher and zlib are the profile's choice.
        var prompts = new TestPrompts { Secret = SshServer.Passphrase };
        var profile = Server.Profile(Server.PassphraseKeyPath) with { Ciphers = ["chacha20-poly1305@openssh.com"], Compression = true };
        await using var protectedKey = Server.Session(profile, prompts);
        await protectedKey.ConnectAsync(80, 24, Limit, shell: false);
        Assert.StartsWith("Passphrase for the key", Assert.Single(prompts.Asked));
        Assert.Equal(("chacha20-poly1305@openssh.com", "zlib@openssh.com"),
            (protectedKey.Connection!.Negotiated.CipherToServer, protectedKey.Connection.Negotiated.CompressionToClient));
        // 300,000 bytes made on the server cross the compressed ChaCha channel, and wc -c must
        // count every one.
        var result = await protectedKey.OpenShell().ExecuteAsync("head -c 300000 /dev/zero | tr '\\0' x | wc -c", null, Limit);
        Assert.Equal("300000", result.Output.Trim());
    }

    [Fact]
    public async Task AnEcdsaHostKeyAndANistCurveExchangeSignIn()
    {
        // Both go through BouncyCastle (009's BouncyEcdsa and BouncyEcdh), as under Mono; the cipher is AES-GCM.
        var prompts = new TestPrompts();
        // Only one key exchange, host-key type and cipher are offered, so the server must agree to
        // exactly these. Its P-384 ECDSA host key serves the host-key choice.
        var profile = Server.Profile() with
            { KeyExchange = ["ecdh-sha2-nistp521"], HostKeyAlgorithms = ["ecdsa-sha2-nistp384"], Ciphers = ["aes256-gcm@openssh.com"] };
        await using var session = Server.Session(profile, prompts);
        await session.ConnectAsync(80, 24, Limit, shell: false);
        Assert.Equal(("ecdh-sha2-nistp521", "ecdsa-sha2-nistp384"), (session.Connection!.Negotiated.KeyExchange, session.Connection.Negotiated.HostKey));
        // The one trust question concerns the ECDSA key, since that is the only host-key type
        // offered.
        Assert.Equal("ecdsa-sha2-nistp384", Assert.Single(prompts.Questions).Key.Type);
        Assert.Equal("ok", (await session.OpenShell().ExecuteAsync("echo ok", null, Limit)).Output.Trim());
    }

    [Fact]
    public async Task AnAgentSignsWithTheKeysItHolds()
    {
        var socket = Path.Combine(Directory.CreateTempSubdirectory().FullName, "agent");
        // ssh-agent stays in the foreground (-D) on its own socket (-a), so the test can kill it
        // afterwards.
        using var agent = System.Diagnostics.Process.Start("ssh-agent", $"-D -a {socket}")!;
        var was = Environment.GetEnvironmentVariable("SSH_AUTH_SOCK");
        try
        {
            // The socket appears once the agent is ready; ssh-add then loads the plain key into
            // it.
            await Until(() => File.Exists(socket));
            SshServer.Run("sh", $"-c \"SSH_AUTH_SOCK={socket} ssh-add {Server.KeyPath}\"");
            // The variable is set for the whole process so the session finds the agent; the
            // finally block puts back the old value.
            Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", socket);
            // Password null leaves the agent as the only way to sign in.
            await using var session = Server.Session(Server.Profile() with { AuthType = AuthenticationType.Agent, Password = null });
            await session.ConnectAsync(80, 24, Limit, shell: false);
            Assert.True(session.IsConnected);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", was);
            agent.Kill();
        }
    }

    [Fact]
    public async Task ATerminalShellFeedsTheEmulator()
    {
        var screen = new TerminalEmulator(80, 24);
        await using var session = Server.Session();
        var terminal = session.AddTerminal(80, 24);
        // Output may arrive on a different thread from the one polling the screen, so both sides
        // lock on the emulator.
        terminal.Output += data => { lock (screen) screen.Write(data.Span); };
        await session.ConnectAsync(80, 24, Limit);
        // The shell echoes the typed line, which holds $((6*7)) rather than 42. Only the shell's
        // arithmetic output can therefore put 42answer on screen.
        await terminal.SendAsync(Encoding.UTF8.GetBytes("echo $((6*7))answer\r"));
        await Until(() => { lock (screen) return screen.GetScreenText().Contains("42answer"); });
    }

    [Fact]
    public async Task SftpListsSendsFetchesRenamesAndDeletes()
    {
        await using var session = await Server.ConnectedAsync();
        await using (var files = await session.OpenFilesAsync(Limit))
        {
            Assert.Equal("SFTP", files.Protocol);
            await Exercise(files);
        }
        // sudo starts the SFTP server as root, with the password of the sign-in.
        await using var root = await session.OpenFilesAsync(Limit, "root");
        Assert.Equal("SFTP as root", root.Protocol);
        // /root is readable only by root, so listing it shows the file access really runs as root.
        Assert.Contains(await root.ListAsync("/root", Limit), item => item.Name == ".bashrc");
    }

    [Fact]
    public async Task WithoutSftpTheFilesGoThroughShellCommands()
    {
        // A second server without the sftp subsystem. The using block kills it and removes its
        // folder.
        using var server = SshServer.Start(sftp: false);
        await using var session = await server.ConnectedAsync();
        await using var files = await session.OpenFilesAsync(Limit);
        // With no SFTP, the session falls back to shell commands for the same operations.
        Assert.Equal("Shell commands", files.Protocol);
        await Exercise(files);
    }

    /// <summary>
    /// Runs the same round trip on any IRemoteFiles. 200,000 random bytes are sent, listed with
    /// their size, renamed, fetched back byte for byte, and deleted along with their folder.
    /// </summary>
    private static async Task Exercise(IRemoteFiles files)
    {
        var folder = SshServer.NewRemoteFolder();
        var data = RandomNumberGenerator.GetBytes(200_000);
        await files.UploadAsync(new MemoryStream(data), folder + "/a.bin", cancellationToken: Limit);
        var listed = Assert.Single(await files.ListAsync(folder, Limit));
        Assert.Equal(("a.bin", 200_000L), (listed.Name, listed.Size));

        await files.RenameAsync(folder + "/a.bin", folder + "/b.bin", Limit);
        var fetched = new MemoryStream();
        await files.DownloadAsync(folder + "/b.bin", fetched, cancellationToken: Limit);
        Assert.Equal(data, fetched.ToArray());

        await files.DeleteFileAsync(folder + "/b.bin", Limit);
        Assert.Empty(await files.ListAsync(folder, Limit));
        await files.DeleteDirectoryAsync(folder, Limit);
        // The server runs on this machine, so a local Directory.Exists can check the remote
        // folder.
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task ATunnelReachesAPortOfThisMachine()
    {
        // Port 0 lets the system pick a free port. The task answers the first client's four bytes
        // in reverse order.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var echo = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[4];
            await stream.ReadExactlyAsync(buffer);
            await stream.WriteAsync(buffer.Reverse().ToArray());
        });
        await using var session = await Server.ConnectedAsync();
        await using var tunnel = await session.OpenTunnelAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, Limit);
        await tunnel.WriteAsync("ping"u8.ToArray());
        var answer = new byte[4];
        await tunnel.ReadExactlyAsync(answer);
        Assert.Equal("gnip", Encoding.ASCII.GetString(answer));
        // Awaiting the echo task surfaces any failure it had.
        await echo;
        listener.Stop();
    }

    [Fact]
    public async Task ZmodemReceivesWhatSzSendsAndSendsWhatRzTakes()
    {
        var folder = SshServer.NewRemoteFolder();
        var data = RandomNumberGenerator.GetBytes(100_000);
        // Written straight into the remote folder, since it is on this machine.
        File.WriteAllBytes(folder + "/from-server.bin", data);
        await using var session = Server.Session();
        var terminal = session.AddTerminal(80, 24);
        var sniffer = new ZmodemSniffer();
        ZmodemLink? link = null;
        // RunContinuationsAsynchronously keeps the awaiting test code from running inside the
        // Output handler that completes it.
        var started = new TaskCompletionSource<ZmodemLink>(TaskCreationOptions.RunContinuationsAsynchronously);
        terminal.Output += output =>
        {
            if (link is not null) { link.Receive(output.Span); return; }
            // Until the sniffer spots a Zmodem start, output is dropped. The bytes it returns go
            // to a new link that replies through the terminal, and the waiting test is released.
            if (sniffer.Feed(output.Span, _ => { }, out var transfer) is null) return;
            link = new ZmodemLink((bytes, _) => terminal.SendAsync(bytes));
            link.Receive(transfer);
            started.TrySetResult(link);
        };
        await session.ConnectAsync(80, 24, Limit);

        await terminal.SendAsync(Encoding.UTF8.GetBytes($"cd {folder} && sz from-server.bin\r"));
        var local = Directory.CreateTempSubdirectory().FullName;
        // sz on the server sends the file; the link saves it in the local folder and returns its
        // path.
        var received = await (await started.Task.WaitAsync(Limit)).ReceiveAsync(local, null, Limit);
        Assert.Equal(data, File.ReadAllBytes(Assert.Single(received)));

        (link, started) = (null, new(TaskCreationOptions.RunContinuationsAsynchronously));
        // A fresh link and completion source wait for the second transfer. The file sent back
        // holds the data reversed, so it cannot be mistaken for the first.
        File.WriteAllBytes(local + "/to-server.bin", data.Reverse().ToArray());
        await terminal.SendAsync("rz\r"u8.ToArray());
        var outcomes = new List<ZmodemOutcome?>();
        // rz on the server takes the upload. The progress outcomes are collected, and they must
        // include Done.
        await (await started.Task.WaitAsync(Limit)).SendAsync([ZmodemFile.From(local + "/to-server.bin")], p => outcomes.Add(p.Outcome), Limit);
        Assert.Contains(ZmodemOutcome.Done, outcomes);
        Assert.Equal(data.Reverse(), File.ReadAllBytes(folder + "/to-server.bin"));
    }

    [Fact]
    public async Task AScriptRunsOnTheServer()
    {
        var folder = SshServer.NewRemoteFolder();
        var local = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(local + "/a.txt", "hello");
        // C# fills in {{{folder}}} and {{{local}}}; {{dir}}, {{size}}, {{n}} and {{who}} are
        // script variables. The script fails unless the uploaded five-byte file measures 5. It
        // also appends two lines, survives a failing command, and captures sudo whoami.
        var script = Script.Parse($$$"""
            set dir = {{{folder}}}
            upload {{{local}}}/a.txt {{dir}}/
            capture size = wc -c < {{dir}}/a.txt
            if {{size}} != 5
                fail the file has {{size}} bytes
            end
            for n in one two
                run echo {{n}} >> {{dir}}/list
            end
            try run false
            capture who = sudo whoami
            download {{dir}}/list {{{local}}}/
            """);
        await using var session = await Server.ConnectedAsync();
        await using var host = new SessionScriptHost(session);
        var log = new List<LogEntry>();
        var runner = new ScriptRunner(host, log.Add);

        var result = await runner.RunAsync(script, Limit);

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal("root", runner.Variables["who"]);
        Assert.Equal("one\ntwo\n", File.ReadAllText(local + "/list"));
        // The sudo command is logged as a prompt line tagged root#.
        Assert.Contains(log, entry => entry is { Kind: LogKind.Prompt, Text: "whoami", Tag: "root#" });
    }

    [Fact]
    public async Task ABatchRunsTwoJobsAndKeepsTheirLogs()
    {
        // Each job gets its own session, with an empty known-hosts file in a new folder and
        // prompts from TestPrompts. The run's log files end up under the folder given as the
        // second argument.
        var runner = new BatchRunner((profile, note) => new RemoteSession(profile, new PlainSecrets(),
            new KnownHosts(Path.Combine(Directory.CreateTempSubdirectory().FullName, "known_hosts")), new TestPrompts(), note, Path.GetTempPath()),
            Directory.CreateTempSubdirectory().FullName);
        ScriptJob[] jobs =
        [
            new() { Profile = Server.Profile(), Server = "good", ScriptName = "greet", ScriptText = "run echo hi from {{user}}" },
            new() { Profile = Server.Profile(), Server = "bad", ScriptName = "fail", ScriptText = "run echo before\nrun false\nrun echo after" },
        ];

        // With stopOnFailure false, the good job finishes although the other fails.
        await runner.RunAsync(jobs, 2, stopOnFailure: false, Limit);

        Assert.Equal((JobState.Done, JobState.Failed), (jobs[0].State, jobs[1].State));
        // {{user}} was filled in with the profile's user name.
        Assert.Contains("hi from " + SshServer.User, jobs[0].Log);
        Assert.StartsWith("line 2: ", jobs[1].Message);
        Assert.DoesNotContain("echo after", jobs[1].Log);
        Assert.Equal(2, Directory.GetFiles(runner.RunFolder!, "*.log").Length);
        Assert.Contains("\x1b[", jobs[1].Console(0));
    }

    /// <summary>
    /// Polls every 50 ms and fails the test after 15 seconds.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 15000, "It did not happen in 15 seconds.");
            await Task.Delay(50);
        }
    }
}
