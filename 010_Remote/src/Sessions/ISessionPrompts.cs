using Remote.Ssh;

namespace Remote.Sessions;

/// <summary>What a session asks the person using it while it connects; the app answers with its windows.</summary>
public interface ISessionPrompts
{
    /// <summary>What the server says before signing in.</summary>
    void Banner(string text);

    /// <summary>Whether to trust a host key known_hosts does not vouch for.</summary>
    Task<bool> AcceptHostKeyAsync(HostKeyQuestion question, CancellationToken cancellationToken);

    /// <summary>The answers to the server's questions, in their order; null cancels.</summary>
    Task<string?[]?> AnswersAsync(string title, SshPromptRequest request, CancellationToken cancellationToken);

    /// <summary>A password or passphrase; <paramref name="retry"/> when the one before was wrong. Null cancels.</summary>
    Task<string?> SecretAsync(string title, string prompt, bool retry, CancellationToken cancellationToken);
}

/// <summary>
/// Protects and unprotects the stored secret. Taken as an interface so
/// each host can supply its own.
/// </summary>
public interface ISecretProtector
{
    string Protect(string secret);
    string Unprotect(string protectedSecret);
}
