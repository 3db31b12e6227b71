/*
 * Keeps this program up to date. An UpdateWatch asks the updater on a schedule, and each answer
 * naming a version not yet installed or refused leads to an install; an Installed or Refused
 * notice is raised through Changed. Look starts or stops that asking under _gate. InstallAsync
 * runs one install at a time behind _one and is cut short once Dispose cancels _closed. A
 * successful install is recorded so later answers, MayRelaunch and RelaunchArguments can act on
 * it, and repeated problems, refusals and missing keys are logged once rather than on every round.
 */
using Remote.Licensing;
using Welradex.Licensing;

namespace Remote.Updating;

public sealed class RemoteUpdates : IDisposable
{
    /// <summary>
    /// The argument the new copy is started with, followed by the version the one that wrote it came from.
    /// </summary>
    public const string UpdatedFromSwitch = "--updated-from";

    /// <summary>
    /// Handed to the updater as WithoutKey for a copy whose license is not Licensed; see Updater.
    /// </summary>
    public const string ActivateFirst = "activate this copy under Help, License, or with \"remote.exe --activate --email ADDRESS --license-key KEY\" (the free license from the license portal is enough)";

    /// <summary>
    /// Used in place of ActivateFirst when the copy is licensed but has no download key yet.
    /// </summary>
    public const string CheckFirst = "have the license of this copy checked with the license server first, under Help, License (Check now) or with \"remote.exe --license-status --refresh\"";
    /// <summary>
    /// Called afresh at each use, so with For every check and install sees license.Current as it is
    /// at that moment.
    /// </summary>
    private readonly Func<SelfUpdater> _updater;
    private readonly string _current;
    private readonly string? _updatedFrom;
    private readonly Action<string>? _log;

    /// <summary>
    /// Null while it is not looking.
    /// </summary>
    private CancellationTokenSource? _looking;
    private bool _saidStalled;
    /// <summary>
    /// Reset when a key is seen, so a later loss of the key is logged again.
    /// </summary>
    private volatile bool _saidNoKey;
    /// <summary>
    /// The last problem logged; cleared on a good answer so the same problem coming back is logged
    /// again.
    /// </summary>
    private volatile string? _saidProblem;
    /// <summary>
    /// Whatever the watch's check last returned, read by CheckAsync.
    /// </summary>
    private volatile UpdateResult? _answer;

    /// <summary>
    /// The version an update put in place.
    /// </summary>
    private volatile string? _installed;

    /// <summary>
    /// Version whose install was last refused; answers offering it again are passed over until an
    /// install succeeds and clears this.
    /// </summary>
    private volatile string? _refused;
    /// <summary>
    /// Lets one install run at a time; Dispose waits on it for up to 15 seconds.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>
    /// How long the first question waits when Look is given no time of its own.
    /// </summary>
    public static readonly TimeSpan AtStart = TimeSpan.FromSeconds(1);

    private readonly Lock _gate = new();
    /// <summary>
    /// Cancelled by Dispose and linked into InstallAsync's token, so a waiting or running install
    /// stops when the program closes.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();

    public RemoteUpdates(Func<SelfUpdater> updater, string current, string? updatedFrom = null, Action<string>? log = null)
    {
        _updater = updater;
        _current = current;
        _updatedFrom = updatedFrom;
        _log = log;
        // The check stores each full result in _answer as it returns it, since CheckAsync needs
        // more than the watch's state.
        Watch = new UpdateWatch(current, async cancellationToken =>
        {
            var result = await _updater().CheckAsync(cancellationToken).ConfigureAwait(false);
            return _answer = result;
        });
    }

    public static RemoteUpdates For(LicenseManager license, string? updatedFrom = null, Action<string>? log = null)
        => new(() => Updater(license.Current), RemoteLicensing.Version, updatedFrom, log);

    public static SelfUpdater Updater(AppLicense license)
        => new("remote", RemoteLicensing.Version, "Remote/" + RemoteLicensing.Version)
        {
            UpdatesUntil = license.Signed?.UpdatesUntil,
            DownloadKey = license.DownloadKey,
            WithoutKey = license.Licensed ? CheckFirst : ActivateFirst
        };

