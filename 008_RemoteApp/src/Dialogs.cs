namespace Remote.App;

/// <summary>
///     The one way this application shows a message. In the headless mode every message returns
///     immediately and is remembered, so the caller decides what to do.
/// </summary>
internal static class Dialogs
{
    public const string Caption = "Welradex Remote";

    /// <summary>When true, no message box is shown.</summary>
    public static bool Headless { get; set; }

    /// <summary>The answer returned for every question asked while headless.</summary>
    public static DialogResult HeadlessAnswer { get; set; } = DialogResult.Yes;

    /// <summary>Everything that would have been shown.</summary>
    public static List<string> Suppressed { get; } = [];

    public static void Info(IWin32Window? owner, string text) =>
        Show(owner, text, MessageBoxButtons.OK, MessageBoxIcon.Information);

    public static void Warn(IWin32Window? owner, string text) =>
        Show(owner, text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    public static void Error(IWin32Window? owner, string text) =>
        Show(owner, text, MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>
    /// A yes or no; <paramref name="danger"/> asks it with the warning sign, for what cannot be taken
    /// back, and without <paramref name="defaultYes"/> Enter answers no.
    /// </summary>
    public static bool Confirm(IWin32Window? owner, string text, bool danger = false, bool defaultYes = true) =>
        Show(owner, text, MessageBoxButtons.YesNo, danger ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
            defaultYes ? MessageBoxDefaultButton.Button1 : MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <returns>Yes, No, or Cancel.</returns>
    public static DialogResult Ask(IWin32Window? owner, string text) =>
        Show(owner, text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

    private static DialogResult Show(IWin32Window? owner, string text, MessageBoxButtons buttons, MessageBoxIcon icon,
        MessageBoxDefaultButton first = MessageBoxDefaultButton.Button1)
    {
        if (Headless)
        {
            // The icon name goes in front so a caller can tell errors from information in what was
            // kept.
            Suppressed.Add($"[{icon}] {text}");
            // OK-only messages answer OK; every question gets HeadlessAnswer, which is Yes unless
            // set otherwise, so a headless Confirm returns true.
            return buttons == MessageBoxButtons.OK ? DialogResult.OK : HeadlessAnswer;
        }

        // A MessageBox owned by a form that is mid-destruction has no message loop to land on
        // and never returns; this stops the whole process hanging on it.
        if (owner is Control c && (!c.IsHandleCreated || c.IsDisposed))
            owner = null;
        return MessageBox.Show(owner, text, Caption, buttons, icon, first);
    }
}
