using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Reg.Explaining;
using Reg.Native;

namespace Reg.App;

// The subkey tree - lazy: a node expands (and reads its subkeys) only when opened. Selection = current key: everything else reacts to it.
internal sealed class KeyTree : NotedTree
{
	private const string Placeholder = "\0";
	/// <summary>
	/// Above this many children, opening each one would make expanding a large key slow, so they
	/// all get a plus without being looked into.
	/// </summary>
	private const int LookInto = 3000;	// up to this many children the tree also asks each whether it has subkeys and whether it is a link, in parallel
	/// <summary>
	/// Only querying and listing are asked for, which is enough to count subkeys and read a link
	/// target.
	/// </summary>
	private const uint ReadAccess = 0x0001 | 0x0008;	// KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS

	public KeyTree()
	{
		HideSelection = false;
		ShowLines = ShowRootLines = true;
		LabelEdit = false;			// the tree widget must not allow inline editing unless a rename asks for it
		FullRowSelect = false;		// selection = on the label, like a normal explorer
		ImageList = Icons.Make();	// 0 closed key, 1 open key, 2 symbolic link, 3 hive
		BorderStyle = BorderStyle.None;
		foreach (var path in RegPath.AllHives)
		{
			var node = new TreeNode(path.ToString()) { Tag = path, ImageIndex = Icons.Hive, SelectedImageIndex = Icons.Hive };
			node.Nodes.Add(Placeholder);	// guaranteed plus
			Nodes.Add(node);
		}
	}

	// The names found for keys, kept once found so they are not asked for again.
	private readonly ConcurrentDictionary<RegPath, string> _names = new();

	public static RegPath PathOf(TreeNode node) => (RegPath)node.Tag;

	public RegPath? SelectedPath => SelectedNode is { } node ? PathOf(node) : null;

	// Which keys the tree shows - null shows all of them.
	public Func<RegPath, bool>? Shows { get; set; }

	// Inline rename of a node (the name becomes an edit box).
	public void Rename(TreeNode node)
	{
		LabelEdit = true;
		node.BeginEdit();
		// LabelEdit is turned off again once the edit ends, so that a later click doesn't open an edit box.
	}

	protected override void OnAfterLabelEdit(NodeLabelEditEventArgs e)
	{
		base.OnAfterLabelEdit(e);
		// The edit has not finished when this runs, so turning LabelEdit off is posted to run
		// after it.
		Ui.Post(this, () => LabelEdit = false);
	}

	protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
	{
		base.OnNodeMouseClick(e);
		if (e.Button == MouseButtons.Left && e.Node is { } node)
		{
			var hit = HitTest(e.Location).Location;
			if (hit is TreeViewHitTestLocations.Image or TreeViewHitTestLocations.Label)
				Toggle(node);
		}
	}

