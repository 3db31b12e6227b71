/*
 * Lists the backups the store holds in the upper list and, for the one selected, fills the lower
 * list with a tree of compared rows. A change of selection drives Compare, which loads the backup
 * into _shown. Reload rebuilds the upper list and keeps the selection by file path. Restore turns
 * the rows chosen into operations through Comparison.Restore, runs them through the change runner,
 * raises Ran and reloads. The summary label shows the comparison's outcome, or the count when no
 * backup is shown. Delete and DeleteOlder go through the store, and Open reads the backup file
 * directly.
 */
using Reg.Backups;
using Reg.Changes;
using Reg.Native;
using Reg.Scripts;

namespace Reg.App;

/// <summary>
/// The backups the changes left, newest first; the one chosen compared with the registry as it is now,
/// and the rows chosen of it put back (through the change runner, which backs up again first). A backup
/// also opens as a script, goes, or takes to its keys.
/// </summary>
internal sealed class BackupsPage : UserControl
{
    private readonly BackupStore _store;
    private readonly ChangeRunner _runner;
    private readonly ListView _backups, _rows;
    private readonly ToolStripLabel _summary;
    /// <summary>
    /// The backup loaded by the last Compare; null when none or several are selected or the load
    /// failed, and Restore relies on it being set whenever rows exist.
    /// </summary>
    private Backup? _shown;

    /// <summary>Raised after a restore ran, with the keys it touched.</summary>
    public event Action<IReadOnlyCollection<RegPath>>? Ran;
    public event Action<RegPath>? GoToKey;
    /// <summary>A backup's file, as text, to open as a script with this title.</summary>
    public event Action<string, string>? OpenScript;

