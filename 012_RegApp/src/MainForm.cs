/*
 * Runs the main window of a registry editor: a key tree and a value list kept in step with an
 * address bar, a Back and Forward history, an explanation pane, and search, script and backup
 * tabs, with update and license notices in the status bar. Selecting a tree node is what shows a
 * key: GoTo and Step only move the tree's selection, and the AfterSelect handler calls ShowKey to
 * fill the values, history, address, search scope, explanation and status line. Changes made from
 * this window go through Apply on the one ChangeRunner, which is built on the BackupStore. The
 * script and backups pages share that runner and report the keys they touched to AfterChange,
 * which reloads their parents in the tree. _settings is an immutable record that is replaced with
 * `with` on each change. Restart starts a new process that carries the open key and any script on
 * its command line, then closes this window; Relaunch closes it with StartAgain set.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Reg.Backups;
using Reg.Changes;
using Reg.Explaining;
using Reg.Licensing;
using Reg.Native;
using Reg.Scripts;
using Reg.Updating;

namespace Reg.App;

/// <summary>
/// The window of the program: the tree of the registry on the left, and on the right its values, a search, a script to build or read, and the
/// backups that can put back any of the changes.
/// </summary>
internal sealed partial class MainForm : AppForm
{
    /// <summary>
    /// Pairs of menu title and key path for the Go menu, in menu order. A pair with an empty title
    /// becomes a separator there. Each path is parsed with RegPath.Parse when its item is clicked,
    /// so it must be in a form RegPath accepts.
    /// </summary>
    private static readonly (string Title, string Key)[] Places =
    [
        ("Programs started when you sign in", @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run"),
        ("Programs started when anyone signs in", @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
        ("Startup apps turned on or off", @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run"),
        ("", ""),
        ("Installed programs", @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        ("Installed programs, 32-bit", @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        ("Programs installed for you", @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall"),
        ("Services and drivers", @"HKLM\SYSTEM\CurrentControlSet\Services"),
        ("", ""),
        ("Your environment variables", @"HKCU\Environment"),
        ("The computer's environment variables", @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Environment"),
        ("File Explorer and taskbar options", @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced"),
        ("Proxy and Internet settings", @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings"),
        ("", ""),
        ("File types", "HKCR"),
        ("Right-click menu of every file", @"HKCR\*\shell"),
        ("Right-click menu of folders", @"HKCR\Directory\shell"),
        ("Right-click menu inside folders", @"HKCR\Directory\Background\shell"),
        ("", ""),
        ("Group Policy for the computer", @"HKLM\SOFTWARE\Policies"),
        ("Group Policy for you", @"HKCU\Software\Policies"),
        ("User Account Control", @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"),
        ("Remote Desktop", @"HKLM\SYSTEM\CurrentControlSet\Control\Terminal Server"),
        ("", ""),
        ("Windows' version", @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion"),
        ("Signing in (Winlogon)", @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"),
        ("Options of programs by file name", @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"),
        ("Networks this computer has been on", @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Profiles"),
        ("User profiles", @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList")
    ];

    /// <summary>
    /// The data folder. The log and the backups are kept there, carried scripts go in its scripts
    /// subfolder, and it is passed on as --data when the program starts again.
    /// </summary>
    private readonly string _directory;
    /// <summary>
    /// Not readonly because the code replaces it with a changed copy through `with` each time a
    /// setting changes. Read it afresh rather than keeping an earlier instance.
    /// </summary>
    private AppSettings _settings;
    private readonly BackupStore _backups;
    /// <summary>
    /// The one ChangeRunner that Apply uses and that is also handed to the script and backups
    /// pages. Its Changed event marks the Backups tab as needing a reload.
    /// </summary>
    private readonly ChangeRunner _runner;
    private readonly RegistryUpdates _updates;

    // The window itself
    private readonly MenuStrip _menu;
    private readonly ToolStrip _toolbar;
    private readonly ToolStripButton _back, _forward, _up;
    private readonly ToolStripComboBox _address;
    private readonly ToolStripTextBox _quick;
    private readonly SplitContainer _split;
    private readonly KeyTree _tree;
    private readonly TabControl _tabs;
    private readonly TabPage _keyTab, _searchTab, _scriptTab, _backupsTab;
    private readonly SplitContainer _keySplit;
    private readonly ValueList _values;
    private readonly RichTextBox _explain;
    private readonly SearchPage _search;
    private readonly ScriptPage _script;
    private readonly BackupsPage _backupsPage;
    private readonly StatusStrip _status;
    private readonly ToolStripStatusLabel _where, _admin;
    private readonly ToolStripMenuItem _favorites, _recent, _showExplanation;
    private readonly ContextMenuStrip _keyMenu, _valueMenu;

    // Where the selection has been, as Back and Forward go along it
    private readonly List<RegPath> _history = new();
    /// <summary>
    /// The index in _history of the key now shown. -1 means nothing has been shown yet. Entries
    /// after it are the Forward steps, and they are dropped when a new key is visited.
    /// </summary>
    private int _historyAt = -1;
    /// <summary>
    /// True only while Step reveals a history entry, so that ShowKey does not record that key again
    /// and cut off the Forward entries.
    /// </summary>
    private bool _stepping;

    // A value to select once a key is shown
    private string? _pendingValue;

    // Set while the address bar is filled in, so that it is not taken as typed
    private bool _navigating;

    // The key whose keys the address bar offers as it is typed
    private RegPath? _suggestedFor;

    // Whether the Backups tab has been filled since the last change
    private bool _backupsShown;

    // Updating
    private readonly ToolStripStatusLabel _updateNote, _updateLink;
    private readonly ToolStripStatusLabel _licenseState;
    /// <summary>
    /// _updateNoteGoes hides the update note a minute after it was shown. _licenseCheck runs the
    /// license's scheduled work every fifteen minutes once Shown has started it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateNoteGoes, _licenseCheck;
    /// <summary>
    /// What a click on the update link does. ShowUpdate replaces it, and while it is null the click
    /// does nothing.
    /// </summary>
    private Action? _updateChoice;
    /// <summary>
    /// Set by RestartNow when the restart was asked for from About. ShowAbout reads it after the
    /// About dialog has returned.
    /// </summary>
    private bool _restartAfterAbout;

    /// <summary>The path the program is to start at, when it was started at a key.</summary>
    public RegPath? StartAt { get; set; }

    /// <summary>The script file the program is to start with.</summary>
    public string? StartFile { get; set; }

    /// <summary>A script the program is to start with, carried over when it starts again.</summary>
    public string? CarriedScript { get; set; }

    /// <summary>
    /// Creates every control first, because the Build methods and Wire refer to them, then lays
    /// them out between Ui.BeginInit and Ui.EndInit, restores the placement and attaches the
    /// handlers. A license manager passed in is used as it is; otherwise one is made on the data
    /// folder. updatedFrom goes to the updates object, so Shown can tell that an update has just
    /// been put in place.
    /// </summary>
    public MainForm(string directory, AppSettings settings,
        string? updatedFrom = null,
        Reg.Licensing.LicenseManager? license = null)
    {
        _directory = directory;
        _settings = settings;
        License = license ?? new Reg.Licensing.LicenseManager(directory,
            line => Program.Log(directory, line));
        _updates = RegistryUpdates.For(License, updatedFrom,
            line => Program.Log(directory, line));
        _backups = new BackupStore(directory);
        _runner = new ChangeRunner(_backups);

        _menu = new MenuStrip();
        _toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(4, 2, 4, 2), Stretch = true };
        _back = new ToolStripButton("◀") { ToolTipText = "Back (Alt+Left)", Enabled = false };
        _forward = new ToolStripButton("▶") { ToolTipText = "Forward (Alt+Right)", Enabled = false };
        _up = new ToolStripButton("▲") { ToolTipText = "Up a key (Alt+Up)" };
        _address = new ToolStripComboBox { AutoSize = false, ToolTipText = "Go to a key: HKLM\\SOFTWARE\\..., HKEY_..., HKLM:\\..., Registry::... (Ctrl+L)", FlatStyle = FlatStyle.System };
        _quick = new ToolStripTextBox { AutoSize = false, Width = 220, ToolTipText = "Search the registry (Ctrl+F)" };
        _split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        _tree = new KeyTree { Dock = DockStyle.Fill };
        _tabs = new TabControl { Dock = DockStyle.Fill };
        _keyTab = new TabPage("Key");
        _searchTab = new TabPage("Search");
        _scriptTab = new TabPage("Script");
        _backupsTab = new TabPage("Backups");
        _keySplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, FixedPanel = FixedPanel.Panel2 };
        _values = new ValueList { Dock = DockStyle.Fill };
        _explain = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical };
        _search = new SearchPage(settings) { Dock = DockStyle.Fill };
        _script = new ScriptPage(_runner) { Dock = DockStyle.Fill };
        _backupsPage = new BackupsPage(_backups, _runner) { Dock = DockStyle.Fill };
        _status = new StatusStrip { SizingGrip = true };
        _where = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        _admin = new ToolStripStatusLabel();
        _favorites = new ToolStripMenuItem("F&avorites");
        _recent = new ToolStripMenuItem("&Recent scripts");
        _showExplanation = new ToolStripMenuItem("&Explanation") { CheckOnClick = true };
        _keyMenu = new ContextMenuStrip();
        _valueMenu = new ContextMenuStrip();
        _updateNote = new ToolStripStatusLabel { Visible = false };
        _updateLink = new ToolStripStatusLabel { Visible = false };
        _licenseState = new ToolStripStatusLabel();
        // Timer intervals are in milliseconds: 60000 is one minute, and 15 * 60 * 1000 is fifteen
        // minutes.
        _updateNoteGoes = new System.Windows.Forms.Timer { Interval = 60000 };
        _licenseCheck = new System.Windows.Forms.Timer { Interval = 15 * 60 * 1000 };

        Ui.BeginInit(this, "Welradex Registry", 1180, 760);
        StartPosition = FormStartPosition.WindowsDefaultLocation;
        KeyPreview = true;
        AllowDrop = true;

        BuildMenu();
        BuildToolbar();
        BuildPanes();
        BuildStatus();
        // The fill pane is added first and the docked strips after it, because WinForms docks the
        // controls added later first. The status strip takes the bottom, the menu sits above the
        // toolbar, and the split takes what is left.
        Controls.Add(_split);
        Controls.Add(_toolbar);
        Controls.Add(_menu);
        Controls.Add(_status);
        MainMenuStrip = _menu;
        Ui.EndInit(this);

        RestorePlacement();
        Wire();
        WireUpdates();
    }

    private void WireUpdates()
    {
        // Puts the update note, the update link and the license state into the status bar, then
        // connects the timers, the license and update events, and the start and close of the
        // window. Events from the license and the updates reach the controls only through Ui.Post
        // on the window.
        _updateLink.ForeColor = Ui.Accent;
        // Each Insert at the administrator label's current index pushes that label one place
        // right. The three labels therefore end up in the order note, link, license, all before
        // it.
        _status.Items.Insert(_status.Items.IndexOf(_admin), _updateNote);
        _status.Items.Insert(_status.Items.IndexOf(_admin), _updateLink);
        _status.Items.Insert(_status.Items.IndexOf(_admin), _licenseState);
        _updateLink.Click += (_, _) => _updateChoice?.Invoke();
        _licenseState.Click += (_, _) => ShowAbout();
        _licenseState.ToolTipText = "Help, About";

        // The timer stops itself on its first tick, so the note is hidden once per start.
        _updateNoteGoes.Tick += (_, _) => { _updateNoteGoes.Stop(); _updateNote.Visible = false; };
        _licenseCheck.Tick += async (_, _) => await License.RunScheduledAsync();

        License.Changed += () => Ui.Post(this, ShowLicenseState);
        _updates.Changed += notice => Ui.Post(this, () => Updated(notice));

        Shown += async (_, _) =>
        {
            // What the license is in force is shown from the start: the background work below may take a moment.
            ShowLicenseState();

            // An update has just put this version in place: say so, for a little while
            if (_updates.UpdatedFrom is { } was && !_updates.Stalled)
            {
                Program.Log(_directory, "updated from version " + was + " to " + RegistryLicensing.Version);
                ShowUpdate("Updated to version " + RegistryLicensing.Version, "");
                _updateNoteGoes.Start();
            }

            // When KeepsUpToDate is false nothing below runs: no look for updates, no license
            // timer and no scheduled license check.
            if (!KeepsUpToDate) return;
            // The look for updates follows the user's automatic-updates setting.
            _updates.Look(_settings.AutomaticUpdates);
            // The license is checked now, then again every so often
            _licenseCheck.Start();
            await License.RunScheduledAsync();
        };

        FormClosed += (_, _) =>
        {
            // On close the look is set back to not automatic before the timers and the updates
            // object are disposed.
            _updates.Look(automatic: false);
            _updateNoteGoes.Dispose();
            _licenseCheck.Dispose();
            _updates.Dispose();
        };
    }

    private void ShowLicenseState()
    {
        // The switch arms are tried in order. A Valid license reads as free even when Licensed is
        // also set, Licensed without Valid reads as not in force, and neither reads as not
        // activated.
        var license = License.Current;
        _licenseState.Text = license switch
        {
            { Valid: true } => "Free license",
            { Licensed: true } => "License not in force",
            _ => "Not activated",
        };
        _licenseState.ToolTipText = license.Valid
            ? "Activated on this computer: it gets updates. Help, About"
            : "Without an activated license this copy gets no updates. Help, About";
    }

    private void ShowAbout()
    {
        // Shows About modally, with the update check it may run, then refreshes the license label,
        // which may have changed while About was open. A restart asked for inside About is acted
        // on only here, after ShowDialog has returned and the dialog is disposed.
        using (var window = new Welradex.About.AboutWindow(new RegistryAbout(this, CheckForUpdatesAsync)))
            window.ShowDialog(this);
        ShowLicenseState();
        if (_restartAfterAbout) { _restartAfterAbout = false; Relaunch(); }
    }

    private OpenWork OpenNow()
    {
        // Counts what starting again now would interrupt: at most one unsaved script, and the
        // other visible forms plus one more when a menu or a context menu is open or this window
        // cannot take focus. For example, an unsaved script with an open menu and no other form
        // gives OpenWork(1, 1). MayRelaunch decides from this count.
        var otherForms = Application.OpenForms.Cast<Form>().Count(form => !ReferenceEquals(form, this) && form.Visible);
        // A top-level menu counts as open while one of its items is pressed, which is how an open
        // drop-down shows.
        var menuOpen = MainMenuStrip is { } menu && menu.Items.OfType<ToolStripMenuItem>().Any(item => item.Pressed);
        var editing = menuOpen || _keyMenu.Visible || _valueMenu.Visible;
        return new OpenWork(Unsaved ? 1 : 0, otherForms + (editing || !CanFocus ? 1 : 0));
    }

    /// <summary>
    /// A script counts as unsaved only when it is dirty and has something besides white space, so
    /// an edited but emptied script does not hold up a restart.
    /// </summary>
    private bool Unsaved => _script.Dirty && _script.Content.Trim().Length > 0;

    private void Updated(UpdateNotice notice)
    {
        // Does nothing once the window is disposed or a restart is under way. A refused install
        // leaves a link that explains the refusal. An installed version restarts the program at
        // once when MayRelaunch allows it for what OpenNow reports; otherwise it waits behind a
        // Restart now link. Other steps change nothing here.
        if (IsDisposed || StartAgain) return;
        if (notice.Step == UpdateStep.Refused)
        {
            ShowUpdate("", "Version " + notice.Version + " is available");
            _updateChoice = () => Dialogs.Warn(this, NotReplaced(notice.Message));
        }
        else if (notice.Step == UpdateStep.Installed && _updates.MayRelaunch(OpenNow()))
        {
            // There is nothing unsaved, no window of this program is open, and none of it is in use
            Program.Log(_directory, "nothing is open: starting again on version " + notice.Version);
            Relaunch();
        }
        else if (notice.Step == UpdateStep.Installed)
            ShowWaiting(notice.Version);
    }

    private void ShowWaiting(string version)
    {
        // The installed version stays announced, with a link that restarts on it without a further
        // question unless a script is unsaved.
        ShowUpdate("Version " + version + " is installed and starts with the next launch",
            "Restart now", () => RestartNow());
    }

    private void ShowUpdate(string note, string link, Action? choice = null)
    {
        // Stopping the hide timer first keeps a note shown earlier from taking this one away on
        // its tick. An empty note or link hides its label, and a null choice leaves the link doing
        // nothing.
        _updateNoteGoes.Stop();
        _updateNote.Text = note; _updateNote.Visible = note.Length > 0;
        _updateLink.Text = link; _updateLink.Visible = link.Length > 0;
        _updateChoice = choice;
    }

    /// <summary>
    /// Builds the warning shown for a refused install from the reason the updates gave.
    /// </summary>
    private static string NotReplaced(string why) =>
        "The new version could not be put in place: " + why + "\r\n\r\n"
        + "Where the program is in a folder only an administrator may write to, start it as administrator "
        + "for the update (File, Restart as administrator), or run \"registry.exe --update\" from an elevated prompt.";

    /// <summary>Closes the window so that the program starts again on the new version.</summary>
    private void Relaunch() { StartAgain = true; Close(); if (!IsDisposed) StartAgain = false; }

    /// <summary>Says the new version is installed and starts the program again on it.</summary>
    private void RestartNow(bool offered = false, IWin32Window? owner = null)
    {
        // The opening sentence of each question asked below.
        var what = "Version " + _updates.Installed + " is installed and starts with the next launch of the program.";
        // With an unsaved script, confirming clears the script, so it no longer counts as unsaved
        // when the window closes. Declining returns with nothing changed. Without unsaved work, a
        // question is asked only when the restart was offered rather than requested.
        if (Unsaved)
        {
            if (!Dialogs.Confirm(owner ?? (IWin32Window)this,
                    what + " Restart now and lose the changes to " + _script.Title + ", which are not saved?", destructive: true)) return;
            _script.Show("", title: "New script");
        }
        else if (offered && !Dialogs.Confirm(owner ?? (IWin32Window)this, what + " Restart now?"))
            return;

        // An owner that is not a Form, or is this window itself, leads straight to Relaunch.
        if (owner is Form about && !ReferenceEquals(about, this))
        {
            // About is closed first: the program starts again once its dialog has returned
            _restartAfterAbout = true;
            about.Close();
        }
        else
            Relaunch();
    }

    /// <summary>Looks for a newer build from About, and installs the one offered, once the user has said they want it.</summary>
    internal async Task<string?> CheckForUpdatesAsync(IWin32Window owner)
    {
        await RegistryUpdates.FetchKeyAsync(License);

        var result = await _updates.CheckAsync();
        // The returned text is what About shows. An empty string is returned when the window was
        // disposed during the await, so nothing more touches it.
        if (IsDisposed) return "";

        // A version already installed only waits for the program to start again
        if (_updates.Installed is { } installed && (!result.Available || result.Manifest?.Version == installed))
        {
            // The installed version takes precedence when the check finds nothing newer or finds
            // exactly that version; the restart is then offered with a question.
            ShowWaiting(installed);
            RestartNow(offered: true, owner: owner);
            return "Version " + installed + " is installed and starts with the next launch.";
        }

        // Without an update key and without a license, the check stops here and returns the
        // reason.
        if (!_updates.HasKey && !License.Current.Licensed)
            return "Updates come with the license, and this copy is not activated: "
                 + "activate it with Change license key (the free license is enough).";
        // A failed check is thrown, so the caller reports it as an error. A check that merely
        // found nothing newer returns its message as a sentence.
        if (!result.Available)
        {
            if (result.Failed) throw new InvalidOperationException(Sentence(result.Message));
            return Sentence(result.Message);
        }

        // Manifest is present when Available is true. The question names both the new version and
        // the running one, and declining returns without installing.
        var version = result.Manifest!.Version;
        if (!Dialogs.Confirm(owner, $"Version {version} is available (this is {result.Current}). Install it now? The program starts again on it."))
            return "Version " + version + " is available.";

        // The install is awaited after the question, so the window may have closed in the
        // meantime. Refused, Failed and any other step each return their own text, and only
        // Installed goes on to the restart.
        var outcome = await _updates.InstallAsync();
        if (IsDisposed) return "";
        if (outcome.Step == UpdateStep.Refused)
        {
            Dialogs.Warn(owner, NotReplaced(outcome.Message));
            return "Version " + version + " could not be put in place.";
        }
        if (outcome.Step != UpdateStep.Installed)
        {
            if (outcome.Step == UpdateStep.Failed) throw new InvalidOperationException(Sentence(outcome.Message));
            return Sentence(outcome.Message);
        }

        ShowWaiting(outcome.Version!);
        RestartNow(owner: owner);
        return "Version " + outcome.Version + " is installed and starts with the next launch.";
    }

    /// <summary>
    /// Capitalizes the first character and adds a full stop: "no newer version" becomes "No newer
    /// version.".
    /// </summary>
    private static string Sentence(string message) => char.ToUpperInvariant(message[0]) + message[1..] + ".";

    // ------------------------------------------------------------------ Wiring

    private void Wire()
    {
        // GoTo, Step and clicks all act only by moving the tree's selection; ShowKey runs from
        // this handler.
        _tree.AfterSelect += (_, e) => { if (e.Node?.Tag is RegPath path) ShowKey(path); };
        // Hive nodes and nodes without a path cannot be renamed.
        _tree.BeforeLabelEdit += (_, e) => e.CancelEdit = e.Node?.Tag is not RegPath path || path.IsHive;
        _tree.AfterLabelEdit += (_, e) =>
        {
            // The control never keeps the typed label: the edit is cancelled here, and the rename
            // goes through Apply after the event has finished. A refused or failed rename leaves
            // the old name shown, and a completed one appears when the parent reloads.
            e.CancelEdit = true;
            if (e.Node?.Tag is RegPath path && e.Label is { Length: > 0 } label && label != path.Name)
                BeginInvoke(() => RenameKey(path, label));
        };
        _tree.KeyDown += (_, e) =>
        {
            // Delete removes the selected key after a confirmation. The Apps key opens the key
            // menu at the selected node, as a right-click would.
            if (e.KeyCode == Keys.Delete) { DeleteKey(); e.Handled = true; }
            else if (e.KeyCode == Keys.Apps && _tree.SelectedNode is { } node) _keyMenu.Show(_tree, node.Bounds.Location);
        };

        // Moving the value selection only redraws the explanation, for the key the list shows.
        _values.SelectedIndexChanged += (_, _) => { if (_values.Key is { } key) Explain(key, _values.Selected); };
        _values.DoubleClick += (_, _) => ModifyValue();
        _values.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { ModifyValue(); e.Handled = true; }
            else if (e.KeyCode == Keys.Delete) { DeleteValues(); e.Handled = true; }
            else if (e.KeyCode == Keys.A && e.Control)
            {
                // The list is virtual, so selecting everything is done index by index up to
                // VirtualListSize.
                for (var index = 0; index < _values.VirtualListSize; index++) _values.SelectedIndices.Add(index);
                e.Handled = true;
            }
        };
        // Only a named value can be renamed: a row with no value behind it, or the default value,
        // cancels the edit.
        _values.BeforeLabelEdit += (_, e) => e.CancelEdit = _values.Edited(e.Item) is not { IsDefault: false };
        // Mono's list starts that edit from a click on the selected row after MouseDown, and fails when it is
        // cancelled there: while the default value is selected, a click offers no edit.
        _values.MouseDown += (_, _) =>
        {
            if (_values.Selected is not { IsDefault: true }) return;
            _values.LabelEdit = false;
            Ui.Post(_values, () => _values.LabelEdit = true);
        };
        _values.AfterLabelEdit += (_, e) =>
        {
            // As in the tree, the typed name is not kept by the control. An empty label, the same
            // name or a list with no key does nothing. Otherwise one RenameValue operation runs
            // after the event and selects the new name.
            e.CancelEdit = true;
            if (e.Label is not { Length: > 0 } label || _values.Edited(e.Item) is not { } value) return;
            if (_values.Key is not { } key) return;
            if (label == value.Name) return;
            BeginInvoke(() => Apply(new[] { new RenameValue(-1, key, value.Name, label) },
                $"Renamed the value {value.Name} of {key.Short} to {label}", select: label));
        };

        // A search result opens its key with the value selected, and reports when the path could
        // not be reached.
        _search.Go += (key, value) => GoTo(key, value, open: false, tell: true);
        // Script and backup runs report the keys they touched; AfterChange reloads their parents
        // as it does for Apply.
        _script.Ran += AfterChange;
        _backupsPage.Ran += AfterChange;
        _script.Elevate += text => Elevate(text);
        _script.GoToKey += key => GoTo(key, tell: true);
        _backupsPage.GoToKey += key => GoTo(key, tell: true);
        _script.TitleChanged += () => _scriptTab.Text = "Script: " + _script.Title;
        _script.Opened += file =>
        {
            // An opened file is remembered in the recent list through AppSettings.Remember,
            // limited to 12 entries, and the settings are saved.
            _settings = _settings with { RecentFiles = AppSettings.Remember(_settings.RecentFiles, file, 12) };
            SaveSettings();
        };
        // A script from the backups page replaces the script tab only when AskToKeep lets the
        // current script go.
        _backupsPage.OpenScript += (text, title) =>
        {
            _tabs.SelectedTab = _scriptTab;
            if (_script.AskToKeep()) _script.Show(text, title: title);
        };
        // The Backups tab loads lazily: selecting it reloads only when something changed since it
        // was last filled, and _runner.Changed clears the flag.
        _tabs.SelectedIndexChanged += (_, _) =>
        {
            if (ReferenceEquals(_tabs.SelectedTab, _backupsTab) && !_backupsShown)
            {
                _backupsShown = true;
                _backupsPage.Reload();
            }
        };
        _runner.Changed += () => _backupsShown = false;

        // Only a file drop is accepted. Of several dropped files, the first is opened as a script.
        DragEnter += (_, e) => { if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy; };
        DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files) OpenScriptFile(files[0]); };
        // Begin runs when the window is first shown, after these handlers are attached.
        Shown += (_, _) => Begin();
        FormClosing += (_, e) =>
        {
            // A close with reason UserClosing is cancelled when AskToKeep returns false. Each
            // close that goes ahead saves the window's placement.
            if (e.CloseReason == CloseReason.UserClosing && !_script.AskToKeep()) { e.Cancel = true; return; }
            SavePlacement();
        };
    }

    /// <summary>Starts at the path the program was given, or at the last key visited.</summary>
    private void Begin()
    {
        // The start key is the one given at start, else the last key from the settings, else the
        // root of HKEY_CURRENT_USER. A last key that no longer exists stops quietly, because tell
        // is on only for a key that was asked for.
        var start = StartAt ?? (RegPath.TryParse(_settings.LastKey, out var last) ? last : new RegPath(Hive.CurrentUser, ""));
        GoTo(start, open: false, tell: StartAt is not null);
        // The Key tab is selected after GoTo so that a carried script or start file below can
        // still switch to the Script tab.
        _tabs.SelectedTab = _keyTab;

        // A carried script takes precedence; the start file is opened only when there is none.
        if (CarriedScript is { } carried)
        {
            _tabs.SelectedTab = _scriptTab;
            _script.Show(carried, title: "Script carried over");
        }
        else if (StartFile is { } file)
            OpenScriptFile(file);

        _tree.Focus();
    }

    // ------------------------------------------------------------------ Navigation

    /// <summary>Moves the selection to a path, as far down it as the registry goes, and optionally selects a value in it.</summary>
    public void GoTo(RegPath path, string? value = null, bool open = false, bool tell = true)
    {
        // ShowKey uses and clears _pendingValue when the tree's selection change reaches it.
        _tabs.SelectedTab = _keyTab;
        _pendingValue = value;
        var (node, exact) = _tree.Reveal(path);
        // When the tree's key and the list's key agree, the value is picked here directly and the
        // pending value cleared, so a later selection does not pick it again.
        if (node is not null && _tree.SelectedPath is { } shown && shown.Equals(_values.Key) && value is not null)
        {
            _values.Show(shown, value);
            _pendingValue = null;
        }
        if (open) node?.Expand();

        if (exact)
            ShowWhere(_tree.SelectedPath ?? path);
        else
        {
            // Reveal reports whether it reached the whole path. When it did not, the status line
            // names where it stopped, in the warning color.
            _where.Text = $"{_tree.SelectedPath}: the rest of the path asked for is not there.";
            _where.ForeColor = Ui.Bad;
            if (tell)
            {
                // After the selection has been drawn, so that the message does not cover it up
                var reached = _tree.SelectedPath;
                BeginInvoke(() => TellMissing(path, reached));
            }
        }
        if (value is not null) _values.Focus(); else _tree.Focus();
    }

    /// <summary>Goes to what is written in the address bar.</summary>
    private void GoToTyped(string? text = null)
    {
        text ??= _address.Text;
        if (!RegPath.TryParse(text, out var path))
        {
            // A text that does not parse as a path only shows the accepted forms; the tree stays
            // where it is.
            Dialogs.Error(this, $"\"{text.Trim()}\" is not a path of the registry. It starts with a hive: HKEY_LOCAL_MACHINE or HKLM, HKEY_CURRENT_USER or HKCU, HKCR, HKU, HKCC - as HKLM\\SOFTWARE\\..., HKLM:\\SOFTWARE\\... or Registry::HKEY_LOCAL_MACHINE\\SOFTWARE\\...");
            return;
        }
        // What is there may be a value rather than a key: open it on its key, with its value selected
        string? value = null;
        // For example, with HKCU\Environment\Path, where Path is not a key but Environment has a
        // value named Path, the tree opens Environment with Path selected.
        if (!RegKey.Exists(path) && path.Parent is { } parent && RegKey.Exists(parent))
        {
            using var key = RegKey.TryOpen(parent, 131097u);
            if (key?.GetValue(path.Name) is not null) { value = path.Name; path = parent; }
        }

        // A key is also expanded; the key of a value is not.
        GoTo(path, value, open: value is null);

        // Remember where it went, in the history of the address bar
        var shown = _tree.SelectedPath ?? path;
        // The history records the path actually shown, which is where the tree stopped when the
        // full path was not there, and it keeps up to 25 entries.
        _settings = _settings with { History = AppSettings.Remember(_settings.History, shown.ToString(), 25) };
        // The flag keeps SelectedIndexChanged from navigating again while the items are rebuilt
        // and the text set.
        _navigating = true;
        _address.Items.Clear();
        foreach (var item in _settings.History) _address.Items.Add(item);
        _address.Text = shown.ToString();
        _navigating = false;
    }

    /// <summary>
    /// Says how far down the requested path there is something, and what is not there — a path may be asked for that the registry does
    /// not have, and the tree then stops where it got to.
    /// </summary>
    private void TellMissing(RegPath asked, RegPath? reached)
    {
        var parts = asked.Parts;
        var at = new RegPath(asked.Hive, "");
        var found = 0;
        // Walks down from the hive root while each next part exists. For HKLM\SOFTWARE\A\B with
        // only SOFTWARE there, found ends at 1, and A and B are listed as missing.
        while (found < parts.Length && RegKey.Exists(at.Child(parts[found])))
        {
            at = at.Child(parts[found]);
            found++;
        }
        if (found == parts.Length)
        {
            // All of it is there, only the keys of the key above it cannot be listed by this user
            Dialogs.Warn(this, $"{asked} is there, but the keys of {reached ?? at} cannot be listed by this user" +
                (Elevation.IsAdministrator ? "" : " (File, Restart as administrator may)") +
                $", so the tree cannot go further than {reached ?? at}.");
        }
        else
        {
            var missing = parts[found..];
            // The path in the message is rebuilt from the part that exists followed by the parts
            // that are missing.
            if (reached is not null && reached.Equals(at)) at = reached;
            asked = new RegPath(at.Hive, string.Join('\\', at.Parts.Concat(missing)));
            Dialogs.Info(this, $"{asked} is not there.\r\n\r\n" +
                $"{(missing.Length == 1 ? "This part of it does not exist:" : $"These {missing.Length} parts of it do not exist:")}\r\n" +
                string.Join("\r\n", missing.Select(part => "   " + part)) + "\r\n\r\n" +
                $"Shown is {at}, as far as the path goes.");
        }
    }

    /// <summary>Offers the keys under the key that the address bar has been typed down to.</summary>
    private void Suggest()
    {
        var text = _address.Text;
        var slash = text.LastIndexOf('\\');
        // Only the text before the last backslash is looked up, and only when it parses and
        // differs from the key last offered, so typing within one level opens nothing. For
        // HKLM\SOFTWARE\Mic, the keys of HKLM\SOFTWARE are offered.
        if (slash < 0 || !RegPath.TryParse(text[..slash], out var parent) || parent.Equals(_suggestedFor)) return;
        _suggestedFor = parent;
        // Suggestions are built on the text exactly as typed, so they extend what is in the box
        // whichever form of the hive name was used.
        var prefix = text[..slash];
        // The list is replaced after the TextUpdate handler returns. A key that cannot be opened
        // gives an empty list, and at most 5000 names are offered.
        BeginInvoke(() =>
        {
            using var key = RegKey.TryOpen(parent, 131097u);
            var items = key?.SubKeyNames() ?? new List<string>();
            var collection = new AutoCompleteStringCollection();
            collection.AddRange(items.Take(5000).Select(name => prefix + "\\" + name).ToArray());
            _address.ComboBox.AutoCompleteCustomSource = collection;
        });
    }

    private void Step(int delta)
    {
        // delta is -1 for Back and +1 for Forward; a move past either end does nothing. _stepping
        // is reset in finally, so an exception in Reveal cannot leave later visits out of the
        // history.
        var at = _historyAt + delta;
        if (at < 0 || at >= _history.Count) return;
        _historyAt = at;
        _stepping = true;
        try { _tree.Reveal(_history[at]); }
        finally { _stepping = false; }
        ShowHistoryButtons();
    }

    private void ShowHistoryButtons()
    {
        // Back is possible from any entry but the first, Forward from any but the last.
        _back.Enabled = _historyAt > 0;
        _forward.Enabled = _historyAt < _history.Count - 1;
    }

    private void GoUp()
    {
        // Nothing happens at a hive, which has no parent.
        if (_tree.SelectedPath?.Parent is { } parent) GoTo(parent);
    }

    private void ShowKey(RegPath path)
    {
        // Runs on each tree selection. It fills the values and uses up any pending value, records
        // the key in the history, and updates the address bar, the Up button, the search scope,
        // the explanation and the status line.
        _values.Show(path, _pendingValue);
        _pendingValue = null;
        if (!_stepping)
        {
            // A key equal to the current entry is not added twice. Visiting a new key drops the
            // Forward entries: with A, B, C and Back twice to A, going to D leaves A, D. Past 200
            // entries the oldest is dropped.
            if (_historyAt < 0 || !_history[_historyAt].Equals(path))
            {
                if (_historyAt < _history.Count - 1) _history.RemoveRange(_historyAt + 1, _history.Count - _historyAt - 1);
                _history.Add(path);
                if (_history.Count > 200) _history.RemoveAt(0);
                _historyAt = _history.Count - 1;
            }
        }
        ShowHistoryButtons();

        // Setting the address text here must not count as typing, so _navigating is raised around
        // it.
        _navigating = true;
        _address.Text = path.ToString();
        _navigating = false;
        _up.Enabled = !path.IsHive;

        _search.Places(path);
        Explain(path, _values.Selected);
        ShowWhere(path);
    }

    private void ShowWhere(RegPath path)
    {
        // A problem reported by the value list takes the status line in the warning color.
        // Otherwise the line shows the key's counts and last write time, with singular words for a
        // count of 1, as in "1 key, 3 values". A key that cannot be opened shows only its path,
        // and a RegistryException shows its message.
        _where.ForeColor = Ui.Text;
        if (_values.Problem is { } problem)
        {
            _where.Text = problem;
            _where.ForeColor = Ui.Bad;
            return;
        }
        try
        {
            using var key = RegKey.TryOpen(path, 131097u);
            if (key is null) { _where.Text = path.ToString(); return; }
            var info = key.Info();
            _where.Text = $"{path}    {info.SubKeys:N0} {(info.SubKeys == 1 ? "key" : "keys")}, {info.Values:N0} {(info.Values == 1 ? "value" : "values")}, last written {info.LastWritten.LocalDateTime:g}";
        }
        catch (RegistryException error) { _where.Text = error.Message; }
    }

    private void Explain(RegPath path, RegValue? value)
    {
        // Rebuilds the explanation pane from nothing, and does nothing while the pane is
        // collapsed. Each Part appends at the end with its own font and color by first moving an
        // empty selection to the end.
        if (_keySplit.Panel2Collapsed) return;
        var explanation = Explainer.ExplainKey(path);
        var box = _explain;
        box.SuspendLayout();
        box.Clear();
        void Part(string text, Font? font = null, Color? color = null)
        {
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.SelectionFont = font ?? Ui.BaseFont;
            box.SelectionColor = color ?? Ui.Text;
            box.AppendText(text);
        }

        var title = new Font(Ui.BaseFont.FontFamily, Ui.BaseFont.Size * 1.25f, FontStyle.Bold);
        var bold = new Font(Ui.BaseFont, FontStyle.Bold);

        // The value first, then the key it is in
        if (value is not null && (!value.IsDefault || value.Data.Length > 0))
        {
            // A value is described only when it is a named value, or a default value that holds
            // data; an empty default shows only the key.
            Part(value.ShownName, title, Ui.Accent);
            Part($"   {RegValue.TypeName(value.Type)}, {value.Data.Length:N0} bytes\n", color: Ui.Muted);
            if (Explainer.ValueAbout(path, value.Name) is { } aboutValue) Part(aboutValue + "\n");
            // The list's own reading of the value takes precedence over the explainer's. A reading
            // that starts with the warning sign is shown in the warning color.
            if ((_values.MeaningOf(value) ?? Explainer.Meaning(path, value)) is { } meaning)
            {
                Part("Means: ", bold); Part(meaning + "\n", color: meaning.StartsWith('⚠') ? Ui.Bad : Ui.Text);
            }
            // Multi-strings show their first 50 strings with an ellipsis line after them. Other
            // text is shown in full only when it spans several lines.
            if (value.Type == RegType.MultiString)
                Part(string.Join("\n", value.Strings.Take(50).Select(s => "  " + s)) + (value.Strings.Length > 50 ? "\n  ..." : "") + "\n", color: null, font: Ui.Mono);
            else if (value.IsText && value.Text.Contains('\n')) Part(value.Text + "\n", font: Ui.Mono);
            Part("\n");
        }

        Part(explanation.Title, title);
        Part("\n");
        if (explanation.Inside is { } inside) Part("Inside: " + inside + "\n", color: Ui.Muted);
        if (explanation.About.Length > 0) Part(explanation.About + "\n");
        Part("\n");
        foreach (var (label, text) in explanation.Facts)
        {
            Part(label + ": ", bold, Ui.Muted);
            Part(text + "\n");
        }
        if (explanation.KnownValues.Count > 0)
        {
            Part("\nIts values\n", bold);
            // At most 40 known values are listed.
            foreach (var (name, meaning) in explanation.KnownValues.Take(40))
            {
                Part(name, bold);
                Part("  " + meaning + "\n");
            }
        }
        // The caret goes back to the start, so the pane opens at the top.
        box.SelectionStart = 0;
        box.ScrollToCaret();
        box.ResumeLayout();
    }

    // ------------------------------------------------------------------ Changing the registry

    /// <summary>Runs the operations, refreshes what was changed, and says what went wrong.</summary>
    private bool Apply(IReadOnlyList<Operation> operations, string description, string? select = null)
    {
        // When any operation needs an administrator and this process is not one, nothing runs and
        // false is returned. The user may instead restart elevated, which carries the current
        // script.
        if (ChangeRunner.Refused(operations) is { Count: > 0 } refused && !Elevation.IsAdministrator)
        {
            if (Dialogs.Confirm(this, $"Windows lets only administrators change {refused[0]}.\r\n\r\nStart the program again as administrator?"))
                Elevate(null);
            return false;
        }
        var result = _runner.Run(operations, description);
        // The touched keys are refreshed whether or not the run succeeded.
        AfterChange(operations.Select(op => op.Key).ToList());
        // With select, the list is shown again on its key with that value picked; this is how a
        // new or renamed value ends up selected.
        if (select is not null) _values.Show(_values.Key!, select);
        if (!result.Succeeded)
            Dialogs.Error(this, result.Error ?? "The change could not be made.");
        return result.Succeeded;
    }

    private void AfterChange(IReadOnlyCollection<RegPath> keys)
    {
        // Each changed key's parent is reloaded, once per parent, so created, renamed and deleted
        // keys appear or disappear in the tree. A hive has no parent and reloads itself. Then the
        // values, explanation and status of the shown key are refreshed.
        foreach (var key in keys.Select(k => k.Parent ?? k).Distinct()) _tree.Reload(key);
        if (_tree.SelectedPath is { } shown)
        {
            _values.Reload();
            Explain(shown, _values.Selected);
            ShowWhere(shown);
        }
    }

    private void NewKey()
    {
        // Picks the first free name "New Key #n", compared without regard to case: with #1 and #2
        // taken, it uses #3. The new key is then revealed and put into rename, which goes through
        // RenameKey like any other rename.
        if (_tree.SelectedPath is not { } at) return;
        using var key = RegKey.TryOpen(at, 131097u);
        var existing = new HashSet<string>(key?.SubKeyNames() ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        var number = 1;
        while (existing.Contains($"New Key #{number}")) number++;
        var name = $"New Key #{number}";
        var created = at.Child(name);
        if (!Apply(new[] { new CreateKey(-1, created) }, "Made the key " + created.Short)) return;

        // The new key is selected, with its name open for editing
        var (node, exact) = _tree.Reveal(created);
        if (exact) _tree.Rename(node!);
    }

    private void NewValue(RegType type)
    {
        // The dialog builds the value. When one of that name already exists, compared without
        // regard to case, the user confirms the replacement; an empty default value does not count
        // as existing.
        if (_tree.SelectedPath is not { } key) return;
        using var dialog = new ValueDialog(key, null, newType: type);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result() is not { } value) return;
        if (_values.Values.Any(v => v.Name.Equals(value.Name, StringComparison.OrdinalIgnoreCase) && (!v.IsDefault || v.Data.Length > 0)))
        {
            if (!Dialogs.Confirm(this, key.Short + " has a value \"" + value.Name + "\" already. Replace it?")) return;
        }
        Apply(new[] { new SetValue(-1, key, value) }, "Made the value " + value.ShownName + " of " + key.Short, select: value.Name);
    }

    private void ModifyValue()
    {
        // A cancelled dialog, or a value left the same, runs nothing.
        if (_values.Key is not { } key || _values.Selected is not { } value) return;
        using var dialog = new ValueDialog(key, value);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result() is not { } changed || changed.SameAs(value)) return;
        Apply(new[] { new SetValue(-1, key, changed) }, "Changed the value " + value.ShownName + " of " + key.Short, select: changed.Name);
    }

    private void Rename()
    {
        // F2 renames whatever has focus, a value in the list or the key in the tree; with neither
        // focused it does nothing.
        if (_values.Focused) RenameValue();
        else if (_tree.Focused && _tree.SelectedNode is { } node) _tree.Rename(node);
    }

    private void RenameValue()
    {
        // The default value has no name to change, so it cannot be renamed.
        if (_values.Selected is { IsDefault: false } value) _values.BeginRename(value);
    }

    private void RenameKey(RegPath path, string name)
    {
        // A backslash separates the keys of a path, so a name containing one is refused. After a
        // rename the tree goes to the new key under the same parent.
        if (name.Contains('\\')) { Dialogs.Error(this, "A key's name cannot have a backslash in it."); return; }
        if (Apply(new[] { new RenameKey(-1, path, name) }, "Renamed the key " + path.Short + " to " + name) && path.Parent is { } parent)
            GoTo(parent.Child(name));
    }

    private void Delete()
    {
        // The Delete item acts on whichever pane has focus, as the Delete key does.
        if (_values.Focused) DeleteValues();
        else if (_tree.Focused) DeleteKey();
    }

    private void DeleteKey()
    {
        // A hive cannot be deleted. The question says how much lies under the key, with singular
        // words for counts of 1, and names what the key is when the explainer knows it. After the
        // delete the parent is selected.
        if (_tree.SelectedPath is not { } path || path.IsHive) return;
        var below = "";
        using (var key = RegKey.TryOpen(path, 131097u))
        {
            if (key is not null)
            {
                var info = key.Info();
                if (info.SubKeys + info.Values > 0)
                    below = $" and everything in it ({info.SubKeys:N0} {(info.SubKeys == 1 ? "key" : "keys")} under it, {info.Values:N0} {(info.Values == 1 ? "value" : "values")} of its own)";
            }
        }
        var known = Explainer.Known(path);
        var inside = known is not null ? "\r\n\r\nIt is: " + known.Title + "." : "";
        if (!Dialogs.Confirm(this, $"Delete {path}{below}?{inside}\r\n\r\nIt is backed up first: Backups puts it back.", destructive: true)) return;
        if (Apply(new[] { new DeleteKey(-1, path) }, "Deleted the key " + path.Short) && path.Parent is { } parent)
            GoTo(parent);
    }

    private void DeleteValues()
    {
        if (_values.Key is not { } key) return;
        // Empty default values are left out, since there is nothing to delete; when none remain,
        // nothing is asked. All the selected values go into one Apply under one description.
        var selected = _values.SelectedValues.Where(v => !v.IsDefault || v.Data.Length > 0).ToList();
        if (selected.Count == 0) return;
        var what = selected.Count == 1 ? "the value " + selected[0].ShownName : $"these {selected.Count} values";
        if (!Dialogs.Confirm(this, $"Delete {what} of {key.Short}?\r\n\r\n{(selected.Count == 1 ? "It is" : "They are")} backed up first: Backups puts {(selected.Count == 1 ? "it" : "them")} back.",
                destructive: true)) return;
        var operations = new List<Operation>();
        operations.AddRange(selected.Select(v => new DeleteValue(-1, key, v.Name)));
        Apply(operations, selected.Count == 1 ? "Deleted the value " + selected[0].ShownName + " of " + key.Short : $"Deleted {selected.Count} values of {key.Short}");
    }

    private static void CopyText(string? text)
    {
        // Null or empty text leaves the clipboard as it was.
        if (!string.IsNullOrEmpty(text)) Clipboard.SetText(text);
    }

    private void CopyValues(string form)
    {
        // form chooses the output: "reg" gives a .reg file with its header and key line, "cmd" one
        // reg add line per value, and anything else PowerShell. Empty default values are skipped,
        // and each line ends with CRLF.
        if (_values.Key is not { } key) return;
        var selected = _values.SelectedValues.Where(v => !v.IsDefault || v.Data.Length > 0).ToList();
        if (selected.Count == 0) return;
        var text = new System.Text.StringBuilder();
        if (form == "reg")
        {
            text.Append("Windows Registry Editor Version 5.00\r\n\r\n[" + key + "]\r\n");
            foreach (var value in selected) text.Append(RegFile.ValueLine(value)).Append("\r\n");
        }
        else if (form == "cmd")
        {
            foreach (var value in selected) text.Append(CommandWriter.RegAdd(key, value)).Append("\r\n");
        }
        else
        {
            foreach (var value in selected) text.Append(CommandWriter.PowerShell(key, value)).Append("\r\n");
        }
        Clipboard.SetText(text.ToString());
    }

    private void Export(RegPath? path)
    {
        // Without a selected key the dialog starts at the root of HKEY_CURRENT_USER. The
        // delete-first choice is taken into the settings whether or not the export was confirmed.
        // The script reaches the Script tab only when the current one may be dropped.
        using var dialog = new ExportDialog(path ?? new RegPath(Hive.CurrentUser, ""), _settings.ExportDeleteFirst);
        var chosen = dialog.ShowDialog(this);
        _settings = _settings with { ExportDeleteFirst = dialog.DeleteFirst };
        if (chosen == DialogResult.OK && dialog.Script is { } text)
        {
            _tabs.SelectedTab = _scriptTab;
            if (_script.AskToKeep()) _script.Show(text, title: "Export");
        }
    }

    private void EditAsScript()
    {
        // Writes the key and everything under it as .reg text. A hive asks first, since it is
        // large. The wait cursor is reset in finally, on success and on error alike.
        if (_tree.SelectedPath is not { } path) return;
        if (path.IsHive && !Dialogs.Confirm(this, $"All of {path} as a script is very long, and slow to color. Go on?")) return;
        Cursor = Cursors.WaitCursor;
        string text;
        try
        {
            using var writer = new StringWriter();
            RegFile.WriteHeader(writer);
            RegFile.WriteTree(writer, path, deleteFirst: false);
            text = writer.ToString();
        }
        catch (RegistryException error) { Dialogs.Error(this, error.Message); return; }
        finally { Cursor = Cursors.Default; }
        _tabs.SelectedTab = _scriptTab;
        if (_script.AskToKeep()) _script.Show(text, title: path.Name + " as a script");
    }

    private void PasteScript()
    {
        // Only text from the clipboard is taken; the Script tab is selected even when the
        // clipboard holds none.
        _tabs.SelectedTab = _scriptTab;
        if (Clipboard.ContainsText() && _script.AskToKeep()) _script.Show(Clipboard.GetText(), title: "Pasted script");
    }

    private void OpenScriptFile(string file)
    {
        _tabs.SelectedTab = _scriptTab;
        if (_script.AskToKeep()) _script.OpenFile(file);
    }

    private void FillRecent()
    {
        // Rebuilt each time the File menu opens. Recent files no longer on disk are not listed,
        // and the item is disabled when none remain.
        _recent.DropDownItems.Clear();
        foreach (var file in _settings.RecentFiles.Where(File.Exists))
        {
            var path = file;
            _recent.DropDownItems.Add(new ToolStripMenuItem(path, null, (_, _) => OpenScriptFile(path)));
        }
        _recent.Enabled = _recent.DropDownItems.Count > 0;
    }

    private void FocusSearch() => FocusSearch(null);

    /// <summary>Opens the search page, optionally somewhere in the registry.</summary>
    private void FocusSearch(RegPath? under)
    {
        _tabs.SelectedTab = _searchTab;
        if (under is not null) _search.Under(under);
        _search.FocusText();
    }

    // ------------------------------------------------------------------ Favorites

    private void FillFavorites()
    {
        // Rebuilt each time the menu opens and after a favorite is added: Add, a Remove submenu
        // with one item per favorite, then the favorites themselves. Removing keeps each favorite
        // that does not equal the chosen one and saves the settings. A favorite's path is parsed
        // again on click, and one that does not parse is ignored.
        _favorites.DropDownItems.Clear();
        _favorites.DropDownItems.Add(Item("&Add this key...", Keys.Control | Keys.D, AddFavorite));
        var remove = new ToolStripMenuItem("&Remove");
        foreach (var favorite in _settings.Favorites)
        {
            var gone = favorite;
            remove.DropDownItems.Add(new ToolStripMenuItem(gone.Name, null, (_, _) =>
            {
                _settings = _settings with { Favorites = _settings.Favorites.Where(f => f != gone).ToList() };
                SaveSettings();
            }));
        }
        remove.Enabled = _settings.Favorites.Count > 0;
        _favorites.DropDownItems.Add(remove);
        if (_settings.Favorites.Count > 0) _favorites.DropDownItems.Add(new ToolStripSeparator());
        foreach (var favorite in _settings.Favorites)
        {
            var path = favorite.Path;
            _favorites.DropDownItems.Add(new ToolStripMenuItem(favorite.Name, null,
                (_, _) => { if (RegPath.TryParse(path, out var parsed)) GoTo(parsed); }) { ToolTipText = favorite.Path });
        }
    }

    private void AddFavorite()
    {
        // Offers the name that FavoriteName suggests. An empty or cancelled prompt adds nothing;
        // otherwise the favorite is appended at the end.
        if (_tree.SelectedPath is not { } path) return;
        var name = Dialogs.Prompt(this, "Add to favorites", "Name:", FavoriteName(path));
        if (name is not { Length: > 0 }) return;
        _settings = _settings with { Favorites = _settings.Favorites.Concat(new[] { new Favorite(name, path.ToString()) }).ToList() };
        SaveSettings();
        FillFavorites();
    }

    /// <summary>
    /// The tree's own name for the key comes first, then the explainer's title, then the last part
    /// of the path.
    /// </summary>
    internal string FavoriteName(RegPath path) => _tree.NameOf(path) ?? Explainer.Known(path)?.Title ?? path.Name;

    private void RefreshAll()
    {
        // F5 on the Backups tab reloads only the backups. Elsewhere an expanded node is filled
        // again and its parent reloaded, so the node itself is current, and AfterChange with no
        // keys refreshes the values, explanation and status.
        if (ReferenceEquals(_tabs.SelectedTab, _backupsTab))
        {
            _backupsPage.Reload();
            return;
        }
        if (_tree.SelectedNode is { } node)
        {
            if (node.IsExpanded) _tree.Fill(node);
            if (node.Parent?.Tag is RegPath parent) _tree.Reload(parent);
        }
        AfterChange(Array.Empty<RegPath>());
    }

    private void Theme(string theme)
    {
        // Choosing the theme already set does nothing. The new theme is saved before the question,
        // so it applies at the next start even if the user declines to restart now; a restart
        // carries an unsaved script.
        if (theme == _settings.Theme) return;
        _settings = _settings with { Theme = theme };
        SaveSettings();
        if (Dialogs.Confirm(this, "The colors change when the program starts again. Start it again now?"))
            Restart(elevated: false, script: Unsaved ? _script.Content : null);
    }

    // ------------------------------------------------------------------ Starting again

    private void Elevate(string? script)
    {
        // With no script given, the current script is carried when it holds anything besides white
        // space.
        script ??= _script.Content.Trim().Length > 0 ? _script.Content : null;
        Restart(elevated: true, script);
    }

    /// <summary>Starts the program again (as administrator, or merely fresh) with the same view of the registry.</summary>
    private void Restart(bool elevated, string? script)
    {
        // The new process gets the data folder, the selected key with --open and a carried script
        // with --script; each argument is quoted by Quote.
        var arguments = new List<string> { "--data", _directory };
        if (_tree.SelectedPath is { } path) arguments.AddRange(new[] { "--open", path.ToString() });
        if (script is not null)
        {
            // The script is carried over in a file of its own, which the program then takes over
            var folder = Path.Combine(_directory, "scripts");
            Directory.CreateDirectory(folder);
            // Each carried script gets a new GUID as its name, so one restart's file does not
            // clash with another's.
            var file = Path.Combine(folder, $"carried-{Guid.NewGuid():N}.reg");
            File.WriteAllText(file, script, RegFile.FileEncoding);
            arguments.AddRange(new[] { "--script", file });
        }
        try
        {
            // The verb runas asks Windows to start the program elevated; an empty verb starts it
            // normally through the shell.
            using var started = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Arguments = string.Join(" ", arguments.Select(Quote)),
                Verb = elevated ? "runas" : "",
            });
        }
        catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == 1223) { return; }  // Cancelled by the user
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Dialogs.Error(this, "The program could not be started again: " + error.Message);
            return;
        }
        // This window closes only after the new process has started; each failure above returns
        // with the window still open.
        SavePlacement();
        _script.Show("", title: "New script");   // Nothing to ask about; the carried file belongs to the new copy
        Close();
    }

    private static string Quote(string argument)
    {
        // Quotes an argument for the Windows command line. An argument with no white space and no
        // quote passes unchanged. Otherwise backslashes before a quote are doubled plus one, and
        // trailing backslashes are doubled before the closing quote: C:\a b\ becomes "C:\a b\\",
        // a"b becomes "a\"b", and an empty argument becomes "".
        if (argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"')) return argument;
        var result = new System.Text.StringBuilder("\"");
        var slashes = 0;
        foreach (var c in argument)
        {
            // Backslashes are only counted here, because how many to write depends on the
            // character that follows them.
            if (c == '\\') { slashes++; continue; }
            result.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
            slashes = 0;
        }
        return result.Append('\\', slashes * 2).Append('"').ToString();
    }

    // ------------------------------------------------------------------ Menus, toolbar

    private void BuildMenu()
    {
        // Builds the File, Edit, View, Go, Favorites and Help menus. Shortcuts are set through
        // Item, and the File and Favorites drop-downs are refilled each time they open.
        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.Add(Item("&Open a script...", Keys.Control | Keys.O, () => { _tabs.SelectedTab = _scriptTab; _script.OpenFile(); }));
        file.DropDownItems.Add(_recent);
        file.DropDownItems.Add(Item("&Paste a script", Keys.Control | Keys.Shift | Keys.V, PasteScript));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Item("&Export...", Keys.Control | Keys.E, () => Export(_tree.SelectedPath)));
        // Backups from the menu reloads the page even when it is not stale.
        file.DropDownItems.Add(Item("&Backups", Keys.Control | Keys.B, () => { _tabs.SelectedTab = _backupsTab; _backupsPage.Reload(); }));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Item("Restart as &administrator", 0, () => Elevate(null)));
        file.DropDownItems.Add(new ToolStripSeparator());
        // Exit calls Close, so it passes through the same FormClosing question as the window's
        // close button.
        file.DropDownItems.Add(Item("E&xit", Keys.Alt | Keys.F4, Close));
        file.DropDownOpening += (_, _) => FillRecent();

        var edit = new ToolStripMenuItem("&Edit");
        var newItem = new ToolStripMenuItem("&New");
        FillNew(newItem.DropDownItems);
        edit.DropDownItems.Add(newItem);
        edit.DropDownItems.Add(Item("&Modify...", 0, ModifyValue));
        edit.DropDownItems.Add(Item("&Rename", Keys.F2, Rename));
        // Delete gets only a displayed shortcut. The Delete key itself is handled by the KeyDown
        // handlers of the tree and the list.
        edit.DropDownItems.Add(Item("&Delete", 0, Delete, "Del"));
        edit.DropDownItems.Add(new ToolStripSeparator());
        var copy = new ToolStripMenuItem("&Copy");
        FillCopy(copy.DropDownItems);
        edit.DropDownItems.Add(copy);
        edit.DropDownItems.Add(Item("Edit the key as a &script", Keys.Control | Keys.Shift | Keys.E, EditAsScript));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(Item("&Find...", Keys.Control | Keys.F, () => FocusSearch()));
        edit.DropDownItems.Add(Item("Find under this &key...", Keys.Control | Keys.Shift | Keys.F, () => FocusSearch(_tree.SelectedPath)));

        var view = new ToolStripMenuItem("&View");
        _showExplanation.Checked = _settings.ShowExplanation;
        _showExplanation.CheckedChanged += (_, _) => ShowExplanationPane(_showExplanation.Checked);
        view.DropDownItems.Add(_showExplanation);
        var colors = new ToolStripMenuItem("&Colors");
        // The theme items are checked from the settings when the menu is built. They are not
        // updated after a choice, since the theme applies at the next start.
        foreach (var (name, text) in new[] { ("system", "As &Windows is set"), ("light", "&Light"), ("dark", "&Dark") })
        {
            var item = new ToolStripMenuItem(text) { Checked = _settings.Theme == name };
            item.Click += (_, _) => Theme(name);
            colors.DropDownItems.Add(item);
        }
        view.DropDownItems.Add(colors);
        view.DropDownItems.Add(new ToolStripSeparator());
        view.DropDownItems.Add(Item("&Refresh", Keys.F5, RefreshAll));

        var go = new ToolStripMenuItem("&Go");
        go.DropDownItems.Add(Item("&Back", Keys.Alt | Keys.Left, () => Step(-1)));
        go.DropDownItems.Add(Item("&Forward", Keys.Alt | Keys.Right, () => Step(1)));
        go.DropDownItems.Add(Item("&Up", Keys.Alt | Keys.Up, GoUp));
        go.DropDownItems.Add(Item("&Address bar", Keys.Control | Keys.L, () => { _address.Focus(); _address.SelectAll(); }));
        go.DropDownItems.Add(new ToolStripSeparator());
        foreach (var (title, key) in Places)
        {
            // Empty titles in Places become separators.
            if (title.Length == 0) { go.DropDownItems.Add(new ToolStripSeparator()); continue; }
            var path = key;
            go.DropDownItems.Add(new ToolStripMenuItem(title, null, (_, _) => GoTo(RegPath.Parse(path), tell: true)) { ToolTipText = path });
        }

        _favorites.DropDownOpening += (_, _) => FillFavorites();
        FillFavorites();

        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.Add(Item("The &command line", 0, () => Dialogs.Info(this, CommandLine.Help)));
        help.DropDownItems.Add(Item("Open the &data folder", 0, () =>
        {
            Directory.CreateDirectory(_directory);
            Ui.Open(_directory);
        }));
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add(Item("License a&greement", 0, () => ShowText(Reg.Licensing.LicenseAgreement.Text)));
        help.DropDownItems.Add(Item("&Third-party notices", 0, () => ShowText(Reg.Licensing.LicenseAgreement.ThirdParty)));
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add(Item("&About Welradex Registry", 0, ShowAbout));

        _menu.Items.AddRange(new ToolStripItem[] { file, edit, view, go, _favorites, help });
    }

    private void ShowText(Welradex.Licensing.LegalText text)
    {
        using var window = new TextDialog(text.Title, text.ToPlainText(88));
        window.ShowDialog(this);
    }

    private static ToolStripMenuItem Item(string text, Keys keys, Action action, string? shown = null)
    {
        // Keys of 0 (Keys.None) sets no shortcut; shown only changes the text displayed beside the
        // item.
        var item = new ToolStripMenuItem(text, null, (_, _) => action());
        if (keys != Keys.None) item.ShortcutKeys = keys;
        if (shown is not null) item.ShortcutKeyDisplayString = shown;
        return item;
    }

    private void FillNew(ToolStripItemCollection items)
    {
        // Used for the Edit menu, the key menu and the value menu alike: an item for a new key,
        // then one item per value type, each calling NewValue with its type.
        items.Add(new ToolStripMenuItem("&Key", null, (_, _) => NewKey()));
        items.Add(new ToolStripSeparator());
        foreach (var (text, type) in new[]
        {
            ("&String value (REG_SZ)", RegType.String), ("&Expandable string value (REG_EXPAND_SZ)", RegType.ExpandString),
            ("&Multi-string value (REG_MULTI_SZ)", RegType.MultiString), ("&DWORD (32-bit) value", RegType.DWord),
            ("&QWORD (64-bit) value", RegType.QWord), ("&Binary value", RegType.Binary)
        })
        {
            var made = type;
            items.Add(new ToolStripMenuItem(text, null, (_, _) => NewValue(made)));
        }
    }

    private void FillCopy(ToolStripItemCollection items)
    {
        // Ctrl+Shift+C copies the full HKEY_ path; CopyText does nothing when no key is selected.
        items.Add(new ToolStripMenuItem("The key's path (HKEY_...)", null, (_, _) => CopyText(_tree.SelectedPath?.ToString())) { ShortcutKeys = Keys.Control | Keys.Shift | Keys.C });
        items.Add(new ToolStripMenuItem("The key's short path (HKLM\\...)", null, (_, _) => CopyText(_tree.SelectedPath?.Short)));
        items.Add(new ToolStripMenuItem("The key's PowerShell path (HKLM:\\...)", null, (_, _) => CopyText(_tree.SelectedPath?.PowerShell)));
        items.Add(new ToolStripSeparator());
        items.Add(new ToolStripMenuItem("The values selected, as a .reg file", null, (_, _) => CopyValues("reg")));
        items.Add(new ToolStripMenuItem("The values selected, as reg add commands", null, (_, _) => CopyValues("cmd")));
        items.Add(new ToolStripMenuItem("The values selected, as PowerShell", null, (_, _) => CopyValues("ps")));
    }

    private void BuildToolbar()
    {
        _back.Click += (_, _) => Step(-1);
        _forward.Click += (_, _) => Step(1);
        _up.Click += (_, _) => GoUp();

        // Enter is taken as typed: under Mono the list of suggestions, while open, keeps its KeyDown.
        _address.KeyPress += (_, e) =>
        {
            if (e.KeyChar == '\r') { GoToTyped(); e.Handled = true; }
        };
        // Picking an entry from the address history goes there, unless the code itself is changing
        // the items or the text.
        _address.SelectedIndexChanged += (_, _) => { if (_address.SelectedItem is string item && !_navigating) GoToTyped(item); };
        _address.ComboBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _address.ComboBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
        // Each text update asks Suggest for the keys one level below what has been typed.
        _address.TextUpdate += (_, _) => Suggest();
        _quick.KeyDown += (_, e) =>
        {
            // Enter with text searches at once on the Search tab; SuppressKeyPress keeps the key
            // from reaching the box as a character.
            if (e.KeyCode == Keys.Enter && _quick.Text.Length > 0)
            {
                _tabs.SelectedTab = _searchTab;
                _search.Find(_quick.Text);
                e.SuppressKeyPress = true;
            }
        };
        var search = new ToolStripButton("Search") { ToolTipText = "Search the registry for what is typed beside it (Enter)" };
        // The button searches for the box's text, or with an empty box only focuses the search
        // page's own field.
        search.Click += (_, _) => { _tabs.SelectedTab = _searchTab; if (_quick.Text.Length > 0) _search.Find(_quick.Text); else _search.FocusText(); };

        _toolbar.Items.AddRange(new ToolStripItem[] { _back, _forward, _up, new ToolStripSeparator(), _address, new ToolStripSeparator(), _quick, search });
        _toolbar.Resize += (_, _) => SizeAddress();
        foreach (var item in _settings.History) _address.Items.Add(item);
    }

    /// <summary>The path box takes what the toolbar has left, so that the search box beside it stays on screen.</summary>
    private void SizeAddress()
    {
        // Every other item's width and margins are subtracted from the toolbar's width, along with
        // a small scaled allowance, and the box never drops below 200 pixels. For a 1000-pixel
        // toolbar with 400 taken by the rest, and Ui.Px(24) giving 24, the box gets 576.
        var others = _toolbar.Items.Cast<ToolStripItem>().Where(i => i != _address).Sum(i => i.Width + i.Margin.Horizontal);
        _address.Width = Math.Max(200, _toolbar.ClientSize.Width - others - Ui.Px(24));
    }

    private void BuildPanes()
    {
        // The tree goes on the left and the tabs on the right; the Key tab splits the value list
        // above the explanation panel.
        _split.Panel1.Controls.Add(_tree);

        _keySplit.Panel1.Controls.Add(_values);
        var explainPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 6, 8, 4), BackColor = Ui.Surface };
        _explain.BackColor = Ui.Surface;
        _explain.ForeColor = Ui.Text;
        explainPanel.Controls.Add(_explain);
        _keySplit.Panel2.Controls.Add(explainPanel);
        _keyTab.Controls.Add(_keySplit);

        _searchTab.Controls.Add(_search);
        _scriptTab.Controls.Add(_script);
        _backupsTab.Controls.Add(_backupsPage);

        _tabs.TabPages.AddRange(new[] { _keyTab, _searchTab, _scriptTab, _backupsTab });
        _split.Panel2.Controls.Add(_tabs);

        // The tree's menu
        _keyMenu.Items.Add(new ToolStripMenuItem("Expand", null, (_, _) => _tree.SelectedNode?.Expand()));
        var keyNew = new ToolStripMenuItem("New");
        FillNew(keyNew.DropDownItems);
        _keyMenu.Items.Add(keyNew);
        _keyMenu.Items.Add(new ToolStripMenuItem("Find under this key...", null, (_, _) => FocusSearch(_tree.SelectedPath)));
        _keyMenu.Items.Add(new ToolStripSeparator());
        _keyMenu.Items.Add(new ToolStripMenuItem("Rename", null, (_, _) => { if (_tree.SelectedNode is { } node) _tree.Rename(node); }));
        _keyMenu.Items.Add(new ToolStripMenuItem("Delete", null, (_, _) => DeleteKey()));
        _keyMenu.Items.Add(new ToolStripSeparator());
        _keyMenu.Items.Add(new ToolStripMenuItem("Export...", null, (_, _) => Export(_tree.SelectedPath)));
        _keyMenu.Items.Add(new ToolStripMenuItem("Edit as a script", null, (_, _) => EditAsScript()));
        _keyMenu.Items.Add(new ToolStripMenuItem("Add to favorites...", null, (_, _) => AddFavorite()));
        var keyCopy = new ToolStripMenuItem("Copy");
        keyCopy.DropDownItems.Add("Path (HKEY_...)", null, (_, _) => CopyText(_tree.SelectedPath?.ToString()));
        keyCopy.DropDownItems.Add("Short path (HKLM\\...)", null, (_, _) => CopyText(_tree.SelectedPath?.Short));
        keyCopy.DropDownItems.Add("PowerShell path (HKLM:\\...)", null, (_, _) => CopyText(_tree.SelectedPath?.PowerShell));
        keyCopy.DropDownItems.Add("Name", null, (_, _) => CopyText(_tree.SelectedPath?.Name));
        _keyMenu.Items.Add(keyCopy);
        _tree.ContextMenuStrip = _keyMenu;

        // Right-clicking a node selects it first, so that the menu is for it
        _tree.NodeMouseClick += (_, e) => { if (e.Button == MouseButtons.Right) _tree.SelectedNode = e.Node; };

        // The values' menu
        _valueMenu.Items.Add(new ToolStripMenuItem("Modify...", null, (_, _) => ModifyValue()) { Font = new Font(Ui.BaseFont, FontStyle.Bold) });
        var valueNew = new ToolStripMenuItem("New");
        FillNew(valueNew.DropDownItems);
        _valueMenu.Items.Add(valueNew);
        _valueMenu.Items.Add(new ToolStripSeparator());
        _valueMenu.Items.Add(new ToolStripMenuItem("Rename", null, (_, _) => RenameValue()));
        _valueMenu.Items.Add(new ToolStripMenuItem("Delete", null, (_, _) => DeleteValues()));
        _valueMenu.Items.Add(new ToolStripSeparator());
        _valueMenu.Items.Add(new ToolStripMenuItem("Copy the name", null, (_, _) => CopyText(_values.Selected?.Name)));
        // Copy the data gives text values as text, multi-strings one per line, and anything else
        // as the list displays it.
        _valueMenu.Items.Add(new ToolStripMenuItem("Copy the data", null, (_, _) => CopyText(_values.Selected is { } v ? v.IsText ? v.Text : v.Type == RegType.MultiString ? string.Join("\r\n", v.Strings) : v.Display : null)));
        _valueMenu.Items.Add(new ToolStripMenuItem("Copy as .reg", null, (_, _) => CopyValues("reg")));
        _valueMenu.Items.Add(new ToolStripMenuItem("Copy as reg add", null, (_, _) => CopyValues("cmd")));
        _valueMenu.Items.Add(new ToolStripMenuItem("Copy as PowerShell", null, (_, _) => CopyValues("ps")));
        _values.ContextMenuStrip = _valueMenu;
        _valueMenu.Opening += (_, _) =>
        {
            // With nothing selected, only the part of the menu that does not need a value
            var some = _values.Selected is not null;
            // Separators are not menu items and are left alone. New stays enabled because it does
            // not need a selected value.
            foreach (ToolStripItem item in _valueMenu.Items)
                if (item is ToolStripMenuItem menu && item.Text != "New")
                    menu.Enabled = some;
        };
    }

    private void BuildStatus()
    {
        // The administrator label is set once at start, since elevation changes only by starting
        // again. Clicking it restarts elevated only when the program is not already running as
        // administrator.
        _admin.Text = Elevation.IsAdministrator ? "Administrator" : "Not administrator (click to restart as administrator)";
        _admin.ToolTipText = Elevation.IsAdministrator ? "Changes to HKEY_LOCAL_MACHINE are allowed" : "Click to start the program again as administrator";
        _admin.Click += (_, _) => { if (!Elevation.IsAdministrator) Elevate(null); };
        _status.Items.AddRange(new ToolStripItem[] { _where, _admin });
    }
}
