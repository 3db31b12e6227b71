using System.Runtime.InteropServices;
using Remote.Database;
using Remote.Ssh;

namespace Remote.App;

internal sealed partial class ObjectsPage
{
    private void Key(KeyEventArgs e)
    {
        switch (e.KeyData)
        {
            case Keys.Enter:
                // SuppressKeyPress keeps Enter from also moving the grid to the next row.
                e.Handled = e.SuppressKeyPress = true;
                OpenSelected();
                break;
            case Keys.Delete:
                e.Handled = true;
                DeleteSelected();
                break;
            case Keys.F2:
                e.Handled = true;
                RenameSelected();
                break;
            case Keys.Control | Keys.C:
            case Keys.Control | Keys.Insert:
                e.Handled = e.SuppressKeyPress = true;
                CopyName();
                break;
            case Keys.Control | Keys.A:
                e.Handled = e.SuppressKeyPress = true;
                _grid.SelectAll();
                break;
        }
    }

    /// <summary>Opens what the selected rows stand for: a table's or a view's rows, a routine's definition,
    /// a script; a database alone lists its tables. Asks first when there are more than twelve.</summary>
    private void OpenSelected()
    {
        var chosen = Chosen;
        // Each opens a tab, so more than twelve are asked about first; one database alone lists
        // its tables, several do nothing.
        if (chosen.Count > 12 && !Dialogs.Confirm(this, $"Open all {chosen.Count} of them, each in a tab of its own?"))
            return;
        foreach (var what in chosen)
            if (what is TableDetail table)
                View.OpenTable(table.Path, table.IsView);
            else if (what is RoutineEntry routine)
                _ = View.OpenRoutineAsync(routine);
            else if (what is ScriptNode script)
                View.OpenScript(script.Database, script.Name, script.Table);
            else if (what is DatabaseNode database && chosen.Count == 1)
                _ = ShowAsync(database.Database, ObjectGroup.Tables);
    }

    /// <summary>The selected table's design, when one table alone is selected.</summary>
    private void DesignSelected()
    {
        if (Selected is TableDetail { IsView: false } table)
            View.OpenDesign(table.Path.Database, table.Path);
    }

    /// <summary>Deletes what the selected rows stand for: tables and views through the view, which asks
    /// itself; scripts after asking once for them all.</summary>
    private void DeleteSelected()
    {
        var chosen = Chosen;
        if (chosen.Count > 1)
        {
            if (chosen.All(what => what is TableDetail))
            {
                // The view asks for itself before deleting, so no confirmation here.
                Do(View.DeleteTablesAsync(chosen.Cast<TableDetail>()
                    .Select(table => new TableEntry(table.Path, table.IsView)).ToList()));
            }
            else if (chosen.All(what => what is ScriptNode))
            {
                if (Dialogs.Confirm(this, $"Delete the {chosen.Count} scripts "
                    + $"{string.Join(", ", chosen.Cast<ScriptNode>().Select(script => script.Name))}?",
                    danger: true))
                {
                    try
                    {
                        foreach (var script in chosen.Cast<ScriptNode>())
                            View.DeleteScript(script.Database, script.Name, script.Table);
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                        Dialogs.Warn(this, error.Message);
                    }
                }
            }
            return;
        }
        if (Selected is TableDetail oneTable)
            Do(View.DeleteTableAsync(oneTable.Path, oneTable.IsView));
        else if (Selected is ScriptNode script && Dialogs.Confirm(this, $"Delete the script {script.Name}?",
            danger: true))
            try
            {
                View.DeleteScript(script.Database, script.Name, script.Table);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A file held by another program is said rather than raised out of the handler.
                Dialogs.Warn(this, error.Message);
            }
    }

