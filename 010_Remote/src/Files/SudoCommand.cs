using System.Text;
using Remote.Ssh;

namespace Remote.Files;

/// <summary>
/// Runs a command on a remote session as another user through sudo, so that
/// the file manager's SFTP server can work with that user's files.
/// </summary>
/// <remarks>
/// The password goes in through <c>-S</c>'s prompt. The session's output is
/// followed only until the started shell says it is ready. What comes after
/// that belongs to the command that was run.
/// </remarks>
public static class SudoCommand
{
    /// <summary>
    /// The prompt handed to sudo, which writes it in front of every password
    /// it asks for. Counting it tells whether sudo is asking again.
    /// </summary>
    internal const string Prompt = "WELRADEX-REMOTE-SUDO-PASSWORD:";

    /// <summary>
    /// The line the shell that sudo starts says before it runs the script.
    /// </summary>
    private const string Ready = "WELRADEX-REMOTE-SUDO-READY";

    /// <summary>
    /// Starts the first SFTP server found in the usual places, or fails with
    /// status 127.
    /// </summary>
    public const string SftpServerScript = "for s in /usr/lib/openssh/sftp-server /usr/libexec/openssh/sftp-server /usr/lib/ssh/sftp-server /usr/libexec/sftp-server /usr/lib/sftp-server /usr/libexec/ssh/sftp-server; do if [ -x \"$s\" ]; then exec \"$s\"; fi; done; echo 'no sftp-server was found' >&2; exit 127";

    /// <summary>
    /// Whether <paramref name="user"/> can be handed to sudo as a user name.
    /// </summary>
    public static bool IsUserName(string user)
    {
        if (user.Length is 0 or > 64) return false;

        // No quote, space or shell character is allowed, so the name can sit inside single quotes
        // and after an unquoted ~. A leading '-' is refused so that sudo -u cannot take the name
        // as an option.
        return user.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.' or '$') && user[0] is not '-';
    }

