namespace Remote.Scripting;

/// <summary>What the script editor knows about a remote script: which words
/// follow, what every {{NAME}} stands for, and how each line is coloured.
/// Every question is put to what is typed, line by line, with the caret
/// where it stands.</summary>
public static class ScriptSyntax
{
    /// <summary>The statements, with what they take and what they do - the
    /// order they keep is the order their names are offered in.</summary>
    public static IReadOnlyList<StatementHelp> Statements { get; } =
    [
        new("run", "run COMMAND",
            "Runs COMMAND on the server, as the user who signed in. A status other than 0 stops the "
            + "script, as failed."),
        new("sudo", "sudo COMMAND", "Runs COMMAND as root, through sudo - with the session's password."),
        new("as", "as USER COMMAND", "Runs COMMAND as USER, through sudo."),
        new("try", "try run|sudo|as ...",
            "A command whose failure is noted and passed over."),
        new("capture", "capture NAME = COMMAND",
            "Runs COMMAND and keeps what it wrote as {{NAME}}. run, sudo and as may stand in front of it."),
        new("set", "set NAME = TEXT", "{{NAME}} is TEXT from here on."),
        new("echo", "echo TEXT", "Writes TEXT to the log."),
        new("if", "if [not] CONDITION",
            "The lines up to else or end run when it holds: run COMMAND, exists PATH, A == B, A != B, "
            + "A contains B."),
        new("else", "else", "The lines up to end run when the if above does not hold."),
        new("end", "end", "Closes an if or a for."),
        new("for", "for NAME in A B C", "Runs the lines up to end once for each word, with {{NAME}} the word."),
        new("upload", "upload LOCAL REMOTE",
            "Sends a file of this computer to the server. A REMOTE that ends in / is a folder."),
        new("download", "download REMOTE LOCAL",
            "Brings a file of the server to this computer. A LOCAL that ends in \\ is a folder."),
        new("sleep", "sleep SECONDS", "Waits."),
        new("timeout", "timeout SECONDS",
            "How long each command after this may take (300 at the start)."),
        new("fail", "fail TEXT", "Stops the script as failed, with TEXT as the reason."),
        new("stop", "stop", "Stops the script as done."),
    ];

    /// <summary>The words that may follow a statement's first word:
    /// <c>not</c> and <c>exists</c> after <c>if</c>, <c>in</c> after <c>for</c>.</summary>
    private static readonly StatementHelp[] Inner =
    [
        new("not", "not CONDITION", "Turns the condition round."),
        new("exists", "exists PATH", "There is a file or folder PATH on the server."),
        new("in", "for NAME in A B C", "The words follow."),
    ];

    /// <summary>The values every script may name without giving them one;
    /// <see cref="Known(string)"/> adds those the script gives itself.</summary>
    public static IReadOnlyList<(string Name, string Says)> BuiltIn { get; } =
    [
        ("host", "the server of the session"),
        ("port", "the port of the session"),
        ("user", "the user who signed in"),
        ("name", "what the session is called"),
        ("date", "today, as 2026-10-05"),
        ("time", "now, as 143015"),
        ("status", "the exit status of the last command"),
        ("output", "what the last command wrote"),
    ];

    private static readonly string[] Commands = ["run", "sudo", "as"];

    private static StatementHelp? Statement(string word) =>
        Statements.FirstOrDefault(s => s.Word.Equals(word, StringComparison.OrdinalIgnoreCase));

    private static bool IsCommand(string word) => Commands.Contains(word, StringComparer.OrdinalIgnoreCase);

