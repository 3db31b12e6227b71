using System.ComponentModel;
using System.Globalization;
using Remote.Database;
using Remote.Ssh;

namespace Remote.App;

/// <summary>One of a database's lists - tables, views, functions or scripts - with what it knows of each,
/// the names to find it by, and what to do to them: open, script, design, delete.</summary>
internal sealed partial class ObjectsPage : DatabasePage
{
    private readonly DataGridView _grid;
    private readonly ToolRow _bar = new();
    private readonly Panel _kinds = new() { Dock = DockStyle.Top, Height = Ui.Px(32) };
    private readonly Panel _foot = new() { Dock = DockStyle.Bottom, Height = Ui.Px(26) };
    private readonly Button _open = ToolRow.Make("Open", ToolIcon.Open);
    private readonly Button _design = ToolRow.Make("Design", ToolIcon.Design);
    private readonly Button _new = ToolRow.Make("New table", ToolIcon.Add);
    private readonly Button _delete = ToolRow.Make("Delete", ToolIcon.Remove);
    private readonly Button _script = ToolRow.Make("New SQL script", ToolIcon.Script);
    private readonly Button _builder = ToolRow.Make("Query builder", ToolIcon.Builder);
    private readonly Button _diagram = ToolRow.Make("Diagram", ToolIcon.Diagram);
    private readonly Button _users = ToolRow.Make("Users", ToolIcon.Users);
    private readonly Button _activity = ToolRow.Make("Activity", ToolIcon.Live);
    private readonly Button _refresh = ToolRow.Make("Refresh", ToolIcon.Refresh);
    private readonly CheckBox _showInfo = ToolRow.Check("Info", ToolIcon.Info, true);
    private readonly InfoPanel _info = new() { Dock = DockStyle.Right, Width = Ui.Px(270) };
    private readonly Splitter _splitter = new() { Dock = DockStyle.Right, Width = Ui.Px(4) };
    private readonly Dictionary<ObjectGroup, RadioButton> _groups = [];
    private readonly TextBox _find = new() { Width = Ui.Px(190), PlaceholderText = "Find by name" };
    private readonly Label _says = new() { AutoSize = true, Location = new Point(Ui.Px(8), Ui.Px(5)) };
    private readonly ImageList _images = Glyphs.Sessions();
    private readonly List<Image> _pictures = [];
    private readonly ToolTip _tips = new();
    private readonly Font _bold = new(Ui.BaseFont, FontStyle.Bold);
    private readonly TypeToFind _typeToFind;

    /// <summary>What a row of the list stands for: the detail's or the script's own, plus the name to
    /// type a jump by, the picture, and one entry for each of the list's columns.</summary>
    private sealed record Item(object What, string Name, int Image, object?[] Values);

    private List<Item> _items = [];
    private string[] _headings = [];
    /// <summary>What was asked for, to know the right answer when it comes: answers come out of order, say
    /// when the user has asked for something else since.</summary>
    private int _asked;
    private int _infoAsked;
    /// <summary>What was last taken into the list, to know whether what the view holds now is something
    /// else.</summary>
    private object? _shown;
    private int _sortBy;
    private bool _descending;
    private bool _settingGroup;
    /// <summary>True while what the server has been asked goes unanswered: the grid empty then, and the count
    /// not saying there is nothing.</summary>
    private bool _busy;
    /// <summary>What last came back, said again beside the count: "50 changed.", after a button has just done
    /// something.</summary>
    private string? _note;
    private string _count = "";
    /// <summary>Where a drag of rows started, to drag them once it has moved far enough to be meant so.</summary>
    private Point _pressed = Point.Empty;

    public ObjectsPage(DatabaseView view, AppServices services)
        : base(view, services, "")
    {
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            MultiSelect = true,
            BorderStyle = BorderStyle.None,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            EnableHeadersVisualStyles = false,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
        };
        _bar.Add(_open, _design, _new, _delete);
        _bar.Gap();
        _bar.Add(_script, _builder, _diagram, _users, _activity);
        _bar.Gap();
        _bar.Add(_refresh, _showInfo);
        _bar.Show(_users, UserAdmin.Supported(view.Kind));
        _bar.Show(_activity, view.Kind == DatabaseKind.MySql);

        _kinds.Controls.Add(_find);
        _pictures.AddRange(_images.Images.Cast<Image>());

