using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sms.Licensing;
using Welradex.Licensing;

namespace Sms.Updating;

// The program is allowed to check for its own updates. It checks when it starts, asks no one
// and writes a new build over the one that is running. The next launch is a new build.
public sealed class SmsUpdates : IDisposable
{
   // Carries the version this copy is written over across the launch that runs the new copy.
   // It keeps the new copy from updating a second time to the same thing.
   public const string UpdatedFromSwitch = "--updated-from";

   // What a copy that is not activated is told instead of an update.
   public const string ActivateFirst = "activate this copy under Help, About (Change license key), "
      + "or with \"sms.exe --activate --email ADDRESS --license-key KEY\" (the free license from the license portal is enough)";

   // What an activated copy is told while its license holds no download key yet.
   public const string CheckFirst = "have the license of this copy checked with the license server first, "
      + "under Help, About (Check now) or with \"sms.exe --license-status --refresh\"";

   private readonly Func<SelfUpdater> _updater;
   private readonly string _current;

   private readonly string? _updatedFrom;
   private readonly Action<string>? _log;

   // What is looking on its own; cancelled and nulled when looking stops.
   private CancellationTokenSource? _looking;
   private bool _saidStalled;
   private volatile bool _saidNoKey;
   private volatile string? _saidProblem;
   private volatile UpdateResult? _answer;
   private volatile string? _installed;
   private volatile string? _refused;

   private readonly SemaphoreSlim _one = new(1, 1);
   private readonly Lock _gate = new();
   private readonly CancellationTokenSource _closed = new();

   // One updater per question.
   public SmsUpdates(Func<SelfUpdater> updater, string current, string? updatedFrom = null, Action<string>? log = null)
   {
      _updater = updater;
      _current = current;
      _updatedFrom = updatedFrom;
      _log = log;
      Watch = new UpdateWatch(current, async cancellationToken =>
      {
         UpdateResult answer = await _updater().CheckAsync(cancellationToken).ConfigureAwait(false);
         // Keeps the last answer so CheckAsync can return the full result and not only the watch
         // state.
         return _answer = answer;
      });
   }

   public static SmsUpdates For(LicenseManager license, string? updatedFrom = null, Action<string>? log = null) => new(
      () => Updater(license.Current), SmsLicensing.Version, updatedFrom, log);

   public static SelfUpdater Updater(AppLicense license) => new(
      "sms",
      SmsLicensing.Version,
      "SMS/" + SmsLicensing.Version)
   {
      // Absent when the license file was written before it carried these.
      UpdatesUntil = license.Signed?.UpdatesUntil,
      DownloadKey = license.DownloadKey,
      WithoutKey = license.Licensed ? CheckFirst : ActivateFirst
   };

   // The check needs the key the license server signs into its license. A licensed copy that
   // carries none asks the license server again; a refusal from it is not thrown.
   public static async Task FetchKeyAsync(LicenseManager license, CancellationToken cancellationToken = default)
   {
      AppLicense? held = license.Current;
      // Nothing is asked when there is no license, it is not licensed, or it already carries a
      // key.
      if (held is null || !held.Licensed || held.DownloadKey is not null)
      {
         return;
      }

      try
      {
         await license.RefreshAsync(cancellationToken).ConfigureAwait(false);
      }
      catch (LicenseException)
      {
         // the check that follows says what a missing key means
      }
   }

   public UpdateWatch Watch { get; }
   public bool HasKey => _updater().HasKey;
   public string? Installed => _installed;
   public bool Looking { get { using (_gate.EnterScope()) { return _looking is not null; } } }
   public string? UpdatedFrom => _updatedFrom;

   // A copy started again after its own update put nothing later than what it was updated
   // from: the bytes went out but this one launched what is there. A manual check always looks.
   public bool Stalled => _updatedFrom is not null && !Release.IsNewer(_updatedFrom, _current);

