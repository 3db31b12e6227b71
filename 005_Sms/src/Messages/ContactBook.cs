/*
 * Keeps a map from phone number to display name, loaded from contacts.json in the given directory
 * and rewritten whole after each change. A missing, malformed or unreadable file gives an empty
 * book. Every read and write of the map happens under one lock. Name writes a ".new" file and
 * moves it over the real one, then raises Changed.
 */
using System.Text.Json;
namespace Sms.Messages;
public sealed class ContactBook
{
    private readonly string _path;
    private Dictionary<string, string> _names;
    private readonly Lock _gate = new();
    public ContactBook(string directory)
    {
        _path = Path.Combine(directory, "contacts.json");
        // A file holding JSON null deserializes to null, so the ?? falls back to an empty map.
        try { _names = File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new() : new(); }
        catch(Exception ex) when(ex is JsonException or IOException) { _names = new(); }
    }
    public event Action? Changed;
    public string? NameOf(string party) { using Lock.Scope guard = _gate.EnterScope(); return _names.TryGetValue(party, out var n) ? n : null; }
    public string Display(string party) => NameOf(party) ?? Phones.PhoneNumber.Display(party);
    public IReadOnlyDictionary<string, string> All
    { get { using Lock.Scope guard = _gate.EnterScope(); return new Dictionary<string, string>(_names); } }
    public void Name(string party, string? name)
    {
        lock(_gate)
        {
            // A null or blank name deletes the entry, and stored names are trimmed.
            if(string.IsNullOrWhiteSpace(name)) _names.Remove(party); else _names[party] = name.Trim();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path + ".new", JsonSerializer.Serialize(_names, Json));
            File.Move(_path + ".new", _path, true);
        }
        // Raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke();
    }
    /// <summary>
    /// Matches the raw number, its formatted form or the name: "555" matches "+12025550123" through
    /// the raw number.
    /// </summary>
    public bool Matches(string party, string text) => party.Contains(text, StringComparison.OrdinalIgnoreCase)
        || Phones.PhoneNumber.Display(party).Contains(text, StringComparison.OrdinalIgnoreCase)
        || (NameOf(party)?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
