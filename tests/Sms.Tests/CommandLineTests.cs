/*
 * Runs the built sms program as a separate Mono process through SmsApp and checks its exit codes,
 * standard output and standard error for the send, licence and offline commands. Each test gets a
 * fresh data folder. When an account is asked for, SmsApp also starts a local Twilio server, and
 * the test reads back what reached it with a TwilioClient aimed at that server's URL. The licence
 * state is set by the license.validated file, which SmsApp writes or leaves out.
 */
using Sms.Twilio;

namespace Sms.Tests;

/// <summary>The commands of sms --help, run as the program under Mono, behind the licence gate.</summary>
public class CommandLineTests
{
    /// <summary>A picture of 2 by 2 green pixels.</summary>
    private static readonly byte[] Picture = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGP4z8AARAwQCgAf7gP9i18U1AAAAABJRU5ErkJggg==");

    /// <summary>
    /// Uses the same account SID and token SmsApp saved for the program. Twilio is only set for
    /// apps created with account: true, so this may only be called on those.
    /// </summary>
    private static TwilioClient Twilio(SmsApp sms) => new(new TwilioCredentials(SmsApp.AccountSid, null, SmsApp.Token), null, new Uri(sms.Twilio!.Url));

    [Fact]
    public async Task SendTakesTheTextAndItsPictureToTwilio()
    {
        await using var sms = await SmsApp.CreateAsync(account: true);
        var file = Path.Combine(sms.Folder, "green.png");
        File.WriteAllBytes(file, Picture);

        // The picture goes by its path in the data folder, and the number given with --to must
        // come back formatted in the program's output.
        var sent = await sms.SmsAsync("--send", "--to", "+15550100002", "--body", "hello", "--picture", file);
        Assert.True(sent.Code == 0, sent.Error);
        Assert.Contains("sent from +1 555-010-0001 to +1 555-010-0002", sent.Output);

        using var twilio = Twilio(sms);
        // Filters by the app's own line and flattens every page, so Assert.Single fails if the
        // program sent no message or more than one.
        var message = Assert.Single((await twilio.ListMessagesAsync(new MessageQuery(From: SmsApp.Line)).ToListAsync()).SelectMany(page => page));
        Assert.Equal(("+15550100002", "hello"), (message.To, message.Body));
        var media = Assert.Single(await twilio.ListMediaAsync(message.Sid));
        // A byte-for-byte comparison shows the picture reached Twilio unchanged.
        Assert.Equal(Picture, await twilio.DownloadMediaAsync(media));
        // The program keeps what it sent, with the picture.
        Assert.True(Directory.Exists(Path.Combine(sms.Folder, "media", message.Sid)));
    }

    [Fact]
    public async Task SendIsRefusedWithoutAPastLicenceOrARecipient()
    {
        // Without license.validated, sending is refused with exit code 5 even though an account is
        // ready. The inner using block disposes this app before the second one is created.
        await using (var unlicensed = await SmsApp.CreateAsync(licensedBefore: false, account: true))
        {
            var refused = await unlicensed.SmsAsync("--send", "--to", "+15550100002", "--body", "hello");
            Assert.Equal(5, refused.Code);
            Assert.Contains("needs a license before it runs", refused.Error);
            using var twilio = Twilio(unlicensed);
            // An unfiltered query over every page shows that nothing reached Twilio at all.
            Assert.Empty((await twilio.ListMessagesAsync(new MessageQuery()).ToListAsync()).SelectMany(page => page));
        }

        await using var sms = await SmsApp.CreateAsync();
        // This app has a past licence but no account, and a missing --to gives exit code 2, not
        // the 5 of the licence refusal.
        var nobody = await sms.SmsAsync("--send", "--body", "hello");
        Assert.Equal(2, nobody.Code);
        Assert.Contains("--send needs --to NUMBER", nobody.Error);
    }

    [Fact]
    public async Task LicenceCommandsAreRefusedByTheStandInWithTheirAdvice()
    {
        await using var sms = await SmsApp.CreateAsync();
        // Activation is turned down with exit code 1 and advice on standard error. The status
        // still reports the free licence.
        var activate = await sms.SmsAsync("--activate", "--email", "ada@example.com", "--license-key", "SMS-0000", "--accept-license");
        Assert.Equal(1, activate.Code);
        Assert.Contains("sms: Check the e-mail address and the license key", activate.Error);

        var status = await sms.SmsAsync("--license-status");
        Assert.Equal(0, status.Code);
        Assert.Contains("License:        Free", status.Output);

        var update = await sms.SmsAsync("--update", "--check");
        Assert.Equal(1, update.Code);
        Assert.Contains("no license to ask for updates with", update.Error);

        // Given back, the licence is forgotten here, the record of a past one too: sending is refused again.
        var deactivate = await sms.SmsAsync("--deactivate", "--force");
        // After deactivating, license.validated is gone, so sending fails with 5, as for an app
        // created with licensedBefore: false.
        Assert.Equal(0, deactivate.Code);
        Assert.False(File.Exists(Path.Combine(sms.Folder, "license.validated")));
        Assert.Equal(5, (await sms.SmsAsync("--send", "--to", "+15550100002", "--body", "hello")).Code);
    }

    [Fact]
    public async Task OfflineCommandsSayTheFingerprintAndTheAgreement()
    {
        await using var sms = await SmsApp.CreateAsync();
        var fingerprint = await sms.SmsAsync("--fingerprint");
        Assert.Equal(0, fingerprint.Code);
        // The fingerprint is exactly 64 lowercase hex characters, and a second run over the same
        // folder and home prints the same text.
        Assert.Matches("^[0-9a-f]{64}$", fingerprint.Output.Trim());
        Assert.Equal(fingerprint.Output, (await sms.SmsAsync("--fingerprint")).Output);

        var agreement = await sms.SmsAsync("--license-agreement");
        Assert.Equal(0, agreement.Code);
        // The agreement is printed without any server, starting with its title line.
        Assert.StartsWith("WELRADEX SMS LICENSE AGREEMENT", agreement.Output);
        Assert.Contains("Last modified", agreement.Output);
    }
}