   /// <summary>
   /// Only a version that parses with a minor above zero is watched. Unparsable strings and, for
   /// example, "2.0" never start the watch.
   /// </summary>
   public static bool Numbered(string version) => Version.TryParse(version, out Version parsed) && parsed.Minor > 0;

   public event Action<UpdateNotice>? Changed;

   // An automatic look starts the watch for a numbered copy that has not stalled; anything
   // else stops it.
   public void Look(bool automatic, TimeSpan? first = null, TimeSpan? every = null)
   {
      using (_gate.EnterScope())
      {
         if (!automatic)
         {
            _looking?.Cancel();
            _looking = null;
            return;
         }

         if (_looking is not null)
         {
            return;
         }

         if (!Numbered(_current))
         {
            return;
         }

         // A stalled copy logs the reason once per run and never starts the watch.
         if (Stalled)
         {
            if (!_saidStalled)
            {
               _saidStalled = true;
               _log?.Invoke($"started again after an update from version {_updatedFrom}, and this is version {_current}: no later one. Updates are left to Check for updates in Help, About for this run.");
            }

            return;
         }

         // The local copy is what the callbacks see, so a later Look that cancels and nulls
         // _looking does not change the token of this run.
         CancellationTokenSource looking = _looking = new CancellationTokenSource();
         Watch.RunAsync(
            state => LookedAsync(state, looking.Token),
            looking.Token,
            first ?? AtStart,
            every,
            ex => _log?.Invoke("looking for an update: " + ex.Message),
            MayAsk);
      }
   }

   private bool MayAsk()
   {
      SelfUpdater updater = _updater();
      if (updater.HasKey)
      {
         _saidNoKey = false;
         return true;
      }

      // The missing key is logged once until a key turns up; then the flag resets, so a later loss
      // of the key is logged again.
      if (!_saidNoKey)
      {
         _saidNoKey = true;
         _log?.Invoke("not looking for an update: " + updater.NoKey.Message);
      }

      return false;
   }

   private async Task LookedAsync(UpdateState state, CancellationToken cancellationToken)
   {
      string? problem = state.Problem;
      if (problem is not null)
      {
         // said once until the problem changes
         if (problem != _saidProblem)
         {
            _saidProblem = problem;
            _log?.Invoke("looking for an update: " + problem);
         }

         return;
      }

      _saidProblem = null;
      string? available = state.Available;
      // A version already installed or already refused is not tried again on every tick. This
      // stops a repeating log line and a repeating download.
      if (available is null || available == _installed || available == _refused)
      {
         return;
      }

      UpdateNotice notice = await InstallAsync(cancellationToken).ConfigureAwait(false);
      // A notice is raised only for Installed and Refused. Nothing and Failed stay quiet on an
      // automatic look.
      if (notice.Step is UpdateStep.Installed or UpdateStep.Refused)
      {
         Changed?.Invoke(notice);
      }
   }

   public async Task<UpdateResult> CheckAsync(CancellationToken cancellationToken = default)
   {
      SelfUpdater updater = _updater();
      // Without a key, the check returns the updater's own refusal and does not reach the license
      // server.
      if (updater is not null && !updater.HasKey)
      {
         return updater.NoKey;
      }

      UpdateState state = await Watch.CheckAsync(cancellationToken).ConfigureAwait(false);
      // Only a check with no problem hands back the answer the watch's own check stored in
      // _answer; anything else becomes a failed result carrying the problem, or a default wording
      // when there is none.
      return state.Problem is null && _answer is { } answer
         ? answer
         : new UpdateResult(false, false, true, _current, null, state.Problem ?? "the license server gave no answer", null);
   }

   // One install at a time; the close cancels a wait for it.
   public async Task<UpdateNotice> InstallAsync(CancellationToken cancellationToken = default)
   {
      using CancellationTokenSource both = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _closed.Token);
      cancellationToken = both.Token;
      try
      {
         // The close joins the caller's token, so a wait for the install slot ends when Dispose
         // cancels _closed. A cancel of the caller's own token is rethrown instead.
         await _one.WaitAsync(cancellationToken).ConfigureAwait(false);
      }
      catch (OperationCanceledException) when (_closed.IsCancellationRequested)
      {
         return new UpdateNotice(UpdateStep.Failed, Watch.State.Available, "the program is closing");
      }

