/*
 * Tests Remote.Link's cryptographic building blocks without a network. Argon2id is checked against
 * a fixed tag and against its encoded password form. TOTP is checked for its codes and for
 * refusing one already used. SecureChannel runs over MemoryTransport, two in-memory ends joined by
 * channels that can alter a record in transit to show tampering is caught. RecordSealer is also
 * tested directly for replayed and foreign records.
 */
using System.Text;
using System.Threading.Channels;
using Remote.Link;
using Remote.Link.Crypto;
using Remote.Link.Identity;
using Remote.Link.Secure;
using Remote.Link.Transport;

namespace Remote.Tests;

public class LinkTests
{
    [Fact]
    public void Argon2idMatchesRfc9106()
    {
        // The inputs are a 32-byte password of 0x01, a 16-byte salt of 0x02, an 8-byte secret of
        // 0x03 and 12 bytes of associated data of 0x04, with 32 KiB of memory, 3 passes, 4 lanes
        // and a 32-byte tag; the expected hex is the reference tag for exactly these inputs.
        var tag = Argon2id.Hash(Enumerable.Repeat((byte)1, 32).ToArray(), Enumerable.Repeat((byte)2, 16).ToArray(),
            new Argon2id.Parameters(MemoryKiB: 32, Iterations: 3, Parallelism: 4), 32,
            secret: Enumerable.Repeat((byte)3, 8).ToArray(), associated: Enumerable.Repeat((byte)4, 12).ToArray());
        Assert.Equal("0d640df58d78766c08c037a34a8b53c9d01ef0452d75b65eb52520e96b01e659", Convert.ToHexStringLower(tag));

        // Verify is given only the password and the encoded string, so the salt and parameters
        // must travel inside that string.
        var encoded = Argon2id.HashPassword("hunter2", new Argon2id.Parameters(64, 1, 1));
        Assert.True(Argon2id.Verify("hunter2", encoded));
        Assert.False(Argon2id.Verify("hunter3", encoded));
    }

    [Fact]
    public void TotpMatchesRfc6238AndRefusesASpentCode()
    {
        var key = "12345678901234567890"u8.ToArray();
        // Maps Unix seconds to the expected six-digit code for the 20-byte key; 20000000000 lies
        // beyond the range of 32-bit seconds.
        var expected = new Dictionary<long, string>
        {
            [59] = "287082", [1111111109] = "081804", [1111111111] = "050471",
            [1234567890] = "005924", [2000000000] = "279037", [20000000000] = "353130",
        };
        foreach (var (seconds, code) in expected)
            Assert.Equal(code, Totp.Code(key, Totp.StepOf(DateTimeOffset.FromUnixTimeSeconds(seconds))));

        var secret = Base32.Encode(key);
        var now = DateTimeOffset.FromUnixTimeSeconds(1111111111);
        // Verify takes the secret in Base32, accepts a code with a space in it, and returns the
        // matched step, which must come after lastStep.
        var step = Totp.Verify(secret, "050 471", now, lastStep: 0);
        Assert.Equal(Totp.StepOf(now), step);
        // Passing the step just used as lastStep makes the same code fail, so each code works only
        // once.
        Assert.Null(Totp.Verify(secret, "050471", now, lastStep: step!.Value));
        Assert.Null(Totp.Verify(secret, "123456", now, lastStep: 0));
    }

    /// <summary>One end of an in-memory link; a record can be changed on its way.</summary>
    private sealed class MemoryTransport(Channel<byte[]> inbox, Channel<byte[]> outbox) : IRecordTransport
    {
        /// <summary>
        /// The default passes each record through unchanged; a test replaces it to alter records
        /// before they are delivered.
        /// </summary>
        public Func<byte[], byte[]> OnSend { get; set; } = record => record;

        /// <summary>
        /// The channels are crossed so that each end's outbox is the other end's inbox.
        /// </summary>
        public static (MemoryTransport, MemoryTransport) Pair()
        {
            var a = Channel.CreateUnbounded<byte[]>();
            var b = Channel.CreateUnbounded<byte[]>();
            return (new MemoryTransport(a, b), new MemoryTransport(b, a));
        }

