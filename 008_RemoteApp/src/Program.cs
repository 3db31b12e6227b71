using System.Diagnostics;
using Remote.Licensing;
using Remote.Sessions;
using Remote.Updating;
using Welradex.About;

namespace Remote.App;

/// <summary>
/// remote.exe: the window, on the default data folder. <c>--updated-from VER</c> is what an update
/// relaunches it with.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var at = Array.IndexOf(args, RemoteUpdates.UpdatedFromSwitch);
        var updatedFrom = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var services = new AppServices(DataDirectory.Default, null, updatedFrom);
        // The colour mode is fixed before the first window, the licence's included.
        Ui.StartColorMode(services.Settings.Theme);
        if (!LicenseGate.Pass(services.Directory, RemoteLicensing.Product, () => services.License.Current.Licensed, () =>
            {
                using var activation = RemoteAbout.Activation(services.License, first: true);
                return activation.ShowDialog() == DialogResult.OK;
            }))
            return 5;

        using var form = new MainForm(services) { KeepsUpToDate = true };
        Application.Run(form);
        if (form.StartAgain && Environment.ProcessPath is { } program)
        {
            var relaunch = new ProcessStartInfo(program) { UseShellExecute = false };
            foreach (var argument in RemoteUpdates.RelaunchArguments(args, RemoteLicensing.Version)) relaunch.ArgumentList.Add(argument);
            Process.Start(relaunch);
        }
        return 0;
    }
}
