using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Remote.Database;
using Remote.Editing;
using Remote.Sessions;
using Remote.Terminal;

namespace Remote.App;

/// <summary>
/// The host's window: the site tree on the left, the tabs, and the status bar.
/// </summary>
internal sealed partial class MainForm : Form
{
    // The bar at the bottom keeps the licence on show, and does a little more when there is something to say
    // about updates: that a new version came down while the program ran, or that one is waiting with a button
    // to restart now instead of at the next launch.
    private void WireUpdates()
    {
        var updates = _services.Updates;
        _updateLink.ActiveLinkColor = _updateLink.VisitedLinkColor = _updateLink.LinkColor = Ui.Accent;
        // Inserting each at the licence's current index puts the note before the link, and both
        // before the licence.
        _status.Items.Insert(_status.Items.IndexOf(_license), _updateNote);
        _status.Items.Insert(_status.Items.IndexOf(_license), _updateLink);
        _updateLink.Click += (_, _) => _updateChoice?.Invoke();
        _updateNoteGoes.Tick += (_, _) => { _updateNoteGoes.Stop(); _updateNote.Visible = false; };

        // A new version has come down while the program ran.
        updates.Changed += notice => Ui.Post(this, () => Updated(notice));
        // The option may have changed in settings: look again with it.
        _services.SettingsChanged += () =>
        {
            // No look is started while a restart is under way or after the form is disposed.
            if (KeepsUpToDate && !IsDisposed && !StartAgain) updates.Look(_services.Settings.AutomaticUpdates);
        };
        // Something came down last time the program ran, or the option is on: a quiet look at start.
        Shown += (_, _) =>
        {
            // A stalled update is not announced as done, even though an earlier version is
            // recorded.
            if (updates.UpdatedFrom is { } from && !updates.Stalled)
            {
                _services.Log($"updated from version {from} to {Remote.Licensing.RemoteLicensing.Version}");
                ShowUpdate($"Updated to version {Remote.Licensing.RemoteLicensing.Version}", "");
                _updateNoteGoes.Start();
            }

            if (KeepsUpToDate) updates.Look(_services.Settings.AutomaticUpdates);
        };
        // Looking again with false on close stops the looking that runs, since the form is going
        // away.
        FormClosed += (_, _) => { updates.Look(false); _updateNoteGoes.Dispose(); };
    }

    /// <summary>What is open: the sessions in the tabs and the other windows on show, counting this one as well while a
    /// menu is down, a label is being named or it cannot take the keyboard.</summary>
    private Remote.Updating.OpenWork OpenNow()
    {
        // Other forms count only while visible; this form is left out here and added below as one
        // more when it is busy.
        var windows = Application.OpenForms.Cast<Form>().Count(form => !ReferenceEquals(form, this) && form.Visible);
        var toggles = MainMenuStrip is { } strip && strip.Items.OfType<ToolStripMenuItem>().Any(item => item.Pressed)
            || _tree.ContextMenuStrip?.Visible == true
            || _tabMenu.Visible;
        // This window counts as one open item while a menu is down, a label is being named, or it
        // cannot take focus, so an automatic restart never cuts into something the user is doing.
        return new(_tabs.Tabs.Count, windows + (!(_naming || toggles) && CanFocus ? 0 : 1));
    }

    /// <summary>A new version has come down while the program ran, or could not be put in place. The program starts
    /// again into it when nothing is open, and otherwise says that it waits, with a restart offered.</summary>
    private void Updated(Remote.Updating.UpdateNotice notice)
    {
        // Once a restart is under way, or the form is gone, later notices are ignored.
        if (IsDisposed || StartAgain) return;
        if (notice.Step == Remote.Updating.UpdateStep.Refused)
        {
            ShowUpdate("", "Version " + notice.Version + " is available",
                () => Dialogs.Warn(this, NotReplaced(notice.Message)));
            return;
        }

        // With nothing open it starts again on its own, into the new version, since nothing of the user's is taken.
        if (notice.Step == Remote.Updating.UpdateStep.Installed && _services.Updates.MayRelaunch(OpenNow()))
        {
            _services.Log("nothing is open: starting again on version " + notice.Version);
            Relaunch();
            return;
        }

        if (notice.Step == Remote.Updating.UpdateStep.Installed) ShowWaiting(notice.Version);
    }

    /// <summary>A version is installed that the next launch starts with, with a link to restart now.</summary>
    private void ShowWaiting(string version) => ShowUpdate(
        $"Version {version} is installed and starts with the next launch",
        "Restart now", () => RestartNow(false));

    private void ShowUpdate(string note, string link, Action? choice = null)
    {
        // A note set now must not be hidden by the timer started for an earlier one.
        _updateNoteGoes.Stop();
        _updateNote.Text = note;
        // An empty string hides its item, so callers pass "" for the part they do not want.
        _updateNote.Visible = note.Length > 0;
        _updateLink.Text = link;
        _updateLink.Visible = link.Length > 0;
        _updateChoice = choice;
    }

    private static string NotReplaced(string why) => "The new version could not be put in place: " + why
        + "\r\n\r\nWhere the program is in a folder only an administrator may write to, start it as administrator for the update,"
        + " or run \"remote.exe --update\" from an elevated prompt.";

    /// <summary>Closes the program to start it again into the new version; when the close is called off, it stays
    /// as it is.</summary>
    private void Relaunch()
    {
        // Set before Close so the closing path can tell a restart from an ordinary close.
        StartAgain = true;
        Close();
        // Closing may be cancelled by a FormClosing handler; the form then stays undisposed, and
        // the flag is cleared so later notices and settings changes are handled again.
        if (!IsDisposed) StartAgain = false;
    }

