/*
 * Builds a dialog that copies chosen tables from one database view into a given database and
 * schema of another. CopyAsync opens one reading line on the source session and one writing line
 * on the target. It passes each table in turn to TableCopy with the options taken from the
 * controls, showing progress and logging a line per table. While _stop is set a copy is running,
 * the controls are locked and Close reads Stop. When the copy ends, by any path, the target
 * forgets what it knew of the database.
 */
using Remote.Database;
using Remote.Ssh;

namespace Remote.App;

// The copy itself: the dialog's fields, and the tables copied one after another over two lines of their own.
sealed partial class DatabaseCopyDialog
{
    public DatabaseCopyDialog(DatabaseView from, IReadOnlyList<TablePath> tables, DatabaseView to, string database, string schema)
    {
        _from = from;
        _tables = tables;
        _to = to;
        _database = database;
        _schema = schema;

        Ui.BeginInit(this, tables.Count == 1 ? "Copy " + tables[0].Name : $"Copy {tables.Count} tables", 560, 440);
        // The target is named by its profile, with database and schema added only when not empty;
        // for example, profile "Main", database "" and schema "public" give "Main, public".
        var where = to.Profile.DisplayName + (database.Length > 0 ? ", " + database : "") + (schema.Length > 0 ? ", " + schema : "");
        // At most eight table names are listed; with 11 tables the first eight are shown, followed
        // by "and 3 more".
        Controls.Add(new Label
        {
            Text = $"From {from.Profile.DisplayName}: {string.Join(", ", tables.Take(8).Select(table => table.Name))}{(tables.Count > 8 ? $" and {tables.Count - 8} more" : "")}\r\nInto {where}",
            Location = new Point(14, 12), Size = new Size(532, 36), AutoEllipsis = true,
        });
        // A name of its own is given only to one table; several keep theirs.
        Controls.Add(Ui.NewLabel("Its name there:", 14, 56));
        Controls.Add(_name = Ui.NewText(180, 56, 366, tables.Count == 1 ? tables[0].Name : ""));
        _name.Enabled = tables.Count == 1;
        Controls.Add(Ui.NewLabel("Where it is there already:", 14, 88));
        // Each entry of Choices pairs an option value with its text; the combo shows the texts and
        // starts on the first entry.
        Controls.Add(_there = Ui.NewCombo(180, 88, 366, Choices.Select(choice => choice.Item2), Choices[0].Item2));
        Controls.Add(_rows = Ui.NewCheck("Copy the rows", 180, 120, true));
        Controls.Add(_indexes = Ui.NewCheck("Copy the indexes", 320, 120, true));
        Controls.Add(_progress = new ProgressBar { Location = new Point(14, 152), Size = new Size(532, 18), Maximum = 1000 });
        Controls.Add(_doing = new Label { Location = new Point(14, 174), Size = new Size(532, 18), AutoEllipsis = true, ForeColor = Ui.Muted });
        Controls.Add(_log = new TextBox
        {
            Location = new Point(14, 196), Size = new Size(532, 190), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        });
        Controls.Add(_start = Ui.NewButton("Copy", 362, 400, 88));
        Controls.Add(_close = Ui.NewButton("Close", 458, 400, 88));
        AcceptButton = _start;
        _start.Click += StartClicked;
        _close.Click += CloseClicked;
        Ui.EndInit(this);
    }

    /// <summary>Copies the tables one after another, reading down a line of the one session and writing down a line
    /// of the other. A table that fails says why and the next is copied; a stop or a lost line ends the copy.</summary>
    async Task CopyAsync()
    {
        // A second start while a copy runs does nothing, since _stop is set only from here until
        // the finally block.
        if (_stop != null) return;
        // With no entry selected (index -1), the first choice is used.
        var options = new CopyOptions(Choices[Math.Max(0, _there.SelectedIndex)].Item1, _rows.Checked, _indexes.Checked);
        // The typed name is used only when a single table is copied.
        var named = _name.Text.Trim();
        _stop = new CancellationTokenSource();
        _start.Enabled = _name.Enabled = _there.Enabled = _rows.Enabled = _indexes.Enabled = false;
        _close.Text = "Stop";
        _progress.Value = 0;
        Copied = 0;
        try
        {
            Write($"Copying {_tables.Count} table{(_tables.Count == 1 ? "" : "s")}...");
            // The reading line is opened on the first table's database, and every table is read
            // over it; both lines are disposed when the try block is left.
            await using var reading = await _from.NewLineAsync(_tables[0].Database, _stop.Token);
            await using var writing = await _to.NewLineAsync(_database, _stop.Token);
            for (var number = 0; number < _tables.Count; number++)
            {
                var table = _tables[number];
                // With one table and a typed name, the copy takes that name; an empty name, or
                // several tables, keeps each table's own name.
                var into = new TablePath(_database, _schema, _tables.Count == 1 && named.Length > 0 ? named : table.Name);
                // A table is not copied onto itself.
                if (SameServer() && table.Database == into.Database && table.Schema == into.Schema && table.Name == into.Name)
                {
                    Write($"{table.Name}: it is the table itself, and is not copied onto itself.");
                    continue;
                }
                // The loop counter is shared by all iterations, so the progress callback, which
                // may run later, gets this copy of it.
                var at = number;
                try
                {
                    var result = await TableCopy.CopyAsync(reading.Connection, table, writing.Connection, into, options,
                        new Progress<CopyProgress>(progress => Show(progress, table.Name, at)), _stop.Token);
                    Copied++;
                    Write($"{table.Name}: {(options.Rows ? $"{result.Rows:N0} row{(result.Rows == 1 ? "" : "s")} copied" : "copied without its rows")} into {into.Name}.");
                    foreach (var note in result.Notes) Write("    " + note + ".");
                }
                catch (DatabaseException failed) when (!failed.ConnectionLost)
                {
                    // A failure that leaves the connection up is logged, with its code if it has
                    // one, and the next table is copied; a lost connection goes to the outer
                    // handler and ends the copy.
                    Write($"{table.Name}: {failed.Message}" + (failed.Code is { Length: > 0 } code ? "  (" + code + ")" : ""));
                }
            }
            // The bar is filled at the end even when tables were skipped or failed.
            _progress.Value = _progress.Maximum;
            _doing.Text = $"{Copied} of {_tables.Count} copied.";
        }
        catch (OperationCanceledException)
        {
            Write("Stopped: the table being copied is as it was, and the ones copied before it stay.");
        }
        catch (Exception failed) when (failed is DatabaseException or IOException or SshException or InvalidOperationException)
        {
            Write(failed.Message);
        }
        finally
        {
            _stop.Dispose();
            _stop = null;
            // The form may have been closed during the copy, so its controls are reset only if it
            // still exists.
            if (!IsDisposed)
            {
                _close.Text = "Close";
                _start.Enabled = _there.Enabled = _rows.Enabled = _indexes.Enabled = true;
                _name.Enabled = _tables.Count == 1;
            }
            // What the other session knows of the database is read again, the copies with it.
            _to.Forget(_database);
        }
    }
}
