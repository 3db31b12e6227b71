/*
 * Covers installation and the licence seen from install time. One test moves an installation from
 * its old directory names onto the new ones, under a temporary root. One checks that an install
 * the licence server refuses never reaches the install step. One checks that update and
 * deactivation commands answer when no licence or only a refused one is present. Process launches
 * and install actions are supplied as delegates, so their calls can be recorded instead of run.
 */
using ValroVel.Server.Hosting;
using Welradex.Licensing;

namespace Server.Tests;

public class InstallTests
{
    [Fact]
    public void AnInstallationOnTheOldNamesIsMovedOntoTheNewOnes()
    {
        // Under maps each absolute path below the temporary root, so the migration works on a copy
        // of the directory layout.
        var root = Directory.CreateTempSubdirectory("root-").FullName;
        string Under(string path) => Path.Combine(root, path.TrimStart('/'));
        Directory.CreateDirectory(Under("/etc/valrovel"));
        Directory.CreateDirectory(Under("/var/lib/valrovel"));
        Directory.CreateDirectory(Under("/etc/systemd/system"));
        File.WriteAllText(Under("/etc/valrovel/valrovel.conf"), "[database]\npath = /var/lib/valrovel/valrovel.db\n");
        File.WriteAllText(Under("/var/lib/valrovel/valrovel.db"), "data");
        File.WriteAllText(Under("/etc/systemd/system/valrovel.service"), "[Service]\n");
        var ran = new List<string>();
        // The runner delegate records each command line and reports exit code 0 with no output.
        // This lets the service stop be checked without running systemctl.
        var migration = new ChatLegacyMigration((file, arguments) => { ran.Add(file + " " + string.Join(' ', arguments)); return (0, ""); }, root);
        Assert.True(migration.IsNeeded);

        // Migrate returns readable step descriptions. The asserts check the folder move, the
        // database renamed into the new data folder, and the database path inside the config
        // rewritten to match.
        var steps = migration.Migrate();
        Assert.Contains("systemctl disable --now valrovel", ran);
        Assert.Contains("moved /etc/valrovel to /etc/welradex/chat", steps);
        Assert.Equal("data", File.ReadAllText(Under("/var/lib/welradex/chat/chat.db")));
        Assert.Equal("[database]\npath = /var/lib/welradex/chat/chat.db\n", File.ReadAllText(Under("/etc/welradex/chat/chat.conf")));
        Assert.False(Directory.Exists(Under("/etc/valrovel")));
        Assert.False(File.Exists(Under("/etc/systemd/system/valrovel.service")));
        // Once the old config folder is gone, IsNeeded turns false, so running the migration a
        // second time would find nothing to do.
        Assert.False(migration.IsNeeded);
        // MapPath keeps whatever lies below the old prefix: old/a.log under the old log folder
        // lands unchanged under the new one.
        Assert.Equal("/var/log/welradex/chat/old/a.log", ChatLegacyMigration.MapPath("/var/log/valrovel/old/a.log"));
    }

    [Fact]
    public async Task InstallingNeedsALicenceTheServerAcceptsAndChangesNothingWithout()
    {
        // LicenseClient.TestServer and the console's error writer are shared by the whole process,
        // so both are saved here and put back in finally, even when an assert fails.
        var was = LicenseClient.TestServer;
        var error = Console.Error;
        var said = new StringWriter();
        var installed = false;
        try
        {
            LicenseClient.TestServer = Chat.LicenseServer.Url;
            Console.SetError(said);
            // No refusal and no existing install let the command get as far as licence activation.
            // Install only sets the flag, so the flag shows whether installation was reached.
            var host = new InstallHost
            {
                Refusal = _ => null,
                Existing = () => null,
                Install = (_, _) => { installed = true; return null; },
                Own = _ => { },
            };
            // The licence server refuses this key, so RunAsync returns 1 and writes its reasons to
            // standard error without calling Install.
            var code = await InstallCommand.RunAsync(["--email", "you@example.com", "--license-key", "CHA-AAAAA-BBBBB", "--accept-license"],
                Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.db"), true, host);
            Assert.Equal(1, code);
        }
        finally
        {
            Console.SetError(error);
            LicenseClient.TestServer = was;
        }
        Assert.False(installed);
        Assert.Contains("does not accept that e-mail address and license key: No license has that key", said.ToString());
        Assert.Contains("nothing was installed", said.ToString());
    }

    [Fact]
    public async Task UpdatesAndTheLicenceAnswerWithoutAKeyAndFromTheRefusingServer()
    {
        await using var chat = await Chat.CreateAsync();
        // With no licence file in the folder, the update check exits 1 and names the missing
        // licence.
        var check = await chat.RunAsync("--update", "--check");
        Assert.Equal(1, check.Code);
        Assert.Contains("no license to ask for updates with", check.Error);

        // The helper the server starts: the request is taken, and how it went is left beside the program.
        var request = Path.Combine(chat.Folder, "update.request");
        File.WriteAllText(request, "asked");
        var outcomeFile = Path.Combine(AppContext.BaseDirectory, "update.outcome");
        // Any outcome file from an earlier run is deleted first, so a stale file can't satisfy the
        // asserts below.
        File.Delete(outcomeFile);
        // The --requested form removes the request file and writes a JSON outcome beside the
        // program, here with ok false and the same reason.
        Assert.Equal(1, (await chat.RunAsync("--update", "--requested", request)).Code);
        Assert.False(File.Exists(request));
        Assert.Contains("\"ok\":false", File.ReadAllText(outcomeFile).Replace(" ", ""));
        Assert.Contains("no license to ask for updates with", File.ReadAllText(outcomeFile));

        // The state an activation left here, whose activation the licence server no longer has.
        var raw = MachineFingerprint.RawString(SystemMachineIdentity.Read(true), "chat-fp-v1");
        // Activated writes a licence file that the licence server has no activation for. It is a
        // local function so the file can be written again after refresh deletes it.
        void Activated() => LicenseFile.Write(LicenseFile.PathIn(chat.Folder), new LicenseFileFormat("CLIC1", "chat-license-v1"), raw,
            new StoredLicense(Chat.LicenseServer.Url, """{"payload":"e30=","signature":"AA=="}""", 7, "secret", DateTimeOffset.UtcNow, null));
        Activated();
        // A plain deactivation fails when the server has no activation, and it keeps the local
        // file.
        var deactivate = await chat.RunAsync("--deactivate");
        Assert.Equal(1, deactivate.Code);
        Assert.Contains("deactivation failed: This machine has no activation on the license server.", deactivate.Error);
        Assert.True(File.Exists(LicenseFile.PathIn(chat.Folder)));

        // A refresh that the server answers with no activation exits 1 and removes the local
        // licence file.
        var refresh = await chat.RunAsync("--license-status", "--refresh");
        Assert.Equal(1, refresh.Code);
        Assert.Contains("the license server no longer licenses this server", refresh.Error);
        Assert.Contains("This machine has no activation on the license server.", refresh.Error);
        Assert.False(File.Exists(LicenseFile.PathIn(chat.Folder)));

        Activated();
        // With --force, the local file is removed and the command exits 0, even though the server
        // side can't be deactivated.
        Assert.Equal(0, (await chat.RunAsync("--deactivate", "--force")).Code);
        Assert.False(File.Exists(LicenseFile.PathIn(chat.Folder)));
    }
}
