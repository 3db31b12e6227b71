using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json.Nodes;
using ValroVel.Server.Licensing;
using ValroVel.Server.Storage;
using ValroVel.Server.Support;
using Welradex.Licensing;

namespace ValroVel.Server.Hosting;

/// <summary>
/// Keeps the running server up to date with the latest release.
/// <para>
/// <see cref="Watch"/> knows how to compare a version; <i>this</i> knows what makes this
/// particular application one: the license key that lets it check for a release, where its
/// data lives, and whether it runs as a Windows service.
/// </para>
/// <para>
/// This very process cannot replace the executable it is running, so it asks something else
/// to do the installing: the route <see cref="UpdateRoutes"/> picks. Where there is none, keeping
/// the server current is the administrator's business: <c>chat --update</c> run on it.
/// </para>
/// </summary>
internal sealed class ServerUpdates
{
    /// <summary>The settings value, held as "1" or "0".</summary>
    public const string AutomaticSetting = "updates_automatic";

    private readonly Store _store;
    private readonly UpdatesHost _host;
    private readonly Func<string?> _downloadKey;
    private readonly string _dataDirectory;
    private readonly CancellationToken _stopping;

    private readonly Lock _lock = new();
    private volatile bool _automatic; // read per check; changed only by SetAutomatic
    private Task _installing = Task.CompletedTask; // one at a time: the route, and the judging
    private string? _last; // what the most recent install said; for the endpoint and the page
    private DateTimeOffset? _lastAt;
    private string? _inPlace; // the version already put in place and awaiting a restart
    private string? _known; // the last check's outcome, to log

    public ServerUpdates(Store store, UpdatesHost host, Func<string?> downloadKey, CancellationToken stopping)
    {
        _store = store;
        _host = host;
        _downloadKey = downloadKey;
        // The route is decided from the folder that holds the store file, and the same folder is
        // given to the routing at every ask.
        _dataDirectory = Path.GetDirectoryName(store.Path)!;
        _stopping = stopping;

        // Anything but exactly "1", including no setting at all, leaves automatic updates off.
        _automatic = store.GetSettings().TryGetValue(AutomaticSetting, out var a) && a == "1";

        // The key is asked at request time, not copied: one added later authorizes the next
        // check without the server restarting.
        Watch = new(
            ServerVersion.Current,
            cancel => host.Check(_downloadKey()!, cancel),
            host.Now);

        // An outcome left by an earlier request is still shown as the last result, so the page
        // keeps it across the restart that the install itself causes.
        var outcome = UpdateOutcome.Read(host.OutcomeFile);
        if (outcome is not null)
        {
            (_last, _lastAt) = (outcome.Message, outcome.At);

            // This boot is the build a request asked for: say so, so a journal reads as a story.
            if (outcome.Installed
                && outcome.To == ServerVersion.Current
                && host.Now() - outcome.At < TimeSpan.FromMinutes(10))
            {
                // The ten-minute bound keeps a later restart of the same build from logging the
                // update again.
                Log.Info("updated", ("from", outcome.From), ("to", outcome.To));
            }
        }
    }

    /// <summary>What it knows about the latest release; the one place that knows how.</summary>
    public UpdateWatch Watch { get; }

    /// <summary>
    /// Raised whenever the rendering should change: a check found a different release.
    /// Carries no details, so every screen reads the same state alike.
    /// </summary>
    public event Action? Changed;

    public bool Automatic => _automatic;

    /// <summary>
    /// Remembered by the store, so a restart remembers it.
    /// </summary>
    public void SetAutomatic(bool automatic)
    {
        // The store is written before the field, so if the write throws, the running value still
        // matches what a restart would read.
        _store.SetSetting(AutomaticSetting, automatic ? "1" : "0");
        _automatic = automatic;
    }

    /// <summary>
    /// Without a key there is nothing to check with; RunAsync then waits out each interval without
    /// checking.
    /// </summary>
    public bool Watching => _downloadKey() is not null;
    public bool Installing { get { lock (_lock) return !_installing.IsCompleted; } }

    /// <summary>
    /// The request in flight, or already finished: for tests, to wait for one without racing
    /// against whether the one just asked for is the old one still.
    /// </summary>
    internal Task Installation { get { lock (_lock) return _installing; } }

