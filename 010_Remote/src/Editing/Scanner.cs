using Remote.Scripting;

namespace Remote.Editing;

/// <summary>
/// Reads text a line at a time and says what each stretch of it is. State that runs on to the next
/// line (an open comment, a string, a heredoc) is the scanner's own, so one scanner reads one text.
/// </summary>
internal abstract class Scanner
{
    /// <summary>Colours the characters from <paramref name="from"/> up to <paramref name="end"/>;
    /// <paramref name="lineStart"/> says the part begins a line.</summary>
    public abstract void Part(string s, int from, int end, Sink sink, bool lineStart);

    /// <summary>Colours a whole line.</summary>
    public void Line(string line, Sink sink) => Part(line, 0, line.Length, sink, true);

    /// <summary>Whether <paramref name="token"/> stands at <paramref name="i"/>, before <paramref name="end"/>.</summary>
    protected static bool At(string s, int i, int end, string token) =>
        end - i >= token.Length && string.CompareOrdinal(s, i, token, 0, token.Length) == 0;

    protected static bool AtIgnoreCase(string s, int i, int end, string token) =>
        end - i >= token.Length && string.Compare(s, i, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>Where <paramref name="token"/> next stands from <paramref name="from"/>, wholly before <paramref name="end"/>; -1 where it does not.</summary>
    protected static int Find(string s, string token, int from, int end) =>
        from > end ? -1 : s.IndexOf(token, from, end - from, StringComparison.Ordinal);

    /// <summary>A letter, a digit or an underscore.</summary>
    protected static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>A letter or an underscore: what a name starts with.</summary>
    protected static bool IsWordStart(char c) => char.IsLetter(c) || c == '_';
}

/// <summary>The coloured stretches of one line, in the order they were found.</summary>
internal sealed class Sink
{
    public List<Token> Tokens { get; } = [];

    /// <summary>Colours the characters from <paramref name="start"/> up to <paramref name="end"/>; an empty stretch is left out.</summary>
    public void Add(int start, int end, TokenKind kind)
    {
        if (end > start) Tokens.Add(new Token(start, end - start, kind));
    }

    /// <summary>The line's tokens; the sink is empty again for the next line.</summary>
    public Token[] Take()
    {
        Token[] taken = [.. Tokens];
        Tokens.Clear();
        return taken;
    }
}

/// <summary>A kind of string: how it opens and closes, its escape (<c>'\0'</c> for none), whether it may run on over
/// lines, whether variables are read inside it, and its colour.</summary>
internal sealed record Quote(string Open, string Close, char Escape, bool Lines, bool Variables, TokenKind Kind);

/// <summary>How a language writes a heredoc: not at all, as the shell does (<c>&lt;&lt;END</c>), or as PHP does (<c>&lt;&lt;&lt;END</c>).</summary>
internal enum Heredoc
{
    None,
    Shell,
    Php,
}

/// <summary>The table a <see cref="CodeScanner"/> reads a language by.</summary>
internal sealed class Rules
{
    public string[] LineComments { get; init; } = [];
    public (string Open, string Close)[] BlockComments { get; init; } = [];
    public Quote[] Quotes { get; init; } = [];

    /// <summary>The keywords, separated by spaces.</summary>
    public string Keywords { get; init; } = "";

    /// <summary>The builtins, separated by spaces.</summary>
    public string Builtins { get; init; } = "";

    /// <summary><c>$name</c> is a variable.</summary>
    public bool Dollar { get; init; }
    /// <summary>A word after a blank and a dash is an option.</summary>
    public bool Options { get; init; }
    /// <summary>Lines are commands: their first word is a program.</summary>
    public bool Commands { get; init; }
    /// <summary>A word before a bracket is a call.</summary>
    public bool Calls { get; init; }
    /// <summary>A statement's first word is a directive's name.</summary>
    public bool Directives { get; init; }
    /// <summary>A name and a colon at the start of a line is a target.</summary>
    public bool Targets { get; init; }
    /// <summary>A string before a colon is a key.</summary>
    public bool KeyStrings { get; init; }
    /// <summary>A line comment opens only where a word could start.</summary>
    public bool CommentAtWordStart { get; init; }
    /// <summary>The keywords are the same in any case.</summary>
    public bool IgnoreCase { get; init; }
    /// <summary>A # at the start of a line opens a preprocessor line.</summary>
    public bool LineDirective { get; init; }

    /// <summary>The character an annotation starts with (<c>@</c>); <c>'\0'</c> for none.</summary>
    public char Directive { get; init; }
    public Heredoc Heredoc { get; init; }

    /// <summary>Where the language ends and the one around it takes over again (<c>?&gt;</c>).</summary>
    public string? Exit { get; init; }

    /// <summary>Characters that may stand inside a word besides letters, digits and <c>_</c>.</summary>
    public string WordExtra { get; init; } = "";

    /// <summary>The characters coloured as operators.</summary>
    public string Operators { get; init; } = "";

    public HashSet<string> KeywordSet => _keywordSet ??= Set(Keywords);
    public HashSet<string> BuiltinSet => _builtinSet ??= Set(Builtins);

    private HashSet<string>? _keywordSet, _builtinSet;

    private HashSet<string> Set(string words) =>
        new(words.Split(' ', StringSplitOptions.RemoveEmptyEntries), IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
}

/// <summary>The line ending a text file is written with.</summary>
public enum LineEnding
{
    Lf,
    CrLf,
    Cr,
}

/// <summary>The encoding a text file is written in.</summary>
public enum TextEncoding
{
    Utf8,
    Utf8Bom,
    Utf16Le,
    Utf16Be,
    Latin1,
}

/// <summary>What a name is where it stands, which says which of its other places a rename takes along: none, a variable
/// after its sigil, one the shell sets, a member after a point, or any name.</summary>
public enum NameRole
{
    None,
    Sigil,
    Shell,
    Member,
    Free,
}
