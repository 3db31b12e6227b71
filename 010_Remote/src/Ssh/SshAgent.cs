using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.Sockets;

namespace Remote.Ssh;

/// <summary>
/// The keys a running SSH agent holds (the agent protocol of OpenSSH): listed with REQUEST_IDENTITIES, each
/// signature asked for with SIGN_REQUEST. The agent is the socket <c>SSH_AUTH_SOCK</c> names, or on Windows
/// OpenSSH's agent pipe.
/// </summary>
public static class SshAgent
{
    private const byte Failure = 5;
    private const byte RequestIdentities = 11;
    private const byte IdentitiesAnswer = 12;
    private const byte SignRequest = 13;
    private const byte SignResponse = 14;
    // Flags that ask for an RSA key to sign with SHA-2 instead of SHA-1.
    private const uint RsaSha256 = 2;
    private const uint RsaSha512 = 4;

    /// <summary>The agent's keys; none where no agent runs or it cannot be reached.</summary>
    public static async Task<IEnumerable<ISshSigner>> IdentitiesAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var agent = await OpenAsync(cancellationToken).ConfigureAwait(false);
            if (agent is null) return [];
            var reply = await AskAsync(agent, new SshWriter(16).Byte(RequestIdentities), cancellationToken).ConfigureAwait(false);
            if (reply.Length == 0 || reply[0] != IdentitiesAnswer) return [];
            return Read(reply);
        }
        catch (Exception e) when (e is IOException or SocketException or UnauthorizedAccessException or TimeoutException or SshException)
        {
            return [];
        }
    }

    private static List<ISshSigner> Read(byte[] reply)
    {
        var reader = new SshReader(reply.AsSpan(1));
        var keys = new List<ISshSigner>();
        for (uint count = reader.ReadUInt32(), i = 0; i < count; i++)
        {
            var blob = reader.ReadBinary();
            reader.ReadBinary(); // the comment
            // A key of a type this program cannot use is passed over.
            try { keys.Add(new AgentKey(SshPublicKey.Parse(blob))); }
            catch (SshException) { }
        }
        return keys;
    }

    private static async Task<Stream?> OpenAsync(CancellationToken cancellationToken)
    {
        var path = Environment.GetEnvironmentVariable("SSH_AUTH_SOCK");
        if (!string.IsNullOrEmpty(path))
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try { await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), cancellationToken).ConfigureAwait(false); }
            catch { socket.Dispose(); throw; }
            return new NetworkStream(socket, ownsSocket: true);
        }
        if (!OperatingSystem.IsWindows()) return null;
        var pipe = new NamedPipeClientStream(".", "openssh-ssh-agent", PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(1000, cancellationToken).ConfigureAwait(false); }
        catch { await pipe.DisposeAsync().ConfigureAwait(false); throw; }
        return pipe;
    }

    /// <summary>One request and its answer, each framed with its length in front.</summary>
    private static async Task<byte[]> AskAsync(Stream agent, SshWriter message, CancellationToken cancellationToken)
    {
        await agent.WriteAsync(new SshWriter(message.Length + 4).Binary(message.Span).Memory, cancellationToken).ConfigureAwait(false);
        var length = new byte[4];
        await agent.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false);
        var size = BinaryPrimitives.ReadUInt32BigEndian(length);
        if (size > 256 * 1024) throw new SshProtocolException("The SSH agent sent an answer too long to be one.");
        var reply = new byte[size];
        await agent.ReadExactlyAsync(reply, cancellationToken).ConfigureAwait(false);
        return reply;
    }

    /// <summary>A key the agent holds: it signs by asking the agent again.</summary>
    private sealed class AgentKey(SshPublicKey publicKey) : ISshSigner
    {
        public SshPublicKey PublicKey { get; } = publicKey;

        public async ValueTask<byte[]> SignAsync(string algorithm, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        {
            uint flags = algorithm switch { "rsa-sha2-256" => RsaSha256, "rsa-sha2-512" => RsaSha512, _ => 0 };
            byte[] reply;
            try
            {
                using var agent = await OpenAsync(cancellationToken).ConfigureAwait(false)
                    ?? throw new SshKeyException("The SSH agent is no longer running.");
                reply = await AskAsync(agent, new SshWriter(data.Length + 512).Byte(SignRequest)
                    .Binary(PublicKey.Blob).Binary(data.Span).UInt32(flags), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or SocketException or UnauthorizedAccessException or TimeoutException)
            {
                throw new SshKeyException("The SSH agent could not be asked to sign: " + e.Message, e);
            }
            if (reply.Length == 0 || reply[0] != SignResponse)
                throw new SshKeyException(reply.Length > 0 && reply[0] == Failure
                    ? "The SSH agent refused to sign with the key " + PublicKey.Sha256Fingerprint + "."
                    : "The SSH agent gave an answer that is not a signature.");
            return new SshReader(reply.AsSpan(1)).ReadBinary().ToArray();
        }
    }
}
