using Remote.Files;
using Remote.Ssh;

namespace Remote.App;

// What a file or a set of files is: when, how big, what is inside, who owns it, who may read it,
// write it and run it (a folder: look inside it) — on the server.
//
// Over a selection of several items a box that the items do not agree on is filled, and the boxes
// a bare OK leaves alone stay as each of them has them: only what was changed is sent. The numeric
// mode shows the whole nine bits, or "mixed" where they differ. OK asks before it changes what is
// inside a folder, and refuses an owner or group name the server does not have.
internal sealed class PropertiesDialog : Form
{
    // Adding up what is inside a folder and reading the server's users and groups both take a
    // while, so the dialog shows first and fills in when they answer. Closing the dialog cancels
    // the adding up; a reply that comes after that is thrown away.
    private readonly IReadOnlyList<FileItem> _items;
    private readonly Func<bool, IProgress<int>?, CancellationToken, Task<TreeSummary>> _summarize;
    private readonly Task<RemoteAccounts> _accountsTask;
    private readonly CancellationTokenSource _cancel = new();
    private readonly TreeSummary _own = new();

    private static readonly string[] Who = ["Owner", "Group", "Everyone else"];
    private readonly CheckBox[] _bits = new CheckBox[9]; // read write execute × owner group rest
    private readonly CheckState[] _initial = new CheckState[9];
    private readonly bool[] _touched = new bool[9];
    private readonly Label[] _whoLabels = new Label[3];
    private readonly TextBox _octal = Ui.NewText(112, 326, 60, "", false);
    private readonly Label _modeText = new()
    { Location = new(184, 329), AutoSize = true, Font = new("Consolas", 9.5f) };
    private readonly CheckBox _recursive = Ui.NewCheck("Also for everything inside (recursive)", 14, 360, false);
    private readonly Label _status = new()
    { Location = new(32, 384), Size = new(366, 36), ForeColor = Ui.Muted };
    private readonly Label _size = new()
    { Location = new(100, 121), Size = new(300, 18), AutoEllipsis = true };
    private readonly Label _contains = new()
    { Location = new(100, 143), Size = new(300, 18), AutoEllipsis = true };
    private readonly ComboBox _owner = new()
    {
        Location = new(100, 58), Width = 200, DropDownStyle = ComboBoxStyle.DropDown,
        AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems,
    };
    private readonly ComboBox _group = new()
    {
        Location = new(100, 92), Width = 200, DropDownStyle = ComboBoxStyle.DropDown,
        AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems,
    };
    private readonly Label _ownerSeveral = new()
    { Location = new(308, 61), Size = new(96, 18), ForeColor = Ui.Muted, AutoEllipsis = true };
    private readonly Label _groupSeveral = new()
    { Location = new(308, 95), Size = new(96, 18), ForeColor = Ui.Muted, AutoEllipsis = true };
    private readonly CheckBox _ownerRecursive = Ui.NewCheck("Also for everything inside (recursive)", 100, 128, false);
    private readonly Label _accountsStatus = new()
    { Location = new(100, 154), Size = new(300, 18), ForeColor = Ui.Muted };
    private readonly bool _folders;
    private bool _updating;
    private TreeSummary? _deep;
    private RemoteAccounts _accounts = RemoteAccounts.None;
    private string _ownerInitial = "", _groupInitial = "";
    private bool _ownerTouched, _groupTouched;
    private string? _scanProblem;

