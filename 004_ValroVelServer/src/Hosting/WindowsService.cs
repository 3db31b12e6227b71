using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ValroVel.Server.Support;

namespace ValroVel.Server.Hosting;

/// <summary>
/// The pieces of Win32 the server needs to be an operating-system service. They are handled
/// natively, so no NuGet package has to be trusted for a binary that will run as an account
/// that starts with the machine:
///
///   - StartServiceCtrlDispatcher hands the calling thread over to the service control
///     manager, which drives the service through SERVICE_STATUS_HANDLE. The body runs on a
///     worker thread, not this one, because it blocks for the life of the process and this
///     thread must be free to receive stop and shutdown control requests.
///   - The control handler reports stop-pending and then cancels the token the body is
///     listening to.
///   - The service control manager is how a running service is stopped and started, which
///     is what sc.exe and the Services console do underneath.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsService
{
    private static string _name = "";

    private static readonly CancellationTokenSource Stop = new();
    /// <summary>
    /// The delegate is kept in a static field so the garbage collector cannot reclaim it while the
    /// service control manager still holds the function pointer made from it.
    /// </summary>
    private static readonly ServiceMainProc Main = ServiceMain;
    /// <summary>
    /// Held for the same reason as Main: native code calls this handler for the whole life of the
    /// service.
    /// </summary>
    private static readonly HandlerEx Handler = OnControl;

    private static Func<CancellationToken, Task<int>>? _body;
    private static nint _handle;
    private static int _exitCode;

    private const int ServiceWin32OwnProcess = 0x10;

    private const int StateStopped = 1;
    private const int StateStartPending = 2;
    private const int StateStopPending = 3;
    private const int StateRunning = 4;

    private const int AcceptStop = 0x1;
    private const int AcceptShutdown = 0x4;

    private const int ControlStop = 0x1;
    private const int ControlInterrogate = 0x4;
    private const int ControlShutdown = 0x5;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int HandlerEx(int control, int eventType, nint eventData, nint context);

    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
    private delegate void ServiceMainProc(int argc, nint argv);

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public int ServiceType;
        public int CurrentState;
        public int ControlsAccepted;
        // 0 means NO_ERROR and is what a healthy service reports; 1066 is
        // ERROR_SERVICE_SPECIFIC_ERROR, which points at ServiceSpecificExitCode.
        public int Win32ExitCode;
        public int ServiceSpecificExitCode;
        public int CheckPoint;
        public int WaitHint;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceTableEntry
    {
        public string ServiceName;
        public ServiceMainProc ServiceProc;
    }

    [DllImport("advapi32.dll", EntryPoint = "StartServiceCtrlDispatcherW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartServiceCtrlDispatcherW([In] ServiceTableEntry[] table);

    [DllImport("advapi32.dll", EntryPoint = "RegisterServiceCtrlHandlerExW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint RegisterServiceCtrlHandlerExW(
        string serviceName, HandlerEx handler, nint context);

    [DllImport("advapi32.dll", EntryPoint = "SetServiceStatus", SetLastError = true)]
    private static extern bool SetServiceStatus(nint handle, ref ServiceStatus status);

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManagerW(string? machineName, string? databaseName,
        int access);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenServiceW(nint manager, string serviceName, int access);

    [DllImport("advapi32.dll", EntryPoint = "QueryServiceStatus", SetLastError = true)]
    private static extern bool QueryServiceStatus(nint service, out ServiceStatus status);

    [DllImport("advapi32.dll", EntryPoint = "ControlService", SetLastError = true)]
    private static extern bool ControlService(nint service, int control,
        out ServiceStatus status);

    [DllImport("advapi32.dll", EntryPoint = "StartServiceW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartServiceW(nint service, int argumentCount, nint arguments);

    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    // 5 is ERROR_ACCESS_DENIED and 1060 ERROR_SERVICE_DOES_NOT_EXIST.
    private const int ScManagerConnect = 0x1;
    private const int ServiceQueryStatus = 0x4;
    private const int ServiceStart = 0x10;
    private const int ServiceStop = 0x20;

    private const int ErrorAccessDenied = 5;
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceAlreadyRunning = 1056;

    /// <summary>
    /// Restarts the named windows service if it is running and waits till it reports
    /// running again. Returns what happened, for the log, including why nothing was
    /// restarted or how the restart failed.
    /// </summary>
    public static string RestartIfRunning(string name)
    {
        var manager = OpenSCManagerW(null, null, ScManagerConnect);
        if (manager == nint.Zero)
            return $"the service control manager could not be reached (error "
                 + $"{Marshal.GetLastPInvokeError()}) - restart the {name} service to run the "
                 + "new build";

        try
        {
            // All three rights are requested at once. If the account lacks any of them, the open
            // fails with access denied.
            var service = OpenServiceW(manager, name, ServiceQueryStatus | ServiceStart
                                                     | ServiceStop);
            if (service == nint.Zero)
            {
                var error = Marshal.GetLastPInvokeError();
                return error == ErrorAccessDenied
                    ? $"restarting the {name} service needs an elevated prompt: sc stop {name}, "
                      + $"then sc start {name}"
                    : error == ErrorServiceDoesNotExist
                        ? $"there is no {name} service here - restart the server to run the "
                          + "new build"
                        : $"the {name} service could not be opened (error {error}) - restart it "
                          + "to run the new build";
            }

            try
            {
                // A failed query is treated like "not running", so nothing is stopped.
                if (!QueryServiceStatus(service, out var status)
                    || status.CurrentState != StateRunning)
                    return $"the {name} service is not running, so nothing was restarted";

                if (!ControlService(service, ControlStop, out _))
                    return $"*WARNING* the {name} service did not accept the stop (error "
                         + $"{Marshal.GetLastPInvokeError()}): sc stop {name}, then sc start "
                         + name;

                // A stopped service cannot be started until it reports stopped, so the start waits
                // for that.
                if (!WaitFor(service, StateStopped, TimeSpan.FromSeconds(60)))
                    return $"*WARNING* the {name} service did not stop within a minute: sc start "
                         + $"{name} once it has";

                if (!StartServiceW(service, 0, nint.Zero))
                    return $"*WARNING* the {name} service stopped but did not start again (error "
                         + $"{Marshal.GetLastPInvokeError()}): sc start {name}";

                return WaitFor(service, StateRunning, TimeSpan.FromSeconds(30))
                    ? $"the {name} service was restarted and runs the new build"
                    : $"*WARNING* the {name} service did not come back within 30 s: sc query "
                      + $"{name}, and its log";
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Whether the named service is installed and this account may start it. The service
    /// control manager is asked, because it keys services by name, not by executable.
    /// </summary>
    public static bool CanStart(string name)
    {
        var manager = OpenSCManagerW(null, null, ScManagerConnect);
        if (manager == nint.Zero) return false;
        try
        {
            var service = OpenServiceW(manager, name, ServiceStart);
            if (service == nint.Zero) return false; // not installed, or not allowed
            // Opening with start access is the whole check, so the handle is closed straight away
            // without starting anything.
            CloseServiceHandle(service);
            return true;
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Starts the named service and returns without waiting for it to report running.
    /// Returns null when it was started or was already running, otherwise the reason it
    /// did not start.
    /// </summary>
    public static string? Start(string name)
    {
        var manager = OpenSCManagerW(null, null, ScManagerConnect);
        if (manager == nint.Zero)
            return $"the service control manager could not be reached (error "
                 + $"{Marshal.GetLastPInvokeError()})";
        try
        {
            var service = OpenServiceW(manager, name, ServiceStart);
            if (service == nint.Zero)
            {
                var error = Marshal.GetLastPInvokeError();
                return error == ErrorAccessDenied
                    ? $"this account may not start the {name} service"
                    : error == ErrorServiceDoesNotExist
                        ? $"there is no {name} service here"
                        : $"the {name} service could not be opened (error {error})";
            }

            try
            {
                if (StartServiceW(service, 0, nint.Zero)) return null;
                var error = Marshal.GetLastPInvokeError();
                // A start that races with another start still counts as success.
                return error == ErrorServiceAlreadyRunning
                    ? null
                    : $"the {name} service did not start (error {error})";
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    private static bool WaitFor(nint service, int state, TimeSpan timeout)
    {
        // Polling every 250 ms, a 30 s timeout allows about 120 queries. The loop can end up to
        // 250 ms after the last query, so a state reached in that gap still returns false.
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            if (QueryServiceStatus(service, out var status) && status.CurrentState == state)
                return true;
            Thread.Sleep(250);
        }
        return false;
    }

    /// <summary>
    /// Hands the process to the service control manager. Returns false when the dispatcher
    /// refuses, which is what happens when the binary is run from a console: there is no
    /// service calling it, so the caller should carry on as a console process rather than
    /// treating the refusal as a failure.
    /// </summary>
    public static bool Run(string name, Func<CancellationToken, Task<int>> body, out int exitCode)
    {
        // ServiceMain receives only argc and argv, so the name and body reach it through these
        // statics, which must be set before the dispatcher is called.
        _name = name;
        _body = body;

        // The dispatcher reads entries until it meets one whose fields are all null, so the empty
        // second entry ends the table.
        ServiceTableEntry[] table =
        [
            new ServiceTableEntry { ServiceName = name, ServiceProc = Main },
            new ServiceTableEntry(),
        ];

        var dispatched = StartServiceCtrlDispatcherW(table);
        // The dispatcher returns only once the service has stopped, so ServiceMain has already
        // stored the body's exit code here.
        exitCode = _exitCode;
        return dispatched;
    }

    private static void ServiceMain(int argc, nint argv)
    {
        // This name must match the table entry's name, because the handler is registered under the
        // service the dispatcher started.
        _handle = RegisterServiceCtrlHandlerExW(_name, Handler, nint.Zero);
        if (_handle == nint.Zero)
        {
            // Without a handle there is nothing to report through and nothing to stop the
            // service with, so running would only leave an unstoppable process behind.
            return;
        }

        // The wait hint tells the service control manager to expect the next status update within
        // 10 s.
        Report(StateStartPending, 0, waitHintMs: 10000);

        // The body runs on a thread-pool thread while this thread blocks below. Running is
        // reported as soon as the task is queued, not when the body is ready.
        var worker = Task.Run(() => _body!(Stop.Token));
        Report(StateRunning, 0);

        try
        {
            // GetResult rethrows the body's own exception rather than an AggregateException. Any
            // exception, including a cancellation, ends with exit code 1.
            _exitCode = worker.GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            Log.Error("the service stopped with an error", ("error", e.ToString()));
            _exitCode = 1;
        }

        // A non-zero exit code is reported as error 1066, with the code itself in
        // ServiceSpecificExitCode.
        Report(StateStopped, _exitCode);
    }

    private static int OnControl(int control, int eventType, nint eventData, nint context)
    {
        switch (control)
        {
            case ControlStop:
            case ControlShutdown:
                // Stop-pending is reported with a wait hint, then the token the body
                // listens to is cancelled.
                Report(StateStopPending, 0, waitHintMs: 15000);
                // Stop-pending is reported before cancelling. If cancelling came first, the body
                // could finish and ServiceMain could report stopped before this handler's
                // stop-pending status overwrote it.
                Stop.Cancel();
                return 0;

            case ControlInterrogate:
                // Returning 0 for interrogate lets the service control manager treat the service
                // as responsive.
                return 0;

            default:
                // 120 is ERROR_CALL_NOT_IMPLEMENTED: the control is not handled.
                return 120;
        }
    }

    private static int _checkPoint;

    private static void Report(int state, int exitCode, int waitHintMs = 0)
    {
        ServiceStatus status = new()
        {
            ServiceType = ServiceWin32OwnProcess,
            CurrentState = state,
            ControlsAccepted = state == StateRunning
                ? AcceptStop | AcceptShutdown
                : 0,
            Win32ExitCode = exitCode == 0 ? 0 : 1066,
            ServiceSpecificExitCode = exitCode,
            CheckPoint = state is StateStartPending or StateStopPending ? ++_checkPoint : 0,
            WaitHint = waitHintMs,
        };

        SetServiceStatus(_handle, ref status);
    }
}