        /// <summary>
        /// ToArray copies the record, so OnSend can change the copy without touching the caller's
        /// buffer.
        /// </summary>
        public ValueTask SendAsync(ReadOnlyMemory<byte> record, CancellationToken cancel) =>
            outbox.Writer.WriteAsync(OnSend(record.ToArray()), cancel);

        /// <summary>
        /// Returns null once the peer has completed its outbox and the channel is drained, which is
        /// how the receiver sees the link close.
        /// </summary>
        public async ValueTask<byte[]?> ReceiveAsync(CancellationToken cancel) =>
            await inbox.Reader.WaitToReadAsync(cancel) ? await inbox.Reader.ReadAsync(cancel) : null;

        /// <summary>
        /// Closing completes only this end's outbox, so the peer then reads null.
        /// </summary>
        public Task CloseAsync(string reason) { outbox.Writer.TryComplete(); return Task.CompletedTask; }
        public void Abort() => outbox.Writer.TryComplete();
        public ValueTask DisposeAsync() { Abort(); return ValueTask.CompletedTask; }
    }

    [Fact]
    public async Task ChannelHandshakesSealsAndRefusesATamperedRecord()
    {
        using var viewerKey = LinkKey.Create();
        using var hostKey = LinkKey.Create();
        var (viewerEnd, hostEnd) = MemoryTransport.Pair();

        LinkKey? seenHost = null;
        // Accept is started without being awaited, so both ends of the handshake run at the same
        // time.
        var accepting = SecureChannel.AcceptAsync(hostEnd, hostKey, default);
        // The callback receives the host key seen during the handshake; it is compared with
        // hostKey below.
        await using var viewer = await SecureChannel.ConnectAsync(viewerEnd, viewerKey, key => seenHost = key, default);
        await using var host = await accepting;
        Assert.True(seenHost!.SameAs(hostKey));
        Assert.True(host.Peer.SameAs(viewerKey));

        var received = Channel.CreateUnbounded<string>();
        // Each message is formatted as channel/kind/text; hostRun is kept so its failure can be
        // observed at the end.
        var hostRun = host.RunAsync(m => received.Writer.WriteAsync($"{m.Channel}/{m.Kind}/{Encoding.UTF8.GetString(m.Payload.Span)}"), default);
        _ = viewer.RunAsync(_ => ValueTask.CompletedTask, default);

        Assert.True(viewer.Send(3, 7, "hello host"u8));
        Assert.Equal("3/7/hello host", await received.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));

        // A message bigger than one record goes out in fragments and comes back whole.
        var big = new string('x', SecureChannel.MaxRecordPayload + 10);
        Assert.True(viewer.Send(4, 1, Encoding.UTF8.GetBytes(big)));
        Assert.Equal("4/1/" + big, await received.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));

        // One flipped bit in the ciphertext: the host refuses the record and closes.
        viewerEnd.OnSend = record => { record[^20] ^= 1; return record; };
        viewer.Send(3, 7, "changed on the way"u8);
        // The host's run loop ends with a LinkProtocolException whose code is "tag", meaning the
        // record failed authentication.
        var refused = await Assert.ThrowsAsync<LinkProtocolException>(() => hostRun.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("tag", refused.Code);
    }

    [Fact]
    public void SealerRefusesReplayedAndForeignRecords()
    {
        byte[] key = new byte[32], salt = new byte[12];
        using var sealer = new RecordSealer(key, salt);
        using var opener = new RecordSealer(key, salt);
        var first = sealer.Seal("one"u8);
        Assert.Equal("one"u8.ToArray(), opener.Open(first));
        // Opening the same record a second time is refused with "sequence", because the opener
        // tracks record order.
        Assert.Equal("sequence", Assert.Throws<LinkProtocolException>(() => opener.Open(first)).Code);

        using var other = new RecordSealer(Enumerable.Repeat((byte)9, 32).ToArray(), salt);
        // Sealing one record first means other's next record carries the sequence the opener
        // expects, so the refusal below comes from the wrong key ("tag") and not from the order.
        other.Seal("zero"u8);
        Assert.Equal("tag", Assert.Throws<LinkProtocolException>(() => opener.Open(other.Seal("two"u8))).Code);
    }
}
