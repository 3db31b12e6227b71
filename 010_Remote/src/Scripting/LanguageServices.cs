/*
 * ScriptRunner runs a parsed script's statements in order against an IScriptHost, replacing
 * {{name}} placeholders from one case-insensitive variable table before each command, assignment,
 * echo, condition and transfer. Every remote command goes through ExecuteAsync, which logs the
 * prompt, output and exit status, applies the current timeout and writes the status and output
 * variables. A failing command that is not marked try, a fail or a stop throws the private Stopped
 * exception, which the public RunAsync turns into a ScriptResult. The if and for bodies are run by
 * the same recursive loop, so they share the variables and the timeout. The records describe word
 * help and completion lists for an editor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Remote.Files;
using Remote.Ssh;

namespace Remote.Scripting;

/// <summary>This word in a script, when the editor asks about it.</summary>
/// <param name="Word">The word itself.</param>
/// <param name="Form">How it is written.</param>
/// <param name="Says">A sentence: what the word does.</param>
public sealed record StatementHelp(string Word, string Form, string Says);

/// <summary>This thing a script lets you write here, when the editor asks.</summary>
/// <param name="Label">Shown in the list.</param>
/// <param name="Insert">What is typed for it.</param>
/// <param name="Form">How it is written; it is not always what is inserted.</param>
/// <param name="Says">A sentence: what it is.</param>
public sealed record Completion(string Label, string Insert, string Form, string Says);

/// <summary>what could be typed where the cursor is (<see cref="Length" />, what is already
/// there); replaces that text when one of them is chosen</summary>
public sealed record Completions(
   int Start,Int32 Length,
   IReadOnlyList<Completion> Items);

/// <summary>Runs a script's statements on a host, logging each step.</summary>
public sealed class ScriptRunner {
   private readonly IScriptHost host;
   private readonly Action<LogEntry> log;

   /// <summary>How long one command may take before the script gives up on it, in seconds;
   /// <c>timeout</c> says otherwise, for the rest of the script.</summary>
   private int _timeout;
   /// <summary>
   /// Held only so Source can look up the text of each statement's line for the log.
   /// </summary>
   private Script? _script;

   public ScriptRunner(IScriptHost host,Action<LogEntry> log) {
      this.host = host;
      this.log = log;
      // A command may take 300 seconds until a timeout statement changes it.
      _timeout=300;
      // Case-insensitive, so {{Date}} and {{date}} read the same entry.
      Variables=new(StringComparer.OrdinalIgnoreCase);
   }

   /// <summary>The script's variables; kept when a run ends, so the next run starts with them.</summary>
   public Dictionary<string,String> Variables { get; }

   /// <summary>Runs the script; a failing command, <c>fail</c> or <c>stop</c> ends it.</summary>
   public async Task<ScriptResult> RunAsync(Script script,CancellationToken cancellationToken) {
      var now=DateTime.Now;
      // TryAdd keeps any value left by an earlier run or set by the caller, so date and time are
      // fixed at the first run and not refreshed. The time has six digits with no separators:
      // hours, minutes, seconds.
      Variables.TryAdd("date",now.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));
      Variables.TryAdd("time",now.ToString("HHmmss",CultureInfo.InvariantCulture));
      Variables.TryAdd("status","0");
      Variables.TryAdd("output","");

      // Must be set before the statements run, or Source finds no lines to log.
      _script=script;
      try {
         await RunAsync(script.Statements,cancellationToken).ConfigureAwait(false);
         return new(true,"Done",0);
      } catch(Stopped stopped) {
         // A stop statement gives a successful result with its message and line; fail or a failed
         // command gives a failed one. Cancellation is not caught here and reaches the caller.
         return new(!stopped.Failed,stopped.Message,stopped.Line);
      }
   }

   private void Note(string text) {
      log(new(LogKind.Note,text));
   }

   /// <summary>The source line a statement came from (<paramref name="line" />), so the log
   /// shows the line with its command; one the script has none gets none.</summary>
   private void Source(Int32 line) {
      var text=_script?.Source(line);
      if(text is { Length: > 0 }) {
         log(new(LogKind.Source,text,line.ToString(CultureInfo.InvariantCulture)));
      }
   }

   private static string Short(string text) {
      // A 250-character value logs as its first 200 characters plus "...", 203 in all.
      return text.Length > 200 ? text[..200]+"..." : text;
   }

   /// <summary>
   /// Called again for if and for bodies, so a Stopped thrown at any depth ends the whole run.
   /// </summary>
   private async Task RunAsync(IReadOnlyList<Script.Statement> statements,CancellationToken cancellationToken) {
      foreach(var statement in statements) {
         // Checked before each statement, so a cancelled run stops before its next line rather
         // than finishing the list.
         cancellationToken.ThrowIfCancellationRequested();
         Source(statement.Line);
         switch(statement) {
            case Script.Command command: {
               var result=await ExecuteAsync(command.Spec,cancellationToken).ConfigureAwait(false);
               // With try, a failure is only noted; the status and output variables still hold the
               // failed command's values.
               if(result.Succeeded || command.Try) {
                  if(!result.Succeeded) Note("it failed, and the script goes on (try)");
               } else {
                  throw new Stopped(true,Why(command.Spec,result),command.Line);
               }
               break;
            }
            case Script.Capture capture: {
               var result=await ExecuteAsync(capture.Spec,cancellationToken).ConfigureAwait(false);
               if(!result.Succeeded) throw new Stopped(true,Why(capture.Spec,result),capture.Line);
               // Trailing CR and LF are dropped, so output "abc\r\n" is stored as "abc".
               Variables[capture.Name]=result.Output.TrimEnd('\r','\n');
               Note($"{capture.Name} = {Short(Variables[capture.Name])}");
               break;
            }
            case Script.Set set:
               Variables[set.Name]=Expand(set.Value);
               Note($"{set.Name} = {Short(Variables[set.Name])}");
               break;
            case Script.Echo echo:
               log(new(LogKind.Echo,Expand(echo.Text)));
               break;
            case Script.Sleep sleep: {
               // Zero up to one day is allowed; a delay is cut short by cancellation.
               var seconds=Seconds(sleep.Seconds,sleep.Line,0,86400);
               Note($"waiting {seconds.ToString(CultureInfo.InvariantCulture)} s");
               await Task.Delay(TimeSpan.FromSeconds(seconds),cancellationToken).ConfigureAwait(false);
               break;
            }
            case Script.Timeout timeout:
               // The cast truncates, so "2.9" gives a 2-second limit.
               _timeout=(Int32)Seconds(timeout.Seconds,timeout.Line,1,86400);
               Note($"a command may take {_timeout} s from here");
               break;
            case Script.Transfer transfer:
               await TransferAsync(transfer,cancellationToken).ConfigureAwait(false);
               break;
            case Script.Fail fail:
               throw new Stopped(true,Expand(fail.Text),fail.Line);
            case Script.Stop stop:
               throw new Stopped(false,"Stopped by the script",stop.Line);
            case Script.If branch: {
               var holds=await HoldsAsync(branch.When,cancellationToken).ConfigureAwait(false);
               Note(holds
                  ? "it holds: the lines under it run"
                  : branch.Else.Count>0
                     ? "it does not hold: the lines under \"else\" run"
                     : "it does not hold: the lines under it are skipped");
               await RunAsync(holds ? branch.Then : branch.Else,cancellationToken).ConfigureAwait(false);
               break;
            }
            case Script.For loop: {
               // The words come from the expanded text, so a variable can supply the list. After
               // the loop the variable keeps the last word.
               var words=Script.Words(Expand(loop.Values));
               Note(words.Count==0
                  ? "no words: the lines under it are skipped"
                  : $"{words.Count} {(words.Count==1 ? "time" : "times")}: {Short(String.Join(", ",words))}");
               foreach(var word in words) {
                  Variables[loop.Name]=word;
                  Note($"{loop.Name} = {Short(word)}");
                  await RunAsync(loop.Body,cancellationToken).ConfigureAwait(false);
               }
               break;
            }
         }
      }
   }

   /// <summary>A number of seconds, or the script ends saying the line is wrong.</summary>
   private Double Seconds(String text,Int32 line,Double least,Double most) {
      // The negated comparisons also reject NaN, since any comparison with NaN is false; "-1" for
      // a sleep fails the 0 lower bound.
      if(!Double.TryParse(Expand(text),System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out var value)
      || !(value>=least) || !(value<=most)) {
         throw new Stopped(true,$"\"{Expand(text)}\" is not a number of seconds.",line);
      }
      return value;
   }

   /// <summary>
   /// Example with x set to 1: "a{{x}}b{{y" appends "a", then "1", then finds no closing braces and
   /// appends "b{{y" as it is. A name that is not valid or not set stays literal, and values put in
   /// are not scanned again.
   /// </summary>
   internal string Expand(string text) {
      if(!text.Contains("{{",StringComparison.Ordinal)) return text;
      var built=new StringBuilder();
      var at=0;
      while(at<text.Length) {
         var open=text.IndexOf("{{",at,StringComparison.Ordinal);
         var close=open<0 ? -1 : text.IndexOf("}}",open+2,StringComparison.Ordinal);
         if(close<0) break;
         var name=text[(open+2)..close];
         built.Append(text,at,open-at);
         built.Append(Script.IsName(name) && Variables.TryGetValue(name,out var value)
            ? value
            : text[open..(close+2)]);
         at=close+2;
      }

      return built.Append(text,at,text.Length-at).ToString();
   }

   private string Prompt(string? user) {
      // An explicit user wins over the user variable; with neither, the prompt is just "$".
      var who=user ?? (Variables.TryGetValue("user",out var owner) ? owner : "");
      var atHost=Variables.TryGetValue("host",out var where) && where.Length>0 ? "@"+where : "";
      // With user deploy and host web1 this gives "deploy@web1$"; root gets "#". The host is shown
      // only when there is a user.
      return who+(who.Length>0 ? atHost : "")+(who=="root" ? "#" : "$");
   }

   private async Task<CommandResult> ExecuteAsync(
      Script.CommandSpec spec,
      CancellationToken  cancellationToken,
      Boolean            quiet=false) {
      var text=Expand(spec.Text);
      var user=spec.User is null ? null : Expand(spec.User);
      if(!quiet) log(new(LogKind.Prompt,text,Prompt(user)));

      // Either the caller's token or the timeout cancels the host call; the source is disposed
      // when the method returns.
      using var limit=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      limit.CancelAfter(TimeSpan.FromSeconds(_timeout));
      var clock=Stopwatch.StartNew();
      // Set when error text is logged as it arrives, so the stored error is not logged a second
      // time below.
      var written=false;
      CommandResult result;
      try {
         result=await host.RunAsync(
               text,
               user,
               text => { if(!quiet) log(new(LogKind.Output,text)); },
               text => {
                  written=true;
                  if(!quiet) log(new(LogKind.Error,text));
               },
               limit.Token)
            .ConfigureAwait(false);
      } catch(OperationCanceledException) when(!cancellationToken.IsCancellationRequested) {
         result=new(-1,"",$"It took longer than the {_timeout} seconds it may.");
         written=false;
      } catch(SshException error) when(error is not SshDisconnectedException) {
         result=new(-1,"",error.Message);
         written=false;
      }

      // Written for every command, quiet ones too, so an exists test overwrites status and output.
      Variables["status"]=result.Status.ToString(CultureInfo.InvariantCulture);
      Variables["output"]=result.Output.TrimEnd('\r','\n');
      if(quiet) return result;
      if(!result.Succeeded && !written) {
         foreach(var line in result.Error.Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)) {
            log(new(LogKind.Error,line));
         }
      }

      // A negative status means the command did not finish, as with a timeout or an SSH error.
      var verdict=result.Status>=0
         ? $"exit status {result.Status}"
         : "no exit status: it did not run to its end";
      log(new(LogKind.Status,$"{verdict}, {ConsoleText.Took(clock.Elapsed)}",result.Succeeded ? "ok" : ""));
      return result;
   }

   /// <summary>Why a command failed: the last line of its error, or else its status.</summary>
   private static string Why(Script.CommandSpec spec,CommandResult result) {
      // Takes the last non-empty trimmed error line; the command is cut to 60 characters plus
      // "...".
      var error=result.Error.Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).LastOrDefault();
      var command=spec.Text.Length>60 ? spec.Text[..60]+"..." : spec.Text;
      return error is { Length: > 0 }
         ? $"\"{command}\" failed: {error}"
         : $"\"{command}\" failed (status {result.Status})";
   }

   /// <returns>
   /// True when the condition holds: a command succeeded, a file is there, one value equals
   /// another, or contains it; <c>!</c> turns it the other way round.
   /// </returns>
   private async Task<Boolean> HoldsAsync(Script.Condition condition,CancellationToken cancellationToken) {
      // A condition is checked as a command first, then as a file test, and only then as a
      // comparison of two expanded values.
      var holds=condition.Run is { } spec
         ? (await ExecuteAsync(spec,cancellationToken).ConfigureAwait(false)).Succeeded
         : condition.Exists is { } path
            ? await ExistsAsync(path,cancellationToken).ConfigureAwait(false)
            : Compares(Expand(condition.Left),Expand(condition.Right),condition.Operator);
      // Comparing with Not flips the answer when Not is set.
      return holds!=condition.Not;
   }

   private async Task<Boolean> ExistsAsync(string path,CancellationToken cancellationToken) {
      var expanded=Expand(path);
      // The path is quoted for the remote shell. Quiet leaves the prompt and output out of the
      // log, and the note below says the outcome.
      var holds=(await ExecuteAsync(
            new(null,"test -e "+RemotePath.Quote(expanded)),
            cancellationToken,
            quiet:true).ConfigureAwait(false)).Succeeded;
      Note($"{expanded} {(holds ? "is there" : "is not there")}");
      return holds;
   }

   private Boolean Compares(string left,string right,string how) {
      // Any operator other than == and != is treated as an ordinal contains.
      var holds=how switch {
         "==" => left==right,
         "!=" => left!=right,
         _    => left.Contains(right,StringComparison.Ordinal),
      };
      Note($"\"{Short(left)}\" {how} \"{Short(right)}\": {(holds ? "yes" : "no")}");
      return holds;
   }

   private async Task TransferAsync(Script.Transfer transfer,CancellationToken cancellationToken) {
      var from=Expand(transfer.From);
      var to=Expand(transfer.To);
      var clock=Stopwatch.StartNew();
      try {
         if(transfer.Upload) {
            // Environment variables in the local path are expanded first. A destination ending in
            // '/' gets the local file name, so "/tmp/" with b.txt becomes "/tmp/b.txt".
            var local=Path.GetFullPath(Environment.ExpandEnvironmentVariables(from));
            var destination=to.EndsWith('/') ? to+Path.GetFileName(local) : to;
            // The size is shown only for a file that exists; a missing file is left for the upload
            // to report.
            var size=File.Exists(local) ? " ("+ConsoleText.Size(new FileInfo(local).Length)+")" : "";
            Note($"sending {local}{size} to {destination}");
            await host.UploadAsync(local,destination,cancellationToken).ConfigureAwait(false);
            log(new(LogKind.Status,$"sent, {ConsoleText.Took(clock.Elapsed)}","ok"));
         } else {
            var local=Environment.ExpandEnvironmentVariables(to);
            // A target ending in either slash, or an existing directory, gets the remote file's
            // name appended.
            local=Path.GetFullPath(
               local.EndsWith('\\') || local.EndsWith('/') || Directory.Exists(local)
                  ? Path.Combine(local,RemotePath.Name(from))
                  : local);
            Note($"fetching {from} to {local}");
            await host.DownloadAsync(from,local,cancellationToken).ConfigureAwait(false);
            log(new(
               LogKind.Status,
               $"fetched {ConsoleText.Size(new FileInfo(local).Length)}, {ConsoleText.Took(clock.Elapsed)}",
               "ok"));
         }
      } catch(Exception error) when(error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException
                              || error is SshException and not SshDisconnectedException) {
         throw new Stopped(true,$"{(transfer.Upload ? "upload" : "download")} {from}: {error.Message}",transfer.Line);
      }
   }

   /// <summary>Stops a run; <paramref name="failed" /> goes to the caller: a script that
   /// fails is not one that <c>stop</c>ped.</summary>
   private sealed class Stopped(bool failed,string message,int line): Exception(message) {
      public Boolean Failed { get; }=failed;
      public Int32   Line   { get; }=line;
   }
}
