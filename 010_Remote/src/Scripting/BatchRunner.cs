using System.Globalization;
using System.Text;
using Remote.Sessions;
using Remote.Ssh;

namespace Remote.Scripting;

/// <summary>Where a job of a batch is.</summary>
public enum JobState
{
    Waiting,
    Running,
    Done,
    Failed,
    /// <summary>Never run: the batch was stopped, an earlier job failed, or the licence does not take the server.</summary>
    LeftOut,
}

/// <summary>One script on one server, as a batch runs it: on a saved session it connects itself, or on one already open.</summary>
public sealed class ScriptJob
{
    private readonly Lock _gate = new();
    private readonly StringBuilder _console = new();
    private readonly StringBuilder _log = new();
    private volatile JobState _state;
    private volatile string _message = "";

    /// <summary>The saved session the job connects with, when it has no open one.</summary>
    public SessionProfile? Profile { get; init; }

    /// <summary>A session already connected, which the job uses and leaves open.</summary>
    public RemoteSession? Open { get; init; }

    public string Server { get; init; } = "";
    public string ScriptName { get; init; } = "";
    public string ScriptText { get; init; } = "";

    /// <summary>Why the licence does not let the job reach its server; such a job is left out.</summary>
    public string? Refusal { get; init; }

    public JobState State { get => _state; internal set => _state = value; }

    /// <summary>The newest thing to say about the job, and at the end how it ended.</summary>
    public string Message { get => _message; internal set => _message = value; }

    /// <summary>The whole log, as plain text.</summary>
    public string Log { get { using (_gate.EnterScope()) return _log.ToString(); } }

    /// <summary>The log as a terminal shows it, with colours, from character <paramref name="from"/> on; null when there is nothing after it.</summary>
    public string? Console(int from)
    {
        using (_gate.EnterScope())
            return from >= _console.Length ? null : _console.ToString(from, _console.Length - from);
    }

    internal void Add(LogEntry entry)
    {
        var (plain, shown) = entry.Kind switch
        {
            LogKind.Source => ($"{entry.Tag}: {entry.Text}", $"\x1b[36m{entry.Tag}: {entry.Text}\x1b[0m"),
            LogKind.Note => ("  " + entry.Text, "\x1b[2m  " + entry.Text + "\x1b[0m"),
            LogKind.Echo => (entry.Text, "\x1b[1m" + entry.Text + "\x1b[0m"),
            LogKind.Prompt => ($"{entry.Tag} {entry.Text}", $"\x1b[32m{entry.Tag}\x1b[0m {entry.Text}"),
            LogKind.Error => (entry.Text, "\x1b[31m" + entry.Text + "\x1b[0m"),
            LogKind.Status => ("  " + entry.Text, (entry.Tag == "ok" ? "\x1b[32m  " : "\x1b[31m  ") + entry.Text + "\x1b[0m"),
            _ => (entry.Text, entry.Text),
        };
        using (_gate.EnterScope())
        {
            _log.Append(plain).Append('\n');
            _console.Append(shown.Replace("\n", "\r\n")).Append("\r\n");
        }
        if (entry.Kind is not (LogKind.Output or LogKind.Source)) Message = entry.Text;
    }
}

/// <summary>
/// Runs scripts on servers: so many at once, each on its own session, each job's log kept in the run's folder.
/// </summary>
public sealed class BatchRunner(Func<SessionProfile, Action<string>, RemoteSession> session, string logDirectory)
{
    /// <summary>A job's state or log moved; raised on the runner's threads.</summary>
    public event Action<ScriptJob>? Changed;

    /// <summary>The folder the run's logs are written to, once it has started.</summary>
    public string? RunFolder { get; private set; }

    public async Task RunAsync(IReadOnlyList<ScriptJob> jobs, int atOnce, bool stopOnFailure, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(logDirectory, "runs", DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        for (var n = 2; Directory.Exists(folder); n++) folder = folder.Split('~')[0] + "~" + n;
        Directory.CreateDirectory(folder);
        RunFolder = folder;
        using var slots = new SemaphoreSlim(Math.Max(1, atOnce));
        var failed = false;
        var running = new List<Task>();
        foreach (var job in jobs)
        {
            try { await slots.WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            if (cancellationToken.IsCancellationRequested || (stopOnFailure && failed) || job.Refusal is not null)
            {
                Finish(job, JobState.LeftOut, job.Refusal ?? (failed ? "Left out: an earlier server failed." : "Left out: the run was stopped."));
                if (!cancellationToken.IsCancellationRequested) slots.Release();
                continue;
            }
            running.Add(Task.Run(async () =>
            {
                try
                {
                    if (!await RunAsync(job, cancellationToken).ConfigureAwait(false)) failed = true;
                }
                finally { slots.Release(); }
            }, CancellationToken.None));
        }
        await Task.WhenAll(running).ConfigureAwait(false);
    }

    /// <summary>One job, from connecting to its log on disk; whether it succeeded.</summary>
    private async Task<bool> RunAsync(ScriptJob job, CancellationToken cancellationToken)
    {
        job.State = JobState.Running;
        Changed?.Invoke(job);
        var open = job.Open;
        var own = open is null && job.Profile is not null ? session(job.Profile, line => Note(job, line)) : null;
        var (state, message) = (JobState.Failed, "");
        try
        {
            var script = Script.Parse(job.ScriptText);
            var on = open ?? own ?? throw new InvalidOperationException("The job has neither a session nor a saved one.");
            if (own is not null)
            {
                Note(job, "connecting to " + own.Profile.Target);
                await own.ConnectAsync(80, 24, cancellationToken, shell: false).ConfigureAwait(false);
            }
            await using var host = new SessionScriptHost(on);
            var runner = new ScriptRunner(host, entry => { job.Add(entry); Changed?.Invoke(job); });
            runner.Variables["host"] = on.Profile.Host;
            runner.Variables["port"] = on.Profile.EffectivePort.ToString(CultureInfo.InvariantCulture);
            runner.Variables["user"] = on.SignedInUser;
            runner.Variables["name"] = on.Profile.DisplayName;
            var result = await runner.RunAsync(script, cancellationToken).ConfigureAwait(false);
            (state, message) = (result.Succeeded ? JobState.Done : JobState.Failed,
                result.Line > 0 && !result.Succeeded ? $"line {result.Line}: {result.Message}" : result.Message);
        }
        catch (ScriptException e) { message = $"line {e.Line}: {e.Message}"; }
        catch (OperationCanceledException) { message = "Canceled."; }
        catch (Exception e) when (e is SshException or IOException or InvalidOperationException or UnauthorizedAccessException) { message = e.Message; }
        finally
        {
            if (own is not null) await own.DisposeAsync().ConfigureAwait(false);
        }
        Finish(job, state, message);
        return state == JobState.Done;
    }

    private void Note(ScriptJob job, string line)
    {
        job.Add(new LogEntry(LogKind.Note, line));
        Changed?.Invoke(job);
    }

    private void Finish(ScriptJob job, JobState state, string message)
    {
        job.Add(new LogEntry(state == JobState.Done ? LogKind.Status : LogKind.Error, message, state == JobState.Done ? "ok" : ""));
        job.State = state;
        job.Message = message;
        try
        {
            var name = string.Concat((job.Server + " - " + job.ScriptName).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            File.WriteAllText(Path.Combine(RunFolder!, name + ".log"), job.Log);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        Changed?.Invoke(job);
    }
}
