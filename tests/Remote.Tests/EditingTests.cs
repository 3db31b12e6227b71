/*
 * Drives the remote-document path end to end against an SSH server on this machine, so each remote
 * path is also checked through local File calls. A session opens SFTP, and RemoteDocuments saves
 * and reads raw bytes. TextFile turns those bytes into text plus a format that remembers the line
 * ending, and CodeLanguage detects the language and colours the text. The edit is then written
 * back through the same format. The second test reaches a file the login cannot open by way of a
 * root file session that a callback opens, after a yes/no prompt.
 */
using Remote.Editing;
using Remote.Files;
using Remote.Networking;
using Remote.Scripting;
using static Remote.Tests.RemoteSessions;

namespace Remote.Tests;

/// <summary>The editor's remote files, through the session's own SFTP to Debian's OpenSSH server.</summary>
public class EditingTests
{
    [Fact]
    public async Task OpensColoursAndSavesAFileBackOverSftp()
    {
        // Each test has its own password-signed session with no terminal; await using disposes the
        // files and then the session.
        await using var session = await SshServer.Shared.ConnectedAsync();
        await using IRemoteFiles files = await session.OpenFilesAsync(Limit);
        string path = SshServer.NewRemoteFolder() + "/site.conf";
        // The file is seeded with CRLF endings so the read can show that the ending is detected
        // and normalised.
        await RemoteDocuments.SaveAsync(files, path, "server {\r\n  listen 80; # the web\r\n}\r\n"u8.ToArray(), null);

        // Passing null for both the elevation factory and the prompt keeps the read to the login
        // itself, and a null Through confirms that.
        RemoteRead read = await RemoteDocuments.ReadAsync(files, path, TextFile.Largest, null, null);
        Assert.Null(read.Through);
        (string text, TextFormat format) = TextFile.Read(read.Content);
        // Read strips each \r and records CrLf in the format, and that record is what lets the
        // later save restore the original endings.
        Assert.Equal(("server {\n  listen 80; # the web\n}\n", LineEnding.CrLf), (text, format.Ending));
        CodeLanguage language = CodeLanguage.Detect(path, text);
        Assert.Same(CodeLanguage.Conf, language);
        // Colour returns the tokens for each line, given the text and its lines; index 1 is the
        // "listen" line, which must hold exactly one Comment token.
        Token comment = Assert.Single(language.Colour(text, text.Split('\n'))[1], token => token.Kind == TokenKind.Comment);
        // Start and Length are offsets into that single line, so the token must begin just after "
        // listen 80; ".
        Assert.Equal("# the web", text.Split('\n')[1].Substring(comment.Start, comment.Length));

        // Writing with the same format turns \n back into \r\n, so the only change on disk is 80
        // becoming 8080.
        RemoteSaved saved = await RemoteDocuments.SaveAsync(files, path, TextFile.Write(text.Replace("80", "8080"), format), null);
        Assert.Equal("server {\r\n  listen 8080; # the web\r\n}\r\n"u8.ToArray(), File.ReadAllBytes(path));
        Assert.Equal((null, false), (saved.Through, saved.Restored));
    }

    [Fact]
    public async Task ReadsAndWritesWhatTheLoginMayNotThroughSudo()
    {
        await using var session = await SshServer.Shared.ConnectedAsync();
        await using IRemoteFiles files = await session.OpenFilesAsync(Limit);
        // A file of root's that only root reads, in the user's own folder.
        string path = SshServer.NewRemoteFolder() + "/secret.ini";
        // Written by the test process with owner-only read and write, so only that owner can read
        // it and the SSH login cannot.
        File.WriteAllText(path, "[db]\nkey = old\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // Records each reason the elevation prompt is shown with.
        List<string> asked = [];

        // A Through of "root" together with a single prompt shows the fallback: ask once, then
        // read through the root session that the factory opens.
        RemoteRead read = await RemoteDocuments.ReadAsync(files, path, TextFile.Largest, token => session.OpenFilesAsync(token, "root"),
            reason => { asked.Add(reason); return Task.FromResult(true); });
        Assert.Equal(("root", "[db]\nkey = old\n"), (read.Through, System.Text.Encoding.UTF8.GetString(read.Content)));
        Assert.Single(asked);

        // The save gets the factory but no prompt, and it still goes through root.
        RemoteSaved saved = await RemoteDocuments.SaveAsync(files, path, "[db]\nkey = new\n"u8.ToArray(), token => session.OpenFilesAsync(token, "root"));
        Assert.Equal("root", saved.Through);
        Assert.Equal("[db]\nkey = new\n", File.ReadAllText(path));
        // After the save, the mode and owner are unchanged, so the write through root keeps the
        // file's owner-only mode and root ownership.
        Assert.Equal((UnixFileMode.UserRead | UnixFileMode.UserWrite, "root"), (File.GetUnixFileMode(path), Owner(path)));

        // Refused the sudo, the read fails as the login was refused.
        await Assert.ThrowsAnyAsync<Remote.Ssh.SshException>(() => RemoteDocuments.ReadAsync(files, path, TextFile.Largest,
            token => session.OpenFilesAsync(token, "root"), _ => Task.FromResult(false)));
    }

    // Who owns a file, as stat says it.
    private static string Owner(string path)
    {
        // Runs stat with the format %U, which prints the owner's user name; stat must be on PATH.
        using var stat = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("stat", ["-c", "%U", path]) { RedirectStandardOutput = true })!;
        return stat.StandardOutput.ReadToEnd().Trim();
    }
}
