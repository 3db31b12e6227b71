using Remote.Monitoring;
using static Remote.Tests.RemoteSessions;

namespace Remote.Tests;

/// <summary>The server monitor reading this machine over SSH, as the server panel does.</summary>
public class MonitorTests
{
    [Fact]
    public async Task ReadsThisMachineOverSsh()
    {
        await using var session = await SshServer.Shared.ConnectedAsync();
        ServerMonitor monitor = new(session);
        ServerFacts facts = await monitor.FactsAsync(Limit);
        Assert.True(facts.Linux);
        Assert.Equal(File.ReadAllText("/proc/sys/kernel/hostname").Trim(), facts.Host);
        Assert.Equal(SshServer.User, facts.Users[facts.UserId]);

        ServerSnapshot first = await monitor.LookAsync(Limit);
        Assert.True(double.IsNaN(first.Processor));
        await Task.Delay(1100);
        ServerSnapshot look = await monitor.LookAsync(Limit);
        Assert.InRange(look.Processor, 0, 100);
        Assert.True(look.Memory > 0 && look.MemoryUsed > 0);
        Assert.Contains(look.Disks, disk => disk.Mount == "/");
        // The session itself: sshd holds it without a terminal, and its processes are the user's.
        Assert.Contains(look.Logins, login => login.User == SshServer.User);
        Assert.Contains(look.Processes, process => process.User == SshServer.User);

        // A service is controlled as root, through sudo; without systemd, systemctl says why it cannot.
        ServiceOutcome outcome = await monitor.ControlAsync("nothing-here", ServiceAction.Start, Limit);
        Assert.False(outcome.Done);
        Assert.True(outcome.ThroughSudo);
        Assert.NotEmpty(outcome.Words);
        Assert.False((await monitor.ControlAsync("-f", ServiceAction.Stop, Limit)).Done);
    }
}
