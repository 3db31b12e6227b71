using System.Text.Json;
using System.Text.Json.Nodes;
using ValroVel.Server.Support;
using Welradex.Licensing;

namespace ValroVel.Server.Licensing;

/// Holds this server's license and activates, deactivates and refreshes it. The current license can change at any time (the periodic check), so it is read by a single atomic read and kept on one place.
internal sealed class LicenseManager
{
    /// <summary>
    /// Created once and reused, so every fingerprint this instance computes comes from the same
    /// machine identity.
    /// </summary>
    private readonly IMachineIdentitySource _identity;
    private readonly Func<DateTimeOffset> _clock;
    private ServerLicense _current;
    private bool _askedForKey;
    private readonly SemaphoreSlim _busy = new(1, 1);

    public LicenseManager(string directory, IMachineIdentitySource? identity = null, Func<DateTimeOffset>? clock = null)
    {
        // Set before the first Load below, which reads the license file from it.
        Directory = directory;
        _identity = identity ?? ChatLicensing.ReadMachine();
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Loaded here so Current is never null; the check state is not touched until an operation
        // or the scheduled check runs.
        _current = ServerLicense.Load(directory, _identity, _clock());
        // A valid license is recorded at startup, so LicenseRequired.Check lets a later start
        // through even after the license lapses.
        Noted(_current);
    }

    public string Directory { get; }
    public ServerLicense Current => Volatile.Read(ref _current);
    public LicenseEntitlements Entitlements => Current.Entitlements;

    /// Fired after the license changes.
    public event Action? Changed;

    /// Reloads the license from the file, without talking to the server.
    public void Reload() => Swap(ServerLicense.Load(Directory, _identity, _clock()));

    /// Activates the server with an email, a product key and an optional label for it, and saves what came back.
    public async Task<ServerLicense> ActivateWithKeyAsync(string email, string key, string? machineName, string? acceptedBy, string? acceptedHow)
    {
        // Every operation that writes the license file or check state runs under this single
        // permit, so two activations or a check and a deactivation never interleave their writes.
        await _busy.WaitAsync();
        try
        {
            // The agreement is recorded before the server is called, so it stays accepted even
            // when the activation then fails.
            var license = BeforeActivating(acceptedBy, acceptedHow);
            using var client = ChatLicensing.Client();
            var reply = await client.ActivateWithKeyAsync(key.Trim(), email.Trim(), license.Fingerprint, ChatLicensing.Details(machineName));
            return Activated(license.Save(Directory, client.Server, reply, _clock()), client.Server);
        }
        finally { _busy.Release(); }
    }

    /// Activate with an account: the email, the password and, when the account asks for it, the authenticator code.
    public async Task<ServerLicense> ActivateWithPasswordAsync(string email, string password, string totp, long? licenseId, string? machineName, string? acceptedBy, string? acceptedHow)
    {
        await _busy.WaitAsync();
        try
        {
            var license = BeforeActivating(acceptedBy, acceptedHow);
            using var client = ChatLicensing.Client();
            var token = await client.LoginAsync(email.Trim(), password, totp.Trim());
            var reply = await client.ActivateWithTokenAsync(token, licenseId, license.Fingerprint, ChatLicensing.Details(machineName));
            return Activated(license.Save(Directory, client.Server, reply, _clock()), client.Server);
        }
        finally { _busy.Release(); }
    }

    /// Activates this machine with a product key and verifies what came back, without saving it: the activation can be taken later.
    public static async Task<Activation> AskAsync(string email, string key, string? machineName, IMachineIdentitySource? identity = null)
    {
        // Static and lock free: it builds an unlicensed view from the identity alone, so whatever
        // is stored on disk plays no part, and nothing is written.
        var machine = CanActivate(ServerLicense.Unlicensed(identity ?? ChatLicensing.ReadMachine()));
        var client = ChatLicensing.Client();
        try
        {
            var reply = await client.ActivateWithKeyAsync(key.Trim(), email.Trim(), machine.Fingerprint, ChatLicensing.Details(machineName));
            // Verified now so a bad reply is refused before it is kept; TakeAsync verifies it
            // again when it saves.
            if (!ChatLicensing.TryVerify(reply.BlobJson, machine.Fingerprint, DateTimeOffset.UtcNow, out _, out var refused))
                throw new LicenseException("invalid_request", $"The license {client.Server} returned could not be verified ({refused}).");
            return new Activation(client.Server, reply);
        }
        finally { client.Dispose(); }
    }

