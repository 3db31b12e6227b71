using System.Diagnostics;
using System.Runtime.InteropServices;
using Reg.Licensing;
using Reg.Scripts;
using Reg.Updating;
using Welradex.About;

namespace Reg.App;

/// <summary>
/// registry.exe: with a command, the command line (<see cref="CommandLine"/>); with none, the window, at
/// the key or with the script file named. The data folder comes from <c>--data DIR</c>; <c>--open KEY</c>
/// and <c>--script FILE</c> are what the program starts again with (the script file is its to delete),
/// <c>--updated-from VER</c> what an update relaunches with.
/// </summary>
internal static class Program
{
    /// <summary>This build's version.</summary>
    public static string Version => RegistryLicensing.Version;

    private static readonly object Logging = new();

    [STAThread]
    private static int Main(string[] args)
    {
        var arguments = args.ToList();
        // --data DIR comes before the command, as the help has it; after it, --data is the command's own (--search's).
        var directory = (arguments.FirstOrDefault() == "--data" ? Take(arguments, "--data") : null) ?? DataDirectory.Default;
        var open = Take(arguments, "--open");
        var carried = Take(arguments, "--script");
        var updatedFrom = Take(arguments, RegistryUpdates.UpdatedFromSwitch);
        if (arguments.Count > 0 && (arguments[0].StartsWith('-') || arguments[0] == "/?"))
        {
            // A program without a console of its own writes to the one it was started from.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) AttachConsole(-1);
            try
            {
                return CommandLine.Run(arguments, directory);
            }
            catch (Welradex.Licensing.LicenseException e)
            {
                Console.Error.WriteLine("registry: " + e.Message);
                if (RegistryLicensing.Advice(e.Code) is { } advice) Console.Error.WriteLine("registry: " + advice);
                return 1;
            }
            catch (Exception e) when (e is Reg.Native.RegistryException or IOException or UnauthorizedAccessException or ArgumentException)
            {
                Console.Error.WriteLine("registry: " + e.Message);
                return 1;
            }
        }

        var settings = AppSettings.Load(directory);
        Ui.StartColorMode(settings.Theme);
        var license = new LicenseManager(directory, line => Log(directory, line));
        if (!LicenseGate.Pass(directory, RegistryLicensing.Product, () => license.Current.Licensed,
                () => RegistryAbout.Activation(license, first: true).ShowDialog() == DialogResult.OK))
            return 5;

        // A key or a script file, as Explorer or a shortcut hands it over.
        var given = arguments.FirstOrDefault();
        RegPath? startAt = RegPath.TryParse(open ?? "", out var at) ? at : RegPath.TryParse(given ?? "", out var key) ? key : null;
        string? script = null;
        if (carried is not null && File.Exists(carried))
        {
            script = RegFile.ReadText(File.ReadAllBytes(carried));
            File.Delete(carried);
        }

        using var form = new MainForm(directory, settings, updatedFrom, license)
        {
            StartAt = startAt,
            StartFile = given is not null && startAt is null && File.Exists(given) ? Path.GetFullPath(given) : null,
            CarriedScript = script,
            KeepsUpToDate = true,
        };
        Application.Run(form);
        if (form.StartAgain && Environment.ProcessPath is { } program)
        {
            var relaunch = new ProcessStartInfo(program) { UseShellExecute = false };
            foreach (var argument in RegistryUpdates.RelaunchArguments(args, Version)) relaunch.ArgumentList.Add(argument);
            Process.Start(relaunch);
        }
        return 0;
    }

    /// <summary>Adds a line to the data folder's log, registry.log; a log that cannot be written is left out.</summary>
    public static void Log(string directory, string line)
    {
        try
        {
            lock (Logging)
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "registry.log"), $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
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

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}
