using Remote.Scripting;

namespace Remote.Editing;

/// <summary>
/// Colours a <index>diff</index>: additions, removals, and the hunk and file headers that
/// locate them.
/// </summary>
internal sealed class DiffScanner : Scanner
{
    public override void Part(string s, int from, int end, Sink sink, bool lineStart)
    {
        if (end <= from) return;
        // The file headers "+++" and "---" are tested before single '+' and '-', or they would be
        // coloured as added or removed lines.
        var kind = At(s, from, end, "+++") || At(s, from, end, "---") ? TokenKind.Variable
                 : At(s, from, end, "@@") ? TokenKind.Number
                 : s[from] == '+' ? TokenKind.User
                 : s[from] == '-' ? TokenKind.Hidden
                 : At(s, from, end, "diff ") || At(s, from, end, "index ") || At(s, from, end, "Index: ")
                     ? TokenKind.ShellString
                 : TokenKind.Text;
        // The whole line takes one colour.
        sink.Add(from, end, kind);
    }
}