    /// Saves an activation that was asked for earlier, accepting the agreement first when that was asked for.
    public async Task<ServerLicense> TakeAsync(Activation activation, string? acceptedBy, string? acceptedHow)
    {
        await _busy.WaitAsync();
        try
        {
            // The agreement is accepted only when a way of accepting was given; otherwise the
            // activation is saved without touching it.
            if (acceptedHow is not null && !LicenseAgreement.IsAccepted(Directory))
                LicenseAgreement.Accept(Directory, acceptedBy, acceptedHow, _clock());
            // Reloaded from disk rather than taken from Current, so Save carries over the secret
            // and extras that the file holds.
            var license = ServerLicense.Load(Directory, _identity, _clock());
            return Activated(license.Save(Directory, activation.Server, activation.Reply, _clock()), activation.Server);
        }
        finally { _busy.Release(); }
    }

    /// Checks the activation with the server and saves the license it gave back.
    public async Task<ServerLicense> VerifyAsync()
    {
        await _busy.WaitAsync();
        try
        {
            var license = ServerLicense.Load(Directory, _identity, _clock());
            // Unlike RefreshAsync, having no stored activation is an error here.
            var stored = license.Stored ?? throw new LicenseException("not_activated", "This server is not activated: it runs the free license.");
            using var client = ChatLicensing.Client();
            var reply = await client.StatusAsync(stored.ActivationId, stored.ActivationSecret, license.Fingerprint);
            var now = _clock();
            var saved = license.Save(Directory, client.Server, reply, now); // throws if the reply does not verify
            (LicenseCheckState.Read(Directory) with { LastAttempt = now, LastSuccess = now, Due = LicenseSchedule.NextCheck(true, saved.Payload?.Expiry, now) }).Write(Directory);
            Swap(saved);
            return saved;
        }
        finally { _busy.Release(); }
    }

    private static ServerLicense CanActivate(ServerLicense license) => license.CanActivate
        ? license
        : throw new LicenseException("no_fingerprint",
            $"Only {license.ComponentCount} of the 5 machine identifiers could be read, and a fingerprint needs at least 2: this machine cannot be activated.");

    /// Everything both ways of activating do before the server is called: this machine can be fingerprinted, and the agreement of service is accepted, where it is not already.
    private ServerLicense BeforeActivating(string? acceptedBy, string? acceptedHow)
    {
        var license = CanActivate(ServerLicense.Load(Directory, _identity, _clock()));
        if (!LicenseAgreement.IsAccepted(Directory))
            LicenseAgreement.Accept(Directory, acceptedBy, acceptedHow, _clock());
        return license;
    }

    /// Records the new license, schedules its next check and reports the change.
    private ServerLicense Activated(ServerLicense saved, string server)
    {
        var now = _clock();
        // A fresh state replaces the whole record, so a failure recorded under a previous
        // activation does not carry over.
        new LicenseCheckState(LastAttempt: now, LastSuccess: now, Due: LicenseSchedule.NextCheck(true, saved.Payload?.Expiry, now)).Write(Directory);
        Log.Info("license activated", ("server", server), ("tier", saved.Entitlements.Tier), ("agents", saved.Entitlements.Agents), ("activation", saved.Payload?.ActivationId));
        Noted(saved);
        // Published directly rather than through Swap, so Changed fires on every activation, even
        // when nothing visible differs.
        Volatile.Write(ref _current, saved);
        Changed?.Invoke();
        return saved;
    }
    /// <summary>
    /// Only a license that verified is recorded; a stored but refused license does not count as
    /// ever licensed.
    /// </summary>
    private void Noted(ServerLicense license) { if (license.Valid) LicenseRecord.Note(Directory, "chat", _clock()); }

