// A design is two things at once, and this class holds the rules for both.
//
// As JSON it is defaults overlaid with the submitted values: any key the client
// leaves out keeps its default, any key it names must match the default's type
// and range — numbers are whole and within a limit, colours are colours — and a
// value that does not is reported and replaced by its default. Any key that is
// not in the defaults is dropped. So the stored design always holds a complete
// set of keys, and nothing else.
//
// As CSS it is the variables the widget styles itself with, followed by the
// design's own custom stylesheet, if it has one.
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ValroVel.Server.Design;

internal static partial class DesignCompiler
{
    // Everything the compiler offers, each leaf holding its default.
    private static readonly JsonObject Defaults = LoadDefaults();

    // What each setting has to be, and the range it is confined to.
    private static readonly Dictionary<string, Field> Fields = new(StringComparer.Ordinal)
    {
        ["position"] = new ChoiceField("bottom-right", "bottom-left", "top-right", "top-left"),
        ["scheme"] = new ChoiceField("light", "dark", "auto"),
        ["darkColors.*"] = new ColorField(),
        ["display"] = new ChoiceField("floating", "embedded"),
        ["embedSelector"] = new SelectorField(),
        ["offsetX"] = new IntField(0, 400),
        ["offsetY"] = new IntField(0, 400),
        ["width"] = new IntField(280, 720),
        ["height"] = new IntField(360, 1000),
        ["zIndex"] = new IntField(0, 2147483647),
        ["fontFamily"] = new FontField(),
        ["fontSize"] = new IntField(11, 22),
        ["radius.*"] = new IntField(0, 40),
        ["colors.*"] = new ColorField(),
        ["shadow"] = new ChoiceField("none", "soft", "medium", "strong"),
        ["header.title"] = new TextField(80),
        ["header.subtitle"] = new TextField(160),
        ["header.logo"] = new AssetField(),
        ["launcher.style"] = new ChoiceField("circle", "square", "pill"),
        ["launcher.size"] = new IntField(40, 80),
        ["launcher.icon"] = new ChoiceField("chat", "question", "headset", "logo"),
        ["launcher.label"] = new TextField(40),
        ["texts.*"] = new TextField(300),
        ["prechat.name"] = new ChoiceField("hidden", "optional", "required"),
        ["prechat.email"] = new ChoiceField("hidden", "optional", "required"),
        ["prechat.phone"] = new ChoiceField("hidden", "optional", "required"),
        ["prechat.phoneCountry"] = new CountryField(),
        ["offline.mode"] = new ChoiceField("form", "message", "hide"),
        ["offline.name"] = new ChoiceField("hidden", "optional", "required"),
        ["offline.email"] = new ChoiceField("hidden", "optional", "required"),
        ["offline.phone"] = new ChoiceField("hidden", "optional", "required"),
        ["behaviour.autoOpenSeconds"] = new IntField(0, 600),
        ["customCss"] = new CssField(20_000),
    };

    // The parts of a design that a free plan may not set. They are put back to
    // their defaults, so the colours, radius and everything else that ends up in
    // CSS can never be swapped out for a paid plan's on a free account.
    public static readonly IReadOnlyList<string> FreeLocked =
    [
        "display", "embedSelector", "offsetX", "offsetY", "width", "height", "zIndex",
        "fontFamily", "fontSize", "scheme", "colors", "darkColors", "radius", "shadow",
        "header.logo", "launcher.style", "launcher.size", "launcher.icon",
        "customCss",
    ];

    private abstract record Field;
    private sealed record ChoiceField(params string[] Choices) : Field;
    private sealed record IntField(int Min, int Max) : Field;
    private sealed record ColorField : Field;
    private sealed record TextField(int Max) : Field;
    private sealed record BoolField : Field;
    private sealed record FontField : Field;
    private sealed record SelectorField : Field;
    private sealed record AssetField : Field;
    private sealed record CssField(int Max) : Field;

    // A two-letter country code.
    private sealed record CountryField : Field;

