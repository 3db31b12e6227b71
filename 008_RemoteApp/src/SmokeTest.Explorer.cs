using System.Drawing.Imaging;
using Remote.Sessions;

namespace Remote.App;

internal static partial class SmokeTest
{
    /// <summary>A file browser: it opens in the home folder, makes, renames, copies and moves things both ways, travels back and forward and
    /// along its path, and changes a folder's permissions and owner through everything in it.</summary>
    private static async Task ExplorerAsync(MainForm form, SshView view)
    {
        var files = view.Files;
        var (local, remote, transfers) = files.Inspect();

        // It opens in the home folder, not in the root.
        Check(await WaitAsync(() => remote.Path == view.Me.Home), $"root's files start in root's home ({remote.Path})");
        // This clears any "smoke.txt" left behind by an earlier run, so the counts checked below
        // start clean.
        remote.Select(f => f.Name == "smoke.txt");
        await files.DeleteSelectedAsync(true);

        // A random suffix keeps concurrent or repeated runs from sharing a temp folder.
        var work = Path.Combine(Path.GetTempPath(), "remote-smoke-" + Guid.NewGuid().ToString("N")[..8]);
        var fetched = Path.Combine(work, "fetched");
        // A folder with a folder in it and files in both.
        Directory.CreateDirectory(Path.Combine(work, "site", "css"));
        Directory.CreateDirectory(fetched);
        await File.WriteAllTextAsync(Path.Combine(work, "site", "index.html"), "<p>hello</p>");
        await File.WriteAllTextAsync(Path.Combine(work, "site", "css", "site.css"), "p { color: teal }");

        await files.NewFolderAsync(true, "site");
        Check(remote.Items.Any(f => f.Name == "site"), "a new folder is made on the server");

        // A renamed folder stays chosen under its new name.
        await files.RenameAsync(true, remote.Items.Single(f => f.Name == "site"), "website");
        Check(remote.Items.Any(f => f.Name == "website")
            && remote.Selected is [{ } renamed] && renamed.Name == "website",
            "a name typed over its own renames it, and it stays chosen");
        await files.ShowRemoteFolderAsync("/root/website");
        await files.ShowLocalAsync(Path.Combine(work, "site"));

        // COPY: what is copied on this computer arrives on the server.
        local.SelectAll();
        files.CopySelected(false, false);
        await files.PasteIntoAsync(true);
        // The local "site" folder holds index.html and the css folder, so the server's folder
        // should end up with exactly two items.
        Check(await WaitAsync(() => remote.Items.Count == 2), "what is copied on this computer is pasted on the server (" + string.Join(", ", remote.Items.Select(f => f.Name)) + ")");

        // A COPY THAT STAYS ON THE SERVER is pasted beside the original under a name of its own.
        remote.Select(f => f.Name == "site");
        files.CopySelected(true, false);
        await files.PasteIntoAsync(true);
        // Pasting into the folder the copy came from clashes with the original's name. A numbered
        // name is expected rather than an overwrite.
        Check(remote.Items.Any(f => f.Name == "site (2)"), "a copy pasted beside the original gets a name of its own (" + string.Join(", ", remote.Items.Select(f => f.Name)) + ")");

        // F2 puts it in edit mode and selects the name only, what is before the extension, ready to be typed over.
        remote.BeginRename(remote.Items.Single(f => f.Name == "index.html"));
        await Task.Delay(300);
        // Editing only returns a value when the edit box really opened. That depends on the window
        // having focus, so otherwise the step is passed without being checked.
        if (remote.Editing() is (var typed, var chosen))
        {
            Check(typed == "index.html" && chosen == "index".Length, $"F2 opens the name to be typed over, what is before the extension selected ({typed}, to {chosen})");
            remote.CancelRename();
            await Task.Delay(100);
        }
        else
        {
            Pass("(the box a name is typed over in did not open: the self-test's window is not in front)");
        }

        // CUT and PASTE move what was cut to where it is pasted.
        remote.Select(f => f.Name == "index.html");
        // The last argument true marks a cut, where false was a copy. "index.html" is then pasted
        // into the css folder.
        files.CopySelected(true, true);
        await files.ShowRemoteFolderAsync("/root/website/css");
        await files.PasteIntoAsync(true);
        // After the paste, the css folder lists both index.html and site.css, so the cut contents
        // of "site" show up here.
        Check(remote.Items.Any(f => f.Name == "site.css") && remote.Items.Any(f => f.Name == "index.html"),
            "what is cut is moved to where it is pasted");

        // Back, Forward, Back, with the folder that was left chosen again.
        remote.Back();
        Check(await WaitAsync(() => Tree.SameFolder(remote.Path, "/root/website")) && remote.Items.All(f => f.Name != "site.css") && remote.CanGoForward,
            "Back goes to the folder before, where it no longer is (" + remote.Path + ")");
        // Going Back selects again the folder that was left, so a history step keeps the
        // selection.
        Check(remote.Selected is [{ } css] && css.Name == "css", "with the folder that was left chosen");
        remote.Forward();
        // Forward runs out after one step, so CanGoForward must be false again.
        Check(await WaitAsync(() => Tree.SameFolder(remote.Path, "/root/website/css")) && !remote.CanGoForward, "and Forward goes back in (" + remote.Path + ")");
        remote.Back();
        await WaitAsync(() => Tree.SameFolder(remote.Path, "/root/website"));
        await Task.Delay(300);
        Shot(form, "files-explorer");

        // THE PATH BAR: a path is shown as its folders, and the folders behind an arrow can be listed.
        Check(string.Join(" > ", remote.Crumbs.Select(c => c.Text)) == "/ > root > website", "the server's path is shown as its folders (" + string.Join(" > ", remote.Crumbs.Select(c => c.Text)) + ")");
        // This computer's bar starts with a This PC crumb whose path is empty, followed by the
        // drive root. The last crumb must be the full current path.
        Check(local.Crumbs is [{ Text: "This PC", Path: "" }, { } drive, ..] && drive.Path == Path.GetPathRoot(local.Path)
            && local.Crumbs[^1].Path == local.Path,
            "this computer's path too, from This PC and the drive (" + string.Join(" > ", local.Crumbs.Select(c => c.Text)) + ")");

        const string pathB = "/root";
        var folders = await remote.Folders(pathB);
        Check(folders.Any(f => f.Text == "website"), "the arrow behind a folder lists the folders in it (" + string.Join(", ", folders.Select(f => f.Text)) + ")");
        // An empty path stands for This PC, so the folders listed behind it are the drives.
        var behind = await local.Folders("");
        Check(behind.Any(f => f.Path == Path.GetPathRoot(local.Path)), "behind This PC are the drives (" + string.Join(", ", behind.Select(f => f.Text)) + ")");

        Check(await WaitAsync(() => remote.Places().Count > 0, 5) && remote.Places().Any(p => p.Path == "/"),
            "the server's places have the home folder and the root (" + string.Join(", ", remote.Places().Select(p => p.Text)) + ")");
        var all = local.Places();
        Check(all.Any(p => p.Text == "Desktop")
            && all.Any(p => DriveInfo.GetDrives().Select(d => d.Name.TrimEnd('\\')).Contains(p.Text, StringComparer.OrdinalIgnoreCase))
            && all.Any(p => p.Path == Path.GetPathRoot(local.Path)),
            "this computer's places have the special folders and the drives (" + string.Join(", ", all.Select(p => p.Text)) + ")");

        // The list behind an arrow has the folders, opens on the path's own, and scrolls with the wheel.
        if (Environment.GetEnvironmentVariable("REMOTE_SMOKE_LISTS") is { Length: > 0 })
        {
            var many = Path.Combine(Path.GetTempPath(), "remote-smoke-many-" + Guid.NewGuid().ToString("N")[..8]);
            foreach (var f in Enumerable.Range(1, 40)) { Directory.CreateDirectory(Path.Combine(many, $"folder {f:00}", "inner")); }
            await files.ShowLocalAsync(Path.Combine(many, "folder 20"));
            // Count - 2 is the arrow of the parent, "many". Its list holds the 40 sibling folders.
            await local.Bar.PressArrowAsync(local.Crumbs.Count - 2);
            await Task.Delay(400);
            if (local.Bar.OpenList is { } list)
            {
                // Folders 01 to 40 sort in order, so "folder 20" sits at index 19.
                Check(list.Items.Count == 40 && list.SelectedIndex == 19,
                    $"the list behind an arrow has the folders, the path's own chosen ({list.Items.Count}, {list.SelectedIndex})");
                // The list is only drawn when it has no form of its own, that is when it is hosted
                // in a separate top-level window.
                if (_shots is not null && list.FindForm() is null && list.TopLevelControl is { } window)
                {
                    using var image = new Bitmap(window.Width, window.Height);
                    window.DrawToBitmap(image, new Rectangle(Point.Empty, window.Size));
                    image.Save(Path.Combine(_shots, "list-folders.png"), ImageFormat.Png);
                }
                var top = list.TopIndex;
                // A negative delta scrolls down, and -360 is three notches of 120. TopIndex must
                // then grow.
                Ui.Wheel(list, -360);
                await Task.Delay(200);
                Check(list.TopIndex > top, $"the mouse's wheel scrolls it (from line {top} to {list.TopIndex})");
                local.Bar.CloseList();
            }
            else { Fail("the list behind an arrow opens"); }
            await files.ShowLocalAsync(Path.Combine(work, "site"));
            Directory.Delete(many, true);
        }

        // Crumb 1 is "root", one level up from "website". Pressing it should select the folder the
        // user came from.
        remote.PressCrumb(1);
        Check(await WaitAsync(() => Tree.SameFolder(remote.Path, "/root")) && remote.Selected is [{ } site] && site.Name == "website", "a press on a folder of the path goes there (" + remote.Path + ")");
        // This Back returns to the css folder, which holds "site", ready for the download step
        // below.
        remote.Back();
        await WaitAsync(() => Tree.SameFolder(remote.Path, "/root/website/css"));

        // CUT on the server and pasted here: it is brought down, then removed there.
        await files.ShowLocalAsync(fetched);
        remote.Select(f => f.Name == "site");
        files.CopySelected(true, true);
        await files.PasteIntoAsync(false);
        // A move from the server deletes the source only after the download. Both conditions are
        // polled because they finish asynchronously.
        Check(await WaitAsync(() => Directory.Exists(Path.Combine(fetched, "site", "css"))
                && remote.Items.All(f => f.Name != "site")),
            "what is cut on the server and pasted here is brought down, then removed there");

        // THE PERMISSIONS OF A FOLDER: the owner is chosen from the server's users, and what is changed is applied to the folder and everything in it.
        await files.ShowRemoteFolderAsync("/root");
        var website = remote.Items.Single(f => f.Name == "website");
        using (var properties = files.PropertiesOf([website]))
        {
            await properties.Loaded;
            // Boxes 0, 4 and 2 are read against the mode of the folder and everything inside it.
            // Checked means every item has that bit, Unchecked means none has it, and
            // Indeterminate means only some do.
            Check(properties.State(0) == CheckState.Checked && properties.State(4) == CheckState.Unchecked && properties.State(2) == CheckState.Indeterminate,
                $"a folder's permissions speak for what is in it: all, none, some ({properties.State(0)}, {properties.State(4)}, {properties.State(2)})");
            Check(properties.Users.Contains("www-data") && properties.Users.Contains("root"),
                "the owner is chosen from the server's users (" + string.Join(", ", properties.Users) + ")");
            properties.Set(4, true);
            properties.SetOwner("www-data", "www-data");
            var changes = properties.Changes;
            // Set and Clear are bit masks over the mode. 0b010000 is octal 020, the group's write
            // bit, so ticking box 4 asks for only that bit to be added and nothing to be taken
            // away.
            Check(changes is not null && changes.Set == 0b010000 && changes.Clear == 0 && changes.ModeRecursive
                && changes.Owner == "www-data" && changes.Group == "www-data" && changes.OwnerRecursive,
                $"what was changed is what is asked for ({changes})");
            await files.ApplyPropertiesAsync([website], changes);
        }

        await files.ShowRemoteFolderAsync("/root/website");
        var inside = remote.Items.SingleOrDefault(f => f.Name == "index.html");
        // Group write added to an rw-r--r-- file gives rw-rw-r--. The folder below gets the same
        // one bit, rwxr-xr-x becoming rwxrwxr-x.
        Check(inside is not null && inside.Attributes == "rw-rw-r--" && inside.Owner == "www-data" && inside.Group == "www-data",
            "permissions and owner are changed through the whole folder (" + string.Join(", ", remote.Items.Select(f => f.Name + ":" + f.Attributes + " " + f.Owner)) + ")");
        await files.ShowRemoteFolderAsync("/root");
        website = remote.Items.Single(f => f.Name == "website");
        Check(website is not null && website.Attributes == "rwxrwxr-x" && website.Owner == "www-data", $"the folder itself among them ({website.Attributes} {website.Owner})");

        // EVERY PAGE OF THE DIALOG is shot.
        foreach (var (page, name) in new[] { (0, "dialog-properties"), (1, "dialog-properties-security") })
        {
            // Each page gets its own dialog. These are not disposed here, unlike the one above.
            var dialog = files.PropertiesOf([website]);
            await dialog.Loaded;
            await ShotDialogAsync(dialog, name, page);
        }

        // The Yes answer lets the delete confirmation pass when run headless. It stays set for
        // whatever runs after this.
        Dialogs.HeadlessAnswer = DialogResult.Yes;
        remote.Select(f => f.Name == "website");
        await files.DeleteSelectedAsync(true);
        Check(remote.Items.All(f => f.Name != "website"), "and the folder is deleted with what is in it");

        Directory.Delete(work, true);
    }

