using Remote.Sessions;
using Remote.Ssh;

namespace Remote.Tests;

/// <summary>What the tests answer when a session asks: the host key as told, the one secret given, nothing typed.</summary>
public sealed class TestPrompts : ISessionPrompts
{
    public bool Accept { get; set; } = true;
    public string? Secret { get; set; }
    public List<HostKeyQuestion> Questions { get; } = [];
    public List<string> Asked { get; } = [];

    public void Banner(string text) { }

    public Task<bool> AcceptHostKeyAsync(HostKeyQuestion question, CancellationToken cancellationToken)
    {
        lock (Questions) Questions.Add(question);
        return Task.FromResult(Accept);
    }

    public Task<string?[]?> AnswersAsync(string title, SshPromptRequest request, CancellationToken cancellationToken) =>
        Task.FromResult<string?[]?>(null);

    public Task<string?> SecretAsync(string title, string prompt, bool retry, CancellationToken cancellationToken)
    {
        lock (Asked) Asked.Add(prompt);
        return Task.FromResult(retry ? null : Secret);
    }
}

/// <summary>Secrets kept as they are.</summary>
public sealed class PlainSecrets : ISecretProtector
{
    public string Protect(string secret) => secret;
    public string Unprotect(string protectedSecret) => protectedSecret;
}

/// <summary>Sessions to <see cref="SshServer"/> as the program makes them.</summary>
public static class RemoteSessions
{
    public static CancellationToken Limit => new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    /// <summary>A saved session of the test user, signing in with the password unless a key is named.</summary>
    public static SessionProfile Profile(this SshServer server, string? key = null) => new()
    {
        Name = "test",
        Host = "127.0.0.1",
        Port = server.Port,
        Username = SshServer.User,
        AuthType = key is null ? AuthenticationType.Password : AuthenticationType.PublicKey,
        Password = key is null ? SshServer.Password : null,
        PrivateKeyPath = key,
        AutoReconnect = false,
        KeepAliveSeconds = 0,
    };

    public static RemoteSession Session(this SshServer server, SessionProfile? profile = null, TestPrompts? prompts = null, KnownHosts? known = null) =>
        new(profile ?? server.Profile(), new PlainSecrets(),
            known ?? new KnownHosts(Path.Combine(Directory.CreateTempSubdirectory().FullName, "known_hosts")),
            prompts ?? new TestPrompts(), _ => { }, Directory.CreateTempSubdirectory().FullName);

    /// <summary>A session signed in with the password, without a terminal.</summary>
    public static async Task<RemoteSession> ConnectedAsync(this SshServer server)
    {
        var session = server.Session();
        await session.ConnectAsync(80, 24, Limit, shell: false);
        return session;
    }
}
