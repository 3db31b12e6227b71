/*
 * Runs a Diffie-Hellman key exchange in which the server picks the group, for both the client and
 * server roles. The client asks for a group size of 2048 to 8192 bits, preferring 3072. It checks
 * the p and g it gets back, sends its public value and finishes with the server's reply. The
 * server answers with one of two built-in groups and hands off to ReplyAsync. Both sides write the
 * request values, p and g into the exchange hash in the same order.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Remote.Ssh.Crypto;

namespace Remote.Ssh;

sealed class NegotiatedGroupExchange : GroupExchange
{
    const uint Minimum = 2048;
    const uint Preferred = 3072;
    const uint Maximum = 8192;

    /// <summary>
    /// The base gets zero instead of a fixed group because each exchange passes its own p and g to
    /// Generate, Finish and ReplyAsync.
    /// </summary>
    public NegotiatedGroupExchange() : base(BigInteger.Zero, HashAlgorithmName.SHA256)
    {
    }

    public override async Task<KexResult> ClientAsync(KexContext context, CancellationToken cancellationToken)
    {
        await context.Send(new SshWriter(256).Byte(SshMessage.KexDhGexRequest)
            .UInt32(Minimum).UInt32(Preferred).UInt32(Maximum).Memory).ConfigureAwait(false);

        var packet = KeyExchangeMethod.Expect(await context.Receive(cancellationToken).ConfigureAwait(false), SshMessage.KexDhGexGroup);
        var (p, g) = ReadGroup(packet);

        var (x, e) = Generate(p, g);
        await context.Send(new SshWriter(256).Byte(SshMessage.KexDhGexInit).MpInt(e).Memory).ConfigureAwait(false);

        var reply = KeyExchangeMethod.Expect(
            await context.Receive(cancellationToken).ConfigureAwait(false), SshMessage.KexDhGexReply);

        // Writes the same request values and group that the server writes at its ReplyAsync call,
        // so the hash inputs match.
        return Finish(context, reply, p, x, e,
            w => w.UInt32(Minimum).UInt32(Preferred).UInt32(Maximum).MpInt(p).MpInt(g));
    }

    private static (BigInteger P, BigInteger G) ReadGroup(byte[] packet)
    {
        // Slicing at 1 skips the message-type byte that Expect already checked.
        var reader = new SshReader(packet.AsSpan(1));
        var p = reader.ReadMpInt();
        var g = reader.ReadMpInt();

        var bits = p.GetBitLength();
        // Rejects a p whose bit length is outside the requested range, an even or non-prime p, and
        // any g outside 2 to p-2.
        if (bits is < Minimum or > Maximum || p.IsEven || g <= 1 || g >= p - 1 ||
            !DhGroups.IsProbablePrime(p))
            throw new SshProtocolException("The server proposed a Diffie-Hellman group that is not usable.");

        return (p, g);
    }

    public override async Task<KexResult> ServerAsync(
        KexContext context, ISshSigner hostKey, string hostKeyAlgorithm, CancellationToken cancellationToken)
    {
        var request = KeyExchangeMethod.Expect(await context.Receive(cancellationToken).ConfigureAwait(false), SshMessage.KexDhGexRequest);
        var (minimum, preferred, maximum) = ReadRequest(request);

        // With the client's values, which are minimum 2048 and preferred 3072, the server picks
        // Group14. A preferred size of 4096 or a minimum above 2048 selects Group16.
        var p = preferred >= 4096 || minimum > Minimum ? DhGroups.Group16 : DhGroups.Group14;
        var g = DhGroups.Generator;

        await context.Send(new SshWriter(256).Byte(SshMessage.KexDhGexGroup).MpInt(p).MpInt(g).Memory)
            .ConfigureAwait(false);

        var init = KeyExchangeMethod.Expect(await context.Receive(cancellationToken).ConfigureAwait(false), SshMessage.KexDhGexInit);
        var peer = ReadPublic(init);

        return await ReplyAsync(context, hostKey, hostKeyAlgorithm, peer, p, g, SshMessage.KexDhGexReply,
            w => w.UInt32(minimum).UInt32(preferred).UInt32(maximum).MpInt(p).MpInt(g), cancellationToken)
            .ConfigureAwait(false);
    }

    private static (uint Minimum, uint Preferred, uint Maximum) ReadRequest(byte[] packet)
    {
        var reader = new SshReader(packet.AsSpan(1));
        return (reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32());
    }
}
