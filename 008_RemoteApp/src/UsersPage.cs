namespace Remote.App;

using Remote.Database;

/// <summary>
/// The users of an open connection, and what each of them may do.
///
/// The left of the page is the users. Picking one reads what it has been granted and fills the right,
/// where there is a row for each thing it can be given privileges on: the server as a whole, the
/// databases, and every table and view of the selected database. Each row has a tick for every
/// privilege that can be given on it. What was read comes back ticked. Saving grants what was ticked
/// and revokes what was unticked.
///
/// On a database that keeps no users of its own, the page says so.
/// </summary>
internal sealed class UsersPage : DatabasePage
{
    private readonly DatabaseKind _kind;

    /// <summary>
    /// A page for the users of the view's database. Given a kind, the page reads nothing itself and is
    /// filled from outside.
    /// </summary>
    public UsersPage(DatabaseView view, AppServices services, string database, DatabaseKind? @as = null) : base(view, services, database)
    {
        // With a kind given, the page uses it instead of the view's, and ReadAsync never reads on
        // its own.
        _kind = @as ?? view.Kind;
        _handed = @as is not null;
        bar.Add(_new, _edit, _delete, _password);
        bar.Gap();
        bar.Add(_save, _again);
        bar.Gap();
        bar.Add(_inLabel, _in);

        foot.Controls.Add(_says);

        showGrid.Location = new System.Drawing.Point(Ui.Px(6), Ui.Px(2));
        showSql.Location = new System.Drawing.Point(showGrid.Right + Ui.Px(2), Ui.Px(2));
        tabs.Controls.AddRange([showGrid, showSql]);
        holder.Controls.AddRange([grid, preview]);

        System.Windows.Forms.Panel listPanel = new() { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(Ui.Px(4)) };
        listPanel.Controls.Add(this.list);
        split.Panel1.Controls.Add(listPanel);
        split.Panel2.Controls.Add(holder);
        split.Panel2.Controls.Add(tabs);

        Controls.Add(split);
        Controls.Add(foot);
        Controls.Add(bar);

        this.list.BackColor = System.Drawing.SystemColors.Window;
        this.list.ForeColor = System.Drawing.SystemColors.WindowText;
        preview.Kind = _kind;

        tips.SetToolTip(_new, "Makes a user on the server");
        tips.SetToolTip(_edit, "Gives the selected user another name" + (_kind == DatabaseKind.MySql ? ", or another host to sign in from" : "") + " (F2)");
        tips.SetToolTip(_delete, "Removes the selected user from the server");
        tips.SetToolTip(_password, "Gives the selected user another password");
        tips.SetToolTip(_save, "Grants and revokes what was ticked and unticked (Ctrl+S)");
        tips.SetToolTip(_in, "The database whose tables have a row each in the grid");

        _new.Click += (_, _) => NewUser();
        _edit.Click += (_, _) => EditUser();
        _delete.Click += (_, _) => _ = DeleteAsync();
        _password.Click += (_, _) => NewPassword();
        _save.Click += (_, _) => _ = SaveAsync();
        _again.Click += (_, _) => _ = ReadAsync(_user);

        showGrid.CheckedChanged += (_, _) => Pick();

        TypeToFind.Attach(this.list);
        this.list.SelectedIndexChanged += (_, _) =>
        {
            // Picking the user already shown, or the list being refilled, does nothing; Choose
            // would otherwise ask about and drop ticks for no reason.
            if (_filling || this.list.SelectedItem is not DatabaseUser chosen || chosen == _user)
                return;

            Choose(chosen);
        };
        _in.SelectedIndexChanged += (_, _) =>
        {
            // The combo being refilled, or the same database picked, leads to no reading.
            if (_filling || _in.SelectedItem is not string name || name == Database)
                return;

            // Refused, the combo is filled again so it shows the page's database and not the one
            // turned down.
            if (Marked && !Dialogs.Confirm(this, $"Go to {name} and lose what was ticked and not saved?"))
            {
                Databases();
                return;
            }

            Database = name;
            _ = ReadAsync(_user);
        };
        this.list.MouseDown += (_, e) =>
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Right)
                return;

