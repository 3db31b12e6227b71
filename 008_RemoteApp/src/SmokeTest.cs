/*
 * Runs one end-to-end pass over the window against a live test server. It checks which kind each
 * session window asks for and duplicates an SSH session as an editor. It then checks the file
 * pictures, watches remote folders as files appear, and steps through the open-with choice, the
 * editor tab's menu, renaming and saving on the server. It finishes with multi-caret typing and
 * the offer to rename a variable. Static headless switches such as `Dialogs.HeadlessAnswer`,
 * `form.HeadlessDuplicateAs` and `FileManagerPanel.HeadlessOpenWith` stand in for a user's
 * answers; each is set just before the step that needs it and cleared after. Later steps depend on
 * earlier ones: the connected terminal, the files saved on the server and the open editor tab.
 */
using System.Drawing;
using System.Windows.Forms;
using Remote.Editing;
using Remote.Files;
using Remote.Sessions;
using Remote.Ssh;

namespace Remote.App;

/// <summary>
/// Drives the window the way a user would: connects to a test server, looks at the real file
/// lists on it and edits its files. Asserts what is meant to be true.
/// </summary>
internal static partial class SmokeTest
{
    static async Task DuplicateTabsAsync(AppServices services, MainForm form, SessionProfile test)
    {
        // No server call carries its own cancellation; each wait is bounded only by the seconds
        // given to `WaitAsync`.
        var deadline = CancellationToken.None;
        // Every confirmation asked while headless is answered Yes until the tab is closed near the
        // end, where the answer is briefly switched to No.
        Dialogs.HeadlessAnswer = DialogResult.Yes;
        var tabs = form.TabsForTest;
        // The third argument is true only for the Quick Connect window, which is the one expected
        // to ask the kind; the saved profile's window must title itself with its own kind.
        using (var saved = new SessionDialog(services, test, false, false))
        using (var quick = new SessionDialog(services, new SessionProfile(), true, false))
            Check(!saved.AsksKind && saved.Text.StartsWith("SSH session: ", StringComparison.Ordinal) && quick.AsksKind,
                "a saved session's window shows its own kind's settings and does not ask the kind; Quick Connect does (" + saved.Text + ")");
        // With the fourth argument true and a VNC profile, the window is expected to come up
        // already of that kind, with its title and exactly the two pages General and Display.
        using (var chosen = new SessionDialog(services, new SessionProfile { Protocol = SessionProtocol.Vnc }, false, true))
            Check(!chosen.AsksKind && chosen.Text == "New VNC session" && string.Join(",", chosen.PageTitles) == "General,Display",
                $"a new session's window is of the kind that was chosen before it ({chosen.Text}: {string.Join(",", chosen.PageTitles)})");

        // For an SSH session the offered kinds are expected in the order SSH, Editor, with the
        // dialog's preselected kind being the session's own.
        var kinds = services.Sessions.DuplicateKinds(test);
        var asking = new ConnectionKindDialog(services, test, kinds);
        Check(string.Join(",", asking.Offered) == "SSH,Editor"
            && asking.Kind == SessionProtocol.Ssh, "Duplicate on an SSH session asks what the copy is to be: " + string.Join(", ", asking.Offered));
        // Editor is chosen before the picture is taken, so the screenshot shows a choice made.
        asking.Choose(SessionProtocol.Editor);
        await ShotDialogAsync(asking, "dialog-duplicate");

        // This answers the kind question at Duplicate without showing the window; it is cleared
        // after the copy is made, so later duplicates would ask again.
        form.HeadlessDuplicateAs = SessionProtocol.Editor;
        // Only an `SshView` carries the rest of the test; the session gets up to 15 seconds to
        // report Connected, and the method returns early otherwise.
        var opened = form.Open(test, false, false);
        var terminal = opened as SshView;
        var connected = terminal != null && await WaitAsync(() => terminal.Status.Contains("Connected"), 15);
        if (!connected) { Fail("the test server's session opens, for the editor's second round"); return; }
        // Invokes the tab menu item by its label, as a click on it would.
        form.TabMenu(terminal!, "Duplicate");
        // The copy is looked up by its kind and the session's own name: the first copy keeps the
        // name unchanged, without a suffix.
        var copy = services.Sessions.All.FirstOrDefault(x => x.Protocol == SessionProtocol.Editor && x.Name == test.Name);
        Check(copy is { Name: "Test server", Temporary: false } && copy.Folder == test.Folder,
            "copied as an editor, it is an editor over the session, called what the session is called (" + copy?.Name + ")");
        form.HeadlessDuplicateAs = null;
        // With an editor of that name now existing, a further draft is expected to get " (copy)";
        // the copy's own kinds put Editor first, then Ssh.
        if (copy != null)
            Check(services.Sessions.Draft(test, SessionProtocol.Editor).Name == "Test server (copy)"
                && string.Join(",", services.Sessions.DuplicateKinds(copy)) == "Editor,Ssh",
                "a second one has the name with (copy); and the editor can be copied as an SSH session");
        // The picture sheet is drawn only when a screenshot folder was given.
        if (_shots != null)
        {
            var fileKinds = Enum.GetValues<FileKind>();
            // Each file kind gets a 40-pixel column after an 8-pixel margin, so ten kinds give a
            // sheet 408 pixels wide; 96 pixels of height hold the 16-pixel row at y 8 and the
            // 32-pixel row at y 36, which ends at 68.
            using var sheet = new Bitmap(fileKinds.Length * 40 + 8, 96);
            using (var g = Graphics.FromImage(sheet))
            {
                // The sheet's background follows the dark or light theme, so the glyphs are seen
                // on the colour they are drawn against.
                g.Clear(Ui.Dark ? Color.FromArgb(32, 36, 42) : Color.White);
                for (var i = 0; i < fileKinds.Length; i++)
                {
                    g.DrawImage(FileGlyphs.Of(fileKinds[i], 16), 8 + i * 40, 8);
                    g.DrawImage(FileGlyphs.Of(fileKinds[i], 32), 8 + i * 40, 36);
                }
            }
            sheet.Save(Path.Combine(_shots, "file-icons.png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        // Index 1 is expected for a name of no known kind and index 0 for a folder, even one named
        // like a PHP file: the folder flag decides before the name does.
        Check(
            FileGlyphs.Index(new FileItem("index.php", "/index.php", false, 1, null, "", null)) != FileGlyphs.Index(new FileItem("app.py", "/app.py", false, 1, null, "", null))
                && FileGlyphs.Index(new FileItem("x", "/x", false, 1, null, "", null)) == 1
                && FileGlyphs.Index(new FileItem("php", "/php", true, 0, null, "", null)) == 0,
            "a file's picture is its kind's: PHP's is not Python's, a file of no known kind has the plain sheet, a folder the folder");
        // Only the middle part of the tuple, the remote pane, is kept; `terminal` cannot be null
        // here, since the method returned when it did not connect.
        var (_, remote, _) = terminal!.Files.Inspect();

        // A folder that is looked at is watched on the server: what is made in it from elsewhere
        // shows in the pane without being read by hand. A Save on the same connection is the
        // other writer.
        await terminal.Files.ShowRemoteFolderAsync("/home/alice");
        // The pane's status text names the watching once the server-side watch is set up.
        Check(await WaitAsync(() => remote!.Status.Contains("watched"), 10), $"the folder the remote pane shows is watched on the server ({remote!.Status})");
        var remoteFiles = terminal.Files.RemoteFiles!;
        var reads = 0;
        // Counts the re-reads the watch itself causes; a count above zero shows the listing was
        // refreshed without a manual read.
        terminal.Files.WatchedRead += () => reads++;

        // The save goes through the same connection's file client, so it is a second writer to the
        // watched folder.
        await RemoteDocuments.SaveAsync(remoteFiles, "/home/alice/watched-one.php",
            System.Text.Encoding.UTF8.GetBytes("<?php\n$count = 1;\necho $count;\n"), null, deadline);
        Check(await WaitAsync(() => remote.Items.Any(f => f.Name == "watched-one.php"), 10) && reads > 0,
            $"a file made in it from elsewhere shows by itself, without the pane being read by hand ({reads} reading(s))");
        // A rename and a new folder are each checked separately, so each kind of change is seen to
        // reach the pane.
        await remoteFiles.RenameAsync("/home/alice/watched-one.php", "/home/alice/watched.php", deadline);
        Check(await WaitAsync(() => remote.Items.Any(f => f.Name == "watched.php"), 10), "and one that is renamed there");
        await remoteFiles.CreateDirectoryAsync("/home/alice/watched-folder", deadline);
        Check(await WaitAsync(() => remote.Items.Any(f => f.Name == "watched-folder"), 10), "and a folder that is made");
        // Showing another folder moves the watch to it; the status and a new file there prove it.
        await terminal.Files.ShowRemoteFolderAsync("/home/alice/watched-folder");
        Check(await WaitAsync(() => remote.Status.Contains("watched"), 10), "another folder shown is the one that is watched");
        await RemoteDocuments.SaveAsync(remoteFiles, "/home/alice/watched-folder/inner.txt",
            "inner"u8.ToArray(), null, deadline);
        Check(await WaitAsync(() => remote.Items.Any(f => f.Name == "inner.txt"), 10),
            "and what is made in that one shows");
        // A short pause lets the pane paint before its picture is taken.
        await Task.Delay(300);
        Shot(terminal.Files, "files-icons-watched");
        // Back to the home folder, so the next files are saved where the pane is looking.
        await terminal.Files.ShowRemoteFolderAsync("/home/alice");

        // An ELF file saved with no extension is a program, not text.
        await RemoteDocuments.SaveAsync(remoteFiles, "/home/alice/program",
            new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 2, 1, 1, 0, 0, 0, 0, 0, 9, 9, 9, 9 }, null, deadline);
        // A script with no file extension, known by what it starts with.
        await RemoteDocuments.SaveAsync(remoteFiles, "/home/alice/notes",
            "#!/bin/sh\necho notes\n"u8.ToArray(), null, deadline);
        // The result is not checked: this only waits until both files are listed before they are
        // opened.
        await WaitAsync(() => remote.Items.Any(f => f.Name == "program")
            && remote.Items.Any(f => f.Name == "notes"), 10);
        await ShotDialogAsync(new OpenWithDialog("watched.php", ""), "dialog-open-with");
        // Until an answer is kept, what a server's file is opened with is asked.
        await ShotDialogAsync(new PreferencesDialog(services.Settings), "dialog-preferences-general", 1);
        // Out of the box the setting is "ask", so opening a server's file brings up the choice.
        Check(services.Settings.OpenRemoteWith == "ask", "what a server's file is opened with is asked, until an answer is kept");
        // The headless answer is the editor, and false means it is used this once, not kept as the
        // setting.
        FileManagerPanel.HeadlessOpenWith = ("editor", false);
        await terminal.Files.OpenAsync(true, "watched.php");
        // The editor that opened is the one in the tab over the session, picked out by
        // `OnOpenTab`.
        var editor = tabs.Tabs.OfType<EditorView>().FirstOrDefault(v => v.OnOpenTab);
        bool editing = editor != null && await WaitAsync(
            () => editor.Status.StartsWith("Editing", StringComparison.Ordinal), 15);
        Check(editing && editor!.OnOpenTab,
            "opened in the program's own editor: in the editor's tab over the session, on the session's connection (" + editor?.Status + ")");
        Check(services.Settings.OpenRemoteWith == "ask" && tabs.Selected == editor,
            "the answer was for this once; the editor's tab is in front");
        // Everything that follows works in this editor, so without it the method stops here.
        if (editor == null)
            return;

        // This time the answer is kept: the setting becomes "editor", and the file opens as a new
        // page in the same editor.
        FileManagerPanel.HeadlessOpenWith = ("editor", true);
        await terminal.Files.OpenAsync(true, "notes");
        var kept = services.Settings.OpenRemoteWith == "editor"
            && await WaitAsync(() => editor.Documents.Any(d => d.Name == "notes"), 15);
        Check(kept, "kept, the answer is the setting; a script without an extension is the editor's, by what it starts with");
        // Clearing the answer and the list of started programs means only this open's launches are
        // counted.
        FileManagerPanel.HeadlessOpenWith = null;
        FileManagerPanel.HeadlessStarted.Clear();
        // The page count before opening; an unchanged count shows the binary file was not opened
        // as text.
        var pages = editor.Documents.Count;
        await terminal.Files.OpenAsync(true, "program");
        var sawProgram = await WaitAsync(() => FileManagerPanel.HeadlessStarted.Any(p => Path.GetFileName(p) == "program"), 15);
        Check(sawProgram && editor.Documents.Count == pages,
            "a file that is no text goes to its own program all the same, as it did before: brought down, and opened by Windows");
        // The setting is put back to "ask", the value checked earlier, so later runs ask again.
        services.Save(services.Settings with { OpenRemoteWith = "ask" });

        // The editing surface of one file: language and a picture; the menu of its tab; and
        // renaming it from the title, from F2 and from the pane on the same connection.
        var page = editor.Documents.First(document => document.Path == "/home/alice/watched.php");
        // Selecting the page brings it to the front, so the menu, F2 and the keys act on it.
        editor.Strip.Select(page);
        Check(page.Kind == FileKind.Php && page.Picture != null
            && editor.Documents.First(document => document.Path == "/home/alice/notes").Kind == FileKind.Shell,
            "a file's tab has the picture of what kind of file it is - by its name, or by the language it turned out to be");
        // Items starting with "> " are the copy entries: the folder's path, the whole path and the
        // bare name.
        var offered = editor.TabMenu(page);
        Check(offered.Contains("Save as, on the server...") && offered.Contains("Rename")
            && offered.Contains("> /home/alice") && offered.Contains("> /home/alice/watched.php") && offered.Contains("> watched.php")
            && offered.Contains("Close the others"),
            "the right button on a file's tab offers: " + string.Join(", ", offered));
        // Each copy entry overwrites `editor.Copied`, so it is read right after each one.
        editor.TabMenu(page, "> /home/alice");
        var aFolder = editor.Copied;
        editor.TabMenu(page, "> /home/alice/watched.php");
        var aFile = editor.Copied;
        editor.TabMenu(page, "> watched.php");
        Check(aFolder == "/home/alice" && aFile == "/home/alice/watched.php" && editor.Copied == "watched.php",
            "Copy has the folder's path, the whole path and the name");
        // A real right click shows the menu; the delay lets it appear before `TabMenuShown` is
        // read.
        editor.Strip.RightClick(page);
        await Task.Delay(250);
        var menu = editor.TabMenuShown;
        Check(menu != null && menu.Visible, "the right button opens the menu on the tab");
        if (menu != null) { Shot(menu, "editor-tab-menu"); menu.Close(); }
        // Rename opens a name box on the strip; the typed name is committed by ending the naming
        // with true, and with no box the check fails.
        editor.TabMenu(page, "Rename");
        var box = editor.Strip.NameBox;
        if (box != null) { box.Text = "renamed.php"; await Task.Delay(150); Shot(editor.Strip, "editor-tab-rename"); }
        editor.Strip.EndNaming(true);
        var renamed = box != null && await WaitAsync(() => page.Name == "renamed.php", 10);
        // On the server the new name must exist and the old one must be gone; `TryStatAsync` gives
        // null for a path that is not there.
        var onTheServer = renamed && page.Name == "renamed.php"
            && await RemoteDocuments.TryStatAsync(remoteFiles, "/home/alice/renamed.php", deadline) != null
            && await RemoteDocuments.TryStatAsync(remoteFiles, "/home/alice/watched.php", deadline) == null;
        Check(onTheServer, $"Rename has the name typed on the tab, and the file is renamed on the server ({page.Path}; {editor.Said})");
        // `Press` returns whether the key was handled; the box F2 opens is then cancelled with
        // false, so the name stays.
        Check(editor.Press(Keys.F2) && editor.Strip.NameBox != null, "F2 does the same for the file in front");
        editor.Strip.EndNaming(false);

        // A file renamed in the pane is renamed on its tab, too - same session, same file.
        var (_, remote2, _) = editor.Files.Inspect();
        await editor.Files.ShowRemoteFolderAsync("/home/alice");
        var item = remote2.Items.FirstOrDefault(file => file.Name == "renamed.php");
        if (item != null)
        {
            // After the pane's rename, the tab's path and title are expected to follow at once.
            await editor.Files.RenameAsync(true, item, "page.php");
            Check(page.Path == "/home/alice/page.php" && page.Title == "page.php",
                "a file renamed in the pane is the same file in its tab (" + page.Path + ")");
        }
        else Fail("the editor's pane shows the renamed file");

        // Saving a copy on the server asks for the file in a window that shows the folder the
        // file is in.
        var browse = new RemoteFileDialog(editor.Files.RemoteFiles, "/home/alice", "page-copy.php", true, "alice");
        var shown = await WaitAsync(() => browse.List.Path == "/home/alice", 10);
        Check(shown, "the window that saves on the server shows the folder the file is in");
        browse.FileName = "watched-folder";
        // Accepting a name that is a folder goes into that folder and returns false instead of
        // finishing.
        Check(!await browse.AcceptAsync() && await WaitAsync(() => browse.List.Path == "/home/alice/watched-folder", 10),
            "a folder named in it is gone into");
        browse.FileName = "page-copy.php";
        // A file name accepted there gives the full path joined to the folder now shown.
        Check(await browse.AcceptAsync() && browse.Result == "/home/alice/watched-folder/page-copy.php",
            "and a name gives the file's whole path (" + browse.Result + ")");
        await ShotDialogAsync(browse, "dialog-save-on-server");

        // Save as in the tab's menu asks which remote file it saves as; what is saved is on the
        // server.
        editor.AskRemotePath = _ => "/home/alice/watched-folder/page-copy.php";
        editor.TabMenu(page, "Save as, on the server...");
        // The message gives the saved path relative to the folder the page is in.
        var savedCopy = await WaitAsync(() => editor.Said.StartsWith("Saved page.php as watched-folder/page-copy.php", StringComparison.Ordinal), 10);
        Check(savedCopy && await RemoteDocuments.TryStatAsync(remoteFiles, "/home/alice/watched-folder/page-copy.php", deadline) != null,
            "Save as in the tab's menu saves it under the other name on the server (" + page.Path + ")");
        editor.AskRemotePath = null;

        // Writing at several places at once.
        var papers = page.Editor;
        // Lines start at 0, 6 and 11, since "alpha\n" is 6 characters and "beta\n" is 5, which are
        // the caret places expected after two Ctrl+Alt+Down.
        papers.Replace(0, papers.Plain.Length, "alpha\nbeta\ngamma");
        papers.Caret = 0;
        papers.Key(Keys.Control | Keys.Alt | Keys.Down);
        papers.Key(Keys.Control | Keys.Alt | Keys.Down);
        Check(papers.Carets == 3 && papers.CaretPlaces.SequenceEqual([0, 6, 11]),
            "Ctrl+Alt+Down sets a caret on the line below, and again (" + string.Join(",", papers.CaretPlaces) + ")");
        papers.TypeText("// ");
        Check(papers.Plain == "// alpha\n// beta\n// gamma" && papers.Carets == 3,
            "what is typed is written at every caret: " + papers.Plain.Replace("\n", "\\n"));
        await Task.Delay(200);
        ShotWindow(form, "editor-carets");
        // Backspace removes the space just typed before each of the three carets.
        papers.Key(Keys.Back);
        Check(papers.Plain == "//alpha\n//beta\n//gamma",
            "Backspace takes a character away before each: " + papers.Plain.Replace("\n", "\\n"));
        papers.Key(Keys.End);
        papers.TypeText(";");
        Check(papers.Plain == "//alpha;\n//beta;\n//gamma;",
            "End takes every caret to its line's end: " + papers.Plain.Replace("\n", "\\n"));
        // The End and semicolon edit is undone as one step across all carets, leaving a single
        // caret.
        papers.Undo();
        Check(papers.Plain == "//alpha\n//beta\n//gamma" && papers.Carets == 1,
            "one Ctrl+Z takes back what was written at all of them - and leaves one caret");
        // In "//alpha\n//beta\n//gamma" the first line takes 8 characters and the second 7, so 2,
        // 10 and 17 sit just after "//" on each line.
        papers.Caret = 2;
        papers.ToggleCaret(10);
        papers.ToggleCaret(17);
        Check(papers.Carets == 3 && papers.CaretPlaces.SequenceEqual([2, 10, 17]),
            "Alt and a click sets a caret where it is clicked (" + string.Join(",", papers.CaretPlaces) + ")");
        // Three lines for three carets: each caret gets one line, in order.
        papers.PasteAtCarets("1\n2\n3");
        Check(papers.Plain == "//1alpha\n//2beta\n//3gamma",
            "a text of as many lines as there are carets is pasted a line at each: " + papers.Plain.Replace("\n", "\\n"));
        papers.Key(Keys.Escape);
        Check(papers.Carets == 1, "Esc leaves one caret");
        // A column drawn from offset 2 to the end of the text puts a caret at column 2 of each
        // line, right before the digits, which Delete then removes.
        papers.ColumnCarets(2, papers.Plain.Length);
        papers.Key(Keys.Delete);
        Check(papers.Plain == "//alpha\n//beta\n//gamma" && papers.Carets == 3,
            "a column of carets drawn down the lines; Delete takes a character away after each");
        papers.Key(Keys.Escape);

        // The page is filled with a PHP file: a variable's name that is changed is offered to be
        // renamed in its other places once the name is finished.
        papers.SelectStretch(0, papers.Plain.Length);
        papers.Replace(0, papers.Plain.Length, "<?php\n$count = 0;\nforeach ($items as $item) {\n    $count += count($item); // $count grows\n}\necho \"Found $count\";\n");
        // The caret goes just after the first "$count", which is 6 characters long, so typing "er"
        // makes it "$counter".
        papers.Caret = papers.Plain.IndexOf("$count", StringComparison.Ordinal) + 6;
        papers.TypeText("er");
        Check(papers.Proposal.Length == 0, "while a variable's name is being typed in, nothing is offered");
        // Once the name is finished, the offer counts the two other "$count" variables; the
        // `count(` call and the text in the comment are not counted.
        papers.Settle();
        Check(papers.Proposal.StartsWith("Rename count to counter in the 2 other places too?", StringComparison.Ordinal), "once it is finished, the editor offers to rename it in its other places: " + papers.Proposal);
        await Task.Delay(200);
        ShotWindow(form, "editor-rename");
        Check(papers.TakeProposal()
            && papers.Plain == "<?php\n$counter = 0;\nforeach ($items as $item) {\n    $counter += count($item); // $count grows\n}\necho \"Found $counter\";\n",
            "taken, the variable has the new name wherever it stood - not the function of the same name, nor the comment: " + papers.Plain.Replace("\n", "\\n"));
        Check(editor.Said.StartsWith("Renamed count to counter in 2 other places", StringComparison.Ordinal), "and the tab says so: " + editor.Said);
        // Undo takes back only the renaming; the typed "$counter" stays.
        papers.Undo();
        Check(papers.Plain.Contains("$count += count($item)") && papers.Plain.Contains("$counter = 0"),
            "one Ctrl+Z takes the renaming back, and leaves what was typed");
        // A name the caret goes out of is finished.
        papers.Caret = papers.Plain.IndexOf("$count +=", StringComparison.Ordinal) + 6;
        papers.TypeText("x");
        papers.Caret = 0;
        Check(papers.Proposal.Length > 0,
            "the caret gone out of the name finishes it as well: " + papers.Proposal);
        Check(papers.Proposal.StartsWith("Rename count to countx in the one other place too?", StringComparison.Ordinal),
            "and it says how many places there are");
        papers.Key(Keys.Escape);
        Check(papers.Proposal.Length == 0, "Esc lets the offer go");
        // A new name is not a renaming of one that looks like its start.
        papers.Caret = papers.Plain.Length;
        papers.TypeText("$item2 = 1;");
        papers.Settle();
        papers.Caret = 0;
        Check(papers.Proposal.Length == 0, "a new name that is typed is no renaming of one that looks like its start");
        // No is given to the close question so the edited page is not saved, then Yes is put back
        // for the rest.
        Dialogs.HeadlessAnswer = DialogResult.No;
        form.CloseTab(editor);
        await WaitAsync(() => tabs.Tabs.OfType<EditorView>().Any() == false, 10);
        Dialogs.HeadlessAnswer = DialogResult.Yes;

        // The test files off the server, so it is left as it was.
        foreach (var path in new[]
        {
            "/home/alice/page.php", "/home/alice/notes", "/home/alice/program",
            "/home/alice/watched-folder/inner.txt", "/home/alice/watched-folder/page-copy.php"
        })
        {
            // Each delete is tried on its own and an `SshException` is ignored, so one missing
            // file does not stop the others; the folder is removed last, once emptied.
            try { await remoteFiles.DeleteFileAsync(path, deadline); }
            catch (SshException) { }
        }
        try { await remoteFiles.DeleteDirectoryAsync("/home/alice/watched-folder", deadline); }
        catch (SshException) { }

        // The terminal tab is closed and waited on, and then the copied editor session is removed
        // from the saved sessions.
        form.CloseTab(terminal);
        await WaitAsync(() => tabs.Tabs.OfType<SshView>().Any() == false, 10);
        // The copied session is not what a test leaves.
        if (copy != null)
            services.Sessions.Delete(copy.Id);
    }
}