    public BackupsPage(BackupStore store, ChangeRunner runner)
    {
        _store = store;
        _runner = runner;
        BackColor = Ui.Table;

        _backups = List();
        _backups.MultiSelect = true;
        _backups.Columns.Add("Taken", Ui.Px(150));
        _backups.Columns.Add("Before", Ui.Px(480));
        _backups.Columns.Add("Items", Ui.Px(60), HorizontalAlignment.Right);
        _backups.Columns.Add("Size", Ui.Px(70), HorizontalAlignment.Right);
        // Any change of selection compares again, including the reselection Reload makes, so the
        // rows always follow the upper list.
        _backups.SelectedIndexChanged += (_, _) => Compare();
        _backups.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) { Delete(); e.Handled = true; } };

        _rows = List();
        _rows.MultiSelect = true;
        _rows.Columns.Add("Name", Ui.Px(220));
        _rows.Columns.Add("Before", Ui.Px(180));
        _rows.Columns.Add("Now", Ui.Px(180));
        _rows.Columns.Add("State", Ui.Px(260));
        _rows.Columns.Add("Key", Ui.Px(300));
        _rows.DoubleClick += (_, _) => GoToRow();
        _rows.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { GoToRow(); e.Handled = true; } };
        _rows.ContextMenuStrip = new ContextMenuStrip
        {
            Items =
            {
                new ToolStripMenuItem("Put back what is selected", null, (_, _) => Restore()),
                new ToolStripMenuItem("Go to this key", null, (_, _) => GoToRow()),
            },
        };

        _summary = new ToolStripLabel { ForeColor = Ui.Muted, Margin = new Padding(4, 2, 12, 2) };
        var restore = (ToolStripButton)Ui.ToolButton("Put back the rows selected", (_, _) => Restore());
        restore.Font = Ui.Sized(restore.Font.Style);
        var toolbar = new ToolStrip
        {
            RenderMode = ToolStripRenderMode.System,
            GripStyle = ToolStripGripStyle.Hidden,
            BackColor = Ui.Bar,
            Padding = new Padding(2, 1, 2, 1),
            Items =
            {
                restore,
                Ui.ToolButton("Open as a script", (_, _) => Open()),
                Ui.ToolButton("Go to the key", (_, _) => GoToRow()),
                Ui.Separate(),
                Ui.ToolButton("Delete", (_, _) => Delete()),
                Ui.ToolButton("Delete older ones…", (_, _) => DeleteOlder()),
                Ui.ToolButton("Refresh", (_, _) => Reload()),
                _summary,
            },
        };

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterWidth = 6,
            BackColor = Ui.Border,
        };
        split.Panel1.Controls.Add(_backups);
        split.Panel2.Controls.Add(_rows);
        // The split is sized from the page's height when it loads: two fifths of it, but at least
        // 80 pixels, so a height of 500 gives 200 and a height of 150 gives 80.
        Load += (_, _) => split.SplitterDistance = Math.Max(80, Height * 2 / 5);
        Controls.Add(split);
        Controls.Add(toolbar);
    }

    private static ListView List() => new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        BackColor = Ui.Table,
        ForeColor = Ui.Text,
        BorderStyle = BorderStyle.None,
    };

    /// <summary>
    /// The backups list is exposed under the name Keys and the rows list under Values.
    /// </summary>
    internal (ListView Keys, ListView Values) ShotLists => (_backups, _rows);

    /// <summary>Lists the backups again, keeping the one chosen where it is still there.</summary>
    public void Reload()
    {
        // Remembered by file path rather than by item, since every item is rebuilt; null when
        // nothing is selected, so no new item gets selected.
        var chosen = _backups.SelectedItems.Count > 0 ? ((BackupInfo)_backups.SelectedItems[0].Tag!).File : null;
        _backups.BeginUpdate();
        _backups.Items.Clear();
        foreach (var info in _store.List())
        {
            // The size rounds up to whole kilobytes: 1 byte and 1024 bytes show as 1 KB, 1025
            // bytes as 2 KB, and 0 bytes as 0 KB.
            var item = new ListViewItem([info.Taken.LocalDateTime.ToString("g"), info.Description, info.Items.ToString("N0"), $"{(info.Size + 1023) / 1024:N0} KB"]) { Tag = info };
            _backups.Items.Add(item);
            item.Selected = info.File == chosen;
        }
        _backups.EndUpdate();
        // When the remembered backup is gone, no item is selected and no selection event fires, so
        // Compare is called here to clear the rows and _shown.
        if (_backups.SelectedItems.Count == 0) Compare();
        ShowCount();
    }

    /// <summary>Lists the backups and compares the newest.</summary>
    public void SelectNewest()
    {
        Reload();
        // Selecting item 0 raises the selection event, which compares it; the store's list order
        // is taken as newest first.
        if (_backups.Items.Count == 0) return;
        _backups.SelectedItems.Clear();
        _backups.Items[0].Selected = true;
        _backups.Items[0].Focused = true;
    }

    private void ShowCount()
    {
        // The count only replaces the summary when no backup is shown, so a comparison's message
        // or a load error stays visible.
        if (_shown is null)
            _summary.Text = _backups.Items.Count == 0 ? "No backups yet: every change made here leaves one." : $"{_backups.Items.Count:N0} backups in {_store.Folder}";
    }

    /// <summary>The backup chosen, compared with the registry now: a row each for its keys and values.</summary>
    private void Compare()
    {
        _rows.BeginUpdate();
        _rows.Items.Clear();
        // Cleared before the checks, so a selection of none or several leaves Restore no backup;
        // the early return still passes through finally, which ends the update and shows the
        // count.
        _shown = null;
        try
        {
            if (_backups.SelectedItems.Count != 1) return;
            var info = (BackupInfo)_backups.SelectedItems[0].Tag!;
            _shown = _store.Load(info.File);
            var rows = Comparison.Compare(_shown);
            foreach (var row in rows) Add(row, 0);
            // Flat includes nested rows, so a key that differs and a value under it that differs
            // count as two.
            int differ = Flat(rows).Count(r => r.State != Difference.Same);
            _summary.ForeColor = Ui.Muted;
            _summary.Text = differ == 0
                ? "Everything in the backup is as it is now."
                : $"{differ:N0} {(differ == 1 ? "thing differs" : "things differ")} from now: select the rows to put back.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or RegistryException or FormatException)
        {
            _shown = null;
            _summary.ForeColor = Ui.Bad;
            _summary.Text = "The backup could not be read: " + e.Message;
        }
        finally
        {
            _rows.EndUpdate();
            ShowCount();
        }
    }

    private void Add(Compared row, int depth)
    {
        // A missing Before or Now value shows as an empty cell, and rows that are the same are
        // drawn muted.
        _rows.Items.Add(new ListViewItem([row.Name, row.Before?.Display ?? "", row.Now?.Display ?? "", row.StateText, row.Key.Short])
        {
            Tag = row,
            IndentCount = depth,
            ImageIndex = -1,
            ForeColor = row.State == Difference.Same ? Ui.Muted : Ui.Text,
        });
        // Children follow their parent at one more indent level, so the list reads as a tree in
        // the same order Flat gives.
        foreach (var child in row.Children) Add(child, depth + 1);
    }

    /// <summary>
    /// Depth-first with each parent before its children: a root A with children B and C, where B
    /// has a child D, yields A, B, D, C.
    /// </summary>
    private static IEnumerable<Compared> Flat(IEnumerable<Compared> rows) => rows.SelectMany(r => Flat(r.Children).Prepend(r));

    /// <summary>Puts back the rows selected: a key's row takes everything under it along.</summary>
    private void Restore()
    {
        // Each row item's Tag is its Compared, and the set drops duplicates.
        var selected = _rows.SelectedItems.Cast<ListViewItem>().Select(i => (Compared)i.Tag!).ToHashSet();
        // A row under one already chosen is put back with it, and not twice.
        var chosen = selected.Where(row => !selected.Any(other => other != row && Flat(other.Children).Contains(row))).ToList();
        // An empty result with rows chosen means everything chosen already matches the registry.
        var operations = Comparison.Restore(chosen);
        if (operations.Count == 0)
        {
            Dialogs.Info(this, chosen.Count == 0 ? "Select the rows to put back first." : "What is selected is as it is now: there is nothing to put back.");
            return;
        }
        // Rows can only be selected after a Compare that set _shown, which is what the
        // null-forgiving operator relies on.
        if (!Dialogs.Confirm(this, $"Put back {operations.Count:N0} {(operations.Count == 1 ? "change" : "changes")} from the backup of {_shown!.Taken.LocalDateTime:g}?"
                                   + "\r\n\r\nWhat they change now is backed up first.")) return;
        RunResult result;
        // The wait cursor is put back in finally, even when Run throws.
        Cursor = Cursors.WaitCursor;
        try { result = _runner.Run(operations, $"Restored the backup of {_shown.Taken.LocalDateTime:g}"); }
        finally { Cursor = Cursors.Default; }
        // Ran gets each key once, and is raised even when the run stopped partway, so listeners
        // refresh every key it may have touched.
        Ran?.Invoke(operations.Select(o => o.Key).Distinct().ToList());
        if (!result.Succeeded)
            Dialogs.Error(this, $"Putting it back stopped after {result.Done:N0} of {operations.Count:N0} changes: {result.Error}");
        // The restore left a backup of its own.
        Reload();
    }

    private void GoToRow()
    {
        if (_rows.SelectedItems.Count > 0 && _rows.SelectedItems[0].Tag is Compared row)
            GoToKey?.Invoke(row.Key);
    }

    private void Open()
    {
        // With several backups selected, only the first one opens.
        if (_backups.SelectedItems.Count == 0 || _backups.SelectedItems[0].Tag is not BackupInfo info) return;
        // The file's bytes are turned into text through RegFile.ReadText, and the script is titled
        // with the backup's local time.
        try { OpenScript?.Invoke(RegFile.ReadText(File.ReadAllBytes(info.File)), "Backup of " + info.Taken.LocalDateTime.ToString("g")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Dialogs.Error(this, "The backup could not be read: " + e.Message); }
    }

    private void Delete()
    {
        var files = _backups.SelectedItems.Cast<ListViewItem>().Select(i => ((BackupInfo)i.Tag!).File).ToList();
        if (files.Count == 0) return;
        if (!Dialogs.Confirm(this, files.Count == 1 ? "Delete this backup? What it keeps cannot be put back then." : $"Delete these {files.Count} backups? What they keep cannot be put back then.", destructive: true)) return;
        // A failure is shown, but the list still reloads, so it lists whichever files remain.
        try { _store.Delete(files); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Dialogs.Error(this, "The backup could not be deleted: " + e.Message); }
        Reload();
    }

    private void DeleteOlder()
    {
        if (Dialogs.Prompt(this, "Delete older backups", "Delete the backups older than this many days:", "30") is not { } text) return;
        // Zero is accepted and gives now as the cutoff; a negative or non-numeric answer is
        // refused, and a cancelled prompt already returned above.
        if (!int.TryParse(text.Trim(), out int days) || days < 0) { Dialogs.Error(this, $"\"{text}\" is not a number of days."); return; }
        try
        {
            // The cutoff is now minus the days given: with 30, it is this moment thirty days ago.
            int gone = _store.DeleteOlderThan(DateTimeOffset.Now.AddDays(-days));
            Reload();
            // Written after Reload, so the count or a comparison's message does not replace it.
            _summary.Text = $"{gone:N0} {(gone == 1 ? "backup" : "backups")} older than {days} days deleted.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Dialogs.Error(this, "The backups could not be deleted: " + e.Message); }
    }
}
