using System.Text;
using System.Text.Json;

namespace ValroVel.Server.Chat;

// Reads and validates a request's arguments. Strings are trimmed, control characters are dropped, and every
// string has a length cap, so a handler never has to remember to clean its input.
internal readonly struct Args
{
    public Args(JsonElement element) => Element = element;

    public JsonElement Element { get; }

    /// <summary>
    /// A JSON null counts the same as a missing field.
    /// </summary>
    public bool Has(string name) => Element.ValueKind == JsonValueKind.Object && Element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null;

    private JsonElement? Get(string name)
    {
        // When the element is not an object, every field reads as missing.
        if (Element.ValueKind == JsonValueKind.Object && Element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null) return value;
        return null;
    }

    public string? OptString(string name, int maxLength, bool multiline = false, bool required = false)
    {
        if (Get(name) is not { } v) return null;
        if (v.ValueKind != JsonValueKind.String) throw ApiException.BadRequest($"{name} must be text.");
        var text = Clean(v.GetString()!, multiline);
        // The cap is checked after cleaning, so dropped characters and trimmed spaces do not count
        // toward it.
        if (text.Length > maxLength) throw ApiException.BadRequest($"{name} can be at most {maxLength} characters.");
        // Text that is empty after cleaning counts as absent, so String() rejects a
        // whitespace-only value as missing.
        return text.Length == 0 ? null : text;
    }

    // Text that is required throws when it is missing; allowEmpty reads it as "", and required: false as null.
    public string String(string name, int maxLength, bool multiline = false, bool required = true, bool allowEmpty = false) =>
        OptString(name, maxLength, multiline)
        ?? (allowEmpty ? "" : required ? throw ApiException.BadRequest($"{name} is required.") : null!);

    // A login password is kept as typed: trimming or cleaning it would silently break them.
    public string? Password(string name)
    {
        if (Get(name) is not { } v) return null;
        if (v.ValueKind != JsonValueKind.String) throw ApiException.BadRequest($"{name} must be text.");
        var text = v.GetString()!;
        // The 256 limit counts UTF-16 code units.
        if (text.Length > 256) throw ApiException.BadRequest($"{name} can be at most 256 characters.");
        return text;
    }

    // Whole numbers arrive as JSON numbers; a fractional or non-number value is a client bug, not something to round.
    public long? OptLong(string name)
    {
        if (Get(name) is not { } v) return null;
        // TryGetInt64 fails for fractions and for numbers outside the long range.
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out var number)) throw ApiException.BadRequest($"{name} must be a whole number.");
        return number;
    }

    public long Long(string name) => OptLong(name) ?? throw ApiException.BadRequest($"{name} is required.");

    public int Int(string name, int fallback, int min, int max)
    {
        var value = OptLong(name);
        if (value == null) return fallback;
        // The range is checked on the long before the cast, so the cast cannot overflow.
        if (value < min || value > max) throw ApiException.BadRequest($"{name} must be from {min} to {max}.");
        return (int)value.Value;
    }

    public bool? OptBool(string name)
    {
        if (Get(name) is not { } v) return null;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw ApiException.BadRequest($"{name} must be true or false."),
        };
    }

    public bool Bool(string name, bool fallback = false) => OptBool(name) ?? fallback;

    public string Choice(string name, string fallback, params string[] choices)
    {
        var value = OptString(name, 64);
        if (value == null) return fallback;
        // The comparison is case-sensitive and runs on the cleaned text.
        if (!choices.Contains(value)) throw ApiException.BadRequest($"{name} must be one of: {string.Join(", ", choices)}.");
        return value;
    }

    // A nested object, with its strings cleaned and their length caps applied the same as the outer object's.
    public Args Object(string name)
    {
        // A missing object yields Empty, so reads on it return their fallbacks or nulls.
        if (Get(name) is not { } v) return Empty;
        if (v.ValueKind != JsonValueKind.Object) throw ApiException.BadRequest($"{name} must be an object.");
        return new Args(v);
    }

    // A free-form JSON value, handed around unchanged (rich text, design metadata).
    public System.Text.Json.Nodes.JsonNode? Node(string name)
    {
        if (Get(name) is not { } v) return null;
        // The value is parsed into a new node that does not depend on the request's document; its
        // strings are neither cleaned nor capped.
        return System.Text.Json.Nodes.JsonNode.Parse(v.GetRawText());
    }

    // A link shown to clients: absolute http(s), nothing else, so a javascript: URL can never reach a browser.
    public string? OptUrl(string name)
    {
        var value = OptString(name, 2048);
        if (value == null) return null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https") || string.IsNullOrEmpty(uri.Host))
            throw ApiException.BadRequest($"{name} must be an http:// or https:// address.");
        // The normalized form from Uri is returned, which may differ from the text as typed.
        return uri.AbsoluteUri;
    }

    // Normalizes typed text: strips terminal escapes, other control characters and text-direction overrides, trims
    // the ends. Newlines stay only where the field allows more than one line.
    public static string Clean(string text, bool multiline)
    {
        var result = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\r')
            {
                // In a multiline field, CRLF becomes one newline and a lone CR becomes a newline:
                // "a\r\nb" and "a\rb" both give "a\nb". In a single-line field, CR is dropped and
                // LF becomes a space.
                if (multiline && (i + 1 >= text.Length || text[i + 1] != '\n')) result.Append('\n');
                continue;
            }
            if (c == '\n' || c == '\t')
            {
                result.Append(multiline ? c : ' ');
                continue;
            }
            // This removes C0 controls, DEL and C1 controls, the bidi embeddings and overrides
            // U+202A–U+202E, the isolates U+2066–U+2069, and the byte-order mark.
            if (c < 0x20 || (c >= 0x7F && c <= 0x9F) || (c >= 0x202A && c <= 0x202E) || (c >= 0x2066 && c <= 0x2069) || c == 0xFEFF) continue;
            result.Append(c);
        }
        // Trimming runs last, so newlines at either end of multiline text are also removed.
        return result.ToString().Trim();
    }

    // A practical email check. Never a verification, just a typo filter.
    public static bool IsEmail(string value)
    {
        var at = value.LastIndexOf('@');
        return value.Length <= 254 && at > 0 && at < value.Length - 3
            && value.IndexOf('.', at) > at + 1 && !value.Any(char.IsWhiteSpace) && value.Count(c => c == '@') == 1;
    }

    /// <summary>
    /// Clone keeps the element usable independently of the document it was parsed from.
    /// </summary>
    public static Args Empty { get; } = new(JsonDocument.Parse("{}").RootElement.Clone());
}
