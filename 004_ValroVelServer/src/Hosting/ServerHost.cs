using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValroVel.Server.Chat;
using ValroVel.Server.Configuration;
using ValroVel.Server.Design;
using ValroVel.Server.Licensing;
using ValroVel.Server.Net;
using ValroVel.Server.Storage;
using ValroVel.Server.Support;
using Welradex.Licensing;
using Welradex.Settings;

namespace ValroVel.Server.Hosting;

/// <summary>The server running: storage, gateway, chat interface and HTTP server,
/// with live configuration changes and a timer that keeps the data in check.</summary>
internal sealed class ServerHost : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop;
    private Welradex.Settings.ReloadListener? _reloads;
    private readonly HttpServer _server;
    private readonly Endpoints _endpoints;
    private readonly Action<ServerConfig>? _logging;
    private readonly Task _serving;
    private readonly Task _housekeeping;
    private Task _updating = Task.CompletedTask;
    private TlsCertificates? _tls;

    /// <summary>The file, next to the database, where what the dashboard has added or changed in
    /// the server's settings is written, for "chat --settings".</summary>
    public const string MirrorFile = "dashboard-settings.json";

    private ServerHost(Store store, Hub hub, AgentApi api, Endpoints endpoints, HttpServer server,
                       TlsCertificates? tls, Action<ServerConfig>? logging, CancellationTokenSource stop)
    {
        Store = store;
        Hub = hub;
        Api = api;
        _endpoints = endpoints;
        _server = server;
        _tls = tls;
        _logging = logging;
        _stop = stop;
        // Store, Hub and Api are assigned above because the housekeeping loop started here reads
        // them.
        _serving = server.RunAsync(stop.Token);
        _housekeeping = HousekeepingAsync(stop.Token);
    }

    /// <summary>Read programmatically, but there is no changing it from there: a change ends
    /// in <see cref="ApplyAsync"/>.</summary>
    public ServerConfig Config => Hub.Config;
    public Store Store { get; }
    public Hub Hub { get; }
    public AgentApi Api { get; }

    public int OpenConnections => _server.OpenConnections;
    public IReadOnlyList<IPEndPoint> Listening => _server.Listening;

    /// <summary>The endpoints the server listens on for agents.</summary>
    public IReadOnlyList<IPEndPoint> ListeningForAgents => _server.ListeningForAgents;

    /// <summary>Where "chat --reload" leaves its request, next to the database.</summary>
    public string ReloadStateFile =>
        Path.Combine(Path.GetDirectoryName(Store.Path)!, "reload.state");

    /// <summary>Checks the license, opens the database and starts the chat hub, the SMS gateway,
    /// the update checks, the HTTP server and the reload listener.</summary>
    public static ServerHost Start(
        ServerConfig config, CancellationToken stopping, IMachineIdentitySource? identity = null,
        Action<ServerConfig>? logging = null, TimeSpan? reloadInterval = null,
        UpdatesHost? updates = null)
    {
        var licenseDir = Path.GetDirectoryName(Path.GetFullPath(config.DatabasePath))!;
        LicenseRequired.Check(licenseDir, identity ?? ChatLicensing.ReadMachine(), DateTimeOffset.UtcNow);

        Sqlite.Initialise();
        var store = Store.Open(config.DatabasePath);
        try
        {
            Log.Info("database open", ("path", store.Path), ("sqlite", Sqlite.Version), ("library", Sqlite.LoadedFrom));

            var before = config;
            config = WithDashboard(config, store);
            // Logging is reconfigured only when the dashboard's stored values altered a log
            // setting.
            if (logging != null && (config.LogFile != before.LogFile || config.LogFormat != before.LogFormat ||
                                    config.LogLevel != before.LogLevel))
            {
                logging(config);
            }

            var directory = Path.GetDirectoryName(store.Path)!;
            if (store.CountAgents() == 0)
            {
                Log.Warn("first-run setup: there is no agent yet. Open the dashboard and enter the setup code, " +
                         "or add an administrator with \"chat --add-agent admin --admin\"",
                         ("dashboard", config.DashboardUrl), ("setup_code", SetupCode.Get(directory)),
                         ("shown_by", "chat --server-status"));
            }
            else
            {
                // Once an agent exists, the first-run setup code is cleared.
                SetupCode.Clear(directory);
            }

            var license = new LicenseManager(Path.GetDirectoryName(store.Path)!, identity);
            LogLicense(license);

            // Cancelled by the caller's token or by DisposeAsync, whichever comes first.
            var stop = CancellationTokenSource.CreateLinkedTokenSource(stopping);
            var design = new DesignService(store, config.WidgetConnect, () => license.Entitlements);
            var hub = new Hub(config, store, design, license);
            hub.Start(stop.Token);
            hub.Gateway = new SmsGateway(hub, SmsSettings.ImportFromConfig(store, config));
            if (hub.Sms != null)
            {
                Log.Info("sms enabled", ("from", hub.Sms.Settings.From ?? hub.Sms.Settings.MessagingServiceSid),
                    ("webhook", $"{config.PublicBase}/twilio/sms"));
            }
            else if (hub.Gateway.Settings.Enabled && !license.Entitlements.Sms)
            {
                Log.Warn("sms is set up, but the free license does not include it: it works with a Chat subscription");
            }

            // A license change is applied to the hub under its lock
            license.Changed += () =>
            {
                // Run off the event's thread so the raiser does not wait on the hub lock. Failures
                // are logged, since nothing awaits this task.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await hub.Locked(hub.LicenseChanged);
                    }
                    catch (Exception error)
                    {
                        Log.Error("applying a license change failed", ("error", error.ToString()));
                    }
                });
            };

            // Update checks, with the license's download key; a change is passed on to the agents
            hub.Updates = new ServerUpdates(store, updates ?? new UpdatesHost(), () => license.Current.DownloadKey, stop.Token);
            hub.Updates.Changed += () =>
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await hub.Locked(hub.ServerChanged);
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        Log.Error("telling the agents of an update failed", ("error", error.Message));
                    }
                });
            };

            var api = new AgentApi(hub);
            var endpoints = new Endpoints(hub, api, stop.Token);
            var tls = config.TlsEnabled
                ? new TlsCertificates(config.TlsCertificate, config.TlsKey, config.TlsPfx, config.TlsPfxPassword)
                : null;
            WarnWithoutTls(config, tls);

            var server = new HttpServer(config, tls, endpoints.HandleAsync, endpoints.Priority);
            server.Start();
            var host = new ServerHost(store, hub, api, endpoints, server, tls, logging, stop);
            // Set only once the host exists, because the callback is a method of the host.
            hub.ChangeSettings = host.ChangeSettingsAsync;

            // Started after the host is built, since ReloadAsync reads Config and Store.
            host._reloads = new ReloadListener(new ChatSettings(ChatSettings.DatabaseFor(config.SourcePath)),
                host.ReloadStateFile, host.ReloadAsync,
                (message, error) =>
                {
                    if (error == null)
                    {
                        Log.Info(message);
                    }
                    else
                    {
                        Log.Warn(message);
                    }
                },
                reloadInterval);
            host._reloads.Start(stop.Token);
            host._updating = hub.Updates.RunAsync();

            return host;
        }
        catch
        {
            // Only the store is released here; the exception still reaches the caller.
            store.Dispose();
            throw;
        }
    }

    /// <summary>Warns when the server listens on more than the loopback interface without TLS.</summary>
    private static void WarnWithoutTls(ServerConfig config, TlsCertificates? tls)
    {
        // Warns only when some endpoint is not loopback; with no endpoints there is no warning.
        if (tls == null && config.AllListen.Any(endpoint => !IPAddress.IsLoopback(endpoint.Address)))
        {
            Log.Warn("no TLS: put a reverse proxy with TLS in front of this server (see DEPLOY.md), " +
                     "or set tls.certificate and tls.key");
        }
    }

    private static void LogLicense(LicenseManager license)
    {
        var current = license.Current;
        var entitlements = current.Entitlements;
        if (current.Valid)
        {
            Log.Info("license", ("tier", entitlements.Tier), ("agents",
                entitlements.AgentsUnlimited ? "unlimited" : entitlements.Agents.ToString()),
                ("renew by", current.Payload.Expiry.ToString("yyyy-MM-dd HH:mm") + " UTC"));
        }
        else
        {
            Log.Info("license: free (one agent, no SMS, the built-in design) - " +
                     "\"chat --activate\" or a dashboard's About activates a subscription",
                     ("reason", current.Reason));
        }

        if (!LicenseAgreement.IsAccepted(license.Directory))
        {
            Log.Info("the license agreement has not been accepted on this server yet: " +
                     "\"chat --license-agreement\" shows it (https://vendor.example/legal/chat)");
        }
    }

    /// <summary>Every minute revalidates the agents, runs the license's scheduled work, enforces the
    /// seats and closes idle conversations; every hour prunes old data, and every day optimizes
    /// the database.</summary>
    private async Task HousekeepingAsync(CancellationToken stopping)
    {
        // Timed by the wall clock, so a sleeping computer resumes right away
        var nextHourly = DateTime.UtcNow.AddMinutes(1);
        var nextDaily = DateTime.UtcNow.AddHours(1);
        while (!stopping.IsCancellationRequested)
        {
            // Cancellation throws out of this delay, outside the try, and ends the loop. WaitAsync
            // swallows that OperationCanceledException.
            await Task.Delay(TimeSpan.FromMinutes(1), stopping);
            try
            {
                await Api.RevalidateAsync();
                await Hub.License.RunScheduledAsync();
                await Hub.Locked(Hub.EnforceSeats);

                int closed = await Hub.Locked(Hub.AutoClose);
                if (closed > 0)
                {
                    Log.Info("closed idle conversations", ("count", closed));
                }

                if (DateTime.UtcNow >= nextHourly)
                {
                    // The next run is scheduled before the work, so a prune that throws waits an
                    // hour instead of failing again every minute.
                    nextHourly = DateTime.UtcNow.AddHours(1);
                    long now = Clock.Now;
                    // One snapshot, so every prune in this pass uses the same retention even if
                    // ApplyAsync swaps the configuration meanwhile.
                    var retention = Config;
                    int sessions = Store.PruneSessions(now);
                    // A retention of 0 days or fewer keeps that kind of data forever. With 30,
                    // rows older than now minus 30 days go.
                    int activity = retention.ActivityDays > 0 ? Store.PruneActivity(now - Clock.Days(retention.ActivityDays)) : 0;
                    int visitors = retention.VisitorDays > 0 ? Store.PruneVisitors(now - Clock.Days(retention.VisitorDays)) : 0;
                    int audit = retention.AuditDays > 0 ? Store.PruneAudit(now - Clock.Days(retention.AuditDays)) : 0;
                    if (sessions + activity + visitors + audit > 0)
                    {
                        Log.Info("housekeeping", ("sessions", sessions), ("activity", activity),
                            ("visitors", visitors), ("audit", audit));
                    }
                }

                if (DateTime.UtcNow >= nextDaily)
                {
                    nextDaily = DateTime.UtcNow.AddDays(1);
                    Store.Optimize();
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                Log.Error("housekeeping failed", ("error", error.Message));
            }
        }
    }

    // --- Live configuration changes ----------------------------------------------------

    /// <summary>Re-reads the server's settings, merges what the dashboard has stored and applies the
    /// result without a restart.</summary>
    private Task<string> ReloadAsync(CancellationToken cancellation)
    {
        var current = Config;
        return ApplyAsync(WithDashboard(ServerConfig.Load(current.SourcePath, current.FromFile), Store));
    }

    /// <summary>Merges the settings the dashboard has stored into the configuration, and writes
    /// <see cref="MirrorFile"/>.</summary>
    private static ServerConfig WithDashboard(ServerConfig config, Store store)
    {
        var settings = store.GetServerSettings();
        try
        {
            // Keys changed with "chat --settings" after the dashboard changed them are dropped
            // from the stored dashboard settings for good. That drop happens here, during a merge,
            // not only on save.
            var (merged, changes, _) = DashboardSettings.Merge(config, settings);
            if (changes.Count > 0)
            {
                store.ForgetServerSettings(changes);
                Log.Info("settings changed with \"chat --settings\" after the dashboard changed them: " +
                         "the dashboard's change is no longer in force",
                    ("keys", string.Join(", ", changes)));
            }

            config = merged;
        }
        catch (FormatException error)
        {
            Log.Error("the server settings changed in the dashboard do not go with settings.db and are not used",
                ("problem", error.Message));
        }

        // The mirror is written even when the merge failed or changed nothing, so it always
        // reflects what is stored.
        WriteMirror(store);
        return config;
    }

    /// <summary>Applies what the dashboard asked to save, unless <paramref name="refuse"/> turns the
    /// resulting configuration away; only then is it stored and mirrored.</summary>
    /// <param name="changes">The keys the dashboard changed, with their new values.</param>
    /// <param name="refuse">Returns a message when the resulting configuration would not do; the save is
    /// then refused with it.</param>
    /// <returns>What <see cref="ApplyAsync"/> reports.</returns>
    public async Task<string> ChangeSettingsAsync(IReadOnlyDictionary<string, string> changes,
        Func<ServerConfig, string?> refuse)
    {
        long now = Clock.Now;
        var staged = Store.GetServerSettings();
        foreach (var (key, value) in changes)
        {
            // A null value is staged as an empty string. Every key in this save shares one
            // timestamp.
            staged[key] = (value ?? "", now);
        }

        var current = Config;
        // The staged values are merged onto settings freshly read from the source, as a reload
        // would do, so what the dashboard sees refused or applied matches what a later reload
        // gives.
        var next = DashboardSettings.Merge(ServerConfig.Load(current.SourcePath, current.FromFile), staged).Config;
        // Refusal throws before anything is applied or stored.
        if (refuse(next) is string problem)
        {
            throw new InvalidOperationException(problem);
        }

        // The new values are stored and mirrored only after ApplyAsync succeeded. A failed apply,
        // a refusal or a FormatException from Merge leaves the stored settings as they were.
        string outcome = await ApplyAsync(next);
        Store.SetServerSettings(changes, now);
        WriteMirror(Store);
        return outcome;
    }

    /// <summary>Writes <see cref="MirrorFile"/> with what the dashboard has added or changed on
    /// top of what the server has; secret values are shown only as set.</summary>
    private static void WriteMirror(Store store)
    {
        try
        {
            var document = new JsonObject();
            // Ordinal key order keeps the file identical between writes when nothing changed.
            foreach (var entry in store.GetServerSettings().OrderBy(entry => entry.Key, StringComparer.Ordinal))
            {
                var (value, changed) = entry.Value;
                // Keys not listed in the reference count as not secret. An empty secret is written
                // as empty, not "(set)".
                bool secret = DashboardSettings.Reference.FirstOrDefault(item => item.Key == entry.Key)?.Secret == true;
                document[entry.Key] = new JsonObject
                {
                    ["value"] = secret && value.Length > 0 ? "(set)" : value,
                    ["at"] = DateTimeOffset.FromUnixTimeMilliseconds(changed)
                        .ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture)
                };
            }

            File.WriteAllText(Path.Combine(Path.GetDirectoryName(store.Path)!, MirrorFile),
                document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Warn("could not write what the dashboard changed in the settings, for \"chat --settings\"",
                ("error", error.Message));
        }
    }

    public async Task<string> ApplyAsync(ServerConfig next)
    {
        var current = Config;
        // The union of both key sets catches keys that were removed as well as added. A missing
        // key reads as null, so a key present on only one side always counts as changed. Ordinal
        // order keeps the message stable.
        var changed = next.Values.Keys
            .Union(current.Values.Keys)
            .Where(key => next.Values.GetValueOrDefault(key) != current.Values.GetValueOrDefault(key))
            .Order(StringComparer.Ordinal)
            .ToList();
        var notes = new List<string>();

        TlsCertificates? tls;
        try
        {
            // Certificates are rebuilt only when TLS is newly enabled or the certificate settings
            // differ from the loaded ones. Otherwise the loaded set re-reads its files if they
            // changed. Any load error surfaces before anything is applied, so a failure leaves the
            // running configuration untouched.
            if (_tls == null ? next.TlsEnabled :
                !_tls.Matches(next.TlsCertificate, next.TlsKey, next.TlsPfx, next.TlsPfxPassword))
            {
                tls = next.TlsEnabled
                    ? new TlsCertificates(next.TlsCertificate, next.TlsKey, next.TlsPfx, next.TlsPfxPassword)
                    : null;
            }
            else
            {
                tls = _tls;
                if (tls?.Refresh() == true)
                {
                    notes.Add("the TLS certificate files had changed and were read again");
                }
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw new InvalidOperationException("The TLS certificate could not be loaded: " + error.Message, error);
        }

        bool logChanged = next.LogFile != current.LogFile || next.LogFormat != current.LogFormat ||
                          next.LogLevel != current.LogLevel;
        if (next.LogFile != null && next.LogFile != current.LogFile)
        {
            // An unwritable log is not found out at the next entry: the sink silently writes
            // nothing, and the server is left believing it still writes somewhere
            Directory.CreateDirectory(Path.GetDirectoryName(next.LogFile)!);
            // Opening in append mode creates the file or throws here, before any listener,
            // endpoint or hub has been changed.
            new FileStream(next.LogFile, FileMode.Append, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete).Dispose();
        }

        // The listeners are changed only when their own setting is: re-listening would cut the
        // connections that are pending for nothing
        var set = next.AllListen.ToHashSet();
        // Set comparison ignores order and duplicates, so reordering listen addresses does not
        // re-listen.
        if (!set.SetEquals(_server.Listening) || !next.AgentListen.ToHashSet().SetEquals(_server.ListeningForAgents))
        {
            _server.Listen(next.AllListen, next.AgentListen);
        }

        // The order matters: Config reads Hub.Config, so it still returns the old configuration
        // until Hub.Apply below has run.
        _server.Apply(next, tls);
        _tls = tls;
        _endpoints.Apply(next, current);
        Api.Apply(next, current);
        await Hub.Locked(() => Hub.Apply(next));

        if (logChanged)
        {
            _logging?.Invoke(next);
        }

        if (next.TlsEnabled != current.TlsEnabled || !next.AllListen.SequenceEqual(current.AllListen))
        {
            WarnWithoutTls(next, tls);
        }

        // Without stored SMS settings, the gateway follows the configuration's Twilio settings
        if (next.TwilioEnabled && !SmsSettings.Stored(Store) && Hub.Gateway is { } gateway)
        {
            await Hub.Locked(() =>
            {
                gateway.Settings = SmsSettings.ImportFromConfig(Store, next);
                Hub.ServerChanged();
            });
        }

        // When the allowed agents changed, the connected ones are checked again
        if (changed.Contains("agents.allow"))
        {
            await Api.RevalidateAsync();
        }

        if (next.DatabasePath != current.DatabasePath)
        {
            // The store stays open on its current path. The key is reported as a note instead of
            // as applied.
            changed.Remove("database.path");
            notes.Add("database.path is used from the next start (until the server is restarted it goes on with " +
                      $"{Store.Path})");
        }

        // Only warnings new to this configuration are logged, so a reload does not repeat old
        // ones.
        foreach (var warning in next.Warnings.Except(current.Warnings))
        {
            Log.Warn(warning);
        }

        var outcome = changed.Count == 0 ? "no setting had changed" : "applied " + string.Join(", ", changed);
        // For example: "applied agents.allow, log.level; the TLS certificate files had changed and
        // were read again".
        return notes.Count == 0 ? outcome : outcome + "; " + string.Join("; ", notes);
    }

    /// <summary>Waits until the HTTP server and the housekeeping have stopped.</summary>
    public async Task WaitAsync()
    {
        await _serving;
        try
        {
            await _housekeeping;
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the listener, the housekeeping and the update checks together.
        // The reload listener is then disposed before the store, so no reload can run against a
        // closed database.
        _stop.Cancel();
        if (_reloads != null)
        {
            await _reloads.DisposeAsync();
        }

        await WaitAsync();
        await _updating;
        if (Hub.Updates is { } updates)
        {
            await updates.Installation;
        }

        // The requests still being answered end first: they use the storage and the conversations
        for (int i = 0; i < 20 && _server.OpenConnections > 0; i++)
        {
            // CancellationToken.None because _stop is already cancelled.
            await Task.Delay(100, CancellationToken.None);
        }

        // The store is disposed last, after every task that uses it has ended.
        Store.Dispose();
        _stop.Dispose();
    }
}