    /// <summary>
    /// Refreshes the license of a licensed copy that has no download key yet; a failure is left for later.
    /// </summary>
    public static async Task FetchKeyAsync(LicenseManager license, CancellationToken cancellationToken = default)
    {
        var current = license.Current;
        // Nothing to fetch without a license, for an unlicensed copy, or when a key is already
        // there.
        if (current is null || !current.Licensed || current.DownloadKey is not null) return;
        try { await license.RefreshAsync(cancellationToken).ConfigureAwait(false); }
        catch (LicenseException) { }
    }

    public UpdateWatch Watch { get; }

    public bool HasKey => _updater().HasKey;

    public string? Installed => _installed;

    public bool Looking { get { using (_gate.EnterScope()) return _looking is not null; } }

    public string? UpdatedFrom => _updatedFrom;

    /// <summary>
    /// True only for a run started with UpdatedFromSwitch; the log text in Look reads it as this
    /// version being no later than the one updated from.
    /// </summary>
    public bool Stalled => _updatedFrom is not null && !Release.IsNewer(_updatedFrom, _current);

    /// <summary>
    /// "1.2" gives true, "1.0" gives false, and "1" or any unparseable text gives false, since
    /// Version.TryParse needs at least two parts.
    /// </summary>
    public static bool Numbered(string version) => Version.TryParse(version, out var parsed) && parsed.Minor > 0;

    public event Action<UpdateNotice>? Changed;

    public void Look(bool automatic, TimeSpan? first = null, TimeSpan? every = null)
    {
        lock (_gate)
        {
            // A manual request stops any automatic looking; checks are then made through
            // CheckAsync.
            if (!automatic) { _looking?.Cancel(); _looking = null; return; }
            if (_looking is not null) return;
            if (!Numbered(_current)) return; // someone's build
            if (Stalled)
            {
                if (!_saidStalled)
                {
                    _saidStalled = true;
                    _log?.Invoke($"started again after an update from version {_updatedFrom}, and this is version {_current}: no later one. Updates are left to Help, Check for updates for this run.");
                }
                return;
            }
            // Kept in a local so the closure holds this run's token even if _looking is replaced
            // later.
            var looking = _looking = new CancellationTokenSource();
            Watch.RunAsync(
                state => LookedAsync(state, looking.Token),
                looking.Token,
                first ?? AtStart,
                every,
                ex => _log?.Invoke("looking for an update: " + ex.Message),
                MayAsk);
        }
    }

    /// <summary>
    /// Asked by the watch whether it may put a question; without a key it logs the reason once and
    /// declines.
    /// </summary>
    private bool MayAsk()
    {
        var updater = _updater();
        if (updater.HasKey) { _saidNoKey = false; return true; }
        if (!_saidNoKey) { _saidNoKey = true; _log?.Invoke("not looking for an update: " + updater.NoKey.Message); }
        return false;
    }

    private async Task LookedAsync(UpdateState state, CancellationToken cancellationToken)
    {
        var problem = state.Problem;
        if (problem is not null)
        {
            if (problem != _saidProblem) { _saidProblem = problem; _log?.Invoke("looking for an update: " + problem); }
            return;
        }
        _saidProblem = null;
        var newer = state.Available;
        // A version already put in place or already refused is not tried again on every round.
        if (newer is null || newer == _installed || newer == _refused) return;
        var notice = await InstallAsync(cancellationToken).ConfigureAwait(false);
        // Failed and Nothing outcomes stay in the log; only these two reach Changed.
        if (notice.Step is UpdateStep.Installed or UpdateStep.Refused) Changed?.Invoke(notice);
    }

    public async Task<UpdateResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var updater = _updater();
        if (updater is not null)
            if (!updater.HasKey) return updater.NoKey;

