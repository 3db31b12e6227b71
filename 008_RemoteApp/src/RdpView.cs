using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using Remote.Sessions;

namespace Remote.App;

/// <summary>
/// A Windows desktop over RDP, in the Remote Desktop control Windows itself carries (mstscax.dll, an ActiveX
/// control): hosted in the tab, told where to go and who signs in, and followed through its events.  The
/// password is the saved one; without one the remote computer asks for it.  The clipboard, the Windows keys
/// and full screen follow the session's settings, and Zoom steps through the control's zoom levels.  The
/// control is Windows': elsewhere the tab says so.
/// </summary>
internal sealed class RdpView : SessionView
{
	/// <summary>The zoom levels the control takes, in percent.</summary>
	private static readonly int[] Levels = [100, 125, 150, 175, 200, 250, 300, 400, 500];

	private readonly Label _says = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ui.Muted };
	private Desktop? _desktop;
	private AxHost.ConnectionPointCookie? _events;
	private int _zoom;

	public RdpView(AppServices services, SessionProfile profile) : base(services, profile)
	{
		Controls.Add(_says);
		// The session's scale is where the zoom starts: the nearest level at or under it.
		_zoom = Math.Max(0, Array.FindLastIndex(Levels, level => level <= profile.DesktopScale));
	}

	public override Task ConnectAsync()
	{
		// A second connect while one is under way or done is ignored.
		if (State is SessionState.Connecting or SessionState.Connected) return Task.CompletedTask;
		if (!OperatingSystem.IsWindows())
		{
			Told(SessionState.Disconnected, "Remote Desktop is shown by the control Windows comes with: it opens on Windows only.");
			return Task.CompletedTask;
		}
		Told(SessionState.Connecting, $"Connecting to {Profile.Host}:{Profile.EffectivePort}...");
		try
		{
			if (_desktop is null)
			{
				_desktop = new Desktop { Dock = DockStyle.Fill };
				Controls.Add(_desktop);
				_desktop.CreateControl();
				_events = new AxHost.ConnectionPointCookie(_desktop.Control, new RemoteDesktopEvents(
					() => Ui.Post(this, () => Told(SessionState.Authenticating, "Connected: signing in...")),
					() => Ui.Post(this, SignedIn),
					reason => Ui.Post(this, () => Ended(reason)),
					(width, height) => Ui.Post(this, () => SetDetail($"{width} x {height}"))), typeof(IRemoteDesktopEvents));
			}
			dynamic rdp = _desktop.Control;
			rdp.Server = Profile.Host;
			rdp.UserName = Profile.Username;
			rdp.Domain = Profile.Domain;
			var size = Profile.FullScreen ? Screen.FromControl(this).Bounds.Size : ClientSize;
			rdp.DesktopWidth = Math.Max(640, size.Width);
			rdp.DesktopHeight = Math.Max(480, size.Height);
			rdp.FullScreen = Profile.FullScreen;
			rdp.AdvancedSettings2.RDPPort = Profile.EffectivePort;
			rdp.AdvancedSettings2.EnableCredSspSupport = true;
			rdp.AdvancedSettings2.RedirectClipboard = Profile.Clipboard;
			// 1 sends the Windows keys to the remote computer, 0 keeps them here.
			rdp.SecuredSettings2.KeyboardHookMode = Profile.WindowsKeys ? 1 : 0;
			if (Password() is { } password) ((IRemoteDesktopPassword)_desktop.Control).ClearTextPassword = password;
			rdp.Connect();
		}
		catch (Exception ex) when (ex is COMException or InvalidOperationException or RuntimeBinderException or InvalidCastException)
		{
			Told(SessionState.Disconnected, "The Remote Desktop control could not connect: " + ex.Message);
			Services.Log(Profile.Target + " (RDP): " + ex.Message);
		}
		return Task.CompletedTask;
	}

	public override Task DisconnectAsync()
	{
		if (_desktop?.Control is { } control && State != SessionState.Disconnected)
		{
			try { ((dynamic)control).Disconnect(); }
			catch (Exception ex) when (ex is COMException or RuntimeBinderException) { }
		}
		Told(SessionState.Disconnected, "Disconnected");
		return Task.CompletedTask;
	}

	/// <summary>Zooms the remote desktop in or out by steps of the control's zoom levels.</summary>
	public void Zoom(int steps)
	{
		_zoom = Math.Clamp(_zoom + steps, 0, Levels.Length - 1);
		if (_desktop?.Control is not { } control) return;
		object level = (uint)Levels[_zoom];
		try { ((IRemoteDesktopExtended)control).Set("ZoomLevel", ref level); }
		catch (Exception ex) when (ex is COMException or InvalidCastException) { Services.Log(Profile.Target + " (RDP zoom): " + ex.Message); }
	}

	/// <summary>The saved password, when there is one this Windows user can read.</summary>
	private string? Password()
	{
		if (Profile.PasswordToUse is not { Length: > 0 } kept) return null;
		try { return Services.Secrets.Unprotect(kept); }
		catch (InvalidOperationException) { return null; }
	}

	private void SignedIn()
	{
		Told(SessionState.Connected, $"Connected - {Profile.Host}:{Profile.EffectivePort}, zoom {Levels[_zoom]}%");
		Services.Sessions.Connected(Profile.Id);
		if (_zoom > 0) Zoom(0);
	}

	/// <summary>The control let go: a reason it gives, or a fatal error's code negated.</summary>
	private void Ended(int reason)
	{
		string why = reason < 0 ? $"The Remote Desktop control failed (error {-reason})." : "Disconnected";
		if (reason > 3 && _desktop?.Control is { } control)
		{
			try { why = (string)((dynamic)control).GetErrorDescription((uint)reason, (uint)((dynamic)control).ExtendedDisconnectReason); }
			catch (Exception ex) when (ex is COMException or RuntimeBinderException) { why = $"Disconnected (reason {reason})."; }
		}
		Told(SessionState.Disconnected, why);
	}

	/// <summary>The state, said in the tab where the desktop is not shown.</summary>
	private void Told(SessionState state, string text)
	{
		Set(state, text);
		_says.Text = Profile.DisplayName + "\r\n\r\n" + text + (state == SessionState.Disconnected ? "\r\n\r\nConnect (Ctrl+Shift+R) to try again." : "");
		// The desktop is in front while there is one to show: the remote computer's own sign-in included.
		if (state == SessionState.Disconnected || _desktop is null) _says.BringToFront();
		else _desktop.BringToFront();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) _events?.Disconnect();
		base.Dispose(disposing);
	}

	/// <summary>The Remote Desktop control (MsRdpClient9NotSafeForScripting), hosted as the ActiveX control it is.</summary>
	private sealed class Desktop() : AxHost("8B918B82-7985-4C24-89DF-C33AD2BBFBCD")
	{
		public object Control => GetOcx() ?? throw new InvalidOperationException("The Remote Desktop control is not there.");
	}
}
