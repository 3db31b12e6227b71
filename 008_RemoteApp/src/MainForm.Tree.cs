using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Remote.Licensing;
using Remote.Link;
using Remote.Sessions;
using Remote.Terminal;
using Remote.Vnc;

namespace Remote.App;

/// <summary>
/// The main window - a sessions tree, its table of details, a strip of opened sessions above a
/// terminal with its tool buttons.
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>The names the tab's menu shows for <paramref name="view"/>, without opening it;
    /// <paramref name="choose"/> clicks one of them.</summary>
    internal IReadOnlyList<string> TabMenu(SessionView view, string choose = null)
    {
        // Setting _menuTab first makes the tab menu's state describe this view.
        _menuTab = view;
        ((Action)_tabMenu.Tag)();
        List<ToolStripMenuItem> items = _tabMenu.Items.OfType<ToolStripMenuItem>().Where(item =>
                                            item.Available && item.Enabled).ToList();
        // Only an item that is shown and enabled can be clicked; a name that matches none does
        // nothing.
        items.FirstOrDefault(item => item.Text == choose)?.PerformClick();
        var shown = new List<string>();
        shown.AddRange(items.Select(item => item.Text ?? ""));
        return shown;
    }

    /// <summary>Right-clicks a strip tab and returns its menu, or <c>null</c> where no menu is shown.</summary>
    internal ContextMenuStrip RightClickTab(SessionView view)
    {
        _tabs.RightClick(view);
        // The menu is shown only when the tab's right-click opened it.
        return _tabMenu.Visible ? _tabMenu : null;
    }

    /// <summary>Selects the node with this text, puts the tree's menu in step, and returns the names its menu shows.</summary>
    internal IReadOnlyList<string> TreeMenuOn(string text)
    {
        _tree.SelectedNode = All(_tree.Nodes).FirstOrDefault(node => node.Text == text);
        ((Action)_tree.ContextMenuStrip.Tag)();
        var shown = new List<string>();
        shown.AddRange(_tree.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Where(item =>
              item.Available && item.Enabled).Select(item => item.Text ?? ""));
        return shown;
    }

    private void RefreshTree()
    {
        LicensedServers servers = _services.Licensed;
        var collapsed = new HashSet<string>(_services.Settings.ClosedFolders, StringComparer.OrdinalIgnoreCase);
        var roots = new List<Wanted>();
        var made = new Dictionary<string, Wanted>(StringComparer.OrdinalIgnoreCase);
        foreach (string folderRaw in _services.Sessions.Folders)
        {
            int cut = folderRaw.LastIndexOf('/');
            // The key prefix "f:" keeps folder keys apart from session keys ("s:"), so a folder
            // and a session that share a name never match in Sync.
            var item = new Wanted("f:" + folderRaw, folderRaw[(cut + 1)..], folderRaw, 0, "", null,
                                     !collapsed.Contains(folderRaw));
            (cut > 0 && made.TryGetValue(folderRaw[..cut], out Wanted sub) ? sub.Under : roots).Add(item);
            made[folderRaw] = item;
        }
        var databaseKeys = new List<string>();
        foreach (SessionProfile profile in _services.Sessions.All.Where(s => !s.Temporary && _services.Shows(s))
                                                              .OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            string refusal = servers.Refusal(profile);
            var node = new Wanted("s:" + profile.Id, profile.DisplayName, profile, Glyphs.Index(profile.Protocol),
                                      _services.Notes.Has(profile.Id) ? "" : WhereTo(profile),
                                      refusal == null ? null : Ui.Muted, false);
            (profile.Folder.Length > 0 && made.TryGetValue(profile.Folder, out Wanted home) ? home.Under : roots).Add(node);
            if (profile.DatabaseKind is not null && FillDatabase(node, profile))
                databaseKeys.Add(node.Key);
        }
        string selection = _tree.SelectedNode?.Name;
        string scroll = _tree.TopNode?.Name;
        // _syncing makes the expand and collapse handlers (CloseShut, KeepFolders) ignore changes
        // this refresh makes, so a rebuild neither closes database tabs nor saves folder states.
        _syncing = true;
        _tree.BeginUpdate();
        try
        {
            Sync(_tree.Nodes, roots);
            // A database whose objects were filled opens after the sync, so its new children are
            // shown.
            foreach (string key in databaseKeys)
                All(_tree.Nodes).FirstOrDefault(node => node.Name == key)?.Expand();
            // Selection and top node are found again by key, because Sync may have moved or
            // replaced the nodes they referred to.
            if (selection is { Length: > 0 } && _tree.SelectedNode?.Name != selection)
            {
                TreeNode back = All(_tree.Nodes).FirstOrDefault(node => node.Name == selection);
                if (back != null)
                    _tree.SelectedNode = back;
            }
            if (scroll is { Length: > 0 } && _tree.TopNode?.Name != scroll)
            {
                TreeNode back = All(_tree.Nodes).FirstOrDefault(node => node.Name == scroll);
                if (back != null)
                    _tree.TopNode = back;
            }
        }
        finally
        {
            // EndUpdate and resetting _syncing sit in finally so a failed sync never leaves the
            // tree frozen or the handlers muted.
            _tree.EndUpdate();
            _syncing = false;
        }
        // Marks are set after EndUpdate, over every session node, so each node shows whether it
        // has notes.
        foreach (TreeNode node in All(_tree.Nodes).Where(node => node.Tag is SessionProfile))
            _tree.Mark(node, _services.Notes.Has(((SessionProfile)node.Tag).Id));
        _tree.ShowNodeToolTips = true;
        AskUnread();
    }

    /// <summary>What a session's workbench reads in its info bar - who serves the files it shows.</summary>
    private string EditorOver(SessionProfile editor)
    {
        SessionProfile over = editor.TunnelThrough is { } served ? _services.Sessions.Find(served) : null;
        return over == null ? "this computer's files" : $"the files of {over.Target}, over the session {over.DisplayName}";
    }

    /// <summary>Makes the tree's children be these, in this order - what was pulled from here is
    /// moved back, what arrived new is put in, and what changed text keeps being the place that was selected.</summary>
    private void Sync(TreeNodeCollection nodes, List<Wanted> wanted)
    {
        for (int at = 0; at < wanted.Count; at++)
        {
            Wanted want = wanted[at];
            // The node already at this index is tried first, so an unchanged tree costs one
            // comparison per node; only a moved or new key scans its siblings.
            TreeNode node = (at < nodes.Count && nodes[at].Name == want.Key) ? nodes[at]
                            : nodes.Cast<TreeNode>().FirstOrDefault(other => other.Name == want.Key);
            bool made = node == null;
            if (node == null)
            {
                node = new TreeNode(want.Text) { Name = want.Key };
                nodes.Insert(at, node);
            }
            else if (node.Index != at)
            {
                // Remove then Insert keeps the node object, with its children and expanded state,
                // instead of building it again.
                nodes.Remove(node);
                nodes.Insert(at, node);
            }
            // A node being edited in place keeps its text, so a refresh during F2 does not
            // overwrite what the user is typing.
            if (node.Text != want.Text && !node.IsEditing)
                node.Text = want.Text;
            node.Tag = want.Tag;
            // A new node always gets its image set, even when the wanted index equals the default,
            // so its selected image matches too.
            if (made || node.ImageIndex != want.Image)
                node.ImageIndex = node.SelectedImageIndex = want.Image;
            if (node.ToolTipText != want.Tip)
                node.ToolTipText = want.Tip;
            Color colour = want.Colour ?? Color.Empty;
            if (node.ForeColor != colour)
                node.ForeColor = colour;
            bool noChildren = node.Nodes.Count == 0;
            // Its children go through the same pass, so they change in place
            Sync(node.Nodes, want.Under);
            // Only a node that is new or had no children is expanded from the saved state; a node
            // the user already opened or shut keeps that state across refreshes.
            if (want.Open && (made || noChildren) && node.Nodes.Count > 0)
                node.Expand();
        }
        // Keys that are no longer wanted are left at the end after the reordering above, so
        // trimming the tail removes exactly those.
        while (nodes.Count > wanted.Count)
            nodes.RemoveAt(nodes.Count - 1);
    }

    private void CloseShut(TreeNode node)
    {
        // Only collapsing a database session that has open tabs does anything here; folders and
        // other sessions return at once.
        if (_syncing || node?.Tag is not SessionProfile forSession || forSession.DatabaseKind is null
            || !_tabs.Tabs.Any(tab => tab.Profile.Id == forSession.Id))
            return;
        // Posting lets the collapse finish before tabs are closed, so the tree is not changed
        // while it is still handling the collapse.
        Ui.Post(this, () =>
        {
            foreach (SessionView tab in _tabs.Tabs.Where(tab => tab.Profile.Id == forSession.Id).ToList())
                Close(tab);
            // A tab that stayed open keeps its database's node open
            if (_tabs.Tabs.Any(tab => tab.Profile.Id == forSession.Id))
            {
                TreeNode again = All(_tree.Nodes).FirstOrDefault(still => still.Name == "s:" + forSession.Id);
                if (again != null && !again.IsExpanded)
                {
                    _syncing = true;
                    again.Expand();
                    _syncing = false;
                }
            }
        });
    }

    internal void ShutInTree(string text, bool open = false)
    {
        TreeNode node = All(_tree.Nodes).FirstOrDefault(node => node.Text == text);
        if (node != null)
        {
            if (open) node.Expand(); else node.Collapse();
        }
    }

    /// <summary>Whether the node with this text is open - or <c>null</c> where there is no such
    /// node, or it has no children.</summary>
    internal bool? OpenInTree(string text)
    {
        TreeNode node = All(_tree.Nodes).FirstOrDefault(node => node.Text == text);
        // A node with no children has no open state to report, so it gives null.
        return node?.Nodes is { Count: > 0 } ? node.IsExpanded : null;
    }

    /// <summary>Keeps the closed folders to the ones still there.</summary>
    private void KeepFolders(TreeNode changed)
    {
        if (_syncing || changed?.Tag is not string)
            return;
        List<TreeNode> folders = All(_tree.Nodes).Where(node => node.Tag is string).ToList();
        // A folder with no children cannot be collapsed in the tree, so its closed state is kept
        // from the saved settings rather than read from the node.
        HashSet<string> empty = folders.Where(node => node.Nodes.Count == 0).Select(node => (string)node.Tag)
                                           .ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<string> now = folders.Where(node => node.Nodes.Count > 0 && !node.IsExpanded).Select(node => (string)node.Tag)
                                     .Concat(_services.Settings.ClosedFolders.Where(empty.Contains))
                                     .Distinct(StringComparer.OrdinalIgnoreCase)
                                     .OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        // Settings are saved only when the sorted list really changed, so expanding and collapsing
        // back costs no write.
        if (!now.SequenceEqual(_services.Settings.ClosedFolders, StringComparer.OrdinalIgnoreCase))
            _services.Save(_services.Settings with { ClosedFolders = now });
    }

    private static bool Renamable(object tag) =>
        tag is SessionProfile or string or ScriptNode
              or DatabaseNode { Table: not null, IsView: false };

    private void Renamed(object tag, string name)
    {
        SessionProfile profile = tag as SessionProfile;
        // An empty name for any renameable tag is ignored, leaving the name as it was.
        if (tag is (SessionProfile or string or ScriptNode or DatabaseNode) && name.Length == 0) return;
        switch (tag)
        {
            // The tab is matched by reference to the old profile, so only tabs opened from this
            // exact profile take the new name.
            case SessionProfile when name != profile.DisplayName:
                _services.Sessions.Save(profile with { Name = name });
                foreach (SessionView tab in _tabs.Tabs.Where(tab => ReferenceEquals(tab.Profile, profile)))
                    tab.Rename(name);
                break;
            // A name of only slashes counts as empty and does nothing; a name with a slash inside
            // is refused, since moving a folder is done by dragging.
            case string path when name.Trim('/').Length > 0:
                int cut = path.LastIndexOf('/');
                if (name.Contains('/'))
                {
                    Dialogs.Info(this, "A folder's name has no / in it. To put a folder into another, drag it there.");
                    break;
                }
                if (name != path[(cut + 1)..])
                    MoveFolder(path, cut > 0 ? path[..cut] + "/" + name : name);
                break;
            case ScriptNode script when name != script.Name:
                RenameSqlScript(script, name);
                break;
            case DatabaseNode { IsView: false, Table: { } tableName } table:
                if (name != tableName)
                    table.View.RenameTableAsync(table.Path, name);
                break;
        }
    }

    /// <summary>Renames a folder, keeping the closed folders in step, unless a folder of the new name
    /// is there already.</summary>
    private void MoveFolder(string from, string to)
    {
        // A new casing of the same name is no clash with a folder already there
        if (to.Equals(from, StringComparison.Ordinal)) return;
        // A clash is checked case-insensitively, but a change in casing alone of the same folder
        // is let through.
        if (!to.Equals(from, StringComparison.OrdinalIgnoreCase) && _services.Sessions.Folders.Contains(to, StringComparer.OrdinalIgnoreCase))
        {
            Dialogs.Info(this, "There is a folder " + to + " already.");
            return;
        }
        // Closed folders under the renamed one are rewritten by prefix so they stay closed.
        // Example: from "a", to "x": "a/b" becomes "x/b".
        List<string> now = _services.Settings.ClosedFolders.Select(folder =>
                                                                    {
                                                                        return InPath(folder, from) ? to + folder[from.Length..] : folder;
                                                                    }).ToList();
        if (!now.SequenceEqual(_services.Settings.ClosedFolders))
            _services.Save(_services.Settings with { ClosedFolders = now });
        _services.Sessions.RenameFolder(from, to);
    }

    /// <summary>Where <paramref name="moved"/> would go if it were dropped onto <paramref name="over"/> - the folder
    /// it is over (or the one the session is in, where it is over a session), and never the one it already lies in,
    /// itself or a folder under it; <c>null</c> means there is nothing to do.</summary>
    private string MoveTarget(object moved, TreeNode over)
    {
        // Walks up from a table or script node to the session or folder that holds it.
        while (over != null && over.Tag is not (SessionProfile or string))
            over = over.Parent;
        // Dropping on empty space means the top of the tree, "".
        string place = over?.Tag is string folder ? folder : over?.Tag is SessionProfile profile ? profile.Folder : "";
        return moved switch
        {
            SessionProfile { } one => place!.Equals(one.Folder, StringComparison.OrdinalIgnoreCase) ? (string)null : place,
            string path => place.Equals(path.Contains('/') ? path[..path.LastIndexOf('/')] : "", StringComparison.OrdinalIgnoreCase)
                             || place.Equals(path, StringComparison.OrdinalIgnoreCase)
                             || place.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase) ? (string)null : place,
            _ => null
        };
    }

    /// <summary>Files <paramref name="moved"/> under <paramref name="target"/> - "" being the top of the tree.</summary>
    private void MoveTo(object moved, string target)
    {
        switch (moved)
        {
            case SessionProfile moving when _services.Sessions.Find(moving.Id) is { } current:
                // The folder it leaves is kept, even where the session was the last in it
                if (current.Folder.Length > 0) _services.Sessions.AddFolder(current.Folder);
                _services.Sessions.Save(current with { Folder = target });
                return;
            case string folder:
                string leaf = folder[(folder.LastIndexOf('/') + 1)..];
                // A moved folder keeps its last path segment. Example: "a/b" moved to "x" becomes
                // "x/b"; moved to "" becomes "b".
                MoveFolder(folder, target.Length > 0 ? target + "/" + leaf : leaf);
                return;
        }
    }

    /// <summary>Files the node with this text under the node with that text, as a drag between them would.</summary>
    internal bool DragInTree(string text, string onto)
    {
        object moved = All(_tree.Nodes).FirstOrDefault(node => node.Text == text)?.Tag;
        TreeNode over = onto == null ? null : All(_tree.Nodes).FirstOrDefault(node => node.Text == onto);
        string target = MoveTarget(moved, over);
        if (target == null) return false;
        MoveTo(moved, target);
        return true;
    }

    /// <summary>Selects the node with this text, as clicking it would, and lists its objects - <paramref name="under"/>
    /// picks the one whose parent has that text, where two are named the same.</summary>
    internal bool ClickInTree(string text, string under = null)
    {
        TreeNode node = All(_tree.Nodes).FirstOrDefault(node => node.Text == text
                                                                && (under == null || node.Parent?.Text == under));
        if (node != null)
        {
            _tree.SelectedNode = node;
            ListObjects(node);
        }
        return node != null;
    }

    /// <summary>Renames, as F2 with the node of this text selected would, where its tag is something renameable - the
    /// folder, the session, the script, or the table.</summary>
    internal void RenameInTree(string text, string name)
    {
        TreeNode node = All(_tree.Nodes).FirstOrDefault(node => node.Text == text);
        if (node is { Tag: { } tag } && Renamable(tag))
            Renamed(tag, name);
    }

    /// <summary>Whether the folder with this path is open - <c>null</c>, where there is no such folder.</summary>
    internal bool? FolderOpen(string folder) =>
        All(_tree.Nodes).FirstOrDefault(node => node.Tag is string path && path == folder)?.IsExpanded;

    /// <summary>Opens or shuts the folder with this path, as a click on it would.</summary>
    internal void OpenFolder(string folder, bool open)
    {
        TreeNode node = All(_tree.Nodes).FirstOrDefault(node => node.Tag is string path && path == folder);
        if (node != null)
        {
            if (open) node.Expand(); else node.Collapse();
        }
    }
}
