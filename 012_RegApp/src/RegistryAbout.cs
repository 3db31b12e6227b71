using Welradex.About;
using Welradex.Licensing;
using Reg.Licensing;

namespace Reg.App;

/// <summary>
/// The <see cref="AboutDialog"/> the main window's Help > About opens.
///
/// <para>
/// It shows the version, the build day, the data folder, who the license
/// is issued to and what for, when it ends, when it was last checked and
/// is due again, and why an activated license is not in force.
/// </para>
/// </summary>
internal sealed class RegistryAbout : IAboutHost
{
    private readonly MainForm form;
    private readonly Func<IWin32Window, Task<string>> checkForUpdates;

    /// <summary>The prefix of a Registry activation key.</summary>
    public const string KeyPrefix = "REG-";

    public RegistryAbout(MainForm form, Func<IWin32Window, Task<string>> checkForUpdates)
    {
        this.form = form;
        this.checkForUpdates = checkForUpdates;

        // Set before any object initializer runs, so an init value for Details replaces this one.
        Details = $"Data folder: {form.DataFolder}";
        Documents =
        [
            new AboutDocument("License agreement",          () => LicenseAgreement.Text.ToPlainText()),
            new AboutDocument("Third-party notices", () => LicenseAgreement.ThirdParty.ToPlainText()),
        ];
    }

    public ProductInfo Product => Welradex.About.Products.Get("registry");

    public string Version => RegistryLicensing.Version;

    /// <summary>
    /// The day the version says, when it does; unset otherwise.
    /// </summary>
    public DateTimeOffset? Built
    {
        get
        {
            DateTimeOffset? day = Release.BuildDay(RegistryLicensing.Version);
            // Keeps the UTC calendar day but labels it local, so the shown day does not move with
            // the time zone: a build at 23:00 UTC on the 4th shows the 4th everywhere.
            return day is { } d ? new DateTimeOffset(DateTime.SpecifyKind(d.UtcDateTime.Date, DateTimeKind.Local)) : null;
        }
    }

    public string? Details { get; init; }

    /// <summary>
    /// Adapts the license outcome before it is shown.
    /// Null means unchanged.
    /// </summary>
    public Func<AboutLicense, AboutLicense>? Shown { get; init; }

    public AboutLicense License()
    {
        LicenseManager license = form.License;
        AppLicense current = license.Current;
        LicensePayload? payload = current.Signed;
        // Check times are shown only for an activated license; otherwise both stay unset.
        LicenseCheckState? check = current.Licensed ? license.CheckState : null;

        // Three cases: activated but not in force gives the reason, nothing activated gives
        // wording that depends on LicenseRecord.Seen, and activated and in force gives no problem.
        string? problem = current.Licensed && !current.Valid
            ? "The activated license is not in force: " + RegistryLicensing.Explain(current) + "."
            : !current.Licensed
                ? LicenseRecord.Seen(license.Directory)
                    ? "No license is activated on this computer: it gets no updates until one is."
                    : "No license is activated on this computer: the next start asks for one."
                : null;

        // Ends goes by precedence: an expiry date wins over an updates-until date, and with
        // neither the license counts as perpetual. It is unset when there is no signed payload.
        AboutLicense about = new(
            current.Licensed,
            Edition: current.Valid ? current.Entitlements.TierName : "Free",
            For: "Welradex Registry on this computer",
            LicensedTo: payload?.Licensee,
            Key: null,
            Term: payload is null
                ? null
                : payload.LicenseExpiresAt is { } ends
                    ? $"Ends {Day(ends)}"
                    : payload.UpdatesUntil is { } until
                        ? $"Yours to keep; updates until {Day(until)}"
                        : "Free, with updates while the license is in good standing",
            Covers: ["Everything Registry does"],
            LastChecked: check?.LastSuccess,
            NextCheck: check?.Due,
            Note: problem);

        // Shown sees the finished record and may replace any part of it, including the problem.
        return Shown is not null ? Shown(about) : about;
    }

    /// <summary>
    /// Change the activation key: the same dialog the first run shows.
    /// </summary>
    public bool ChangeKey(IWin32Window owner)
    {
        using ActivationWindow window = Activation(form.License, first: false);
        // Only OK counts as a change; closing or cancelling returns false.
        return window.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>Contacts the license server; the answer says whether the license was renewed.</summary>
    public async Task<string> CheckLicenseAsync()
    {
        try
        {
            await form.License.RefreshAsync();
        }
        catch (LicenseException ex)
        {
            // Keeps the code so handlers that branch on it behave the same; only the message gains
            // the advice.
            throw new LicenseException(ex.Code, Words(ex));
        }

        // A refresh that succeeds can still leave the computer unlicensed when the server withdrew
        // the license, so this is read again afterwards.
        return form.License.Current.Licensed
            ? "The license was renewed."
            : "The license server no longer licenses this computer: it gets no updates until a license is activated again.";
    }

    /// <summary>
    /// Give the license back.
    /// </summary>
    public async Task<string> DeactivateAsync()
    {
        try
        {
            await form.License.DeactivateAsync();
        }
        catch (LicenseException ex)
        {
            throw new LicenseException(ex.Code, Words(ex));
        }

        return "The license was given back. The next start asks for a license.";
    }

    /// <summary>Whether updates are applied on their own.</summary>
    public bool AutomaticUpdates
    {
        get => form.AutomaticUpdates;
        set => form.AutomaticUpdates = value;
    }

    public string UpdateStatus => form.UpdateStatus;

    /// <summary>The main window does the checking.</summary>
    public Task<string> CheckForUpdatesAsync(IWin32Window owner) => checkForUpdates(owner);

    public IReadOnlyList<AboutDocument> Documents { get; }

    /// <summary>
    /// The first-run activation window, shared with the one this dialog
    /// opens. A failure carries the server's message and its advice.
    /// </summary>
    public static ActivationWindow Activation(LicenseManager license, bool first) =>
        new(
            Welradex.About.Products.Get("registry"),
            KeyPrefix,
            new AboutDocument(LicenseAgreement.Text.Title, () => LicenseAgreement.Text.ToPlainText()),
            accepted: LicenseAgreement.IsAccepted(license.Directory),
            activate: async (email, key, cancel) =>
            {
                try
                {
                    await license.ActivateAsync(email, key,
                        machineName: null,
                        acceptedBy: System.Environment.UserName,
                        acceptedHow: "window",
                        cancel);
                }
                catch (LicenseException ex)
                {
                    throw new LicenseException(ex.Code, Words(ex));
                }
            },
            first);

    /// <summary>
    /// What the server said, and what will fix it: the message alone
    /// leaves the user exactly where they were, and the advice alone
    /// strands them mid-sentence.
    /// </summary>
    private static string Words(LicenseException ex)
    {
        string? advice = RegistryLicensing.Advice(ex.Code);

        // The space is added only when there is advice, so a bare message has no trailing blank.
        return ex.Message + (advice is null ? "" : " " + advice);
    }

    /// <summary>
    /// The day a license runs out, in local time.
    /// </summary>
    private static string Day(DateTimeOffset time) =>
        time.ToLocalTime().ToString("MMMM d, yyyy");
}
