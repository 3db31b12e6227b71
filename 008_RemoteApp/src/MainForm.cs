using Remote.Core.Streams;
using Remote.Portable;
using System.Drawing;
using Remote.Char;
using Remote.Cockpit;
using Remote.Core.Editor;
using Remote.Core.Files;
using Remote.Core.Licensing;
using Remote.Core.Security;
using Remote.Core.Sessions;
using Remote.Core.Settings;
using Remote.Core.Vnc;
using Remote.Editor;
using Remote.Files;
using Remote.Portable;
using Remote.Portable.Update;
using Remote.Shell;
using Remote.Sessions;
using Remote.Vnc;
using Welradex.Licensing;
using WinForms = System.Windows.Forms;

namespace Remote.App;

internal sealed partial class MainForm : WinForms.Form
{
    private readonly AppServices _services;
    private readonly SessionTree _tree;
    private readonly TabStrip _tabs;
    private readonly WinForms.Panel _content;
    private readonly SplitPanes _split;
    private readonly WinForms.Panel _floor;
    private readonly WinForms.Panel _sidebar;
    private readonly PanelHead _treeHead;
    private readonly TuckAway _tuck;
    private int _sideWidth;
    private bool _naming;
    private readonly WinForms.StatusStrip _status;
    private readonly WinForms.ToolStripStatusLabel _state;
    private readonly WinForms.ToolStripStatusLabel _license;
    private readonly WinForms.Label _welcome;
    private readonly WinForms.Timer _housekeeping;
    private WinForms.ToolStripMenuItem _filesItem;
    private WinForms.ToolStripMenuItem _treeItem;
    private readonly WinForms.ContextMenuStrip _tabMenu;
    private SessionView? _menuTab;
    private bool _syncing;
    private long _clickedTwice;
    private bool _settled;
    internal const string Dragged = "Welradex.Remote.DatabaseNode";
    private readonly HashSet<DatabaseView> _fresh;
    private const string MovedItem = "Welradex.Remote.TreeItem";
    private const string MovedScript = "Welradex.Remote.Script";
    private readonly Dictionary<string, string> _refused;
    private readonly HashSet<string> _reading;
    private readonly Dictionary<Guid, NotesWindow> _notesWindows;
    private readonly WinForms.Timer _hoverWait;
    private readonly WinForms.Timer _cardWatch;
    private NoteCard? _card;
    private WinForms.TreeNode? _hovered;
    private Rectangle _cardRow;
    private long _awaySince;
    private readonly WinForms.ToolStripStatusLabel _updateNote;
    private readonly WinForms.ToolStripStatusLabel _updateLink;
    private readonly WinForms.Timer _updateNoteGoes;
    private Action? _updateChoice;
    private bool _restartAfterAbout;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint GetItem(nint window, int message, nint wParam, ref TreeItemState item);

