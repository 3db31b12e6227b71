namespace Remote.Monitoring;

using System.Globalization;

/// <summary>
/// Translating what the machine is doing into words: sizes, shares, spans of time,
/// and the states systemd and the kernel report, said the way somebody with no idea
/// of Linux says it.
/// </summary>
public static class PlainWords
{
    /// <summary>A size in bytes, counted the way a person counts it.</summary>
    public static string Size(long bytes)
    {
        (string Name, double InOne)[] sizes =
        [
            ("bytes", 1),
            ("KB", 1024),
            ("MB", 1024 * 1024),
            ("GB", 1024 * 1024 * 1024),
            ("TB", 1024d * 1024 * 1024 * 1024),
            ("PB", 1024d * 1024 * 1024 * 1024 * 1024),
        ];
        // Negative byte counts show as 0 bytes.
        double size = System.Math.Max(0, bytes);
        int at = 0;
        // Each step divides by 1024 and stops at PB, so huge values read as many PB rather than
        // running past the table.
        while (size >= 1024 && at < sizes.Length - 1)
        {
            size /= 1024;
            at++;
        }
        // Under ten keeps one decimal, and ten or more is whole: 1536 bytes gives "1.5 KB", 15360
        // gives "15 KB".
        return at == 0
            ? $"{size:0} bytes"
            : size.ToString(size < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + sizes[at].Name;
    }

    /// <summary>A share as a percentage: 0 as "0%", 50.4 as "50%", 0.4 as "0.4%".</summary>
    public static string Percent(double percent) => double.IsNaN(percent)
        ? ""
        : (percent > 0 && percent < 0.95
            ? percent.ToString("0.0", CultureInfo.InvariantCulture)
            : percent.ToString("0", CultureInfo.InvariantCulture)) + "%";

    /// <summary>A span of time, for a stretch of time somebody has lived across: "3 days, 4 hours".</summary>
    public static string Duration(System.TimeSpan time)
    {
        string Count(int number, string what) => number + " " + what + (number == 1 ? "" : "s");

        // Days and hours are the only parts shown; minutes and seconds drop once a day has passed:
        // 3 days, 4 hours, 5 minutes reads "3 days, 4 hours".
        if (time.TotalDays >= 1)
            return Count((int)time.TotalDays, "day") + (time.Hours > 0 ? ", " + Count(time.Hours, "hour") : "");
        if (time.TotalHours >= 1)
            return Count(time.Hours, "hour") + (time.Minutes > 0 ? ", " + Count(time.Minutes, "minute") : "");
        if (time.TotalMinutes >= 1)
            return Count(time.Minutes, "minute");
        // A negative span falls through every test above and shows as "0 seconds".
        return Count(System.Math.Max(0, time.Seconds), "second");
    }

    /// <summary>The short form of a span of time, for places that have no room: "3 d 4 h".</summary>
    public static string Short(System.TimeSpan time)
    {
        if (time.TotalDays >= 1)
            return (int)time.TotalDays + " d " + time.Hours + " h";
        if (time.TotalHours >= 1)
            return time.Hours + " h " + time.Minutes + " min";
        if (time.TotalMinutes >= 1)
            return time.Minutes + " min";
        return System.Math.Max(0, time.Seconds) + " s";
    }

    /// <summary>"20 minutes ago" for a thing that finished some time back.</summary>
    public static string Ago(System.TimeSpan time) => Duration(time) + " ago";

    /// <summary>"Linux Mint 22.1, on Linux 6.8 (x86-64), a machine of its own".</summary>
    public static string About(ServerFacts facts)
    {
        string about = facts.System;
        // A kernel text equal to the system text is not said twice.
        if (facts.Kernel.Length > 0 && facts.Kernel != facts.System)
            about = about + ", on " + facts.Kernel;
        if (facts.Machine.Length > 0)
            about = about + " (" + facts.Machine + ")";
        // An empty Virtual adds nothing; "none" means bare hardware; the named kinds are
        // containers; any other value counts as a virtual machine.
        return about + facts.Virtual switch
        {
            "" => "",
            "none" => ", a machine of its own",
            "docker" or "podman" or "openvz" or "lxc" or "rkt" or "wsl" or "lxc-libvirt"
                or "systemd-nspawn" or "container-other" => ", in a container (" + facts.Virtual + ")",
            _ => ", a virtual machine (" + facts.Virtual + ")",
        };
    }

    /// <summary>"2 processors: Intel(R) Core(TM) i7-...".</summary>
    public static string Processors(ServerFacts facts) => facts.Processors + " processor"
        + (facts.Processors == 1 ? "" : "s")
        + (facts.Processor.Length > 0 ? ": " + facts.Processor : "");

    /// <summary>"12% in use", or "Measuring..." for the first look there is no reading yet.</summary>
    public static string Processor(ServerSnapshot look) => double.IsNaN(look.Processor)
        ? "Measuring..."
        : Percent(look.Processor) + " in use";

    /// <summary>
    /// How much the machine has to do, in a sentence: the average number of things
    /// waiting to run, and whether that is more than its processors can do.
    /// </summary>
    public static string Load(ServerSnapshot look, ServerFacts facts)
    {
        // Load must hold at least three values: the first is read as the last minute and the third
        // as the last fifteen.
        double recent = look.Load[0];
        double overFifteen = look.Load[2];
        // At least one processor is assumed, so a missing count cannot make every load look
        // excessive.
        int ways = System.Math.Max(1, facts.Processors);
        // With 4 processors, under 2.8 keeps up easily, 2.8 up to 4 is busy, and 4 or more means
        // work is waiting.
        string verdict = recent < ways * 0.7 ? "it keeps up easily"
            : recent < ways ? "it is busy, and keeps up"
            : "that is more than its " + (ways == 1 ? "one processor does" : ways + " processors do") + " at once: work is waiting";
        return $"Work at a time, on average: {recent.ToString("0.00", CultureInfo.InvariantCulture)} over the last minute, {overFifteen.ToString("0.00", CultureInfo.InvariantCulture)} over the last fifteen - {verdict}.";
    }

    /// <summary>"2 GB of 16 GB in use (13%)".</summary>
    public static string Memory(ServerSnapshot look) => look.Memory <= 0
        ? ""
        : $"{Size(look.MemoryUsed)} of {Size(look.Memory)} in use ({Percent(look.MemoryUsed * 100d / look.Memory)})";

    /// <summary>
    /// How much memory is left for programs, and what the swap space says: under a
    /// megabyte of swap in use counts as nothing moved out to the disk.
    /// </summary>
    public static string MemoryLeft(ServerSnapshot look)
    {
        // Swap under 1 MB (1024 * 1024 bytes) in use is treated as none, so small leftovers do not
        // raise the warning.
        string head = Size(look.MemoryFree) + " free for programs.";
        return look.Swap > 0
            ? (look.SwapUsed < 1024L * 1024
                ? head + " Nothing is moved out to the disk (swap: " + Size(look.Swap) + ")."
                : head + $" {Size(look.SwapUsed)} of {Size(look.Swap)} swap space in use: memory was short at some time.")
            : head + " No swap space.";
    }

    /// <summary>"57 GB free of 233 GB".</summary>
    public static string Disk(ServerDisk disk) =>
        Size(disk.Free) + " free of " + Size(disk.Size);

    /// <summary>"20 KB a second in, 9 KB a second out".</summary>
    public static string Network(ServerSnapshot look) => look.ReceivedRate < 0
        ? ""
        : Size((long)look.ReceivedRate) + " a second in, " + Size((long)look.SentRate) + " a second out";

    /// <summary>
    /// What a service is doing, one short sentence.
    /// </summary>
    public static string State(ServerService service) =>
        service.Load == "masked" ? "Blocked" : service.Active switch
        {
            "active" when service.Sub == "running" => "Running",
            "active" when service.Sub == "exited" => "Finished",
            "active" => "Active (" + service.Sub + ")",
            "reloading" => "Reloading",
            "activating" when service.Sub == "auto-restart" => "Starting again",
            "activating" => "Starting",
            "deactivating" => "Stopping",
            "failed" => "Failed",
            "inactive" => "Stopped",
            _ => service.Active + " (" + service.Sub + ")",
        };

    public static string AtBoot(ServerService service) => service.AtBoot switch
    {
        "enabled" => "Yes",
        "enabled-runtime" => "Yes, until a restart",
        "disabled" => "No",
        "indirect" or "static" => "When needed",
        "masked" or "masked-runtime" => "Never (blocked)",
        "generated" => "Yes (made at the start)",
        "transient" => "No (temporary)",
        _ => service.AtBoot,
    };

    /// <summary>What a process is doing.</summary>
    public static string State(ServerProcess process) => process.State switch
    {
        'R' => "Working",
        'D' => "Waiting for a disk",
        'Z' => "Ended (not collected)",
        'T' or 't' => "Stopped",
        _ => "",
    };

    /// <summary>
    /// Whose work a process does, in a word. A sign-in and the system's own start are
    /// spoken for; any other unit keeps its name without ".service" or ".scope" at the end.
    /// </summary>
    public static string PartOf(string unit) => unit switch
    {
        var _ when unit.EndsWith(".service", System.StringComparison.Ordinal) => unit[..^8],
        var _ when unit.StartsWith("session-", System.StringComparison.Ordinal) && unit.EndsWith(".scope", System.StringComparison.Ordinal) => "sign-in " + unit[8..^6],
        "init.scope" => "the system's start",
        var _ when unit.EndsWith(".scope", System.StringComparison.Ordinal) => unit[..^6],
        _ => unit,
    };

    /// <summary>
    /// A line of the system's logged messages, with its time shown as date and time to
    /// the second, without the fractions, the zone and the host name.
    /// </summary>
    public static string JournalLine(string line)
    {
        // "2026-07-25T14:03:29.180265007+01:00 host program: words".
        if (line.Length > 25 && line[4] == '-' && line[10] == 'T')
        {
            // The first space ends the timestamp; 19 to 32 characters allows for the seconds with
            // or without fractions and zone.
            int when = line.IndexOf(' ');
            if (when is >= 19 and <= 32)
            {
                // The second space ends the host name; everything after it is kept as written.
                int who = line.IndexOf(' ', when + 1);
                if (who > 0)
                    return line.Substring(0, 10) + " " + line.Substring(11, 8) + "  " + line[(who + 1)..];
            }
        }
        // Lines that do not start with such a timestamp come back unchanged.
        return line;
    }
}
