using System.Runtime.InteropServices;
using System.Text;

namespace Reg.Scripts;

/// Writes registry file text with \r\n line endings, which is what regedit
/// accepts, and reads text files by their encoding.
public static class RegFile
{
    public const string Header = "Windows Registry Editor Version 5.00";

    public static void WriteHeader(TextWriter writer)
    {
        writer.Write(Header);
        writer.Write("\r\n\r\n");
    }

    public static void WriteKey(TextWriter writer, RegPath key, bool delete = false)
    {
        writer.Write(delete ? "[-" : "[");
        writer.Write(key?.ToString());
        writer.Write("]\r\n");
    }

    public static void WriteValue(TextWriter writer, RegValue value)
    {
        writer.Write(ValueLine(value));
        writer.Write("\r\n");
    }

    public static void WriteDeletedValue(TextWriter writer, string name)
    {
        writer.Write(QuoteName(name));
        writer.Write("=-\r\n");
    }

    public static string ValueLine(RegValue value)
    {
        string name = QuoteName(value.Name);

        if (value.Type == RegType.String && PlainString(value.Data) is { } text)
            return $"{name}=\"{Escape(text)}\"";

        // A DWORD of any other length cannot be written as dword: and drops to the hex form.
        if (value.Type == RegType.DWord && value.Data.Length == 4)
            return $"{name}=dword:{BitConverter.ToUInt32(value.Data):x8}";

        // REG_BINARY uses plain "hex:"; every other type carries its numeric type, e.g. a
        // multi-string as "hex(7):".
        string prefix = $"{name}={(value.Type == RegType.Binary ? "hex:" : $"hex({(uint)value.Type:x}):")}";
        // The prefix length is passed so the first line wraps counting the name and "=hex:"
        // already written.
        return prefix + HexList(value.Data, prefix.Length);
    }

    public static string QuoteName(string name) => name.Length == 0 ? "@" : $"\"{Escape(name)}\"";

    public static string Escape(string text)
        => text.Replace("\\", @"\\").Replace("\"", "\\\"");

    /// A string that can be written as "quoted" data: a single NUL and no line
    /// breaks. regedit reads a quoted value up to the first NUL and cannot
    /// continue onto the next line. Anything else stays in hex.
    public static string? PlainString(byte[] data)
    {
        // Data must be whole UTF-16 code units ending in a two-byte NUL terminator; odd lengths or
        // a missing terminator fall through to hex.
        if (data.Length < 2 || data.Length % 2 != 0 || data[^1] != 0 || data[^2] != 0)
            return null;

        // The terminator is cut off before the check, so any other NUL means embedded data and
        // forces hex.
        Span<char> chars = MemoryMarshal.Cast<byte, char>(data.AsSpan(0, data.Length - 2));
        foreach (char c in chars)
            if (c is '\0' or '\n' or '\r')
                return null;

        return chars.ToString();
    }

    public static string HexList(byte[] data, int firstColumn)
    {
        // Three chars per byte plus room for the backslash, line break and indent added on wrapped
        // lines.
        var result = new StringBuilder(data.Length * 3 + data.Length / 20 * 5);
        int column = firstColumn;

        for (int i = 0; i < data.Length; i++)
        {
            result.Append(data[i].ToString("x2"));
            column += 2;

            // No comma after the last byte, so a list never ends with a dangling separator.
            if (i < data.Length - 1)
            {
                result.Append(',');
                column++;

                // Past column 76 the list continues on the next line.
                if (column > 76)
                {
                    // A backslash at line end continues the list; the next line starts indented
                    // two spaces, hence column 2.
                    result.Append("\\\r\n  ");
                    column = 2;
                }
            }
        }

        return result.ToString();
    }

    /// With deleteFirst the key is removed first, so importing the tree
    /// replaces it rather than merging into it.
    public static void WriteTree(TextWriter writer, RegPath key, bool deleteFirst = false,
        Action<RegPath, string>? skipped = null)
    {
        // A hive cannot be deleted, so no delete line is written for one even when deleteFirst is
        // set.
        if (deleteFirst && !key.IsHive)
        {
            WriteKey(writer, key, delete: true);
            writer.Write("\r\n");
        }

        Snapshots.Walk(key,
            visit: (path, values) =>
            {
                WriteKey(writer, path);
                foreach (RegValue value in values)
                    WriteValue(writer, value);
                writer.Write("\r\n");
            },
            skipped: skipped ?? ((path, why) => { writer.Write($"; {path}: {why}\r\n\r\n"); }));
    }

    // ------------------------------------------------------------------
    // Encoding

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern int GetACP();

    /// The system's ANSI code page.
    public static Encoding Ansi
    {
        get
        {
            try
            {
                // Registration is needed before code pages other than the built-in ones can be
                // resolved.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(GetACP());
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                // Latin1 is built into the framework, so this does not depend
                // on the provider having registered.
                return Encoding.Latin1;
            }
        }
    }

    /// UTF-16 little endian with a byte order mark.
    public static Encoding FileEncoding { get; } = new UnicodeEncoding(bigEndian: false, byteOrderMark: true);

    /// Decode a text file by its byte order mark, falling back to BOM-less
    /// detection: a file whose second and fourth bytes are zero is UTF-16, a
    /// file that is not valid UTF-8 is the code page, and everything else is UTF-8.
    public static string ReadText(byte[] bytes)
    {
        if (bytes is [0xff, 0xfe, ..])
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes is [0xfe, 0xff, ..])
            return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes is [0xef, 0xbb, 0xbf, ..])
            return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);

        // Two zero odd bytes with a nonzero first byte look like ASCII text in UTF-16 LE; an odd
        // length cannot be UTF-16.
        if (bytes.Length >= 4 && bytes.Length % 2 == 0
            && bytes[1] == 0 && bytes[3] == 0 && bytes[0] != 0)
        {
            return Encoding.Unicode.GetString(bytes);
        }

        try
        {
            // Throwing on invalid bytes is what lets a non-UTF-8 file fall back to the ANSI code
            // page.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return Ansi.GetString(bytes);
        }
    }
}
