using Remote.Sessions;

namespace Remote.App;

/// <summary>
/// What the dialogs that bring sessions over from another program share: the files chosen are read into a
/// list, each thing found ticked when it can come over (and said why not when it cannot), and what is ticked
/// goes into a folder of the sessions tree.
/// </summary>
internal abstract class ImportDialog : Form
{
	private readonly FlowLayoutPanel _choose = new() { Location = new Point(14, 74), Size = new Size(632, 34) };
	private readonly ListView _found = new()
	{
		Location = new Point(14, 112), Size = new Size(632, 250), View = View.Details, CheckBoxes = true, FullRowSelect = true,
		Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
	};
	private readonly TextBox _into;
	private readonly Label _says = new() { Location = new Point(14, 372), Size = new Size(632, 18), AutoEllipsis = true, ForeColor = Ui.Muted };

	protected ImportDialog(string title, string note, string folder, params (string Heading, int Width)[] columns)
	{
		Ui.BeginInit(this, title, 660, 450);
		Controls.Add(new Label { Text = note, Location = new Point(14, 10), Size = new Size(632, 60), ForeColor = Ui.Muted });
		Controls.Add(_choose);
		foreach (var (heading, width) in columns) _found.Columns.Add(heading, Ui.Px(width));
		Controls.Add(_found);
		Controls.Add(_says);
		Controls.Add(Ui.NewLabel("Into the folder:", 14, 408));
		Controls.Add(_into = Ui.NewText(120, 408, 230, folder));
		var (ok, _) = Ui.OkCancel(this, "Import");
		// The dialog closes only once what is ticked has come over.
		ok.DialogResult = DialogResult.None;
		ok.Click += (_, _) =>
		{
			var ticked = _found.CheckedItems.Cast<ListViewItem>().Select(item => item.Tag!).ToList();
			if (ticked.Count == 0) { Dialogs.Info(this, "Choose what to import first, and tick it."); return; }
			try { Import(ticked, _into.Text.Trim().Trim('/')); }
			catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Dialogs.Warn(this, error.Message); return; }
			DialogResult = DialogResult.OK;
		};
		// A line that cannot come over stays unticked.
		_found.ItemCheck += (_, e) => { if (_found.Items[e.Index].ForeColor == Ui.Muted) e.NewValue = CheckState.Unchecked; };
		Ui.EndInit(this);
	}

	/// <summary>A button of the row that chooses what is read.</summary>
	protected void Choose(string text, Action chosen)
	{
		var button = Ui.NewButton(text, 0, 0, 150);
		button.Click += (_, _) => chosen();
		_choose.Controls.Add(button);
	}

	/// <summary>Lists what was found: each with its cells, and why it cannot come over when it cannot.</summary>
	protected void List(IEnumerable<(object Found, string[] Cells, string? Why)> found)
	{
		_found.BeginUpdate();
		_found.Items.Clear();
		foreach (var (tag, cells, why) in found)
		{
			var item = new ListViewItem(why is null ? cells : [.. cells.SkipLast(1), why]) { Tag = tag };
			if (why is not null) item.ForeColor = Ui.Muted;
			_found.Items.Add(item);
			item.Checked = why is null;
		}
		_found.EndUpdate();
		var can = _found.Items.Cast<ListViewItem>().Count(item => item.Checked);
		_says.Text = $"{_found.Items.Count} found, {can} of them can come over.";
	}

	/// <summary>Says why nothing could be read.</summary>
	protected void Refused(string why)
	{
		_found.Items.Clear();
		_says.Text = why;
	}

	/// <summary>Brings over what is ticked, into the folder given ("" for the top of the tree).</summary>
	protected abstract void Import(IReadOnlyList<object> ticked, string folder);

	/// <summary>A folder under the one given.</summary>
	protected static string Under(string folder, string below) =>
		folder.Length == 0 ? below : below.Length == 0 ? folder : folder + "/" + below;

	/// <summary>A session of the protocol already kept under that folder and name.</summary>
	protected static SessionProfile? Kept(AppServices services, string folder, string name, SessionProtocol protocol) =>
		services.Sessions.All.FirstOrDefault(session => !session.Temporary && session.Protocol == protocol
			&& session.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase) && session.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		Ui.TitleBar(this);
	}
}
