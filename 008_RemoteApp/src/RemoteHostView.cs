/*
 * Runs one remote-host tab from connecting to ending. ConnectAsync takes one of two paths,
 * DirectAsync or GatewayAsync, and both reach Started once a ViewerSession exists. Any caught
 * failure or cancellation goes through DropAsync and then Ended. On the gateway path, PolicyAsync
 * settles the TLS certificate check and SignInAsync gets a token cached per address and user. Then
 * either a saved host or code is opened, or ListHostsAsync and Fill show the reachable computers,
 * from which ConnectChosen and ConnectCode open further tabs. _run, _gateway and _session are
 * shared state that DropAsync tears down, and key trust, certificate pins and renames are saved
 * through Remember.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Remote.Licensing;
using Remote.Link;
using Remote.Link.Client;
using Remote.Link.Identity;
using Remote.Link.Secure;
using Remote.Link.Transport;
using Remote.Sessions;
using Remote.Ssh;

namespace Remote.App;

/// <summary>
/// A Remote Host tab. It signs in to the Gateway, or connects straight to the host, and lists
/// the computers the account may reach (online ones can be opened). A code box opens a session
/// by its code. Once connected, the tab says what the session may do.
/// </summary>
internal sealed class RemoteHostView : SessionView
{
    private readonly Label _heading;
    private readonly Label _text;
    private readonly Panel _chooser;
    private readonly ListView _hosts;
    private readonly TextBox _code;
    private readonly Button _connectHost, _connectCode, _refresh;
    private readonly Button _end, _again;
    /// <summary>
    /// Cancels the current connect attempt. Each ConnectAsync makes a new one and DropAsync cancels
    /// it. Its token also bounds the gateway's host list requests.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// The signed-in gateway link. It is null on the direct path and after DropAsync, and
    /// ListHostsAsync does nothing while it is null or closed.
    /// </summary>
    private ViewerLink? _gateway;
    /// <summary>
    /// The open session. When it is non-null the tab is Busy and host listing stops. Watch compares
    /// against it to tell whether a finished loop still belongs to this tab.
    /// </summary>
    private ViewerSession? _session;
    /// <summary>
    /// The host key fingerprint the direct path accepts. It starts as the saved one, and
    /// TrustKeyAsync replaces it, so the retry in the same run compares against the newly trusted
    /// value.
    /// </summary>
    private string _pinnedKey;
    /// <summary>
    /// The last list the gateway returned. Fill and Rename read it, so a rename regroups the list
    /// without asking the gateway again.
    /// </summary>
    private IReadOnlyList<GatewayHost> _listed = [];

    public RemoteHostView(AppServices services, SessionProfile profile) : base(services, profile)
    {
        _heading = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 40, Font = new Font(Ui.BaseFont.FontFamily, 14), TextAlign = ContentAlignment.BottomLeft };
        _text = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 88, ForeColor = Ui.Muted, Padding = new Padding(0, 6, 0, 0) };

        // Stays hidden until a host list arrives from the gateway, and is hidden again once a
        // session starts or the tab ends.
        _chooser = new Panel { Dock = DockStyle.Fill, Visible = false };
        _hosts = new ListView
        {
            Dock = DockStyle.Fill,
            View = System.Windows.Forms.View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
        };
        // ConnectCode keeps only the digits, so spaced input like the placeholder is accepted as
        // typed.
        _code = new TextBox { Width = 120, PlaceholderText = "123 456 789" };
        _connectHost = new Button { Text = "Open", AutoSize = true, Enabled = false };
        _connectCode = new Button { Text = "Connect", AutoSize = true };
        _refresh = new Button { Text = "Refresh", AutoSize = true };
        // End and Connect never show together: Started shows End, and Ended hides it and shows
        // Connect.
        _end = new Button { Text = "End session", AutoSize = true, Visible = false };
        _again = new Button { Text = "Connect", AutoSize = true, Visible = false };

        _pinnedKey = profile.LinkHostKey;
        Padding = new Padding(Ui.Px(24), Ui.Px(12), Ui.Px(24), Ui.Px(12));
        _hosts.Columns.Add("Computer", Ui.Px(220));
        _hosts.Columns.Add("ID", Ui.Px(100));
        // This unnamed column holds the "online" or "offline" text that Fill writes.
        _hosts.Columns.Add("", Ui.Px(70));
        _hosts.Columns.Add("Signed in", Ui.Px(160));
        _hosts.Columns.Add("System", Ui.Px(220));
        _hosts.Columns.Add("On the Gateway", Ui.Px(160));
        // Open is enabled only for a selected host that is online. Selecting nothing, or an
        // offline host, disables it.
        _hosts.SelectedIndexChanged += (_, _) => _connectHost.Enabled = Chosen?.Online == true;
        _hosts.DoubleClick += (_, _) => ConnectChosen();
        _connectHost.Click += (_, _) => ConnectChosen();
        var menu = new ContextMenuStrip();
        var open = menu.Items.Add("Connect", null, (_, _) => ConnectChosen());
        var watch = menu.Items.Add("Connect to watch only", null, (_, _) => ConnectChosen(watch: true));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Rename...", null, (_, _) => Rename(group: false));
        menu.Items.Add("Move to group...", null, (_, _) => Rename(group: true));
        // With no selection the menu does not open. For an offline host both connect items are
        // greyed out, while rename and regroup stay usable.
        menu.Opening += (_, e) => { e.Cancel = Chosen is null; watch.Enabled = open.Enabled = Chosen?.Online == true; };
        _hosts.ContextMenuStrip = menu;
        _connectCode.Click += (_, _) => ConnectCode();
        _code.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ConnectCode(); } };
        _refresh.Click += async (_, _) => await ListHostsAsync();
        _end.Click += async (_, _) => await DisconnectAsync();
        // Restarts this same tab. The guard at the top of ConnectAsync ignores the click while a
        // connect is already under way or connected.
        _again.Click += (_, _) => ConnectAsync();

        var ofCode = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
        ofCode.Controls.Add(new Label { Text = "Or the session code someone read out to you:", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
        ofCode.Controls.Add(_code);
        ofCode.Controls.Add(_connectCode);
        var chooserBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
        chooserBar.Controls.Add(_connectHost);
        chooserBar.Controls.Add(_refresh);
        _chooser.Controls.Add(_hosts);
        _chooser.Controls.Add(chooserBar);
        _chooser.Controls.Add(ofCode);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        bar.Controls.Add(_end);
        bar.Controls.Add(_again);

        // WinForms docks the last-added control first. So the heading sits at the very top, then
        // the text, then the button bar, and the chooser fills what is left. Inside the chooser,
        // the code row is at the bottom, with the Open/Refresh bar just above it.
        Controls.Add(_chooser);
        Controls.Add(bar);
        Controls.Add(_text);
        Controls.Add(_heading);

        // The first view shows only the session's name, with empty text, until a connect is
        // started.
        Show(Profile.DisplayName, "");
    }

    /// <summary>The computers the chooser shows, by the Gateway's name for them.</summary>
    public IReadOnlyList<string> HostsListed =>
        [.. _hosts.Items.Cast<ListViewItem>().Select(i => ((GatewayHost)i.Tag!).Name)];

    /// <summary>What the view says.</summary>
    public string Said => _text.Text;

    /// <summary>Type a session code and connect.</summary>
    public void ConnectByCode(string code)
    {
        // Goes through the same check as typing in the box, so a code that does not have nine
        // digits warns instead of connecting.
        _code.Text = code;
        ConnectCode();
    }

    /// <summary>
    /// The mode string is sent both to the gateway's open request and in the direct login. The
    /// answering session's own Mode then decides whether Started says "watching" or "in control".
    /// </summary>
    private string Mode => Profile.ViewOnly ? "view" : "control";

    /// <summary>In a session.</summary>
    public override bool Busy => _session is not null;

    public override async Task ConnectAsync()
    {
        // A second call while one is connecting, authenticating or connected returns at once, so
        // two runs never share the fields.
        if (State is SessionState.Connecting or SessionState.Authenticating or SessionState.Connected)
        {
            return;
        }
        // A new token source for each run. The old run is canceled by DropAsync before this point
        // is reached again, because every caught failure drops first.
        _run = new CancellationTokenSource();
        _again.Visible = false;
        try
        {
            if (Profile.LinkDirect)
            {
                await DirectAsync(_run.Token);
            }
            else
            {
                await GatewayAsync(_run.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation also covers a declined prompt or trust question, because AskAsync,
            // PolicyAsync and DirectAsync all throw OperationCanceledException for those.
            await DropAsync();
            Ended("Canceled");
        }
        catch (Exception ex) when (ex is LinkRemoteException or LinkProtocolException or IOException
            or System.Net.WebSockets.WebSocketException or HttpRequestException
            or System.Security.Authentication.AuthenticationException
            or System.Net.Sockets.SocketException or FormatException or JsonException or TimeoutException)
        {
            // Only the listed network, protocol and parse failures are caught here. They tear
            // everything down and end the tab with a plain reason from Explain. Any other
            // exception propagates unhandled.
            await DropAsync();
            Ended(Explain(ex));
            Services.Log($"{Profile.Target} (Remote Host): {ex.Message}");
        }
    }

    /// <summary>Through the Gateway: sign in, then open the saved computer or list the ones this account may reach.</summary>
    private async Task GatewayAsync(CancellationToken cancel)
    {
        var address = GatewayAddress.Parse(Profile.Host);
        Set(SessionState.Connecting, $"Connecting to {address}");
        Show(Profile.DisplayName, $"Connecting to the Gateway at {address} ...");
        var policy = await PolicyAsync(address, cancel);

        var user = Profile.Username.Length > 0 ? Profile.Username
            : await AskAsync("Gateway account", $"Your account on {address}:", echo: true, cancel);
        // Tokens are remembered per gateway address and account name, so another account on the
        // same gateway signs in on its own.
        var remembered = $"{address}|{user}";
        Set(SessionState.Authenticating, $"Signing in to {address} as {user}");

        // A cached token skips the password prompt. With none cached, SignInAsync asks and returns
        // a fresh token.
        var hadToken = Services.LinkTokens.TryGetValue(remembered, out var token);
        token ??= await SignInAsync(address, policy, user, cancel);
        try
        {
            _gateway = await ViewerLink.ConnectAsync(address, policy, token, Services.LinkIdentity, cancel);
        }
        catch (LinkRemoteException e) when (hadToken && e.Code == "unauthorized")
        {
            // Only a cached token rejected as unauthorized gets one fresh sign-in. A fresh token
            // that is refused is not retried and propagates to ConnectAsync.
            Services.LinkTokens.Remove(remembered);
            token = await SignInAsync(address, policy, user, cancel);
            _gateway = await ViewerLink.ConnectAsync(address, policy, token, Services.LinkIdentity, cancel);
        }
        // Stored only after the link opened, so the cache holds tokens the gateway accepted.
        Services.LinkTokens[remembered] = token;

        SetDetail(_gateway.GatewayName);
        // A saved host id or code opens that session at once, with the id taking precedence.
        // Without either, the tab lists the computers instead.
        if (Profile.LinkHostId.Length > 0 || Profile.LinkCode.Length > 0)
        {
            await OpenAsync(Profile.LinkHostId.Length > 0 ? Profile.LinkHostId : null, Profile.LinkCode.Length > 0 ? Profile.LinkCode : null, cancel);
        }
        else
        {
            // The gateway says when a host comes or goes: ask again then.
            _gateway.Presence += (_, _) => Ui.Post(this, () => ListHostsAsync());
            // Connected here means signed in to the gateway, not yet in a session. The presence
            // handler keeps the list current until one opens.
            Set(SessionState.Connected, $"Signed in to {Gateway} as {_gateway.Account}");
            await ListHostsAsync();
        }
    }

    /// <summary>The Gateway this session is through, when it answered with one.</summary>
    private string Gateway => _gateway?.GatewayName is { Length: > 0 } name ? name : Profile.Host;

    /// <summary>
    /// Signs in with the saved password, or one asked for, and with the authenticator code when
    /// the Gateway wants one: the token.
    /// </summary>
    private async Task<string> SignInAsync(GatewayAddress address, CertificatePolicy policy, string user, CancellationToken cancel)
    {
        // The saved password is used when it can be unprotected. Otherwise the user is asked, and
        // an empty answer cancels the run.
        var password = SavedPassword() ?? await AskAsync(Profile.DisplayName, $"Password of {user} on {address}:", echo: false, cancel);
        try
        {
            return (await ViewerLink.SignInAsync(address, policy, user, password, otp: null,
                $"Remote {RemoteLicensing.Version}", cancel)).Token;
        }
        catch (LinkRemoteException e) when (e.Code == "totp_required")
        {
            // The same password is sent again, together with the code. Spaces are removed, so "123
            // 456" is sent as "123456".
            var otp = (await AskAsync(Profile.DisplayName, "The code from your authenticator app:", echo: true, cancel)).Replace(" ", "");
            return (await ViewerLink.SignInAsync(address, policy, user, password, otp,
                $"Remote {RemoteLicensing.Version}", cancel)).Token;
        }
    }

    /// <summary>
    /// The pinned fingerprint of a pinned session. Without one, the default checks apply unless
    /// the Gateway is on https with a certificate Windows does not trust. That certificate is
    /// pinned once the user has agreed to it.
    /// </summary>
    private async Task<CertificatePolicy> PolicyAsync(GatewayAddress address, CancellationToken cancel)
    {
        // A stored fingerprint of 64 characters is pinned as it is, with no probe or prompt. This
        // is how a certificate trusted on an earlier connect is reused.
        if (Profile.LinkCertificate.Length == 64)
        {
            return CertificatePolicy.Pinned(Profile.LinkCertificate);
        }
        // Plain http has no certificate to check, so the default policy is used.
        if (address.Base.Scheme != Uri.UriSchemeHttps)
        {
            return CertificatePolicy.Default;
        }
        // A TLS handshake that only looks at the certificate, done before signing in, to decide
        // whether the system trusts it.
        var (trusted, fingerprint, subject) = await ProbeAsync(address.Base, cancel);
        if (trusted)
        {
            return CertificatePolicy.Default;
        }
        // Not one Windows trusts: ask, showing the fingerprint to compare with the Gateway's own.
        var allowed = await Ui.Ask(this, () => Dialogs.Headless || MessageBox.Show(FindForm(),
            $"The Gateway at {address} has a certificate Windows does not vouch for " +
            $"({subject}): one it made for itself, or one someone put between.\r\n\r\n" +
            $"Its SHA-256 is\r\n{Spaced(fingerprint)}\r\n\r\n" +
            "Compare it with the one the Gateway shows (remote-gateway --server-status, or its Settings page). Trust this certificate for this session?",
            "Welradex Remote", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes);
        // Declining ends the run as canceled. Headless dialogs count as agreement.
        if (!allowed)
        {
            throw new OperationCanceledException();
        }
        // Saved to the session so that the next connect takes the pinned branch above.
        Remember(p => p with { LinkCertificate = fingerprint });
        return CertificatePolicy.Pinned(fingerprint);
    }

    private static async Task<(bool Trusted, string Fingerprint, string Subject)> ProbeAsync(Uri address, CancellationToken cancel)
    {
        // The probe gets 15 seconds, linked to the run's token, for both the TCP connect and the
        // handshake.
        using var tcp = new System.Net.Sockets.TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        await tcp.ConnectAsync(address.Host, address.Port, timeout.Token);
        System.Security.Cryptography.X509Certificates.X509Certificate? seen = null;
        var errors = System.Net.Security.SslPolicyErrors.None;
        // The callback accepts every certificate so the handshake completes. It records the
        // certificate and the policy errors, and trust is judged afterwards from those errors.
        using var tls = new System.Net.Security.SslStream(tcp.GetStream(), false,
            (_, certificate, _, policyErrors) => { seen = certificate is null ? null : new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate); errors = policyErrors; return true; });
        await tls.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions { TargetHost = address.Host }, timeout.Token);
        // Trusted means no policy errors at all. A missing certificate throws
        // AuthenticationException, which Explain reports as a certificate problem.
        return seen is null
            ? throw new System.Security.Authentication.AuthenticationException("The Gateway sent no certificate.")
            : (errors == System.Net.Security.SslPolicyErrors.None, CertificatePolicy.Fingerprint(seen), seen.Subject);
    }

    /// <summary>Asks the Gateway for the computers this account may reach, and shows them.</summary>
    private async Task ListHostsAsync()
    {
        var gateway = _gateway;
        // Listing stops once a session runs, so presence events during a session do not bring the
        // chooser back.
        if (gateway is null || !gateway.IsOpen || _session is not null)
        {
            return;
        }
        IReadOnlyList<GatewayHost> hosts;
        // Failures of a refresh are ignored and the list already shown stays as it is.
        try { hosts = await gateway.HostsAsync(_run?.Token ?? CancellationToken.None); }
        catch (Exception e) when (e is LinkRemoteException or IOException or System.Net.WebSockets.WebSocketException
            or TimeoutException or OperationCanceledException)
        {
            return;
        }
        // Kept so that Rename can refill the list and gather group names without asking the
        // gateway again.
        _listed = hosts;
        Fill();
        _chooser.Visible = true;
        Show(Gateway, hosts.Count == 0
            ? $"Signed in as {gateway.Account}. This account may reach no computers on this Gateway yet: an administrator gives access on its Groups page. A session code works without it."
            : $"Signed in as {gateway.Account}. Open a computer - in a tab of its own - or type the code someone read out to you. Right-click a computer to name it or put it in a group of your own.");
    }

    /// <summary>This session as saved, or as opened when it is not saved.</summary>
    private SessionProfile Saved() => Services.Sessions.Find(Profile.Id) ?? Profile;

    /// <summary>The name this session gave a computer, else the Gateway's, else its id.</summary>
    private string NameOf(GatewayHost host) => Named(host)?.Name is { Length: > 0 } name ? name : host.Name.Length > 0 ? host.Name : Spaced(host.Id);

    /// <summary>
    /// The group falls back from this session's own group to the gateway's group, and then to
    /// "Computers".
    /// </summary>
    private string GroupOf(GatewayHost host) => Named(host)?.Group is { Length: > 0 } group ? group : host.Group is { Length: > 0 } own ? own : "Computers";

    /// <summary>This session's own name and group for a computer, if it gave it any.</summary>
    private LinkHostName? Named(GatewayHost host) => Saved().LinkHosts.FirstOrDefault(h => h.Id == host.Id);

    private void Fill()
    {
        // The selected host's id is kept, so the same computer stays selected after the list is
        // rebuilt.
        var selected = _hosts.SelectedItems.Count > 0 ? ((GatewayHost)_hosts.SelectedItems[0].Tag!).Id : null;
        _hosts.BeginUpdate();
        _hosts.Items.Clear();
        _hosts.Groups.Clear();
        // Groups are ordered by name, ignoring case, so "lab" and "Office" come out in that order.
        foreach (var grouped in _listed.GroupBy(GroupOf).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var group = _hosts.Groups.Add(grouped.Key, grouped.Key);
            // Online computers first, then by name.
            foreach (var host in grouped.OrderByDescending(h => h.Online).ThenBy(NameOf, StringComparer.OrdinalIgnoreCase))
            {
                var name = NameOf(host);
                // The last column shows the gateway's name only when this session renamed the
                // computer. Otherwise it is blank.
                _hosts.Items.Add(new ListViewItem([
                    name, Spaced(host.Id), host.Online ? "online" : "offline",
                    host.User ?? "", host.Os ?? "", name == host.Name ? "" : host.Name,
                ], group)
                {
                    Tag = host,
                    ForeColor = host.Online ? ForeColor : Ui.Muted,
                    Selected = host.Id == selected,
                });
            }
        }
        _hosts.EndUpdate();
    }

    /// <summary>
    /// Each item's Tag holds its GatewayHost, and Fill sets it on every item it adds.
    /// </summary>
    private GatewayHost? Chosen => _hosts.SelectedItems.Count > 0 ? (GatewayHost)_hosts.SelectedItems[0].Tag! : null;

    /// <summary>Opens the chosen computer in a tab of its own if it is online, watch-only when asked.</summary>
    private void ConnectChosen(bool watch = false)
    {
        if (Chosen is { Online: true } host)
        {
            // The new tab gets a profile derived from the saved session for this host, named as
            // listed. Watch-only adds ViewOnly on top.
            var open = Saved().ForGatewayHost(host.Id, NameOf(host));
            Services.OpenTab?.Invoke(watch ? open with { ViewOnly = true } : open);
        }
    }

    /// <summary>Opens a session by the nine-digit code the computer shows.</summary>
    private void ConnectCode()
    {
        // "123-456 789" becomes "123456789" and is accepted. "12345" has five digits and gets the
        // warning.
        var code = new string(_code.Text.Where(char.IsDigit).ToArray());
        if (code.Length != 9)
        {
            Dialogs.Warn(FindForm(), "A session code is nine digits.");
            return;
        }
        _code.Text = "";
        // The box is cleared and the code opens in a new tab, keeping this tab's view-only
        // setting. Nothing opens when no OpenTab handler is set.
        Services.OpenTab?.Invoke(Saved().ForCode(code, Profile.ViewOnly));
    }

    /// <summary>
    /// Gives the chosen computer a name, or a group, in this session only. The Gateway's own name
    /// and group stay. A name or group equal to the Gateway's is stored as empty, and an entry with
    /// neither a name nor a group is dropped.
    /// </summary>
    private void Rename(bool group)
    {
        if (Chosen is not { } host)
        {
            return;
        }
        // The dialog starts with the name or group currently shown. The group prompt also lists
        // every group in the current list, without duplicates that differ only in case.
        var current = group ? GroupOf(host) : NameOf(host);
        var groups = _listed.Select(GroupOf).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
        using var ask = new AnswersDialog(group ? "Move to group" : "Rename",
            group
                ? $"The group {NameOf(host)} is listed under, in this program. Groups now: {string.Join(", ", groups)}."
                : $"The name {Spaced(host.Id)} goes by in this program (the Gateway calls it {host.Name}).",
            [new SshPrompt(group ? "Group:" : "Name:", true)]);
        // The dialog's first text box is pre-filled with the current value.
        ask.Controls.OfType<TextBox>().First().Text = current;
        if (ask.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }
        var text = ask.Answers[0].Trim();
        Remember(p =>
        {
            // A rename to "PC" for a host the gateway calls "PC" stores an empty name. If the
            // group is empty as well, the entry is removed, and the list falls back to the
            // gateway's values.
            var entry = p.LinkHosts.FirstOrDefault(h => h.Id == host.Id) ?? new LinkHostName(host.Id, "", "");
            entry = group
                ? entry with { Group = text == host.Group ? "" : text }
                : entry with { Name = text == host.Name ? "" : text };
            var others = p.LinkHosts.Where(h => h.Id != host.Id);
            return p with { LinkHosts = entry is { Name.Length: 0, Group.Length: 0 } ? others.ToList() : [.. others, entry] };
        });
        // Refills at once from _listed, so the new name or group shows without a gateway round
        // trip.
        Fill();
    }

    /// <summary>Asks for the computer, gets control of it, and shows the session.</summary>
    private async Task OpenAsync(string? hostId, string? code, CancellationToken cancel)
    {
        // The chooser is disabled while a session is being asked for. Ended enables it again.
        _chooser.Enabled = false;
        var what = hostId is null ? "the computer with that code" : Profile.DisplayName;
        Set(SessionState.Connecting, $"Asking {what}");
        Show(what, $"Asking {what} for a session. Unless it is set up for unattended access, the person there is asked to allow it.");
        // The host side may wait for someone to allow the session, so this await can last until
        // they answer or the run is canceled.
        var opened = await _gateway!.OpenAsync(hostId, code, Mode, cancel);
        var session = await _gateway.ConnectAsync(opened, null, cancel);
        Started(session, opened.HostName, $"through {Gateway}");
    }

    /// <summary>
    /// Straight to the host, without a Gateway. A Windows account of that computer signs in. The
    /// host's key must be the trusted one, and the user is asked about a key that is new or has
    /// changed.
    /// </summary>
    private async Task DirectAsync(CancellationToken cancel)
    {
        // The host and port are shown and logged as host:port.
        var @where = $"{Profile.Host}:{Profile.EffectivePort}";
        Set(SessionState.Connecting, $"Connecting to {@where}");
        Show(Profile.DisplayName, $"Connecting to {@where} ...");
        var user = Profile.Username.Length > 0 ? Profile.Username
            : await AskAsync("Windows account", $"An account of {Profile.Host} (COMPUTER\\name):", echo: true, cancel);

        ViewerSession? session = null;
        string? password = null;
        // At most two passes: the first may stop on an unknown key, and after it is trusted the
        // second runs with that key.
        for (var attempt = 0; ; attempt++)
        {
            // The password is fetched only once a key is pinned. With none pinned, the first pass
            // sends an empty password, and after the key is trusted the next pass asks for it.
            // Once known, it is kept across passes.
            password ??= _pinnedKey.Length > 0 ? SavedPassword() ?? await AskAsync(Profile.DisplayName, $"Password of {user} on {Profile.Host}:", echo: false, cancel) : null;

            // The TLS certificate is not checked on this path. The host key check passed to
            // StartAsync is what decides.
            var socket = await LinkConnector.OpenAsync(LinkConnector.DirectAddress(Profile.Host, Profile.EffectivePort), CertificatePolicy.AnyCertificate, cancel);
            // The key that turned out not to be the one this session has pinned: asked about, once.
            string? unknown = null;
            try
            {
                Set(SessionState.Authenticating, $"Signing in to {@where} as {user}");
                // The key callback records any fingerprint other than the pinned one and throws.
                // That lets the catch below tell a key mismatch from other protocol errors.
                session = await ViewerSession.StartAsync(new WebSocketRecordTransport(socket, socket), Services.LinkIdentity, key =>
                {
                    if (!string.Equals(key.Fingerprint, _pinnedKey, StringComparison.Ordinal))
                    {
                        unknown = key.Fingerprint;
                        throw new LinkProtocolException("host_key", "The host's key is not the trusted one.");
                    }
                }, new JsonObject { ["method"] = "password", ["user"] = user, ["password"] = password ?? "", ["mode"] = Mode }, cancel);
            }
            catch (LinkProtocolException) when (unknown is not null)
            {
                // Each pass opens its own socket, so the refused one is disposed first. A second
                // mismatch, or a declined key, ends the run as canceled.
                socket.Dispose();
                if (attempt > 0 || !await TrustKeyAsync(unknown))
                {
                    throw new OperationCanceledException();
                }
                continue;
            }
            catch
            {
                // Any other failure disposes the socket before ConnectAsync reports it.
                socket.Dispose();
                throw;
            }
            // The host's own name is taken from the welcome message when present, else the
            // configured host name.
            Started(session, session.Welcome.TryGetProperty("host", out var h) && h.TryGetProperty("name", out var n) ? n.GetString() ?? Profile.Host : Profile.Host, "directly");
            return;
        }
    }

    /// <summary>Asks whether to connect to a host with another key than the one pinned, or with none pinned yet.</summary>
    private Task<bool> TrustKeyAsync(string fingerprint) => Ui.Ask(this, () =>
    {
        // A pinned key that differs gets a warning with No as the default button. A first-time key
        // gets a question with Yes as the default.
        var changed = _pinnedKey.Length > 0;
        var trust = Dialogs.Headless || MessageBox.Show(FindForm(), changed
                ? $"{Profile.Host} came with another key than the one it had:\r\n\r\nbefore:  {_pinnedKey}\r\nnow:     {fingerprint}\r\n\r\nRemote Host was installed again there - or this is another computer posing as it. Trust the new key?"
                : $"{Profile.Host} is connected to for the first time. Its key is\r\n\r\n{fingerprint}\r\n\r\n\"remote-host --server-status\" at that computer shows the same. Trust it, and connect?",
            "Welradex Remote", MessageBoxButtons.YesNo, changed ? MessageBoxIcon.Warning : MessageBoxIcon.Question, changed ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1) == DialogResult.Yes;
        if (trust)
        {
            // Updated in memory as well as saved, so the retry in DirectAsync compares against the
            // new key.
            _pinnedKey = fingerprint;
            Remember(p => p with { LinkHostKey = fingerprint });
        }
        return trust;
    });

    /// <summary>
    /// The shared end of both paths: it makes the session current, starts receiving, and starts
    /// Watch on its loop. Then it describes what the session may do.
    /// </summary>
    private void Started(ViewerSession session, string hostName, string via)
    {
        _session = session;
        _chooser.Visible = false;
        _end.Visible = true;
        session.Start(ReceiveAsync);
        Watch(session);
        var standing = session.Mode == "view" ? "watching" : "in control";
        // "view" and "unattended" are left out of the rights shown. If nothing is left, the text
        // says the session may "watch".
        var rights = string.Join(", ", session.Rights.Where(r => r is not ("view" or "unattended")).Select(Rights.Describe));
        // A conference role of "viewer" in the welcome adds a note that someone else has control.
        var role = session.Welcome.TryGetProperty("conference", out var c) && c.TryGetProperty("role", out var r) ? r.GetString() : null;
        SetDetail(hostName);
        Set(SessionState.Connected, $"Connected to {hostName} {via} - end-to-end encrypted, {standing}");
        Show(hostName, $"Connected {via}, {standing}{(role == "viewer" ? " (someone else has control: this session watches)" : "")}. " +
            $"The session may: {(rights.Length > 0 ? rights : "watch")}.\r\nEncrypted from here to the host (AES-256-GCM); {(via == "directly" ? "nothing" : "the Gateway")} in between can read it.");
        // The saved sessions are told this profile connected.
        Services.Sessions.Connected(Profile.Id);
    }

    /// <summary>A session message: "bye" ends the tab, an error is logged.</summary>
    private ValueTask ReceiveAsync(LinkMessage message)
    {
        // Only channel 0 carries session messages. Anything else, and any message without a type,
        // is ignored here.
        if (message.Channel != 0)
        {
            return ValueTask.CompletedTask;
        }
        var text = message.Json();
        if (text.ValueKind != JsonValueKind.Object || !text.TryGetProperty("type", out var type))
        {
            return ValueTask.CompletedTask;
        }
        switch (type.GetString())
        {
            case "bye":
                var reason = text.TryGetProperty("reason", out var r) ? r.GetString() : null;
                // Posted to the UI thread, since messages arrive off it. Only Ended runs, so
                // DropAsync is not called from this handler.
                Ui.Post(this, () => Ended(reason is { Length: > 0 } ? $"The host ended the session: {reason}" : "The host ended the session"));
                break;
            // Errors are logged only. The session goes on.
            case "error":
                var problem = text.TryGetProperty("message", out var m) ? m.GetString() : null;
                Services.Log($"{Profile.Target} (Remote Host): {problem}");
                break;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>Watches the session's loop: ending on the other side ends the tab.</summary>
    private async Task Watch(ViewerSession session)
    {
        // A loop that ends normally reports "The session ended". The caught exceptions are turned
        // into a reason by Explain.
        var why = "The session ended";
        try { await session.Loop; }
        catch (Exception e) when (e is LinkProtocolException or IOException or System.Net.WebSockets.WebSocketException or OperationCanceledException)
        {
            why = Explain(e);
        }
        // After DropAsync, or if another session has replaced this one, _session no longer
        // matches, so a loop that finishes late does nothing.
        if (ReferenceEquals(session, _session))
        {
            Ui.Post(this, async () =>
            {
                // If the state is no longer Connected, the status already shown is kept instead of
                // the loop's reason.
                var ended = State == SessionState.Connected ? why : Status;
                await DropAsync();
                Ended(ended);
            });
        }
    }

    public override async Task DisconnectAsync()
    {
        if (_session is { } session)
        {
            try
            {
                // A best-effort goodbye over the session channel. If the channel is already
                // closed, the tab still ends.
                session.Channel.SendSession(new JsonObject { ["type"] = "bye", ["reason"] = "the viewer ended it" });
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                // The socket is already gone: nothing left to say goodbye over.
            }
        }
        // The tab ends as "Disconnected" even when no session was open.
        await DropAsync();
        Ended("Disconnected");
    }

    private async Task DropAsync()
    {
        // The run is canceled first, so prompts and requests of a connect still in progress stop.
        _run?.Cancel();
        // Interlocked.Exchange hands each object to only one caller. Calls from Watch, Disconnect
        // and Dispose can overlap, and each object is still disposed once.
        if (Interlocked.Exchange(ref _session, null) is { } session)
        {
            await session.DisposeAsync();
        }
        if (Interlocked.Exchange(ref _gateway, null) is { } gateway)
        {
            await gateway.DisposeAsync();
        }
    }

    /// <summary>The tab with the reason said, and the Connect button to try again.</summary>
    private void Ended(string why)
    {
        // Enabled is reset here because OpenAsync disabled the chooser.
        _chooser.Visible = false;
        _chooser.Enabled = true;
        _end.Visible = false;
        _again.Visible = true;
        Set(SessionState.Disconnected, why);
        Show(Profile.DisplayName, why);
    }

    private void Show(string heading, string text)
    {
        _heading.Text = heading;
        _text.Text = text;
    }

    // A 9-digit code reads in threes, a 64-character id in groups of eight.
    private static string Spaced(string id) => id is { Length: 9 } && id.All(char.IsDigit)
        ? $"{id.Substring(0, 3)} {id.Substring(3, 3)} {id.Substring(6)}"
        : id is { Length: 64 }
            ? string.Join(" ", Enumerable.Range(0, 8).Select(i => id.Substring(i * 8, 8)))
            : id;

    /// <summary>The reason in a word, not the bare exception class.</summary>
    private static string Explain(Exception ex) => ex switch
    {
        HttpRequestException { InnerException: System.Security.Authentication.AuthenticationException }
            => "The Gateway's certificate is not the one trusted for this session. Edit the session to clear the certificate, and connect to be asked about the new one.",
        HttpRequestException
            => $"The computer could not be reached: {ex.Message}",
        System.Security.Authentication.AuthenticationException
            => "The Gateway's certificate is not the one trusted for this session. Edit the session to clear the certificate, and connect to be asked about the new one.",
        System.Net.WebSockets.WebSocketException { InnerException: HttpRequestException { InnerException: System.Security.Authentication.AuthenticationException } }
            => "The Gateway's certificate is not the one trusted for this session. Edit the session to clear the certificate, and connect to be asked about the new one.",
        System.Net.WebSockets.WebSocketException
            => $"The computer could not be reached: {ex.Message}",
        LinkRemoteException { Code: "bad_credentials" }
            => "The account or the password is not right.",
        LinkRemoteException { Code: "locked" } locked
            => locked.Message,
        System.Net.Sockets.SocketException
            => $"The computer could not be reached: {ex.Message}",
        _ => ex.Message,
    };

    /// <summary>
    /// Returns null when there is no saved password, or when unprotecting fails, so callers fall
    /// back to asking.
    /// </summary>
    private string? SavedPassword()
    {
        try
        {
            return Profile.PasswordToUse is { Length: > 0 } p ? Services.Secrets.Unprotect(p) : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Asks for one line; no answer cancels the connection.</summary>
    private async Task<string> AskAsync(string title, string prompt, bool echo, CancellationToken cancel)
    {
        // The echo case uses a one-prompt answers dialog so the answer is visible. Otherwise the
        // secret prompt hides the typing.
        var prompts = new UiPrompts(this, _ => { });
        var answer = echo
            ? (await prompts.AnswersAsync(title, new SshPromptRequest("", "",
                [new SshPrompt(prompt, true)]), cancel))?.FirstOrDefault()
            : await prompts.SecretAsync(title, prompt, retry: false, cancel);
        // An empty or missing answer cancels the connect. The answer is trimmed, so "  user " is
        // returned as "user".
        return answer is { Length: > 0 } typed ? typed.Trim() : throw new OperationCanceledException();
    }

    /// <summary>Saves one change to the saved session behind this tab, if it is still there.</summary>
    private void Remember(Func<SessionProfile, SessionProfile> change)
    {
        // Looks up LinkGateway when it is set, else the tab's own Id. If no saved session is
        // found, the change is dropped.
        if (Services.Sessions.Find(Profile.LinkGateway ?? Profile.Id) is { } saved)
        {
            Services.Sessions.Save(change(saved));
        }
    }

    /// <summary>
    /// Disposal starts DropAsync without waiting for it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _ = DropAsync();
        }
        base.Dispose(disposing);
    }
}
