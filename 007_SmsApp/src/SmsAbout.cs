using Sms.Licensing;
using Welradex.About;
using Welradex.Licensing;

namespace Sms.App;

// What Welradex SMS is - its version, the license on this computer and what it buys, the License Agreement it is
// used under - as the one About window every Welradex app shares shows it; and the license window, which also
// asks for a key the first time the program starts.
internal sealed class SmsAbout(AppServices services, Func<IWin32Window, Task<string>> checkForUpdates) : IAboutHost
{
    public const string KeyPrefix = "SMS-";

    public ProductInfo Product => Products.Get(SmsLicensing.Product);

    public string Version => SmsLicensing.Version;

    /// <summary>
    /// The build day is kept as that calendar day in local time, so the About window shows the same
    /// date wherever it is read.
    /// </summary>
    public DateTimeOffset? Built => Release.BuildDay(Version) is { } day
        ? new DateTimeOffset(DateTime.SpecifyKind(day.UtcDateTime.Date, DateTimeKind.Local))
        : null;

    public string Details => "Data folder: " + services.Directory;

    public IReadOnlyList<AboutDocument> Documents { get; } =
    [
        new(LicenseAgreement.Text.Title, () => LicenseAgreement.Text.ToPlainText()),
        new("Third-party notices", () => LicenseAgreement.ThirdParty.ToPlainText()),
    ];

    public AboutLicense License()
    {
        LicenseManager manager = services.License;
        AppLicense current = manager.Current;
        SmsEntitlements entitlements = current.Entitlements;
        LicensePayload? signed = current.Signed;
        LicensedNumbers numbers = services.Licensed;
        // The check state is only read for an activated license; otherwise the last and next check
        // are left empty.
        LicenseCheckState? checkState = current.Licensed ? manager.CheckState : null;
        // The first that holds is shown: an end date, then an updates-until date for a license that
        // is kept, then the renewing kind. No signed license, no line.
        string? term =
            signed is null ? null :
            signed.LicenseExpiresAt is { } ends ? "Ends " + Day(ends) :
            signed.UpdatesUntil is { } until ? "Yours to keep; updates until " + Day(until) :
            "Renews by itself while it is in good standing";
        var covers = new List<string>
        {
            entitlements.NumbersUnlimited
                ? $"Any number of phone numbers ({numbers.Numbers.Count} chosen)"
                : $"{entitlements.Numbers} phone number{(entitlements.Numbers == 1 ? "" : "s")} in service ({numbers.Numbers.Count} chosen)",
            entitlements.Countries ? "Blocking by country" : "Blocking by country: with a paid license",
        };
        // Three cases: activated but not in force, activated and in force (no trouble), and not
        // activated; for the last, whether a license was ever seen here decides what the next start does.
        string? trouble =
            current.Licensed && !current.Valid ? "The activated license is not in force: " + current.Explain() + ". The free license applies." :
            current.Licensed ? null :
            LicenseRecord.Seen(manager.Directory) ? "No license is activated on this computer: it runs as the free edition." :
            "No license is activated on this computer: the next start asks for one.";
        return new AboutLicense(current.Licensed, current.Valid ? entitlements.TierName : "Free", "Welradex SMS on this computer",
            signed?.Licensee, null, term, covers, checkState?.LastSuccess, checkState?.Due, trouble);
    }

    public bool ChangeKey(IWin32Window owner)
    {
        using var window = Activation(services.License, first: false);
        return window.ShowDialog(owner) == DialogResult.OK;
    }

    public async Task<string?> CheckLicenseAsync()
    {
        try { await services.License.RefreshAsync(); }
        catch (LicenseException failure) { throw new LicenseException(failure.Code, Words(failure)); }
        return services.License.Current.Valid
            ? "The license was renewed."
            : "The license server no longer licenses this computer: the free license applies.";
    }

    public string DeactivateQuestion =>
        "Give the license back? Its seat can then be used on another computer, and this one asks for a license the " +
        "next time it starts. The account, the messages and the blocking stay where they are.";

    public async Task<string?> DeactivateAsync()
    {
        try { await services.License.DeactivateAsync(); }
        catch (LicenseException failure) { throw new LicenseException(failure.Code, Words(failure)); }
        return "The license was given back. The next start asks for a license.";
    }

    public bool AutomaticUpdates
    {
        get => services.Settings.AutomaticUpdates;
        set => services.Save(services.Settings with { AutomaticUpdates = value });
    }

    public string? UpdateStatus
    {
        get
        {
            // An update already installed and waiting for a restart is told before the one that was
            // moved to in this run.
            if (services.Updates.Installed is { } pending)
                return $"Version {pending} is installed and starts with the next launch.";
            // The "updated from" line is left out while updates are stalled.
            return services.Updates.UpdatedFrom is { } previous && !services.Updates.Stalled
                ? $"Updated to version {SmsLicensing.Version} (from {previous})."
                : null;
        }
    }

    public async Task<string?> CheckForUpdatesAsync(IWin32Window owner) => await checkForUpdates(owner);

    /// <summary>The license window on its own: the one About opens, and at the start of the program, when no key is held.</summary>
    public static ActivationWindow Activation(LicenseManager license, bool first) =>
        new(Products.Get(SmsLicensing.Product), KeyPrefix,
            new AboutDocument(LicenseAgreement.Text.Title, () => LicenseAgreement.Text.ToPlainText()),
            LicenseAgreement.IsAccepted(license.Directory),
            async (email, key, cancel) =>
            {
                // "window" and the Windows user name go with the activation; the computer goes by its
                // own name.
                try { await license.ActivateAsync(email, key, "", Environment.UserName, "window", cancel); }
                catch (LicenseException failure) { throw new LicenseException(failure.Code, Words(failure)); }
            },
            first: first);

    // The license's own words for a failure, and what can be done about it.
    private static string Words(LicenseException ex) =>
        ex.Message + (SmsLicensing.Advice(ex.Code) is { } advice ? " " + advice : "");

    /// <summary>
    /// The day is shown in local time and with the month spelled out, such as "March 4, 2025".
    /// </summary>
    private static string Day(DateTimeOffset time) => time.ToLocalTime().ToString("MMMM d, yyyy");
}
