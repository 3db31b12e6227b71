using Welradex.Licensing;
using Remote.Sessions;

namespace Remote.Licensing;

/// <summary>
/// Holds this computer's licensing state and keeps it renewed.
///
/// A refusal by the server (the activation was revoked) ends in the free license. A failure to
/// reach the server leaves the license on this computer as it was.
/// </summary>
public sealed class LicenseManager
{
    private readonly IMachineIdentitySource _identity;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Action<string> _log;
    /// <summary>
    /// Replaced whole and read through Volatile, so readers outside the lock see either the old
    /// license or the new one.
    /// </summary>
    private AppLicense _current;
    /// <summary>
    /// Lets one activation, refresh or scheduled check run at a time, so the stored license and
    /// check state are not written by two at once.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);

    public LicenseManager(string directory, Action<string>? log = null, IMachineIdentitySource? identity = null, Func<DateTimeOffset>? clock = null)
    {
        Directory = directory;
        _log = log ?? (_ => { });
        _identity = identity ?? RemoteLicensing.ReadMachine();
        _clock = clock ?? (() => DateTimeOffset.UtcNow);

        // Read once at construction so that Current is never null.
        _current = AppLicense.Load(directory, _identity, _clock());
    }

    public string Directory { get; }

    /// <summary>Raised when the license in force changes.</summary>
    public event Action? Changed;

    public AppLicense Current => Volatile.Read(ref _current);

    public RemoteEntitlements Entitlements => Current.Entitlements;

    /// <summary>True while this computer is licensed, or a license has been recorded in the
    /// directory before.</summary>
    public bool MayRun => Current.Licensed || LicenseRecord.Seen(Directory);

    /// <summary>Reads the license from the directory again.</summary>
    public void Reload()
    {
        Swap(AppLicense.Load(Directory, _identity, _clock()));
    }