    public PropertiesDialog(IReadOnlyList<FileItem> items, string actingUser,
        Func<bool, IProgress<int>?, CancellationToken, Task<TreeSummary>> summarize,
        Task<RemoteAccounts> accounts)
    {
        _items = items;
        _summarize = summarize;
        _accountsTask = accounts;
        // Only real folders count; a link to a folder is not treated as a folder. The recursive
        // options and the folder wording depend on this flag.
        _folders = items.Any(i => i.IsDirectory && !i.IsLink);
        foreach (var item in items) _own.Add(item);

        var single = items.Count == 1 ? items[0] : null;
        Ui.BeginInit(this, "Properties: " + (single?.Name ?? $"{items.Count} items"), 440, 520, true);

        var tabs = new TabControl { Location = new(10, 10), Size = new(420, 456) };

        var general = new TabPage("General") { BackColor = SystemColors.Control };
        var icon = new PictureBox
        {
            Location = new(14, 14), Size = new(32, 32), SizeMode = PictureBoxSizeMode.StretchImage,
            Image = Glyphs.Draw(64, single == null || single.IsDirectory && !single.IsLink ? Glyphs.Folder
                : single.IsLink ? Glyphs.Link : Glyphs.File),
        };
        general.Controls.Add(icon);
        general.Controls.Add(new Label
        {
            Text = single?.Name ?? $"{items.Count} items",
            Location = new(56, 13), Size = new(344, 20), Font = new(Ui.BaseFont, FontStyle.Bold),
            AutoEllipsis = true,
        });
        general.Controls.Add(new Label
        {
            Text = Kind(), Location = new(56, 33), Size = new(344, 18),
            ForeColor = Ui.Muted, AutoEllipsis = true,
        });
        general.Controls.Add(Line(62));

        general.Controls.Add(Ui.NewLabel("Location:", 14, 74));
        general.Controls.Add(new Label
        {
            Text = RemotePath.Parent(items[0].FullPath), Location = new(100, 77),
            Size = new(300, 18), AutoEllipsis = true,
        });
        general.Controls.Add(Ui.NewLabel("Modified:", 14, 96));
        general.Controls.Add(new Label
        {
            Text = single?.Modified?.ToLocalTime().ToString("f") ?? "",
            Location = new(100, 99), Size = new(300, 18), AutoEllipsis = true,
        });
        general.Controls.Add(Ui.NewLabel("Size:", 14, 118));
        general.Controls.Add(_size);
        general.Controls.Add(Ui.NewLabel("Contains:", 14, 140));
        general.Controls.Add(_contains);
        general.Controls.Add(Line(170));

        // The table: a selection of several items writes the same mode on every one of them — a
        // filled box means each item keeps its own bit there.
        general.Controls.Add(new Label
        {
            Text = "Permissions", Location = new(14, 180), AutoSize = true,
            Font = new(Ui.BaseFont, FontStyle.Bold),
        });
        string[] verbs = ["Read", "Write", _folders ? "Execute / enter" : "Execute"];
        for (var c = 0; c < 3; c++)
            general.Controls.Add(new Label
            {
                Text = verbs[c], Location = new(160 + c * 76, 206),
                Size = new(c == 2 ? 100 : 72, 18),
            });
        // The row labels also name the owner and the group once they are known.
        for (var w = 0; w < 3; w++)
        {
            _whoLabels[w] = new Label
            { Text = Who[w], Location = new(24, 232 + w * 28), Size = new(136, 18), AutoEllipsis = true };
            general.Controls.Add(_whoLabels[w]);
            for (var c = 0; c < 3; c++)
            {
                // Bit 0 is the owner's read and bit 8 is everyone else's execute, so the box at
                // row w, column c maps to mode bit 256 >> (w*3 + c). For example, group write is
                // bit 4, which is 16 (octal 020).
                var bit = w * 3 + c; // mode bit 256 >> bit
                var box = new CheckBox
                {
                    Location = new(166 + c * 76, 230 + w * 28), Size = new(22, 22),
                    AccessibleName = Who[w] + ": " + verbs[c],
                };
                box.CheckStateChanged += (_, _) =>
                {
                    // Changes made by the code itself are not user edits and must not mark the box
                    // as touched.
                    if (_updating) return;
                    _touched[bit] = true;
                    ShowOctal();
                };
                _bits[bit] = box;
                general.Controls.Add(box);
            }
        }

        general.Controls.Add(Ui.NewLabel("As a number:", 24, 326));
        _octal.MaxLength = 4;
        _octal.TextChanged += (_, _) => FromOctal();
        general.Controls.Add(_octal);
        general.Controls.Add(_modeText);
        // Recursive is on by default for folders, and it is disabled when there is nothing inside
        // to reach.
        _recursive.Checked = _recursive.Enabled = _folders;
        // Switching scope changes which summary the boxes show, so the baselines and the status
        // text are rebuilt.
        _recursive.CheckedChanged += (_, _) => { ShowBits(); ShowStatus(); };
        general.Controls.Add(_recursive);
        general.Controls.Add(_status);
        tabs.TabPages.Add(general);

        var security = new TabPage("Security") { BackColor = SystemColors.Control };
        security.Controls.Add(new Label
        {
            Text = "Who the " + (items.Count == 1 ? (_folders ? "folder belongs"
                : "file belongs") : "items belong")
                + " to. The owner and the group are users and groups of the server.",
            Location = new(14, 14), Size = new(388, 34),
        });
        security.Controls.Add(Ui.NewLabel("Owner:", 14, 58));
        security.Controls.Add(_owner);
        security.Controls.Add(_ownerSeveral);
        security.Controls.Add(Ui.NewLabel("Group:", 14, 92));
        security.Controls.Add(_group);
        security.Controls.Add(_groupSeveral);
        _ownerRecursive.Checked = _ownerRecursive.Enabled = _folders;
        _ownerRecursive.CheckedChanged += (_, _) => ShowOwners();
        security.Controls.Add(_ownerRecursive);
        security.Controls.Add(_accountsStatus);
        security.Controls.Add(Line(184));
        security.Controls.Add(new Label
        {
            Text = $"The file manager is working as {actingUser}."
                + (actingUser == "root" ? "" : " On most servers only root may give a file to "
                    + "another user: press the user's name in the title bar of the server's files "
                    + "to work as root."),
            Location = new(14, 196), Size = new(388, 66), ForeColor = Ui.Muted,
        });
        // The flag is OR-ed in, so once the user has edited the box it stays touched. Later
        // refreshes then no longer overwrite the text.
        _owner.TextChanged += (_, _) => _ownerTouched |= !_updating;
        _group.TextChanged += (_, _) => _groupTouched |= !_updating;
        tabs.TabPages.Add(security);

        Controls.Add(tabs);
        var (ok, _) = Ui.OkCancel(this);
        // Setting DialogResult back to None keeps the dialog open after a refusal or a "no", so
        // the user can correct their choice.
        ok.Click += (_, _) => { if (!Agreed()) DialogResult = DialogResult.None; };

        Ui.EndInit(this);
        ShowBits();
        ShowOwners();
        ShowSizes();
        ShowStatus();
        // Loaded lets callers, such as the tests, wait until the asynchronous filling has
        // finished.
        Loaded = LoadAsync();
    }