    /// <summary>Everything the Settings page and the admin socket say, in one shape.</summary>
    public JsonObject Json()
    {
        // Read before the lock: only the fields this class guards are read under it, so those come
        // out as one consistent snapshot.
        var state = Watch.State;
        var routing = _host.RoutingFor(_dataDirectory);

        lock (_lock)
        {
            return new()
            {
                ["current"] = state.Current,
                ["available"] = state.Available,
                ["notes"] = state.Notes,
                ["checkedAt"] = state.CheckedAt?.ToUnixTimeMilliseconds(),
                ["problem"] = state.Problem,
                ["automatic"] = _automatic,
                ["watching"] = Watching,
                ["installing"] = !_installing.IsCompleted,

                // The page offers the button only where one can be pressed, and says how to
                // set the server up where it cannot, instead of offering a button that fails.
                ["canInstall"] = routing.Route is not null,
                ["how"] = routing.Route is null ? routing.How : null,
                ["inPlace"] = _inPlace,
                ["last"] = _last,
                ["lastAt"] = _lastAt?.ToUnixTimeMilliseconds(),
            };
        }
    }

    public async Task<UpdateState> CheckAsync(CancellationToken cancellationToken = default)
    {
        var state = await Watch.CheckAsync(cancellationToken);
        Notice(state);
        return state;
    }

    /// <summary>
    /// Says once that a release appeared, and again only if a different one appears: a check
    /// over an unchanged release is not news.
    /// </summary>
    private void Notice(UpdateState state)
    {
        lock (_lock)
        {
            // _known starts null. So a first check that finds nothing is not news. A check finding
            // 2.1 logs it, a repeat of 2.1 does nothing, and a later null raises Changed without
            // logging.
            if (state.Available == _known) return;
            _known = state.Available;
        }

        if (state.Available is not null)
            Log.Info("an update is available",
                ("version", state.Available), ("this is", state.Current),
                ("automatic updates", _automatic ? "on" : "off: an administrator installs it from the Settings page, or \"chat --update\" on the server"));

        // Raised outside the lock, so handlers run without holding it.
        Changed?.Invoke();
    }

    /// <summary>
    /// Asks the route to put the available release in place, and restart this server onto
    /// it: null when it has been asked for, otherwise why it was not. One request at a time -
    /// asking while one is in flight also returns null, and is answered by <see cref="Installing"/>.
    ///
    /// The request is audited; without an agent, the audit names who asked.
    /// </summary>
    public string? Install(string by, long? agentId = default, string? ip = null)
    {
        var state = Watch.State;
        var version = state.Available;
        // No release and no problem means up to date; no release with a problem means the check
        // failed.
        if (version is null)
            return state.Problem is null
                ? $"This is the current version ({state.Current})."
                : $"The check for updates failed: {state.Problem}";

        UpdateRoute route;
        DateTimeOffset asked;

        lock (_lock)
        {
            // Null here is not a started request: the caller tells the two apart through
            // Installing.
            if (!_installing.IsCompleted) return null; // the caller reports a request in flight
            // The build awaiting a restart is never asked for again; another install could only
            // put the same files in place.
            if (_inPlace == version)
                return $"Version {version} is in place already: restart the server to run it.";

            var routing = _host.RoutingFor(_dataDirectory);
            if (routing.Route is null)
                return routing.How ?? "This server cannot install updates by itself: run \"chat --update\" on it.";
            route = routing.Route;

            // Taken before Begin, so an outcome written by an installer that answers at once still
            // counts as fresh.
            asked = _host.Now();

            // Begin runs under the lock, so two callers can never both start a route.
            var unable = route.Begin();
            if (unable is not null)
            {
                _last = $"the update could not be started: {unable}";
                _lastAt = asked;
                Log.Warn("an update could not be started", ("version", version), ("asked by", by), ("reason", unable));
                return $"The update could not be started: {unable}";
            }

            Log.Info("installing an update: the server restarts onto it",
                ("from", state.Current), ("to", version), ("asked by", by), ("through", route.Name));
            // Only a request that started is audited; one that could not start is logged and kept
            // as the last result instead.
            _store.Audit(agentId, "update.install", $"{state.Current} to {version}" + (agentId is null ? $" ({by})" : ""), ip);

            // Assigned under the lock, so Installing reads true as soon as Install returns null.
            _installing = Task.Run(() => FollowAsync(route, asked));
        }

        return null;
    }

