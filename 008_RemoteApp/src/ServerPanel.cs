/*
 * Watches a Linux server over a remote session and shows what it finds on four pages: a summary,
 * processes grouped by program, systemd services with a live journal of the selected one, and who
 * is signed in. Attach creates a ServerMonitor and starts a 500 ms UI timer. Each Tick may start
 * LookAsync, which reads the facts, then a snapshot, and now and then the services. It stores them
 * in fields, and Fill redraws the open page from them while ShowFoot writes the status line. The
 * journal is followed only while the Services page is in sight with a service selected. Its lines
 * arrive on another thread, are batched under a lock and are written out on the UI thread. After
 * each await, turn counters and a reference check on _monitor drop any result that belongs to an
 * earlier selection or connection.
 */
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using Remote.Files;
using Remote.Monitoring;
using Remote.Sessions;
using Remote.Ssh;
using Remote.Terminal;

namespace Remote.App;

/// <summary>
/// What a Linux server is and what it is doing: a summary, the programs, the services with the
/// journal of the one that is selected, and who is signed in. It is one of a session's tabs, and
/// looks at the server over the session it was opened in.
/// </summary>
internal sealed class ServerPanel : UserControl
{
    /// <summary>
    /// Milliseconds between looks once the first two are done. It is also the figure shown in the
    /// footer, and Open uses it to decide when the services are due again.
    /// </summary>
    private const int Every = 3000;

    /// <summary>How often the list of services is asked again.</summary>
    private const int ServicesEvery = 15000;

    /// <summary>How many lines of the followed journal are kept on the screen: the oldest go.</summary>
    private const int JournalKept = 3000;

    /// <summary>How many seconds a look is given before it is called failed.</summary>
    private const int Patience = 20;

    /// <summary>The pages of the screen: chosen, one at a time, by the row of buttons across the top.</summary>
    private enum Page { Summary, Programs, Services, SignedIn }

    /// <summary>
    /// Used here only to write a log line after each service action or clean-up of the logs.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Supplies Host as the server's name when the facts carry none, and Target as the prefix of
    /// the log lines.
    /// </summary>
    private readonly SessionProfile _profile;
    private readonly ToolRow _tools;
    /// <summary>
    /// The index of each button equals its Page value: _tabs[(int)Page.Services] is the Services
    /// button, so this order must follow the enum.
    /// </summary>
    private readonly RadioButton[] _tabs;
    private readonly Button _refresh;
    private readonly Button _start;
    private readonly Button _stop;
    private readonly Button _restart;
    private readonly Button _cleanLogs;
    private readonly ToolTip _tips;
    /// <summary>
    /// When checked, ServiceRows lists stopped services too; otherwise only those running or
    /// failed.
    /// </summary>
    private readonly CheckBox _all;
    /// <summary>
    /// The filter text used by Found on the Programs and Services pages; the Signed in page does
    /// not apply it.
    /// </summary>
    private readonly TextBox _find;
    /// <summary>
    /// The status line: the last message given to Say, or else a summary of the open page with
    /// processor and memory.
    /// </summary>
    private readonly Label _foot;
    private readonly SummaryView _summary;
    private readonly RowList _programs;
    private readonly RowList _serviceList;
    private readonly RowList _logins;
    private readonly SplitPanes _split;
    private readonly Label _journalHead;
    private readonly TextBox _journal;
    /// <summary>
    /// Fires every 500 ms on the UI thread; Tick decides on each turn whether a look is actually
    /// started.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clock;
    /// <summary>The programs whose processes are shown one by one.</summary>
    private readonly HashSet<string> _open = new(StringComparer.Ordinal);
    private Page _page;
    /// <summary>
    /// Null while detached. LookAsync compares it by reference after each await, so a look begun
    /// for an earlier attachment drops its result.
    /// </summary>
    private ServerMonitor? _monitor;
    /// <summary>
    /// Cancelled by Detach and Dispose; every request and the journal opening are tied to its
    /// token.
    /// </summary>
    private CancellationTokenSource? _life;
    private ServerFacts? _facts;
    /// <summary>
    /// The last snapshot. Fill and ShowFoot draw nothing page-specific until both this and _facts
    /// are set.
    /// </summary>
    private ServerSnapshot? _look;
    /// <summary>
    /// Null until the services are first read; it keeps the previous list between looks that do not
    /// read them again.
    /// </summary>
    private IReadOnlyList<ServerService>? _serviceRows;
    /// <summary>
    /// The journal feed being followed. Unfollow takes it out with Interlocked.Exchange, so each
    /// feed is disposed once.
    /// </summary>
    private JournalFeed? _feed;
    /// <summary>
    /// The unit whose journal is shown, or "" when none. Follow compares it with Wanted to decide
    /// whether anything must change.
    /// </summary>
    private string _journalOf = "";
    private string _said = "";
    /// <summary>
    /// Non-empty once looking has stopped for good, for example on a server that is not Linux. Tick
    /// returns early while it is set, and Attach clears it.
    /// </summary>
    private string _stopped = "";
    /// <summary>
    /// True while a look is in flight, so the clock does not start a second one on top of it.
    /// </summary>
    private bool _looking;
    /// <summary>
    /// True while a service action or a clean-up is in flight. It disables the buttons and turns
    /// away a second request.
    /// </summary>
    private bool _working;
    /// <summary>
    /// Makes the next look read the services whatever the 15-second interval says.
    /// </summary>
    private bool _servicesDue;
    /// <summary>
    /// Whether the height that is shared between the list and the journal has been given to them:
    /// given once, when the page can really be measured.
    /// </summary>
    private bool _sized;
    /// <summary>Whether a delivery to the screen is already on its way: every line written to the journal arrives on another thread.</summary>
    private bool _flushing;
    /// <summary>The last journal lines, not yet delivered: they are spliced into the text once, every so often, not one call for each line while they stream in.</summary>
    private readonly List<string> _arrived = [];
    /// <summary>
    /// Environment.TickCount64 when the last look ended. Zero makes the next Tick look at once.
    /// </summary>
    private long _lookedAt;
    private long _servicesAt;
    /// <summary>
    /// When a passing message was said. It stays 0 for kept messages, which Tick therefore does not
    /// clear.
    /// </summary>
    private long _saidAt;
    /// <summary>
    /// Counts successful looks: the first two come one second apart so the screen fills quickly.
    /// </summary>
    private int _looks;
    /// <summary>
    /// Raised by every Unfollow and every journal opening. Lines and feeds that carry an older turn
    /// are dropped.
    /// </summary>
    private int _journalTurn;
    /// <summary>
    /// Lets FollowSoon act only on the last of several quick selection changes.
    /// </summary>
    private int _followTurn;
    /// <summary>
    /// Lines in the journal box since it was cleared or last cut down, compared with JournalKept.
    /// </summary>
    private int _journalLines;