    public Task Loaded { get; }
    public PropertyChanges Changes
    {
        get
        {
            uint set = 0, clear = 0;
            for (var b = 0; b < 9; b++)
                if (_touched[b] || _bits[b].CheckState != _initial[b])
                {
                    // Only boxes that differ from their baseline, or that the user touched, become
                    // requests. For example, a mixed box that is ticked adds its bit to set, a
                    // ticked box that is cleared adds its bit to clear, and a box left as it was
                    // adds nothing to either.
                    if (_bits[b].CheckState == CheckState.Checked) set |= 256u >> b;
                    else if (_bits[b].CheckState == CheckState.Unchecked) clear |= 256u >> b;
                    // Indeterminate back in its own place is no request at all.
                }
            var owner = _owner.Text.Trim();
            var group = _group.Text.Trim();
            // Both recursive flags count only when a real folder is selected. A checked box on a
            // selection of files never asks for a deep change.
            return new(set, clear, _recursive.Checked && _folders,
                _ownerTouched && owner != _ownerInitial ? owner : "",
                _groupTouched && group != _groupInitial ? group : "",
                _ownerRecursive.Checked && _folders);
        }
    }

    // For the dialog's own tests: put the dialog into a given state and read the boxes back.
    public void Set(int bit, bool value) => _bits[bit].CheckState = value
        ? CheckState.Checked : CheckState.Unchecked;
    public void SetOwner(string owner, string group)
    {
        _owner.Text = owner;
        _group.Text = group;
    }
    public CheckState State(int bit) => _bits[bit].CheckState;
    public IReadOnlyList<string> Users { get { var l = new List<string>(); l.AddRange(_owner.Items.Cast<string>()); return l; } }

