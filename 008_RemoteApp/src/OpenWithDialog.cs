using Remote.Sessions;

namespace Remote.App;

/// <summary>What is done with a file of the server that is opened — asked while
/// <c>AppSettings.OpenRemoteWith</c> says to ask.</summary>
internal sealed class OpenWithDialog : Form
{
    private readonly RadioButton _editor;
    private readonly RadioButton _program;
    private readonly CheckBox _keep;

    /// <summary><paramref name="program"/> is the settings' own editor; empty: the program Windows has
    /// for <paramref name="name"/>'s kind of file.</summary>
    public OpenWithDialog(string name, string program)
    {
        Ui.BeginInit(this, "Open a file of the server", 470, 206);
        // UseMnemonic is off so an ampersand in the file name is shown and is not made a shortcut
        // key.
        Controls.Add(new Label { Text = "Open " + name + " with:", Location = new Point(14, 14), Size = new Size(440, 20), AutoEllipsis = true, UseMnemonic = false });
        // The program's own editor is chosen unless the user picks another.
        _editor = new RadioButton { Text = "The program's own &editor, in a tab over this session", Location = new Point(24, 40), AutoSize = true, Checked = true };
        _program = new RadioButton
        {
            Text = program.Length > 0 ? System.IO.Path.GetFileNameWithoutExtension(program) + ", the editor of the &settings"
                : "The program &Windows opens it with",
            Location = new Point(24, 66),
            AutoSize = true,
        };
        // Off at first, so the question comes back unless the user asks for it not to.
        _keep = Ui.NewCheck("&Do this every time, without asking", 24, 100, false);
        Controls.AddRange([_editor, _program, _keep]);

        Controls.Add(new Label { Text = "It can be changed under Edit, Preferences, General.", Location = new Point(42, 124), Size = new Size(410, 20), ForeColor = Ui.Muted });
        Ui.OkCancel(this, "Open");
        Ui.EndInit(this);
    }

    /// <summary>"editor" or "program".</summary>
    public string Choice => _editor.Checked ? "editor" : "program";

    public bool Keep => _keep.Checked;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
    }
}
