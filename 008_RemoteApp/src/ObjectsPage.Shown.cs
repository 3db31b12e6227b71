/*
 * Lists in the grid what the page shows and keeps the buttons in step. ShowAsync reads a group of
 * the current database, or the server's databases, and hands the result to Take. Follow answers
 * View.ObjectsChanged by taking what View already holds or by reading again. Take turns the data
 * into headings and rows, drops empty columns and resets the sort. Fill filters by the find box,
 * sorts, writes the rows and the count line, then calls Able and Inform. _asked and _busy keep a
 * stale or pending reading from overwriting newer data, and _shown records what is listed so
 * Follow can tell when it changed.
 */
using System.Globalization;
using Remote.Database;
using Remote.Scripting;
using Remote.Ssh;

namespace Remote.App;

internal sealed partial class ObjectsPage
{
    /// <summary>Enables the buttons and the group radios for whether the server is connected and what is
    /// selected.</summary>
    private void Able()
    {
        var connected = View.IsConnected;
        _refresh.Enabled = _script.Enabled = _builder.Enabled = _users.Enabled = connected;
        // New table and the diagram need a database, so they are off while databases are listed.
        _new.Enabled = _diagram.Enabled = connected && !OfDatabases;
        var chosen = Chosen;
        _open.Enabled = connected && chosen.Count > 0;
        _design.Enabled = connected && Selected is TableDetail { IsView: false };
        // Deleting needs a selection of only tables and views, or only scripts, which matches the
        // menu's delete entries.
        _delete.Enabled = connected && chosen.Count > 0
            && (chosen.All(what => what is TableDetail) || chosen.All(what => what is ScriptNode));
        // The Functions radio stays off when the dialect gives no routines query.
        foreach (var (kind, button) in _groups)
            button.Enabled = connected && !OfDatabases
                && (kind != ObjectGroup.Functions || View.Dialect.RoutinesSql("") != null);
    }

    // Reads the group of the database - or the server's databases - and lists it. While the server has
    // not answered, the count says it is reading rather than that there is nothing.
    private async Task ShowAsync(string database, ObjectGroup group)
    {
        // A dialect without routines falls back to the tables group, so Functions can never be the
        // group shown.
        if (group == ObjectGroup.Functions && View.Dialect.RoutinesSql("") == null)
            group = ObjectGroup.Tables;
        // When View holds no database list, the database name is forced empty.
        Database = View.Databases == null ? "" : database;
        // The group and buttons are set before the connection test, so they reflect the state even
        // offline.
        Pick(group);
        Able();
        if (!View.IsConnected)
            return;
        // Each reading takes a new number, and only the one still equal to _asked when its answer
        // comes may change the list.
        var asked = ++_asked;
        // While _busy is set, Follow leaves the list alone and waits for this reading to land.
        _busy = true;
        Say("Reading...");
        try
        {
            // Scripts, the default branch, are read at once through AllScripts and are not
            // awaited.
            object data = OfDatabases
                ? View.Databases!
                : group switch
                {
                    ObjectGroup.Tables or ObjectGroup.Views => await View.DetailsAsync(Database),
                    ObjectGroup.Functions => await View.RoutinesAsync(Database),
                    _ => View.AllScripts(Database),
                };
            // Something asked for since wins: a stale reading must not put the list back as it was.
            if (asked == _asked)
            {
                _busy = false;
                Take(data);
            }
        }
        catch (Exception error) when (error is DatabaseException or IOException or SshException or InvalidOperationException or OperationCanceledException)
        {
            // A failure of the latest request clears the list and shows the message, with the
            // database error code appended in brackets when there is one.
            if (asked == _asked)
            {
                _busy = false;
                _shown = null;
                _items = [];
                _grid.Rows.Clear();
                Say(error.Message + (error is DatabaseException { Code: { Length: > 0 } code } ? "  (" + code + ")" : ""), bad: true);
            }
            // The failure may mean the session is gone: the view decides.
            await View.FailedAsync(error);
        }
    }