    private string Kind()
    {
        if (_items is [var one])
        {
            if (one.IsLink) return "Link" + ((one.LinkTarget?.Length ?? 0) > 0
                ? $" to {one.LinkTarget}" : one.IsDirectory ? " to a folder" : "");
            return one.IsDirectory ? "Folder" : "File";
        }
        var folders = _items.Count(i => i.IsDirectory);
        var files = _items.Count - folders;
        return string.Join(", ", new[] { files > 0 ? Plural(files, "file") : "",
            folders > 0 ? Plural(folders, "folder") : "" }.Where(t => t.Length > 0));
    }

    private static string Plural(int count, string what) => $"{count:N0} {what}" + (count == 1 ? "" : "s");

    private static Label Line(int y) => new() { Location = new(14, y), Size = new(388, 1), BackColor = Ui.Border };

    // With the recursive choice and what is inside known, the boxes speak for all of it;
    // otherwise for the selected items themselves.
    private TreeSummary Summary(bool recursive) => recursive && _deep != null ? _deep : _own;

    private async Task LoadAsync()
    {
        var reading = ReadAccountsAsync();
        if (_folders)
        {
            try
            {
                // Progress reports that arrive after the result, or after the dialog has closed,
                // would overwrite the final text or touch a disposed label, so they are ignored.
                var progress = new Progress<int>(count =>
                { if (_deep == null && !IsDisposed) _status.Text = $"Looking at what is inside... {count:N0} so far"; });
                _deep = await _summarize(true, progress, _cancel.Token);
            }
            catch (Exception ex) when (ex is SshException or OperationCanceledException or IOException)
            { _scanProblem = ex is OperationCanceledException ? null : ex.Message; }
            // The scan may finish after the dialog has closed. In that case nothing is shown.
            if (IsDisposed) return;
            ShowBits(); ShowOwners(); ShowSizes(); ShowStatus();
        }
        // This is awaited last, so Loaded completes only when both the scan and the account list
        // are done.
        await reading;
    }

    // Fills the owner and group lists with what the server has, and says so while it waits.
    private async Task ReadAccountsAsync()
    {
        _accountsStatus.Text = "Reading the server's users and groups...";
        try { _accounts = await _accountsTask; }
        catch (Exception ex) when (ex is SshException or OperationCanceledException or IOException)
        { _accounts = RemoteAccounts.None; }
        // The accounts may arrive after the dialog has closed. In that case nothing is shown.
        if (IsDisposed) return;
        // The typed text is saved and put back around the list filling, so a name the user has
        // already entered survives it. The _updating flag keeps this from being counted as a user
        // edit.
        _updating = true;
        var owner = _owner.Text;
        var group = _group.Text;
        _owner.Items.AddRange([.. _accounts.Users.Select(u => u.Name)]);
        _group.Items.AddRange([.. _accounts.Groups.Select(g => g.Name)]);
        _owner.Text = owner;
        _group.Text = group;
        _updating = false;
        _accountsStatus.Text = _accounts.Known
            ? $"The server has {Plural(_accounts.Users.Count, "user")} and {Plural(_accounts.Groups.Count, "group")}."
            : "The server's users and groups could not be read: type a name.";
        ShowOwners();
    }

    // Each box shows the bit the items share, indeterminate where they differ.
    private void ShowBits()
    {
        // The recursive summary is used only once the scan has returned. Until then the boxes
        // describe just the selected items.
        var sum = Summary(_recursive.Checked);
        _updating = true;
        for (var b = 0; b < 9; b++)
        {
            var shows = sum.Bit(256u >> b);
            var state = shows == null ? CheckState.Indeterminate
                : shows == true ? CheckState.Checked : CheckState.Unchecked;
            // The baseline is refreshed even for boxes the user has already touched. Changes
            // compares each box against this baseline, so it always measures against what the
            // current summary shows, whether that summary is recursive or not.
            _initial[b] = state;
            // A box the user has already changed keeps what the user gave it.
            if (_touched[b]) continue;
            // Only a box that starts out mixed is given a third state. Every other box can only be
            // ticked or cleared, so it can never be set back to "leave as each has it".
            _bits[b].ThreeState = state == CheckState.Indeterminate;
            _bits[b].CheckState = state;
        }
        _updating = false;
        ShowOctal();
    }