    /// <summary>
    /// Keeps this server current on its own terms. A failed check is logged, not thrown: the
    /// server is in service, and one that cannot check right now is nothing to stop for.
    /// </summary>
    public async Task RunAsync()
    {
        // The delay comes first: no check is made the moment the server starts.
        var wait = _host.First ?? UpdateWatch.FirstCheck;
        while (!_stopping.IsCancellationRequested)
        {
            // Cancellation ends the loop only when the server is stopping. Any other failure, even
            // a cancellation raised inside the check, is logged, and the loop waits again.
            try
            {
                await Task.Delay(wait, _stopping);
                // Through Checked rather than CheckAsync, so automatic updates can act on the
                // result.
                if (Watching) Checked(await Watch.CheckAsync(_stopping));
            }
            catch (OperationCanceledException) when (_stopping.IsCancellationRequested) { break; }
            catch (Exception ex) { Log.Error("the check for updates failed", ("error", ex.Message)); }

            // After the first pass, every later wait is the interval.
            wait = _host.Every ?? UpdateWatch.Interval;
        }
    }

    private void Checked(UpdateState state)
    {
        Notice(state);

        bool inPlace;
        // Also checked here, and not only in Install, so a build awaiting a restart is not warned
        // about at every check.
        lock (_lock) inPlace = _inPlace is not null && _inPlace == state.Available;

        if (state.IsAvailable && state.Problem is null && _automatic && !inPlace)
        {
            // A request already in flight gives null, so a check during an install logs nothing.
            var unable = Install("automatic updates");
            if (unable is not null)
                Log.Warn("automatic updates are on, but the update was not installed", ("version", state.Available), ("reason", unable));
        }
    }

    /// <summary>
    /// Waits for the installer to judge the request, then for the server to be restarted onto
    /// what was put in place.
    ///
    /// Every outcome is read <em>after</em> the request was made - one older than it is left by
    /// an earlier request, and does not count.
    /// </summary>
    private async Task FollowAsync(UpdateRoute route, DateTimeOffset asked)
    {
        try
        {
            UpdateOutcome? outcome = null;
            DateTimeOffset? inPlaceSince = null;

            while (true)
            {
                await Task.Delay(_host.Poll, _stopping);
                var now = _host.Now();

                // Once a fresh outcome is seen it is kept, even if a later read finds none.
                outcome = Fresh(asked) ?? outcome;
                // Installed false is the installer's final word: nothing further is waited for.
                if (outcome is { Installed: false }) break;

                // Only a child route can tell that it ended; for the others this stays null.
                var crashed = route.Ended?.Invoke();

                if (outcome is { Installed: true })
                {
                    // In place, and every second the server is still the build before it is
                    // information - but a failed restart is not waited for forever.
                    if (inPlaceSince is null) inPlaceSince = now;
                    // A successful restart ends this process. So still being here after
                    // RestartPatience (90 s by default) means the restart did not come.
                    if (crashed is null && now - inPlaceSince.Value < _host.RestartPatience)
                        continue;

                    // The outcome said in place, and the server was still alive: it may have
                    // been written again just now.
                    outcome = Fresh(asked) ?? outcome;
                    break;
                }

                if (crashed is not null)
                {
                    // A child may write its outcome just before exiting; that outcome wins over
                    // the crash message.
                    outcome = Fresh(asked) ?? new UpdateOutcome(now, false, false, null, null, crashed);
                    break;
                }

                // Nothing answered. Once the window passes, there is nothing to wait for any longer.
                if (now - asked >= _host.Patience)
                {
                    // The request is withdrawn only once Patience (15 min by default) has passed
                    // with neither an outcome nor an end.
                    route.GiveUp?.Invoke();
                    outcome = new(now, false, false, null, null, route.Unanswered);
                    break;
                }
            }

            // Every break above leaves an outcome set.
            var message = outcome.Message;
            // Reaching here with Installed true means this process still runs the old build.
            if (outcome.Installed)
            {
                // Appended unless the installer's message already speaks of a restart.
                if (!message.Contains("restart", StringComparison.OrdinalIgnoreCase))
                    message += "; the server still runs the build before it - restart it to run the new one";
                Log.Warn("an update was put in place, but the server was not restarted onto it", ("outcome", message));
            }
            else if (outcome.Ok)
                Log.Info("no update was installed", ("outcome", message));
            else
                Log.Warn("the update was not installed", ("reason", message));

            lock (_lock)
            {
                _last = message;
                _lastAt = outcome.At;
                // A failed request leaves a build already in place marked as still awaiting its
                // restart.
                _inPlace = outcome.Installed ? outcome.To : _inPlace;
            }

            // Fresh state now, rather than at the next check, clears the available release from
            // the page.
            await CheckAsync(_stopping); // let the page see the new state at once rather than at the next check
        }
        catch (OperationCanceledException) { }
    }

