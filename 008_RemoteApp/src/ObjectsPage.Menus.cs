/*
 * Builds the grid's context menu, which Offer clears and refills every time it opens, so its
 * entries match the current selection and connection. Offer picks one of six layouts: several
 * objects, one table, one view, one script, nothing, or any other selected object. Each entry's
 * click runs a page method or a View call, and asynchronous View work is passed to Do. Add creates
 * an item and wires its click, and Gather flattens the item tree into texts. Offers runs Offer
 * directly so the entries can be read without opening the menu, and Told exposes the side panel's
 * text.
 */
using Remote.Database;

namespace Remote.App;

internal sealed partial class ObjectsPage
{
    /// <summary>The context menu's entries for what is selected, a submenu's as "Parent > Child": for the
    /// tests.</summary>
    public IReadOnlyList<string> Offers
    {
        get
        {
            // The grid's menu is the one Menu creates; the property assumes it has been set.
            var menu = _grid.ContextMenuStrip!;
            // Offer normally runs on Opening, which never fires when no one opens the menu, so it
            // is called here.
            Offer(menu);
            return [.. Gather(menu.Items, "")];
        }
    }

    public string Told => _info.Text;

    /// <summary>The grid's context menu, filled afresh each time it opens.</summary>
    private ContextMenuStrip Menu()
    {
        var menu = new ContextMenuStrip();
        // One item minimum, or the drop-down has nothing to open to.
        menu.Items.Add("Refresh");
        // The placeholder entry is replaced by Offer's entries before the menu is shown.
        menu.Opening += (_, _) => Offer(menu);
        return menu;
    }

