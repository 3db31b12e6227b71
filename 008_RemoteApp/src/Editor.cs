using System.IO;
using Remote.Editing;
using Remote.Files;
using Remote.Sessions;

namespace Remote.App;

// An editor connection: its name and folder, the saved SSH session that carries
// it, the account its files are worked on as, and the folders it starts in.
internal sealed class EditorDialog : Form
{
    // What a connection without an SSH session points the editor at: this
    // computer's own files.
    private const string None = "(none: this computer's files only)";

    // The sessions the connection can be carried on: non-temporary SSH ones.
    private readonly List<SessionProfile> _carriers;
    private readonly SessionProfile _original;
    private readonly TextBox _name;
    private readonly TextBox _user;
    private readonly TextBox _remote;
    private readonly TextBox _local;
    private readonly ComboBox _folder;
    private readonly ComboBox _over;
    private readonly CheckBox _startup;

    // Once the user has typed an account's name the carrier's does not overwrite
    // it.
    private bool _userTyped;
    private bool _filling;

    public SessionProfile Result { get; private set; } = new();

    // Each row goes below the one before.
    public EditorDialog(AppServices services, SessionProfile profile, bool isNew = false)
    {
        _original = profile;
        Ui.BeginInit(this, (isNew ? "New Editor connection" : "Editor: " + profile.DisplayName), 540, 366, true);

        var y = 14;

        // A labelled row: the label on the left, the control in the right column.
        T Row<T>(string label, T control, int height = 32) where T : Control
        {
            Controls.Add(Ui.NewLabel(label, 14, y + 3));
            control.Location = new(190, y);
            Controls.Add(control);
            y += height;
            return control;
        }

        // A muted explanation under the row above.
        void Note(string text, int height = 34)
        {
            Controls.Add(new Label
            {
                Text = text, Location = new(190, y - 4), Size = new(336, height), ForeColor = Ui.Muted,
            });
            y += height + 2;
        }

        Controls.Add(new PictureBox
        {
            Image = Glyphs.Of(SessionProtocol.Editor, Ui.Px(24)), Location = new(498, 12),
            Size = new(28, 28), SizeMode = PictureBoxSizeMode.CenterImage,
        });
        _name = Row("Name:", Ui.NewText(0, 0, 250, profile.Name));
        _folder = Row("Folder:", Ui.NewCombo(0, 0, 250, services.Sessions.Folders.Prepend(""), profile.Folder, true));

        _carriers = services.Sessions.All
            .Where(s => s is not null && s.Protocol is SessionProtocol.Ssh && !s.Temporary)
            .OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        _over = Row("Over the SSH session:", Ui.NewCombo(0, 0, 300,
            _carriers.Select(Listed)
                .Prepend(None),
            (_carriers.FirstOrDefault(s => s.Id == profile.TunnelThrough) is { } open ? Listed(open) : None), false), 28);
        Note("The server's files are reached on the connection of that session's tab when it is open - "
            + "else on one of the editor's own, made with that session's settings.");

        _user = Row("Work on its files as:", Ui.NewText(0, 0, 150, profile.FilesUser), 28);
        _user.PlaceholderText = "the user who signs in";
        Note("Another user - root - is reached through sudo, on the same connection. "
            + "It can be changed in the tab at any time.");

        _remote = Row("Folder on the server:", Ui.NewText(0, 0, 300, profile.RemoteDirectory));
        _remote.PlaceholderText = "the user's home folder";
        _local = Row("Folder on this computer:", Ui.NewText(0, 0, 250, profile.LocalDirectory));
        _local.PlaceholderText = "your own folder";
        var locate = Ui.NewButton("Browse...", 446, _local.Top - 1, 80);
        Controls.Add(locate);
        locate.Click += (_, _) =>
        {
            using var chosen = new FolderBrowserDialog
            {
                Description = "The folder the editor's local pane starts in", UseDescriptionForTitle = true,
                InitialDirectory = Directory.Exists(_local.Text.Trim()) ? _local.Text.Trim() : "",
            };

            if (chosen.ShowDialog(this) == DialogResult.OK)
                _local.Text = chosen.SelectedPath;
        };
        _startup = Row("", Ui.NewCheck("Open when the program starts", 0, 0, profile.ConnectOnStartup));

        // An existing connection, or one with an account, keeps its account.
        _userTyped = profile.FilesUser.Length > 0 || !isNew;

        // Text put in by Follow runs with _filling set, so only the user's own typing marks the
        // account as typed.
        _user.TextChanged += (_, _) => _userTyped |= !_filling;
        _over.SelectedIndexChanged += (_, _) => Follow();

        var ok = Ui.OkCancel(this, isNew ? "Add" : "OK").Ok;
        // With no DialogResult on the button the form does not close by itself; the Click handler
        // sets OK only once Read accepts the input.
        ok.DialogResult = DialogResult.None;
        ok.Click += (_, _) =>
        {
            if (Read() is not { } result)
                return;

            Result = result;

            DialogResult = DialogResult.OK;
        };

        // Run once before the dialog shows, so the account and server folder boxes start enabled
        // or disabled to match the carrier chosen at load.
        Follow();
        Ui.EndInit(this);
    }

