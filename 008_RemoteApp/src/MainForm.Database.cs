using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Remote.Database;
using Remote.Sessions;

namespace Remote.App;

// Database sessions in the session tree: their databases, object groups and scripts, listing them in the
// session's tab, and dragging tables, tree items and scripts between nodes.
partial class MainForm
{
    private void WireDatabases()
    {
        _tree.AllowDrop = true;

        _tree.BeforeExpand += (_, e) =>
        {
            // Only a node still holding the NotRead placeholder is read, and any reason it was
            // refused before is dropped so the read is tried afresh.
            if (e.Node is { } node && Unread(node) is not null)
            {
                // The refusal is keyed by node name, the same key FillGroup looks up when it draws
                // the placeholder text.
                _refused.Remove(node.Name);
                _ = ReadTablesAsync(node);
            }
        };
        _tree.AfterSelect += (_, e) =>
        {
            if (e.Action == TreeViewAction.ByKeyboard) ListObjects(e.Node);
        };
        _tree.ItemDrag += (_, e) =>
        {
            if (e is { Button: MouseButtons.Left } && e.Item is TreeNode { Tag: DatabaseNode table })
                _tree.DoDragDrop(new DataObject(Dragged, table), DragDropEffects.Copy);
            else if (e is { Button: MouseButtons.Left } && e.Item is TreeNode { Tag: SessionProfile or string } item)
            {
                // The drop target highlight is cleared after DoDragDrop returns, so a drag that
                // ends outside the tree leaves nothing marked.
                _tree.DoDragDrop(new DataObject(MovedItem, item.Tag), DragDropEffects.Move);
                _tree.DropTarget = null;
            }
            else if (e is { Button: MouseButtons.Left } && e.Item is TreeNode { Tag: ScriptNode script })
            {
                _tree.DoDragDrop(new DataObject(MovedScript, script), DragDropEffects.Move);
                _tree.DropTarget = null;
            }
        };
        _tree.DragOver += (_, e) =>
        {
            Point at = _tree.PointToClient(new Point(e.X, e.Y));
            // Scrolling happens before the hit test so the node found under the cursor matches the
            // scrolled tree.
            _tree.ScrollAtEdge(at);
            if (e.Data?.GetDataPresent(MovedItem) == true)
            {
                var target = MoveTarget(e.Data.GetData(MovedItem), _tree.GetNodeAt(at));
                e.Effect = target is null ? DragDropEffects.None : DragDropEffects.Move;
                // Only a string-tagged node is highlighted, matched case-insensitively against the
                // key MoveTarget returned; an empty key leaves no highlight even though the move
                // is allowed.
                _tree.DropTarget = target is { Length: > 0 }
                    ? All(_tree.Nodes).FirstOrDefault(node => node.Tag is string key
                        && key.Equals(target, StringComparison.OrdinalIgnoreCase))
                    : null;
            }
            else if (e.Data?.GetData(MovedScript) is ScriptNode script)
            {
                var target = _tree.GetNodeAt(at);
                var house = ScriptHome(script, target);
                e.Effect = house is null ? DragDropEffects.None : DragDropEffects.Move;
                _tree.DropTarget = house is null ? null : target;
            }
            else e.Effect = DropOn(e) is not null ? DragDropEffects.Copy : DragDropEffects.None;
        };
        _tree.DragLeave += (_, _) => _tree.DropTarget = null;
        _tree.DragDrop += (_, e) =>
        {
            _tree.DropTarget = null;
            if (e.Data?.GetDataPresent(MovedItem) == true)
            {
                var moved = e.Data.GetData(MovedItem);
                var target = MoveTarget(moved, _tree.GetNodeAt(_tree.PointToClient(new Point(e.X, e.Y))));
                // The move is posted rather than run inside the drop handler, so the tree is not
                // rebuilt while the drag-and-drop call is still on the stack.
                if (target is not null) Ui.Post(this, () => MoveTo(moved, target));
            }
            else if (e.Data?.GetData(MovedScript) is ScriptNode script)
            {
                var house = ScriptHome(script, _tree.GetNodeAt(_tree.PointToClient(new Point(e.X, e.Y))));
                // A null home means the drop was refused, so nothing is posted.
                if (house is var (home, table)) Ui.Post(this, () => MoveScript(script, home, table));
            }
            else if (e.Data?.GetData(Dragged) is DatabaseNode from && DropOn(e) is var (view, database, schema))
                Ui.Post(this, () => _ = CopyTablesAsync(from, view, database, schema));
        };
    }