        // The radios sit left to right in the enum's order, each two pixels after the last; left
        // ends past the last one, for the find box to keep clear of.
        var left = Ui.Px(6);
        foreach (var group in Enum.GetValues<ObjectGroup>())
        {
            var caption = group.ToString();
            var picture = group switch
            {
                ObjectGroup.Tables => ToolIcon.Table,
                ObjectGroup.Views => ToolIcon.View,
                ObjectGroup.Functions => ToolIcon.Function,
                _ => ToolIcon.Script,
            };
            var button = ToolRow.Toggle(caption, picture);
            button.Location = new Point(left, Ui.Px(2));
            button.Tag = group;
            // A radio's CheckedChanged fires both for the one leaving and the one arriving: only
            // the arriving one lists, and not when Pick sets them itself.
            button.CheckedChanged += (_, _) =>
            {
                if (!button.Checked || _settingGroup)
                    return;
                // A note on what a button did belongs to the list it was said over, so a new group
                // drops it.
                _note = null;
                _ = ShowAsync(Database, group);
            };
            _groups[group] = button;
            _kinds.Controls.Add(button);
            left = button.Right + Ui.Px(2);
        }
        // The find box keeps to the right edge, but never closer than twelve pixels to the last
        // radio when the panel is narrow.
        _kinds.Resize += (_, _) => _find.Location = new Point(
            Math.Max(left + Ui.Px(12), _kinds.Width - _find.Width - Ui.Px(8)), Ui.Px(4));

        _foot.Controls.Add(_says);
        // Docked controls lay out from the last added to the first: the bar, the group row, the
        // foot and the info panel take their edges first, and the grid, added first, fills what is
        // left.
        Controls.Add(_grid);
        Controls.Add(_splitter);
        Controls.Add(_info);
        Controls.Add(_foot);
        Controls.Add(_kinds);
        Controls.Add(_bar);

