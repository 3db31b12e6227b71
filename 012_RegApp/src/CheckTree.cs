using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Reg.Exporting;

namespace Reg.App;

// One item for CheckTree to show: its text and icon, its check, and its children once they are loaded.
/// <summary>One node in the export dialog's tree: filling it is where the cost is, and it comes last.</summary>
internal interface ICheckItem
{
	string Text { get; }
	string? Note => null;	// a short note shown beside the text
	int Image { get; }		// 0 key, 3 hive, 4 string value, 5 any other value
	Check State { get; }
	IReadOnlyList<ICheckItem>? Children { get; }	// null while not yet known, read once a key has been opened
	bool MayHaveChildren { get; }	// whether it could - a plus for an item that has not been read yet
	/// <summary>
	/// Does the costly work of finding children; until then MayHaveChildren stands in for Children.
	/// </summary>
	void Load();			// fills Children in - a key may cost a registry read, which is why this happens only when its node opens
	void Set(bool on);		// on checks everything under it as well, off clears it
}

// A tree of checkable items - a check box each as its state image, and a plus to look inside that loads the item when it opens.
// The count of what is checked is not this control's business - only the dialog using it knows what the checks count for.
internal sealed class CheckTree : NotedTree
{
	/// <summary>
	/// A nul text cannot be a key or value name shown here, so a lone child with this text marks a
	/// node that has not been loaded yet.
	/// </summary>
	private const string Placeholder = "\0";

	public CheckTree()
	{
		StateImageList = Icons.Checks();
		ImageList = Icons.Make();
		HideSelection = false;
		BorderStyle = BorderStyle.None;
	}

	// Raised after a check changed, so the dialog can count again.
	public event Action? Checked;

	public void Show(IEnumerable<ICheckItem> roots)
	{
		BeginUpdate();
		try
		{
			Nodes.Clear();
			foreach (var item in roots)
				Nodes.Add(Node(item));
		}
		finally { EndUpdate(); }
	}

	// The item a node stands for - what a dialog reads back once it has checked what it wanted.
	public static ICheckItem ItemOf(TreeNode node) => (ICheckItem)node.Tag;

	private static TreeNode Node(ICheckItem item)
	{
		// The state image index is the Check value itself, so the check images must be listed in
		// the order of that enum.
		var node = new TreeNode(item.Text) { Tag = item, ImageIndex = item.Image, SelectedImageIndex = item.Image, StateImageIndex = (int)item.State };
		if (item.Children is { } children)
			foreach (var child in children)
				node.Nodes.Add(Node(child));
		else if (item.MayHaveChildren)
			node.Nodes.Add(Placeholder);	// expandable but empty until it opens
		return node;
	}

	protected override void OnBeforeExpand(TreeViewCancelEventArgs e)
	{
		base.OnBeforeExpand(e);
		// Only a node still holding just the placeholder is loaded, so opening it a second time
		// reads nothing again.
		if (e.Node is { } node && node.Nodes.Count == 1 && node.Nodes[0].Text == Placeholder)
		{
			var item = ItemOf(node);
			Cursor = Cursors.WaitCursor;
			// The wait cursor is put back even when Load throws; the node then keeps its
			// placeholder and tries again on the next open.
			try { item.Load(); }
			finally { Cursor = Cursors.Default; }
			node.Nodes.Clear();
			// An item that loaded no children loses its plus, since the placeholder is cleared and
			// nothing replaces it.
			node.Nodes.AddRange(((item.Children ?? Array.Empty<ICheckItem>()).Select(Node)).ToArray());
		}
	}

	// A left click on the state image toggles the check, as the space key does.
	protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
	{
		base.OnNodeMouseClick(e);
		if (e.Button == MouseButtons.Left && e.Node is { } node && HitTest(e.Location).Location == TreeViewHitTestLocations.StateImage)
			Toggle(node);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.KeyCode == Keys.Space && SelectedNode is { } node)
		{
			Toggle(node);
			e.Handled = e.SuppressKeyPress = true;
		}
	}

	// Toggles a node's item and redraws the marks it touches.
	public void Toggle(TreeNode node)
	{
		var item = ItemOf(node);
		// A partly checked item goes to all, not to none.
		item.Set(item.State != Check.On);	// all goes to none and anything else to all, the usual three-way move
		Refresh(node);
		Checked?.Invoke();
	}

	public void SetAll(bool on)
	{
		foreach (TreeNode node in Nodes)
		{
			ItemOf(node).Set(on);
			Refresh(node);
		}
		Checked?.Invoke();
	}

	// Redraws the mark of a node, of every node under it, and of every node above it.
	private void Refresh(TreeNode node)
	{
		// Checking one item changes the items under it, and every item above it may become partly
		// checked, so both directions are redrawn.
		void Down(TreeNode at)
		{
			if (at.Tag is ICheckItem item)
				at.StateImageIndex = (int)item.State;
			foreach (TreeNode child in at.Nodes)
				Down(child);
		}
		Down(node);
		for (var up = node.Parent; up is not null; up = up.Parent)
			up.StateImageIndex = (int)ItemOf(up).State;
	}

	protected override string? NoteOf(TreeNode node) => node.Tag is ICheckItem item ? item.Note : null;
}


// The export made from a key - its children filled in the first time someone looks. Only a key may have children; a value's note is the name of its type.
internal sealed class ExportItem : ICheckItem
{
	private List<ICheckItem>? _children;

	public ExportItem(ExportNode node) => Node = node;

	public ExportNode Node { get; }

	public string Text => Node.Name;

	public string? Note => Node.IsValue ? RegValue.TypeName(Node.Type.GetValueOrDefault()) : null;

	public int Image => Node.IsValue
		? (Node.Type is RegType.String or RegType.ExpandString or RegType.Link or RegType.MultiString ? Icons.Text : Icons.Binary)
		: (Node.Key.IsHive ? Icons.Hive : Icons.Folder);

	public Check State => Node.State;

	/// <summary>
	/// The wrappers are made once and kept, so the tree and later reads see the same items for the
	/// same nodes.
	/// </summary>
	public IReadOnlyList<ICheckItem>? Children => Node.Children is null
		? null
		: _children ??= Node.Children.Select(child => new ExportItem(child)).ToList<ICheckItem>();

	public bool MayHaveChildren => !Node.IsValue && Node.MayHaveChildren;

	public void Load() => Node.Load();

	public void Set(bool on) => Node.Set(on);
}
