using System.Globalization;
using System.Text;
using Remote.Files;
using Remote.Sessions;
using Remote.Ssh;

namespace Remote.Monitoring;

/// <summary>What can be done to a service.</summary>
public enum ServiceAction
{
    Start,
    Stop,
    Restart,
}

/// <summary>What cleaning up a server's logs came to: the bytes freed, the old log files removed and what the logs take now.</summary>
public sealed record LogsOutcome(bool Done, string Words, bool ThroughSudo, long Freed, int Removed, long Left);

/// <summary>
/// Looks at a server over its SSH session: sends <see cref="ServerReading"/>'s commands and reads their answers, keeps
/// the last sample so a look gives rates, and starts and stops services and cleans up logs as root, through sudo where
/// the session is not signed in as root.
/// </summary>
public sealed class ServerMonitor(RemoteSession session)
{
    /// <summary>How much of the journal a clean-up keeps.</summary>
    public static readonly TimeSpan LogsKept = TimeSpan.FromHours(1);

    /// <summary>How many lines of a journal are read before it is followed.</summary>
    public const int JournalLines = 300;

    private bool _known;
    private ServerSample? _last;

    /// <summary>What the server is; read once, by the first look.</summary>
    public ServerFacts Facts { get; private set; } = new();

    /// <summary>What stays the same for the session: asked of the server once, and kept.</summary>
    public async Task<ServerFacts> FactsAsync(CancellationToken cancellationToken)
    {
        if (_known) return Facts;
        Facts = ServerReading.Facts(await AskAsync(ServerReading.FactsCommand, cancellationToken).ConfigureAwait(false));
        _known = true;
        return Facts;
    }

    /// <summary>One look at what the server does, with the processor and network measured against the look before.</summary>
    public async Task<ServerSnapshot> LookAsync(CancellationToken cancellationToken)
    {
        ServerFacts facts = await FactsAsync(cancellationToken).ConfigureAwait(false);
        ServerSample now = ServerReading.Look(await AskAsync(ServerReading.LookCommand, cancellationToken).ConfigureAwait(false), facts);
        ServerSnapshot look = ServerSnapshot.Between(_last!, now);
        _last = now;
        return look;
    }

    /// <summary>The services systemd has, measured against the server's uptime.</summary>
    public async Task<IReadOnlyList<ServerService>> ServicesAsync(TimeSpan up, CancellationToken cancellationToken) =>
        ServerReading.Services(await AskAsync(ServerReading.ServicesCommand, cancellationToken).ConfigureAwait(false), up);

    /// <summary>Starts, stops or restarts a service, as root; a refusal comes back in systemctl's words.</summary>
    public async Task<ServiceOutcome> ControlAsync(string name, ServiceAction action, CancellationToken cancellationToken)
    {
        if (ServerReading.UnitName(name) is not { } unit) return new ServiceOutcome(false, $"\"{name}\" is not the name of a service.", false);
        (RemoteShell shell, bool sudo) = await RootAsync(cancellationToken).ConfigureAwait(false);
        string verb = action switch { ServiceAction.Start => "start", ServiceAction.Stop => "stop", _ => "restart" };
        CommandResult result = await shell.ExecuteAsync($"systemctl {verb} -- '{unit}'", null, cancellationToken).ConfigureAwait(false);
        string done = action switch { ServiceAction.Start => "started", ServiceAction.Stop => "stopped", _ => "started again" };
        return result.Succeeded
            ? new ServiceOutcome(true, $"{unit} was {done}{(sudo ? ", as root through sudo" : "")}.", sudo)
            : new ServiceOutcome(false, result.Error.Length > 0 ? result.Error : $"{unit} was not {done}: systemctl ended with status {result.Status}.", sudo);
    }