            // A right click selects the item under it first, so the menu acts on that user; a
            // click below the last item selects nothing.
            int item = this.list.IndexFromPoint(e.Location);
            if (item >= 0 && item != this.list.SelectedIndex)
                this.list.SelectedIndex = item;
        };
        this.list.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left && this.list.IndexFromPoint(e.Location) >= 0)
                EditUser();
        };
        this.list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == System.Windows.Forms.Keys.F2)
            {
                e.Handled = true;
                EditUser();
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Delete)
            {
                e.Handled = true;
                _ = DeleteAsync();
            }
        };
        this.list.ContextMenuStrip = ListMenu();

        grid.Altered += Altered;

        showGrid.Checked = true;
        Call("Users", false);
        Say(UserAdmin.Supported(_kind)
            ? view.IsConnected ? "" : "Not connected."
            : $"{SqlDialect.For(_kind).Name} has no users of its own: whoever can open the file can do everything in it.");
        Able();
    }

    private readonly ToolRow bar = new();
    private readonly System.Windows.Forms.Panel foot = new() { Dock = System.Windows.Forms.DockStyle.Bottom, Height = Ui.Px(26) };
    private readonly System.Windows.Forms.Panel tabs = new() { Dock = System.Windows.Forms.DockStyle.Top, Height = Ui.Px(30) };
    private readonly System.Windows.Forms.Panel holder = new() { Dock = System.Windows.Forms.DockStyle.Fill };
    private readonly System.Windows.Forms.SplitContainer split = new() { Dock = System.Windows.Forms.DockStyle.Fill, FixedPanel = System.Windows.Forms.FixedPanel.Panel1 };
    private readonly System.Windows.Forms.ListBox list = new() { Dock = System.Windows.Forms.DockStyle.Fill, BorderStyle = System.Windows.Forms.BorderStyle.None, IntegralHeight = false };
    private readonly System.Windows.Forms.Button _new = ToolRow.Make("New user", ToolIcon.Add);
    private readonly System.Windows.Forms.Button _edit = ToolRow.Make("Edit user", ToolIcon.Design);
    private readonly System.Windows.Forms.Button _delete = ToolRow.Make("Delete user", ToolIcon.Remove);
    private readonly System.Windows.Forms.Button _password = ToolRow.Make("Password", ToolIcon.Password);
    private readonly System.Windows.Forms.Button _save = ToolRow.Make("Save", ToolIcon.Save);
    private readonly System.Windows.Forms.Button _again = ToolRow.Make("Read again", ToolIcon.Refresh);
    private readonly System.Windows.Forms.Label _inLabel = new() { Text = "Tables of:", AutoSize = true };
    private readonly System.Windows.Forms.ComboBox _in = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = Ui.Px(200) };
    private readonly System.Windows.Forms.RadioButton showGrid = ToolRow.Toggle("Privileges", ToolIcon.Key);
    private readonly System.Windows.Forms.RadioButton showSql = ToolRow.Toggle("SQL preview", ToolIcon.Preview);
    private readonly TickGrid grid = new() { Dock = System.Windows.Forms.DockStyle.Fill };
    private readonly SqlEditor preview = new() { Dock = System.Windows.Forms.DockStyle.Fill, BorderStyle = System.Windows.Forms.BorderStyle.None, ReadOnly = true, Visible = false };
    private readonly System.Windows.Forms.Label _says = new() { AutoSize = true, Location = new System.Drawing.Point(Ui.Px(8), Ui.Px(5)) };
    private readonly System.Windows.Forms.ToolTip tips = new();
    private readonly System.Drawing.Font bold = new(Ui.BaseFont, System.Drawing.FontStyle.Bold);

    private bool _busy, _filling, _arranged, _handed;
    private int _asked;
    private List<DatabaseUser> _users = [];
    private DatabaseUser? _user;
    private List<string> _privileges = [];
    private IReadOnlyList<UserGrant> _was = [];

    /// <summary>
    /// The page's mark.
    /// </summary>
    public override PageMark Mark => PageMark.Sheet;

    /// <summary>
    /// Whether the page is waiting on the server.
    /// </summary>
    public override bool Working => _busy;

    /// <summary>
    /// Asked before the connection is given up, whatever is ticked and not applied would be lost.
    /// </summary>
    public override string? WouldLose => Marked ? $"what was ticked for {_user} and not saved" : null;

    /// <summary>
    /// What is said at the bottom.
    /// </summary>
    public string Says => _says.Text;

    /// <summary>
    /// The statements that would be applied, one after another.
    /// </summary>
    public string Preview => string.Join("\n", Planned());

    /// <summary>
    /// The users, as the list shows them.
    /// </summary>
    public IReadOnlyList<string> Users => [.. list.Items.Cast<object>().Select(item => item.ToString() ?? "")];

    /// <summary>
    /// The grid's rows, each as `the thing: the privileges ticked on it`.
    /// </summary>
    public IReadOnlyList<string> Rows => [.. grid.Lines.Select(line => line.Text + ": " + string.Join(", ", Enumerable.Range(0, _privileges.Count).Where(i => line.Ticked[i]).Select(i => _privileges[i])))];

    /// <summary>
    /// The items of the list's menu, by their text.
    /// </summary>
    public IReadOnlyList<string> Offers => [.. list.ContextMenuStrip!.Items.OfType<System.Windows.Forms.ToolStripMenuItem>().Select(item => item.Text ?? "")];

    /// <summary>
    /// How long the privileges grid took to draw.
    /// </summary>
    public double DrawingTime => grid.DrawingTime();

    /// <summary>
    /// Shows the grid or the SQL preview, as the tabs say.
    /// </summary>
    private void Pick()
    {
        grid.Visible = showGrid.Checked;
        preview.Visible = !showGrid.Checked;
        if (!preview.Visible)
            return;

        var statements = Planned();
        preview.Code = _user is null
            ? "-- No user is chosen."
            : statements.Count == 0
                ? $"-- Nothing to save: {_user} has what is ticked."
                : string.Join(";\n", statements) + ";";
    }

    private void Able()
    {
        bool able = View.IsConnected && !_busy && UserAdmin.Supported(_kind);
        _new.Enabled = _again.Enabled = able;
        // Editing, deleting and a password need a user, and saving needs one with ticked changes
        // too.
        _edit.Enabled = _delete.Enabled = _password.Enabled = able && _user is not null;
        _save.Enabled = able && _user is not null && Marked;
        _in.Enabled = able;
    }

    /// <summary>
    /// Fills the combo with the server's databases, the page's own selected; hidden when the server
    /// lists none.
    /// </summary>
    private void Databases()
    {
        _filling = true;
        _in.Items.Clear();
        _in.Items.AddRange([.. View.Databases ?? []]);
        // Matched without regard to case; if the page's database is not listed, nothing is
        // selected.
        _in.SelectedItem = View.Databases?.FirstOrDefault(name => name.Equals(Database, StringComparison.OrdinalIgnoreCase));
        _filling = false;
        // Both the label and the combo are hidden when the server gives no list of databases.
        bar.Show(_inLabel, View.Databases is not null);
        bar.Show(_in, View.Databases is not null);
    }

    /// <summary>
    /// The connection is up: the page takes the View's database if it has none, fills the databases
    /// and reads the users (not on a kind with none of its own).
    /// </summary>
    public override void Connected()
    {
        // A page opened with no database takes the view's current one.
        if (Database.Length == 0)
            Database = View.Current;

        Databases();
        if (UserAdmin.Supported(_kind))
            _ = ReadAsync(_user);

        Able();
    }

    /// <summary>
    /// The connection is let go: whatever was being read is dropped, and the page says why.
    /// </summary>
    /// <returns>Done at once.</returns>
    public override System.Threading.Tasks.Task LetGoAsync()
    {
        // Bumping the counter makes any reading still under way drop its result when it comes
        // back.
        _asked++;
        _busy = false;
        // The view's own status is said only when it has one and the connection is down.
        Say(View.Status.Length > 0 && !View.IsConnected ? View.Status : "Not connected.");
        Able();
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Puts the users on the list, reads what the selected one has been given, and lays out the
    /// privileges it could be given besides. Kept only if it is the last reading asked for.
    /// </summary>
    /// <param name="keep">The user to select again if it is still there, else the first is taken.</param>
    private async System.Threading.Tasks.Task ReadAsync(DatabaseUser? keep)
    {
        // Nothing is read while another reading or a statement runs, nor when the page was given a
        // kind and is filled from outside through Feed.
        if (!View.IsConnected || !UserAdmin.Supported(_kind) || _busy || _handed)
            return;

        // Every new reading and every LetGoAsync bumps the counter, so an older reading still
        // awaiting the server sees a mismatch and drops its result.
        int asked = ++_asked;
        _busy = true;
        Able();
        Say("Reading...");
        try
        {
            var users = await View.MetaAsync<IReadOnlyList<DatabaseUser>>(Database, connection => UserAdmin.UsersAsync(connection, Database));
            // The kept user is found again by name and host together, since the same name on two
            // MySQL hosts are two users; if it is gone, the first listed is taken, and with no
            // users at all chosen stays null and no grants are read.
            var chosen = users.FirstOrDefault(user => user.Name == keep?.Name && user.Host == keep?.Host) ?? users.FirstOrDefault();
            var tables = await View.TablesAsync(Database);
            var grants = chosen is null ? [] : await View.MetaAsync<IReadOnlyList<UserGrant>>(Database, connection => UserAdmin.GrantsAsync(connection, chosen, Database));
            // A reading that was overtaken by a later one (another user picked, the connection let
            // go) ends here without touching the page; the counter, not _busy, decides whose
            // result is kept.
            if (asked != _asked || IsDisposed)
                return;

            _busy = false;
            Feed(users, chosen, grants, tables);
        }
        catch (Exception e) when (e is DatabaseException or System.IO.IOException or Ssh.SshException or InvalidOperationException or OperationCanceledException)
        {
            // Only the latest reading may clear _busy and say the error; an older one failing must
            // not overwrite what the newer one shows.
            if (asked == _asked)
            {
                _busy = false;
                string? code = e is DatabaseException database ? database.Code : null;
                Say(e.Message + (code is { Length: > 0 } ? $"  ({code})" : ""), true);
            }

            // The view is told of the failure whichever reading it was, so a lost connection is
            // noticed even from a stale reading.
            await View.FailedAsync(e);
        }
        finally
        {
            if (asked == _asked)
            {
                _busy = false;
                Able();
            }
        }
    }

    /// <summary>
    /// Another user picked: asked about first if that would lose what was ticked.
    /// </summary>
    private void Choose(DatabaseUser chosen)
    {
        if (Marked && !Dialogs.Confirm(this, $"Go to {chosen} and lose what was ticked for {_user} and not saved?"))
        {
            // Puts the selection back on the shown user without its handler asking again.
            _filling = true;
            list.SelectedItem = _user;
            _filling = false;

            return;
        }

        _ = ReadAsync(chosen);
    }

    /// <summary>
    /// Fills the page: the users, then what those can be given.
    /// </summary>
    public void Feed(IReadOnlyList<DatabaseUser> users, DatabaseUser? chosen, IReadOnlyList<UserGrant> grants, IReadOnlyList<TableEntry> tables)
    {
        _users = [.. users];
        _user = chosen;
        _was = grants;

        // _filling stops the list's selection handler from treating the refill as a pick by the
        // user and reading again.
        _filling = true;
        try
        {
            list.BeginUpdate();
            list.Items.Clear();
            list.Items.AddRange([.. _users.Cast<object>()]);
            list.SelectedItem = chosen;
            list.EndUpdate();

            var levels = UserAdmin.Levels(_kind);
            // Levels are walked from the last to the first, and a privilege met at several levels
            // keeps only its first place, so the grid has one column per privilege name whatever
            // its case.
            _privileges = [.. levels.Reverse().SelectMany(level => UserAdmin.Privileges(_kind, level)).Distinct(StringComparer.OrdinalIgnoreCase)];

            var things = new List<(Thing Thing, string Text)>();
            if (levels.Contains(GrantLevel.Server))
                things.Add((new Thing(GrantLevel.Server, "", "", ""), "The whole server"));
            if (levels.Contains(GrantLevel.Database))
            {
                // Only on MySQL do rows cover other databases: every one the server lists, plus
                // those the user holds grants on though not listed, plus the page's own; other
                // kinds get a row for the page's database alone.
                var names = _kind != DatabaseKind.MySql
                    ? [Database]
                    : (View.Databases ?? []).Concat(grants.Where(grant => grant.Level == GrantLevel.Database).Select(grant => grant.Database)).Append(Database);
                // Empty names are dropped, so with no database chosen there is no database row.
                things.AddRange(names.Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)
                    .Select(name => (new Thing(GrantLevel.Database, name, "", ""), $"Database {name}")));
            }
            // Schema names are shown only when the tables span more than one schema, e.g. "Table
            // sales.orders" beside "Table hr.staff", but plain "Table orders" when all are in one.
            bool several = tables.Select(table => table.Path.Schema).Distinct().Count() > 1;
            things.AddRange(tables.OrderBy(table => table.Path.Schema, StringComparer.OrdinalIgnoreCase).ThenBy(table => table.Path.Name, StringComparer.OrdinalIgnoreCase)
                .Select(table => (new Thing(GrantLevel.Table, Database, table.Path.Schema, table.Path.Name), (table.IsView ? "View " : "Table ") + (several && table.Path.Schema.Length > 0 ? table.Path.Schema + "." : "") + table.Path.Name)));

            // Grants are keyed by the same Thing a row carries, with the privilege upper-cased, so
            // a held grant ticks its box whatever case the server gave it in.
            var held = grants.Select(grant => (Of(grant), grant.Privilege.ToUpperInvariant())).ToHashSet();

            var lines = new List<TickGrid.Line>();
            foreach (var (thing, text) in things)
            {
                var has = UserAdmin.Privileges(_kind, thing.Level);
                // A box exists only where the row's level offers that privilege; a grant for a
                // privilege the level does not offer is never shown ticked.
                var can = _privileges.Select(privilege => has.Contains(privilege, StringComparer.OrdinalIgnoreCase)).ToArray();
                lines.Add(new TickGrid.Line(text, thing,
                    _privileges.Select((privilege, i) => can[i] && held.Contains((thing, privilege.ToUpperInvariant()))).ToArray(), can));
            }

            grid.Set("On", [.. _privileges.Select(privilege => System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(privilege.ToLowerInvariant()))], lines);
        }
        finally
        {
            _filling = false;
        }

        Call("Users", false);

        string did = chosen is null
            ? "The server lists no users."
            : $"{_users.Count} user{(_users.Count == 1 ? "" : "s")}   -   {chosen}"
                + (chosen.HasEverything
                    ? " may do everything, whatever is ticked here"
                    : chosen.CanLogin
                        ? $": {grants.Count} privilege{(grants.Count == 1 ? "" : "s")} granted"
                        : " cannot sign in");
        Say(did);
        Pick();
        Able();
    }

    /// <summary>
    /// The grid's mark of one grant, the same way it reads one.
    /// </summary>
    private static Thing Of(UserGrant grant) => new(grant.Level, grant.Database, grant.Level == GrantLevel.Table ? grant.Schema : "", grant.Level == GrantLevel.Table ? grant.Table : "");

    /// <summary>
    /// What is ticked now, each by the privilege it would be given on.
    /// </summary>
    private List<UserGrant> Now()
        => grid.Lines.Where(line => line.Tag is Thing)
            .SelectMany(line => Enumerable.Range(0, _privileges.Count).Where(i => line.Ticked[i])
                .Select(i => ((Thing)line.Tag!, _privileges[i])))
            .Select(ticked => new UserGrant(ticked.Item1.Level, ticked.Item1.Database, ticked.Item1.Schema, ticked.Item1.Table, ticked.Item2))
            .ToList();

    /// <summary>
    /// Empty with no user chosen; otherwise what UserAdmin says takes the read grants to the ticked
    /// ones.
    /// </summary>
    private IReadOnlyList<string> Planned()
        => _user is null ? [] : UserAdmin.Change(_kind, _user, Database, _was, Now());

    private void Altered()
    {
        // The page is marked as changed only while saving would send at least one statement, so
        // ticking and unticking the same box leaves it unmarked.
        Call("Users", Planned().Count > 0);
        Pick();
        Able();
    }

    /// <summary>
    /// Sets a privilege on a row, for whatever asks for it: like ticking its box by hand.
    /// </summary>
    public void Tick(string on, string privilege, bool ticked)
        => grid.Tick(grid.Lines.ToList().FindIndex(line => line.Text == on), _privileges.FindIndex(known => known.Equals(privilege, StringComparison.OrdinalIgnoreCase)), ticked);

    private System.Windows.Forms.ContextMenuStrip ListMenu()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        var edit = new System.Windows.Forms.ToolStripMenuItem("Edit user...", null, (_, _) => EditUser()) { ShortcutKeyDisplayString = "F2" };
        var password = new System.Windows.Forms.ToolStripMenuItem("Set password...", null, (_, _) => NewPassword());
        var delete = new System.Windows.Forms.ToolStripMenuItem("Delete user", null, (_, _) => _ = DeleteAsync()) { ShortcutKeyDisplayString = "Del" };
        var make = new System.Windows.Forms.ToolStripMenuItem("New user...", null, (_, _) => NewUser());
        menu.Items.AddRange([edit, password, delete, new System.Windows.Forms.ToolStripSeparator(), make]);
        menu.Opening += (_, _) =>
        {
            bool able = View.IsConnected && UserAdmin.Supported(_kind);
            // The menu goes by the selected user, which may differ from the one read while a
            // reading is pending.
            edit.Enabled = password.Enabled = delete.Enabled = able && Picked is not null;
            make.Enabled = able;
        };

        return menu;
    }

    /// <summary>
    /// The user selected on the list, else the one that has been read.
    /// </summary>
    private DatabaseUser? Picked => list.SelectedItem as DatabaseUser ?? _user;

    /// <summary>
    /// Asks first if what was ticked and not saved would be lost.
    /// </summary>
    private bool MayReadAgain()
        => !Marked || Dialogs.Confirm(this, $"Go on, and lose what was ticked for {_user} and not saved?");

    /// <summary>
    /// Asks for a new user and makes it.
    /// </summary>
    private void NewUser()
    {
        if (Dialogs.Headless || !MayReadAgain())
            return;

        using UserDialog dialog = new("New user", "A user of " + View.Profile.DisplayName + "." + (_kind == DatabaseKind.SqlServer ? " It is made as a login of the server and a user of " + Database + "." : ""),
            _kind, new DatabaseUser { Host = _kind == DatabaseKind.MySql ? "%" : "" }, true, true);
        if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            _ = MakeAsync(dialog.User, dialog.Password);
    }

    /// <summary>
    /// Gives the picked user another name, and on MySQL another host too. What it has been granted
    /// stays with it.
    /// </summary>
    private void EditUser()
    {
        var picked = Picked;
        // Checking the button's state keeps F2 and double clicks from working while the page is
        // busy or disconnected.
        if (picked is null || Dialogs.Headless || !_edit.Enabled)
            return;

        using UserDialog dialog = new("Edit " + picked, _kind switch
        {
            DatabaseKind.MySql => "What the user has been granted stays with it. Whoever is signed in stays so: the new name and host count from the next sign-in.",
            DatabaseKind.PostgreSql => "What the role has been granted stays with it. One whose password the server keeps the old way (as an MD5 sum) loses the password with the name.",
            _ => "The login and the user of " + Database + " are both given the name.",
        }, _kind, picked, true, false);
        if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            _ = RenameAsync(picked, dialog.User);
    }

    /// <summary>
    /// Takes one user's name and puts another on it, whatever it has been granted following. For what
    /// asks it too.
    /// </summary>
    /// <returns>Whether the server said it was so.</returns>
    public async System.Threading.Tasks.Task<bool> RenameAsync(DatabaseUser user, DatabaseUser to)
    {
        string? problem = UserAdmin.Check(_kind, to);
        if (problem is not null)
        {
            Say(problem, true);
            return false;
        }

        var statements = UserAdmin.Rename(_kind, user, to, Database);
        // Nothing is asked or sent when the rename yields no statements, as when the name and host
        // stay the same.
        return statements.Count > 0 && MayReadAgain() && await DoAsync(statements, to, $"{user} is now {to}.");
    }

    /// <summary>
    /// Makes a user, for what asks it too.
    /// </summary>
    /// <returns>Whether the server said it was so.</returns>
    public async System.Threading.Tasks.Task<bool> MakeAsync(DatabaseUser user, string password)
    {
        string? problem = UserAdmin.Check(_kind, user, password);
        if (problem is not null)
        {
            Say(problem, true);
            return false;
        }

        return await DoAsync(UserAdmin.Create(_kind, user, password, Database), user, $"{user} was made.");
    }

    private async System.Threading.Tasks.Task DeleteAsync()
    {
        var picked = Picked;
        if (picked is null || !_delete.Enabled)
            return;

        // On SQL Server the user is dropped from the page's database; elsewhere from the whole
        // server.
        if (!Dialogs.Confirm(this, $"Delete the user {picked}{(_kind == DatabaseKind.SqlServer ? " from " + Database : " from the server")}? Whoever signs in as {picked.Name} no longer can."))
            return;

        await DoAsync(UserAdmin.Drop(_kind, picked, Database), null, $"{picked} was deleted.");
    }

    private void NewPassword()
    {
        var picked = Picked;
        if (picked is null || Dialogs.Headless || !_password.Enabled)
            return;

        using UserDialog dialog = new("Password of " + picked, _kind switch
        {
            DatabaseKind.PostgreSql => "Typed, or made here. An empty one takes the role's password away.",
            DatabaseKind.SqlServer => "Typed, or made here. The password is the login's.",
            _ => "Typed, or made here.",
        }, _kind, picked, false, true);
        if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            _ = DoAsync(UserAdmin.SetPassword(_kind, picked, dialog.Password), picked, $"{picked} has another password.", again: false);
    }

    /// <summary>
    /// Applies what is ticked, for whatever asks.
    /// </summary>
    public System.Threading.Tasks.Task<bool> Save() => SaveAsync();

    /// <returns>Whether the server said it was so.</returns>
    private async System.Threading.Tasks.Task<bool> SaveAsync()
    {
        var statements = Planned();
        // Said rather than sent, so Ctrl+S with nothing changed only updates the bottom text.
        if (_user is null || statements.Count == 0)
        {
            Say(_user is null ? "No user is chosen." : $"Nothing to save: {_user} has what is ticked.");
            return false;
        }

        return await DoAsync(statements, _user, $"{_user}: {statements.Count} statement{(statements.Count == 1 ? "" : "s")} made.");
    }

    /// <summary>
    /// Applies the statements, then reads the users again unless told not to. On a failure, the users
    /// are read again and the failure is said.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> DoAsync(IReadOnlyList<string> statements, DatabaseUser? then, string done, bool again = true)
    {
        // One statement batch or reading at a time; _busy is shared with ReadAsync.
        if (_busy || !View.IsConnected)
            return false;

        _busy = true;
        Able();
        Say("Working...");

        try
        {
            await View.DataAsync(Database, async connection =>
            {
                await UserAdmin.ApplyAsync(connection, statements);
                return true;
            });
            // Cleared before ReadAsync, which returns at once while _busy is set.
            _busy = false;

            // A new password changes nothing the page shows, so the users are not read again.
            if (!again)
            {
                Say(done);
                return true;
            }

            await ReadAsync(then);
            // If the reading was refused or is still going, its "Reading..." must not be glued
            // onto what was done; otherwise the done text is put before the reading's summary.
            if (!IsDisposed && !_says.Text.Contains("Reading", StringComparison.Ordinal))
                Say(done + "   -   " + _says.Text);

            return true;
        }
        catch (Exception e) when (e is DatabaseException or System.IO.IOException or Ssh.SshException or InvalidOperationException or OperationCanceledException)
        {
            _busy = false;
            string? code = e is DatabaseException database ? database.Code : null;
            Say(e.Message + (code is { Length: > 0 } ? $"  ({code})" : ""), true);
            await View.FailedAsync(e);

            // The failure is kept and said again after reading anew, since ReadAsync replaces the
            // bottom text with its own count of users.
            string said = _says.Text;
            // The users are read again after a failure because some of the statements may have
            // been applied before the one that failed.
            await ReadAsync(_user);
            Say(said, true);

            return false;
        }
        finally
        {
            _busy = false;
            Able();
        }
    }

    private void Say(string text, bool bad = false)
    {
        _says.ForeColor = bad ? Ui.Bad : System.Drawing.SystemColors.ControlText;
        _says.Text = text;
    }

    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
    {
        // Ctrl+S saves from anywhere on the page, the grid included.
        if (keyData == (System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S))
        {
            _ = SaveAsync();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // The splitter is placed once, on the first size wide enough for it; before that the width
        // may be too small to take the distance.
        if (!_arranged && Width > Ui.Px(500))
        {
            _arranged = true;
            split.SplitterDistance = Ui.Px(210);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            list.ContextMenuStrip?.Dispose();
            tips.Dispose();
            bold.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// What a row of the grid stands for: the server, a database, or a table of a database.
    /// </summary>
    private sealed record Thing(GrantLevel Level, string Database, string Schema, string Table);
}
