using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Welradex.About;

/// <summary>
/// Everything the About window needs to know about the app it is in: its name, version and
/// licence, and what its updater, licence store and documents are.
/// </summary>
public interface IAboutHost
{
    /// <summary>The product being described.</summary>
    ProductInfo Product { get; }

    /// <summary>The app's own version string, shown beside the product name.</summary>
    string Version { get; }

    /// <summary>When this build was made, or null when the app doesn't say.</summary>
    DateTimeOffset? Built { get; }

    /// <summary>More lines for the top of the window. Empty to say nothing.</summary>
    string Details { get; }

    /// <summary>The licence as it stands.</summary>
    AboutLicense License();

    /// <summary>
    /// Lets the user change the licence key, shown over <paramref name="owner"/>.
    /// </summary>
    bool ChangeKey(IWin32Window owner);

    /// <summary>
    /// Checks the server for the licence now. Answers with a line to show in place of the
    /// result, or null when there is nothing to say about it.
    /// </summary>
    Task<string?> CheckLicenseAsync();

    /// <summary>
    /// Clears out this machine's activation and the licence stored with it. Answers with a line
    /// to show in place of the result, or null when it has nothing to say.
    /// </summary>
    Task<string?> DeactivateAsync();

    /// <summary>Whether the app checks for updates on its own.</summary>
    bool AutomaticUpdates { get; set; }

    /// <summary>Whatever the updater last reported, or null when it has said nothing at all.</summary>
    string? UpdateStatus { get; }

    /// <summary>
    /// Checks for a newer build now, and answers with what its status should read afterwards.
    /// </summary>
    Task<string?> CheckForUpdatesAsync(IWin32Window owner);

    /// <summary>The app's own explanations of itself, beyond what the About window already says.</summary>
    IReadOnlyList<AboutDocument> Documents { get; }

    /// <summary>Whether the licence can be swapped for another one, as opposed to a host that has nothing else to offer.</summary>
    public bool CanChangeLicense => true;

    /// <summary>The confirmation asked before taking this machine's licence away.</summary>
    public string DeactivateQuestion => "Give the license back? Its seat can then be used on another computer, and this one asks for a license the next time it starts.";

    /// <summary>Whether there are updates to check for at all.</summary>
    public bool Updates => true;
}

/// <summary>One of the app's own documents.</summary>
public sealed record AboutDocument(string Title, Func<string?> Text);

/// <summary>
/// The licence as the About window and its host share it: whether the app works, who it is
/// licensed to, and the details behind both.
/// </summary>
public sealed record AboutLicense(bool Activated, string Edition, string For, string? LicensedTo = null, string? Key = null, string? Term = null, IReadOnlyList<string>? Covers = null, DateTimeOffset? LastChecked = null, DateTimeOffset? NextCheck = null, string? Note = null);
