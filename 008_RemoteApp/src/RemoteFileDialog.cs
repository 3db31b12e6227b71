/*
 * Browses a server's folders through IRemoteFiles and turns a typed or picked name into the full
 * path of a file to open or save. GoAsync resolves and lists a folder, folders first. Only after
 * both calls succeed does it replace _shown, _items and the rows together, so row indices match
 * _items for Chosen. AcceptAsync reads _shown and _items to either enter a folder or close with
 * Result set. UI events start both without awaiting them.
 */
using System.Windows.Forms;
using Remote.Files;
using Remote.Ssh;

namespace Remote.App;

/// <summary>
/// A modal file browser: where a file is read from or saved to, on the server the session is on.
/// </summary>
internal sealed class RemoteFileDialog : Form
{
    private readonly IRemoteFiles _files;
    private readonly bool _save;

    private readonly TextBox _folder = Ui.NewText(14, 36, 452, "");
    private readonly Button _up = Ui.NewButton("Up", 472, 35);
    private readonly ListView _list = new()
    {
        Location = new Point(14, 68), Size = new Size(512, 250), View = View.Details,
        FullRowSelect = true, MultiSelect = false, HideSelection = false,
    };
    private readonly TextBox _name = Ui.NewText(100, 328, 426, "");
    private readonly Label _note = new()
    {
        Location = new Point(14, 358), Size = new Size(320, 34), ForeColor = Ui.Bad,
    };

    public string Result { get; private set; } = "";