    private static string Listed(SessionProfile session) =>
        session.Folder.Length > 0 ? session.DisplayName + "   (" + session.Folder + ")" : session.DisplayName;

    // The SSH session chosen to carry the connection, or null for none.
    private SessionProfile? Carrier =>
        _over.SelectedIndex is > 0 and var at && at <= _carriers.Count ? _carriers[at - 1] : null;

    // The account and the server folder only count with a carrier; an account
    // not typed follows the carrier's.
    private void Follow()
    {
        var open = Carrier;
        _user.Enabled = _remote.Enabled = open is not null;

        if (_userTyped)
            return;

        _filling = true;

        _user.Text = open is null
            ? ""
            : open.FilesUser.Trim().Length > 0 ? open.FilesUser.Trim() : open.SwitchUser;

        _filling = false;
    }

    // Sets the name, the carrier, the account and the server folder.
    public void Fill(string name, Guid? over, string user, string remote)
    {
        _name.Text = name;

        // FindIndex gives -1 for an id not among the carriers, so this becomes 0 and picks "none".
        _over.SelectedIndex = over is null
            ? 0
            : _carriers.FindIndex(s => s.Id == over) + 1;

        // Setting the account after the carrier overwrites whatever Follow put in when the
        // selection changed.
        _user.Text = user;
        _remote.Text = remote;
    }

    /// <summary>
    /// With quiet set, Read gives null rather than warning when the account is not a user name, so
    /// the result can be null despite the "!".
    /// </summary>
    public SessionProfile ReadNow() => Read(quiet: true)!;

    // The account and the carrier choices as they stand.
    public string UserShown => _user.Text;

    public IReadOnlyList<string> Offered => [.. _over.Items.Cast<string>()];

    // The connection as it stands; null, with a warning unless quiet, when the
    // account is not a user name.
    private SessionProfile? Read(bool quiet = false)
    {
        var open = Carrier;
        // Without a carrier the account is dropped, even if the box still holds text.
        var user = open is null ? "" : _user.Text.Trim();

        if (user.Length > 0 && !SudoCommand.IsUserName(user))
        {
            if (!quiet)
                Dialogs.Warn(this, "\"" + user + "\" is not a user name.");

            return null;
        }

        var title = _name.Text.Trim();

        return _original with
        {
            Name = title.Length > 0 ? title : (open is null ? "Editor" : open.DisplayName),
            Folder = _folder.Text.Trim().Trim('/'), Protocol = SessionProtocol.Editor,

            // An editor connection has no address of its own: it goes through
            // its carrier.
            Host = "", Port = 0, Username = "", Password = null, TypedPassword = null,
            TunnelThrough = open?.Id, FilesUser = user,
            RemoteDirectory = open is null ? "" : _remote.Text.Trim(),
            LocalDirectory = _local.Text.Trim(), ConnectOnStartup = _startup.Checked,
        };
    }

    // The dark title bar this dialog's owner carries.
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        Ui.TitleBar(this);
    }
}