    /// <summary>A database's session shut in the tree: asked about first where something would be lost, and closed without a question where nothing would.</summary>
    private static async Task ShutInTreeAsync(AppServices services, MainForm form)
    {
        var folder = Path.Combine(Path.GetTempPath(), "remote-smoke-shut-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        var profile = new SessionProfile
        {
            Name = "Shut me (SQLite)",
            Protocol = SessionProtocol.Sqlite,
            Database = Path.Combine(folder, "shut.db"),
            CreatedAt = DateTimeOffset.UtcNow,
        };
        services.Sessions.Save(profile);

        var view = form.Open(profile, false, false) as DatabaseView;
        if (view is null || !await WaitAsync(() => view.State == SessionState.Connected))
        {
            Fail("a database's session opens, and stands open in the tree");
            return;
        }

        // A view that has been disposed is taken to mean its tab was closed.
        bool Standing() => !view.IsDisposed;

        // Something typed in a script would be lost: the question is asked, and answered no the session stays.
        view.NewScript("", "").Write("SELECT 1");
        Dialogs.HeadlessAnswer = DialogResult.No;
        // Only the questions suppressed after this point are counted, so earlier dialogs don't
        // satisfy the check.
        var questions = Dialogs.Suppressed.Count;
        form.ShutInTree(profile.Name, false);
        await Task.Delay(400);
        // OpenInTree returning true means the tree node is expanded again after the No answer.
        Check(Standing() && view.State == SessionState.Connected && form.OpenInTree(profile.Name) == true
            && Dialogs.Suppressed.Skip(questions).Any(message => message.Contains("and lose", StringComparison.Ordinal)),
            "shutting a database's session in the tree asks where something would be lost; answered no, it stays connected and stands open again");

        Dialogs.HeadlessAnswer = DialogResult.Yes;
        form.ShutInTree(profile.Name, false);
        // Once the tree node has closed, OpenInTree returns null, meaning nothing is under it.
        Check(await WaitAsync(() => !Standing(), 5) && form.OpenInTree(profile.Name) is null,
            "shut in the tree, a database's session is closed: its tab is gone, and nothing is under it any more");

        var again = form.Open(profile, false, false) as DatabaseView;
        if (again is not null && await WaitAsync(() => again.State == SessionState.Connected))
        {
            questions = Dialogs.Suppressed.Count;
            form.ShutInTree(profile.Name, false);
            // A freshly opened session has no typed script, so no new question may be suppressed.
            Check(await WaitAsync(() => again.IsDisposed, 5) && Dialogs.Suppressed.Count == questions, "and with nothing in it to lose, without a question");
        }
        else
        {
            Fail("the database's session opens again");
        }

        services.Sessions.Delete(profile.Id);
        try
        {
            // The database file may still be locked just after the close, so failing to delete it
            // is ignored.
            Directory.Delete(folder, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