    public MainForm(AppServices services)
    {
        _services = services;
        _tree = new SessionTree { Dock = WinForms.DockStyle.Fill, HideSelection = false, BorderStyle = WinForms.BorderStyle.None, ShowLines = false, FullRowSelect = true, LabelEdit = true };
        _tabs = new TabStrip();
        _content = new WinForms.Panel { Dock = WinForms.DockStyle.Fill };
        _split = new SplitPanes { Dock = WinForms.DockStyle.Fill, FixedPanel = WinForms.FixedPanel.Panel1 };
        _floor = new WinForms.Panel { Dock = WinForms.DockStyle.Fill };
        _sidebar = new WinForms.Panel { Dock = WinForms.DockStyle.Fill };
        _treeHead = new PanelHead("Sessions");
        _sideWidth = Ui.Px(230);
        _status = new WinForms.StatusStrip { SizingGrip = true };
        _state = new WinForms.ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        _license = new WinForms.ToolStripStatusLabel { IsLink = true, LinkBehavior = WinForms.LinkBehavior.HoverUnderline };
        _welcome = new WinForms.Label { Dock = WinForms.DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        // A one-minute tick polls for backups.
        _housekeeping = new WinForms.Timer { Interval = 60_000 };
        _fresh = new HashSet<DatabaseView>();
        _refused = new Dictionary<string, string>(StringComparer.Ordinal);
        _reading = new HashSet<string>(StringComparer.Ordinal);
        _notesWindows = new Dictionary<Guid, NotesWindow>();
        // Half a second of hover passes before a note card shows; the card is checked every 100 ms
        // once it is up.
        _hoverWait = new WinForms.Timer { Interval = 500 };
        _cardWatch = new WinForms.Timer { Interval = 100 };
        _updateNote = new WinForms.ToolStripStatusLabel { Visible = false };
        _updateLink = new WinForms.ToolStripStatusLabel { IsLink = true, LinkBehavior = WinForms.LinkBehavior.HoverUnderline, Visible = false };
        _updateNoteGoes = new WinForms.Timer { Interval = 60_000 };

        Ui.BeginInit(this, "Welradex Remote", 1180, 760, false);
        StartPosition = WinForms.FormStartPosition.WindowsDefaultLocation;
        MinimumSize = new Size(640, 400);
        KeyPreview = true;

        _welcome.Text =
            "No session is open.\r\n\r\n" +
            "Double-click a saved session on the left, or press Ctrl+Shift+Q for Quick Connect and Ctrl+Shift+N for a new session.";
        _welcome.ForeColor = Ui.Muted;
        _content.Controls.Add(_welcome);

        var right = new WinForms.Panel { Dock = WinForms.DockStyle.Fill };
        right.Controls.Add(_content);
        right.Controls.Add(_tabs);
        _sidebar.Controls.Add(_tree);
        _sidebar.Controls.Add(_treeHead);
        _split.Panel1.Controls.Add(_sidebar);
        _split.Panel2.Controls.Add(right);
        _split.Panel1MinSize = Ui.Px(120);
        _floor.Controls.Add(_split);

        _tuck = new TuckAway(_floor, _sidebar, false, "Sessions", true, PinTree, () => _sideWidth, false, null)
        {
            Hold = () => _tree.IsEditing,
        };
        _treeHead.PinPressed += () => PinTree(!TreePinned);
        // The pinned state is saved whenever it changes, and PinTree also saves, so a pin through
        // PinTree is written twice.
        _tuck.PinnedChanged += () => _services.Save(_services.Settings with { ShowSessionTree = TreePinned });

        _state.ForeColor = Ui.Muted;
        _license.ActiveLinkColor = _license.VisitedLinkColor = Ui.Accent;
        _license.LinkColor = Ui.Accent;
        _status.Items.Add(_state);
        _status.Items.Add(_license);
        _license.Click += (_, _) => ShowLicense();

        Controls.Add(_floor);
        Controls.Add(_status);
        var menu = BuildMenu();
        MainMenuStrip = menu;
        Controls.Add(menu);

        // The result of Find is used without a null check, so the id passed in must name a saved
        // session.
        _services.OpenSession = id => Open(_services.Sessions.Find(id)!);
        _services.EditRemote = (profile, kind) => new RemoteEditDialog(profile, kind).ShowModal(this);
        _services.OpenTab = profile => Open(profile);

        _tabs.SelectionChanged += ShowSelected;
        _tabs.CloseRequested += Close;
        _tabs.NewRequested += QuickConnect;

        _tree.NodeMouseDoubleClick += (_, e) => { if (e.Node?.Tag is SessionProfile) OpenSelected(); };
        WireDatabases();
        WireUpdates();

        _tree.KeyDown += TreeKey;
        _tree.BeforeLabelEdit += (_, e) =>
        {
            // Stopping the hover timer and hiding the card keeps a note card from covering the
            // label editor while a name is typed.
            _naming = true;
            _hoverWait.Stop(); HideCard();
        };
        _tree.AfterLabelEdit += (_, e) =>
        {
            _naming = false;
            // An empty or null label cancels the edit, so a session or folder can never be saved
            // with a blank name.
            if (e.Label is { Length: > 0 })
            {
                // Renaming a session to the same name saves nothing, but the tree still refreshes
                // below.
                if (e.Node.Tag is SessionProfile profile && !string.Equals(profile.Name, e.Label, StringComparison.Ordinal))
                {
                    _services.Save(profile with { Name = e.Label });
                }
                else if (e.Node.Tag is Folder f) _services.Save(f with { Name = e.Label });
                else { e.CancelEdit = true; return; }
                RefreshTree();
            }
            else e.CancelEdit = true;
        };
        _tree.AfterCollapse += (_, _) => SetFolderHead("Sessions");
        _tree.MouseDown += (_, e) => _tree.SetMenu(e.Button == WinForms.MouseButtons.Right);

        _tree.BeforeCollapse += (_, e) =>
        {
            // Only a non-root folder that directly holds at least one session is kept open; the
            // root and empty folders collapse normally.
            if (e.Node?.Tag is not Folder folder || folder.Id == Folders.Root || Flat.Sorted<SessionProfile>(_services.Sessions.All.Where(s => s.FolderId == folder.Id)).Length == 0) return;
            // The node is held before the collapse is cancelled, so the folder stays expanded and
            // the hold runs instead.
            Hold(e.Node);
            e.Cancel = true;
        };
        _tree.AfterExpand += (_, e) =>
        {
            if (e.Node?.Tag is not Folder folder) return;
            var key = folder.Id.ToString();
            ForgetRefusal(key);
        };
        // Only a left click on the node that WoundRange accepts loads more items, using the
        // parent's and grandparent's tags.
        _tree.NodeMouseClick += (_, e) => { if (e.Button != WinForms.MouseButtons.Left) return; if (WoundRange(e.Node)) FillMore(e.Node!.Parent?.Parent?.Tag, e.Node.Parent!.Tag); };
        _tree.ContextMenuStrip = SessionMenu(null);
        // The tab menu reads _menuTab, which MenuRequested sets just before showing it, so the
        // menu must only be shown through that handler.
        _tabMenu = SessionMenu(() => _menuTab!);
        _tabs.MenuRequested += (tab, point) => { _menuTab = tab; _tabMenu.Show(_tabs, point); };
        _tree.ImageList = Glyphs.Sessions();
        _tree.ItemHeight = Ui.Px(22);

        WireNotes();

        _services.Sessions.Changed += RefreshTree;
        _services.License.Changed += ShowLicenseState;
        _housekeeping.Tick += (_, _) => _services.Backup.Poll();
        _housekeeping.Start();

        Ui.EndInit(this);
        RestorePlacement();
        RefreshTree();
        ShowLicenseState();
        ShowSelected();

        // The tree is pinned only after EndInit and the first refresh, so its pinned state is
        // applied to a laid-out form.
        _tuck.Pin(_services.Settings.ShowSessionTree);
    }

    private void PinTree(bool pinned)
    {
        _tuck.Pin(pinned);
        _services.Save(_services.Settings with { ShowSessionTree = pinned });
    }

    internal bool TreePinned { get => _tuck.Pinned; set => PinTree(value); }
    internal bool TreeOut => _tuck.Out;

    internal string Placed => $"floor {_floor.ClientSize.Width}x{_floor.ClientSize.Height}, split {_split.Bounds.Left}+{_split.Bounds.Width}, tabs {_split.Panel2.Left}+{_split.Panel2.Width} (in it {_content.Width}), list {_sidebar.Left}+{_sidebar.Width}";

    internal void ShowTreeFromStrip(bool show) { if (show) _tuck.Pop(); else _tuck.Tuck(); }

    public TabStrip TabsForTest => _tabs;

    private AutomationForm? _automation;

    /// <summary>
    /// In headless mode the form shows without taking focus.
    /// </summary>
    protected override bool ShowWithoutActivation => Dialogs.Headless;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
        // SplitterDistance needs a window handle, so the sidebar width is applied here rather than
        // in the constructor.
        if (_tuck.Pinned) _split.SplitterDistance = Ui.Px(230);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Temporary sessions and those the services do not show are skipped even when marked to
        // connect on startup.
        foreach (var profile in _services.Sessions.All.Where(s => s.ConnectOnStartup && !s.Temporary && _services.Shows(s)))
        {
            Open(profile, false, false);
        }
        // Scheduled licence work starts only after the startup sessions have begun to open; async
        // void means a fault here is not caught by any caller.
        await _services.License.RunScheduledAsync();
    }