      try
      {
         string? offered = Watch.State.Available;
         // A second install of the version already put in place reports Installed again, and
         // nothing is downloaded or written.
         if (offered is not null && offered == _installed)
         {
            return new UpdateNotice(UpdateStep.Installed, offered, "version " + offered + " is in place already");
         }

         SelfUpdater updater = _updater();
         if (!updater.HasKey)
         {
            return new UpdateNotice(UpdateStep.Failed, offered, updater.NoKey.Message);
         }

         // Writing beside the binary is tried first, so a folder without write access is refused
         // before any download.
         if (!Writable(updater, out string why))
         {
            return Refuse(offered, why);
         }

         UpdateResult result;
         try
         {
            result = await updater.UpdateAsync(cancellationToken).ConfigureAwait(false);
         }
         catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
         {
            return Refuse(offered, ex.Message);
         }

         if (result is { Installed: true, Manifest: { } manifest })
         {
            _installed = manifest.Version;
            _refused = null;
            _log?.Invoke($"version {manifest.Version} was put in place of the binary (this is {_current}): it starts with the next launch");
            return new UpdateNotice(UpdateStep.Installed, manifest.Version, result.Message);
         }

         if (result.Failed)
         {
            _log?.Invoke("the update was not installed: " + result.Message);
         }

         return new UpdateNotice(result.Failed ? UpdateStep.Failed : UpdateStep.Nothing, result.Manifest?.Version, result.Message);
      }
      finally
      {
         _one.Release();
      }
   }

   /// <summary>
   /// A relaunch happens only after an install in this run, and only when no work is open.
   /// </summary>
   public bool MayRelaunch(OpenWork open) => _installed is not null && open.Nothing;

   // The arguments this run was started with, with the version it is updated from in place of
   // any earlier one.
   public static IReadOnlyList<string> RelaunchArguments(IReadOnlyList<string> arguments, string current)
   {
      List<string> relaunch = new();
      // Each earlier switch is dropped together with its value, so a copy updated many times keeps
      // one pair. For example, "a --updated-from 1.2 b" with current 1.3 becomes "a b
      // --updated-from 1.3".
      for (int i = 0; i < arguments.Count; i++)
      {
         if (arguments[i] == UpdatedFromSwitch)
         {
            // the switch and the version after it
            i++;
            continue;
         }

         relaunch.Add(arguments[i]);
      }

      relaunch.Add(UpdatedFromSwitch);
      relaunch.Add(current);
      return relaunch;
   }

   public void Dispose()
   {
      // Looking stops first, so no new tick starts an install while the close waits.
      Look(false);
      _closed.Cancel();

      // An install under way gets a while to finish before the program goes.
      if (_one.Wait(TimeSpan.FromSeconds(15)))
      {
         _one.Release();
      }
   }

   private UpdateNotice Refuse(string? version, string why)
   {
      // The log says the same refusal once per version. A refusal with no version is logged every
      // time.
      if (version is null || version != _refused)
      {
         _log?.Invoke("the update" + (version is null ? "" : " to version " + version) + " could not be put in place: " + why);
      }

      // A later successful install clears this, so a version refused earlier can be installed
      // again.
      _refused = version;
      return new UpdateNotice(UpdateStep.Refused, version, why);
   }

   // Whether a file may be written beside the binary; the trial file goes with its close.
   private static bool Writable(SelfUpdater updater, out string why)
   {
      why = "";
      try
      {
         // DeleteOnClose removes the trial file when the stream closes, and a buffer of 1 keeps
         // the open cheap.
         using (new FileStream(updater.BinaryPath + ".try", FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
         {
         }

         return true;
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
      {
         why = ex.Message;
         return false;
      }
   }

   public static readonly TimeSpan AtStart = TimeSpan.FromSeconds(1);
}
