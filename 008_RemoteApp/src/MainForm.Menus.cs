/*
 * Builds the one context menu used both for a session tab and for whatever the session tree has
 * selected. Each command works out what it acts on only when clicked, through local functions. Tab
 * gives the tab, but only while it is still open. Target turns that tab into its stored session,
 * or else takes the tree node's tag. Subject gives the tab or the node itself. UpdateItems reruns
 * on every opening to show, hide and enable items for that target, and is kept in the menu's Tag
 * so callers can apply it without showing the menu.
 */
using System.Diagnostics;
using Remote.Licensing;
using Remote.Sessions;

namespace Remote.App;

///<summary>The whole interface: sessions over on the left, the sessions themselves all at work on the right, and the obvious things along the top.</summary>
internal sealed partial class MainForm : Form
{
	///<summary>The menu for a session, folder or database object, either of the tab it was opened on or of what the tree has selected.</summary>
	private ContextMenuStrip ObjectMenu(Func<SessionView>? ofTab)
	{
		var menu = new ContextMenuStrip();

		// Yields null for a tree menu, and also once the tab has left _tabs.Tabs, so a menu kept
		// past a tab's closing acts on nothing.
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
				// The stored session is looked up by id first; when Find returns null, the tab's
				// own profile stands in.
				return _services.Sessions.Find(view.Profile.Id) ?? view.Profile;
			}
			return _tree.SelectedNode?.Tag;
		}

		// Unlike Target, a tab yields the view rather than its profile, which the database
		// commands need in order to reach the open connection.
		object? Subject() => ofTab != null ? Tab() : _tree.SelectedNode?.Tag;

		var connect = menu.Items.Add("&Connect", null, (_, _) =>
		{
			if (Tab() is { } view)
			{
				_tabs.Select(view);
				// A tab that is connecting or connected is only brought to the front.
				if (view.State == SessionState.Disconnected) view.ConnectAsync();
			}
			else if (Target() is SessionProfile session) Open(session, false, false);
		});
		var openEditor = menu.Items.Add("Open &Editor", Glyphs.Of(SessionProtocol.Editor, Ui.Px(16)), (_, _) =>
		{
			if (Target() is SessionProfile { Protocol: SessionProtocol.Ssh } session) OpenEditorOver(session);
		});
		var closeSession = menu.Items.Add("&Close", null, (_, _) =>
		{
			if (Tab() is { } view) { Close(view); return; }
			// Every tab showing the same session id is closed, and the list is copied first
			// because closing may change _tabs.Tabs mid-loop.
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
			// A connected SSH tab runs the script in that live view; otherwise the script is run
			// against the session profile.
			if (Tab() is SshView { IsConnected: true } ssh) { RunScript(null, ssh); return; }
			if (Target() is SessionProfile session) RunScript(session, null);
		});
		var delete = menu.Items.Add("De&lete", null, (_, _) => DeleteChosen(Target()));
		menu.Items.Add("-");
		// A folder target gives its own name as the folder, and a session target gives its folder
		// and itself; with neither, both arguments are null.
		menu.Items.Add("&New Session...", null, (_, _) => NewSession(Target() as string ?? (Target() as SessionProfile)?.Folder, Target() as SessionProfile));
		menu.Items.Add("New &Folder...", null, (_, _) => NewFolder(Target()));
		var rename = (ToolStripMenuItem)menu.Items.Add("&Rename", null, (_, _) =>
		{
			// A tab is renamed through the tab strip, which hands the new name to Renamed; a tree
			// node starts its label edit instead.
			if (Tab() is { } view) { _tabs.Rename(view, name => Renamed(Target(), name)); return; }
			_tree.SelectedNode?.BeginEdit();
		});
		// F2 renames in the tree; a tab is renamed from its menu alone.
		rename.ShortcutKeyDisplayString = ofTab == null ? "F2" : null;
		var ofDatabases = new ToolStripSeparator();
		menu.Items.Add(ofDatabases);
		var openTable = menu.Items.Add("Open &Table", null, (_, _) => { if (Target() is DatabaseNode { Table: not null } node) OpenTable(node); });
		var designTable = menu.Items.Add("Desi&gn Table", null, (_, _) =>
		{
			// Designing needs the node's view to still be open as a tab.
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
		// Lets the separator above the database commands hide when none of them applies.
		ToolStripItem[] databases = { openTable, designTable, newTable, newScript, builder, diagram, users, openScript, deleteScript, refresh };

		void UpdateItems()
		{
			object? target = Target();
			SessionView? tab = Tab();
			bool isSession = target is SessionProfile;
			bool isFolder = target is string;
			// In the tree this covers database nodes of any kind, or a database session whose
			// DatabaseOf is not null; on a tab it needs a connected DatabaseView.
			bool inDatabase = tab == null
				? target is DatabaseNode or ScriptNode or GroupNode or RoutineNode || target is SessionProfile { DatabaseKind: not null } database && DatabaseOf(database) != null
				: tab is DatabaseView && tab.IsConnected;

			openTable.Visible = target is DatabaseNode { Table: not null };
			openScript.Visible = deleteScript.Visible = target is ScriptNode;
			closeSession.Visible = tab != null || target is SessionProfile open && _tabs.Tabs.Any(shown => shown.Profile.Id == open.Id);
			// Only a database-level node qualifies: no table, an empty schema, and a view whose
			// Databases list exists.
			closeDatabase.Visible = target is DatabaseNode { Table: null, Schema: "" } node && node.View.Databases != null;
			newScript.Visible = builder.Visible = inDatabase;
			users.Visible = inDatabase && (target is DatabaseNode { Table: null } || target is SessionProfile { DatabaseKind: not null } withUsers && withUsers.Protocol != SessionProtocol.Sqlite);
			designTable.Visible = target is DatabaseNode { Table: not null, IsView: false };
			newTable.Visible = diagram.Visible = inDatabase && (target is DatabaseNode or GroupNode || target is SessionProfile { Protocol: SessionProtocol.Sqlite });
			refresh.Visible = inDatabase && target is not ScriptNode;
			edit.Enabled = duplicate.Enabled = isSession;
			notes.Enabled = target is SessionProfile { Temporary: false };
			// Temporary sessions show no count; a session with 3 notes reads "Notes (3)...".
			int count = target is SessionProfile { Temporary: false } noted ? _services.Notes.Of(noted.Id).Count : 0;
			notes.Text = count > 0 ? $"Notes ({count})..." : "Notes...";
			// On a tree session tab is null, so Connect stays enabled there.
			connect.Enabled = isSession && (tab == null || tab.State == SessionState.Disconnected);
			openEditor.Visible = target is SessionProfile { Protocol: SessionProtocol.Ssh };
			script.Enabled = target is SessionProfile { Protocol: SessionProtocol.Ssh };
			delete.Enabled = isSession | isFolder;
			rename.Enabled = Renamable(target);
			// Available is read rather than Visible because Visible reads false whenever the menu
			// itself is not shown, as when UpdateItems runs without opening it.
			ofDatabases.Visible = databases.Any(item => item.Available);
		}

		// Recomputed on each opening, since the target can change between openings.
		menu.Opening += (_, _) => UpdateItems();
		// The same state can be set without showing the menu, as TabMenu and TreeMenuOn do.
		menu.Tag = (Action)UpdateItems;
		return menu;
	}
}
