using System.Text;
using Remote.Link;
using Remote.Link.Client;
using Remote.Link.Identity;
using Remote.Link.Transport;
using Stubs.LinkGateway;

namespace Remote.Tests;

/// <summary>The viewer and the host of Remote.Link, meeting through the Gateway stand-in.</summary>
public class GatewayTests : IAsyncLifetime
{
    private static readonly CertificatePolicy Policy = CertificatePolicy.Default;
    /// <summary>
    /// Describes the host at enrolment and at connect; the name given here is what the viewer's
    /// host list shows.
    /// </summary>
    private static readonly HostInfo Info = new("lab-pc", "linux x64", "tests", "ada", Console: true, Direct: false, Unattended: false);

    private LinkGatewayStandIn _gateway = null!;
    private GatewayAddress _address = null!;

    /// <summary>
    /// xUnit calls InitializeAsync before each test and DisposeAsync after it, so every test gets a
    /// fresh Gateway with the same credentials and its own URL.
    /// </summary>
    public async Task InitializeAsync()
    {
        _gateway = await LinkGatewayStandIn.StartAsync("ada", "secret");
        _address = GatewayAddress.Parse(_gateway.Url);
    }

    public async Task DisposeAsync() => await _gateway.DisposeAsync();

    /// <summary>
    /// Signs in with the password to get a token, then connects with that token and the viewer's
    /// key; both calls go to the same address and policy.
    /// </summary>
    private async Task<ViewerLink> ViewerAsync(LinkKey key) =>
        await ViewerLink.ConnectAsync(_address, Policy,
            (await ViewerLink.SignInAsync(_address, Policy, "ada", "secret", null, "tests", default)).Token, key, default);

    [Fact]
    public async Task HostAndViewerMeetThroughTheGatewayAndTalkSealed()
    {
        using var hostKey = LinkKey.Create();
        using var viewerKey = LinkKey.Create();
        await using var viewer = await ViewerAsync(viewerKey);
        var online = new TaskCompletionSource<string>();
        // Presence reports a host id and an online flag; only the first online report completes
        // the task.
        viewer.Presence += (id, on) => { if (on) online.TrySetResult(id); };

        // Enrolled once with the operator's code, the host then signs in by proving its key.
        var enrolled = await HostLink.EnrollAsync(_address, Policy, hostKey, _gateway.EnrollCode, Info, default);
        var hostId = enrolled.HostId;
        // Only the Gateway's public key is kept, taken before enrolled is disposed, so the connect
        // below can check it reaches the same Gateway.
        using var gatewayKey = LinkKey.FromPublic(enrolled.GatewayKey.PublicKey);
        await enrolled.DisposeAsync();
        await using var host = await HostLink.ConnectAsync(_address, Policy, hostKey, hostId, gatewayKey, Info, default);
        var accepted = new TaskCompletionSource<HostSession>();
        // The handler runs once for each offer: it accepts the offer, opens the relay, runs the
        // host side of the handshake with the offer's ticket, and then announces the ticket's
        // rights and mode. The run task is not awaited.
        _ = host.RunAsync(async offer =>
        {
            await host.AnswerAsync(offer, true);
            var session = await HostSession.AcceptAsync(await host.OpenRelayAsync(offer, default), hostKey, offer.Ticket, null, default);
            session.Welcome(offer.Ticket.Rights, offer.Ticket.Mode, []);
            accepted.SetResult(session);
        }, default);
        // Waits up to ten seconds for the viewer to see this host come online before listing
        // hosts.
        Assert.Equal(hostId, await online.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        var listed = Assert.Single(await viewer.HostsAsync());
        Assert.Equal((hostId, "lab-pc", true), (listed.Id, listed.Name, listed.Online));
        // Opens the host by its id, with no code, in control mode; the connected session reports
        // that mode back.
        var opened = await viewer.OpenAsync(listed.Id, null, "control");
        await using var seen = await viewer.ConnectAsync(opened, _ => { }, default);
        await using var hostSide = await accepted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("control", seen.Mode);
        // The ticket the host receives carries the viewer key's fingerprint, which is how the host
        // knows which key joined.
        Assert.Equal(viewerKey.Fingerprint, hostSide.Viewer.Ticket.Viewer);

        // Sealed both ways through the relay.
        var atHost = new TaskCompletionSource<string>();
        var atViewer = new TaskCompletionSource<string>();
        // Each side's handler completes its task with the first payload it receives, decoded as
        // UTF-8.
        hostSide.Start(m => { atHost.TrySetResult(Encoding.UTF8.GetString(m.Payload.Span)); return ValueTask.CompletedTask; });
        seen.Start(m => { atViewer.TrySetResult(Encoding.UTF8.GetString(m.Payload.Span)); return ValueTask.CompletedTask; });
        seen.Channel.Send(Channels.Clipboard, Channels.ClipboardText, "from the viewer"u8);
        hostSide.Channel.Send(Channels.Clipboard, Channels.ClipboardText, "from the host"u8);
        Assert.Equal("from the viewer", await atHost.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("from the host", await atViewer.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task QuickHostIsOpenedByItsCodeAndMayDecline()
    {
        using var hostKey = LinkKey.Create();
        using var viewerKey = LinkKey.Create();
        // A quick host skips enrolment; the Gateway gives it a Code by which a viewer opens it.
        await using var host = await HostLink.QuickAsync(_address, Policy, hostKey, Info, default);
        // Every offer is declined with a code and a message.
        _ = host.RunAsync(offer => host.AnswerAsync(offer, false, "declined", "Not now."), default);
        await using var viewer = await ViewerAsync(viewerKey);

        // The host's decline reaches the viewer as a LinkRemoteException carrying the host's own
        // code and message.
        var declined = await Assert.ThrowsAsync<LinkRemoteException>(() => viewer.OpenAsync(null, host.Code, "view"));
        Assert.Equal(("declined", "Not now."), (declined.Code, declined.Message));
    }

    [Fact]
    public async Task WrongPasswordTokenAndGatewayAreRefused()
    {
        using var key = LinkKey.Create();
        Assert.Equal("bad_credentials", (await Assert.ThrowsAsync<LinkRemoteException>(() =>
            ViewerLink.SignInAsync(_address, Policy, "ada", "wrong", null, "tests", default))).Code);
        // An arbitrary string in place of a token is refused as unauthorized.
        Assert.Equal("unauthorized", (await Assert.ThrowsAsync<LinkRemoteException>(() =>
            ViewerLink.ConnectAsync(_address, Policy, "not a token", key, default))).Code);

        // A host knows its Gateway by the key it enrolled with: another Gateway is not taken for it.
        using var otherKey = LinkKey.Create();
        // The expected Gateway key here is a fresh one, so the real Gateway's key fails to match;
        // the host id is arbitrary.
        Assert.Equal("wrong_gateway", (await Assert.ThrowsAsync<LinkRemoteException>(() =>
            HostLink.ConnectAsync(_address, Policy, key, "123456789", otherKey, Info, default))).Code);
    }
}