    /// <summary>Every name the script gives a value through <c>capture</c>,
    /// <c>set</c> or <c>for</c>, with the line it is first given one on, in
    /// the order of those lines.</summary>
    public static IReadOnlyList<(string Name, int Line)> Defined(string text)
    {
        var names = new List<(string, int)>();
        var number = 0;
        foreach (var raw in text.Split('\n'))
        {
            number++;
            // At most three parts are taken, so in set A = B C the value is never split; = counts
            // as a separator, so set A=B still yields A as the name.
            var words = raw.Trim().Split([' ', '\t', '='], 3,
                StringSplitOptions.RemoveEmptyEntries);
            if (words.Length >= 2
                && words[0].ToLowerInvariant() is "set" or "capture" or "for"
                && Script.IsName(words[1])
                && !names.Exists(n => n.Item1.Equals(words[1], StringComparison.OrdinalIgnoreCase)))
                names.Add((words[1], number));
        }
        return names;
    }

    /// <summary>Every name that has a value: the built-in ones and those the
    /// script gives itself.</summary>
    public static HashSet<string> Known(string text)
    {
        var known = new HashSet<string>(BuiltIn.Select(b => b.Name), StringComparer.OrdinalIgnoreCase);
        known.UnionWith(Defined(text).Select(d => d.Name));
        return known;
    }

    /// <summary>How one line of the script is coloured, as runs of one kind;
    /// plain characters are left out. Without <paramref name="known"/> every
    /// <c>{{NAME}}</c> is painted as one that has a value.</summary>
    public static List<Token> Tokens(string line, IReadOnlySet<string>? known = null)
    {
        var kinds = new TokenKind[line.Length];
        var at = Skip(line, 0);
        if (at >= line.Length) { }
        else if (line[at] == '#')
            Fill(kinds, at, line.Length, TokenKind.Comment);
        else
        {
            Paint(line, at, kinds);
            // Braces runs after Paint so a {{NAME}} inside a command, value or string is painted
            // over what Paint gave it; a {{ inside a comment keeps the comment kind.
            Braces(line, kinds, known);
        }
        var tokens = new List<Token>();
        for (var i = 0; i < line.Length;)
        {
            var j = i + 1;
            while (j < line.Length && kinds[j] == kinds[i])
                j++;
            if (kinds[i] != TokenKind.Plain)
                tokens.Add(new Token(i, j - i, kinds[i]));
            i = j;
        }
        return tokens;
    }

    /// <summary>The first index at or after <paramref name="at"/> that is not blank.</summary>
    private static int Skip(string line, int at)
    {
        while (at < line.Length && char.IsWhiteSpace(line[at]))
            at++;
        return at;
    }

    /// <summary>The index just past the word that starts at <paramref name="at"/>.</summary>
    private static int WordEnd(string line, int at)
    {
        while (at < line.Length && !char.IsWhiteSpace(line[at]))
            at++;
        return at;
    }

    /// <summary>Paints the half-open run [<paramref name="from"/>,
    /// <paramref name="to"/>) with one kind, cut to the line.</summary>
    private static void Fill(TokenKind[] kinds, int from, int to, TokenKind kind)
    {
        for (var i = Math.Max(from, 0); i < Math.Min(to, kinds.Length); i++)
            kinds[i] = kind;
    }

