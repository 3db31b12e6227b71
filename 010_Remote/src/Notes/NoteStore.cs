using System.Text.Json;
using System.Text.Json.Serialization;
using Remote.Sessions;

namespace Remote.Notes;

/// <summary>
/// Session notes by session, each session's set sealed on its own, together with one
/// global set of categories, all kept in a single file.
/// </summary>
public sealed class NoteStore
{
    public event Action<Guid?>? Changed; // Guid is the session; null when the global set moved.

    /// <summary>
    /// Null members are left out of the file, and enums are written as camelCase names rather than
    /// numbers, so reading the file back depends on those names staying the same.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// Version is always written as 1. A null Sessions means no session has notes.
    /// </summary>
    private sealed record Document(int Version, string? Categories, Dictionary<string, string>? Sessions);

    private readonly string _path;
    private readonly ISecretProtector _secrets;
    private readonly Lock _gate = new();
    // Each session's notes stay sealed until that session is used.
    private readonly Dictionary<Guid, string> _sealed = [];
    private readonly Dictionary<Guid, List<ServerNote>> _open = [];
    // The global categories, sealed as one unit like any session's notes.
    private string? _sealedCategories;
    private List<NoteCategory>? _categories;

    public NoteStore(string directory, ISecretProtector secrets)
    {
        _path = Path.Combine(directory, "notes.json");
        _secrets = secrets;
        Load();
    }

    /// <summary>True when the session has notes on record, whether or not they have been opened.</summary>
    public bool Has(Guid session) { lock (_gate) return _sealed.ContainsKey(session); }

