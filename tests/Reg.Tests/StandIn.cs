using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Reg.Backups;
using Reg.Changes;
using Reg.Scripts;

namespace Reg.Tests;

/// <summary>
/// The registry the tests run on: the stand-in (stubs/Registry, built beside the tests) over a temporary
/// folder of this run, and a key of each test's own in it.
/// </summary>
internal static class StandIn
{
    /// <summary>The folder the stand-in keeps its hives in.</summary>
    public static string Root { get; private set; } = "";

    /// <summary>
    /// Before anything reaches the registry: the stand-in reads its folder from the process's environment,
    /// which Environment.SetEnvironmentVariable leaves alone, so it is set through the C library. The child
    /// process (<see cref="Program"/>) is handed its folder instead.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        if (Environment.GetCommandLineArgs().Contains(Program.Refused)) return;
        Root = Directory.CreateTempSubdirectory("registry-").FullName;
        // Readable by the child process, which runs without root.
        File.SetUnixFileMode(Root, (UnixFileMode)Convert.ToInt32("755", 8));
        if (setenv("WELRADEX_REGISTRY_ROOT", Root, 1) != 0) throw new InvalidOperationException("setenv failed");
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>A key of the test's own, under Software\Reg.Tests of the hive.</summary>
    public static RegPath Key(string name, Hive hive = Hive.CurrentUser) => new(hive, $@"Software\Reg.Tests\{name}-{Guid.NewGuid():N}");

    /// <summary>Parses a script and runs it, failing the test where it does not run whole.</summary>
    public static RunResult Run(string script, BackupStore? store = null)
    {
        var parsed = ScriptParser.Parse(script);
        Assert.Empty(parsed.Problems);
        var result = new ChangeRunner(store ?? new BackupStore(Directory.CreateTempSubdirectory("reg-data-").FullName)).Run(parsed.Operations, "test");
        Assert.True(result.Succeeded, result.Error);
        return result;
    }

    /// <summary>
    /// Runs a script in a child process without root (as nobody, when the tests run as root) on the same
    /// registry: what it says.
    /// </summary>
    public static string RunWithoutRoot(string script)
    {
        string file = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".reg");
        File.WriteAllText(file, script);
        var root = Environment.IsPrivilegedProcess;
        var start = new ProcessStartInfo(root ? "setpriv" : "dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in (string[])(root ? ["--reuid=65534", "--regid=65534", "--clear-groups", "dotnet"] : []))
            start.ArgumentList.Add(argument);
        foreach (string argument in new[] { typeof(StandIn).Assembly.Location, Program.Refused, file })
            start.ArgumentList.Add(argument);
        start.Environment["WELRADEX_REGISTRY_ROOT"] = Root;
        start.Environment["HOME"] = Path.GetTempPath();
        start.Environment["DOTNET_CLI_HOME"] = Path.GetTempPath();
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output + error);
        return output;
    }
}

/// <summary>
/// The test assembly as a program, the child process of <see cref="StandIn.RunWithoutRoot"/>:
/// <c>--refused SCRIPT</c> says which places of the script it may not change, then runs it.
/// </summary>
internal static class Program
{
    public const string Refused = "--refused";

    private static int Main(string[] args)
    {
        var script = ScriptParser.Parse(File.ReadAllText(args[1]));
        Console.WriteLine("refused: " + string.Join(", ", ChangeRunner.Refused(script.Operations)));
        var result = new ChangeRunner(new BackupStore(Directory.CreateTempSubdirectory("reg-data-").FullName)).Run(script.Operations, "refused");
        Console.WriteLine($"done: {result.Done}; {result.Error}");
        return 0;
    }
}
