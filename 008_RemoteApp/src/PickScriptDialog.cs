/*
 * Shows one server's name and a combo box of the script names from the services; after the dialog
 * closes, Script gives the chosen name.
 */
namespace Remote.App;

/// <summary>
/// The script to run on one server.
/// </summary>
internal sealed class PickScriptDialog : Form
{
    private readonly ComboBox _script;

    public PickScriptDialog(AppServices services, string server)
    {
        Ui.BeginInit(this, "Run a script", 420, 130);
        Controls.Add(new Label { Text = "On " + server + ":", Location = new Point(14, 14), Size = new Size(392, 18), AutoEllipsis = true });
        Controls.Add(Ui.NewLabel("Script:", 14, 40));
        var scripts = services.Scripts.Names();
        // The first script name is preselected, and an empty string is passed when there are no
        // scripts.
        Controls.Add(_script = Ui.NewCombo(70, 40, 336, scripts, scripts.FirstOrDefault() ?? ""));
        Ui.OkCancel(this, "Run");
        Ui.EndInit(this);
    }

    /// <summary>
    /// Null when the combo box has no selection.
    /// </summary>
    public string? Script => _script.SelectedItem as string;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
    }
}
