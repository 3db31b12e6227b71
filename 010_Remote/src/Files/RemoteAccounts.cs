using System.Globalization;

namespace Remote.Files;

/// <summary>A user or group on the server.</summary>
public sealed record RemoteAccount(string Name, uint Id);

/// <summary>The accounts on the server: <c>/etc/passwd</c> and <c>/etc/group</c>.</summary>
/// <remarks>
/// The ids the server reports are numbers, so a rule is written with numbers too:
/// "user:1234:r--", "group:100:rw-".
/// </remarks>
public sealed record RemoteAccounts(IReadOnlyList<RemoteAccount> Users, IReadOnlyList<RemoteAccount> Groups)
{
    /// <summary>No accounts are known.</summary>
    public static RemoteAccounts None { get; } = new([], []);

    /// <summary>Whether any user was read.</summary>
    public bool Known => Users.Count > 0;

    /// <summary>Whether a user has that name, or that id when a number is given.</summary>
    public bool HasUser(string name) => Has(Users, name);

    /// <summary>Whether a group has that name, or that id when a number is given.</summary>
    public bool HasGroup(string name) => Has(Groups, name);

    /// <summary>
    /// A name that is all digits also matches by id, so "1234" finds the account with id 1234 even
    /// if none is named so.
    /// </summary>
    private static bool Has(IReadOnlyList<RemoteAccount> accounts, string name) =>
        accounts.Any(a => a.Name == name)
        || uint.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && accounts.Any(a => a.Id == id);

    /// <summary>The id a name stands for, so a rule is written the way the server reads it back.</summary>
    internal static string Number(IReadOnlyList<RemoteAccount> accounts, string name)
    {
        var account = accounts.FirstOrDefault(a => a.Name == name);
        // A name no account has is returned unchanged, so numbers and unknown names pass through.
        return account is null ? name : account.Id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The accounts in <c>/etc/passwd</c> or <c>/etc/group</c>: "name:password:id:...", one per line.
    /// Lines that do not say so – the NIS pointers, comments – are left out.
    /// Two lines with the same name are one account: the first one counts.
    /// </summary>
    public static IReadOnlyList<RemoteAccount> Parse(string text)
    {
        var found = new Dictionary<string, RemoteAccount>(StringComparer.Ordinal);
        foreach (var line in text.Split('\n'))
        {
            // Trim also drops the carriage return of Windows line endings.
            var fields = line.Trim().Split(':');
            // passwd holds seven fields, group four; the id is the third in both.
            if (fields.Length < 3 || fields[0].Length == 0 || fields[0][0] is '#' or '+' or '-')
                continue;
            // A line whose id is not a plain unsigned number, such as a negative one, is skipped.
            if (uint.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                found.TryAdd(fields[0], new RemoteAccount(fields[0], id));
        }
        var accounts = new List<RemoteAccount>();
        // Sorted by name ignoring case, so lists show in a steady order.
        accounts.AddRange(found.Values.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase));
        return accounts.AsReadOnly();
    }
}
