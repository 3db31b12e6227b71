using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Remote.Sessions;

public sealed record LinkHostName(string Id, string Name, string Group);

/// <summary>Sessions and folders, stored as one JSON document. Temporary sessions are remembered
/// for File » Recent; passwords are stored as typed.</summary>
public sealed class SessionStore
{
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    readonly string _path;
    readonly Lock _gate = new();
    List<SessionProfile> _sessions = [];
    List<string> _folders = [];

    public SessionStore(string directory)
    {
        _path = Path.Combine(directory, "sessions.json");
        Load();
    }

    /// <summary>Fires after any change, possibly on a background thread.</summary>
    public event Action? Changed;

    public IReadOnlyList<SessionProfile> All
    {
        // This returns a copy, so callers can go through it without holding the lock.
        get { lock (_gate) return _sessions.ToArray(); }
    }

    /// <summary>All folders, including empty ones and the ancestors of nested folders.</summary>
    public IReadOnlyList<string> Folders
    {
        get
        {
            lock (_gate)
            {
                // Only folders of saved sessions count, so temporary sessions add no folders.
                var folders = _folders
                    .Concat(_sessions.Where(s => !s.Temporary).Select(s => s.Folder))
                    .Where(f => f.Length > 0)
                    .SelectMany(Ancestors)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Order(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return folders;
            }
        }
    }

    /// <summary>Most recently used sessions, temporary included.</summary>
    public IReadOnlyList<SessionProfile> Recent(int count = 10) =>
        All.Where(s => s.LastConnectedAt != null)
           .OrderByDescending(s => s.LastConnectedAt)
           .Take(count)
           .ToList();

    public SessionProfile? Find(Guid id) => All.FirstOrDefault(s => s.Id == id);

    public void Save(SessionProfile session)
    {
        lock (_gate)
        {
            var index = _sessions.FindIndex(s => s.Id == session.Id);
            if (index >= 0) _sessions[index] = session;
            else _sessions.Add(session);

            Write();
        }
        // The event is raised outside the lock, so handlers can call back into the store.
        Changed?.Invoke();
    }

    /// <summary>Save several sessions at once, keeping the order given, one disk write in
    /// all of them.</summary>
    public void SaveAll(IReadOnlyCollection<SessionProfile> sessions)
    {
        // An empty batch writes nothing and raises no event.
        if (sessions.Count == 0) return;
        lock (_gate)
        {
            foreach (var session in sessions)
            {
                // If the batch holds the same id twice, the later one wins.
                var index = _sessions.FindIndex(s => s.Id == session.Id);
                if (index >= 0) _sessions[index] = session;
                else _sessions.Add(session);
            }

            Write();
        }
        Changed?.Invoke();
    }

    public void Delete(Guid id)
    {
        lock (_gate)
        {
            _sessions.RemoveAll(s => s.Id == id);
            Write();
        }
        Changed?.Invoke();
    }

    /// <summary>Save a second session from the same settings, as Clone.</summary>
    public SessionProfile Duplicate(SessionProfile session)
    {
        var copy = Draft(session, session.Protocol);
        Save(copy);
        return copy;
    }

    /// <summary>The kinds a second copy can be opened as, in menu order: an SSH session as itself
    /// or as an editor link, an editor link as itself or, while its SSH session exists, as that
    /// SSH session.</summary>
    public IReadOnlyList<SessionProtocol> DuplicateKinds(SessionProfile session) =>
        session.Protocol switch
        {
            SessionProtocol.Ssh => [SessionProtocol.Ssh, SessionProtocol.Editor],
            SessionProtocol.Editor when Carrier(session) != null =>
                [SessionProtocol.Editor, SessionProtocol.Ssh],
            _ => [session.Protocol],
        };

    /// <summary>A copy as a new session of that kind, not saved: an Editor session is drafted
    /// from an SSH one, and an SSH session is drafted from an editor link's own SSH session.</summary>
    public SessionProfile Draft(SessionProfile session, SessionProtocol kind)
    {
        var copy = session;
        if (kind == SessionProtocol.Editor && session.Protocol == SessionProtocol.Ssh)
            copy = new SessionProfile
            {
                Folder = session.Folder,
                Protocol = SessionProtocol.Editor,
                TunnelThrough = session.Id,
                FilesUser = session.FilesUser.Trim().Length > 0
                    ? session.FilesUser.Trim() : session.SwitchUser,
                RemoteDirectory = session.RemoteDirectory,
                LocalDirectory = session.LocalDirectory,
            };
        else if (kind == SessionProtocol.Ssh && session.Protocol == SessionProtocol.Editor &&
                 Carrier(session) is { } carrier)
            copy = carrier with
            {
                Folder = session.Folder,
                FilesUser = session.FilesUser,
                RemoteDirectory = session.RemoteDirectory,
                LocalDirectory = session.LocalDirectory,
            };

        // a name already used by the same kind on the same server gets "(copy)", numbered
        // until no session has it
        var existing = All;
        // The server is taken from the copy, so an editor drafted from SSH is compared through its
        // carrier.
        var server = Server(copy);
        var name = session.DisplayName;
        bool taken(string n) => existing.Any(s =>
            s.Protocol == copy.Protocol && !s.Temporary && Server(s) == server &&
            s.DisplayName.Equals(n, StringComparison.OrdinalIgnoreCase));
        if (taken(name))
        {
            var known = existing.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            name = session.DisplayName + " (copy)";
            // Numbering starts at 2: "Web (copy)", then "Web (copy 2)", "Web (copy 3)". Here the
            // names of all sessions count, of any kind.
            for (var n = 2; known.Contains(name); n++) name = $"{session.DisplayName} (copy {n})";
        }

        // Every copy gets a new id and starts with no connection history, so it is never a
        // temporary or startup session.
        return copy with
        {
            Id = Guid.NewGuid(),
            Name = name,
            CreatedAt = DateTimeOffset.UtcNow,
            LastConnectedAt = null,
            ConnectOnStartup = false,
            Temporary = false,
        };
    }

    /// <summary>The SSH session an editor link is carried through.</summary>
    SessionProfile? Carrier(SessionProfile editor) =>
        editor.TunnelThrough is { } id && Find(id) is { Protocol: SessionProtocol.Ssh } carrier
            ? carrier
            : null;

    /// <summary>What 'its own hostname' means: the actual server address, whatever it is called.</summary>
    string Server(SessionProfile session)
    {
        if (!session.IsEditor)
            return session.Protocol == SessionProtocol.Sqlite
                ? session.Database
                : $"{session.Host.Trim().ToLowerInvariant()}:{session.EffectivePort}";
        // An editor link whose SSH session is gone gets "" as its server, so all such links count
        // as one server when naming copies.
        return Carrier(session) is { } carrier ? Server(carrier) : "";
    }

    public void Connected(Guid id)
    {
        var session = Find(id);
        if (session != null)
            Save(session with { LastConnectedAt = DateTimeOffset.UtcNow });
    }

    // folders ---------------------------------------------------------

    public void AddFolder(string path)
    {
        lock (_gate)
        {
            // The comparison ignores case, and the file is written even when the folder was
            // already listed.
            if (!_folders.Contains(path, StringComparer.OrdinalIgnoreCase)) _folders.Add(path);
            Write();
        }
        Changed?.Invoke();
    }

    public void RenameFolder(string from, string to)
    {
        lock (_gate)
        {
            // listed folders, and the folders of sessions
            _folders = _folders.Select(f => Moved(f, from, to))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Sessions in the renamed folder or under it follow the rename. Other sessions keep
            // their folder.
            _sessions = _sessions.Select(s => s with { Folder = Moved(s.Folder, from, to) }).ToList();
            Write();
        }
        Changed?.Invoke();
    }

    /// <summary>Delete a folder; sessions inside move to its parent.</summary>
    public void DeleteFolder(string path)
    {
        // "a/b" has the parent "a", and a top-level "a" has the parent "" (no folder).
        var parent = path.Contains('/') ? path[..path.LastIndexOf('/')] : "";
        lock (_gate)
        {
            _folders.RemoveAll(f => Under(f, path));
            _sessions = _sessions
                .Select(s => Under(s.Folder, path) ? s with { Folder = parent } : s)
                .ToList();
            Write();
        }
        Changed?.Invoke();
    }

    /// <summary>Forget temporary sessions.</summary>
    public void DropTemporary()
    {
        lock (_gate)
        {
            // The file is written only when something was removed, and Changed is not raised here.
            if (_sessions.RemoveAll(s => s.Temporary) > 0) Write();
        }
    }

    /// <summary>Export: same document as the full store, but without secrets, folder list
    /// or temporary sessions.</summary>
    public string Export(IEnumerable<SessionProfile> sessions)
    {
        // The folder list is null, so the JSON options leave it out of the export.
        var document = new Document(
            [.. sessions.Where(s => !s.Temporary)
                .Select(s => s with { Password = null, PrivateKeyPassphrase = null, ProxyPassword = null, LastConnectedAt = null })],
            null);
        return JsonSerializer.Serialize(document, Json);
    }

    /// <summary>Merge sessions exported elsewhere; existing ids are kept as they are, and
    /// nothing gets its last connection stamped. Returns how many were added.</summary>
    public int Import(string json)
    {
        Document? document;
        try { document = JsonSerializer.Deserialize<Document>(json, Json); }
        catch (JsonException ex) { throw new InvalidDataException("The file is not a session export: " + ex.Message, ex); }

        var added = 0;
        lock (_gate)
        {
            // A document without a sessions list imports nothing and returns 0.
            foreach (var session in document?.Sessions ?? [])
            {
                // SQLite and editor sessions have no host of their own, so only other kinds need
                // one to be imported.
                if (session.Host.Length == 0 && session.Protocol is not SessionProtocol.Sqlite and not SessionProtocol.Editor) continue;
                // An id already in the store is skipped, and the existing session is left as it
                // is.
                if (_sessions.Any(s => s.Id == session.Id)) continue;
                _sessions.Add(session with
                {
                    Password = null, PrivateKeyPassphrase = null, ProxyPassword = null,
                    Temporary = false, CreatedAt = DateTimeOffset.UtcNow.AddTicks(added),
                });
                added++;
            }

            if (added > 0) Write();
        }
        if (added > 0) Changed?.Invoke();
        return added;
    }

    // persistence -----------------------------------------------------

    void Load()
    {
        if (!File.Exists(_path))
            return;
        try
        {
            var document = JsonSerializer.Deserialize<Document>(File.ReadAllText(_path), Json);
            _sessions = document?.Sessions ?? [];
            _folders = document?.Folders ?? [];
        }
        catch (JsonException ex)
        {
            // The unreadable file is copied before the exception, because the next Write would
            // replace it.
            var copy = _path + ".unreadable";
            File.Copy(_path, copy, overwrite: true);
            throw new InvalidDataException(
                $"The saved sessions could not be read ({ex.Message}). The file was copied to {copy}.", ex);
        }
    }

    void Write()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".new";
        File.WriteAllText(tmp, JsonSerializer.Serialize(new Document(_sessions, _folders), Json));
        // The document is written to a side file and then moved over the real one, so a failed
        // write leaves the previous file whole.
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>
    /// "a/b/c" yields "a", "a/b" and "a/b/c", which lets parents that were never added show in the
    /// list.
    /// </summary>
    static IEnumerable<string> Ancestors(string folder)
    {
        var slash = folder.IndexOf('/');
        // A slash at index 0 stops the loop, so a path that starts with "/" yields only itself.
        while (slash > 0)
        {
            yield return folder[..slash];
            slash = folder.IndexOf('/', slash + 1);
        }
        yield return folder;
    }

    /// <summary>
    /// The "/" check keeps "a/bc" from counting as under "a/b".
    /// </summary>
    static bool Under(string folder, string path) =>
        folder.Equals(path, StringComparison.OrdinalIgnoreCase) ||
        folder.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the leading part that matches is replaced: "a/b/c" moved from "a/b" to "x" becomes
    /// "x/c", while "a/bc" stays as it is.
    /// </summary>
    static string Moved(string folder, string from, string to) =>
        Under(folder, from) ? to + folder[from.Length..] : folder;

    sealed record Document(List<SessionProfile> Sessions, List<string>? Folders);
}

/// <summary>A command button: its label and its text.</summary>
public sealed record CommandButton(string Label, string Text);
