using Welradex.Licensing;

namespace Sms.Licensing;

/// <summary>
/// Holds the license in force for this process, and activates, renews and
/// reloads it. One lock keeps these operations apart. Every change to the
/// license in force is one atomic swap.
/// </summary>
public sealed class LicenseManager
{
    private readonly IMachineIdentitySource _identity;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Action<string> _log;
    private AppLicense _current;
    private readonly SemaphoreSlim _busy = new(1, 1);

    public LicenseManager(string directory, Action<string>? log = null, IMachineIdentitySource? identity = null, Func<DateTimeOffset>? clock = null)
    {
        Directory = directory;
        _log = log ?? (_ => { });
        _identity = identity ?? SmsLicensing.ReadMachine();
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _current = AppLicense.Load(directory, _identity, _clock());
    }

    public string Directory { get; }

    /// <summary>The license in force right now. Swapped whole in one volatile write.</summary>
    public AppLicense Current => Volatile.Read(ref _current);

    /// <summary>What the running program may do - free when there's no valid license.</summary>
    public SmsEntitlements Entitlements => Current.Entitlements;

    /// <summary>Whether the program may run: it is licensed, or the license record has been seen.</summary>
    public bool MayRun => Current.Licensed || LicenseRecord.Seen(Directory);

    /// <summary>Raised after the license in <see cref="Current"/> has changed.</summary>
    public event Action? Changed;

    /// <summary>Picks up whatever the file system now holds, free when there is nothing.</summary>
    public void Reload() => Swap(AppLicense.Load(Directory, _identity, _clock()));

