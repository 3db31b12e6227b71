/*
 * Shows one label and text box, plus an optional note that makes the window 176 tall instead of
 * 136; Value reads the box's text.
 */
using System.Windows.Forms;

namespace Sms.App;

/// <summary>Asks for one piece of text.</summary>
internal sealed class PromptDialog : AppForm
{
    private readonly TextBox _value;

    public PromptDialog(string title, string label, string value = "", string note = "")
    {
        Ui.BeginInit(this, title, 440, note.Length > 0 ? 176 : 136);
        Controls.Add(Ui.NewLabel(label, 14, 14));
        _value = Ui.NewText(14, 40, 412, value);
        Controls.Add(_value);
        if (note.Length > 0)
        {
            Controls.Add(Ui.NewNote(note, 14, 72, 412, 40));
        }

        Ui.OkCancel(this, "OK");
        Ui.EndInit(this);
        // Selects the starting text once the window shows, so typing replaces it.
        Shown += (_, _) => _value.SelectAll();
    }

    public string Value => _value.Text;
}
