using System;
using System.Text;
using System.Globalization;

namespace Remote.Database.PostgreSql;

// The server's own account of a refusal, taken out of its 'E' message: a severity, a five-character code, a sentence, and a
// few things said on the side.
internal sealed record PostgreSqlError(string Severity, string Code, string Message, string? Detail, string? Hint, int Position)
{
    // FATAL closes the session, PANIC takes down the whole server.
    public bool EndsSession => Severity is "FATAL" or "PANIC";

    /// <summary>
    /// A field byte of zero ends the list; unknown field bytes are read and dropped, so a field
    /// added by a newer server costs nothing.
    /// </summary>
    public static PostgreSqlError Parse(ReadOnlySpan<byte> content)
    {
        var body = new PostgreSqlBody(content);
        string? severity = null, localized = null, code = null, message = null, detail = null, hint = null;
        var position = 0;
        while (body.Left > 0)
        {
            var field = body.Byte();
            if (field == 0) break;
            var value = body.Text();
            switch ((char)field)
            {
                case 'S': severity = value; break;
                // V is the severity never translated, so it is preferred over S: EndsSession
                // compares against the English words.
                case 'V': localized = value; break;
                case 'C': code = value; break;
                case 'M': message = value; break;
                case 'D': detail = value; break;
                case 'H': hint = value; break;
                // A position that is missing or not a plain number stays 0, and 0 means no place
                // is shown.
                case 'P': int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out position); break;
            }
        }
        // Every part has a fallback, so an E message with no fields still gives an error to throw.
        return new(localized ?? severity ?? "ERROR", code ?? "", message ?? "The server refused, without saying why.", detail, hint, position);
    }

    // The exception that goes to the code: the message, with whatever detail, hint and place the server gave.
    public DatabaseException ToException(string? sql = null, bool connectionLost = false, Exception? inner = null)
    {
        var text = new StringBuilder(Message);
        if (!string.IsNullOrEmpty(Detail)) text.Append("\nDetail: ").Append(Detail);
        if (!string.IsNullOrEmpty(Hint)) text.Append("\nHint: ").Append(Hint);
        if (Position > 0) text.Append('\n').Append(Place(sql, Position));

        // An empty code goes to the exception as null rather than as an empty string.
        return new(text.ToString(), Code.Length == 0 ? null : Code, connectionLost, inner);
    }

    // The server counts characters, so the count goes over runes: a surrogate pair is one character of it.
    private static string Place(string? sql, int position)
    {
        if (sql is not null)
        {
            // Position counts from 1, as the server's does: position 1 is the first character of
            // the text.
            int line = 1, column = 1, at = 1;
            foreach (var rune in sql.EnumerateRunes())
            {
                // The check comes before the step, so a position past the end of the text falls
                // through to the plain form.
                if (at == position) return $"At line {line}, column {column} (character {position}).";
                at++;
                // Columns count UTF-16 units, not runes, so an astral character moves the column
                // on by two.
                if (rune.Value == '\n') { line++; column = 1; }
                else column += rune.Utf16SequenceLength;
            }
        }
        // Without the text, or with a position beyond it, only the character number can be given.
        return $"At character {position}.";
    }
}
