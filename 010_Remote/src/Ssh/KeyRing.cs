/*
 * Keeps the list of key files the user added by hand, stored as a JSON array of paths in
 * keys.json, and merges it with private key files found in the ssh directory to build display
 * entries. The constructor reads the stored list once. Add and Remove change that list under a
 * lock and rewrite the file, while All copies it under the lock and does its file reading outside
 * it. The directory scan filters files by name, size and header through LooksLikeKey before
 * Describe tries a real load. Paths are compared without regard to case.
 */
using System.Text.Json;

namespace Remote.Ssh;

/// <summary>One key, as shown to the user. Everything here is display data.</summary>
public sealed record KeyEntry(
    string Path,
    string Type,
    string Fingerprint,
    string Comment,
    bool Protected,
    bool Missing,
    bool Added)
{
    /// <summary>The file name, which is all most people will want to see.</summary>
    public string Name => System.IO.Path.GetFileName(Path);
}

/// <summary>
/// The keys the client will offer: the ones the user added, then the key files
/// found in the ssh directory.
/// </summary>
public sealed class KeyRing
{
    /// <summary>
    /// Indented output puts each stored path on its own line of keys.json.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;
    private readonly string _sshDirectory;
    /// <summary>
    /// Paths added by the user, in the order added; Add skips a path that is already present.
    /// Guarded by _gate.
    /// </summary>
    private readonly List<string> _added;
    private readonly Lock _gate = new();

    public KeyRing(string directory, string? sshDirectory = null)
    {
        _path = System.IO.Path.Combine(directory, "keys.json");
        _sshDirectory = sshDirectory
            ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");

        // Load never throws, so a missing, unreadable or malformed keys.json starts the ring
        // empty.
        _added = Load(_path);
    }

    /// <summary>Everything the client might offer, with the ones the user added first.</summary>
    public IReadOnlyList<KeyEntry> All()
    {
        List<string> added;
        using (_gate.EnterScope())
        {
            // The copy lets the slow file reads below run without holding the lock, and they never
            // see an Add or Remove half done.
            added = [.. _added];
        }

        var list = new List<KeyEntry>();
        foreach (var path in added)
            list.Add(Describe(path, added: true) ?? new KeyEntry(path, "", "", "", false, Missing: true, Added: true));

        // A scanned file that is already listed as added is skipped, so each key appears once, in
        // its added position.
        foreach (var path in Found())
            if (!list.Any(k => Same(k.Path, path)))
                if (Describe(path) is { } entry)
                    list.Add(entry);

        return list;
    }

    /// <summary>Offers a file the ssh directory does not contain.</summary>
    /// <exception cref="SshKeyException">The file is not a key this build can read.</exception>
    public KeyEntry Add(string path)
    {
        // A relative path and an absolute path to the same file then compare equal against the
        // stored paths.
        path = System.IO.Path.GetFullPath(path);

        // Describe runs before the lock is taken; a file that is absent or does not load as a key
        // throws with the reason Why finds.
        var entry = Describe(path, added: true)
            ?? throw new SshKeyException(Why(path), null);

        using (_gate.EnterScope())
        {
            // Adding a path that is already stored returns its entry without rewriting the file.
            if (!_added.Any(p => Same(p, path)))
            {
                _added.Add(path);
                Write();
            }
        }

        return entry;
    }

    public void Remove(string path)
    {
        using (_gate.EnterScope())
        {
            // The file is rewritten only when at least one path was removed.
            if (_added.RemoveAll(p => Same(p, path)) > 0)
                Write();
        }
    }

    /// <summary>What a key file contains, for telling the user.</summary>
    public static KeyEntry? Describe(string path, bool added = false)
    {
        if (!File.Exists(path))
            return null;

        bool isProtected;
        try
        {
            // This load only classifies the file: a passphrase error means the key is protected
            // but still counts, and any other key error means it is not a key.
            using var loaded = PrivateKeyFile.Load(path);
            isProtected = false;
        }
        catch (SshKeyPassphraseException)
        {
            isProtected = true;
        }
        catch (SshKeyException)
        {
            return null;
        }

        // When no public key comes back, the entry is still returned, with an empty type and
        // fingerprint.
        var publicKey = PrivateKeyFile.ReadPublicKey(path, out var comment);
        return publicKey is null
            ? new KeyEntry(path, "", "", comment, isProtected, Missing: false, added)
            : new KeyEntry(path, TypeName(publicKey), publicKey.Sha256Fingerprint, comment, isProtected, Missing: false, added);
    }

    /// <summary>The human name of a key type and its size.</summary>
    public static string TypeName(SshPublicKey key) => key.Type switch
    {
        "ssh-ed25519" => "ED25519",
        "ssh-rsa" => $"RSA {key.Bits}",
        _ when key.Type.StartsWith("ecdsa-", StringComparison.Ordinal) => $"ECDSA {key.Bits}",
        _ => key.Type
    };

    /// <summary>
    /// Repeats the load to surface the loader's own message; if the load succeeds, a fixed message
    /// is returned instead.
    /// </summary>
    private static string Why(string path)
    {
        try
        {
            using var loaded = PrivateKeyFile.Load(path);
            return "The file is not a private key.";
        }
        catch (SshKeyException ex)
        {
            return ex.Message;
        }
    }

    private IEnumerable<string> Found()
    {
        List<string> files;
        try
        {
            // A missing or unreadable ssh directory yields no keys rather than an error.
            if (!Directory.Exists(_sshDirectory))
                return [];

            files = Directory.EnumerateFiles(_sshDirectory).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        // Sorting ignores case, so the found keys come back in a stable order.
        return files
            .Where(LooksLikeKey)
            .Order(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A public key, known_hosts or config is never a private key.</summary>
    private static bool LooksLikeKey(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        if (name.EndsWith(".pub", StringComparison.OrdinalIgnoreCase))
            return false;
        // For example, known_hosts.old is excluded by its prefix, but config.bak passes the name
        // checks.
        if (name.StartsWith("known_hosts", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("authorized_keys", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("config", StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            var length = new FileInfo(path).Length;
            // Files under 64 bytes or over 262,144 bytes (256 KiB) are rejected before they are
            // opened.
            if (length is < 64 or > 262_144)
                return false;

            using var reader = new StreamReader(path);
            var head = new char[32];
            // Reads at most 32 characters; the header must sit at the very start of the file.
            var read = reader.ReadBlock(head, 0, head.Length);
            var start = new string(head, 0, read);

            return start.StartsWith("-----BEGIN ", StringComparison.Ordinal) ||
                   start.StartsWith("PuTTY-User-Key-File-", StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static List<string> Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return [];

            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private void Write()
    {
        // Write failures are ignored: the in-memory list keeps the change, and the next successful
        // Write saves the whole list.
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            // Writing to a temporary file and then moving it replaces keys.json as a whole.
            var temp = _path + ".new";
            File.WriteAllText(temp, JsonSerializer.Serialize(_added, Json));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