    private WinForms.MenuStrip BuildMenu()
    {
        var menu = new WinForms.MenuStrip();
        WinForms.ToolStripMenuItem? recent = null;

        var file = new WinForms.ToolStripMenuItem("&File");
        file.DropDownItems.Add(Item("&Quick Connect...", Keys.Control | Keys.Shift | Keys.Q, QuickConnect));
        file.DropDownItems.Add(Item("&New connection...", Keys.Control | Keys.Shift | Keys.N, NewConnection));
        file.DropDownItems.Add(Item("New &folder...", Keys.None, NewFolder));
        file.DropDownItems.Add(new WinForms.ToolStripSeparator());
        var imports = new WinForms.ToolStripMenuItem("&Import");
        imports.DropDownItems.Add(Item("Welradex &Backup...", Keys.None, Import));
        imports.DropDownItems.Add(Item("From &Navicat...", Keys.None, ImportFromNavicat));
        imports.DropDownItems.Add(Item("From &SecureCRT...", Keys.None, ImportFromSecureCrt));
        file.DropDownItems.Add(imports);
        file.DropDownItems.Add(Item("&Export a backup...", Keys.None, Export));
        file.DropDownItems.Add(new WinForms.ToolStripSeparator());
        recent = new WinForms.ToolStripMenuItem("&Recent");
        recent.DropDownOpening += (_, _) => FillRecent(recent);
        file.DropDownItems.Add(recent);
        file.DropDownItems.Add(new WinForms.ToolStripSeparator());
        file.DropDownItems.Add(Item("E&xit", Keys.Alt | Keys.F4, Close));

        var edit = new WinForms.ToolStripMenuItem("&Edit");
        edit.DropDownItems.Add(Item("&Copy", Keys.Control | Keys.Shift | Keys.C, Copy));
        edit.DropDownItems.Add(Item("&Paste", Keys.Control | Keys.Shift | Keys.V, Paste));
        edit.DropDownItems.Add(Item("Select &all", Keys.Control | Keys.Shift | Keys.A, SelectAllText));
        edit.DropDownItems.Add(new WinForms.ToolStripSeparator());
        edit.DropDownItems.Add(Item("&Find...", Keys.Control | Keys.Shift | Keys.F, Find));
        edit.DropDownItems.Add(Item("Clear &scrollback", Keys.Control | Keys.Shift | Keys.K, ClearScrollback));
        edit.DropDownItems.Add(Item("&Reset terminal", Keys.None, ResetTerminal));
        edit.DropDownItems.Add(new WinForms.ToolStripSeparator());
        edit.DropDownItems.Add(Item("Pr&eferences...", Keys.Control | Keys.Oemcomma, Preferences));

        var view = new WinForms.ToolStripMenuItem("&View");
        _treeItem = Item("&Sessions", Keys.Control | Keys.Shift | Keys.S, () => _tuck.Toggle());
        _filesItem = Item("&File manager", Keys.Control | Keys.Shift | Keys.M, OpenFile);
        var serverItem = Item("Ser&ver", Keys.Control | Keys.Shift | Keys.I, OpenServer);
        view.DropDownItems.Add(_treeItem);
        view.DropDownItems.Add(_filesItem);
        view.DropDownItems.Add(serverItem);
        view.DropDownItems.Add(new WinForms.ToolStripSeparator());
        // Zoom items carry only display text and no Tag, so Ctrl++, Ctrl+- and Ctrl+0 are not
        // routed by ProcessCmdKey and must be handled elsewhere.
        view.DropDownItems.Add(new WinForms.ToolStripMenuItem("Zoom &in", null, (_, _) => ApplyZoom(_services.Settings.FontSize + 1)) { ShortcutKeyDisplayString = "Ctrl++" });
        view.DropDownItems.Add(new WinForms.ToolStripMenuItem("Zoom &out", null, (_, _) => ApplyZoom(_services.Settings.FontSize - 1)) { ShortcutKeyDisplayString = "Ctrl+-" });
        view.DropDownItems.Add(new WinForms.ToolStripMenuItem("&Reset zoom", null, (_, _) => ApplyZoom(0)) { ShortcutKeyDisplayString = "Ctrl+0" });
        view.DropDownItems.Add(new WinForms.ToolStripSeparator());
        view.DropDownItems.Add(Item("&Next tab", Keys.Control | Keys.Tab, _tabs.SelectNext));
        view.DropDownItems.Add(Item("&Previous tab", Keys.Control | Keys.Shift | Keys.Tab, _tabs.SelectPrevious));
        view.DropDownOpening += (_, _) => { _treeItem.Checked = TreeOut; _filesItem.Checked = Current is FileView; serverItem.Checked = Current is ServerView; };

        var sessionMenu = new WinForms.ToolStripMenuItem("&Session");
        sessionMenu.DropDownItems.Add(Item("&Reconnect", Keys.Control | Keys.Shift | Keys.R, () => Current?.Reconnect()));
        sessionMenu.DropDownItems.Add(Item("&Disconnect", Keys.Control | Keys.Shift | Keys.D, () => Current?.Disconnect()));
        sessionMenu.DropDownItems.Add(Item("D&uplicate tab", Keys.Control | Keys.Shift | Keys.T, () => DuplicateCurrent()));
        var terminalHere = Item("New &terminal in this tab", Keys.None, () => { if (Current is ServerView server) server.OpenFromTab(); });
        sessionMenu.DropDownItems.Add(terminalHere);
        var editorHere = Item("Open the &editor on this session", Keys.None, () => { if (Current is ServerView server) server.OpenFromTab(); });
        sessionMenu.DropDownItems.Add(editorHere);
        sessionMenu.DropDownOpening += (_, _) =>
        {
            // The terminal item's text is chosen from the editor item's text before that text is
            // rewritten on the next line, so the order of these two assignments matters.
            terminalHere.Text = editorHere.Text == "Open an e&xisting editor in this session" ? "New &terminal in this session" : "New &terminal in this tab";
            editorHere.Text = editorHere.Text == "Open an e&xisting editor in this session" ? "Open an e&xisting editor in this session" : "Open the &editor on this session";
        };
        sessionMenu.DropDownItems.Add(Item("Send files with &ZMODEM...", Keys.None, () => (Current as SshView)?.SendFilesWithZmodem()));
        sessionMenu.DropDownItems.Add(Item("Send Ctrl+Alt+Del (VNC)", Keys.None, () => (Current as VncView)?.SendCtrlAltDel()));
        sessionMenu.DropDownItems.Add(Item("N&otes...", Keys.Control | Keys.Shift | Keys.J, ShowNotes));
        sessionMenu.DropDownItems.Add(new WinForms.ToolStripSeparator());
        sessionMenu.DropDownItems.Add(Item("&Close tab", Keys.Control | Keys.Shift | Keys.W, () => { if (Current is not null) Close(Current); }));

        var tools = new WinForms.ToolStripMenuItem("&Tools");
        tools.DropDownItems.Add(Item("&Scripts and batches...", Keys.Control | Keys.Shift | Keys.B, ShowAutomation));
        tools.DropDownItems.Add(Item("&Run a script on this session...", Keys.Control | Keys.Shift | Keys.E, RunScriptHere));

        var help = new WinForms.ToolStripMenuItem("&Help");
        help.DropDownItems.Add(Item("License &agreement", Keys.None, ShowLicenseTerms));
        help.DropDownItems.Add(Item("&Third-party notices", Keys.None, ShowNotices));
        help.DropDownItems.Add(new WinForms.ToolStripSeparator());
        help.DropDownItems.Add(Item("Open the &data folder", Keys.None, () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _services.Store.Directory, UseShellExecute = true })));
        help.DropDownItems.Add(new WinForms.ToolStripSeparator());
        help.DropDownItems.Add(Item("&About Welradex Remote", Keys.None, ShowAbout));

        menu.Items.AddRange([file, edit, view, sessionMenu, tools, help]);
        return menu;
    }

    private static WinForms.ToolStripMenuItem Item(string text, Keys shortcut, Action action)
    {
        // The shortcut is stored in Tag rather than ShortcutKeys, so the menu never handles it
        // itself; ProcessCmdKey matches the Tag and is the only place shortcuts fire.
        var item = new WinForms.ToolStripMenuItem(text, null, (_, _) => action());
        if (shortcut != Keys.None)
        {
            // Only the display text is set; a shortcut of Keys.None leaves the item with no Tag,
            // so ProcessCmdKey never matches it.
            item.ShortcutKeyDisplayString = new WinForms.KeysConverter().ConvertToString(shortcut);
            item.Tag = shortcut;
        }
        return item;
    }

    /// <summary>
    /// Shortcuts belong to one place, the menu, and the key goes to whoever has
    /// the focus. Route by the shortcut itself; Alt+F4 is left to the window.
    /// </summary>
    protected override bool ProcessCmdKey(ref WinForms.Message msg, Keys keyData)
    {
        // A lone modifier is not a shortcut; passing it straight on skips the menu walk on every
        // Shift, Ctrl or Alt press.
        var bare = keyData is Keys.None or Keys.Shift or Keys.Control or Keys.Alt;
        if (bare) return base.ProcessCmdKey(ref msg, keyData);
        foreach (var menu in MainMenuStrip!.Items.OfType<WinForms.ToolStripMenuItem>())
            foreach (var item in menu.DropDownItems.OfType<WinForms.ToolStripMenuItem>())
                if (item.Tag is Keys shortcut && shortcut == keyData && shortcut != (Keys.Alt | Keys.F4))
                {
                    // PerformClick runs the same handler a mouse click would, so a shortcut and
                    // the menu always do the same thing whichever control has focus.
                    item.PerformClick();
                    return true;
                }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private SessionView? Current => _tabs.Selected;
    private TerminalControl? Terminal => (Current as SshView)?.Terminal;

    /// <summary>
    /// The tab in front decides the command: an editor tab's own buffer, or a
    /// terminal's, whichever is showing.
    /// </summary>
    private void InFront(Action<FileEditor> file, Action<TerminalControl> terminal)
    {
        // An editor tab wins over a terminal; when the tab in front is neither, or the editor has
        // no open document, neither action runs.
        if (Current is EditorView ev && ev.Current is { } document) file(document.Editor);
        else if (Terminal is { } control) terminal(control);
    }
}