    /// <summary>
    /// Activates this computer with a license key, recording the acceptance of the license
    /// agreement first if it has not been accepted yet.
    /// </summary>
    public async Task<AppLicense> ActivateAsync(string email, string key, string machineName, string acceptedBy, string acceptedHow, CancellationToken cancellationToken = default)
    {
        await _busy.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Loaded afresh under the lock rather than taken from Current, so changes made on disk
            // since are seen.
            var license = AppLicense.Load(Directory, _identity, _clock());

            if (!license.CanActivate)
            {
                throw new LicenseException("no_fingerprint", $"Only {license.ComponentCount} of the 5 machine identifiers could be read, and a fingerprint needs at least 2: this computer cannot be activated.");
            }

            // The agreement is recorded before the server is contacted, so it stays recorded even
            // if activation then fails.
            if (!LicenseAgreement.IsAccepted(Directory))
            {
                LicenseAgreement.Accept(Directory, acceptedBy, acceptedHow, _clock());
            }

            using var client = RemoteLicensing.Client();

            var reply = await client.ActivateWithKeyAsync(key.Trim(), email.Trim(), license.Fingerprint, RemoteLicensing.Details(machineName), cancellationToken).ConfigureAwait(false);

            var activated = license.Save(Directory, client.Server, reply, _clock());

            // A successful round trip is also the license's first check.
            var now = _clock();

            // Written after the license is saved, so that the next scheduled check is timed from
            // the new expiry.
            new LicenseCheckState(now, now, LicenseSchedule.NextCheck(true, activated.Signed?.Expiry, now)).Write(Directory);

            _log($"license activated: {activated.Entitlements.Tier}, activation {activated.Signed?.ActivationId}" + (activated.Outdated is null ? "" : " - not in force on this version: " + RemoteLicensing.Explain(activated)));

            LicenseRecord.Note(Directory, "remote", now);

            // Written directly rather than through Swap, so Changed is raised after every
            // activation even when nothing differs.
            Volatile.Write(ref _current, activated);

            Changed?.Invoke();

            return activated;
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>Renews the license now if there is one; otherwise the free license applies.</summary>
    public async Task<AppLicense> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _busy.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var license = AppLicense.Load(Directory, _identity, _clock());

            // With nothing stored there is nothing to renew; the license loaded from the directory
            // comes into force.
            if (license.Stored is null)
            {
                return Replace();
            }

            var (updated, refusal) = await CheckAsync(license).ConfigureAwait(false);

            // A failure to reach the server is thrown to the caller here, while a revocation
            // returns normally with the free license.
            return refusal is null ? Current : throw refusal;
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// What the periodic timer does.
    ///
    /// Renews the license when a check is due; skipped while another license operation is
    /// running.
    /// </summary>
    public async Task RunScheduledAsync()
    {
        // Does not wait: a tick that finds another operation running is dropped rather than
        // queued.
        if (!await _busy.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            var license = AppLicense.Load(Directory, _identity, _clock());

            if (license.Stored is null)
            {
                // With no license stored, a leftover check state would otherwise make a later
                // check come due.
                LicenseCheckState.Delete(Directory);
                Swap(license);
                return;
            }

            var state = LicenseCheckState.Read(Directory);

            // Not due yet: the license read from disk still comes into force, so outside changes
            // are picked up.
            if (!state.IsDue(_clock()))
            {
                Swap(license);
                return;
            }

            var (updated, refusal) = await CheckAsync(license).ConfigureAwait(false);

            // Only a failure to reach the server comes back as a refusal; a revocation has already
            // been logged.
            if (refusal is not null)
            {
                _log(license.Valid
                    ? $"the license server could not be reached; this license stays in force until {license.Payload!.Expiry:yyyy-MM-dd HH:mm} UTC ({refusal.Message})"
                    : $"the license server could not be reached; the free license applies until the license can be renewed ({refusal.Message})");
            }
        }
        catch (Exception e)
        {
            // A scheduled check never throws back into the timer; every failure is only logged.
            _log("the license check failed: " + e.Message);
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// Gives the activation back: the server is told first, so its seat is freed, and only then is
    /// the license here forgotten, with the record that a license was held, so the next start asks
    /// for one again. A refusal is thrown to the caller and leaves everything as it was.
    /// </summary>
    public async Task<AppLicense> DeactivateAsync()
    {
        await _busy.WaitAsync().ConfigureAwait(false);

        try
        {
            var license = AppLicense.Load(Directory, _identity, _clock());

            if (license.Stored is { } stored)
            {
                using var client = RemoteLicensing.Client();

                await client.DeactivateAsync(stored.ActivationId, stored.ActivationSecret, license.Fingerprint).ConfigureAwait(false);
            }

            AppLicense.Remove(Directory);
            LicenseCheckState.Delete(Directory);
            LicenseRecord.Forget(Directory);

            _log("license given back");

            return Replace();
        }
        finally
        {
            _busy.Release();
        }
    }

    public LicenseCheckState CheckState => LicenseCheckState.Read(Directory);

    /// <summary>
    /// Asks for the license again, and becomes what the server says.
    ///
    /// A revocation becomes the free license; a failure to reach the server leaves what was
    /// licensed licensed. The refusal, if there was one, is returned alongside the license so
    /// that the caller may put the reason in front of the customer.
    /// </summary>
    private async Task<(AppLicense License, LicenseException? Refusal)> CheckAsync(AppLicense license)
    {
        // One timestamp is used for the save, the check state and the record, so all three agree.
        var now = _clock();
        var stored = license.Stored!;
        // Read before the request so that only the fields set below change.
        var state = LicenseCheckState.Read(Directory);

        try
        {
            using var client = RemoteLicensing.Client();

            var reply = await client.StatusAsync(stored.ActivationId, stored.ActivationSecret, license.Fingerprint).ConfigureAwait(false);

            var renewed = license.Save(Directory, client.Server, reply, now);

            // Scheduled from the expiry just received, not the one before the renewal.
            var nextCheck = LicenseSchedule.NextCheck(true, renewed.Signed?.Expiry, now);

            (state with
            {
                LastAttempt = now,
                LastSuccess = now,
                Due = nextCheck
            })
            .Write(Directory);

            _log($"license renewed until {renewed.Signed?.Expiry:yyyy-MM-dd HH:mm} UTC");

            LicenseRecord.Note(Directory, "remote", now);

            Swap(renewed);

            return (renewed, null);
        }
        catch (LicenseException e) when (LicenseSchedule.IsRefusal(e.Code))
        {
            // The server has taken the license away: the stored license is removed and the
            // free license applies.
            AppLicense.Remove(Directory);

            _log("the license server no longer licenses this computer: the free license is in force from now on (" + e.Message + ")");

            // The refusal is not returned, so callers treat a revocation as a completed check.
            return (Replace(), null);
        }
        catch (LicenseException e)
        {
            (state with
            {
                LastAttempt = now,
                Due = LicenseSchedule.NextAfterFailure(license.Signed?.Expiry, now)
            })
            .Write(Directory);

            Swap(license);

            return (license, e);
        }
    }

    private AppLicense Replace()
    {
        var fresh = AppLicense.Load(Directory, _identity, _clock());

        Swap(fresh);

        return fresh;
    }

    private void Swap(AppLicense license)
    {
        var previous = Volatile.Read(ref _current);

        Volatile.Write(ref _current, license);

        // Changed is raised only when something a listener would notice differs, so a scheduled
        // check that renews the same license stays quiet.
        if (previous.Valid == license.Valid && previous.Entitlements == license.Entitlements && previous.Payload?.ActivationId == license.Payload?.ActivationId && previous.Outdated?.UpdatesUntil == license.Outdated?.UpdatesUntil)
        {
            return;
        }

        _log("license changed: " + license.Entitlements.Tier + (license.Reason is null ? "" : " (" + license.Reason + ")"));

        Changed?.Invoke();
    }
}

/// <summary>
/// What this computer is entitled to do, read from the feature flags the license server
/// returns: a number of servers and the protocols (RDP, VNC and links) that may be used.
///
/// "servers": -1 is unlimited. The free tier has a fixed number of servers: <see cref="Free"/>.
/// </summary>
public sealed record RemoteEntitlements(string Tier, int Servers, bool Rdp, bool Vnc, bool Link = false)
{
    /// <summary>
    /// The free license: a fixed number of servers and none of the protocols. Its number of
    /// servers is also the least any license allows.
    /// </summary>
    public static RemoteEntitlements Free { get; } = new("free", 3, false, false, false);

    public bool ServersUnlimited => Servers < 0;

    /// <summary>
    /// The tier in a form that may be put in front of the customer.
    /// </summary>
    public string TierName => Tier switch
    {
        "free" => "Free",
        "subscription" => "Subscription",
        _ when Tier.Length > 0 => char.ToUpperInvariant(Tier[0]) + Tier[1..],
        _ => Tier
    };

    public static RemoteEntitlements FromFeatures(string tier, System.Text.Json.JsonElement features)
    {
        // Missing, non-numeric or out-of-range servers fall back to the free number.
        var servers = Free.Servers;

        if (features.ValueKind == System.Text.Json.JsonValueKind.Object && features.TryGetProperty("servers", out var s) && s.TryGetInt32(out var n))
        {
            // A negative number is unlimited; any other is raised to at least the free number.
            servers = n < 0 ? -1 : Math.Max(Free.Servers, n);
        }

        return new RemoteEntitlements(tier, servers, Flag(features, "rdp"), Flag(features, "vnc"), Flag(features, "link"));
    }

    /// <summary>
    /// Whether the license covers the given protocol; protocols without a flag are always
    /// allowed.
    /// </summary>
    public bool Allows(SessionProtocol protocol) => protocol switch
    {
        SessionProtocol.Rdp => Rdp,
        SessionProtocol.Vnc => Vnc,
        SessionProtocol.Link => Link,
        _ => true
    };

    /// <summary>
    /// Only a JSON true enables a protocol; a missing flag, a string or a number leaves it off.
    /// </summary>
    private static bool Flag(System.Text.Json.JsonElement features, string name) =>
        features.ValueKind == System.Text.Json.JsonValueKind.Object
        && features.TryGetProperty(name, out var v)
        && v.ValueKind == System.Text.Json.JsonValueKind.True;
}
