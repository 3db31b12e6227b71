namespace Remote.Monitoring;

/// <summary>Completes a fact or sample from its single answer to one remote command.</summary>
public static class ServerReading
{
    private const string Mark = "##remote ";

    /// <summary>Asks what stays the same for the rest of a session. One round trip.</summary>
    public const string FactsCommand =
        "echo '##remote linux'; test -r /proc/stat && echo yes; " +
        "echo '##remote os'; cat /etc/os-release 2>/dev/null; " +
        "echo '##remote kernel'; uname -srm; " +
        "echo '##remote host'; cat /proc/sys/kernel/hostname 2>/dev/null || hostname; " +
        "echo '##remote cpu'; grep -m1 '^model name' /proc/cpuinfo 2>/dev/null; nproc 2>/dev/null || grep -c '^processor' /proc/cpuinfo 2>/dev/null; " +
        "echo '##remote tick'; getconf CLK_TCK 2>/dev/null; " +
        "echo '##remote virt'; systemd-detect-virt 2>/dev/null; " +
        "echo '##remote systemd'; test -d /run/systemd/system && command -v systemctl >/dev/null 2>&1 && echo yes; " +
        "echo '##remote id'; id -u; id -Gn; " +
        "echo '##remote users'; cat /etc/passwd 2>/dev/null; " +
        "echo '##remote addresses'; hostname -I 2>/dev/null; " +
        "echo '##remote end'";

    /// <summary>Asks what moves. Keep it cheap — it runs every refresh.</summary>
    public const string LookCommand =
        "echo '##remote uptime'; cat /proc/uptime; " +
        "echo '##remote load'; cat /proc/loadavg; " +
        "echo '##remote stat'; grep '^cpu ' /proc/stat; " +
        "echo '##remote memory'; cat /proc/meminfo; " +
        "echo '##remote disks'; LC_ALL=C df -Pkl 2>/dev/null || LC_ALL=C df -Pk 2>/dev/null; " +
        "echo '##remote network'; cat /proc/net/dev 2>/dev/null; " +
        "echo '##remote processes'; cat /proc/[0-9]*/stat 2>/dev/null; " +
        "echo '##remote status'; grep -sE '^(Uid|VmRSS|RssAnon|RssFile|RssShmem):' /proc/[0-9]*/status; " +
        "echo '##remote commands'; LC_ALL=C grep -saH '' /proc/[0-9]*/cmdline; " +
        "echo '##remote units'; grep -sE '^(0::|[0-9]+:name=systemd:)' /proc/[0-9]*/cgroup; " +
        "echo '##remote who'; who 2>/dev/null; echo '##remote end'";

    /// <summary>Asks what named units there are. Kept apart from <see cref="LookCommand"/> — the answer is an order of magnitude larger than the rest together.</summary>
    public const string ServicesCommand =
        "echo '##remote list'; systemctl list-units --type=service --all --no-legend --no-pager --plain 2>/dev/null; " +
        "echo '##remote files'; systemctl list-unit-files --type=service --no-legend --no-pager 2>/dev/null; " +
        "echo '##remote show'; systemctl show '*.service' --no-pager --property=Id,MainPID,MemoryCurrent,ActiveEnterTimestampMonotonic,InactiveEnterTimestampMonotonic,NRestarts 2>/dev/null; " +
        "echo '##remote end'"; // http://man7.org/linux/man-pages/man1/systemctl.1.html

    /// <summary>Splits the answer back into the answers its markers were wrapped around; a repeated marker keeps a section's later half under the same name.</summary>
    private static Dictionary<string, List<string>> Parts(string answer)
    {
        var parts = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        List<string>? part = null;
        foreach (var line in answer.Split('\n'))
        {
            var clean = line.TrimEnd('\r');
            // A marker starts a new list even when the name was seen before, so the earlier lines
            // under that name are replaced, not extended. Lines before the first marker have no
            // part and are dropped.
            if (clean.StartsWith(Mark, StringComparison.Ordinal)) parts[clean[Mark.Length..].Trim()] = part = [];
            else part?.Add(clean);
        }
        return parts;
    }

    private static List<string> Of(Dictionary<string, List<string>> parts, string name) => parts.TryGetValue(name, out var part) ? part : [];

