using System.Diagnostics;
using Remote.Licensing;
using Remote.Sessions;

namespace Remote.App;

///<summary>The whole interface: sessions over on the left, the sessions themselves all at work on the right, and the obvious things along the top.</summary>
internal sealed partial class MainForm : Form
{
	public MainForm(AppServices services)
	{
		_services = services;

		MinimumSize = new Size(860, 540);
		_whole = new SplitContainer
		{
			Dock = DockStyle.Fill,
			FixedPanel = FixedPanel.Panel1,
			Panel2MinSize = 120,
			SplitterWidth = 6
		};

		_tree = new TreeView
		{
			Dock = DockStyle.Fill,
			HideSelection = false,
			LabelEdit = true,
			PathSeparator = "/",
			ShowNodeToolTips = true,
			ShowRootLines = false,
			ShowLines = false
		};
		_tree.NodeMouseDoubleClick += (_, e) =>
		{
			if (e.Node?.Tag is SessionProfile session) { Open(session, false, true); return; }
			if (e.Node?.Tag is DatabaseNode table && table.Table != null) { OpenTable(table); return; }
			if (e.Node?.Tag is ScriptNode script) { OpenScript(script); return; }
			if (e.Node?.Tag is RoutineNode routine) OpenRoutine(routine);
		};
		_tree.KeyDown += (_, e) =>
		{
			if (e.KeyCode == Keys.Enter && _tree.SelectedNode?.Tag is SessionProfile session) { e.SuppressKeyPress = true; Open(session, false, true); return; }
			if (e.KeyCode == Keys.Enter && _tree.SelectedNode?.Tag is DatabaseNode table && table.Table != null) { e.SuppressKeyPress = true; OpenTable(table); return; }
			if (e.KeyCode == Keys.Enter && _tree.SelectedNode?.Tag is ScriptNode script) { e.SuppressKeyPress = true; OpenScript(script); return; }
			// A user script has its own delete path. Every other selection falls through to
			// DeleteChosen, which also gets null when nothing is selected.
			if (e.KeyCode == Keys.Delete && _tree.SelectedNode?.Tag is ScriptNode userScript) { DeleteSqlScript(userScript); return; }
			if (e.KeyCode == Keys.Delete) { DeleteChosen(_tree.SelectedNode?.Tag); return; }
			if (e.KeyCode == Keys.F2 && _tree.SelectedNode is { } node && Renamable(node.Tag)) { e.SuppressKeyPress = true; node.BeginEdit(); }
		};
		// Label editing is allowed only for items Renamable accepts; _naming records that an edit
		// is in progress so other code can tell a rename is under way.
		_tree.BeforeLabelEdit += (_, e) => _naming = !(e.CancelEdit = !Renamable(e.Node?.Tag));
		_tree.AfterLabelEdit += (_, e) =>
		{
			_naming = false;
			string? typed = e.Label;
			object? tag = e.Node?.Tag;
			// A null label means the edit was cancelled (Escape or no change), so nothing is
			// renamed.
			if (typed == null || e.Node == null) return;
			// The tree never commits the typed label itself. The rename is posted to run after
			// this event returns, so Renamed can refresh the tree without rebuilding nodes inside
			// the edit callback.
			e.CancelEdit = true;
			Ui.Post(this, () => Renamed(tag, typed.Trim()));
		};
		// Folder state is saved and shut nodes are cleaned up before the node actually collapses,
		// while its children are still reachable.
		_tree.BeforeCollapse += (_, e) =>
		{
			KeepFolders(e.Node);
			CloseShut(e.Node);
		};
		// Records when a double click happened, or 0 for a single click. BeforeExpand compares
		// against it, so with 0 the elapsed time is always far above 700 ms and no expand is
		// blocked.
		_tree.MouseDown += (_, e) => _clickedTwice = e.Clicks > 1 ? Environment.TickCount64 : 0;
		_tree.BeforeExpand += (s, e) =>
		{
			// A double click on a database session toggles its node as well as opening it. When
			// that database already has an open tab, the expand that comes within 700 ms of the
			// double click is cancelled, so opening it again doesn't also unfold the tree. Expands
			// caused by _syncing are never blocked.
			if (!_syncing && Environment.TickCount64 - _clickedTwice < 700 &&
				e.Node?.Tag is SessionProfile { IsDatabase: true } database &&
				_tabs.Tabs.Any(tab => tab.Profile.Id == database.Id)) e.Cancel = true;
		};
		_tree.AfterExpand += (_, e) => KeepFolders(e.Node);
		_tree.NodeMouseClick += (_, e) =>
		{
			// A right click in a TreeView doesn't move the selection. The node is selected first
			// so that the tree's context menu acts on the clicked node.
			_tree.SelectedNode = e.Node;
			if (e.Button == MouseButtons.Left)
			{
				ListObjects(e.Node);
			}
		};

		_tabs = new SessionTabs(services) { Dock = DockStyle.Fill };
		_tabMenu = ObjectMenu(() => _menuTab);
		// The tab menu is shared by every tab. _menuTab is set before it is shown so that its
		// handlers act on the tab that was right-clicked.
		_tabs.NeedMenu = (view, at) => { _menuTab = view; _tabMenu.Show(_tabs, at); };
		_whole.Panel1.Controls.Add(_tree);
		_whole.Panel2.Controls.Add(_tabs);

		// Both events may come from other threads, so the tree and the license display are
		// refreshed on the UI thread.
		services.License.StateChanged += () => Ui.Post(this, () => { RefreshTree(); ShowLicenseState(); });
		services.Sessions.Changed += () => Ui.Post(this, () => { RefreshTree(); ShowLicenseState(); });

		// Scheduled license work runs once an hour: 1 h is 3,600,000 ms, which fits in the int
		// Interval.
		timer.Interval = (int)TimeSpan.FromHours(1).TotalMilliseconds;
		timer.Tick += async (_, _) => await services.License.RunScheduledAsync();
	}

