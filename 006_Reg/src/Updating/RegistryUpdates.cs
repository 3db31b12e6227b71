using System.IO;
using Reg.Licensing;
using Welradex.Licensing;

namespace Reg.Updating;

// puts a newer release of registry.exe in place of the one that is running.

// The key the download needs comes from the current license; without it no download is asked for.

// After an update has been put in place, the new version starts with the next launch.

public sealed class RegistryUpdates : IDisposable
{
    // The switch that carries the version that was running before a relaunch.
    public const string UpdatedFromSwitch = "--updated-from";

    // What to do when there is no download key: activate first, or have the license checked first.

    public const string ActivateFirst = "activate this copy under Help, About (Change license key), or with "
        + "\"registry.exe --activate --email ADDRESS --license-key KEY\" (the free license from the license portal is enough)";

    public const string CheckFirst = "have the license of this copy checked with the license server first, "
        + "under Help, About (Check now) or with \"registry.exe --license-status --refresh\"";

    // The delay before the first automatic look.
    public static readonly TimeSpan AtStart = TimeSpan.FromSeconds(1);

    private readonly System.Func<SelfUpdater> _updater;

    // What was running before the update that brought this copy in, if something relaunched this copy after putting it in place.
    private readonly string? _updatedFrom;
    private readonly string _current;
    private readonly Action<string>? _log;
    private readonly Lock _gate = new();
    private readonly SemaphoreSlim _one = new(1, 1);
    private readonly CancellationTokenSource _closed = new();
    private CancellationTokenSource? _looking;
    private bool _saidStalled;
    private volatile bool _saidNoKey;
    private volatile string? _saidProblem;
    private volatile UpdateResult? _answer;
    private volatile string? _installed;
    private volatile string? _refused;

    public RegistryUpdates(System.Func<SelfUpdater> updater, string current, string? updatedFrom = null, Action<string>? log = null)
    {
        _updater = updater;
        _current = current;
        _updatedFrom = updatedFrom;
        _log = log;
        Watch = new UpdateWatch(current, async cancellationToken =>
            {
                // The answer is kept as well as returned, so that CheckAsync can hand back the
                // full result and not only the state the watch derives from it.
                return _answer = await _updater().CheckAsync(cancellationToken).ConfigureAwait(false);
            });
    }

    public static RegistryUpdates For(LicenseManager license, string? updatedFrom = null, Action<string>? log = null) => new(() => Updater(license.Current), RegistryLicensing.Version, updatedFrom, log);

    public static SelfUpdater Updater(AppLicense license) => new("registry", RegistryLicensing.Version, $"Registry/{RegistryLicensing.Version}")
    {
        UpdatesUntil = license.Signed?.UpdatesUntil,
        DownloadKey = license.DownloadKey,
        WithoutKey = license.Licensed ? CheckFirst : ActivateFirst,
    };

    // Refreshes a license that is valid but has no download key yet, so that the key comes with it; a failure leaves the license as it was.