    /// <summary>
    /// Restarts the program into the installed version once the user agrees to lose unsaved work or to close the
    /// sessions still open; with nothing open it asks only where the restart was offered.
    /// <para>Where another window asked, that window is closed and the restart follows it.</para></summary>
    private void RestartNow(bool offered, IWin32Window? owner = null)
    {
        var parent = owner ?? this;
        var question = "Version " + _services.Updates.Installed + " is installed and starts with the next launch of the program.";
        // Only views that report unsaved text are named; a null Unsaved means nothing is lost.
        List<string> left = [.. _tabs.Tabs.OfType<DatabaseView>().Select(view => view.Unsaved).OfType<string>()];
        var open = _tabs.Tabs.Count;
        // A session still open is asked about too, even with nothing unsaved.
        if (left.Count > 0)
        {
            // Unsaved work gets the danger form of the question, ahead of the plain count of open
            // sessions.
            if (!Dialogs.Confirm(parent, $"{question} Restart now and lose {string.Join(", and ", left)}?", danger: true)) return;
        }
        else if (open > 0)
        {
            if (!Dialogs.Confirm(parent, $"{question} {open} session{(open == 1 ? " is" : "s are")} open. Close {(open == 1 ? "it" : "them")} and restart now?")) return;
        }
        else if (offered && !Dialogs.Confirm(parent, question + " Restart now?")) return;

        if (owner is Form window && !ReferenceEquals(window, this))
        {
            // The restart is left to run after the other window has closed, instead of closing
            // this form while that window is still up.
            _restartAfterAbout = true;
            window.Close();
        }
        else Relaunch();
    }

    /// <summary>
    /// Looks for a new version at once and installs it when asked, at the Check for updates menu. The license's update
    /// key is fetched first; a version that is installed but not started is offered a restart.
    /// </summary>
    internal async Task<string> CheckForUpdatesAsync(IWin32Window owner)
    {
        var updates = _services.Updates;
        // The key must be in place before the check, since the check and the licence test below
        // depend on it.
        await Remote.Updating.RemoteUpdates.FetchKeyAsync(_services.License);
        var check = await updates.CheckAsync();
        // The form may have closed during the await; an empty result then leaves nothing to show.
        if (IsDisposed) return "";
        // A version already waits to start, and the check found it or nothing newer than it: nothing is checked or installed now.
        if (updates.Installed is { } installed && (!check.Available || check.Manifest?.Version == installed))
        {
            ShowWaiting(installed);
            RestartNow(true, owner);
            return "Version " + installed + " is installed and starts with the next launch.";
        }
        // Without an update key or a licence nothing newer can be fetched, so the user is told how
        // to get one.
        if (!updates.HasKey && !_services.License.Current.Licensed)
            return "Updates come with the license, and this copy is not activated:"
                + " activate it with Change license key (the free license is enough).";
        if (!check.Available)
            return check.Failed ? throw new InvalidOperationException(Sentence(check.Message)) : Sentence(check.Message);
        var version = check.Manifest!.Version;
        // Where a newer version was made after the license's updates ended, that is said too.
        var turneddown = check.Newest is null ? "" : $" It is the newest your license runs: its updates ended on {_services.License.Current.Signed?.UpdatesUntil:d}, and version {check.Newest.Version} was made after.";
        if (!Dialogs.Confirm(owner, $"Version {version} is available (this is {check.Current}).{turneddown} Install it now?"
            + " It starts with the next launch of the program, or when you choose to restart."))
            return "Version " + version + " is available.";
        var notice = await updates.InstallAsync();
        if (IsDisposed) return "";
        if (notice.Step == Remote.Updating.UpdateStep.Refused)
        {
            Dialogs.Warn(owner, NotReplaced(notice.Message));
            return "Version " + version + " could not be put in place.";
        }
        if (notice.Step != Remote.Updating.UpdateStep.Installed)
            return notice.Step == Remote.Updating.UpdateStep.Failed ? throw new InvalidOperationException(Sentence(notice.Message)) : Sentence(notice.Message);
        ShowWaiting(notice.Version!);
        RestartNow(true, owner);
        return "Version " + notice.Version + " is installed and starts with the next launch.";
    }

    /// <summary>
    /// Message must hold at least one character: "no update found" becomes "No update found.".
    /// </summary>
    private static string Sentence(string message) => char.ToUpperInvariant(message[0]) + message[1..] + ".";

    private static readonly object NotRead = new();

    /// <summary>
    /// Whether a folder path is the given one or lies under it ("tests/editor" under "tests", but not under "tests2").
    /// </summary>
    internal static bool InPath(string folder, string path) =>
        folder.Equals(path, StringComparison.OrdinalIgnoreCase)
        || folder.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a node shows in the tree, because every node above it is open.</summary>
    internal static bool Unfolded(System.Windows.Forms.TreeNode node)
    {
        // A root node has no parent and so always counts as shown.
        for (var parent = node.Parent; parent is not null; parent = parent.Parent)
            if (!parent.IsExpanded) return false;
        return true;
    }

    /// <summary>
    /// How one part of a site is to be shown in the tree, with the parts under it; Open says whether it was open.
    /// </summary>
    private sealed record Wanted(string Key, string Text, object? Tag, int Image, string Tip = "",
        Color? Colour = null, bool Open = false)
    {
        public List<Wanted> Under { get; } = [];
    }
}
