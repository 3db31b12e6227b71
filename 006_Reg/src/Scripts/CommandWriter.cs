using System.Linq;
using System.Text;
using Reg.Native;

namespace Reg.Scripts;

/// <summary>
/// The same change written as reg.exe and PowerShell commands. A value with
/// no command form is written as a comment holding its .reg line.
/// </summary>
public static class CommandWriter
{
    public static string RegAdd(RegPath key, RegValue value)
    {
        var text = new StringBuilder("reg add ").Append(Quote(key.Short));
        text.Append(value.IsDefault ? " /ve" : " /v " + Quote(value.Name));
        switch (value.Type)
        {
            case RegType.String or RegType.ExpandString
                when RegFile.PlainString(value.Data) is { } plain:
                text.Append(" /t ").Append(RegValue.TypeName(value.Type))
                    .Append(" /d ").Append(Quote(plain));
                break;
            case RegType.MultiString
                when value.Strings.All(s => !s.Contains("\\0", StringComparison.Ordinal)):
                // reg.exe reads a literal \0 as the element break, so an element
                // that itself holds \0 cannot be told apart from a break
                text.Append(" /t REG_MULTI_SZ /d ")
                    .Append(Quote(string.Join("\\0", value.Strings)));
                break;
            case RegType.DWord when value.Number32 is { } dword:
                text.Append(" /t REG_DWORD /d ").Append(dword);
                break;
            case RegType.QWord when value.Number64 is { } qword:
                text.Append(" /t REG_QWORD /d ").Append(qword);
                break;
            case RegType.None or RegType.Binary:
                text.Append(" /t ").Append(RegValue.TypeName(value.Type))
                    .Append(" /d ").Append(Convert.ToHexString(value.Data));
                break;
            default:
                // The line starts with rem, so pasting it into a batch file changes nothing.
                return $"rem {key.Short}: \"{value.ShownName}\" ({RegValue.TypeName(value.Type)})"
                    + $" has no reg add form; as .reg: {RegFile.ValueLine(value).ReplaceLineEndings(" ")}";
        }
        return text.Append(" /f").ToString();
    }

    /// <summary>Windows command-line rules: backslashes are literal except before
    /// a quote they double up.</summary>
    private static string Quote(string text)
    {
        var result = new StringBuilder("\"");
        var pending = 0;                       // backslashes not yet flushed
        foreach (var ch in text)
        {
            if (ch == '\\') { pending++; continue; }
            // Backslashes before a quote double, and one more escapes the quote itself. For
            // example, a\" becomes a\\\".
            if (ch == '"') result.Append('\\', pending * 2 + 1).Append('"');
            else result.Append('\\', pending).Append(ch);
            pending = 0;
        }
        // Trailing backslashes double so the closing quote is not escaped. For example, C:\
        // becomes "C:\\".
        return result.Append('\\', pending * 2).Append('"').ToString();
    }

    /// <summary>
    /// The value as a New-ItemProperty command, or a comment holding its .reg
    /// line where it has no such form.
    /// </summary>
    public static string PowerShell(RegPath key, RegValue value)
    {
        var head = $"New-ItemProperty -Path {Single(key.PowerShell)} -Name {Single(value.Name)} -PropertyType ";
        var body = value.Type switch
        {
            RegType.String when RegFile.PlainString(value.Data) is { } plain =>
                "String -Value " + Single(plain),
            RegType.ExpandString when RegFile.PlainString(value.Data) is { } plain =>
                "ExpandString -Value " + Single(plain),
            RegType.MultiString =>
                "MultiString -Value @(" + string.Join(", ", value.Strings.Select(Single)) + ")",
            RegType.DWord when value.Number32 is { } dword =>
                "DWord -Value " + (dword > int.MaxValue ? "0x" + dword.ToString("x8") : dword.ToString()),
            RegType.QWord when value.Number64 is { } qword =>
                "QWord -Value " + (qword > long.MaxValue ? "0x" + qword.ToString("x16") : qword.ToString()),
            RegType.Binary =>
                "Binary -Value ([byte[]](" + string.Join(",", value.Data.Select(b => "0x" + b.ToString("x2"))) + "))",
            RegType.None =>
                "None -Value ([byte[]](" + string.Join(",", value.Data.Select(b => "0x" + b.ToString("x2"))) + "))",
            _ => null,
        };
        // Force overwrites an existing value, and Out-Null hides the property object the command
        // returns.
        return body is not null
            ? head + body + " -Force | Out-Null"
            : $"# {key.PowerShell}: '{value.ShownName}' ({RegValue.TypeName(value.Type)})"
                + $" has no New-ItemProperty form; as .reg: {RegFile.ValueLine(value).ReplaceLineEndings(" ")}";
    }

    /// <summary>
    /// PowerShell single-quoted strings escape a quote by doubling it. For example, it's becomes
    /// 'it''s'.
    /// </summary>
    private static string Single(string text) => "'" + text.Replace("'", "''") + "'";
}
