using System.Globalization;
using Remote.Database;
using Remote.Sessions;
using Remote.Ssh;

namespace Remote.App;

// Databases.  What is asked depends on the engine: host, port, user, password, database and the kind of line
// for a server; the file alone for SQLite, which goes nowhere and has nobody in it.  Through an SSH session
// means the host and port are the database as that SSH server reaches it, and that SSH session is opened
// for the connection too.

internal sealed class DatabaseDialog : Form
{
	/// <summary>
	/// Replaced only when OK reads the fields without a problem, so a cancelled dialog leaves the
	/// new, empty profile here.
	/// </summary>
	public SessionProfile Result { get; private set; } = new();

	// What is handed to the fields as the password when one is saved: a password is never brought out for
	// showing, so the editing of one is the typing of a new one.
	private const string Kept = "••••••••";

	private readonly AppServices _services;
	private readonly SessionProfile _original;
	private readonly TextBox _name, _host, _port, _user, _password, _database;
	private readonly ComboBox _folder, _line, _through;
	private readonly CheckBox _save, _startup;
	private readonly Label _result;
	private readonly Button _test;
	private readonly List<SessionProfile> _carriers;
	private readonly bool _file;

	public DatabaseDialog(AppServices services, SessionProfile profile, bool isNew = false)
	{
		_services = services;
		_original = profile;
		// Everything below branches on this: a SQLite file gets no host, port, account, password,
		// line or SSH session.
		_file = profile.Protocol == SessionProtocol.Sqlite;

		string what = SessionProfile.ProtocolName(profile.Protocol);
		Ui.BeginInit(this, isNew ? "New " + what + " connection" : what + ": " + profile.DisplayName, 520, _file ? 250 : 470, true);

		int y = 14;
		// The engine the connection is for is in the corner, so a connection taken for the wrong one shows
		// before anything is saved.
		Controls.Add(new PictureBox { Image = Glyphs.Of(profile.Protocol, Ui.Px(24)), Location = new Point(478, 12), Size = new Size(28, 28), SizeMode = PictureBoxSizeMode.CenterImage });
		// Places a labelled control in the right-hand column and moves the row down by its height,
		// so the order of the calls is the order on screen.
		T field<T>(string label, T control, int height = 32) where T : Control
		{
			Controls.Add(Ui.NewLabel(label, 14, y + 3));
			control.Location = new Point(170, y); Controls.Add(control);
			y += height;
			return control;
		}

		_name = field<TextBox>("Name:", Ui.NewText(0, 0, 250, profile.Name));
		_folder = field<ComboBox>("Folder:", Ui.NewCombo(0, 0, 250, services.Sessions.Folders.Prepend(""), profile.Folder, editable: true));
		// Only saved SSH sessions can carry a connection; temporary ones are left out, since the
		// choice is stored by id and must be found again later.
		_carriers = services.Sessions.All.Where(s => s is { Protocol: SessionProtocol.Ssh, Temporary: false }).OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();

		if (_file)
		{
			_database = field<TextBox>("Database file:", Ui.NewText(0, 0, 250, profile.Database));
			Button browse = Ui.NewButton("Browse...", 426, _database.Top - 1, 80);
			Controls.Add(browse);
			browse.Click += (_, _) =>
			{
				using OpenFileDialog dialog = new() { Title = "A SQLite database", Filter = "SQLite databases (*.db;*.sqlite;*.sqlite3;*.db3)|*.db;*.sqlite;*.sqlite3;*.db3|All files|*.*", CheckFileExists = false };
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					_database.Text = dialog.FileName;
					if (_name.Text.Trim().Length == 0) _name.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
				}
			};
			Controls.Add(new Label { Text = "A file that is not there yet is made when the connection is opened.", Location = new Point(170, y), AutoSize = true, ForeColor = Ui.Muted });
			y += 26;
			// SQLite shows none of these, yet Read and the fields are shared, so they point at
			// detached controls that stay empty instead of being null.
			_host = _port = _user = _password = new TextBox();
			_line = _through = new ComboBox();
			_save = new CheckBox();
		}
		else
		{
			_host = field<TextBox>("Host name or address:", Ui.NewText(0, 0, 250, profile.Host));
			// A port of zero or less is shown empty, and the engine's default stands in the
			// placeholder, so an empty box means the default.
			_port = field<TextBox>("Port:", Ui.NewText(0, 0, 70, profile.Port > 0 ? profile.Port.ToString(CultureInfo.InvariantCulture) : ""));
			_port.PlaceholderText = SessionProfile.DefaultPort(profile.Protocol).ToString(CultureInfo.InvariantCulture);
			_user = field<TextBox>("User name:", Ui.NewText(0, 0, 250, profile.Username));
			_password = field<TextBox>("Password:", Ui.NewSecret(250, profile.PasswordToUse, Kept, _services.Secrets), 28);
			_save = field<CheckBox>("", Ui.NewCheck("Save the password (encrypted for this Windows user)", 0, 0, profile.Password != null || isNew), 32);
			_database = field<TextBox>("Database:", Ui.NewText(0, 0, 250, profile.Database));
			_database.PlaceholderText = profile.Protocol == SessionProtocol.PostgreSql ? "the user's own, as the server has it" : "none: all of them are listed";
			// Lines must hold an entry for every DatabaseTls a profile can carry, or First throws
			// here.
			_line = field<ComboBox>("The line:", Ui.NewCombo(0, 0, 336, Lines.Select(line => line.Text), Lines.First(line => line.Tls == profile.DatabaseTls).Text));
			_through = field<ComboBox>("Through SSH:", Ui.NewCombo(0, 0, 250, _carriers.Select(s => s.DisplayName).Prepend("(directly)"),
				_carriers.FirstOrDefault(s => s.Id == profile.TunnelThrough)?.DisplayName ?? "(directly)"));
			Controls.Add(new Label { Text = "Through an SSH session, the host above is the database as the SSH server reaches it - often 127.0.0.1.",
				Location = new Point(170, y - 2), Size = new Size(336, 34), ForeColor = Ui.Muted });
			y += 38;
		}

