/*
 * Exercises the licensing library end to end: activation, status and update checks against a local
 * license server that refuses every request, plus the offline pieces (license file, signed blobs,
 * release manifests, fingerprints, check scheduling, legal texts and the first-use record). The
 * fixture starts that server once for the class and points the static LicenseClient.TestServer at
 * it, so every client created afterwards talks to it. Signed blobs are built with keys made inside
 * the test, which is how the bad-signature and wrong-key paths are reached. Offline tests write
 * into fresh temporary directories so they never share files.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Stubs.LicenseServer;
using Welradex.Licensing;

namespace Welradex.Tests;

/// <summary>
/// Starts the refusing server on a free port and publishes its address through the static
/// LicenseClient.TestServer; xUnit builds it once for LicensingTests and disposes it after the
/// class, closing the listener.
/// </summary>
public sealed class RefusingServerFixture : IDisposable
{
    private readonly HttpListener _listener;

    public RefusingServerFixture()
    {
        (_listener, LicenseClient.TestServer) = RefusingLicenseServer.StartOnFreePort();
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// Taking the fixture in the constructor is what makes xUnit start the server before any test in
/// this class runs.
/// </summary>
public class LicensingTests(RefusingServerFixture server) : IClassFixture<RefusingServerFixture>
{
    /// <summary>
    /// A fixed machine identity so fingerprints are reproducible; the two instances below differ
    /// only in the disk field.
    /// </summary>
    private sealed record Identity(string Cpu, string Board, string Disk, string Mac, string Os) : IMachineIdentitySource;

    private static readonly Identity ThisOne = new("cpu 1", "", "disk 1", "00AABBCCDDEE", "Debian");
    private static readonly Identity Another = new("cpu 1", "", "disk 2", "00AABBCCDDEE", "Debian");

    /// <summary>A blob in the license server's envelope, signed by a key of the test's own.</summary>
    private static string Signed(JsonObject payload, ECDsa key)
    {
        // The signature covers exactly these UTF-8 bytes, and the same bytes are base64-encoded
        // into the payload, so a verifier that decodes the payload can check the signature against
        // them.
        var bytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
        return new JsonObject
        {
            ["payload"] = Convert.ToBase64String(bytes),
            ["signature"] = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256)),
        }.ToJsonString();
    }

    [Fact]
    public async Task ActivationStatusAndUpdatesAreRefusedByTheStandIn()
    {
        // Touches the fixture so the test plainly depends on the server it started.
        Assert.NotNull(server);
        using var client = new LicenseClient("chat", "tests/1.0");
        var fingerprint = MachineFingerprint.Hash(MachineFingerprint.RawString(ThisOne, "chat-fp-v1"));
        var details = new ActivationDetails("test-machine", null, ActivationDetails.ThisEdition, "1.0.0");

        var refused = await Assert.ThrowsAsync<LicenseException>(() =>
            client.ActivateWithKeyAsync("CHA-XXXXX", "you@example.com", fingerprint, details));
        // The refusal code from the server surfaces as LicenseException.Code, and LicenseSchedule
        // treats it as a refusal rather than a transient failure.
        Assert.Equal("license_not_found", refused.Code);
        Assert.True(LicenseSchedule.IsRefusal(refused.Code));

        var status = await Assert.ThrowsAsync<LicenseException>(() => client.StatusAsync(7, "secret", fingerprint));
        Assert.Equal("activation_not_found", status.Code);

        // The updater asks the same server, which rejects the download key; the expected message
        // carries the server's reason after "refused: ".
        var update = await new SelfUpdater("chat", "1.0.0", "tests/1.0") { DownloadKey = "some key" }.CheckAsync();
        Assert.True(update.Failed);
        Assert.Contains("refused: The download key is not valid.", update.Message);
    }

    [Fact]
    public async Task AnUnreachableServerIsANetworkFailure()
    {
        // TestServer is static and shared with the other tests in the class, so it is saved here
        // and restored in finally.
        var was = LicenseClient.TestServer;
        try
        {
            // Nothing listens on port 1, so the connection fails and the client is expected to
            // report the code "network".
            LicenseClient.TestServer = "http://127.0.0.1:1";
            using var client = new LicenseClient("chat", "tests/1.0");
            Assert.Equal("network", (await Assert.ThrowsAsync<LicenseException>(() => client.StatusAsync(1, "s", "f"))).Code);
        }
        finally
        {
            LicenseClient.TestServer = was;
        }
    }

    [Fact]
    public async Task SelfUpdaterWithoutAKeyAsksNothing()
    {
        // With no download key, the check fails locally with a fixed message and needs no server.
        var updater = new SelfUpdater("chat", "1.0.0", "tests/1.0") { WithoutKey = "activate it first" };
        Assert.False(updater.HasKey);
        var result = await updater.CheckAsync();
        Assert.True(result.Failed);
        Assert.StartsWith("this copy has no license to ask for updates with", result.Message);
    }

    [Fact]
    public void LicenseFileRoundTripsOnThisMachineOnly()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var path = LicenseFile.PathIn(directory);
        var format = new LicenseFileFormat("CLIC1", "chat-license-v1");
        var raw = MachineFingerprint.RawString(ThisOne, "chat-fp-v1");

        // A file that does not exist reads as "no_license", unlike the "unreadable" reason used
        // below for files that exist but do not decode.
        Assert.Null(LicenseFile.TryRead(path, format, raw, out var missing));
        Assert.Equal("no_license", missing);

        var stored = new StoredLicense("http://127.0.0.1:1", """{"payload":"e30=","signature":""}""", 42, "secret",
            new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero), new Dictionary<string, JsonNode?> { ["note"] = "kept" })
            .WithDownloadKey("download-key");
        LicenseFile.Write(path, format, raw, stored.WithDownloadKey(null));

        // An empty reason means the read succeeded; the server, activation id, secret, save time
        // and the extra "note" field all come back.
        var read = LicenseFile.TryRead(path, format, raw, out var reason);
        Assert.Equal("", reason);
        Assert.Equal((stored.Server, 42L, "secret", stored.SavedAt, "download-key"),
            (read!.Server, read.ActivationId, read.ActivationSecret, read.SavedAt, read.DownloadKey));
        Assert.Equal("kept", read.Extra!["note"]!.GetValue<string>());

        // Another machine, another product's format, and a changed byte all read as unreadable.
        Assert.Null(LicenseFile.TryRead(path, format, MachineFingerprint.RawString(Another, "chat-fp-v1"), out var foreign));
        // The raw fingerprint string of another machine (different disk) and another product's
        // format both fail to read the file.
        Assert.Equal("unreadable", foreign);
        Assert.Null(LicenseFile.TryRead(path, new LicenseFileFormat("SLIC1", "sms-license-v1"), raw, out var product));
        Assert.Equal("unreadable", product);
        var bytes = File.ReadAllBytes(path);
        // Flipping one bit of the last byte is enough to make the whole file unreadable.
        bytes[^1] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Null(LicenseFile.TryRead(path, format, raw, out var tampered));
        Assert.Equal("unreadable", tampered);
    }

    [Fact]
    public void BlobsNotSignedByTheLicenceKeyAreRefused()
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var fingerprint = MachineFingerprint.Hash(MachineFingerprint.RawString(ThisOne, "chat-fp-v1"));
        var payload = new JsonObject
        {
            ["license_id"] = 1, ["activation_id"] = 2, ["product"] = "chat", ["tier"] = "business", ["seats"] = 5,
            ["expiry"] = "2030-01-01T00:00:00Z", ["machine_fingerprint"] = fingerprint,
        };
        var now = new DateTimeOffset(2026, 12, 14, 0, 0, 0, TimeSpan.Zero);

        // The payload is well formed and matches this fingerprint, but it was signed by a fresh
        // key, so verification stops at the signature.
        Assert.False(LicenseBlob.TryVerify(Signed(payload, otherKey), "chat", false, fingerprint, now, out var license, out var reason));
        Assert.Null(license);
        Assert.Equal("bad_signature", reason);

        // An envelope without a signature field is also reported as bad_signature, while a bare
        // payload that is not an envelope at all is unreadable.
        var unsigned = new JsonObject { ["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToJsonString())) };
        Assert.False(LicenseBlob.TryVerify(unsigned.ToJsonString(), "chat", false, fingerprint, now, out _, out reason));
        Assert.Equal("bad_signature", reason);
        Assert.False(LicenseBlob.TryVerify(payload.ToJsonString(), "chat", false, fingerprint, now, out _, out reason));
        Assert.Equal("unreadable", reason);
    }

    [Fact]
    public void ReleaseManifestsAreReadOnlyWhenSignedAndWhole()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This public key is handed to Release.TryRead as the key to trust; the call without it at
        // 164 falls back to the build's own key.
        var pem = key.ExportSubjectPublicKeyInfoPem();
        JsonObject Manifest(string version) => new()
        {
            ["product"] = "chat", ["edition"] = "linux-x64", ["version"] = version,
            ["url"] = "http://127.0.0.1:1/chat", ["sha256"] = new string('a', 64), ["size"] = 10,
            ["published_at"] = "2026-12-01T00:00:00Z", ["notes"] = "fixes",
        };

        Assert.True(Release.TryRead(Signed(Manifest("1.2540.0"), key), "chat", "linux-x64", out var manifest, out _, pem));
        Assert.Equal(("1.2540.0", "fixes", 10L), (manifest!.Version, manifest.Notes, manifest.Size));
        // A genuine, correctly signed manifest is still rejected when its edition does not match
        // the one asked for.
        Assert.False(Release.TryRead(Signed(Manifest("1.2540.0"), key), "chat", "win-x64", out _, out var other, pem));
        Assert.Equal("the release manifest is not for chat on win-x64", other);
        // A version that does not parse makes the manifest read as incomplete even though its
        // signature is valid.
        Assert.False(Release.TryRead(Signed(Manifest("not a version"), key), "chat", "linux-x64", out _, out var broken, pem));
        Assert.Equal("the release manifest does not say what it should", broken);
        Assert.False(Release.TryRead(Signed(Manifest("1.2540.0"), key), "chat", "linux-x64", out _, out var foreign));
        Assert.Equal("the release manifest is not signed by this build's license key", foreign);

        // The minor part counts days from 2020-01-01.
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 0, 0, 0, TimeSpan.Zero), Release.BuildDay("1.2539.0"));
        Assert.Null(Release.BuildDay("1.0.0-preview.330"));
        // A release counts as covered only when its build day is on or before the given date: 2539
        // days is covered, the next day's build 2540 is not.
        Assert.True(Release.Covers("1.2539.0", new DateTimeOffset(2026, 12, 14, 0, 0, 0, TimeSpan.Zero)));
        Assert.False(Release.Covers("1.2540.0", new DateTimeOffset(2026, 12, 14, 0, 0, 0, TimeSpan.Zero)));
        // Parts compare as numbers, so 10 is newer than 9.
        Assert.True(Release.IsNewer("1.9.0", "1.10.0"));
    }

    [Fact]
    public void FingerprintIsStableForOneIdentityAndDiffersBetweenTwo()
    {
        var raw = MachineFingerprint.RawString(ThisOne, "chat-fp-v1");
        // A copy made with "with { }" is a separate but equal record, showing the fingerprint
        // depends only on the field values.
        Assert.Equal(MachineFingerprint.Hash(raw), MachineFingerprint.Hash(MachineFingerprint.RawString(ThisOne with { }, "chat-fp-v1")));
        Assert.NotEqual(MachineFingerprint.Hash(raw), MachineFingerprint.Hash(MachineFingerprint.RawString(Another, "chat-fp-v1")));
        Assert.NotEqual(raw, MachineFingerprint.RawString(ThisOne, "sms-fp-v1"));
        // ThisOne has five fields with one empty, and four are counted.
        Assert.Equal(4, MachineFingerprint.ComponentCount(ThisOne));

        // This machine's own facts are enough to activate it, and read the same twice.
        var system = SystemMachineIdentity.Read(true);
        // Reads the real host twice; at least two components must be found and the raw string must
        // not change between reads.
        Assert.True(MachineFingerprint.ComponentCount(system) >= 2);
        Assert.Equal(MachineFingerprint.RawString(system, "p"), MachineFingerprint.RawString(SystemMachineIdentity.Read(true), "p"));
    }

    [Fact]
    public void ChecksAreScheduledByHowNearTheExpiryIs()
    {
        var now = new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero);
        // With the first argument false no check is scheduled at all; with no expiry the check is
        // due immediately.
        Assert.Null(LicenseSchedule.NextCheck(false, now.AddDays(30), now));
        Assert.Equal(now, LicenseSchedule.NextCheck(true, null, now));
        // Thirty days out, a jitter of 0.5 gives a check in four days.
        Assert.Equal(now.AddDays(4), LicenseSchedule.NextCheck(true, now.AddDays(30), now, () => 0.5));
        // Never into the last three days: then daily, and six-hourly on the last day.
        Assert.Equal(now.AddDays(3), LicenseSchedule.NextCheck(true, now.AddDays(6), now, () => 1));
        Assert.Equal(now.AddHours(24), LicenseSchedule.NextCheck(true, now.AddDays(2), now));
        Assert.Equal(now.AddHours(6), LicenseSchedule.NextCheck(true, now.AddHours(20), now));
        // After a failed check, a known expiry two days away retries in an hour, and an unknown
        // expiry retries in fifteen minutes.
        Assert.Equal(now.AddHours(1), LicenseSchedule.NextAfterFailure(now.AddDays(2), now));
        Assert.Equal(now.AddMinutes(15), LicenseSchedule.NextAfterFailure(null, now));

        var directory = Directory.CreateTempSubdirectory().FullName;
        // A directory with no state file reads as due.
        Assert.True(LicenseCheckState.Read(directory).IsDue(now));
        // The third value is when the next check falls due, four days on, so the state is not due
        // at three days and is due at four.
        new LicenseCheckState(now, now, now.AddDays(4)).Write(directory);
        var state = LicenseCheckState.Read(directory);
        Assert.False(state.IsDue(now.AddDays(3)));
        Assert.True(state.IsDue(now.AddDays(4)));
        // Unparseable JSON is read as Never instead of throwing.
        File.WriteAllText(LicenseCheckState.PathIn(directory), "{torn");
        Assert.Equal(LicenseCheckState.Never, LicenseCheckState.Read(directory));
    }

    [Fact]
    public void LegalTextsReadTheirTitleAndDate()
    {
        // The title comes from the first "# " heading and the version is the "Last modified" date
        // written as year-month-day.
        var text = LegalText.Parse("# Welradex Registry License Agreement\r\n\r\nLast modified 17 October 2026\r\n\r\n## Use\n\nYou may\nuse it.\n\n- one\n- two\n");
        Assert.Equal(("Welradex Registry License Agreement", "2026-10-17", "17 October 2026"), (text.Title, text.Version, text.Date));
        Assert.True(text.IsAcceptedBy("2026-10-17"));
        Assert.True(text.IsAcceptedBy("1"));
        Assert.False(text.IsAcceptedBy("2"));
        // Plain text uppercases the title, drops heading marks, turns CRLF into LF, joins wrapped
        // lines of a paragraph and indents list items by two spaces.
        Assert.Equal("WELRADEX REGISTRY LICENSE AGREEMENT\n\nLast modified 17 October 2026\n\nUse\n\nYou may use it.\n\n  - one\n  - two\n", text.ToPlainText());
        Assert.Equal("last modified 17 October 2026", LegalText.Words("2026-10-17"));
        // An unknown month name and a text without a heading both throw FormatException.
        Assert.Throws<FormatException>(() => LegalText.Parse("# Title\nLast modified 31 Foo 2026"));
        Assert.Throws<FormatException>(() => LegalText.Parse("Title"));
    }

    [Fact]
    public void TheLicenceRecordKeepsItsFirstDayAndNotesOnceADay()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        Assert.False(LicenseRecord.Seen(directory));
        var first = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        LicenseRecord.Note(directory, "chat", first);
        // A second note two hours after the first does not change "last", which is written at most
        // once a day.
        LicenseRecord.Note(directory, "chat", first.AddHours(2));
        Assert.True(LicenseRecord.Seen(directory));
        var record = JsonDocument.Parse(File.ReadAllText(LicenseRecord.PathIn(directory))).RootElement;
        Assert.Equal(first, record.GetProperty("last").GetDateTimeOffset());
        LicenseRecord.Note(directory, "chat", first.AddDays(2));
        record = JsonDocument.Parse(File.ReadAllText(LicenseRecord.PathIn(directory))).RootElement;
        // Two days later "last" moves on while "first" keeps the first day seen.
        Assert.Equal((first, first.AddDays(2)), (record.GetProperty("first").GetDateTimeOffset(), record.GetProperty("last").GetDateTimeOffset()));
        // Forget removes the record, so Seen is false again.
        LicenseRecord.Forget(directory);
        Assert.False(LicenseRecord.Seen(directory));
        // The not-yet-activated message is expected to include where to get a license.
        Assert.Contains("https://license.example", LicenseRecord.NotYet("Chat", "chat --activate"));
    }
}
