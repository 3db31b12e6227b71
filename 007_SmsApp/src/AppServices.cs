using Sms.Accounts;
using Sms.Blocking;
using Sms.Licensing;
using Sms.Messages;
using Sms.Phones;
using Sms.Syncing;
using Sms.Twilio;
using Sms.Updating;

namespace Sms.App;

/// <summary>What every window shares: the account, the messages and what is kept with them, the blocking,
/// the settings, the licence, the sync with Twilio and the log of the program. Holds no window.</summary>
internal sealed class AppServices : IDisposable
{
    private readonly Lock _logGate = new();
    private readonly Uri? _twilioApi;

    /// <param name="twilioApi">Twilio's API root, where it is not Twilio's own (a stand-in's).</param>
    public AppServices(string directory, Uri? twilioApi = null, string? updatedFrom = null)
    {
        Directory = directory;
        System.IO.Directory.CreateDirectory(directory);
        _twilioApi = twilioApi;

        Settings = AppSettings.Load(directory);
        Accounts = new AccountStore(directory);
        Messages = new MessageStore(directory);
        Contacts = new ContactBook(directory);
        Media = new MediaCache(directory);
        Blocking = new BlockList(directory);
        Secrets = new DpapiSecretProtector();

        // Log is a method of this object; it needs only Directory, which is already set.
        License = new LicenseManager(directory, Log);
        Updates = SmsUpdates.For(License, updatedFrom, Log);
        Sync = new MessageSync(Accounts, Messages, Blocking, () => License.Entitlements, () => Settings,
            account => Twilio(account.Credentials(Secrets)), Media);
    }

    public string Directory { get; }

    /// <summary>The preferences — changed in <see cref="Save"/>.</summary>
    public AppSettings Settings { get; private set; }

    /// <summary>Raised after the preferences were changed.</summary>
    public event Action? SettingsChanged;

    public AccountStore Accounts { get; }

    public MessageStore Messages { get; }

    public ContactBook Contacts { get; }

    /// <summary>The pictures of the messages, as kept on this computer.</summary>
    public MediaCache Media { get; }

    public BlockList Blocking { get; }

    public ISecretProtector Secrets { get; }

    public LicenseManager License { get; }

    /// <summary>The account's numbers, and which of them the licence keeps in service.</summary>
    public LicensedNumbers Licensed => new(License.Entitlements, Accounts.Account?.Numbers ?? []);

    /// <summary>The downloads of new versions of the program.</summary>
    public SmsUpdates Updates { get; }

    /// <summary>The rounds with Twilio, and the sending, fetching and deleting that go through them.</summary>
    public MessageSync Sync { get; }

    /// <summary>
    /// The calling code a number written without one is taken in: the first one the account's numbers
    /// reveal, in its own order; with no account or none recognised, "1".
    /// </summary>
    public string DefaultCallingCode =>
        Accounts.Account?.InOrder.Select(n => Countries.CallingCodeOf(n.Number)).FirstOrDefault(c => c is not null) ?? "1";

    /// <summary>A client of Twilio signed in with <paramref name="credentials"/>, at the API root this run was given.</summary>
    public TwilioClient Twilio(TwilioCredentials credentials) =>
        new(credentials, null, _twilioApi, "Welradex-SMS/" + SmsLicensing.Version);

    /// <summary>Changed from an open window — taken in effect at once and saved, so that it is kept after
    /// the run as well.</summary>
    public void Save(AppSettings settings)
    {
        // The new settings take effect even if they could not be written to disk.
        Settings = settings;
        try
        {
            settings.Save(Directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log("the settings could not be saved: " + ex.Message);
        }

        // Every window takes the change at once.
        SettingsChanged?.Invoke();
    }

    /// <summary>
    /// Forgets messages on this computer, with their pictures; the Twilio account keeps them.
    /// </summary>
    public void DeleteHere(IEnumerable<StoredMessage> messages)
    {
        var gone = messages.ToList();
        Messages.Delete(gone);
        foreach (var message in gone) Media.Delete(message.Sid);
    }

    /// <summary>A plain log file; a failure to write it is ignored.</summary>
    public void Log(string message)
    {
        try
        {
            // The lock keeps the size check, the move and the append together, so two threads
            // cannot move the file twice or write into the moved one.
            lock (_logGate)
            {
                string folder = DataDirectory.Logs(Directory);
                System.IO.Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "sms.log");

                // One copy is kept of the running log, so that it never grows without limit.
                if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024)
                    File.Move(path, path + ".1", overwrite: true);

                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        Sync.Dispose();
        Updates.Dispose();
    }
}
