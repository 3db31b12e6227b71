using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Remote.Files;
using Remote.Licensing;
using Remote.Ssh;
using Remote.Sessions;
using Remote.Terminal;

namespace Remote.App;

/// <summary>
/// Makes one session: its name, where it goes, how; for SSH, the rest of the terminal (signing in, the terminal, the connection,
/// the proxy, the files). For RDP and VNC, the display and what carries over to it.
/// The vocabulary (names, algorithm names, the host key's words) is SSH's, as everywhere else here.
/// </summary>
internal sealed class SessionDialog : Form
{
    // A password or a passphrase never leaves the Secrets box: the page shows this when one is there,
    // and only what is typed over it is read back, protected.
    private const string Kept = "••••••••";

    // A session's method is a choice of its own; the page changes with it.
    private readonly List<RadioButton> _kinds = [];
    private readonly System.Windows.Forms.TabControl _tabs = new() { Location = new Point(10, 10), Size = new Size(500, 424) };
    private readonly List<TabPage> _pages = [];

    private readonly AppServices _services;
    private readonly SessionProfile _original;
    private readonly bool _quick;
    private readonly SessionProtocol _kind;

    private readonly Grid _main;            // what is common: name, folder, where; and a desktop's sign-in
    private readonly Grid? _signIn;         // SSH's sign-in
    private readonly Grid? _display;        // what a desktop session is shown in
    private readonly Grid? _codeGrid;       // a Remote Host session: the code, and the Gateway it passes through
    private readonly TextBox? _code;
    private readonly ComboBox? _gatewayChoice;
    private readonly CheckBox? _codeWatch;
    private SessionProtocol? _shown;
    private bool _scaled;

