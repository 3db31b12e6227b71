using System.Numerics;
using System.Security.Cryptography;
using Remote.Link.Crypto;
using Remote.Ssh.Crypto;

namespace Remote.Ssh;

/// <summary>
/// What key exchange has been asked for, before there is anything to hash.
/// </summary>
internal sealed class KexContext
{
    // The version lines without their ends, exactly as they came off the connection. The
    // exchange hash is taken over these and nothing else about where they came from.
    public required string ClientVersion { get; init; }
    public required string ServerVersion { get; init; }
    // The whole of each KEXINIT packet, its packet id included, again as it was sent - the
    // hash is taken over the bytes as they were transmitted, not as we would have written them.
    public required byte[] ClientKexInit { get; init; }
    public required byte[] ServerKexInit { get; init; }
    public required Func<ReadOnlyMemory<byte>, ValueTask> Send { get; init; }
    public required Func<CancellationToken, ValueTask<byte[]>> Receive { get; init; }
}

/// <summary>
/// What a key exchange leaves behind: the secret both sides share, and the hash that names this exchange.
/// </summary>
/// <remarks>
/// The exchange hash - <c>H</c> in RFC 4253 - is what the MACs and the ciphers are keyed
/// from, and is also what the server signs to show it has the host key.
/// </remarks>
internal sealed record KexResult(byte[] SharedSecret, byte[] ExchangeHash, byte[] HostKey, byte[] Signature);

/// <summary>
/// A named way of making the shared secret: the two sides exchange public values, each combines
/// its own secret with what the other sent, and the two end up with the same number.
/// </summary>
/// <remarks>
/// Two families are here - the Diffie-Hellman ones that do their arithmetic in a fixed group
/// of numbers, whose sizes are fixed in the standard, and the elliptic-curve ones, whose size
/// depends on the curve - and a class of its own for the group exchange, which is Diffie-Hellman
/// with the group agreed as well.
/// </remarks>
internal abstract class KeyExchangeMethod
{
    /// <summary>The hash this exchange is defined with.</summary>
    public abstract HashAlgorithmName Hash { get; }

    public abstract Task<KexResult> ClientAsync(KexContext context, CancellationToken cancellationToken);

    public abstract Task<KexResult> ServerAsync(
        KexContext context, ISshSigner hostKey, string hostKeyAlgorithm, CancellationToken cancellationToken);

    /// <summary>The method with the given name. An unknown one is an error, not a guess.</summary>
    public static KeyExchangeMethod Create(string name) => name switch
    {
        "curve25519-sha256" or "curve25519-sha256@libssh.org" => new Curve25519Exchange(),
        "ecdh-sha2-nistp256" => new NistExchange(ECCurve.NamedCurves.nistP256, 32, HashAlgorithmName.SHA256),
        "ecdh-sha2-nistp384" => new NistExchange(ECCurve.NamedCurves.nistP384, 48, HashAlgorithmName.SHA384),
        "ecdh-sha2-nistp521" => new NistExchange(ECCurve.NamedCurves.nistP521, 66, HashAlgorithmName.SHA512),
        "diffie-hellman-group14-sha256" => new GroupExchange(DhGroups.Group14, HashAlgorithmName.SHA256),
        "diffie-hellman-group16-sha512" => new GroupExchange(DhGroups.Group16, HashAlgorithmName.SHA512),
        "diffie-hellman-group14-sha1" => new GroupExchange(DhGroups.Group14, HashAlgorithmName.SHA1),
        "diffie-hellman-group1-sha1" => new GroupExchange(DhGroups.Group1, HashAlgorithmName.SHA1),
        "diffie-hellman-group-exchange-sha256" => new NegotiatedGroupExchange(),
        _ => throw new SshProtocolException($"The key exchange {name} is not one this program has."),
    };

    /// <summary>The hash these exchanges are taken over, from the two version lines on - RFC 4253 section 8.</summary>
    protected byte[] ExchangeHash(
        KexContext context, ReadOnlySpan<byte> hostKey, Action<SshWriter> middle, ReadOnlySpan<byte> sharedSecret)
    {
        // The fields go in the order RFC 4253 gives for H: V_C, V_S, I_C, I_S, K_S. Changing this
        // order changes H, and the other side will no longer agree.
        var writer = new SshWriter(2048)
            .String(context.ClientVersion).String(context.ServerVersion)
            .Binary(context.ClientKexInit).Binary(context.ServerKexInit)
            .Binary(hostKey);
        // The method's own fields come between K_S and K: the two public values, and for the
        // negotiated group also the request and the group.
        middle(writer);
        // K as it goes in the hash is the secret written as an mpint, not as it was computed.
        writer.Raw(sharedSecret);
        return HashData(writer.Span);
    }