    /// <summary>Paints the statement that starts at <paramref name="at"/>:
    /// its word, the names it gives a value, and the command or condition it
    /// carries. The <c>{{NAME}}</c>s are painted afterwards
    /// (<see cref="Braces"/>).</summary>
    private static void Paint(string line, int at, TokenKind[] kinds)
    {
        var end = WordEnd(line, at);
        var word = line[at..end].ToLowerInvariant();
        if (Statement(word) is null)
        {
            Fill(kinds, at, end, TokenKind.Error);
            return;
        }
        Fill(kinds, at, end, TokenKind.Keyword);
        var rest = Skip(line, end);
        switch (word)
        {
            case "run" or "sudo":
                Shell(line, rest, kinds);
                break;
            case "as":
                var user = WordEnd(line, rest);
                Fill(kinds, rest, user, TokenKind.User);
                Shell(line, Skip(line, user), kinds);
                break;
            case "try":
                if (rest >= line.Length)
                    break;
                // try takes only run, sudo or as; Paint is called again so the command after try
                // is painted as that statement.
                if (IsCommand(line[rest..WordEnd(line, rest)]))
                    Paint(line, rest, kinds);
                else
                    Fill(kinds, rest, line.Length, TokenKind.Error);
                break;
            case "capture":
                var command = Assignment(line, rest, kinds);
                // With no =, Assignment has painted the name already and nothing after it is a
                // command or value.
                if (command < 0) break;
                command = Skip(line, command);
                // A command word with something after it is a statement of
                // its own; anything else is a shell command.
                var first = WordEnd(line, command);
                // A lone run, sudo or as after capture NAME = is itself the shell command; it is a
                // statement only when a command follows it.
                if (IsCommand(line[command..first]) && Skip(line, first) < line.Length)
                    Paint(line, command, kinds);
                else
                    Shell(line, command, kinds);
                break;
            case "set":
                var value = Assignment(line, rest, kinds);
                if (value < 0) break;
                Fill(kinds, Skip(line, value), line.Length, TokenKind.Value);
                break;
            case "echo" or "fail":
                Fill(kinds, rest, line.Length, TokenKind.Value);
                break;
            case "timeout" or "sleep":
                // A number of seconds or a {{NAME}}; anything else is an error.
                var arg = line[rest..].Trim();
                Fill(kinds, rest, line.Length,
                    arg.Length == 0 || arg.Contains("{{", StringComparison.Ordinal)
                    || double.TryParse(arg, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _)
                        ? TokenKind.Number
                        : TokenKind.Error);
                break;
            case "upload" or "download":
                Quoted(line, rest, kinds);
                break;
            case "if":
                Condition(line, rest, kinds);
                break;
            case "for":
                var name = WordEnd(line, rest);
                Fill(kinds, rest, name, Script.IsName(line[rest..name])
                    ? TokenKind.Name
                    : TokenKind.Error);
                var inStart = Skip(line, name);
                var inEnd = WordEnd(line, inStart);
                // A for with only a name stops here; inEnd equals inStart then, so nothing is painted.
                if (inStart >= line.Length) break;
                Fill(kinds, inStart, inEnd, line[inStart..inEnd].Equals("in", StringComparison.OrdinalIgnoreCase)
                    ? TokenKind.Keyword
                    : TokenKind.Error);
                Quoted(line, inEnd, kinds);
                break;
            case "end" or "else" or "stop":
                Fill(kinds, rest, line.Length, TokenKind.Error);
                break;
        }
    }

    /// <summary>Paints the <c>name =</c> a statement that gives a name starts
    /// with, and returns the index past the <c>=</c>; -1 when there is no
    /// <c>=</c>.</summary>
    private static int Assignment(string line, int from, TokenKind[] kinds)
    {
        // from can be line.Length when the statement word ends the line; the Math.Min keeps
        // IndexOf in range.
        var at = line.IndexOf('=', Math.Min(from, line.Length));
        if (at < 0)
        {
            var end = WordEnd(line, from);
            Fill(kinds, from, end, Script.IsName(line[from..end]) ? TokenKind.Name : TokenKind.Error);
            return -1;
        }
        // The name is trimmed only at its end; from is already past the blanks, so name.Length
        // marks where it stops.
        var name = line[from..at].TrimEnd();
        Fill(kinds, from, from + name.Length, Script.IsName(name)
            ? TokenKind.Name
            : TokenKind.Error);
        kinds[at] = TokenKind.Operator;
        return at + 1;
    }

    /// <summary>Paints the double-quoted strings from
    /// <paramref name="from"/>, each up to its closing quote or the end of
    /// the line.</summary>
    private static void Quoted(string line, int from, TokenKind[] kinds)
    {
        for (var i = from; i < line.Length; i++)
        {
            if (line[i] != '"')
                continue;
            var close = line.IndexOf('"', i + 1);
            var end = close < 0 ? line.Length : close + 1;
            Fill(kinds, i, end, TokenKind.Value);
            i = end - 1;
        }
    }

