using System.Windows.Forms;
using Remote.Link.Transport;
using Remote.Sessions;

namespace Remote.App;

/// <summary>
/// The editor of a Remote connection: its name, its folder, and how it is got to. Either a Remote Gateway reaches the
/// host, with its address checked and its certificate's print optionally given, or one computer is reached directly,
/// with its address and port, and no Gateway needed.
/// </summary>
internal sealed class RemoteHostDialog : Form
{
    private const string Kept = "••••••••";

    private readonly AppServices _services;
    private readonly SessionProfile _original;

    private readonly TextBox _name, _address, _user, _password, _certificate;
    private readonly ComboBox _folder;
    private readonly RadioButton _viaGateway, _direct;
    private readonly CheckBox _save, _viewOnly, _startup;
    private readonly Label _addressLabel, _userLabel, _certificateLabel, _addressNote, _userNote, _license;

    public SessionProfile Result { get; private set; } = new();

    /// <summary>What the panes now say, for the tests; <c>null</c> when what they say is refused.</summary>
    public SessionProfile? ReadNow() => Read();

    public RemoteHostDialog(AppServices services, SessionProfile profile, bool isNew = false,
        bool gatewayOnly = false)
    {
        _services = services;
        _original = profile;

        Ui.BeginInit(this,
            gatewayOnly ? "Add a Remote Gateway"
            : isNew ? "New Remote Host connection"
            : profile.IsGateway ? "Remote Gateway: " + profile.DisplayName
            : "Remote Host: " + profile.DisplayName,
            560, 470);

        Controls.Add(new PictureBox
        {
            Image = Glyphs.Of(SessionProtocol.Link, Ui.Px(24)),
            Location = new Point(518, 12), Size = new Size(28, 28), SizeMode = PictureBoxSizeMode.Zoom,
        });

        // Row and Note move y down as each row is added, so the order of the calls below is the
        // order on screen.
        var y = 14;
        (_, _name) = Row("Name:", Ui.NewText(0, 0, 250, profile.Name));
        (_, _folder) = Row("Folder:", Ui.NewCombo(0, 0, 250,
            _services.Sessions.Folders.Prepend(""), profile.Folder, editable: true));

        var connect = Ui.NewLabel("Connect to:", 14, y);
        _viaGateway = new RadioButton
        {
            Text = "A Remote Gateway, and its computers", AutoSize = true,
            Location = new Point(190, y + 2), Checked = !profile.LinkDirect,
        };
        _direct = new RadioButton
        {
            Text = "One computer, directly", AutoSize = true,
            Location = new Point(190, y + 28), Checked = profile.LinkDirect,
        };
        connect.Visible = _viaGateway.Visible = _direct.Visible = !gatewayOnly;
        Controls.AddRange([connect, _viaGateway, _direct]);
        // With gatewayOnly the choice rows are hidden and take no space.
        y += gatewayOnly ? 0 : 60;

        (_addressLabel, _address) = Row("Gateway:", Ui.NewText(0, 0, 300,
            profile.Host + (profile.Port > 0 ? ":" + profile.Port : "")), 28);
        _addressNote = Note("", 34);

        (_userLabel, _user) = Row("Account:", Ui.NewText(0, 0, 200, profile.Username), 28);
        _userNote = Note("", 34);

        (_, _password) = Row("Password:", Ui.NewSecret(200, profile.PasswordToUse, Kept, _services.Secrets), 28);
        (_, _save) = Row("", Ui.NewCheck("Save the password", 0, 0, profile.Password is not null));

        (_certificateLabel, _certificate) = Row("Certificate SHA-256:", Ui.NewText(0, 0, 356, profile.LinkCertificate), 28);
        _certificate.PlaceholderText = "for a self-signed Gateway; asked the first time otherwise";

        y += 4;
        (_, _viewOnly) = Row("", Ui.NewCheck("Only watch: send no keys or clicks", 0, 0, profile.ViewOnly), 28);
        (_, _startup) = Row("", Ui.NewCheck("Open when the program starts", 0, 0, profile.ConnectOnStartup), 28);

        _license = new Label();
        _license.Location = new Point(14, y + 4);
        _license.Size = new Size(532, 36);
        Controls.Add(_license);

        // The height follows y: 4 for the gap, 36 for the licence label and 52 for the OK and
        // Cancel buttons.
        ClientSize = new Size(ClientSize.Width, y + 4 + 36 + 52);

        _viaGateway.CheckedChanged += (_, _) => Follow();

        var (ok, _) = Ui.OkCancel(this, isNew ? "Add" : "OK");
        // Read may refuse the input with a warning; the dialog then stays open, so DialogResult is
        // set only when it succeeds.
        ok.DialogResult = DialogResult.None;
        ok.Click += (_, _) =>
        {
            var result = Read();
            if (result is null) { return; }
            Result = result;
            DialogResult = DialogResult.OK;
        };

        Follow();
        Ui.EndInit(this);

        (Label, T) Row<T>(string label, T control, int height = 32) where T : Control
        {
            var caption = Ui.NewLabel(label, 14, y);
            Controls.Add(caption);
            control.Location = new Point(190, y);
            Controls.Add(control);
            y += height;
            return (caption, control);
        }

        Label Note(string text, int height = 34)
        {
            var note = new Label
            {
                Text = text, Location = new Point(190, y - 4), Size = new Size(356, height), ForeColor = Ui.Muted,
            };
            Controls.Add(note);
            y += height + 2;
            return note;
        }
    }

