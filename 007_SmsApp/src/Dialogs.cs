namespace Sms.App;

/// <summary>
///     The one way this application shows a message. In the headless mode every message returns
///     immediately with OK or Yes, so the caller goes on.
/// </summary>
internal static class Dialogs
{
    public const string Caption = "Welradex SMS";

    /// <summary>When true, no message box is shown.</summary>
    public static bool Headless { get; set; }

    public static void Info(IWin32Window? owner, string text) =>
        Show(owner, text, MessageBoxButtons.OK, MessageBoxIcon.Information);

    public static void Warn(IWin32Window? owner, string text) =>
        Show(owner, text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    public static bool Confirm(IWin32Window? owner, string text, bool warning = false) =>
        Show(owner, text, MessageBoxButtons.YesNo, warning ? MessageBoxIcon.Warning : MessageBoxIcon.Question) ==
        DialogResult.Yes;

    private static DialogResult Show(IWin32Window? owner, string text, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        if (Headless)
            return buttons == MessageBoxButtons.OK ? DialogResult.OK : DialogResult.Yes;

        // A MessageBox owned by a form that is mid-destruction has no message loop to land on
        // and never returns; this stops the whole process hanging on it.
        if (owner is Control c && (!c.IsHandleCreated || c.IsDisposed))
            owner = null;
        return MessageBox.Show(owner, text, Caption, buttons, icon);
    }
}
