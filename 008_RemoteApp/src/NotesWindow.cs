using Remote.Notes;
using Remote.Sessions;

namespace Remote.App;

/// <summary>
/// The notes of one session, in a window of their own: the list of them on the left; on the right the chosen
/// one as it is written - its title, category, how it is written, whether it shows when the pointer rests on
/// the session - and below it as it reads, where a to-do is ticked and a command pasted into the session's
/// terminal.  The categories are kept in their own dialog.
/// </summary>
internal sealed class NotesWindow : Form
{
	private readonly AppServices _services;
	private readonly Action<string> _paste;
	private readonly ListBox _list = new() { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false };
	private readonly TextBox _title = new() { PlaceholderText = "Title (the first line stands in when there is none)" };
	private readonly ComboBox _category = new() { DropDownStyle = ComboBoxStyle.DropDown };
	private readonly ComboBox _format = new() { DropDownStyle = ComboBoxStyle.DropDownList };
	private readonly CheckBox _onHover = new() { Text = "Shown when the pointer rests on the session", AutoSize = true };
	private readonly TextBox _body = new()
	{
		Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, AcceptsTab = true, ScrollBars = ScrollBars.Vertical,
		Font = new Font("Consolas", 10F), WordWrap = true,
	};
	private readonly NoteView _view = new() { Dock = DockStyle.Top, Empty = "What is written above shows here." };
	private readonly Button _save = Ui.NewButton("Save", 0, 0, 88), _delete = Ui.NewButton("Delete", 0, 0, 88);
	private readonly Label _says = new() { AutoSize = true, ForeColor = Ui.Muted };
	private SessionProfile _session;
	/// <summary>The note on the right: one from the store, or a new one not saved yet.</summary>
	private ServerNote _note = new();
	/// <summary>Set while the right side is filled from a note, so that filling it is not taken as typing.</summary>
	private bool _filling;

	public NotesWindow(AppServices services, SessionProfile session, Func<bool> canPaste, Action<string> paste)
	{
		_services = services;
		_session = session;
		_paste = paste;
		Ui.BeginInit(this, "", 820, 560, false);
		MinimumSize = new Size(Ui.Px(560), Ui.Px(360));
		ShowInTaskbar = false;

		// The list of notes, each with its category's colour, and what is done to them below it.
		_list.ItemHeight = Ui.Px(24);
		_list.DrawItem += DrawNote;
		_list.SelectedIndexChanged += (_, _) => { if (!_filling && _list.SelectedItem is ServerNote note && note.Id != _note.Id && MayLeave()) Show(note); };
		var newNote = Ui.NewButton("New note", 0, 0, 96);
		var categories = Ui.NewButton("Categories...", 0, 0, 96);
		newNote.Click += (_, _) => NewNote();
		categories.Click += (_, _) => EditCategories();
		var tools = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Ui.Px(40), Padding = new Padding(Ui.Px(4)) };
		tools.Controls.AddRange([newNote, categories]);
		var left = new Panel { Dock = DockStyle.Left, Width = Ui.Px(240), Padding = new Padding(Ui.Px(6)) };
		left.Controls.Add(_list);
		left.Controls.Add(tools);