    private readonly TextBox _name;
    private readonly TextBox _host;
    private readonly TextBox _port;
    private readonly TextBox _user;
    private readonly TextBox _domain;
    private readonly TextBox _password;
    private readonly TextBox _passphrase;
    private readonly TextBox? _desktopPassword;
    private readonly TextBox _sudoUser;
    private readonly TextBox _startDirectory;
    private readonly TextBox? _startup;
    private readonly TextBox? _remoteDirectory;
    private readonly TextBox? _localDirectory;
    private readonly TextBox? _filesUser;
    private readonly TextBox? _keepAlive;
    private readonly TextBox? _exchange;
    private readonly TextBox? _hostKeys;
    private readonly TextBox? _ciphers;
    private readonly TextBox? _macs;
    private readonly TextBox? _proxyHost;
    private readonly TextBox? _proxyPort;
    private readonly TextBox? _proxyUser;
    private readonly TextBox? _proxyPassword;
    private readonly ListView _keys = new() { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, ShowItemToolTips = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    private readonly Button _removeKey = Ui.NewButton("Remove from the list", 0, 0, 140);
    private readonly ComboBox _folder;
    private readonly ComboBox _auth;
    private readonly ComboBox? _terminalType;
    private readonly ComboBox? _scheme;
    private readonly ComboBox? _proxyKind;
    private readonly ComboBox _tunnel;
    private readonly CheckBox _sudo;
    private readonly CheckBox _savePassword;
    private readonly CheckBox? _desktopSave;
    private readonly CheckBox? _startupConnect;
    private readonly CheckBox? _compression;
    private readonly CheckBox? _reconnect;
    private readonly CheckBox? _legacy;
    private readonly CheckBox? _backspace;
    private readonly CheckBox? _echo;
    private readonly CheckBox? _log;
    private readonly CheckBox? _fullScreen;
    private readonly CheckBox? _clipboard;
    private readonly CheckBox? _windowsKeys;
    private readonly CheckBox? _viewOnly;
    private readonly System.Windows.Forms.Label _keyNote;
    private readonly System.Windows.Forms.Label _agentNote;
    private readonly System.Windows.Forms.Label _tunnelNote;
    private readonly System.Windows.Forms.Label? _signNote;
    private readonly System.Windows.Forms.Label _license = new() { AutoSize = false, ForeColor = Ui.Bad, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
    private readonly Control _keyButtons;
    private List<SessionProfile> _gateways = [];
    private List<KeyEntry> _keyEntries = [];
    private string? _chosenKey;
    private bool _listing;

    public SessionDialog(AppServices services, SessionProfile profile, bool quick = false, bool isNew = false)
    {
        _services = services;
        _original = profile;
        _quick = quick;
        // Any method but RDP or VNC opens as SSH. RemoteHost is reached only through the method
        // buttons.
        _kind = profile.Protocol is SessionProtocol.Rdp or SessionProtocol.Vnc ? profile.Protocol : SessionProtocol.Ssh;
        var protocol = SessionProfile.ProtocolName(_kind);

        // A computer waiting to be asked for is reachable only through the Gateway it sits behind, and only with its code:
        // so the box that takes a hostname takes a code instead, and the Gateway is chosen.
        var viaGateway = quick && services.RemoteHostShown;

        Ui.BeginInit(this, quick ? "Quick Connect" : isNew ? $"New {protocol} session" : $"{protocol} session: {profile.DisplayName}", viaGateway ? 668 : 520,
            quick ? 420 : 532, true);

        // The table above them (AnyDesk's flat switch boxes): the method of the connection, picked with the mouse; the rest of
        // the dialog makes what that connection has to be given. Only for Quick Connect: a session edited keeps what it is.
        List<(string Name, SessionProtocol Protocol)> methods =
        [
            ("SSH", SessionProtocol.Ssh),
            ("Remote Desktop (RDP)", SessionProtocol.Rdp),
            ("VNC", SessionProtocol.Vnc),
        ];
        if (viaGateway)
            methods.Add(("Remote Host", SessionProtocol.Link));
        var methodsShown = methods.ToArray();
        // The method buttons are made only for Quick Connect; in the editor _kinds stays empty and
        // Protocol falls back to _kind.
        for (int m = 0; quick && m < methodsShown.Length; m++)
        {
            var (label, method) = methodsShown[m];
            var kind = new RadioButton
            {
                Text = "  " + label,
                Appearance = Appearance.Button,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(10 + m * (viaGateway ? 163 : 168), 10), Size = new Size(viaGateway ? 159 : 164, 42),
                AutoEllipsis = true,
                Image = Glyphs.Of(method, Ui.Px(22)),
                TextImageRelation = TextImageRelation.ImageBeforeText, TextAlign = ContentAlignment.MiddleCenter,
                Checked = _kind == method, Tag = method,
            };
            kind.FlatAppearance.BorderColor = Ui.Border;
            kind.FlatAppearance.CheckedBackColor = Ui.Dark ? Color.FromArgb(43, 71, 110) : Color.FromArgb(211, 228, 250);
            kind.CheckedChanged += (_, _) => { if (kind.Checked) Adjust(); };
            _kinds.Add(kind);
            Controls.Add(kind);
        }

        _main = new Grid(140, 468);
        if (quick)
        {
            _main.Location = new Point(0, 56);
            _main.Width = 520;
            _main.AutoSize = true;
            _main.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Controls.Add(_main);
        }
        else
        {
            Page("General").Controls.Add(_main);
        }

        if (viaGateway)
        {
            _codeGrid = new Grid(140, 468) { Location = new Point(0, 56), Width = 520, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Visible = false };
            _code = _codeGrid.Add<TextBox>("Session code:", Ui.NewText(0, 0, 140, "", false), 140);
            _code.PlaceholderText = "123 456 789";
            var addGateway = Ui.NewButton("Add...", 0, 0, 80);
            _gatewayChoice = _codeGrid.Add<ComboBox>("Through the Gateway:", Ui.NewCombo(0, 0, 250, [], "", false), 250, addGateway);
            _codeGrid.Note("The code is the one the person at that computer reads out from Remote Host's window. They are asked to allow the session.");
            _codeWatch = _codeGrid.Check("Only watch: send no keys or clicks", false);
            addGateway.Click += (_, _) => AddGateway();
            FillGateways(null);
            Controls.Add(_codeGrid);
        }
        _name = _main.Add<TextBox>("Name:", Ui.NewText(0, 0, 250, profile.Name, false), 250);
        _folder = _main.Add<ComboBox>("Folder:", Ui.NewCombo(0, 0, 250, services.Sessions.Folders.Prepend(""), profile.Folder, true), 250);
        _main.Show(_name, !quick);
        _main.Show(_folder, !quick);
        _host = _main.Add<TextBox>("Host name or address:", Ui.NewText(0, 0, 250, profile.Host, false), 250);
        _port = _main.Add<TextBox>("Port:", Ui.NewText(0, 0, 70, profile.Port > 0 ? $"{profile.Port}" : "", false), 70);
        _user = _main.Add<TextBox>("User name:", Ui.NewText(0, 0, 250, profile.Username, false), 250);
        _domain = _main.Add<TextBox>("Domain:", Ui.NewText(0, 0, 200, profile.Domain, false), 200);
        if (!quick)
        {
            _desktopPassword = _main.Add<TextBox>("Password:", Ui.NewSecret(250, profile.PasswordToUse, Kept, _services.Secrets), 250);
            _desktopSave = _main.Check("Save the password (encrypted for this Windows user)", profile.Password != null);
            _startupConnect = _main.Check("Connect when the program starts", profile.ConnectOnStartup);
        }

        // SSH's sign-in: a method, and what the method asks for. A password's box stays empty when there is none stored,
        // with what will be offered when connecting behind it; a key is found in .ssh without one being named. In the session
        // dialog a password is kept by the session on the spot; the box and the key below it are what that of Connect takes.
        // Quick Connect is the box and its method alone: no page of its own, and a key not its picking - what is in .ssh is
        // offered anyway, behind whatever the server asks.
        var signInParent = quick ? _main : (_signIn = new Grid(140, 468));
        if (!quick)
        {
            Page("Sign-in").Controls.Add(signInParent);
        }
        _auth = signInParent.Add<ComboBox>("Sign in with:", Ui.NewCombo(0, 0, 220,
            new[] { "Password", "Key file", "Questions from the server", "SSH agent" },
            profile.AuthType switch { AuthenticationType.PublicKey => "Key file", AuthenticationType.KeyboardInteractive => "Questions from the server", AuthenticationType.Agent => "SSH agent", _ => "Password" }, false), 220);

        _password = signInParent.Add<TextBox>("Password:", Ui.NewSecret(250, profile.PasswordToUse, Kept, _services.Secrets), 250);
        _savePassword = signInParent.Check(quick ? "Save this session, with its password" : "Save the password (encrypted for this Windows user)", profile.Password != null || quick);

        _keys.Columns.Add("Key", 126);
        _keys.Columns.Add("Type", 78);
        _keys.Columns.Add("Fingerprint", 240);
        signInParent.Wide(_keys, quick ? 84 : 92);
        var browse = Ui.NewButton("Browse...", 0, 0, 90);
        browse.Click += (_, _) => BrowseKey();
        // Only keys added with Browse can be removed. Keys found in .ssh stay in the list.
        _removeKey.Click += (_, _) => { if (SelectedKey is { Added: true } k) { _services.Keys.Remove(k.Path); _chosenKey = null; ShowKeys(null); } };
        // The page's width, at the page's column: the buttons group there the way the notes under the list do.
        var buttons = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
        browse.Margin = new Padding(0, 0, 6, 0);
        _removeKey.Margin = Padding.Empty;
        buttons.Controls.Add(browse);
        buttons.Controls.Add(_removeKey);
        _keyButtons = signInParent.Wide(buttons, 30);
        buttons.AutoSize = true;
        _passphrase = signInParent.Add<TextBox>("Key passphrase:", Ui.NewSecret(250, profile.PrivateKeyPassphrase, Kept, _services.Secrets), 250);
        _password.PlaceholderText = _passphrase.PlaceholderText =
            "asked for when connecting";
        _keyNote = signInParent.Note("The keys in your .ssh folder, and those added here with Browse, each with its fingerprint. The key files stay where they are. A passphrase left empty is asked for when connecting.");
        _agentNote = signInParent.Note("The keys an SSH agent holds are offered to the server: Pageant, or the OpenSSH agent of Windows.");
        if (!quick)
        {
            _signNote = signInParent.Note("A password left empty is asked for when connecting. Whatever else the server asks for after the first step (a code, a second factor) is asked as it comes.");
        }
        _keys.SelectedIndexChanged += (_, _) =>
        {
            if (!_listing)
            {
                // Only a single selected item counts as a choice. An empty selection clears the
                // choice.
                _chosenKey = (_keys.SelectedItems.Count == 1 ? _keys.SelectedItems[0].Tag as KeyEntry : null)?.Path;
                _removeKey.Enabled = SelectedKey is { Added: true };
            }
        };
        ShowKeys(profile.PrivateKeyPath);

        // The sign-in page's tail: a session carrying its password and one user's key signs in as root (the host's mode, per
        // session), or goes to a folder once brought there. At its request, it carries over to the file manager; the file
        // manager can change it - and its own choice is kept from then on, for SSH's own Browse files button.
        _sudo = signInParent.Check("Switch user after signing in (sudo -s; the files too)", profile.SudoOnConnect);
        // An empty stored user shows as root, and Result stores root back as empty.
        _sudoUser = signInParent.Add<TextBox>("Switch to user:", Ui.NewText(0, 0, 140, profile.SudoUser.Trim().Length > 0 ? profile.SudoUser.Trim() : "root", false), 140);
        _startDirectory = signInParent.Add<TextBox>("Then go to folder:", Ui.NewText(0, 0, 250, profile.StartDirectory, false), 250);

        // The editor's extra pages; the Quick Connect box has none (AnyDesk's, just as much).
        if (!quick)
        {
            signInParent.Note("The terminal becomes that user through sudo, then goes to the folder as that user. Either can be left out.");

        // The terminal's pages: how it looks and what you send it, and its connection and the proxy that reaches it.
        // Each page is its own Grid, so the columns of one page do not reach across to another's.
        var terminal = new Grid(140, 468);
        Page("Terminal").Controls.Add(terminal);
        _terminalType = terminal.Add<ComboBox>("Terminal type:", Ui.NewCombo(0, 0, 180, ["xterm-256color", "xterm", "vt220", "vt100", "linux"], profile.TerminalType, true), 180);
        _scheme = terminal.Add<ComboBox>("Colors:", Ui.NewCombo(0, 0, 180, TerminalPalette.BuiltIn.Select(p => p.Name).Prepend("(as in Preferences)"), profile.ColorScheme.Length > 0 ? profile.ColorScheme : "(as in Preferences)", false), 180);
        _backspace = terminal.Check("Backspace sends Delete (^?) - what Linux expects", profile.BackspaceSendsDelete);
        _echo = terminal.Check("Local echo", profile.LocalEcho);
        _log = terminal.Check("Log the session's output to a file in the log folder", profile.LogOutput);
        _startup = terminal.Add<TextBox>("Send after sign-in:", Ui.NewText(0, 0, 250, profile.StartupCommand, false), 250);

        var connection = new Grid(150, 468);
        Page("Connection").Controls.Add(connection);
        _keepAlive = connection.Add<TextBox>("Keep-alive every (s):", Ui.NewText(0, 0, 60, $"{profile.KeepAliveSeconds}", false), 60);
        _reconnect = connection.Check("Connect again when the connection is lost", profile.AutoReconnect);
        _compression = connection.Check("Compression", profile.Compression);
        _legacy = connection.Check("Allow older algorithms for an old server (SHA-1)", profile.AllowLegacyAlgorithms);
        _exchange = connection.Add<TextBox>("Key exchange:", Ui.NewText(0, 0, 300, Join(profile.KeyExchange), false), 300);
        _hostKeys = connection.Add<TextBox>("Host key:", Ui.NewText(0, 0, 300, Join(profile.HostKeyAlgorithms), false), 300);
        _ciphers = connection.Add<TextBox>("Ciphers:", Ui.NewText(0, 0, 300, Join(profile.Ciphers), false), 300);
        _macs = connection.Add<TextBox>("MACs:", Ui.NewText(0, 0, 300, Join(profile.Macs), false), 300);
        connection.Note("Algorithm lists are names separated by commas, in order of preference; empty uses the program's own.");

        // The Proxy page: what reaches the host before SSH does.
        var proxyPage = new Grid(140, 468);
        Page("Proxy").Controls.Add(proxyPage);
        _proxyKind = proxyPage.Add<ComboBox>("Connect through:", Ui.NewCombo(0, 0, 160, ["No proxy", "SOCKS5", "HTTP (CONNECT)"],
            profile.ProxyKind switch { ProxyKind.Socks5 => "SOCKS5", ProxyKind.Http => "HTTP (CONNECT)", _ => "No proxy" }, false), 160);
        _proxyHost = proxyPage.Add<TextBox>("Proxy host:", Ui.NewText(0, 0, 250, profile.ProxyHost, false), 250);
        _proxyPort = proxyPage.Add<TextBox>("Proxy port:", Ui.NewText(0, 0, 70, profile.ProxyPort > 0 ? $"{profile.ProxyPort}" : "", false), 70);
        _proxyUser = proxyPage.Add<TextBox>("User name:", Ui.NewText(0, 0, 250, profile.ProxyUser, false), 250);
        _proxyPassword = proxyPage.Add<TextBox>("Password:", Ui.NewSecret(250, profile.ProxyPassword, Kept, _services.Secrets), 250);

        // The Files page: where the file manager starts and on whose behalf it browses.
        var filesPage = new Grid(140, 468);
        Page("Files").Controls.Add(filesPage);
        _remoteDirectory = filesPage.Add<TextBox>("Remote folder:", Ui.NewText(0, 0, 300, profile.RemoteDirectory, false), 300);
        _localDirectory = filesPage.Add<TextBox>("Local folder:", Ui.NewText(0, 0, 300, profile.LocalDirectory, false), 300);
        filesPage.Note("Where the file manager starts the first time; after that it comes back where it was left. Empty: the home folder on the server, your profile folder here.");
        _filesUser = filesPage.Add<TextBox>("Browse files as:", Ui.NewText(0, 0, 140, profile.FilesUser, false), 140);
        filesPage.Note("Another user's name - root - has the file manager work on the server's files as that user, through sudo, on the same connection. Empty: the user who signs in. The file manager can change it at any time.");

        // The Display page: what a desktop session is shown in, and what is given to it.
        _display = new Grid(140, 468);
        Page("Display").Controls.Add(_display);
        _fullScreen = _display.Check("Full screen", profile.FullScreen);
        _clipboard = _display.Check("Share the clipboard", profile.Clipboard);
        _windowsKeys = _display.Check("Send Windows keys (the Windows key, Alt+Tab) to the remote computer", profile.WindowsKeys);
        _viewOnly = _display.Check("View only: look, do not touch", profile.ViewOnly);

        // The SSH terminal session a VNC session is carried through: every one in the list but this one and the temporary,
        // by name. Choosing one carries the VNC connection inside that server's connection, to its host:port.
        var throughCandidates = _services.Sessions.All
            .Where(s => s.Protocol == SessionProtocol.Ssh && !s.Temporary && s.Id != profile.Id)
            .ToList();
        _tunnel = _display.Add<ComboBox>("Through SSH:", Ui.NewCombo(0, 0, 250, throughCandidates.Select(s => s.DisplayName).Prepend("(directly)"),
            throughCandidates.FirstOrDefault(s => s.Id == profile.TunnelThrough)?.DisplayName ?? "(directly)", false), 250);
        // The list of candidates rides in Tag so Result can map the index back to a session Id,
        // since display names can repeat.
        _tunnel.Tag = throughCandidates;
        _tunnelNote = _display.Note("Through SSH, the VNC connection is made by that session's server and carried inside its connection: the host and port are then as that server sees them (often localhost).");

        // The Browse files as box follows the switched user while it still shows what the switch last gave it;
        // changed by hand, it is followed no longer.
        var followed = _sudo.Checked ? _sudoUser.Text.Trim() : "";
        // followed holds what the switch last wrote into Browse files as. The box is overwritten
        // only while it still shows that text, so a name typed in by hand stays. For example, with
        // sudo on as root the box follows to "admin" when the user is changed; once "www" is typed
        // into it, it no longer follows.
        void Follow()
        {
            var now = _sudo.Checked ? _sudoUser.Text.Trim() : "";
            // _filesUser is always set here, because this code only runs when the dialog is not
            // Quick Connect.
            if (_filesUser!.Text.Trim() == followed)
                _filesUser.Text = now;
            followed = now;
            Adjust();
        }
        // In Quick Connect there is no Files page to follow, and only Adjust is hooked up (see the
        // else branch).
        _sudo.CheckedChanged += (_, _) => Follow();
        _sudoUser.TextChanged += (_, _) => Follow();

        Controls.Add(_tabs);
        }
        else
        {
            _sudo.CheckedChanged += (_, _) => Adjust();
        }

        _license.Location = new Point(14, ClientSize.Height - 94);
        _license.Size = new Size(ClientSize.Width - 28, 50);
        Controls.Add(_license);
        var (ok, cancel) = Ui.OkCancel(this, quick ? "Connect" : "Save");
        (ok.Anchor, cancel.Anchor) = (AnchorStyles.Bottom | AnchorStyles.Right, AnchorStyles.Bottom | AnchorStyles.Right);
        ok.Click += (_, e) =>
        {
            // No gateway yet, over Remote Host: add one now - the same dialog, afterwards the list has one to choose.
            if (Protocol == SessionProtocol.Link && _gateways.Count == 0 && !AddGateway())
            {
                // DialogResult None keeps the form open even though OK was pressed.
                DialogResult = DialogResult.None;
                return;
            }
            if (!IsValid(out var reason))
            {
                Dialogs.Warn(this, reason);
                DialogResult = DialogResult.None;
            }
        };
        _auth.SelectedIndexChanged += (_, _) => Adjust();
        _host.TextChanged += (_, _) => Adjust();

        Ui.EndInit(this);
        _scaled = true;

        // By the dialog's own scale, once it has one.
        int listWidth = _keys.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
        // Column widths are set only after Ui.EndInit has scaled the dialog, from the list's
        // client width less a scroll bar. At 444 pixels: 119, 75, and the fingerprint gets the
        // other 250, so rounding never leaves a gap.
        _keys.Columns[0].Width = listWidth * 27 / 100;
        _keys.Columns[1].Width = listWidth * 17 / 100;
        _keys.Columns[2].Width = listWidth - _keys.Columns[0].Width - _keys.Columns[1].Width;

        Adjust();
        Shown += (_, _) => (quick || _name.Text.Length > 0 ? _host : _name).Focus();
    }

    /// <summary>Makes a page of the dialog with its title; which pages show depends on the method.</summary>
    private TabPage Page(string title)
    {
        var page = new TabPage(title) { BackColor = SystemColors.Control };
        _pages.Add(page);
        _tabs.TabPages.Add(page);
        return page;
    }

    private static string Join(List<string>? names) => names is null ? "" : string.Join(", ", names);

    private static List<string>? Split(string text)
    {
        var parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length > 0 ? [.. parts] : null;
    }

    /// <summary>
    /// With no method button checked, or none there at all, the method the dialog opened with is
    /// used.
    /// </summary>
    private SessionProtocol Protocol => _kinds.FirstOrDefault(k => k.Checked)?.Tag is SessionProtocol p ? p : _kind;

    /// <summary>Whether the table of methods is there: only Quick Connect has one.</summary>
    public bool AsksKind => _kinds.Count > 0;

    /// <summary>Shows a method's page, for the app's "New > ..." items. The sign-in method is SSH's, and goes with one.</summary>
    public void Choose(SessionProtocol protocol, AuthenticationType? auth = null, int page = 0)
    {
        if (_kinds.FirstOrDefault(k => k.Tag is SessionProtocol p && p == protocol) is { } chosen)
            chosen.Checked = true;
        if (auth is { } how)
            _auth.SelectedIndex = how switch { AuthenticationType.PublicKey => 1, AuthenticationType.KeyboardInteractive => 2, AuthenticationType.Agent => 3, _ => 0 };
        // Page indexes count only the pages showing now, so a desktop session has 0 and 1.
        if (!_quick && page < _tabs.TabPages.Count)
            _tabs.SelectedIndex = page;
    }

    /// <summary>The titles of the pages that show.</summary>
    public IReadOnlyList<string> PageTitles
    {
        get
        {
            List<string> titles = [];
            titles.AddRange(_tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
            return titles;
        }
    }

    /// <summary>Whether the table of methods offers the protocol.</summary>
    public bool Offers(SessionProtocol protocol) => _kinds.Any(kind => (SessionProtocol)kind.Tag! == protocol);

    private KeyEntry? SelectedKey => _keyEntries.FirstOrDefault(k => string.Equals(k.Path, _chosenKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>Fills the list with the keys in .ssh and those added to this Profile, the chosen one selected - the chosen path
    /// goes first when it is neither of those (a profile keeping a key the folder no longer has).</summary>
    private void ShowKeys(string? chosen)
    {
        // A null argument refills the list around the key already chosen, for example after one is
        // removed.
        chosen ??= _chosenKey;
        var keys = _services.Keys.All().ToList();
        if (chosen is { Length: > 0 } && !keys.Any(k => string.Equals(k.Path, chosen, StringComparison.OrdinalIgnoreCase)))
        {
            // A key picked before now (a profile): its fingerprint where it can be read, missing where it cannot.
            var path = Environment.ExpandEnvironmentVariables(chosen);
            // Where the key file can be read, its entry keeps the path as the profile stored it,
            // unexpanded, so it still matches _chosenKey. Otherwise it is listed as missing, and
            // IsValid refuses it.
            keys.Insert(0, KeyRing.Describe(path, false) is { } described ? described with { Path = chosen } : new KeyEntry(chosen, "", "", "", false, true, false));
        }

        _keyEntries = keys;
        // _chosenKey becomes null when the chosen path is empty, so an empty choice selects
        // nothing.
        _chosenKey = keys.FirstOrDefault(k => string.Equals(k.Path, chosen, StringComparison.OrdinalIgnoreCase))?.Path;

        // _listing holds off the selection handler while the list is refilled, so that clearing
        // and reselecting items cannot overwrite _chosenKey.
        _listing = true;
        _keys.BeginUpdate();
        _keys.Items.Clear();
        foreach (var key in keys)
        {
            var item = new ListViewItem([key.Name,
                key.Missing ? "" : key.Type is { Length: > 0 } ? key.Type : "protected",
                key.Missing ? "(the file is not there)" : key.Fingerprint is { Length: > 0 } fp ? fp : "(shown once its passphrase opens it)"])
            { Tag = key, ToolTipText = key.Path + (key.Comment is { Length: > 0 } c ? Environment.NewLine + c : "") + (key.Protected ? Environment.NewLine + "Protected by a passphrase" : "") };
            if (key.Missing)
                item.ForeColor = Ui.Muted;
            _keys.Items.Add(item);
            // This compares paths exactly, not ignoring case. _chosenKey was just taken from this
            // same list, so the strings match.
            if (key.Path == _chosenKey)
            {
                item.Selected = item.Focused = true;
                item.EnsureVisible();
            }
        }
        _keys.EndUpdate();
        _listing = false;
        _removeKey.Enabled = SelectedKey is { Added: true };
    }

    private void BrowseKey()
    {
        using var open = new OpenFileDialog
        {
            Title = "Private key",
            InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh"),
            Filter = "All files|*.*|PuTTY keys|*.ppk|PEM files|*.pem",
        };
        if (open.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            ShowKeys(_services.Keys.Add(open.FileName).Path);
        }
        catch (SshKeyException ex)
        {
            // A file that is no private key at all (a certificate, a public key), or one the copy could not be made of.
            Dialogs.Warn(this, ex.Message);
        }
    }

    /// <summary>Shows what applies to the method at hand: its own fields only. The sign-in fields, whose box a password
    /// lives in and whose list a key is picked from, belong to SSH alone - a desktop session signs itself in with
    /// the Password box and the Domain beside it. The dialog's width is kept; in Quick Connect its height follows the boxes shown.</summary>
    private void Adjust()
    {
        var protocol = Protocol;
        bool ssh = protocol == SessionProtocol.Ssh;
        bool rdp = protocol == SessionProtocol.Rdp, vnc = protocol == SessionProtocol.Vnc;
        int auth = _auth.SelectedIndex;
        var grid = _signIn ?? _main;

        SuspendLayout();
        // The page set is rebuilt only when the method changes, and only after scaling. _pages
        // keeps every page, including those taken off the tab control, so a page can be put back
        // later.
        if (!_quick && (_shown != protocol && _scaled))
        {
            // Only its own pages: a desktop session is two pages, not six.
            string[] titles = ssh ? ["General", "Sign-in", "Terminal", "Connection", "Proxy", "Files"] : ["General", "Display"];
            _tabs.TabPages.Clear();
            _tabs.TabPages.AddRange(_pages.Where(p => titles.Contains(p.Text)).ToArray());
            _shown = protocol;
        }
        _port.PlaceholderText = SessionProfile.DefaultPort(protocol).ToString();

        _main.Show(_user, !vnc);
        _main.Show(_domain, rdp);
        if (_desktopPassword != null)
        {
            _main.Show(_desktopPassword, !ssh);
            _main.Show(_desktopSave!, !ssh);
        }
        grid.Show(_auth, ssh);
        // In Quick Connect a desktop session signs in with this same box, whatever the SSH method
        // is.
        grid.Show(_password, _quick ? (!ssh || auth is 0 or 2) : auth is 0 or 2);
        grid.Show(_savePassword, _quick || auth is 0 or 2);
        if (_quick)
        {
            // "Save this session" names what the checkbox does here: the whole session is put away, password with it,
            // not only the password (with a key, for one, the password box is empty and the checkbox means the session).
            _savePassword.Text = !ssh || auth is 0 or 2 ? "Save this session, with its password" : "Save this session";
        }
        bool keyAuth = ssh && auth == 1;
        grid.Show(_keys, keyAuth);
        grid.Show(_keyButtons, keyAuth);
        grid.Show(_passphrase, keyAuth && !_quick);
        grid.Show(_keyNote, keyAuth && !_quick);
        grid.Show(_agentNote, ssh && auth == 3);
        if (_signNote != null)
            grid.Show(_signNote, auth is 0 or 2);    // the password box and Keyboard interactive's own step
        grid.Show(_sudo, ssh);
        grid.Show(_sudoUser, ssh && _sudo.Checked);
        grid.Show(_startDirectory, ssh);
        if (_display != null)
        {
            _display.Show(_fullScreen!, rdp);
            _display.Show(_windowsKeys!, rdp);
            _display.Show(_viewOnly!, vnc);
            _display.Show(_tunnel, vnc);
            _display.Show(_tunnelNote, vnc);
        }
        ResumeLayout(true);

        // Over Quick Connect the dialog is the method's boxes alone, and its height follows what those boxes take.
        bool viaGateway = protocol == SessionProtocol.Link;
        if (_codeGrid != null)
        {
            _codeGrid.Visible = viaGateway;
            _main.Visible = !viaGateway;
        }
        // Resizing waits for _scaled, because before EndInit the sizes are not yet in the dialog's
        // scale.
        if (_quick && _scaled)
        {
            var box = viaGateway ? _codeGrid! : _main;
            box.PerformLayout();
            // The 104 logical units, scaled to device units, leave room for the licence note and
            // the OK and Cancel buttons under the grid that is shown.
            ClientSize = new Size(ClientSize.Width, box.Top + box.PreferredSize.Height + this.LogicalToDeviceUnits(104));
        }

        if (viaGateway)
        {
            // A Remote Host session is checked against the licence for the first Gateway in the
            // list, not the one selected.
            _license.Text = _services.Licensed.Refusal(new SessionProfile { Protocol = SessionProtocol.Link, Host = _gateways.FirstOrDefault()?.Host ?? "" }) ?? "";
        }
        else
        {
            // The licence is checked for the profile as it would be saved. It is counted among
            // every other session, this one's saved copy left out, so that it is not counted
            // twice.
            var session = _original with { Protocol = protocol, Host = _host.Text.Trim() };
            var wouldBe = new LicensedServers(_services.License.Entitlements,
                _services.Sessions.All.Where(s => s.Id != _original.Id).Append(session));
            // An SSH session with no host shows no refusal yet. A desktop session is checked even
            // with no host.
            _license.Text = _host.Text.Trim().Length == 0 && ssh ? "" : wouldBe.Refusal(session) ?? "";
        }
    }

    /// <summary>Fills the Through list with the Gateways of this list, the chosen one selected.</summary>
    private void FillGateways(Guid? chosen)
    {
        _gateways = _services.Sessions.All
            .Where(s => s.IsGateway && !s.Temporary)
            .OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        _gatewayChoice!.Items.Clear();
        _gatewayChoice.Items.AddRange(_gateways.Select(g => g.DisplayName + (g.DisplayName == g.Host ? "" : "  (" + g.Host + ")")).ToArray());
        // With no chosen Gateway, the first one is selected. If the chosen one is not found,
        // FindIndex gives -1 and Math.Max moves it to 0. An empty list selects nothing.
        var at = chosen is { } c ? _gateways.FindIndex(g => g.Id == c) : 0;
        _gatewayChoice.SelectedIndex = _gateways.Count == 0 ? -1 : Math.Max(0, at);
    }

    /// <summary>Adds a Gateway, the same ways Connect adds one.</summary>
    private bool AddGateway()
    {
        // The question is asked only when no Gateway exists yet, and never when running headless.
        // Otherwise the Gateway dialog opens directly.
        if (_gateways.Count == 0 && !Dialogs.Headless && MessageBox.Show(this,
                "A session code is used on the Remote Gateway that computer belongs to, and none is saved here yet. Add it now?" + "\r\n" + "\r\n" +
                "Whoever runs it gives you its address and an account. Remote keeps it for every code after this one.",
                "Welradex Remote", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            return false;
        using var gateway = new RemoteHostDialog(_services, new SessionProfile { Protocol = SessionProtocol.Link }, true, true);
        if (gateway.ShowDialog(this) != DialogResult.OK)
            return false;
        _services.Sessions.Save(gateway.Result);
        FillGateways(gateway.Result.Id);
        return true;
    }

    /// <summary>Shows the code and Gateway a waiting computer was seen with.</summary>
    public void Code(string code, string gateway)
    {
        _code!.Text = code;
        // If no Gateway has that display name, the index is -1 and nothing is selected; IsValid
        // then asks for one.
        _gatewayChoice!.SelectedIndex = _gateways.FindIndex(g => g.DisplayName == gateway);
    }

    private bool IsValid(out string message)
    {
        message = "";
        if (Protocol == SessionProtocol.Link)
        {
            // Only digits count, so "123 456 789" is accepted as nine digits.
            if (new string([.. _code!.Text.Where(char.IsDigit)]).Length != 9)
                message = "A session code is nine digits, as the computer's Remote Host window shows it.";
            else if (_gatewayChoice!.SelectedIndex < 0)
                message = "Choose the Gateway the code is for, or add it with Add.";
            else message = _license.Text;
            return message.Length == 0;
        }
        bool ssh = Protocol == SessionProtocol.Ssh;
        if (_host.Text.Trim().Length == 0)
            message = "A session needs the server's host name or address.";
        else if (_port.Text.Trim().Length > 0 && (!int.TryParse(_port.Text, out int port) || port is < 1 or > 65535))
            message = "The port is a number from 1 to 65535.";
        else if (_host.Text.Trim().Any(char.IsWhiteSpace))
            message = "A host name has no spaces in it.";
        else if (ssh && _auth.SelectedIndex == 1 && SelectedKey is null)
            message = "Choose the key to sign in with, or add one with Browse.";
        else if (ssh && _auth.SelectedIndex == 1 && SelectedKey is { Missing: true } missing)
            message = $"The key file {missing.Path} is not there. Choose another key, or add one with Browse.";
        else if (ssh && _sudo.Checked && _sudoUser.Text.Trim().Length > 0 && !SudoCommand.IsUserName(_sudoUser.Text.Trim()))
            message = "\"Switch to user\" takes a user name (root, say).";
        else if (ssh && _filesUser != null && _filesUser.Text.Trim().Length > 0 && !SudoCommand.IsUserName(_filesUser.Text.Trim()))
            message = "\"Browse files as\" takes a user name (root, say), or nothing.";
        else if (_quick && _license.Text.Length > 0)
            message = _license.Text;
        return message.Length == 0;
    }

    /// <summary>What to store for a password box: what is there, or nothing when empty (asked for when connecting), or what is already stored when the mask is left alone.</summary>
    private string? Secret(TextBox box, string? stored, bool keep = true) =>
        keep && box.Text.Length != 0 ? (box.Text == Kept ? stored : _services.Secrets.Protect(box.Text)) : null;

    public SessionProfile Result
    {
        get
        {
            var protocol = Protocol;
            // A computer waiting on a Gateway: the code, and the Gateway it passes through.
            if (protocol == SessionProtocol.Link && _gatewayChoice?.SelectedIndex >= 0 && new string([.. _code!.Text.Where(char.IsDigit)]) is { Length: 9 } code)
                return _gateways[_gatewayChoice.SelectedIndex].ForCode(code, _codeWatch!.Checked);
            bool ssh = protocol == SessionProtocol.Ssh;
            int auth = _auth.SelectedIndex;
            AuthenticationType authType = auth switch { 1 => AuthenticationType.PublicKey, 2 => AuthenticationType.KeyboardInteractive, 3 => AuthenticationType.Agent, _ => AuthenticationType.Password };
            // Outside Quick Connect, a desktop session uses its own password box and save checkbox
            // on the General page. SSH, and every method in Quick Connect, uses the sign-in box.
            var sessionPassword = !ssh && _desktopPassword != null ? _desktopPassword : _password;    // the desktops' own
            var kept = !ssh && _desktopPassword != null ? _desktopSave!.Checked : _savePassword.Checked;
            var profile = _original with
            {
                Name = _name.Text.Trim(),
                Folder = _folder.Text.Trim().Trim('/').Replace('\\', '/'),
                Protocol = protocol,
                Host = _host.Text.Trim(),
                Port = int.TryParse(_port.Text, out int port) ? port : 0,
                Username = protocol == SessionProtocol.Vnc ? "" : _user.Text.Trim(),
                Password = Secret(sessionPassword, _original.PasswordToUse, kept),
                TypedPassword = kept ? null : Secret(sessionPassword, _original.PasswordToUse),
                Domain = protocol == SessionProtocol.Rdp ? _domain.Text.Trim() : _original.Domain,
                Temporary = _quick && !_savePassword.Checked,    // kept, it is put away with the password it is still asked for
            };
            if (ssh)
            {
                profile = profile with
                {
                    AuthType = authType,
                    PrivateKeyPath = authType == AuthenticationType.PublicKey ? SelectedKey?.Path : null,
                    PrivateKeyPassphrase = authType == AuthenticationType.PublicKey ? Secret(_passphrase, _original.PrivateKeyPassphrase) : null,
                    SudoOnConnect = _sudo.Checked,
                    SudoUser = _sudoUser.Text.Trim() == "root" ? "" : _sudoUser.Text.Trim(),   // root is the default: no need to say it
                    StartDirectory = _startDirectory.Text.Trim(),
                };
            }
            if (_quick)
                return profile;

            profile = profile with { ConnectOnStartup = _startupConnect!.Checked };
            if (ssh)
            {
                // SSH's own pages' choices, here where the dialog keeps every edit's: the terminal, the connection and the Proxy page.
                profile = profile with
                {
                    KeepAliveSeconds = int.TryParse(_keepAlive!.Text, out int keepAlive) ? Math.Clamp(keepAlive, 0, 3600) : 30,
                    Compression = _compression!.Checked,
                    AutoReconnect = _reconnect!.Checked,
                    AllowLegacyAlgorithms = _legacy!.Checked,
                    KeyExchange = Split(_exchange!.Text), HostKeyAlgorithms = Split(_hostKeys!.Text), Ciphers = Split(_ciphers!.Text), Macs = Split(_macs!.Text),
                    ProxyKind = _proxyKind!.SelectedIndex switch { 1 => ProxyKind.Socks5, 2 => ProxyKind.Http, _ => ProxyKind.None },
                    ProxyHost = _proxyHost!.Text.Trim(),
                    ProxyPort = int.TryParse(_proxyPort!.Text, out int proxyPort) ? proxyPort : 0,
                    ProxyUser = _proxyUser!.Text.Trim(),
                    ProxyPassword = Secret(_proxyPassword!, _original.ProxyPassword),
                    TerminalType = _terminalType!.Text.Trim().Length > 0 ? _terminalType.Text.Trim() : "xterm-256color",
                    ColorScheme = _scheme!.SelectedIndex <= 0 ? "" : _scheme.Text,
                    BackspaceSendsDelete = _backspace!.Checked, LocalEcho = _echo!.Checked, LogOutput = _log!.Checked,
                    StartupCommand = _startup!.Text,
                    FilesUser = _filesUser!.Text.Trim(),
                    RemoteDirectory = _remoteDirectory!.Text.Trim(), LocalDirectory = _localDirectory!.Text.Trim(),
                };
            }
            else
            {
                // A desktop session's own choices, on its Display page; what the other method has is kept as it was.
                profile = profile with
                {
                    FullScreen = protocol == SessionProtocol.Rdp ? _fullScreen!.Checked : _original.FullScreen,
                    Clipboard = _clipboard!.Checked,
                    WindowsKeys = protocol == SessionProtocol.Rdp ? _windowsKeys!.Checked : _original.WindowsKeys,
                    ViewOnly = protocol == SessionProtocol.Vnc ? _viewOnly!.Checked : _original.ViewOnly,
                    TunnelThrough = protocol != SessionProtocol.Vnc ? _original.TunnelThrough
                        : _tunnel.SelectedIndex > 0 && _tunnel.Tag is List<SessionProfile> via ? via[_tunnel.SelectedIndex - 1].Id : null,
                };
            }
            return profile;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // A page taken off the tab control has no parent, so the form's own disposal never
            // reaches it; it is disposed here instead.
            foreach (var page in _pages.Where(p => p.Parent == null))
                page.Dispose();
            // Each method button owns its glyph image, made by Glyphs.Of, and the button does not
            // dispose it.
            foreach (var kind in _kinds)
                kind.Image?.Dispose();
            // A Quick Connect dialog never adds _tabs to the form, so the form never disposes it
            // and it is disposed here.
            if (_tabs.Parent == null)
                _tabs.Dispose();
        }
        base.Dispose(disposing);
    }
}
