using Remote.Database;

namespace Remote.App;

/// <summary>
/// A page of a database session's window: the objects, a table, a design, a script, a query, a diagram,
/// the users or the activity.  It sits on the view's strip, says what its tile reads, and is told when the
/// session is connected and when it must let go of what it holds.
/// </summary>
internal abstract class DatabasePage : UserControl, IStripPage
{
	protected DatabasePage(DatabaseView view, AppServices services, string database)
	{
		View = view;
		Services = services;
		Database = database;
		Dock = DockStyle.Fill;
	}

	/// <summary>The session's window the page is on.</summary>
	public DatabaseView View { get; }

	protected AppServices Services { get; }

	/// <summary>The database the page works in, "" for the session's own.</summary>
	public string Database { get; protected set; }

	public string Title { get; private set; } = "";

	/// <summary>On while the page holds something not yet saved or applied.</summary>
	public bool Marked { get; private set; }

	public virtual PageMark Mark => PageMark.Sheet;
	public virtual string Tip => Title;
	/// <summary>Never closed: the objects page.</summary>
	public virtual bool Fixed => false;
	/// <summary>True while the page is waiting on the server.</summary>
	public virtual bool Working => false;
	/// <summary>What closing the page would lose, or null for nothing.</summary>
	public virtual string? WouldLose => null;

	public event Action? Changed;

	/// <summary>The session is connected: the page reads what it shows.</summary>
	public virtual void Connected() { }

	/// <summary>The session is going: the page lets go of the lines it opened and of what it read.</summary>
	public virtual Task LetGoAsync() => Task.CompletedTask;

	/// <summary>Names the page's tile, marked or not, and tells the strip.</summary>
	protected void Call(string title, bool marked = false)
	{
		Title = title;
		Marked = marked;
		Changed?.Invoke();
	}
}