    /// <summary>
    /// A deep copy, so callers can change it without touching the shared defaults.
    /// </summary>
    public static JsonObject DefaultConfig() => (JsonObject)Defaults.DeepClone();

    // The submitted design laid over the defaults. Every value that does not
    // pass its field is listed in problems and replaced by its default.
    public static JsonObject Normalize(JsonNode? input, Func<string, bool> assetExists, out List<string> problems)
    {
        problems = new List<string>();
        var design = new JsonObject();
        Walk(Defaults, input as JsonObject, design, "", assetExists, problems);
        // Non-object input still yields a complete default design. This problem comes after any
        // others in the list.
        if (input != null && input is not JsonObject) problems.Add("The design must be a JSON object.");
        return design;
    }

    private static void Walk(JsonObject defaults, JsonObject? input, JsonObject output, string prefix,
        Func<string, bool> assetExists, List<string> problems)
    {
        // Only keys in the defaults are visited, so unknown keys are dropped and the output keeps
        // the defaults' key order.
        foreach (var (key, fallback) in defaults)
        {
            var path = prefix + key;
            // A key sent as JSON null counts as left out: it gets its default and no problem is
            // reported.
            var given = input != null && input.TryGetPropertyValue(key, out var value) ? value : null;
            if (fallback is JsonObject group)
            {
                var nested = new JsonObject();
                // A group sent as a non-object is reported once, and every leaf under it takes its
                // default without further problems.
                if (given != null && given is not JsonObject) problems.Add(path + " must be an object.");
                Walk(group, given as JsonObject, nested, path + ".", assetExists, problems);
                output[key] = nested;
            }
            else
            {
                output[key] = given == null ? fallback!.DeepClone() : Check(path, given, fallback!, assetExists, problems);
            }
        }
    }