    /// Gives the activation back. The server is told first: the activation stays charged to the license until it is, so giving up while the server cannot be reached would leave a seat used by a machine that no longer runs the server. Without `force` the server has to confirm the activation was removed; with it the local license is removed either way, and a warning is left where the operator will see it. Either way the in-memory license stops being served from the next request on.
    public async Task<ServerLicense> DeactivateAsync(bool force)
    {
        await _busy.WaitAsync();
        try
        {
            var license = ServerLicense.Load(Directory, _identity, _clock());
            if (license.Stored is { } stored)
            {
                using var client = ChatLicensing.Client();
                // Only these two failures can be overridden by force; any other exception
                // propagates and the license file is kept.
                try { await client.DeactivateAsync(stored.ActivationId, stored.ActivationSecret, license.Fingerprint); }
                catch (Exception ex) when (ex is LicenseException or TaskCanceledException)
                {
                    if (!force) throw;
                    Log.Warn("the license server could not be reached to free the activation, so its seat stays used until it is deactivated from the account",
                        ("server", client.Server), ("error", ex.Message));
                }
            }
            // Also deletes the check state, so no check stays scheduled for a license that is
            // gone.
            ServerLicense.Remove(Directory);
            return Replace();
        }
        finally { _busy.Release(); }
    }

    /// Asks the server for this activation again. Makes no decision of its own: the server's answer is what the license becomes.
    public async Task<ServerLicense> RefreshAsync()
    {
        await _busy.WaitAsync();
        try
        {
            var license = ServerLicense.Load(Directory, _identity, _clock());
            // With nothing stored there is nothing to ask; the in-memory license is still brought
            // in line with the disk.
            if (license.Stored is null) return Replace();
            var (_, failure) = await CheckAsync(license);
            // A refusal is not thrown: CheckAsync has already switched to the free license and
            // reports no failure.
            if (failure is not null) throw failure;
            // Current rather than a local value, because CheckAsync has already swapped in the
            // result.
            return Current;
        }
        finally { _busy.Release(); }
    }

    /// The background check. Asks the server only when the check is due, and not at all without a stored license.
    public async Task RunScheduledAsync()
    {
        if (!await _busy.WaitAsync(0)) return; // another license operation is in flight
        try
        {
            var license = ServerLicense.Load(Directory, _identity, _clock());
            // A license removed from the disk takes effect here, and its stale schedule is deleted
            // with it.
            if (license.Stored is null) { LicenseCheckState.Delete(Directory); Swap(license); return; }
            // The flag lives only in memory, so each process start allows one more check for a
            // missing download key.
            if ((license.DownloadKey is not null || _askedForKey) && !LicenseCheckState.Read(Directory).IsDue(_clock()))
            {
                Swap(license);
                return;
            }
            // a license stored without the download key gets one check that asks for it, this once, whatever the clock says
            _askedForKey = true;
            var (_, failure) = await CheckAsync(license);
            if (failure is not null)
                Log.Warn(license.Valid
                    ? $"the license server could not be reached; this license stays in force until {license.Payload!.Expiry:yyyy-MM-dd HH:mm} UTC"
                    : "the license server could not be reached; the free license applies until the license can be renewed", ("error", failure.Message));
        }
        catch (Exception ex) { Log.Error("the license check failed", ("error", ex.Message)); }
        finally { _busy.Release(); }
    }