		// The note as it is written: its fields in a row, its body, and what is done with it.
		_format.Items.AddRange([.. Enum.GetValues<NoteFormat>().Select(format => (object)ServerNote.FormatName(format))]);
		var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, Padding = new Padding(0, Ui.Px(4), 0, Ui.Px(4)) };
		fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.Px(170)));
		foreach (var box in new Control[] { _title, _category, _format }) box.Dock = DockStyle.Fill;
		fields.Controls.Add(new Label { Text = "Title:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
		fields.Controls.Add(_title, 1, 0);
		fields.Controls.Add(new Label { Text = "Category:", AutoSize = true, Anchor = AnchorStyles.Left }, 2, 0);
		fields.Controls.Add(_category, 3, 0);
		fields.Controls.Add(new Label { Text = "Written as:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
		fields.Controls.Add(_format, 1, 1);
		fields.Controls.Add(_onHover, 2, 1);
		fields.SetColumnSpan(_onHover, 2);
		var foot = new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(40) };
		_save.Anchor = _delete.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		foot.Controls.AddRange([_says, _delete, _save]);
		foot.Layout += (_, _) =>
		{
			_save.Location = new Point(foot.ClientSize.Width - _save.Width - Ui.Px(8), Ui.Px(6));
			_delete.Location = new Point(_save.Left - _delete.Width - Ui.Px(8), Ui.Px(6));
			_says.Location = new Point(Ui.Px(4), Ui.Px(12));
		};
		var reading = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = SystemColors.Window, Padding = new Padding(Ui.Px(8)) };
		reading.Controls.Add(_view);
		var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
		split.Panel1.Controls.Add(_body);
		split.Panel2.Controls.Add(reading);
		var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Ui.Px(6)) };
		right.Controls.Add(split);
		right.Controls.Add(fields);
		right.Controls.Add(foot);
		Controls.Add(right);
		Controls.Add(left);

		// What is read follows what is written; a ticked to-do is saved at once, and a command goes to the terminal.
		_view.CanPaste = canPaste;
		_view.PasteCommand += command => _paste(command);
		_view.TaskToggled += (_, line) => { _body.Text = NoteText.Toggle(_body.Text.Replace("\r\n", "\n"), line).Replace("\n", "\r\n"); Save(); };
		foreach (var box in new Control[] { _title, _category, _body }) box.TextChanged += (_, _) => Written();
		_format.SelectedIndexChanged += (_, _) => Written();
		_onHover.CheckedChanged += (_, _) => Written();
		_save.Click += (_, _) => Save();
		_delete.Click += (_, _) => Delete();
		_services.Notes.Changed += Moved;
		Ui.EndInit(this);

		Follow(session);
		Fill();
		if (_list.Items.Count > 0) _list.SelectedIndex = 0;
		else NewNote();
	}

	/// <summary>A category's colour, from the <c>#rrggbb</c> it is kept as.</summary>
	public static Color ColorOf(string hex) => NoteView.ColorOf(hex);

	/// <summary>The session was saved again, renamed perhaps: the window follows it.</summary>
	public void Follow(SessionProfile session)
	{
		_session = session;
		Text = "Notes - " + session.DisplayName;
	}

	/// <summary>Starts a note, not saved until Save is pressed.</summary>
	public void NewNote()
	{
		if (!MayLeave()) return;
		Show(new ServerNote());
		_list.ClearSelected();
		_body.Focus();
	}

	/// <summary>Shows one of the session's notes.</summary>
	public void Choose(Guid note)
	{
		if (_list.Items.Cast<ServerNote>().FirstOrDefault(item => item.Id == note) is { } found) _list.SelectedItem = found;
	}

	/// <summary>Whether what is written differs from what the note has.</summary>
	private bool Changed => Now() is var now && (now.Title != _note.Title || now.Category != _note.Category || now.Format != _note.Format
		|| now.OnHover != _note.OnHover || now.Body != _note.Body);

	/// <summary>The note as the right side has it.</summary>
	private ServerNote Now() => _note with
	{
		Title = _title.Text.Trim(), Category = _category.Text.Trim(), OnHover = _onHover.Checked,
		Format = _format.SelectedIndex >= 0 ? Enum.GetValues<NoteFormat>()[_format.SelectedIndex] : NoteFormat.Markdown,
		Body = _body.Text.Replace("\r\n", "\n"),
	};

	private void Show(ServerNote note)
	{
		_note = note;
		_filling = true;
		_title.Text = note.Title;
		_category.Items.Clear();
		_category.Items.AddRange([.. _services.Notes.Categories.Select(category => (object)category.Name)]);
		_category.Text = note.Category;
		_format.SelectedIndex = Array.IndexOf(Enum.GetValues<NoteFormat>(), note.Format);
		_onHover.Checked = note.OnHover;
		_body.Text = note.Body.Replace("\n", "\r\n");
		_filling = false;
		Written();
	}

	/// <summary>What is written is read below it, and the window says whether it is saved.</summary>
	private void Written()
	{
		if (_filling) return;
		var now = Now();
		_view.ShowNotes(now.Body.Trim().Length > 0 ? [now] : [], _services.Notes.CategoryOf);
		var readable = _services.Notes.Readable(_session.Id);
		_save.Enabled = readable && Changed;
		_delete.Enabled = readable && _services.Notes.Of(_session.Id).Any(note => note.Id == _note.Id);
		_says.ForeColor = readable ? Ui.Muted : Ui.Bad;
		_says.Text = !readable ? "These notes were kept by another Windows user or on another computer: they cannot be read here."
			: Changed ? "Not saved." : "";
	}

	/// <summary>The session's notes, the chosen one kept chosen.</summary>
	private void Fill()
	{
		_filling = true;
		_list.BeginUpdate();
		_list.Items.Clear();
		_list.Items.AddRange([.. _services.Notes.Of(_session.Id)]);
		_list.SelectedItem = _list.Items.Cast<ServerNote>().FirstOrDefault(note => note.Id == _note.Id);
		_list.EndUpdate();
		_filling = false;
		Written();
	}

	private void Save()
	{
		try { _services.Notes.Save(_session.Id, _note = Now() with { ChangedAt = DateTimeOffset.UtcNow }); }
		catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException)
		{ Dialogs.Error(this, error.Message); }
	}

	private void Delete()
	{
		if (!Dialogs.Confirm(this, $"Delete the note {_note.DisplayTitle}?", danger: true)) return;
		try { _services.Notes.Delete(_session.Id, _note.Id); }
		catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException)
		{ Dialogs.Error(this, error.Message); return; }
		_note = new ServerNote();
		if (_list.Items.Count > 0) _list.SelectedIndex = 0;
		else Show(new ServerNote());
	}

	private void EditCategories()
	{
		using var dialog = new NoteCategoriesDialog(_services.Notes);
		dialog.ShowDialog(this);
		Fill();
	}

	/// <summary>True when leaving the note loses nothing, or loses only what the user chose to lose.</summary>
	private bool MayLeave()
	{
		if (!Changed || Now().Body.Trim().Length == 0 && _note.Body.Length == 0) return true;
		switch (Dialogs.Ask(this, $"Save the note {Now().DisplayTitle} first?"))
		{
			case DialogResult.Yes: Save(); return true;
			case DialogResult.No: return true;
			default: Fill(); return false;
		}
	}

	/// <summary>The store moved: this session's notes, or the categories, are listed again.</summary>
	private void Moved(Guid? session)
	{
		if (session is null || session == _session.Id) Ui.Post(this, () => { if (!IsDisposed) Fill(); });
	}

	private void DrawNote(object? sender, DrawItemEventArgs e)
	{
		if (e.Index < 0 || _list.Items[e.Index] is not ServerNote note) return;
		e.DrawBackground();
		using var brush = new SolidBrush(note.Category.Length > 0 ? ColorOf(_services.Notes.CategoryOf(note.Category).Color) : Ui.Border);
		e.Graphics.FillRectangle(brush, e.Bounds.X + Ui.Px(4), e.Bounds.Y + Ui.Px(4), Ui.Px(4), e.Bounds.Height - Ui.Px(8));
		TextRenderer.DrawText(e.Graphics, (note.OnHover ? "\u2022 " : "") + note.DisplayTitle, _list.Font,
			new Rectangle(e.Bounds.X + Ui.Px(14), e.Bounds.Y, e.Bounds.Width - Ui.Px(16), e.Bounds.Height),
			(e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText : _list.ForeColor,
			TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		if (e.CloseReason == CloseReason.UserClosing && !MayLeave()) e.Cancel = true;
		base.OnFormClosing(e);
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		Ui.TitleBar(this);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) _services.Notes.Changed -= Moved;
		base.Dispose(disposing);
	}
}