	private MenuStrip BuildMenus()
	{
		var bar = new MenuStrip();
		var serverItem = new ToolStripMenuItem("Server &Info");
		var editorHere = new ToolStripMenuItem("Edit &Remote File...");
		var terminalHere = new ToolStripMenuItem("&New Terminal Tab");
		var recent = new ToolStripMenuItem("&Recent Sessions");

		var add = new ToolStripMenuItem("&File");
		add.DropDownItems.Add("New", null, (_, _) => NewSession(null, null));
		add.DropDownItems.Add("Folder", null, (_, _) => NewFolder(_tree.SelectedNode?.Tag));
		add.DropDownItems.Add(recent);
		recent.DropDownOpening += (_, _) =>
		{
			// Rebuilt each time it opens so the list shows the 10 most recent sessions the app
			// currently shows, with unsaved sessions marked.
			recent.DropDownItems.Clear();
			foreach (SessionProfile session in _services.Sessions.Recent(10).Where(_services.Shows))
				recent.DropDownItems.Add(session.DisplayName + (session.Temporary ? " (not saved)" : ""), null, (_, _) => Open(session, false, false));
			// With no recent sessions the submenu would show nothing at all, so a disabled
			// placeholder stands in.
			if (recent.DropDownItems.Count == 0) recent.DropDownItems.Add("(none yet)").Enabled = false;
		};
		bar.Items.Add(add);

		var edit = new ToolStripMenuItem("&Edit");
		edit.DropDownItems.Add("&Copy", null, (_, _) => InFront(editor => editor.Copy(), terminal => terminal.Copy()));
		edit.DropDownItems.Add("&Paste", null, (_, _) => InFront(editor => editor.Paste(), terminal => terminal.Paste()));
		edit.DropDownItems.Add("Select &All", null, (_, _) => InFront(editor => editor.SelectAll(), terminal => terminal.SelectAll()));
		edit.DropDownItems.Add("-");
		edit.DropDownItems.Add("&Find...", null, (_, _) =>
		{
			if (Current is EditorView editor) editor.ShowFind(false);
			else (Current as SshView)?.ShowFind(true);
		});
		edit.DropDownItems.Add("-");
		edit.DropDownItems.Add("Clear Scre&en", null, (_, _) => Terminal?.ClearScrollback());
		edit.DropDownItems.Add("Reset Termin&al", null, (_, _) => Terminal?.ResetTerminal());
		bar.Items.Add(edit);

		var view = new ToolStripMenuItem("&View");
		_treeItem = (ToolStripMenuItem)view.DropDownItems.Add("&Sessions Pane", null, (_, _) => PinTree(!_tuck.Pinned));
		view.DropDownItems.Add("-");
		_filesItem = (ToolStripMenuItem)view.DropDownItems.Add("&File Browser", null, (_, _) =>
		{
			if (Current is SshView ssh) ssh.ShowFiles(!ssh.FilesShown);
			else if (Current is EditorView local) local.ShowFiles(!local.FilesShown);
		});
		serverItem.Click += (_, _) => { if (Current is SshView ssh) ssh.ShowServer(!ssh.ServerShown); };
		view.DropDownItems.Add(serverItem);
		view.DropDownItems.Add("-");
		view.DropDownItems.Add(new ToolStripMenuItem("Zoom &In", null, (_, _) => Zoom(1), Keys.Control | Keys.Oemplus));
		view.DropDownItems.Add(new ToolStripMenuItem("Zoom &Out", null, (_, _) => Zoom(-1), Keys.Control | Keys.OemMinus));
		view.DropDownItems.Add(new ToolStripMenuItem("&Actual Size", null, (_, _) => Zoom(0), Keys.Control | Keys.D0));
		view.DropDownItems.Add("-");
		view.DropDownItems.Add(new ToolStripMenuItem("&Next Session", null, (_, _) => _tabs.SelectNext(1), Keys.Control | Keys.Tab));
		view.DropDownItems.Add(new ToolStripMenuItem("Pre&vious Session", null, (_, _) => _tabs.SelectNext(-1), Keys.Control | Keys.Shift | Keys.Tab));
		// Check and enabled states depend on the tab in front at the moment the menu opens, so
		// they are worked out here rather than kept up to date.
		view.DropDownOpening += (_, _) =>
		{
			_treeItem.Checked = _tuck.Pinned;
			_filesItem.Checked = Current is SshView { FilesShown: true } or EditorView { FilesShown: true };
			_filesItem.Enabled = Current is SshView or EditorView;
			serverItem.Checked = Current is SshView { ServerShown: true };
			serverItem.Enabled = Current is SshView;
		};
		bar.Items.Add(view);

		var session = new ToolStripMenuItem("&Session");
		session.DropDownItems.Add("&Connect to Server", null, (_, _) => Current?.ConnectAsync());
		session.DropDownItems.Add("&Disconnect from Server", null, (_, _) => Current?.DisconnectAsync());
		session.DropDownItems.Add("-");
		session.DropDownItems.Add("D&uplicate Session", null, (_, _) => { if (Current is { } shown) Open(shown.Profile, true, false); });
		session.DropDownItems.Add("-");
		terminalHere.Click += (_, _) => { if (Current is SshView ssh) ssh.NewTerminalAsync(); };
		session.DropDownItems.Add(terminalHere);
		editorHere.Click += (_, _) => { if (Current is SshView ssh) OpenEditorOver(ssh.Profile); };
		session.DropDownItems.Add(editorHere);
		session.DropDownOpening += (_, _) =>
		{
			editorHere.Enabled = Current is SshView;
			terminalHere.Enabled = Current is SshView { IsConnected: true };
		};
		session.DropDownItems.Add("-");
		session.DropDownItems.Add("Send &Files...", null, (_, _) => (Current as SshView)?.PickAndSendFiles());
		session.DropDownItems.Add("Send Ctrl+Alt+&Del", null, (_, _) => (Current as VncView)?.SendCtrlAltDel());
		session.DropDownItems.Add("-");
		session.DropDownItems.Add("&Notes...", null, (_, _) => { if (NotesTarget() is { } profile) OpenNotes(profile, null, false); });
		session.DropDownItems.Add("&Close Session", null, (_, _) => { if (Current is { } shown) Close(shown); });
		session.DropDownItems.Add("-");
		session.DropDownItems.Add("&Run a Script...", null, (_, _) => RunScript(null, null));
		bar.Items.Add(session);

		var help = new ToolStripMenuItem("&Help");
		help.DropDownItems.Add("License...", null, (_, _) => ShowText(LicenseAgreement.Text));
		help.DropDownItems.Add("Third-Party Notices...", null, (_, _) => ShowText(LicenseAgreement.ThirdParty));
		help.DropDownItems.Add("Show Log Folder", null, (_, _) => Process.Start(new ProcessStartInfo(_services.Directory) { UseShellExecute = true }));
		bar.Items.Add(help);

		return bar;
	}