    public static async Task FetchKeyAsync(LicenseManager license, CancellationToken cancellationToken = default)
    {
        AppLicense? current = license.Current;
        // Only a licensed copy without a key is refreshed; an unlicensed one needs activation, and
        // one with a key has nothing to gain.
        if (current is null || !current.Licensed || current.DownloadKey is not null)
        {
            return;
        }
        try
        {
            await license.RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (LicenseException)
        {
            // Nothing came through: what is known now is what is asked about.
        }
    }

    public UpdateWatch Watch { get; }

    // Whether a download can be asked for now at all.

    public bool HasKey => _updater().HasKey;

    // The version that was put in place this run (the program is not replaced: the next launch starts the new one).
    public string? Installed => _installed;

    // Whether the background check is running at all now. Another matter from whether this is a build that may look.
    public bool Looking
    {
        // Read under the same lock that Look writes it under.
        get { lock (_gate) return _looking is not null; }
    }

    // Whether this copy was started again by the version before it (--updated-from), and is no later release than that one: then
    // nothing is put in place automatically this run, and Check for updates under Help, About is left to it.

    public string? UpdatedFrom => _updatedFrom;

    /// <summary>
    /// Stalled only when the previous version is not older than this one, so a relaunch into a
    /// genuinely newer release still looks; a downgrade or the same version does not, which keeps
    /// two copies from handing updates back and forth.
    /// </summary>
    public bool Stalled => _updatedFrom is not null && !Release.IsNewer(_updatedFrom, _current);

    // Whether a version parses and has a minor number above zero.

    public static bool Numbered(string version) => Version.TryParse(version, out Version? v) && v.Minor > 0;

    public event Action<UpdateNotice>? Changed;

    // Starts or stops looking automatically: a release that is found is put in place and told through Changed, and a failure goes to the log.

    public void Look(bool automatic, TimeSpan? first = null, TimeSpan? every = null)
    {
        lock (_gate)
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

            // Versions that are not numbered do not look automatically.

            if (!Numbered(_current))
            {
                // For example "2.0" has minor 0 and does not look, while "2.1" does.
                return;
            }
            if (Stalled)
            {
                // Said only once.
                if (!_saidStalled)
                {
                    _saidStalled = true;
                    _log?.Invoke($"started again after an update from version {_updatedFrom}, and this is version {_current}: no later one. "
                        + "Updates are left to Check for updates in Help, About for this run.");
                }
                return;
            }
            // The source is stored before the run starts, so a Look(false) arriving right after
            // can cancel it; the task itself is not awaited, and its failures reach the log
            // through the handler.
            var cancel = _looking = new CancellationTokenSource();
            _ = Watch.RunAsync(state => LookedAsync(state, cancel.Token), cancel.Token, first ?? AtStart, every,
                ex => _log?.Invoke("looking for an update: " + ex.Message), MayAsk);
        }
    }

    // Asks only with a download key; the lack of one is logged once, until a key turns up.

    private bool MayAsk()
    {
        SelfUpdater updater = _updater();
        if (updater.HasKey)
        {
            // Reset when a key is present, so a key lost later is logged again.
            _saidNoKey = false;
            return true;
        }
        if (!_saidNoKey)
        {
            _saidNoKey = true;
            _log?.Invoke("not looking for an update: " + updater.NoKey.Message);
        }
        return false;
    }

    // Puts a release in place as soon as one is offered that was neither put in place nor refused this run.

    private async Task LookedAsync(UpdateState state, CancellationToken cancellationToken)
    {
        string? problem = state.Problem;
        if (problem is not null)
        {
            // The same problem is logged only once, until it changes.
            if (problem != _saidProblem)
            {
                // Remembered per text, so a changed problem is logged anew; a clean answer below
                // clears it.
                _saidProblem = problem;
                _log?.Invoke("looking for an update: " + problem);
            }
            return;
        }
        _saidProblem = null;

        string? offered = state.Available;
        // A version that was installed or refused this run is skipped, so a refusal is not retried
        // on every tick; a different version clears this, since only one of each is remembered.
        if (offered is null || offered == _installed || offered == _refused)
        {
            return;
        }

        UpdateNotice notice = await InstallAsync(cancellationToken).ConfigureAwait(false);
        // NotInstalled and Failed are not raised through Changed; a failure has been logged
        // already by InstallAsync.
        if (notice.Step is UpdateStep.Installed or UpdateStep.Refused)
        {
            Changed?.Invoke(notice);
        }
    }

    // Check for updates under Help, About: asks whether there is a release, without putting it in place.

    public async Task<UpdateResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        SelfUpdater? updater = _updater();
        if (updater is not null && !updater.HasKey)
        {
            return updater.NoKey;
        }