    private void ShowOctal()
    {
        var mode = new char[9];
        uint written = 0;
        var mixed = false;
        for (var b = 0; b < 9; b++)
        {
            var state = _bits[b].CheckState;
            if (state == CheckState.Unchecked) { mode[b] = '-'; continue; }
            if (state != CheckState.Checked) { mixed = true; mode[b] = '?'; continue; }
            written |= 256u >> b;
            mode[b] = "rwx"[b % 3];
        }
        _updating = true;
        _octal.PlaceholderText = mixed ? "mixed" : "";
        // The shown value is always at least three digits. Owner rw with group and others r gives
        // 420, shown as "644", and a value of 7 is shown as "007".
        var octal = mixed ? "" : Convert.ToString((long)written, 8).PadLeft(3, '0');
        // Rewriting the box while it has focus would move the caret under the user's typing. A
        // mixed mode still clears the box, so no stale number stands for bits that differ.
        if (!_octal.Focused || mixed) _octal.Text = octal; // never fights the one being typed
        _modeText.Text = new string(mode);
        _updating = false;
    }

    private void FromOctal()
    {
        if (_updating) return;
        var text = _octal.Text.Trim();
        // Three digits, or four with a leading digit such as "0755", are accepted. Anything else
        // leaves the boxes as they are until the text becomes a full number.
        if (text is not ({ Length: 3 } or { Length: 4 })
            || !text.All(c => c is >= '0' and <= '7')) return; // half-typed: the boxes stand
        var value = Convert.ToUInt32(text, 8);
        // Only the nine permission bits are read, so a leading fourth digit has no effect on the
        // boxes. Each box set here fires its change handler, which marks the box as touched, so
        // the typed mode is sent even where it matches the baseline.
        for (var b = 0; b < 9; b++) _bits[b].CheckState = (value & (256u >> b)) != 0
            ? CheckState.Checked : CheckState.Unchecked;
    }

    // What the boxes stand for is spelled out under the table.
    private void ShowStatus()
    {
        if (!_folders)
        {
            // The hint about filled boxes is shown only for two or more items that actually differ
            // somewhere.
            _status.Text = _items is [_, _, ..] && _initial.Contains(CheckState.Indeterminate)
                ? "A filled box: some of them have that permission. It stays as each has it "
                    + "unless you tick or clear the box."
                : "";
            return;
        }
        if (!_recursive.Checked)
            _status.Text = "Only " + (_items.Count == 1 ? "the folder itself" : "what is selected")
                + " is changed; what is inside stays as it is.";
        else if (_scanProblem != null)
            _status.Text = "What is inside could not be looked at: " + _scanProblem;
        else if (_deep == null)
            _status.Text = "Looking at what is inside...";
        else if (!_deep.Complete)
            _status.Text = "Not all of what is inside could be looked at; the boxes speak for the rest.";
        else if (_initial.Contains(CheckState.Indeterminate))
            _status.Text = $"A filled box: some of the {_deep.Count:N0} items have that "
                + "permission. It stays as each has it unless you tick or clear the box.";
        else
            _status.Text = $"All {_deep.Count:N0} items have these permissions.";
    }

    // Sizes over a kilobyte say how many bytes as well.
    private void ShowSizes()
    {
        // The selected items' own totals are used directly for plain files, since no scan runs for
        // them.
        var files = _own.Files;
        if (!_folders)
        {
            _size.Text = Ui.FormatSize(_own.Size) + (_own.Size >= 1024 ? $" ({_own.Size:N0} bytes)" : "");
            _contains.Text = _items is [_, _, ..] ? Plural(files, "file") : "";
        }
        else if (_deep == null)
            _size.Text = _contains.Text = _scanProblem == null ? "..." : "";
        else
        {
            _size.Text = Ui.FormatSize(_deep.Size) + (_deep.Size >= 1024 ? $" ({_deep.Size:N0} bytes)" : "");
            // The deep summary includes the selected items themselves. They are subtracted so that
            // only what is inside is counted. For example, 10 files deep with 2 selected reads "8
            // files".
            _contains.Text = Plural(_deep.Files - _own.Files, "file") + ", "
                + Plural(_deep.Folders - _own.Folders, "folder")
                + (_deep.Complete ? "" : " (and more)");
        }
    }