	///<summary>The menu for a session, folder or database object, either of the tab it was opened on or of what the tree has selected.</summary>
	private ContextMenuStrip ObjectMenu(Func<SessionView>? ofTab)
	{
		var menu = new ContextMenuStrip();

		// The tab may have been closed since the menu was shown, so a tab no longer in _tabs
		// counts as no tab.
		SessionView? Tab()
		{
			SessionView? view = ofTab?.Invoke();
			return view == null || !_tabs.Tabs.Contains(view) ? null : view;
		}

		object? Target()
		{
			if (ofTab != null)
			{
				SessionView? view = Tab();
				if (view == null) return null;
				// Prefer the saved profile so that edits and notes apply to the stored session. A
				// tab opened from an unsaved profile falls back to its own copy.
				object? saved = _services.Sessions.Find(view.Profile.Id);
				return saved ?? view.Profile;
			}
			return _tree.SelectedNode?.Tag;
		}

		// Database commands need the view itself when coming from a tab, but Target gives the
		// tab's profile, so they use Subject instead.
		object? Subject() => ofTab != null ? Tab() : _tree.SelectedNode?.Tag;

		var connect = menu.Items.Add("&Connect", null, (_, _) =>
		{
			if (Tab() is { } view)
			{
				_tabs.Select(view);
				// Connecting from the menu first brings the tab to front, and only reconnects a
				// tab that is fully closed.
				if (view.State == SessionState.Closed) view.ConnectAsync();
			}
			else if (Target() is SessionProfile session) Open(session, false, false);
		});
		var openEditor = menu.Items.Add("Open &Editor", null, (_, _) =>
		{
			if (Target() is SessionProfile { Protocol: SessionProtocol.Ssh } session) OpenEditorOver(session);
		});
		var closeSession = menu.Items.Add("&Close", null, (_, _) =>
		{
			if (Tab() is { } view) { Close(view); return; }
			if (Target() is SessionProfile session)
				foreach (SessionView shown in _tabs.Tabs.Where(shown => shown.Profile.Id == session.Id).ToList()) Close(shown);
		});
		var closeDatabase = menu.Items.Add("Close &Database", null, (_, _) => CloseDatabase(_tree.SelectedNode));
		menu.Items.Add("-");
		var edit = menu.Items.Add("Edit Session...", null, (_, _) => EditSession(Target() as SessionProfile));
		var notes = menu.Items.Add("Notes...", null, (_, _) => { if (Target() is SessionProfile session) OpenNotes(session, null, false); });
		var duplicate = menu.Items.Add("D&uplicate", null, (_, _) => { if (Target() is SessionProfile session) DuplicateSession(session); });
		var script = menu.Items.Add("Run &Script...", null, (_, _) =>
		{
			if (Tab() is SshView { IsConnected: true } ssh) { RunScript(null, ssh); return; }
			if (Target() is SessionProfile session) RunScript(session, null);
		});
		var delete = menu.Items.Add("De&lete", null, (_, _) => DeleteChosen(Target()));
		menu.Items.Add("-");
		// A folder target is its path string. A session target gives its folder and serves as the
		// template for the new session.
		menu.Items.Add("&New Session...", null, (_, _) => NewSession(Target() as string ?? (Target() as SessionProfile)?.Folder, Target() as SessionProfile));
		menu.Items.Add("New &Folder...", null, (_, _) => NewFolder(Target()));
		var rename = (ToolStripMenuItem)menu.Items.Add("&Rename", null, (_, _) =>
		{
			if (Tab() is { } view) { _tabs.Rename(view, name => Renamed(Target(), name)); return; }
			_tree.SelectedNode?.BeginEdit();
		});
		var ofDatabases = new ToolStripSeparator();
		menu.Items.Add(ofDatabases);
		var openTable = menu.Items.Add("Open &Table", null, (_, _) => { if (Target() is DatabaseNode { Table: not null } node) OpenTable(node); });
		var designTable = menu.Items.Add("Desi&gn Table", null, (_, _) =>
		{
			// The node's view may have been closed since the tree was built, so design is opened
			// only while that tab still exists.
			if (Target() is DatabaseNode { Table: not null, IsView: false } node && _tabs.Tabs.Contains(node.View))
			{
				_tabs.Select(node.View);
				node.View.OpenDesign(node.Database, node.Path);
			}
		});
		var newTable = menu.Items.Add("New T&able", null, (_, _) => InDatabase(Subject(), (view, database) => view.OpenDesign(database, null)));
		var newScript = menu.Items.Add("New &Query", null, (_, _) => NewSqlScript(Subject()));
		var builder = menu.Items.Add("Query &Builder", null, (_, _) => InDatabase(Subject(), (view, database) => view.NewBuilder(database, null, null, "")));
		var diagram = menu.Items.Add("Dia&gram", null, (_, _) => InDatabase(Subject(), (view, database) => view.OpenDiagram(database)));
		var users = menu.Items.Add("&Users", null, (_, _) => InDatabase(Subject(), (view, database) => view.OpenUsers(database, null)));
		var openScript = menu.Items.Add("&Open Script", null, (_, _) => { if (Target() is ScriptNode node) OpenScript(node); });
		var deleteScript = menu.Items.Add("Delete Scri&pt", null, (_, _) => { if (Target() is ScriptNode node) DeleteSqlScript(node); });
		var refresh = menu.Items.Add("Re&fresh", null, (_, _) => RefreshDatabase(Subject()));
		ToolStripItem[] databases = { openTable, designTable, newTable, newScript, builder, diagram, users, openScript, deleteScript, refresh };

		// Runs every time the menu opens, because the target and tab state can change between
		// openings.
		void UpdateItems()
		{
			object? target = Target();
			SessionView? tab = Tab();
			bool isSession = target is SessionProfile;
			bool isFolder = target is string;
			// From the tree, database items count as in a database, and so does a database session
			// whose database is loaded. From a tab, only a connected DatabaseView counts.
			bool inDatabase = tab == null
				? target is DatabaseNode or ScriptNode or GroupNode or RoutineNode || target is SessionProfile { IsDatabase: true } database && DatabaseOf(database) != null
				: tab is DatabaseView && tab.IsConnected;

			openTable.Visible = target is DatabaseNode { Table: not null };
			openScript.Visible = deleteScript.Visible = target is ScriptNode;
			closeSession.Visible = tab != null || target is SessionProfile open && _tabs.Tabs.Any(shown => shown.Profile.Id == open.Id);
			// A node with no table and an empty schema is taken to be a database node itself, so
			// it is the one that can be closed.
			closeDatabase.Visible = target is DatabaseNode { Table: null, Schema: "" } node && node.View.Databases != null;
			newScript.Visible = builder.Visible = inDatabase;
			// Sqlite sessions get no Users item.
			users.Visible = inDatabase && (target is DatabaseNode { Table: null } || target is SessionProfile { IsDatabase: true } withUsers && withUsers.Protocol != SessionProtocol.Sqlite);
			designTable.Visible = target is DatabaseNode { Table: not null, IsView: false };
			newTable.Visible = diagram.Visible = inDatabase && (target is DatabaseNode or GroupNode || target is SessionProfile { Protocol: SessionProtocol.Sqlite });
			refresh.Visible = inDatabase && target is not ScriptNode;
			edit.Enabled = duplicate.Enabled = isSession;
			notes.Enabled = target is SessionProfile { Temporary: false };
			// Unsaved sessions have no notes, so their count stays 0 and the plain label is shown.
			int count = target is SessionProfile { Temporary: false } noted ? _services.Notes.Of(noted.Id).Count : 0;
			notes.Text = count > 0 ? $"Notes ({count})..." : "Notes...";
			connect.Enabled = isSession && (tab == null || tab.State == SessionState.Closed);
			openEditor.Visible = target is SessionProfile { Protocol: SessionProtocol.Ssh };
			script.Enabled = target is SessionProfile { Protocol: SessionProtocol.Ssh };
			delete.Enabled = isSession | isFolder;
			rename.Enabled = Renamable(target);
			// The separator is shown only when at least one database item would be shown, so no
			// stray divider appears.
			ofDatabases.Visible = databases.Any(item => item.Available);
		}

		menu.Opening += (_, _) => UpdateItems();
		return menu;
	}

	/// <summary>
	/// Field layout follows the Win32 TVITEM structure. The order and sizes must not change if it
	/// is passed to native code.
	/// </summary>
	private struct TreeItemState
	{
		public uint Mask;
		public nint Item;
		public int State;
		public int StateMask;
		public nint Text;
		public int TextMax;
		public int Image;
		public int SelectedImage;
		public int Children;
		public nint Param;
	}
}
