using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Remote.Mac;

/// <summary>
/// Holds the key the saved passwords are sealed with, as a generic password item in the login
/// Keychain.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class Keychain
{
    private const string Library = "/System/Library/Frameworks/Security.framework/Security";

    /// <summary>The name the key is stored under.</summary>
    private const string Service = "Welradex Remote";

    private const string Account = "saved passwords";

    private const int Success = 0;
    private const int ItemNotFound = -25300;
    private const int DuplicateItem = -25299;

    /// <summary>The size of the key, in bytes.</summary>
    public const int KeySize = 0x20;

    /// <summary>
    /// The key the saved passwords are sealed with.
    ///
    /// If the Keychain holds none, a new random key is created and stored. If storing it fails
    /// because an item already exists, the key is looked up once more.
    /// </summary>
    public static byte[] ProgramKey()
    {
        // Two passes cover a lost race: another process may store the item between the failed read
        // and the add, so the add reports a duplicate and the second pass reads what it stored.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var (status, current) = Read();

            switch (status)
            {
                case Success:
                    // A stored item of any other length is refused rather than used or replaced,
                    // so a foreign item under the same service and account is never overwritten.
                    return current is { Length: KeySize }
                        ? current
                        : throw new InvalidOperationException(
                            "The Keychain item \"Welradex Remote\" is not the key this program saves passwords with; remove it in Keychain Access, and enter the passwords again.");

                // Only a missing item leads to creating a key; any other read status ends in an
                // error.
                case ItemNotFound:
                    break;

                default:
                    throw Refused("give", status);
            }

            var fresh = RandomNumberGenerator.GetBytes(KeySize);

            // The status is reused so that a failure to add reports the add's own code.
            switch (status = Add(fresh))
            {
                case Success:
                    return fresh;

                case DuplicateItem:
                    continue;

                default:
                    throw Refused("keep", status);
            }
        }

        // Reached only when both adds found a duplicate yet neither read found the item.
        throw Refused("give", DuplicateItem);
    }

    /// <summary>The message for a Keychain that will not part with the key, or will not keep it.</summary>
    private static InvalidOperationException Refused(string what, int status) =>
        new($"The Keychain would not {what} the key the saved passwords are sealed with (Security error {status}); is the login keychain unlocked, and was this program allowed to use it?");

    /// <summary>
    /// Returns the status together with the bytes; the bytes are null unless the status is success.
    /// </summary>
    private static (int Status, byte[]? Data) Read()
    {
        var service = CoreFoundation.String(Service);
        var account = CoreFoundation.String(Account);

        // Asks for one generic password item by service and account, returning its data.
        var lookup = CoreFoundation.Dictionary((Constant("kSecClass"), Constant("kSecClassGenericPassword")), (Constant("kSecAttrService"), service), (Constant("kSecAttrAccount"), account), (Constant("kSecReturnData"), CoreFoundation.True), (Constant("kSecMatchLimit"), Constant("kSecMatchLimitOne")));

        try
        {
            var status = SecItemCopyMatching(lookup, out var match);

            try
            {
                return (status, status == Success ? CoreFoundation.ReadData(match) : null);
            }
            finally
            {
                // Released whatever the status, after the bytes have been copied out.
                CoreFoundation.Release(match);
            }
        }
        finally
        {
            // Every value created for the query is released, whether the lookup succeeded or
            // threw.
            CoreFoundation.Release(lookup);
            CoreFoundation.Release(service);
            CoreFoundation.Release(account);
        }
    }

    /// <summary>
    /// Stores the key as a generic password item with a label, under the service and account
    /// it is read from.
    /// </summary>
    private static int Add(byte[] key)
    {
        var service = CoreFoundation.String(Service);
        var account = CoreFoundation.String(Account);
        var label = CoreFoundation.String(Service);

        var data = CoreFoundation.Data(key);

        var properties = CoreFoundation.Dictionary((Constant("kSecClass"), Constant("kSecClassGenericPassword")), (Constant("kSecAttrService"), service), (Constant("kSecAttrAccount"), account), (Constant("kSecAttrLabel"), label), (Constant("kSecValueData"), data));

        try
        {
            // No result is asked for; the status alone says whether the item was stored.
            return SecItemAdd(properties, Success);
        }
        finally
        {
            CoreFoundation.Release(properties);
            CoreFoundation.Release(service);
            CoreFoundation.Release(account);
            CoreFoundation.Release(label);
            CoreFoundation.Release(data);
        }
    }

    [DllImport(Library, ExactSpelling = true)]
    private static extern int SecItemAdd(nint attributes, nint result);

    [DllImport(Library, ExactSpelling = true)]
    private static extern int SecItemCopyMatching(nint query, out nint result);

    private static nint Constant(string name) => CoreFoundation.Constant(Library, name);
}
