using System.Diagnostics;
using System.Runtime.InteropServices;
using Remote.Database;
using Remote.Licensing;
using Remote.Monitoring;
using Remote.Sessions;
using Remote.Ssh;
using Welradex.About;
using Welradex.Licensing;

namespace Remote.App;

#region About: What Welradex Remote is and what the license on this computer does
// What Welradex Remote is — its version, the license on this computer and what it buys, the
// License Agreement it is used under — lives in the one About window every Welradex app shares.
// This is what it shows of Remote: the version, the running build, the data folder, the License
// Agreement, and the license window — which also asks for a key the first time the program starts.
internal sealed class RemoteAbout(MainForm main, AppServices services) : IAboutHost
{
    private readonly MainForm _main = main;
    private readonly AppServices _services = services;

    public ProductInfo Product => Products.Get("remote");

    public string Version { get; init; } = RemoteLicensing.Version;

    /// <summary>
    /// The build day is kept as that calendar day in local time, so the About window shows the same
    /// date wherever it is read.
    /// </summary>
    public DateTimeOffset? Built => Release.BuildDay(Version) is { } day
        ? new DateTimeOffset(DateTime.SpecifyKind(day.UtcDateTime.Date, DateTimeKind.Local))
        : null;

    public string? Details { get; init; } = "Data folder: " + services.Directory;

    public Func<AboutLicense, AboutLicense>? Shown { get; init; }

    public const string KeyPrefix = "REM-";

    public IReadOnlyList<AboutDocument> Documents { get; } =
    [
        new(LicenseAgreement.Text.Title, () => LicenseAgreement.Text.ToPlainText()),
        new("Third-party notices", () => LicenseAgreement.ThirdParty.ToPlainText()),
    ];

    public AboutLicense License()
    {
        var licence = _services.License;
        var current = licence.Current;
        var entitlements = current.Entitlements;
        var signed = current.Signed;
        var periodically = current.Licensed;
        // The check state is only read for an activated license; otherwise the last and next check
        // are left empty.
        var checkState = periodically ? licence.CheckState : null;
        var catalogue = _services.Licensed;
        var licensed = current.Licensed;
        // A license that is activated but not in force shows as Free, matching the trouble line
        // below that says the free license applies.
        var currentTier = current.Valid ? entitlements.TierName : "Free";
        const string trustedScope = "Welradex Remote on this computer";
        var issuedTo = signed?.Licensee;
        string? usedBy = null;
        // The first that holds is shown: an end date, then an updates-until date for a license
        // that is kept, then the renewing kind. No signed license, no line.
        string? nextCheck =
            signed is null ? null :
            signed.LicenseExpiresAt is { } ends ? "Ends " + Day(ends) :
            signed.UpdatesUntil is { } until ? "Yours to keep; updates until " + Day(until) :
            "Renews by itself while it is in good standing";
        var lines = new List<string>
        {
            entitlements.ServersUnlimited
                ? $"Any number of servers ({catalogue.Servers.Count} in the list)"
                : $"{entitlements.Servers} servers ({catalogue.InService.Count} in service)",
            entitlements.Rdp ? "Remote Desktop (RDP)" : "Remote Desktop (RDP): with a paid license",
            entitlements.Vnc ? "VNC" : "VNC: with a paid license",
        };
        // Three cases: activated but not valid, activated and valid (no trouble), and not
        // activated. For the last, whether a license record was ever seen decides between running
        // as the free edition and asking again at the next start.
        string? anyTrouble =
            current.Licensed && !current.Valid ? "The activated license is not in force: " + RemoteLicensing.Explain(current) + ". The free license applies." :
            current.Licensed ? null :
            LicenseRecord.Seen(licence.Directory) ? "No license is activated on this computer: it runs as the free edition." :
            "No license is activated on this computer: the next start asks for one.";
        var result = new AboutLicense(
            licensed,
            currentTier,
            trustedScope,
            issuedTo,
            usedBy,
            nextCheck,
            lines,
            checkState?.LastSuccess,
            checkState?.Due,
            anyTrouble);
        // Shown, where set, may change what the window shows; the license itself is not changed by
        // it.
        return Shown is { } shown ? shown(result) : result;
    }

