using Remote.Database;
using Remote.Ssh;
using Remote.Terminal;

namespace Remote.App;

/// <summary>
/// A diagram of a database's tables and the foreign keys between them, read from the tables
/// themselves and shown as a sheet. The places of the tables are kept in the profile's store,
/// and the sheet is saved back as one script. A table that is not there gets one: dragged
/// from the list onto the sheet, or named and made there. A foreign key is drawn from a
/// field to the field it refers to, and its rules (what happens when the row it refers to
/// is deleted, or its key is changed) are put on the line with its menu.
/// The diagram is of one session's database: another session's tables are not put on it.
/// </summary>
internal sealed partial class DiagramPage : DatabasePage
{
    readonly SchemaCanvas _canvas;
    readonly SplitContainer _whole, _right;
    readonly ToolRow _bar;
    readonly Panel _foot;
    readonly Button _save, _new, _all, _arrange, _again;
    readonly Label _how, _says;
    readonly TextBox _find;
    readonly ListBox _tables;
    readonly SqlEditor _preview;
    readonly ToolTip _tips;
    SchemaDesign _schema;
    List<TableEntry> _known = [];
    bool _busy, _opened, _arranged;
    Point _pressed;

    public DiagramPage(DatabaseView view, AppServices services, string database) : base(view, services, database)
    {
        _schema = new SchemaDesign(view.Kind);
        _bar = new();
        _foot = new() { Dock = DockStyle.Bottom, Height = Ui.Px(26) };
        _save = ToolRow.Make("Save", ToolIcon.Save);
        _new = ToolRow.Make("New table", ToolIcon.Add);
        _all = ToolRow.Make("All tables", ToolIcon.Table);
        _arrange = ToolRow.Make("Arrange", ToolIcon.Diagram);
        _again = ToolRow.Make("Read again", ToolIcon.Refresh);
        _how = new()
        {
            Text = "Drag a field onto a field of another table to draw a foreign key; the right button has the rest",
            AutoSize = true,
            ForeColor = Ui.Muted
        };
        _find = new() { Dock = DockStyle.Top, BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "Find a table" };
        _tables = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };
        _preview = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, ReadOnly = true };
        _says = new()
        {
            AutoSize = true,
            Location = new(Ui.Px(8), Ui.Px(5))
        };
        _tips = new();
        _canvas = new(_schema) { Dock = DockStyle.Fill };
        _preview.Kind = view.Kind;
        _bar.Add(_save);
        _bar.Gap();
        _bar.Add(_new, _all, _arrange);
        _bar.Gap();
        _bar.Add(_again);
        _bar.Gap();
        _bar.Add(_how);
        _foot.Controls.Add(_says);
        Panel listing = new() { Dock = DockStyle.Fill, Padding = new(Ui.Px(4)) };
        listing.Controls.Add(_tables);
        listing.Controls.Add(_find);
        _whole = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        _whole.Panel1.Controls.Add(listing);
        _right = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2 };
        _right.Panel1.Controls.Add(_canvas);
        _right.Panel2.Controls.Add(_preview);
        _whole.Panel2.Controls.Add(_right);
        Controls.Add(_whole);
        Controls.Add(_foot);
        Controls.Add(_bar);
        _tables.BackColor = SystemColors.Window;
        _tables.ForeColor = SystemColors.WindowText;
        _tips.SetToolTip(_save, "Makes the tables of the database what the sheet says (Ctrl+S); the SQL it runs stands at the right");
        _tips.SetToolTip(_new, "Draws a table that is not there yet; Save makes it");
        _tips.SetToolTip(_all, "Puts every table of the database on the sheet");
        _tips.SetToolTip(_arrange, "Lays the tables out by what refers to what: each to the right of those it refers to");
        _tips.SetToolTip(_again, "Reads the tables of the sheet from the server again; what was changed here and not saved is lost");
        _tips.SetToolTip(_tables, "Double-click a table, or drag it onto the sheet, to put it on the diagram");
        _save.Click += (_, _) => Save();
        _new.Click += (_, _) => NewTable();
        _all.Click += (_, _) => AddAllAsync();
        _arrange.Click += (_, _) => _canvas.Arrange();
        _again.Click += (_, _) =>
        {
            // Read only asks first when there is something unsaved to lose; with nothing marked it
            // reads again at once.
            if (WouldLose is null || Dialogs.Confirm(this, "Read the tables again and lose what was changed here?", true))
                Read();
        };
        _find.TextChanged += (_, _) => List();
        TypeToFind.Attach(_tables);
        _tables.DoubleClick += (_, _) => { if (_tables.SelectedItem is Listed { } row) AddAsync(row.Table.Path); };
        _tables.MouseDown += (_, mouse) =>
            _pressed = mouse.Button == MouseButtons.Left && _tables.IndexFromPoint(mouse.Location) >= 0
                ? mouse.Location
                : Point.Empty;
        _tables.MouseMove += (_, mouse) =>
        {
            // A drag starts only once the mouse has gone past the system's drag size from where it
            // was pressed, so a plain click or double-click never starts one.
            if (mouse.Button == MouseButtons.Left && !_pressed.IsEmpty
                && (Math.Abs(mouse.X - _pressed.X) > SystemInformation.DragSize.Width
                    || Math.Abs(mouse.Y - _pressed.Y) > SystemInformation.DragSize.Height))
            {
                int at = _tables.IndexFromPoint(_pressed);
                if (at >= 0 && _tables.Items[at] is Listed { } row)
                {
                    // The press is cleared before the drag, so the rest of the same press does not
                    // start another drag.
                    _pressed = Point.Empty;
                    _tables.DoDragDrop(new DataObject("Welradex.Remote.QueryTable", row.Table), DragDropEffects.Copy);
                }
            }
        };
        _canvas.Moved += Keep;
        // The drop is handled after the drag-and-drop has finished, since the reading it starts
        // awaits the server and shows dialogs.
        _canvas.Dropped += (table, from, at) => Ui.Post(this, () =>
        {
            // A table dragged from another session's list is refused here; one with no session
            // behind it is taken as this session's.
            if (from is not null && from != View)
                Say("A diagram is of one session's tables: that table is another session's.", bad: true);
            else
                AddAsync(table, at);
        });
        _canvas.LinkDrawn += (from, column, to, referred) =>
            Did(_schema.Link(from, column, to, referred),
                $"{from.Name}.{column} refers to {to.Name}.{referred}: a foreign key, made when the diagram is saved.");
        _canvas.FieldAsked += field => EditField(field.Table, field.Column);
        _canvas.TableAsked += table =>
        {
            // A table not made yet is renamed when asked for; one that is in the database gets a
            // new field instead.
            if (table.IsNew) RenameNew(table);
            else AddField(table);
        };
        _canvas.CloseAsked += TakeOff;
        _canvas.RemoveAsked += Remove;
        _canvas.MenuAsked += (what, at) => Menu(what).Show(_canvas, at);
        Call(Database.Length > 0 ? Database + " (diagram)" : "Diagram");
        // The title, the preview and the buttons are set up once, before anything is read.
        Altered();
        Say(view.IsConnected ? "No tables on the sheet yet." : "Not connected.");
    }

    public override PageMark Mark => PageMark.Diagram;

    public override bool Working => _busy;

    /// <summary>What moving is lost: the changes that are not saved.</summary>
    public override string? WouldLose =>
        Marked ? "the changes on the diagram" + (Database.Length > 0 ? " of " + Database : "") + " that are not saved" : null;

    /// <summary>The diagram.</summary>
    public SchemaDesign Schema => _schema;

    /// <summary>The sheet.</summary>
    public SchemaCanvas Canvas => _canvas;

    /// <summary>What the page last said.</summary>
    public string Says => _says.Text;

    /// <summary>What saving the diagram would run; empty when there is nothing to save.</summary>
    public string Preview => _preview.Code;

    /// <summary>The names of the tables on the sheet, in order of first appearance.</summary>
    public IReadOnlyList<string> OnSheet =>
        [.. _schema.Tables.Select(table => table.Name)];

    /// <summary>The foreign keys on the sheet, as "A.a -> B.b".</summary>
    public IReadOnlyList<string> Lines =>
        [.. _schema.AllLinks.Select(link =>
            $"{link.From.Name}.{string.Join(",", link.Key.Columns)} -> {link.To.Name}.{string.Join(",", link.Key.RefColumns)}")];

    /// <summary>The commands of a context menu, the separators left out; nested items are joined to their parent with ' > '.</summary>
    public IReadOnlyList<string> Offers(object what)
    {
        using var menu = Menu(what);
        // A menu item with a submenu is given as its subitems, each as "parent > child"; an item
        // without one is given by its own text.
        return [.. menu.Items.OfType<ToolStripMenuItem>().SelectMany(item =>
            item.DropDownItems.Count > 0
            ? item.DropDownItems.OfType<ToolStripMenuItem>().Select(inner => item.Text + " > " + inner.Text)
            : (IEnumerable<string>)[item.Text ?? ""])];
    }

    SchemaTable? Table(string name) => _schema.Tables.FirstOrDefault(table => table.Name == name);

    public override void Connected()
    {
        // A page opened without a database takes the session's current one, when it connects.
        if (Database.Length == 0) Database = View.Current;
        OpenAsync();
    }

    public override Task LetGoAsync()
    {
        Say(View.Status.Length > 0 && !View.IsConnected ? View.Status : "Not connected.");
        Able();
        return Task.CompletedTask;
    }

    /// <summary>Fills the listing with the tables of the session, and puts the diagram of them on the sheet if there is one.</summary>
    async Task OpenAsync()
    {
        try
        {
            var tables = await View.TablesAsync(Database);
            // Views are left out: only tables are offered for the sheet.
            _known = [.. tables.Where(table => !table.IsView)];
            // The page may have been closed while the tables were being read; then nothing more is
            // done.
            if (IsDisposed) return;
            List();
            Able();
            // The saved diagram is put back on the first connection only; later connections just
            // fill the list again.
            if (_opened) return;
            _opened = true;
            // The shapes drawn last time: each table put back where it stood.
            var places = Services.Diagrams.Read(View.Profile.Id, Database);
            if (places.Count > 0)
            {
                // A stored place whose table is no longer in the database is passed over.
                var there = places
                    .Select(place => (Entry: _known.FirstOrDefault(table => SqlScriptStore.Key(table.Path) == place.Table), place.X, place.Y))
                    .Where(place => place.Entry is not null)
                    .ToList();
                // Reading the tables first places them wherever the canvas puts them; the stored
                // places are then set on top of that.
                bool read = await ReadAsync([.. there.Select(place => place.Entry!.Path)], false);
                foreach (var (entry, x, y) in there)
                    if (_schema.Tables.FirstOrDefault(table => table.Path == entry!.Path) is { } table)
                        _canvas.PutAt(table, x, y);
                // The places are written back at once, so those of tables that have gone are
                // dropped from the store; only when every table was read.
                if (read) Keep();
            }
            else if (_known.Count is > 0 and <= 30)
                await ReadAsync([.. _known.Select(table => table.Path)], true);
        }
        catch (Exception ex) when (ex is DatabaseException or IOException or SshException or InvalidOperationException or OperationCanceledException)
        {
            Say(ex.Message, bad: true);
            await View.FailedAsync(ex);
        }
    }

    /// <summary>Fills the list with the session's tables the find's text picks out.</summary>
    void List()
    {
        string find = _find.Text.Trim();
        // The schema is spelled once there is more than one: pgsql puts "public" and every
        // other schema in the one listing, and two tables called the same are two tables.
        bool several = _known.Select(table => table.Path.Schema).Distinct().Count() > 1;
        _tables.BeginUpdate();
        _tables.Items.Clear();
        _tables.Items.AddRange(_known
            .Where(table => find.Length == 0 || table.Path.Name.Contains(find, StringComparison.OrdinalIgnoreCase))
            .Select(table => (object)new Listed(
                table,
                several && table.Path.Schema.Length > 0
                    ? table.Path.Schema + "." + table.Path.Name
                    : table.Path.Name))
            .ToArray());
        _tables.EndUpdate();
    }

    /// <summary>Puts one table of the session on the sheet, its definition read and the pictures of the tables on it refreshed with it.</summary>

    public async Task<bool> AddAsync(TablePath table, Point? at = null)
    {
        // Tables not made yet are left out of this check: their path is the sheet's, not the
        // server's.
        if (_schema.Tables.Any(there => !there.IsNew && there.Path == table))
        {
            Say($"{table.Name} is on the sheet already.");
            return false;
        }

        // The diagram is of one session's tables: another session's is another device's,
        // and opened in a tab of its own.
        if (!table.Database.Equals(Database, StringComparison.OrdinalIgnoreCase))
        {
            Say($"The diagram is of {(Database.Length > 0 ? Database : "this database")}'s tables: {table.Name} is in {table.Database}.", bad: true);
            return false;
        }

        // The place the table was dropped at is used only because it is the only table being read.
        return await ReadAsync([table], false, at);
    }

    /// <summary>Puts every table of the session on the sheet that is not there yet.</summary>
    Task AddAllAsync()
    {
        var rest = _known
            .Select(table => table.Path)
            .Where(path => _schema.Tables.All(there => there.IsNew || there.Path != path))
            .ToList();
        // The sheet is arranged only when it was empty before, so tables already placed do not
        // move.
        return ReadAsync(rest, arrange: _schema.Tables.Count == 0);
    }

    /// <summary>Reads the tables of the sheet again, from the session: what stands there is what the server says.</summary>
    public Task Read()
    {
        // A table not made yet is not the server's to read again: it is the sheet's.
        foreach (var table in _schema.Tables.Where(table => table.IsNew).ToList())
            _schema.Remove(table);
        return ReadAsync(_schema.Tables.Select(table => table.Path).ToList(), false);
    }

    /// <summary>Reads the definition and the relations of the tables, and draws them: each table once, the one it is redrawn.</summary>
    async Task<bool> ReadAsync(IReadOnlyList<TablePath> tables, bool arrange, Point? at = null)
    {
        // Only one read runs at a time: a second one asked for while one is busy, or while not
        // connected, is dropped and reports false.
        if (_busy || !View.IsConnected) return false;
        _busy = true;
        Able();
        try
        {
            for (int i = 0; i < tables.Count; i++)
            {
                var table = tables[i];
                Say(tables.Count == 1 ? "Reading " + table.Name + "..." : $"Reading {table.Name}: {i + 1} of {tables.Count}...");
                // The tables are read one at a time, in the order given, so the status can count
                // them.
                var design = await View.MetaAsync(table.Database, connection =>
                    TableDesigner.ReadAsync(connection, table, CancellationToken.None));
                if (IsDisposed) return false;
                // Putting a table that is on the sheet already replaces its definition, so each
                // table is there only once.
                var there = _schema.Put(table, design);
                _canvas.Sync();
                // A drop place is used only when just one table is read; with several, where they
                // go is the canvas's.
                if (at is { } place && tables.Count == 1) _canvas.Place(there, place);
            }
            _canvas.Sync();
            if (arrange) _canvas.Arrange();
            Keep();
            Told();
            return true;
        }
        catch (Exception ex) when (ex is DatabaseException or IOException or SshException or InvalidOperationException or OperationCanceledException)
        {
            // The database's own error code, when it gives one, is added after the message.
            string code = ex is DatabaseException database && !string.IsNullOrEmpty(database.Code) ? "  (" + database.Code + ")" : "";
            Say(ex.Message + code, bad: true);
            await View.FailedAsync(ex);
            return false;
        }
        finally
        {
            _busy = false;
            // The sheet is drawn whatever happened, however far it got: tables added to it are
            // on the screen even when the rest of them were not read.
            if (!IsDisposed) { _canvas.Sync(); Altered(); }
        }
    }

    /// <summary>Makes the tables of the database what the sheet says: the plan run on the data line, after asking
    /// about the fields it drops, and the sheet's tables read again as the server now has them. True when it was
    /// done.</summary>
    public async Task<bool> Save()
    {
        if (_busy || !View.IsConnected) return false;
        var plan = _schema.Plan(out var problem);
        if (problem is not null)
        {
            Say(problem, bad: true);
            return false;
        }
        if (plan.Count == 0)
        {
            Say("Nothing to save: the tables are as the sheet says.");
            return true;
        }
        if (_schema.Dropped is { Count: > 0 } dropped
            && !Dialogs.Confirm(this, $"Saving drops {string.Join(", ", dropped)}, and what is in {(dropped.Count == 1 ? "it" : "them")}. Save?", true))
            return false;
        // Where each table stands once saved: a new one, and a renamed one, under its new name.
        var saved = _schema.Tables.Select(table => (Table: table, Changed: !table.IsNew && _schema.Changed(table),
            After: table.Path with { Name = table.Now.Name.Length > 0 ? table.Now.Name : table.Path.Name })).ToList();
        _busy = true;
        Able();
        Say("Saving...");
        try
        {
            await View.DataAsync(Database, async connection =>
            {
                await UserAdmin.ApplyAsync(connection, plan);
                return true;
            });
        }
        catch (Exception ex) when (ex is DatabaseException or IOException or SshException or InvalidOperationException or OperationCanceledException)
        {
            Say(ex.Message + (ex is DatabaseException { Code: { Length: > 0 } code } ? "  (" + code + ")" : ""), bad: true);
            await View.FailedAsync(ex);
            return false;
        }
        finally
        {
            _busy = false;
        }
        View.Forget(Database);
        foreach (var (table, changed, after) in saved)
            if (changed) await View.RedesignedAsync(table.Path, after);
        if (IsDisposed) return true;
        // A table made or renamed is read in under its new path; the others are read again in place.
        foreach (var (table, _, after) in saved)
            if (table.IsNew || table.Path != after) _schema.Remove(table);
        await ReadAsync([.. saved.Select(table => table.After)], false);
        return true;
    }

    /// <summary>The diagram's shape, kept at once: where the tables that were read stand.</summary>
    void Keep() =>
        Services.Diagrams.Write(View.Profile.Id, Database,
            [.. _canvas.Places.Where(place => !place.Table.IsNew)
                .Select(place => (SqlScriptStore.Key(place.Table.Path), place.X, place.Y))]);

    /// <summary>
    /// A define script of the sheet's table was saved somewhere: when the table is still on the
    /// sheet and nothing on it was changed, its picture is read from the database - which by now
    /// is where the script put it. (A table that is not on the sheet is none of its business,
    /// and one that has been changed here is the sheet's to save, not its to be captured.)
    /// </summary>
    public void Redesigned(TablePath? before, TablePath after)
    {
        // Only a script that left the table's path as it was is followed; a rename, or a table
        // made from nothing, is not.
        if (_busy || before is null || before != after) return;
        if (_schema.Tables.FirstOrDefault(table => !table.IsNew && table.Path == after) is { } there
            && !_schema.Changed(there))
            ReadAsync([after], false);
    }

    /// <summary>A table was dropped: off the sheet, with the links from and to it.</summary>
    public void Gone(TablePath table)
    {
        if (_schema.Tables.FirstOrDefault(there => !there.IsNew && there.Path == table) is { } hit)
        {
            _schema.Remove(hit);
            Redrawn();
            Keep();
        }
    }

    /// <summary>What a command had to say: a problem, or what it did - and the picture of what it did.</summary>
    void Did(string? problem, string done)
    {
        Redrawn();
        Say(problem ?? done, problem is not null);
    }

    /// <summary>The sheet shows what the sheet says now, and the Save button knows whether there is something to save.</summary>
    void Redrawn()
    {
        _canvas.Sync();
        Altered();
    }

    /// <summary>Draws a table that is not there yet - named now or later - and puts it on the sheet; saving it makes the table.</summary>
    public SchemaTable? NewTable(string? name = null)
    {
        if (name is null)
        {
            if (Dialogs.Headless) return null;
            using AnswersDialog ask = new("New table", "A table with a key the system numbers; its other fields are added on the sheet. It is made when the diagram is saved.", [new SshPrompt("Name of the table:", true)]);
            if (ask.ShowDialog(this) != DialogResult.OK) return null;
            name = ask.Answers[0];
        }
        // The new table goes in the schema of the sheet's tables when they share one;
        // when there are several, none is named.
        string schema = _schema.Tables.Select(table => table.Path.Schema).Distinct().ToList() is [var first] ? first : "";
        var made = _schema.New(Database, schema, name);
        // An empty name and a name that is taken are told apart only by the wording; the schema
        // refuses both.
        Did(made is null
            ? name.Trim().Length == 0 ? "A table needs a name." : "There is a table " + name.Trim() + " on the sheet already."
            : null, name.Trim() + " is drawn: Save makes it.");
        return made;
    }

    /// <summary>Names the new table again.</summary>
    void RenameNew(SchemaTable table)
    {
        if (Dialogs.Headless) return;
        using AnswersDialog ask = new("The new table's name", "", [new SshPrompt("Name of the table:", true)]);
        ask.Controls.OfType<TextBox>().First().Text = table.Name;
        if (ask.ShowDialog(this) != DialogResult.OK) return;
        var name = ask.Answers[0].Trim();
        // An empty name, or the name it has already, changes nothing and is not reported.
        if (name.Length == 0 || name == table.Name) return;
        Did(_schema.Rename(table, name) ? null : "There is a table " + name + " on the sheet already.", "The new table is called " + name + ".");
    }

    /// <summary>A field added to one table, on the diagram.</summary>
    void AddField(SchemaTable table)
    {
        if (Dialogs.Headless) return;
        using FieldDialog dialog = new("New field of " + table.Name, View.Kind, new(), false);
        if (dialog.ShowDialog(this) == DialogResult.OK)
            SetField(table.Name, null, dialog.Field, dialog.Key);
    }

    /// <summary>A field's shape, changed here: from the Designer of the database, the key taken of its row in the table's key.</summary>
    void EditField(SchemaTable table, string column)
    {
        // A field that is not in the table's present definition is not edited.
        if (Dialogs.Headless || table.Now.Columns.FirstOrDefault(field => field.Name == column) is not { } now) return;
        using FieldDialog dialog = new(table.Name + "." + column, View.Kind, now, _schema.InKey(table, column));
        if (dialog.ShowDialog(this) == DialogResult.OK)
            SetField(table.Name, column, dialog.Field, dialog.Key);
    }

    public bool SetField(string table, string? was, DesignColumn field, bool key = false)
    {
        if (Table(table) is not { } there) return false;
        var problem = _schema.SetField(there, was, field, key);
        // A null "was" means the field is new; otherwise it is the name the field had before.
        Did(problem, was is null
            ? $"{table} has a field {field.Name.Trim()} more, once the diagram is saved."
            : $"{table}.{field.Name.Trim()} was changed here: Save makes it so.");
        return problem is null;
    }

    /// <summary>Asks for an index of a field (unique when asked), on the diagram.</summary>
    public bool AddIndex(string table, string column, bool unique)
    {
        if (Table(table) is not { } there) return false;
        var problem = _schema.AddIndex(there, [column], unique);
        Did(problem, $"{table} gets {(unique ? "a unique" : "an")} index of {column} when the diagram is saved.");
        return problem is null;
    }

    /// <summary>Takes a table off the sheet (its definition and everything drawn to it went with the links).</summary>
    void TakeOff(SchemaTable table)
    {
        // Asking happens only when there is something to lose: a table not made yet, or one not
        // changed here, goes off at once.
        if (!table.IsNew && _schema.Changed(table) && !Dialogs.Confirm(this, "Take " + table.Name + " off the sheet and lose what was changed of it here?", true)) return;
        _schema.Remove(table);
        Did(null, table.IsNew
            ? table.Name + " was not made, and is gone."
            : table.Name + " is off the sheet. (It is in the database as it was.)");
        Keep();
    }

    /// <summary>The Delete of the keys: the foreign key of the line, the field, or the table off the sheet.</summary>
    public void Remove(object what)
    {
        switch (what)
        {
            case SchemaLink link:
                _schema.Unlink(link.From, link.Key);
                Did(null, $"The foreign key of {link.From.Name}.{string.Join(", ", link.Key.Columns)} goes when the diagram is saved.");
                break;
            case SchemaField { Table: var table, Column: var column }:
                _schema.RemoveField(table, column);
                Did(null, $"{table.Name}.{column} goes when the diagram is saved - with everything in it.");
                break;
            case SchemaTable table:
                TakeOff(table);
                break;
        }
    }

    /// <summary>The commands of what was clicked with the right button: a table, a field or a line.</summary>
    ContextMenuStrip Menu(object what)
    {
        ContextMenuStrip menu = new();
        // The menu is disposed after it has closed, on a later turn, since its item's click can
        // still be running when it closes.
        menu.Closed += (_, _) => Ui.Post(this, menu.Dispose);
        SchemaTable? table = what as SchemaTable ?? (what as SchemaField)?.Table;

        // What happens to the fields that refer (pgsql's menu): refuse, or keep up with the
        // row - take them when it is deleted, change them when its key is; and what a change
        // writes in their place - nothing, its empty, or the field's default.
        if (what is SchemaLink line)
        {
            foreach (var (heading, delete) in new[] { ("When the row it refers to is deleted", true), ("When that row's key is changed", false) })
            {
                // The stored rule is written upper case, with spaces, to match the list; NO ACTION
                // is written as the empty choice, so it is the one ticked.
                string now = (delete ? line.Key.OnDelete : line.Key.OnUpdate).Replace('_', ' ').ToUpperInvariant();
                now = now == "NO ACTION" ? "" : now;
                var group = Item(menu.Items, heading);
                foreach (var choice in Rules)
                    Item(group.DropDownItems, choice switch
                    {
                        "" => "Refuse (NO ACTION)",
                        "RESTRICT" => "Refuse at once (RESTRICT)",
                        "CASCADE" => delete ? "Delete this row too (CASCADE)" : "Change it here too (CASCADE)",
                        "SET NULL" => "Empty the field (SET NULL)",
                        _ => "Set the field's default (SET DEFAULT)"
                    }, () =>
                    {
                        // Only the rule chosen in the menu is set; null leaves the other rule as
                        // it is.
                        _schema.Rule(line.From, line.Key, delete ? choice : null, delete ? null : choice);
                        Did(null, $"What the foreign key of {line.From.Name}.{string.Join(", ", line.Key.Columns)} does was changed here: Save makes it so.");
                    }, now == choice);
            }
            menu.Items.Add(new ToolStripSeparator());
            Item(menu.Items, "Remove the foreign key", () => Remove(line));
            return menu;
        }
        else if (what is SchemaField { Table: var onTable, Column: var column })
        {
            Item(menu.Items, "Edit field...", () => EditField(onTable, column));
            Item(menu.Items, "Primary key", () =>
            {
                _schema.ToggleKey(onTable, column);
                Did(null, $"{onTable.Name}.{column} is {(_schema.InKey(onTable, column) ? "in" : "out of")} the primary key, once the diagram is saved.");
            }, _schema.InKey(onTable, column));
            Item(menu.Items, "Index of this field", () => AddIndex(onTable.Name, column, false));
            Item(menu.Items, "Unique index of this field", () => AddIndex(onTable.Name, column, true));
            Item(menu.Items, "Delete field", () => Remove(what));
            menu.Items.Add(new ToolStripSeparator());
        }

        if (table is not null)
        {
            Item(menu.Items, "Add field...", () => AddField(table));
            // The Remove index submenu is shown only when the table has indexes.
            if (table.Now.Indexes.Count > 0)
            {
                var group = Item(menu.Items, "Remove index");
                foreach (var index in table.Now.Indexes)
                    Item(group.DropDownItems, $"{index.Name}  ({string.Join(", ", index.Columns)}){(index.Unique ? ", unique" : "")}",
                        () =>
                        {
                            _schema.RemoveIndex(table, index);
                            Did(null, $"The index {index.Name} goes when the diagram is saved.");
                        });
            }
            menu.Items.Add(new ToolStripSeparator());
            if (table.IsNew)
            {
                Item(menu.Items, "Its name...", () => RenameNew(table));
                Item(menu.Items, "Do not make it", () => TakeOff(table));
            }
            else
            {
                Item(menu.Items, "Open table", () => View.OpenTable(table.Path));
                Item(menu.Items, "Design table", () => View.OpenDesign(table.Path.Database, table.Path));
                Item(menu.Items, "Take it off the sheet", () => TakeOff(table));
            }
        }
        else
        {
            // These items follow the toolbar buttons, so they are off whenever those are.
            Item(menu.Items, "New table...", () => NewTable()).Enabled = _new.Enabled;
            Item(menu.Items, "All tables", () => AddAllAsync()).Enabled = _all.Enabled;
            Item(menu.Items, "Arrange", _canvas.Arrange).Enabled = _arrange.Enabled;
        }
        return menu;
    }

    /// <summary>The title of the page, what is asked of the server and what Save will do.</summary>
    void Altered()
    {
        var plan = _schema.Plan(out var problem);
        // The page is marked as changed when there is something to run, and also when the plan
        // cannot be made.
        Call(Database.Length > 0 ? Database + " (diagram)" : "Diagram", plan.Count > 0 || problem is not null);
        _preview.Code = problem is not null ? "-- " + problem
            : plan.Count == 0 ? "-- Nothing to save: the tables are as the sheet says."
            : string.Join(";\n\n", plan) + ";";
        Able();
    }

    void Able()
    {
        bool able = View.IsConnected && !_busy;
        // Save needs a connection, no read running and something marked to save.
        _save.Enabled = able && Marked;
        _new.Enabled = able;
        // All tables is on only while some table of the session is not on the sheet.
        _all.Enabled = able && _known.Any(table => _schema.Tables.All(there => there.IsNew || there.Path != table.Path));
        // Arranging is allowed while not connected, but needs at least two tables.
        _arrange.Enabled = _schema.Tables.Count > 1;
        _again.Enabled = able && _schema.Tables.Count > 0;
    }

    void Told()
    {
        // The count is of foreign keys between the sheet's tables only.
        int tables = _schema.Tables.Count, links = _schema.AllLinks.Count;
        Say(tables == 0
            ? "No tables on the sheet yet."
            // "between them": a foreign key that leaves the diagram (out of the database it is
            // of, or to one the sheet never had) is not drawn, so the count would overstate it.
            : $"{tables} table{(tables == 1 ? "" : "s")}, {links} foreign key{(links == 1 ? "" : "s")} between them");
    }

    void Say(string text, bool bad = false)
    {
        _says.ForeColor = bad ? Ui.Bad : SystemColors.ControlText;
        _says.Text = text;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+S saves from anywhere on the page; the key goes no further.
        if (keyData == (Keys.S | Keys.Control))
        {
            Save();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // The splitters are set once, the first time the page is at least 760 by 300; until then
        // the sizes are left as they are.
        if (_arranged || Width < Ui.Px(760) || Height < Ui.Px(300)) return;
        _arranged = true;
        _whole.SplitterDistance = Ui.Px(170);
        // The preview gets 330 pixels, but the sheet never less than 300.
        _right.SplitterDistance = Math.Max(Ui.Px(300), _right.Width - Ui.Px(330));
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is no control of the page, so it is disposed here.
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The empty rule stands for NO ACTION, and the order here is the order of the menu.
    /// </summary>
    static readonly string[] Rules = ["", "RESTRICT", "CASCADE", "SET NULL", "SET DEFAULT"];

    internal static ToolStripMenuItem Item(ToolStripItemCollection items, string text, Action? does = null, bool ticked = false)
    {
        ToolStripMenuItem item = new(text) { Checked = ticked };
        if (does is not null) item.Click += (_, _) => does();
        items.Add(item);
        return item;
    }

    /// <summary>A table of the session, as the list shows it.</summary>
    sealed record Listed(TableEntry Table, string Text)
    {
        public override string ToString() => Text;
    }
}
