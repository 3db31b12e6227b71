/*
 * Shows the given text in a read-only, scrolling box in Ui.Mono. Line endings are first reduced to
 * LF, then all turned to CRLF, so mixed input never doubles a CR.
 */
namespace Reg.App;

/// <summary>Read-only text, with a fixed-width font so columns and arrows line up.</summary>
internal sealed class TextDialog : AppForm
{
    public TextDialog(string title, string text)
    {
        Ui.BeginInit(this, title, 720, 560, false);
        MinimizeBox = false;
        ShowInTaskbar = false;
        var box = new TextBox
        {
            Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Font = Ui.Mono
        };
        Controls.Add(box);
        Ui.EndInit(this);
        // When the form is shown, the caret moves to the start and nothing is selected.
        Shown += (_, _) => box.Select(0, 0);
    }
}
