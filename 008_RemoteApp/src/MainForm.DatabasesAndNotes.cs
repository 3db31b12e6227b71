using Remote.Database;
using Remote.Notes;
using Remote.Sessions;

namespace Remote.App;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Opens a new script in the tab of the connection a chosen node of the
    /// tree belongs to, over the database it names.
    /// </summary>
    private void NewSqlScript(object? chosen)
    {
        // A connection's own node counts only while connected; a profile or node without a
        // database opens the script with no database named.
        var (view, database) = chosen switch
        {
            DatabaseView collection => (collection.IsConnected ? collection : null, ""),
            DatabaseNode node => (node.View, node.Database),
            GroupNode group => (group.View, group.Database),
            RoutineNode node => (node.View, node.Routine.Path.Database),
            ScriptNode node => (node.View, node.Database),
            SessionProfile profile => (DatabaseOf(profile), ""),
            _ => (null, ""),
        };
        // A connection without an open tab gets no script.
        if (view is null || !_tabs.Tabs.Contains(view)) return;
        _tabs.Select(view);
        view.NewScript(database, "");
    }

    /// <summary>
    /// Brings forward the tab of the connection a chosen node belongs to and
    /// hands it, with the database the node names, to what is to be done.
    /// Nothing happens unless that connection has a tab open.
    /// </summary>
    private void InDatabase(object? chosen, Action<DatabaseView, string> does)
    {
        var (view, database) = chosen switch
        {
            DatabaseView collection => (collection.IsConnected ? collection : null, ""),
            DatabaseNode node => (node.View, node.Database),
            GroupNode group => (group.View, group.Database),
            RoutineNode node => (node.View, node.Routine.Path.Database),
            ScriptNode node => (node.View, node.Database),
            SessionProfile profile => (DatabaseOf(profile), ""),
            _ => (null, ""),
        };
        // The action runs only with the connection's tab open and brought to the front.
        if (view is null || !_tabs.Tabs.Contains(view)) return;
        _tabs.Select(view);
        does(view, database);
    }

    /// <summary>
    /// Opens a routine in the tab of the connection it lives under.
    /// </summary>
    private void OpenRoutine(RoutineNode routine)
    {
        // A routine whose connection tab was closed is not opened.
        if (!_tabs.Tabs.Contains(routine.View)) return;
        _tabs.Select(routine.View);
        routine.View.OpenRoutineAsync(routine.Routine);
    }

    private void RenameSqlScript(ScriptNode script, string name)
    {
        // Names are compared ignoring case, so "Q" clashes with an existing "q".
        if (!SqlScriptStore.IsName(name)
            || script.View.Scripts(script.Database, script.Table).Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            // IsName is asked again to pick the message: a valid name reaching here must be a
            // duplicate.
            Dialogs.Warn(this, SqlScriptStore.IsName(name)
                ? $"There is a script {name} already."
                : "A script's name is a file's: it cannot hold \\ / : * ? \" < > |.");
            return;
        }
        try { script.View.RenameScript(script.Database, script.Name, name, script.Table); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Dialogs.Warn(this, e.Message);
        }
    }

    private void DeleteSqlScript(ScriptNode script)
    {
        if (!Dialogs.Confirm(this, $"Delete the script {script.Name}?", danger: true)) return;
        try { script.View.DeleteScript(script.Database, script.Name, script.Table); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Dialogs.Warn(this, e.Message);
        }
    }

    /// <summary>
    /// Forgets what is remembered of the chosen database, or of the whole
    /// connection, so that it is fetched afresh, and forgets what was refused.
    /// </summary>
    private void RefreshDatabase(object? chosen)
    {
        // What was refused is forgotten on every refresh, whatever was chosen, even when nothing
        // matches below.
        _refused.Clear();
        switch (chosen)
        {
            // A collection that is not connected is left as it is.
            case DatabaseView { IsConnected: true } collection: collection.Forget(); break;
            case DatabaseNode node: node.View.Forget(node.Database); break;
            case GroupNode group: group.View.Forget(group.Database); break;
            case RoutineNode node: node.View.Forget(node.Routine.Path.Database); break;
            case SessionProfile profile: DatabaseOf(profile)?.Forget(); break;
        }
    }

    /// <summary>
    /// Where a database being dragged is being dropped, if there is such a
    /// place: a database, a group of them, or a connection, at the database
    /// it has open.
    /// </summary>
    private (DatabaseView View, string Database, string Schema)? DropOn(DragEventArgs e)
    {
        // Only a DatabaseNode put on the drag data is a drag source here; anything else dropped
        // yields no target.
        if (e.Data?.GetData(Dragged) is not DatabaseNode from) return null;
        var node = _tree.GetNodeAt(_tree.PointToClient(new Point(e.X, e.Y)));
        if (node is null) return null;
        (DatabaseView View, string Database, string Schema)? target = node.Tag switch
        {
            DatabaseNode nd => (nd.View, nd.Database, nd.Schema),
            GroupNode g => (g.View, g.Database, ""),
            SessionProfile p when DatabaseOf(p) is { Databases: null } view => (view, "", ""),
            SessionProfile p when DatabaseOf(p) is { Databases: not null } view
                && view.Current.Length > 0 => (view, view.Current, ""),
            _ => null,
        };
        // A connection whose databases are listed but with none open offers no target.
        if (target is not { } on) return null;
        //  A database is not dropped on itself.
        return from.Table is not null || on.View != from.View || on.Database != from.Database
            || (from.Schema.Length > 0 && on.Schema != from.Schema) ? on : null;
    }

    /// <summary>
    /// Copies the tables a database holds into whichever one they are dropped
    /// on — its tables, or one of them when it names one, and none of its views.
    /// </summary>
    private async Task CopyTablesAsync(DatabaseNode from, DatabaseView to, string database, string schema)
    {
        IReadOnlyList<TablePath> paths;
        try
        {
            //  From a table, it is that table; only a database is a set of tables.
            paths = from.Table is not null ? [from.Path]
                : (await from.View.TablesAsync(from.Database))
                    .Where(table => !table.IsView
                        && (from.Schema.Length == 0 || table.Path.Schema == from.Schema))
                    .Select(table => table.Path).ToList();
        }
        catch (Exception e) when (e is DatabaseException or IOException or InvalidOperationException)
        {
            Dialogs.Warn(this, e.Message);
            return;
        }
        // This check comes after the fetch, so a failure to list tables is reported ahead of this
        // message.
        if (from.IsView)
        {
            Dialogs.Info(this, $"{from.Table} is a view: what is copied is tables. Its rows can be copied by running its SELECT.");
            return;
        }
        // A database holding only views, or none in the chosen schema, ends here without a dialog.
        if (paths.Count == 0)
        {
            Dialogs.Info(this, "There are no tables there to copy.");
            return;
        }
        using var dialog = new DatabaseCopyDialog(from.View, paths, to, database, schema);
        // When CopyShown is set it shows the dialog in place of the screen. Otherwise, headless
        // runs show nothing and the dialog is only disposed.
        if (CopyShown is { } shown) await shown(dialog);
        else if (!Dialogs.Headless) dialog.ShowDialog(this);
    }

    /// <summary>What shows the copy dialog in place of the screen, when set.</summary>
    internal Func<DatabaseCopyDialog, Task>? CopyShown { get; set; }

    /// <summary>
    /// Every line of a session's nodes — its databases and below them — in the
    /// order the tree draws them.
    /// </summary>
    internal IReadOnlyList<string> TreeUnder(SessionProfile session)
    {
        var lines = new List<string>();
        // Every root tagged with the session is walked; its own line is not listed, only what is
        // below it, indented three spaces per level.
        foreach (var root in All(_tree.Nodes).Where(node => node.Tag == session))
            Walk(root.Nodes, "");
        return lines;

        void Walk(TreeNodeCollection nodes, string prefix)
        {
            foreach (TreeNode node in nodes)
            {
                lines.Add(prefix + node.Text);
                Walk(node.Nodes, prefix + "   ");
            }
        }
    }

    /// <summary>What the tree's scroll position shows at its top.</summary>
    internal string TreeTop => _tree.TopNode?.Text ?? "";

    /// <summary>
    /// Scrolls the tree so that the line with a given text is at its top.
    /// </summary>
    internal void ScrollTreeTo(string text)
    {
        // With several lines of the same text, the first in drawing order is scrolled to.
        var node = All(_tree.Nodes).FirstOrDefault(node => node.Text == text);
        if (node is not null) _tree.TopNode = node;
    }

    /// <summary>
    /// Expands a session's databases in the tree, and the given database under
    /// them. Nothing happens for a session that has no database tab.
    /// </summary>
    internal Task ExpandUnder(SessionProfile session, string? database = null)
    {
        if (DatabaseOf(session) is not { } view) return Task.CompletedTask;
        return ExpandDatabases(view);
        async Task ExpandDatabases(DatabaseView view)
        {
            foreach (var nd in _tree.Nodes.OfType<TreeNode>())
                if (nd.Tag == view.Profile && view.Expanded(database)) nd.Expand();
            // The database list is awaited before the database itself is expanded, so that it has
            // a line to open.
            if (database is not null) await view.DatabasesAsync();
            if (database is not null) await view.ExpandDatabaseAsync(database);
        }
    }

    /// <summary>
    /// Copies a table of one connection into a database of another, as
    /// dropping it on the tree does.
    /// </summary>
    internal Task DragTable(DatabaseView from, TablePath table, DatabaseView to, string database)
        => CopyTablesAsync(new DatabaseNode(from, table.Database, table.Schema, table.Name, false),
            to, database, "");

    /// <summary>
    /// Every node under a tree's nodes collection, however deep, in the order
    /// the tree draws them.
    /// </summary>
    private static IEnumerable<TreeNode> All(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            yield return node;
            foreach (TreeNode below in All(node.Nodes)) yield return below;
        }
    }

    /// <summary>
    /// Imports connections from Navicat through its import dialog and tells
    /// how many came over.
    /// </summary>
    private void ImportFromNavicat()
    {
        using var dialog = new NavicatImportDialog(_services);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var (found, tunnels, kept) = dialog.Imported;
        // The tunnels' SSH sessions are subtracted from those found. For example, 5 found with 2
        // tunnels reports 3 imported.
        var imported = found - tunnels;
        Dialogs.Info(this,
            $"{imported} connection{(imported == 1 ? "" : "s")} imported from Navicat, " +
            $"{kept} with {(kept == 1 ? "its" : "their")} password" +
            (tunnels > 0
                ? $", and {tunnels} SSH session{(tunnels == 1 ? "" : "s")} " +
                  $"for the tunnels they go through."
                : ".") +
            " The passwords are kept as Remote keeps every password: " +
            "encrypted for this Windows user.");
    }

    // --- Session notes -----------------------------------------------------

    private void WireNotes()
    {
        _tree.OverlayImage = (int)SessionTreeImages.Note;
        _tree.MouseMove += (_, e) => Hover(e.Location);
        // Leaving the tree cancels a pending card but leaves a shown one to WatchCard.
        _tree.MouseLeave += (_, _) => { _hovered = null; _hoverWait.Stop(); };
        // Starting a drag hides the card at once.
        _tree.ItemDrag += (_, _) => HideCard();
        _hoverWait.Tick += (_, _) =>
        {
            // The timer fires once per hover.
            _hoverWait.Stop();
            //  The pointer may have moved on while the card was waited for.
            if (_hovered is { } node && NodeUnderMouse() == node) ShowCard(node);
        };
        _cardWatch.Tick += (_, _) => WatchCard();
        _services.Notes.Changed += session => Ui.Post(this, () =>
        {
            RefreshTree();
            //  The card showing the changed session is told again, or hidden
            //  when its notes are gone.
            if (_card is { Visible: true } card && card.Session is { } shown
                && (session is not { } moved || moved == shown.Id))
            {
                // The card is re-told from the tree node so it shows the current notes; if the
                // session has no notes left or no line in the tree, it is hidden.
                if (_services.Notes.Has(shown.Id)
                    && All(_tree.Nodes).FirstOrDefault(
                        node => node.Tag is SessionProfile s && s.Id == shown.Id) is { } node)
                    TellCard(node);
                else HideCard();
            }
        });
        _services.Sessions.Changed += () => Ui.Post(this, () =>
        {
            // A copy is iterated because Close raises FormClosed, which removes the entry from
            // _notesWindows during the loop.
            foreach (var (id, window) in _notesWindows.ToList())
                if (_services.Sessions.Find(id) is { } profile) window.Follow(profile);
                else window.Close();
        });
    }

    /// <summary>The line that says where a session goes, or why it is refused.</summary>
    private string WhereTo(SessionProfile session) => _services.Licensed.Refusal(session)
        ?? $"{SessionProfile.ProtocolName(session.Protocol)}: " + (session.Protocol == SessionProtocol.Sqlite
        ? session.Database
        : session.IsEditor ? EditorOver(session) : session.Target);

    /// <summary>
    /// The session whose notes are meant: the one in the front tab, otherwise
    /// the one chosen in the tree.
    /// </summary>
    private SessionProfile? NotesTarget()
    {
        if (Current is { } view) return _services.Sessions.Find(view.Profile.Id) ?? view.Profile;
        return _tree.SelectedNode?.Tag as SessionProfile;
    }

    /// <summary>
    /// Shows the notes of a session in a window of its own, one per session,
    /// and opens a given note, or a new one, in it.
    /// </summary>
    internal NotesWindow? OpenNotes(SessionProfile session, Guid? note = null, bool create = false)
    {
        HideCard();
        // Temporary sessions have no saved id for notes to be kept under.
        if (session.Temporary)
        {
            Dialogs.Info(this, "Notes are kept with saved sessions: save this one first.");
            return null;
        }
        // One window per session id; a disposed one left in the map is replaced, not activated.
        if (!_notesWindows.TryGetValue(session.Id, out var window) || window.IsDisposed)
        {
            var id = session.Id;
            // The saved profile is preferred over the one passed in, which may be an older copy.
            window = new NotesWindow(_services, _services.Sessions.Find(id) ?? session,
                canPaste: () => TerminalOf(id) is not null,
                paste: command => PasteInto(id, command));
            // Closing removes the entry, so the next OpenNotes builds a fresh window.
            window.FormClosed += (_, _) => _notesWindows.Remove(id);
            //  Each further window lands beside the last instead of over it.
            var offset = Ui.Px(28) * (_notesWindows.Count + 1);
            window.StartPosition = FormStartPosition.Manual;
            var position = Screen.FromControl(this).WorkingArea;
            // Math.Clamp throws when its maximum is below its minimum. The Math.Max keeps the
            // upper bound at least the lower one when the window is wider or taller than the
            // working area, and then pins the window to the left or top edge.
            window.Location = new Point(
                Math.Clamp(Left + offset + Ui.Px(60), position.Left, Math.Max(position.Left, position.Right - window.Width)),
                Math.Clamp(Top + offset + Ui.Px(40), position.Top, Math.Max(position.Top, position.Bottom - window.Height)));
            _notesWindows[id] = window;
            window.Show(this);
        }
        window.Activate();
        // Creating wins over choosing when both are given.
        if (create) window.NewNote(); else if (note is { } opened) window.Choose(opened);
        return window;
    }

    /// <summary>
    /// Only connected terminals of that session count. Ordering by "is the front tab" descending
    /// puts the current tab first, since true sorts after false.
    /// </summary>
    private SshView? TerminalOf(Guid session) => _tabs.Tabs.OfType<SshView>()
        .Where(tab => tab.Profile.Id == session && tab.IsConnected)
        .OrderByDescending(tab => tab == Current).FirstOrDefault();

    private void PasteInto(Guid session, string command)
    {
        if (TerminalOf(session) is not { } tab) return;
        _tabs.Select(tab);
        //  Pasted as one line, so that nothing runs before Return is pressed.
        tab.Terminal.SendText(command.Replace("\r", "").Replace("\n", " "));
        HideCard();
        Activate();
        tab.Terminal.Focus();
    }

    private void ToggleTask(SessionProfile session, ServerNote shown, int line)
    {
        // The note is read again from the store so the toggle applies to its latest body rather
        // than the card's copy. If it was deleted meanwhile, nothing is saved.
        var current = _services.Notes.Of(session.Id).FirstOrDefault(note => note.Id == shown.Id);
        if (current is null) return;
        try { _services.Notes.Save(session.Id, current with { Body = NoteText.Toggle(current.Body, line), ChangedAt = DateTimeOffset.UtcNow }); }
        catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException)
        { Dialogs.Error(this, error.Message); }
    }

    private TreeNode? NodeUnderMouse()
    {
        var point = _tree.PointToClient(Cursor.Position);
        // GetNodeAt is asked only for points inside the tree's client area, so a pointer outside
        // the tree matches no line.
        return _tree.ClientRectangle.Contains(point) ? _tree.GetNodeAt(point) : null;
    }

    private void Hover(Point at)
    {
        var node = _tree.GetNodeAt(at);
        //  Only a session with notes raises the card, and not while renaming,
        //  dragging or holding a button; a card already showing that session
        //  stays as it is.
        if (node?.Tag is SessionProfile profile && _services.Notes.Has(profile.Id)
            && !_naming && _tree.DropTarget is null && Control.MouseButtons == MouseButtons.None)
        {
            // The timer restarts only when the hovered line changes, so small moves within one
            // line do not push the card back.
            if (!ReferenceEquals(node, _hovered)
                && !(_card is { Visible: true } card && (card.Session?.Id == profile.Id)))
            {
                _hovered = node;
                _hoverWait.Stop();
                // With a card already showing, moving to another session's line swaps it after 200
                // ms; raising the first card waits 500 ms.
                _hoverWait.Interval = _card is { Visible: true } ? 200 : 500;
                _hoverWait.Start();
            }
        }
        else { _hovered = null; _hoverWait.Stop(); }
    }

    private void ShowCard(TreeNode node)
    {
        // A card is not raised when the app is not active, the tree's menu is open or the tree is
        // hidden. The hover timer may fire after any of these changed.
        if (node.Tag is not SessionProfile || ActiveForm is null || _tree.ContextMenuStrip?.Visible == true
            || !_tree.Visible) return;
        TellCard(node);
        // Show is called only while the card is hidden; a card already shown is just re-told.
        if (_card is { Visible: false }) _card.Show(this);
        _awaySince = 0;
        // _awaySince is reset so the hide delay counts from this showing.
        _cardWatch.Start();
    }

    private void TellCard(TreeNode node)
    {
        if (node.Tag is not SessionProfile profile) return;
        // One card is created lazily and reused for every session.
        _card ??= MakeCard();
        var tree = _tree.RectangleToScreen(_tree.ClientRectangle);
        // The row covers the tree's full client width at the node's height, in screen coordinates.
        // WatchCard measures the pointer against it.
        _cardRow = _tree.RectangleToScreen(new Rectangle(0, node.Bounds.Y, _tree.ClientSize.Width, node.Bounds.Height));
        _card.Tell(profile, WhereTo(profile), _services.Notes.Of(profile.Id),
            _services.Notes.CategoryOf, new Rectangle(tree.Left, _cardRow.Top, tree.Width, _cardRow.Height),
            _services.Notes.Readable(profile.Id));
    }

    private NoteCard MakeCard()
    {
        var card = new NoteCard { CanPaste = session => TerminalOf(session.Id) is not null };
        card.OpenNotes += (session, note) => OpenNotes(session, note);
        card.NewNote += session => OpenNotes(session, create: true);
        card.TaskToggled += ToggleTask;
        card.PasteCommand += (session, command) => PasteInto(session.Id, command);
        return card;
    }

    private void WatchCard()
    {
        if (_card is not { Visible: true }) { _cardWatch.Stop(); return; }
        //  Hidden when the window loses focus, the tree is hidden or its menu
        //  is open, or a notes window is in front.
        if (ActiveForm is null || !_tree.Visible || _tree.ContextMenuStrip?.Visible == true
            || ActiveForm is NotesWindow)
        {
            HideCard();
            return;
        }
        var cursor = Cursor.Position;
        var card = _card.Bounds;
        // The band spans the gap between the row's right edge and the card's left edge, so a
        // pointer crossing from row to card is not counted as away. It counts only while the band
        // is narrower than Px(40); a card far from its row gives no such grace.
        var band = Rectangle.FromLTRB(Math.Min(_cardRow.Right, card.Left), Math.Min(_cardRow.Top, card.Top),
            Math.Max(_cardRow.Right, card.Left), Math.Max(_cardRow.Bottom, card.Bottom));
        if (card.Contains(cursor) || _cardRow.Contains(cursor) || (band.Contains(cursor) && band.Width < Ui.Px(40)))
        { _awaySince = 0; }
        else if (_awaySince == 0) _awaySince = Environment.TickCount64;
        else if (Environment.TickCount64 - _awaySince > 400) HideCard();
    }

    private void HideCard()
    {
        _hoverWait.Stop();
        _cardWatch.Stop();
        _hovered = null;
        _card?.Hide();
    }

    internal NoteCard? CardFor(string text)
    {
        var node = All(_tree.Nodes).FirstOrDefault(
            node => node.Text == text && node.Tag is SessionProfile);
        if (node is null) return null;
        TellCard(node);
        if (_card is { Visible: false }) _card.Show(this);
        return _card;
    }

    internal void HideNotesCard() => HideCard();

    /// <summary>
    /// Whether a session's line in the tree carries the note overlay, and the
    /// tooltip it shows.
    /// </summary>
    internal (bool Overlaid, string Tip) NoteMarkOf(string text)
    {
        if (All(_tree.Nodes).FirstOrDefault(
                node => node.Text == text && node.Tag is SessionProfile) is not { } node
            || !_tree.IsHandleCreated) return (false, "");
        var state = new SessionTree.TreeItem { Mask = 0x18, Item = node.Handle, StateMask = 0x0F00 };
        GetItem(_tree.Handle, 0x113E, 0, ref state);
        return ((state.State & 0x0F00) == 0x100, node.ToolTipText);
    }

    public bool KeepsUpToDate { get; init; }

    public bool AutomaticUpdates
    {
        get => _services.Settings.AutomaticUpdates;
        set
        {
            // Settings are saved only when the value actually changes.
            if (value != _services.Settings.AutomaticUpdates)
                _services.Save(_services.Settings with { AutomaticUpdates = value });
        }
    }

    public bool StartAgain { get; private set; }
}