    /// <summary>
    /// Activates with a product license key and the e-mail address recorded on
    /// it, and saves the license the server returns. The license agreement is
    /// recorded first if it has not been yet.
    /// </summary>
    public async Task<AppLicense> ActivateAsync(
        string email,
        string key,
        string machineName,
        string? acceptedBy,
        string acceptedHow,
        CancellationToken cancellationToken = default)
    {
        // ActivateAsync, RefreshAsync and RunScheduledAsync all hold this one permit, so an
        // activation never runs alongside a check and the license files are never written from two
        // places at once.
        await _busy.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The machine's fingerprint goes with the key and the e-mail; without
            // one this computer cannot be activated.
            var license = AppLicense.Load(Directory, _identity, _clock());
            if (!license.CanActivate)
                throw new LicenseException(
                    "no_fingerprint",
                    $"Only {license.ComponentCount} of the 5 machine identifiers could be read, and a fingerprint needs at least {2}: this computer cannot be activated.");

            // The license agreement is recorded the first time only.
            if (!LicenseAgreement.IsAccepted(Directory))
                LicenseAgreement.Accept(Directory, acceptedBy, acceptedHow, _clock());

            // The client is disposed when this try block ends, whether the server answers or
            // throws; a thrown LicenseException leaves the license in force untouched.
            using var client = SmsLicensing.Client();
            var reply = await client
                .ActivateWithKeyAsync(key.Trim(), email.Trim(), license.Fingerprint, SmsLicensing.Details(machineName), cancellationToken)
                .ConfigureAwait(false);
            var imported = license.Save(Directory, client.Server, reply, _clock());

            // A fresh license counts as a successful check: the next one is
            // scheduled from now.
            var checkedAt = _clock();
            // Writing a new check state (instead of the state with some fields changed) drops
            // anything recorded for an earlier activation.
            new LicenseCheckState(
                    LastAttempt: checkedAt,
                    LastSuccess: checkedAt,
                    Due: LicenseSchedule.NextCheck(true, imported.Signed?.Expiry, checkedAt))
                .Write(Directory);

            _log($"license activated: {imported.Entitlements.Tier}, activation {imported.Signed?.ActivationId}" +
                 (imported.Outdated is null ? "" : " - not in force on this version: " + SmsLicensing.Explain(imported)));
            LicenseRecord.Note(Directory, SmsLicensing.Product, checkedAt);

            // Written directly and not through Swap, so Changed is always raised after an
            // activation, even when the entitlements are the same as before.
            Volatile.Write(ref _current, imported);
            Changed?.Invoke();
            return imported;
        }
        finally
        {
            // Released in finally so a failed or canceled activation never leaves the lock held,
            // which would block every later check for good.
            _busy.Release();
        }
    }

    /// <summary>
    /// Asks the server now, whatever the schedule says, and returns the license
    /// in force afterwards. When the server could not be asked, the reason is
    /// thrown; a refusal leaves the free license in force instead.
    /// </summary>
    public async Task<AppLicense> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _busy.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var license = AppLicense.Load(Directory, _identity, _clock());
            // A license removed from disk since the last load leaves nothing to ask the server
            // about.
            if (license.Stored is null)
                return Replace();   // nothing stored any more: the free license

            // A refusal by the server surfaces here as a null reason; only an unreachable server
            // returns one to throw.
            var (result, refusal) = await CheckAsync(license).ConfigureAwait(false);
            if (refusal is not null)
                throw refusal;

            return Current;
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// One round trip with the license server. It saves what the server says,
    /// records when it was asked and when it is next due, and puts the result
    /// in force. A refusal removes the license.
    ///
    /// Returns the license that applies afterwards and, when the server could
    /// not be reached, the reason. <see cref="RefreshAsync"/> throws that reason;
    /// <see cref="RunScheduledAsync"/> logs it.
    /// </summary>
    private async Task<(AppLicense License, LicenseException? Refusal)> CheckAsync(AppLicense license)
    {
        var now = _clock();
        // Callers check Stored before calling, so the null-forgiving operator holds.
        var stored = license.Stored!;
        // Read before the request so that both outcomes keep any field of the state they do not
        // set.
        var state = LicenseCheckState.Read(Directory);
        try
        {
            using var client = SmsLicensing.Client();
            var reply = await client
                .StatusAsync(stored.ActivationId, stored.ActivationSecret, license.Fingerprint)
                .ConfigureAwait(false);
            // Saved with the time taken before the request, so the saved license, LastSuccess and
            // the next due time all share one instant.
            var renewed = license.Save(Directory, client.Server, reply, now);
            (state with
                {
                    LastAttempt = now,
                    LastSuccess = now,
                    Due = LicenseSchedule.NextCheck(true, renewed.Signed?.Expiry, now),
                })
                .Write(Directory);

            _log($"license renewed until {renewed.Signed?.Expiry:yyyy-MM-dd HH:mm} UTC");
            LicenseRecord.Note(Directory, SmsLicensing.Product, now);
            Swap(renewed);
            return (renewed, null);
        }
        catch (LicenseException e) when (LicenseSchedule.IsRefusal(e.Code))
        {
            // The server no longer licenses this machine: remove the license file,
            // so the free license applies from now on.
            AppLicense.Remove(Directory);
            _log($"the license server no longer licenses this computer: the free license is in force from now on ({e.Message})");
            // The file is already gone, so loading again yields the free license.
            return (Replace(), null);
        }
        catch (LicenseException e)
        {
            // The server could not be asked: keep the license and try again later.
            (state with
                {
                    LastAttempt = now,
                    Due = LicenseSchedule.NextAfterFailure(license.Signed?.Expiry, now),
                })
                .Write(Directory);
            // Swapped in anyway so that a license loaded by a scheduled pass is put in force even
            // when the server is not reached.
            Swap(license);
            return (license, e);
        }
    }

    /// <summary>
    /// One scheduled check: nothing is asked on the free license, nor before the
    /// check is due (<see cref="LicenseCheckState.IsDue"/>). A pass that finds
    /// another one still running is dropped. Failures are logged, never thrown.
    /// </summary>
    public async Task RunScheduledAsync()
    {
        // A pass that finds its predecessor still asking the server is dropped.
        if (!await _busy.WaitAsync(0).ConfigureAwait(false))
            return;
        // From here on every exception is caught and logged, since a scheduled pass has no caller
        // that could handle one.
        try
        {
            var license = AppLicense.Load(Directory, _identity, _clock());
            if (license.Stored is null)
            {
                // Nothing to ask about: any record of a check is stale.
                LicenseCheckState.Delete(Directory);
                // The license in force is brought into line with the disk on every pass, including
                // passes that ask nothing.
                Swap(license);
                return;
            }
            // Checked only after the lock is held, so two passes cannot both find the check due
            // and both ask.
            if (!LicenseCheckState.Read(Directory).IsDue(_clock()))
            {
                Swap(license);
                return;
            }

            var (_, refusal) = await CheckAsync(license).ConfigureAwait(false);
            if (refusal is not null)
                _log(license.Valid
                    ? $"the license server could not be reached; this license stays in force until {license.Payload!.Expiry:yyyy-MM-dd HH:mm} UTC ({refusal.Message})"
                    : "the license server could not be reached; the free license applies until the license can be renewed (" + refusal.Message + ")");
        }
        catch (Exception e)
        {
            _log("the license check failed: " + e.Message);
        }
        finally
        {
            // Released only on the path that acquired the permit; the early return above never
            // reaches this block.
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
            var license = AppLicense.Load(Directory, _identity, _clock());
            if (license.Stored is { } stored)
            {
                using var client = SmsLicensing.Client();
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

    /// <summary>When the license server was last asked, and when it is next due to be.</summary>
    public LicenseCheckState CheckState => LicenseCheckState.Read(Directory);

    /// <summary>Loads what the file system now holds and puts it in force.</summary>
    private AppLicense Replace()
    {
        var license = AppLicense.Load(Directory, _identity, _clock());
        Swap(license);
        return license;
    }

    /// <summary>
    /// Puts a license in force. The change is logged and <see cref="Changed"/>
    /// raised only when validity, entitlements, the activation or the end of
    /// updates differ from before.
    /// </summary>
    private void Swap(AppLicense license)
    {
        var before = Volatile.Read(ref _current);
        Volatile.Write(ref _current, license);
        // Comparing only these fields keeps a routine renewal, which changes just the expiry, from
        // raising Changed on every check.
        if (before.Valid != license.Valid || before.Entitlements != license.Entitlements
            || before.Payload?.ActivationId != license.Payload?.ActivationId
            || before.Outdated?.UpdatesUntil != license.Outdated?.UpdatesUntil)
        {
            // Changed is raised outside any lock of its own, so handlers may read Current, which
            // already returns the new license.
            _log($"license changed: {license.Entitlements.Tier}" +
                 (license.Reason is null ? "" : $" ({license.Reason})"));
            Changed?.Invoke();
        }
    }
}