    /// <summary>
    /// Cleans up the logs as root: the journal keeps what is younger than <paramref name="kept"/>, and the logs under
    /// /var/log that were rotated already (a number or a packing at the end of their name) are removed, a database's
    /// own aside.
    /// </summary>
    public async Task<LogsOutcome> CleanLogsAsync(TimeSpan kept, CancellationToken cancellationToken)
    {
        (RemoteShell shell, bool sudo) = await RootAsync(cancellationToken).ConfigureAwait(false);
        string seconds = ((long)kept.TotalSeconds).ToString(CultureInfo.InvariantCulture);
        string command =
            "before=$(du -sb /var/log 2>/dev/null | cut -f1); " +
            $"journalctl --vacuum-time={seconds}s >/dev/null 2>&1; " +
            "removed=$(find /var/log -type f \\( -name '*.gz' -o -name '*.xz' -o -name '*.bz2' -o -name '*.zst' -o -name '*.old' -o -regex '.*\\.[0-9]+' \\) " +
            "-not -path '/var/log/mysql/*' -not -path '/var/log/mariadb/*' -not -path '/var/log/postgresql/*' -print -delete 2>/dev/null | wc -l); " +
            "after=$(du -sb /var/log 2>/dev/null | cut -f1); echo \"${before:-0} ${removed:-0} ${after:-0}\"";
        CommandResult result = await shell.ExecuteAsync(command, null, cancellationToken).ConfigureAwait(false);
        string[] counts = result.Output.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (!result.Succeeded || counts.Length < 3)
            return new LogsOutcome(false, result.Error.Length > 0 ? result.Error : "The logs were not cleaned up: the server did not say what it did.", sudo, 0, 0, 0);
        long before = Number(counts[^3]), after = Number(counts[^1]);
        int removed = (int)Number(counts[^2]);
        long freed = Math.Max(0, before - after);
        string journal = kept == TimeSpan.FromHours(1) ? "its last hour" : "its last " + PlainWords.Duration(kept);
        return new LogsOutcome(true,
            $"Freed {PlainWords.Size(freed)}{(sudo ? ", as root through sudo" : "")}: the journal keeps {journal}, and {removed} old log file{(removed == 1 ? " was" : "s were")} removed. The logs take {PlainWords.Size(after)} now.",
            sudo, freed, removed, after);
    }

    /// <summary>Follows a unit's journal: its last lines, and then each line as it is written, handed to <paramref name="line"/>
    /// until the feed is disposed of. It is read through sudo where the login may not read the journal.</summary>
    public async Task<JournalFeed> JournalAsync(string unit, Action<string> line, CancellationToken cancellationToken)
    {
        string name = ServerReading.UnitName(unit) ?? throw new ArgumentException($"\"{unit}\" is not the name of a unit.", nameof(unit));
        ServerFacts facts = await FactsAsync(cancellationToken).ConfigureAwait(false);
        bool sudo = !facts.ReadsJournal;
        RemoteShell shell = sudo ? session.OpenShell("root") : session.OpenShell();
        (SshChannel channel, byte[] received) = await shell.OpenAsync(
            $"journalctl --no-pager -n {JournalLines} -f -u '{name}'", cancellationToken).ConfigureAwait(false);
        return new JournalFeed(channel, received, line, sudo);
    }

    // A command's whole answer, which has to reach its closing marker.
    private async Task<string> AskAsync(string command, CancellationToken cancellationToken)
    {
        string answer = await session.OpenShell().RunAsync(command, cancellationToken).ConfigureAwait(false);
        return ServerReading.Whole(answer) ? answer : throw new IOException("The server's answer was cut short.");
    }

    // A shell that runs commands as root: the session's own where it is signed in as root, else through sudo.
    private async Task<(RemoteShell Shell, bool Sudo)> RootAsync(CancellationToken cancellationToken)
    {
        ServerFacts facts = await FactsAsync(cancellationToken).ConfigureAwait(false);
        return facts.Root ? (session.OpenShell(), false) : (session.OpenShell("root"), true);
    }

    private static long Number(string text) => long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number) ? number : 0;
}

/// <summary>A journal being followed: its lines go to the one who asked, a line at a time, until this is disposed of.</summary>
public sealed class JournalFeed : IAsyncDisposable
{
    private readonly SshChannel _channel;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _reading;

    internal JournalFeed(SshChannel channel, byte[] received, Action<string> line, bool throughSudo)
    {
        _channel = channel;
        ThroughSudo = throughSudo;
        _reading = Task.Run(() => ReadAsync(received, line, _stop.Token));
    }

    /// <summary>Whether the journal is read as root, through sudo.</summary>
    public bool ThroughSudo { get; }

    private async Task ReadAsync(byte[] received, Action<string> line, CancellationToken cancellationToken)
    {
        Decoder decoder = Encoding.UTF8.GetDecoder();
        StringBuilder pending = new();
        byte[] buffer = new byte[16 * 1024];
        char[] characters = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        void Push(ReadOnlySpan<byte> bytes)
        {
            pending.Append(characters, 0, decoder.GetChars(bytes, characters, flush: false));
            string text = pending.ToString();
            int start = 0;
            for (int end; (end = text.IndexOf('\n', start)) >= 0; start = end + 1) line(text[start..end].TrimEnd('\r'));
            pending.Remove(0, start);
        }
        try
        {
            Push(received);
            int count;
            while ((count = await _channel.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0) Push(buffer.AsSpan(0, count));
            if (pending.Length > 0) line(pending.ToString());
            // A journal that could not be followed says why, as its last line.
            if (SudoCommand.Clean(_channel.ErrorOutput) is { Length: > 0 } error) line(error);
        }
        catch (Exception ex) when (ex is OperationCanceledException or SshException or IOException or ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        try { await _channel.CloseAsync().ConfigureAwait(false); }
        catch (Exception ex) when (ex is SshException or IOException or ObjectDisposedException) { }
        await _reading.ConfigureAwait(false);
        _stop.Dispose();
    }
}
