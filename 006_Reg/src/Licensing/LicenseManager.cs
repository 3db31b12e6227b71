using Welradex.Licensing;

namespace Reg.Licensing;

/// <summary>
/// The licensing state, and the operations that move it: activate with a key, refresh now,
/// and the scheduled check.
/// </summary>
public sealed class LicenseManager
{
    private readonly IMachineIdentitySource _identity;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Action<string> _log;
    private AppLicense _current;
    // Activation, refresh and the scheduled check run one at a time.
    private readonly SemaphoreSlim _busy = new(1, 1);

    /// <param name="identity">The machine identity; the real one is read when none is given.</param>
    /// <param name="clock">For the dated arithmetic tests, a fixed moment.</param>
    public LicenseManager(string directory, Action<string> log = null, IMachineIdentitySource identity = null, Func<DateTimeOffset> clock = null)
    {
        Directory = directory;
        _log = log ?? (_ => { });
        _identity = identity ?? RegistryLicensing.ReadMachine();
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The license is loaded once at construction, and an unreadable store gives whatever Load
        // reports.
        _current = AppLicense.Load(directory, _identity, _clock(), null);
    }

    public string Directory { get; }

    /// <summary>The license currently in force.</summary>
    public AppLicense Current => Volatile.Read(ref _current);

    /// <summary>The entitlements of the current license.</summary>
    public RegistryEntitlements Entitlements => Current.Entitlements;

    /// <summary>Whether the program may run right now: the license is in force, or a license record
    /// has been seen in this directory.</summary>
    public bool MayRun => Current.Licensed || LicenseRecord.Seen(Directory);

    /// <summary>Raised whenever the license changed, so a consumer's UI and its open commands follow it without polling.</summary>
    public event Action Changed;

    /// <summary>Re-read the stored license; no network involved.</summary>
    public void Reload() => Swap(AppLicense.Load(Directory, _identity, _clock(), null));