        _grid.BackgroundColor = SystemColors.Window;
        _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Ui.Surface,
            ForeColor = SystemColors.WindowText,
            SelectionBackColor = Ui.Surface,
            SelectionForeColor = SystemColors.WindowText,
            Font = _bold,
        };
        _grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = SystemColors.Window,
            ForeColor = SystemColors.WindowText,
            SelectionBackColor = Ui.Accent,
            SelectionForeColor = Color.White,
            Font = Ui.BaseFont,
        };
        _grid.ColumnHeadersHeight = Ui.Px(26);
        _grid.RowTemplate.Height = Ui.Px(22);

        _tips.SetToolTip(_open, "Opens what is selected: a table's rows, a script (Enter, or a double click)");
        _tips.SetToolTip(_design, "The selected table's columns, key and indexes, to be changed");
        _tips.SetToolTip(_new, "A new table in this database");
        _tips.SetToolTip(_delete, "Deletes what is selected (Delete)");
        _tips.SetToolTip(_builder, "Puts a SELECT together from tables: drag them in, tick columns, draw the joins");
        _tips.SetToolTip(_diagram,
            "The database's tables as a diagram, with the foreign keys as lines between them: fields, keys, "
            + "indexes and foreign keys are changed there, and tables drawn that are new");
        _tips.SetToolTip(_showInfo, "What the server keeps about the selected table, beside the list");
        _tips.SetToolTip(_users,
            "Who may sign in to the server, and what each may do with its databases and tables");
        _tips.SetToolTip(_activity,
            "What the server is doing, looked at every few seconds: its processor time and memory, "
            + "connections and statements");
        _tips.SetToolTip(_script, "A new script, to write SQL in, for this database");
        _tips.SetToolTip(_refresh, "Asks the server again (F5)");

        _open.Click += (_, _) => OpenSelected();
        _design.Click += (_, _) => DesignSelected();
        _new.Click += (_, _) => View.OpenDesign(Database);
        _delete.Click += (_, _) => DeleteSelected();
        _script.Click += (_, _) => View.NewScript(Database);
        _builder.Click += (_, _) => View.NewBuilder(Database, null, null);
        _diagram.Click += (_, _) => View.OpenDiagram(Database);
        _users.Click += (_, _) => View.OpenUsers(Database);
        _activity.Click += (_, _) => View.OpenActivity();
        _refresh.Click += (_, _) => Again();
        _find.TextChanged += (_, _) => Fill();
        _showInfo.CheckedChanged += (_, _) =>
        {
            // Hiding the panel hides its splitter with it, or the splitter would drag at nothing.
            _info.Visible = _splitter.Visible = _showInfo.Checked;
            Inform();
        };
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0)
                OpenSelected();
        };
        _grid.KeyDown += (_, e) => Key(e);
        // Rows whose Tag is not an Item jump by the empty name, so they are never found by typing.
        _typeToFind = TypeToFind.Attach(_grid, row => (_grid.Rows[row].Tag as Item)?.Name ?? "");
        _grid.ColumnHeaderMouseClick += (_, e) =>
        {
            // Column 0 is the picture's, not sortable; a right click leaves the order alone.
            if (e.Button != MouseButtons.Left || e.ColumnIndex < 1)
                return;
            // Grid columns count the picture, the item's values do not: grid column 3 is value 2.
            var column = e.ColumnIndex - 1;
            // A second click on the same column turns the order round; a click on another starts
            // it ascending.
            var descending = _sortBy == e.ColumnIndex - 1 && !_descending;
            _sortBy = column;
            _descending = descending;
            Fill();
        };
        _grid.SelectionChanged += (_, _) =>
        {
            Able();
            Inform();
        };
        _grid.CellMouseDown += (_, e) =>
        {
            // A right click on a row outside the selection makes it the selection, so the menu
            // offers for the row under the mouse; one inside keeps a multiple selection whole.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && !_grid.Rows[e.RowIndex].Selected)
            {
                _grid.ClearSelection();
                _grid.Rows[e.RowIndex].Selected = true;
            }
        };
        // A table's row - not a view's, not a script's - can be dragged off the list, once the mouse has
        // moved far enough from where it was pressed.
        _grid.MouseDown += (_, e) => _pressed = e.Button == MouseButtons.Left
            && _grid.HitTest(e.X, e.Y).RowIndex >= 0 ? e.Location : Point.Empty;
        _grid.MouseMove += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || _pressed.IsEmpty
                || (Math.Abs(e.X - _pressed.X) <= SystemInformation.DragSize.Width
                    && Math.Abs(e.Y - _pressed.Y) <= SystemInformation.DragSize.Height))
                return;
            // The row under where the press began is dragged, not the one under the mouse now.
            var over = _grid.HitTest(_pressed.X, _pressed.Y).RowIndex;
            if (over < 0 || _grid.Rows[over].Tag is not Item { What: TableDetail { IsView: false } table })
                return;
            // Cleared before the drag, which runs its own loop, so the moves after it ends do not
            // start another.
            _pressed = Point.Empty;
            _ = _grid.DoDragDrop(
                new DataObject("Welradex.Remote.DatabaseNode", new DatabaseNode(View, table.Path.Database,
                    table.Path.Schema, table.Path.Name, false)),
                DragDropEffects.Copy);
        };

        // Follow is unhooked in Dispose: the view outlives the tab and would call into a disposed
        // control.
        _grid.ContextMenuStrip = Menu();
        view.ObjectsChanged += Follow;
        Call("Objects");
        // Pick before anything is listed, so Group has a value and the Tables radio shows checked;
        // it fires no listing itself.
        Pick(ObjectGroup.Tables);
        Say("Not connected.");
        Able();
    }

    public override bool Fixed => true;

    /// <summary>The group offered: a database's tables, views or functions, or its scripts.</summary>
    public ObjectGroup Group { get; private set; }

    /// <summary>The headings of the columns shown, bar the picture's: for the tests.</summary>
    public IReadOnlyList<string> Headings => _headings;

    /// <summary>What the tab's list shows, one line a row: for the tests.</summary>
    public IReadOnlyList<string> Listed =>
        [.. _grid.Rows.Cast<DataGridViewRow>().Select(row => string.Join(" | ",
            row.Cells.Cast<DataGridViewCell>().Skip(1).Select(cell => Convert.ToString(cell.Value, CultureInfo.InvariantCulture))))];

    /// <summary>What is said under the list, beside the count: for the tests.</summary>
    public string Says => _says.Text;

    /// <summary>Types the letters into the list as the keyboard would, for the tests, and returns the names
    /// of the rows selected then, in the list's order.</summary>
    public string TypeIn(string letters)
    {
        _typeToFind.Press(letters);
        return string.Join(", ", Rows().Select(item => item.Name));
    }

    /// <summary>Fills the tab with the database's tables, views, functions or scripts, or says why it could
    /// not: for the tests, which await it.</summary>
    public Task Show(string database, ObjectGroup group) => ShowAsync(database, group);

    /// <summary>Lists the database's group, when it is not listed already, and selects the row standing for
    /// what is given: for the tests.</summary>
    public async Task Show(string database, ObjectGroup group, object chosen)
    {
        // With no list of databases the tab always stands for the empty name, whatever was asked.
        var listed = View.Databases == null ? "" : database;
        // Listed again only when it is not already: while busy, never listed, or another group or
        // database.
        if (_busy || _shown == null || Group != group || Database != listed)
            await ShowAsync(database, group);
        // ShowAsync may have failed, been outrun, or found itself not connected; then there is
        // nothing to select.
        if (_busy || Group != group || Database != listed)
            return;
        var row = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(row => row.Tag is Item entry
            && (entry.What is TableDetail detail ? Equals(detail.Path, chosen) : Equals(entry.What, chosen)));
        if (row == null)
            return;
        // Selection is only touched when it would change, so SelectionChanged, and the info read
        // it sets off, do not fire for nothing.
        if (!row.Selected || _grid.SelectedRows.Count != 1)
        {
            _grid.ClearSelection();
            // Making a cell current moves the grid to the row; column 1, as column 0 holds only
            // the picture.
            _grid.CurrentCell = row.Cells[1];
            row.Selected = true;
        }
    }

    /// <summary>Marks the named rows alone, none the rest: for the tests.</summary>
    public void Choose(params string[] names)
    {
        foreach (DataGridViewRow row in _grid.Rows)
            row.Selected = row.Tag is Item entry && names.Contains(entry.Name);
    }

    /// <summary>Presses keys on the list, as the keyboard would: for the tests.</summary>
    public void Press(Keys keys) => Key(new KeyEventArgs(keys));

    /// <summary>The names of the selected rows, in the list's own order: for the tests.</summary>
    public IReadOnlyList<string> ChosenNames =>
        [.. Rows().Select(item => item.Name)];

    /// <summary>Opens the row under the given name, as a double click would: for the tests.</summary>
    public void Open(string name)
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.Tag is Item item && item.Name == name)
            {
                _grid.ClearSelection();
                row.Selected = true;
                OpenSelected();
                return;
            }
        }
    }

    /// <summary>The selected rows, each with what it stands for, in the list's own order rather than the
    /// order they were selected in.</summary>
    private List<Item> Rows()
    {
        // SelectedRows comes in the order rows were picked, not listed; sorting by Index gives the
        // list's order.
        return [.. _grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(row => row.Index)
            .Select(row => row.Tag).OfType<Item>()];
    }

    /// <summary>What the selected rows stand for, in the list's own order.</summary>
    private List<object> Chosen
    {
        get
        {
            return [.. Rows().Select(item => item.What)];
        }
    }

    /// <summary>What the selected row stands for, when it is one alone.</summary>
    private object? Selected
    {
        get
        {
            // Null when none or several rows are selected, as well as when the row has no Item.
            return _grid.SelectedRows.Count != 1 ? null : (_grid.SelectedRows[0].Tag as Item)?.What;
        }
    }

    /// <summary>True while the tab lists the server's databases rather than one database's objects.</summary>
    private bool OfDatabases
    {
        get
        {
            return View.Databases != null && Database.Length == 0;
        }
    }

    public override void Connected() =>
        _ = ShowAsync(View.Databases is { } databases
            ? (Database.Length > 0 && databases.Contains(Database) ? Database : View.Current)
            : "", Group);

    // Asking again forgets what the view keeps of the database, or of the server's databases, for the
    // list to be read afresh.
    private void Again()
    {
        if (!View.IsConnected || _busy)
            return;
        // Forgetting _shown makes Follow take in the fresh reading even when the view hands back
        // the same list as before.
        _shown = null;
        View.Forget(OfDatabases ? null : Database);
    }

    public override Task LetGoAsync()
    {
        // Any answer still on its way compares against a number moved on since, and is dropped.
        _asked++;
        _busy = false;
        _shown = null;
        _note = null;
        _items = [];
        _grid.Rows.Clear();
        Inform();
        Say(View.Status.Length > 0 && !View.IsConnected ? View.Status : "Not connected.");
        Able();
        return Task.CompletedTask;
    }

    private void Pick(ObjectGroup group)
    {
        Group = group;
        _settingGroup = true;
        // Sets every radio, unchecking the rest; _settingGroup keeps their handlers from listing.
        foreach (var (kind, button) in _groups)
            button.Checked = kind == group;
        _settingGroup = false;
    }
}