// A file open in the editor, on the server or on this computer, with what it
// was last loaded or saved as.
internal sealed class EditorDocument : IStripPage
{
    // The text as last loaded or saved, as the text control gives it back, to
    // tell whether the buffer is dirty.
    private string _saved = "";

    public bool Remote { get; private set; }
    public string Path { get; private set; }
    public string Name { get; private set; }
    public TextFormat Format { get; private set; }
    public DateTimeOffset? Stamp { get; private set; }
    public long Length { get; private set; } = -1;
    public string? Through { get; set; }

    // Whether the text control's copy of the loaded text differs from the file's.
    public bool Altered { get; private set; }
    public bool Dirty { get; private set; }

    // The tab is marked with the file's side.
    public string Title => Name;
    public bool Marked => Dirty;
    public PageMark Mark => Remote ? PageMark.Remote : PageMark.Local;
    public Image Picture => FileGlyphs.Of(Kind, Ui.Px(16));

    public FileKind Kind => FileKinds.Of(Name, Editor.Language);

    public event Action? Changed;

    public FileEditor Editor { get; } = new()
    {
        Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Visible = false,
    };

    public EditorDocument(bool remote, string path, string name, TextFormat format)
    {
        Remote = remote;
        Path = path;
        Name = name;
        Format = format;

        // A new file goes by its name until it has a path.
        Editor.Path = path.Length > 0 ? path : name;

        Editor.Edited += () => Touch();
    }

    public bool Fixed => false;

    // What the page says about itself: which side, where from, and that nothing
    // has been saved while it is a new file.
    public string Tip =>
        Path.Length > 0
            ? char.ToUpperInvariant(Side[0]) + Side[1..] + ": " + Path
            : "A new file " + Side + ", not saved yet";

    public string Side => Remote ? "on the server" : "on this computer";

    // A file that has been read: the text control takes it, and it counts as
    // unchanged.
    public void Loaded(string text, TextFormat format, CodeLanguage language, DateTimeOffset? stamp, long length)
    {
        Format = format;

        Editor.Load(text, language);

        // The comparison text is the control's own copy, held once, so whether
        // the control has been realised does not decide if the file looks altered.
        Editor.Realize();
        _saved = Editor.Plain;
        // Altered is set when the control's copy does not match the loaded text character for
        // character.
        Altered = !string.Equals(_saved, text, StringComparison.Ordinal);

        Stamp = stamp;
        Length = length;
        Dirty = false;
        Changed?.Invoke();
    }

    public void Renamed(string path, string name)
    {
        (Path, Name) = (path, name);
        Editor.Path = path.Length > 0 ? path : name;
        Changed?.Invoke();
    }

    public void WasSaved(
        bool remote, string path, string name, DateTimeOffset? stamp, long length)
    {
        Remote = remote;
        (Path, Name) = (path, name);
        // Unlike Renamed this sets the path with no fallback to the name, since a saved file has
        // one.
        Editor.Path = path;
        (Stamp, Length) = (stamp, length);
        // The saved baseline is taken from the control after saving, so a later Touch finds no
        // change until the next edit.
        _saved = Editor.Plain;
        Altered = false;
        Dirty = false;
        Changed?.Invoke();
    }

    // A change of format is a change to save.
    public void Reformat(TextFormat format)
    {
        if (format != Format)
        {
            Format = format;
            // Dirty stays true even if the text matches, until the next save or load; a later
            // Touch can clear it only when the text differs first and then returns to the saved
            // text.
            Dirty = true;
            Changed?.Invoke();
        }
    }

    // Dirtiness against the saved text rather than a Modified flag, so editing a
    // file back to its saved text makes it clean again.
    private void Touch()
    {
        var now = Editor.Plain;
        // The length check is a quick test before the full ordinal comparison.
        var dirty = now.Length != _saved.Length || !string.Equals(now, _saved, StringComparison.Ordinal);

        // Changed fires only when dirtiness flips, not on every keystroke.
        if (dirty != Dirty)
        {
            Dirty = dirty;
            Changed?.Invoke();
        }
    }
}
