/*
 * Shows a sync plan before it runs and lets the user start or cancel it. The constructor lays out
 * the From and To labels, a virtual list, a checkbox and the Sync and Cancel buttons, then calls
 * Fill. Fill rebuilds the rows and the summary from the plan and enables Sync only when there is
 * work to do. Ticking the checkbox calls Fill again, because the row wording, the counts and the
 * button all depend on it. Rows, Summary and ReplaceNewer expose what the window currently shows
 * and holds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Remote.Files;

namespace Remote.App;

/// <summary>
/// What a sync is about to do: what it copies, replaces and makes is listed before
/// it happens.
/// </summary>
internal sealed class SyncDialog : Form
{
    private readonly SyncPlan _plan;
    private readonly bool _upload;
    /// <summary>
    /// Path prefix that Fill cuts off the front of folder rows.
    /// </summary>
    private readonly string _target;
    private readonly CheckBox _newer;
    private readonly Button _go;
    /// <summary>
    /// In virtual mode the list keeps no items of its own; it asks for each visible row through
    /// RetrieveVirtualItem, which reads _rows.
    /// </summary>
    private readonly ListView _list = new() { View = View.Details, FullRowSelect = true, VirtualMode = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    private readonly Label _summary = new() { Location = new(14, 62), Size = new(732, 38) };
    /// <summary>
    /// Rows as displayed. Size is empty for folder, link, blocked and problem rows.
    /// </summary>
    private readonly System.Collections.Generic.List<(string File, string Says, string Size)> _rows = new();

    public SyncDialog(SyncPlan plan, string source, string target, bool upload)
    {
        _plan = plan;
        _upload = upload;
        _target = target;
        // The upload flag decides which side is labelled the server: the target on upload,
        // otherwise the source.
        Ui.BeginInit(this, upload ? "Sync to the server" : "Sync to this computer", 760, 520, true);
        var bold = new Font(Ui.BaseFont, FontStyle.Bold);
        Controls.Add(new Label { Text = "From", Location = new(14, 14), Size = new(44, 18), ForeColor = Ui.Muted });
        Controls.Add(new Label { Text = source + (upload ? "" : "   (the server)"), Location = new(60, 14), Size = new(686, 18), AutoEllipsis = true, Font = bold });
        Controls.Add(new Label { Text = "To", Location = new(14, 36), Size = new(44, 18), ForeColor = Ui.Muted });
        Controls.Add(new Label { Text = target + (upload ? "   (the server)" : ""), Location = new(60, 36), Size = new(686, 18), AutoEllipsis = true, Font = bold });

        _list.Location = new(14, 104);
        _list.Size = new(732, 326);
        _list.Columns.Add("File", Ui.Px(370));
        _list.Columns.Add("What is done", Ui.Px(250));
        _list.Columns.Add("Size", Ui.Px(86), HorizontalAlignment.Right);
        // An index past the end of _rows yields a blank three-cell row rather than an exception.
        _list.RetrieveVirtualItem += (_, e) => e.Item = e.ItemIndex < _rows.Count ? new(new[] { _rows[e.ItemIndex].File, _rows[e.ItemIndex].Says, _rows[e.ItemIndex].Size }) : new(new[] { "", "", "" });

        // A count of 3 gives "Also replace the 3 files that were changed later on the server" when
        // uploading; the box is hidden when the count is 0.
        var changed = plan.Count(SyncKind.NewerThere);
        _newer = Ui.NewCheck("Also replace the " +
            (changed == 1 ? "file that was" : $"{changed:N0} files that were") +
            " changed later " + (upload ? "on the server" : "on this computer"), 14, 438);
        _newer.Visible = changed > 0;
        _newer.CheckedChanged += (_, _) => Fill();
        Controls.AddRange(new Control[] { _summary, _list, _newer });

        var (go, cancel) = Ui.OkCancel(this, "Sync");
        _go = go;
        Ui.EndInit(this);
        // Fill must run after _go is assigned because it sets _go.Enabled, and the check below
        // reads that result.
        Fill();
        // When Fill found nothing to do, Sync is disabled and Cancel becomes Close.
        if (!_go.Enabled)
        {
            cancel.Text = "Close";
        }
    }

    /// <summary>Whether files changed later on the other side are replaced too —
    /// off unless asked for.</summary>
    public bool ReplaceNewer
    {
        get => _newer.Checked;
        set => _newer.Checked = value;
    }

    /// <summary>What the window says about the plan as it stands.</summary>
    public string Summary => _summary.Text;

    /// <summary>Every row as "file | what | size", the size left out when there
    /// is none.</summary>
    public IReadOnlyList<string> Rows
    {
        get
        {
            var rows = new System.Collections.Generic.List<string>();
            // A new list is built on each read; a folder row gives "a/b | Folder made" with no
            // size part.
            rows.AddRange(_rows.Select(row => row.File + " | " + row.Says + (row.Size.Length > 0 ? " | " + row.Size : "")));
            return rows;
        }
    }

    private void Fill()
    {
        var remote = _upload ? "on the server" : "on this computer";
        // Rows are rebuilt from scratch. With target C:\Data, the folder C:\Data\a\b is listed as
        // a/b. The prefix is compared case-sensitively, so a folder without that exact prefix is
        // listed whole.
        _rows.Clear();
        //// Folders made come first, with the target folder cut off the front of
        //// those under it.
        _rows.AddRange(_plan.Folders.Select(folder => (
            folder.StartsWith(_target, StringComparison.Ordinal) ? folder[_target.Length..].Replace('\\', '/').Trim('/') : folder,
            "Folder made", "")));

        foreach (var entry in _plan.Entries)
        {
            // The default arm covers Blocked and any other kind, showing the entry's Note.
            _rows.Add((entry.Name, entry.Kind switch
            {
                SyncKind.New => "New: copied",
                SyncKind.Changed => "Changed: replaced",
                SyncKind.NewerThere => _newer.Checked
                    ? "Changed later " + remote + ": replaced"
                    : "Changed later " + remote + ": left as it is",
                SyncKind.Link => "Link made, to " + entry.Target,
                _ => "Not copied: " + entry.Note
            }, entry.Kind == SyncKind.Link || entry.Kind == SyncKind.Blocked ? "" : Ui.FormatSize(entry.Size)));
        }

        // Each problem is split at its first ": ", so "x.txt: denied" becomes "x.txt" and "Not
        // read: denied"; with no ": " in it, the reason is empty.
        _rows.AddRange(_plan.Problems.Select(problem => (
            problem.Split(": ", 2)[0], "Not read: " + problem.Split(": ", 2).ElementAtOrDefault(1), "")));

        // Setting the size and invalidating makes the list request its visible rows again from the
        // new _rows.
        _list.VirtualListSize = _rows.Count;
        _list.Invalidate();

        var copies = _plan.Files(_newer.Checked).ToList();
        var copied = copies.Count(file => file.Kind == SyncKind.New);
        // Every file that is not New counts as replaced, including any NewerThere files that Files
        // returns.
        var replaced = copies.Count(file => file.Kind != SyncKind.New);
        var links = _plan.Links.Count();
        var folderBit = new System.Collections.Generic.List<string>();
        if (_plan.Folders.Count > 0)
            folderBit.Add(Counted(_plan.Folders.Count, "folder"));
        if (links > 0)
            folderBit.Add(Counted(links, "link"));
        // Blocked entries and problems do not count as work, so a plan holding only those still
        // disables Sync.
        var nothingToDo = copies.Count == 0 && folderBit.Count == 0;
        // For example, 2 new files, 1 changed file and 1 folder give "3 files to copy (…): 2 new,
        // 1 changed.   1 folder to make."
        var say = copies.Count > 0
            ? Counted(copies.Count, "file") + " to copy (" + Ui.FormatSize(copies.Sum(file => file.Size)) +
              $"): {copied:N0} new, {replaced:N0} changed." +
              (folderBit.Count > 0 ? "   " + string.Join(" and ", folderBit) + " to make." : "")
            : (folderBit.Count > 0 ? "No files to copy.   " + string.Join(" and ", folderBit) + " to make."
                                   : "Nothing to do: everything in this folder is " + remote + " already.");
        var skipped = new System.Collections.Generic.List<string>();
        if (_plan.Same > 0)
            skipped.Add($"{_plan.Same:N0}" + " the same already");
        var stayed = _plan.Count(SyncKind.NewerThere);
        if (stayed > 0 && !_newer.Checked)
            skipped.Add($"{stayed:N0}" + " changed later " + remote + " and left");
        if (_plan.LinksSkipped > 0)
            skipped.Add(Counted(_plan.LinksSkipped, "link") + " skipped");
        var left = _plan.Count(SyncKind.Blocked) + _plan.Problems.Count;
        if (left > 0)
            skipped.Add($"{left:N0}" + " not copied (see the list)");
        // The skipped clauses go on a second line, and "Nothing is removed." is added only when
        // there is work.
        _summary.Text = say +
            (skipped.Count > 0 ? "\r\n" + string.Join(",  ", skipped) + "." : "") +
            (nothingToDo ? "" : "   Nothing is removed.");
        _go.Enabled = !nothingToDo;
    }

    /// <summary>
    /// Counted(1, "link") gives "1 link"; Counted(1200, "file") gives "1,200 files", using the
    /// current culture's group separator.
    /// </summary>
    private static string Counted(int count, string what) =>
        $"{count:N0} " + what + (count == 1 ? "" : "s");

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs after the base call so the native window handle exists when Ui.TitleBar is applied.
        Ui.TitleBar(this);
    }
}
