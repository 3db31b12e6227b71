using Remote.Notes;
using Remote.Sessions;

namespace Remote.App;

/// <summary>
/// The card that comes up beside a session's line in the tree while the pointer rests on it: where the session
/// goes, and its notes as they read, with links to the notes' window.  It takes no focus from the window.
/// </summary>
internal sealed class NoteCard : Form
{
	private readonly Label _name = new() { Dock = DockStyle.Top, AutoEllipsis = true, Height = Ui.Px(22) };
	private readonly Label _where = new() { Dock = DockStyle.Top, AutoEllipsis = true, Height = Ui.Px(20), ForeColor = Ui.Muted };
	private readonly Panel _reading = new() { Dock = DockStyle.Fill, AutoScroll = true };
	private readonly NoteView _view = new() { Dock = DockStyle.Top };
	private readonly LinkLabel _open = new() { Text = "Open the notes", AutoSize = true };
	private readonly LinkLabel _new = new() { Text = "New note", AutoSize = true };

	public NoteCard()
	{
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual;
		Font = Ui.BaseFont;
		BackColor = SystemColors.Window;
		Padding = new Padding(Ui.Px(10), Ui.Px(8), Ui.Px(10), Ui.Px(6));
		_name.Font = new Font(Ui.BaseFont, FontStyle.Bold);
		var foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Ui.Px(24) };
		foot.Controls.AddRange([_open, _new]);
		_reading.Controls.Add(_view);
		Controls.Add(_reading);
		Controls.Add(foot);
		Controls.Add(_where);
		Controls.Add(_name);

		_view.NoteChosen += note => { if (Session is { } session) OpenNotes?.Invoke(session, note.Id); };
		_view.TaskToggled += (note, line) => { if (Session is { } session) TaskToggled?.Invoke(session, note, line); };
		_view.PasteCommand += command => { if (Session is { } session) PasteCommand?.Invoke(session, command); };
		_view.CanPaste = () => Session is { } session && CanPaste?.Invoke(session) == true;
		_open.LinkClicked += (_, _) => { if (Session is { } session) OpenNotes?.Invoke(session, null); };
		_new.LinkClicked += (_, _) => { if (Session is { } session) NewNote?.Invoke(session); };
	}

	/// <summary>The session the card tells of, or null before it has told of one.</summary>
	public SessionProfile? Session { get; private set; }

	/// <summary>Whether a command can be pasted into a terminal of the session now.</summary>
	public Func<SessionProfile, bool>? CanPaste { get; init; }

	/// <summary>The notes' window is asked for, at a note or at none.</summary>
	public event Action<SessionProfile, Guid?>? OpenNotes;
	public event Action<SessionProfile>? NewNote;
	public event Action<SessionProfile, ServerNote, int>? TaskToggled;
	public event Action<SessionProfile, string>? PasteCommand;

	protected override bool ShowWithoutActivation => true;

	/// <summary>Tells of a session: where it goes, and its notes, beside its line in the tree (in screen
	/// coordinates), on the screen the line is on.</summary>
	public void Tell(SessionProfile session, string where, IReadOnlyList<ServerNote> notes, Func<string, NoteCategory?> category,
		Rectangle row, bool readable)
	{
		Session = session;
		_name.Text = session.DisplayName;
		_where.Text = where;
		_view.Empty = readable ? "No notes." : "These notes were kept by another Windows user or on another computer: they cannot be read here.";
		_view.ShowNotes(notes, category, titles: true);
		var width = Ui.Px(380);
		_view.Width = width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
		var screen = Screen.FromRectangle(row).WorkingArea;
		var height = Math.Min(Ui.Px(480), _view.HeightFor(_view.Width) + _name.Height + _where.Height + Ui.Px(24) + Padding.Vertical);
		Bounds = new Rectangle(
			Math.Clamp(row.Right + Ui.Px(4), screen.Left, Math.Max(screen.Left, screen.Right - width)),
			Math.Clamp(row.Top, screen.Top, Math.Max(screen.Top, screen.Bottom - height)), width, height);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		using var edge = new Pen(Ui.Border);
		e.Graphics.DrawRectangle(edge, 0, 0, Width - 1, Height - 1);
	}
}
