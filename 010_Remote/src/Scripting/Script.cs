/*
 * Turns the text of a script into a tree of statement records, checking it line by line and
 * throwing ScriptException with the 1-based number of the first line it cannot read. Parse splits
 * the text into lines and hands them to Block, which walks them with one index shared by
 * reference. Each if and for calls Block again for its body, so the index moves past nested lines,
 * and the inner call returns at the else or end that closes it. Word, Spec, Assignment,
 * ParseCondition and Words take a line apart. Seconds, paths and {{NAME}} stay as text in the
 * records, unchecked here, and the raw lines are kept so Source can show the line a statement's
 * Line names.
 */
namespace Remote.Scripting;

/// <summary>
/// A script, as a list of statements. <see cref="Script.Reference"/> tells the user how to write one.
/// </summary>
public sealed class Script
{
    /// <summary>The reference for writing scripts.</summary>
    public const string Reference = """
        A script is a list of statements, one a line, run from the top on one server.
        A line that starts with # is a comment. Blank lines are skipped.

        COMMANDS
          run COMMAND            runs COMMAND on the server, as the user who signed in.
                                 What it writes goes to the log. If it fails (a status
                                 other than 0) the script stops there, as failed.
          sudo COMMAND           the same, as root, through sudo. sudo's password is the
                                 session's own.
          as USER COMMAND        the same, as USER, through sudo.
          try run COMMAND        (also: try sudo ..., try as USER ...) a command whose
                                 failure is noted and passed over.
          capture NAME = COMMAND runs COMMAND (run, sudo and as may stand in front) and
                                 keeps what it wrote, without the line end, as {{NAME}}.

        A COMMAND is a line for the server's shell: pipes, &&, quotes and $VARIABLES are
        the shell's. It is given nothing to read, so a command that asks a question gets
        no answer: give it its answer on the command line.

        VARIABLES
          set NAME = TEXT        {{NAME}} is TEXT from here on.
          {{NAME}}               anywhere in a statement is replaced by the variable.
        There are from the start:
          {{host}} {{port}}      the server of the session
          {{user}}               the user who signed in
          {{name}}               what the session is called
          {{date}} {{time}}      today as 2026-10-05, now as 143015
          {{status}} {{output}}  the status, and what was written, of the last command

        DECISIONS AND LOOPS
          if CONDITION           the lines up to "else" or "end" run when it holds,
          else                   those after "else" when it does not.
          end
        A CONDITION is one of:
          run COMMAND            (also sudo ..., as USER ...) the command succeeds
          exists PATH            there is a file or folder PATH on the server
          A == B   A != B        two texts are the same, or not
          A contains B           B is somewhere in A
        and "not" in front of any of them turns it round:  if not exists /etc/nginx

          for NAME in A B C      runs the lines up to "end" once for each word, with
          end                    {{NAME}} the word. Words with spaces go in "quotes".

        FILES
          upload LOCAL REMOTE    sends a file of this computer to the server.
          download REMOTE LOCAL  brings a file of the server to this computer.
        Paths with spaces go in "quotes". A REMOTE or LOCAL that ends in / or \ is a
        folder, and the file keeps its name in it.

        THE REST
          echo TEXT              writes TEXT to the log.
          sleep SECONDS          waits.
          timeout SECONDS        how long each command after this may take (300 at
                                 the start). One that takes longer has failed.
          fail TEXT              stops the script as failed, with TEXT as the reason.
          stop                   stops the script as done.

        AN EXAMPLE
          # Put a new build on a web server
          set site = /var/www/{{name}}
          if not exists {{site}}
              fail {{site}} is not on {{host}}
          end
          upload C:\build\site.zip /tmp/
          sudo unzip -o /tmp/site.zip -d {{site}}
          try sudo systemctl reload nginx
          capture version = cat {{site}}/VERSION
          echo {{host}} now has {{version}}
        """;

    /// <summary>
    /// The lines as Parse split them, before trimming; Source reads them back by a statement's
    /// 1-based Line.
    /// </summary>
    private readonly string[] _lines;