    public RemoteFileDialog(IRemoteFiles files, string folder, string name, bool save, string user)
    {
        _files = files;
        _save = save;

        Ui.BeginInit(this, save ? "Save on the server" : "Open a file of the server", 540, 440);

        Controls.Add(Ui.NewLabel(
            save ? "The file is saved on the server, as " + user + ". In the folder:"
                 : "The file is read as " + user + ". In the folder:",
            14, 12));
        Controls.Add(Ui.NewLabel("File name:", 14, 331));

        _list.SmallImageList = FileGlyphs.List();
        _list.Columns.Add("Name", 280);
        _list.Columns.Add("Size", 90, HorizontalAlignment.Right);
        _list.Columns.Add("Changed", 120);

        _name.Text = name;
        Controls.AddRange([_folder, _up, _list, _name, _note]);

        var (ok, _) = Ui.OkCancel(this, save ? "Save" : "Open");
        // With no DialogResult, the button does not close the form by itself. AcceptAsync sets OK
        // only when it settles on a file.
        ok.DialogResult = DialogResult.None;
        ok.Click += (_, _) => _ = AcceptAsync();

        _up.Click += (_, _) => _ = GoAsync(RemotePath.Parent(_shown));
        _folder.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) { return; }
            e.SuppressKeyPress = true;
            _ = GoAsync(_folder.Text.Trim());
        };
        _list.SelectedIndexChanged += (_, _) =>
        {
            var item = Chosen;
            // Only files copy their name into the box. Selecting a folder leaves a typed save name
            // as it was.
            if (item is not null && !item.IsDirectory) { _name.Text = item.Name; }
        };
        _list.ItemActivate += (_, _) =>
        {
            var item = Chosen;
            if (item is not null && item.IsDirectory) { _ = GoAsync(item.FullPath); }
            else if (Chosen is not null) { _ = AcceptAsync(); }
        };

        Ui.EndInit(this);

        // The columns share the width left beside the scrollbar. For example, 490 gives Size 88,
        // Changed 147 and Name 255, so the three always add up exactly.
        var width = _list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
        _list.Columns[1].Width = width * 18 / 100;
        _list.Columns[2].Width = width * 30 / 100;
        _list.Columns[0].Width = width - _list.Columns[1].Width - _list.Columns[2].Width;

        Shown += (_, _) =>
        {
            _name.Focus();
            var dot = _name.Text.LastIndexOf('.');
            // Selects the stem so typing keeps the extension: "report.txt" selects "report".
            // Because dot must be above 0, ".bashrc" is selected whole.
            _name.Select(0, dot > 0 ? dot : _name.Text.Length);
        };

        _ = GoAsync(folder);
    }

    /// <summary>
    /// The bounds check returns null rather than throwing if a selected row has no matching item.
    /// </summary>
    private FileItem? Chosen =>
        _list.SelectedIndices.Count == 1 && _list.SelectedIndices[0] < _items.Count
            ? _items[_list.SelectedIndices[0]] : null;

    /// <summary>The folder shown, in the server's words.</summary>
    public string Folder => _shown;
    /// <summary>What is in it, their names; what the tests read.</summary>
    public IReadOnlyList<string> Listed => [.. _items.Select(item => item.Name)];

    /// <summary>The name as typed; what the tests read and set.</summary>
    public string FileName { get => _name.Text; set => _name.Text = value; }

    /// <summary>Lists a folder; a relative path in the login's, <c>~</c> in the login's home.</summary>
    public async Task GoAsync(string path)
    {
        _note.Text = "";
        try
        {
            // An empty path lists the root.
            var resolved = await _files.ResolveAsync(path.Length > 0 ? path : "/", CancellationToken.None);
            var items = (await _files.ListAsync(resolved, CancellationToken.None))
                .OrderBy(item => !item.IsDirectory).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The form may have closed during the awaits. Its controls are left untouched then.
            if (IsDisposed) { return; }

            _folder.Text = _shown = resolved;
            _items = items;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var item in _items)
            {
                _list.Items.Add(new ListViewItem(
                    [item.Name, item.IsDirectory ? "" : Ui.FormatSize(item.Size), item.Modified?.ToLocalTime().ToString("g") ?? ""],
                    FileGlyphs.Index(item)));
            }
            _list.EndUpdate();

            // "/" has no parent to go up to.
            _up.Enabled = resolved != "/";
        }
        catch (Exception ex) when (ex is SshException or OperationCanceledException)
        {
            if (IsDisposed) { return; }
            _note.Text = ex.Message;
            // _shown and the rows still hold the last folder that listed. The box is put back to
            // match them.
            _folder.Text = _shown;
        }
    }

    /// <summary>
    /// Chooses what the name is a file for: a choice made (a folder opened, instead, when it is one), or none said (the
    /// server refusing it said why).
    /// </summary>
    public async Task<bool> AcceptAsync()
    {
        var name = _name.Text.Trim();
        // _shown stays empty until a listing has succeeded, so nothing is accepted before then.
        if (name.Length == 0 || _shown.Length == 0) { return false; }
        var path = name.StartsWith('/') ? name : RemotePath.Combine(_shown, name);

        var here = _items.FirstOrDefault(item => item.FullPath == path);
        // The server is asked only when the listing lacks the path and the name points elsewhere
        // or a file is being opened. A plain new name to save needs no lookup.
        if (here is null && (name.Contains('/') || !_save))
        {
            try { here = await _files.StatAsync(path, CancellationToken.None); }
            catch (SshException ex) when (ex is not SshDisconnectedException)
            {
                if (!_save) { _note.Text = path + " is not there."; return false; }
                // There may be no entry and be nothing wrong: to save a file that is not there yet.
            }
        }
        if (here is not null && here.IsDirectory)
        {
            // Clearing the name keeps the folder's name from being taken as the file name inside
            // it.
            _name.Text = "";
            await GoAsync(path);
            return false;
        }

        Result = path;
        DialogResult = DialogResult.OK;
        return true;
    }

    private string _shown = "";
    private List<FileItem> _items = [];

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
    }

    protected override void Dispose(bool disposing)
    {
        // The image list was made for this dialog in the constructor, so it is disposed with it.
        if (disposing) { _list.SmallImageList?.Dispose(); }
        base.Dispose(disposing);
    }
}
