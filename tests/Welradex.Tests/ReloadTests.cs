/*
 * Checks the reload handshake between a command and a running daemon through a shared request
 * counter and a state file. The listener polls the counter at a short interval, runs the reload
 * callback and records its answer in the state file, and the command bumps the counter and waits
 * for that answer, turning it into an exit code and a message. It also checks that the command
 * refuses, without adding a request, when the state file names a daemon that is not running.
 */
using Welradex.Settings;

namespace Welradex.Tests;

public class ReloadTests
{
    /// <summary>
    /// Interlocked keeps the count consistent between the command adding requests and the listener
    /// polling for them on another thread.
    /// </summary>
    private sealed class Counter : IReloadRequests
    {
        private long _count;
        public long Latest() => Interlocked.Read(ref _count);
        public long Add() => Interlocked.Increment(ref _count);
    }

    [Fact]
    public async Task CommandGetsTheDaemonsAnswerForASuccessAndAFailure()
    {
        var state = Path.Combine(Directory.CreateTempSubdirectory().FullName, ReloadState.FileName);
        var requests = new Counter();
        var fail = false;
        // The callback either reports a change summary or throws, depending on the captured flag,
        // so one listener can serve both the success and the failure case.
        await using var listener = new ReloadListener(requests, state,
            _ => fail ? throw new InvalidOperationException("bad setting") : Task.FromResult("3 settings changed"),
            interval: TimeSpan.FromMilliseconds(50));
        listener.Start(CancellationToken.None);
        // Starting the listener writes a "running" state before any reload is asked for.
        Assert.Equal("running", ReloadState.Read(state)!.Message);

        var output = new StringWriter();
        var error = new StringWriter();
        // Exit code 0 and the callback's text on standard output mean the daemon answered this
        // request with success.
        Assert.Equal(0, ReloadCommand.Run(requests, state, "chat", "journalctl", output, error, TimeSpan.FromSeconds(10)));
        Assert.Equal("Reloaded: 3 settings changed", output.ToString().Trim());

        fail = true;
        // A throwing callback gives exit code 1, puts the exception message on the error writer
        // and leaves Ok false in the state file.
        Assert.Equal(1, ReloadCommand.Run(requests, state, "chat", "journalctl", output, error, TimeSpan.FromSeconds(10)));
        Assert.Contains("could not reload its settings and goes on as it was: bad setting", error.ToString());
        Assert.False(ReloadState.Read(state)!.Ok);
        Assert.True(listener.Reloads >= 1);
    }

    [Fact]
    public void CommandRefusesWhenTheRecordedDaemonIsNotRunning()
    {
        var state = Path.Combine(Directory.CreateTempSubdirectory().FullName, ReloadState.FileName);
        // The state records this test's own process id with a Unix-epoch timestamp, and the
        // command is expected to treat that daemon as not running.
        new ReloadState(0, true, "running", DateTimeOffset.UtcNow, Environment.ProcessId, DateTimeOffset.UnixEpoch).Write(state);
        var requests = new Counter();
        var error = new StringWriter();
        Assert.Equal(1, ReloadCommand.Run(requests, state, "chat", "journalctl", new StringWriter(), error));
        Assert.Contains("is not running", error.ToString());
        // The command returns before adding a request, so the counter stays at zero.
        Assert.Equal(0, requests.Latest());
    }
}