    /// <summary>Every note the session has, hover notes first, then by category and title.</summary>
    public IReadOnlyList<ServerNote> Of(Guid session)
    {
        lock (_gate)
        {
            var notes = Opened(session);
            if (notes is null) return [];
            // OnHover true sorts first, and uncategorized notes, whose Category is empty, sort
            // after the named ones.
            return [.. notes
                .OrderByDescending(n => n.OnHover)
                .ThenBy(n => n.Category.Length == 0)
                .ThenBy(n => n.Category, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(n => n.DisplayTitle, StringComparer.CurrentCultureIgnoreCase)];
        }
    }

    public IReadOnlyList<ServerNote> OnHover(Guid session)
    {
        return [.. Of(session).Where(note => note.OnHover)];
    }

    /// <summary>False only when notes exist but belong to a key chain this process lacks — another user's machine, or a protected key that was lost. Reads of that set return nothing, and it cannot safely be overwritten.</summary>
    public bool Readable(Guid session) { lock (_gate) return !_sealed.ContainsKey(session) || Opened(session) is not null; }

    public void Save(Guid session, ServerNote note)
    {
        lock (_gate)
        {
            var notes = Opened(session) ?? throw Unreadable();
            var existing = notes.FindIndex(n => n.Id == note.Id);
            if (existing >= 0) notes[existing] = note;
            else notes.Add(note);
            Seal(session, notes);
            // The new category is sealed before Write, so the note and its category reach the file
            // in the same write.
            Remember(note.Category);
            Write();
        }
        Changed?.Invoke(session);
    }

    public void Delete(Guid session, Guid note)
    {
        lock (_gate)
        {
            var notes = Opened(session) ?? throw Unreadable();
            // When no note matched, nothing is written and no event is raised.
            if (notes.RemoveAll(n => n.Id == note) == 0) return;
            Seal(session, notes);
            Write();
        }
        Changed?.Invoke(session);
    }

    /// <summary>Copies one session's notes to another as new notes, so that each can then change
    /// without moving the other.</summary>
    public void Copy(Guid from, Guid to)
    {
        lock (_gate)
        {
            var source = Opened(from);
            // An empty or unreadable source is a no-op. An unreadable target is skipped silently
            // rather than overwritten.
            if (source is null || source.Count == 0) return;
            var target = Opened(to);
            if (target is null) return;
            // Fresh Ids keep each copy from being matched by a Save or Delete aimed at its
            // original.
            target.AddRange(source.Select(note => note with { Id = Guid.NewGuid() }));
            Seal(to, target);
            Write();
        }
        Changed?.Invoke(to);
    }

    /// <summary>The global category set, in the order they were kept.</summary>
    public IReadOnlyList<NoteCategory> Categories { get { lock (_gate) return [.. OpenedCategories()]; } }

    /// <summary>The category with that name, or one colored by where it would sit in the set.</summary>
    public NoteCategory CategoryOf(string name)
    {
        lock (_gate)
        {
            var categories = OpenedCategories();
            return categories.FirstOrDefault(c => c.Name.Equals(name.Trim(), StringComparison.CurrentCultureIgnoreCase))
                ?? new NoteCategory(name.Trim(), NoteCategory.Palette[categories.Count % NoteCategory.Palette.Count]);
        }
    }

    public void SaveCategories(IEnumerable<NoteCategory> categories)
    {
        lock (_gate)
        {
            // Blank names are dropped, and among names equal ignoring case and surrounding spaces
            // only the first is kept.
            _categories = categories.Where(c => c.Name.Trim().Length > 0)
                .DistinctBy(c => c.Name.Trim(), StringComparer.CurrentCultureIgnoreCase).ToList();
            _sealedCategories = _secrets.Protect(JsonSerializer.Serialize(_categories, Json));
            Write();
        }
        Changed?.Invoke(null);
    }

    /// <summary>
    /// Renames a category. Every note that used it follows, as does its color — the color
    /// is the category's, whether its place in the set is named or not. Notes on record whose
    /// key chain this process lacks are left alone, as everywhere else.
    /// </summary>
    public void RenameCategory(string from, string to)
    {
        from = from.Trim();
        to = to.Trim();
        if (from.Length == 0 || to.Length == 0 || from == to) return;
        var changed = new List<Guid>();

        lock (_gate)
        {
            var categories = OpenedCategories();
            var index = categories.FindIndex(c => c.Name.Equals(from, StringComparison.CurrentCultureIgnoreCase));
            // The color is taken before anything is removed. An unknown source name gets the next
            // palette slot, just as Remember would give it.
            var color = index >= 0 ? categories[index].Color : NoteCategory.Palette[categories.Count % NoteCategory.Palette.Count];
            // Any category already under the new name is replaced, color and all.
            categories.RemoveAll(c => c.Name.Equals(to, StringComparison.CurrentCultureIgnoreCase)
                && !c.Name.Equals(from, StringComparison.CurrentCultureIgnoreCase));
            // The source is looked up again because the removal above may have shifted its
            // position.
            index = categories.FindIndex(c => c.Name.Equals(from, StringComparison.CurrentCultureIgnoreCase));
            if (index >= 0) categories[index] = new NoteCategory(to, color);
            else categories.Add(new NoteCategory(to, color));
            _sealedCategories = _secrets.Protect(JsonSerializer.Serialize(categories, Json));

            // Only what a user stored is touched.
            foreach (var id in _sealed.Keys.ToList())
            {
                var notes = Opened(id);
                // Sets that cannot be opened and sets without the category are skipped, so neither
                // is rewritten.
                if (notes is null || !notes.Any(n => n.Category.Equals(from, StringComparison.CurrentCultureIgnoreCase))) continue;
                Seal(id, notes.Select(n => n.Category.Equals(from, StringComparison.CurrentCultureIgnoreCase)
                    ? n with { Category = to } : n).ToList());
                changed.Add(id);
            }
            Write();
        }

        Changed?.Invoke(null);
        // Events are raised after the lock is released, so a handler can call back into the store.
        // The global set is reported first, then each session that changed.
        foreach (var id in changed) Changed?.Invoke(id);
    }

    /// <summary>
    /// Drops the notes of any session it does not know, so that one removed outside the app does not
    /// keep its notes in the file.
    /// </summary>
    public void Keep(IEnumerable<Guid> sessions)
    {
        var kept = sessions.ToHashSet();
        // If this returned early only on an empty set, a caller with no sessions loaded would wipe
        // every note. Returning here keeps them.
        if (kept.Count == 0) return; // Nothing open yet — do not treat an unread store as empty.

        List<Guid> lost;
        lock (_gate)
        {
            lost = _sealed.Keys.Where(id => !kept.Contains(id)).ToList();
            if (lost.Count == 0) return;
            // Open copies are dropped as well, so a later Opened on that id finds nothing on
            // record and starts empty.
            foreach (var id in lost) { _sealed.Remove(id); _open.Remove(id); }
            Write();
        }
        foreach (var id in lost) Changed?.Invoke(id);
    }

    private static InvalidOperationException Unreadable() =>
        new("These notes were saved by another user or on another computer and cannot be decrypted here, so they cannot be changed.");

    // Opens one session's notes and keeps them until something moves it, because the
    // same set is read a great many times between one save and the next.
    private List<ServerNote>? Opened(Guid session)
    {
        if (_open.TryGetValue(session, out var open)) return open;
        List<ServerNote>? notes;
        // A session with nothing on record opens as an empty list, which Seal can later fill.
        if (!_sealed.TryGetValue(session, out var sealedSet)) notes = [];
        else try
        {
            notes = JsonSerializer.Deserialize<List<ServerNote>>(_secrets.Unprotect(sealedSet), Json) ?? [];
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or NotSupportedException) { notes = null; }
        // A set that failed to open is cached as null, so it is not decrypted again, and from then
        // on Readable reports false and Save and Delete throw for that session.
        _open[session] = notes!;
        return notes;
    }

    // Opened with the first access and kept, since the same set is read again and again.
    private List<NoteCategory> OpenedCategories()
    {
        if (_categories is not null) return _categories;
        try
        {
            _categories = _sealedCategories is null ? null
                : JsonSerializer.Deserialize<List<NoteCategory>>(_secrets.Unprotect(_sealedCategories), Json);
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or NotSupportedException) { _categories = null; }
        // A missing or unreadable category set falls back to the starting set. It stays unsealed
        // until something saves categories.
        return _categories ??= NoteCategory.Starting.ToList();
    }

    // A category new to the set is recorded with its place in the palette, so that its
    // color stays put when other categories are removed.
    private void Remember(string name)
    {
        var categories = OpenedCategories();
        if (name.Trim().Length == 0
            || categories.Any(c => c.Name.Equals(name.Trim(), StringComparison.CurrentCultureIgnoreCase))) return;
        categories.Add(new NoteCategory(name.Trim(), NoteCategory.Palette[categories.Count % NoteCategory.Palette.Count]));
        _sealedCategories = _secrets.Protect(JsonSerializer.Serialize(categories, Json));
    }

    private void Seal(Guid session, List<ServerNote> notes)
    {
        _open[session] = notes;
        // An emptied set is dropped from the record, so Has turns false and the session leaves the
        // file on the next Write.
        if (notes.Count == 0) _sealed.Remove(session);
        else _sealed[session] = _secrets.Protect(JsonSerializer.Serialize(notes, Json));
    }

    private void Load()
    {
        if (!File.Exists(_path)) return;
        try
        {
            var document = JsonSerializer.Deserialize<Document>(File.ReadAllText(_path), Json);
            _sealedCategories = document?.Categories;
            foreach (var (session, sealedSet) in document?.Sessions ?? [])
                if (Guid.TryParse(session, out var id) && sealedSet.Length > 0) _sealed[id] = sealedSet;
        }
        catch (JsonException)
        {
            // A file that is not valid JSON is renamed aside with a timestamp, so the next Write
            // starts a new file instead of overwriting it. If the rename fails, the store simply
            // starts empty.
            try { File.Move(_path, Path.Combine(Path.GetDirectoryName(_path)!, $"notes-unreadable-{DateTime.Now:yyyyMMdd-HHmmss}.json")); }
            catch (IOException) { }
        }
    }

    private void Write()
    {
        // Keys use the "N" form, 32 hex digits without hyphens, which Guid.TryParse in Load
        // accepts.
        var document = new Document(1, _sealedCategories, _sealed.Count == 0 ? null
            : _sealed.ToDictionary(pair => pair.Key.ToString("N"), pair => pair.Value));
        // The whole file is written beside the old one and then moved over it, so a failed write
        // leaves the previous file intact rather than a partial one.
        var next = _path + ".tmp";
        File.WriteAllText(next, JsonSerializer.Serialize(document, Json));
        File.Move(next, _path, overwrite: true);
    }
}
