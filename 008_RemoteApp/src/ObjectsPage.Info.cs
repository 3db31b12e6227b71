/*
 * Fills the side panel through _info.Tell with a title, a kind, a path of profile and database,
 * and a list of facts, chosen by what the grid has selected: several objects, one table or view, a
 * routine, a script, a database node, or nothing. For a single table or view it first shows the
 * catalogue's facts, then replaces them with what View.InfoAsync measures. The _infoAsked counter
 * lets only the newest call write that late answer. F5 anywhere in the tab goes to Again, and
 * disposal unhooks Follow from View.ObjectsChanged before releasing the page's own pictures,
 * images, menu and tips.
 */
using System.Windows.Forms.Layout;
using Remote.Database;
using Remote.Ssh;

namespace Remote.App;

internal sealed partial class ObjectsPage
{
    /// <summary>Tells the side panel about what is selected, or about the database or the server when
    /// nothing is; a later call outruns the answer an earlier one waits for.</summary>
    private async void Inform()
    {
        // The counter is bumped before the checkbox test, so a call made while the panel is hidden
        // still makes any pending answer stale.
        var asked = ++_infoAsked;
        if (!_showInfo.Checked)
            return;
        List<string> where = [View.Profile.DisplayName];
        if (Database.Length > 0)
            where.Add(Database);
        var chosen = Chosen;
        if (chosen is { Count: > 1 })
        {
            // Several selected: their rows and sizes added up, when all of them are tables or views.
            var detailed = chosen.OfType<TableDetail>().ToList();
            // A mixed selection gets no totals at all. A total is null only when no table has a
            // value, and otherwise a missing value counts as 0: rows 10, null and 5 give 15.
            List<TableFact> total = detailed.Count != chosen.Count ? [] :
            [
                new("Rows", detailed.Any(table => table.Rows != null) ? detailed.Sum(table => table.Rows ?? 0) : null, false),
                new("Size", detailed.Any(table => table.Bytes != null) ? detailed.Sum(table => table.Bytes ?? 0) : null, true),
            ];
            total.RemoveAll(fact => fact.Value == null);
            // The kind line stays empty unless every selected object is a table or view.
            _info.Tell($"{chosen.Count} selected",
                detailed.Count == chosen.Count ? "Tables and views" : "", where, total);
            return;
        }
        if (Selected is TableDetail table)
        {
            var kind = table.IsView ? "View" : "Table";
            List<TableFact> known =
            [
                new("Rows", table.Rows, false),
                new("Engine", table.Engine, false),
                new("Auto increment", table.AutoIncrement, false),
                new("Modified", table.Modified, false),
                new("Size", table.Bytes, true),
                new("Comment", table.Comment, false),
            ];
            // Facts the catalogue does not hold are dropped, so the panel lists only known ones.
            known.RemoveAll(fact => fact.Value == null);
            // "Reading..." stands beside the catalogue's facts until the measurement arrives or
            // fails.
            _info.Tell(table.Path.Name, kind, where, known, "Reading...");
            try
            {
                var measured = await View.InfoAsync(table.Path, table.IsView);
                // If Inform was called again meanwhile, or the page has closed, the answer is
                // discarded. An empty measurement falls back to the catalogue's facts.
                if (asked == _infoAsked && !IsDisposed)
                    _info.Tell(table.Path.Name, kind, where, measured.Count > 0 ? measured : known);
            }
            catch (Exception error) when (error is DatabaseException or IOException or SshException or InvalidOperationException or OperationCanceledException)
            {
                // What the catalogue said stays, with the failure beside it.
                if (asked == _infoAsked && !IsDisposed)
                    _info.Tell(table.Path.Name, kind, where, known, error.Message);
            }
            return;
        }
        if (Selected is RoutineEntry routine)
        {
            // An empty schema name counts as no schema and is dropped below.
            List<TableFact> known = [new("Schema", routine.Path.Schema.Length > 0 ? routine.Path.Schema : null, false),
                new("Modified", routine.Modified, false)];
            known.RemoveAll(fact => fact.Value == null);
            _info.Tell(routine.Path.Name, routine.IsProcedure ? "Procedure" : "Function", where, known);
            return;
        }
        if (Selected is ScriptNode script)
        {
            // The script's file details come from the script store. When none are found, only the
            // table line can remain.
            var info = Services.SqlScripts.Info(View.Profile.Id, script.Database, script.Name, script.Table);
            List<TableFact> known = info is { } found
                ? [new("Modified", found.LastWrite, false), new("Size", found.Length, true)]
                : [];
            // Inserting at 0 puts the owning table above the file's facts.
            if (script.Table.Length > 0)
                known.Insert(0, new("Kept with the table", script.Table, false));
            _info.Tell(script.Name, "Script", where, known);
            return;
        }
        if (Selected is DatabaseNode database)
        {
            // The path names only the profile, since the database is the selected object itself.
            _info.Tell(database.Database, "Database", [View.Profile.DisplayName], []);
            return;
        }
        // Nothing selected: the title is the current database, or the profile when there is none,
        // and the kind is the dialect's name or "Not connected".
        _info.Tell(Database.Length > 0 ? Database : View.Profile.DisplayName,
            View.IsConnected ? View.Dialect.Name : "Not connected", Database.Length > 0 ? [View.Profile.DisplayName] : [], []);
    }

    // F5 asks the server again wherever the focus is within the tab.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.F5)
        {
            Again();
            // Returning true marks the key handled so it goes no further.
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unhooking first keeps View from calling Follow on a disposed page.
            View.ObjectsChanged -= Follow;
            _pictures.ForEach(picture => picture.Dispose());
            _images.Dispose();
            _grid.ContextMenuStrip?.Dispose();
            _tips.Dispose();
            _bold.Dispose();
        }
        base.Dispose(disposing);
    }
}
