using System.Diagnostics;
using System.Net;
using System.Reflection;
using Sms.Accounts;
using Stubs.LicenseServer;
using Stubs.Twilio;

namespace Sms.Tests;

/// <summary>
/// A temporary data folder of the SMS app, the licence server pointed at the refusing stand-in, and sms.exe (its
/// net48 build) run under Mono as a process against them; with an account, the Twilio stand-in too.
/// </summary>
internal sealed class SmsApp : IAsyncDisposable
{
    public const string AccountSid = "AC0123456789abcdef0123456789abcdef", Token = "token0123456789", Line = "+15550100001";

    internal static readonly (HttpListener Listener, string Url) LicenseServer = RefusingLicenseServer.StartOnFreePort();
    private static readonly string Program = Built("SmsExe");

    public string Folder { get; } = Directory.CreateTempSubdirectory("sms-").FullName;

    /// <summary>Mono keeps the key that protects the Twilio secret in the user's home: the test's own.</summary>
    private string Home => Path.Combine(Folder, "home");

    public TwilioStandIn? Twilio { get; private set; }

    /// <summary>
    /// A data folder in the state a past activation leaves (the license.validated record), or none; with an
    /// account of one number, its secret protected as the program protects it, at the Twilio stand-in.
    /// </summary>
    public static async Task<SmsApp> CreateAsync(bool licensedBefore = true, bool account = false)
    {
        var sms = new SmsApp();
        Directory.CreateDirectory(sms.Home);
        if (licensedBefore)
            File.WriteAllText(Path.Combine(sms.Folder, "license.validated"),
                """{"product":"sms","first":"2026-12-01T00:00:00+00:00","last":"2026-12-01T00:00:00+00:00"}""");
        if (account)
        {
            sms.Twilio = await TwilioStandIn.StartAsync(AccountSid, Token, [Line]);
            var secret = await sms.RunAsync(Built("ProtectorExe"), Program, Token);
            Assert.True(secret.Code == 0, secret.Error);
            new AccountStore(sms.Folder).Save(new SavedAccount
            {
                AccountSid = AccountSid, Secret = secret.Output,
                Numbers = [new(Line, "PN0", "first", DateTimeOffset.UnixEpoch)],
            });
        }
        return sms;
    }

    /// <summary>sms.exe with the data folder (and the Twilio stand-in, where there is one) and these arguments.</summary>
    public Task<(int Code, string Output, string Error)> SmsAsync(params string[] arguments) =>
        RunAsync(Program, ["--data", Folder, .. Twilio is null ? [] : new[] { "--twilio-api", Twilio.Url }, .. arguments]);

    private async Task<(int Code, string Output, string Error)> RunAsync(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(program);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["WELRADEX_LICENSE_SERVER"] = LicenseServer.Url;
        start.Environment["HOME"] = Home;
        start.Environment.Remove("XDG_CONFIG_HOME");
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return (process.ExitCode, await output, await error);
    }

    /// <summary>Where the build put a program (the test project's AssemblyMetadata).</summary>
    private static string Built(string name) =>
        typeof(SmsApp).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == name).Value!;

    public async ValueTask DisposeAsync()
    {
        if (Twilio is not null) await Twilio.DisposeAsync();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