		_startup = field<CheckBox>("", Ui.NewCheck("Connect when the program starts", 0, 0, profile.ConnectOnStartup));

		_test = Ui.NewButton("Test", 14, ClientSize.Height - 40, 88);
		_result = new Label { Location = new Point(110, ClientSize.Height - 36), Size = new Size(210, 30), AutoEllipsis = true, ForeColor = Ui.Muted };
		Controls.AddRange(new Control[] { _test, _result });

		(Button ok, _) = Ui.OkCancel(this, isNew ? "Add" : "OK");
		// OK must not close the dialog by itself: it closes only once Read has accepted the
		// fields, so a warning keeps the dialog open.
		ok.DialogResult = DialogResult.None;
		ok.Click += (_, _) => { SessionProfile? read = Read(); if (read != null) { Result = read; DialogResult = DialogResult.OK; } };
		_test.Click += async (_, _) => await TestAsync();

		Ui.EndInit(this);
	}

	protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Ui.TitleBar(this); }

	// Fills in the name, the server, the account and the database from elsewhere.
	public void Fill(string name, string host, string user, string database) { _name.Text = name; _host.Text = host; _user.Text = user; _database.Text = database; }

	// The connection as it stands now, read without a warning being shown when something is missing.
	public SessionProfile? ReadNow() => Read(quiet: true);

	// What the connection check wrote under the button.
	public string TestResult => _result.Text;

	// Runs the connection check.
	public Task TestNow() => TestAsync();

	/// <summary>
	/// Returns null when a required field is missing or the port is out of range; quiet leaves out
	/// the warning. An empty port reads as 0.
	/// </summary>
	private SessionProfile? Read(bool quiet = false)
	{
		string? problem = null;
		int port = 0;
		if (_file) { if (_database.Text.Trim().Length == 0) problem = "Name the database's file."; }
		else if (_host.Text.Trim().Length == 0) problem = "Name the server.";
		else if (_port.Text.Trim().Length > 0 && (!int.TryParse(_port.Text.Trim(), out port) || port is < 1 or > 65535))
			problem = "The port is a number from 1 to 65535.";
		if (problem != null)
		{
			if (!quiet) Dialogs.Warn(this, problem);
			return null;
		}

		// A password is kept as it is unless a new one is typed; it goes to the saved one or to the typed one
		// by whether it is to be saved.
		string? stored = _original.Password, typed = _original.TypedPassword;
		// The password box still shows the placeholder, so nothing new was typed: the kept
		// password only moves between saved and typed by the checkbox.
		if (!_file && _password.Text != Kept)
		{
			// An emptied box clears the password, which is then asked for when the connection
			// opens.
			string? protectedNow = _password.Text.Length > 0 ? _services.Secrets.Protect(_password.Text) : null;
			(stored, typed) = _save.Checked ? (protectedNow, (string?)null) : ((string?)null, protectedNow);
		}
		else if (!_file)
		{
			(stored, typed) = _save.Checked ? (_original.PasswordToUse, (string?)null) : ((string?)null, _original.PasswordToUse);
		}

		string name = _name.Text.Trim();
		// Built from the original with a copy, so what the dialog does not show, such as the id
		// and protocol, is carried over.
		return _original with
		{
			Name = name.Length > 0 ? name : (_file ? Path.GetFileNameWithoutExtension(_database.Text.Trim()) : ""),
			Folder = _folder.Text.Trim().Trim('/'),
			Host = _file ? "" : _host.Text.Trim(),
			Port = port,
			Username = _file ? "" : _user.Text.Trim(),
			Password = stored, TypedPassword = typed,
			Database = _database.Text.Trim(),
			DatabaseTls = _file ? DatabaseTls.Prefer : Lines[Math.Max(_line.SelectedIndex, 0)].Tls,
			TunnelThrough = !_file && _through.SelectedIndex > 0 ? _carriers[_through.SelectedIndex - 1].Id : null,
			ConnectOnStartup = _startup.Checked
		};
	}

	// The kinds of line a server's connection may be asked to use, in the order the list shows them.
	private static readonly (DatabaseTls Tls, string Text)[] Lines =
	{
		(DatabaseTls.Prefer, "Encrypted when the server offers it"),
		(DatabaseTls.Require, "Always encrypted"),
		(DatabaseTls.Verify, "Always encrypted, and the server's certificate is checked"),
		(DatabaseTls.Off, "Not encrypted"),
	};

	// The check opens the connection the way the pages open it, and closes it again.
	private async Task TestAsync()
	{
		// The check runs on what is typed, not on what is saved, so it can be tried before OK.
		SessionProfile? session = Read();
		if (session == null) return;
		_test.Enabled = false; _result.ForeColor = Ui.Muted; _result.Text = "Connecting...";
		try
		{
			using CancellationTokenSource limit = new(TimeSpan.FromSeconds(30));
			// The line is disposed at once when the check ends, closing the connection and any SSH
			// session opened for it.
			await using DatabaseLine line = await DatabaseLine.OpenAsync(_services, session, this, database: null, limit.Token);
			// The dialog may have been closed while the connection was awaited; its controls are
			// not touched then.
			if (!IsDisposed)
			{
				_result.ForeColor = Ui.Good;
				_result.Text = "It works: " + SessionProfile.ProtocolName(session.Protocol) + " " + line.Connection.ServerVersion +
					(line.Connection.Secured.Length > 0 ? ", " + line.Connection.Secured : "");
			}
		}
		catch (Exception error) when (error is DatabaseException or OperationCanceledException or IOException or SshException or InvalidOperationException)
		{
			// The full message is also put in a tooltip, since the label cuts long messages short.
			if (!IsDisposed) { _result.ForeColor = Ui.Bad; _result.Text = error is OperationCanceledException ? "No answer in half a minute." : error.Message;
				new ToolTip().SetToolTip(_result, _result.Text); }
		}
		if (!IsDisposed) _test.Enabled = true;
	}
}
