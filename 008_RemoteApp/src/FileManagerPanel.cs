using System.Diagnostics;
using Remote.Editing;
using Remote.Files;
using Remote.Sessions;
using Remote.Ssh;

namespace Remote.App;

/// <summary>
/// The file manager of a session and of the editor: this computer's files and the server's side by side (or one
/// above the other), with the transfers between them under both. Files are copied, cut and pasted both ways and
/// within each side, sent and brought by drag and drop, renamed, deleted, given permissions and owners, kept in step
/// with a sync, and opened - in the program's own editor or with a program of this computer, which sends what it
/// saves back to the server. The server's folder in view is watched, so what changes in it shows by itself.
/// </summary>
internal sealed class FileManagerPanel : UserControl
{
    private readonly AppServices _services;
    private readonly SessionProfile _profile;
    private readonly ToolRow _tools = new();
    private readonly SplitPanes _outer, _sides;
    private readonly FilePane _local, _remote;
    private readonly Transfers _transfers;
    private readonly CheckBox _showTransfers;
    private readonly Button _send, _bring;
    private readonly List<FileSystemWatcher> _sentBack = [];
    private readonly System.Windows.Forms.Timer _settle = new() { Interval = 300 };
    private FilePane _active;
    private RemoteSession? _session;
    private IRemoteFiles? _files;
    private RemoteShell? _shell;
    private RemoteWatch? _watch;
    private CancellationTokenSource _life = new();
    private string _user, _home = "";
    /// <summary>What stopped when the connection went, to go on with once it is back.</summary>
    private readonly List<TransferItem> _interrupted = [];

    /// <summary>What a server's file is opened with while nobody is at the window: a choice, and whether it is kept.</summary>
    public static (string Choice, bool Keep)? HeadlessOpenWith { get; set; }

    /// <summary>What would have been started with a program of this computer while nobody is at the window.</summary>
    public static List<string> HeadlessStarted { get; } = [];

    /// <summary>The server's folder in view was read again because something changed in it.</summary>
    public event Action? WatchedRead;

    /// <summary>A file or folder was moved or renamed: on the server or not, from where, to where.</summary>
    public event Action<bool, string, string>? Moved;

    /// <summary>Where a text file is opened when the panel is an editor's: on the server or not, its path.</summary>
    public Func<bool, string, Task>? OpenInEditor { get; set; }

    /// <param name="editor">The panel is an editor's, which opens the files itself (<see cref="OpenInEditor"/>).</param>
    public FileManagerPanel(AppServices services, SessionProfile profile, bool editor)
    {
        _services = services;
        _profile = profile;
        _user = profile.FilesUser.Trim();
        Dock = DockStyle.Fill;
        var memory = services.Memory.Get(profile.Id);
        var stacked = services.Settings.StackFilePanes;

        _local = new FilePane(this, false) { Dock = DockStyle.Fill };
        _remote = new FilePane(this, true) { Dock = DockStyle.Fill };
        _active = editor ? _remote : _local;
        _sides = new SplitPanes { Dock = DockStyle.Fill, Orientation = stacked ? Orientation.Horizontal : Orientation.Vertical };
        _sides.Panel1.Controls.Add(_local);
        _sides.Panel2.Controls.Add(_remote);
        _transfers = new Transfers(services, profile.Id, () => _files, () => RemoteUser) { Dock = DockStyle.Fill };
        _outer = new SplitPanes { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, FixedPanel = FixedPanel.Panel2, Panel2Collapsed = true };
        _outer.Panel1.Controls.Add(_sides);
        _outer.Panel2.Controls.Add(_transfers);

        var back = ToolRow.Make("", ToolIcon.Up);
        var refresh = ToolRow.Make("", ToolIcon.Refresh);
        var folder = ToolRow.Make("New folder", ToolIcon.Add);
        var delete = ToolRow.Make("Delete", ToolIcon.Remove);
        _send = ToolRow.Make("Send", stacked ? ToolIcon.SyncDown : ToolIcon.SyncRight);
        _bring = ToolRow.Make("Bring", stacked ? ToolIcon.SyncUp : ToolIcon.SyncLeft);
        var sync = ToolRow.Make("Sync...", ToolIcon.Links);
        var properties = ToolRow.Make("Properties", ToolIcon.Info);
        _showTransfers = ToolRow.Check("Transfers", ToolIcon.Down, false);
        var tips = new ToolTip();
        Disposed += (_, _) => tips.Dispose();
        tips.SetToolTip(back, "Up to the folder this one is in (Backspace)");
        tips.SetToolTip(refresh, "Read the folder again (F5)");
        tips.SetToolTip(_send, "Send what is chosen on this computer to the server's folder");
        tips.SetToolTip(_bring, "Bring what is chosen on the server to this computer's folder");
        _tools.Add(back, refresh);
        _tools.Gap();
        _tools.Add(folder, delete, properties);
        _tools.Gap();
        _tools.Add(_send, _bring, sync);
        _tools.Gap();
        _tools.Add(_showTransfers);
        back.Click += (_, _) => _ = _active.UpAsync();
        refresh.Click += (_, _) => _ = RefreshAsync(_active.Remote);
        folder.Click += (_, _) => _ = NewFolderAsync(_active.Remote);
        delete.Click += (_, _) => _ = DeleteSelectedAsync(_active.Remote);
        properties.Click += (_, _) => _ = PropertiesAsync(_active);
        _send.Click += (_, _) => _ = CarryAsync(_local.Selected, upload: true);
        _bring.Click += (_, _) => _ = CarryAsync(_remote.Selected, upload: false);
        sync.Click += (_, _) =>
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("This computer's folder onto the server's", null, (_, _) => _ = SyncAsync(upload: true)).Enabled = _files is not null && _local.Path.Length > 0;
            menu.Items.Add("The server's folder onto this computer's", null, (_, _) => _ = SyncAsync(upload: false)).Enabled = _files is not null && _local.Path.Length > 0;
            menu.Closed += (_, _) => Ui.Post(this, menu.Dispose);
            menu.Show(sync, new Point(0, sync.Height));
        };
        _showTransfers.CheckedChanged += (_, _) => ShowTransfers(_showTransfers.Checked);
        _outer.SplitterMoved += (_, _) =>
        {
            if (!_outer.Panel2Collapsed)
                services.Memory.Update(profile.Id, kept => kept with { TransferPanel = (int)Math.Round((_outer.Height - _outer.SplitterDistance) * 96.0 / Ui.Px(96)) });
        };
        _settle.Tick += (_, _) => { _settle.Stop(); _ = WatchedAsync(); };

        Controls.Add(_outer);
        Controls.Add(_tools);
        if (memory.FilesColumns is { } widths) _remote.Widths = widths;

