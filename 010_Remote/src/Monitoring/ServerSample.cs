/*
 * Holds one raw reading of a server (uptime, load, cumulative processor ticks, memory, disks,
 * network totals, processes, logins) and derives a snapshot with rates from two consecutive
 * readings. ServerSnapshot.Between compares the earlier and newer samples to compute total and
 * per-process processor percent and network bytes per second. When that comparison is not
 * possible, it falls back to the constructor's defaults; other snapshot values forward to the
 * newer sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Remote.Monitoring
{

public sealed record ServerLogin(String User, String Terminal, String Since, String From, String Doing);

public sealed record ServerSample
{

    public DateTime At { get; init; } = DateTime.UtcNow;
    public TimeSpan Up { get; init; } // uptime
    public Double[] Load { get; init; } = new Double[3]; // last 1, 5, and 15 minutes
    /// <summary>
    /// Ticks and Idle are running totals, so only differences between two samples carry meaning.
    /// </summary>
    public Int64 Ticks { get; init; } // cpu tics
    public Int64 Idle { get; init; } // cpu tics
    public Int64 Memory { get; init; }
    public Int64 MemoryFree { get; init; }
    public Int64 Swap { get; init; }
    public Int64 SwapFree { get; init; }
    public IReadOnlyList<ServerDisk> Disks { get; init; } = Array.Empty<ServerDisk>();
    public Int64 Received { get; init; }
    public Int64 Sent { get; init; }
    public IReadOnlyList<ServerProcess> Processes { get; init; } = Array.Empty<ServerProcess>();
    public IReadOnlyList<ServerLogin> Logins { get; init; } = Array.Empty<ServerLogin>();
}

public sealed record ServerSnapshot
{

    public ServerSnapshot(ServerSample Sample)
    {
        this.Sample = Sample;
        Processor = Double.NaN;
        // NaN and -1 mark that no rate could be computed, as with a first or reset sample.
        ReceivedRate = SentRate = -1;
        Processes = Sample.Processes;
    }

    public ServerSample Sample { get; init; }
    public Double Processor { get; init; } // percent
    public Double ReceivedRate { get; init; } // octects/s
    public Double SentRate { get; init; } // octects/s
    public DateTime At => Sample.At;
    public TimeSpan Up => Sample.Up;
    public Double[] Load => Sample.Load;
    public Int64 Memory => Sample.Memory;
    public Int64 MemoryFree => Sample.MemoryFree;
    public Int64 MemoryUsed => Math.Max(0, Sample.Memory - Sample.MemoryFree);
    public Int64 Swap => Sample.Swap;
    public Int64 SwapUsed => Math.Max(0, Sample.Swap - Sample.SwapFree);
    public IReadOnlyList<ServerDisk> Disks => Sample.Disks;
    public IReadOnlyList<ServerProcess> Processes { get; init; }
    public IReadOnlyList<ServerLogin> Logins => Sample.Logins;

    public static ServerSnapshot Between(ServerSample before, ServerSample now)
    {
        Int64 ticks = before is null ? 0 : now.Ticks - before.Ticks;
        Double seconds = before is null ? 0.0 : (now.At - before.At).TotalSeconds;

        // Uptime going backwards means the counters restarted, so differences would be
        // meaningless.
        if (before is null || ticks <= 0 || seconds <= 0 || now.Up < before.Up)
        {
            return new ServerSnapshot(now);
        }

        // Duplicate process ids in the earlier sample make ToDictionary throw.
        Dictionary<Int32, ServerProcess> earlier = before.Processes.ToDictionary(process => process.Id);
        List<ServerProcess> processes = now.Processes.Select(process =>
        {
            // A process with an unknown id, shrinking usage, or running time that did not advance
            // with uptime to within 2 seconds is treated as new and given 0.
            if (!earlier.TryGetValue(process.Id, out ServerProcess? old) ||
                old.Used > process.Used ||
                Math.Abs((old.Running + (now.Up - before.Up) - process.Running).TotalSeconds) >= 2.0)
            {
                return process with { Processor = 0 };
            }
            // For example, 50 more ticks used out of 200 total gives 25, capped at 100.
            return process with { Processor = Math.Min(100.0, (process.Used - old.Used) * 100.0 / ticks) };
        }).ToList();

        return new ServerSnapshot(now)
        {
            Processor = Math.Clamp(100.0 - (now.Idle - before.Idle) * 100.0 / ticks, 0.0, 100.0),
            ReceivedRate = Math.Max(0, now.Received - before.Received) / seconds,
            SentRate = Math.Max(0, now.Sent - before.Sent) / seconds,
            Processes = processes
        };
    }
}

}
