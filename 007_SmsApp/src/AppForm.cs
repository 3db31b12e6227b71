namespace Sms.App;

/// <summary>Applies the title bar whenever a window's handle is created.</summary>
internal class AppForm : Form
{
    /// <summary>
    /// The handle can be recreated, so the title bar is applied on each creation, after the base
    /// handler runs.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
    }

    /// <summary>A headless run must be able to settle its dialogs from a script.</summary>
    protected override bool ShowWithoutActivation => Dialogs.Headless;
}
