using System.Windows.Forms;

namespace Sms.App;

/// The compose box with a hook in front of paste: Ctrl+V, the context menu's
/// Paste and the toolbar's all send WM_PASTE, and whoever is listening may
/// handle it before the text box takes what is on the clipboard.
internal sealed class ComposeBox : TextBox
{
    private const int WmPaste = 0x0302;

    /// Returns true when the paste was handled elsewhere.
    public Func<bool>? Pasting { get; set; }

    protected override void WndProc(ref Message m)
    {
        // When the handler returns true the message is swallowed and the text box never pastes;
        // with no handler the paste goes ahead.
        if (m.Msg == WmPaste && (Pasting?.Invoke() ?? false)) return;
        base.WndProc(ref m);
    }
}