	// Return opens (or closes) the selected key in the tree, like a click on it.
	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.KeyCode == Keys.Return && SelectedNode is { } node)
		{
			Toggle(node);
			e.Handled = e.SuppressKeyPress = true;
		}
	}

	private static void Toggle(TreeNode node)
	{
		if (node.IsExpanded) node.Collapse(); else node.Expand();
	}

	// Double clicks are swallowed: a single click already opens or closes the node.
	protected override void WndProc(ref Message m)
	{
		// Without this, a double click would expand or collapse the node once more after the
		// single click had already toggled it.
		if (m.Msg == 0x0203 /* WM_LBUTTONDBLCLK */) return;
		base.WndProc(ref m);
	}

	// Lazy: the node's subkeys are only added on demand.
	protected override void OnBeforeExpand(TreeViewCancelEventArgs e)
	{
		base.OnBeforeExpand(e);
		if (e.Node is { } node && node.Nodes.Count == 1 && node.Nodes[0].Text == Placeholder)
			Fill(node);
	}

	// An expanded key shows the open-key icon, and a collapsed one the closed-key icon again.
	protected override void OnAfterExpand(TreeViewEventArgs e)
	{
		base.OnAfterExpand(e);
		// Only a plain key changes icon; a link or hive keeps its own icon when opened or closed.
		if (e.Node is { } node && node.ImageIndex == Icons.Folder)
			node.ImageIndex = node.SelectedImageIndex = Icons.FolderOpen;
	}

	protected override void OnAfterCollapse(TreeViewEventArgs e)
	{
		base.OnAfterCollapse(e);
		if (e.Node is { } node && node.ImageIndex == Icons.FolderOpen)
			node.ImageIndex = node.SelectedImageIndex = Icons.Folder;
	}

	public void Fill(TreeNode node)
	{
		var path = PathOf(node);
		// The keys that were open below this node are opened again once it has been filled anew.
		var open = new HashSet<RegPath>();
		// The open keys are collected before the children are cleared, since clearing drops those
		// nodes and their expanded state.
		Collect(node, open);
		List<string> names;
		try
		{
			using var key = RegKey.Open(path, false);
			// A key that cannot be opened or read is shown with no children rather than failing
			// the expansion.
			names = key?.SubKeyNames() ?? new List<string>();
		}
		catch (RegistryException)
		{
			names = new List<string>();
		}
		names.Sort(StringComparer.OrdinalIgnoreCase);
		// A filtered tree shows only the keys the filter lets through.
		if (Shows is { } shows)
			names = names.Where(name => shows(path.Child(name))).ToList();
		var children = new TreeNode[names.Count];
		// Up to LookInto children, each is opened on a few threads to see whether it has subkeys and whether it is a symbolic link; above that every child gets a plus.
		bool look = names.Count <= LookInto;
		// Each task writes only its own slot of children, so the order stays sorted and no lock is
		// needed; the nodes are added to the tree only afterwards on the UI thread.
		Parallel.For(0, names.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) }, i =>
		{
			var child = path.Child(names[i]);
			int image = Icons.Folder;
			bool hasSubKeys = true;	// where it could not be opened, give the benefit of the doubt rather than hiding a key whose subkeys just cannot be counted
			if (look)
				using (var key = RegKey.TryOpen(child, ReadAccess))
					if (key is not null)
					{
						// When the subkey count cannot be read, hasSubKeys stays true and the key
						// keeps its plus.
						try { hasSubKeys = key.Info().SubKeys > 0; }
						catch (RegistryException) { }
						if (Snapshots.LinkTarget(key) is not null)
							image = Icons.Link;	// a symbolic link
					}
			var made = new TreeNode(names[i]) { Tag = child, ImageIndex = image, SelectedImageIndex = image };
			if (hasSubKeys)
				made.Nodes.Add(Placeholder);
			children[i] = made;
		});

		node.Nodes.Clear();
		node.Nodes.AddRange(children);
		// Each child expanded here fills itself in turn, so a whole open branch is reopened level
		// by level.
		foreach (var subnode in children.Where(c => open.Contains(PathOf(c))))
			subnode.Expand();	// still open a level down from where it was last
		// The names of the children are found on a background thread.
		NameLater(children.Select(PathOf).ToList());
	}

	// Every key that is open below the node, by its path.
	private static void Collect(TreeNode node, HashSet<RegPath> open)
	{
		foreach (TreeNode child in node.Nodes)
			if (child.IsExpanded && child.Tag is RegPath path)
			{
				open.Add(path);
				Collect(child, open);
			}
	}

	private void NameLater(List<RegPath> paths) => Task.Run(() =>
	{
		int changed = 0;
		foreach (var path in paths)
		{
			// Once the control is gone nothing more is named, and no redraw is posted to it.
			if (IsDisposed) return;
			if (_names.ContainsKey(path))
				continue;
			string name;
			try { name = Explainer.Annotate(path); }
			catch (RegistryException) { continue; }
			// A key with no name found is not stored, so it is asked about again the next time it
			// is shown.
			if (string.IsNullOrEmpty(name))
				continue;
			_names[path] = name;
			// Redrawing every 200 names lets notes appear while a long list is still being worked
			// through, without posting once per key.
			if (++changed % 200 == 0)
				Ui.Post(this, Invalidate);
		}
		if (changed > 0)
			Ui.Post(this, Invalidate);
	});

	public string? NameOf(RegPath path) => _names.TryGetValue(path, out var name) ? name : null;

	protected override string? NoteOf(TreeNode node) => node.Tag is RegPath path && _names.TryGetValue(path, out var name) ? name : null;

	// Expands the tree down the path and selects it. Returns the node reached and whether all of it was found.
	public (TreeNode Node, bool Found) Reveal(RegPath path)
	{
		var node = Nodes.Cast<TreeNode>().FirstOrDefault(n => PathOf(n).Hive == path.Hive);
		if (node is null)
			return (null!, false);
		bool found = true;
		foreach (var part in path.Parts)
		{
			// Each level is filled before it is searched, since an unopened node holds only the
			// placeholder.
			if (node.Nodes.Count == 1 && node.Nodes[0].Text == Placeholder)
				Fill(node);
			var next = node.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text.Equals(part, StringComparison.OrdinalIgnoreCase));
			if (next is null)
			{
				found = false;
				break;
			}
			node.Expand();
			node = next;
		}
		// When a part is missing the deepest node found is still selected, and Found reports
		// false.
		SelectedNode = node;
		node.EnsureVisible();
		return (node, found);
	}

	// The node a path is at, where the tree already holds it - without opening anything along the way.
	public TreeNode? Find(RegPath path)
	{
		var node = Nodes.Cast<TreeNode>().FirstOrDefault(n => PathOf(n).Hive == path.Hive);
		foreach (var part in path.Parts)
			node = node?.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Tag is RegPath && n.Text.Equals(part, StringComparison.OrdinalIgnoreCase));
		return node;
	}

	// Tells the tree a key's subkeys may have changed, and reads them again where the tree holds them. The selection is kept where its key is still there.
	public void Reload(RegPath path)
	{
		// A closed node whose children are already loaded is left alone, as are paths the tree
		// does not hold; a closed node still holding its placeholder or no children is reset.
		if (Find(path) is not { } node || (!node.IsExpanded && node.Nodes.Count != 0 && !(node.Nodes.Count == 1 && node.Nodes[0].Text == Placeholder)))
			return;

		// The selection is taken as a path because Fill replaces the nodes, and it is looked up
		// again afterwards.
		var selected = SelectedPath;
		if (node.IsExpanded)
			Fill(node);	// still open, so read again from the registry now
		else
		{
			node.Nodes.Clear();
			node.Nodes.Add(Placeholder);	// closed, so it reads again when its plus is next opened
		}
		if (selected is not null && Find(selected) is { } reselect)
			SelectedNode = reselect;
	}
}