    /// <summary>
    /// Runs the script <paramref name="script"/> as <paramref name="user"/>,
    /// starting in that user's home directory.
    /// </summary>
    /// <param name="password">
    /// Asks for the user's password each time sudo asks for one; its first
    /// argument says whether an earlier answer was refused.
    /// </param>
    /// <returns>
    /// The channel and whatever the script already wrote after the shell said
    /// it was ready.
    /// </returns>
    public static async Task<(SshChannel Channel, byte[] Greeting)> OpenAsync(
            SshConnection connection, string user, string script,
            Func<bool, CancellationToken, Task<string>> password,
            CancellationToken cancellationToken)
    {
        if (!IsUserName(user))
            throw new SshException($"\"{user}\" is not a user name.", null);

        var channel = await connection.OpenSessionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            channel.SeparateErrorOutput = true;

            var asked = new SemaphoreSlim(0);
            // This releases once per chunk of error output, not once per prompt. A wake-up may
            // bring no new prompt, which is why the prompts are counted below.
            channel.ErrorOutputReceived += () => asked.Release();

            // The marker is echoed only once sudo has accepted and started the shell, so seeing it
            // proves the switch worked. A failed cd is silenced and the script runs anyway.
            var command = $"sudo -S -p '{Prompt}' -u '{user}' -- sh -c {RemotePath.Quote($"echo {Ready}; {HomePrefix(user)}{script}")}";
            if (!await channel.RequestExecAsync(command, cancellationToken).ConfigureAwait(false))
                throw new SshException("The server does not allow commands to be run, so nothing can be done there as another user.", null);

            var output = new MemoryStream();
            var buffer = new byte[16 * 1024];
            // The trailing newline means only a whole line of the marker counts, not a longer line
            // that merely begins with it.
            var marker = Encoding.ASCII.GetBytes(Ready + '\n');
            var answered = 0;

            // sudo's prompt arrives on the error stream while the shell's
            // output arrives on standard output, so both are watched at once.
            // A password is only sent when sudo has asked for one more than
            // it has been given.
            Task<int>? reading = null;
            Task? asking = null;

            while (true)
            {
                // ??= keeps an unfinished read or wait alive across turns, so two reads never run
                // on the channel at once.
                reading ??= channel.ReadAsync(buffer, cancellationToken).AsTask();
                asking ??= asked.WaitAsync(cancellationToken);

                if (await Task.WhenAny(reading, asking).ConfigureAwait(false) == asking)
                {
                    await asking.ConfigureAwait(false);
                    asking = null;

                    // Prompts can arrive split over several chunks or several at once, so the
                    // total seen is compared with the answers given. For example, with 2 prompts
                    // seen and 1 answered, one more password is sent, flagged as a retry.
                    if (Count(channel.ErrorOutput, Prompt) > answered)
                    {
                        // A null answer from the callback ends the attempt as a cancellation; the
                        // catch below closes the channel.
                        var typed = await password(answered > 0, cancellationToken).ConfigureAwait(false) ?? throw new OperationCanceledException("Becoming another user was canceled.");
                        // This counts up before the write, so a wake-up during the write does not
                        // answer the same prompt twice.
                        answered++;
                        await channel.WriteAsync(Encoding.UTF8.GetBytes(typed + "\n"), cancellationToken).ConfigureAwait(false);
                    }
                }
                else
                {
                    var read = await reading.ConfigureAwait(false);
                    reading = null;

                    // A shell that says goodbye without ever saying it is
                    // ready has been refused, whatever its exit status.
                    if (read == 0)
                    {
                        // This waits at most 5 seconds for an exit status. Timeout and
                        // cancellation are swallowed, so the refusal below is always what gets
                        // thrown, with a null status if none came.
                        await channel.Completion.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                        throw new SudoRefusedException(Explain(channel.ErrorOutput, user), channel.ExitStatus);
                    }

                    output.Write(buffer, 0, read);

                    // What comes after the marker is the script's own output,
                    // which is handed back with the channel.
                    var at = output.GetBuffer().AsSpan(0, (int) output.Length).IndexOf(marker);
                    if (at >= 0)
                        return (channel, output.GetBuffer().AsSpan(at + marker.Length, (int) output.Length - at - marker.Length).ToArray());

                    // More than 64 KiB without the marker means this is not the expected shell, so
                    // reading stops rather than growing forever.
                    if (output.Length > 64 * 1024) break;
                }
            }

            throw new SshException("The server answers the request to become another user with something else entirely.", null);
        }
        catch
        {
            // On any failure, including cancellation, the channel is closed here. On success the
            // caller owns it.
            await channel.CloseAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// A prefix that puts a shell in <paramref name="user"/>'s home directory
    /// before the command that follows it, and goes on where it cannot.
    /// </summary>
    public static string HomePrefix(string user) => "cd ~" + user + " 2>/dev/null; ";

    /// <summary>
    /// What sudo wrote to its error stream, without its prompts and with
    /// only printable characters.
    /// </summary>
    public static string Clean(string errorOutput) => SshTransport.Printable(errorOutput.Replace(Prompt, "")).Trim();

    /// <summary>
    /// Why sudo refused, in words, from the last line it wrote.
    /// </summary>
    private static string Explain(string errorOutput, string user)
    {
        // Only the last non-empty line is explained, since earlier lines may be retried prompts'
        // complaints. With no output at all, the general message is used.
        var said = Clean(errorOutput)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault() ?? "";

        if (said.Contains("command not found", StringComparison.OrdinalIgnoreCase)
            || said.Contains("sudo: not found", StringComparison.OrdinalIgnoreCase))
            return "The server has no sudo, so its files cannot be reached as another user.";

        if (said.Contains("a terminal is required", StringComparison.OrdinalIgnoreCase)
            || said.Contains("must have a tty", StringComparison.OrdinalIgnoreCase))
            return "The server's sudo only works from a terminal (\"requiretty\" in its sudoers), so its files cannot be reached as another user from the file manager.";

        return said.Length > 0
            ? $"sudo would not make this session {user}: {said}"
            : $"sudo would not make this session {user}.";
    }

    /// <summary>
    /// How many times <paramref name="part"/> occurs in
    /// <paramref name="text"/>.
    /// </summary>
    private static int Count(string text, string part)
    {
        var count = 0;
        // Each search resumes past the previous match, so matches are counted without overlap. An
        // empty part is never passed here.
        for (int at = text.IndexOf(part, StringComparison.Ordinal); at >= 0; at = text.IndexOf(part, at + part.Length, StringComparison.Ordinal))
            count++;

        return count;
    }
}

/// <summary>
/// sudo would not run the command as the other user.
/// </summary>
public sealed class SudoRefusedException : SshException
{
    public SudoRefusedException(string message, int? exitStatus) : base(message, null)
    {
        ExitStatus = exitStatus;
    }

    /// <summary>
    /// The exit status of the refused command, when the server sent one.
    /// </summary>
    public int? ExitStatus { get; }
}