    private static JsonNode? Check(string path, JsonNode given, JsonNode fallback,
        Func<string, bool> assetExists, List<string> problems)
    {
        JsonNode Problem(string message)
        {
            problems.Add(path + ": " + message);
            return fallback.DeepClone();
        }

        var field = FieldFor(path, fallback);
        if (field is BoolField)
        {
            var kind = given.GetValueKind();
            if (kind != JsonValueKind.True && kind != JsonValueKind.False) return Problem("must be true or false.");
            return JsonValue.Create(given.GetValue<bool>());
        }
        if (field is IntField(var min, var max))
        {
            // The number is read back from its JSON text, so 2.0 and 2e1 pass as 2 and 20, while
            // 2.5 fails the whole-number test.
            if (given.GetValueKind() != JsonValueKind.Number
                || !double.TryParse(given.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                || number % 1 != 0)
                return Problem("must be a whole number.");
            if (number < min || number > max) return Problem($"must be from {min} to {max}.");
            // The range check above keeps the cast within int; the largest limit, 2147483647 for
            // zIndex, is exact as a double.
            return JsonValue.Create((int)number);
        }

        // Every field left past this point needs a string, so a number sent for a text or colour
        // setting is a problem.
        if (given.GetValueKind() != JsonValueKind.String) return Problem("must be text.");
        var text = given.GetValue<string>();
        switch (field)
        {
            case ColorField:
                if (!ColorPattern().IsMatch(text)) return Problem("must be a color such as #2563eb.");
                // Colours are stored lower-case, so #2563EB is kept as #2563eb.
                return JsonValue.Create(text.ToLowerInvariant());
            case ChoiceField(var choices):
                // Choices are case-sensitive: "Dark" is refused.
                if (!choices.Contains(text)) return Problem("must be one of " + string.Join(", ", choices) + ".");
                return JsonValue.Create(text);
            case CountryField:
                if (text.Length != 2 || !text.All(char.IsAsciiLetter))
                    return Problem("must be a two-letter country code such as US.");
                return JsonValue.Create(text.ToUpperInvariant());
            case FontField:
                if (!FontPattern().IsMatch(text))
                    return Problem("may contain letters, digits, spaces, commas, quotes and hyphens.");
                return JsonValue.Create(text);
            case SelectorField:
                if (!SelectorPattern().IsMatch(text)) return Problem("must be #id or .class.");
                return JsonValue.Create(text);
            case AssetField:
                // An empty name means no asset and is accepted without the existence check.
                if (text.Length == 0) return JsonValue.Create("");
                if (!AssetPattern().IsMatch(text)) return Problem("is not an uploaded file.");
                // The callback only sees names that already match the asset pattern.
                if (!assetExists(text)) return Problem("the uploaded file no longer exists.");
                return JsonValue.Create(text);
            case CssField(var cssMax):
            {
                // Custom CSS is measured raw and is not cleaned like text fields.
                if (text.Length > cssMax) return Problem($"can be at most {cssMax} characters.");
                // An import, an escape out of the style element, an expression or a
                // javascript: url is refused outright.
                var lower = text.ToLowerInvariant();
                // The lower-cased copy makes the check case-insensitive, so "@IMPORT" is refused
                // too. The original text is stored.
                if (lower.Contains("@import") || lower.Contains("</") || lower.Contains("expression(") || lower.Contains("javascript:"))
                    return Problem("may not contain @import, </, expression( or javascript:.");
                return JsonValue.Create(text);
            }
            case TextField(var textMax):
            {
                var cleaned = CleanText(text);
                // The limit applies after cleaning, so trimmed spaces and dropped controls do not
                // count: "  Hi  " is 2 characters.
                if (cleaned.Length > textMax) return Problem($"can be at most {textMax} characters.");
                return JsonValue.Create(cleaned);
            }
            default:
                return Problem("is not a setting.");
        }
    }

    // Keys are matched on their dotted path, then on their group's wildcard;
    // a key with neither is checked against the type of its default.
    private static Field FieldFor(string path, JsonNode fallback)
    {
        if (Fields.TryGetValue(path, out var field)) return field;
        var dot = path.LastIndexOf('.');
        // Only the last dot is used, so "colors.primary" matches "colors.*". A leading dot (dot 0)
        // gets no wildcard lookup.
        if (dot > 0 && Fields.TryGetValue(path[..dot] + ".*", out field)) return field;
        return fallback.GetValueKind() switch
        {
            JsonValueKind.Number => new IntField(0, 100_000),
            JsonValueKind.True or JsonValueKind.False => new BoolField(),
            _ => new TextField(300),
        };
    }

    // Load the default design.
    private static JsonObject LoadDefaults()
    {
        // A missing resource throws while the static fields initialise, so the first use of this
        // class fails with a TypeInitializationException.
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ValroVel.default-design.json")
            ?? throw new InvalidOperationException("The default design is missing from the build.");
        return JsonNode.Parse(stream)!.AsObject();
    }

    // Control characters other than line breaks are dropped, and so are
    // bidirectional controls: nothing in a greeting needs them, and a greeting
    // is echoed onto pages the site does not own.
    public static string CleanText(string text)
    {
        var cleaned = new StringBuilder(text.Length);
        // Trim runs first, so line breaks at either end go too. Inside the text "\r\n" becomes
        // "\n" and tabs are dropped.
        foreach (var c in text.Trim())
        {
            var drop = (c < ' ' && c != '\n') || c == 127
                || c is >= (char)0x202A and <= (char)0x202E
                     or >= (char)0x2066 and <= (char)0x2069;
            if (!drop) cleaned.Append(c);
        }
        return cleaned.ToString();
    }

    // Every setting a free plan may not set goes back to its default value.
    public static JsonObject Restrict(JsonObject config)
    {
        // Works on a copy; the caller's config is left unchanged.
        var restricted = (JsonObject)config.DeepClone();
        foreach (var path in FreeLocked)
        {
            var dot = path.IndexOf('.');
            // A top-level path resets its whole subtree, for example every colour at once.
            if (dot < 0) { restricted[path] = Defaults[path]!.DeepClone(); continue; }

            // Paths split at the first dot, so each holds at most one level. A group missing from
            // the config is skipped, not recreated.
            if (restricted[path[..dot]] is JsonObject group)
                group[path[(dot + 1)..]] = Defaults[path[..dot]]![path[(dot + 1)..]]!.DeepClone();
        }
        return restricted;
    }

    public static string Css(JsonObject config)
    {
        var css = new StringBuilder(":host{");
        // Values are written unescaped, so the config must have passed Normalize first; only the
        // field patterns limit what reaches the CSS.
        void Var(string name, string value) => css.Append("--lc-").Append(name).Append(':').Append(value).Append(';');

        // This writes into whichever block is open and is called three times. "primaryText"
        // becomes "--lc-primary-text".
        void Colors(string key) { foreach (var (name, value) in config[key]!.AsObject()) Var(Kebab(name), value!.GetValue<string>()); }
        Colors("colors");
        // A radius key "panel" holding 12 becomes "--lc-radius-panel:12px;".
        foreach (var (name, value) in config["radius"]!.AsObject()) Var("radius-" + Kebab(name), Px(value!));
        Var("font", config["fontFamily"]!.GetValue<string>());
        Var("font-size", Px(config["fontSize"]!));
        Var("width", Px(config["width"]!));
        Var("height", Px(config["height"]!));
        Var("offset-x", Px(config["offsetX"]!));
        Var("offset-y", Px(config["offsetY"]!));
        Var("launcher-size", Px(config["launcher"]!["size"]!));
        // The z-index is a bare integer, without px.
        Var("z", config["zIndex"]!.GetValue<int>().ToString(CultureInfo.InvariantCulture));
        var shadow = config["shadow"]!.GetValue<string>();
        // The fallback arm gives "medium" its shadow.
        Var("shadow", shadow switch
        {
            "none" => "none",
            "soft" => "0 4px 16px rgba(15,23,42,.10)",
            "strong" => "0 24px 64px rgba(15,23,42,.30)",
            _ => "0 12px 40px rgba(15,23,42,.18)",
        });
        css.Append('}');

        // Dark colours follow the panel's own mode switch, and the system only
        // when the panel is set to follow it.
        css.Append("\n:host([data-lc-scheme=dark]){");
        Colors("darkColors");
        // The dark colours are written twice: once for an explicit dark scheme, and once for
        // "auto" when the system prefers dark.
        css.Append("}\n@media (prefers-color-scheme: dark){:host([data-lc-scheme=auto]){");
        Colors("darkColors");
        css.Append("}}");

        var custom = config["customCss"]!.GetValue<string>();
        // Custom CSS comes last, so its rules follow every variable block.
        if (custom.Length > 0) css.Append('\n').Append("/* custom */\n").Append(custom);
        return css.ToString();
    }

    private static string Px(JsonNode value) =>
        value.GetValue<int>().ToString(CultureInfo.InvariantCulture) + "px";

    /// <summary>
    /// "bgHover" becomes "bg-hover"; a leading capital would give a leading hyphen.
    /// </summary>
    private static string Kebab(string camel)
    {
        var builder = new StringBuilder();
        foreach (var c in camel)
        {
            if (char.IsAsciiLetterUpper(c)) builder.Append('-').Append(char.ToLowerInvariant(c));
            else builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Accepts 3, 4, 6 or 8 hex digits after the #.
    /// </summary>
    [GeneratedRegex("^#([0-9a-fA-F]{3}|[0-9a-fA-F]{4}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$")]
    private static partial Regex ColorPattern();

    /// <summary>
    /// Between 1 and 200 characters, so an empty font is refused.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9 ,'""\-]{1,200}$")]
    private static partial Regex FontPattern();

    /// <summary>
    /// A # or . then a letter, then up to 63 more characters, so 65 characters at most.
    /// </summary>
    [GeneratedRegex(@"^[#.][A-Za-z][A-Za-z0-9_-]{0,63}$")]
    private static partial Regex SelectorPattern();

    // An uploaded asset's name; nothing else is ever served.
    [GeneratedRegex(@"^[0-9]{1,12}-[0-9a-f]{8}\.(png|jpg|gif|webp)$")]
    public static partial Regex AssetPattern();
}
