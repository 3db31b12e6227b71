/*
 * Asks how to handle one symbolic link found while copying a folder, and the caller reads Choice
 * and ForAll once the form closes. The labels show the link's name, what it points to and its full
 * path. Three radio buttons pick the action, with following the link selected at the start. A
 * checkbox carries the choice over to later links, and the cancel button is relabelled to stop the
 * whole sync. Controls go in between Ui.BeginInit and Ui.EndInit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Remote.Files;

namespace Remote.App;

/// <summary>
/// What to do with a symbolic link met while copying a folder: what it points to,
/// the link itself, or nothing at all.
/// </summary>
internal sealed class LinkDialog : Form
{
    private readonly RadioButton _follow;
    private readonly RadioButton _link;
    private readonly RadioButton _skip;
    private readonly CheckBox _all;

    public LinkDialog(FileItem link, string points, bool upload)
    {
        Ui.BeginInit(this, "Symbolic link", 540, 290, true);

        Controls.Add(new Label
        {
            Text = link.Name + " is a symbolic link" +
                (link.IsDirectory ? " to a folder" : "") + ". It points to:",
            Location = new(14, 14), Size = new(512, 18), AutoEllipsis = true
        });
        // An empty target is shown as a placeholder sentence rather than an empty box.
        Controls.Add(new TextBox
        {
            Text = points.Length > 0 ? points : "(nothing that could be read)",
            Location = new(14, 36), Width = 512, ReadOnly = true, TabStop = false
        });
        Controls.Add(new Label
        {
            Text = link.FullPath, Location = new(14, 64), Size = new(512, 18),
            ForeColor = Ui.Muted, AutoEllipsis = true
        });

        // Starts checked, so Choice gives Follow unless the user picks another option.
        _follow = new() { Text = link.IsDirectory
            ? "Copy what it points to: the folder, with everything in it"
            : "Copy what it points to: the file, in the link's place",
            Location = new(14, 96), AutoSize = true, Checked = true };
        // When uploading, the new link is made on the server; otherwise it is made on this
        // computer.
        _link = new() { Text = "Copy the link itself: a link " +
            (upload ? "on the server" : "on this computer") +
            " that points to the same place",
            Location = new(14, 122), AutoSize = true };
        _skip = new() { Text = "Skip it", Location = new(14, 148), AutoSize = true };
        _all = Ui.NewCheck("Do this for the remaining links", 14, 190);
        Controls.AddRange(new Control[] { _follow, _link, _skip, _all });
        // A one-pixel-high label serves as a rule between the radio buttons and the checkbox below
        // it.
        Controls.Add(new Label { Location = new(14, 180), Size = new(512, 1), BackColor = Ui.Border });

        var (go, cancel) = Ui.OkCancel(this, "OK");
        cancel.Text = "Stop the sync";
        cancel.Width = 110;
        // Cancel is widened to 110 and sits 14 pixels from the right edge, since 124 is 110 plus
        // 14. OK sits 96 pixels to the left of it.
        cancel.Left = ClientSize.Width - 124;
        go.Left = cancel.Left - 96;
        Ui.EndInit(this);
    }

    /// <summary>
    /// Link and Skip are checked first, so Follow is the result when neither of them is checked.
    /// </summary>
    public LinkChoice Choice => _link.Checked
        ? LinkChoice.Link : (_skip.Checked ? LinkChoice.Skip : LinkChoice.Follow);

    /// <summary>Whether the choice holds for the remaining links.</summary>
    public bool ForAll => _all.Checked;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs after the base call, once the window handle exists.
        Ui.TitleBar(this);
    }
}
