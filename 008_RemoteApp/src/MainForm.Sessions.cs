using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Remote.Licensing;
using Remote.Scripting;
using Remote.Sessions;
using Remote.Ssh;

namespace Remote.App;

internal sealed partial class MainForm : Form
{
    /// <summary>Edit opens every setting at once: where and who it dials, the tunnel behind it, and the
    /// files half's folders. A session that is already open keeps its connection: its tabs take the
    /// new name, and the memory that no longer fits the new details is forgotten.</summary>
    private void EditSession(SessionProfile? session)
    {
        if (session is null) return;
        if (session.Protocol == SessionProtocol.Link)
        {
            using var form = new RemoteHostDialog(_services, session, isNew: false);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                _services.Sessions.Save(form.Result);
                // Open tabs are matched by Id, not by name, so a rename still reaches them. Their
                // connection is left as it is.
                foreach (var tab in _tabs.Tabs.Where(t => t.Profile.Id == session.Id)) tab.Rename(form.Result.DisplayName);
            }
            return;
        }
        if (session.DatabaseKind is not null)
        {
            using var form = new DatabaseDialog(_services, session, isNew: false);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                _services.Sessions.Save(form.Result);
                foreach (var tab in _tabs.Tabs.Where(t => t.Profile.Id == session.Id)) tab.Rename(form.Result.DisplayName);
            }
            return;
        }
        using var editor = session.IsEditor ? new EditorDialog(_services, session, isNew: false) : null;
        using var dialog = editor is null ? new SessionDialog(_services, session, isNew: false) : null;
        // Exactly one of editor and dialog is non-null, chosen by IsEditor. A using declaration
        // accepts null, so the unused one costs nothing.
        if ((editor ?? (Form)dialog!).ShowDialog(this) == DialogResult.OK)
        {
            var changed = editor?.Result ?? dialog!.Result;
            _services.Sessions.Save(changed);
            foreach (var tab in _tabs.Tabs.Where(t => t.Profile.Id == session.Id)) tab.Rename(changed.DisplayName);
            // Moving the tunnel makes the remembered remote state point at the wrong route, so
            // only that part is cleared. Unrelated memory stays.
            if (changed.TunnelThrough != session.TunnelThrough)
                _services.Memory.Update(changed.Id, m => m with { Remote = null });
            // Any change to the files user or either directory makes the remembered files and
            // transfer positions meaningless. All five are cleared together so none is left
            // pointing into the old folders.
            if (changed.FilesUser != session.FilesUser || changed.RemoteDirectory != session.RemoteDirectory
                || changed.LocalDirectory != session.LocalDirectory)
                _services.Memory.Update(changed.Id, m => m with
                {
                    FilesPath = null, FilesFolder = null, FilesColumns = null,
                    TransferPath = null, TransferPanel = null,
                });
        }
    }

    /// <summary>The kind a headless duplicate takes when the session offers several, because there is
    /// no one to answer the picker. Unset, the copy keeps the session's own kind.</summary>
    internal SessionProtocol? HeadlessDuplicateAs { get; set; }

    private void DuplicateSession(SessionProfile session)
    {
        var kinds = _services.Sessions.DuplicateKinds(session);
        // With only one kind there is no choice to make. The session is duplicated as it is, and
        // its notes are copied onto the new Id.
        if (kinds.Count == 1)
        {
            _services.Notes.Copy(session.Id, _services.Sessions.Duplicate(session).Id);
            return;
        }
        // Headless, neither the picker nor the edit dialog can be answered, so the draft is saved
        // untouched.
        if (Dialogs.Headless)
        {
            _services.Sessions.Save(_services.Sessions.Draft(session, HeadlessDuplicateAs ?? session.Protocol));
            return;
        }
        using var picker = new ConnectionKindDialog(_services, session, kinds);
        if (picker.ShowDialog(this) != DialogResult.OK) return;

        // The same dialogs an added session opens through, so a copy has exactly what a new session has.
        var draft = _services.Sessions.Draft(session, picker.Kind);
        using var editor = draft.IsEditor ? new EditorDialog(_services, draft, isNew: true) : null;
        using var dialog = editor is null ? new SessionDialog(_services, draft, isNew: true) : null;
        // Only the dialog's result is saved, so cancelling it leaves no copy behind.
        if ((editor ?? (Form)dialog!).ShowDialog(this) == DialogResult.OK)
            _services.Sessions.Save(editor?.Result ?? dialog!.Result);
    }

    private void DeleteChosen(object chosen)
    {
        if (chosen is SessionProfile session)
        {
            if (Dialogs.Confirm(this, "Delete the session " + session.DisplayName + "?"))
                _services.Sessions.Delete(session.Id);
        }
        else if (chosen is string folder)
        {
            // Deleting a folder moves its sessions up a level rather than losing them, so it is
            // not asked as destructive.
            if (Dialogs.Confirm(this, "Delete the folder " + folder + "? Its sessions move up a level.", danger: false))
                _services.Sessions.DeleteFolder(folder);
        }
    }

    /// <summary>One question and one answer, the box it is asked in. Null when it is left empty or
    /// cancelled; the caller decides what each means.</summary>
    private string? Ask(string title, string prompt, string value)
    {
        using var dialog = new AnswersDialog(title, "", [new SshPrompt(prompt, true)]);
        // The dialog is built from prompts only, so the starting value goes straight into its
        // first text box.
        dialog.Controls.OfType<TextBox>().First().Text = value;
        // Surrounding spaces are trimmed first, then slashes. An answer of " / " therefore gives
        // null, like an empty box or a cancel.
        return dialog.ShowDialog(this) == DialogResult.OK
            && dialog.Answers[0].Trim().Trim('/') is { Length: > 0 } name ? name : null;
    }

    private void NewFolder(object? chosen)
    {
        // A folder is used as it is, a session gives its own folder, and anything else means the
        // top level. With "a/b" and the answer "c", the new folder is "a/b/c".
        var inside = chosen switch { string f => f, SessionProfile p => p.Folder ?? "", _ => "" };
        // A null answer adds nothing.
        if (Ask("New folder", "Name of the folder:", "") is string name)
            _services.Sessions.AddFolder(inside.Length > 0 ? inside + "/" + name : name);
    }

    /// <summary>Asks what kind of connection first, then opens the dialog for that kind: a remote host,
    /// a database and an editor each have their own, every other kind the session dialog.</summary>
    private void NewSession(string folder, SessionProfile? beside = null)
    {
        using var picker = new ConnectionKindDialog(_services, SessionProtocol.Ssh);
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        var protocol = picker.Kind;
        // A null folder is stored as the empty top level.
        var draft = new SessionProfile { Folder = folder ?? "", Protocol = protocol };
        if (protocol == SessionProtocol.Link)
        {
            using var dialog = new RemoteHostDialog(_services, draft, isNew: true);
            if (dialog.ShowDialog(this) == DialogResult.OK) _services.Sessions.Save(dialog.Result);
            return;
        }
        if (draft.DatabaseKind is not null)
        {
            using var dialog = new DatabaseDialog(_services, draft, isNew: true);
            if (dialog.ShowDialog(this) == DialogResult.OK) _services.Sessions.Save(dialog.Result);
            return;
        }
        if (draft.IsEditor)
        {
            // Tunnels through the SSH session it is added under, unless that one is temporary.
            var beneath = beside ?? _tree.SelectedNode?.Tag as SessionProfile;
            // The session needs to be SSH and not temporary to become the tunnel. Otherwise the
            // editor is drafted with no tunnel.
            var tunnel = beneath is { Protocol: SessionProtocol.Ssh, Temporary: false } ssh ? ssh.Id : (Guid?)null;
            using var dialog = new EditorDialog(_services, draft with { TunnelThrough = tunnel }, isNew: true);
            if (dialog.ShowDialog(this) == DialogResult.OK) _services.Sessions.Save(dialog.Result);
            return;
        }
        // The session dialog starts with the local Windows user name in lower case.
        using var form = new SessionDialog(_services, draft with { Username = Environment.UserName.ToLowerInvariant() },
            quick: false, isNew: true);
        if (form.ShowDialog(this) == DialogResult.OK) _services.Sessions.Save(form.Result);
    }

    /// <summary>One connection asked on the spot: fill the dialog in and it opens in a tab like any
    /// other session.</summary>
    private void QuickConnect()
    {
        using var dialog = new SessionDialog(_services, new SessionProfile(), quick: true);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var session = dialog.Result;
        // The quick session is saved before opening, so its tab has a stored profile behind it
        // like any other session.
        _services.Sessions.Save(session);
        Open(session);
    }

    private void Import()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Import a Welradex backup",
            Filter = "Welradex backups (*.json)|*.json|All files|*.*",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var added = _services.Sessions.Import(File.ReadAllText(dialog.FileName));
            // The plural follows the count: 1 gives "1 session added", 3 gives "3 sessions added".
            Dialogs.Info(this, added > 0
                ? $"{added} session{(added == 1 ? "" : "s")} added. Passwords do not travel in an export: they are asked for, or saved again, here."
                : "The file holds no sessions that are not here already.");
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Dialogs.Warn(this, ex.Message);
        }
    }

    /// <summary>Zooms the open tab: a remote desktop its own way, else the console text of a session
    /// that has one.</summary>
    private void Zoom(int steps)
    {
        if (Current is RdpView rdp) rdp.Zoom(steps);
        else Terminal?.Zoom(steps);
    }

    /// <summary>Imports sessions from SecureCRT through its own dialog, then says how many came, how many
    /// were here already and how many brought a password.</summary>
    private void ImportFromSecureCrt()
    {
        using var dialog = new SecureCrtImportDialog(_services);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var (added, merged, withPassword) = dialog.Imported;
        Dialogs.Info(this, $"{added} session{(added == 1 ? "" : "s")} imported from SecureCRT, {withPassword} with {(withPassword == 1 ? "its" : "their")} password" +
            (merged > 0 ? $"; {merged} of them {(merged == 1 ? "was" : "were")} here already and {(merged == 1 ? "was" : "were")} brought up to date." : ".") +
            " The passwords are kept as Remote keeps every password: encrypted for this Windows user.");
    }

    private void Export()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Export a backup",
            Filter = "Welradex backups (*.json)|*.json",
            FileName = "welradex-remote-backup.json",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            File.WriteAllText(dialog.FileName, _services.Sessions.Export(_services.Sessions.All));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Warn(this, ex.Message);
        }
    }

    /// <summary>Opens an editor over the given SSH session: the oldest editor already tunnelled through
    /// it, else a new one drafted from it and saved, temporary when the session is.</summary>
    public SessionView OpenEditorOver(SessionProfile ssh)
    {
        // The oldest editor by CreatedAt wins, so repeated calls keep reaching the same editor.
        var editor = _services.Sessions.All
            .Where(session => session.IsEditor && session.TunnelThrough == ssh.Id)
            .OrderBy(session => session.CreatedAt).FirstOrDefault();
        if (editor is null)
        {
            // The new editor takes the session's Temporary flag, so it goes or stays together with
            // that session.
            editor = _services.Sessions.Draft(ssh, SessionProtocol.Editor) with { Temporary = ssh.Temporary };
            _services.Sessions.Save(editor);
        }
        return Open(editor)!;
    }

    public SessionView? Open(SessionProfile session, bool always = false, bool another = false)
    {
        // Unless a second tab is forced, an existing tab for the same Id is reused.
        if (!always)
        {
            var open = _tabs.Tabs.FirstOrDefault(t => t.Profile.Id == session.Id);
            if (open is not null)
            {
                _tabs.Select(open);
                // A disconnected tab reconnects. A connected SSH tab opens another terminal only
                // when asked for one.
                if (open.State == SessionState.Disconnected) open.ConnectAsync();
                else if (another && open is SshView ssh && open.IsConnected) ssh.NewTerminalAsync();
                return open;
            }
        }

        // A protocol this edition was not licensed for opens nothing, and says so:
        // the dialog offers yes, which is where the licensing is filled in.
        var refusal = _services.Licensed.Refusal(session);
        if (refusal is not null)
        {
            // With a user present, the refusal is asked as a yes/no question that leads to About.
            // Headless, it is only reported.
            if (!Dialogs.Headless && MessageBox.Show(this, refusal + "\r\n\r\nOpen Help, About for the license?",
                    "Welradex Remote", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                ShowAbout();
            else if (Dialogs.Headless) Dialogs.Info(this, refusal);
            return null;
        }
        SessionView view = session.Protocol switch
        {
            SessionProtocol.Rdp => new RdpView(_services, session),
            SessionProtocol.Vnc => new VncView(_services, session),
            SessionProtocol.Editor => new EditorView(_services, session),
            SessionProtocol.Link => new RemoteHostView(_services, session),
            _ when session.DatabaseKind is not null => Watched(new DatabaseView(_services, session)),
            _ => new SshView(_services, session),
        };
        // State is redrawn only for the tab on show, so a background tab's changes do not
        // overwrite the title bar.
        view.Changed += () => { if (view == Current) ShowState(); };
        _content.Controls.Add(view);
        _tabs.Add(view);
        // Connecting is posted rather than called, so it starts after the view has been added and
        // the current call has returned.
        BeginInvoke(new Action(() => view.ConnectAsync()));
        return view;
    }

    /// <summary>Closes a session's own tab, for a command that removes the session behind it.</summary>
    public void CloseTab(SessionView view) => Close(view);

    /// <summary>Closes one tab: confirms when its session is busy, since closing quietly tears the
    /// connection down with the work behind it.</summary>
    private void Close(SessionView view)
    {
        // An editor with unsaved files settles them asynchronously, and that path does its own
        // confirming and shutting.
        if (view is EditorView { Unsaved.Count: > 0 } editor)
        {
            _ = SettleThenCloseAsync(editor);
            return;
        }
        if (view is DatabaseView { Unsaved: { } edited })
        {
            if (Dialogs.Confirm(this, $"Close {view.Title} and lose {edited}?")) Shut(view);
            return;
        }
        // The question is asked only for a busy tab and only when ConfirmClose is on. Its wording
        // depends on what is running.
        if (view.Busy && _services.Settings.ConfirmClose
            && !Dialogs.Confirm(this,
                view is SshView { Files.HasActiveTransfers: true } ? view.Title + " has transfers under way. Close it and stop them?"
                : view is DatabaseView ? view.Title + " is running a statement. Close it?"
                : view.Title + " is connected. Close it?", danger: false))
            return;
        Shut(view);
    }

    /// <summary>Takes a tab away and releases it without asking: whatever needed asking has been
    /// asked already.</summary>
    private void Shut(SessionView view)
    {
        _tabs.Remove(view);
        _content.Controls.Remove(view);
        // Disconnecting runs off the UI thread, and Dispose is posted back to the form. The view
        // is therefore released on the UI thread, and only after its disconnect has finished.
        view.DisconnectAsync().ContinueWith(_ => Ui.Post(this, view.Dispose), TaskScheduler.Default);
    }

    /// <summary>The editor's own close: settle what it has open first, and only then ask whether to
    /// close under a transfer that did not stop.</summary>
    private async Task SettleThenCloseAsync(EditorView editor)
    {
        _tabs.Select(editor);
        // Settling may be refused, or the tab may have been closed while it waited. Either way
        // there is nothing left to shut.
        if (!await editor.SettleAsync() || !_tabs.Tabs.Contains(editor)) return;
        if (!editor.Busy || !_services.Settings.ConfirmClose
            || Dialogs.Confirm(this, editor.Title + " has transfers under way. Close it and stop them?", danger: false))
            Shut(editor);
    }

    /// <summary>The program's own close when editors hold unsaved files: each settles in turn, and the
    /// close goes ahead only once every one of them has.</summary>
    private async Task SettleThenExitAsync()
    {
        // The list is copied before the loop, since settling and selecting can change the tabs.
        // The first editor that does not settle stops the whole exit.
        foreach (var editor in _tabs.Tabs.OfType<EditorView>().Where(tab => tab.Unsaved.Count > 0).ToList())
        {
            _tabs.Select(editor);
            if (!await editor.SettleAsync()) return;
        }
        // This flag lets the next OnFormClosing pass the unsaved check once, instead of cancelling
        // again.
        _settled = true;
        Close();
    }

    private void ShowSelected()
    {
        var current = Current;
        _welcome.Visible = current is null;
        foreach (var tab in _tabs.Tabs) tab.Visible = tab == current;
        if (current is not null)
        {
            current.BringToFront();
            current.Focus();
        }
        ShowState();
    }

    private void ShowState()
    {
        var current = Current;
        Text = current is null ? "Welradex Remote" : current.Title + (current.Detail.Length > 0 ? " - " + current.Detail : "")
            + " - Welradex Remote";
        _state.Text = current is null ? "" : current.Profile.Target + "   " + current.Status
            + (current.Note.Length > 0 ? "   " + current.Note : "");
    }

    private void ShowAutomation()
    {
        // An automation window that is still alive is brought forward rather than opened a second
        // time.
        if (_automation is { IsDisposed: false } open)
        {
            open.Activate();
            return;
        }
        _automation = new AutomationForm(_services);
        _automation.Show(this);
    }

    private void RunScript(SessionProfile? saved, SshView? on = null)
    {
        // A saved session needs no open tab. Without one, the given SSH view is used, or else the
        // current tab if it is SSH.
        var open = saved is null ? on ?? Current as SshView : null;
        if (saved is null && open is not { IsConnected: true })
        {
            Dialogs.Info(this, "A script runs on an SSH session that is connected: open one first, or run it from a saved session's menu.");
            return;
        }
        // With no scripts, the automation window opens so one can be written.
        if (_services.Scripts.Names().Count == 0)
        {
            Dialogs.Info(this, "There is no script yet. Write one under Tools, Scripts and batches.");
            ShowAutomation();
            return;
        }
        var name = saved?.DisplayName ?? open!.Title;
        using var dialog = new PickScriptDialog(_services, name);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Script is not { } script) return;
        RunScript(saved, open, script)?.Show(this);
    }

    /// <summary>The run of a script on a saved or an open session, made but not shown, so the caller
    /// decides how it is shown.</summary>
    public RunForm? RunScript(SessionProfile? saved, SshView? open, string script)
    {
        string text;
        try { text = _services.Scripts.Read(script); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Warn(this, ex.Message);
            return null;
        }
        var name = saved?.DisplayName ?? open!.Title;
        var job = new ScriptJob
        {
            Profile = saved,
            Open = saved is null ? open!.Session : null,
            Server = name,
            ScriptName = script,
            ScriptText = text,
            Refusal = saved is null ? null : _services.Licensed.Refusal(saved),
        };
        return new RunForm(_services, script + " on " + name, [job], 1, false);
    }

    private void ShowLicenseState()
    {
        var entitlements = _services.License.Entitlements;
        var open = _services.Licensed;
        var note = _services.License.Current.Outdated is null ? "" : " (your license does not cover this version: Help, About)";
        // An unlimited licence shows only the tier name. Otherwise the line shows use against the
        // limit, for example "3 of 5 servers".
        _license.Text = entitlements.ServersUnlimited
            ? entitlements.TierName + " license"
            : $"{entitlements.TierName} license: {open.InService.Count} of {entitlements.Servers} servers{note}";
    }

    private void ShowAbout()
    {
        using (var about = new Welradex.About.AboutWindow(new RemoteAbout(this, _services))) about.ShowDialog(this);
        ShowLicenseState();
        RefreshTree();
        // A restart requested from inside About waits until the box has closed and the licence and
        // tree are refreshed. The flag is cleared first so it fires only once.
        if (_restartAfterAbout)
        {
            _restartAfterAbout = false;
            Relaunch();
        }
    }

    /// <summary>One legal notice, as plain text in its own box.</summary>
    private void ShowText(Welradex.Licensing.LegalText text)
    {
        using var dialog = new TextDialog(text.Title, text.ToPlainText());
        dialog.ShowDialog(this);
    }

    private void Preferences()
    {
        using var dialog = new PreferencesDialog(_services.Settings);
        if (dialog.ShowDialog(this) == DialogResult.OK) _services.Save(dialog.Result);
    }

    private void RestorePlacement()
    {
        var parts = _services.Settings.Window.Split(',');
        // The stored value must hold five parts with the first four integers, or it is ignored.
        // The fifth part is only compared with "1".
        if (parts.Length != 5 || !parts.Take(4).All(p => int.TryParse(p, out _))) return;
        var bounds = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
        // Only where a screen still is, so a second monitor that has gone cannot take the window off.
        if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds)) && bounds.Width >= 400 && bounds.Height >= 300)
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
        }
        if (parts[4] == "1") WindowState = FormWindowState.Maximized;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user waits for editors. Other reasons, such as a Windows shutdown,
        // go ahead.
        if (e.CloseReason == CloseReason.UserClosing && !_settled
            && _tabs.Tabs.OfType<EditorView>().Any(tab => tab.Unsaved.Count > 0))
        {
            e.Cancel = true;
            _ = SettleThenExitAsync();
            return;
        }
        // The flag is cleared on every pass that gets this far, so a later close asks again.
        _settled = false;
        if (e.CloseReason == CloseReason.UserClosing && !StartAgain && _services.Settings.ConfirmClose)
        {
            // Only busy tabs count: idle ones are not work to confirm leaving.
            var busy = _tabs.Tabs.Count(t => t.Busy);
            if (busy > 0 && !Dialogs.Confirm(this, $"{busy} session{(busy == 1 ? " is" : "s are")} connected. Close the program?", false))
            {
                e.Cancel = true;
                return;
            }
        }
        // When maximized or minimized, Bounds does not hold the normal size, so RestoreBounds is
        // saved instead. The fifth field records the maximized state.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _services.Save(_services.Settings with
        {
            Window = $"{bounds.Left},{bounds.Top},{bounds.Width},{bounds.Height},{(WindowState == FormWindowState.Maximized ? 1 : 0)}",
        });
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _housekeeping.Dispose();
            // The loop runs over a copy of the tab list, so disposing tabs cannot disturb the
            // enumeration.
            foreach (var tab in _tabs.Tabs.ToList()) tab.Dispose();
        }
        base.Dispose(disposing);
    }
}