    /// <summary>The hash of the data, in whichever hash this exchange is defined with.</summary>
    public byte[] HashData(ReadOnlySpan<byte> data)
    {
        using var hash = IncrementalHash.CreateHash(Hash);
        hash.AppendData(data);
        return hash.GetHashAndReset();
    }

    /// <summary>A message of the given kind, or a complaint about what came instead - its first byte is the kind.</summary>
    protected static byte[] Expect(byte[] packet, byte type)
    {
        // An empty packet counts as the wrong kind rather than being read past its end.
        if (packet.Length == 0 || packet[0] != type)
            throw new SshProtocolException(
                $"The key exchange expected message {type} and got {(packet.Length == 0 ? "nothing" : packet[0].ToString())}.");
        return packet;
    }
}

/// <summary>
/// The exchanges in which each side makes one value and sends it: Curve25519 and the three elliptic curves,
/// which differ only in the arithmetic and what the value is encoded as.
/// </summary>
internal abstract class EphemeralExchange : KeyExchangeMethod
{
    /// <summary>This side's public value, as it is sent; the private half is kept for <see cref="Agree"/>.</summary>
    protected abstract byte[] Generate();

    /// <summary>The shared secret with the other side's public value.</summary>
    protected abstract byte[] Agree(ReadOnlySpan<byte> theirs);

    public override async Task<KexResult> ClientAsync(KexContext context, CancellationToken cancellationToken)
    {
        var mine = Generate();
        await context.Send(new SshWriter(256).Byte(SshMessage.KexEcdhInit).Binary(mine).Memory).ConfigureAwait(false);

        var reply = Expect(await context.Receive(cancellationToken).ConfigureAwait(false), SshMessage.KexEcdhReply);
        return Finish(context, mine, reply);
    }

    private KexResult Finish(KexContext context, byte[] mine, byte[] reply)
    {
        // Skips the message type byte, which Expect has already checked.
        var reader = new SshReader(reply.AsSpan(1));
        var hostKey = reader.ReadBinary().ToArray();
        var theirs = reader.ReadBinary().ToArray();
        var signature = reader.ReadBinary().ToArray();

        var secret = Agree(theirs);
        // The client's value goes first in the hash, so here it is mine and then theirs. The
        // server does it the other way round, so both sides hash the same bytes.
        var hash = ExchangeHash(context, hostKey, w => w.Binary(mine).Binary(theirs), secret);
        return new KexResult(secret, hash, hostKey, signature);
    }

    public override async Task<KexResult> ServerAsync(
        KexContext context, ISshSigner hostKey, string hostKeyAlgorithm, CancellationToken cancellationToken)
    {
        var init = Expect(await context.Receive(cancellationToken).ConfigureAwait(false), SshMessage.KexEcdhInit);
        var theirs = new SshReader(init.AsSpan(1)).ReadBinary().ToArray();

        var mine = Generate();
        // Agree is called only after Generate, because the private half it needs is the one
        // Generate kept.
        var secret = Agree(theirs);
        var hostKeyBlob = hostKey.PublicKey.Blob.ToArray();
        // On the server the client's value is theirs, so it comes first, the mirror of Finish on
        // the client side.
        var hash = ExchangeHash(context, hostKeyBlob, w => w.Binary(theirs).Binary(mine), secret);

        var signature = await hostKey.SignAsync(hostKeyAlgorithm, hash, cancellationToken).ConfigureAwait(false);
        await context.Send(new SshWriter(256)
            .Byte(SshMessage.KexEcdhReply).Binary(hostKeyBlob).Binary(mine).Binary(signature).Memory)
            .ConfigureAwait(false);
        return new KexResult(secret, hash, hostKeyBlob, signature);
    }
}

/// <summary>
/// Curve25519 key exchange (RFC 8731). Its value travels as the 32 bytes it is, with no mpint
/// around it.
/// </summary>
internal sealed class Curve25519Exchange : EphemeralExchange
{
    /// <summary>
    /// It stays empty until Generate runs, and Agree zeroes it after use.
    /// </summary>
    private byte[] _private = Array.Empty<byte>();

    public override HashAlgorithmName Hash => HashAlgorithmName.SHA256;

    protected override byte[] Generate()
    {
        _private = X25519.GeneratePrivateKey();
        return X25519.PublicKey(_private);
    }

