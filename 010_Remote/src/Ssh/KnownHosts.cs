using System.Buffers.Binary;
using System.IO.Enumeration;
using System.Security.Cryptography;
using System.Text;

namespace Remote.Ssh;

/// <summary>
/// The client's OpenSSH known-hosts database - the file the user already maintains.
/// </summary>
/// <remarks>
/// <para>
/// A separate database of our own would mean every host the user already trusts stops working
/// the moment we take this over, and plenty of users keep the system file under careful control.
/// The further files are never written to - trusting a new host lands in our own database instead,
/// so the system files are untouched.
/// </para>
/// <para>
/// The reader takes an unknown <em>line</em> to be an unknown host rather than an error: known_hosts
/// accumulates comments, markers and keys of every type with the years, and one bad line should cost
/// one host, not all of them.
/// </para>
/// </remarks>
public sealed class KnownHosts
{
    private readonly string[] _readOnly;
    private readonly Lock _gate = new();

    /// <param name="path">Our own database - read, and the only one ever written.</param>
    /// <param name="readOnly">
    /// Further databases to consult, in order. Nothing here ever writes them - a missing
    /// <c>/etc/ssh/ssh_known_hosts</c> is a fresh machine, not an error.
    /// </param>
    public KnownHosts(string path, IEnumerable<string>? readOnly = null)
    {
        _readOnly = (readOnly ?? []).ToArray();
        Path = path;
    }

    /// <summary>Our own database's file, where trusted hosts are recorded.</summary>
    public string Path { get; }

    /// <summary>What this host at this address should have presented.</summary>
    public HostKeyCheck Check(string host, int port, SshPublicKey key)
    {
        // Only unmarked lines go into the trusted set; @revoked and any other marker are left out
        // of it.
        IReadOnlyList<KnownHosts.Entry> matching = Matching(host, port);
        List<SshPublicKey> keys = [];
        foreach (KnownHosts.Entry entry in matching.Where(e => e.Marker.Length == 0))
        {
            try { keys.Add(SshPublicKey.Parse(entry.Blob)); }
            catch (SshProtocolException) { } // One bad key does not make the file unreadable.
        }
        // A revoked line is authoritative over any other for the same host - that is its whole
        // point - so it is checked first, and against the actual blob, not the recorded line.
        if (matching.Any(e => e.Marker == "@revoked" && e.Blob.AsSpan().SequenceEqual(key.Blob)))
            return new HostKeyCheck(HostKeyStatus.Revoked, keys);
        // Trusted needs this exact key. Otherwise, Changed means a key of the same type is on
        // record for this host. Unknown covers both no entry at all and entries of other types
        // only.
        if (keys.Contains(key))
            return new HostKeyCheck(HostKeyStatus.Trusted, keys);
        return new HostKeyCheck(keys.Any(k => k.Type == key.Type) ? HostKeyStatus.Changed : HostKeyStatus.Unknown, keys);
    }

    /// <summary>
    /// Reorders the server's host key algorithms so that one we already hold a key for comes first.
    /// </summary>
    /// <remarks>
    /// OpenSSH does this and must: a host pinned with an ed25519 key but offering ecdsa first fails
    /// here <i>unless</i> the client asks for the key it already knows. Everything <c>known_hosts</c>
    /// could vouch for comes first, and the rest follow, so an unknown host is asked about as before.
    /// </remarks>
    public IReadOnlyList<string> Prefer(string host, int port, IReadOnlyList<string> algorithms)
    {
        HashSet<string> types = Matching(host, port).Where(e => e.Marker.Length == 0)
            .Select(e => e.Type).ToHashSet(StringComparer.Ordinal);
        if (types.Count == 0) return algorithms; // Nothing known, so nothing to prefer.
        List<string> result = [];
        // Two passes over the server's list keep its own order inside each group; only the split
        // into known and unknown key types is new.
        result.AddRange(algorithms.Where(a => types.Contains(SshPublicKey.KeyTypeOf(a))));
        result.AddRange(algorithms.Where(a => !types.Contains(SshPublicKey.KeyTypeOf(a))));
        return result.AsReadOnly();
    }

    /// <summary>Records a key against a host - trust on first use, and trust moved or corrected.</summary>
    public void Add(string host, int port, SshPublicKey key)
    {
        using Lock.Scope _ = _gate.EnterScope();
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Without a line break first, the new entry would be glued onto a last line that lacks
        // one, and both would be spoiled.
        bool mustEndFirst = File.Exists(Path) && new FileInfo(Path).Length > 0 && !File.ReadAllText(Path).EndsWith('\n');
        File.AppendAllText(Path, (mustEndFirst ? "\n" : "") + Name(host, port) + " " + key.ToOpenSshString() + "\n");
    }

    /// <summary>Replaces a host's recorded key.</summary>
    public void Replace(string host, int port, SshPublicKey key)
    {
        // Only our own database is rewritten. A key for this host in a read-only database still
        // counts in Check afterwards. Revoked lines naming this host are kept.
        Remove(host, port, keepRevoked: true);
        Add(host, port, key);
    }

