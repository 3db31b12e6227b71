using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Remote.Sessions;

namespace Remote.App;

/// <summary>
/// Base for a session view hosted in the main panel.
/// </summary>
internal abstract class SessionView : UserControl, IStripPage
{
    protected SessionView(AppServices services, SessionProfile profile)
    {
        Services = services;
        Profile = profile;
        Dock = DockStyle.Fill;
        // The title starts as the profile's display name and changes only through Rename.
        Title = profile.DisplayName;
    }

    protected AppServices Services { get; }
    public SessionProfile Profile { get; }

    public string Title { get; private set; }
    public SessionState State { get; private set; }
    /// <summary>Status text.</summary>
    public string Status { get; private set; } = "";
    /// <summary>Session note.</summary>
    public string Note { get; private set; } = "";
    /// <summary>Destination detail.</summary>
    public string Detail { get; private set; } = "";

    public abstract Task ConnectAsync();
    public abstract Task DisconnectAsync();

    public bool IsConnected => State == SessionState.Connected;

    /// <summary>
    /// Derived views may override this to report work beyond being connected.
    /// </summary>
    public virtual bool Busy => IsConnected;
    /// <summary>Raised when the state, title, status, note or detail changes.</summary>
    public event Action Changed;

    /// <summary>
    /// Each setter raises Changed after storing, so handlers always read the new values; with no
    /// subscribers nothing is raised.
    /// </summary>
    protected void Set(SessionState state, string status) { State = state; Status = status; Changed?.Invoke(); }
    protected void SetNote(string note) { Note = note; Changed?.Invoke(); }
    protected void SetDetail(string detail) { Detail = detail; Changed?.Invoke(); }
    public void Rename(string title) { Title = title; Changed?.Invoke(); }

    // As a tab of the window's strip: never marked nor fixed, with where it goes for its tooltip.
    bool IStripPage.Marked => false;
    PageMark IStripPage.Mark => PageMark.Remote;
    bool IStripPage.Fixed => false;
    string IStripPage.Tip => Profile.Target;
}