    /// <summary>An <c>if</c>'s condition from <paramref name="from"/>: leading
    /// <c>not</c>, then a command, <c>exists</c> with its path, or two values
    /// and an operator.</summary>
    private static void Condition(string line, int from, TokenKind[] kinds)
    {
        var first = WordEnd(line, from);
        // Only one not is taken; a second one is read as the start of the condition.
        if (line[from..first].Equals("not", StringComparison.OrdinalIgnoreCase))
        {
            Fill(kinds, from, first, TokenKind.Keyword);
            from = Skip(line, first);
            first = WordEnd(line, from);
        }
        var word = line[from..first];
        if (IsCommand(word))
        {
            Paint(line, from, kinds);
            return;
        }
        if (word.Equals("exists", StringComparison.OrdinalIgnoreCase))
        {
            Fill(kinds, from, first, TokenKind.Keyword);
            Quoted(line, first, kinds);
            return;
        }
        // The operators are tried in this order and the first one found splits the line, so a ==
        // is taken before a contains in the same line. The blanks around each are part of the
        // match, so a==b is not split.
        foreach (var op in new[] { " == ", " != ", " contains " })
        {
            var at = line.IndexOf(op, Math.Min(from, line.Length), StringComparison.OrdinalIgnoreCase);
            if (at < 0)
                continue;
            Fill(kinds, from, at, TokenKind.Value);
            // The blanks are left out of the paint; contains, being longer than two characters, is
            // painted as a word, == and != as operators.
            Fill(kinds, at + 1, at + op.Length - 1,
                op.Trim().Length > 2 ? TokenKind.Keyword : TokenKind.Operator);
            Fill(kinds, at + op.Length, line.Length, TokenKind.Value);
            return;
        }
    }

    /// <summary>A shell command from <paramref name="from"/>: programs and
    /// options, strings and variables, operators, numbers and a trailing
    /// comment. What the walk does not recognise stays plain.</summary>
    private static void Shell(string line, int from, TokenKind[] kinds)
    {
        var readsArguments = true;
        for (var at = from; at < line.Length;)
        {
            var ch = line[at];
            if (char.IsWhiteSpace(ch))
            {
                at++;
                continue;
            }
            // A # is a comment only at the start of a word; in the middle of one, as in a#b, it is
            // part of the word.
            if (ch == '#' && (at == from || char.IsWhiteSpace(line[at - 1])))
            {
                Fill(kinds, at, line.Length, TokenKind.Comment);
                return;
            }
            if (ch is '"' or '\'')
            {
                var close = at + 1;
                while (close < line.Length && line[close] != ch)
                    close += ch == '"' && line[close] == '\\' ? 2 : 1;
                var end = Math.Min(close + 1, line.Length);
                Fill(kinds, at, end, TokenKind.ShellString);
                readsArguments = false;
                at = end;
                continue;
            }
            if (ch == '$' && at + 1 < line.Length
                && (char.IsAsciiLetterOrDigit(line[at + 1]) || line[at + 1]
                    is '_' or '{' or '$' or '?' or '*' or '#' or '@' or '!'))
            {
                var end = at + 2;
                if (line[at + 1] == '{')
                {
                    // The search starts at the $, so it finds the } that closes this ${...};
                    // without one the variable runs to the end of the line.
                    var close = line.IndexOf('}', at);
                    end = close < 0 ? line.Length : close + 1;
                }
                else if (char.IsAsciiLetter(line[at + 1]) || line[at + 1] == '_')
                    while (end < line.Length && (char.IsAsciiLetterOrDigit(line[end]) || line[end] == '_'))
                        end++;
                Fill(kinds, at, end, TokenKind.ShellVariable);
                at = end;
                continue;
            }
            if ("|&;<>()".Contains(ch))
            {
                var end = at + 1;
                while (end < line.Length && "|&;<>()".Contains(line[end]))
                    end++;
                Fill(kinds, at, end, TokenKind.Operator);
                // After |, &, ; or ( the next word is a program again; a & that follows < or > is
                // part of a redirection such as 2>&1 and does not start a new command.
                readsArguments = line.AsSpan(at, end - at).IndexOfAny("|&;(") >= 0
                    && (line[at] != '&' || at == 0 || line[at - 1] is not ('<' or '>'));
                // A <& or >& pair on its own is a redirection, so the word after it is a target,
                // not a program.
                if (end - at == 2 && line[at] is '<' or '>' && line[at + 1] == '&')
                    readsArguments = false;
                at = end;
                continue;
            }
            var wordEnd = at;
            while (wordEnd < line.Length && !char.IsWhiteSpace(line[wordEnd])
                && !"|&;<>()".Contains(line[wordEnd])
                && (line[wordEnd] != '"' && line[wordEnd] != '\'' && (line[wordEnd] != '$' || wordEnd <= at)))
                wordEnd++;
            // At least one character is always taken, so the walk moves on even at a character no
            // rule above takes, such as a lone $ that starts no variable.
            wordEnd = Math.Max(wordEnd, at + 1);
            var text = line[at..wordEnd];
            if (text[0] == '-' && text.Length > 1)
                Fill(kinds, at, wordEnd, TokenKind.Option);
            else if (readsArguments)
            {
                var equals = text.IndexOf('=');
                // NAME=value before a program sets a variable for it; the program still follows,
                // so readsArguments stays true.
                if (equals > 0 && Script.IsName(text[..equals]))
                {
                    Fill(kinds, at, at + equals, TokenKind.ShellVariable);
                    kinds[at + equals] = TokenKind.Operator;
                }
                else
                {
                    Fill(kinds, at, wordEnd, TokenKind.Program);
                    // These words run the word after them as a program, so the next word is
                    // painted as one too; after any other program the words are arguments.
                    readsArguments = text is "sudo" or "time" or "nice" or "exec" or "then"
                        or "else" or "env" or "nohup" or "xargs" or "while" or "do" or "if";
                }
            }
            else if (text.All(char.IsAsciiDigit))
                Fill(kinds, at, wordEnd, TokenKind.Number);
            at = wordEnd;
        }
    }

