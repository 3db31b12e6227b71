/*
 * Lets the user either tick saved SSH sessions and pick a script to add for them, or, when given a
 * script name, change only the script. With no onlyScript, the form lists every non-temporary SSH
 * session sorted by folder and name, with an All button that ticks every row. Otherwise it shows
 * just the script combo, preset to that name. The OK button will not close the add form while
 * nothing is ticked. After closing, Chosen gives the ticked session ids and Script the selected
 * name.
 */
using Remote.Sessions;

namespace Remote.App;

/// <summary>
/// Chooses servers and a script. Checked, not selected, so the servers can be picked one by
/// one without holding Ctrl.
/// </summary>
internal sealed class PickServersDialog : Form
{
    private readonly ComboBox _script;
    private readonly CheckedListBox _servers = new CheckedListBox
    {
        Location = new Point(14, 36), Size = new Size(392, 220), CheckOnClick = true, IntegralHeight = false,
    };

    public PickServersDialog(AppServices services, string? onlyScript)
    {
        var adding = onlyScript == null;
        Ui.BeginInit(this, adding ? "Add servers" : "Change script", 420, adding ? 350 : 130);
        var scriptTop = 14;
        if (adding)
        {
            Controls.Add(Ui.NewLabel("The servers (saved SSH sessions):", 14, 10));
            foreach (var profile in services.Sessions.All
                .Where(s => s.Protocol == SessionProtocol.Ssh && !s.Temporary)
                .OrderBy(s => s.Folder + "/" + s.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                // Each item keeps the session id and shows "Folder / Name", or just the name when
                // the folder is empty.
                _servers.Items.Add(new Choice(profile.Id, (profile.Folder.Length > 0 ? profile.Folder + " / " : "") + profile.DisplayName));
            }
            Controls.Add(_servers);
            var all = Ui.NewButton("All", 14, 262, 60);
            all.Click += (_, _) => { for (var i = 0; i < _servers.Items.Count; i++) _servers.SetItemChecked(i, true); };
            Controls.Add(all);
            // In add mode, the script row sits below the list, level with the All button.
            scriptTop = 262;
        }
        Controls.Add(Ui.NewLabel("Script:", adding ? 110 : 14, scriptTop + 2));
        var scripts = services.Scripts.Names();
        _script = Ui.NewCombo(adding ? 160 : 70, scriptTop, adding ? 246 : 336, scripts, onlyScript ?? scripts.FirstOrDefault() ?? "");
        Controls.Add(_script);
        Ui.OkCancel(this, adding ? "Add" : "OK").Item1.Click += (_, _) =>
        {
            if (adding && _servers.CheckedItems.Count == 0)
            {
                Dialogs.Info(this, "Tick the servers to add.");
                // Clearing the result keeps the dialog open, so adding cannot end with no server
                // ticked.
                DialogResult = DialogResult.None;
            }
        };
        Ui.EndInit(this);
    }

    /// <summary>What was ticked.</summary>
    public IReadOnlyList<Guid> Chosen
    {
        get
        {
            var chosen = new List<Guid>();
            // In change-script mode the list is never filled, so this is empty.
            chosen.AddRange(_servers.CheckedItems.Cast<Choice>().Select(c => c.Id));
            return chosen.AsReadOnly();
        }
    }

    public string? Script => _script.SelectedItem as string;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
    }

    private sealed record Choice(Guid Id, string Name)
    {
        public override string ToString() => Name;
    }
}
