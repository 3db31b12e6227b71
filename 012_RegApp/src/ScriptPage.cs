// The script page: a .reg file, reg commands or PowerShell's registry
// commands are opened, dropped, pasted or typed, checked line by line
// with what each change would do, and then run, saved, or turned into
// a .reg file.

using System.Text;
using Reg.Backups;
using Reg.Changes;
using Reg.Exporting;
using Reg.Native;
using Reg.Scripts;

namespace Reg.App;

/// <summary>
/// A page that pairs a script editor with a list of the changes the script would make, and runs
/// them through the shared ChangeRunner. Each edit re-parses the whole text in Parse, which refills
/// the summary, the Run button state and the list, then starts a background preview that fills the
/// Now and After running columns. A generation counter makes sure only the newest preview writes
/// its results. Every action that replaces the text (New, Open, Paste all, Export, dropping a file)
/// first calls AskToKeep, which compares the text with the last saved copy. Run re-parses, blocks
/// on errors, offers a restart as administrator, confirms, runs, and after a failed run offers to
/// restore from the backup taken just before it.
/// </summary>
sealed class ScriptPage : UserControl
{
    readonly ChangeRunner _runner;
    readonly ScriptEditor _editor;
    readonly ListView _list;
    readonly ToolStripLabel _summary;
    readonly ToolStripButton _run;
    readonly SplitContainer _split;

    /// <summary>
    /// Set by each Parse; AsRegFile checks it for null in case no parse has happened yet.
    /// </summary>
    Script _script = null!;
    string? _file;             // null: not saved to a file
    string _saved = "";        // the text as last opened or saved
    int _preview;              // the preview generation: only the newest one writes what it has read

    /// <summary>
    /// Ran carries the distinct keys a run touched and is raised after a success and after a stop;
    /// Elevate carries the whole editor text for a restart as administrator; GoToKey comes from the
    /// list's context menu.
    /// </summary>
    public event Action<IReadOnlyCollection<RegPath>>? Ran;
    public event Action<string>? Elevate;
    public event Action<RegPath>? GoToKey;
    public event Action? TitleChanged;

    public string Title { get; private set; }
    /// <summary>
    /// Because Show sets the saved copy to "" for text with no file, any non-empty new, pasted or
    /// exported script counts as dirty, while an empty page never does.
    /// </summary>
    public bool Dirty => _editor.Text != _saved;
    public string Content => _editor.Text;

    /// <summary>After the colours change: the editor and the list are redrawn.</summary>
    public void Recolor()
    {
        // Row colours are chosen in Parse, so the list is rebuilt as well as the editor being
        // recoloured.
        _editor.Recolor();
        Parse();
    }

