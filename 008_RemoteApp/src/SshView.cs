using System.Collections.Generic;
using Remote.Sessions;
using Remote.Ssh;
using Remote.Transfer;

namespace Remote.App;

/// <summary>
/// A session's whole view: the terminal across its top, and the file manager or the server panel
/// standing below it.
/// </summary>
internal sealed class SshView : SessionView
{
    /// <summary>One terminal tab: the control, and the shell channel behind it.</summary>
    private sealed class TerminalPage : IStripPage
    {
        public TerminalPage(TerminalControl view, RemoteSession.Terminal shell)
        {
            View = view; Shell = shell; Sniffer = new ZmodemSniffer(); ShellTitle = "";
        }

        public TerminalControl View { get; }
        public RemoteSession.Terminal Shell { get; }
        public ZmodemSniffer Sniffer { get; }

        /// <summary>The foreground process's own title, if the shell sent one.</summary>
        public string ShellTitle { get; set; }

        public string Title => $"Terminal {Shell.Number}";
        public bool Marked => false;
        public PageMark Mark => PageMark.Prompt;
        public bool Fixed => false;
        public string? Tip => ShellTitle;

        public event System.Action? Changed;

        /// <summary>The shell named itself (most send the foreground process's command line): shown on the tab.</summary>
        public void Named(string title)
        {
            ShellTitle = title; Changed?.Invoke();
        }
    }

    private readonly PageStrip<TerminalPage> _strip;
    private readonly Panel _holder;

    /// <summary>The session's file manager.</summary>
    private readonly FileManagerPanel _files;
    private readonly ServerPanel _server;
    private readonly SplitPanes _split;
    private readonly FlowLayoutPanel _buttons;
    private readonly Panel _find;
    private readonly TextBox _findText;
    private readonly Label _findResult;
    private readonly CheckBox _findCase;
    private readonly RemoteSession _session;
    private bool _filesAttached;

    /// <summary>Whether the panel standing at the bottom has been given its starting size.</summary>
    private bool _filesSized;

    private readonly TuckAway _tuck;
    private readonly TuckAway _serverTuck;

    public SshView(AppServices services, SessionProfile profile)
        : base(services, profile)
    {
        _strip = new PageStrip<TerminalPage> { Visible = false };
        _holder = new Panel { Dock = DockStyle.Fill };
        _split = new SplitPanes { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Panel2Collapsed = true };
        _buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Ui.Px(32), WrapContents = false, Padding = new Padding(2, 2, 2, 0) };
        _find = new Panel { Dock = DockStyle.Top, Height = Ui.Px(32), Visible = false };
        _findText = new TextBox { Location = new Point(Ui.Px(48), Ui.Px(4)), Width = Ui.Px(220) };
        _findResult = new Label { Location = new Point(Ui.Px(460), Ui.Px(7)), AutoSize = true };
        _findCase = new CheckBox { Text = "Match case", Location = new Point(Ui.Px(350), Ui.Px(5)), AutoSize = true };

        _files = new FileManagerPanel(services, profile, false);
        _server = new ServerPanel(services, profile);

        UiPrompts prompts = new(this, notice => Terminal.Notice(notice));
        _session = new RemoteSession(profile, services.Secrets, services.KnownHosts, prompts, services.Log, services.LogDirectory);
        // State events come from the session's threads; the view is only touched on the UI thread.
        _session.StateChanged += delegate (SessionState state, string text) { Ui.Post(this, () => OnState(state, text)); };

        _strip.SelectionChanged += ShowSelected;
        _strip.CloseRequested += delegate (TerminalPage page) { CloseTerminalAsync(page); };
        _strip.NewRequested += delegate { NewTerminalAsync(); };

        // The first shell is created at 80 x 24; ConnectAsync resizes it to the real grid before
        // connecting.
        Page(_session.AddTerminal(80, 24));

        _find.Controls.Add(new Label { Text = "Find:", Location = new Point(Ui.Px(8), Ui.Px(7)), AutoSize = true });
        _find.Controls.Add(_findText);

