using System.Security.Cryptography;
using System.Text;

namespace ValroVel.Server.Hosting;

/// The server's one-time pass code, for the window before any administrator exists.
///
/// It lives in a file in the data directory, where the os gives it the permissions: read and write for the
/// account that runs the server on Unix, the inherited ACL of 'c:\Program Files\Welradex\Chat' on
/// Windows.
internal static class SetupCode
{
    public const string FileName = "setup-code";

    /// <summary>
    /// Sync orders Get and Clear only within this process.
    /// </summary>
    private static readonly Lock Sync = new();

    private static string PathIn(string dataDirectory) => Path.Combine(dataDirectory, FileName);

    /// The code in the data directory, or null when there is none.
    public static string? Read(string dataDirectory)
    {
        try
        {
            // Whitespace is trimmed, so a blank file counts as no code. A read error also gives
            // null, and Get then tries to write a fresh code.
            var text = File.Exists(PathIn(dataDirectory)) ? File.ReadAllText(PathIn(dataDirectory)).Trim() : null;
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// The code in the data directory, written there first if there was none. The text is
    /// display-grouped - AAAA-AAAA-AAAA - but every reader here strips the hyphens first.
    ///
    /// Returns an empty string when the directory cannot be written.
    public static string Get(string dataDirectory)
    {
        lock (Sync)
        {
            if (Read(dataDirectory) is { } existing)
            {
                return existing;
            }
            var letters = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
            // The result has 14 characters with hyphens at 4 and 9, and 12 symbols drawn uniformly
            // from 31, for example "7KQ2-M9XA-3HTP". That gives 31^12, about 7.9e17, codes.
            var code = string.Create(14, letters, static (span, letters) =>
            {
                for (var index = 0; index < span.Length; index++)
                {
                    span[index] = index is 4 or 9
                        ? '-'
                        : letters[RandomNumberGenerator.GetInt32(letters.Length)];
                }
            });
            try
            {
                Directory.CreateDirectory(dataDirectory);
                // FileMode.Create truncates a blank file left in place. The 0600 Unix mode applies
                // only when the file is created.
                var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows())
                {
                    options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
                }
                using var writer = new StreamWriter(new FileStream(PathIn(dataDirectory), options));
                writer.WriteLine(code);
                return code;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Failure gives an empty string rather than null, so callers test the length.
                return "";
            }
        }
    }

    /// True when 'supplied' is the code, ignoring case and everything but letters and digits. Compared on
    /// its digests, in constant time.
    public static bool Matches(string dataDirectory, string supplied)
    {
        // Checking mints a code when none exists. If it cannot be stored, the empty string matches
        // nothing.
        var stored = Get(dataDirectory);
        // Both sides are hashed to 32-byte digests, so FixedTimeEquals compares equal lengths
        // whatever was typed. "7kq2 m9xa 3htp" matches "7KQ2-M9XA-3HTP".
        return stored.Length > 0
            && CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(Encoding.UTF8.GetBytes(Plain(supplied))),
                SHA256.HashData(Encoding.UTF8.GetBytes(Plain(stored))));
    }

    /// Forgets the code, so the next Get mints a fresh one.
    public static void Clear(string dataDirectory)
    {
        lock (Sync)
        {
            try
            {
                // A missing file is no error. A failed delete leaves the old code in force.
                File.Delete(PathIn(dataDirectory));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private static string Plain(string text) =>
        new(text.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
