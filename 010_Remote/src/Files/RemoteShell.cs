using Remote.Ssh;

namespace Remote.Files;

public sealed class RemoteShell
{
    private SshConnection _connection = null!;
    private Func<string, CancellationToken, Task<(SshChannel Channel, byte[] Received)>>? _open;
    private string? _user;

    /// <summary>
    /// Commands are normally run over a new <c>exec</c> channel;
    /// <paramref name="open"/>, when given, opens them another way.
    /// </summary>
    public RemoteShell(
        SshConnection connection,
        Func<string, CancellationToken, Task<(SshChannel Channel, byte[] Received)>>? open = null,
        string? user = null)
    {
        _connection = connection;
        _open = open;
        _user = user;
    }

    /// <summary>The login the commands run as, when it is known.</summary>
    public string? User => _user;

    /// <summary>Opens a channel that runs <paramref name="command"/>, together with any bytes it has already sent.</summary>
    public async Task<(SshChannel Channel, byte[] Received)> OpenAsync(string command, CancellationToken cancellationToken)
    {
        if (_open is not null)
            return await _open(command, cancellationToken).ConfigureAwait(false);

        // Only this path sets SeparateErrorOutput; a channel from the open callback keeps whatever
        // it was given.
        var channel = await _connection.OpenSessionAsync(cancellationToken).ConfigureAwait(false);
        channel.SeparateErrorOutput = true;
        if (!await channel.RequestExecAsync(command, cancellationToken).ConfigureAwait(false))
        {
            // No exec: the server disables running commands, and SFTP is the only way in.
            await channel.CloseAsync().ConfigureAwait(false);
            throw new SshCommandsUnavailableException(
                "The server does not allow commands to be run, so its files cannot be reached without SFTP.");
        }
        // A fresh exec channel has sent nothing yet, so no bytes come back with it.
        return (channel, []);
    }

