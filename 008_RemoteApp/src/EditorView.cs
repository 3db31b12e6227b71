/*
 * Runs an editor tab that keeps text documents from two sides, the server over an SSH file channel
 * and the local disk, beside a file pane, and reads, decodes, checks and writes them back.
 * ConnectAsync either borrows the session of another open tab, which it watches but never ends, or
 * builds one of its own; when a session reports Connected, AttachAsync gives it to the file pane
 * and then reopens the remembered server files. Remembered files wait in _toRestore until their
 * side is available. The _remembering flag decides when Remember may write the open files, the
 * front document, the pane width and the view toggles to Services.Memory. Shortcuts registered
 * while the menu is built go into _keys, and ProcessCmdKey dispatches them. The find row turns its
 * options into a Regex with a timeout.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Remote.Editing;
using Remote.Files;
using Remote.Sessions;
using Remote.Ssh;

namespace Remote.App;

/// <summary>The editor, as a tab like the Remote Terminal: files on the server and on this computer, side by side.
/// A tab of its own that connects on its own, or one open on a terminal tab's connection.</summary>
internal sealed partial class EditorView : SessionView
{
    /// <summary>
    /// The file pane. Whether its RemoteFiles is non-null is how this view decides throughout
    /// whether the server side can be used, for new files, saving, renaming and the menus.
    /// </summary>
    private readonly FileManagerPanel _files;
    private readonly SplitPanes _split;
    private readonly MenuStrip _menu;
    /// <summary>
    /// Owns the documents, in tab order, and which one is selected; Current is its Selected page.
    /// </summary>
    private readonly PageStrip<EditorDocument> _strip;
    /// <summary>
    /// Holds the editor of every open document in one place; ShowCurrent makes only the selected
    /// one visible, and shows _empty when there is none.
    /// </summary>
    private readonly Panel _stage;
    private readonly Label _empty;
    private readonly Panel _foot;
    private readonly Label _where, _says;
    private readonly Panel _line;
    private readonly Label _place, _format, _language;
    private readonly ToolTip _tips;

    // The find and replace row, and the keys that work from any focus.
    private readonly FlowLayoutPanel _find;
    private readonly TextBox _findText, _replaceText;
    private readonly CheckBox _findCase, _findWord, _findRegex;
    private readonly Label _findResult;
    /// <summary>
    /// Filled by Item as the menus are built, plus Ctrl+F4. InText marks keys that only act while
    /// the focus is in the editors or the find row. ProcessCmdKey and Press walk the list in order,
    /// so the first entry with the same keys wins.
    /// </summary>
    private readonly List<(Keys Keys, Action Invoke, bool InText)> _keys = [];

    /// <summary>
    /// The connection in use: this tab's own, or another tab's when _borrowed is set.
    /// </summary>
    private Remote.Sessions.RemoteSession? _session;
    /// <summary>The session profile the editing goes over.</summary>
    private Remote.Sessions.SessionProfile? _carrier;
    // Whether the session is another tab's, left open there. Such a one is never disconnected by this tab.
    private bool _borrowed;
    /// <summary>
    /// The exact delegate added to _session.StateChanged, kept so that LetGoAsync can remove that
    /// same delegate again.
    /// </summary>
    private Action<SessionState, string>? _watching;
    /// <summary>The files still to be opened once their side is connected.</summary>
    private readonly List<EditorFile> _toRestore = [];
    /// <summary>
    /// The remembered file that was in front. It is used once, after every remembered file has been
    /// opened, and Remember keeps writing it back until then.
    /// </summary>
    private EditorFile? _restoreFront;
    /// <summary>
    /// Only ever counts up, so names are not reused while the view lives: after Untitled 1 is
    /// closed, the next new file is still Untitled 2.
    /// </summary>
    private int _untitled;
    /// <summary>
    /// _sized is set by the first splitter sizing and _restored once the front file has been put
    /// back. _quiet means suggestions off and _keepNames means no rename offer. _remembering gates
    /// Remember. _hinting tells whether the last Say was an editor hint. _declined records that the
    /// person refused a sudo read, so a second warning for it is not shown.
    /// </summary>
    private bool _sized, _restored, _wrap, _quiet, _keepNames, _remembering, _hinting, _declined;

    public FileManagerPanel Files => _files;
    public IReadOnlyList<EditorDocument> Documents => _strip.Pages;
    public EditorDocument? Current => _strip.Selected;
    public string Where => _where.Text;
    public string Said => _says.Text;
    public RemoteSession? Session => _session;
    public bool FilesShown => !_split.Panel1Collapsed;
    /// <summary>
    /// The tab counts as busy while the file pane still has transfers running.
    /// </summary>
    public override bool Busy => _files.HasActiveTransfers;

    /// <summary>The files that were changed since they were opened or saved.</summary>
    public IReadOnlyList<EditorDocument> Unsaved
        => [.. _strip.Pages.Where(document => document.Dirty)];

    public EditorView(AppServices services, SessionProfile profile)
        : base(services, profile)
    {
        // A double-click in the file pane opens the file here. Moved keeps the paths of open
        // documents in step with renames done in the pane.
        _files = new FileManagerPanel(services, profile, editor: true) { OpenInEditor = (remote, path) => OpenAsync(remote, path) };
        _files.Moved += Moved;
        _split = new SplitPanes { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, Panel1MinSize = Ui.Px(180) };
        _menu = new MenuStrip { Dock = DockStyle.Top };
        _strip = new PageStrip<EditorDocument>();
        _stage = new Panel { Dock = DockStyle.Fill };
        _empty = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ui.Muted,
            Text = "No file is open. Double-click one in the files, or use File, Open.",
        };
        _foot = new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(24), BackColor = Ui.Surface };
        _where = new Label { Dock = DockStyle.Left, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Ui.BaseFont, FontStyle.Bold), Padding = new Padding(Ui.Px(4), Ui.Px(4), Ui.Px(8), 0) };
        _says = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, ForeColor = Ui.Muted };
        _line = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(0, Ui.Px(4), Ui.Px(4), 0) };
        _place = new Label { AutoSize = true };
        _format = new Label { AutoSize = true, ForeColor = Ui.Muted };
        _language = new Label { AutoSize = true, ForeColor = Ui.Muted };
        _tips = new ToolTip();
        _find = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Visible = false };
        _findText = new TextBox { Width = Ui.Px(260) };
        _replaceText = new TextBox { Width = Ui.Px(260) };
        _findCase = new CheckBox { Text = "Match case", AutoSize = true };
        _findWord = new CheckBox { Text = "Whole words", AutoSize = true };
        _findRegex = new CheckBox { Text = "Regular expression", AutoSize = true };
        _findResult = new Label { AutoSize = true };

        _line.Controls.AddRange([_place, _language, _format]);
        _foot.Controls.AddRange([_says, _where, _line]);
        _stage.Controls.Add(_empty);
        _split.Panel1.Controls.Add(_files);
        // WinForms docks the controls last in the collection first. _strip is therefore placed at
        // the top, _find below it, and _stage fills what is left.
        _split.Panel2.Controls.AddRange([_stage, _find, _strip]);
        // In the same way, _foot and _menu take their edges before _split fills the rest.
        Controls.AddRange([_split, _menu, _foot]);
        BuildMenu();
        BuildFind();
        _tabMenu = TabMenu();

        _strip.SelectionChanged += ShowCurrent;
        // The close is started without being awaited. CloseAsync itself asks about unsaved
        // changes.
        _strip.CloseRequested += document => _ = CloseAsync(document);
        // A new tab made from the strip goes to the server when the file pane is connected, and to
        // this computer otherwise.
        _strip.NewRequested += () => New(remote: _files.RemoteFiles is not null);
        _strip.MenuRequested += (document, at) => { _menuDocument = document; _tabMenu?.Show(_strip, at); };
        // Moves are only remembered after the first sizing. Before that, the width set by code
        // would overwrite the remembered one.
        _split.SplitterMoved += (_, _) => { if (_sized) Remember(); };
        // Every resize tries SizeFiles with the remembered width. It takes effect once, when the
        // split is wide enough, and does nothing after that.
        _split.SizeChanged += (_, _) => SizeFiles(Services.Memory.Get(Profile.Id).Editor?.FilesWidth ?? 0);

        // As it was left: the files it had open (opened once their side is there), and how it was set.
        if (services.Memory.Get(profile.Id).Editor is { } kept)
        {
            (_wrap, _quiet, _keepNames) = (kept.Wrap, kept.Quiet, kept.KeepNames);
            _toRestore.AddRange(kept.Files);
            // An Active index outside the list leaves no front file, so whatever the strip selects
            // stays in front.
            _restoreFront = kept.Active >= 0 && kept.Active < kept.Files.Count ? kept.Files[kept.Active] : null;
            _split.Panel1Collapsed = kept.FilesHidden;
        }
        // Called while _remembering is still false, so laying out the empty view does not
        // overwrite the memory just read.
        ShowCurrent();
        _remembering = true;
    }

    /// <summary>Renames the file of a document where it is, to the name typed on its tab; one not saved yet only
    /// takes the name.</summary>
    private async Task RenameAsync(EditorDocument document, string name)
    {
        // A name that is the same after trimming changes nothing.
        name = name.Trim();
        if (name == document.Name) return;
        // A document never saved has no file: only its tab name changes, and its path stays empty.
        if (document.Path.Length == 0) { document.Renamed("", name); _strip.Invalidate(); ShowWhere(); return; }
        var remote = document.Remote;
        var (from, old) = (document.Path, document.Name);
        // The target stays in the same folder. For example, /etc/app.conf renamed to app.old
        // becomes /etc/app.old.
        var to = remote ? RemotePath.Combine(RemotePath.Parent(from), name) : Path.Combine(Path.GetDirectoryName(from) ?? "", name);
        try
        {
            if (remote)
            {
                // Without a remote channel the rename stops here, and the message is shown through
                // Fail when the exception is one the catch below takes.
                var files = _files.RemoteFiles ?? throw new SshDisconnectedException("The session is not connected.");
                // An existing target is never written over: the person is told and the name stays.
                if (await RemoteDocuments.TryStatAsync(files, to) is not null) { Dialogs.Warn(this, $"{to} is there already: {old} keeps its name."); return; }
                await files.RenameAsync(from, to, CancellationToken.None);
            }
            else
            {
                // Both files and folders of that name count as taken, so File.Move is only reached
                // for a free name.
                if (File.Exists(to) || Directory.Exists(to)) { Dialogs.Warn(this, $"{to} is there already: {old} keeps its name."); return; }
                File.Move(from, to);
            }
            // Moved updates this document, and any others open under the old path, and remembers
            // the new paths.
            Moved(remote, from, to);
            Say($"Renamed {old} to {name} {document.Side}.");
            // The pane is refreshed only when it shows the folder the file is in.
            if (string.Equals(remote ? _files.RemoteFolder : _files.LocalFolder, remote ? RemotePath.Parent(to) : Path.GetDirectoryName(to), StringComparison.Ordinal))
                _ = _files.RefreshAsync(remote);
        }
        catch (Exception x) when (x is SshException or IOException or UnauthorizedAccessException)
        { Fail($"{old} was not renamed: {x.Message}"); }
    }

    public override async Task ConnectAsync()
    {
        // A call while the tab is already on its way or connected returns at once, so no second
        // session is started.
        if (State is SessionState.Connecting or SessionState.Authenticating or SessionState.Connected) return;

        // TunnelThrough names the session profile that the editing goes over. When it is unset, or
        // that profile no longer exists, the editor works on local files only.
        var carrier = Profile.TunnelThrough is { } id ? Services.Sessions.Find(id) : null;
        if (carrier is null)
        {
            // A session it was on, now gone: the files this computer has are still open.
            await LetGoAsync();
            _files.RemoteShown = false;
            _toRestore.RemoveAll(file => file.Remote);
            Set(SessionState.Connected, Profile.TunnelThrough is null ? "This computer's files" : "The SSH session this editor worked over is no longer there: this computer's files only");
            await RestoreAsync(false);
            return;
        }

        // Local files are restored before waiting on the network, so they appear straight away.
        _files.RemoteShown = true;
        await RestoreAsync(false);

        // Asks the app for the session of a tab already open on the carrier profile; null when
        // there is none.
        var open = Services.OpenSession?.Invoke(carrier.Id);
        if (open is not null)
        {
            // If that tab is still signing in, the editor waits for it instead of opening a second
            // connection. The view may have been closed during the wait.
            if (open.State is SessionState.Connecting or SessionState.Authenticating)
            {
                Set(SessionState.Connecting, $"Waiting for the tab of {carrier.DisplayName} to sign in");
                await SignedInAsync(open);
                if (IsDisposed) return;
            }
            if (open.IsConnected)
            {
                // Whatever session was held before is let go first, so an own session is ended
                // before the borrowed one takes its place.
                await LetGoAsync();
                (_session, _carrier) = (open, carrier);
                _borrowed = true;
                // Events are posted to the UI thread. The captured session lets OnState ignore
                // events from a session that is no longer the current one.
                _watching = (state, text) => Ui.Post(this, () => OnState(open, state, text));
                open.StateChanged += _watching;
                Services.Log($"{Profile.DisplayName} (editor): on the connection of the open tab of {carrier.Target}");
                // The borrowed session is already connected and will raise no Connected event, so
                // OnState is called directly. That attaches the pane and restores the remote
                // files.
                OnState(open, SessionState.Connected, "Connected");
                Services.Sessions.Connected(Profile.Id);
                return;
            }
        }

        // This tab's own.
        if (_session is null || _borrowed || _carrier != carrier)
        {
            await LetGoAsync();
            _carrier = carrier;
            _session = new Remote.Sessions.RemoteSession(carrier, Services.Secrets, Services.KnownHosts,
                new UiPrompts(this, text => Ui.Post(this, () => Say(text))), Services.Log, Services.LogDirectory);
            // A local copy, so the handler keeps comparing against this session even after
            // _session changes.
            var session = _session;
            _watching = (state, text) => Ui.Post(this, () => OnState(session, state, text));
            session.StateChanged += _watching;
        }
        try
        {
            // Asks for no shell. The Connected state then arrives through StateChanged and
            // OnState, which attaches the pane.
            await _session.ConnectAsync(80, 24, CancellationToken.None, shell: false);
            Services.Sessions.Connected(Profile.Id);
        }
        catch (OperationCanceledException) { Say("Canceled.", bad: false); }
        catch (Exception x) when (x is SshException or IOException)
        { Say(x.Message, bad: true); Services.Log($"{Profile.DisplayName} (editor, over {carrier.Target}): {x.Message}"); }
    }

    /// <summary>Where a session is still being logged in to: until it is connected or has given up, since only then
    /// there is anything to put on it.</summary>
    private static async Task SignedInAsync(RemoteSession session)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the session's
        // own event raise.
        var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Any state other than Connecting or Authenticating settles the wait; TrySetResult ignores
        // later events.
        void settle(SessionState state, string _) { if (state is not (SessionState.Connecting or SessionState.Authenticating)) settled.TrySetResult(); }
        // Subscribing before the state is checked means a change between the check and the
        // subscription is not missed.
        session.StateChanged += settle;
        try
        {
            if (session.State is SessionState.Connecting or SessionState.Authenticating)
                await Task.WhenAny(settled.Task, Task.Delay(TimeSpan.FromMinutes(2)));
        }
        finally { session.StateChanged -= settle; }
    }

    /// <summary>Lets the current session go: ended if it is this tab's own, left open if it is another tab's.</summary>
    private async Task LetGoAsync()
    {
        if (_session is not { } session) return;
        // The handler is removed first, so the released session raises nothing more here.
        if (_watching is { } watching) session.StateChanged -= watching;
        var borrowed = _borrowed;
        // The fields are cleared before the disposal is awaited, so events still queued for this
        // session fail OnState's identity check.
        _session = null; _watching = null; _borrowed = false;
        // Another tab's session is left running; only this tab's own is disposed.
        if (!borrowed) await session.DisposeAsync();
    }

    /// <summary>Whether the editing is on the connection of another, open tab.</summary>
    public bool OnOpenTab => _borrowed && _session is not null;

    public override async Task DisconnectAsync()
    {
        if (_session is not { } session) return;
        // An own session is only disconnected and kept. Its Disconnected event detaches the pane
        // through OnState, and ConnectAsync can reuse the session for the same carrier.
        if (!_borrowed)
        {
            await session.DisconnectAsync();
            return;
        }
        // Another tab's: it is not this one's to end. The files stay; the editing stops where it was.
        await LetGoAsync();
        _files.Detach("Disconnected", receding: true);
        Set(SessionState.Disconnected, "Disconnected");
        ShowWhere();
    }

    private void OnState(RemoteSession session, SessionState state, string text)
    {
        // Events from a session this view has already let go are dropped.
        if (session != _session) return;
        // The Connected text tells whether the connection is another tab's or this tab's own, and
        // over which profile.
        Set(state, state == SessionState.Connected ? (_borrowed ? $"{text} - on the connection of the open tab {session.Profile.DisplayName} ({session.Profile.Target})" : $"{text} - over {session.Profile.DisplayName} ({session.Profile.Target})") : text);
        switch (state)
        {
            // Connected hands the session to the pane and opens the remembered server files, in
            // that order.
            case SessionState.Connected: AttachAsync(session); break;
            // Losing a borrowed session means the other tab ended it. The pane is detached and the
            // editor goes on to a connection of its own.
            case SessionState.Disconnected when _borrowed: _files.Detach(text, receding: false); OnItsOwnAsync(); break;
            case SessionState.Disconnected: _files.Detach(text, receding: false); break;
        }
    }

    /// <summary>The tab this one's connection had was ended: left on its own one, instead of left to ask for it.</summary>
    private async Task OnItsOwnAsync()
    {
        await LetGoAsync();
        // Only if nothing else has reconnected the tab, or closed it, in the meantime.
        if (!IsDisposed && State == SessionState.Disconnected)
        {
            Say("The tab whose connection this was has ended it: connecting on a connection of the editor's own.", false);
            await ConnectAsync();
        }
    }

    private async Task AttachAsync(RemoteSession session)
    {
        // The pane must hold the session before RestoreAsync runs, because ReadAsync reads server
        // files through _files.RemoteFiles.
        await _files.AttachAsync(session);
        await RestoreAsync(remote: true);
        ShowWhere();
    }

    /// <summary>Opens the files that were open when the program was last asked to connect, and that are on the side
    /// being connected now - only those, since the files open on this computer are not the server's, and the ones on
    /// the server are not this computer's either.</summary>
    private async Task RestoreAsync(bool remote)
    {
        // Only the files of the side now available. They are removed from the list before being
        // opened, so a second call does not open them again.
        var pending = _toRestore.Where(file => file.Remote == remote).ToList();
        if (pending.Count == 0) return;
        _toRestore.RemoveAll(file => file.Remote == remote);

        _remembering = false; // Restoring them is not a choice anyone made: it is put back in the json only at the end.
        try
        {
            // restoring: true keeps failures to a status message with no dialog. Files remembered
            // as read through sudo are read without asking again.
            foreach (var file in pending) await OpenAsync(file.Remote, file.Path, restoring: true, elevated: file.Elevated);
        }
        finally { _remembering = true; }

        // The front file is chosen only once both sides are done; while remote files still wait,
        // the choice waits with them.
        if (_toRestore.Count == 0 && !_restored)
        {
            _restored = true;
            // What was open in front before: the one still there; otherwise what `Current` already is.
            if (_restoreFront is { } wanted && _strip.Pages.FirstOrDefault(document => document.Remote == wanted.Remote && document.Path == wanted.Path) is { } front)
                _strip.Select(front);
            Remember(); // Put down in the json, restored and all.
        }
    }

    /// <summary>What reads and writes files as root, through sudo: none when there is no connection or the files are
    /// already worked on as root.</summary>
    private Func<CancellationToken, Task<IRemoteFiles>>? Elevate()
    {
        var session = _session;
        // No elevation without a live session, or when the files are already worked on as root.
        if (session is null || !session.IsConnected || RemoteUser == "root") return null;
        // The session is captured now; each call opens a file channel on it as root.
        return token => session.OpenFilesAsync(token, "root");
    }

    /// <summary>
    /// The user the file pane works as, when it knows one; otherwise the signed-in user, or an
    /// empty string with no session.
    /// </summary>
    public string RemoteUser => _files.FilesUser is { Length: > 0 } user ? user : _session?.SignedInUser ?? "";

    /// <summary>Whether the file at path looks like text, judged by its first block. A file it cannot read is taken
    /// for text.</summary>
    private static bool LooksLikeText(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            var first = new byte[8192];
            var got = stream.Read(first, 0, first.Length);
            TextFile.Read(first.AsSpan(0, got & ~1), LineEnding.Lf); // Whole UTF-16 characters only: a code point cut in half is not what makes it binary.
            return true;
        }
        catch (NotTextException) { return false; }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>Opens a file of the server's: now, when there is a connection; otherwise as soon as one is
    /// available.</summary>
    public void OpenOnceConnected(string path)
    {
        // With a connection the file is opened at once, without waiting for the read.
        if (_files.RemoteFiles is not null) { OpenAsync(remote: true, path); return; }

        var file = new EditorFile(Remote: true, path);
        // An earlier pending entry for the same path is replaced, so repeated requests do not pile
        // up.
        _toRestore.RemoveAll(other => other.Remote && other.Path == path);
        _toRestore.Add(file);
        _restoreFront = file;
        _restored = false; // So it is put in front once it has been opened.
    }

    /// <summary>
    /// Server paths are compared exactly and local ones ignoring case. Untitled documents never
    /// match any path.
    /// </summary>
    private static bool SamePath(EditorDocument document, bool remote, string path)
        => document.Remote == remote && document.Path.Length > 0
           && string.Equals(document.Path, path, remote ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    /// <summary>Opens a file of the server's, when there is a session: otherwise, one of this computer's. A file already
    /// open comes up in front, rather than being opened again.</summary>
    public async Task<EditorDocument?> OpenAsync(bool remote, string path, bool restoring = false, bool elevated = false)
    {
        // A file already open is brought to the front instead of being read again.
        if (_strip.Pages.FirstOrDefault(document => SamePath(document, remote, path)) is { } open)
        {
            _strip.Select(open);
            open.Editor.Focus();
            return open;
        }

        // Cleared before each open, so a refusal during an earlier open does not silence this
        // one's warning.
        _declined = false;
        try
        {
            // A file remembered as read through sudo is read without asking again.
            var (bytes, modified, size, through) = await ReadAsync(remote, path, ask: !elevated);

            // The side's usual line ending, LF on the server and CRLF here, is passed to the
            // decoder.
            var (text, format) = TextFile.Read(bytes, remote ? LineEnding.Lf : LineEnding.CrLf);
            // Checked again after the await: if the same path was opened twice at once, the first
            // read to finish adds the document and the other just selects it.
            if (_strip.Pages.FirstOrDefault(document => SamePath(document, remote, path)) is { } opened)
            {
                _strip.Select(opened); // Opened again while read: in front, rather than twice.
                return opened;
            }
            var name = remote ? RemotePath.Name(path) : Path.GetFileName(path);
            // Through records the user sudo read the file as; ReloadAsync, ShowWhere and Remember
            // rely on it.
            var document = new EditorDocument(remote, path, name, format) { Through = through };
            // Add comes before Loaded, so the editor is on the stage and its events are wired
            // before the text arrives.
            Add(document);
            document.Loaded(text, format, CodeLanguage.Detect(path, text), modified, size);
            Say($"Opened {path}{(through is { } who ? $", read as {who} through sudo" : "")} - {Ui.FormatSize(bytes.Length)}, {document.Editor.LineCount:N0} lines{(document.Altered ? ". It has characters the editor does not keep as they are: saving it would change them" : "")}", bad: document.Altered);
            return document;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or SshException or OperationCanceledException)
        {
            Say($"{path} was not opened: {(x is OperationCanceledException ? "it was given up" : x.Message)}", bad: true);
            // A dialog is shown only for a person's own open that did not fail by cancellation and
            // was not a refused sudo offer.
            if (!restoring && x is not OperationCanceledException && !_declined)
                Dialogs.Warn(this, $"{path} cannot be opened{(remote ? " from the server" : "")}:\r\n\r\n{x.Message}");
            return null;
        }
    }

    /// <summary>Reads a file, from the server or from this computer. With ask, reading it on the server as root
    /// through sudo is asked about first.</summary>
    private async Task<(byte[] Bytes, DateTimeOffset? Modified, long Size, string? Through)> ReadAsync(bool remote, string path, bool ask)
    {
        if (!remote)
        {
            var info = new FileInfo(path);
            // The size is checked before reading, so a file over TextFile.Largest is never loaded
            // into memory.
            if (info.Exists && info.Length > TextFile.Largest)
                throw new IOException($"{info.Name} has {info.Length:N0} bytes: too large for the editor, which opens files of up to 8 MB.");
            var bytes = await File.ReadAllBytesAsync(path);
            return (bytes, new DateTimeOffset(File.GetLastWriteTimeUtc(path)), bytes.Length, null);
        }

        var files = _files.RemoteFiles ?? throw new SshDisconnectedException("The session is not connected.");
        Say($"Reading {path}...", bad: false);
        var user = RemoteUser;
        // The largest size is passed on to the remote read. The ask callback runs on the UI thread
        // and returns the person's answer while storing its opposite in _declined: answering no
        // returns false and sets _declined to true.
        var result = await RemoteDocuments.ReadAsync(files, path, TextFile.Largest, Elevate(),
            ask ? reason => Ui.Ask(this, () => !(_declined = !Dialogs.Confirm(this, $"{path} cannot be read as {user}: {reason}\r\n\r\nRead it as root, through sudo?", false))) : null);
        return (result.Content, result.Item.Modified, result.Item.Size, result.Through);
    }

    public EditorDocument New(bool remote)
    {
        // An empty path marks a document with no file yet; its format is UTF-8 with the side's
        // usual line ending.
        var document = new EditorDocument(remote, "", $"Untitled {++_untitled}", new TextFormat(TextEncoding.Utf8, remote ? LineEnding.Lf : LineEnding.CrLf));
        Add(document);
        // -1 is passed as the size for a document with no file behind it.
        document.Loaded("", document.Format, CodeLanguage.Plain, null, -1);
        Say($"A new file {document.Side}: it has a name once it is saved.", bad: false);
        return document;
    }

    private void Add(EditorDocument document)
    {
        // The view-wide toggles are applied to every new editor, so documents opened later match
        // the open ones.
        document.Editor.Wrap = _wrap;
        document.Editor.Suggest = !_quiet;
        document.Editor.OfferRename = !_keepNames;
        document.Editor.Renamed += (from, to, places) => Say($"Renamed {from} to {to} in {(places == 1 ? "one other place" : $"{places} other places")}. Ctrl+Z takes it back.", bad: false);
        document.Editor.CaretMoved += () => { if (document == Current) ShowPlace(); };
        document.Editor.HintChanged += hint =>
        { if (document == Current && (hint.Length > 0 || _hinting)) Say(hint, hint.Length > 0 && document.Editor.HintIsOfAProblem, true); };
        document.Changed += () => { if (document == Current) ShowWhere(); };
        _stage.Controls.Add(document.Editor);
        _strip.Add(document);
        document.Editor.Focus();
        // The new tab becomes part of what is remembered.
        Remember();
    }

    /// <summary>Writes the document where it came from, or asks where when it has no place yet.</summary>
    public async Task<bool> SaveAsync(EditorDocument document)
        => document.Path.Length == 0 ? await SaveAsAsync(document, document.Remote)
            : await WriteAsync(document, document.Remote, document.Path, asked: false);

    /// <summary>Asks where a document should be written, and does: on the server or on this computer, whichever it is
    /// asked over. What is there already is asked about, not overwritten: it may have been put there by hand since.</summary>
    public async Task<bool> SaveAsAsync(EditorDocument document, bool remote)
    {
        string? path;
        if (remote)
        {
            if (_files.RemoteFiles is null) { Dialogs.Warn(this, "The session is not connected: a file cannot be saved on the server now. It can be saved on this computer, or on the server when the session is connected again."); return false; }
            // On the folder the document is on, or - for an untitled one, or one on this computer - on the folder the
            // files page is in; otherwise at /.
            var folder = document.Remote && document.Path.Length > 0 ? RemotePath.Parent(document.Path)
                : _files.RemoteFolder is { Length: > 0 } current ? current : "/";
            path = AskRemotePath?.Invoke(document) ?? BrowseRemote(folder, document.Name, save: true);
            if (path is { Length: > 0 } && !path.StartsWith('/')) path = RemotePath.Combine(folder, path);
        }
        else
        {
            path = AskLocalPath?.Invoke(document) ?? AskLocal(document);
        }

        // A chosen path is written with asked: true. That makes WriteAsync treat it as another
        // file, even if it is the document's own.
        return path is { Length: > 0 } target && await WriteAsync(document, remote, target, asked: true);
    }

    /// <summary>What answers where a document is to be saved on the server, in place of the dialog.</summary>
    public Func<EditorDocument, string>? AskRemotePath { get; set; }
    /// <summary>The same, for where it is saved on this computer.</summary>
    public Func<EditorDocument, string>? AskLocalPath { get; set; }

    /// <summary>
    /// Returns null in headless runs or without a remote channel; the caller then treats the save
    /// or open as canceled.
    /// </summary>
    private string? BrowseRemote(string folder, string name, bool save)
    {
        if (Dialogs.Headless || _files.RemoteFiles is not { } files) return null;
        using var dialog = new RemoteFileDialog(files, folder, name, save, RemoteUser);
        return dialog.ShowDialog(FindForm()) == DialogResult.OK ? dialog.Result : null;
    }

    private string? AskLocal(EditorDocument document)
    {
        if (Dialogs.Headless) return null;
        // Starts in the document's own folder when it is a local file, and in the pane's local
        // folder otherwise.
        var folder = !document.Remote && document.Path.Length > 0 ? Path.GetDirectoryName(document.Path) : _files.LocalFolder;
        using var dialog = new SaveFileDialog
        {
            Title = "Save on this computer",
            FileName = document.Name,
            InitialDirectory = folder is { Length: > 0 } && Directory.Exists(folder) ? folder : "",
            OverwritePrompt = true,
            Filter = "All files|*.*",
        };
        return dialog.ShowDialog(FindForm()) == DialogResult.OK ? dialog.FileName : null;
    }

    private async Task<bool> WriteAsync(EditorDocument document, bool remote, string path, bool asked)
    {
        // The text as the editor holds it, and the format it is to be written in.
        var text = document.Editor.Plain;
        var format = document.Format;
        if (document.Altered && !Dialogs.Confirm(this, $"The editor did not take every character of {document.Name} as it is in the file (it has control characters a text box does not keep). Saved, the file is what the editor shows, not what it was. Save it?", true))
            return false;
        // A character the format being saved in has no way to write is asked about before anything is written:
        // saving it as UTF-8 is what is offered.
        var losing = TextFile.Unwritable(text, format);
        if (losing >= 0 && !Dialogs.Confirm(this, $"{document.Name} is written as {format.EncodingName}, which has no way to write \"{text[losing]}\" (and perhaps more of what is in it now). Save it as UTF-8 instead?", false))
            return false;
        // The switch to UTF-8 affects only this write; the document itself is reformatted once the
        // write has worked.
        if (losing >= 0) format = format with { Encoding = TextEncoding.Utf8 };
        var bytes = TextFile.Write(text, format);
        // same is true only for a plain Save to the document's own path.
        var same = !asked && SamePath(document, remote, path);

        try
        {
            DateTimeOffset? modified;
            string saved;
            if (remote)
            {
                var files = _files.RemoteFiles;
                if (files is null)
                {
                    Dialogs.Warn(this, $"The session is not connected: {path} cannot be saved on the server now. Save it again when the session is connected - the text stays here meanwhile - or save it on this computer (File, Save as).");
                    return false;
                }
                var existing = await RemoteDocuments.TryStatAsync(files, path);
                if (existing is { IsDirectory: true }) { Dialogs.Warn(this, $"{path} is a folder on the server."); return false; }
                // The stat of the target decides what is asked. files.Limited widens the time
                // tolerance that AgreedToWriteOver allows.
                if (!AgreedToWriteOver(document, path, same, existing is not null, existing?.Modified, existing?.Size ?? -1, files.Limited, true)) return false;

                Say($"Saving {path}...");
                var user = RemoteUser;
                // Writes as the file-pane user, or through sudo when Elevate offers it and the
                // plain write is refused.
                var saving = await RemoteDocuments.SaveAsync(files, path, bytes, Elevate());
                modified = saving.Item.Modified;
                // Owner, group and attributes are quoted only when the server reported an owner.
                var owner = saving.Item.Owner.Length > 0 ? $" ({saving.Item.Owner}:{saving.Item.Group}, {saving.Item.Attributes})" : "";
                saved = saving.Through is { } who
                    ? $"Saved {path} as {who}, through sudo ({user} may not write it) - its owner and permissions are what they were{owner}"
                    : $"Saved {path} on the server, as {user}";
                Services.Log($"{Profile.DisplayName} (editor): saved {path}, {bytes.Length} bytes" + (saving.Through is null ? "" : $", as {saving.Through} through sudo"));
            }
            else
            {
                if (Directory.Exists(path)) { Dialogs.Warn(this, $"{path} is a folder."); return false; }
                var existing = new FileInfo(path);
                // Locally, the save dialog has already asked about overwriting, so another
                // existing file is asked about here only in headless runs, where no dialog was
                // shown.
                if (!AgreedToWriteOver(document, path, same, existing.Exists, existing.Exists ? new DateTimeOffset(existing.LastWriteTimeUtc) : null, existing.Exists ? existing.Length : -1, false, Dialogs.Headless)) return false;
                // FileMode.Create empties an existing file before the bytes go in.
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                    await stream.WriteAsync(bytes);
                modified = new DateTimeOffset(File.GetLastWriteTimeUtc(path));
                saved = $"Saved {path} on this computer";
            }
            // The document now lives somewhere new: either it had no path, or it was saved
            // somewhere other than its own path.
            var elsewhere = document.Path.Length == 0 || !same;
            var name = remote ? RemotePath.Name(path) : Path.GetFileName(path);
            if (format != document.Format) document.Reformat(format); // Before WasSaved, so no Changed runs around the two.
            document.WasSaved(remote, path, name, modified, bytes.Length);
            // The language is detected again from the new name only when it is still Plain, so a
            // language chosen by hand stays.
            if (elsewhere && document.Editor.Language == CodeLanguage.Plain) document.Editor.Language = CodeLanguage.Detect(path, text);
            Say($"{saved} - {Ui.FormatSize(bytes.Length)}, {format.EncodingName}, {format.EndingName}.");
            ShowWhere();
            Remember();
            var folder = remote ? RemotePath.Parent(path) : Path.GetDirectoryName(path) ?? "";
            // The pane is refreshed only when it is showing the folder just written to.
            if (string.Equals(remote ? _files.RemoteFolder : _files.LocalFolder, folder, remote ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
                _files.RefreshAsync(remote);
            return true;
        }
        catch (SudoRefusedException x) { Fail($"{path} was not saved: {RemoteUser} may not write it, and sudo would not help. {x.Message}"); return false; }
        catch (OperationCanceledException) { Say($"{path} was not saved: it was given up.", bad: true); return false; }
        catch (Exception x) when (x is SshException or IOException or UnauthorizedAccessException)
        { Fail($"{path} was not saved: {x.Message}"); return false; }
    }

    /// <summary>Whether what is already at path may be written over: the file a document came from is asked about only
    /// when it changed since it was opened; any other file, when askOfAnother.</summary>
    private bool AgreedToWriteOver(EditorDocument document, string path, bool same, bool exists, DateTimeOffset? modified, long size, bool limited, bool askOfAnother = true)
    {
        // Nothing at the path: there is nothing to write over.
        if (!exists) return true;
        // Any other file is asked about, unless askOfAnother is false.
        if (!same) return !askOfAnother || Dialogs.Confirm(this, $"{path} is there already. Write over it?", true);
        // Seconds between the file's time now and the time recorded when the document was read or
        // saved; 0 when either is unknown.
        var drift = modified is { } m && document.Stamp is { } stamp ? Math.Abs((m - stamp).TotalSeconds) : 0;
        // Over a limited connection the times are rougher: a minute and a half is not taken for a change.
        if (document.Length >= 0 && (size != document.Length || drift > (limited ? 90 : 2)))
            return Dialogs.Confirm(this, $"{path} was changed {document.Side} since it was opened here: it had {document.Length:N0} bytes then and has {size:N0} now{(modified is { } now ? $", last changed {now.ToLocalTime():g}" : "")}.\r\n\r\nWrite over it with what is here?", true);
        return true;
    }

    private void Fail(string why)
    {
        // Shows the message in the status line and in a dialog. The text stays in the editor
        // either way.
        Say(why, bad: true);
        Dialogs.Warn(this, why + "\r\n\r\nWhat was written is still here.");
    }

    public async Task<bool> SaveAllAsync()
    {
        // Stops at the first save that fails or is canceled; documents saved before it stay saved.
        foreach (var document in Unsaved)
            if (!await SaveAsync(document)) return false;
        return true;
    }

    public async Task ReloadAsync()
    {
        // Only a document with a file can be read again.
        if (Current is not { Path.Length: > 0 } document) return;
        if (document.Dirty && !Dialogs.Confirm(this, $"Read {document.Name} again from {(document.Remote ? "the server" : "this computer")} and lose what was written here?", true))
            return;
        try
        {
            // A document read through sudo is read through sudo again without asking; any other
            // may ask.
            var (bytes, modified, size, through) = await ReadAsync(document.Remote, document.Path, ask: document.Through is null);
            var (text, format) = TextFile.Read(bytes, document.Remote ? LineEnding.Lf : LineEnding.CrLf);
            // The caret line is kept, then set back on the same line, limited to the new line
            // count, with the selection collapsed.
            var top = document.Editor.Place.Line;
            document.Through = through;
            // The language in use is kept instead of being detected again.
            document.Loaded(text, format, document.Editor.Language, modified, size);
            document.Editor.SelectLine(Math.Min(top, document.Editor.LineCount));
            document.Editor.SelectStretch(document.Editor.Selection.Position, 0);
            Say($"Read {document.Path} again.");
            ShowWhere();
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or SshException or OperationCanceledException)
        { Say($"{document.Path} was not read again: {(x is OperationCanceledException ? "it was given up" : x.Message)}", bad: true); }
    }

    /// <summary>Closes a document: asked about when it was changed and not saved - yes to save it, no to let it go,
    /// cancel to keep it open.</summary>
    public async Task<bool> CloseAsync(EditorDocument document)
    {
        // A document no longer in the strip, or one the person chose to keep, is not closed.
        if (!_strip.Pages.Contains(document) || !await SettledAsync(document)) return false;

        _strip.Remove(document);
        _stage.Controls.Remove(document.Editor);
        // The editor is disposed only after it has left the stage and the strip.
        document.Editor.Dispose();
        // Shows whichever document the strip now selects, or the empty text.
        ShowCurrent();
        Remember();
        return true;
    }

    private async Task<bool> SettledAsync(EditorDocument document)
    {
        if (!document.Dirty) return true;
        // Selected first, so the question is about the document on screen.
        _strip.Select(document); // What is being asked about is what is on the screen.
        // Yes saves, and a canceled or failed save keeps it open; No lets the changes go; anything
        // else keeps it open.
        return Dialogs.Ask(this, $"{document.Name} ({document.Side}) has changes that are not saved. Save them?") switch
        {
            DialogResult.Yes => await SaveAsync(document),
            DialogResult.No => true,
            _ => false,
        };
    }

    /// <summary>Asks about the files changed and not saved before something goes: false when it is to be kept, the
    /// files and all.</summary>
    public async Task<bool> SettleAsync()
    {
        // Asks document by document and stops at the first one kept open.
        foreach (var document in Unsaved)
            if (!await SettledAsync(document)) return false;
        return true;
    }

    private void ShowCurrent()
    {
        var document = Current;
        _empty.Visible = document is null;
        // Hides every editor except the selected one.
        foreach (var page in _strip.Pages) page.Editor.Visible = ReferenceEquals(page, document);
        if (document is not null)
        {
            document.Editor.BringToFront();
            // Takes the focus only when the view already holds it, or outside headless runs.
            if (ContainsFocus || !Dialogs.Headless) document.Editor.Focus();
        }
        ShowWhere();
        ShowPlace();
        // The front document changed, so it is remembered, except during construction and
        // restoring.
        if (_remembering) Remember();
    }

    private void ShowWhere()
    {
        var document = Current;
        if (document is null)
        {
            _where.Text = _format.Text = _language.Text = _place.Text = "";
            _tips.SetToolTip(_where, "");
            SetDetail("");
            return;
        }
        var host = _session?.Profile.Host ?? "";
        // Colour by side: server files worked on as root, or read through sudo as root, in the
        // busy colour; other server files in the accent colour; local files in the good colour.
        _where.ForeColor = document.Remote ? RemoteUser == "root" || document.Through == "root" ? Ui.Busy : Ui.Accent : Ui.Good;
        _where.Text = document.Remote
            ? $"On the server{(host.Length > 0 ? " " + host : "")}{(RemoteUser.Length > 0 ? " (as " + RemoteUser + ")" : "")}:  {(document.Path.Length > 0 ? document.Path : "not saved yet")}"
            : "On this computer:  " + (document.Path.Length > 0 ? document.Path : "not saved yet");
        _format.Text = document.Format.EncodingName + "   " + document.Format.EndingName;
        _language.Text = document.Editor.Language.Name;
        _tips.SetToolTip(_where, $"{_where.Text}\r\n\r\n" + (document.Remote
            ? "This file is the server's. Saving writes it over where it stands there - through sudo, when the user the files are worked on as may not."
            : "This file is this computer's. Saving writes it where it is."));
        // The tab detail carries the name, a * when unsaved, and the side.
        SetDetail($"{document.Name}{(document.Dirty ? " *" : "")} ({(document.Remote ? "server" : "this computer")})");
    }

    private void ShowPlace()
    {
        if (Current is not { } document) return;
        var place = document.Editor.Place;
        var over = document.Editor.Selection.Length;
        var carets = document.Editor.Carets;
        // The selection count and the caret count are added only when they are above 0 and above
        // 1.
        _place.Text = $"Ln {place.Line:N0}, Col {place.Column:N0}"
            + (over > 0 ? $"   ({over:N0} selected)" : "")
            + (carets > 1 ? $"   {carets:N0} carets" : "");
    }

    private void Say(string text, bool bad = false, bool hint = false)
    {
        // Records whether this message was a hint, which Add's hint handler checks before
        // clearing.
        _hinting = hint;
        _says.ForeColor = bad ? Ui.Bad : Ui.Muted;
        // Line breaks are flattened for the one-line label; a text over 80 characters is kept
        // whole in the tooltip.
        _says.Text = text.Replace("\r\n", " ").Replace('\n', ' ');
        _tips.SetToolTip(_says, text.Length > 80 ? text : "");
        // Hints are not passed on as the tab's note.
        if (!hint) SetNote(_says.Text);
    }

    // --- Remembered --------------------------------------------------------------------------------------------

    private void Remember()
    {
        // Writes nothing while restoring or while the tab is being disposed.
        if (!_remembering || IsDisposed) return; // Restoring, or the tab closing: nothing the user chose.
        // Untitled documents are not remembered. Elevated marks files read through sudo, so they
        // are read that way again without asking.
        var files = _strip.Pages.Where(document => document.Path.Length > 0)
            .Select(document => new EditorFile(document.Remote, document.Path)
            { Elevated = document.Through is not null }).ToList();
        files.AddRange(_toRestore); // What has not been opened this run is still there: asked, not lost.
        // Until restoring is done, the remembered front file stays; after that it is the current
        // document, when it has a path.
        var front = (_restored ? null : _restoreFront)
              ?? (Current is { Path.Length: > 0 } current ? new EditorFile(current.Remote, current.Path) : null);
        Services.Memory.Update(Profile.Id, memory => memory with
        {
            Editor = new EditorMemory
            {
                Files = files,
                Active = front is null ? -1 : Math.Max(0, files.FindIndex(file => file.Remote == front.Remote && file.Path == front.Path)),
                FilesWidth = _sized && !_split.Panel1Collapsed ? (int)Math.Round(_split.SplitterDistance * 96.0 / Ui.Px(96)) : memory.Editor?.FilesWidth ?? 0,
                FilesHidden = _split.Panel1Collapsed,
                Wrap = _wrap,
                Quiet = _quiet,
                KeepNames = _keepNames,
            },
        });
    }

    private void SizeFiles(int remembered)
    {
        // Acts once only, and not while the split is narrower than Ui.Px(520), so a layout not
        // finished yet does not fix a tiny width.
        if (_sized || _split.Panel1Collapsed || _split.Width < Ui.Px(520)) return;
        // With no remembered width, it takes the smaller of Ui.Px(380) and 36% of the width: at
        // 800 wide and 100% scale, that is 288.
        var wanted = remembered > 0 ? Ui.Px(remembered) : Math.Min(Ui.Px(380), _split.Width * 36 / 100);
        // The clamp keeps the pane at least its minimum size and leaves at least Ui.Px(240) for
        // the editor.
        _split.SplitterDistance = Math.Clamp(wanted, _split.Panel1MinSize, _split.Width - Ui.Px(240));
        _sized = true; // Only the first size: after that it is the person's.
    }

    public void ShowFiles(bool show)
    {
        _split.Panel1Collapsed = !show;
        // Showing the pane sizes it if it has not been sized yet.
        if (show) SizeFiles(Services.Memory.Get(Profile.Id).Editor?.FilesWidth ?? 0);
        Remember();
    }

    /// <summary>What was copied last, where the clipboard cannot be read - a test host, or another program holding it.</summary>
    public string Copied { get; private set; } = "";

    /// <summary>
    /// An untitled document has no folder; the others use the parent rule of their side.
    /// </summary>
    private static string FolderOf(EditorDocument document) => document.Path.Length == 0 ? "" : document.Remote ? RemotePath.Parent(document.Path) : Path.GetDirectoryName(document.Path) ?? "";

    /// <summary>The menu of a document's tab.</summary>
    private ContextMenuStrip TabMenu()
    {
        // Built once. Refresh fits the entries to the right-clicked document each time the menu
        // opens.
        var menu = new ContextMenuStrip();
        var save = Item(menu.Items, "Save", document => SaveAsync(document), "Ctrl+S");
        var saveAs = Item(menu.Items, "Save as...", document => SaveAsAsync(document, document.Remote));
        var rename = Item(menu.Items, "Rename", BeginRename, "F2");

        // The folder it is in, its full path, or its name.
        var copy = new ToolStripMenuItem("Copy");
        menu.Items.Add(copy);
        // The Copy texts start empty; Refresh fills them in with the shortened folder, path and
        // name.
        var copyFolder = Item(copy.DropDownItems, "", document => Clip(FolderOf(document)));
        var copyPath = Item(copy.DropDownItems, "", document => Clip(document.Path));
        var copyName = Item(copy.DropDownItems, "", document => Clip(document.Name));

        menu.Items.Add(new ToolStripSeparator());
        // Selected first, because ReloadAsync works on Current.
        var reload = Item(menu.Items, "Read again from where it is", document => { _strip.Select(document); ReloadAsync(); });

        menu.Items.Add(new ToolStripSeparator());
        Item(menu.Items, "Close", document => CloseAsync(document), "Ctrl+W");
        var others = Item(menu.Items, "Close the others", document => CloseOthersAsync(document));

        void Refresh()
        {
            if (CurrentMenuDocument() is not { } document) return;
            var connected = _files.RemoteFiles is not null;
            var exists = document.Path.Length > 0;
            // Save is offered when the document has changes, or has no file yet.
            save.Enabled = document.Dirty || !exists;
            save.Text = exists ? "Save " + (document.Remote ? "to the server" : "to this computer") : "Save...";
            saveAs.Enabled = !document.Remote || connected;
            saveAs.Text = document.Remote ? "Save as, on the server..." : "Save as, on this computer...";
            // Untitled and local documents can always be renamed; server files need a connection.
            rename.Enabled = !exists || !document.Remote || connected;
            // Folder and path are hidden for an untitled document; the name is always offered.
            copyFolder.Visible = copyPath.Visible = exists;
            copyFolder.Text = Short(FolderOf(document));
            copyPath.Text = Short(document.Path);
            copyName.Text = Short(document.Name);
            reload.Enabled = exists;
            others.Enabled = _strip.Pages.Count > 1;
        }

        menu.Opening += (_, _) => Refresh();
        // Kept in Tag so the public TabMenu can run Refresh without showing the menu.
        menu.Tag = (Action)Refresh;
        return menu;

        ToolStripMenuItem Item(ToolStripItemCollection to, string text, Action<EditorDocument> action, string? keys = null)
        {
            // The document is looked up at click time; one closed since the menu opened gets
            // nothing.
            var item = new ToolStripMenuItem(text, null, (_, _) => { if (CurrentMenuDocument() is { } chosen) action(chosen); })
            { ShortcutKeyDisplayString = keys };
            to.Add(item);
            return item;
        }
    }

    private void Clip(string text)
    {
        // Copied is set first, so it holds the text even when the clipboard is not written.
        Copied = text;
        if (text.Length == 0 || Dialogs.Headless) return;
        try { Clipboard.SetText(text); Say("Copied: " + text); }
        catch (ExternalException) { Say("The clipboard is in use by another program: nothing was copied.", bad: true); }
    }

    /// <summary>
    /// A text over 72 characters keeps its first 30 and last 38 around " ... ": a 100-character
    /// path becomes 73. An &amp; is doubled so the menu shows it rather than taking it as a
    /// mnemonic.
    /// </summary>
    internal static string Short(string text) => (text.Length > 72 ? text[..30] + " ... " + text[^38..] : text).Replace("&", "&&");

    /// <summary>
    /// The right-clicked document, only while it is still open.
    /// </summary>
    private EditorDocument? CurrentMenuDocument() => _menuDocument is { } document && _strip.Pages.Contains(document) ? document : null;

    private EditorDocument? _menuDocument;
    private ContextMenuStrip? _tabMenu;

    /// <summary>Sets up the menu of a document's tab as it would be shown, clicks the entry named choose, and lists the
    /// entries that may be done now.</summary>
    public IReadOnlyList<string> TabMenu(EditorDocument document, string? choose = null)
    {
        _menuDocument = document;
        ((Action)_tabMenu!.Tag!)();
        // A submenu (Copy) is one row, not its rows: what a click chose is the entry under it.
        var entries = _tabMenu.Items.OfType<ToolStripMenuItem>().Where(item => item.Available && item.Enabled)
            .SelectMany(item => item.DropDownItems.Count == 0
                ? [(Text: item.Text ?? "", Do: item)]
                : item.DropDownItems.OfType<ToolStripMenuItem>().Where(inner => inner.Available && inner.Enabled)
                    .Select(inner => (Text: "> " + inner.Text, Do: inner))).ToList();
        entries.FirstOrDefault(entry => entry.Text == choose).Do?.PerformClick();
        return entries.Select(entry => entry.Text).ToList();
    }

    public ContextMenuStrip? TabMenuShown => _tabMenu is { Visible: true } ? _tabMenu : null;
    public PageStrip<EditorDocument> Strip => _strip;

    /// <summary>Closes every other document - asked about when one has not been saved, the same as closing it.</summary>
    public async Task CloseOthersAsync(EditorDocument keep)
    {
        // A snapshot of the others, because closing changes the pages. It stops at the first
        // document kept open.
        foreach (var document in _strip.Pages.Where(document => !ReferenceEquals(document, keep)).ToList())
            if (!await CloseAsync(document)) return;
        _strip.Select(keep);
    }

    /// <summary>Lets the name on a document's tab be typed, and renames the file to what was typed.</summary>
    public void BeginRename(EditorDocument document)
    {
        _strip.Select(document);
        // The strip lets the tab name be edited and hands the typed name to RenameAsync.
        _strip.Rename(document, document.Name, name => RenameAsync(document, name));
    }

    // A file or folder moved by the file manager takes the paths of the documents in it along.
    private void Moved(bool remote, string from, string to)
    {
        var comparison = remote ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // The separator is appended to from, so /srv/app matches /srv/app/conf but not
        // /srv/application.
        var separator = remote ? '/' : Path.DirectorySeparatorChar;
        foreach (var document in _strip.Pages.Where(document => document.Remote == remote && document.Path.Length > 0))
        {
            var path = document.Path;
            if (!path.StartsWith(from + separator, comparison) && !string.Equals(document.Path, from, comparison)) continue;
            // Paths under the folder keep their tail: moving /srv/app to /srv/site turns
            // /srv/app/conf/a.yml into /srv/site/conf/a.yml. The file itself simply takes the new
            // path.
            var now = path.StartsWith(from + separator, comparison) ? to + document.Path[from.Length..] : to;
            document.Renamed(now, remote ? RemotePath.Name(now) : Path.GetFileName(now));
            // The language changes only when the new name makes a difference to it.
            var text = document.Editor.Plain;
            var highlighted = CodeLanguage.Detect(now, text);
            if (highlighted != CodeLanguage.Detect(path, text)) document.Editor.Language = highlighted;
        }
        _strip.Invalidate();
        ShowWhere();
        Remember();
    }

    private void BuildMenu()
    {
        _menu.BackColor = Ui.Surface;

        var file = new ToolStripMenuItem("File");
        // Ctrl+N makes a server file when connected, and a local file otherwise.
        file.DropDownItems.Add(Item("New file on the server", Keys.Control | Keys.N, () => New(remote: _files.RemoteFiles is not null)));
        file.DropDownItems.Add(Item("New file on this computer", Keys.None, () => New(remote: false)));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Item("Open from this computer...", Keys.Control | Keys.O, OpenLocal));
        file.DropDownItems.Add(Item("Open from the server...", Keys.Control | Keys.Shift | Keys.O, OpenRemote));
        file.DropDownItems.Add(new ToolStripSeparator());

        var save = Item("Save", Keys.Control | Keys.S, () => Do(SaveAsync));
        var saveRemote = Item("Save as, on the server...", Keys.None, () => Do(document => SaveAsAsync(document, remote: true)));
        var saveLocal = Item("Save as, on this computer...", Keys.None, () => Do(document => SaveAsAsync(document, remote: false)));
        var saveAll = Item("Save all", Keys.None, () => SaveAllAsync());
        var reload = Item("Read again from where it is", Keys.F5, () => ReloadAsync(), inText: true);
        var close = Item("Close the file", Keys.Control | Keys.W, () => Do(CloseAsync));
        var rename = Item("Rename the file...", Keys.F2, () => { if (Current is { } document) BeginRename(document); }, inText: true);

        file.DropDownItems.AddRange([save, saveRemote, saveLocal, saveAll, rename, new ToolStripSeparator(), reload, new ToolStripSeparator(), close]);
        // Ctrl+F4 closes too, but has no menu entry.
        _keys.Add((Keys.Control | Keys.F4, () => Do(CloseAsync), false));
        file.DropDownOpening += (_, _) =>
        {
            var document = Current;
            var connected = _files.RemoteFiles is not null;
            // Entries 0 and 4 are New on the server and Open from the server, enabled only with a
            // connection. Their keys still run from _keys, where Ctrl+N then makes a local file.
            file.DropDownItems[0].Enabled = file.DropDownItems[4].Enabled = connected;
            save.Enabled = document is not null && (document.Dirty || document.Path.Length == 0);
            save.Text = document is { } current && current.Path.Length > 0 ? "Save " + (current.Remote ? "to the server" : "to this computer") : "Save...";
            saveRemote.Enabled = document is not null && connected;
            saveLocal.Enabled = close.Enabled = document is not null;
            rename.Enabled = document is not null && (document.Path.Length == 0 || !document.Remote || connected);
            saveAll.Enabled = Unsaved.Count > 0;
            reload.Enabled = document is { Path.Length: > 0 };
        };

        var edit = new ToolStripMenuItem("Edit");
        // Keys.None with shown only displays the key; the editor handles these keys itself, so
        // they are not added to _keys.
        var undo = Item("Undo", Keys.None, () => Current?.Editor.Undo(), shown: "Ctrl+Z");
        var redo = Item("Redo", Keys.None, () => Current?.Editor.Redo(), shown: "Ctrl+Y");
        edit.DropDownItems.AddRange([
            undo, redo, new ToolStripSeparator(),
            Item("Cut", Keys.None, () => Current?.Editor.Cut(), shown: "Ctrl+X"),
            Item("Copy", Keys.None, () => Current?.Editor.Copy(), shown: "Ctrl+C"),
            Item("Paste", Keys.None, () => Current?.Editor.Paste(), shown: "Ctrl+V"),
            Item("Select all", Keys.None, () => Current?.Editor.SelectAll(), shown: "Ctrl+A"),
            new ToolStripSeparator(),
            Item("Indent the lines", Keys.None, () => Current?.Editor.Indent(onward: true), shown: "Tab"),
            Item("Outdent the lines", Keys.None, () => Current?.Editor.Indent(onward: false), shown: "Shift+Tab"),
            Item("Comment or uncomment the lines", Keys.None, () => Current?.Editor.ToggleComment(), shown: "Ctrl+/"),
            Item("Duplicate the line", Keys.None, () => Current?.Editor.DuplicateLine(), shown: "Ctrl+D"),
            new ToolStripSeparator(),
            Item("One more caret, on the line below", Keys.None, () => Current?.Editor.AddCaretBeside(below: true), shown: "Ctrl+Alt+Down"),
            Item("One more caret, on the line above", Keys.None, () => Current?.Editor.AddCaretBeside(below: false), shown: "Ctrl+Alt+Up"),
            Item("One caret again", Keys.None, () => Current?.Editor.OneCaret(), shown: "Esc"),
            new ToolStripSeparator(),
            Item("Words that fit here", Keys.None, () => Current?.Editor.Key(Keys.Control | Keys.Space), shown: "Ctrl+Space"),
        ]);
        edit.DropDownOpening += (_, _) =>
        {
            foreach (var item in edit.DropDownItems.OfType<ToolStripMenuItem>()) item.Enabled = Current is not null;
            undo.Enabled = Current?.Editor.CanUndo == true;
            redo.Enabled = Current?.Editor.CanRedo == true;
        };

        var search = new ToolStripMenuItem("Search");
        search.DropDownItems.AddRange([
            Item("Find...", Keys.Control | Keys.F, () => ShowFind(replace: false)),
            Item("Replace...", Keys.Control | Keys.H, () => ShowFind(replace: true)),
            Item("Find the next", Keys.F3, () => FindNext(backwards: false), inText: true),
            Item("Find the one before", Keys.Shift | Keys.F3, () => FindNext(backwards: true), inText: true),
            new ToolStripSeparator(),
            Item("Go to line...", Keys.Control | Keys.G, GoToLine),
        ]);
        search.DropDownOpening += (_, _) =>
        {
            foreach (var item in search.DropDownItems.OfType<ToolStripMenuItem>()) item.Enabled = Current is not null;
        };

        var view = new ToolStripMenuItem("View");
        var panes = Item("Files", Keys.Control | Keys.B, () => ShowFiles(!FilesShown));
        var wrap = Item("Wrap long lines", Keys.Alt | Keys.Z, () => SetWrap(!_wrap));
        // Passing _quiet turns suggestions on when they are off, and off when they are on.
        var suggest = Item("Offer what can be written, while typing", Keys.None, () => SetSuggest(_quiet));
        // The same flip for the rename offer, through _keepNames.
        var names = Item("Offer to rename a variable in its other places", Keys.None, () => SetOfferRename(_keepNames));
        view.DropDownItems.AddRange([panes, wrap, suggest, names, new ToolStripSeparator(),
            Item("Next file", Keys.Control | Keys.PageDown, () => _strip.SelectNext(1)),
            Item("Previous file", Keys.Control | Keys.PageUp, () => _strip.SelectNext(-1))]);
        view.DropDownOpening += (_, _) =>
        { Check(panes, FilesShown); Check(wrap, _wrap); Check(suggest, !_quiet); Check(names, !_keepNames); };

        var format = new ToolStripMenuItem("Format");
        var language = new ToolStripMenuItem("Language");
        foreach (var known in CodeLanguage.All)
            language.DropDownItems.Add(new ToolStripMenuItem(known.Name, null, (_, _) => SetLanguage(known)) { Tag = known });
        var endings = new ToolStripMenuItem("Line endings");
        foreach (var (ending, text) in new[] { (LineEnding.Lf, "Unix (LF)"), (LineEnding.CrLf, "Windows (CRLF)"), (LineEnding.Cr, "Old Mac (CR)") })
            endings.DropDownItems.Add(new ToolStripMenuItem(text, null, (_, _) => Reformat(current => current with { Ending = ending })) { Tag = ending });
        var encodings = new ToolStripMenuItem("Encoding");
        foreach (var encoding in Enum.GetValues<TextEncoding>())
            encodings.DropDownItems.Add(new ToolStripMenuItem(new TextFormat(encoding, LineEnding.Lf).EncodingName, null, (_, _) =>
                Reformat(current => current with { Encoding = encoding })) { Tag = encoding });
        var indent = new ToolStripMenuItem("Indent with");
        // The indentation step is the string itself, compared with the editor's IndentWith.
        foreach (var (step, text) in new[] { ("\t", "A tab"), ("  ", "2 spaces"), ("    ", "4 spaces"), ("        ", "8 spaces") })
            indent.DropDownItems.Add(new ToolStripMenuItem(text, null, (_, _) =>
            { if (Current is { } document) document.Editor.IndentWith = step; }) { Tag = step });
        format.DropDownItems.AddRange([language, endings, encodings, indent]);
        // Every entry of the Format menu needs a document; the checks mark the document's current
        // language, ending, encoding and step.
        format.DropDownOpening += (_, _) =>
        {
            var document = Current;
            foreach (var item in format.DropDownItems.OfType<ToolStripMenuItem>()) item.Enabled = document is not null;
            Mark(language, tag => ReferenceEquals(tag, document?.Editor.Language));
            Mark(endings, tag => document is not null && Equals(tag, document.Format.Ending));
            Mark(encodings, tag => document is not null && Equals(tag, document.Format.Encoding));
            Mark(indent, tag => document is not null && Equals(tag, document.Editor.IndentWith));
        };

        _menu.Items.AddRange([file, edit, search, view, format]);

        static void Check(ToolStripMenuItem menu, bool chosen) => menu.Checked = chosen;
    }

    /// <summary>Checks the entries of a submenu a document and a value tell apart: the language in use, the line
    /// ending and the encoding, and the indentation step.</summary>
    internal static void Mark(ToolStripMenuItem menu, Func<object?, bool> chosen)
    {
        foreach (var item in menu.DropDownItems.OfType<ToolStripMenuItem>())
            item.Checked = chosen(item.Tag);
    }

    private ToolStripMenuItem Item(string text, Keys keys, Action action, bool inText = false, string? shown = null)
    {
        var item = new ToolStripMenuItem(text, null, (_, _) => action());
        if (keys != Keys.None)
        {
            // Keys.PageDown shares its value with Keys.Next, so the converter's name for it is
            // replaced with the familiar one.
            item.ShortcutKeyDisplayString = new KeysConverter().ConvertToString(keys)?.Replace("Next", "PageDown");
            // Only items with real keys are dispatched by ProcessCmdKey.
            _keys.Add((keys, action, inText));
        }
        else if (shown is not null) item.ShortcutKeyDisplayString = shown;
        return item;
    }

    private void Do(Func<EditorDocument, Task> action)
    { if (Current is { } document) _ = action(document); }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // A modifier alone is left to the base.
        if (keyData is Keys.None or Keys.Shift or Keys.Alt or Keys.Control)
            return base.ProcessCmdKey(ref msg, keyData);

        // Esc closes the find row when the focus is in it or in an editor, before any other key
        // handling.
        if (keyData == Keys.Escape && _find.Visible && (_find.ContainsFocus || _stage.ContainsFocus)) { HideFind(); return true; }

        foreach (var (keys, action, inText) in _keys)
        {
            if (keys != keyData) continue;
            // In-text keys such as F2, F3 and F5 are left alone while the focus is elsewhere, for
            // example in the file pane.
            if (inText && !_stage.ContainsFocus && !_find.ContainsFocus) continue;
            action();
            // A key that is handled goes no further.
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Runs the action of a key of the editor, whatever has the focus: whether the key has one.</summary>
    public bool Press(Keys keys)
    {
        // Unlike ProcessCmdKey, this ignores the in-text limit and where the focus is.
        foreach (var (mapped, action, _) in _keys)
            if (mapped == keys) { action(); return true; }
        return false;
    }

    private void OpenLocal()
    {
        if (Dialogs.Headless) return;
        using var dialog = new OpenFileDialog
        {
            Title = "Open a file of this computer",
            Multiselect = true,
            CheckFileExists = true,
            InitialDirectory = Directory.Exists(_files.LocalFolder) ? _files.LocalFolder : "",
        };
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
            foreach (var path in dialog.FileNames) OpenAsync(remote: false, path);
    }

    private void OpenRemote()
    {
        if (_files.RemoteFiles is null) { Dialogs.Info(this, "The session is not connected: the server's files cannot be opened now."); return; }
        // The folder the files page is in; otherwise /.
        var folder = _files.RemoteFolder is { Length: > 0 } current ? current : "/";
        if (BrowseRemote(folder, "", save: false) is { } path) OpenAsync(remote: true, path);
    }

    private void SetLanguage(CodeLanguage language)
    {
        if (Current is not { } document) return;
        document.Editor.Language = language;
        _strip.Invalidate();
        ShowWhere();
    }

    private void Reformat(Func<TextFormat, TextFormat> change)
    {
        if (Current is not { } document) return;
        // Changes only how the document will be written; the message tells which format it will be
        // saved in.
        document.Reformat(change(document.Format));
        ShowWhere();
        Say($"{document.Name} will be saved as {document.Format.EncodingName}, its lines ended with {document.Format.EndingName}.");
    }

    public void SetWrap(bool wrap)
    {
        _wrap = wrap;
        // Applied to every open editor now, and by Add to editors opened later.
        foreach (var document in _strip.Pages) document.Editor.Wrap = wrap;
        Remember();
    }

    public void SetSuggest(bool suggest)
    {
        _quiet = !suggest;
        foreach (var document in _strip.Pages) document.Editor.Suggest = suggest;
        Remember();
    }

    public void SetOfferRename(bool offer)
    {
        _keepNames = !offer;
        foreach (var document in _strip.Pages) document.Editor.OfferRename = offer;
        Remember();
    }

    private void GoToLine()
    {
        if (Current is not { } document || Dialogs.Headless) return;
        using var dialog = new AnswersDialog("Go to line", $"{document.Name} has {document.Editor.LineCount:N0} lines.", [new SshPrompt("Line:", Echo: true)]);
        // The dialog's only text box is filled in with the current line.
        var input = dialog.Controls.OfType<TextBox>().First();
        input.Text = document.Editor.Place.Line.ToString(CultureInfo.InvariantCulture);
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK
            && int.TryParse(dialog.Answers[0].Trim(), out var line))
            document.Editor.SelectLine(Math.Clamp(line, 1, document.Editor.LineCount));
    }

    private void BuildFind()
    {
        Button Make(string text, int width) => new() { Text = text, Size = new Size(Ui.Px(width), Ui.Px(25)), Margin = new Padding(Ui.Px(2)) };
        Label Name(string text) => new() { Text = text, AutoSize = false, Size = new Size(Ui.Px(58), Ui.Px(25)), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
        _find.BackColor = Ui.Surface;
        _find.Padding = new Padding(Ui.Px(6), Ui.Px(3), Ui.Px(6), Ui.Px(3));
        var next = Make("Next", 60);
        var before = Make("Before", 60);
        var replace = Make("Replace", 66);
        var replaceAll = Make("Replace all", 84);
        var close = Make("Close", 56);
        foreach (var box in new[] { _findText, _replaceText })
            box.Margin = new Padding(0, Ui.Px(3), Ui.Px(4), Ui.Px(2));
        foreach (var check in new[] { _findCase, _findWord, _findRegex })
            check.Margin = new Padding(Ui.Px(8), Ui.Px(5), 0, 0);
        _findResult.Margin = new Padding(Ui.Px(10), Ui.Px(7), 0, 0);
        _findResult.ForeColor = Ui.Muted;
        _find.Controls.AddRange([Name("Find:"), _findText, next, before, close, _findResult,
            Name("Replace:"), _replaceText, replace, replaceAll, _findCase, _findWord, _findRegex]);
        // Breaking after the result label splits the row into a find line and a replace line.
        _find.SetFlowBreak(_findResult, true);
        next.Click += (_, _) => FindNext(backwards: false);
        before.Click += (_, _) => FindNext(backwards: true);
        replace.Click += (_, _) => ReplaceOne();
        replaceAll.Click += (_, _) => ReplaceAll();
        close.Click += (_, _) => HideFind();
        // Enter finds the next match and Shift+Enter the one before; the key press itself is
        // suppressed.
        _findText.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; FindNext(e.Shift); } };
        _replaceText.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ReplaceOne(); } };
    }

    public void ShowFind(bool replace)
    {
        if (Current is not { } document) return;
        // The selected text is what is searched for, when there is a selection of one line.
        if (document.Editor.SelectedCode is { } selected && selected.Length is > 0 and < 200 && !selected.Contains('\n'))
            _findText.Text = selected;
        _find.Visible = true;
        (replace ? _replaceText : _findText).Focus();
        _findText.SelectAll();
    }

    private void HideFind()
    {
        _find.Visible = false;
        Current?.Editor.Focus();
    }

    /// <summary>Puts the search at a text and a replacement, as if they were typed, so one can be found and one
    /// replaced over and over from there.</summary>
    public void LookFor(string text, string replacement = "", bool matchCase = false, bool wholeWord = false, bool regex = false)
    {
        // Only fills in the fields; nothing is searched until FindNext, ReplaceOne or ReplaceAll.
        _find.Visible = true;
        (_findText.Text, _replaceText.Text, _findCase.Checked, _findWord.Checked, _findRegex.Checked)
            = (text, replacement, matchCase, wholeWord, regex);
    }

    public string FindResult => _findResult.Text;

    private Regex? Pattern(bool backwards = false)
    {
        // An empty search clears the result and yields no pattern.
        if (_findText.Text.Length == 0) { _findResult.Text = ""; return null; }
        try
        {
            // Plain text is escaped, so "a.b" is searched for literally. Whole words then wrap it,
            // as \ba\.b\b.
            var text = _findRegex.Checked ? _findText.Text : Regex.Escape(_findText.Text);
            if (_findWord.Checked) text = $@"\b(?:{text})\b";
            // A pattern that takes too long on the text gives up after three seconds.
            return new Regex(text, RegexOptions.Multiline | RegexOptions.CultureInvariant
                | (_findCase.Checked ? 0 : RegexOptions.IgnoreCase) | (backwards ? RegexOptions.RightToLeft : 0),
                TimeSpan.FromSeconds(3));
        }
        catch (ArgumentException x)
        { _findResult.ForeColor = Ui.Bad; _findResult.Text = "Not a regular expression: " + x.Message; return null; }
    }

    /// <summary>Finds the next or the previous match, from the caret, wrapping once around the end of the file.</summary>
    public bool FindNext(bool backwards)
    {
        if (Current is not { } document) return false;
        if (!_find.Visible) ShowFind(replace: false);
        if (Pattern(backwards) is not { } pattern) return false;
        try
        {
            var text = document.Editor.Plain;
            var (position, length) = document.Editor.Selection;
            // Forward searches start after the selection, so pressing Next again moves on: a
            // selection of 5 at 50 searches from 55. Backwards searches end before the selection's
            // start.
            var match = backwards ? pattern.Match(text, position)
                : pattern.Match(text, Math.Min(text.Length, position + Math.Max(length, 0)));
            // An empty match - a ^ of a multiline pattern, every position - is stepped over: it is not a find.
            while (match.Success && match.Length == 0) match = match.NextMatch();
            var wrapped = false;
            // With nothing found, the search starts over once from the other end, and the result
            // notes the wrap.
            if (!match.Success)
            {
                wrapped = true;
                match = backwards ? pattern.Match(text, text.Length) : pattern.Match(text, 0);
                while (match.Success && match.Length == 0) match = match.NextMatch();
            }
            _findResult.ForeColor = match.Success ? Ui.Muted : Ui.Bad;
            if (!match.Success) { _findResult.Text = "Not found"; return false; }
            // The match is selected, and its line is read from the caret.
            document.Editor.SelectStretch(match.Index, match.Length);
            var line = document.Editor.Place.Line;
            _findResult.Text = $"Line {line:N0}{(wrapped ? backwards ? " (from the end again)" : " (from the start again)" : "")}";
            return true;
        }
        catch (RegexMatchTimeoutException)
        { _findResult.ForeColor = Ui.Bad; _findResult.Text = "The pattern takes too long on this text."; return false; }
    }

    /// <summary>
    /// With regex on, substitutions such as $1 are expanded; otherwise the replacement is taken
    /// literally.
    /// </summary>
    private string Replacement(Match match) => _findRegex.Checked ? match.Result(_replaceText.Text) : _replaceText.Text;

    /// <summary>Replaces the selection, when it is what is searched for, and finds the next.</summary>
    public void ReplaceOne()
    {
        if (Current is not { } document || document.Editor.ReadOnly || Pattern() is not { } pattern) return;
        var (position, length) = document.Editor.Selection;
        var match = pattern.Match(document.Editor.Plain, position);
        // Only a selection that is exactly a match starting at the selection's start is replaced;
        // either way, the next match is then found.
        if (length > 0 && match.Success && match.Index == position && match.Length == length)
        {
            var replacement = Replacement(match);
            document.Editor.Replace(position, length, replacement);
            // The caret goes after the replacement, so FindNext continues past it.
            document.Editor.SelectStretch(position + replacement.Length, 0);
        }
        FindNext(backwards: false);
    }

    /// <summary>Replaces every match - undone as a whole, with the one Ctrl+Z.</summary>
    public int ReplaceAll()
    {
        if (Current is not { } document || document.Editor.ReadOnly || Pattern() is not { } pattern) return 0;
        try
        {
            var text = document.Editor.Plain;
            var count = 0;
            // Empty matches are replaced with nothing, so they leave the text as it was and are
            // not counted. The tuple increments count and returns the replacement.
            var result = pattern.Replace(text, match => match.Length is 0 ? "" : (count++, Replacement(match)).Item2);
            if (count > 0)
            {
                // The caret stays on its line.
                var place = document.Editor.Place;
                // The whole text is replaced in one step, which Ctrl+Z takes back at once.
                document.Editor.Replace(0, text.Length, result);
                // The caret goes back to its old line, limited to the new line count.
                document.Editor.SelectLine(Math.Min(place.Line, document.Editor.LineCount));
                document.Editor.SelectStretch(document.Editor.Selection.Position, 0);
            }
            _findResult.ForeColor = count > 0 ? Ui.Muted : Ui.Bad;
            _findResult.Text = count == 0 ? "Not found" : $"{count:N0} replaced";
            return count;
        }
        catch (RegexMatchTimeoutException)
        { _findResult.ForeColor = Ui.Bad; _findResult.Text = "The pattern takes too long on this text."; return 0; }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Sizes the pane once the view is loaded; a split still too narrow is sized later, when it
        // grows.
        SizeFiles(Services.Memory.Get(Profile.Id).Editor?.FilesWidth ?? 0);
    }

    protected override void OnEnter(EventArgs e)
    {
        base.OnEnter(e);
        // Entering the view puts the focus in the editor, unless it went to the file pane or the
        // find row.
        if (!_files.ContainsFocus && !_find.ContainsFocus) Current?.Editor.Focus();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Remembering stops first, so pages leaving with the tab do not overwrite what was
            // open.
            _remembering = false; // The pages leave with the tab: the json keeps what was open, not their dispose.
            _tips.Dispose();
            // This font was made for _where in the constructor.
            _where.Font.Dispose();
            // Ends this tab's own session and leaves a borrowed one open; the disposal is not
            // awaited.
            _ = LetGoAsync();
        }
        base.Dispose(disposing);
    }
}
