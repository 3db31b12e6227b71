using Remote.Scripting;
using Remote.Sessions;

namespace Remote.App;

/// <summary>
/// A script across the checked servers: the servers listed on top, the log of the selected
/// one below. Logs opens the run's folder.
/// </summary>
internal sealed class RunForm : Form
{
    private readonly AppServices _services;
    private readonly IReadOnlyList<ScriptJob> _jobs;
    private readonly int _atOnce;
    private readonly bool _stopOnFailure;
    private readonly BatchRunner _runner;
    /// <summary>
    /// Stop and closing the form both cancel this token; the runner then leaves the rest out.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();

    private readonly ListView _list = new ListView
    {
        Location = new Point(10, 10), Size = new Size(840, 150), View = View.Details, FullRowSelect = true,
        HideSelection = false, MultiSelect = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
    };
    private readonly TerminalControl _console;
    private readonly Label _summary = new Label
    {
        Location = new Point(10, 569), Size = new Size(540, 20), AutoEllipsis = true,
        Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
    };
    private readonly Button _stop;
    private readonly Button _logs;
    private readonly Button _close;
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 250 };

    /// <summary>The jobs the runner has changed since the last follow - what is shown again.</summary>
    private readonly HashSet<ScriptJob> _changed = new();
    private bool _running;
    /// <summary>
    /// How much of the shown job's console text is already fed, so each follow feeds only what is
    /// new.
    /// </summary>
    private int _shownLength;
    private ScriptJob? _shown;

    public RunForm(AppServices services, string title, IReadOnlyList<ScriptJob> jobs, int atOnce, bool stopOnFailure)
    {
        _services = services;
        _jobs = jobs;
        _atOnce = atOnce;
        _stopOnFailure = stopOnFailure;
        var prompts = new UiPrompts(this, _ => { });
        _runner = new BatchRunner(
            (profile, note) => new RemoteSession(profile, services.Secrets, services.KnownHosts, prompts, line =>
            {
                services.Log(line);
                note(line);
            }, services.LogDirectory),
            services.LogDirectory);
        Ui.BeginInit(this, title, 860, 600, false);
        MinimumSize = new Size(560, 360);
        ShowInTaskbar = false;

        // The console - its context menu: copy / select all / copy the whole log.
        _console = new TerminalControl(Math.Max(services.Settings.Scrollback, 20000))
        {
            Location = new Point(10, 168), Size = new Size(840, 380),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
        };
        _console.Apply(services.Settings, null);
        _console.BlinkCursor = false;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Copy", null, (_, _) => _console.Copy());
        menu.Items.Add("Select all", null, (_, _) => _console.SelectAll());
        menu.Items.Add("Copy the whole log", null, (_, _) =>
        {
            // This copies the whole stored log of the shown job, not only what the console still
            // holds.
            var log = _shown?.Log;
            if (log is { Length: > 0 })
            {
                // The clipboard can be held by another process; a failed copy is dropped quietly.
                try { Clipboard.SetText(log); }
                catch (System.Runtime.InteropServices.ExternalException) { }
            }
        });
        menu.Opening += (_, _) => menu.Items[0].Enabled = _console.HasSelection;
        _console.ContextMenuStrip = menu;

        _list.Columns.Add("Server", Ui.Px(180));
        _list.Columns.Add("Script", Ui.Px(130));
        _list.Columns.Add("State", Ui.Px(80));
        _list.Columns.Add("", Ui.Px(420));
        foreach (var job in jobs)
        {
            _list.Items.Add(new ListViewItem(new[] { job.Server, job.ScriptName, "Waiting", "" }) { Tag = job });
        }
        _list.SelectedIndexChanged += (_, _) => ShowLog();
        // Most rows the list fits.
        var listHeight = 30 + Math.Clamp(jobs.Count, 1, 7) * 20;
        _console.Top += listHeight - _list.Height;
        _console.Height -= listHeight - _list.Height;
        _list.Height = listHeight;
        Controls.Add(_list);
        Controls.Add(_console);
        Controls.Add(_summary);

        _stop = Ui.NewButton("Stop", 564, 564, 90);
        _logs = Ui.NewButton("Logs", 660, 564, 90);
        _close = Ui.NewButton("Close", 756, 564, 94);
        _stop.Anchor = _logs.Anchor = _close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _stop.Click += (_, _) => { _cancel.Cancel(); _stop.Enabled = false; };
        _logs.Click += (_, _) =>
        {
            var folder = _runner.RunFolder;
            if (folder != null && Directory.Exists(folder))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
            }
        };
        _close.Click += (_, _) => Close();
        Controls.AddRange(new Control[] { _stop, _logs, _close });
        _logs.Enabled = false;

        // The runner runs on its own threads; only the changed rows are picked up on this
        // one - several times a second, so neither side waits on the other.
        _runner.Changed += job =>
        {
            lock (_changed)
            {
                _changed.Add(job);
            }
        };
        _refresh.Tick += (_, _) => Follow(final: false);
        Ui.EndInit(this);
        if (_list.Items.Count > 0)
        {
            _list.Items[0].Selected = true;
        }
    }

    /// <summary>True once the run has finished or been stopped - the caller reads its logs then.</summary>
    public bool Ended { get; private set; }

    /// <summary>The jobs as the run left them, for the summary the caller puts in the activity log.</summary>
    public IReadOnlyList<ScriptJob> Jobs => _jobs;

    /// <summary>Shown without taking the focus when running headless.</summary>
    protected override bool ShowWithoutActivation => Dialogs.Headless;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _running = true;
        _refresh.Start();
        // The run is started only once the form is shown, so the first refresh has a list to
        // update. Its task is not awaited; RunAsync handles the cancel itself.
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            await _runner.RunAsync(_jobs, _atOnce, _stopOnFailure, _cancel.Token);
        }
        catch (OperationCanceledException) { }
        // After the await the code is back on the UI thread, so the controls can be touched here.
        _running = false;
        Ended = true;
        // If the form was closed and disposed during the run, its controls must not be updated.
        if (IsDisposed)
        {
            return;
        }
        // Those the stop left behind are refreshed too - Left out is a state of their own.
        _refresh.Stop();
        Follow(final: true);
    }

    /// <summary>
    /// Moves the rows and the log the runner has moved; with final, every row - the stop may
    /// leave some behind un-reported.
    /// </summary>
    private void Follow(bool final)
    {
        List<ScriptJob> moved;
        // The changed set is copied and emptied under the lock, so changes arriving meanwhile wait
        // for the next tick instead of being lost.
        lock (_changed)
        {
            moved = _changed.ToList();
            _changed.Clear();
        }
        foreach (ListViewItem item in _list.Items)
        {
            if (item.Tag is not ScriptJob job)
            {
                continue;
            }
            if (!final && !moved.Contains(job))
            {
                continue;
            }
            var state = job.State == JobState.LeftOut ? "Left out" : job.State.ToString();
            // Text and colour are set only when the state really changes, so an unchanged row is
            // not repainted on every tick.
            if (item.SubItems[2].Text != state)
            {
                item.SubItems[2].Text = state;
                item.ForeColor = job.State switch
                {
                    JobState.Done => Ui.Good,
                    JobState.Failed => Ui.Bad,
                    JobState.LeftOut => Ui.Muted,
                    _ => _list.ForeColor,
                };
            }
            // The newest line is the one worth showing in the window.
            var last = job.Message.Length > 200 ? job.Message[..200] : job.Message;
            if (item.SubItems[3].Text != last)
            {
                item.SubItems[3].Text = last;
            }
        }
        ShowLog();
        var done = _jobs.Count(j => j.State == JobState.Done);
        var failed = _jobs.Count(j => j.State == JobState.Failed);
        var left = _jobs.Count(j => j.State == JobState.LeftOut);
        // While running, left-out jobs count as finished, so the count reaches the total at the
        // end.
        _summary.Text = _running
            ? $"Running: {done + failed + left} of {_jobs.Count} servers finished..."
            : $"{done} done, {failed} failed{(left > 0 ? $", {left} left out" : "")}.";
        if (!_running)
        {
            _stop.Enabled = false;
            _logs.Enabled = _runner.RunFolder is string folder && Directory.Exists(folder);
        }
    }

    private void ShowLog()
    {
        var job = _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as ScriptJob : null;
        // A different job, or none, resets the console, because the fed text belongs to one job
        // only.
        if (!ReferenceEquals(job, _shown))
        {
            _shown = job;
            _shownLength = 0;
            _console.ResetTerminal();
            _console.ClearScrollback();
            // The log is a stream, not an editor: the cursor is hidden.
            _console.Feed("\x1b[?25l"u8);
        }
        // Asks for the text from the already shown length onward; a null job gives null and
        // nothing is fed.
        var text = job?.Console(_shownLength);
        if (text is { Length: > 0 })
        {
            _shownLength += text.Length;
            // The server's own text, colours and all.
            _console.Feed(System.Text.Encoding.UTF8.GetBytes(text));
        }
    }

    /// <summary>What the console shows now.</summary>
    public string ConsoleText() => _console.ScreenText();

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing the box is the user leaving the run the way Stop leaves it: what is still to
        // come is left out.
        if (_running && e.CloseReason == CloseReason.UserClosing &&
            !Dialogs.Confirm(this, "The run is under way. Stop it and close?", defaultYes: false))
        {
            e.Cancel = true;
            return;
        }
        // Cancelling again is harmless when the run has already ended.
        _cancel.Cancel();
        base.OnFormClosing(e);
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
            _refresh.Dispose();
        }
        base.Dispose(disposing);
    }
}