    /// <summary>
    /// Forgets a host: every line of our own database that names it goes, its @revoked lines
    /// too unless <paramref name="keepRevoked"/> is set.
    /// </summary>
    /// <remarks>
    /// Every line this reader could not interpret is kept. Losing lines one does not understand is
    /// not OK for a file the user also edits by hand.
    /// </remarks>
    public bool Remove(string host, int port, bool keepRevoked = false)
    {
        using Lock.Scope _ = _gate.EnterScope();
        if (!File.Exists(Path)) return false;
        string name = Name(host, port);
        string[] lines = File.ReadAllLines(Path);
        string[] kept = lines.Where(line =>
        {
            Entry? entry = Parse(line);
            // A line is dropped whole if any pattern names the host. So a line listing several
            // hosts goes, and so do wildcard, hashed and marked lines such as @revoked, unless
            // keepRevoked keeps those.
            return entry is null || !Matches(entry.Patterns, name) || keepRevoked && entry.Marker == "@revoked";
        }).ToArray();
        // When nothing matched, the file is left as it was and not rewritten.
        if (kept.Length == lines.Length) return false;
        File.WriteAllLines(Path, kept);
        return true;
    }

    /// <summary>
    /// The name an entry is written under - OpenSSH writes a non-standard port as <c>[host]:port</c>
    /// and the default port as the bare host, so the same host on a different port is a different
    /// (and unknown) host.
    /// </summary>
    public static string Name(string host, int port)
        => port == 22 ? host.ToLowerInvariant() : $"[{host.ToLowerInvariant()}]:{port}";

    private List<KnownHosts.Entry> Matching(string host, int port)
    {
        // For example, Server on port 2222 is looked up as [server]:2222, and on port 22 as plain
        // server.
        string name = Name(host, port);
        List<KnownHosts.Entry> found = [];
        using Lock.Scope _ = _gate.EnterScope();
        // Our own database is read before the read-only ones, which keep their given order. A
        // missing or unreadable file is skipped so that the others still count.
        foreach (string path in _readOnly.Prepend(Path))
        {
            try
            {
                if (File.Exists(path))
                    found.AddRange(File.ReadLines(path).Select(Parse).OfType<KnownHosts.Entry>()
                        .Where(e => Matches(e.Patterns, name)));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return found;
    }

    /// <summary>One line of the file: the marker (or nothing), the host patterns, the key type, and the key.</summary>
    private sealed record Entry(string Marker, string[] Patterns, string Type, byte[] Blob, string Line);

    /// <summary>
    /// One line of known-hosts, in the shape <c>[@marker] hostnames type base64key [comment]</c>.
    /// Anything that cannot be read is not a host at all - a comment line, or one this reader predates.
    /// </summary>
    private static Entry? Parse(string line)
    {
        // A null separator array splits on any whitespace, and dropping empty entries lets runs of
        // spaces or tabs count once. Anything after the key field, such as a comment, is ignored.
        string[] fields = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length == 0 || fields[0].StartsWith('#')) return null;
        string marker = fields[0].StartsWith('@') ? fields[0] : "";
        int i = marker.Length > 0 ? 1 : 0;
        // A marker shifts the host, type and key fields one place right. A line short of those
        // three fields is not an entry.
        if (fields.Length < i + 3) return null;
        // A key field that is not Base64 makes the line unreadable rather than an error. The type
        // field is not checked here.
        try { return new Entry(marker, fields[i].Split(','), fields[i + 1], Convert.FromBase64String(fields[i + 2]), line); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Whether any of a line's patterns names this host, and whether none of its negations do - a
    /// <c>!</c> anywhere wins, whatever the order, which is what OpenSSH's own matcher does.
    /// </summary>
    private static bool Matches(string[] patterns, string name)
    {
        bool hit = false;
        foreach (string pattern in patterns)
        {
            // A negation that matches returns at once, so no later positive pattern can restore
            // the match.
            if (pattern.StartsWith("|1|", StringComparison.Ordinal)) hit |= MatchesHashed(pattern, name);
            else if (pattern.StartsWith('!')) { if (Wildcard(pattern[1..], name)) return false; }
            else hit |= Wildcard(pattern, name);
        }
        return hit;
    }

    /// <summary>
    /// A hashed pattern names a host without containing it: the salt and the hash are in the file,
    /// and the name matches if HMAC-SHA1 of it under the salt is the hash.
    /// </summary>
    private static bool MatchesHashed(string pattern, string name)
    {
        // A hashed pattern |1|salt|hash splits into an empty field, the 1, the salt and the hash:
        // four parts. Any other count is not this format.
        string[] parts = pattern.Split('|');
        if (parts.Length != 4) return false;
        try
        {
            byte[] salt = Convert.FromBase64String(parts[2]);
            byte[] expected = Convert.FromBase64String(parts[3]);
            // The name hashed is the one Name builds, so a non-standard port is part of what was
            // hashed. FixedTimeEquals also returns false when the stored hash has a different
            // length.
            return CryptographicOperations.FixedTimeEquals(HMACSHA1.HashData(salt, Encoding.UTF8.GetBytes(name)), expected);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// The wildcard match OpenSSH uses for host patterns: a <c>*</c>/<c>?</c> glob, and a pattern
    /// with neither must match wholly. Host names compare case-insensitively.
    /// </summary>
    private static bool Wildcard(string pattern, string name)
    {
        // Names arrive lowercased from Name, so lowercasing the pattern makes the exact comparison
        // case-insensitive too.
        pattern = pattern.ToLowerInvariant();
        return pattern.Contains('*') || pattern.Contains('?')
            ? FileSystemName.MatchesSimpleExpression(pattern.AsSpan(), name.AsSpan(), true)
            : pattern == name;
    }
}
