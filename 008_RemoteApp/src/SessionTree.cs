using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Remote.App;

/// <summary>
/// Sessions tree without horizontal scrolling, double buffered, with drop highlighting,
/// edge scrolling and an overlay mark on individual nodes.
/// </summary>
internal sealed class SessionTree : TreeView
{
    /// <summary>
    /// Window style applied at creation so the tree never shows a horizontal scroll bar.
    /// </summary>
    private const int NoSidewaysScroll = 0x8000;
    private const int SetExtendedStyle = 0x112C;
    private const int Buffered = 0x4;                  // TVS_EX_DOUBLEBUFFER
    private const int SelectItem = 0x110B;             // TVM_SELECTITEM
    private const int DropHighlight = 0x8;             // TVGN_DROPHILITE
    private const int VerticalScroll = 0x115;
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendItem(nint window, int message, nint wParam, ref TreeItem item);
    [DllImport("comctl32.dll", EntryPoint = "ImageList_SetOverlayImage")]
    private static extern bool ImageList_SetOverlayImage(nint list, int image, int overlay);

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams parameters = base.CreateParams;
            parameters.Style |= NoSidewaysScroll;
            return parameters;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The extended style needs a live handle, so it is set after the base creates it;
        // recreating the handle runs this again.
        // The style is the Windows tree view's own; Mono's draws its tree itself.
        if (OperatingSystem.IsWindows())
            SendMessage(Handle, SetExtendedStyle, Buffered, Buffered);
    }

    protected override void OnBeforeExpand(TreeViewCancelEventArgs e)
    {
        // WinForms also scrolls the top toward a freshly expanded node, which for the
        // last nodes of a long list is far enough to hide the siblings. Keep the pan
        // that brought us here.
        _top = TopNode;
        base.OnBeforeExpand(e);
    }

    TreeNode _top;
    protected override void OnAfterExpand(TreeViewEventArgs e)
    {
        base.OnAfterExpand(e);
        // Restores the top row captured before the expand, only if it still belongs to a tree and
        // the expand moved it; the field is cleared so a later expand cannot reuse a stale anchor.
        TreeNode anchor = _top;
        if (anchor is not null && anchor.TreeView is not null && !ReferenceEquals(TopNode, anchor))
            TopNode = anchor;
        _top = null;
    }

    TreeNode _dropTarget;
    /// <summary>
    /// The row the native tree highlights as a drop target.
    /// </summary>
    public TreeNode DropTarget
    {
        get => _dropTarget;
        set
        {
            // Before the handle exists the value is not stored either, so a target set too early
            // is dropped rather than applied later.
            if (ReferenceEquals(_dropTarget, value) || !IsHandleCreated)
                return;
            _dropTarget = value;
            // Passing zero clears the native drop highlight, which is the Windows tree view's own.
            if (OperatingSystem.IsWindows())
                SendMessage(Handle, SelectItem, DropHighlight, value is null ? 0 : value.Handle);
        }
    }

    /// <summary>
    /// Pans the tree by one line when the pointer is within one row of the top or
    /// bottom edge.
    /// </summary>
    public void ScrollAtEdge(Point client)
    {
        // One row height counts as the edge band at the top and at the bottom. The scroll is the
        // Windows tree view's own message.
        if (!OperatingSystem.IsWindows())
            return;
        int edge = ItemHeight;
        if (client.Y < edge)
            SendMessage(Handle, VerticalScroll, 0, 0);
        else if (client.Y > ClientSize.Height - edge)
            SendMessage(Handle, VerticalScroll, 1, 0);
    }

    public int OverlayImage { get; set; } = -1;

    public void Mark(TreeNode node, bool on)
    {
        // Overlay index 1 must be bound to an image in the tree's own image list, and the node
        // needs a native handle, otherwise nothing is sent.
        if (!IsHandleCreated || OverlayImage < 0 || ImageList is null || !ReferenceEquals(node.TreeView, this) || node.Handle == 0)
            return;
        // The overlay is the Windows tree view's own (comctl32); Mono's draws its tree itself.
        if (!OperatingSystem.IsWindows())
            return;
        ImageList_SetOverlayImage(ImageList.Handle, OverlayImage, 1);
        // Overlay state lives in bits 8 to 11, so 0x100 selects overlay 1 and the mask 0xF00
        // clears any other overlay.
        TreeItem item = new() { Mask = 0x18, Item = node.Handle, State = on ? 0x100 : 0, StateMask = 0xF00 };
        SendItem(Handle, 0x113F, 0, ref item);
    }

    /// <summary>
    /// Field order and sizes follow the native item layout sent by reference; reordering breaks the
    /// call.
    /// </summary>
    internal struct TreeItem
    {
        public uint Mask;
        public nint Item;
        public int State, StateMask;
        public nint Text;
        public int TextMax, Image, SelectedImage, Children;
        public nint Param;
    }
}