    /// <summary>
    /// Builds the controls and wires their events. Nothing is read from the server before Attach,
    /// because Tick returns while _monitor is null.
    /// </summary>
    public ServerPanel(AppServices services, SessionProfile profile)
    {
        _services = services;
        _profile = profile;
        _tabs =
        [
            ToolRow.Toggle("Summary", ToolIcon.Info),
            ToolRow.Toggle("Programs", ToolIcon.Fields),
            ToolRow.Toggle("Services", ToolIcon.Options),
            ToolRow.Toggle("Signed in", ToolIcon.Users),
        ];
        // Checked before the handlers below are attached, so this does not call Open; the Open at
        // the end of the constructor does.
        _tabs[0].Checked = true;

        for (var page = 0; page < _tabs.Length; page++)
        {
            // A for loop shares one variable across iterations, so each handler needs its own copy
            // to open the right page.
            var index = page;
            // CheckedChanged fires for the button going off as well as the one coming on; only the
            // one coming on opens its page.
            _tabs[page].CheckedChanged += (sender, _) => { if (((RadioButton)sender!).Checked) Open((Page)index); };
        }

        _tools = new ToolRow();
        _tools.Add(_tabs);
        _tools.Gap();
        _refresh = ToolRow.Make("Refresh", ToolIcon.Refresh);
        _cleanLogs = ToolRow.Make("Clean up logs", ToolIcon.Clear);
        _tools.Add(_refresh, _cleanLogs);
        _tools.Gap();
        _start = ToolRow.Make("Start", ToolIcon.Run);
        _stop = ToolRow.Make("Stop", ToolIcon.Stop);
        _restart = ToolRow.Make("Restart", ToolIcon.Restart);
        _all = ToolRow.Check("Stopped ones too", ToolIcon.None, false);
        _find = new TextBox { PlaceholderText = "Find", Width = Ui.Px(200) };
        _tools.Add(_start, _stop, _restart, _all, _find);
        _tools.Stretched = _find;

        // Refresh reads the services as well, not only the snapshot.
        _refresh.Click += (_, _) => LookNow(true);
        _cleanLogs.Click += (_, _) => CleanLogsAsync();
        _tips = new ToolTip();
        _tips.SetToolTip(_cleanLogs, "Removes all but the last hour of the journal, and the old logs that were rotated already under /var/log - as root, through sudo");
        _start.Click += (_, _) => ControlAsync(ServiceAction.Start);
        _stop.Click += (_, _) => ControlAsync(ServiceAction.Stop);
        _restart.Click += (_, _) => ControlAsync(ServiceAction.Restart);
        // Both the check box and the Find box redraw from the data already held, without asking
        // the server.
        _all.CheckedChanged += (_, _) => Fill();
        _find.TextChanged += (_, _) => Fill();

        _foot = new Label
        {
            Dock = DockStyle.Bottom,
            Height = Ui.Px(24),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(Ui.Px(8), 0, 0, 0),
            BackColor = Ui.Surface,
            UseMnemonic = false,
        };

        _summary = new SummaryView { Dock = DockStyle.Fill };

        // Sorted at first by the Processor column (index 3), highest first.
        _programs = new RowList { Dock = DockStyle.Fill, Visible = false, Order = (3, true) };
        _programs.SetColumns([
            new RowList.Column("Name", 210, false),
            new RowList.Column("Number", 70, true),
            new RowList.Column("User", 120, false),
            new RowList.Column("Processor", 96, true),
            new RowList.Column("Memory", 90, true),
            new RowList.Column("Part of", 130, false),
            new RowList.Column("Running for", 96, false),
            new RowList.Column("Started with", 300, false),
        ]);
        _programs.Empty = "Looking at the server...";
        // Only group rows carry a string Key. Remove returns false when the name was not open, and
        // then it is added, so each click flips the group between open and closed.
        _programs.Toggled += row =>
        {
            if (row.Key is string name && !_open.Remove(name))
                _open.Add(name);
            Fill();
        };
        _programs.OrderChanged += Fill;
        _programs.ContextMenuStrip = ProgramMenu();

        // Sorted at first by the State column, which uses Order below: failed services come first.
        _serviceList = new RowList { Dock = DockStyle.Fill, Order = (1, false) };
        _serviceList.SetColumns([
            new RowList.Column("Service", 230, false),
            new RowList.Column("State", 110, false),
            new RowList.Column("Starts with the server", 150, false),
            new RowList.Column("Processor", 96, true),
            new RowList.Column("Memory", 90, true),
            new RowList.Column("For", 96, false),
            new RowList.Column("What it is", 300, false),
        ]);
        _serviceList.Empty = "Looking at the server...";
        _serviceList.OrderChanged += Fill;
        // Buttons follow the selection at once; the journal follows 250 ms after the selection
        // stops moving.
        _serviceList.SelectionChanged += () =>
        {
            ShowButtons();
            FollowSoon();
        };
        _serviceList.ContextMenuStrip = ServiceMenu();

        // Column -1 means no sort: the rows stay in the order the server gave them.
        _logins = new RowList { Dock = DockStyle.Fill, Visible = false, Order = (-1, false) };
        _logins.SetColumns([
            new RowList.Column("User", 150, false),
            new RowList.Column("From", 190, false),
            new RowList.Column("Terminal", 200, false),
            new RowList.Column("Since", 180, false),
            new RowList.Column("Running", 300, false),
        ]);
        _logins.Empty = "Looking at the server...";
        _logins.OrderChanged += Fill;

        // The journal of the service that is selected, under the list of the services.
        _journalHead = new Label
        {
            Dock = DockStyle.Top,
            Height = Ui.Px(24),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(Ui.Px(8), 0, 0, 0),
            BackColor = Ui.Surface,
            UseMnemonic = false,
            Text = "The journal of the service that is selected",
        };
        _journal = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 9),
            BackColor = SystemColors.Window,
        };
        _split = new SplitPanes
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            Visible = false,
        };
        _split.Panel1.Controls.Add(_serviceList);
        // The Fill control is added before the Top one because WinForms docks the last-added
        // control first; the head then takes the top strip and the journal takes the rest.
        _split.Panel2.Controls.Add(_journal);
        _split.Panel2.Controls.Add(_journalHead);
        // The height that is shared between them is given once, when there is room for it to mean something.
        _split.SizeChanged += (_, _) => SizeJournal();

        // The same rule holds here: the tool row and the footer are added last so they are docked
        // to their edges before the Fill pages take what is left.
        Controls.Add(_summary);
        Controls.Add(_programs);
        Controls.Add(_split);
        Controls.Add(_logins);
        Controls.Add(_foot);
        Controls.Add(_tools);

        // The summary shows this until the first look has been drawn.
        _summary.Tell(null, "Looking at the server...");

        // The clock looks at the server on the panel's own thread.
        _clock = new System.Windows.Forms.Timer { Interval = 500 };
        _clock.Tick += (_, _) => Tick();
        // _page is already Summary, so this only sets visibility and the toolbar; no message is
        // cleared.
        Open(Page.Summary);
    }

    // -- the connection ----------------------------------------------------------------------

    /// <summary>Start looking at the server over the session.</summary>
    public void Attach(RemoteSession session)
    {
        // Drops any earlier monitor, its cancellation and its journal, without a footer message
        // because the reason is empty.
        Detach("");
        _life = new CancellationTokenSource();
        // A look still running for the old monitor now fails its ReferenceEquals check and is
        // ignored.
        _monitor = new ServerMonitor(session);
        // With no looks yet and _lookedAt at 0, the Tick below looks immediately, and the next
        // look follows one second later.
        _looks = 0;
        _lookedAt = 0;
        // The first look reads the services too.
        _servicesDue = true;
        // A new session is looked at again even if the previous one had stopped for good.
        _stopped = "";
        _clock.Start();
        // Looks now rather than waiting up to 500 ms for the clock.
        Tick();
    }

    /// <summary>Forgetting the server: the session's connection went, or the tab was closed.</summary>
    public void Detach(string reason)
    {
        _clock.Stop();
        // Cancels a look, an action or a journal opening in flight. Because _monitor is null
        // afterwards, LookAsync's error handler stays silent.
        _life?.Cancel();
        _life = null;
        _monitor = null;
        Unfollow();
        // Kept, so Tick does not clear it after 12 seconds.
        if (reason.Length > 0) Say(reason + " - what is shown is as it was then.", keep: true);
        // With _monitor null, every button that needs the server is disabled.
        ShowButtons();
    }

    /// <summary>Whether there is a server to look at.</summary>
    public bool Attached
        => _monitor is not null;

    // -- looking -----------------------------------------------------------------------------

    private bool InSight
        => Visible && IsHandleCreated
        && FindForm() is { WindowState: not FormWindowState.Minimized };

    /// <summary>The clock's turn: look at the server, when there is a reason to.</summary>
    private void Tick()
    {
        // Detached or stopped for good: there is nothing to do.
        if (_monitor is null || _stopped.Length > 0) return;
        // While hidden or minimized, nothing is read and the journal is dropped. OnVisibleChanged
        // posts a Tick to pick up again, and Follow reopens the journal.
        if (!InSight)
        {
            Unfollow();
            return;
        }

        // The interval runs from the end of the previous look, because _lookedAt is set in
        // LookAsync's finally. For example, looks taking 2 s leave about 5 s from start to start.
        // Ticks come every 500 ms, so a look may start up to half a second late.
        if (!_looking && Environment.TickCount64 - _lookedAt >= (_looks < 2 ? 1000 : Every))
            _ = LookAsync();

        // A passing message is cleared about 12 s after it was said; kept ones, with _saidAt at 0,
        // stay.
        if (_said.Length > 0 && _saidAt > 0 && Environment.TickCount64 - _saidAt > 12000)
            Say("");
        // Called on every turn so the journal starts or stops as the page, the selection or the
        // visibility changes.
        Follow();
    }

    /// <summary>The Refresh button: look again now, and, asked, the services as well.</summary>
    public void LookNow(bool services)
    {
        // The bitwise or keeps an earlier request for the services from being lost to a later call
        // with false.
        _servicesDue |= services;
        _lookedAt = 0; // the rate limit does not stand against a man asking
        // A look already in flight is not doubled: Tick still checks _looking.
        Tick();
    }

    /// <summary>
    /// Reads the facts first, since they decide whether to go on, then the snapshot, then the
    /// services when due. All three share one deadline of Patience seconds.
    /// </summary>
    private async Task LookAsync()
    {
        // Captured locally so the checks after each await can tell whether this monitor is still
        // the current one.
        if (_monitor is not { } monitor || _life is not { } life) return;
        _looking = true;
        // Cancelled either by Detach, through life, or when Patience runs out; the catch below
        // tells the two apart by life.IsCancellationRequested.
        using var patience = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
        patience.CancelAfter(TimeSpan.FromSeconds(Patience));
        try
        {
            var facts = await monitor.FactsAsync(patience.Token);
            if (!ReferenceEquals(monitor, _monitor)) return;
            _facts = facts;
            ShowButtons();
            // Not Linux: looking stops for good, with the name the server gives itself when there
            // is one.
            if (!facts.Linux)
            {
                Stop($"This panel reads what a Linux keeps about itself, and {_profile.Host} is none" + (facts.System.Length > 0 ? " (it says it is " + facts.System + ")" : "") + ".");
                return;
            }

            var look = await monitor.LookAsync(patience.Token);
            IReadOnlyList<ServerService>? services = null;
            var now = Environment.TickCount64;
            // Read when asked for, or when 15 s have passed while Summary or Services is open.
            // Without systemd they are not read, and _serviceRows stays null.
            if (facts.Systemd && (_servicesDue || ((_page is Page.Summary or Page.Services) && now - _servicesAt >= ServicesEvery)))
            {
                _servicesDue = false;
                services = await monitor.ServicesAsync(look.Up, patience.Token);
                // Stamped with the time taken before the services were read, so the next 15 s
                // count from the request.
                _servicesAt = now;
            }
            if (!ReferenceEquals(monitor, _monitor)) return;

            _look = look;
            // Null here means the services were not read this time, so the previous list is kept.
            if (services is not null) _serviceRows = services;
            _looks++;
            // The timeout message is said with keep, so _saidAt is 0. It is cleared on the next
            // good look by matching how it ends.
            if (_saidAt == 0 && _said.EndsWith("it is asked again.", StringComparison.Ordinal)) Say("");
            Fill();
        }
        catch (SshCommandsUnavailableException exception)
        {
            // The session cannot run commands, so looking stops for good. The message is reworded
            // only when it contains that phrase.
            Stop(exception.Message.Replace("so its files cannot be reached without SFTP", "so it cannot be looked at"));
        }
        catch (Exception exception) when (exception is SshException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            // Passing failures are shown and the next Tick tries again. They stay silent when the
            // monitor was replaced or Detach cancelled the work. A timeout is told as one in plain
            // words.
            if (ReferenceEquals(monitor, _monitor) && !life.IsCancellationRequested)
                Say(exception is OperationCanceledException
                    ? $"The server did not answer within {Patience} seconds; it is asked again."
                    : exception.Message, keep: true);
        }
        finally
        {
            // Runs after early returns as well, so _looking is always released and the interval
            // counts from here.
            _looking = false;
            _lookedAt = Environment.TickCount64;
        }
    }

    /// <summary>Looking stops for good: why is shown in place of every page.</summary>
    private void Stop(string why)
    {
        // Tick and Wanted both test _stopped, so looking and the journal stop.
        _stopped = why;
        _summary.Tell(null, why);
        // Each list shows the reason in place of its rows.
        _programs.Empty = _serviceList.Empty = _logins.Empty = why;
        _programs.SetRows([]);
        _serviceList.SetRows([]);
        _logins.SetRows([]);
        Say("");
    }

    private void Open(Page page)
    {
        // Changing page clears the footer message only while attached, so the reason for a detach
        // stays in view.
        if (page != _page && _monitor is not null) Say("");
        _page = page;
        _summary.Visible = page == Page.Summary;
        _programs.Visible = page == Page.Programs;
        _split.Visible = page == Page.Services;
        _logins.Visible = page == Page.SignedIn;
        var services = page == Page.Services;
        // Start, Stop, Restart and the check box belong to the Services page; Find belongs to
        // Programs and Services.
        _tools.Show(_start, services);
        _tools.Show(_stop, services);
        _tools.Show(_restart, services);
        _tools.Show(_all, services);
        _tools.Show(_find, page is Page.Programs or Page.Services);
        if (services)
        {
            // If the services were last read more than 3 s ago they are read on the next look. For
            // example, read 5 s ago they are due; read 2 s ago they are not.
            _servicesDue |= Environment.TickCount64 - _servicesAt > Every;
            SizeJournal();
        }
        Fill();
        ShowButtons();
        Follow();
    }

    /// <summary>
    /// The height that is shared between the list of the services and their journal, given once there
    /// is room to share: more of it to the list.
    /// </summary>
    private void SizeJournal()
    {
        // Done once, and only when the split is visible and taller than 260 scaled pixels, so a
        // later drag by the user is not undone. For example, a height of 600 gives the list 348.
        if (!_sized && _split.Visible && _split.Height > Ui.Px(260))
        {
            _split.SplitterDistance = _split.Height * 58 / 100;
            _sized = true;
        }
    }

    /// <summary>
    /// Without keep, the message is timestamped and Tick clears it about 12 s later. An empty text
    /// clears the footer back to the page summary.
    /// </summary>
    private void Say(string text, bool keep = false)
    {
        _said = text;
        _saidAt = text.Length > 0 && !keep ? Environment.TickCount64 : 0;
        ShowFoot();
    }

    private void ShowFoot()
    {
        // A message, when there is one, takes the whole footer.
        if (_said.Length > 0) { _foot.Text = _said; return; }
        if (_look is not { } look || _facts is not { } facts)
        {
            // Before the first look there is nothing to summarize; once stopped, the pages already
            // show the reason.
            _foot.Text = _stopped.Length > 0 ? "" : "Looking at the server...";
            return;
        }

        // Kernel threads are left out of the Programs count. On Services, 40 running of 120 with 2
        // failed reads "40 of 120 services running, 2 failed". Until the services are read, the
        // host name is shown instead.
        var what = _page switch
        {
            Page.Programs => $"{look.Processes.Count(process => !process.Kernel)} processes of {ProgramGroup.Of(look.Processes.Where(process => !process.Kernel)).Count} programs",
            Page.Services when _serviceRows is { } rows =>
                $"{rows.Count(service => service.Running)} of {rows.Count} services running"
                + (rows.Count(service => service.Failed) is { } failed and > 0 ? $", {failed} failed" : ""),
            Page.SignedIn => $"{look.Logins.Count} signed in",
            _ => facts.Host,
        };
        // Memory is MemoryUsed * 100 / Memory: 2 GiB used of 8 GiB gives 25. A zero total gives 0
        // rather than a division by zero. A NaN processor figure shows as "...".
        _foot.Text = $"{what}   -   processor {(double.IsNaN(look.Processor) ? "..." : PlainWords.Percent(look.Processor))}, memory {PlainWords.Percent(look.Memory > 0 ? look.MemoryUsed * 100.0 / look.Memory : 0)}   -   as of {look.At.ToLocalTime():HH:mm:ss}, looked at every {Every / 1000} seconds";
    }

    // -- the screen --------------------------------------------------------------------------

    private bool Found(params string[] texts)
    {
        // An empty Find matches everything. Otherwise the text matches if any of the given texts
        // contains it, ignoring case.
        var wanted = _find.Text.Trim();
        return wanted.Length == 0 || texts.Any(text => text.Contains(wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Showing what has been looked at on the page that is open.</summary>
    private void Fill()
    {
        // The footer is brought up to date even when nothing has been looked at yet.
        ShowFoot();
        if (_look is not { } look || _facts is not { } facts) return;
        switch (_page)
        {
            case Page.Summary:
                // The services list may still be null here; it is passed as it stands.
                _summary.Tell(ServerSummary.Of(facts, look, _serviceRows, DateTime.Now), "");
                break;

            case Page.Programs:
                // With data in hand, an empty list can only come from the Find filter.
                _programs.Empty = "No program has that in its name or its command.";
                _programs.SetRows(ProgramRows(look));
                break;

            case Page.Services:
                // Three cases: no systemd, services not read yet, or nothing matches the filter.
                _serviceList.Empty = !facts.Systemd ? "This server has no systemd: its services are not listed here."
                    : _serviceRows is null ? "Reading the services..."
                    : "No service has that in its name.";
                _serviceList.SetRows(ServiceRows(look));
                // Buttons are recomputed from the service behind the selected row now that the
                // rows have been replaced.
                ShowButtons();
                break;

            case Page.SignedIn:
                _logins.Empty = "Nobody is signed in.";
                // The key pairs user and terminal. The row's index is added only when there is no
                // terminal, so several such sessions of one user still get distinct keys. An empty
                // From on a tty terminal is told as the server itself.
                IEnumerable<RowList.Row> signedIn = look.Logins.Select((login, index) => new RowList.Row(
                    (login.User, login.Terminal, login.Terminal.Length == 0 ? index : 0),
                    login.User,
                    login.From.Length > 0 ? login.From : login.Terminal.StartsWith("tty", StringComparison.Ordinal) ? "the server itself" : "",
                    login.Terminal.Length > 0 ? login.Terminal : "none (files or commands)",
                    login.Since,
                    login.Doing) { Dot = Ui.Good });
                {
                    // Sorted by the text of the chosen column, ignoring case; column -1 keeps the
                    // server's order.
                    var (column, descending) = _logins.Order;
                    var ordered = column < 0
                        ? signedIn
                        : (descending
                            ? signedIn.OrderByDescending(row => row.Cells[column], StringComparer.OrdinalIgnoreCase)
                            : signedIn.OrderBy(row => row.Cells[column], StringComparer.OrdinalIgnoreCase));
                    _logins.SetRows([.. ordered]);
                }
                break;
        }
    }

    /// <summary>How strongly a share of the machine is marked: the square root of it, so that small shares still show.</summary>
    private static float Warm(double share)
        => double.IsNaN(share) || share <= 0 ? 0 : (float)Math.Sqrt(Math.Min(1, share));

    /// <summary>
    /// The programs: the processes grouped by the program they are of, in the order chosen. A program
    /// of more than one process can be opened to show them one by one.
    /// </summary>
    private List<RowList.Row> ProgramRows(ServerSnapshot look)
    {
        var (column, descending) = _programs.Order;
        // A program matches by its name or by the command of any of its processes.
        var found = ProgramGroup.Of(look.Processes)
            .Where(group => Found([group.Name, .. group.Processes.Select(process => process.Command)]));
        // The cases follow the column order given to SetColumns. Processor is rounded to 0.1, so
        // 0.04 and 0.02 tie at 0.0 and memory decides. NaN counts as 0, and Running uses the
        // longest-running process.
        var ordered = column switch
        {
            1 => found.OrderBy(group => group.Processes[0].Id),
            2 => found.OrderBy(group => WhoBy(group.Processes), StringComparer.OrdinalIgnoreCase),
            3 => found.OrderBy(group => double.IsNaN(group.Processor) ? 0 : Math.Round(group.Processor, 1)).ThenBy(group => group.Memory),
            4 => found.OrderBy(group => group.Memory),
            5 => found.OrderBy(group => PartOf(group.Processes), StringComparer.OrdinalIgnoreCase),
            6 => found.OrderBy(group => group.Processes.Max(process => process.Running)),
            7 => found.OrderBy(group => group.Processes[0].Command, StringComparer.OrdinalIgnoreCase),
            _ => found.OrderBy(group => group.Name, StringComparer.OrdinalIgnoreCase),
        };
        // Descending reverses the whole order, ties included.
        var inOrder = descending ? ordered.Reverse() : ordered;

        // One process row. Its Key is the int Id that ChosenProcess looks for. Heat marks only the
        // Processor and Memory columns, through Warm: 25% processor gives sqrt(0.25), that is 0.5.
        // Zombie processes are drawn muted.
        RowList.Row Line(ServerProcess process, bool inner, long memory)
        {
            return new RowList.Row(
                process.Id,
                process.Name,
                process.Id.ToString(CultureInfo.InvariantCulture),
                process.User,
                PlainWords.Percent(process.Processor),
                process.Kernel ? "" : PlainWords.Size(memory),
                PlainWords.PartOf(process.Unit),
                PlainWords.Short(process.Running),
                process.Command.Length > 0 ? process.Command : PlainWords.State(process))
            {
                Inner = inner,
                Heat = [0, 0, 0, Warm(process.Processor / 100), Warm(look.Memory > 0 ? memory / (double)look.Memory : 0)],
                Ink = process.State == 'Z' ? Ui.Muted : null,
            };
        }

        var rows = new List<RowList.Row>();
        // The kernel's own threads sink to the end of the screen, whatever the order they are shown in.
        var sorted = inOrder
            .OrderBy(group => group.Kernel ? 1 : 0)
            .ToList();
        foreach (var group in sorted)
        {
            // A program with a single process shows as that process, with the group's memory
            // figure.
            if (group.Processes.Count == 1)
            {
                rows.Add(Line(group.Processes[0], false, group.Memory));
                continue;
            }

            // A group row is keyed by its name string, which the Toggled handler adds to or
            // removes from _open.
            var open = _open.Contains(group.Name);
            rows.Add(new RowList.Row(group.Name,
                $"{group.Name} ({group.Processes.Count})",
                "",
                WhoBy(group.Processes),
                PlainWords.Percent(group.Processor),
                group.Kernel ? "" : PlainWords.Size(group.Memory),
                PartOf(group.Processes),
                PlainWords.Short(group.Processes.Max(process => process.Running)),
                group.Kernel ? "The kernel's own threads: no program started them." : "")
            {
                Open = open,
                Heat = [0, 0, 0, Warm(group.Processor / 100), Warm(look.Memory > 0 ? group.Memory / (double)look.Memory : 0)],
            });
            // The processes under an open group each show their own Mine figure rather than the
            // group's memory.
            if (open)
                rows.AddRange(group.Processes.Select(process => Line(process, true, process.Mine)));
        }
        return rows;
    }

    /// <summary>What the processes are part of, in plain words: only when they are all part of the same.</summary>
    internal static string PartOf(IReadOnlyList<ServerProcess> processes)
    {
        // The list pattern matches exactly one distinct non-null unit. Two processes of
        // ssh.service give that unit; add one of another unit and the cell is left blank.
        var units = processes.Select(process => process.Unit).Distinct().ToList();
        if (units is not [{ } unit])
            return "";
        return PlainWords.PartOf(unit);
    }

    /// <summary>The user most of the processes run as, and how many more users there are.</summary>
    internal static string WhoBy(IReadOnlyList<ServerProcess> processes)
    {
        // Most frequent user first; OrderByDescending is stable, so ties keep the order of first
        // appearance. Three www-data processes and one root give "www-data and 1 more".
        var widest = processes.GroupBy(process => process.User)
            .OrderByDescending(group => group.Count())
            .Select(group => group.Key)
            .ToList();
        if (widest.Count == 0)
            return "";
        return widest.Count == 1 ? widest[0] : $"{widest[0]} and {widest.Count - 1} more";
    }

    /// <summary>
    /// The rank used by the State column: failed 0, changing state 1, running 2, the rest 3.
    /// </summary>
    private static int Order(ServerService service)
        => service.Failed ? 0 : service is { Active: "activating" or "deactivating" or "reloading" } ? 1 : service.Running ? 2 : 3;

    /// <summary>The services, running or failed unless the stopped ones are asked for too, with what their processes use.</summary>
    private List<RowList.Row> ServiceRows(ServerSnapshot look)
    {
        // Nothing can be listed before the services are first read.
        if (_serviceRows is not { } rows) return [];
        // Processes grouped by their unit, so each service can sum what its own processes use;
        // processes without a unit are left out.
        var byUnit = look.Processes
            .Where(process => process.Unit.Length > 0)
            .GroupBy(process => process.Unit)
            .ToDictionary(group => group.Key, group => group.ToList());
        var inSight = rows
            .Where(service => (_all.Checked || service.Running || service.Failed) && Found(service.Name, service.Description))
            .Select(service =>
            {
                byUnit.TryGetValue(service.Name, out var mine);
                // With no processes the processor stays NaN. Memory takes the service's own figure
                // when there is one, else the sum over its processes, else -1 for unknown.
                return (service, processor: mine?.Sum(process => process.Processor) ?? double.NaN,
                    memory: service.Memory ?? (mine is null ? -1L : ProgramGroup.Together(mine)));
            });
        var (column, descending) = _serviceList.Order;
        // An unknown processor sorts as -1, below every real figure; a service without Since sorts
        // last when ascending.
        var ordered = column switch
        {
            1 => inSight.OrderBy(row => Order(row.service)),
            2 => inSight.OrderBy(row => PlainWords.AtBoot(row.service), StringComparer.Ordinal),
            3 => inSight.OrderBy(row => double.IsNaN(row.processor) ? -1 : Math.Round(row.processor, 1)),
            4 => inSight.OrderBy(row => row.memory),
            5 => inSight.OrderBy(row => row.service.Since ?? TimeSpan.MaxValue),
            6 => inSight.OrderBy(row => row.service.Description, StringComparer.OrdinalIgnoreCase),
            _ => inSight.OrderBy(row => row.service.Name, StringComparer.OrdinalIgnoreCase),
        };
        // Ascending ties are broken by name; descending simply reverses, with no name tie-break.
        var inOrder = descending ? ordered.Reverse() : ordered.ThenBy(row => row.service.Name, StringComparer.OrdinalIgnoreCase);
        // Memory is left blank for stopped services and for the unknown -1.
        return [.. inOrder.Select(row => new RowList.Row(
            row.service.Name,
            row.service.Short,
            PlainWords.State(row.service),
            PlainWords.AtBoot(row.service),
            PlainWords.Percent(row.processor),
            row.memory >= 0 && row.service.Running ? PlainWords.Size(row.memory) : "",
            row.service.Since is { } since ? PlainWords.Short(since) : "",
            row.service.Description)
        {
            // Tag holds the service itself, which Chosen reads back from the selected row.
            Tag = row.service,
            Dot = row.service.Failed ? Ui.Bad : row.service is { Active: "active", Sub: "running" } ? Ui.Good : row.service.Running ? Ui.Busy : Ui.Border,
            Ink = row.service.Failed ? Ui.Bad : row.service.Running ? null : Ui.Muted,
            Heat = [0, 0, 0, Warm(row.processor / 100), Warm(row.service.Running && look.Memory > 0 ? Math.Max(0, row.memory) / (double)look.Memory : 0)],
        })];
    }

    // -- the services ------------------------------------------------------------------------

    private ServerService? Chosen
        => _page == Page.Services ? _serviceList.Selected?.Tag as ServerService : null;

    /// <summary>
    /// Brings the toolbar buttons in line with what is selected and whether the server can be
    /// asked.
    /// </summary>
    private void ShowButtons()
    {
        // While detached or working, no service counts as chosen, so Start, Stop and Restart are
        // all disabled.
        var chosen = _monitor is not null && !_working ? Chosen : null;
        _cleanLogs.Enabled = _monitor is not null && !_working && _facts is { Linux: true };
        // Masked units cannot be started. Restart is offered for any unit that is not masked,
        // stopped ones included.
        _start.Enabled = chosen is not null && !chosen.Running && chosen.Load != "masked";
        _stop.Enabled = chosen is { Running: true };
        _restart.Enabled = chosen is not null && chosen.Load != "masked";
    }

    /// <summary>
    /// The menu items run the same ControlAsync as the buttons, and each opening copies the
    /// buttons' enabled state.
    /// </summary>
    private ContextMenuStrip ServiceMenu()
    {
        var menu = new ContextMenuStrip();
        var start = menu.Items.Add("Start", ToolIcons.Of(ToolIcon.Run), (_, _) => ControlAsync(ServiceAction.Start));
        var stop = menu.Items.Add("Stop", ToolIcons.Of(ToolIcon.Stop), (_, _) => ControlAsync(ServiceAction.Stop));
        var restart = menu.Items.Add("Restart", ToolIcons.Of(ToolIcon.Restart), (_, _) => ControlAsync(ServiceAction.Restart));
        menu.Items.Add(new ToolStripSeparator());
        // Switches to Programs filtered by the service's short name.
        var programs = menu.Items.Add("Show its programs", null, (_, _) => { if (Chosen is { } chosen) ShowPrograms(chosen.Short); });
        var copy = menu.Items.Add("Copy its name", null, (_, _) => Copy(Chosen?.Name));
        menu.Opening += (_, e) =>
        {
            // Nothing chosen, including on any other page, means no menu.
            e.Cancel = Chosen is null;
            start.Enabled = _start.Enabled;
            stop.Enabled = _stop.Enabled;
            restart.Enabled = _restart.Enabled;
            programs.Enabled = Chosen is { Running: true };
            copy.Enabled = true;
        };
        return menu;
    }

    /// <summary>
    /// Builds the context menu of the Programs list.
    /// </summary>
    private ContextMenuStrip ProgramMenu()
    {
        var menu = new ContextMenuStrip();
        var service = menu.Items.Add("Show its service", null, (_, _) =>
        {
            if (ChosenProcess() is { } process) ShowService(process.Unit);
        });
        menu.Items.Add(new ToolStripSeparator());
        var command = menu.Items.Add("Copy what it was started with", null, (_, _) => Copy(ChosenProcess()?.Command));
        var number = menu.Items.Add("Copy its number", null, (_, _) => Copy(ChosenProcess()?.Id.ToString(CultureInfo.InvariantCulture)));
        // Copies the row's cells joined by tabs, which works for group rows as well.
        var line = menu.Items.Add("Copy the line", null, (_, _) => { if (_programs.Selected is { } row) Copy(string.Join('\t', row.Cells)); });
        menu.Opening += (_, e) =>
        {
            e.Cancel = _programs.Selected is null;
            var process = ChosenProcess();
            // Offered only for a process whose unit ends in .service and appears in the services
            // read. Group rows have no process, so it is disabled for them.
            service.Enabled = process?.Unit.EndsWith(".service", StringComparison.Ordinal) == true
                && _serviceRows is { } rows && rows.Any(row => row.Name == process.Unit);
            command.Enabled = process?.Command.Length > 0;
            number.Enabled = process is not null;
            line.Enabled = true;
        };
        return menu;
    }

    /// <summary>The process that has been chosen: a program of more than one has no one of its own to tell of.</summary>
    private ServerProcess? ChosenProcess()
    {
        // Only process rows carry an int key. Group rows give null, and so does a process that has
        // left the current snapshot.
        if (_programs.Selected?.Key is not int id || _look is not { } look) return null;
        return look.Processes.FirstOrDefault(process => process.Id == id);
    }

    private static void Copy(string? text)
    {
        // Clipboard.SetText refuses an empty string, so a single space is copied instead. An
        // ExternalException, raised when the clipboard cannot be opened, is ignored.
        try { Clipboard.SetText(text is { Length: > 0 } ? text : " "); }
        catch (ExternalException) { }
    }

    /// <summary>Show a service: the tab the man came from put aside, and the service's row with its journal below it.</summary>
    public void ShowService(string unit)
    {
        // Cleared so the filter does not hide the row about to be selected.
        _find.Text = "";
        // A service neither running nor failed would be hidden, so "Stopped ones too" is checked
        // for it. The bitwise or never unchecks it.
        _all.Checked |= _serviceRows?.FirstOrDefault(service => service.Name == unit) is { } hidden && !hidden.Running && !hidden.Failed;
        // Checking the tab runs Open and Fill through CheckedChanged, so the rows exist before
        // Select looks for the unit.
        _tabs[(int)Page.Services].Checked = true;
        _serviceList.Select(unit);
        _serviceList.Focus();
    }

    /// <summary>Show a service's programs: the tab the man came from put aside, and its name in the Find box.</summary>
    public void ShowPrograms(string find)
    {
        // The page opens first; setting the text then fires TextChanged, which fills the list
        // again with the filter.
        _tabs[(int)Page.Programs].Checked = true;
        _find.Text = find;
        _programs.Focus();
    }

    /// <summary>
    /// Start, stop or restart the service that is chosen, after asking when that would break off what
    /// it is doing.
    /// </summary>
    public async Task ControlAsync(ServiceAction action)
    {
        // Nothing happens while detached, with no service chosen, or while another action is in
        // flight.
        if (_monitor is not { } monitor || _life is not { } life || Chosen is not { } service || _working) return;
        var server = _facts?.Host is { Length: > 0 } host ? host : _profile.Host;
        // Asked only when the action would interrupt a running service; starting, or stopping or
        // restarting a stopped one, goes ahead without asking.
        if (action != ServiceAction.Start && service.Running)
        {
            var confirmed = Dialogs.Confirm(this, action == ServiceAction.Stop
                ? $"Stop {service.Name} on {server}?\r\n\r\nWhat it does for the server is not done while it is stopped."
                : $"Start {service.Name} on {server} again?\r\n\r\nIt is stopped and started: what it is doing at this moment is broken off.");
            if (!confirmed) return;
        }
        // Set before the await, so a second action or clean-up is turned away and the buttons go
        // grey.
        _working = true;
        ShowButtons();
        Say(action switch { ServiceAction.Start => "Starting " + service.Name + "...", ServiceAction.Stop => "Stopping " + service.Name + "...", _ => "Starting " + service.Name + " again..." }, keep: true);
        try
        {
            // Only the attachment's token is passed, with no Patience deadline, so this waits
            // until the server answers or Detach cancels.
            var done = await monitor.ControlAsync(service.Name, action, life.Token);
            _services.Log($"{_profile.Target}: {action.ToString().ToLowerInvariant()} {service.Name}: {done.Words}");
            // A success fades after 12 s; a failure stays and is also shown in a warning.
            Say(done.Words, keep: !done.Done);
            if (!done.Done)
                Dialogs.Warn(this, $"{service.Name} on {server}:\r\n\r\n{done.Words}\r\n\r\nIts journal, under the list, may say why.");
        }
        catch (OperationCanceledException)
        {
            // A cancellation is told as sudo's question going unanswered, and the message fades.
            Say(service.Name + " was left as it is: sudo's question was not answered.");
        }
        catch (Exception exception) when (exception is SshException or IOException or ObjectDisposedException)
        {
            Say(exception.Message, keep: true);
        }
        finally
        {
            // Released in every case, then a look with the services so their new state shows.
            _working = false;
            ShowButtons();
            LookNow(services: true);
        }
    }

    /// <summary>
    /// Clean up the server's logs, after asking: the journal down to its last hour, and the old logs
    /// that were rotated already removed.
    /// </summary>
    public async Task CleanLogsAsync()
    {
        // Nothing happens while detached or while another action is in flight.
        if (_monitor is not { } monitor || _life is not { } life || _working) return;
        var server = _facts?.Host is { Length: > 0 } host ? host : _profile.Host;
        var confirmed = Dialogs.Confirm(this,
            "Clean up the logs of " + server + "?\r\n\r\n"
            + "The journal keeps its last hour: everything older in it is removed. The old logs that were rotated already under /var/log - syslog.1, the packed ones (.gz) and the like - are deleted. The logs that are written to now stay, and so do a database's.\r\n\r\n"
            + "This is done as root, through sudo, and cannot be undone.");
        if (!confirmed) return;
        _working = true;
        ShowButtons();
        Say("Cleaning up the logs...", keep: true);
        try
        {
            // Waits like ControlAsync, with the attachment's token only, and keeps its outcome for
            // LastCleanUp.
            var done = await monitor.CleanLogsAsync(ServerMonitor.LogsKept, life.Token);
            LastCleanUp = done;
            _services.Log(_profile.Target + ": logs cleaned up: " + done.Words);
            Say(done.Words, keep: true);
        }
        catch (OperationCanceledException)
        {
            Say("The logs were left as they are: sudo's question was not answered.");
        }
        catch (Exception exception) when (exception is SshException or IOException or ObjectDisposedException)
        {
            Say(exception.Message, keep: true);
        }
        finally
        {
            _working = false;
            ShowButtons();
            // The services are not read again, since the clean-up does not change them.
            LookNow(services: false);
        }
    }

    /// <summary>What the last clean-up of the logs came to.</summary>
    public LogsOutcome? LastCleanUp { get; private set; }

    // -- the journal -------------------------------------------------------------------------

    /// <summary>Which service the screen is asking about right now, and only then.</summary>
    private string Wanted
        => _monitor is null || _page != Page.Services || !InSight || _stopped.Length > 0 ? "" : Chosen?.Name ?? "";

    /// <summary>Followed a moment after the selection has settled.</summary>
    private void FollowSoon()
    {
        // Each selection change starts its own 250 ms one-shot timer. Only the one whose turn is
        // still the latest calls Follow, so running through the rows opens one journal at the end.
        var turn = ++_followTurn;
        var wait = new System.Windows.Forms.Timer { Interval = 250 };
        wait.Tick += (_, _) =>
        {
            // Disposed on its first tick, so it fires once.
            wait.Dispose();
            // The panel may have been disposed while the timer waited.
            if (turn == _followTurn && !IsDisposed) Follow();
        };
        wait.Start();
    }

    private void Follow()
    {
        // Wanted is "" off the Services page, out of sight, detached or stopped, and the journal
        // then closes.
        var wanted = Wanted;
        // Called every 500 ms, so the usual case, no change, returns here at once.
        if (wanted == _journalOf) return;
        // Raises the turn, drops lines still waiting and closes the previous feed.
        Unfollow();
        if (wanted.Length == 0 || _monitor is not { } monitor || _life is not { } life) return;
        // Set before the await, so the next Tick sees the unit as followed and does not open it
        // twice.
        _journalOf = wanted;
        _journal.Clear();
        _journalLines = 0;
        _journalHead.Text = "The journal of " + wanted + ": reading...";
        // A fresh turn tags this opening and its lines, so they can be told from those of any
        // later one.
        _ = OpenAsync(monitor, wanted, ++_journalTurn, life.Token);
    }

    private async Task OpenAsync(ServerMonitor monitor, string unit, int turn, CancellationToken cancellationToken)
    {
        JournalFeed? feed = null;
        try
        {
            // The callback runs on another thread, and Arrived batches its lines for the UI
            // thread.
            feed = await monitor.JournalAsync(unit, line => Arrived(turn, line), cancellationToken);
            // The selection moved on while the feed was opening, so it is closed right away.
            if (turn != _journalTurn || _journalOf != unit) { await feed.DisposeAsync(); return; }
            _feed = feed;
            _journalHead.Text = $"The journal of {unit}: its last {ServerMonitor.JournalLines} lines, and what is written to it now - by the server's clock" + (feed.ThroughSudo ? " - read as root, through sudo" : "");
        }
        catch (Exception exception) when (exception is SshException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            if (feed is not null) await feed.DisposeAsync();
            // Errors are shown only if this opening is still the current one.
            if (turn == _journalTurn)
                _journalHead.Text = exception is OperationCanceledException
                    ? "The journal of " + unit + " was not read: sudo's question was not answered."
                    : "The journal of " + unit + ": " + exception.Message;
        }
    }

    /// <summary>
    /// Runs on the feed's thread. The lock covers the list, the _flushing flag and the turn check.
    /// Only the first line of a batch posts a Flush; later ones join the list until Flush takes
    /// them, so 200 lines in a burst cost one post.
    /// </summary>
    private void Arrived(int turn, string line)
    {
        lock (_arrived)
        {
            if (turn != _journalTurn) return;
            _arrived.Add(line);
            if (_flushing) return;
            _flushing = true;
        }
        // Posted outside the lock so the UI thread is not waited on while it is held.
        Ui.Post(this, Flush);
    }

    /// <summary>
    /// Runs on the UI thread. It takes every waiting line at once and resets _flushing, so the next
    /// line posts again.
    /// </summary>
    private void Flush()
    {
        string[] lines;
        lock (_arrived)
        {
            lines = [.. _arrived];
            _arrived.Clear();
            _flushing = false;
        }
        // Lines that arrive after the journal closed are dropped.
        if (lines.Length == 0 || _journalOf.Length == 0) return;
        _journalLines += lines.Length;
        // Past 3000 lines the box is rebuilt from the last 1500. For example, 2990 shown plus 20
        // arrived gives 3010, so 1500 are kept. Halving means the rebuild comes once per roughly
        // 1500 new lines, not on every batch.
        if (_journalLines > JournalKept)
        {
            // The screen is kept to its last lines: the oldest go.
            var kept = _journal.Lines.Concat(lines).TakeLast(JournalKept / 2).ToArray();
            _journal.Text = string.Join("\r\n", kept) + "\r\n";
            _journalLines = kept.Length;
        }
        else
        {
            // Within the limit, the new lines are simply appended.
            _journal.AppendText(string.Join("\r\n", lines) + "\r\n");
        }
        // Moves the caret to the end so the newest lines are in view.
        _journal.SelectionStart = _journal.TextLength;
        _journal.ScrollToCaret();
    }

    private void Unfollow()
    {
        // The new turn makes lines in flight and any opening still pending ignore the old feed.
        _journalTurn++;
        _journalOf = "";
        lock (_arrived) _arrived.Clear();
        // Takes the feed and leaves null in one step, so it is disposed once even if Unfollow runs
        // again.
        _ = Interlocked.Exchange(ref _feed, null)?.DisposeAsync();
    }

    // -- for the test that goes over this screen ------------------------------------------

    internal string SummaryText => _summary.Text;
    internal string PageShown => _page.ToString();
    /// <summary>
    /// Parses the page name and checks its tab, so the page opens as a click would open it.
    /// </summary>
    internal void ShowPage(string name) => _tabs[(int)Enum.Parse<Page>(name)].Checked = true;
    internal RowList Programs => _programs;
    internal RowList ServiceList => _serviceList;
    internal RowList Logins => _logins;
    internal string JournalText => _journal.Text;
    internal string JournalHead => _journalHead.Text;
    internal string Foot => _foot.Text;
    internal int Looks => _looks;
    internal void Find(string text) => _find.Text = text;
    internal bool Following => _journalOf.Length > 0;
    /// <summary>
    /// Marks a program as open and redraws, as a toggle would.
    /// </summary>
    internal void OpenProgram(string name) { _open.Add(name); Fill(); }
    internal bool StoppedToo { get => _all.Checked; set => _all.Checked = value; }

    /// <summary>Looking at the server picks up where it is shown again.</summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // While attached, a Tick is posted to run later on the UI thread, restarting looks and the
        // journal once the panel is shown again.
        if (Visible && _monitor is not null) Ui.Post(this, Tick);
    }

    /// <summary>F5 looks again, services and all.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F5 does what the Refresh button does.
        if (keyData == Keys.F5) { LookNow(services: true); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stops the clock first so no new look starts, then cancels the work in flight and
            // closes the journal.
            _clock.Dispose();
            _life?.Cancel();
            _tips.Dispose();
            Unfollow();
            // The Consolas font made in the constructor, and the two context menus built by
            // ServiceMenu and ProgramMenu, belong to this panel and are disposed here.
            _journal.Font.Dispose();
            _programs.ContextMenuStrip?.Dispose();
            _serviceList.ContextMenuStrip?.Dispose();
        }
        base.Dispose(disposing);
    }
}
