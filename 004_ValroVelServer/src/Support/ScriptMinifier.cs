using System.Text;

namespace ValroVel.Server.Support;

/// <summary>
/// A careful shrinking of JavaScript: comments and the indentation of lines go, blank lines go; strings
/// and template literals are left exactly as they are, and every line keeps its own line end, so nothing
/// that relies on one changes meaning. A regular expression holding a quote or // is not told apart.
/// </summary>
public static class ScriptMinifier
{
    public static string Minify(string js)
    {
        var output = new StringBuilder(js.Length);
        var line = new StringBuilder();
        var i = 0;
        void EndLine()
        {
            var text = line.ToString().Trim();
            if (text.Length > 0) output.Append(text).Append('\n');
            line.Clear();
        }
        while (i < js.Length)
        {
            var c = js[i];
            if (c is '"' or '\'' or '`')
            {
                // A string runs to its own unescaped quote; a template literal may span lines.
                var start = i++;
                while (i < js.Length && js[i] != c)
                    i += js[i] == '\\' ? 2 : 1;
                i = Math.Min(i + 1, js.Length);
                line.Append(js, start, i - start);
            }
            else if (c == '/' && i + 1 < js.Length && js[i + 1] == '/')
            {
                while (i < js.Length && js[i] != '\n') i++;
            }
            else if (c == '/' && i + 1 < js.Length && js[i + 1] == '*')
            {
                var end = js.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? js.Length : end + 2;
                line.Append(' ');
            }
            else if (c == '\n')
            {
                EndLine();
                i++;
            }
            else
            {
                line.Append(c == '\r' ? ' ' : c);
                i++;
            }
        }
        EndLine();
        return output.ToString();
    }
}
