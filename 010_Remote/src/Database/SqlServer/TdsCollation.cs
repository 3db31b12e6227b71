using System.Buffers.Binary;
using System.Text;

namespace Remote.Database.SqlServer;

/// <summary>
/// Which code page the text of a column is written in, from the collation a `COLMETADATA` token carries.
/// </summary>
internal static class TdsCollation
{
    private const uint Utf8Flag = 0x0400_0000;
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    static TdsCollation()
    {
        // Code pages other than UTF-8 and Latin-1 are only available through this provider, so it
        // must be registered before any lookup.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Default = CodePage(1252);
    }

    public static Encoding Default { get; }

    public static Encoding EncodingOf(ReadOnlySpan<byte> collation)
    {
        // Five bytes are needed: four bytes of locale and flags, then the sort order byte.
        if (collation.Length < 5)
        {
            return Default;
        }

        uint info = BinaryPrimitives.ReadUInt32LittleEndian(collation);

        if ((info & Utf8Flag) != 0)
        {
            return Utf8;
        }

        // A sort order that pins a code page wins over the locale. For sort orders that pin none,
        // the low 20 bits are taken as the locale.
        int page = SortOrderCodePage(collation[4]);
        return CodePage(page != 0 ? page : LanguageCodePage((int)info & 0xFFFFF));
    }

    /// <summary>
    /// The code page a Windows locale stands for: its primary language, and where a script follows that, its sublanguage.
    /// </summary>
    internal static int LanguageCodePage(int lcid)
    {
        // The low 10 bits are the primary language. For example, 2052 and 1028 both give 4; 2052
        // maps to 936 and 1028 to 950.
        int primary = lcid & 0x3FF;

        return primary switch
        {
            1 or 32 or 41 => 1256,
            4 => (lcid & 0xFFFF) is 2052 or 4100 ? 936 : 950,
            5 or 14 or 21 or 24 or 27 or 28 or 36 => 1250,
            26 => (lcid & 0xFFFF) == 3098 ? 1251 : 1250,
            8 => 1253,
            13 => 1255,
            17 => 932,
            18 => 949,
            2 or 25 or 34 or 35 or 47 or 63 or 64 or 68 or 80 => 1251,
            44 or 67 => (lcid & 0xFFFF) is 2092 or 2115 ? 1251 : 1254,
            30 => 874,
            31 => 1254,
            37 => 1257, // Estonian
            38 => 1257, // Latvian
            39 => 1257, // Lithuanian
            42 => 1258,
            _ => 1252,
        };
    }

    /// <summary>
    /// The code page a SQL Server sort order pins, or zero where it pins none and the language is all there is.
    /// </summary>
    internal static int SortOrderCodePage(int sortOrder)
    {
        return sortOrder switch
        {
            >= 40 and <= 44 => 850,
            49 or >= 55 and <= 61 => 850,
            >= 30 and <= 34 => 437,
            >= 50 and <= 55 => 1252,
            >= 71 and <= 75 => 1252,
            >= 80 and <= 98 => 1250,
            >= 104 and <= 108 => 1251,
            >= 112 and <= 114 or >= 120 and <= 124 => 1253,
            >= 128 and <= 130 => 1254,
            >= 136 and <= 138 => 1255,
            >= 144 and <= 146 => 1256,
            >= 152 and <= 160 => 1257,
            >= 183 and <= 186 => 1252,
            >= 210 and <= 217 => 1252,
            192 or 193 or 200 => 932,
            194 or 195 or 201 => 949,
            196 or 197 or 202 => 950,
            198 or 199 or 203 => 936,
            >= 204 and <= 206 => 874,
            _ => 0,
        };
    }

    private static Encoding CodePage(int page)
    {
        try
        {
            return Encoding.GetEncoding(page);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        {
            // Where 1252 itself is unavailable, Latin-1 stands in as the closest built-in
            // single-byte encoding.
            return page == 1252 ? Encoding.Latin1 : Default;
        }
    }
}
