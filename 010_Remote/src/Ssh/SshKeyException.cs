namespace Remote.Ssh;

/// <summary>Something wrong with a private key: not one this program reads, or one whose pass
/// phrase is not the one it was made with.</summary>
public class SshKeyException : SshException
{
    public SshKeyException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>A key this program reads and whose pass phrase is not the one given, which is the one
/// error that should ask for another pass phrase instead of stopping.</summary>
public sealed class SshKeyPassphraseException(string message, bool wrong) : SshKeyException(message)
{
    /// <summary>
    /// Tells a wrong pass phrase apart from other pass-phrase problems, so only that case asks
    /// again.
    /// </summary>
    public bool Wrong { get; } = wrong;
}
