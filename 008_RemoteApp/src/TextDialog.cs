/*
 * Shows a body of text in a read-only monospace box that fills the form, with setup and title bar
 * handled by the shared Ui helpers.
 */
namespace Remote.App;

/// <summary>Read-only view of a larger body of text.</summary>
internal sealed class TextDialog : Form
{
    public TextDialog(string title, string text)
    {
        Ui.BeginInit(this, title, 720, 560);
        MinimizeBox = false;
        ShowInTaskbar = false;

        // Collapsing "\r\n" to "\n" first keeps existing Windows line endings from doubling when
        // every "\n" is expanded back to "\r\n"; a lone "\r" is left as is.
        var box = new TextBox
        {
            Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9.5f)
        };
        Controls.Add(box);
        Ui.EndInit(this);

        // Once shown, the caret goes to the start with nothing selected.
        Shown += (_, _) => box.Select(0, 0);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
    }
}
