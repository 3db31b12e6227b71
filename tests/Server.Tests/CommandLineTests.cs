namespace Server.Tests;

public class CommandLineTests
{
    [Fact]
    public async Task SettingsAreSetReadExportedImportedAndChecked()
    {
        await using var chat = await Chat.CreateAsync();
        Assert.Equal(0, (await chat.RunAsync("--settings", "set", "widget.allowed_origins", "https://shop.example")).Code);
        Assert.Equal("https://shop.example", (await chat.RunAsync("--settings", "get", "widget.allowed_origins")).Output.Trim());

        var export = await chat.RunAsync("--settings", "export");
        Assert.Contains("allowed_origins = https://shop.example", export.Output);
        Assert.Equal(0, (await chat.RunAsync("--settings", "unset", "widget.allowed_origins")).Code);
        Assert.NotEqual(0, (await chat.RunAsync("--settings", "get", "widget.allowed_origins")).Code);

        var file = Path.Combine(chat.Folder, "back.conf");
        File.WriteAllText(file, export.Output);
        Assert.Equal(0, (await chat.RunAsync("--settings", "import", file)).Code);
        Assert.Equal("https://shop.example", (await chat.RunAsync("--settings", "get", "widget.allowed_origins")).Output.Trim());

        var check = await chat.RunAsync("--check-config");
        Assert.Equal(0, check.Code);
        Assert.Contains($"listening on 127.0.0.1:{chat.Port}", check.Output);
        Assert.NotEqual(0, (await chat.RunAsync("--settings", "set", "server.listen", "not an address")).Code);
        Assert.NotEqual(0, (await chat.RunAsync("--settings", "set", "server.listen", ",")).Code);
    }

    [Fact]
    public async Task AgentsAreAddedListedAndGivenNewPasswords()
    {
        await using var chat = await Chat.CreateAsync();
        Assert.Equal(0, (await chat.RunWithInputAsync("correct horse battery\n", "--add-agent", "ada", "--admin", "--name", "Ada L", "--password-stdin")).Code);
        var weak = await chat.RunWithInputAsync("short\n", "--add-agent", "bob", "--password-stdin");
        Assert.Equal(1, weak.Code);
        Assert.Contains("at least 10 characters", weak.Error);

        var list = await chat.RunAsync("--list-agents");
        Assert.Matches(@"ada\s+Ada L\s+admin\s+active", list.Output);
        Assert.DoesNotContain("bob", list.Output);

        var reset = await chat.RunWithInputAsync("another long one\n", "--reset-password", "ada", "--password-stdin");
        Assert.Equal(0, reset.Code);
        Assert.Contains("New password set for ada", reset.Output);
        Assert.Equal(1, (await chat.RunWithInputAsync("another long one\n", "--reset-password", "nobody", "--password-stdin")).Code);
    }

    [Fact]
    public async Task WriteConfigWritesTheExampleOnce()
    {
        await using var chat = await Chat.CreateAsync();
        var file = Path.Combine(chat.Folder, "chat.conf");
        Assert.Equal(0, (await chat.RunAsync("--write-config", file)).Code);
        Assert.Contains("[server]", File.ReadAllText(file));
        Assert.Equal(1, (await chat.RunAsync("--write-config", file)).Code);
        Assert.Equal(1, (await chat.RunAsync("--write-config")).Code);
        Assert.Contains("server.listen", (await chat.RunAsync("--cli", "settings", "all")).Output);
    }

    [Fact]
    public async Task TheLicenceIsRefusedByTheStandInAndTheServerWillNotStartWithout()
    {
        await using var chat = await Chat.CreateAsync(licensedBefore: false);
        var status = await chat.RunAsync("--license-status");
        Assert.Contains("never been activated", status.Output + status.Error);

        var activate = await chat.RunAsync("--activate", "--email", "you@example.com", "--license-key", "CHA-AAAAA-BBBBB-CCCCC-DDDDD", "--accept-license");
        Assert.Equal(1, activate.Code);
        Assert.Contains("No license has that key and e-mail address.", activate.Error);
        Assert.Contains("Check the e-mail address and the license key", activate.Error);

        var start = await chat.RunAsync();
        Assert.Equal(5, start.Code);
        Assert.Contains("needs a license before it runs", start.Error);
        Assert.Equal(2, (await chat.RunAsync("--no-such-command")).Code);
    }
}
