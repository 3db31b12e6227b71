using System.Diagnostics;
using Sms.Licensing;
using Sms.Updating;
using Welradex.About;

namespace Sms.App;

/// <summary>
/// sms.exe: with a command, the command line (<see cref="CommandLine"/>); with none, the window. The data
/// folder comes from <c>--data DIR</c>, Twilio's API root from <c>--twilio-api URL</c> (a stand-in's, for
/// tests and tries: it must end in "/"), and <c>--updated-from VER</c> is what an update relaunches with.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var arguments = args.ToList();
        var directory = Take(arguments, "--data") ?? DataDirectory.Default;
        var twilioApi = Take(arguments, "--twilio-api") is { } api ? new Uri(api.EndsWith('/') ? api : api + "/") : null;
        var updatedFrom = Take(arguments, "--updated-from");
        if (arguments.Count > 0)
        {
            try
            {
                return CommandLine.RunAsync(arguments, directory, twilioApi).GetAwaiter().GetResult();
            }
            catch (Welradex.Licensing.LicenseException e)
            {
                Console.Error.WriteLine("sms: " + e.Message);
                if (SmsLicensing.Advice(e.Code) is { } advice) Console.Error.WriteLine("sms: " + advice);
                return 1;
            }
        }

        Ui.StartColorMode(AppSettings.Load(directory).Theme);
        var license = new LicenseManager(directory);
        if (!LicenseGate.Pass(directory, SmsLicensing.Product, () => license.Current.Licensed,
                () => SmsAbout.Activation(license, true).ShowDialog() == DialogResult.OK))
            return 5;

        using var services = new AppServices(directory, twilioApi, updatedFrom);
        using var form = new MainForm(services) { KeepsUpToDate = true };
        Application.Run(form);
        if (form.StartAgain && Environment.ProcessPath is { } program)
        {
            var relaunch = new ProcessStartInfo(program) { UseShellExecute = false };
            foreach (var argument in SmsUpdates.RelaunchArguments(args, SmsLicensing.Version)) relaunch.ArgumentList.Add(argument);
            Process.Start(relaunch);
        }
        return 0;
    }

    /// <summary>An <c>--option value</c>, taken out of the arguments; null when it is not there.</summary>
    private static string? Take(List<string> arguments, string name)
    {
        var at = arguments.IndexOf(name);
        if (at < 0 || at + 1 >= arguments.Count) return null;
        var value = arguments[at + 1];
        arguments.RemoveRange(at, 2);
        return value;
    }
}
