using Remote.Scripting;
using System.Text;

namespace Remote.Editing;

/// <summary>
/// Renaming a variable (shortcut F2). PHP, Perl and PowerShell mark a variable with a sigil; the
/// other languages are read by what stands around the name: a member after `.`, `->` or `::`,
/// and in shell a name that is expanded, assigned or handed to a command that takes names.
/// </summary>
public static class VariableRename
{
    /// <summary>Whether <paramref name="language"/> marks its variables with a sigil.</summary>
    private static bool HasSigil(CodeLanguage language) =>
        language == CodeLanguage.Php || language == CodeLanguage.Perl || language == CodeLanguage.PowerShell;

    /// <summary>
    /// Whether <paramref name="language"/> is one whose names can be told apart. Any other
    /// language is refused rather than renamed word by word.
    /// </summary>
    public static bool Knows(CodeLanguage language) =>
        HasSigil(language) || language == CodeLanguage.Shell || language == CodeLanguage.JavaScript ||
        language == CodeLanguage.Python || language == CodeLanguage.Ruby || language == CodeLanguage.Lua ||
        language == CodeLanguage.C || language == CodeLanguage.CSharp || language == CodeLanguage.Java ||
        language == CodeLanguage.Go || language == CodeLanguage.Rust;

    /// <summary>Whether a character can be part of a name.</summary>
    public static bool IsNameCharacter(char character) => char.IsLetterOrDigit(character) || character == '_';

    /// <summary>Whether <paramref name="text"/> is a name at all - letters, digits and underscores, not starting with a digit.</summary>
    public static bool IsName(ReadOnlySpan<char> text)
    {
        if (text.Length == 0 || char.IsDigit(text[0])) return false;
        foreach (char character in text) if (!IsNameCharacter(character)) return false;
        return true;
    }

    /// <summary>
    /// The name at <paramref name="index"/> (the caret may sit just past it) and where it starts,
    /// or <c>null</c> if there is no name there.
    /// </summary>
    public static (int Start, string Name)? NameAt(string text, int index)
    {
        // The caret may sit one past the last character, so an out-of-range index is pulled back
        // into 0..Length rather than thrown on.
        index = Math.Clamp(index, 0, text.Length);
        int start = index, end = index;
        while (start > 0 && IsNameCharacter(text[start - 1])) start--;
        while (end < text.Length && IsNameCharacter(text[end])) end++;
        // The scan runs both ways from the caret, so a caret just after a name or just before one
        // finds it; null only when neither neighbour is a name character.
        return end > start ? (start, text[start..end]) : null;
    }

    /// <summary>
    /// What the name at <paramref name="start"/> is, going on the characters around it - a sigil,
    /// a member, a free name or nothing.
    /// </summary>
    public static NameRole RoleAt(CodeLanguage language, string text, int start, int length)
    {
        // Unknown languages and spans outside the text give None, so callers need not check bounds
        // first.
        if (!Knows(language) || start < 0 || length <= 0 || start + length > text.Length) return NameRole.None;
        char before = start > 0 ? text[start - 1] : '\0';
        char beforeThat = start > 1 ? text[start - 2] : '\0';
        char after = start + length < text.Length ? text[start + length] : '\0';
        if (HasSigil(language))
        {
            // Perl's `@` and `%` sigils count as well as `$`, and the braced form `${name}` is
            // accepted for every sigil language.
            string sigils = language == CodeLanguage.Perl ? "$@%" : "$";
            return sigils.Contains(before) || (before == '{' && sigils.Contains(beforeThat)) ? NameRole.Sigil : NameRole.None;
        }
        if (language == CodeLanguage.Shell)
        {
            // An expansion, an arithmetic context, an assignment, or a word handed to a command
            // that takes names (read back over any options and other names before it).
            if (before == '$' || (before == '{' && beforeThat == '$') ||
                ((before == '!' || before == '#') && beforeThat == '{' && start > 2 && text[start - 3] == '$'))
                return NameRole.Shell;
            // When start is 0 and the text opens with a newline, the search lands at 1, past
            // start; the next line pulls it back so the slice length is never negative.
            int lineStart = text.LastIndexOf('\n', Math.Max(0, start - 1)) + 1;
            if (lineStart > start) lineStart = start;
            ReadOnlySpan<char> line = text.AsSpan(lineStart, start - lineStart);
            // An unclosed `((` earlier on the same line means an arithmetic context, where shell
            // names appear without `$`.
            int opened = line.LastIndexOf("((".AsSpan());
            if (opened >= 0 && line[opened..].IndexOf("))".AsSpan()) < 0 && !IsNameCharacter(before)) return NameRole.Shell;
            bool wordStart = start == lineStart || char.IsWhiteSpace(before) || before is '&' or '(' or ';' or '|';
            // At a word start, `name=`, `name+=` and `name[` are assignments.
            if (wordStart && (after == '=' || (after == '+' && start + length + 1 < text.Length && text[start + length + 1] == '=') || after == '['))
                return NameRole.Shell;
            if (wordStart)
            {
                // Words are read backwards from the name, skipping options and other names (or
                // `name=value`), until a naming command is met: in `local -r a b`, `b` reaches
                // `local`. Any other word stops the search.
                string[] words = line.ToString().Split([' ', '\t', ';', '&', '|', '('], StringSplitOptions.RemoveEmptyEntries);
                for (int word = words.Length - 1; word >= 0; word--)
                {
                    if (Array.IndexOf(ShellNaming, words[word]) >= 0) return NameRole.Shell;
                    if (words[word].StartsWith('-') || IsName(words[word].Split('=')[0])) continue;
                    break;
                }
            }
            return NameRole.None;
        }
        // A word of the language's own isn't a name.
        if (language.Words.Contains(text.Substring(start, length),
                language.IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal))
            return NameRole.None;
        // After `.`, `->` or `::` the name is a member.
        if (before == '.' || (before == '>' && beforeThat == '-') || (before == ':' && beforeThat == ':'))
            return NameRole.Member;
        return NameRole.Free;
    }

