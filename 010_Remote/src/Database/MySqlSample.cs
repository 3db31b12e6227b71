using System;
using System.Collections.Generic;
using System.Globalization;



namespace Remote.Database;



/// <summary>
///   A reading of one MySQL server at one instant.
///
///   <para>
///     <see cref="MySqlLook.Now"/> and <see cref="MySqlLook.Before"/> each
///     carry one of these. <see cref="Status"/> is everything
///     <c>SHOW GLOBAL STATUS</c> says: what the server has <i>done</i> since it
///     started, as a number that only climbs. A second sample turns those into
///     a rate, because a figure of "1,284,000 Bytes_sent" is meaningful to
///     nobody.
///   </para>
///
///   <para>
///     <see cref="Variables"/> is what the server was <i>built</i> with: its
///     limits. <c>max_connections</c> is a ceiling, not a current count.
///   </para>
///
///   <para>
///     <see cref="Memory"/> is optional. Where it can be read at all it is an
///     ESTIMATE — <c>performance_schema</c> accounts for instrumented
///     allocations, not for what the process has mapped.
///   </para>
/// </summary>

public sealed record MySqlSample(DateTime                       At,
                                 IReadOnlyDictionary<string,long> Status,
                                 IReadOnlyDictionary<string,string> Variables,
                                 long? Memory)
{
  // ── Counters ──────────────────────────────────────────────────────

  ///Current value of a status counter, or zero when the server does not track
  ///it. Zero rather than absent, so a caller does not have to special-case
  ///every missing counter just to draw a row.
  public long this[string name]
    => Status.TryGetValue(name, out var v) ? v : 0;


  ///<summary>
  ///  A server setting, in bytes or a bare count.
  ///
  ///  <para>
  ///    Zero when the setting is missing or is not a whole number.
  ///  </para>
  ///</summary>

  public long Variable(string name)
    => Variables.TryGetValue(name, out var raw)
        && long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
         ? v
         : 0;
}



///<summary>
///  One row of <c>SHOW FULL PROCESSLIST</c>.
///
///  <para>
///    <see cref="Host"/> can legitimately come back empty; that is what the
///    server reported, not a connection being hidden.
///  </para>
///</summary>

public sealed record MySqlProcess(long    Id,
                                  string  User,
                                  string  Host,
                                  string? Database,
                                  string  Command,
                                  long    Time,
                                  string  State,
                                  string  Statement)
{
  // ── Reading ───────────────────────────────────────────────────────

  ///True when this connection is doing something rather than waiting.
  ///
  ///A <c>Sleep</c> thread is a connection a pool kept open, and the daemon
  ///and binlog dump threads are the server's own; none of them count, nor
  ///does the process-list query itself.
  public bool Busy
    => Command is not ("Sleep" or "Daemon" or "Binlog Dump" or "Binlog Dump GTID")
       && Statement != "SHOW FULL PROCESSLIST";
}



///<summary>
///  The current sample and the one it is turned into a rate against, plus who
///  is connected right now.
///</summary>

public sealed record MySqlLook(MySqlSample Now,
                               MySqlSample Before,
                               IReadOnlyList<MySqlProcess> Processes)
{
  // ── Rates ─────────────────────────────────────────────────────────

  ///Seconds between the two samples; what a counter is divided by.
  public double Seconds
    => Before is null ? 0 : (Now.At - Before.At).TotalSeconds;


  ///<summary>
  ///  How much a counter has gone up since the last reading.
  ///
  ///  <para>
  ///    Never negative: a counter only climbs, so a lower number means the
  ///    server restarted in between, not that time ran backwards. Reporting
  ///    zero then is the honest answer.
  ///  </para>
  ///</summary>

  public long Since(string counter)
    => Before is null ? 0 : Math.Max(0, Now[counter] - Before[counter]);


  ///Per-second rate over the interval, or NaN when there is no interval yet.
  public double Rate(string counter)
    => Seconds > 0 ? Since(counter) / Seconds : double.NaN;
}
