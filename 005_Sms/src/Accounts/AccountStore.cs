using System.Text.Json;
using System.Text.Json.Serialization;
using Sms.Twilio;

namespace Sms.Accounts;

/// <summary>
/// One Twilio number whose messages are picked up.
/// </summary>
/// <param name="Mms">Whether the number takes multimedia messages.</param>
public sealed record ChosenNumber(
    string Number, string Sid, string Name, DateTimeOffset Added, bool Mms = true);

/// <summary>
/// The account as last chosen, kept as account.json: the account and
/// key, the secret protected for this user, and the numbers watched.
/// </summary>
public sealed record SavedAccount
{
    public string AccountSid { get; init; } = "";

    /// <summary>The API key the requests are signed with, when one
    /// has been made for this account. Empty when the account's own SID
    /// and secret are what signs them instead.</summary>
    public string KeySid { get; init; } = "";

    /// <summary>The account's own secret when there is no key, else the
    /// key's secret: only ever the protected form.</summary>
    public string Secret { get; init; } = "";

    public string FriendlyName { get; init; } = "";

    public List<ChosenNumber> Numbers { get; init; } = new();

    /// <summary>
    /// Where received pictures are kept.
    /// </summary>
    public MediaPlace? Pictures { get; init; }

    /// <summary>Whether there is anything here worth signing with.</summary>
    public bool Complete => TwilioCredentials.IsAccountSid(AccountSid) && Secret.Length > 0;

    /// <summary>The numbers oldest first.</summary>
    public IReadOnlyList<ChosenNumber> InOrder =>
        [.. Numbers.OrderBy(n => n.Added)];

    /// <summary>
    /// KeySid empty means no key, and it is passed as null so the account SID signs instead. The
    /// secret is unprotected only here, at the moment it is needed.
    /// </summary>
    public TwilioCredentials Credentials(ISecretProtector protector) =>
        new(AccountSid, KeySid.Length > 0 ? KeySid : null, protector.Unprotect(Secret));
}

/// <summary>Reads and writes the account.json the session uses: the
/// account and key, the secret protected for this user, and the chosen
/// numbers.</summary>
public sealed class AccountStore
{
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    readonly string _directory;

    /// <summary>
    /// Guards the file and the copy handed out.
    /// </summary>
    readonly Lock _gate = new();
    SavedAccount? _account;

    public AccountStore(string directory)
    {
        _directory = directory;
        _account = Read(_directory);
    }

    public string PathName => Path.Combine(_directory, "account.json");

    /// <summary>
    /// The saved account, read once when the store is made and kept in
    /// step with every save and removal.
    /// </summary>
    public SavedAccount? Account
    {
        get
        {
            using (_gate.EnterScope())
                return _account;
        }
    }

    /// <summary>
    /// Fires when the account is saved or removed.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Writes through a moved file, so reading it while it is being
    /// written cannot see a half-empty one.
    /// </summary>
    public void Save(SavedAccount account)
    {
        using (_gate.EnterScope())
        {
            Directory.CreateDirectory(_directory);
            var staging = PathName + ".new";
            // Written to a side file and then moved over account.json, so a reader sees either the
            // old whole file or the new one.
            File.WriteAllText(staging, JsonSerializer.Serialize(account, Json));
            File.Move(staging, PathName, overwrite: true);
            // The cached copy changes only after the move succeeds, so a failed save keeps the
            // previous account.
            _account = account;
        }
        // Raised outside the lock so handlers can read Account without blocking.
        Changed?.Invoke();
    }

    /// <summary>
    /// Deleting the file is how the account is forgotten: nothing on
    /// Twilio's side is touched.
    /// </summary>
    public void Remove()
    {
        using (_gate.EnterScope())
        {
            // File.Delete on a missing file does not throw, so removing twice is harmless.
            File.Delete(PathName);
            _account = null;
        }
        Changed?.Invoke();
    }

    static SavedAccount? Read(string directory)
    {
        var path = Path.Combine(directory, "account.json");
        try
        {
            // A file holding JSON null gives null, the same as no account.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<SavedAccount>(File.ReadAllText(path), Json)
                : null;
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            // Treated as no account at all, rather than partly read.
            return null;
        }
    }
}

/// <summary>
/// Protects and unprotects the stored secret. Taken as an interface so
/// each host can supply its own.
/// </summary>
public interface ISecretProtector
{
    string Protect(string secret);
    string Unprotect(string protectedSecret);
}
