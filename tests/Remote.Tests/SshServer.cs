using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Remote.Tests;

/// <summary>
/// Debian's OpenSSH server, started by the tests on 127.0.0.1 on a free port, with a configuration, a host key and
/// user keys of its own in a temporary folder (host keys Ed25519 and ECDSA P-384); it signs in <see cref="User"/>, a user the tests make (as root) with a
/// password and sudo. <see cref="Shared"/> serves every test; <see cref="Start"/> makes another, e.g. one without SFTP.
/// </summary>
public sealed class SshServer : IDisposable
{
    public const string User = "remotetest";
    public const string Password = "Remote-Tests-1";
    public const string Passphrase = "open sesame";

    private static readonly Lazy<SshServer> SharedServer = new(() => Start());
    private static readonly Lazy<bool> UserMade = new(MakeUser);
    private readonly Process _sshd;

    public static SshServer Shared => SharedServer.Value;

    /// <summary>The folder of its files: configuration, host key, the user keys and authorized_keys.</summary>
    public string Folder { get; }
    public int Port { get; }

    /// <summary>An Ed25519 key without a passphrase, and one protected with <see cref="Passphrase"/>.</summary>
    public string KeyPath => Path.Combine(Folder, "user_ed25519");
    public string PassphraseKeyPath => Path.Combine(Folder, "user_ed25519_pass");

    /// <summary>The user's home, where the tests put what they send.</summary>
    public static string Home => "/home/" + User;

    private SshServer(string folder, int port, Process sshd) => (Folder, Port, _sshd) = (folder, port, sshd);

    public static SshServer Start(bool sftp = true)
    {
        _ = UserMade.Value;
        var folder = Directory.CreateTempSubdirectory("sshd-").FullName;
        // sshd reads authorized_keys as the user, so the folder is open to read.
        File.SetUnixFileMode(folder, (UnixFileMode)0b111_101_101);
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {folder}/host_ed25519");
        Run("ssh-keygen", $"-q -t ecdsa -b 384 -N \"\" -f {folder}/host_ecdsa");
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -C user -f {folder}/user_ed25519");
        Run("ssh-keygen", $"-q -t ed25519 -N \"{Passphrase}\" -C user -f {folder}/user_ed25519_pass");
        File.WriteAllText(Path.Combine(folder, "authorized_keys"),
            File.ReadAllText(Path.Combine(folder, "user_ed25519.pub")) + File.ReadAllText(Path.Combine(folder, "user_ed25519_pass.pub")));
        var port = FreePort();
        File.WriteAllText(Path.Combine(folder, "sshd_config"), $"""
            Port {port}
            ListenAddress 127.0.0.1
            HostKey {folder}/host_ed25519
            HostKey {folder}/host_ecdsa
            PidFile {folder}/sshd.pid
            AuthorizedKeysFile {folder}/authorized_keys
            StrictModes no
            UsePAM no
            PasswordAuthentication yes
            KbdInteractiveAuthentication no
            PubkeyAuthentication yes
            AllowUsers {User}
            AcceptEnv LANG LC_*
            LogLevel ERROR
            {(sftp ? "Subsystem sftp /usr/lib/openssh/sftp-server" : "")}
            """);
        Directory.CreateDirectory("/run/sshd");
        var sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {folder}/sshd_config")
            { RedirectStandardError = true, UseShellExecute = false })!;
        sshd.ErrorDataReceived += (_, _) => { };
        sshd.BeginErrorReadLine();
        var server = new SshServer(folder, port, sshd);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Dispose();
        // Ready once it takes connections.
        for (var tries = 0; ; tries++)
        {
            try { using var probe = new TcpClient(); probe.Connect(IPAddress.Loopback, port); return server; }
            catch (SocketException) when (tries < 100 && !sshd.HasExited) { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        try { _sshd.Kill(); } catch (InvalidOperationException) { }
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    /// <summary>A folder of the user's own on the server, new for each caller.</summary>
    public static string NewRemoteFolder()
    {
        var folder = $"{Home}/t-{Guid.NewGuid():N}";
        Run("install", $"-d -o {User} -g {User} {folder}");
        return folder;
    }

    /// <summary>The test user, its password and sudo with it; made once, again only where missing.</summary>
    private static bool MakeUser()
    {
        // Another test run on this machine may make it at the same moment.
        if (Run("id", "-u " + User, check: false) != 0 && Run("useradd", $"-m -s /bin/bash {User}", check: false) != 0)
            Run("id", "-u " + User);
        Run("sh", $"-c \"echo '{User}:{Password}' | chpasswd\"");
        File.WriteAllText("/etc/sudoers.d/" + User, $"{User} ALL=(ALL) ALL\n");
        File.SetUnixFileMode("/etc/sudoers.d/" + User, UnixFileMode.UserRead | UnixFileMode.GroupRead);
        return true;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static int Run(string program, string arguments, bool check = true)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false })!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (check && process.ExitCode != 0)
            throw new InvalidOperationException($"{program} {arguments}: {error.Result}");
        return process.ExitCode;
    }
}
