using System.Diagnostics;
using System.Net;
using System.Reflection;
using Stubs.LicenseServer;

namespace Reg.Tests;

/// <summary>
/// A temporary data folder of the registry editor, the licence server pointed at the refusing stand-in, and
/// registry.exe (its net48 build) run under Mono as a process on the tests' registry stand-in (<see cref="StandIn"/>).
/// </summary>
internal sealed class RegistryApp : IDisposable
{
    private static readonly (HttpListener Listener, string Url) LicenseServer = RefusingLicenseServer.StartOnFreePort();
    /// <summary>Where the build put registry.exe (the test project's AssemblyMetadata).</summary>
    private static readonly string Exe = typeof(RegistryApp).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "RegistryExe").Value!;

    public string Folder { get; } = Directory.CreateTempSubdirectory("registry-app-").FullName;
    private readonly bool _byDefault;

    /// <summary>
    /// A data folder in the state a past activation leaves (the license.validated record), or none: the one given with
    /// --data, or (byDefault) the one the program takes without it, under the temporary home.
    /// </summary>
    public RegistryApp(bool licensedBefore = true, bool byDefault = false)
    {
        _byDefault = byDefault;
        Directory.CreateDirectory(Path.Combine(Folder, "home"));
        string data = byDefault ? Directory.CreateDirectory(Path.Combine(Folder, "home", ".local", "share", "Welradex", "Registry")).FullName : Folder;
        if (licensedBefore)
            System.IO.File.WriteAllText(Path.Combine(data, "license.validated"),
                """{"product":"registry","first":"2026-12-01T00:00:00+00:00","last":"2026-12-01T00:00:00+00:00"}""");
    }

    /// <summary>A file of the data folder's with this text (a script, in UTF-8).</summary>
    public string File(string name, string text)
    {
        string path = Path.Combine(Folder, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>registry.exe with the data folder and these arguments.</summary>
    public (int Code, string Output, string Error) Run(params string[] arguments) => Answer("", arguments);

    /// <summary>registry.exe with the data folder and these arguments, the input given to its question.</summary>
    public (int Code, string Output, string Error) Answer(string input, params string[] arguments)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in (string[])[Exe, .. _byDefault ? [] : new[] { "--data", Folder }, .. arguments]) start.ArgumentList.Add(argument);
        start.Environment["WELRADEX_LICENSE_SERVER"] = LicenseServer.Url;
        start.Environment["WELRADEX_REGISTRY_ROOT"] = StandIn.Root;
        // The stand-in is built beside the tests, where Mono looks for advapi32.dll and the others.
        start.Environment["LD_LIBRARY_PATH"] = AppContext.BaseDirectory;
        start.Environment["HOME"] = Path.Combine(Folder, "home");
        start.Environment.Remove("XDG_DATA_HOME");
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(60_000), "registry.exe did not end");
        return (process.ExitCode, output.Result, error.Result);
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