    protected override byte[] Agree(ReadOnlySpan<byte> theirs)
    {
        if (theirs.Length != 32)
            throw new SshProtocolException("The server's key exchange value has the wrong length.");

        var secret = X25519.ScalarMult(_private, theirs);
        // The private scalar is wiped as soon as it has been used. A second Agree on the same
        // object would combine with a zeroed key.
        CryptographicOperations.ZeroMemory(_private);

        // RFC 7748 section 6.1 - a value of small order gives an all-zero secret, which is refused.
        if (secret.All(b => b == 0))
            throw new SshProtocolException("The server's key exchange value gives no shared secret.");

        // The raw 32 bytes are rewritten as an mpint. That drops leading zeros and adds a zero
        // byte where the top bit is set, as RFC 8731 asks for K.
        return new SshWriter(256).MpInt(secret).ToArray();
    }
}

/// <summary>
/// An elliptic-curve exchange on a NIST curve: this side's public point goes out as its two
/// coordinates, the SECG uncompressed encoding - the form RFC 5656 puts on the wire.
/// </summary>
internal sealed class NistExchange : EphemeralExchange
{
    private readonly ECCurve _curve;
    private readonly int _size;
    private readonly HashAlgorithmName _hash;

    public NistExchange(ECCurve curve, int size, HashAlgorithmName hash)
    {
        _curve = curve;
        _size = size;
        _hash = hash;
    }

    public override HashAlgorithmName Hash => _hash;
    private BouncyEcdh? _key;

    protected override byte[] Generate()
    {
        // Kept between Generate and Agree, where it is used once and disposed.
        _key = BouncyEcdh.Create(_curve);
        var point = _key.ExportParameters(false).Q;
        // The SEC1 uncompressed point is one tag byte and then X and Y, each _size bytes. For
        // P-256 that is 1 + 2 * 32 = 65 bytes, for P-521 it is 1 + 2 * 66 = 133.
        var encoded = new byte[1 + 2 * _size];
        encoded[0] = 4;
        // The exported coordinates are expected to be exactly _size bytes long. A shorter array
        // would leave zero bytes at the end of its half instead of the start.
        point.X!.CopyTo(encoded, 1);
        point.Y!.CopyTo(encoded, 1 + _size);
        return encoded;
    }

    protected override byte[] Agree(ReadOnlySpan<byte> theirs)
    {
        // Only the uncompressed form, tag 4, is taken. A compressed point or the wrong length is
        // refused before any curve arithmetic is done.
        if (theirs.Length != 1 + 2 * _size || theirs[0] != 4)
            throw new SshProtocolException("The server's key exchange value is not a point of the agreed curve.");

        try
        {
            using var other = BouncyEcdh.Create(new ECParameters
            {
                Curve = _curve,
                Q = new ECPoint { X = theirs.Slice(1, _size).ToArray(), Y = theirs.Slice(1 + _size, _size).ToArray() }
            });
            // The using disposes the ephemeral key once the secret has been derived, so an object
            // gives one agreement.
            using var key = _key!;
            return new SshWriter(256).MpInt(key.DeriveRawSecretAgreement(other.PublicKey)).ToArray();
        }
        catch (CryptographicException)
        {
            // A point that is not on the curve is refused the same way as one of the wrong length.
            throw new SshProtocolException("The server's key exchange value is not a point of the agreed curve.");
        }
    }
}

/// <summary>
/// Diffie-Hellman over a group of numbers everyone agrees on: each side takes an exponent into
/// the group, combines it with what the other sent, and ends with g<sup>ab</sup> mod p.
/// </summary>
/// <remarks>
/// The group exchanges do their exponentiation on the public value an incoming packet carries,
/// so that value is checked to be a group element before the exponentiation rather than after.
/// </remarks>
internal class GroupExchange : KeyExchangeMethod
{
    private readonly BigInteger _prime;
    private readonly HashAlgorithmName _hash;

    public GroupExchange(BigInteger prime, HashAlgorithmName hash)
    {
        _prime = prime;
        _hash = hash;
    }

    public override HashAlgorithmName Hash => _hash;

    public override async Task<KexResult> ClientAsync(KexContext context, CancellationToken cancellationToken)
    {
        var (x, e) = Generate(_prime, DhGroups.Generator);
        await context.Send(new SshWriter(256).Byte(SshMessage.KexDhInit).MpInt(e).Memory).ConfigureAwait(false);

        var reply = Expect(await context.Receive(cancellationToken).ConfigureAwait(false), SshMessage.KexDhReply);
        // The fixed groups add nothing to the hash before e and f, so the action here is empty.
        return Finish(context, reply, _prime, x, e, _ => {});
    }

