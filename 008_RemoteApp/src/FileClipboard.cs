using System.Runtime.InteropServices;
using System.Collections.Specialized;

namespace Remote.App;

/// <summary>
/// The Explorer's clipboard for files. Local files are written as a file drop, so Explorer and any other program
/// can paste them; remote files are written as their paths in plain text. A private marker says whether the
/// clipboard still holds what this copied, so the items themselves stay in the application.
///
/// Process-wide, so an editor can paste what the Explorer copied. The last copy wins, and a copy that fails to
/// reach the system clipboard is still kept here.
/// </summary>
internal static class FileClipboard
{
    /// <summary>
    /// The token stored under this format is what tells our own clipboard contents apart from a
    /// later copy made by any other program.
    /// </summary>
    private const string Marker = "Welradex.Remote.Files";
    private static string _token = "";

    public static FileManagerPanel? Owner { get; private set; }
    public static bool Remote { get; private set; }
    public static bool Cut { get; private set; }
    public static IReadOnlyList<Files.FileItem> Items { get; private set; } = [];

    /// <summary>Keeps the copied items and puts them on the system clipboard.</summary>
    public static void Set(FileManagerPanel owner, bool remote, IReadOnlyList<Files.FileItem> items, bool cut)
    {
        Owner = owner;
        Remote = remote;
        Cut = cut;
        Items = items;
        // A new token for every copy, so a clipboard still holding an older copy of ours no longer
        // counts as ours.
        _token = Guid.NewGuid().ToString("N");
        // Headless runs keep the items here and never touch the system clipboard.
        if (Dialogs.Headless) return;
        try
        {
            var data = new DataObject();
            data.SetData(Marker, _token);
            if (remote)
                // Nothing on this machine holds these files, so other programs only get their paths.
                data.SetText(string.Join(Environment.NewLine, items.Select(i => i.FullPath)));
            else
            {
                var list = new StringCollection();
                list.AddRange(items.Select(i => i.FullPath).ToArray());
                data.SetFileDropList(list);
                // Tells Explorer whether the files were cut (move) or copied.
                data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(cut ? 2 : 5)));
            }
            // The second argument keeps the data on the clipboard after this process exits.
            Clipboard.SetDataObject(data, true);
        }
        catch (ExternalException) { _token = ""; /* Another program holds the clipboard; this still works within here. */ }
    }

    /// <summary>Whether the clipboard still holds what this copied; otherwise the files another program put there
    /// and whether they were cut. No files and not own means the clipboard holds something else.</summary>
    public static (bool Own, string[]? External, bool ExternalCut) Read()
    {
        // An empty token with items kept means the last copy never reached the system clipboard,
        // so the kept items are all there is.
        if (Dialogs.Headless || _token.Length == 0 && Items.Count > 0)
            return (Items.Count > 0, null, false);
        try
        {
            IDataObject? held = Clipboard.GetDataObject();
            if (held is null) return (false, null, false);
            // Only our own marker with the current token counts as still ours.
            if (Items.Count > 0 && held.GetData(Marker) is string t && t == _token) return (true, null, false);
            if (held.GetData(DataFormats.FileDrop) is string[] dropped && dropped.Length > 0)
            {
                byte[]? effect = held.GetData("Preferred DropEffect") is MemoryStream m ? m.ToArray() : null;
                // Bit 2 of the drop effect marks a move, so a cut made in Explorer pastes as a cut
                // here.
                return (false, dropped, effect is { Length: >= 4 } && (effect[0] & 2) != 0);
            }
        }
        catch (ExternalException) { /* Busy elsewhere; report nothing until it is free. */ }
        return (false, null, false);
    }

    /// <summary>Whether there is anything to paste.</summary>
    public static bool Any { get { var (own, external, _) = Read(); return own || external is not null; } }

    /// <summary>Forgets what was copied, e.g. once a cut has been pasted.</summary>
    public static void Clear()
    {
        Owner = null; Items = []; Cut = false; _token = "";
    }

    /// <summary>Forgets what a panel copied, once that panel is closed.</summary>
    public static void Forget(FileManagerPanel owner)
    {
        // Only the panel that made the copy can clear it; a close elsewhere leaves it alone.
        if (Owner == owner) Clear();
    }
}