    /// <summary>Picks the way it is put, for the tests, whose window has no choices to click.</summary>
    public void Choose(bool direct) => (direct ? _direct : _viaGateway).Checked = true;

    /// <summary>Fits the panes to the choice: how the address is written, whether there is a certificate to say, and
    /// whose account it is; and shows the licence's refusal, if there is one.</summary>
    private void Follow()
    {
        var gateway = _viaGateway.Checked;
        _addressLabel.Text = gateway ? "Gateway:" : "Computer:";
        _address.PlaceholderText = gateway ? "gateway.example.com, or its https:// address" : "its name or address";
        _addressNote.Text = gateway
            ? "The Remote Gateway's address (port 5631 unless another is given). Its computers are listed when it is opened."
            : "Direct connections must be turned on at the host, and its port (5633) reachable from here.";

        _certificateLabel.Visible = _certificate.Visible = gateway;

        _userLabel.Text = gateway ? "Gateway account:" : "Windows account:";
        _userNote.Text = gateway
            ? "Your account on the Gateway. A second factor, when the account has one, is asked when connecting."
            : "An account of that computer (COMPUTER\\name or DOMAIN\\name) in its Administrators, or the group the host names.";

        // The licence is checked against a copy with the typed address, so the warning matches
        // what would be saved. It is refreshed only when the way changes.
        var refusal = _services.Licensed.Refusal(_original with { Protocol = SessionProtocol.Link, Host = _address.Text.Trim() });
        _license.Text = refusal ?? "";
    }

    private SessionProfile? Read()
    {
        var gateway = _viaGateway.Checked;
        var address = _address.Text.Trim();
        if (address.Length == 0)
        {
            Dialogs.Warn(this, gateway ? "Type the Gateway's address." : "Type the computer's name or address.");
            return null;
        }

        string host;
        var port = 0;
        if (gateway)
        {
            // Parse is called only to validate; its result is unused and the address is stored as
            // typed.
            try { GatewayAddress.Parse(address); }
            catch (FormatException ex)
            {
                Dialogs.Warn(this, ex.Message);
                return null;
            }
            host = address;
        }
        else
        {
            (host, port) = SplitPort(address);
            if (port < 0)
            {
                Dialogs.Warn(this, "The port is a number from 1 to 65535.");
                return null;
            }
        }

        // Every character but hex digits is dropped, so colons and spaces in a pasted print are
        // allowed. An empty print is allowed, and then the certificate is asked about when
        // connecting.
        var certificate = new string(_certificate.Text.Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();
        if (gateway && certificate.Length is not (0 or 64))
        {
            Dialogs.Warn(this, "A certificate's SHA-256 is 64 hexadecimal digits.");
            return null;
        }

        var name = _name.Text.Trim();
        // A changed way or address is not that host any longer; its key is forgotten, and asked for anew.
        var moved = gateway == _original.LinkDirect || !string.Equals(host, _original.Host, StringComparison.OrdinalIgnoreCase);
        // The saved password is kept encrypted only when Save is checked. Kept means the field was
        // not changed, so the stored value is reused. Otherwise the typed text is protected
        // afresh.
        var password = !_save.Checked || _password.Text.Length == 0 ? null
            : _password.Text == Kept ? _original.Password : _services.Secrets.Protect(_password.Text);
        // An unsaved password goes into TypedPassword instead. Exactly one of the two is set, and
        // both are null when the field is empty.
        var typed = _save.Checked || _password.Text.Length == 0 ? null
            : _password.Text == Kept ? _original.PasswordToUse : _services.Secrets.Protect(_password.Text);

        return _original with
        {
            Name = name.Length > 0 ? name : host,
            Folder = _folder.Text.Trim().Trim('/'),
            Protocol = SessionProtocol.Link,
            LinkDirect = !gateway,
            Host = host,
            Port = port,
            LinkHostId = "",
            LinkCertificate = gateway ? certificate : "",
            LinkHostKey = moved ? "" : _original.LinkHostKey,
            Username = _user.Text.Trim(),
            Password = password,
            TypedPassword = typed,
            ViewOnly = _viewOnly.Checked,
            ConnectOnStartup = _startup.Checked,
        };
    }

    /// <summary>
    /// Splits a port off an address: a name, or a bracketed IPv6 address, with or without a port. The port is 0 when
    /// none is given and <c>-1</c> when it is not a number from 1 to 65535; a bare IPv6 address is kept whole.
    /// </summary>
    private static (string Host, int Port) SplitPort(string text)
    {
        if (text.StartsWith('['))                                       // a bracketed IPv6 host, with or without a port
        {
            var close = text.IndexOf(']');
            if (close > 0)
            {
                var after = text[(close + 1)..];
                // "[::1]:80" gives ("::1", 80) and "[::1]" gives port 0. Any text after the
                // bracket other than ":" and a valid port gives -1.
                return (text.Substring(1, close - 1),
                    after.Length == 0 ? 0 : after.StartsWith(':') && int.TryParse(after[1..], out var p) && p is > 0 and < 65536 ? p : -1);
            }
        }
        // Only a single colon is read as a port separator. An unbracketed IPv6 address has several
        // and is kept whole with port 0. For "pc:3389" this gives ("pc", 3389); for "pc:x" it
        // gives -1.
        if (text.Count(c => c == ':') == 1)
        {
            var colon = text.IndexOf(':');
            return (text[..colon], int.TryParse(text[(colon + 1)..], out var p) && p is > 0 and < 65536 ? p : -1);
        }
        return (text, 0);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
    }
}
