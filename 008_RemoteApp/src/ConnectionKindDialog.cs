#nullable disable
using System.Drawing;
using System.Windows.Forms;
using Remote.Licensing;
using Remote.Sessions;

namespace Remote.App;

/// <summary>
/// Asks what to make a new connection to. Each kind is a tile with its picture on it; the ones this
/// licence does not cover say so on the tile.
/// </summary>
sealed class ConnectionKindDialog : Form
{
    /// <summary>The kinds of remote computer, the one most often wanted first.</summary>
    static readonly (SessionProtocol Kind, string What)[] Remote =
    {
        (SessionProtocol.Ssh, "A terminal on the server, and its files"),
        (SessionProtocol.Rdp, "A Windows desktop"),
        (SessionProtocol.Vnc, "A VNC server's desktop"),
        (SessionProtocol.Link, "Via a Gateway, or direct"),
        (SessionProtocol.Editor, "Files of a server, or of this computer"),
    };

    static readonly (SessionProtocol Kind, string What)[] Databases =
    {
        (SessionProtocol.MySql, "A MySQL server"),
        (SessionProtocol.MariaDb, "A MariaDB server"),
        (SessionProtocol.PostgreSql, "A PostgreSQL server"),
        (SessionProtocol.SqlServer, "Microsoft SQL Server"),
        (SessionProtocol.Sqlite, "A database file on this computer"),
    };

    readonly List<RadioButton> _kinds = new();

    /// <summary>A new connection.</summary>
    public ConnectionKindDialog(AppServices services, SessionProtocol chosen = SessionProtocol.Ssh)
    {
        Ui.BeginInit(this, "New connection", 560, 420);
        Controls.Add(Ui.NewLabel("What do you want to connect to?", x: 14, y: 12));

        var licensed = services.License.Entitlements;
        // Only the remote kinds carry the paid-licence note, and Remote Host (Link) is offered only when
        // RemoteHostShown is set.
        var y = Group("A remote computer", Remote.Where(kind => kind.Kind != SessionProtocol.Link || services.RemoteHostShown).ToArray(), 40, kind => licensed.Allows(kind) ? "" : " (paid license)", chosen);

        // The databases begin 12 pixels below where the remote group says it ends.
        Group("A database", Databases, y + 12, _ => "", chosen);

        var ok = Ui.OkCancel(this, "Next >").Ok;
        ok.Click += (_, _) => DialogResult = DialogResult.OK;
        Ui.EndInit(this);
    }

    /// <summary>A copy of a connection that is already there.</summary>
    public ConnectionKindDialog(AppServices services, SessionProfile copied, IReadOnlyList<SessionProtocol> kinds)
    {
        Ui.BeginInit(this, "Duplicate", 560, 172);
        Controls.Add(Ui.NewLabel("What is the copy of " + copied.DisplayName + " to be?", x: 14, y: 12));

        // A kind the same as the copied one is offered as another of the same; any other kind is
        // offered as the editor of the server's files, or as a terminal on the editor's server.
        var offered = kinds.Select(kind => (kind, kind == copied.Protocol ? kind == SessionProtocol.Editor ? "Another editor like this one" : "Another session like this one" : kind == SessionProtocol.Editor ? "The editor of this server's files" : "A terminal on the editor's server")).ToArray();
        var licensed = services.License.Entitlements;

        // The copy's own kind is the one ticked at the start; if it is not among the kinds
        // offered, no tile is ticked.
        Group("", offered, 18, kind => licensed.Allows(kind) ? "" : " (paid license)", copied.Protocol);

        var ok = Ui.OkCancel(this, "Next >").Ok;
        ok.Click += (_, _) => DialogResult = DialogResult.OK;
        Ui.EndInit(this);
    }

    /// <summary>The kind that was chosen.</summary>
    public SessionProtocol Kind => (SessionProtocol)_kinds.First(kind => kind.Checked).Tag!;

    /// <summary>
    /// The kinds the tiles offered, by what each would be called - so that a change to what is offered
    /// here is a change someone looks at, and not the loss of a kind they wanted.
    /// </summary>
    public IReadOnlyList<string> Offered => new List<string>(_kinds.Select(kind => kind.Text.Trim().Split('\n')[0].Trim()));

    /// <summary>Marks the kind that is chosen.</summary>
    public void Choose(SessionProtocol protocol)
    {
        // Ticks exactly one tile, or none when no tile has this kind, in which case reading Kind
        // throws.
        foreach (var kind in _kinds) kind.Checked = (SessionProtocol)kind.Tag! == protocol;
    }

    /// <summary>
    /// Adds one group's tiles under its heading, two to a row, and returns where the next group begins.
    ///
    /// The tiles do not check themselves; a click checks the tile clicked and unchecks all the others,
    /// so that what is shown as chosen agrees with what would be made.
    /// </summary>
    int Group(string heading, (SessionProtocol Kind, string What)[] kinds, int y, Func<SessionProtocol, string> note, SessionProtocol chosen)
    {
        Controls.Add(new Label { Text = heading, Location = new Point(14, y), AutoSize = true, Font = new Font(Ui.BaseFont, FontStyle.Bold) });
        y += 24;

        for (var i = 0; i < kinds.Length; i++)
        {
            var (protocol, what) = kinds[i];

            // The first line of the text is the kind's name, which Offered reads back by splitting
            // at the newline.
            var tile = new RadioButton
            {
                Text = $"  {SessionProfile.ProtocolName(protocol)}\n  {what}{note(protocol)}",
                Appearance = Appearance.Button,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(14 + i % 2 * 268, y + i / 2 * 54),
                Size = new Size(264, 50),
                Image = Glyphs.Of(protocol, Ui.Px(24)),
                ImageAlign = ContentAlignment.MiddleLeft,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                AutoEllipsis = true,
                Checked = protocol == chosen,
                Tag = protocol,
                AutoCheck = false,
            };

            tile.FlatAppearance.BorderColor = Ui.Border;
            tile.FlatAppearance.CheckedBackColor = Ui.Dark ? Color.FromArgb(43, 71, 110) : Color.FromArgb(211, 228, 250);

            // Clicking a tile chooses it, and double-clicking is like OK.
            tile.Click += (_, _) => { foreach (var kind in _kinds) kind.Checked = kind == tile; };
            tile.DoubleClick += (_, _) => DialogResult = DialogResult.OK;

            _kinds.Add(tile);
            Controls.Add(tile);
        }

        // Rows are 54 pixels apart and two tiles share a row, so five tiles take three rows: y + 3
        // * 54.
        return y + (kinds.Length + 1) / 2 * 54;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
    }
}
