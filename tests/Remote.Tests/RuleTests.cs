using System.Security.Cryptography;
using System.Text;
using Remote.Files;
using Remote.Licensing;
using Remote.Sessions;
using Remote.Ssh;
using Stubs.LicenseServer;
using Welradex.Licensing;

namespace Remote.Tests;

/// <summary>The rules the sessions rest on: known hosts, key files, sync plans, the session store and the licence.</summary>
public class RuleTests
{
    private static SshPublicKey NewKey() => SshPrivateKey.FromEd25519Seed(RandomNumberGenerator.GetBytes(32)).PublicKey;

    [Fact]
    public void KnownHostsReadsHashedWildcardAndRevokedLinesAndKeepsWhatItCannotRead()
    {
        var (trusted, other, revoked) = (NewKey(), NewKey(), NewKey());
        var salt = RandomNumberGenerator.GetBytes(20);
        var hashed = $"|1|{Convert.ToBase64String(salt)}|{Convert.ToBase64String(HMACSHA1.HashData(salt, "[db.example]:2222"u8))}";
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "known_hosts");
        File.WriteAllLines(path,
        [
            "# a comment",
            "this line is not one",
            hashed + " " + trusted.ToOpenSshString(),
            "*.example.com,!bad.example.com " + trusted.ToOpenSshString(),
            "@revoked * " + revoked.ToOpenSshString(),
        ]);
        var known = new KnownHosts(path);

        Assert.Equal(HostKeyStatus.Trusted, known.Check("DB.example", 2222, trusted).Status);
        Assert.Equal(HostKeyStatus.Changed, known.Check("db.example", 2222, other).Status);
        Assert.Equal(HostKeyStatus.Unknown, known.Check("db.example", 22, trusted).Status);
        Assert.Equal(HostKeyStatus.Trusted, known.Check("web.example.com", 22, trusted).Status);
        Assert.Equal(HostKeyStatus.Unknown, known.Check("bad.example.com", 22, trusted).Status);
        Assert.Equal(HostKeyStatus.Revoked, known.Check("web.example.com", 22, revoked).Status);
        Assert.Equal(["ssh-ed25519", "rsa-sha2-512"], known.Prefer("db.example", 2222, ["rsa-sha2-512", "ssh-ed25519"]));

