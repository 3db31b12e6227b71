using System.Runtime.InteropServices;

namespace Remote.App;

/// <summary>
/// The events the remote desktop control calls back into, passed on to the delegates the tab
/// supplies. A fatal error is reported as a disconnect with the error code negated.
/// </summary>
[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
public sealed class RemoteDesktopEvents(Action connected, Action signedIn,
    Action<int> disconnected, Action<int, int> resized) : IRemoteDesktopEvents
{
    public void OnConnected() => connected();

    public void OnLoginComplete() => signedIn();

    public void OnDisconnected(int reason) => disconnected(reason);

    /// <summary>
    /// Negated so the handler can tell a fatal error code from an ordinary disconnect reason by its
    /// sign.
    /// </summary>
    public void OnFatalError(int code) => disconnected(-code);

    public void OnRemoteDesktopSizeChange(int width, int height) => resized(width, height);
}
