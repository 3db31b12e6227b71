/*
 * Keeps an in-memory archive of SMS messages per phone line, loaded at construction from one JSON
 * file per line and written back by Save. Every read and write takes the same lock. Mutators
 * record the lines they touched in a dirty set, and Save serializes only those lines. Most
 * mutators raise Changed after leaving the lock, and only when something changed.
 */
using System.Text.Json;
using Sms.Twilio;

namespace Sms.Messages;

public sealed class MessageStore
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, LineFile> _lines =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Lines whose files must be rewritten on the next Save. Every mutator fills it and Save
    /// empties it.
    /// </summary>
    private readonly HashSet<string> _dirty = new(StringComparer.Ordinal);
    private readonly string _directory;

    public MessageStore(string directory)
    {
        _directory = DataDirectory.Messages(directory);
        // A missing directory gives an empty store. Files that fail to read or parse are skipped
        // silently, and so are files with an empty Number.
        if (!Directory.Exists(_directory)) return;
        foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
        {
            try
            {
                var file = JsonSerializer.Deserialize<LineFile>(
                    File.ReadAllText(path), Json);
                if (file?.Number is { Length: > 0 } number)
                {
                    // BySid is not serialized, so it has to be rebuilt after loading. The entry is
                    // keyed by the Number inside the file, not by the file name.
                    file.Index();
                    _lines[file.Number] = file;
                }
            }
            catch (JsonException)
            {
            }
            catch (IOException)
            {
            }
        }
    }

    public event Action? Changed;

    public DateTimeOffset? LastChecked(string line)
    {
        using var scope = _gate.EnterScope();
        return _lines.TryGetValue(line, out var file) ? file.LastChecked : null;
    }

    internal void Checked(string line, DateTimeOffset at)
    {
        using (_gate.EnterScope())
        {
            // Line creates the entry if it is missing, so checking a line with no messages still
            // gets it saved.
            Line(line).LastChecked = at;
            _dirty.Add(line);
        }
    }

    public bool Has(string line, string sid)
    {
        using var scope = _gate.EnterScope();
        return _lines.TryGetValue(line, out var file) && file.BySid.ContainsKey(sid);
    }

    // Returns true when the message was new to the archive.
    internal bool Keep(TwilioMessage message, Action<StoredMessage>? arrived = null)
    {
        bool added;
        using (var scope = _gate.EnterScope())
        {
            var stored = StoredMessage.FromTwilio(message);
            var file = Line(stored.Line);
            if (file.BySid.TryGetValue(message.Sid, out var existing))
            {
                added = false;
                // For a known sid, Update decides whether anything changed. If nothing did, the
                // line is not marked dirty and Changed is not raised.
                if (!existing.Update(message)) return false;
            }
            else
            {
                added = true;
                // The callback runs under the lock, before the message joins the archive.
                arrived?.Invoke(stored);
                file.Messages.Add(stored);
                file.BySid[stored.Sid] = stored;
            }
            _dirty.Add(stored.Line);
        }
        // Raised outside the lock, for both new and updated messages.
        Changed?.Invoke();
        return added;
    }

    internal bool Change(string line, string sid, Action<StoredMessage> change)
    {
        using (var scope = _gate.EnterScope())
        {
            if (!_lines.TryGetValue(line, out var file) ||
                !file.BySid.TryGetValue(sid, out var message))
                return false;
            change(message);
            _dirty.Add(line);
        }
        Changed?.Invoke();
        return true;
    }

    public IReadOnlyList<string> Lines
    {
        get { using var scope = _gate.EnterScope(); return [.. _lines.Keys]; }
    }

    public IReadOnlyList<Conversation> Conversations(string? line, Func<string, bool> blocked)
    {
        using var scope = _gate.EnterScope();
        var result = new List<Conversation>();
        foreach (var file in _lines.Values.Where(f => line is null || f.Number == line))
        {
            foreach (var group in file.Messages
                .Where(m => m.Blocked is null)
                .GroupBy(m => m.Party, StringComparer.Ordinal))
            {
                // Blocked messages are filtered out before grouping, so a party whose messages are
                // all blocked yields no conversation at all.
                if (blocked(group.Key)) continue;
                // The last of the thread: of the messages of the same second, the one kept last.
                var last = group.OrderBy(m => m.Time).Last();
                result.Add(new Conversation(
                    file.Number, group.Key, last.Copy(),
                    group.Count(m => !m.Read), group.Count()));
            }
        }
        // Conversations are ordered newest first by the time of their last message.
        return [.. result.OrderByDescending(c => c.Last.Time)];
    }

    public IReadOnlyList<StoredMessage> Thread(string line, string party)
    {
        using var scope = _gate.EnterScope();
        return !_lines.TryGetValue(line, out var file) ? []
            : [.. file.Messages
                .Where(m => m.Party == party && m.Blocked is null)
                .OrderBy(m => m.Time)
                .Select(m => m.Copy())];
    }

    public IReadOnlyList<StoredMessage> All(string line)
    {
        using var scope = _gate.EnterScope();
        return !_lines.TryGetValue(line, out var file) ? []
            : [.. file.Messages.OrderBy(m => m.Time).Select(m => m.Copy())];
    }

    public IReadOnlyList<StoredMessage> BlockedMessages(string? line = null)
    {
        using var scope = _gate.EnterScope();
        return [.. _lines.Values
            .Where(f => line is null || f.Number == line)
            .SelectMany(f => f.Messages)
            .Where(m => m.Blocked is not null)
            .OrderByDescending(m => m.Time)
            .Select(m => m.Copy())];
    }

    /// <summary>
    /// The total comes from Conversations, so blocked messages and parties rejected by the callback
    /// are not counted.
    /// </summary>
    public int UnreadCount(Func<string, bool> blocked, string? line = null) =>
        Conversations(line, blocked).Sum(c => c.Unread);

    public void MarkRead(string line, string party)
    {
        if (Each(m => m.Line == line && m.Party == party && !m.Read,
            m => m.Read = true) > 0) Changed?.Invoke();
    }

    public int MarkBlocked(string party, string reason)
    {
        // Only incoming messages are marked. MarkUnblocked clears the mark whatever the message's
        // direction.
        var count = Each(m => !m.Outgoing && m.Party == party && m.Blocked is null,
            m => m.Blocked = reason);
        if (count > 0) Changed?.Invoke();
        return count;
    }

    public int MarkUnblocked(string party)
    {
        var count = Each(m => m.Party == party && m.Blocked is not null,
            m => m.Blocked = null);
        if (count > 0) Changed?.Invoke();
        return count;
    }

    public int Delete(IEnumerable<StoredMessage> messages)
    {
        var count = 0;
        using (_gate.EnterScope())
        {
            foreach (var message in messages)
            {
                // Messages are matched by line and sid, and the instance held in BySid is the one
                // removed from Messages. Unknown or already removed messages are skipped and not
                // counted.
                if (!_lines.TryGetValue(message.Line, out var file) ||
                    !file.BySid.Remove(message.Sid, out var stored)) continue;
                file.Messages.Remove(stored);
                _dirty.Add(file.Number);
                count++;
            }
        }
        if (count > 0) Changed?.Invoke();
        return count;
    }

    public void Save()
    {
        List<(string Path, string Text)> writes;
        using (_gate.EnterScope())
        {
            // Dirty lines that have no entry are dropped. The file name is the number without its
            // leading plus signs, e.g. "+15551234567" becomes "15551234567.json".
            writes = [.. _dirty.Where(_lines.ContainsKey)
                .Select(line => (Path.Combine(_directory,
                        line.TrimStart('+') + ".json"),
                    JsonSerializer.Serialize(_lines[line], Json)))];
            // Clearing happens under the same lock as serializing, so a change made after this
            // point marks its line again for the next Save.
            _dirty.Clear();
        }
        if (writes.Count == 0) return;
        Directory.CreateDirectory(_directory);
        foreach (var (path, text) in writes)
        {
            // The text is written to a ".new" file first and then moved over the target, so an
            // interrupted write leaves the previous file in place.
            File.WriteAllText(path + ".new", text);
            File.Move(path + ".new", path, overwrite: true);
        }
    }

    /// <summary>
    /// Applies change to every matching message across all lines. It marks each affected line dirty
    /// and returns the match count, and callers decide whether to raise Changed.
    /// </summary>
    private int Each(Func<StoredMessage, bool> which, Action<StoredMessage> change)
    {
        var count = 0;
        using (_gate.EnterScope())
        {
            foreach (var file in _lines.Values)
                foreach (var message in file.Messages.Where(which))
                {
                    change(message);
                    _dirty.Add(file.Number);
                    count++;
                }
        }
        return count;
    }

    /// <summary>
    /// Get-or-create: a new entry starts with no messages and no LastChecked.
    /// </summary>
    private LineFile Line(string number) =>
        _lines.TryGetValue(number, out var file)
            ? file
            : _lines[number] = new LineFile { Number = number };

    /// <summary>
    /// The same options are used for loading and saving, so property names stay camelCase in both
    /// directions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Number, LastChecked and Messages are persisted. BySid is only a lookup over Messages.
    /// </summary>
    private sealed class LineFile
    {
        public string Number { get; set; } = "";
        public DateTimeOffset? LastChecked { get; set; }
        public List<StoredMessage> Messages { get; set; } = [];

        [System.Text.Json.Serialization.JsonIgnore]
        public Dictionary<string, StoredMessage> BySid { get; } =
            new(StringComparer.Ordinal);

        public void Index()
        {
            BySid.Clear();
            // If a sid appears twice, the later message wins in the index while both stay in
            // Messages.
            foreach (var message in Messages) BySid[message.Sid] = message;
        }
    }
}