    // Where a dropped script would land: a session, a database, a group, a table (not a view) or another
    // script's place. Anything else refuses the drop.
    private (string Database, string Table)? ScriptHome(ScriptNode script,
        TreeNode? over)
    {
        // A view node is only a drop target through the ScriptNode or session arms; a DatabaseNode
        // with IsView true and a table falls through to the refusing arm.
        var home = over?.Tag switch
        {
            SessionProfile session => (DatabaseOf(session), "", ""),
            DatabaseNode { Table: null } database => (database.View, database.Database, ""),
            DatabaseNode { IsView: false } table => (table.View, table.Database, SqlScriptStore.Key(table.Path)),
            GroupNode group => (group.View, group.Database, ""),
            ScriptNode house => (house.View, house.Database, house.Table),
            _ => ((DatabaseView?)null, "", "")
        };
        // Only within its own session: dropping a script back where it already lives changes nothing.
        return home.Item1 != script.View || (home.Item2 == script.Database && home.Item3 == script.Table)
            ? null : (home.Item2, home.Item3);
    }

    // Moves a saved script to another database or table of its session.
    private void MoveScript(ScriptNode script, string database, string table)
    {
        try
        {
            script.View.MoveScript(script, database, table);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A clash with a script of the same name, compared case-insensitively, gets its own
            // message; any other failure shows the exception text.
            Dialogs.Warn(this, script.View.Scripts(database, table).Contains(script.Name, StringComparer.OrdinalIgnoreCase)
                ? "There is a script " + script.Name + " there already." : exception.Message);
        }
    }

    internal bool DragScript(string name, string onto)
    {
        // Scripts are matched by exact name across every session; with duplicate names the first
        // node in tree order is taken.
        var script = All(_tree.Nodes).FirstOrDefault(node => node.Tag is ScriptNode item && item.Name == name)?.Tag as ScriptNode;
        // The target is found by its displayed text, so the first node whose text matches wins.
        var home = script is null ? null : ScriptHome(script, All(_tree.Nodes).FirstOrDefault(node => node.Text == onto));
        if (home is var (database, table)) MoveScript(script!, database, table);
        // True only when a move was tried; a move that failed and warned still returns true.
        return home is not null;
    }

    // A session's databases can change in the background, so the tree is refreshed whenever the view
    // reports changed objects; the view counts as fresh until the tree has first filled it.
    private DatabaseView Watched(DatabaseView view)
    {
        // Registered as fresh here; FillDatabase removes it, so only the first fill of a view
        // reports true.
        _fresh.Add(view);
        // The handler is posted to the UI thread and checks IsDisposed, since the event can fire
        // after the form has closed.
        view.ObjectsChanged += () => Ui.Post(this, () => { if (!IsDisposed) RefreshTree(); });
        return view;
    }

    // The session's connected database tab, if one is open.
    private DatabaseView? DatabaseOf(SessionProfile session) => _tabs.Tabs
        .OfType<DatabaseView>().FirstOrDefault(view => view.Profile.Id == session.Id && view.IsConnected);

    private static TreeNode? Unread(TreeNode node) => node.Nodes.Cast<TreeNode>().FirstOrDefault(child => ReferenceEquals(child.Tag, NotRead));

    // Expanded nodes still waiting for their objects are read again, unless they were refused or are being
    // read already, once they can be reached.
    private void AskUnread()
    {
        // ToList takes a snapshot first, because reading refreshes the tree while the loop would
        // still be walking it.
        foreach (var node in All(_tree.Nodes).Where(node => node.IsExpanded && Unread(node) is not null
            && !_refused.ContainsKey(node.Name) && !_reading.Contains(node.Name) && Unfolded(node)).ToList())
            ReadTablesAsync(node);
    }

    // Fills a session's node with its databases and their groups. True when the view was fresh, that is,
    // filled for the first time.
    private bool FillDatabase(Wanted node, SessionProfile session)
    {
        var view = DatabaseOf(session);
        if (view is null) return false;
        var databases = view.Databases; // null while the session is one database only
        if (databases is not null)
        {
            // Scripts saved for the whole session get a group of their own beside the databases.
            if (view.Scripts("").Count > 0) FillGroup(node, view, "", ObjectGroup.Queries);
            foreach (var database in databases)
            {
                // The key joins session id and database name, for example "d:7|sales", and child
                // keys are built on it, so it must stay stable across refreshes to keep expansion
                // state.
                var under = new Wanted($"d:{session.Id}|{database}", database, new DatabaseNode(view, database, "", null), Glyphs.DatabaseIndex,
                    $"A database of {session.DisplayName}: choosing it lists its tables in the tab");
                node.Under.Add(under);
                FillGroups(under, view, database);
            }
            // Remove returns true only the first time, which is what marks the view as filled for
            // the first time.
            return _fresh.Remove(view);
        }
        // A session to one database only: its groups are directly under it.
        FillGroups(node, view, "");
        return _fresh.Remove(view);
    }