    /// Sends the activation to the server and records the answer, whatever it is: a new signed version, a refusal of the activation itself, or another failure. The second value is the failure to report — a failed check does not end the license already held; an activation that is no longer recognised does, and what takes its place is the free license. The caller holds the license lock.
    private async Task<(ServerLicense License, LicenseException? Failure)> CheckAsync(ServerLicense license)
    {
        // Callers only get here with a stored activation.
        var stored = license.Stored!;
        var now = _clock();
        var attempt = LicenseCheckState.Read(Directory);
        try
        {
            using var client = ChatLicensing.Client();
            var reply = await client.StatusAsync(stored.ActivationId, stored.ActivationSecret, license.Fingerprint);
            // Read before the call, so a failure keeps LastSuccess from the last good check and
            // only moves LastAttempt and Due.
            var saved = license.Save(Directory, client.Server, reply, now); // throws if the reply does not verify: the current license is kept, as before
            (attempt with { LastAttempt = now, LastSuccess = now, Due = LicenseSchedule.NextCheck(true, saved.Payload!.Expiry, now) }).Write(Directory);
            Log.Info("license renewed", ("until", $"{saved.Payload!.Expiry:yyyy-MM-dd HH:mm} UTC"));
            Swap(saved);
            return (saved, null);
        }
        catch (LicenseException ex) when (LicenseSchedule.IsRefusal(ex.Code))
        {
            // A refusal ends the activation: the file and the schedule are removed, and Replace
            // loads the free license.
            ServerLicense.Remove(Directory);
            Log.Warn("the license server no longer licenses this server: the free license is in force from now on", ("reason", ex.Message));
            return (Replace(), null);
        }
        catch (LicenseException ex)
        {
            (attempt with { LastAttempt = now, Due = LicenseSchedule.NextAfterFailure(license.Payload?.Expiry, now) }).Write(Directory);
            // The license was loaded before the call, so its Valid reflects that moment; a failure
            // alone never withdraws it.
            Swap(license);
            return (license, ex);
        }
    }

    private ServerLicense Replace()
    {
        var license = ServerLicense.Load(Directory, _identity, _clock());
        Swap(license);
        return license;
    }

    private void Swap(ServerLicense license)
    {
        // One reference read and one reference write: a reader of Current sees either the old or
        // the new license, never a mix.
        var previous = Volatile.Read(ref _current);
        Volatile.Write(ref _current, license);
        Noted(license);
        // notify only when the license actually changed
        if (previous.Valid != license.Valid || previous.Entitlements != license.Entitlements || previous.Payload?.ActivationId != license.Payload?.ActivationId)
        {
            Log.Info("license changed", ("tier", license.Entitlements.Tier), ("agents", license.Entitlements.Agents), ("reason", license.Reason));
            Changed?.Invoke();
        }
    }

    /// What is reported about the license: the tier, whether it still runs, how many agents it allows, which features it enables, and when it expires.
    public JsonObject SummaryJson(int agentsInUse)
    {
        // Read once, so every field comes from the same license even if a check swaps it
        // meanwhile.
        var license = Current;
        var entitlements = license.Entitlements;
        return new JsonObject
        {
            ["tier"] = entitlements.Tier,
            ["tierName"] = entitlements.TierName,
            ["valid"] = license.Valid,
            ["agents"] = entitlements.Agents,
            ["agentsInUse"] = agentsInUse,
            ["features"] = entitlements.FeaturesJson(),
            ["expiresAt"] = license.Payload?.LicenseExpiresAt?.ToUnixTimeMilliseconds(),
        };
    }

    /// The same plus what an administrator needs: whether a license is stored, why it is not used, the licensee, when the license was issued and has to be renewed, which server supplied it, when the last successful check was and when the next one is due.
    public JsonObject DetailsJson(int agentsInUse)
    {
        var license = Current;
        var json = SummaryJson(agentsInUse);
        var check = LicenseCheckState.Read(Directory);
        json["licensed"] = license.Licensed;
        json["reason"] = license.Reason;
        json["licensee"] = license.Payload?.Licensee;
        // Falls back to the stored id, so a license that no longer verifies still shows which
        // activation it belongs to.
        json["activationId"] = license.Payload?.ActivationId ?? license.Stored?.ActivationId;
        json["issuedAt"] = license.Payload?.IssuedAt.ToUnixTimeMilliseconds();
        json["renewBy"] = license.Payload?.Expiry.ToUnixTimeMilliseconds();
        json["server"] = license.Stored?.Server;
        json["lastCheck"] = check.LastSuccess?.ToUnixTimeMilliseconds();
        // No check is ever scheduled without a stored license, so any leftover due date is hidden.
        json["nextCheck"] = license.Licensed ? check.Due?.ToUnixTimeMilliseconds() : null;
        json["entered"] = LicenseRecord.Seen(Directory);
        return json;
    }
}

/// An activation the license server gave back, kept until it is taken.
internal sealed record Activation(string Server, LicenseReply Reply);