    public override async Task<KexResult> ServerAsync(
        KexContext context, ISshSigner hostKey, string hostKeyAlgorithm, CancellationToken cancellationToken)
    {
        var init = Expect(await context.Receive(cancellationToken).ConfigureAwait(false), SshMessage.KexDhInit);
        return await ReplyAsync(context, hostKey, hostKeyAlgorithm, ReadPublic(init), _prime, DhGroups.Generator,
            SshMessage.KexDhReply, _ => {}, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The public value one of these messages carries.</summary>
    protected static BigInteger ReadPublic(byte[] packet) =>
        new SshReader(packet.AsSpan(1)).ReadMpInt();

    /// <summary>
    /// An exponent and its value in the group. The exponent is 512 bits long, or two bits shorter
    /// than the prime where the prime is smaller than that.
    /// </summary>
    protected static (BigInteger Exponent, BigInteger Public) Generate(BigInteger p, BigInteger g)
    {
        // Exponent length in bytes: for a 2048-bit prime, min(2046, 512) / 8 gives 64 bytes, 512
        // bits. For a prime under 514 bits the bit count is rounded down to whole bytes, so the
        // exponent can fall a few bits short of p.
        var bytes = RandomNumberGenerator.GetBytes((int)Math.Min(p.GetBitLength() - 2, 512) / 8);
        // Without this, a run of leading zero bytes would give a shorter and weaker exponent than
        // the length asked for.
        bytes[0] |= 0x80; // The top bit set, so the exponent always has its full length
#if NETFRAMEWORK
        var x = BigInteger.Create(bytes, isUnsigned: true, isBigEndian: true);
#else
        var x = new BigInteger(bytes, isUnsigned: true, isBigEndian: true);
#endif
        return (x, BigInteger.ModPow(g, x, p));
    }

    /// <summary>A value is only taken if it is a group element rather than 0, 1, p-1 or anything outside of it - RFC 4253 section 8.</summary>
    protected static void CheckPublic(BigInteger value, BigInteger p)
    {
        // Rejects 0, 1, p-1 and anything at or past p. Each of those makes g^xy take a value the
        // other side can predict, and a value past p is not a group element at all.
        if (value <= BigInteger.One || value >= p - BigInteger.One)
            throw new SshProtocolException("The other side's Diffie-Hellman value is outside the group.");
    }

    /// <summary>Everything about the reply except where the group comes from - which is the same for a group both sides had to agree on as it is for one that is standard.</summary>
    protected KexResult Finish(KexContext context, byte[] reply, BigInteger p, BigInteger x,
        BigInteger e, Action<SshWriter> before)
    {
        var reader = new SshReader(reply.AsSpan(1));
        var hostKey = reader.ReadBinary().ToArray();
        var f = reader.ReadMpInt();
        var signature = reader.ReadBinary().ToArray();

        CheckPublic(f, p);

        // ModPow runs on f only after CheckPublic has passed it. The result goes out as an mpint,
        // the same form ExchangeHash writes into the hash as K.
        var shared = new SshWriter(256).MpInt(BigInteger.ModPow(f, x, p)).ToArray();
        // The order in the hash is what the group exchange adds first, then e, then f. e is always
        // the client's value, so both sides write it the same way.
        var hash = ExchangeHash(context, hostKey, w => { before(w); w.MpInt(e).MpInt(f); }, shared);
        return new KexResult(shared, hash, hostKey, signature);
    }

    /// <summary>Answers a received public value - which the two group exchanges do with a group chosen in different ways.</summary>
    protected async Task<KexResult> ReplyAsync(KexContext context, ISshSigner hostKey, string hostKeyAlgorithm,
        BigInteger e, BigInteger p, BigInteger g, byte replyType, Action<SshWriter> before,
        CancellationToken cancellationToken)
    {
        // Checked before this side spends an exponentiation on e or signs anything over it.
        CheckPublic(e, p);
        var (y, f) = Generate(p, g);
        var shared = new SshWriter(256).MpInt(BigInteger.ModPow(e, y, p)).ToArray();
        var hostKeyBlob = hostKey.PublicKey.Blob.ToArray();
        // Same layout as the client's Finish, e first, then f. If the two differ, the server's
        // signature will not verify against the client's hash.
        var hash = ExchangeHash(context, hostKeyBlob, w => { before(w); w.MpInt(e).MpInt(f); }, shared);

        // The host key signs H itself. The reply cannot go out until the hash has been taken over
        // this side's f.
        var signature = await hostKey.SignAsync(hostKeyAlgorithm, hash, cancellationToken).ConfigureAwait(false);
        await context.Send(new SshWriter(256)
            .Byte(replyType).Binary(hostKeyBlob).MpInt(f).Binary(signature).Memory).ConfigureAwait(false);
        return new KexResult(shared, hash, hostKeyBlob, signature);
    }
}
