/*
 * Builds an export script from one registry key the user picks and chooses within, then saves it,
 * copies it or hands it back to the caller. ShowKey parses the typed path and makes a loaded
 * ExportNode root, and the CheckTree shows that root. Every check change raises Checked, which
 * runs Count to update the summary line. Save, Copy and Open as script all go through Build, which
 * passes the root and the delete-first choice to Exporter.Export. The shared root is null until a
 * key has been shown, and Count, Build and ShotChoose do nothing useful before then.
 */
using System;
using System.Windows.Forms;
using Reg.Exporting;
using Reg.Native;

namespace Reg.App;

// Checks what goes into an export and makes it. The tree loads a key when its plus is opened, so a whole hive is there to go through without any of
// it being read until someone opens it - a key checked whole is exported with everything under it as it is when the file is written, and the tree opens inside one to choose what is in it.
internal sealed class ExportDialog : AppForm
{
	private readonly TextBox _path;
	private readonly CheckTree _tree = new();
	private readonly CheckBox _deleteFirst;
	private readonly Label _count;
	/// <summary>
	/// Replaced each time ShowKey accepts a key; a rejected key leaves the previous root and tree
	/// as they were.
	/// </summary>
	private ExportNode? _root;

	public ExportDialog(RegPath key, bool deleteFirst)
	{
		Ui.BeginInit(this, "Export", 620, 560, false);
		MinimumSize = new System.Drawing.Size(480, 420);
		MinimizeBox = false;
		ShowInTaskbar = false;

		Controls.Add(Ui.NewLabel("Key", 14, 14));
		_path = Ui.NewText(60, 14, 452, key.ToString()); _path.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		Controls.Add(_path);
		var show = Ui.NewButton("Show", 520, 12, 86); show.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		Controls.Add(show);

		Controls.Add(Ui.NewNote("Check the keys and values to export. A key checked whole is exported with everything under it as it is when the file is written; open it to choose within it.", 14, 46, 592, 34));
		_tree.Location = new System.Drawing.Point(14, 84); _tree.Size = new System.Drawing.Size(592, 344); _tree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; _tree.BorderStyle = BorderStyle.FixedSingle;
		Controls.Add(_tree);
		var all = new LinkLabel { Text = "Check all", Location = new System.Drawing.Point(14, 434), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
		var none = new LinkLabel { Text = "Clear all", Location = new System.Drawing.Point(90, 434), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
		none.LinkColor = none.ActiveLinkColor = all.LinkColor = all.ActiveLinkColor = Ui.Accent;
		// SetAll raises Checked itself, so these links also refresh the count line.
		all.LinkClicked += (_, _) => _tree.SetAll(true);
		none.LinkClicked += (_, _) => _tree.SetAll(false);
		Controls.Add(all);
		Controls.Add(none);
		_count = Ui.NewNote("", 170, 434, 436, 20); _count.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		Controls.Add(_count);

		_deleteFirst = Ui.NewCheck("Delete each key checked whole before making it again, so that importing gives an exact copy", 14, 460, deleteFirst);
		_deleteFirst.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
		Controls.Add(_deleteFirst);

		var save = Ui.NewButton("Save as...", 14, 516, 100);
		var copy = Ui.NewButton("Copy", 120, 516, 80);
		var open = Ui.NewButton("Open as script", 206, 516, 120);
		var close = Ui.NewButton("Close", 518, 516, 88, DialogResult.Cancel);
		foreach (var b in new[] { save, copy, open }) { b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left; Controls.Add(b); }
		close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		Controls.Add(close);
		CancelButton = close;
		Ui.EndInit(this);

		show.Click += (_, _) => ShowKey(_path.Text);
		_path.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { ShowKey(_path.Text); e.SuppressKeyPress = true; } };
		_tree.Checked += Count;
		save.Click += (_, _) => Save();
		// Build has already shown its own message when it returns null, so a failed build copies
		// nothing and leaves the count line alone.
		copy.Click += (_, _) => { if (Build() is { } script) { Clipboard.SetText(script); _count.Text = "Copied to the clipboard."; } };
		// The dialog closes with OK and the caller reads Script, and DeleteFirst if it needs it.
		open.Click += (_, _) => { if (Build() is { } script) { Script = script; DialogResult = DialogResult.OK; } };

		// Runs before the form is shown; a path that does not parse or does not exist gives an
		// error box and an empty tree.
		ShowKey(key.ToString());
	}

	public string? Script { get; private set; }
	public bool DeleteFirst => _deleteFirst.Checked;

	// Lets a caller choose within the loaded key, then shows the tree fully expanded and counts again.
	internal void ShotChoose(Action<ExportNode> choose)
	{
		// Nothing to choose within until a key has been shown.
		if (_root is null)
			return;
		choose(_root);
		// The tree is rebuilt from the root so that its marks show what choose changed.
		_tree.Show(new[] { new ExportItem(_root) });
		_tree.ExpandAll();
		_tree.Nodes[0].EnsureVisible();
		Count();
	}

	private void ShowKey(string text)
	{
		// A path that does not parse and a key that does not exist get the same message.
		if (!RegPath.TryParse(text, out var path) || !RegKey.Exists(path))
		{
			Dialogs.Error(this, $"\"{text}\" is not a key of the registry.");
			return;
		}
		// The box is rewritten with the parsed form of the path.
		_path.Text = path.ToString();
		_root = ExportNode.Root(path, true);
		// Loading the root first means its children are there for the tree to show straight away.
		_root.Load();
		_tree.Show(new[] { new ExportItem(_root) });
		_tree.Nodes[0].Expand();
		Count();
	}

	private void Count()
	{
		if (_root is null)
			return;
		// With 1 key checked whole and 3 values checked on their own, this gives "1 key whole, 3
		// values on their own", and " (all of it)" is added when the root itself is fully on.
		var (keys, values) = _root.Counted();
		_count.Text = _root.State == Check.Off
			? "Nothing is checked."
			: $"{keys:N0} {(keys == 1 ? "key" : "keys")} whole, {values:N0} {(values == 1 ? "value" : "values")} on their own" + (_root.State == Check.On ? " (all of it)" : "");
	}

	private string? Build()
	{
		if (_root is null || _root.State == Check.Off)
		{
			Dialogs.Info(this, "Nothing is checked to export.");
			return null;
		}
		// Export may read the registry; a RegistryException is shown and gives null, and the
		// cursor is reset either way.
		Cursor = Cursors.WaitCursor;
		try { return Exporter.Export(_root, _deleteFirst.Checked); }
		catch (RegistryException ex) { Dialogs.Error(this, ex.Message); return null; }
		finally { Cursor = Cursors.Default; }
	}

	private void Save()
	{
		// The key name with spaces turned into hyphens, so "My Key" suggests "My-Key.reg", or
		// "export.reg" when there is no root.
		using var dialog = new SaveFileDialog { Filter = "Registry files (*.reg)|*.reg|All files (*.*)|*.*", FileName = (_root?.Key.Name ?? "export").Replace(' ', '-') + ".reg" };
		if (dialog.ShowDialog(this) != DialogResult.OK)
			return;
		// Built only after a file is chosen, so cancelling costs no registry reads.
		var script = Build();
		if (script is null)
			return;
		try
		{
			// Only I/O and access errors are caught and reported; other exceptions pass through.
			System.IO.File.WriteAllText(dialog.FileName, script, Reg.Scripts.RegFile.FileEncoding);
			_count.Text = "Saved: " + dialog.FileName;
		}
		catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
		{
			Dialogs.Error(this, "The file could not be written: " + ex.Message);
		}
	}
}