    // The view's objects changed: what it already holds is taken in quietly, and what it holds no more is
    // asked for again.
    private void Follow()
    {
        // The work is posted through Ui.Post, and the checks are made inside it because the page
        // may close or disconnect before it runs.
        Ui.Post(this, () =>
        {
            if (IsDisposed || !View.IsConnected || _busy)
                return;
            // should is what View already holds for the current group; null means it must be asked
            // for.
            var should = OfDatabases ? (object?)View.Databases : Group switch
            {
                ObjectGroup.Tables or ObjectGroup.Views => View.KnownDetails(Database),
                ObjectGroup.Functions => View.KnownRoutines(Database),
                _ => null,
            };
            // Scripts are listed afresh each time.
            if (Group == ObjectGroup.Queries && !OfDatabases)
            {
                Take(View.AllScripts(Database));
                return;
            }
            // The != is a reference comparison on object, so the same list instance already shown
            // is not taken again.
            if (should == null)
                _ = ShowAsync(Database, Group);     // Not held, or dropped: asks again
            else if (should != _shown)
                Take(should);                       // Something else than is shown
        });
    }

    private void Take(object data)
    {
        // Remembered so that Follow can tell whether View now holds a different list.
        _shown = data;
        List<string> headings = [];
        List<Item> items = [];
        switch (data)
        {
            case IReadOnlyList<TableDetail> details:
            {
                // One details list serves both Tables and Views, filtered by whether IsView
                // matches the group.
                var entries = details.Where(detail => detail.IsView == (Group == ObjectGroup.Views)).ToList();
                headings = ["Name", "Schema", "Rows", "Modified", "Size", "Engine", "Auto increment", "Comment"];
                // The schema is said only when the database's relations spread over two or more.
                items = [.. entries.Select(detail => new Item(detail, detail.Path.Name,
                    detail.IsView ? Glyphs.ViewIndex : Glyphs.TableIndex, [detail.Path.Name,
                        details.Select(d => d.Path.Schema).Distinct().Count() > 1 ? detail.Path.Schema : null,
                        detail.Rows, detail.Modified, detail.Bytes, detail.Engine,
                        detail.AutoIncrement, detail.Comment]))];
                break;
            }
            case IReadOnlyList<RoutineEntry> routines:
                headings = ["Name", "Schema", "Kind", "Modified"];
                items = [.. routines.Select(routine => new Item(routine, routine.Path.Name, Glyphs.FunctionIndex,
                    [routine.Path.Name, routines.Select(r => r.Path.Schema).Distinct().Count() > 1
                        ? routine.Path.Schema : null,
                        routine.IsProcedure ? "Procedure" : "Function", routine.Modified]))];
                break;
            // A string list is taken as databases only while databases are being listed.
            case IReadOnlyList<string> databases when OfDatabases:
                headings = ["Name"];
                items = [.. databases.Select(name => new Item(new DatabaseNode(View, name, "", null), name, Glyphs.DatabaseIndex, [name]))];
                break;
            case IReadOnlyList<ScriptNode> scripts:
                headings = ["Name", "Table", "Modified", "Size"];
                // Each script's file says when it was last changed and how big it is.
                items = [.. scripts.Select(script => (script, info: Services.SqlScripts.Info(
                        View.Profile.Id, script.Database, script.Name, script.Table)))
                    .Select(found => new Item(found.script, found.script.Name, Glyphs.ScriptIndex,
                        [found.script.Name, found.script.Table.Length > 0 ? found.script.Table : null,
                         found.info?.LastWrite, found.info?.Length]))];
                break;
        }
        // A column none of the listed objects has a value for is left out, bar the name.
        var kept = Enumerable.Range(0, headings.Count).Where(column => column == 0
            || items.Any(item => item.Values[column] != null)).ToList();
        _headings = [.. kept.Select(column => headings[column])];
        // Each item's values are cut to the kept columns, so Values[i] lines up with _headings[i].
        _items = [.. items.Select(item => item with { Values = [.. kept.Select(column => item.Values[column])] })];
        // New data always starts sorted by name, ascending.
        _sortBy = 0;
        _descending = false;
        _grid.Columns.Clear();
        // The first column holds the picture and cannot be sorted, so grid column i + 1 shows
        // heading i.
        _grid.Columns.Add(new DataGridViewImageColumn { HeaderText = "", Width = Ui.Px(26), Resizable = DataGridViewTriState.False, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (var heading in _headings)
        {
            // Counts and sizes are right-aligned.
            var numeric = heading is "Rows" or "Size" or "Auto increment";
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = heading,
                Width = Ui.Px(heading switch { "Name" => 280, "Comment" => 300, "Modified" => 150, "Schema" or "Engine" or "Kind" => 100, _ => 110 }),
                SortMode = DataGridViewColumnSortMode.Programmatic,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = numeric ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft },
            });
        }
        Fill();
        Able();
    }

    private void Fill()
    {
        var find = _find.Text.Trim();
        // The selection is read before the rows are cleared, so it can be restored below.
        var selected = Selected;
        var visible = _items.Where(item => find.Length == 0
            || item.Name.Contains(find, StringComparison.OrdinalIgnoreCase));
        // The clamp keeps a stale _sortBy within the headings, and gives 0 when there are none.
        var column = Math.Clamp(_sortBy, 0, Math.Max(0, _headings.Length - 1));
        // Nulls sort first, and strings compare ignoring case. Other values compare only with a
        // value of the same type, so long 9 comes before long 10, and any other pair counts as
        // equal.
        var order = Comparer<object?>.Create((one, other) => (one, other) switch
        {
            (null, null) => 0,
            (null, _) => -1,
            (_, null) => 1,
            (string text, string compared) => string.Compare(text, compared, StringComparison.OrdinalIgnoreCase),
            (IComparable comparable, _) when one.GetType() == other.GetType() => comparable.CompareTo(other),
            _ => 0,
        });
        // ElementAtOrDefault yields null for a column past an item's values.
        visible = _descending ? visible.OrderByDescending(item => item.Values.ElementAtOrDefault(column), order)
            : visible.OrderBy(item => item.Values.ElementAtOrDefault(column), order);

        _grid.Rows.Clear();
        foreach (var item in visible)
        {
            // One extra cell is kept for the picture.
            var cells = new object[_headings.Length + 1];
            cells[0] = _pictures[item.Image];
            for (var index = 0; index < _headings.Length; index++)
                cells[index + 1] = Shown(_headings[index], item.Values[index]);
            var row = _grid.Rows[_grid.Rows.Add(cells)];
            row.Tag = item;
            // The selection survives a refill when the same object is listed again.
            row.Selected = item.What == selected;
        }
        for (var index = 0; index < _headings.Length; index++)
            _grid.Columns[index + 1].HeaderCell.SortGlyphDirection = index == column
                ? _descending ? SortOrder.Descending : SortOrder.Ascending : SortOrder.None;
        var kind = OfDatabases ? "database" : Group switch
        {
            ObjectGroup.Tables => "table",
            ObjectGroup.Views => "view",
            ObjectGroup.Functions => "function",
            _ => "script",
        };
        var under = OfDatabases ? " on the server - a double click lists one's tables"
            : Database.Length > 0 ? " in " + Database : "";
        // With 120 tables and a find text matching 3, this reads "3 tables of 120" followed by the
        // database part. With nothing listed it says "No tables" instead.
        _count = _items.Count == 0 ? $"No {kind}s{under}."
            : $"{_grid.Rows.Count:N0} {kind}{(_grid.Rows.Count == 1 ? "" : "s")}"
              + $"{(find.Length > 0 ? $" of {_items.Count:N0}" : "")}{under}"
              + (Group == ObjectGroup.Tables && !OfDatabases
                 && View.Kind is DatabaseKind.MySql
                    ? "   -   the rows are the server's own estimate" : "");
        // Any note follows the count after a gap.
        Say(_count + (_note == null ? "" : "      " + _note));
        Able();
        // Every refill also refreshes the side panel.
        Inform();
    }

    /// <summary>
    /// Sizes are formatted by ConsoleText.Size, other longs get the current culture's group
    /// separators, and times use a fixed culture-free format.
    /// </summary>
    private static string Shown(string heading, object? value) => value switch
    {
        null => "",
        long count when heading == "Size" => ConsoleText.Size(count),
        long count => count.ToString("N0", CultureInfo.CurrentCulture),
        DateTime time => time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
    };
}
