/*
 * Builds the main window: a session tree in a foldable left pane beside a tab strip whose selected
 * tab fills the content area, with a status strip and a menu bar. The constructor creates the
 * controls, nests them as floor, split, then sidebar and right panel, and hands the shared
 * services callbacks for reusing an open SSH connection, opening a tab and editing a remote file.
 * It then wires tree, tab, license and session events before restoring placement and refreshing.
 * Menu items keep their shortcut in Tag, and ProcessCmdKey runs the matching item whichever
 * control has focus. Edit and view commands act on the selected tab, chosen by its concrete kind.
 */
using System.Drawing;
using Remote.Files;
using Remote.Licensing;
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
    /// <summary>
    /// Width handed to the tuck-away through its width callback; it starts at Ui.Px(230).
    /// </summary>
    private int _sideWidth;
    /// <summary>
    /// True only between BeforeLabelEdit accepting an edit and AfterLabelEdit; the tuck-away reads
    /// it through Hold.
    /// </summary>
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
    /// <summary>
    /// When true, BeforeExpand lets every expansion through, whatever the double-click timing.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Environment.TickCount64 of the last multi-click mouse-down on the tree, or 0 after a single
    /// click.
    /// </summary>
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
    private static extern nint GetItem(nint window, int message, nint wParam, ref SessionTree.TreeItem item);

    public MainForm(AppServices services)
    {
        _services = services;
        _tree = new SessionTree
        {
            Dock = WinForms.DockStyle.Fill, HideSelection = false, BorderStyle = WinForms.BorderStyle.None, ShowLines = false, FullRowSelect = true, LabelEdit = true,
            PathSeparator = "/", ShowNodeToolTips = true, ShowRootLines = false,
        };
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
        // One hour is 3,600,000 ms, which fits in the int that Interval takes.
        _housekeeping = new WinForms.Timer { Interval = (int)TimeSpan.FromHours(1).TotalMilliseconds };
        _fresh = new HashSet<DatabaseView>();
        // Both collections compare keys ordinally, so keys differing only in case stay separate
        // entries.
        _refused = new Dictionary<string, string>(StringComparer.Ordinal);
        _reading = new HashSet<string>(StringComparer.Ordinal);
        _notesWindows = new Dictionary<Guid, NotesWindow>();
        _hoverWait = new WinForms.Timer { Interval = 500 };
        _cardWatch = new WinForms.Timer { Interval = 100 };
        _updateNote = new WinForms.ToolStripStatusLabel { Visible = false };
        _updateLink = new WinForms.ToolStripStatusLabel { IsLink = true, LinkBehavior = WinForms.LinkBehavior.HoverUnderline, Visible = false };
        // 60,000 ms is one minute.
        _updateNoteGoes = new WinForms.Timer { Interval = 60_000 };

        Ui.BeginInit(this, "Welradex Remote", 1180, 760, false);
        StartPosition = WinForms.FormStartPosition.WindowsDefaultLocation;
        MinimumSize = new Size(640, 400);
        // Lets the form see key events before the focused control does.
        KeyPreview = true;

        _welcome.Text =
            "No session is open.\r\n\r\n" +
            "Double-click a saved session on the left, or press Ctrl+Shift+Q for Quick Connect and Ctrl+Shift+N for a new session.";
        _welcome.ForeColor = Ui.Muted;
        _content.Controls.Add(_welcome);

        // Docked children are laid out from the last one added, so the tab strip and the tree's
        // head claim their edges before the Fill panel added ahead of them takes the rest.
        var right = new WinForms.Panel { Dock = WinForms.DockStyle.Fill };
        right.Controls.Add(_content);
        right.Controls.Add(_tabs);
        _sidebar.Controls.Add(_tree);
        _sidebar.Controls.Add(_treeHead);
        _split.Panel1.Controls.Add(_sidebar);
        _split.Panel2.Controls.Add(right);
        _split.Panel1MinSize = Ui.Px(120);
        _floor.Controls.Add(_split);

        // Pinned, the tree stands in the split's left pane; let go of, the pane folds away.
        _tuck = new TuckAway(_floor, _sidebar, false, "Sessions", true, standing =>
        {
            if (standing) _split.Panel1.Controls.Add(_sidebar);
            _split.Panel1Collapsed = !standing;
        }, () => _sideWidth, false, null)
        {
            // Reports true for the whole time a tree label is being edited.
            Hold = () => _naming,
        };
        _treeHead.PinPressed += () => PinTree(!TreePinned);
        // Pinning by any route saves settings: the record copy changes only ShowSessionTree.
        _tuck.PinnedChanged += () => _services.Save(_services.Settings with { ShowSessionTree = TreePinned });

        _state.ForeColor = Ui.Muted;
        _license.ActiveLinkColor = _license.VisitedLinkColor = Ui.Accent;
        _license.LinkColor = Ui.Accent;
        _status.Items.Add(_state);
        _status.Items.Add(_license);
        _license.Click += (_, _) => ShowAbout();

        // Added after the floor, the status strip and the menu dock first, and the floor fills
        // what is left between them.
        Controls.Add(_floor);
        Controls.Add(_status);
        var menu = BuildMenu();
        MainMenuStrip = menu;
        Controls.Add(menu);

        // The connection of a session's SSH tab that is open already, for another tab to go
        // through rather than signing in again.
        _services.OpenSession = id => _tabs.Tabs.OfType<SshView>().FirstOrDefault(tab => tab.Profile.Id == id)?.Session;
        _services.OpenTab = profile => Open(profile);
        // Returns false when OpenEditorOver gives back no editor tab; otherwise the editor opens
        // the path once its connection is up, and the call returns true.
        _services.EditRemote = (ssh, path) => { if (OpenEditorOver(ssh) is not EditorView editor) return false; editor.OpenOnceConnected(path); return true; };

        _tabs.SelectionChanged += ShowSelected;
        _tabs.CloseRequested += Close;
        _tabs.NewRequested += QuickConnect;

        WireDatabases();
        WireUpdates();

        // Dispatch goes by the node's Tag type; a database node opens only when it names a table,
        // so schema-level nodes just toggle.
        _tree.NodeMouseDoubleClick += (_, e) =>
        {
            if (e.Node?.Tag is SessionProfile session) { Open(session, false, true); return; }
            if (e.Node?.Tag is DatabaseNode table && table.Table != null) { OpenTable(table); return; }
            if (e.Node?.Tag is ScriptNode script) { OpenScript(script); return; }
            if (e.Node?.Tag is RoutineNode routine) OpenRoutine(routine);
        };
        // Enter opens sessions, tables and scripts; the Delete check on a script node must come
        // before the general Delete, which passes any tag, null included, to DeleteChosen.
        _tree.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && _tree.SelectedNode?.Tag is SessionProfile session) { e.SuppressKeyPress = true; Open(session, false, true); return; }
            if (e.KeyCode == Keys.Enter && _tree.SelectedNode?.Tag is DatabaseNode table && table.Table != null) { e.SuppressKeyPress = true; OpenTable(table); return; }
            if (e.KeyCode == Keys.Enter && _tree.SelectedNode?.Tag is ScriptNode script) { e.SuppressKeyPress = true; OpenScript(script); return; }
            if (e.KeyCode == Keys.Delete && _tree.SelectedNode?.Tag is ScriptNode userScript) { DeleteSqlScript(userScript); return; }
            if (e.KeyCode == Keys.Delete) { DeleteChosen(_tree.SelectedNode?.Tag); return; }
            if (e.KeyCode == Keys.F2 && _tree.SelectedNode is { } node && Renamable(node.Tag)) { e.SuppressKeyPress = true; node.BeginEdit(); }
        };
        _tree.BeforeLabelEdit += (_, e) =>
        {
            // CancelEdit becomes the negation of Renamable and _naming its negation again: a
            // renamable tag gives CancelEdit false and _naming true, which also hides any hover
            // card.
            _naming = !(e.CancelEdit = !Renamable(e.Node?.Tag));
            if (_naming) HideCard();
        };
        _tree.AfterLabelEdit += (_, e) =>
        {
            _naming = false;
            string? typed = e.Label;
            object? tag = e.Node?.Tag;
            // A null Label means the edit was cancelled, so the old text stays.
            if (typed == null || e.Node == null) return;
            // The tree keeps its old text; Renamed receives the captured tag and the trimmed text,
            // for example "  prod db " becomes "prod db", through Ui.Post rather than inside this
            // handler.
            e.CancelEdit = true;
            Ui.Post(this, () => Renamed(tag, typed.Trim()));
        };
        _tree.BeforeCollapse += (_, e) =>
        {
            KeepFolders(e.Node);
            CloseShut(e.Node);
        };
        _tree.MouseDown += (_, e) => _clickedTwice = e.Clicks > 1 ? Environment.TickCount64 : 0;
        // Cancels the expand a double-click would cause on a database session that already has a
        // tab: a double-click at tick 10,000 and expand at 10,300 gives 300 < 700, so it is
        // cancelled; after a single click the stored 0 makes the gap huge.
        _tree.BeforeExpand += (s, e) =>
        {
            if (!_syncing && Environment.TickCount64 - _clickedTwice < 700 &&
                e.Node?.Tag is SessionProfile { DatabaseKind: not null } database &&
                _tabs.Tabs.Any(tab => tab.Profile.Id == database.Id)) e.Cancel = true;
        };
        _tree.AfterExpand += (_, e) => KeepFolders(e.Node);
        // Selecting on every button makes a right-click's context menu act on the clicked node;
        // only a left click lists its objects.
        _tree.NodeMouseClick += (_, e) =>
        {
            _tree.SelectedNode = e.Node;
            if (e.Button == MouseButtons.Left)
            {
                ListObjects(e.Node);
            }
        };
        _tree.ContextMenuStrip = ObjectMenu(null);
        // The tab menu reads _menuTab, which MenuRequested sets just before showing it; the tree's
        // menu gets null instead.
        _tabMenu = ObjectMenu(() => _menuTab!);
        _tabs.MenuRequested += (tab, point) => { _menuTab = tab; _tabMenu.Show(_tabs, point); };
        _tree.ImageList = Glyphs.Sessions();
        _tree.ItemHeight = Ui.Px(22);

        WireNotes();

        // Both events may fire off the UI thread, so the tree and license text are redrawn through
        // Ui.Post.
        services.License.Changed += () => Ui.Post(this, () => { RefreshTree(); ShowLicenseState(); });
        services.Sessions.Changed += () => Ui.Post(this, () => { RefreshTree(); ShowLicenseState(); });
        // Repeats the scheduled license work each hour after the first run in OnShown.
        _housekeeping.Tick += async (_, _) => await services.License.RunScheduledAsync();
        _housekeeping.Start();

        // Placement is restored before the tree and status are filled, and the saved pin state is
        // applied last, after the layout exists.
        Ui.EndInit(this);
        RestorePlacement();
        RefreshTree();
        ShowLicenseState();
        ShowSelected();

        _tuck.Pin(_services.Settings.ShowSessionTree);
    }

    /// <summary>
    /// Pins or unpins the tree and stores the choice in settings; the TreePinned setter goes
    /// through here too.
    /// </summary>
    private void PinTree(bool pinned)
    {
        _tuck.Pin(pinned);
        _services.Save(_services.Settings with { ShowSessionTree = pinned });
    }

    internal bool TreePinned { get => _tuck.Pinned; set => PinTree(value); }
    internal bool TreeOut => _tuck.Out;

    /// <summary>
    /// A one-line layout description, for example "floor 1000x700, split 0+1000, tabs 234+766 (in
    /// it 766), list 0+230".
    /// </summary>
    internal string Placed => $"floor {_floor.ClientSize.Width}x{_floor.ClientSize.Height}, split {_split.Bounds.Left}+{_split.Bounds.Width}, tabs {_split.Panel2.Left}+{_split.Panel2.Width} (in it {_content.Width}), list {_sidebar.Left}+{_sidebar.Width}";

    internal void ShowTreeFromStrip(bool show) { if (show) _tuck.Pop(); else _tuck.Tuck(); }

    public TabStrip TabsForTest => _tabs;

    private AutomationForm? _automation;

    /// <summary>
    /// Headless dialogs make the window show without taking focus.
    /// </summary>
    protected override bool ShowWithoutActivation => Dialogs.Headless;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
        // The splitter distance needs a created handle; it is set only when pinned, to the same
        // Ui.Px(230) as the starting _sideWidth.
        if (_tuck.Pinned) _split.SplitterDistance = Ui.Px(230);
    }

    /// <summary>
    /// Opens each startup session that is saved and shown, without duplicating, then runs the
    /// license work once; async void suits an event override.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        foreach (var profile in _services.Sessions.All.Where(s => s.ConnectOnStartup && !s.Temporary && _services.Shows(s)))
        {
            Open(profile, false, false);
        }
        await _services.License.RunScheduledAsync();
    }

    /// <summary>
    /// Items built with Item carry their shortcut in Tag for ProcessCmdKey, which scans only the
    /// first level of each top menu, so items in the Import and Recent submenus take no shortcut.
    /// </summary>
    private WinForms.MenuStrip BuildMenu()
    {
        var menu = new WinForms.MenuStrip();

        var file = new WinForms.ToolStripMenuItem("&File");
        file.DropDownItems.Add(Item("&Quick Connect...", Keys.Control | Keys.Shift | Keys.Q, QuickConnect));
        file.DropDownItems.Add(Item("&New connection...", Keys.Control | Keys.Shift | Keys.N, () => NewSession(null, null)));
        file.DropDownItems.Add(Item("New &folder...", Keys.None, () => NewFolder(_tree.SelectedNode?.Tag)));
        file.DropDownItems.Add(new WinForms.ToolStripSeparator());
        var imports = new WinForms.ToolStripMenuItem("&Import");
        imports.DropDownItems.Add(Item("Welradex &Backup...", Keys.None, Import));
        imports.DropDownItems.Add(Item("From &Navicat...", Keys.None, ImportFromNavicat));
        imports.DropDownItems.Add(Item("From &SecureCRT...", Keys.None, ImportFromSecureCrt));
        file.DropDownItems.Add(imports);
        file.DropDownItems.Add(Item("&Export a backup...", Keys.None, Export));
        file.DropDownItems.Add(new WinForms.ToolStripSeparator());
        var recent = new WinForms.ToolStripMenuItem("&Recent");
        // Rebuilt on each opening from up to ten recent sessions that Shows accepts; temporary
        // ones read "(not saved)", and with none left a disabled placeholder goes back in.
        recent.DropDownOpening += (_, _) =>
        {
            recent.DropDownItems.Clear();
            foreach (SessionProfile session in _services.Sessions.Recent(10).Where(_services.Shows))
                recent.DropDownItems.Add(session.DisplayName + (session.Temporary ? " (not saved)" : ""), null, (_, _) => Open(session, false, false));
            if (recent.DropDownItems.Count == 0) recent.DropDownItems.Add("(none yet)").Enabled = false;
        };
        // A submenu that has no items shows no arrow, so the placeholder is there from the start.
        recent.DropDownItems.Add("(none yet)").Enabled = false;
        file.DropDownItems.Add(recent);
        file.DropDownItems.Add(new WinForms.ToolStripSeparator());
        // Alt+F4 appears on the item, but ProcessCmdKey skips it and leaves the key to the window.
        file.DropDownItems.Add(Item("E&xit", Keys.Alt | Keys.F4, Close));

        var edit = new WinForms.ToolStripMenuItem("&Edit");
        edit.DropDownItems.Add(Item("&Copy", Keys.Control | Keys.Shift | Keys.C, () => InFront(editor => editor.Copy(), terminal => terminal.Copy())));
        edit.DropDownItems.Add(Item("&Paste", Keys.Control | Keys.Shift | Keys.V, () => InFront(editor => editor.Paste(), terminal => terminal.Paste())));
        edit.DropDownItems.Add(Item("Select &all", Keys.Control | Keys.Shift | Keys.A, () => InFront(editor => editor.SelectAll(), terminal => terminal.SelectAll())));
        edit.DropDownItems.Add(new WinForms.ToolStripSeparator());
        // An editor tab opens find with false and an SSH tab with true; other tabs do nothing.
        edit.DropDownItems.Add(Item("&Find...", Keys.Control | Keys.Shift | Keys.F, () =>
        {
            if (Current is EditorView editor) editor.ShowFind(false);
            else (Current as SshView)?.ShowFind(true);
        }));
        // Terminal is null unless an SSH tab is in front, so these do nothing elsewhere.
        edit.DropDownItems.Add(Item("Clear &scrollback", Keys.Control | Keys.Shift | Keys.K, () => Terminal?.ClearScrollback()));
        edit.DropDownItems.Add(Item("&Reset terminal", Keys.None, () => Terminal?.ResetTerminal()));
        edit.DropDownItems.Add(new WinForms.ToolStripSeparator());
        edit.DropDownItems.Add(Item("Pr&eferences...", Keys.Control | Keys.Oemcomma, Preferences));

        var view = new WinForms.ToolStripMenuItem("&View");
        _treeItem = Item("&Sessions", Keys.Control | Keys.Shift | Keys.S, () => PinTree(!_tuck.Pinned));
        // Toggles the file pane of an SSH or local editor tab; the View menu disables it for other
        // tabs.
        _filesItem = Item("&File manager", Keys.Control | Keys.Shift | Keys.M, () =>
        {
            if (Current is SshView ssh) ssh.ShowFiles(!ssh.FilesShown);
            else if (Current is EditorView local) local.ShowFiles(!local.FilesShown);
        });
        var serverItem = Item("Ser&ver", Keys.Control | Keys.Shift | Keys.I, () => { if (Current is SshView ssh) ssh.ShowServer(!ssh.ServerShown); });
        view.DropDownItems.Add(_treeItem);
        view.DropDownItems.Add(_filesItem);
        view.DropDownItems.Add(serverItem);
        view.DropDownItems.Add(new WinForms.ToolStripSeparator());
        // The zoom items have real shortcut keys, so the menu takes Ctrl++, Ctrl+- and Ctrl+0 for
        // every kind of tab; a terminal zooms with the same keys of its own.
        view.DropDownItems.Add(new WinForms.ToolStripMenuItem("Zoom &in", null, (_, _) => Zoom(1), Keys.Control | Keys.Oemplus) { ShortcutKeyDisplayString = "Ctrl++" });
        view.DropDownItems.Add(new WinForms.ToolStripMenuItem("Zoom &out", null, (_, _) => Zoom(-1), Keys.Control | Keys.OemMinus) { ShortcutKeyDisplayString = "Ctrl+-" });
        view.DropDownItems.Add(new WinForms.ToolStripMenuItem("&Reset zoom", null, (_, _) => Zoom(0), Keys.Control | Keys.D0) { ShortcutKeyDisplayString = "Ctrl+0" });
        view.DropDownItems.Add(new WinForms.ToolStripSeparator());
        view.DropDownItems.Add(Item("&Next tab", Keys.Control | Keys.Tab, () => _tabs.SelectNext(1)));
        view.DropDownItems.Add(Item("&Previous tab", Keys.Control | Keys.Shift | Keys.Tab, () => _tabs.SelectNext(-1)));
        // Check and enabled states are read from the current tab each time the menu opens.
        view.DropDownOpening += (_, _) =>
        {
            _treeItem.Checked = _tuck.Pinned;
            _filesItem.Checked = Current is SshView { FilesShown: true } or EditorView { FilesShown: true };
            _filesItem.Enabled = Current is SshView or EditorView;
            serverItem.Checked = Current is SshView { ServerShown: true };
            serverItem.Enabled = Current is SshView;
        };

        var sessionMenu = new WinForms.ToolStripMenuItem("&Session");
        // ConnectAsync and DisconnectAsync start without being awaited; with no tab open nothing
        // runs.
        sessionMenu.DropDownItems.Add(Item("&Connect", Keys.Control | Keys.Shift | Keys.R, () => Current?.ConnectAsync()));
        sessionMenu.DropDownItems.Add(Item("&Disconnect", Keys.Control | Keys.Shift | Keys.D, () => Current?.DisconnectAsync()));
        // Reopens the front tab's profile with true as the second argument, which asks for a
        // second tab on that profile.
        sessionMenu.DropDownItems.Add(Item("D&uplicate tab", Keys.Control | Keys.Shift | Keys.T, () => { if (Current is { } shown) Open(shown.Profile, true, false); }));
        var terminalHere = Item("New &terminal in this tab", Keys.None, () => { if (Current is SshView ssh) ssh.NewTerminalAsync(); });
        sessionMenu.DropDownItems.Add(terminalHere);
        var editorHere = Item("Open the &editor on this session", Keys.None, () => { if (Current is SshView ssh) OpenEditorOver(ssh.Profile); });
        sessionMenu.DropDownItems.Add(editorHere);
        // The editor needs only an SSH tab; a new terminal also needs it connected.
        sessionMenu.DropDownOpening += (_, _) =>
        {
            editorHere.Enabled = Current is SshView;
            terminalHere.Enabled = Current is SshView { IsConnected: true };
        };
        sessionMenu.DropDownItems.Add(Item("Send files with &ZMODEM...", Keys.None, () => (Current as SshView)?.PickAndSendFiles()));
        sessionMenu.DropDownItems.Add(Item("Send Ctrl+Alt+Del (VNC)", Keys.None, () => (Current as VncView)?.SendCtrlAltDel()));
        sessionMenu.DropDownItems.Add(Item("N&otes...", Keys.Control | Keys.Shift | Keys.J, () => { if (NotesTarget() is { } profile) OpenNotes(profile, null, false); }));
        sessionMenu.DropDownItems.Add(new WinForms.ToolStripSeparator());
        sessionMenu.DropDownItems.Add(Item("&Close tab", Keys.Control | Keys.Shift | Keys.W, () => { if (Current is not null) Close(Current); }));

        var tools = new WinForms.ToolStripMenuItem("&Tools");
        tools.DropDownItems.Add(Item("&Scripts and batches...", Keys.Control | Keys.Shift | Keys.B, ShowAutomation));
        tools.DropDownItems.Add(Item("&Run a script on this session...", Keys.Control | Keys.Shift | Keys.E, () => RunScript(null, null)));

        var help = new WinForms.ToolStripMenuItem("&Help");
        help.DropDownItems.Add(Item("License &agreement", Keys.None, () => ShowText(LicenseAgreement.Text)));
        help.DropDownItems.Add(Item("&Third-party notices", Keys.None, () => ShowText(LicenseAgreement.ThirdParty)));
        help.DropDownItems.Add(new WinForms.ToolStripSeparator());
        // The data folder holds the logs too, in its logs folder.
        help.DropDownItems.Add(Item("Open the &data folder", Keys.None, () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _services.Directory, UseShellExecute = true })));
        help.DropDownItems.Add(new WinForms.ToolStripSeparator());
        help.DropDownItems.Add(Item("&About Welradex Remote", Keys.None, ShowAbout));

        menu.Items.AddRange([file, edit, view, sessionMenu, tools, help]);
        return menu;
    }

    /// <summary>
    /// The shortcut goes into Tag and display text only, not ShortcutKeys, so ProcessCmdKey alone
    /// fires it; Control|Shift|Q shows as "Ctrl+Shift+Q".
    /// </summary>
    private static WinForms.ToolStripMenuItem Item(string text, Keys shortcut, Action action)
    {
        var item = new WinForms.ToolStripMenuItem(text, null, (_, _) => action());
        if (shortcut != Keys.None)
        {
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
        // A lone modifier can match no shortcut, so it goes straight to the base handling.
        if (keyData is Keys.None or Keys.Shift or Keys.Control or Keys.Alt) return base.ProcessCmdKey(ref msg, keyData);
        // The first item in menu order whose Tag equals the keys wins, so a duplicated shortcut
        // only ever runs its earlier item.
        foreach (var menu in MainMenuStrip!.Items.OfType<WinForms.ToolStripMenuItem>())
            foreach (var item in menu.DropDownItems.OfType<WinForms.ToolStripMenuItem>())
                if (item.Tag is Keys shortcut && shortcut == keyData && shortcut != (Keys.Alt | Keys.F4))
                {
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
        // An editor tab with an open document gets the file action; an editor tab with none falls
        // through, and since Terminal is null there nothing runs.
        if (Current is EditorView ev && ev.Current is { } document) file(document.Editor);
        else if (Terminal is { } control) terminal(control);
    }
}