    /// <summary>Exchange the key for a token and install the result, recording the license agreement
    /// first if it has not been accepted yet.</summary>
    public async Task<AppLicense> ActivateAsync(string email, string key, string machineName, string acceptedBy, string acceptedHow,
        CancellationToken cancellationToken = default)
    {
        // Waits for its turn, unlike the scheduled check, which skips when the lock is busy.
        await _busy.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var license = AppLicense.Load(Directory, _identity, _clock(), null);
            if (!license.CanActivate)
            {
                // Too few machine identifiers could be read to make a fingerprint.
                throw new LicenseException("no_fingerprint", $"Only {license.ComponentCount} of" +
                    " the 5 machine identifiers could be read, and a fingerprint needs at least 2: this" +
                    " computer cannot be activated.");
            }

            // The agreement is recorded before the first activation.
            if (!LicenseAgreement.IsAccepted(Directory))
            {
                LicenseAgreement.Accept(Directory, acceptedBy, acceptedHow, _clock());
            }

            using var client = RegistryLicensing.Client();
            var reply = await client.ActivateWithKeyAsync(key.Trim(), email.Trim(), license.Fingerprint, RegistryLicensing.Details(machineName), cancellationToken).ConfigureAwait(false);

            // The reply is saved before the check schedule is written, so the schedule always
            // follows a license on disk.
            var installed = license.Save(Directory, client.Server, reply, _clock());
            var now = _clock();

            // Activating counts as both the last attempt and the last success.
            new LicenseCheckState(now, now, LicenseSchedule.NextCheck(true, installed.Signed?.Expiry, now)).Write(Directory);

            _log($"license activated: {installed.Entitlements.Tier}, activation {installed.Signed?.ActivationId}" +
                (installed.Outdated is null ? "" : " - not in force on this version: " + RegistryLicensing.Explain(installed)));
            LicenseRecord.Note(Directory, "registry", now);
            // The license is set directly and Changed always fires, even if Swap would have seen
            // nothing different.
            Volatile.Write(ref _current, installed);
            Changed?.Invoke();
            return installed;
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>Exchange the current token for a fresh one. Unlike the scheduled check this one surfaces its failure.</summary>
    public async Task<AppLicense> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _busy.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var license = AppLicense.Load(Directory, _identity, _clock(), null);
            if (license.Stored is null)
            {
                // Nothing stored: there is nothing to refresh.
                return Replace();
            }
            // CheckAsync swaps the license itself, so Current already holds the result.
            var (_, error) = await CheckAsync(license).ConfigureAwait(false);
            if (error is not null)
            {
                throw error;
            }
            return Current;
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// Check the token against the server when the check schedule says it is due. It never throws;
    /// failures are logged.
    /// </summary>
    public async Task RunScheduledAsync()
    {
        // A zero timeout means the lock is never waited for; the check just waits for the next
        // schedule.
        if (!await _busy.WaitAsync(0).ConfigureAwait(false))
        {
            // A refresh or an activation is already in flight.
            return;
        }

        try
        {
            try
            {
                var license = AppLicense.Load(Directory, _identity, _clock(), null);
                if (license.Stored is null)
                {
                    // Nothing to renew: an old check schedule is nothing more than history.
                    LicenseCheckState.Delete(Directory);
                    Swap(license);
                    return;
                }

                var state = LicenseCheckState.Read(Directory);
                if (!state.IsDue(_clock()))
                {
                    Swap(license);
                    return;
                }

                var (_, error) = await CheckAsync(license).ConfigureAwait(false);
                if (error is not null)
                {
                    // Valid decides the message: a still-valid token runs until its expiry,
                    // otherwise the free license applies.
                    _log(license.Valid
                        ? $"the license server could not be reached; this license stays in force until {license.Payload.Expiry:yyyy-MM-dd HH:mm} UTC ({error.Message})"
                        : "the license server could not be reached; the free license applies until the license can be renewed (" + error.Message + ")");
                }
            }
            catch (Exception exception)
            {
                _log("the license check failed: " + exception.Message);
            }
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// Gives the activation back: the server is told first, so its seat is freed; with
    /// <paramref name="force"/> the license here is forgotten even when the server cannot be told.
    /// The record that a license was held goes too, so the next start asks for one again.
    /// </summary>
    public async Task<AppLicense> DeactivateAsync(bool force = false)
    {
        await _busy.WaitAsync().ConfigureAwait(false);
        try
        {
            var license = AppLicense.Load(Directory, _identity, _clock(), null);
            if (license.Stored is { } stored)
            {
                using var client = RegistryLicensing.Client();
                try
                {
                    await client.DeactivateAsync(stored.ActivationId, stored.ActivationSecret, license.Fingerprint).ConfigureAwait(false);
                }
                catch (Exception e) when (force && e is LicenseException or TaskCanceledException)
                {
                    _log($"the license server could not free the activation ({e.Message}); its seat stays used until it is deactivated from the account");
                }
            }
            AppLicense.Remove(Directory);
            LicenseRecord.Forget(Directory);
            return Replace();
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>When this computer last checked, and when the next check is due.</summary>
    public LicenseCheckState CheckState => LicenseCheckState.Read(Directory);

    private async Task<(AppLicense Installed, LicenseException Error)> CheckAsync(AppLicense license)
    {
        var now = _clock();
        // Callers make sure Stored is set before calling.
        var stored = license.Stored!;
        // The state is read before the network call so the writes below keep its other fields.
        var state = LicenseCheckState.Read(Directory);

        try
        {
            using var client = RegistryLicensing.Client();
            var reply = await client.StatusAsync(stored.ActivationId, stored.ActivationSecret, license.Fingerprint).ConfigureAwait(false);

            var installed = license.Save(Directory, client.Server, reply, now);
            (state with { LastAttempt = now, LastSuccess = now, Due = LicenseSchedule.NextCheck(true, installed.Signed?.Expiry, now) }).Write(Directory);
            _log($"license renewed until {installed.Signed?.Expiry:yyyy-MM-dd HH:mm} UTC");
            LicenseRecord.Note(Directory, "registry", now);
            Swap(installed);
            return (installed, null);
        }
        catch (LicenseException exception) when (LicenseSchedule.IsRefusal(exception.Code))
        {
            // The server says the activation is gone (a deactivation or revocation done elsewhere): forget
            // it here, too - what is on disk would only be refused again on the next check.
            AppLicense.Remove(Directory);
            _log("the license server no longer licenses this computer: the free license is in force from now on (" + exception.Message + ")");
            return (Replace(), null);
        }
        catch (LicenseException exception)
        {
            // The check failed without a refusal: keep the license and schedule the next attempt.
            (state with { LastAttempt = now, Due = LicenseSchedule.NextAfterFailure(license.Signed?.Expiry, now) }).Write(Directory);
            Swap(license);
            return (license, exception);
        }
    }

    /// <summary>Re-read the file and install whatever it says now (after forgetting or losing a token).</summary>
    private AppLicense Replace()
    {
        var installed = AppLicense.Load(Directory, _identity, _clock(), null);

        Swap(installed);

        return installed;
    }

    /// <summary>Install <paramref name="license"/> and raise <see cref="Changed"/> - but only when what a consumer sees
    /// differs from what it sees now: a scheduled check that reads back the same document would otherwise
    /// announce a change that applies nothing.</summary>
    private void Swap(AppLicense license)
    {
        // The write happens whatever the comparison says, so Current always holds the newest
        // object.
        var before = Volatile.Read(ref _current);

        Volatile.Write(ref _current, license);

        if (before.Valid == license.Valid
            && before.Entitlements == license.Entitlements
            && before.Payload?.ActivationId == license.Payload?.ActivationId
            && before.Outdated?.UpdatesUntil == license.Outdated?.UpdatesUntil)
        {
            return;
        }

        _log("license changed: " + license.Entitlements.Tier + (license.Reason is null ? "" : " (" + license.Reason + ")"));
        Changed?.Invoke();
    }
}