    private static readonly string[] ShellNaming =
        ["export", "local", "declare", "typeset", "readonly", "unset", "read", "for", "select"];

    /// <summary>
    /// Every place <paramref name="name"/> stands as a <paramref name="role"/>, as offsets into
    /// <paramref name="text"/> - word edges, code, one role at a time.
    /// </summary>
    public static IReadOnlyList<int> Places(CodeLanguage language, string text, string name, NameRole role)
    {
        List<int> places = new();
        if (role is NameRole.None || !IsName(name)) return places;
        var lines = text.Split('\n');
        IReadOnlyList<Token>[]? colouring = null;
        int[] lineStarts = new int[lines.Length];
        // Each line starts one past the previous line's end, counting the removed newline: lines
        // "ab" and "c" start at 0 and 3.
        for (int line = 0, offset = 0; line < lines.Length; lineStarts[line] = offset, offset += lines[line].Length + 1, line++) { }
        // Sigil and shell names are still found inside strings, where they are interpolated;
        // other names inside a string are left alone.
        bool shell = role is NameRole.Sigil or NameRole.Shell;
        // The search resumes past the whole match, so overlapping occurrences are never reported.
        for (int at = text.IndexOf(name, StringComparison.Ordinal); at >= 0; at = text.IndexOf(name, at + name.Length, StringComparison.Ordinal))
        {
            // Both edges are checked so that `a` is not found inside `ab` or `ba`.
            if (at > 0 && IsNameCharacter(text[at - 1])) continue;
            if (at + name.Length < text.Length && IsNameCharacter(text[at + name.Length])) continue;
            if (RoleAt(language, text, at, name.Length) != role) continue;
            // Colouring is costly and is done at most once, and only after some occurrence has
            // passed the role check.
            colouring ??= language.Colour(text, lines);
            // A miss returns the complement of the next larger start, so one less is the line that
            // holds the offset: starts [0, 3] and offset 4 give line 1.
            int lineNumber = Array.BinarySearch(lineStarts, at); int line = lineNumber >= 0 ? lineNumber : ~lineNumber - 1;
            int offsetInLine = at - lineStarts[line]; TokenKind kind = TokenKind.Text;
            foreach (var token in line < colouring.Length ? colouring[line] : Array.Empty<Token>())
                if (token.Start <= offsetInLine && offsetInLine < token.Start + token.Length) { kind = token.Kind; break; }
            // Comments are always skipped; string contents are skipped only for roles that are not
            // interpolated.
            if (kind == TokenKind.Comment || (!shell && kind == TokenKind.ShellString)) continue;
            places.Add(at);
        }
        return places;
    }

    /// <summary>
    /// What the edit changes: from where, across how much, and what text goes in.
    /// </summary>
    public static (int Start, int Length, string NewText) Change(string text, IReadOnlyList<int> places, string from, string to)
    {
        // No places gives an empty edit at offset 0 that changes nothing.
        if (places.Count is 0) return (0, 0, "");
        // Places must be ascending and must not overlap, as Places returns them. One edit spans
        // from the first place to the end of the last, and the text between places is copied
        // unchanged.
        int start = places[0], end = places[^1] + from.Length;
        var builder = new StringBuilder(end - start + places.Count * Math.Max(0, to.Length - from.Length));
        int index = start;
        foreach (int place in places)
        {
            // For "a+a", places [0, 2], `a` to `bb`: start 0, length 3, new text "bb+bb".
            builder.Append(text, index, place - index).Append(to);
            index = place + from.Length;
        }
        return (start, end - start, builder.ToString());
    }
}