    public bool ChangeKey(IWin32Window owner)
    {
        using var window = Activation(_services.License, first: false);
        return window.ShowDialog(owner) == DialogResult.OK;
    }

    public async Task<string?> CheckLicenseAsync()
    {
        try { await _services.License.RefreshAsync(); }
        catch (LicenseException failure) { throw new LicenseException(failure.Code, Words(failure)); }
        return _services.License.Current.Valid
            ? "The license was renewed."
            : "The license server no longer licenses this computer: the free license applies.";
    }

    public string? DeactivateQuestion =>
        "Give the license back? Its seat can then be used on another computer, and this one asks for a license the " +
        "next time it starts. The sessions and the data stay where they are.";

    public async Task<string?> DeactivateAsync()
    {
        try { await _services.License.DeactivateAsync(); }
        catch (LicenseException failure) { throw new LicenseException(failure.Code, Words(failure)); }
        return "The license was given back. The next start asks for a license.";
    }

    public bool AutomaticUpdates
    {
        get => _main.AutomaticUpdates;
        set => _main.AutomaticUpdates = value;
    }

    public string? UpdateStatus
    {
        get
        {
            // An update already installed and waiting for a restart is told before the one that
            // was moved to in this run.
            if (_services.Updates.Installed is { } pending)
                return $"Version {pending} is installed and starts with the next launch.";
            // The "updated from" line is left out while updates are stalled.
            return _services.Updates.UpdatedFrom is { } previous && !_services.Updates.Stalled
                ? $"Updated to version {RemoteLicensing.Version} (from {previous})."
                : null;
        }
    }

    public Task<string?> CheckForUpdatesAsync(IWin32Window owner) => _main.CheckForUpdatesAsync(owner);

    // The license window on its own — a copy of the one Help opens, for the start of the program, when no key is held.
    public static ActivationWindow Activation(LicenseManager license, bool first) =>
        new(Products.Get("remote"), KeyPrefix,
            new AboutDocument(LicenseAgreement.Text.Title, () => LicenseAgreement.Text.ToPlainText()),
            LicenseAgreement.IsAccepted(license.Directory),
            async (email, key, cancel) =>
            {
                // "window" and the Windows user name go with the activation; the third argument is
                // always null here.
                try { await license.ActivateAsync(email, key, null, Environment.UserName, "window", cancel); }
                catch (LicenseException failure) { throw new LicenseException(failure.Code, Words(failure)); }
            },
            first: first);

    // The license's own words for a failure, and what can be done about it.
    private static string Words(LicenseException ex) =>
        ex.Message + (RemoteLicensing.Advice(ex.Code) is { } advice ? " " + advice : "");

    /// <summary>
    /// The day is shown in local time and with the month spelled out, such as "March 4, 2025".
    /// </summary>
    private static string Day(DateTimeOffset time) => time.ToLocalTime().ToString("MMMM d, yyyy");
}
#endregion

#region Activity: What the database server is doing — its processor time and memory, and what it is doing now
// What a MySQL server is doing: its connections and the statements being worked on, read over a line of the
// session already in, and — where the session goes through an SSH session to the server it runs on — the
// processor time and memory of its program on that server. Without such a tunnel the statements are still
// there and the summary says why the rest is not.
internal sealed class ActivityPage : DatabasePage
{
    /// <summary>
    /// At 3000 ms the status line reads "again every 3 s".
    /// </summary>
    private const int Every = 3000;  // ms between looks at the server, while the page is in sight
    private DatabaseLine? _line;
    private ServerMonitor? _machine;
    /// <summary>
    /// _looking keeps two looks from running at once, as the timer, the button and the page coming
    /// into sight may all start one. _letGo stops a look that is under way from filling the page
    /// after the session has let go.
    /// </summary>
    private bool _looking, _letGo;
    private MySqlLook? _look;

    // The row that was selected, kept across one fill — one the server still lists stays selected. Null clears.
    private string? _chosen;
    /// <summary>
    /// While the list is being rebuilt, the selection changes it makes must not overwrite the row
    /// that was chosen.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// The splitter is placed only once, so a height the user sets by dragging is kept.
    /// </summary>
    private bool _placed;

