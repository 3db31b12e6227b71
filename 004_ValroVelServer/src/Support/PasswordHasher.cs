using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ValroVel.Server.Support;

/// <summary>
/// Agents' passwords, as PBKDF2-SHA256 hashes: <c>pbkdf2-sha256$iterations$salt$hash</c>, salt and hash in
/// base64. A hash made with fewer iterations than now is rehashed at the next sign-in.
/// </summary>
public static class PasswordHasher
{
    private const string Scheme = "pbkdf2-sha256";
    private const int Iterations = 210_000;
    private const int SaltBytes = 16, HashBytes = 32;
    private const int MinimumLength = 10;

    /// <summary>A valid hash of nothing anyone types, checked against when there is no such agent, so a
    /// wrong name takes as long as a wrong password.</summary>
    public static string Decoy => LazyDecoy.Value;

    // Made on the first failed sign-in, not with the class: a command that only hashes one password
    // pays for one.
    private static readonly Lazy<string> LazyDecoy = new(() => Hash(Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))));

    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
        return $"{Scheme}${Iterations.ToString(CultureInfo.InvariantCulture)}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string hash)
    {
        if (!TryParse(hash, out var iterations, out var salt, out var expected)) return false;
        var actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>Whether a stored hash is of another scheme or of fewer iterations than a new one would be.</summary>
    public static bool NeedsRehash(string hash) => !TryParse(hash, out var iterations, out _, out _) || iterations < Iterations;

    /// <summary>Why a password is too weak to take, or null when it will do.</summary>
    public static string? Weakness(string password)
    {
        if (password.Length < MinimumLength)
            return $"A password needs at least {MinimumLength} characters.";
        if (password.Distinct().Count() < 4)
            return "A password needs more than a few different characters.";
        return null;
    }

    private static bool TryParse(string hash, out int iterations, out byte[] salt, out byte[] expected)
    {
        iterations = 0;
        salt = expected = [];
        var parts = hash.Split('$');
        try
        {
            if (parts.Length != 4 || parts[0] != Scheme
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out iterations) || iterations < 1)
                return false;
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
            return expected.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