    /// <summary>Renames the selected table, not a view, through the server, or the selected script, whose
    /// new name must do for a file and not be another script's already.</summary>
    private void RenameSelected()
    {
        if (Selected is TableDetail table)
        {
            // Views are not renamed; a name left blank or cancelled comes back null.
            if (!table.IsView && Ask("Rename the table", "New name:", table.Path.Name) is { } freshName)
                Do(View.RenameTableAsync(table.Path, freshName));
            return;
        }
        if (Selected is not ScriptNode script)
            return;
        if (Ask("Rename the script", "New name:", script.Name) is not { } name || name == script.Name)
            return;
        // Another script's name is refused ignoring case, as files on Windows match so.
        if (!SqlScriptStore.IsName(name) || View.Scripts(script.Database, script.Table).Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            Dialogs.Warn(this, SqlScriptStore.IsName(name)
                ? "There is a script " + name + " already."
                : "A script's name is a file's: it cannot hold \\ / : * ? \" < > |.");
            return;
        }
        try
        {
            View.RenameScript(script.Database, script.Name, name, script.Table);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // As the deleting's: said, not raised out of the handler.
            Dialogs.Warn(this, error.Message);
        }
    }

    // The selected tables written to a file as SQL, the structure alone or with the rows.
    private void Dump(IReadOnlyList<TableEntry> tables, bool rows)
    {
        // Headless, as in the tests, no dialog can be shown, so nothing is written.
        if (Dialogs.Headless)   // No dialog is shown then.
            return;
        using var saving = new SaveFileDialog
        {
            Title = $"Write {tables.Count} tables to a file as SQL",
            Filter = "SQL (*.sql)|*.sql|All files (*.*)|*.*",
            FileName = (Database.Length > 0 ? Database : View.Profile.DisplayName) + ".sql",
            OverwritePrompt = true,
        };
        if (saving.ShowDialog(this) == DialogResult.OK)
            Do(View.DumpTablesAsync(tables, rows, saving.FileName));
    }

    // The one selected table, as the other Dump does a set of them.
    private void Dump(TableDetail table, bool rows)
    {
        if (Dialogs.Headless)   // As the other Dump's.
            return;
        using var saving = new SaveFileDialog
        {
            Title = "Write " + table.Path.Name + " to a file as SQL",
            Filter = "SQL (*.sql)|*.sql|All files (*.*)|*.*",
            FileName = table.Path.Name + ".sql",
            OverwritePrompt = true,
        };
        if (saving.ShowDialog(this) == DialogResult.OK)
            Do(View.DumpTableAsync(table.Path, table.IsView, rows, saving.FileName));
    }

    private string? Ask(string title, string prompt, string value)
    {
        if (Dialogs.Headless)
            return null;
        using var box = new AnswersDialog(title, "", [new SshPrompt(prompt, true)]);
        // The dialog's one text box starts with the current name.
        box.Controls.OfType<TextBox>().First().Text = value;
        // An answer of spaces alone counts as no answer.
        return box.ShowDialog(this) == DialogResult.OK && box.Answers[0].Trim() is { Length: > 0 } name ? name : null;
    }

    /// <summary>Says what a server action has done, beside the count, once it is done and the tab still
    /// stands.</summary>
    private async void Do(Task<string?> doing)
    {
        // The tab may be closed while the server works.
        if (await doing is { } done && !IsDisposed)
        {
            // Kept so Fill, counting again, still says it.
            _note = done;
            Say(_count + "      " + done);
        }
    }

    /// <summary>Says something under the list, in red when it is something gone wrong.</summary>
    private void Say(string text, bool bad = false)
    {
        _says.ForeColor = bad ? Ui.Bad : SystemColors.ControlText;
        _says.Text = text;
    }

    private void CopyName()
    {
        var chosen = Rows();
        if (chosen is { Count: > 0 })
            try
            {
                Clipboard.SetText(string.Join("\r\n", chosen.Select(item => item.Name)));
            }
            catch (ExternalException)
            {
                // The clipboard may be held by another program at the moment it is asked for:
                // dropped rather than raised on a key press.
            }
    }
}
