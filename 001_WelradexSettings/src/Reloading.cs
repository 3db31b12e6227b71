using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Welradex.Settings;

/// <summary>
/// One daemon reading of its settings, and what it said then. Written down as
/// reload.state in the data folder.
/// </summary>
public sealed record ReloadState(
    long Done,
    bool Ok,
    string Message,
    DateTimeOffset At,
    int ProcessId,
    DateTimeOffset Started
)
{
    /// <summary>The state file's name in the daemon's data folder.</summary>
    public const string FileName = "reload.state";

    /// <summary>
    /// Read and Write share these options, so property names match on both sides.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The state in the file, or none - the file is not there, or torn.</summary>
    public static ReloadState? Read(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<ReloadState>(File.ReadAllText(path), Json) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes it: into a file of its own and onto the name, so whatever waits
    /// for it never reads one half-written.
    /// </summary>
    public void Write(string path)
    {
        // GetFullPath so a bare file name still has a directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temporary file sits beside the target, so the move is a rename within one folder.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>
/// A daemon side of the reload: it asks whether a reload was asked for, does it,
/// and reports it. Start(token) keeps that up until the token is cancelled, and
/// disposing it stops it at once.
/// </summary>
public sealed class ReloadListener : IAsyncDisposable
{
    private readonly IReloadRequests _requests;
    private readonly string _stateFile;
    private readonly Func<CancellationToken, Task<string>> _reload;
    private readonly Action<string, Exception?> _log;
    private readonly TimeSpan _interval;
    private readonly SemaphoreSlim _wake = new(0);
    private readonly DateTimeOffset _started = ProcessStart();

    private PosixSignalRegistration? _hangUp;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private long _done;
    private readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>
    /// reload is run once for each request, and returns what it did; the
    /// exception it throws went wrong - log and reload.state keep it, and
    /// the daemon goes on as it was.
    /// </summary>
    public ReloadListener(
        IReloadRequests requests,
        string stateFile,
        Func<CancellationToken, Task<string>> reload,
        Action<string, Exception?>? log = null,
        TimeSpan? interval = null)
    {
        _requests = requests;
        _stateFile = stateFile;
        _reload = reload;
        _log = log ?? ((_, _) => { });
        _interval = interval ?? TimeSpan.FromSeconds(2);
    }

    /// <summary>How many reloads succeeded.</summary>
    public int Reloads { get; private set; }

    /// <summary>
    /// Starts watching, reloading counts from the one already in the file (a
    /// request made while this daemon was down is not redone), and writes a
    /// state right away - what <c>strj settings reload</c> looks for.
    /// </summary>
    public void Start(CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A request made before this start is treated as done, not rerun.
        _done = Latest();
        WriteState(ok: true, "running");

        // SIGHUP reloads at once (Linux and macOS; Windows has no such signal).
        if (!OperatingSystem.IsWindows())
        {
            _hangUp = PosixSignalRegistration.Create(
                PosixSignal.SIGHUP,
                context =>
                {
                    // Without this, SIGHUP's default action would end the process.
                    context.Cancel = true; // A reload is not a termination.
                    // Each signal adds one release, so two quick SIGHUPs give two forced reloads.
                    _wake.Release();
                });
        }

        // CancellationToken.None so the task always starts and _loop can always be awaited.
        _loop = Task.Run(() => LoopAsync(_cts.Token), CancellationToken.None);
    }

    /// <summary>
    /// Reloads at once, whether or not one was asked for. SIGHUP does the same
    /// on Linux.
    /// </summary>
    public Task<string> ReloadNowAsync(CancellationToken ct) => ReloadAsync(force: true, ct);

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var woken = false;
            try
            {
                // True only when a signal released the semaphore; a timeout of _interval returns
                // false and falls back to comparing counts.
                woken = await _wake.WaitAsync(_interval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                await ReloadAsync(woken, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only our own cancellation stops the loop; any other exception leaves it polling.
                break;
            }
            catch
            {
                // ReloadAsync has logged it.
            }
        }
    }

    // One at a time - a SIGHUP landing on a counter reload would read and run
    // twice.
    private async Task<string> ReloadAsync(bool force, CancellationToken ct)
    {
        await _one.WaitAsync(ct);
        try
        {
            var count = Latest();
            // A forced reload runs even with no new request; a polled one runs only once the
            // counter is past the last handled count.
            if (!force && count <= _done)
            {
                // An empty message means no reload ran; the loop ignores the result.
                return "";
            }
            // Never moves backwards: a forced reload while the counter cannot be read still sees
            // _done here, and a forced reload that also covers a pending request keeps the next
            // poll from running it again.
            _done = Math.Max(_done, count);

            _log("Reloading the settings" + (count > 0 && !force ? $" (request {count})" : ""), null);
            try
            {
                var message = await _reload(ct);
                Reloads++;
                WriteState(ok: true, message);
                _log("Reloaded: " + message, null);
                return message;
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                WriteState(ok: false, e.Message);
                _log("The settings could not be reloaded; the server goes on as it was: " + e.Message, e);
                // ReloadNowAsync callers get the exception; the loop swallows it.
                throw;
            }
        }
        finally
        {
            _one.Release();
        }
    }

    // A read that fails is logged, and the last count stays in force till the
    // next ask says otherwise.
    private long Latest()
    {
        try
        {
            return _requests.Latest();
        }
        catch (Exception e)
        {
            _log("The reload requests could not be read: " + e.Message, null);
            // Returning _done makes the poll see nothing new, rather than reloading or going back.
            return _done;
        }
    }

    private void WriteState(bool ok, string message)
    {
        try
        {
            new ReloadState(_done, ok, message, DateTimeOffset.UtcNow, Environment.ProcessId, _started)
                .Write(_stateFile);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log(_stateFile + " could not be written: " + e.Message, null);
        }
    }

    private static DateTimeOffset ProcessStart()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.StartTime.ToUniversalTime();
        }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            // The listener's creation time instead; IsRunning then matches only if that is within
            // 5 s of the real start.
            return DateTimeOffset.UtcNow;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Unregistered first; from here a SIGHUP gets the system's default handling again.
        _hangUp?.Dispose();
        if (_cts is not null)
        {
            // Cancelling, then awaiting the loop, means no reload is still running once disposal
            // returns.
            await _cts.CancelAsync();
            if (_loop is not null)
            {
                try
                {
                    await _loop;
                }
                catch
                {
                    // Cancelled, or it failed; there is nothing left to do with it.
                }
            }

            // Only after the loop has finished, as it still holds this token.
            _cts.Dispose();
        }
    }
}

/// <summary>
/// <c>strj settings reload</c>: ask the running daemon to reload, and wait for
/// its answer.
/// </summary>
public static partial class ReloadCommand
{
    /// <summary>
    /// SIGHUP is 1 on Linux and macOS.
    /// </summary>
    private const int SigHup = 1;

    /// <summary>
    /// Asks the daemon described in stateFile to reload, and returns what it
    /// said about the reloading - or, if there is no answer, why not (say what
    /// went wrong; hint says where to look in that case).
    /// </summary>
    public static int Run(
        IReloadRequests requests,
        string stateFile,
        string product,
        string hint,
        TextWriter output,
        TextWriter error,
        TimeSpan? timeout = null)
    {
        // A daemon that is not running has nothing to reload - and an answer
        // would never come; not asking keeps the state file right.
        var before = ReloadState.Read(stateFile);
        // With no state file there is no process to check, and the request is still made.
        if (before is not null && !IsRunning(before))
        {
            error.WriteLine(
                $"{product} is not running (it last ran as process {before.ProcessId}): there is nothing to reload. It reads its settings when it starts.");
            return 1;
        }

        // Count first, signal after: whatever the order, the reload a SIGHUP
        // triggers finds the new count waiting.
        var asked = requests.Add();
        // No state means no process ID to signal.
        if (before is not null && !OperatingSystem.IsWindows())
        {
            try
            {
                // The result is not checked; a failed signal still leaves the counter, which the
                // daemon polls.
                Kill(before.ProcessId, SigHup);
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                // No libc to reach through: the request counter is what the
                // daemon watches anyway.
            }
        }

        var limit = timeout ?? TimeSpan.FromSeconds(30);
        // Only lowers the limit, e.g. 30 s becomes 10 s, while 5 s stays 5 s.
        if (before is null && limit > TimeSpan.FromSeconds(10))
        {
            // No state yet: an older daemon, or one that is still starting up -
            // do not wait long for an answer that may not be coming.
            limit = TimeSpan.FromSeconds(10);
        }

        var deadline = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < deadline)
        {
            var state = ReloadState.Read(stateFile);
            // Any later count also satisfies this, since one reload serves every request up to it.
            if (state is not null && state.Done >= asked)
            {
                if (state.Ok)
                {
                    output.WriteLine("Reloaded: " + state.Message);
                    return 0;
                }

                error.WriteLine(product + " could not reload its settings and goes on as it was: " + state.Message);
                return 1;
            }

            Thread.Sleep(200);
        }

        error.WriteLine(
            before is null
                ? $"No answer from {product}: is it running? ({hint})"
                : $"No answer from {product} within {limit.TotalSeconds:0} s: it may still be reloading - its log says how that went ({hint}).");
        return 1;
    }

    /// <summary><c>kill(2)</c>, reached through a generated interop stub.</summary>
    [LibraryImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static partial int Kill(int pid, int signal);

    /// <summary>Whether the recorded daemon is running right now.</summary>
    internal static bool IsRunning(ReloadState state)
    {
        try
        {
            using var process = Process.GetProcessById(state.ProcessId);
            if (process.HasExited)
            {
                return false;
            }

            try
            {
                // A reused process ID is a different process - say so rather
                // than wait on it for its whole life.
                return Math.Abs((process.StartTime.ToUniversalTime() - state.Started.UtcDateTime).TotalSeconds) < 5;
            }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                // A start time that cannot be read is taken as the same process.
                return true;
            }
        }
        catch (ArgumentException)
        {
            // Thrown when no process has that ID.
            return false;
        }
    }
}

/// <summary>The request counter <c>strj settings reload</c> bumps.</summary>
public interface IReloadRequests
{
    /// <summary>
    /// The latest request count - a daemon reloads when it is past the one it
    /// last did.
    /// </summary>
    long Latest();

    /// <summary>Asks for a reload, and returns the count the daemon has to reach.</summary>
    long Add();
}