    /// <summary>Paints every <c>{{NAME}}</c> outside a comment: as a value
    /// when <paramref name="known"/> holds it or is null, otherwise as a
    /// name that has no value.</summary>
    private static void Braces(string line, TokenKind[] kinds, IReadOnlySet<string>? known)
    {
        for (var at = line.IndexOf("{{", StringComparison.Ordinal); at >= 0;
            at = line.IndexOf("{{", at + 2, StringComparison.Ordinal))
        {
            var close = line.IndexOf("}}", at + 2, StringComparison.Ordinal);
            // With no closing }} after this {{, none follows any later {{ either, so the loop can
            // stop.
            if (close < 0)
                return;
            var name = line[(at + 2)..close];
            // Only the first character is checked for a comment, which is enough because a comment
            // always runs to the end of the line.
            if (Script.IsName(name) && kinds[at] != TokenKind.Comment)
                Fill(kinds, at, close + 2, known is null || known.Contains(name)
                    ? TokenKind.Variable
                    : TokenKind.WrongName);
        }
    }

    /// <summary>What could replace the word before the caret, and where that
    /// word starts; null when nothing could. After an open <c>{{</c> the
    /// names are offered. <paramref name="asked"/> is true when the user
    /// asked for the list; otherwise it only opens where a new word starts
    /// or one is begun.</summary>
    public static Completions? Complete(string text, int caret, bool asked)
    {
        caret = Math.Clamp(caret, 0, text.Length);
        // start is the index just past the last newline before the caret, or 0 on the first line.
        var start = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
        var before = text[start..caret];
        var line = before.TrimStart();
        if (line.StartsWith('#'))
            return null;
        var open = before.LastIndexOf("{{", StringComparison.Ordinal);
        // The caret is inside {{ only when no }} follows the last {{ before it on this line.
        if (open >= 0 && before.IndexOf("}}", open, StringComparison.Ordinal) < 0)
        {
            // A name is being typed: the closing braces are added unless
            // they already follow the caret.
            var typed = before[(open + 2)..];
            // Anything but letters, digits and _ after the {{ means no name is being typed, and
            // the words of the line are completed instead.
            if (typed.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
            {
                var closed = text.AsSpan(caret).StartsWith("}}".AsSpan());
                // Each name is inserted bare or with }} but replaces only what was typed; for
                // example, after {{ho with the caret before }}, host is put in with no second }}.
                var variables = Variables(text).Where(v => v.Label.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                    .Select(v => v with { Insert = v.Label + (closed ? "" : "}}") })
                    .ToList();
                return variables.Count > 0
                    ? new Completions(caret - typed.Length, typed.Length, variables)
                    : null;
            }
        }
        // A blank before the caret means the last word is finished and a new, empty one is being
        // typed.
        var freshWord = line.Length > 0 && char.IsWhiteSpace(line[^1]);
        var words = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var typing = freshWord || words.Length == 0 ? "" : words[^1];
        // The words of the line before the one being typed.
        var given = freshWord ? words : words.Length == 0 ? words : words[..^1];
        var done = Array.ConvertAll(given, word => word.ToLowerInvariant());
        var offering = true;
        List<Completion>? choices = done switch
        {
            ["try"] => Commands.Select(c => Choice(Statement(c)!, c + " ")).ToList(),
            ["if"] =>
            [
                Choice(Inner[0], "not "),
                .. Commands.Select(c => Choice(Statement(c)!, c + " ")),
                Choice(Inner[1], "exists "),
            ],
            ["if", "not"] =>
            [
                .. Commands.Select(c => Choice(Statement(c)!, c + " ")),
                Choice(Inner[1], "exists "),
            ],
            ["for", _] => [Choice(Inner[2], "in ")],
            [] => Statements.Select(s => Choice(s, s.Word is "else" or "end" or "stop" ? s.Word : s.Word + " ")).ToList(),
            _ => null,
        };
        // After capture NAME = the command words follow; after as, a user.
        if (choices is null && done is [_, _, "="] && done[0] == "capture")
        {
            choices = Commands.Select(c => Choice(Statement(c)!, c + " ")).ToList();
            // After capture and as the list opens by itself only once a word is begun; an empty
            // word would open it on every blank.
            offering = typing.Length > 0;
        }
        else if (choices is null && done.Length > 0 && done[^1] == "as"
            && (done.Length == 1 || done[0] is "try" or "if" or "capture"))
        {
            choices = Users(text)
                .Select(u => new Completion(u, u + " ", "as " + u + " COMMAND",
                    u == "root" ? "the same as sudo COMMAND" : "a user of the server"))
                .ToList();
            offering = typing.Length > 0;
        }
        else if (done.Length == 0)
            // On an empty line the statements open by themselves only once
            // a word is begun.
            offering = typing.Length > 0;
        if (choices is null)
        {
            if (!asked)
                return null;
            // Asked for where no word fits: every {{NAME}}, at the caret.
            List<Completion> ends =
            [
                .. Variables(text).Select(v => v with { Insert = "{{" + v.Label + "}}" }),
            ];
            return new Completions(caret, 0, ends);
        }
        if (!asked && !offering)
            return null;
        var matching = choices.Where(c => c.Label.StartsWith(typing, StringComparison.OrdinalIgnoreCase)).ToList();
        // When not asked, one choice that already equals the typed word is not offered, so a
        // finished word does not keep the list open.
        return matching.Count == 0 || !asked && matching.Count == 1 && matching[0].Label.Equals(typing, StringComparison.OrdinalIgnoreCase)
            ? null
            : new Completions(caret - typing.Length, typing.Length, matching);
    }

    /// <summary>A statement offered with <paramref name="insert"/> as the
    /// text it puts in.</summary>
    private static Completion Choice(StatementHelp help, string insert) =>
        new(help.Word, insert, help.Form, help.Says);

    /// <summary>Every <c>{{NAME}}</c> a script may use: those it gives a
    /// value itself, then the built-in ones.</summary>
    private static List<Completion> Variables(string text)
    {
        var variables = new List<Completion>();
        variables.AddRange(Defined(text).Select(d => new Completion(d.Name, d.Name, "{{" + d.Name + "}}",
            $"given its value on line {d.Line} of this script")));
        variables.AddRange(BuiltIn.Select(b => new Completion(b.Name, b.Name, "{{" + b.Name + "}}", b.Says)));
        return variables;
    }

    /// <summary>Who could stand after <c>as</c>: root, and every user that an
    /// <c>as</c> among the first words of a line names before a command.</summary>
    private static List<string> Users(string text)
    {
        var users = new List<string> { "root" };
        foreach (var raw in text.Split('\n'))
        {
            var words = raw.Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            var as_ = Array.FindIndex(words, w => w.Equals("as", StringComparison.OrdinalIgnoreCase));
            // Only an as among the first four words counts, with both a user and a command after
            // it; root is always first and each user is listed once.
            if (as_ <= 3 && as_ >= 0 && as_ + 2 < words.Length
                && Remote.Files.SudoCommand.IsUserName(words[as_ + 1])
                && !users.Contains(words[as_ + 1]))
                users.Add(words[as_ + 1]);
        }
        return users;
    }

    /// <summary>What a hover at the caret says: on a <c>{{NAME}}</c>, where
    /// its value comes from; otherwise the statement of the line with its
    /// form. Empty on a blank or comment line.</summary>
    public static string Hint(string text, int caret)
    {
        caret = Math.Clamp(caret, 0, text.Length);
        var start = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
        var stop = text.IndexOf('\n', caret);
        // A trailing \r from a \r\n line end is dropped so it does not count as part of the line.
        var line = text[start..(stop < 0 ? text.Length : stop)].TrimEnd('\r');
        var inLine = caret - start;
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0 || trimmed[0] == '#')
            return "";
        // A {{NAME}} under the caret is explained on any line.
        var brace = line.IndexOf("{{", StringComparison.Ordinal);
        while (brace >= 0)
        {
            var close = line.IndexOf("}}", brace + 2, StringComparison.Ordinal);
            // The caret counts as on the name from the first { up to just past the last }, so a
            // caret right after }} still gets the hint.
            if (close >= 0 && inLine >= brace && inLine <= close + 2
                && Script.IsName(line[(brace + 2)..close]))
            {
                var name = line[(brace + 2)..close];
                // A name the script gives itself is looked up first, so it wins over a built-in of
                // the same name.
                var defined = Defined(text).FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                return defined.Name is not null
                    ? $"{{{{{name}}}}}  -  given its value on line {defined.Line} of this script"
                    : BuiltIn.FirstOrDefault(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Name
                        is { } builtIn
                        ? "{{" + name + "}}  -  " + BuiltIn.First(b => b.Name == builtIn).Says
                        : "{{" + name + "}}  -  nothing in this script gives it a value: it is left as it is written";
            }
            brace = line.IndexOf("{{", brace + 2, StringComparison.Ordinal);
        }
        var words = trimmed.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var statement = Statement(words[0]);
        if (statement is null)
        {
            var others = Statements.Where(s => s.Word.StartsWith(words[0], StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Word).ToList();
            // A first word that begins one or more statements and is still being typed lists them;
            // once a blank or more words follow it is an error.
            return words.Length == 1 && !char.IsWhiteSpace(line[^1]) && others.Count > 0
                ? "Statements that start so: " + string.Join(", ", others)
                : "\"" + words[0] + "\" is not a statement. A command for the server starts with run, sudo or as.";
        }
        // For try the hint shows the statement it wraps, since try alone says little.
        return statement.Word == "try" && words.Length > 1 && IsCommand(words[1])
            ? $"try {Statement(words[1])!.Form}  -  {Statement(words[1])!.Says} Its failure is noted and passed over."
            : statement.Form + "  -  " + statement.Says;
    }
}