    public ScriptPage(ChangeRunner runner)
    {
        _runner = runner;
        Dock = DockStyle.Fill;
        BackColor = Ui.Table;

        _editor = new ScriptEditor
        {
            Font = Ui.Mono,
            AllowDrop = true,
            Dock = DockStyle.Fill,
            BackColor = Ui.Surface,
            ForeColor = Ui.Text,
            BorderStyle = BorderStyle.None,
        };
        // Every change to the text re-parses all of it, so the list and summary always match the
        // editor.
        _editor.Changed += Parse;
        _editor.DragEnter += Dragged;
        _editor.DragDrop += Dropped;

        _summary = new ToolStripLabel(
            "Open a file, drop one here, or paste a .reg file, reg commands or PowerShell's registry commands.")
        {
            ForeColor = Ui.Muted,
            Margin = new Padding(4, 2, 12, 2),
        };
        _run = (ToolStripButton)Ui.ToolButton("Run", (_, _) => Run());
        _run.Font = Ui.Sized(_run.Font.Style);    // the call to action: it stands out in the strip
        var toolbar = new ToolStrip
        {
            RenderMode = ToolStripRenderMode.System,
            GripStyle = ToolStripGripStyle.Hidden,
            BackColor = Ui.Bar,
            Padding = new Padding(2, 1, 2, 1),
            Items =
            {
                Ui.ToolButton("New", (_, _) => New()),
                Ui.ToolButton("Open…", (_, _) => OpenFile()),
                Ui.ToolButton("Save", (_, _) => Save(false)),
                Ui.ToolButton("Save as…", (_, _) => Save(true)),
                Ui.ToolButton("Paste all", (_, _) => PasteAll()),
                Ui.ToolButton("Export as .reg", (_, _) => AsRegFile()),
                Ui.Separate(),
                _run,
                _summary,
            },
        };

        // Each row's Tag holds the ScriptProblem or Operation it shows; GoToRow and the context
        // menu read the line or key from it.
        _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            ShowItemToolTips = true,
            Font = Ui.Mono,
            BackColor = Ui.Table,
            ForeColor = Ui.Text,
            BorderStyle = BorderStyle.None,
        };
        _list.Columns.Add("Line", 50);
        _list.Columns.Add("Source", 70);
        _list.Columns.Add("Key", 290);
        _list.Columns.Add("Value", 150);
        _list.Columns.Add("What it sets", 180);
        _list.Columns.Add("Now", 120);
        _list.Columns.Add("After running", 130);
        _list.DoubleClick += (_, _) => GoToRow();
        _list.KeyDown += (_, e) => { if (e.KeyCode is Keys.Enter) GoToRow(); };
        var goTo = new ToolStripMenuItem("Go to this line of the script");
        goTo.Click += (_, _) => GoToRow();
        var goInRegistry = new ToolStripMenuItem("Go to this key in the Registry");
        goInRegistry.Click += (_, _) =>
        {
            // Only operation rows have a key; problem rows are ignored here.
            if (_list.SelectedItems.Count > 0 && _list.SelectedItems[0].Tag is Operation o)
                GoToKey?.Invoke(o.Key);
        };
        _list.ContextMenuStrip = new ContextMenuStrip { Items = { goTo, goInRegistry } };

        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterWidth = 6,
            BackColor = Ui.Border,
            Panel1 = { BackColor = Ui.Surface },
            Panel2 = { BackColor = Ui.Table },
        };
        _split.Panel1.Controls.Add(_editor);
        _split.Panel2.Controls.Add(_list);
        // The split gives the editor three fifths of the height but at least 100 pixels: a
        // 500-pixel page gets 300, a 150-pixel one gets 100.
        Load += (_, _) => _split.SplitterDistance = Math.Max(100, Height * 3 / 5);

        // The filling split is added before the toolbar, so the toolbar, which docks to the top,
        // takes its edge first and the split fills the rest.
        Controls.Add(_split);
        Controls.Add(toolbar);
        // The page starts as an empty untitled script.
        Show("", null, "New script");
    }

    internal ListView ShotList => _list;

    /// <summary>
    /// Handled at page level so the shortcuts work while focus is in the editor or the list;
    /// returning true stops the key there, so Ctrl+Return does not also reach the editor.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Control | Keys.O:
                OpenFile();
                return true;
            case Keys.Control | Keys.Return:
                Run();
                return true;
            case Keys.Control | Keys.S:
                Save(false);
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    public void Show(string text, string? file = null, string title = "")
    {
        // The editor always holds "\n" line endings; Save turns them back into "\r\n" on disk.
        _editor.Text = text.ReplaceLineEndings("\n");
        _file = file;
        // Only text that came from a file counts as saved; anything else is compared with "", so
        // it is dirty as soon as it has text.
        _saved = file is null ? "" : _editor.Text;
        Title = title;
        TitleChanged?.Invoke();
    }

    /// <summary>Is it all right to throw away what is in the page: it is
    /// saved already, or there is nothing in it, or the user chose not to
    /// keep it, or it was saved when asked.</summary>
    public bool AskToKeep()
        => !Dirty || _editor.Text.Trim().Length == 0
           || Dialogs.Ask(this, $"Save the changes to {Title} first?") switch
              {
                  DialogResult.No => true,
                  DialogResult.Yes => Save(false),
                  _ => false,
              };

    /// <summary>
    /// Replaces the text with an empty untitled script once AskToKeep allows it.
    /// </summary>
    void New()
    {
        if (AskToKeep())
            Show("", null, "New script");
    }

    public void OpenFile()
    {
        // The question comes before the dialog, so cancelling it never shows the file picker.
        if (!AskToKeep())
            return;
        using var open = new OpenFileDialog
        {
            Filter = "Scripts (*.reg;*.bat;*.cmd;*.ps1;*.txt)|*.reg;*.bat;*.cmd;*.ps1;*.txt|All files (*.*)|*.*",
        };
        // A cancelled picker leaves the page as it was, though the user may already have saved it
        // when asked.
        if (open.ShowDialog(this) == DialogResult.OK)
            OpenFile(open.FileName);
    }

    /// <summary>A file was opened or saved from the page.</summary>
    public event Action<string>? Opened;

    /// <summary>The file, by its path: from the menu, the window, where it was dropped.</summary>
    public void OpenFile(string file)
    {
        try
        {
            // The raw bytes go to RegFile.ReadText, which turns them into text; only then does the
            // page change, so a read error leaves it untouched.
            string text = RegFile.ReadText(File.ReadAllBytes(file));
            Show(text, file, Path.GetFileName(file));
            Opened?.Invoke(file);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            Dialogs.Error(this, $"The file could not be read: {x.Message}");
        }
    }

    /// <summary>Save the script; as .reg files unless the name says otherwise.
    /// Returns whether it was saved.</summary>
    public bool Save(bool asNew)
    {
        // A save to the current file asks nothing; Save as, or a script never saved, asks for a
        // name, suggesting script.reg or the current file's name.
        string? file = _file;
        if (asNew || file is null)
        {
            using var save = new SaveFileDialog
            {
                Filter = "Registry files (*.reg)|*.reg|Batch files (*.cmd)|*.cmd|PowerShell scripts (*.ps1)|*.ps1|All files (*.*)|*.*",
                FileName = _file is null ? "script.reg" : Path.GetFileName(_file),
            };
            if (save.ShowDialog(this) != DialogResult.OK)
                return false;
            file = save.FileName;
        }
        try
        {
            string text = _editor.Text.ReplaceLineEndings("\r\n");
            // .reg files get RegFile.FileEncoding; every other name is written as UTF-8 with a
            // byte order mark.
            var encoding = file.EndsWith(".reg", StringComparison.OrdinalIgnoreCase)
                ? RegFile.FileEncoding
                : new UTF8Encoding(true);
            File.WriteAllText(file, text, encoding);
            // The page is bound to the new file only after the write succeeds, so a failed write
            // leaves it dirty and tied to the old file.
            _file = file;
            _saved = _editor.Text;
            Title = Path.GetFileName(file);
            TitleChanged?.Invoke();
            Opened?.Invoke(file);
            return true;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            Dialogs.Error(this, $"The file could not be written: {x.Message}");
            return false;
        }
    }

    void PasteAll()
    {
        // The clipboard is checked first, so the user is not asked about the current text when
        // there is nothing to paste.
        if (!Clipboard.ContainsText())
        {
            Dialogs.Info(this, "The clipboard has no text.");
            return;
        }
        if (AskToKeep())
            Show(Clipboard.GetText(), null, "Pasted script");
    }

    /// <summary>The same edits, written as the .reg file a program would
    /// have saved after making them.</summary>
    void AsRegFile()
    {
        if (_script is null || _script.Operations.Count == 0)
        {
            Dialogs.Info(this, "The script makes no changes to turn into a .reg file.");
            return;
        }
        // Lines that cannot be run are not in Operations, so they are left out of the export.
        if (_script.HasErrors && !Dialogs.Confirm(this, "Some lines cannot be run and will be left out. Go on?", false))
            return;
        // The .reg text is built from the parsed operations, not from the editor text, and
        // replaces the page as an unsaved script titled after the old one.
        if (AskToKeep())
            Show(Exporter.ToRegFile(_script.Operations), null, $"{Title} as .reg");
    }

    // A file dropped on the page: opened like Open script, with the same
    // question about what is in it now.

    static void Dragged(object? sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; any other data is refused.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
            e.Effect = DragDropEffects.Copy;
    }

    void Dropped(object? sender, DragEventArgs e)
    {
        // Only the first of several dropped files is opened.
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] files
            && files.Length > 0 && AskToKeep())
            OpenFile(files[0]);
    }

    void Parse()
    {
        string text = _editor.Text;
        _script = ScriptParser.Parse(text);
        _editor.Show(_script);

        // Problems that are not warnings block running; the rest are notes: three problems, one of
        // them a warning, give two lines that cannot be run and one to note.
        int problems = _script.Problems.Count(p => !p.Warning);
        int notes = _script.Problems.Count - problems;
        int changes = _script.Operations.Count;
        // With one change and two errors the summary reads "<formats>: 1 change, 2 lines that
        // cannot be run"; with no format recognised the formats read "nothing".
        _summary.Text = text.Trim().Length == 0
            ? "Open a file, drop one here, or paste a .reg file, reg commands or PowerShell's registry commands."
            : $"{string.Join(" and ", _script.Formats.DefaultIfEmpty("nothing"))}: {changes:N0} {(changes == 1 ? "change" : "changes")}"
              + (problems > 0 ? $", {problems} {(problems == 1 ? "line" : "lines")} that cannot be run" : "")
              + (notes > 0 ? $", {notes} to note" : "");
        _summary.ForeColor = problems > 0 ? Ui.Bad : Ui.Muted;
        // Run stays enabled while there are errors, so Run can report the first one and jump to
        // it.
        _run.Enabled = changes > 0;

        _list.BeginUpdate();
        _list.Items.Clear();
        // Problem rows come first, ordered by line; lines are stored from zero, so they are shown
        // plus one.
        foreach (var p in _script.Problems.OrderBy(p => p.Line))
        {
            _list.Items.Add(new ListViewItem([(p.Line + 1).ToString(), p.Warning ? "Note" : "Cannot run",
                                              p.Message, "", "", "", ""])
            { Tag = p, ForeColor = p.Warning ? Ui.Busy : Ui.Bad });
        }
        // At most 5000 changes are listed, but Run and Export still use all of them.
        foreach (var o in _script.Operations.Take(5000))
        {
            string content = o switch
            {
                SetValue v => $"{RegValue.TypeName(v.Value.Type)}  {v.Value.Display}",
                RenameKey r => r.NewName,
                RenameValue rv => rv.NewName,
                _ => "",
            };
            string value = o switch
            {
                SetValue v => v.Value.ShownName,
                DeleteValue d => d.Target,
                RenameValue rv => rv.Name.Length == 0 ? "(Default)" : rv.Name,
                _ => "",
            };
            // An operation with a negative line has no source line and shows a blank line number;
            // deletions are shown in the error colour.
            _list.Items.Add(new ListViewItem([o.Line >= 0 ? (o.Line + 1).ToString() : "", o.Action, o.Key.ToString(), value, content, "", ""])
            { Tag = o, ForeColor = o is DeleteKey or DeleteValue or DeleteAllValues ? Ui.Bad : _list.ForeColor });
        }
        _list.EndUpdate();
        PreviewLater();
    }

    void PreviewLater()
    {
        // Each call takes a new generation: typing two characters quickly starts generations 7 and
        // 8, and worker 7 stops at its next row or has its results dropped.
        int generation = ++_preview;
        // The rows and their operations are collected on the UI thread before the worker starts,
        // and the worker only holds the row references.
        var rows = _list.Items.Cast<ListViewItem>().Where(i => i.Tag is Operation)
            .Select(i => (Row: i, Operation: (Operation)i.Tag!)).ToList();
        _ = Task.Run(() =>
        {
            var results = new List<(ListViewItem Row, string Now, string After)>();
            foreach (var (row, operation) in rows)
            {
                // A newer Parse has replaced the list, so this worker's reads would be wasted.
                if (generation != _preview) return;
                // ChangeRunner.Preview reads what is there now and what the change would leave,
                // outside the UI thread.
                var (now, after) = ChangeRunner.Preview(operation);
                results.Add((row, now, after));
            }
            Ui.Post(this, () =>
            {
                // Checked again because a newer Parse may have cleared the list after the worker
                // finished.
                if (generation != _preview) return;
                _list.BeginUpdate();
                foreach (var (row, now, after) in results)
                {
                    // Sub-items 5 and 6 are the Now and After running columns.
                    row.SubItems[5].Text = now;
                    row.SubItems[6].Text = after;
                    // Rows whose change would leave nothing different are dimmed.
                    if (after is "Same as now" or "Not there")
                        row.ForeColor = Ui.Muted;
                }
                _list.EndUpdate();
            });
        });
    }

    void GoToRow()
    {
        if (_list.SelectedItems.Count == 0)
            return;
        // Problem and operation rows both carry a line; any other tag gives -1, which is still
        // passed on.
        int line = _list.SelectedItems[0].Tag switch
        {
            ScriptProblem p => p.Line,
            Operation o => o.Line,
            _ => -1,
        };
        _editor.GoToLine(line);
    }

    // --- Run ------------------------------------------------------------

    public void Run()
    {
        // Re-parsing makes the run use exactly the current text, even if no Changed event has come
        // yet.
        Parse();
        var operations = _script.Operations;
        if (operations.Count == 0)
        {
            Dialogs.Info(this, "The script makes no changes.");
            return;
        }
        // Any error stops the whole run before anything is changed, and the editor jumps to the
        // first such line.
        if (_script.HasErrors)
        {
            var first = _script.Problems.First(p => !p.Warning);
            Dialogs.Error(this, $"Line {first.Line + 1} cannot be run: {first.Message}"
                + "\r\n\r\nPut right or delete the lines marked in red first: a script runs whole or not at all.");
            _editor.GoToLine(first.Line);
            return;
        }

        // The changes Windows would refuse are listed in the question; it is asked only when the
        // program is not running as administrator.
        var refused = ChangeRunner.Refused(operations, 5);
        if (refused.Count > 0 && !Elevation.IsAdministrator)
        {
            var ask = Dialogs.Ask(this, "Windows lets only administrators change:\r\n\r\n"
                + string.Join("\r\n", refused.Select(r => "   " + r))
                + "\r\n\r\nStart the program again as administrator, with this script? (No runs it as you are: it stops at the first change refused.)");
            if (ask == DialogResult.Cancel)
                return;
            // Yes hands the text to the restart and runs nothing here; No falls through and runs
            // as the current user.
            if (ask == DialogResult.Yes)
            {
                Elevate?.Invoke(_editor.Text);
                return;
            }
        }

        // What it is about to do, in words.
        string plan = string.Join(", ", operations.GroupBy(o => o.Action).Select(g => $"{g.Count():N0} × {g.Key.ToLowerInvariant()}"));
        // The plan groups the changes by action: three of one action and one of another read "3 ×
        // a, 1 × b".
        if (!Dialogs.Confirm(this, $"Run {operations.Count:N0} {(operations.Count == 1 ? "change" : "changes")} ({plan})?"
                           + "\r\n\r\nWhat they change is backed up first; Backups lists it, and puts it back.", false))
            return;

        // The finally block restores the cursor even if the run throws.
        Cursor = Cursors.WaitCursor;
        RunResult result;
        try
        {
            // The label names the backup: the page title for an unsaved script, else "Ran" and the
            // file name, with the count of changes.
            result = _runner.Run(operations,
                (_file is null ? Title : $"Ran {Path.GetFileName(_file)}") + $" ({operations.Count:N0} changes)");
        }
        finally { Cursor = Cursors.Default; }

        // The distinct keys are worked out once and passed to Ran whether the run succeeded or
        // stopped.
        var touched = operations.Select(o => o.Key).Distinct().ToList();
        if (result.Succeeded)
        {
            _summary.Text = $"Done: {result.Done:N0} {(result.Done == 1 ? "change" : "changes")} made"
                          + (result.Backup is not null ? $", backed up at {result.Backup.Taken.LocalDateTime:T}" : "")
                          + ".";
            _summary.ForeColor = Ui.Good;
            Ran?.Invoke(touched);
            // The preview is refreshed so Now shows the values just written.
            PreviewLater();
        }
        else
        {
            // The script stopped: what it had already changed can be put
            // back from the backup taken just before it.
            Ran?.Invoke(touched);
            // The message names the failed change's line when it has one, else just "a change".
            var failed = result.Failed;
            string where = failed is not null && failed.Line >= 0 ? $"line {failed.Line + 1}" : "a change";
            // With no change made, or no backup to restore from, there is nothing to put back, so
            // only the error is shown, with how many changes were made.
            if (result.Done == 0)
                Dialogs.Error(this, $"Nothing was changed: {where} could not be made.\r\n\r\n{result.Error}");
            else if (result.Backup is null)
                Dialogs.Error(this, $"The script stopped at {where}: {result.Error}"
                    + $"\r\n\r\n{result.Done:N0} of {operations.Count:N0} changes were made before it and are still in place; no backup was taken to put them back from.");
            else if (Dialogs.Confirm(this, $"The script stopped at {where}: {result.Error}"
                     + $"\r\n\r\n{result.Done:N0} of {operations.Count:N0} changes were made before it. Put back what they changed, from the backup taken just before?", true))
            {
                // The backup is compared with the registry as it is now and the result turned into
                // operations that put it back; they run through the same runner under their own
                // label.
                var undone = _runner.Run(Comparison.Restore(Comparison.Compare(result.Backup)), "Undid the changes of a script that stopped");
                if (!undone.Succeeded)
                    Dialogs.Error(this, $"Putting it back stopped too: {undone.Error}"
                        + "\r\n\r\nBackups has both backups.");
                // Raised again because the restore touched the same keys, whether or not all of it
                // went back.
                Ran?.Invoke(touched);   // whether or not all of it could go back
            }
            // The editor jumps to the line that stopped the run, and the preview is refreshed to
            // show what is now in place.
            if (failed is not null && failed.Line >= 0)
                _editor.GoToLine(failed.Line);
            PreviewLater();
        }
    }
}