        var state = await Watch.CheckAsync(cancellationToken).ConfigureAwait(false);
        // Falls back to a failed result when the watch reports a problem or no answer has been
        // stored.
        return state.Problem is null && _answer is { } answered
            ? answered
            : new UpdateResult(false, false, true, _current, null, state.Problem ?? "the license server gave no answer");
    }

    public async Task<UpdateNotice> InstallAsync(CancellationToken cancellationToken = default)
    {
        using var both = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _closed.Token);
        cancellationToken = both.Token;
        // A wait cut off by closing returns a Failed notice; cancellation by the caller alone
        // still throws.
        try { await _one.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested)
        { return new UpdateNotice(UpdateStep.Failed, Watch.State.Available, "the program is closing"); }
        try
        {
            // A second install of the version already in place reports Installed without asking
            // the updater again.
            var offered = Watch.State.Available;
            if (offered is not null && offered == _installed)
                return new UpdateNotice(UpdateStep.Installed, offered, "version " + offered + " is in place already");
            var updater = _updater();
            if (!updater.HasKey) return new UpdateNotice(UpdateStep.Failed, offered, updater.NoKey.Message);
            // Probes for write access next to the binary before any download, so a read-only
            // folder becomes a refusal early.
            if (!Writable(updater, out var why)) return Refuse(offered, why);
            UpdateResult result;
            try { result = await updater.UpdateAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Refuse(offered, ex.Message); }
            if (result is { Installed: true, Manifest: { } manifest })
            {
                // Clearing _refused lets a later refusal of any version be logged.
                _installed = manifest.Version; _refused = null;
                _log?.Invoke($"version {manifest.Version} was put in place of the binary (this is {_current}): it starts with the next launch");
                return new UpdateNotice(UpdateStep.Installed, manifest.Version, result.Message);
            }
            if (result.Failed) _log?.Invoke("the update was not installed: " + result.Message);
            return new UpdateNotice(result.Failed ? UpdateStep.Failed : UpdateStep.Nothing, result.Manifest?.Version, result.Message);
        }
        finally
        {
            _one.Release();
        }
    }

    /// <summary>
    /// Whether a copy that has just put a version in place of itself may start that file in its place, once the run it was
    /// asked to do is done with.
    /// </summary>
    public bool MayRelaunch(OpenWork open) => _installed is not null && open.Nothing;

    /// <summary>
    /// A copy's arguments, with any earlier switch and its version removed and this version's added.
    /// </summary>
    public static IReadOnlyList<string> RelaunchArguments(IReadOnlyList<string> arguments, string current)
    {
        var kept = new List<string>();
        // For ["a", "--updated-from", "1.2", "b"] with current "1.3", the switch and the value
        // after it are skipped, giving ["a", "b", "--updated-from", "1.3"].
        for (var i = 0; i < arguments.Count; i++)
            if (arguments[i] == UpdatedFromSwitch) i++; else kept.Add(arguments[i]);
        kept.Add(UpdatedFromSwitch);
        kept.Add(current);
        return kept;
    }

    public void Dispose()
    {
        // Stops the looking first so no new install starts, then cancels any install in flight.
        Look(false);
        _closed.Cancel();
        // Released at once, so a late InstallAsync still finds the semaphore free and then stops
        // on _closed.
        if (_one.Wait(TimeSpan.FromSeconds(15)))
            _one.Release();
    }

    /// <summary>
    /// A refusal said once per version, and surfaced through Changed so it reaches the ui that is open too.
    /// </summary>
    private UpdateNotice Refuse(string? version, string why)
    {
        // Logged when the version differs from the last refused one, and every time the version is
        // unknown.
        if (_refused != version || version is null)
            _log?.Invoke("the update" + (version is null ? "" : " to version " + version) + " could not be put in place: " + why);
        _refused = version;
        return new UpdateNotice(UpdateStep.Refused, version, why);
    }

    /// <summary>
    /// Whether this copy may write next to itself.
    /// </summary>
    private static bool Writable(SelfUpdater updater, out string why)
    {
        why = "";
        try
        {
            // The probe file is opened exclusively and deleted when the stream closes, leaving
            // nothing behind on success.
            using var _ = new FileStream(updater.BinaryPath + ".try", FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            why = ex.Message;
            return false;
        }
    }
}
