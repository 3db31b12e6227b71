/*
 * Runs the script parser and ScriptRunner against a host that records each command and file move
 * and answers with fixed exit statuses. It checks what each statement does, how a stopped or
 * failed run is reported, and the line and message given for each parse error.
 */
using Remote.Files;
using Remote.Scripting;

namespace Remote.Tests;

/// <summary>The script language: what each statement asks of the host, and the mistakes it is refused for.</summary>
public class ScriptTests
{
    /// <summary>Answers every command as told, and keeps what it was asked.</summary>
    private sealed class Host : IScriptHost
    {
        /// <summary>
        /// Each command with the user it runs as: null for run, root for sudo, and the named user
        /// for as.
        /// </summary>
        public List<(string Command, string? User)> Ran { get; } = [];
        public List<string> Moved { get; } = [];

        public Task<CommandResult> RunAsync(string command, string? user, Action<string>? line, Action<string>? error, CancellationToken cancellationToken)
        {
            Ran.Add((command, user));
            // Only commands starting with "echo " give output. For example, "echo hello world"
            // yields "hello world\n", which reaches the line callback without its newline.
            var output = command.StartsWith("echo ", StringComparison.Ordinal) ? command[5..] + "\n" : "";
            if (output.Length > 0) line?.Invoke(output.TrimEnd());
            // Status 1 for "false" and for any "test -e" probe, so "if not exists" finds every
            // path missing. Every other command gets 0.
            return Task.FromResult(new CommandResult(command is "false" || command.StartsWith("test -e", StringComparison.Ordinal) ? 1 : 0, output, ""));
        }

        public Task UploadAsync(string local, string remote, CancellationToken cancellationToken)
        {
            Moved.Add("up " + Path.GetFileName(local) + " " + remote);
            return Task.CompletedTask;
        }

        public Task DownloadAsync(string remote, string local, CancellationToken cancellationToken)
        {
            Moved.Add("down " + remote + " " + Path.GetFileName(local));
            // Creates the local file, so a download leaves a real empty file at its target.
            File.WriteAllText(local, "");
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task EachStatementDoesWhatItSays()
    {
        var here = Directory.CreateTempSubdirectory().FullName;
        var script = Script.Parse($$$"""
            # a comment, and a blank line

            set who = world
            run echo hello {{who}}
            sudo id -u
            as alice whoami
            try run false
            capture out = echo captured
            if {{out}} == captured
              echo yes {{out}}
            else
              fail no
            end
            if not exists /nope
              echo missing
            end
            for n in a "b c"
              run touch {{n}}
            end
            timeout 5
            sleep 0
            upload local.txt /tmp/
            download /tmp/x.txt {{{here}}}/
            stop
            run never
            """);
        var host = new Host();
        var log = new List<LogEntry>();
        var runner = new ScriptRunner(host, log.Add);

        var result = await runner.RunAsync(script, CancellationToken.None);

        // Stop counts as success and gives its own line. The "run never" after it is not sent.
        Assert.Equal(new ScriptResult(true, "Stopped by the script", 24), result);
        // The echo and fail statements inside the if never reach the host. The quoted loop item "b
        // c" stays one value.
        Assert.Equal<(string, string?)>(
            [("echo hello world", null), ("id -u", "root"), ("whoami", "alice"), ("false", null), ("echo captured", null),
             ("test -e '/nope'", null), ("touch a", null), ("touch b c", null)],
            host.Ran);
        // The remote target "/tmp/" ends in a slash, so it gets the local file's name:
        // /tmp/local.txt.
        Assert.Equal(["up local.txt /tmp/local.txt", "down /tmp/x.txt x.txt"], host.Moved);
        Assert.Equal(["yes captured", "missing"], log.Where(e => e.Kind == LogKind.Echo).Select(e => e.Text));
        // The loop variable keeps its last value after end.
        Assert.Equal(("captured", "b c"), (runner.Variables["out"], runner.Variables["n"]));
        // Source returns the line as written, before any substitution.
        Assert.Equal("run echo hello {{who}}", script.Source(4));
    }

    [Fact]
    public async Task AFailingCommandEndsTheScriptAtItsLine()
    {
        var host = new Host();
        var result = await new ScriptRunner(host, _ => { }).RunAsync(Script.Parse("run echo one\nrun false\nrun echo two"), CancellationToken.None);

        Assert.Equal((false, 2), (result.Succeeded, result.Line));
        Assert.Equal("\"false\" failed (status 1)", result.Message);
        Assert.Equal(2, host.Ran.Count);
    }

    [Theory]
    [InlineData("end", 1, "without an \"if\" or \"for\"")]
    [InlineData("\n\nfrobnicate x", 3, "is not a statement")]
    [InlineData("run", 1, "needs a command")]
    [InlineData("try echo x", 1, "A command starts with run, sudo or as")]
    [InlineData("as bad;user ls", 1, "as USER COMMAND")]
    [InlineData("set 1x = y", 1, "set NAME = TEXT")]
    [InlineData("capture x =", 1, "capture NAME = COMMAND")]
    [InlineData("upload only-one", 1, "upload LOCAL REMOTE")]
    [InlineData("if whatever", 1, "A condition is")]
    [InlineData("echo a\nif a == b\nrun x", 2, "This \"if\" has no \"end\"")]
    [InlineData("if a == b\nelse\nelse\nend", 3, "one \"else\"")]
    [InlineData("if a == b\nend now", 2, "stands on a line of its own")]
    [InlineData("for x y\nend", 1, "for NAME in A B C")]
    [InlineData("for x in a\nelse\nend", 1, "A \"for\" has no \"else\"")]
    public void MistakesAreRefusedWithTheirLine(string text, int line, string says)
    {
        // Each text must fail to parse with the line the mistake is charged to. For an unclosed
        // if, that is the if's own line; for a second else, it is that else.
        var problem = Assert.Throws<ScriptException>(() => Script.Parse(text));
        Assert.Equal(line, problem.Line);
        Assert.Contains(says, problem.Message);
    }
}