        // This computer's side starts where it was left, else where the session says, else in the user's own folder.
        var start = new[] { memory.FilesFolder, profile.LocalDirectory, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) }
            .FirstOrDefault(path => path is { Length: > 0 } && Directory.Exists(path)) ?? "";
        _ = _local.ShowAsync(start, remember: false);
        _remote.Say("Not connected");
        Head();
    }

    // --- What the callers see --------------------------------------------------------------------------------------

    /// <summary>The server's files, while they are there to be worked on.</summary>
    public IRemoteFiles? RemoteFiles => _files;

    public string LocalFolder => _local.Path;
    public string RemoteFolder => _remote.Path;

    /// <summary>Whether the server's side is shown; an editor on this computer's files alone has none.</summary>
    public bool RemoteShown
    {
        get => !_sides.Panel2Collapsed;
        set { _sides.Panel2Collapsed = !value; _tools.Show(_send, value); _tools.Show(_bring, value); }
    }

    /// <summary>The user the server's files are worked on as, when it is not the one who signed in.</summary>
    public string FilesUser => _user;

    /// <summary>Whether a transfer runs, or waits its turn.</summary>
    public bool HasActiveTransfers => _transfers.Active;

    /// <summary>The two sides and the transfers, as they stand.</summary>
    public (FilePane Local, FilePane Remote, Transfers Transfers) Inspect() => (_local, _remote, _transfers);

    private string RemoteUser => _user.Length > 0 ? _user : _session?.SignedInUser ?? "";

    private IRemoteFiles Files => _files ?? throw new SshDisconnectedException("The session is not connected.");

    private FilePane Pane(bool remote) => remote ? _remote : _local;

    /// <summary>What the server's side is reached as: its folder is remembered for the same route only.</summary>
    private string Route => (_session?.Profile.Target ?? "") + " as " + RemoteUser;

    // --- Connection ----------------------------------------------------------------------------------------------

    /// <summary>Opens the server's files on a session that is connected, in the folder it was left in.</summary>
    public async Task AttachAsync(RemoteSession session)
    {
        _session = session;
        var life = Renew();
        await LetGoAsync();
        _remote.Say($"Opening the server's files{(_user.Length > 0 ? " as " + _user : "")}...");
        try
        {
            var files = await session.OpenFilesAsync(life.Token, _user.Length > 0 ? _user : null);
            if (life.IsCancellationRequested) { await files.DisposeAsync(); return; }
            _files = files;
            _shell = files is ShellFiles commands ? commands.Shell : session.OpenShell(_user.Length > 0 ? _user : null);
            _home = await files.HomeAsync(life.Token);
            Head();
            var memory = _services.Memory.Get(_profile.Id);
            var start = memory.Remote == Route && memory.FilesPath is { Length: > 0 } kept ? kept
                : _profile.RemoteDirectory is { Length: > 0 } folder ? folder : _home;
            if (!await _remote.ShowAsync(start, remember: false) && start != _home) await _remote.ShowAsync(_home, remember: false);
            // What the connection took with it when it went goes on from where it stopped.
            foreach (var item in _interrupted) _transfers.GoOn(item);
            _interrupted.Clear();
            _transfers.Pump();
        }
        catch (Exception x) when (x is SshException or IOException or OperationCanceledException)
        {
            if (!life.IsCancellationRequested) _remote.Say("The server's files cannot be opened: " + x.Message, bad: true);
        }
    }

    /// <summary>The server's files are gone: the connection went, or (receding) the tab let it go.</summary>
    public void Detach(string why, bool receding = false)
    {
        Renew();
        var stopped = _transfers.LineLost();
        if (!receding) _interrupted.AddRange(stopped);
        _ = LetGoAsync();
        if (receding) _session = null;
        _remote.Clear(receding ? why : $"{why}. {(stopped.Count > 0 ? "The transfers go on once the connection is back." : "")}");
        Head();
    }

    private CancellationTokenSource Renew()
    {
        _life.Cancel();
        return _life = new CancellationTokenSource();
    }

    private async Task LetGoAsync()
    {
        StopWatching();
        var files = _files;
        _files = null;
        _shell = null;
        if (files is not null)
            try { await files.DisposeAsync(); }
            catch (Exception x) when (x is SshException or IOException or ObjectDisposedException) { }
    }

    /// <summary>The heads of the two sides: which computer, and, on the server, who the files are worked on as.</summary>
    private void Head()
    {
        _local.Head("This computer");
        var host = _session?.Profile.Host ?? "";
        _remote.Head($"The server{(host.Length > 0 ? " " + host : "")}{(RemoteUser.Length > 0 ? ", as " + RemoteUser + "  \u25BE" : "")}");
    }

    /// <summary>Works on the server's files as another user: root through sudo, say. The files are opened again.</summary>
    internal void ChooseUser(Control under)
    {
        if (_session is not { IsConnected: true } session) return;
        var menu = new ContextMenuStrip();
        void As(string user)
        {
            _user = user == session.SignedInUser ? "" : user;
            _ = AttachAsync(session);
        }
        foreach (var user in new[] { session.SignedInUser, "root" }.Distinct())
            ((ToolStripMenuItem)menu.Items.Add(user, null, (_, _) => As(user))).Checked = user == RemoteUser;
        menu.Items.Add("Another user...", null, (_, _) =>
        {
            using var dialog = new AnswersDialog("Work on the files as", "The files are read and written as this user, through sudo, on the same connection.", new SshPrompt("User:", Echo: true));
            if (dialog.ShowDialog(FindForm()) == DialogResult.OK && dialog.Answers[0].Trim() is { Length: > 0 } typed)
            {
                if (SudoCommand.IsUserName(typed)) As(typed);
                else Dialogs.Warn(this, $"\"{typed}\" is not a user name.");
            }
        });
        menu.Closed += (_, _) => Ui.Post(this, menu.Dispose);
        menu.Show(under, new Point(0, under.Height));
    }

    // --- Lists ---------------------------------------------------------------------------------------------------

    /// <summary>What a folder holds, and its own spelling of where it is. This computer's "" is the computer itself, its disks.</summary>
    internal async Task<(string Path, IReadOnlyList<FileItem> Items)> ListAsync(bool remote, string path)
    {
        if (!remote)
        {
            if (path.Length == 0)
                return ("", [.. LocalFiles.Drives().Select(drive => new FileItem(drive.TrimEnd('\\') is { Length: > 0 } name ? name : drive, drive, true, 0, null))]);
            var full = Path.GetFullPath(path);
            return (full, await Task.Run(() => LocalFiles.List(full)));
        }
        var files = Files;
        var token = _life.Token;
        var resolved = await files.ResolveAsync(path.Length > 0 ? path : "/", token);
        return (resolved, await files.ListAsync(resolved, token));
    }

    /// <summary>The folders under a folder, for the list behind an arrow of the path.</summary>
    internal async Task<IReadOnlyList<BreadcrumbBar.Crumb>> FoldersAsync(bool remote, string path)
    {
        try
        {
            var (_, items) = await ListAsync(remote, path);
            return [.. items.Where(item => item.IsDirectory).OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(item => new BreadcrumbBar.Crumb(item.Name, item.FullPath))];
        }
        catch (Exception x) when (x is SshException or IOException or UnauthorizedAccessException or OperationCanceledException) { return []; }
    }

    /// <summary>The places a side offers before its path: the home folder and the root on the server; the user's
    /// own folders and the disks here.</summary>
    internal IReadOnlyList<BreadcrumbBar.Crumb> Places(bool remote)
    {
        if (remote)
            return _files is null ? [] : [.. new[] { new BreadcrumbBar.Crumb("Home", _home), new BreadcrumbBar.Crumb("/", "/") }.Where(place => place.Path.Length > 0)];
        var folders = new[] { Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.UserProfile }
            .Select(folder => Environment.GetFolderPath(folder)).Append(Ui.DownloadsFolder())
            .Where(Directory.Exists).Distinct().Select(folder => new BreadcrumbBar.Crumb(Path.GetFileName(folder), folder));
        return [.. folders.Concat(LocalFiles.Drives().Select(drive => new BreadcrumbBar.Crumb(drive.TrimEnd('\\'), drive)))];
    }

    /// <summary>A side showed a folder: it is remembered, and the server's is watched.</summary>
    internal void Showed(FilePane pane)
    {
        _active = pane.ContainsFocus ? pane : _active;
        if (pane.Remote)
        {
            if (_files is not null) _services.Memory.Update(_profile.Id, memory => memory with { FilesPath = pane.Path, Remote = Route });
            Watch(pane.Path);
        }
        else _services.Memory.Update(_profile.Id, memory => memory with { FilesFolder = pane.Path });
    }

    internal void Activated(FilePane pane) => _active = pane;

    internal void Widened(FilePane pane)
    {
        if (pane.Remote) _services.Memory.Update(_profile.Id, memory => memory with { FilesColumns = pane.Widths });
    }

    /// <summary>Whether the server's folder at path is watched for changes.</summary>
    internal bool Watched(string path) => _watch is { Supported: true } watch && watch.Path == path;

    private void Watch(string path)
    {
        if (_watch?.Path == path) return;
        StopWatching();
        if (_shell is not { } shell) return;
        _watch = new RemoteWatch(shell, path,
            () => Ui.Post(this, () => { _settle.Stop(); _settle.Start(); }),
            _ => Ui.Post(this, () => _remote.Told()));
    }

    private void StopWatching()
    {
        var watch = _watch;
        _watch = null;
        if (watch is not null) _ = watch.DisposeAsync().AsTask();
    }

    /// <summary>Something changed in the folder watched: it is read again, with what was chosen chosen still.</summary>
    private async Task WatchedAsync()
    {
        if (_watch is not { } watch || watch.Path != _remote.Path) return;
        // A name being typed over is not pulled from under the typing: the folder is read once it is done.
        if (_remote.Renaming) { _settle.Start(); return; }
        await _remote.ShowAsync(_remote.Path, remember: false);
        WatchedRead?.Invoke();
    }

    // --- Finding your way ----------------------------------------------------------------------------------------

    /// <summary>Shows a folder of the server.</summary>
    public Task<bool> ShowRemoteFolderAsync(string path) => _remote.ShowAsync(path);

    /// <summary>Shows a folder of this computer.</summary>
    public Task<bool> ShowLocalAsync(string path) => _local.ShowAsync(path);

    /// <summary>Reads a side's folder again.</summary>
    public Task<bool> RefreshAsync(bool remote) => Pane(remote).ShowAsync(Pane(remote).Path, remember: false);

    /// <summary>The chosen items were double-clicked, or Enter was pressed on them: a folder is gone into, files are
    /// opened (on the server: as the settings say a double click does).</summary>
    internal async Task ActivateAsync(FilePane pane)
    {
        var chosen = pane.Selected;
        if (chosen is [{ IsDirectory: true } folder]) { await pane.ShowAsync(folder.FullPath); return; }
        var files = chosen.Where(item => !item.IsDirectory).ToList();
        if (pane.Remote && OpenInEditor is null)
            switch (_services.Settings.DoubleClick)
            {
                case "download": await CarryAsync(files, upload: false); return;
                case "nothing": return;
            }
        foreach (var item in files.Take(10)) await OpenAsync(pane.Remote, item.FullPath);
    }

    // --- Opening -------------------------------------------------------------------------------------------------

    /// <summary>Opens a file (or goes into a folder) by its name in the side's folder, or its path. A text file of the
    /// server is opened in the program's own editor, or with a program of this computer, as the settings say or as is
    /// asked; anything else is brought down and opened with the program this computer has for it.</summary>
    public async Task OpenAsync(bool remote, string name)
    {
        var pane = Pane(remote);
        var path = remote ? RemotePath.Combine(pane.Path, name) : Path.Combine(pane.Path, name);
        try
        {
            var item = pane.Items.FirstOrDefault(item => item.FullPath == path)
                ?? (remote ? await Files.StatAsync(path, _life.Token) : LocalFiles.Item(Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path)));
            if (item.IsDirectory) { await pane.ShowAsync(path); return; }
            if (!remote)
            {
                if (OpenInEditor is { } edit && LooksLikeText(path)) await edit(false, path);
                else Start(path, editing: false);
                return;
            }
            if (!await RemoteDocuments.IsTextAsync(Files, item, _life.Token)) { OpenWithProgram(item); return; }
            if (OpenInEditor is { } editHere) { await editHere(true, path); return; }
            var choice = _services.Settings.OpenRemoteWith;
            if (choice is not ("editor" or "program"))
            {
                if (AskOpenWith(item.Name) is not var (chosen, keep)) return;
                if (keep) _services.Save(_services.Settings with { OpenRemoteWith = chosen });
                choice = chosen;
            }
            if (choice == "editor" && _services.EditRemote?.Invoke(_profile, path) == true) return;
            OpenWithProgram(item);
        }
        catch (Exception x) when (x is SshException or IOException or UnauthorizedAccessException or OperationCanceledException)
        { pane.Say($"{name} was not opened: {x.Message}", bad: true); }
    }

    private (string Choice, bool Keep)? AskOpenWith(string name)
    {
        if (Dialogs.Headless) return HeadlessOpenWith;
        using var dialog = new OpenWithDialog(name, _services.Settings.Editor);
        return dialog.ShowDialog(FindForm()) == DialogResult.OK ? (dialog.Choice, dialog.Keep) : null;
    }

    private static bool LooksLikeText(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var head = new byte[4096];
            return TextFile.StartsAsText(head.AsSpan(0, stream.Read(head, 0, head.Length)));
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Brings a file of the server down, and opens it with the program of the settings (or the one this
    /// computer has for it); what that program saves goes back to the server.</summary>
    private void OpenWithProgram(FileItem item)
    {
        var folder = Path.Combine(Path.GetTempPath(), "Welradex Remote", Guid.NewGuid().ToString("N")[..8]);
        var local = Path.Combine(folder, new LocalSide().Name(item.Name));
        var down = new TransferItem { Upload = false, Local = local, Remote = item.FullPath, Size = item.Size, Passing = true };
        down.Finished = () =>
        {
            if (down.State != "Done") return;
            Start(local, editing: true);
            SendBack(local, item.FullPath);
        };
        Queue([down], toRemote: false);
    }

    /// <summary>Watches a file brought down to be edited: each time it is saved, it is sent back.</summary>
    private void SendBack(string local, string remote)
    {
        var watcher = new FileSystemWatcher(Path.GetDirectoryName(local)!, Path.GetFileName(local))
        { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size };
        var last = File.GetLastWriteTimeUtc(local);
        watcher.Changed += (_, _) => Ui.Post(this, () =>
        {
            var now = File.GetLastWriteTimeUtc(local);
            if (now == last || _files is null) return;
            last = now;
            _remote.Say($"{Path.GetFileName(local)} was saved: it goes back to the server, to {remote}");
            Queue([new TransferItem { Upload = true, Local = local, Remote = remote, Passing = true }], toRemote: true);
        });
        watcher.EnableRaisingEvents = true;
        _sentBack.Add(watcher);
    }

    /// <summary>Opens a file of this computer with its program: the editor of the settings when it is one to edit.</summary>
    private void Start(string path, bool editing)
    {
        if (Dialogs.Headless) { HeadlessStarted.Add(path); return; }
        var program = editing ? _services.Settings.Editor.Trim() : "";
        try
        {
            Process.Start(program.Length > 0 ? new ProcessStartInfo(program) { ArgumentList = { path } }
                : new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception x) when (x is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        { Dialogs.Warn(this, $"{path} could not be opened: {x.Message}"); }
    }

    // --- Making, renaming, deleting ------------------------------------------------------------------------------

    /// <summary>Makes a folder in a side's folder: with the name given, or a new one whose name is then typed.</summary>
    public async Task NewFolderAsync(bool remote, string? name = null)
    {
        var pane = Pane(remote);
        if (remote ? _files is null : pane.Path.Length == 0) return;
        var chosen = name ?? Free(pane.Items.Select(item => item.Name), "New folder", folder: true);
        var path = remote ? RemotePath.Combine(pane.Path, chosen) : Path.Combine(pane.Path, chosen);
        if (!await TryAsync(pane, $"The folder {chosen} was not made", async token =>
            {
                if (remote) await Files.CreateDirectoryAsync(path, token);
                else Directory.CreateDirectory(path);
            })) return;
        await pane.ShowAsync(pane.Path, remember: false, choose: chosen);
        if (name is null) pane.BeginRename(chosen);
    }

    /// <summary>Gives an item another name, in the folder it is in.</summary>
    public async Task RenameAsync(bool remote, FileItem item, string name)
    {
        name = name.Trim();
        var pane = Pane(remote);
        if (name.Length == 0 || name == item.Name) return;
        if (name is "." or ".." || (remote ? name.Contains('/') : name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        { Dialogs.Warn(this, $"\"{name}\" cannot be the name of a file{(remote ? " on the server" : "")}."); return; }
        var to = remote ? RemotePath.Combine(RemotePath.Parent(item.FullPath), name) : Path.Combine(Path.GetDirectoryName(item.FullPath) ?? "", name);
        if (!await TryAsync(pane, $"{item.Name} was not renamed", async token =>
            {
                if (remote) await RemoteTree.MoveAsync(Files, _shell, item.FullPath, to, token);
                else if (item.IsDirectory) Directory.Move(item.FullPath, to);
                else File.Move(item.FullPath, to);
            })) return;
        Moved?.Invoke(remote, item.FullPath, to);
        await pane.ShowAsync(pane.Path, remember: false, choose: name);
    }

    /// <summary>Deletes what is chosen on a side, with everything in the folders among it, once that is agreed to.</summary>
    public async Task DeleteSelectedAsync(bool remote)
    {
        var pane = Pane(remote);
        var items = pane.Selected;
        if (items.Count == 0 || (!remote && pane.Path.Length == 0)) return;
        var what = items is [var one] ? $"{(one.IsDirectory && !one.IsLink ? "the folder " : "")}{one.Name}" : $"these {items.Count} items";
        var inside = items.Any(item => item.IsDirectory && !item.IsLink) ? ", with everything in it," : "";
        if (!Dialogs.Confirm(this, $"Delete {what}{inside} {(remote ? "on the server" : "on this computer")}? It cannot be taken back.", danger: true)) return;
        await TryAsync(pane, "Not everything was deleted", token => remote ? DeleteRemoteAsync(items, token) : Task.Run(() => DeleteLocal(items), token));
        await pane.ShowAsync(pane.Path, remember: false);
    }

    private async Task DeleteRemoteAsync(IReadOnlyList<FileItem> items, CancellationToken token)
    {
        var files = Files;
        // The shell deletes a whole tree with one command; without one, the tree is walked.
        if (_shell is { } shell)
            try
            {
                await shell.RunAsync("rm -rf -- " + string.Join(' ', items.Select(item => RemotePath.Quote(item.FullPath))), token);
                return;
            }
            catch (SshCommandsUnavailableException) { }
        foreach (var item in items) await DeleteTreeAsync(files, item, token);

        static async Task DeleteTreeAsync(IRemoteFiles files, FileItem item, CancellationToken token)
        {
            if (!item.IsDirectory || item.IsLink) { await files.DeleteFileAsync(item.FullPath, token); return; }
            foreach (var child in await files.ListAsync(item.FullPath, token)) await DeleteTreeAsync(files, child, token);
            await files.DeleteDirectoryAsync(item.FullPath, token);
        }
    }

    private static void DeleteLocal(IEnumerable<FileItem> items)
    {
        foreach (var item in items)
            if (item.IsDirectory) Directory.Delete(item.FullPath, recursive: !item.IsLink);
            else File.Delete(item.FullPath);
    }

    // --- Properties ----------------------------------------------------------------------------------------------

    /// <summary>The properties of items of the server: what they are, their permissions and their owner.</summary>
    public PropertiesDialog PropertiesOf(IReadOnlyList<FileItem> items)
    {
        var files = Files;
        var shell = _shell;
        return new PropertiesDialog(items, RemoteUser,
            (recursive, progress, token) => RemoteTree.SummarizeAsync(files, shell, items, recursive, progress, token),
            RemoteTree.AccountsAsync(files, shell, _life.Token));
    }

    /// <summary>Changes the permissions and the owner of items of the server, as the Properties say.</summary>
    public async Task ApplyPropertiesAsync(IReadOnlyList<FileItem> items, PropertyChanges changes)
    {
        if (!changes.Any) return;
        var files = Files;
        var shell = _shell;
        await TryAsync(_remote, "The properties were not all changed", async token =>
        {
            await RemoteTree.ApplyModeAsync(files, shell, items, changes.Set, changes.Clear, changes.ModeRecursive, token);
            if (changes.Owner.Length > 0 || changes.Group.Length > 0)
                await RemoteTree.ApplyOwnerAsync(files, shell, items, changes.Owner, changes.Group, changes.OwnerRecursive,
                    await RemoteTree.AccountsAsync(files, shell, token), token);
        });
        await RefreshAsync(remote: true);
    }

    private async Task PropertiesAsync(FilePane pane)
    {
        if (!pane.Remote || _files is null || pane.Selected is not { Count: > 0 } items) return;
        using var dialog = PropertiesOf(items);
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) await ApplyPropertiesAsync(items, dialog.Changes);
    }

    // --- Copy, cut and paste -------------------------------------------------------------------------------------

    /// <summary>Puts what is chosen on a side on the clipboard, to be copied where it is pasted - or moved, when cut.</summary>
    public void CopySelected(bool remote, bool cut)
    {
        var pane = Pane(remote);
        if (pane.Selected is not { Count: > 0 } items || (!remote && pane.Path.Length == 0)) return;
        FileClipboard.Set(this, remote, items, cut);
        pane.Say($"{(items is [var one] ? one.Name : $"{items.Count} items")} {(cut ? "cut" : "copied")}: paste {(cut ? "them" : "a copy")} where they are to go.");
    }

    /// <summary>Pastes what the clipboard holds into a side's folder: files of this computer or of this server, copied
    /// or cut here or in another program.</summary>
    public async Task PasteIntoAsync(bool remote)
    {
        var (own, external, externalCut) = FileClipboard.Read();
        if (own)
        {
            var (owner, from, items, cut) = (FileClipboard.Owner, FileClipboard.Remote, FileClipboard.Items, FileClipboard.Cut);
            // The server's files of another tab are pasted here only when they are on the same connection.
            if (from && owner != this && (owner?._session is null || owner._session != _session))
            { Dialogs.Info(this, "What was copied is on another server's side: bring it to this computer first, and paste it from there."); return; }
            if (cut) FileClipboard.Clear();
            await PutAsync(items, from, remote, cut);
        }
        else if (external is { Length: > 0 } paths)
            await PutAsync([.. paths.Where(path => File.Exists(path) || Directory.Exists(path))
                .Select(path => LocalFiles.Item(Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path)))], false, remote, externalCut);
    }

    /// <summary>What was dragged onto a side: the other side's items, or files from another program.</summary>
    internal Task DroppedAsync(FilePane onto, IDataObject data)
    {
        if (data.GetData(typeof(FilePane)) is FilePane from)
            return from == onto ? Task.CompletedTask : PutAsync(from.Selected, from.Remote, onto.Remote, cut: false);
        if (data.GetData(DataFormats.FileDrop) is string[] paths)
            return PutAsync([.. paths.Select(path => LocalFiles.Item(Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path)))], false, onto.Remote, cut: false);
        return Task.CompletedTask;
    }

    /// <summary>Puts items into a side's folder: on the same side a copy (beside the original under a name of its own
    /// where the name is taken) or a move; across, transfers, after which a cut's originals are deleted.</summary>
    private async Task PutAsync(IReadOnlyList<FileItem> items, bool from, bool remote, bool cut)
    {
        var target = Pane(remote);
        if (items.Count == 0 || (remote && _files is null) || target.Path.Length == 0) return;
        if (from != remote) { await CarryAsync(items, upload: !from, cut); return; }

        var separator = remote ? "/" : Path.DirectorySeparatorChar.ToString();
        var comparison = remote ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var taken = target.Items.Select(item => item.Name).ToList();
        string? last = null;
        await TryAsync(target, cut ? "Not everything was moved" : "Not everything was copied", async token =>
        {
            foreach (var item in items)
            {
                var folder = remote ? RemotePath.Parent(item.FullPath) : Path.GetDirectoryName(item.FullPath) ?? "";
                if (cut && string.Equals(folder.TrimEnd('/', '\\'), target.Path.TrimEnd('/', '\\'), comparison)) continue;
                // A folder does not go into itself.
                if ((target.Path + separator).StartsWith(item.FullPath.TrimEnd('/', '\\') + separator, comparison))
                    throw new IOException($"{item.Name} cannot go into itself.");
                var name = Free(taken, item.Name, item.IsDirectory);
                var to = remote ? RemotePath.Combine(target.Path, name) : Path.Combine(target.Path, name);
                if (remote && cut) await RemoteTree.MoveAsync(Files, _shell, item.FullPath, to, token);
                else if (remote) await RemoteTree.CopyAsync(Files, _shell, item, to, token);
                else if (cut) await Task.Run(() => MoveLocal(item, to), token);
                else await Task.Run(() => CopyLocal(item.FullPath, to, item.IsDirectory && !item.IsLink), token);
                if (cut) Moved?.Invoke(remote, item.FullPath, to);
                taken.Add(name);
                last = name;
            }
        });
        await target.ShowAsync(target.Path, remember: false, choose: last);
    }

    private static void MoveLocal(FileItem item, string to)
    {
        try
        {
            if (item.IsDirectory) Directory.Move(item.FullPath, to);
            else File.Move(item.FullPath, to);
        }
        catch (IOException) when (item.IsDirectory && !string.Equals(Path.GetPathRoot(item.FullPath), Path.GetPathRoot(to), StringComparison.OrdinalIgnoreCase))
        {
            // Another disk: a folder is copied there, and then deleted here.
            CopyLocal(item.FullPath, to, true);
            Directory.Delete(item.FullPath, true);
        }
    }

    private static void CopyLocal(string from, string to, bool folder)
    {
        if (!folder) { File.Copy(from, to); return; }
        Directory.CreateDirectory(to);
        foreach (var entry in new DirectoryInfo(from).EnumerateFileSystemInfos())
            CopyLocal(entry.FullName, Path.Combine(to, entry.Name), entry is DirectoryInfo && entry.LinkTarget is null);
    }

    /// <summary>A name that is not taken: the name itself, else "name (2)", "name (3)"... before the extension of a file.</summary>
    private static string Free(IEnumerable<string> taken, string name, bool folder)
    {
        var names = taken.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!names.Contains(name)) return name;
        var dot = folder ? -1 : name.LastIndexOf('.');
        var (stem, extension) = dot > 0 ? (name[..dot], name[dot..]) : (name, "");
        for (var number = 2; ; number++)
            if (!names.Contains($"{stem} ({number}){extension}")) return $"{stem} ({number}){extension}";
    }

    // --- Transfers and sync --------------------------------------------------------------------------------------

    /// <summary>Sends items of this computer to the server's folder, or brings items of the server to this computer's:
    /// files as transfers, folders as what they hold (a link in them as asked). What is there already by the same name
    /// is replaced once that is agreed to. After a cut, the originals are deleted once everything arrived.</summary>
    private async Task CarryAsync(IReadOnlyList<FileItem> items, bool upload, bool cut = false)
    {
        var target = Pane(upload);
        if (items.Count == 0 || _files is null || target.Path.Length == 0) return;
        var files = Files;
        var there = target.Items.Select(item => item.Name).ToHashSet(upload ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        var clashes = items.Where(item => there.Contains(item.Name)).ToList();
        if (clashes.Count > 0 && !Dialogs.Confirm(this, (clashes is [var one] ? $"{one.Name} is" : $"{clashes.Count} of them are")
                + $" in {target.Path} already. Replace {(clashes.Count == 1 ? "it" : "them")}?", danger: true))
            items = [.. items.Except(clashes)];
        var queued = new List<TransferItem>();
        if (!await TryAsync(Pane(!upload), upload ? "Not everything was sent" : "Not everything was brought", async token =>
            {
                foreach (var item in items)
                {
                    var to = upload ? RemotePath.Combine(target.Path, item.Name) : Path.Combine(target.Path, new LocalSide().Name(item.Name));
                    if (!item.IsDirectory)
                    {
                        queued.Add(new TransferItem { Upload = upload, Local = upload ? item.FullPath : to, Remote = upload ? to : item.FullPath, Size = item.Size, Stamp = item.Modified });
                        continue;
                    }
                    // A folder is made there first: what it holds is then planned into it.
                    if (upload) { if (!await RemoteTree.ExistsAsync(files, to, token)) await files.CreateDirectoryAsync(to, token); }
                    else Directory.CreateDirectory(to);
                    var plan = await PlanAsync(upload, item.FullPath, to, token);
                    queued.AddRange(await CarryOutAsync(plan, upload, newerToo: true, token));
                }
            })) return;
        Queue(queued, upload, cut ? () => DeleteAfterAsync(items, !upload) : null);
        await target.ShowAsync(target.Path, remember: false);
    }

    /// <summary>What a cut leaves behind once it arrived whole: deleted.</summary>
    private async Task DeleteAfterAsync(IReadOnlyList<FileItem> items, bool remote)
    {
        await TryAsync(Pane(remote), "What was moved was not all deleted where it was", token => remote ? DeleteRemoteAsync(items, token) : Task.Run(() => DeleteLocal(items), token));
        await RefreshAsync(remote);
    }

    /// <summary>Keeps a folder of one side in step with the other's: what is new or changed there is listed, and once
    /// agreed to, made, copied and linked. Nothing is deleted.</summary>
    public async Task SyncAsync(bool upload)
    {
        if (_files is null || _local.Path.Length == 0) return;
        var (source, target) = upload ? (_local.Path, _remote.Path) : (_remote.Path, _local.Path);
        SyncPlan? plan = null;
        if (!await TryAsync(Pane(upload), "The folders were not compared", async token => plan = await PlanAsync(upload, source, target, token)) || plan is null) return;
        using var dialog = new SyncDialog(plan, source, target, upload);
        if (Dialogs.Headless ? Dialogs.HeadlessAnswer != DialogResult.Yes : dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        var queued = new List<TransferItem>();
        if (await TryAsync(Pane(upload), "Not everything was made", async token => queued.AddRange(await CarryOutAsync(plan, upload, dialog.ReplaceNewer, token))))
            Queue(queued, upload);
        await RefreshAsync(upload);
    }

    private async Task<SyncPlan> PlanAsync(bool upload, string source, string target, CancellationToken token)
    {
        var files = Files;
        ISyncSide here = new LocalSide(), there = new RemoteSide(files);
        var pane = Pane(upload);
        var progress = new Progress<string>(at => pane.Say("Comparing " + at + "..."));
        var plan = await FileSync.PlanAsync(upload ? here : there, source, upload ? there : here, target,
            TimeSpan.FromSeconds(files.Limited ? 90 : 2), AskLinks(upload), progress, token);
        pane.Told();
        return plan;
    }

    /// <summary>What to do with each symbolic link met on the way, as asked - for the rest too, when that is said.</summary>
    private Func<FileItem, string, CancellationToken, Task<LinkChoice>> AskLinks(bool upload)
    {
        LinkChoice? always = null;
        return async (link, points, token) =>
        {
            if (always is { } kept) return kept;
            if (Dialogs.Headless) return LinkChoice.Follow;
            var (choice, all, go) = await Ui.Ask(this, () =>
            {
                using var dialog = new LinkDialog(link, points, upload);
                var ok = dialog.ShowDialog(FindForm()) == DialogResult.OK;
                return (dialog.Choice, dialog.ForAll, ok);
            });
            if (!go) throw new OperationCanceledException();
            if (all) always = choice;
            return choice;
        };
    }

    /// <summary>Makes the folders and links a plan lists, and gives back the transfers of its files.</summary>
    private async Task<List<TransferItem>> CarryOutAsync(SyncPlan plan, bool upload, bool newerToo, CancellationToken token)
    {
        var files = Files;
        foreach (var folder in plan.Folders)
            if (upload) await files.CreateDirectoryAsync(folder, token);
            else Directory.CreateDirectory(folder);
        foreach (var link in plan.Links)
        {
            var target = link.Target ?? "";
            if (upload)
            {
                if (await RemoteTree.ExistsAsync(files, link.To, token)) await files.DeleteFileAsync(link.To, token);
                await files.CreateLinkAsync(link.To, target, token);
            }
            else
            {
                if (File.Exists(link.To)) File.Delete(link.To);
                if (link.ToFolder) Directory.CreateSymbolicLink(link.To, target);
                else File.CreateSymbolicLink(link.To, target);
            }
        }
        return [.. plan.Files(newerToo).Select(entry => new TransferItem
        {
            Upload = upload, Local = upload ? entry.From : entry.To, Remote = upload ? entry.To : entry.From,
            Size = entry.Size, Stamp = entry.Modified,
        })];
    }

    /// <summary>Queues transfers into a side; once every one of them is done, that side is read again, and the rest
    /// of the job (deleting what was moved) is done.</summary>
    private void Queue(List<TransferItem> items, bool toRemote, Func<Task>? afterAll = null)
    {
        var done = false;
        async Task Finish()
        {
            if (done || items.Any(item => item.State != "Done")) return;
            done = true;
            if (afterAll is not null) await afterAll();
            if (items.Any(item => !item.Passing)) await RefreshAsync(toRemote);
        }
        foreach (var item in items)
        {
            var before = item.Finished;
            item.Finished = () => { before?.Invoke(); _ = Finish(); };
        }
        if (items.Count == 0) { _ = Finish(); return; }
        _transfers.Add(items);
        if (items.Any(item => !item.Passing)) _showTransfers.Checked = true;
    }

    private void ShowTransfers(bool show)
    {
        _outer.Panel2Collapsed = !show;
        // A panel too low to split yet keeps the splitter where it is.
        if (!show || _outer.Height < Ui.Px(240)) return;
        var kept = _services.Memory.Get(_profile.Id).TransferPanel ?? 150;
        _outer.SplitterDistance = Math.Max(_outer.Panel1MinSize, _outer.Height - Math.Max(Ui.Px(80), Ui.Px(kept)));
    }

    // --- Keys and menus ------------------------------------------------------------------------------------------

    /// <summary>A key pressed in a side's list: whether it was the file manager's.</summary>
    internal bool Key(FilePane pane, Keys keys)
    {
        var remote = pane.Remote;
        switch (keys)
        {
            case Keys.Back or (Keys.Alt | Keys.Up): _ = pane.UpAsync(); return true;
            case Keys.Alt | Keys.Left: _ = pane.Back(); return true;
            case Keys.Alt | Keys.Right: _ = pane.Forward(); return true;
            case Keys.F5: _ = RefreshAsync(remote); return true;
            case Keys.F2: if (pane.Selected is [var one, ..]) pane.BeginRename(one.Name); return true;
            case Keys.Delete: _ = DeleteSelectedAsync(remote); return true;
            case Keys.F7 or (Keys.Control | Keys.Shift | Keys.N): _ = NewFolderAsync(remote); return true;
            case Keys.Control | Keys.C: CopySelected(remote, cut: false); return true;
            case Keys.Control | Keys.X: CopySelected(remote, cut: true); return true;
            case Keys.Control | Keys.V: _ = PasteIntoAsync(remote); return true;
            case Keys.Control | Keys.A: pane.SelectAll(); return true;
            case Keys.Control | Keys.L: pane.Bar.Edit(); return true;
            case Keys.Alt | Keys.Enter: _ = PropertiesAsync(pane); return true;
            default: return false;
        }
    }

    /// <summary>The menu of a side's list.</summary>
    internal ContextMenuStrip Menu(FilePane pane)
    {
        var remote = pane.Remote;
        var menu = new ContextMenuStrip();
        ToolStripMenuItem Item(string text, string keys, Action action)
        {
            var item = new ToolStripMenuItem(text, null, (_, _) => action()) { ShortcutKeyDisplayString = keys };
            menu.Items.Add(item);
            return item;
        }
        var open = Item("Open", "Enter", () => _ = ActivateAsync(pane));
        var program = Item("Open with a program of this computer", "", () => { foreach (var item in pane.Selected.Where(item => !item.IsDirectory)) OpenWithProgram(item); });
        program.Visible = remote;
        var carry = Item(remote ? "Bring to this computer" : "Send to the server", "", () => _ = CarryAsync(pane.Selected, upload: !remote));
        menu.Items.Add(new ToolStripSeparator());
        var cut = Item("Cut", "Ctrl+X", () => CopySelected(remote, cut: true));
        var copy = Item("Copy", "Ctrl+C", () => CopySelected(remote, cut: false));
        var paste = Item("Paste", "Ctrl+V", () => _ = PasteIntoAsync(remote));
        menu.Items.Add(new ToolStripSeparator());
        var rename = Item("Rename", "F2", () => { if (pane.Selected is [var one, ..]) pane.BeginRename(one.Name); });
        var delete = Item("Delete", "Del", () => _ = DeleteSelectedAsync(remote));
        var folder = Item("New folder", "F7", () => _ = NewFolderAsync(remote));
        var path = Item("Copy the path", "", () =>
        {
            var text = pane.Selected is { Count: > 0 } chosen ? string.Join(Environment.NewLine, chosen.Select(item => item.FullPath)) : pane.Path;
            if (text.Length > 0 && !Dialogs.Headless)
                try { Clipboard.SetText(text); }
                catch (System.Runtime.InteropServices.ExternalException) { }
        });
        menu.Items.Add(new ToolStripSeparator());
        var sync = Item(remote ? "Sync the server's folder onto this computer's..." : "Sync this folder onto the server's...", "", () => _ = SyncAsync(upload: !remote));
        var properties = Item("Properties", "Alt+Enter", () => _ = PropertiesAsync(pane));
        properties.Visible = remote;
        Item("Read again", "F5", () => _ = RefreshAsync(remote));
        menu.Opening += (_, _) =>
        {
            var chosen = pane.Selected;
            var there = remote ? _files is not null : pane.Path.Length > 0;
            var connected = _files is not null && _local.Path.Length > 0 && RemoteShown;
            open.Enabled = chosen.Count > 0;
            program.Enabled = there && chosen.Any(item => !item.IsDirectory);
            carry.Enabled = connected && chosen.Count > 0;
            carry.Visible = RemoteShown;
            cut.Enabled = copy.Enabled = delete.Enabled = there && chosen.Count > 0;
            rename.Enabled = there && chosen.Count == 1;
            paste.Enabled = there && FileClipboard.Any;
            folder.Enabled = there;
            sync.Enabled = connected;
            sync.Visible = RemoteShown;
            path.Enabled = chosen.Count > 0 || pane.Path.Length > 0;
            properties.Enabled = there && chosen.Count > 0;
        };
        return menu;
    }

    /// <summary>Does work on a side, and says on it why it did not work, when it did not.</summary>
    private async Task<bool> TryAsync(FilePane pane, string what, Func<CancellationToken, Task> work)
    {
        try
        {
            await work(_life.Token);
            return true;
        }
        catch (OperationCanceledException) { pane.Say(what + ": it was given up.", bad: true); return false; }
        catch (Exception x) when (x is SshException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            pane.Say($"{what}: {x.Message}", bad: true);
            Dialogs.Warn(this, $"{what}:\r\n\r\n{x.Message}");
            return false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            FileClipboard.Forget(this);
            _life.Cancel();
            foreach (var watcher in _sentBack) watcher.Dispose();
            _settle.Dispose();
            _ = LetGoAsync();
        }
        base.Dispose(disposing);
    }
}

/// <summary>One side of the file manager, a folder at a time: this computer's files, or the server's. A path of
/// folders to go along, a list with what the folder holds, the way back and forward, and a line that says what is
/// there.</summary>
internal sealed class FilePane : UserControl
{
    private readonly FileManagerPanel _owner;
    private readonly Label _head = new() { Dock = DockStyle.Top, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, ForeColor = Ui.Muted };
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, LabelEdit = true,
        AllowDrop = true, BorderStyle = BorderStyle.None,
    };
    private List<FileItem> _items = [];
    private readonly List<string> _back = [], _forward = [];
    private int _asked;
    private bool _sizing;

    public FilePane(FileManagerPanel owner, bool remote)
    {
        _owner = owner;
        Remote = remote;
        Bar = new BreadcrumbBar(remote) { Dock = DockStyle.Top };
        _head.Height = Ui.Px(22);
        _head.Padding = new Padding(Ui.Px(4), 0, 0, 0);
        _head.BackColor = Ui.Surface;
        _head.Font = new Font(Ui.BaseFont, FontStyle.Bold);
        _status.Height = Ui.Px(20);
        _list.SmallImageList = FileGlyphs.List();
        _list.Columns.Add("Name", Ui.Px(220));
        _list.Columns.Add("Size", Ui.Px(80), HorizontalAlignment.Right);
        _list.Columns.Add("Changed", Ui.Px(120));
        if (remote)
        {
            _list.Columns.Add("Rights", Ui.Px(80));
            _list.Columns.Add("Owner", Ui.Px(110));
        }
        _list.ContextMenuStrip = owner.Menu(this);
        Controls.Add(_list);
        Controls.Add(Bar);
        Controls.Add(_head);
        Controls.Add(_status);

        Bar.Navigate += path => _ = ShowAsync(path);
        Bar.Abandoned += () => _list.Focus();
        Bar.Folders = path => owner.FoldersAsync(remote, path);
        Bar.Places = () => owner.Places(remote);
        Bar.Recent = () => [.. _back.AsEnumerable().Reverse().Distinct()];
        if (remote) { _head.Cursor = Cursors.Hand; _head.Click += (_, _) => owner.ChooseUser(_head); }
        _list.Enter += (_, _) => owner.Activated(this);
        _list.ItemActivate += (_, _) => _ = owner.ActivateAsync(this);
        _list.BeforeLabelEdit += (_, e) => Renaming = !(e.CancelEdit = Path.Length == 0 && !remote);
        _list.AfterLabelEdit += (_, e) =>
        {
            Renaming = false;
            e.CancelEdit = true;
            if (e.Label is { } name && e.Item < _items.Count) _ = owner.RenameAsync(remote, _items[e.Item], name);
        };
        _list.KeyDown += (_, e) =>
        {
            if (owner.Key(this, e.KeyData)) { e.Handled = true; e.SuppressKeyPress = true; }
        };
        _list.ItemDrag += (_, _) =>
        {
            if (Selected.Count == 0) return;
            var data = new DataObject();
            data.SetData(typeof(FilePane), this);
            if (!remote) data.SetData(DataFormats.FileDrop, Selected.Select(item => item.FullPath).ToArray());
            _list.DoDragDrop(data, DragDropEffects.Copy);
        };
        _list.DragEnter += (_, e) => e.Effect = Takes(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
        _list.DragOver += (_, e) => e.Effect = Takes(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
        _list.DragDrop += (_, e) => { if (e.Data is { } data && Takes(data)) _ = owner.DroppedAsync(this, data); };
        _list.ColumnWidthChanged += (_, _) => { if (!_sizing) owner.Widened(this); };
    }

    /// <summary>Whether this is the server's side.</summary>
    public bool Remote { get; }

    /// <summary>The path of folders over the list.</summary>
    public BreadcrumbBar Bar { get; }

    /// <summary>The folder shown, in its side's own spelling; "" for this computer itself.</summary>
    public string Path { get; private set; } = "";

    public IReadOnlyList<FileItem> Items => _items;

    public IReadOnlyList<FileItem> Selected =>
        [.. _list.SelectedIndices.Cast<int>().Where(index => index < _items.Count).Select(index => _items[index])];

    public IReadOnlyList<BreadcrumbBar.Crumb> Crumbs => Bar.Crumbs;

    public bool CanGoBack => _back.Count > 0;
    public bool CanGoForward => _forward.Count > 0;

    /// <summary>Whether the name of an item is being typed over.</summary>
    public bool Renaming { get; private set; }

    /// <summary>What the line under the list says.</summary>
    public string Status => _status.Text;

    /// <summary>The widths of the columns, at 96 dots to the inch.</summary>
    public int[] Widths
    {
        get => [.. _list.Columns.Cast<ColumnHeader>().Select(column => (int)Math.Round(column.Width * 96.0 / Ui.Px(96)))];
        set
        {
            _sizing = true;
            for (var i = 0; i < Math.Min(value.Length, _list.Columns.Count); i++)
                if (value[i] > 0) _list.Columns[i].Width = Ui.Px(value[i]);
            _sizing = false;
        }
    }

    private bool Takes(IDataObject? data) =>
        data is not null && (data.GetData(typeof(FilePane)) is FilePane from ? from != this : data.GetDataPresent(DataFormats.FileDrop));

    internal void Head(string text) => _head.Text = text;

    /// <summary>Shows a folder; remember puts the one shown before on the way back. What is chosen stays chosen when
    /// the same folder is read again; coming out of a folder, that folder is chosen.</summary>
    public async Task<bool> ShowAsync(string path, bool remember = true, string? choose = null)
    {
        var asked = ++_asked;
        try
        {
            var (resolved, items) = await _owner.ListAsync(Remote, path);
            if (asked != _asked || IsDisposed) return false;
            var separator = Remote ? "/" : System.IO.Path.DirectorySeparatorChar.ToString();
            var chosen = choose is not null ? [choose]
                : resolved == Path ? Selected.Select(item => item.Name).ToList()
                : Path.StartsWith(resolved.TrimEnd('/', '\\') + separator, StringComparison.Ordinal) || (resolved.Length == 0 && Path.Length > 0)
                    ? [Path[(resolved.Length == 0 ? 0 : resolved.TrimEnd('/', '\\').Length + 1)..].Split(separator[0])[0] is { Length: > 0 } first ? first : Path]
                    : new List<string>();
            if (remember && resolved != Path && Path.Length + resolved.Length > 0) { _back.Add(Path); _forward.Clear(); }
            Path = resolved;
            Bar.Path = resolved;
            Fill(items, chosen);
            _owner.Showed(this);
            return true;
        }
        catch (Exception x) when (x is SshException or IOException or UnauthorizedAccessException or OperationCanceledException or ArgumentException or NotSupportedException)
        {
            if (asked == _asked && !IsDisposed) Say($"{(path.Length > 0 ? path : "This computer")}: {x.Message}", bad: true);
            return false;
        }
    }

    private void Fill(IEnumerable<FileItem> items, ICollection<string> chosen)
    {
        _items = [.. items.OrderBy(item => !item.IsDirectory).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)];
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var item in _items)
        {
            var row = new ListViewItem([item.Name, item.IsDirectory ? "" : Ui.FormatSize(item.Size), item.Modified?.ToLocalTime().ToString("g") ?? ""], FileGlyphs.Index(item));
            if (Remote) row.SubItems.AddRange([item.Attributes, item.Owner.Length + item.Group.Length > 0 ? item.Owner + ":" + item.Group : ""]);
            if (item.IsLink && item.LinkTarget is { Length: > 0 } target) row.ToolTipText = item.Name + " -> " + target;
            row.Selected = chosen.Contains(item.Name);
            _list.Items.Add(row);
        }
        _list.EndUpdate();
        if (_list.SelectedIndices.Count > 0)
        {
            var first = _list.SelectedIndices[0];
            _list.FocusedItem = _list.Items[first];
            _list.EnsureVisible(first);
        }
        Told();
    }

    /// <summary>Says what the folder holds, and whether it is watched.</summary>
    internal void Told()
    {
        if (IsDisposed) return;
        var folders = _items.Count(item => item.IsDirectory);
        var files = _items.Count - folders;
        Say(Path.Length == 0 && !Remote ? $"{folders} disks"
            : $"{folders:N0} folder{(folders == 1 ? "" : "s")}, {files:N0} file{(files == 1 ? "" : "s")} ({Ui.FormatSize(_items.Sum(item => item.IsDirectory ? 0 : item.Size))})"
              + (Remote && _owner.Watched(Path) ? " - watched: what changes in it shows by itself" : ""));
    }

    public void Say(string text, bool bad = false)
    {
        _status.ForeColor = bad ? Ui.Bad : Ui.Muted;
        _status.Text = text;
    }

    /// <summary>Empties the side, and says why.</summary>
    internal void Clear(string why)
    {
        _asked++;
        _items = [];
        _list.Items.Clear();
        Say(why, bad: true);
    }

    public Task<bool> UpAsync()
    {
        if (Path.Length == 0 || (Remote && Path == "/")) return Task.FromResult(false);
        return ShowAsync(Remote ? RemotePath.Parent(Path) : System.IO.Path.GetDirectoryName(Path) ?? "");
    }

    public Task<bool> Back()
    {
        if (_back.Count == 0) return Task.FromResult(false);
        var to = _back[^1];
        _back.RemoveAt(_back.Count - 1);
        _forward.Add(Path);
        return ShowAsync(to, remember: false);
    }

    public Task<bool> Forward()
    {
        if (_forward.Count == 0) return Task.FromResult(false);
        var to = _forward[^1];
        _forward.RemoveAt(_forward.Count - 1);
        _back.Add(Path);
        return ShowAsync(to, remember: false);
    }

    public void SelectAll()
    {
        foreach (ListViewItem row in _list.Items) row.Selected = true;
    }

    /// <summary>Lets the name of an item be typed over.</summary>
    public void BeginRename(string name)
    {
        var index = _items.FindIndex(item => item.Name == name);
        if (index < 0) return;
        _list.Focus();
        _list.Items[index].EnsureVisible();
        _list.Items[index].BeginEdit();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _list.SmallImageList?.Dispose(); _list.ContextMenuStrip?.Dispose(); }
        base.Dispose(disposing);
    }
}
