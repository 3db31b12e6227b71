namespace Remote.Ssh;

/// <summary>Something that signs with a key: a private key in memory, a key an agent holds, a host key.</summary>
public interface ISshSigner
{
    SshPublicKey PublicKey { get; }

    /// <summary>The signature in SSH's form (the algorithm's name, then the signature proper).</summary>
    ValueTask<byte[]> SignAsync(string algorithm, ReadOnlyMemory<byte> data, CancellationToken cancellationToken);
}
