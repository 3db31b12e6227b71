namespace Welradex.Licensing;

/// <summary>
/// Watches for updates on behalf of one host: one check after <see cref="FirstCheck"/>, then one every
/// <see cref="Interval"/>, with the result handed to it as an <see cref="UpdateState"/>.
///
/// Two rules that every host gets for free by using this one class:
///   * checks never overlap — a manual "check now" during the background check waits for the answer
///     instead of launching a second request;
///   * a failed check *keeps* the last known version rather than erasing it, and a dropped connection
///     or similar transport failure does not throw into the host — the reason goes into
///     <see cref="UpdateState.Problem"/>.
/// </summary>
public sealed class UpdateWatch
{
    /// <summary>The first automatic check runs this long after the host asks to start — long
    /// enough that "open the app, then shut it again" does not cost a request.</summary>
    public static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(3);

    /// <summary>The interval between later checks — 6 hours.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private readonly SemaphoreSlim _one = new(1, 1);
    private readonly Func<CancellationToken, Task<UpdateResult>> _check;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Volatile so State readers on other threads see each replaced record without taking the
    /// semaphore.
    /// </summary>
    private volatile UpdateState _state;

    /// <param name="current">The version this host is, dotted.</param>
    /// <param name="check">The update check to run.</param>
    /// <param name="now">The clock; the current UTC time when null.</param>
    public UpdateWatch(string current, Func<CancellationToken, Task<UpdateResult>> check,
                       Func<DateTimeOffset>? now = null)
    {
        _check = check;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _state = new UpdateState(current, null, null, null, null);
    }

    /// <summary>The newest known state — initialised with the running version and nothing else, so a screen
    /// can render before the first check has come back.</summary>
    public UpdateState State => _state;

    /// <summary>
    /// Checks now (waiting its turn if a check is already in flight) and returns the new state,
    /// which is also what <see cref="State"/> becomes.
    /// </summary>
    public async Task<UpdateState> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Waiting here is what makes a concurrent manual check share the queue instead of issuing
        // a second request; cancelling while queued throws before the semaphore is held, so no
        // release is owed.
        await _one.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                var result = await _check(cancellationToken).ConfigureAwait(false);
                // A failed result keeps the last known version and notes but stamps the time and
                // reason; a success replaces the whole state and clears Problem, so an old reason
                // never outlives a good answer.
                _state = result.Failed
                    ? _state with { CheckedAt = _now(), Problem = result.Message }
                    : new UpdateState(
                        result.Current,
                        result.Available ? result.Manifest?.Version : null,
                        result.Available ? result.Manifest?.Notes : null,
                        _now(),
                        null);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException
                                        || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // A dropped connection, an unreadable cache or a transport timeout is "we do not know",
                // recorded in the state rather than thrown to the host.
                _state = _state with { CheckedAt = _now(), Problem = ex.Message };
            }
            // Read under the semaphore so the returned state is the one this call wrote, not a
            // later check's.
            return _state;
        }
        finally { _one.Release(); }
    }

    /// <summary>
    /// Checks once after <paramref name="first"/> (default <see cref="FirstCheck"/>) and then every
    /// <paramref name="every"/> (default <see cref="Interval"/>) until <paramref name="cancellationToken"/>
    /// is cancelled. <paramref name="when"/> is asked before each tick; a false answer skips that check.
    /// <paramref name="onChecked"/> receives each new state, and <paramref name="onError"/> gets an
    /// exception the loop caught, after which the loop keeps watching.
    /// </summary>
    public async Task RunAsync(Func<UpdateState, Task> onChecked, CancellationToken cancellationToken,
                               TimeSpan? first = null, TimeSpan? every = null,
                               Action<Exception>? onError = null, Func<bool>? when = null)
    {
        var wait = first ?? FirstCheck;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(wait, cancellationToken).ConfigureAwait(false);

                if (when is null || when())
                {
                    var state = await CheckAsync(cancellationToken).ConfigureAwait(false);
                    // An exception from onChecked goes to onError like a check failure and does
                    // not stop the loop.
                    await onChecked(state).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only the host's own token ends the loop; a cancellation from anything else lands
                // in the general catch and the watch carries on.
                break;                                             // host asked it to stop — not an error
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);                               // and keep watching — the next tick will get its say
            }

            // Set after every pass, including a skipped or failed one, so only the first wait uses
            // the shorter delay.
            wait = every ?? Interval;
        }
    }
}
