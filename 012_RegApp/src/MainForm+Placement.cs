/*
 * Saves and restores the window's placement, splitter sizes and explanation pane through the
 * settings record. It also lets outside code drive the window for screenshots: selecting tabs,
 * going to keys, sizing columns, drawing menus and hiding the user's name. RestorePlacement runs
 * from the constructor, applies the saved bounds at once and leaves the splitter distances to
 * Load, when the controls have real sizes. SavePlacement runs on closing and before a restart,
 * folding the current layout into a new settings record and writing it. The update members read
 * the same updater state that the window's status line uses.
 */
using Reg.Backups;
using Reg.Changes;
using Reg.Explaining;
using Reg.Licensing;
using Reg.Native;
using Reg.Scripts;

namespace Reg.App;

internal sealed partial class MainForm
{
    private void RestorePlacement()
    {
        // Window holds five numbers in the order SavePlacement writes them: x, y, width, height,
        // and 1 when maximized or 0 when not. Any other length is ignored and the default
        // placement stays.
        if (_settings.Window is { Length: 5 } bounds)
        {
            var (x, y, width, height, max) = (bounds[0], bounds[1], bounds[2], bounds[3], bounds[4]);
            // A saved width or height of 200 or less counts as unusable, so neither the bounds nor
            // the maximized state is restored.
            if (width > 200 && height > 200)
            {
                var rect = new System.Drawing.Rectangle(x, y, width, height);
                // Bounds are applied only when the rectangle overlaps some screen's working area,
                // so a window saved on a screen that is now gone opens at the default place. The
                // maximized state is restored either way.
                if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(rect)))
                {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = rect;
                }
                if (max == 1) WindowState = FormWindowState.Maximized;
            }
        }
        // The splitter distances wait for Load, once layout has given the splitters their real
        // sizes.
        Load += (_, _) =>
        {
            // A saved tree width of 100 or less counts as unset and the scaled default is used.
            // Otherwise it is capped at the window width less 300: a saved 900 in a 1000-wide
            // window gives 700.
            _split.SplitterDistance = _settings.TreeWidth > 100 ? Math.Min(_settings.TreeWidth, Width - 300) : Ui.Px(340);
            // The explanation height is measured up from the bottom. A pane 600 high with a saved
            // height of 220 gives a distance of 380, and at least 80 stays for the values above.
            _keySplit.SplitterDistance = Math.Max(80, _keySplit.Height - (_settings.ExplainHeight > 60 ? _settings.ExplainHeight : Ui.Px(220)));
            ShowExplanationPane(_settings.ShowExplanation);
            SizeAddress();
        };
    }

    private void SavePlacement()
    {
        // While maximized or minimized, Bounds is not the normal rectangle, so RestoreBounds is
        // saved instead and the normal size comes back next time.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        // The search page writes its own state into the settings through the callback before the
        // new record below is built from _settings.
        _search.Remember(_settings, s => _settings = s);
        // While the explanation pane is collapsed its splitter gives no real height, so the last
        // saved one is kept. LastKey keeps the earlier key when nothing is selected.
        _settings = _settings with
        {
            Window = [bounds.X, bounds.Y, bounds.Width, bounds.Height, WindowState == FormWindowState.Maximized ? 1 : 0],
            TreeWidth = _split.SplitterDistance,
            ExplainHeight = _keySplit.Panel2Collapsed ? _settings.ExplainHeight : _keySplit.Height - _keySplit.SplitterDistance,
            ShowExplanation = _showExplanation.Checked,
            LastKey = _tree.SelectedPath?.ToString() ?? _settings.LastKey
        };
        SaveSettings();
    }

    private void SaveSettings()
    {
        // An IO or access error while writing is ignored, so a setting change or a close goes on
        // without the file. Any other exception still propagates.
        try { _settings.Save(_directory); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private void ShowExplanationPane(bool show)
    {
        _keySplit.Panel2Collapsed = !show;
        // Opening the pane fills it at once, because Explain draws nothing while the pane is
        // collapsed.
        if (show && _tree.SelectedPath is { } path)
            Explain(path, _values.Selected);
    }

    internal KeyTree Tree => _tree;

    internal ChangeRunner Runner => _runner;

    internal Reg.Licensing.LicenseManager License { get; }

    /// <summary>
    /// Goes to a key with tell set to false, so a path that is not there shows no dialog.
    /// </summary>
    internal void ShotKey(RegPath key, string? value = null) => GoTo(key, value, tell: false);

    internal void ShotTyped(string text)
    {
        _address.Text = text;
        GoToTyped();
    }

    /// <summary>Searches, and waits for the search to end, for at most half a minute.</summary>
    internal async Task ShotSearchAsync(string text, RegPath? under)
    {
        _tabs.SelectedTab = _searchTab;
        _search.Find(text, under);
        // Polls every 50 ms at most 600 times, which is the half minute. It returns as soon as the
        // search stops running.
        for (var at = 0; at < 600 && _search.Running; at++) await Task.Delay(50);
    }

    internal void ShotScript(string text, string title)
    {
        _tabs.SelectedTab = _scriptTab;
        _script.Show(text, title: title);
    }

    /// <summary>Whether the run of a script has read it into the change list.</summary>
    internal bool ShotScriptRead => _script.ShotList.Items.Cast<ListViewItem>().Count(i => i.SubItems[6].Text.Length > 0) >= 2;

    internal void ShotBackups()
    {
        _tabs.SelectedTab = _backupsTab;
        // Marking the tab as filled keeps the tab-change handler from reloading it over
        // SelectNewest's choice.
        _backupsShown = true;
        _backupsPage.SelectNewest();
    }

    internal void ShotKeyTab() => _tabs.SelectedTab = _keyTab;

    /// <summary>Sets the widths of the lists' columns for the screenshots.</summary>
    internal void ShotColumns()
    {
        SetColumns(_values, 170, 110, 215, 310);
        SetColumns(_search.ShotList, 300, 110, 100, 210, 80);
        SetColumns(_script.ShotList, 38, 84, 190, 76, 130, 130, 150);
        var (keys, values) = _backupsPage.ShotLists;
        SetColumns(keys, 150, 480, 60, 70);
        SetColumns(values, 110, 90, 90, 90, 40);
    }

    internal static void SetColumns(System.Windows.Forms.ListView list, params int[] widths)
    {
        // The widths go to the columns in order, each passed through Ui.Px first.
        for (var at = 0; at < widths.Length; at++) list.Columns[at].Width = Ui.Px(widths[at]);
    }

    /// <summary>Sets the toolbar's update line, without an update being in the works.</summary>
    internal void ShotUpdate(string? version)
    {
        // Null clears both the note and the link. A version shows the same line as a real
        // installed update, with its Restart now link.
        if (version is null) ShowUpdate("", "");
        else ShowWaiting(version);
    }

    /// <summary>Changes the name that stands for this user in the window, without changing it anywhere else.</summary>
    internal void ShotHideUser(string name)
    {
        // Two replacements are made: the "You (...)" label and the user's profile folder inside
        // paths. Both are matched case-sensitively.
        foreach (var (from, to) in new[] { ("You (" + Environment.UserName + ")", "You (" + name + ")"), (@"\Users\" + Environment.UserName + @"\", @"\Users\" + name + @"\") })
        {
            // The box is read-only, so it is unlocked while SelectedText replaces each match.
            _explain.ReadOnly = false;
            var at = _explain.Find(from, RichTextBoxFinds.MatchCase);
            // Find selects each match, and the next search starts after the inserted text, so a
            // replacement containing the original text is not matched again.
            while (at >= 0) { _explain.SelectedText = to; at = _explain.Find(from, at + to.Length, RichTextBoxFinds.MatchCase); }
            _explain.ReadOnly = true;
        }
        _explain.SelectionStart = 0;
        _explain.ScrollToCaret();
    }

    /// <summary>
    /// Draws one of the menus of the window, and says where on the screen it would open.
    /// </summary>
    internal (System.Drawing.Bitmap Image, System.Drawing.Point At) ShotMenu(string name)
    {
        // Menu texts are compared with their ampersands removed, so "&File" matches "File". First
        // throws when no menu has the name.
        var menu = _menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text?.Replace("&", "") == name);
        // Recent and Favorites are filled here as opening them would do, since no DropDownOpening
        // event fires when the drop-down is only drawn.
        FillRecent();
        FillFavorites();
        var drop = menu.DropDown;
        // Reading Handle creates the drop-down's window, so it can lay out and draw without being
        // shown.
        _ = drop.Handle;
        drop.PerformLayout();
        var bitmap = new System.Drawing.Bitmap(drop.Width, drop.Height);
        drop.DrawToBitmap(bitmap, new System.Drawing.Rectangle(System.Drawing.Point.Empty, drop.Size));
        // The menu opens at its item's left edge just below the menu bar, turned into screen
        // coordinates.
        return (bitmap, _menu.PointToScreen(new System.Drawing.Point(menu.Bounds.Left, _menu.Height)));
    }

    /// <summary>The folder the program keeps its data in.</summary>
    internal string DataFolder => _directory;

    internal bool AutomaticUpdates
    {
        get => _settings.AutomaticUpdates;
        set
        {
            // The choice is saved at once. The updater is told again only while this window keeps
            // up to date; otherwise it is never looking.
            _settings = _settings with { AutomaticUpdates = value };
            SaveSettings();
            if (KeepsUpToDate) _updates.Look(value);
        }
    }

    internal string? UpdateStatus
    {
        get
        {
            // An installed version waiting for a restart is reported before a finished update. The
            // finished update is not reported while the updater is stalled.
            if (_updates.Installed is { } waiting)
                return "Version " + waiting + " is installed and starts with the next launch.";
            if (_updates.UpdatedFrom is { } was && !_updates.Stalled)
                return "Updated to version " + RegistryLicensing.Version + " (from " + was + ").";
            return null;
        }
    }

    /// <summary>Whether the window looks for updates and checks the license while it is open.</summary>
    public bool KeepsUpToDate { get; init; }

    public bool StartAgain { get; private set; }
}