        UpdateState state = await Watch.CheckAsync(cancellationToken).ConfigureAwait(false);
        // The cached answer is used only when the watch reported no problem; otherwise a failed
        // result is built from the problem, or from a fixed text when the state carries none.
        return state.Problem is null && _answer is { } answer ? answer : new UpdateResult(false, false, true, _current, null, state.Problem ?? "the license server gave no answer", null);
    }

    // Fetches the release that is offered and puts it in place of the file that is running: one at a time.

    public async Task<UpdateNotice> InstallAsync(CancellationToken cancellationToken = default)
    {
        // Linked with closed, so that disposing the program is not kept waiting on a download that is no longer wanted.
        var both = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _closed.Token);
        try
        {
            cancellationToken = both.Token;
            try
            {
                // The semaphore admits one install at a time, from the background look and from
                // Help, About alike; a wait cut short by closing returns Failed, while a cancel by
                // the caller alone propagates.
                await _one.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_closed.IsCancellationRequested)
            {
                return new UpdateNotice(UpdateStep.Failed, Watch.State.Available, "the program is closing");
            }
            try
            {
                string? offered = Watch.State.Available;

                // Not again when it was put in place this run already.

                if (offered is not null && offered == _installed)
                {
                    return new UpdateNotice(UpdateStep.Installed, offered, $"version {offered} is in place already");
                }

                SelfUpdater updater = _updater();
                if (!updater.HasKey)
                {
                    return new UpdateNotice(UpdateStep.Failed, offered, updater.NoKey.Message);
                }

                // Only when a file can be written beside the binary.

                if (!Writable(updater, out string why))
                {
                    return Refuse(offered, why);
                }
                UpdateResult result;
                ReleaseManifest? manifest;
                try
                {
                    result = await updater.UpdateAsync(cancellationToken).ConfigureAwait(false);
                    manifest = result?.Manifest;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return Refuse(offered, ex.Message);
                }
                if (result is not null && result.Installed && manifest is not null)
                {
                    // Clearing the refusal lets a later offer of the refused version be tried
                    // after a successful install.
                    _installed = manifest.Version;
                    _refused = null;
                    _log?.Invoke($"version {manifest.Version} was put in place of the binary (this is {_current}): it starts with the next launch");
                    return new UpdateNotice(UpdateStep.Installed, manifest.Version, result.Message);
                }
                // Reached when the result was not an install; a null result is not handled here
                // and would throw.
                if (result!.Failed)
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
        finally
        {
            both?.Dispose();
        }
    }

    // Whether to start again now: an update was put in place this run and nothing is open.

    public bool MayRelaunch(OpenWork open) => _installed is not null && open.Nothing;

    // The command line for starting again after the update: the same arguments without an earlier --updated-from pair, followed by
    // --updated-from and the version that is running now.

    public static IReadOnlyList<string> RelaunchArguments(IReadOnlyList<string> arguments, string current)
    {
        var result = new List<string>();
        for (int i = 0; i < arguments.Count; i++)
        {
            // An earlier pair is left out, switch and version both.

            if (arguments[i] == UpdatedFromSwitch)
            {
                // Skipping the next item drops the version too; a trailing switch with no value
                // ends the loop harmlessly. For "a --updated-from 1.2 b" and current 1.3 the
                // result is "a b --updated-from 1.3".
                i++;
                continue;
            }
            result.Add(arguments[i]);
        }
        result.Add(UpdatedFromSwitch);
        result.Add(current);
        return result;
    }

    // Stops looking, cancels a download under way and waits up to fifteen seconds for it to end.

    public void Dispose()
    {
        Look(false);
        _closed.Cancel();
        // Taking the semaphore proves no install is under way; it is released at once so the count
        // stays at one. After fifteen seconds disposal goes on regardless.
        if (_one.Wait(TimeSpan.FromSeconds(15)))
        {
            _one.Release();
        }
    }

    // Logs a refusal once for each version and remembers it, so that looking does not try that version again.

    private UpdateNotice Refuse(string? version, string why)
    {
        // A null version is logged every time, since it cannot be told apart from another unknown
        // offer.
        if (_refused != version || version is null)
        {
            _log?.Invoke("the update" + (version is null ? "" : $" to version {version}") + " could not be put in place: " + why);
        }
        _refused = version;
        return new UpdateNotice(UpdateStep.Refused, version, why);
    }

    // Whether a file can be created beside the binary: a trial file is created and deleted again on close.

    private static bool Writable(SelfUpdater updater, out string why)
    {
        why = "";
        try
        {
            // DeleteOnClose removes the trial file as the empty using block ends, so a successful
            // check leaves nothing behind; a one-byte buffer avoids allocating for a file that is
            // never written.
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
}