        Button next = new() { Text = "↓", Location = new Point(Ui.Px(274), Ui.Px(3)), Size = new Size(Ui.Px(30), Ui.Px(26)) };
        Button previous = new() { Text = "↑", Location = new Point(Ui.Px(308), Ui.Px(3)), Size = new Size(Ui.Px(30), Ui.Px(26)) };
        _find.Controls.AddRange(new Control[] { next, previous, _findCase, _findResult });
        next.Click += delegate { Find(false); };
        previous.Click += delegate { Find(true); };
        _findText.KeyDown += delegate (object? _, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Find(e.Shift); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; ShowFind(false); }
        };

        _split.Panel1.Controls.Add(_holder);
        _split.Panel1.Controls.Add(_strip);
        _split.Panel1.Controls.Add(_find);
        _split.Panel1.Controls.Add(_buttons);
        Controls.Add(_split);

        TuckBar bar = new();
        Controls.Add(bar);

        // The panel's out size is 55% of the view, at least 200 px: 1000 px tall gives 550.
        _tuck = new TuckAway(this, _files, true, "Files", false, standing => Stand(_files, standing), () => Math.Max(Ui.Px(200), Height * 55 / 100), true, bar);
        // 70% here, at least 260 px: 1000 px tall gives 700.
        _serverTuck = new TuckAway(this, _server, true, "Server", false, standing => Stand(_server, standing), () => Math.Max(Ui.Px(260), Height * 70 / 100), true, bar);

        // Only one panel stands at the bottom: bringing one out tucks the other away.
        _tuck.CameOut += delegate { _serverTuck.Tuck(); if (IsConnected && !_filesAttached) AttachFilesAsync(); };
        _serverTuck.CameOut += delegate { _tuck.Tuck(); };
        _tuck.PinnedChanged += delegate { Pinned(_tuck.Pinned); };
        _serverTuck.PinnedChanged += delegate { ServerPinned(_serverTuck.Pinned); };
        _split.SizeChanged += delegate { SizeFiles(); };

        ApplySettings();
        services.SettingsChanged += OnSettingsChanged;
    }

    /// <summary>The front terminal's control.</summary>
    public TerminalControl Terminal => Front.View;

    /// <summary>The terminal in front: the selected page, or the first while the session has none.</summary>
    private TerminalPage Front => _strip.Selected ?? _strip.Pages[0];

    /// <summary>Every terminal's control, for the recorder.</summary>
    public IReadOnlyList<TerminalControl> Terminals =>
        [.. _strip.Pages.Select(page => page.View)];

    /// <summary>Which terminal is in front: its shell's number.</summary>
    public int FrontNumber => Front.Shell.Number;

    /// <summary>Brings one terminal to the front.</summary>
    public void ShowTerminal(int index) => _strip.Select(_strip.Pages[index]);

    private TerminalPage Page(RemoteSession.Terminal shell)
    {
        TerminalControl view = new(Services.Settings.Scrollback) { Dock = DockStyle.Fill, Visible = false };
        view.Apply(Services.Settings, Profile);

        TerminalPage page = new(view, shell);
        shell.Output += delegate (System.ReadOnlyMemory<byte> data) { OnOutput(page, data); };
        // Ended can come from a background thread, so removal is posted to the UI thread.
        shell.Ended += (_) => Ui.Post(this, () => Remove(page));
        view.Input += delegate (byte[] bytes) { OnInput(page, bytes); };

        // Files can be dropped onto a terminal to be sent with zmodem.
        view.AllowDrop = true;
        view.DragEnter += delegate (object? _, DragEventArgs e)
        { e.Effect = IsConnected && (e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false) ? DragDropEffects.Copy : DragDropEffects.None; };
        view.DragDrop += delegate (object? _, DragEventArgs e)
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths)
                Ui.Post(this, () =>
                {
                    // Posted so the drag source is freed first; the dropped-on tab comes to the
                    // front before sending.
                    FindForm()?.Activate(); _strip.Select(page); view.Focus(); SendFiles(paths);
                });
        };
        // Every grid change reaches that tab's own shell.
        view.GridResized += delegate (int columns, int rows) { shell.ResizeAsync(columns, rows); };
        view.TitleChanged += delegate (string title)
        { page.Named(title); if (page == Front) SetDetail(title); };
        view.ReviewPaste = new Func<string, string?>(ReviewPaste);
        view.Zoomed += delegate (float size) { SetNote($"{size:0.#} pt, {view.Columns} x {view.Rows}"); };
        // With right-click pasting, the menu would hide the paste, so there is none.
        view.ContextMenuStrip = Services.Settings.PasteOnRightClick ? null : TerminalMenu(view);

        _holder.Controls.Add(view);
        _strip.Add(page);
        return page;
    }

    /// <summary>Folds whichever terminal is not in front away: the tab strip keeps them a click off.</summary>
    private void ShowSelected()
    {
        TerminalPage front = Front;
        foreach (TerminalPage page in _strip.Pages)
            page.View.Visible = page == front;
        // The strip shows only with two or more terminals.
        _strip.Visible = _strip.Pages.Count > 1;
        SetDetail(front.ShellTitle);
        // Focus moves to the terminal only when it was already in this view and not in find or a
        // panel.
        if (ContainsFocus && !_find.ContainsFocus && !_files.ContainsFocus && !_server.ContainsFocus)
            front.View.Focus();
    }

    /// <summary>Opens another terminal on the same server: a second shell channel, the same link.</summary>
    public async Task<bool> NewTerminalAsync()
    {
        if (!IsConnected) return false;
        // A new shell starts at the front terminal's size, so its first prompt fits the grid it is
        // shown in.
        TerminalControl front = Front.View;
        TerminalPage page = Page(_session.AddTerminal(front.Columns, front.Rows));
        page.View.Focus();
        try
        {
            // The new view may have laid out at a different size once added, so the shell is
            // resized before it opens.
            await page.Shell.ResizeAsync(page.View.Columns, page.View.Rows);
            await page.Shell.OpenAsync(CancellationToken.None);
            return true;
        }
        catch (Exception error) when (error is SshException or IOException or OperationCanceledException)
        {
            // A failed open takes its tab back out, so a dead shell never stays listed.
            Remove(page);
            Terminal.Notice("Another terminal could not be opened: " + error.Message);
            Services.Log(Profile.Target + ": another terminal: " + error.Message);
            return false;
        }
    }

    /// <summary>Closes a terminal: its shell goes, its control with it; the last one refuses - closing that is closing the session.</summary>
    private async Task CloseTerminalAsync(TerminalPage page)
    {
        // The last terminal is never closed here, so Front can always fall back to Pages[0].
        if (_strip.Pages.Count < 2 || !_strip.Pages.Contains(page)) return;
        // A transfer riding this shell must end with the channel, not be left waiting for bytes that will not come.
        lock (_transferGate)
            if (_transferPage == page) _transferCancel?.Cancel();
        Remove(page);
        await page.Shell.CloseAsync();
    }

    private void Remove(TerminalPage page)
    {
        // Same rule as closing: the strip always keeps one page, even when its shell ends by
        // itself.
        if (!_strip.Pages.Contains(page) || _strip.Pages.Count < 2) return;
        // Focus is read before disposal; afterwards the control can no longer report it.
        bool focused = page.View.ContainsFocus;
        _strip.Remove(page);
        _holder.Controls.Remove(page.View);
        page.View.Dispose();
        ShowSelected();
        if (focused) Front.View.Focus();
    }

    /// <summary>Shows a notice on every terminal at once.</summary>
    private void NoticeAll(string text)
    {
        foreach (TerminalPage page in _strip.Pages)
            page.View.Notice(text);
    }

    /// <summary>The files panel.</summary>
    public FileManagerPanel Files => _files;

    /// <summary>The server panel.</summary>
    public ServerPanel Server => _server;

    /// <summary>The underlying session.</summary>
    public RemoteSession Session => _session;

    /// <summary>Whether the file manager is left at the bottom for good; see TuckAway.</summary>
    public bool FilesShown => _tuck.Pinned;

    /// <summary>Whether the file manager is out - standing there or being leafed through.</summary>
    public bool FilesInSight => _tuck.Pinned || _tuck.Out;

    /// <summary>The bar asks for the file manager: pops it out, or tucks it away again.</summary>
    public void ShowFilesFromBar(bool show)
    {
        if (show) _tuck.Pop();
        else _tuck.Tuck();
    }

    /// <summary>Whether the server panel (processes, RAM, disks) is kept at the bottom.</summary>
    public bool ServerShown => _serverTuck.Pinned;

    /// <summary>Whether the server panel is out - standing there or being leafed through.</summary>
    public bool ServerInSight => _serverTuck.Pinned || _serverTuck.Out;

    /// <summary>Keeps the server panel there, at the bottom.</summary>
    public void ShowServer(bool show) => _serverTuck.Pin(show);

    /// <summary>How much of the view, in percent, the panel standing under the terminal takes.</summary>
    internal void UnderTerminal(int percent) => _split.SplitterDistance = Math.Max(Ui.Px(120), _split.Height * (100 - percent) / 100);

    /// <summary>The bar asks for the server panel: pops it out, or tucks it away again.</summary>
    public void ShowServerFromBar(bool show)
    {
        if (show) _serverTuck.Pop();
        else _serverTuck.Tuck();
    }

    public override bool Busy => IsConnected || _files.HasActiveTransfers;

    private void OnSettingsChanged()
    {
        Ui.Post(this, ApplySettings);
    }

    private void ApplySettings()
    {
        foreach (TerminalPage page in _strip.Pages)
            page.View.Apply(Services.Settings, Profile);
        _buttons.Visible = Services.Settings.ShowButtonBar && Services.Settings.Buttons.Count > 0;
        _buttons.Controls.Clear();
        foreach (CommandButton command in Services.Settings.Buttons)
        {
            Button button = new()
            {
                Text = command.Label,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(2, 0, 2, 0),
                Padding = new Padding(4, 0, 4, 0),
            };
            button.Click += delegate { Terminal.SendText(command.Text); Terminal.Focus(); };
            _buttons.Controls.Add(button);
        }
    }

    public override async Task ConnectAsync()
    {
        // A second connect while one is under way or done is ignored.
        if (State is SessionState.Connected or SessionState.Connecting or SessionState.Authenticating) return;
        NoticeAll($"Connecting to {Profile.Host}:{Profile.EffectivePort}...");
        try
        {
            // Every shell, not just the first, is sized before the connection opens its channels.
            foreach (TerminalPage page in _strip.Pages)
                await page.Shell.ResizeAsync(page.View.Columns, page.View.Rows);
            await _session.ConnectAsync(_strip.Pages[0].View.Columns, _strip.Pages[0].View.Rows, CancellationToken.None);
            Services.Sessions.Connected(Profile.Id);
        }
        catch (OperationCanceledException) { NoticeAll("Canceled."); }
        catch (Exception error) when (error is SshException or IOException)
        {
            NoticeAll(error.Message);
            // The hint is only for negotiation failures, and only when older algorithms are still
            // off.
            if (error is SshNegotiationException && !Profile.AllowLegacyAlgorithms)
                NoticeAll("An old server may need \"Allow older algorithms\" in the session's SSH settings.");
            Services.Log(Profile.Target + ": " + error.Message);
        }
    }

    public override Task DisconnectAsync()
    {
        return _session.DisconnectAsync();
    }

    private void OnState(SessionState state, string text)
    {
        // The negotiated summary is added only on Connected and only when a connection object is
        // there.
        string detail = state == SessionState.Connected && _session.Connection is {} connection
            ? " - " + connection.Negotiated.Summary
            : "";
        Set(state, text + detail);
        switch (state)
        {
            case SessionState.Connected:
                // The file manager attaches only when it is in sight; otherwise it attaches when
                // it first comes out.
                if (FilesInSight) AttachFilesAsync();
                _server.Attach(_session);
                break;
            case SessionState.Disconnected:
                // A transfer that lost its line to a dropped connection must not be left half-waiting forever.
                lock (_transferGate) if (_transfer is { } transferLink) transferLink.LineLost = true;
                _transferCancel?.Cancel();
                NoticeAll(text + (state == SessionState.Disconnected ? ". Press Enter to connect again." : ""));
                // Cleared so the next connection attaches the file manager again.
                _filesAttached = false;
                _files.Detach(text);
                _server.Detach(text);
                break;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Enter only reconnects when the session is down and the terminal has focus; otherwise it
        // goes on as typed input.
        if (keyData == Keys.Enter && State == SessionState.Disconnected && Terminal.Focused)
        {
            ConnectAsync(); return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        SessionMemory memory = Services.Memory.Get(Profile.Id);
        // Only one panel stands at the bottom: the server panel goes first.
        if (memory.ServerOpen)
        {
            ShowServer(true);
            // The server panel wins when both were open; the file manager is then not restored.
            return;
        }

        if (memory.FilesOpen) ShowFiles(true);
    }

    /// <summary>Shows or hides the file manager; called from View > Files.</summary>
    public void ShowFiles(bool show) => _tuck.Pin(show);

    private void Stand(Control? panel, bool standing)
    {
        if (standing)
        {
            (panel == _files ? _serverTuck : _tuck)?.Pin(false);
            _split.Panel2.Controls.Add(panel!);
        }

        _split.Panel2Collapsed = !standing;
        _split.PerformLayout();
        // The strip's visibility changes the terminal's room, so the top pane lays out again too.
        _split.Panel1.PerformLayout();   // the terminal's control made room for the strip
    }

    /// <summary>The server panel was pinned or unpinned: remembered, and the file manager takes the space it freed.</summary>
    private void ServerPinned(bool show)
    {
        Services.Memory.Update(Profile.Id, memory => memory with { ServerOpen = show });
        // Pinning resets the sizing, so the newly standing panel gets its own share.
        if (show) { _filesSized = false; SizeFiles(); } else if (!FilesShown) Terminal.Focus();
    }

    /// <summary>The file manager was pinned or unpinned: remembered, attached on the way in, and the terminal takes the space back on the way out.</summary>
    private void Pinned(bool show)
    {
        Services.Memory.Update(Profile.Id, memory => memory with { FilesOpen = show });
        if (show)
        {
            _filesSized = false; SizeFiles();
            if (IsConnected && !_filesAttached) AttachFilesAsync();
        }
        else if (!ServerShown)
            Terminal.Focus();
    }

    /// <summary>
    /// Gives the panel standing at the bottom its share of the view, once the view is tall enough to split.
    /// </summary>
    private void SizeFiles()
    {
        // Sized only once per pinning; later resizes leave the user's splitter where it is.
        if (_filesSized || (!FilesShown && !ServerShown)) return;
        // Wait until the view is tall enough to split.
        if (_split.Height <= Ui.Px(300)) return;

        // The terminal keeps 38% with the server panel, 45% with files: 800 px gives 304 or 360,
        // never under 120.
        _split.SplitterDistance = Math.Max(Ui.Px(120), _split.Height * (ServerShown ? 38 : 45) / 100);
        _filesSized = true;
    }

    private async Task AttachFilesAsync()
    {
        // Set before the await, so a second trigger during attaching does not attach again.
        _filesAttached = true;
        await _files.AttachAsync(_session);
    }

    /// <summary>Shows or hides the find strip.</summary>
    public void ShowFind(bool show)
    {
        _find.Visible = show;
        if (show) { _findText.Focus(); _findText.SelectAll(); }
        else { Terminal.Find("", false, false); Terminal.Focus(); }
    }

    private void Find(bool backwards)
    {
        string? result = Terminal.Find(_findText.Text, backwards, _findCase.Checked);
        // An empty search shows nothing rather than "Not found".
        _findResult.Text = _findText.Text.Length == 0 ? "" : result ?? "Not found";
    }

    private string? ReviewPaste(string text)
    {
        // Without review, or without a UI, the text is pasted as it is.
        if (!Services.Settings.ReviewMultilinePaste || Dialogs.Headless) return text;
        using PasteDialog dialog = new(text);
        // Null tells the terminal to paste nothing.
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return null;
        if (dialog.PasteDirectly)
            Services.Save(Services.Settings with { ReviewMultilinePaste = false });
        return dialog.Result;
    }

    /// <summary>Right-click menu mirroring the keyboard shortcuts, for users who don't know them.</summary>
    private ContextMenuStrip? TerminalMenu(TerminalControl view)
    {
        ContextMenuStrip menu = new();
        menu.Items.Add("Copy", null, delegate { view.Copy(); });
        menu.Items.Add("Paste", null, delegate { view.Paste(); });
        menu.Items.Add("Select all", null, delegate { view.SelectAll(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Find...", null, delegate { ShowFind(true); });
        menu.Items.Add("Clear scrollback", null, delegate { view.ClearScrollback(); });
        menu.Items.Add(new ToolStripSeparator());
        ToolStripItem another = menu.Items.Add("New terminal", null, delegate { NewTerminalAsync(); });
        menu.Opening += delegate { another.Enabled = IsConnected; };
        return menu;
    }

    // --- ZMODEM ------------------------------------------------------------------

    /// <summary>Files whose last ZMODEM send did not finish: sent again, they go on from where they stopped.</summary>
    private static readonly HashSet<(Guid Profile, string Path, long Size, DateTime ModifiedUtc)> Unfinished = [];

    private readonly Lock _transferGate = new();
    private ZmodemLink? _transfer;
    private TerminalPage? _transferPage;
    private CancellationTokenSource? _transferCancel;
    private List<ZmodemFile>? _toSend;
    private long _noted;

    /// <summary>Whether a transfer is under way, or files wait for the server's receiver to start.</summary>
    public bool Transferring => _transfer is not null || _toSend is not null;

    /// <summary>
    /// One of the shells has something: while a transfer is under way (this shell's or another's)
    /// anything further on it belongs to the machine and goes straight in; otherwise every byte is
    /// carried through the sniffer, which hands back only what belongs on the screen.
    /// </summary>
    private void OnOutput(TerminalPage page, System.ReadOnlyMemory<byte> data)
    {
        lock (_transferGate)
        {
            // Checked under the gate so a chunk never goes to a transfer that TransferAsync's
            // finally is taking down.
            if (_transfer is { } link)
            {
                // Only the transferring shell's bytes are protocol; other tabs keep showing their
                // output while a transfer runs.
                if (_transferPage == page) link.Receive(data.Span);
                else page.View.Feed(data.ToArray());
                return;
            }

            switch (page.Sniffer.Feed(data.Span,
                bytes => page.View.Feed(bytes),
                out byte[] through))
            {
                // The sniffer yields a bool only when a ZMODEM start was seen in this chunk, true
                // when the server sends and false when its receiver waits for ours; any other
                // result means the bytes were screen text and were already fed to the view.
                case bool serverSends:
                    // The link answers through the shell that started the transfer, so its frames
                    // never reach another tab's channel.
                    link = _transfer = new ZmodemLink((bytes, _) => page.Shell.SendAsync(bytes));
                    _transferPage = page;
                    // Bytes after the start marker in this same chunk belong to the protocol, so
                    // the link gets them before any later chunk arrives.
                    link.Receive(through);
                    // The token source is stored before the task starts, so Ctrl+C, closing the
                    // tab or a dropped connection can cancel it from its first moment.
                    CancellationTokenSource cancel = _transferCancel = new CancellationTokenSource();
                    // Runs off the UI thread and outside the gate: the transfer waits on bytes
                    // that OnOutput delivers under that same gate.
                    Task.Run(() => TransferAsync(page, link, serverSends, cancel.Token));
                    break;
            }
        }
    }

    /// <summary>Whatever is typed meanwhile: into a transfer Ctrl+C aborts (the transfer's, and that shell's, alone), into the session everywhere else.</summary>
    private void OnInput(TerminalPage page, byte[] bytes)
    {
        // Only the transferring tab is held back; typing in other tabs still reaches their shells.
        if (_transfer is not null && _transferPage == page)
        {
            // 0x03 is the byte Ctrl+C sends; during a transfer keystrokes on that tab cancel it
            // and are never passed to the shell.
            if (Array.IndexOf(bytes, (byte)0x03) >= 0) _transferCancel?.Cancel();
        }
        else page.Shell.SendAsync(bytes);
    }

    /// <summary>Files dropped on a terminal, sent with ZMODEM.</summary>
    public void SendFiles(IEnumerable<string> paths)
    {
        if (!IsConnected) return;
        TerminalPage page = Front;
        // A drop during a transfer is refused, not queued.
        if (Transferring)
        {
            // Not queued: a drop while a transfer is going is refused.
            page.View.Notice("A ZMODEM transfer is under way: these were not sent.");
            return;
        }

        List<string> chosen = paths.ToList();
        List<ZmodemFile> files;
        try { files = ToSend(page, chosen); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { page.View.Notice("ZMODEM: " + error.Message); return; }

        // Folders are not what ZMODEM does: they are the file manager's business (drag them onto it).
        int folders = chosen.Count(Directory.Exists);
        if (folders > 0)
            page.View.Notice($"ZMODEM sends files, not folders: {folders} folder{(folders == 1 ? " was" : "s were")} left out (the file manager sends folders).");
        // Nothing is started when only folders or too-large files were dropped.
        if (files.Count == 0) return;

        // A blank setting falls back to "rz".
        string command = Services.Settings.ZmodemReceiveCommand.Trim() is { Length: > 0 } typed ? typed : "rz";
        _toSend = files;
        page.View.Notice($"ZMODEM: {files.Count} file{(files.Count == 1 ? "" : "s")} to send ({Ui.FormatSize(files.Sum(f => f.Size))}) - starting \"{command}\" on the server. Ctrl+C cancels.");
        // If the receiver does not start within a few seconds, the reader is told why.
        page.Shell.SendAsync(System.Text.Encoding.UTF8.GetBytes(command + "\r"));
        // 8000 ms: a receiver that has not answered by then is taken as not started.
        System.Windows.Forms.Timer waiting = new() { Interval = 8000 };
        waiting.Tick += delegate
        {
            // The timer fires once; it is disposed on its first tick.
            waiting.Dispose();
            // Only when the list is still the one queued here: once TransferAsync has taken it,
            // the queue is null or another list, and no warning is shown.
            if (Interlocked.CompareExchange(ref _toSend, null, files) == files)
                page.View.Notice($"ZMODEM: the server did not start to receive. \"{command}\" is part of the lrzsz package, which has to be on the server (Debian, Ubuntu: sudo apt install lrzsz), and the shell has to be at its prompt.");
        };
        waiting.Start();
    }

    /// <summary>The reader's files as ZMODEM files: folders left out, files that end in the middle marked to be picked up where they stopped.</summary>
    private List<ZmodemFile> ToSend(TerminalPage page, IEnumerable<string> paths)
    {
        List<ZmodemFile> files = [];
        foreach (ZmodemFile file in paths.Where(File.Exists).Select(ZmodemFile.From))
        {
            // ZMODEM has no place for a file beyond 32 bits of length; going for it anyway puts random bytes in the receiver's file with a success message on top.
            if (file.Size > 0xFFFF_FFFFL)
            { page.View.Notice($"ZMODEM: {file.Name} ({Ui.FormatSize(file.Size)}) is left out: ZMODEM has no place in a file beyond 4 GB. The file manager sends it, over SFTP, and goes on with it when it is interrupted."); continue; }

            bool goesOn;
            // A transfer that died half-way leaves half a file on the server: ZMODEM's resume (ZF0) asks whether one is, and takes from there rather than starting it again.
            lock (Unfinished) goesOn = Unfinished.Contains((Profile.Id, file.Path, file.Size, file.ModifiedUtc));
            if (goesOn) page.View.Notice($"ZMODEM: {file.Name} was not sent whole the last time: it goes on from what the server has of it.");
            files.Add(goesOn ? file with { Resume = true } : file);
        }
        return files;
    }

    /// <summary>The files to send with ZMODEM, picked in a dialog.</summary>
    public void PickAndSendFiles()
    {
        if (!IsConnected || Transferring) return;
        using OpenFileDialog dialog = new() { Title = "Send files with ZMODEM", Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
            SendFiles(dialog.FileNames);
    }

    /// <summary>Where files received with ZMODEM go, when set.</summary>
    public string? ReceiveInto { get; set; }

    /// <summary>Where received files are saved: the session's folder, then Downloads.</summary>
    public string ReceiveFolder => ReceiveInto
        ?? (Profile.LocalDirectory is { Length: > 0 } folder && Directory.Exists(folder) ? folder : Ui.DownloadsFolder());

    /// <summary>Runs one ZMODEM transfer: receives into the folder, or sends the queued files or those picked while the server's receiver waits.</summary>
    private async Task TransferAsync(TerminalPage page, ZmodemLink link, bool serverSends, CancellationToken cancellationToken)
    {
        List<ZmodemProgress> done = [];
        List<ZmodemFile>? sending = null;
        HashSet<string> begun = [];   // Paths whose transfer produced bytes, whatever became of it - the kept half-files.

        void Shown(ZmodemProgress progress)
        {
            lock (done)
            {
                if (progress.Outcome is not null) done.Add(progress);
                // By the first DATA frame, not at a good finish - a cancelled half-file is the thing to resume, which is the whole of this.
                if (!serverSends && progress is { Done: > 0 } p && p.Path is not null) begun.Add(p.Path);
            }
            long now = Environment.TickCount64;
            // Progress text is posted at most about every 200 ms, except final outcomes, which
            // always post; with steps every 50 ms only about one in four shows.
            if (progress.Outcome is not null || now - Interlocked.Read(ref _noted) > 200)
            {
                Interlocked.Exchange(ref _noted, now);
                // Done 512 of Size 2048 gives " 25%"; a size of 0 shows no percent rather than
                // dividing by zero.
                string percent = progress.Size > 0 ? $" {progress.Done * 100 / progress.Size}%" : "";
                Ui.Post(this, () =>
                    SetNote($"ZMODEM: {(serverSends ? "receiving" : "sending")} {progress.Name} ({progress.Index + 1} of {progress.Count}){percent} of {Ui.FormatSize(progress.Size)}"));
            }
        }

        try
        {
            if (serverSends)
            {
                string folder = ReceiveFolder;
                page.View.Notice("ZMODEM: receiving into " + folder + ". Ctrl+C cancels.");
                IReadOnlyList<string> received;
                try { received = await link.ReceiveAsync(folder, Shown, cancellationToken); }
                finally
                {
                    // What is on the disk is what can be resumed: when several arrive, or one does not, the last is the one that was going.
                    if (link.HalfKept is { } half)
                        page.View.Notice($"ZMODEM: what arrived of {Path.GetFileNameWithoutExtension(half)} is kept ({half}): sent again, it goes on from there.");
                }
                // An empty list means the server started but sent nothing.
                page.View.Notice(received.Count == 0
                    ? "ZMODEM: nothing was sent."
                    : $"ZMODEM: received {string.Join(", ", received.Select(Path.GetFileName))} into {folder}.");
                Services.Log($"{Profile.Target}: ZMODEM received {received.Count} file(s) into {folder}");
                return;
            }

            // Files queued by a drop go first; otherwise the reader picks them now, with the server's receiver waiting.
            List<ZmodemFile>? files = Interlocked.Exchange(ref _toSend, null);
            if (files is null)
            {
                // The dialog has to run on the UI thread; this task waits for its answer without
                // blocking that thread.
                TaskCompletionSource<string[]> asked = new();
                Ui.Post(this, () =>
                {
                    // Nothing chosen gives no files, and the server is told to stop waiting.
                    using OpenFileDialog dialog = new() { Title = "Send files with ZMODEM (rz is waiting on the server)", Multiselect = true, CheckFileExists = true };
                    // A cancelled dialog gives an empty array, which leads to the abort below
                    // rather than a hang.
                    asked.SetResult(dialog.ShowDialog(FindForm()) == DialogResult.OK ? dialog.FileNames : Array.Empty<string>());
                });
                files = ToSend(page, await asked.Task);
            }
            sending = files;
            if (files.Count == 0)
            {
                // Not the transfer's token: the server must be told to stop even when this
                // transfer is already cancelled.
                await link.AbortAsync(CancellationToken.None);
                page.View.Notice("ZMODEM: no files were chosen; the server was told to stop waiting.");
                return;
            }

            await link.SendAsync(files, Shown, cancellationToken);
            List<ZmodemProgress> finished;
            lock (done) finished = done.ToList();
            int sent = finished.Count(p => p.Outcome == ZmodemOutcome.Done);
            page.View.Notice($"ZMODEM: {sent} of {files.Count} file{(files.Count == 1 ? "" : "s")} sent.");
            foreach (ZmodemProgress blocked in finished.Where(p => p.Outcome == ZmodemOutcome.Skipped))
                page.View.Notice($"  {blocked.Name} was not taken by the server: a file of that name is there, and rz does not overwrite (\"rz -y\" does).");
            Services.Log($"{Profile.Target}: ZMODEM sent {sent} of {files.Count} file(s)");
        }
        catch (OperationCanceledException) { page.View.Notice("ZMODEM: canceled."); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SshException)
        { page.View.Notice("ZMODEM: " + error.Message); Services.Log(Profile.Target + ": ZMODEM: " + error.Message); }
        finally
        {
            // What did not come through whole comes through again next time: from the server, where it began.
            if (sending is not null)
                lock (done) lock (Unfinished)
                    foreach (ZmodemFile file in sending)
                    {
                        (Guid, string, long, DateTime) key = (Profile.Id, file.Path, file.Size, file.ModifiedUtc);
                        // A file sent whole is forgotten; one that began and failed is remembered,
                        // and one that never began is left as it was.
                        if (done.Any(p => p.Path == file.Path && p.Outcome == ZmodemOutcome.Done)) Unfinished.Remove(key);
                        else if (begun.Contains(file.Path)) Unfinished.Add(key);
                    }

            // Whatever came after "OO" was shell input; it is still in the link's buffer and goes back through the sniffer.
            lock (_transferGate)
            {
                // The leftover is taken and the fields cleared under the gate, so no chunk can
                // slip between them and land in a link that is gone or skip the sniffer.
                byte[] leftover = link.Leftover();
                _transfer = null;
                _transferPage = null;
                _transferCancel = null;
                // Bytes after the end marker go back through the sniffer, so a second transfer
                // started right away is still detected.
                if (leftover.Length > 0) page.Sniffer.Feed(leftover, bytes => page.View.Feed(bytes), out _);
            }

            // Clears the progress note whatever the outcome.
            Ui.Post(this, () => SetNote(""));
        }
    }

    protected override void OnEnter(EventArgs e)
    {
        base.OnEnter(e);
        // Entering the view focuses the terminal unless find or a panel should keep it.
        if (!_find.Visible && !_files.ContainsFocus && !_server.ContainsFocus)
            Front.View.Focus();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Services.SettingsChanged -= OnSettingsChanged;
            // Every shell goes with the session, not only the front one.
            _session.DisposeAsync();
        }

        base.Dispose(disposing);
    }
}