    private void ShowOwners()
    {
        var sum = Summary(_ownerRecursive.Checked);
        _updating = true;
        Show(_owner, _ownerSeveral, sum.Owners, _accounts.Users, ref _ownerInitial, _ownerTouched);
        Show(_group, _groupSeveral, sum.Groups, _accounts.Groups, ref _groupInitial, _groupTouched);
        _updating = false;
        // Row labels name the owner and group only when all items share one. Otherwise they show
        // just the role.
        _whoLabels[0].Text = Who[0] + (_ownerInitial.Length > 0 ? " (" + _ownerInitial + ")" : "");
        _whoLabels[1].Text = Who[1] + (_groupInitial.Length > 0 ? " (" + _groupInitial + ")" : "");

        // One name shared by all is shown in the box; several are listed beside it.
        static void Show(ComboBox box, Label several, IReadOnlyCollection<string> names,
            IReadOnlyList<RemoteAccount> accounts, ref string initial, bool touched)
        {
            // A numeric id the server knows is shown by its account name.
            var labels = names.Select(t => uint.TryParse(t, out var id)
                && accounts.FirstOrDefault(a => a.Id == id) is { } account
                ? account.Name : t).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
            // A box is prefilled only when every item shares one name. With several names the box
            // stays empty and the names are listed beside it.
            initial = labels is [var same] ? same : "";
            several.Text = labels is [_, _, ..] ? "several: " + string.Join(", ", labels) : "";
            // Text the user typed is never overwritten when the recursive choice or the loaded
            // data changes the summary.
            if (!touched) box.Text = initial;
        }
    }

    private bool Agreed()
    {
        var change = Changes;
        // A name that is not the server's is refused rather than sent.
        foreach (var (name, known, kind) in new[] { (change.Owner, _accounts.HasUser(change.Owner), "user"),
            (change.Group, _accounts.HasGroup(change.Group), "group") })
        {
            // An empty name means that field is not being changed, so it is not checked.
            if (name.Length == 0) continue;
            if (!RemoteTree.IsAccountName(name)) { Dialogs.Warn(this, $"\"{name}\" is not the name of a {kind}."); return false; }
            // When the server's accounts could not be read, only the name's form is checked. Any
            // well-formed name is then passed on.
            if (_accounts.Known && !known) { Dialogs.Warn(this, $"The server has no {kind} called {name}. Choose one from the list."); return false; }
        }
        // Confirmation is asked only when a recursive change would actually change something. A
        // recursive tick with nothing altered goes through without a question.
        var mode = change.ModeRecursive && (change.Set | change.Clear) != 0;
        var owners = change.OwnerRecursive && (change.Owner.Length > 0 || change.Group.Length > 0);
        if (!mode && !owners) return true;
        var what = mode && owners ? "the permissions and the owner" : mode ? "the permissions" : "the owner";
        // The same subtraction applies here: the count covers only what lies inside the selection.
        // A scan that could not finish adds "or more".
        var deep = _deep is { } d ? $" ({d.Count - _own.Count:N0} items{(d.Complete ? "" : " or more")})" : "";
        var which = _items.Count == 1 ? _items[0].FullPath : $"these {_items.Count} items";
        return Dialogs.Confirm(this, $"Change {what} of {which} and of everything inside{deep}?", true);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e); // the native window exists from here
        // The title bar colour can only be set once the native window exists, which is why this
        // runs after the base call.
        Ui.TitleBar(this);       // the bar's colour is only called for on a created window
    }

    protected override void Dispose(bool disposing)
    {
        // Cancelling on dispose stops a folder scan that is still running. The check avoids
        // cancelling twice.
        if (disposing && !_cancel.IsCancellationRequested) _cancel.Cancel();
        base.Dispose(disposing);
    }
}