    // A result written since the request, not one left by an earlier one.
    private UpdateOutcome? Fresh(DateTimeOffset asked)
    {
        var outcome = UpdateOutcome.Read(_host.OutcomeFile);
        // An outcome stamped up to one second before the request still counts. Asked at
        // 12:00:00.700, 12:00:00.0 counts and 11:59:59.6 does not.
        return outcome is not null && outcome.At >= asked - Slack ? outcome : null;
    }

    private static readonly TimeSpan Slack = TimeSpan.FromSeconds(1);
}

/// <summary>
/// The choices <see cref="ServerUpdates"/> makes. Nulls are defaults; everything is read
/// through here rather than off the environment, so the tests of it never touch the machine.
/// </summary>
internal sealed class UpdatesHost
{
    public bool AsWindowsService { get; init; }

    /// <summary>
    /// The server settings file handed to the <c>chat --update</c> child, whose own default
    /// location says nothing about what this server was actually asked to run.
    /// </summary>
    public string? Settings { get; init; }

    /// <summary>Which route, given where the server keeps its data: the seam the tests fake.</summary>
    public Func<string, UpdateRouting>? Routing { get; init; }

    /// <summary>
    /// The key is passed per check, never stored here.
    /// </summary>
    public Func<string, CancellationToken, Task<UpdateResult>> Check { get; init; } =
        (key, cancel) => UpdateCommand.Updater(key).CheckAsync(cancel);

    /// <summary>
    /// The outcome file sits by the executable; without a process path, "chat" in the base
    /// directory stands in.
    /// </summary>
    public string OutcomeFile { get; init; } =
        UpdateOutcome.PathFor(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "chat"));

    public TimeSpan? First { get; init; }
    public TimeSpan? Every { get; init; }
    public TimeSpan Poll { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan Patience { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>After the outcome says in place, how long a server still on the old build is waited for.</summary>
    public TimeSpan RestartPatience { get; init; } = TimeSpan.FromSeconds(90);

    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// A faked routing wins; a fake that returns null falls back to the real routes.
    /// </summary>
    public UpdateRouting RoutingFor(string dataDirectory) =>
        Routing?.Invoke(dataDirectory) ?? UpdateRoutes.For(dataDirectory, AsWindowsService, Settings);
}

/// <summary>How this server can act, or how to set it up where it cannot.</summary>
internal sealed record UpdateRouting(UpdateRoute? Route, string? How);

/// <summary>
/// One way of handing an update over, and the two things a caller needs beyond that.
/// </summary>
/// <param name="Begin">Asks for the available release to be installed and the server cycled onto it. Returns why not.</param>
/// <param name="Unanswered">What the server says after the window, when nothing got to write the outcome.</param>
internal sealed record UpdateRoute(string Name, Func<string?> Begin, string Unanswered)
{
    /// <summary>
    /// Whether the thing asked has ended without answering: a child that dies before writing
    /// the outcome says how, instead of waiting out the window.
    /// </summary>
    public Func<string?>? Ended { get; init; }

    /// <summary>Called once the window has passed with nothing written, so a request nothing answered is withdrawn.</summary>
    public Action? GiveUp { get; init; }
}