    // The groups of a database: every group, but functions only where the dialect can list routines.
    private void FillGroups(Wanted parent, DatabaseView view, string database)
    {
        foreach (var group in Enum.GetValues<ObjectGroup>())
            if (group != ObjectGroup.Functions || view.Dialect.RoutinesSql(database) != null)
                FillGroup(parent, view, database, group);
    }

    // One group of a database - its tables, views, functions or scripts - from what the view already
    // knows; a placeholder stands in while they have not been read.
    private void FillGroup(Wanted parent, DatabaseView view, string database, ObjectGroup group)
    {
        var groupNode = new Wanted($"{parent.Key}|g:{group}", group.ToString(), new GroupNode(view, database, group),
            group == ObjectGroup.Tables ? Glyphs.TableIndex : group == ObjectGroup.Views ? Glyphs.ViewIndex : group == ObjectGroup.Functions ? Glyphs.FunctionIndex : Glyphs.ScriptIndex);
        parent.Under.Add(groupNode);
        var objects = group is ObjectGroup.Tables or ObjectGroup.Views
            ? view.KnownTables(database)?.Where(table => table.IsView == (group == ObjectGroup.Views))
                .Select(table => (Schema: table.Path.Schema, Name: table.Path.Name, Tag: (object)new DatabaseNode(view, database, table.Path.Schema, table.Path.Name, table.IsView),
                    Ought: (table.IsView ? "A view" : "A table")
                        + ": double-click shows its rows" + (table.IsView ? "" : ", to be changed there; drag it onto another database to copy it there")))
                .ToList()
            : group is ObjectGroup.Functions
                ? view.KnownRoutines(database)?.Select(routine => (Schema: routine.Path.Schema, Name: routine.Path.Name,
                    Tag: (object)new RoutineNode(view, routine), Ought: (routine.IsProcedure ? "A procedure" : "A function") + ": double-click shows its text"))
                  .ToList()
            : view.Scripts(database).Select(script => (Schema: "", Name: script, Tag: (object)new ScriptNode(view, database, script, ""),
                Ought: "A script: SQL saved for " + (database.Length > 0 ? "the database " + database : "this session") + " - double-click opens it")).ToList();
        // Null means tables or routines have not been read yet; scripts are always a list, so the
        // Queries group never gets a placeholder.
        if (objects is null)
        {
            var refused = _refused.GetValueOrDefault(groupNode.Key);
            // The placeholder shows the refusal reason in the error colour if the read failed,
            // otherwise "..." in the muted colour.
            groupNode.Under.Add(new Wanted(groupNode.Key + "|...", refused ?? "...", NotRead, groupNode.Image,
                "", refused is null ? Ui.Muted : Ui.Bad));
            return;
        }
        // A table keeps the scripts saved for it on the table itself.
        var onTable = group == ObjectGroup.Tables ? view.ScriptTables(database).ToHashSet(StringComparer.OrdinalIgnoreCase) : [];
        var known = view.KnownTables(database);
        // Schema folders appear when tables and views together span more than one schema, so both
        // groups of a database are split the same way.
        var schemas = group != ObjectGroup.Queries && (known ?? Array.Empty<TableEntry>()).Select(table => table.Path.Schema)
            .Concat(objects.Select(item => item.Schema)).Distinct(StringComparer.Ordinal).Count() > 1;
        foreach (var schema in objects.Select(item => item.Schema).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.OrdinalIgnoreCase).ToList())
        {
            var under = groupNode;
            if (schemas)
            {
                under = new Wanted($"{groupNode.Key}|{schema}", schema, new DatabaseNode(view, database, schema, null),
                    Glyphs.SchemaIndex);
                groupNode.Under.Add(under);
            }
            foreach (var table in objects.Where(item => item.Schema == schema).OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Routines carry their id in the key, so overloads sharing one name still get
                // distinct nodes.
                var named = $"{under.Key}|{(table.Tag is ScriptNode ? "q" : table.Tag is RoutineNode routine ? $"r{routine.Routine.Id}" : "t")}:{table.Name}";
                var item = new Wanted(named, table.Name, table.Tag,
                    table.Tag is DatabaseNode { IsView: true } ? Glyphs.ViewIndex : table.Tag is DatabaseNode ? Glyphs.TableIndex : table.Tag is RoutineNode ? Glyphs.FunctionIndex : Glyphs.ScriptIndex, table.Ought);
                under.Under.Add(item);
                // Only tables, not views, hold scripts, and only when the store lists scripts
                // under that table's key.
                if (table.Tag is DatabaseNode { IsView: false } onTag
                    && SqlScriptStore.Key(onTag.Path) is var key && onTable.Contains(key))
                    foreach (var script in view.Scripts(database, key))
                        item.Under.Add(new Wanted($"{item.Key}|q:{script}", script,
                            new ScriptNode(view, database, script, key),
                            Glyphs.ScriptIndex, "A script: SQL kept with the table " + table.Name + " - double-click opens it"));
            }
        }
    }

    // Choosing a node lists its objects in its session's tab - its tables and views, its functions, the
    // scripts behind it. Before its tab has opened there is nowhere to put what it holds.
    private void ListObjects(TreeNode? node)
    {
        var (view, database, group, tag) = node?.Tag switch
        {
            DatabaseNode { Table: { } table } target => (target.View, target.Database,
                target.IsView ? ObjectGroup.Views : ObjectGroup.Tables, (object)target.Path),
            RoutineNode r => (r.View, r.Routine.Path.Database, ObjectGroup.Functions, r.Routine),
            // A script saved for one database, or for a session without databases of its own, is pointed
            // at among the queries.
            ScriptNode script when script.Database.Length > 0 || script.View.Databases is null
                => (script.View, script.Database, ObjectGroup.Queries, script),
            _ => (null, "", ObjectGroup.Tables, null)
        };
        if (view is not null && tag is not null)
        {
            // When the tab is not open the choice is ignored rather than opening one.
            if (_tabs.Tabs.Contains(view)) view.PointObjects(database, group, tag);
            return;
        }
        // A group shows its own objects, a database the group it sits in, a database session its tables.
        var show = node?.Parent?.Tag is GroupNode on ? on.Group : ObjectGroup.Tables;
        var wanted = node?.Tag switch
        {
            GroupNode own => (own.View, own.Database, own.Group),
            DatabaseNode { Table: null } databaseNode => (databaseNode.View, databaseNode.Database, show),
            SessionProfile session when session.DatabaseKind is not null => (DatabaseOf(session), "", ObjectGroup.Tables),
            _ => ((DatabaseView?)null, "", ObjectGroup.Tables)
        };
        if (wanted.Item1 is { } tab && _tabs.Tabs.Contains(tab))
        { _tabs.Select(tab); tab.ShowObjects(wanted.Item2, wanted.Item3); }
    }

    // Reads a node's tables or routines through its tab; a failure is kept as the reason shown on the node.
    private async Task ReadTablesAsync(TreeNode node)
    {
        var (view, database, routines) = node.Tag switch
        {
            GroupNode group => ((DatabaseView?)group.View, group.Database, group.Group == ObjectGroup.Functions),
            DatabaseNode databaseNode => (databaseNode.View, databaseNode.Database, false),
            SessionProfile session => (DatabaseOf(session), "", false),
            _ => (null, "", false)
        };
        // Add fails while the same node is already being read, so concurrent expands start one
        // read only.
        if (view is null || !_reading.Add(node.Name)) return;
        // The name is kept before awaiting, since the node can be rebuilt by a refresh in the
        // meantime.
        var key = node.Name;
        try
        {
            if (routines) await view.RoutinesAsync(database);
            else await view.TablesAsync(database);
            _reading.Remove(key);
            RefreshTree();
        }
        catch (Exception exception) when (exception is DatabaseException or IOException or Ssh.SshException or OperationCanceledException or InvalidOperationException)
        { _reading.Remove(key); _refused[key] = exception.Message; RefreshTree(); }
    }

    // Closes a database node's database through its tab and collapses the node once the tab agreed.
    private async void CloseDatabase(TreeNode? node)
    {
        // The node may have left the tree while the close was awaited, so it is only collapsed if
        // it is still attached.
        if (node?.Tag is DatabaseNode { Table: null } database
            && await database.View.CloseDatabaseAsync(database.Database) && node.TreeView is not null)
            node.Collapse(false);
    }

    // A table node opens the table's rows in its session's tab.
    private void OpenTable(DatabaseNode table)
    {
        if (_tabs.Tabs.Contains(table.View)) { _tabs.Select(table.View); table.View.OpenTable(table.Path, table.IsView); }
    }

    // A script node opens its SQL in its session's tab.
    private void OpenScript(ScriptNode script)
    {
        if (_tabs.Tabs.Contains(script.View))
        { _tabs.Select(script.View); script.View.OpenScript(script.Database, script.Name, script.Table); }
    }
}