    /// <summary>Fills the menu with what can be done to what is selected: several rows, a table, a view, a
    /// script, nothing, or anything else.</summary>
    private void Offer(ContextMenuStrip menu)
    {
        // Offer runs on every opening, so without clearing, entries would pile up.
        menu.Items.Clear();
        var items = menu.Items;
        var connected = View.IsConnected;
        var chosen = Chosen;
        if (chosen.Count > 1)
        {
            Add(items, $"Open all {chosen.Count}", OpenSelected);
            // Table actions appear only when every selected object is a table or view. A mixed
            // selection can only be opened, copied or refreshed.
            if (chosen.All(what => what is TableDetail))
            {
                // The selection is recast as path and view flag, which is what Dump takes.
                var tables = chosen.Cast<TableDetail>().Select(table => new TableEntry(table.Path, table.IsView)).ToList();
                // "Delete the views" only when all are views; tables mixed with views read "Delete
                // the tables".
                Add(items, tables.All(table => table.IsView) ? "Delete the views" : "Delete the tables", DeleteSelected);
                // Emptying and truncating are offered only when no view is selected.
                if (tables.All(table => !table.IsView))
                {
                    items.Add(new ToolStripSeparator());
                    // EmptyTablesAsync's flag is false here for emptying and true on the next line
                    // for truncating.
                    Add(items, "Empty the tables", () => Do(View.EmptyTablesAsync([.. tables.Select(table => table.Path)], false)));
                    Add(items, "Truncate the tables", () => Do(View.EmptyTablesAsync([.. tables.Select(table => table.Path)], true)));
                }
                items.Add(new ToolStripSeparator());
                // Add without an action gives a parent item whose drop-down holds the choices.
                var file = Add(items, "Dump SQL file");
                Add(file.DropDownItems, "Structure and data...", () => Dump(tables, rows: true));
                Add(file.DropDownItems, "Structure only...", () => Dump(tables, rows: false));
            }
            else if (chosen.All(what => what is ScriptNode))
                Add(items, "Delete", DeleteSelected);
            items.Add(new ToolStripSeparator());
            Add(items, "Copy the names", CopyName);
            items.Add(new ToolStripSeparator());
            Add(items, "Refresh", Again).Enabled = connected;
            return;
        }
        // A lone table that is not a view gets the fullest menu, including design, duplication and
        // maintenance.
        if (Selected is TableDetail oneTable && !oneTable.IsView)
        {
            Add(items, "Open table", OpenSelected);
            Add(items, "Design table", DesignSelected);
            Add(items, "New table", () => View.OpenDesign(Database));
            Add(items, "Delete table", DeleteSelected);
            items.Add(new ToolStripSeparator());
            Add(items, "Empty table", () => Do(View.EmptyTableAsync(oneTable.Path, false)));
            Add(items, "Truncate table", () => Do(View.EmptyTableAsync(oneTable.Path, true)));
            var copy = Add(items, "Duplicate table");
            Add(copy.DropDownItems, "Structure and data", () => Do(View.DuplicateTableAsync(oneTable.Path, true)));
            Add(copy.DropDownItems, "Structure only", () => Do(View.DuplicateTableAsync(oneTable.Path, false)));
            items.Add(new ToolStripSeparator());
            var file = Add(items, "Dump SQL file");
            Add(file.DropDownItems, "Structure and data...", () => Dump(oneTable, rows: true));
            Add(file.DropDownItems, "Structure only...", () => Dump(oneTable, rows: false));
            var more = Add(items, "Maintain");
            // The Maintain submenu comes from TableTools.Care for this dialect and path, and each
            // entry's click captures its own care.
            foreach (var care in TableTools.Care(View.Dialect, oneTable.Path))
                Add(more.DropDownItems, care.Label, () => Do(View.CareAsync(oneTable.Path, care)));
            items.Add(new ToolStripSeparator());
            Add(items, "New SQL script", () => View.NewScript(Database));
            Add(items, "Query builder", () => View.NewBuilder(Database, null, null));
            Add(items, "Schema diagram", () => View.OpenDiagram(Database));
            items.Add(new ToolStripSeparator());
            Add(items, "Copy the name", CopyName);
            Add(items, "Rename", RenameSelected);
        }
        else if (Selected is TableDetail view)
        {
            // A view gets no emptying, duplicating or maintenance, and its dump is structure only.
            Add(items, "Open view", OpenSelected);
            Add(items, "Delete view", DeleteSelected);
            items.Add(new ToolStripSeparator());
            Add(items, "Dump SQL file...", () => Dump(view, rows: false));
            Add(items, "New SQL script", () => View.NewScript(Database));
            Add(items, "Query builder", () => View.NewBuilder(Database, null, null));
            items.Add(new ToolStripSeparator());
            Add(items, "Copy the name", CopyName);
        }
        else if (Selected is ScriptNode)
        {
            Add(items, "Open", OpenSelected);
            Add(items, "Rename", RenameSelected);
            Add(items, "Delete", DeleteSelected);
            items.Add(new ToolStripSeparator());
            Add(items, "New SQL script", () => View.NewScript(Database));
            Add(items, "Copy the name", CopyName);
        }
        else if (Selected == null)
        {
            // When the grid lists databases there is no current database, so new table and schema
            // diagram are left out.
            if (!OfDatabases)
                Add(items, "New table", () => View.OpenDesign(Database)).Enabled = connected;
            Add(items, "New SQL script", () => View.NewScript(Database)).Enabled = connected;
            Add(items, "Query builder", () => View.NewBuilder(Database, null, null)).Enabled = connected;
            if (!OfDatabases)
                Add(items, "Schema diagram", () => View.OpenDiagram(Database)).Enabled = connected;
        }
        else
        {
            // Any other selected kind gets only open, a new script and copying its name.
            Add(items, "Open", OpenSelected);
            Add(items, "New SQL script", () => View.NewScript(Database));
            Add(items, "Copy the name", CopyName);
        }
        items.Add(new ToolStripSeparator());
        // Refresh closes every layout and is disabled while not connected.
        Add(items, "Refresh", Again).Enabled = connected;
    }

    /// <summary>The texts of the menu's entries, a submenu's entries under its own text, in the menu's
    /// order; the separator lines are left out.</summary>
    internal static IEnumerable<string> Gather(ToolStripItemCollection items, string under)
    {
        // Only ToolStripMenuItem entries count, so separators drop out. A parent with children
        // yields only its children under its prefix, such as "Dump SQL file > Structure only...".
        return items.OfType<ToolStripMenuItem>().SelectMany(item => item.DropDownItems.Count > 0
            ? Gather(item.DropDownItems, under + item.Text + " > ")
            : [under + item.Text]);
    }

    internal static ToolStripMenuItem Add(ToolStripItemCollection to, string text, Action? does = null)
    {
        var item = new ToolStripMenuItem(text);
        // With no action, no click handler is attached; this is how parent items are made.
        if (does != null)
            item.Click += (_, _) => does();
        to.Add(item);
        return item;
    }
}