    /// <summary>Runs a command up to 64 MiB of answer, which is enough for any listing.</summary>
    public async Task<string> RunAsync(string command, CancellationToken cancellationToken)
    {
        var (channel, received) = await OpenAsync(command, cancellationToken).ConfigureAwait(false);
        await using var closing = channel;
        var output = new MemoryStream();
        output.Write(received);
        var buffer = new byte[32 * 1024];
        int count;
        while ((count = await channel.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            output.Write(buffer, 0, count);
            // Checked after each read, so the buffer can pass 64 MiB by up to one 32 KiB read
            // before it throws.
            if (output.Length > 64 * 1024 * 1024)
                throw new SshException("The server's answer is too long to be a listing.", null);
        }
        // Waits for the exit status before decoding, so a failing command throws instead of
        // returning partial output.
        await FinishAsync(channel, command, cancellationToken).ConfigureAwait(false);
        // GetBuffer avoids a copy; its array can be longer than the data, so only Length bytes are
        // decoded.
        return System.Text.Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
    }

    /// <summary>
    /// Runs a command, reporting each line of its output as it arrives and keeping it all.
    /// </summary>
    public async Task<CommandResult> ExecuteAsync(
        string command,
        Action<string>? line,
        CancellationToken cancellationToken,
        Action<string>? error = null)
    {
        var (channel, received) = await OpenAsync(command, cancellationToken).ConfigureAwait(false);
        await using var closing = channel;
        // What the server says on its own standard error, so a change the server refuses can be told why.
        var errorGate = new Lock();
        // errorTold counts characters of ErrorOutput already taken, so each call appends only what
        // is new.
        var errorTold = 0;
        var errorPending = "";
        void Error(bool last)
        {
            if (error is null) return;
            // The handler can run on the channel's thread while the caller also calls Error, so
            // both go through one lock.
            lock (errorGate)
            {
                var whole = channel.ErrorOutput;
                if (whole.Length > errorTold)
                {
                    errorPending += whole[errorTold..];
                    errorTold = whole.Length;
                }
                int newline;
                // A partial line waits for its newline, except on the last call, when whatever is
                // left is reported.
                while ((newline = errorPending.IndexOf('\n')) >= 0 || last && errorPending.Length > 0)
                {
                    var taken = newline >= 0 ? errorPending[..newline] : errorPending;
                    errorPending = newline >= 0 ? errorPending[(newline + 1)..] : "";
                    // The prompt sudo prints for the password is left out.
                    var text = taken.Replace(SudoCommand.Prompt, "").TrimEnd('\r');
                    // Lines that were only the sudo prompt, or only blanks, are not reported.
                    if (text.Trim().Length > 0)
                        error(text);
                }
            }
        }
        void OnError() => Error(false);
        channel.ErrorOutputReceived += OnError;
        // Catches error output that arrived before the handler was attached.
        Error(false);
        // Sending EOF first closes the command's input, so a command that reads it cannot wait
        // forever.
        await channel.SendEofAsync(cancellationToken).ConfigureAwait(false);

        var decoder = System.Text.Encoding.UTF8.GetDecoder();
        var output = new System.Text.StringBuilder();
        var pending = new System.Text.StringBuilder();
        var characters = new char[32 * 1024];
        const int MaxKept = 4 * 1024 * 1024;

        void Push(ReadOnlySpan<byte> bytes)
        {
            // flush false keeps a UTF-8 sequence split across two reads inside the decoder until
            // its next bytes arrive.
            var produced = decoder.GetChars(bytes, characters, flush: false);
            // Output kept for the result stops at 4 Mi characters, but every line is still
            // reported.
            if (output.Length < MaxKept) output.Append(characters, 0, Math.Min(produced, MaxKept - output.Length));
            if (line is null) return;
            pending.Append(characters, 0, produced);
            while (LineEnd(pending) is var end and >= 0)
            {
                line(pending.ToString(0, end).TrimEnd('\r'));
                pending.Remove(0, end + 1);
            }
        }

        Push(received);
        var buffer = new byte[16 * 1024];
        int count;
        while ((count = await channel.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
            Push(buffer.AsSpan(0, count));
        // A last line without a newline is reported as it is, without trimming a carriage return.
        if (pending.Length > 0)
            line?.Invoke(pending.ToString());
        // SuppressThrowing lets a timeout or cancellation fall through, so the status reads as -1
        // when none came.
        await channel.Completion.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        // Reports the error lines that arrived after the output ended.
        Error(true);
        return new CommandResult(channel.ExitStatus ?? -1, output.ToString(), SudoCommand.Clean(channel.ErrorOutput));
    }

    internal static async Task FinishAsync(SshChannel channel, string command, CancellationToken cancellationToken)
    {
        await channel.Completion.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
        // A missing status does not count as failure; only a nonzero one throws.
        if (channel.ExitStatus is { } status && status != 0)
        {
            var text = SudoCommand.Clean(channel.ErrorOutput);
            throw new SshException(text.Length > 0
                ? text.Split('\n')[^1].Trim()
                : $"The command failed on the server ({command.Split(' ')[0]}, status {channel.ExitStatus}).", null);
        }
    }

    /// <summary>
    /// Returns the index of the first newline, or -1 when there is none.
    /// </summary>
    internal static int LineEnd(System.Text.StringBuilder text)
    {
        for (var i = 0; i < text.Length; i++)
            if (text[i] == '\n') return i;
        return -1;
    }
}

/// <summary>The outcome of a command that ran to its end.</summary>
public sealed record CommandResult(int Status, string Output, string Error)
{
    /// <summary>Whether it exited with status 0.</summary>
    public bool Succeeded => Status == 0;
}

/// <summary>A command was refused because the connection does not allow commands to be run.</summary>
public sealed class SshCommandsUnavailableException : SshException
{
    public SshCommandsUnavailableException(string message) : base(message, null) { }
}