    private static string First(Dictionary<string, List<string>> parts, string name) => Of(parts, name).FirstOrDefault(line => line.Trim().Length > 0)?.Trim() ?? "";

    private static string[] Words(string line) => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

    private static long Number(string text) => long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : 0;

    /// <summary>Is this answer complete — did its round trip reach its closing marker?</summary>
    public static bool Whole(string answer) => answer.Contains("##remote end", StringComparison.Ordinal);

    /// <summary>Reads the answer to <see cref="FactsCommand"/>. Never fails: what could not be measured stays absent.</summary>
    public static ServerFacts Facts(string answer)
    {
        var parts = Parts(answer);
        var kernel = Words(First(parts, "kernel"));
        var os = Of(parts, "os").FirstOrDefault(line => line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal));
        var cpu = Of(parts, "cpu").FirstOrDefault(line => line.StartsWith("model name", StringComparison.Ordinal));
        var separator = cpu?.IndexOf(':') ?? -1;
        var countLine = Of(parts, "cpu").Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0 && line.All(char.IsAsciiDigit));
        var identity = Of(parts, "id").Where(line => line.Trim().Length > 0).ToList();
        var user = identity.Count > 0 && int.TryParse(identity[0].Trim(), out var parsed) ? parsed : -1;
        var groups = identity.Count > 1 ? Words(identity[1]) : [];
        var names = new Dictionary<int, string>();
        foreach (var entry in Of(parts, "users"))
        {
            var fields = entry.Split(':');
            // Commented or empty names are skipped. When two entries share a uid, the first name
            // in the file is kept.
            if (fields.Length > 2 && fields[0].Length > 0 && !fields[0].StartsWith('#') && int.TryParse(fields[2], out var id)) names.TryAdd(id, fields[0]);
        }
        return new ServerFacts
        {
            Linux = First(parts, "linux") == "yes",
            Host = First(parts, "host"),
            System = (os?[("PRETTY_NAME=".Length)..].Trim().Trim('"', '\'') is { Length: > 0 } named ? named : kernel.Length > 1 ? $"{kernel[0]} {kernel[1]}" : string.Join(' ', kernel)),
            Kernel = kernel.Length > 1 ? $"{kernel[0]} {kernel[1]}" : string.Join(' ', kernel),
            Machine = kernel.Length > 2 ? kernel[2] : "",
            Processor = separator >= 0 ? string.Join(' ', Words(cpu![(separator + 1)..])) : "",
            Processors = Math.Max(1, countLine is null ? 0 : (int)Number(countLine)),
            Virtual = First(parts, "virt"),
            Ticks = Number(First(parts, "tick")) is >= 1 and < 100000 ? (int)Number(First(parts, "tick")) : 100,
            Systemd = First(parts, "systemd") == "yes",
            UserId = user,
            ReadsJournal = user == 0 || groups.Any(group => group is "systemd-journal" or "adm" or "wheel"),
            Users = names,
            Addresses = new EquatableList<string>(Words(First(parts, "addresses")).ToArray())
        };
    }

    /// <summary>Reads the answer to <see cref="LookCommand"/> with the facts it runs under.</summary>
    public static ServerSample Look(string answer, ServerFacts facts)
    {
        var parts = Parts(answer);
        var up = TimeSpan.FromSeconds(double.TryParse(Words(First(parts, "uptime")).FirstOrDefault(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds) ? seconds : 0);
        var load = Words(First(parts, "load")).Take(3).Select(word => double.TryParse(word, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0).ToArray();
        var stat = Words(First(parts, "stat")).Skip(1).Take(8).Select(Number).ToArray();
        var memory = new Dictionary<string, long>(StringComparer.Ordinal);
        long Kept(string name) => memory.GetValueOrDefault(name);
        foreach (var line in Of(parts, "memory"))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) memory[line[..colon]] = Number(Words(line[(colon + 1)..]).FirstOrDefault() ?? "") * 1024;
        }
        long received = 0, sent = 0;
        foreach (var line in Of(parts, "network"))
        {
            var mark = line.IndexOf(':');
            // The ninth counter after the colon is bytes sent, and the first is bytes received.
            if (mark > 0 && Words(line[(mark + 1)..]) is { Length: >= 9 } fields && Carries(line[..mark].Trim())) { received += Number(fields[0]); sent += Number(fields[8]); }
        }
        var processes = Processes(parts, facts, up);
        return new ServerSample
        {
            Up = up,
            Load = load.Length == 3 ? load : new double[3],
            Ticks = stat.Sum(),
            // Time spent waiting for a disk counts as idle.
            Idle = stat.Length > 4 ? stat[3] + stat[4] : 0,
            Memory = Kept("MemTotal"),
            MemoryFree = memory.ContainsKey("MemAvailable") ? Kept("MemAvailable") : Kept("MemFree") + Kept("Buffers") + Kept("Cached"),
            Swap = Kept("SwapTotal"),
            SwapFree = Kept("SwapFree"),
            Disks = Disks(Of(parts, "disks")),
            Received = received,
            Sent = sent,
            Processes = processes,
            Logins = Logins(Of(parts, "who"), processes)
        };
    }

    /// <summary>Counts only traffic that goes somewhere — the summary otherwise counts every virtual network.</summary>
    private static bool Carries(string card) => card.Length > 0 && !new[] { "lo", "veth", "docker", "br-", "virbr", "cni", "flannel", "cali", "tun", "tap", "wg", "dummy", "kube" }.Any(prefix => card.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>What is really on disk — no temporary file, no image of a program, no folder that is someone else's to clear.</summary>
    public static IReadOnlyList<ServerDisk> Disks(IEnumerable<string> lines)
    {
        var disks = new List<ServerDisk>();
        foreach (var line in lines.Skip(1))
        {
            var fields = Words(line);
            if (fields.Length < 6 || !long.TryParse(fields[1], out var blocks) || blocks <= 0) continue;
            var device = fields[0];
            var mount = string.Join(' ', fields[5..]);
            var temporary = device is "tmpfs" or "devtmpfs" or "efivarfs" or "squashfs" or "udev" or "none" or "shm" or "run" or "dev" or "overlay" || device.StartsWith("/dev/loop", StringComparison.Ordinal);
            var beneath = new[] { "/proc", "/sys", "/dev", "/run", "/snap", "/boot/efi", "/var/lib/docker", "/var/lib/containers", "/var/lib/kubelet", "/var/snap" }
                .Any(folder => mount == folder || mount.StartsWith(folder + "/", StringComparison.Ordinal));
            // The root mount is always kept, even when its device is temporary such as "overlay";
            // any earlier entry for the same device is replaced by it. Every other device counts
            // once, under the first mount df lists for it.
            if (mount == "/" || !(temporary || beneath) && !disks.Any(disk => disk.Device == device))
            {
                disks.RemoveAll(disk => mount == "/" && disk.Device == device);
                disks.Add(new ServerDisk(device, mount, blocks * 1024, Number(fields[2]) * 1024, Number(fields[3]) * 1024));
            }
        }
        List<ServerDisk> all = [];
        all.AddRange(disks.OrderBy(disk => disk.Mount, StringComparer.Ordinal));
        // The result is sorted by mount point with ordinal order, so "/" always comes before
        // "/boot" and "/home".
        return new EquatableList<ServerDisk>(all);
    }

    /// <summary>Splits a line that grep prefixed with /proc/&lt;id&gt;/&lt;file&gt;: into the process id and the rest. The slash looked for is the one after the id.</summary>
    private static bool OfProcess(string line, string file, out int id, out string rest)
    {
        id = 0; rest = "";
        if (!line.StartsWith("/proc/", StringComparison.Ordinal)) return false;
        var mark = line.IndexOf('/', "/proc/".Length);
        // Six is the length of "/proc/". The file name must follow the id exactly, so
        // "/proc/12/status:" matches "status" but a line for another file does not.
        if (mark < 0 || !int.TryParse(line.AsSpan(6, mark - 6), out id) || !line.AsSpan(mark).StartsWith("/" + file + ":", StringComparison.Ordinal)) return false;
        // Skips the slash, the file name and the colon: for "/proc/12/status:Uid:..." with mark at
        // 8, rest starts at 8 + 6 + 2 = 16.
        rest = line[(mark + file.Length + 2)..];
        return true;
    }

    /// <summary>Joins each process's /proc/&lt;id&gt;/stat line with its owner, memory, command line and unit.</summary>
    private static List<ServerProcess> Processes(Dictionary<string, List<string>> parts, ServerFacts facts, TimeSpan up)
    {
        var owners = new Dictionary<int, int>();
        var resident = new Dictionary<(int, string), long>();
        foreach (var line in Of(parts, "status"))
        {
            if (!OfProcess(line, "status", out var id, out var rest)) continue;
            var colon = rest.IndexOf(':');
            if (colon <= 0) continue;
            var value = Words(rest[(colon + 1)..]);
            // The Uid line holds real, effective, saved and filesystem ids. The effective one, the
            // second, is taken, and the first is used if it stands alone.
            if (rest.StartsWith("Uid", StringComparison.Ordinal)) owners[id] = (int)Number(value.ElementAtOrDefault(1) ?? value.FirstOrDefault() ?? "");
            else resident[(id, rest[..colon])] = Number(value.FirstOrDefault() ?? "") * 1024;
        }
        var commands = new Dictionary<int, string>();
        foreach (var line in Of(parts, "commands"))
        {
            if (!OfProcess(line, "cmdline", out var id, out var rest)) continue;
            var joined = rest.Replace('\0', ' ').Trim();
            // A process whose command line holds a newline comes back as several grep lines, so
            // the pieces are joined with spaces in order.
            commands[id] = commands.TryGetValue(id, out var known) ? known + " " + joined : joined;
        }
        var units = new Dictionary<int, string>();
        foreach (var line in Of(parts, "units"))
        {
            if (!OfProcess(line, "cgroup", out var id, out var rest)) continue;
            var place = rest.IndexOf('/');
            // The unit is read from the path after the first slash, so the hierarchy number and
            // controller name in front of it are ignored.
            if (place >= 0) units[id] = Unit(rest[place..]);
        }
        var list = new List<ServerProcess>();
        foreach (var line in Of(parts, "processes"))
        {
            // The name in parentheses may itself hold spaces or ")", so the fields are counted
            // only after the last ")". Field 0 there is the state, so the kernel's field n sits at
            // index n - 3.
            var open = line.IndexOf('(');
            var close = line.LastIndexOf(')');
            if (open < 1 || close < open || !int.TryParse(line.AsSpan(0, open).Trim(), out var id)) continue;
            var fields = Words(line[(close + 1)..]);
            if (fields.Length < 22) continue;
            var kept = line[(open + 1)..close];
            var command = commands.GetValueOrDefault(id, "");
            // The kernel's own tasks have no command line; left unflagged they outnumber
            // the rest.
            var kernel = (Number(fields[6]) & 0x200000) != 0 // PF_KTHREAD
                || (command.Length == 0 && Number(fields[1]) is 0 or 2 && id != 1);  // kthreadd, kworkers, ksoftirqd...
            var owner = owners.GetValueOrDefault(id, -1);
            // Start time is in ticks since boot: with 100 ticks a second, 12345 ticks is 123.45
            // seconds after boot, so a machine up 200 seconds has run it for 76.55.
            var started = (double)Number(fields[19]) / Math.Max(1, facts.Ticks);
            list.Add(new ServerProcess
            {
                Id = id,
                Parent = (int)Number(fields[1]),
                // The kernel keeps only 15 bytes of a name (TASK_COMM_LEN); the rest comes
                // back out of the command line.
                Name = kernel ? kept : Named(kept, command),
                Command = command,
                State = fields[0].Length > 0 ? fields[0][0] : '?',
                UserId = owner,
                User = owner < 0 ? "" : facts.Users.TryGetValue(owner, out var user) ? user : owner.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Memory = resident.GetValueOrDefault((id, "VmRSS")),
                // VmRSS counts libraries and mapped files too; RssAnon is what this process
                // holds for itself.
                Own = resident.TryGetValue((id, "RssAnon"), out var private_) ? private_ : -1,
                Shared = resident.GetValueOrDefault((id, "RssFile")) + resident.GetValueOrDefault((id, "RssShmem")),
                Threads = (int)Number(fields[17]),
                // utime and stime: the processor time of this process alone, in ticks.
                Used = Number(fields[11]) + Number(fields[12]),
                Running = TimeSpan.FromSeconds(Math.Max(0, up.TotalSeconds - started)),
                Terminal = Terminal((int)Number(fields[4])),
                Group = (int)Number(fields[2]),
                Foreground = (int)Number(fields[5]),
                Unit = units.GetValueOrDefault(id, ""),
                Kernel = kernel
            });
        }
        return list;
    }

    /// <summary>Restores a name the kernel cut to 15 bytes from the first word of the command line, without its path and a trailing colon.</summary>
    public static string Named(string kept, string command)
    {
        // Only a name cut to 15 bytes can have been shortened. The command line's first word
        // replaces it only when it starts with the cut name, so a process that renamed itself
        // keeps its name.
        if (kept.Length < 15 || command.Length == 0) return kept;
        var first = command.Split(' ')[0];
        var runs = first[(first.LastIndexOf('/') + 1)..].TrimEnd(':');
        return runs.Length > kept.Length && runs.StartsWith(kept, StringComparison.Ordinal) ? runs : kept;
    }

    /// <summary>The first .service or .scope component of a cgroup path; empty when there is none.</summary>
    public static string Unit(string group) => group.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(part => part.EndsWith(".service", StringComparison.Ordinal) || part.EndsWith(".scope", StringComparison.Ordinal)) ?? "";

    /// <summary>Names a terminal by the device number /proc/&lt;id&gt;/stat keeps for it; empty when it is no terminal.</summary>
    public static string Terminal(int number)
    {
        // The device number packs the major into bits 8 to 19, and the minor into bits 0 to 7 and
        // 20 to 31. For 34817 (0x8801) the major is 136 and the minor 1, giving "pts/1".
        var major = (number >> 8) & 0xFFF;
        var minor = (number & 0xFF) | ((number >> 12) & 0xFFF00);
        // Majors 136 to 143 together number the pseudo terminals, each one adding 2^20 minors. On
        // major 4, minors below 64 are virtual consoles and the rest serial lines.
        return major switch { 136 or 137 or 138 or 139 or 140 or 141 or 142 or 143 => "pts/" + (((major - 136) << 20) + minor), 4 => minor < 64 ? "tty" + minor : "ttyS" + (minor - 64), _ => "" };
    }

    /// <summary>Who is logged in: the users <c>who</c> lists, with what runs in front on their terminal, and the sessions sshd holds without a terminal.</summary>
    private static List<ServerLogin> Logins(IEnumerable<string> who, List<ServerProcess> processes)
    {
        var logins = new List<ServerLogin>();
        foreach (var line in who)
        {
            var fields = Words(line);
            if (fields.Length < 3) continue;
            // A trailing "(host)" names where the login came from. A value that begins with ":" is
            // a local display, not a remote host, and is cleared on the next line.
            var away = fields[^1].StartsWith('(') && fields[^1].EndsWith(')') ? fields[^1][1..^1] : "";
            away = away.StartsWith(':') ? "" : away;
            // The time of login is everything between the terminal and the optional "(host)"
            // field, so both date formats of who survive.
            var since = string.Join(' ', fields[2..(fields[^1].StartsWith('(') ? ^1 : ^0)]);
            // What the user is typing into is the foreground process group of the terminal.
            var terminal = fields[1];
            // The leader of the foreground group comes first. Failing that, any member of the
            // group is taken.
            var in_front = processes.FirstOrDefault(process => process.Terminal == terminal && process.Foreground > 0 && process.Id == process.Foreground)
                ?? processes.FirstOrDefault(process => process.Terminal == terminal && process.Group == process.Foreground);
            logins.Add(new ServerLogin(fields[0], terminal, since, away, in_front?.Command ?? ""));
        }
        foreach (var process in processes.Where(process => process.Name is "sshd" or "sshd-session"))
        {
            // sshd names a session without a terminal "sshd: user@notty".
            var notty = process.Command.IndexOf("@notty", StringComparison.Ordinal);
            var colon = process.Command.IndexOf(": ", StringComparison.Ordinal);
            // Needs "user" between ": " and "@notty". Without ": ", or with nothing between the
            // two, the process is skipped.
            if (notty > colon + 2 && colon > 0)
                logins.Add(new ServerLogin(process.Command[(colon + 2)..notty], "", PlainWords.Ago(process.Running), "", ""));
        }
        return logins;
    }

    /// <summary>Reads the answer to <see cref="ServicesCommand"/>: the units systemd lists, the unit files it knows and what it shows of each, measured against the server's uptime.</summary>
    public static IReadOnlyList<ServerService> Services(string answer, TimeSpan up)
    {
        var parts = Parts(answer);
        var services = new Dictionary<string, ServerService>(StringComparer.Ordinal);
        foreach (var line in Of(parts, "list"))
        {
            var fields = Words(line);
            // A leading column that holds no unit name is dropped.
            if (fields.Length > 4 && !fields[0].Contains('.')) fields = fields[1..];
            // Needs at least name, load, active and sub. Units systemd cannot find are left out.
            if (fields.Length < 4 || !fields[0].EndsWith(".service", StringComparison.Ordinal) || fields[1] == "not-found") continue;
            services[fields[0]] = new ServerService { Name = fields[0], Load = fields[1], Active = fields[2], Sub = fields[3], Description = string.Join(' ', fields[4..]) };
        }
        foreach (var line in Of(parts, "files"))
        {
            var fields = Words(line);
            // Templates and aliases are skipped, since they are no unit of their own. A file with
            // no listed unit becomes an inactive, dead service.
            if (fields.Length < 2 || !fields[0].EndsWith(".service", StringComparison.Ordinal) || fields[0].EndsWith("@.service", StringComparison.Ordinal) || fields[1] == "alias") continue;
            services[fields[0]] = services.TryGetValue(fields[0], out var known) ? known with { AtBoot = fields[1] } : new ServerService { Name = fields[0], Load = fields[1] == "masked" ? "masked" : "", Active = "inactive", Sub = "dead", AtBoot = fields[1] };
        }
        var shown = new Dictionary<string, string>(StringComparer.Ordinal);
        void Take()
        {
            if (shown.TryGetValue("Id", out var id) && services.TryGetValue(id, out var known))
            {
                // Monotonic timestamps are microseconds since boot: 5,000,000 is 5 seconds after
                // boot. Which one is read depends on whether the service runs.
                var since = Number(shown.GetValueOrDefault(known.Running ? "ActiveEnterTimestampMonotonic" : "InactiveEnterTimestampMonotonic", "")) / 1_000_000.0;
                services[id] = known with
                {
                    Process = (int)Number(shown.GetValueOrDefault("MainPID", "")),
                    Memory = ulong.TryParse(shown.GetValueOrDefault("MemoryCurrent", ""), out var bytes) && bytes < long.MaxValue ? (long)bytes : null,
                    Since = since > 0 && since < up.TotalSeconds + 60 ? TimeSpan.FromSeconds(Math.Max(0, up.TotalSeconds - since)) : null,
                    Restarts = (int)Number(shown.GetValueOrDefault("NRestarts", ""))
                };
            }
            // The property set is cleared after each block, so a block that lacks Id never takes
            // values from the one before.
            shown.Clear();
        }
        foreach (var line in Of(parts, "show"))
        {
            if (line.Length == 0) Take(); // a blank line between services
            else { var colon = line.IndexOf('='); if (colon > 0) shown[line[..colon]] = line[(colon + 1)..]; }
        }
        // The last block may end with no blank line, so it is taken here.
        Take();
        List<ServerService> all = [];
        all.AddRange(services.Values.OrderBy(service => service.Name, StringComparer.OrdinalIgnoreCase));
        return new EquatableList<ServerService>(all);
    }

    public static string? UnitName(string name)
    {
        name = name.Trim();
        // Up to 255 characters from the letters, digits and symbols allowed in unit names. A
        // leading "-" is refused so the name can never be read as an option.
        if (name.Length == 0 || name.Length > 255 || name[0] == '-' || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '@' or '\\' or '_')) return null;
        // A name without a suffix is taken to be a service.
        return name.Contains('.') ? name : name + ".service";
    }
}