    private readonly ToolRow _bar = new();
    private readonly Button _again = ToolRow.Make("Look now", ToolIcon.Refresh);
    private readonly CheckBox _waiting = ToolRow.Check("Waiting ones too", ToolIcon.Users, false);
    private readonly SplitContainer _split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, FixedPanel = FixedPanel.None };
    private readonly SummaryView _summary = new() { Dock = DockStyle.Fill };
    private readonly DataGridView _list = new()
    {
        Dock = DockStyle.Fill,
        ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        RowHeadersVisible = false, BorderStyle = BorderStyle.None,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
        EnableHeadersVisualStyles = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
    };
    private readonly Label _says = new() { Dock = DockStyle.Bottom, Height = Ui.Px(26), TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(Ui.Px(8), 0, 0, 0) };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = Every };
    private readonly ToolTip _tips = new();
    private readonly Font _bold = new(Ui.BaseFont, FontStyle.Bold);
    private readonly MySqlActivity _activity = new();
    /// <summary>
    /// Why the processor time and memory cannot be shown; empty while they can.
    /// </summary>
    private string _unseen = "";

    public ActivityPage(DatabaseView view, AppServices services, string database) : base(view, services, database)
    {
        _bar.Add(_again, _waiting);
        foreach (var (header, width) in new[] { ("Id", 70), ("User", 110), ("From", 150), ("Database", 110),
                                 ("Doing", 90), ("For", 70), ("State", 160), ("Statement", 620) })
            _list.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, Width = Ui.Px(width), SortMode = DataGridViewColumnSortMode.NotSortable });
        _list.Columns[^1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _list.Columns[0].DefaultCellStyle.Alignment = _list.Columns[5].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _list.BackgroundColor = SystemColors.Window;
        _list.GridColor = Ui.Border;
        _list.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Ui.Surface, ForeColor = SystemColors.WindowText, SelectionBackColor = Ui.Surface, SelectionForeColor = SystemColors.WindowText, Font = _bold,
        };
        _list.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = SystemColors.Window, ForeColor = SystemColors.WindowText, Font = Ui.BaseFont,
        };
        _list.ColumnHeadersHeight = Ui.Px(26);
        _list.RowTemplate.Height = Ui.Px(24);
        _list.ContextMenuStrip = Menu();
        TypeToFind.Attach(_list);

        _split.Panel1.Controls.Add(_summary);
        _split.Panel2.Controls.Add(_list);
        Controls.Add(_split);
        Controls.Add(_says);
        Controls.Add(_bar);
        _tips.SetToolTip(_again, "Looks at the server now, not at the next look");
        _tips.SetToolTip(_waiting, "Lists the connections that are waiting for their next statement as well");

        _again.Click += (_, _) => _ = LookAsync();
        _waiting.CheckedChanged += (_, _) => List();
        // A right click makes the row under it the current one, so that is the row the menu copies from.
        _list.CellMouseDown += (_, e) => { if (e is { Button: MouseButtons.Right, RowIndex: >= 0 }) _list.CurrentCell = _list.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)]; };
        // The Id cell holds text, so _chosen is kept as the Id in invariant digits, the form List
        // compares it with.
        _list.SelectionChanged += (_, _) => { if (!_filling) _chosen = _list.SelectedRows.Count > 0 ? _list.SelectedRows[0].Cells[0].Value as string : null; };
        _timer.Tick += (_, _) => _ = LookAsync();
        VisibleChanged += (_, _) => { if (Visible) _ = LookAsync(); };
        _summary.Tell(null, "Looking at the server...");
        Call("Activity");
    }

    public override PageMark Mark => PageMark.Remote;
    public override string Tip => "What the server is doing: its processor time, memory, connections and statements";

    public string Summary => _summary.Text;
    public int Listed => _list.Rows.Count;

    // Looks at the server now, rather than at the next look.
    public Task Look() => LookAsync();

    public override void Connected()
    {
        _letGo = false;
        _timer.Start();
        _ = LookAsync();
    }

    public override async Task LetGoAsync()
    {
        _letGo = true;
        _timer.Stop();
        // The monitor rides on the line's tunnel, so it is dropped before the line is closed.
        _machine = null;
        if (_line is not { } line) return;
        // _line is cleared before the await, so a look that starts meanwhile opens a new line
        // rather than using the one being closed.
        _line = null;
        await Close(line);
    }

    private static async Task Close(DatabaseLine line)
    {
        try { await line.DisposeAsync(); }
        catch (Exception ex) when (ex is DatabaseException or IOException or SshException or InvalidOperationException) { }
    }

    // Visible, with a handle, and on a form that is not minimized.
    private bool InSight => Visible && IsHandleCreated && FindForm() is { } form && form.WindowState != FormWindowState.Minimized;

    private async Task LookAsync()
    {
        // A look is skipped while one is running, after letting go, while the page is out of
        // sight, or while the view is not connected. The timer keeps running, so the next tick
        // tries again.
        if (_looking || _letGo || !InSight || !View.IsConnected) return;
        _looking = true;
        try
        {
            // The one 20-second limit covers opening the line, the statements and the machine
            // together.
            using var patience = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            if (_line is null)
            {
                // One line is opened and kept across looks. The machine is decided only when it is
                // opened, and again after a failure drops it.
                _line = await View.NewLineAsync(Database, patience.Token);
                (_machine, _unseen) = Machine(_line);
            }
            var look = await _activity.LookAsync(_line.Connection, patience.Token);
            (ProgramGroup Group, ServerSnapshot Box, ServerFacts Facts)? program = null;
            if (_machine is { } machine)
            {
                try
                {
                    var box = await machine.LookAsync(patience.Token);
                    var described = machine.Facts;
                    if (!described.Linux)
                    {
                        // The tunnel's server is up and is no Linux: what it is gets said, and the machine is not looked at again.
                        _unseen = "Its processor time and memory are not known: the server it runs on (" + described.Host + ") is no Linux, which is what is read here.";
                        // Dropping the monitor means the message set here stays for every later
                        // look on this line.
                        _machine = null;
                    }
                    else if (ProgramGroup.Of(box.Processes).FirstOrDefault(group => MySqlActivity.Programs.Contains(group.Name)) is { } own)
                        program = (own, box, described);
                    else _unseen = $"Its processor time and memory are not known: no {string.Join(" or ", MySqlActivity.Programs)} runs on {described.Host}, the server the SSH tunnel goes to.";
                }
                catch (Exception ex) when (ex is SshException or IOException or InvalidOperationException)
                {
                    // A machine that fails is not tried again on this line; the statements keep
                    // being read.
                    _unseen = "Its processor time and memory are not known: the server the SSH tunnel goes to could not be looked at (" + ex.Message + ").";
                    _machine = null;
                }
            }
            // The session may have let go during the awaits; nothing is drawn then.
            if (_letGo) return;
            _look = look;
            _summary.Tell(MySqlActivity.Summary(look, program, _unseen, DateTime.Now), "");
            List();
        }
        catch (Exception ex) when (ex is DatabaseException or IOException or SshException or InvalidOperationException or OperationCanceledException)
        {
            // A line that failed is closed and dropped, so the next look opens a new one.
            if (_line is { } line) { _line = null; await Close(line); }
            if (!_letGo)
            {
                Say("The server could not be looked at: " + ex.Message + (ex is DatabaseException { Code.Length: > 0 } coded ? "  (" + coded.Code + ")" : ""), bad: true);
                // The summary says the look failed only before any look has worked; after that,
                // the last summary stays, and the failure goes on the status line.
                if (_look is null) _summary.Tell(null, "The server could not be looked at: " + ex.Message);
            }
        }
        finally { _looking = false; }
    }

    // The server's processor time and memory, which MySQL does not report: read from the server it runs on, through
    // the session's own SSH session. An SSH session to a server other than the database's own is not used.
    private (ServerMonitor? Machine, string Unseen) Machine(DatabaseLine line)
    {
        if (line.Tunnel is not { } tunnel) return (null, "Its processor time and memory are not known: MySQL does not say them. They are read from the server it runs on, where the session goes through an SSH session to that server (Through SSH, in the session's settings).");
        var host = View.Profile.Host.Trim();
        // A database host that is empty or a loopback name is taken to be the tunnel's own server.
        // Any other name must match the tunnel's host, without regard to case or surrounding
        // spaces, or the machine read would be some other server's.
        if (host.Length > 0 && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase) && host != "127.0.0.1" && host != "::1" && host != "[::1]"
                            && !host.Equals(tunnel.Profile.Host.Trim(), StringComparison.OrdinalIgnoreCase))
            return (null, "Its processor time and memory are not known: MySQL does not say them. They are read from the server it runs on, " +
                          $"and the SSH session's server ({tunnel.Profile.Host}) is not the one it runs on ({host}).");
        return (new ServerMonitor(tunnel), "");
    }

    // The statements, from its last look — rebuilt on each look and on the waiting box's change, with the row that
    // was selected selected again where the server still lists it.
    private void List()
    {
        if (_look is not { } look) return;
        // Busy ones come first, the longest running first, and then by Id so the order stays
        // steady between looks.
        var rows = look.Processes.Where(process => _waiting.Checked || process.Busy).OrderByDescending(process => process.Busy)
                               .ThenByDescending(process => process.Time).ThenBy(process => process.Id).ToList();
        _filling = true;
        _list.Rows.Clear();
        DataGridViewRow? kept = null;
        foreach (var process in rows)
        {
            var i = _list.Rows.Add(process.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), process.User, process.Host, process.Database, process.Command,
                PlainWords.Short(TimeSpan.FromSeconds(process.Time)), process.State, string.Join(' ', process.Statement.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)));
            // A busy statement running 60 seconds or more is shown in red; waiting connections are
            // muted.
            if (process.Busy && process.Time >= 60) _list.Rows[i].DefaultCellStyle.ForeColor = Ui.Bad;
            else if (!process.Busy) _list.Rows[i].DefaultCellStyle.ForeColor = Ui.Muted;
            if (process.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == _chosen) kept = _list.Rows[i];
        }
        if (kept is not null) _list.CurrentCell = kept.Cells[0];
        else { _list.CurrentCell = null; _list.ClearSelection(); }
        _filling = false;
        var busy = look.Processes.Count(process => process.Busy);
        Say($"{look.Processes.Count:N0} connection{(look.Processes.Count == 1 ? "" : "s")}, {busy:N0} doing something - " +
            $"looked at {DateTime.Now:HH:mm:ss}, again every {Every / 1000} s while this page is in sight" +
            (look.Processes.Count <= 1 ? "   -   only this user's own are listed without the PROCESS privilege" : ""));
    }

    private void Say(string text, bool bad = false)
    {
        _says.ForeColor = bad ? Ui.Bad : SystemColors.ControlText;
        _says.Text = text;
    }

    // The selected statement on the clipboard — the whole of it, where the list shows it on one line.
    private ContextMenuStrip Menu()
    {
        var menu = new ContextMenuStrip();
        var copy = menu.Items.Add("Copy the statement", null, (_, _) =>
        {
            if (_list.CurrentRow?.Cells[^1].Value is not string text || text.Length == 0) return;
            // It copies the statement from the last look, found by Id, which keeps its line
            // breaks; the cell's one-line text is used only if that is gone.
            var statement = _look?.Processes.FirstOrDefault(process => process.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == _list.CurrentRow.Cells[0].Value as string)?.Statement;
            // The clipboard can be held by another program; a copy that fails is just dropped.
            try { Clipboard.SetText(statement is { Length: > 0 } ? statement : text); } catch (ExternalException) { }
        });
        menu.Opening += (_, e) => copy.Enabled = _list.CurrentRow?.Cells[^1].Value is string text && text.Length > 0;
        return menu;
    }

    // The first time the page has its height, the summary gets 13/20 of it and the statements the rest.
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Heights of 300 scaled pixels or less are passed over, as a page that is not yet laid out
        // has no useful height. With 600 pixels, the summary gets 390.
        if (!_placed && _split.Height > Ui.Px(300))
        {
            _placed = true;
            _split.SplitterDistance = _split.Height * 13 / 20;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _tips.Dispose();
            _bold.Dispose();
        }
        base.Dispose(disposing);
    }
}
#endregion