        known.Replace("db.example", 2222, other);
        Assert.Equal(HostKeyStatus.Trusted, known.Check("db.example", 2222, other).Status);
        Assert.Equal(HostKeyStatus.Revoked, known.Check("db.example", 2222, revoked).Status);
        Assert.Contains("this line is not one", File.ReadAllLines(path));
        Assert.DoesNotContain(File.ReadAllLines(path), line => line.StartsWith(hashed, StringComparison.Ordinal));
    }

    [Theory]
    [InlineData("ed25519", "", "")]
    [InlineData("ed25519", "", "pass phrase")]
    [InlineData("rsa", "PEM", "")]
    [InlineData("rsa", "PEM", "pass phrase")]
    [InlineData("ecdsa", "PKCS8", "")]
    [InlineData("ecdsa", "PKCS8", "pass phrase")]
    public void PrivateKeyFilesOpenInTheFormatsSshKeygenWrites(string type, string format, string passphrase)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "key");
        SshServer.Run("ssh-keygen", $"-q -t {type} {(format.Length > 0 ? "-m " + format : "")} -N \"{passphrase}\" -C c -f {path}");
        var expected = string.Join(' ', File.ReadAllText(path + ".pub").Split(' ')[..2]);

        if (passphrase.Length > 0)
        {
            Assert.Throws<SshKeyPassphraseException>(() => PrivateKeyFile.Load(path));
            Assert.True(Assert.Throws<SshKeyPassphraseException>(() => PrivateKeyFile.Load(path, "wrong")).Wrong);
        }
        using var key = PrivateKeyFile.Load(path, passphrase.Length > 0 ? passphrase : null);
        Assert.Equal(expected, string.Join(' ', key.PublicKey.ToOpenSshString().Split(' ')[..2]));
        var algorithm = key.PublicKey.SignatureAlgorithms[0];
        Assert.True(key.PublicKey.Verify("data"u8, key.Sign(algorithm, "data"u8), algorithm));
    }

    [Fact]
    public async Task ASyncPlanListsWhatDiffersAndBlocksWhatCannotBeWritten()
    {
        var from = Directory.CreateTempSubdirectory().FullName;
        var to = Directory.CreateTempSubdirectory().FullName;
        var then = DateTime.UtcNow.AddDays(-1);
        void Write(string path, string text, DateTime time)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, time);
        }
        Write(from + "/a.txt", "new", then);
        Write(from + "/b.txt", "longer", then);
        Write(to + "/b.txt", "short", then);
        Write(from + "/c.txt", "same", then);
        Write(to + "/c.txt", "same", then.AddHours(1));
        Write(from + "/d.txt", "same", then);
        Write(to + "/d.txt", "same", then);
        Write(from + "/f.txt", "file", then);
        Directory.CreateDirectory(to + "/f.txt");
        Write(from + "/sub/e.txt", "deeper", then);
        File.CreateSymbolicLink(from + "/l", "a.txt");
        var asked = new List<string>();

        var plan = await FileSync.PlanAsync(new LocalSide(), from, new LocalSide(), to, TimeSpan.FromSeconds(2),
            (link, target, _) => { asked.Add(link.Name + " -> " + target); return Task.FromResult(LinkChoice.Link); }, null, CancellationToken.None);

        Assert.Equal(["l -> a.txt"], asked);
        Assert.Equal([Path.Combine(to, "sub")], plan.Folders);
        Assert.Equal(
            [("a.txt", SyncKind.New), ("b.txt", SyncKind.Changed), ("c.txt", SyncKind.NewerThere), ("f.txt", SyncKind.Blocked), ("l", SyncKind.Link), ("sub/e.txt", SyncKind.New)],
            plan.Entries.Select(entry => (entry.Name, entry.Kind)));
        Assert.Equal(1, plan.Same);
        Assert.Equal(["a.txt", "b.txt", "sub/e.txt"], plan.Files(newerToo: false).Select(entry => entry.Name));
        Assert.Empty(plan.Problems);
    }

    [Fact]
    public void TheSessionStoreKeepsSessionsAndFoldersAndExportsNoSecrets()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var store = new SessionStore(folder);
        var web = new SessionProfile { Name = "web", Host = "web.example", Username = "me", Password = "secret", Folder = "a/b" };
        var db = new SessionProfile { Name = "db", Protocol = SessionProtocol.PostgreSql, Host = "db.example" };
        store.Save(web);
        store.Save(db);
        store.AddFolder("empty");

        var loaded = new SessionStore(folder);
        Assert.Equal([web.Id, db.Id], loaded.All.Select(s => s.Id));
        Assert.Equal((SessionProtocol.PostgreSql, 5432), (loaded.Find(db.Id)!.Protocol, loaded.Find(db.Id)!.EffectivePort));
        Assert.Equal(["a", "a/b", "empty"], loaded.Folders);

        loaded.RenameFolder("a", "x");
        Assert.Equal("x/b", loaded.Find(web.Id)!.Folder);
        loaded.DeleteFolder("x/b");
        Assert.Equal("x", loaded.Find(web.Id)!.Folder);

        var export = loaded.Export(loaded.All);
        Assert.DoesNotContain("secret", export);
        var elsewhere = new SessionStore(Directory.CreateTempSubdirectory().FullName);
        Assert.Equal(2, elsewhere.Import(export));
        Assert.Equal(0, elsewhere.Import(export));
        Assert.Null(elsewhere.Find(web.Id)!.Password);
    }

    [Fact]
    public void TheFreeLicenceRefusesAFourthServerAndTheProtocolsItLacks()
    {
        var ssh = new[] { "a.example", "B.example.", "c.example" }.Select((host, i) =>
            new SessionProfile { Host = host, CreatedAt = DateTimeOffset.UtcNow.AddMinutes(i) }).ToList();
        // A second session to a server already counted counts once.
        ssh.Add(new SessionProfile { Host = "b.example", CreatedAt = DateTimeOffset.UtcNow.AddHours(1) });
        var servers = new LicensedServers(RemoteEntitlements.Free, ssh);

        Assert.Null(servers.Refusal(new SessionProfile { Host = "c.example" }));
        Assert.Contains("free license covers 3 remote servers (a.example, b.example, c.example)",
            servers.Refusal(new SessionProfile { Host = "d.example" }));
        Assert.StartsWith("VNC sessions come with a paid license", servers.Refusal(new SessionProfile { Protocol = SessionProtocol.Vnc, Host = "a.example" }));
        Assert.Null(servers.Refusal(new SessionProfile { Protocol = SessionProtocol.Sqlite, Host = "d.example" }));
        // An editor is counted by the session it goes through.
        Assert.Null(servers.Refusal(new SessionProfile { Protocol = SessionProtocol.Editor, TunnelThrough = ssh[0].Id }));
    }

    private sealed record Identity(string Cpu, string Board, string Disk, string Mac, string Os) : IMachineIdentitySource;

    [Fact]
    public async Task GivingTheLicenceBackForgetsThatOneWasHeld()
    {
        // The state a past activation leaves: the record that a licence was held here.
        var folder = Directory.CreateTempSubdirectory().FullName;
        LicenseRecord.Note(folder, "remote");
        var license = new LicenseManager(folder, identity: new Identity("cpu", "board", "disk", "00AABBCCDDEE", "Debian"));
        Assert.True(license.MayRun);

        var now = await license.DeactivateAsync();

        Assert.False(now.Licensed);
        Assert.False(license.MayRun);
    }

    [Fact]
    public async Task ActivatingAgainstTheRefusingServerLeavesTheFreeLicence()
    {
        var (listener, url) = RefusingLicenseServer.StartOnFreePort();
        var was = LicenseClient.TestServer;
        try
        {
            LicenseClient.TestServer = url;
            var folder = Directory.CreateTempSubdirectory().FullName;
            var license = new LicenseManager(folder, identity: new Identity("cpu", "board", "disk", "00AABBCCDDEE", "Debian"));
            Assert.False(license.MayRun);

            var refused = await Assert.ThrowsAsync<LicenseException>(() =>
                license.ActivateAsync("you@example.com", "REM-AAAAA-BBBBB", "test", "tester", "test"));

            Assert.Equal("license_not_found", refused.Code);
            Assert.Equal(("free", false), (license.Entitlements.Tier, license.Current.Licensed));
            // The terms were agreed to before the server was asked, from the build's own text.
            Assert.True(LicenseAgreement.IsAccepted(folder));
            Assert.StartsWith("Welradex Remote License Agreement", LicenseAgreement.Text.ToPlainText().Trim(), StringComparison.OrdinalIgnoreCase);
            Assert.False(license.MayRun);
        }
        finally
        {
            LicenseClient.TestServer = was;
            listener.Close();
        }
    }
}