    /// <summary>
    /// Only Parse builds a Script, so the statements and the lines always come from the same text.
    /// </summary>
    private Script(List<Statement> statements, string[] lines)
    {
        Statements = statements;
        _lines = lines;
    }

    /// <summary>
    /// The top-level statements only; the bodies of if and for sit inside their own records.
    /// </summary>
    internal IReadOnlyList<Statement> Statements { get; }

    /// <summary>The trimmed text of a line of the script, "" if it is not there.</summary>
    public string Source(int line) =>
        line is < 1 || line > _lines.Length ? "" : _lines[line - 1].Trim();

    /// <summary>Reads a script, throwing <see cref="ScriptException"/> at the first line it cannot.</summary>
    public static Script Parse(string text)
    {
        // "\r\n" becomes "\n" first so a Windows line end counts as one break; doing the lone '\r'
        // first would split each Windows end in two and shift every later line number.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // The index into lines, shared with every nested Block call through ref; when Block
        // returns it points just past the last line that call read.
        var at = 0;
        // top: true makes a stray else or end an error, and the closing keyword is dropped because
        // the top block can only end where the text does.
        var statements = Block(lines, ref at, top: true, out _);
        return new Script(statements, lines);
    }

    /// <summary>
    /// The statements up to where a block is closed (<c>else</c> or <c>end</c>, whichever comes
    /// first). The script itself is a block that closes only at the end of its text; a block that
    /// closes at the wrong keyword, or that runs out of text, is a mistake in the words.
    /// </summary>
    private static List<Statement> Block(string[] lines, ref int at, bool top, out string closedBy)
    {
        var statements = new List<Statement>();
        closedBy = "";
        while (at < lines.Length)
        {
            // The 1-based number, taken before at moves on, so errors and records name the line as
            // an editor shows it.
            var line = at + 1;
            var text = lines[at++].Trim();
            // Only a # as the first character after trimming marks a comment; in "run ls # all"
            // the text "ls # all" is the command.
            if (text.Length == 0 || text[0] == '#')
            {
                continue;
            }
            var (word, rest) = Word(text);
            // Keywords match in any case, so "SUDO ls" and "Run ls" work; the spelling in word is
            // used only in messages.
            switch (word.ToLowerInvariant())
            {
                case "end" or "else":
                    if (top)
                    {
                        throw new ScriptException($"\"{word}\" without an \"if\" or \"for\" before it.", line);
                    }
                    if (rest.Length > 0)
                    {
                        throw new ScriptException($"\"{word}\" stands on a line of its own.", line);
                    }
                    // Stored lowercase so the callers below can compare with "else" and "end"
                    // directly; at is left on the line after the keyword.
                    closedBy = word.ToLowerInvariant();
                    return statements;
                case "run":
                    // A plain run needs no Spec: the rest of the line is the command for the
                    // signed-in user.
                    statements.Add(new Command(line,
                        new CommandSpec(null, Needed(rest, "a command", line))));
                    break;
                case "sudo" or "as":
                    // The whole line, keyword included, goes to Spec, which reads sudo or as again
                    // to choose the user.
                    statements.Add(new Command(line, Spec(text, line, keyword: true)));
                    break;
                case "try":
                    // keyword: true means what follows try must start with run, sudo or as, so
                    // "try ls" and "try try run ls" are errors.
                    statements.Add(new Command(line,
                        Spec(Needed(rest, "a command (run, sudo or as) after \"try\"", line), line, keyword: true),
                        Try: true));
                    break;
                case "capture":
                {
                    var (name, command) = Assignment(rest, line, "capture NAME = COMMAND");
                    // keyword: false lets the command skip the keyword: "capture v = cat f" runs
                    // "cat f" as the signed-in user, "capture v = sudo cat f" as root. A command
                    // whose first word is run, sudo or as is always read as that keyword.
                    statements.Add(new Capture(line, name, Spec(command, line, keyword: false)));
                    break;
                }
                case "set":
                {
                    // Assignment splits at the first =, so "set url = a=b" gives "a=b", and "set x
                    // =" gives "". Unquote then keeps spaces inside one outer pair of quotes: set
                    // x = " a " gives " a ".
                    var (name, value) = Assignment(rest, line, "set NAME = TEXT", emptyAllowed: true);
                    statements.Add(new Set(line, name, Unquote(value)));
                    break;
                }
                case "echo":
                    // A bare echo is kept with empty text.
                    statements.Add(new Echo(line, rest));
                    break;
                case "sleep":
                    // Seconds stay text; nothing here checks for a number, so "sleep {{wait}}" is
                    // read as written. The same holds for timeout below.
                    statements.Add(new Sleep(line, Needed(rest, "a number of seconds", line)));
                    break;
                case "timeout":
                    statements.Add(new Timeout(line, Needed(rest, "a number of seconds", line)));
                    break;
                case "upload" or "download":
                {
                    // Words honours quotes, so upload "C:\My Files\a.txt" /tmp/ gives two parts;
                    // any other count is rejected.
                    var parts = Words(rest);
                    if (parts.Count != 2)
                    {
                        throw new ScriptException(
                            word.Equals("upload", StringComparison.OrdinalIgnoreCase) ? "upload LOCAL REMOTE: two paths, in \"quotes\" where they have spaces."
                                             : "download REMOTE LOCAL: two paths, in \"quotes\" where they have spaces.", line);
                    }
                    // From and To keep the statement's own order: for upload From is the local
                    // path, for download the remote one.
                    statements.Add(new Transfer(line, word.Equals("upload", StringComparison.OrdinalIgnoreCase), parts[0], parts[1]));
                    break;
                }
                case "fail":
                    // A bare fail still carries a reason.
                    statements.Add(new Fail(line, rest.Length > 0 ? rest : "The script said to fail."));
                    break;
                case "stop":
                    statements.Add(new Stop(line));
                    break;
                case "if":
                    // The condition is read before the body, so a bad one is reported on the if
                    // line even when the body is also wrong.
                    var when = ParseCondition(Needed(rest, "a condition", line), line);
                    // This call reads the whole then-part, nested if and for blocks with their own
                    // end included, and stops at the first else or end at this level.
                    var then = Block(lines, ref at, top: false, out var thenClosed);
                    var otherwise = new List<Statement>();
                    if (thenClosed == "else")
                    {
                        // thenClosed is reused so the end check below covers whichever branch came
                        // last.
                        otherwise = Block(lines, ref at, top: false, out thenClosed);
                        if (thenClosed == "else")
                        {
                            // at is now the 1-based number of the second else, so the message
                            // points at that line rather than at the if.
                            throw new ScriptException("An \"if\" has one \"else\".", at);
                        }
                    }
                    // "" here means the text ran out before a closing keyword.
                    if (thenClosed != "end")
                    {
                        throw new ScriptException("This \"if\" has no \"end\".", line);
                    }
                    statements.Add(new If(line, when, then, otherwise));
                    break;
                case "for":
                {
                    // Two Word calls split "i in a b c" into the name i, the word in, and the
                    // values "a b c", which stay one string, quotes included.
                    var (name, after) = Word(rest);
                    var (inWord, values) = Word(after);
                    if (!IsName(name) || !inWord.Equals("in", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ScriptException("for NAME in A B C", line);
                    }
                    var body = Block(lines, ref at, top: false, out var bodyClosed);
                    // An else directly inside a for closes its body early and is reported here, on
                    // the for's line.
                    if (bodyClosed != "end")
                    {
                        throw new ScriptException(
                            bodyClosed == "else" ? "A \"for\" has no \"else\"." : "This \"for\" has no \"end\".", line);
                    }
                    statements.Add(new For(line, name, values, body));
                    break;
                }
                default:
                    throw new ScriptException(
                        $"\"{word}\" is not a statement. A command for the server starts with run, sudo or as.", line);
            }
        }
        // Reached only when the text runs out; closedBy stays "", which if and for treat as a
        // missing end.
        return statements;
    }

    /// <summary>The first word of a line and what is left, already trimmed.</summary>
    private static (string Word, string Remainder) Word(string text)
    {
        text = text.TrimStart();
        // Only a space or tab ends the first word; "sudo   ls " gives ("sudo", "ls"), and a line
        // with no space gives the whole line and "".
        var space = text.IndexOfAny([' ', '\t']);
        return space < 0 ? (text, "") : (text[..space], text[(space + 1)..].Trim());
    }

    /// <summary>
    /// Returns text when it is not empty and throws otherwise, so callers can use it inside an
    /// expression.
    /// </summary>
    private static string Needed(string text, string what, int line) =>
        text.Length > 0 ? text : throw new ScriptException($"This needs {what}.", line);

    /// <summary>
    /// <c>run COMMAND</c>, <c>sudo COMMAND</c>, or <c>as USER COMMAND</c>: the words of a line of
    /// the script that puts the command on the server.
    /// </summary>
    private static CommandSpec Spec(string text, int line, bool keyword)
    {
        // text still holds its first word, which picks the user.
        var (word, rest) = Word(text);
        // run gives a null user, sudo gives root, as takes the next word as the user. The "is var"
        // pattern always matches, so the as form stands or falls on IsUserName alone. Without
        // keyword, any other first word leaves the whole text as the command.
        return word.ToLowerInvariant() switch
        {
            "run" => new CommandSpec(null, Needed(rest, "a command", line)),
            "sudo" => new CommandSpec("root", Needed(rest, "a command", line)),
            "as" => (Word(rest) is var (user, command) && Remote.Files.SudoCommand.IsUserName(user))
                ? new CommandSpec(user, Needed(command, "a command", line))
                : throw new ScriptException("as USER COMMAND: the user's name, then the command.", line),
            _ when keyword => throw new ScriptException("A command starts with run, sudo or as.", line),
            _ => new CommandSpec(null, Needed(text, "a command", line)),
        };
    }

    /// <summary><c>NAME = TEXT</c>, with NAME a word of letters, digits and <c>_</c>.</summary>
    private static (string Name, string Value) Assignment(string text, int line, string form, bool emptyAllowed = false)
    {
        // Only the first = splits, and both sides are trimmed; with no =, name is "" and fails
        // IsName, which throws the form's message.
        var equals = text.IndexOf('=');
        var name = equals < 0 ? "" : text[..equals].Trim();
        var value = equals < 0 ? "" : text[(equals + 1)..].Trim();
        return IsName(name) && (emptyAllowed || value.Length > 0)
            ? (name, value)
            : throw new ScriptException($"{form} (a name is letters, digits and _).", line);
    }

    /// <summary>
    /// A leading "not" is taken off once and kept in negated; the rest must be one form, and the
    /// Condition sets just that form's fields: Run, Exists, or Left, Operator and Right.
    /// </summary>
    private static Condition ParseCondition(string text, int line)
    {
        var (first, rest) = Word(text);
        var negated = first.Equals("not", StringComparison.OrdinalIgnoreCase);
        if (negated)
        {
            text = Needed(rest, "a condition after \"not\"", line);
            (first, rest) = Word(text);
        }
        switch (first.ToLowerInvariant())
        {
            case "run" or "sudo" or "as":
                // Spec gets the text after any not, so "if not sudo test -d /x" still runs as
                // root.
                return new Condition(negated, Run: Spec(text, line, keyword: true), Exists: null, Left: null, Operator: null, Right: null);
            case "exists":
                // One pair of outer quotes is removed from the path.
                return new Condition(negated, Run: null, Exists: Unquote(Needed(rest, "a path", line)), Left: null, Operator: null, Right: null);
            default:
                // Each operator needs a space on both sides, so "a==b" is no comparison. They are
                // tried in this order, not by position: in "x contains y == z" the == wins, giving
                // Left "x contains y" and Right "z".
                string[] operators = [" == ", " != ", " contains "];
                foreach (var op in operators)
                {
                    // Matched in any case, so CONTAINS works; the operator is stored trimmed and
                    // lowercase.
                    var at = text.IndexOf(op, StringComparison.OrdinalIgnoreCase);
                    if (at >= 0)
                    {
                        return new Condition(negated, Run: null, Exists: null,
                            Left: Unquote(text[..at].Trim()), Operator: op.Trim().ToLowerInvariant(),
                            Right: Unquote(text[(at + op.Length)..].Trim()));
                    }
                }
                throw new ScriptException("A condition is: run COMMAND, exists PATH, A == B, A != B, or A contains B.", line);
        }
    }

    /// <summary>A name in a script: letters, digits and <c>_</c>, not starting with a digit.</summary>
    public static bool IsName(string name) =>
        name.Length is > 0 and <= 64
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
        && !char.IsAsciiDigit(name[0]);

    /// <summary>
    /// Removes one pair of double quotes only when the text starts and ends with one; a text that
    /// only starts with a quote, or a lone quote, stays as it is.
    /// </summary>
    internal static string Unquote(string text) =>
        text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;

    /// <summary>The words of a line, with <c>"quotes"</c> around their spaces.</summary>
    internal static List<string> Words(string text)
    {
        var words = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        // Kept apart from the text, so a pair of quotes with nothing between still gives an empty
        // word.
        var started = false;
        foreach (var character in text)
        {
            if (character == '"')
            {
                // The quote mark is dropped and only switches whether whitespace splits; ab"c d"e
                // gives the one word "abc de".
                inQuotes = !inQuotes;
                started = true;
            }
            else if (char.IsWhiteSpace(character) && !inQuotes)
            {
                // Runs of whitespace outside quotes give no empty words.
                if (started)
                {
                    words.Add(current.ToString());
                    current.Clear();
                    started = false;
                }
            }
            else
            {
                current.Append(character);
                started = true;
            }
        }
        // The last word is added even when a quote was left open, so an unclosed quote takes the
        // rest of the line as one word.
        if (started)
        {
            words.Add(current.ToString());
        }
        return words;
    }

    // --- The statements. ---

    internal abstract record Statement(int Line);

    /// <summary>The user a command is run as (null for the one who signed in), and its text.</summary>
    internal sealed record CommandSpec(string? User, string Text);

    /// <summary>
    /// Try marks a command whose failure is noted and passed over rather than stopping the script.
    /// </summary>
    internal sealed record Command(int Line, CommandSpec Spec, bool Try = false) : Statement(Line);

    /// <summary>
    /// Name has passed IsName; Spec may still carry a user from run, sudo or as.
    /// </summary>
    internal sealed record Capture(int Line, string Name, CommandSpec Spec) : Statement(Line);

    /// <summary>
    /// Value is already unquoted and may be empty.
    /// </summary>
    internal sealed record Set(int Line, string Name, string Value) : Statement(Line);

    internal sealed record Echo(int Line, string Text) : Statement(Line);

    /// <summary>
    /// Seconds as written in the script, not yet a number; Timeout below is the same.
    /// </summary>
    internal sealed record Sleep(int Line, string Seconds) : Statement(Line);

    internal sealed record Timeout(int Line, string Seconds) : Statement(Line);

    /// <summary>
    /// The paths as Words gave them, with their quotes removed.
    /// </summary>
    internal sealed record Transfer(int Line, bool Upload, string From, string To) : Statement(Line);

    internal sealed record Fail(int Line, string Text) : Statement(Line);

    /// <summary>
    /// Stop carries nothing but its line.
    /// </summary>
    internal sealed record Stop(int Line) : Statement(Line);

    /// <summary>
    /// Else is an empty list, never null, when the if has no else.
    /// </summary>
    internal sealed record If(int Line, Condition When, List<Statement> Then, List<Statement> Else) : Statement(Line);

    /// <summary>
    /// Values is the raw text after "in", not yet split into words.
    /// </summary>
    internal sealed record For(int Line, string Name, string Values, List<Statement> Body) : Statement(Line);

    /// <summary>A decision's question.</summary>
    internal sealed record Condition(bool Not, CommandSpec? Run, string? Exists, string? Left, string? Operator, string? Right);
}
