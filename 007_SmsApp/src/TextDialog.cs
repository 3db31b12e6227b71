namespace Sms.App;

/// <summary>Read-only text in a scrollable window, for the messages of a number opened on its own.</summary>
internal sealed class TextDialog : AppForm
{
    public TextDialog(string title, string text)
    {
        Ui.BeginInit(this, title, 720, 560, dialog: false);
        MinimizeBox = false;
        ShowInTaskbar = false;
        // Line endings are made uniform first so a lone "\n" and an existing "\r\n" both end up as
        // one "\r\n", which the text box needs to break lines.
        var box = new TextBox { Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Consolas", 9.5F) };
        Controls.Add(box);
        Ui.EndInit(this);
        // Clears the selection the text box would otherwise show over all its text on opening.
        Shown += (_, _) => box.Select(0, 0);
    }
}
