namespace Reg.App;

/// <summary>
/// A tree whose nodes may carry a note: a few words drawn after the label, in the muted colour (a key's
/// readable name, a value's type).
/// </summary>
internal abstract class NotedTree : TreeView
{
    protected NotedTree() => DrawMode = TreeViewDrawMode.OwnerDrawText;

    /// <summary>The note drawn after the node's label; null for none.</summary>
    protected virtual string? NoteOf(TreeNode node) => null;

    protected override void OnDrawNode(DrawTreeNodeEventArgs e)
    {
        // The label is drawn as the tree draws it; the note goes just after it. The selected label's
        // background is laid first: Mono's tree draws that label in the highlight text colour only.
        if ((e.State & TreeNodeStates.Selected) != 0) e.Graphics.FillRectangle(SystemBrushes.Highlight, e.Bounds);
        e.DrawDefault = true;
        base.OnDrawNode(e);
        if (e.Node is { } node && !e.Bounds.IsEmpty && NoteOf(node) is { Length: > 0 } note)
            TextRenderer.DrawText(e.Graphics, note, node.NodeFont ?? Font, new Point(e.Bounds.Right + Ui.Px(4), e.Bounds.Top), Ui.Muted, TextFormatFlags.NoPrefix);
    }
}
