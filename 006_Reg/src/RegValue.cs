namespace Reg;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Value of the registry: a name, a type and its data exactly as they are stored.
/// The reading decodes the data according to its type, and the constructors pack
/// already decoded data back into bytes.
/// </summary>
public sealed record RegValue(string Name, RegType Type, byte[] Data)
{
    /// <summary>True when the value has no name, i.e. it is the default value of its key.</summary>
    public bool IsDefault => Name.Length == 0;

    /// <summary>Name as regedit displays it in the list: for the default value it is "(Default)".</summary>
    public string ShownName => IsDefault ? "(Default)" : Name;

    #region Constructors

    /// <summary>A text value in the desired type: "REG_SZ", or for example "REG_EXPAND_SZ" for a path.</summary>
    public static RegValue String(string name, string text, RegType type = RegType.String) => new(name, type, StringBytes(text));

    /// <summary>A value stored as an unsigned 32-bit number, "REG_DWORD".</summary>
    public static RegValue DWord(string name, uint value)
    {
        // DWord data is always 4 bytes little-endian; 1 is stored as 01 00 00 00.
        var data = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(data, value);
        return new(name, RegType.DWord, data);
    }

    /// <summary>A value stored as an unsigned 64-bit number, "REG_QWORD".</summary>
    public static RegValue QWord(string name, ulong value)
    {
        // QWord data is always 8 bytes little-endian, the layout Number64 reads back.
        var data = new byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(data, value);
        return new(name, RegType.QWord, data);
    }

    /// <summary>
    /// A list of texts, "REG_MULTI_SZ": each one is ended by a zero character,
    /// and a second zero character ends the list.
    /// </summary>
    public static RegValue Multi(string name, IEnumerable<string> items)
    {
        // Each item gets its own zero and one more closes the list, so ["a", "b"] is stored as a,
        // 0, b, 0, 0 in UTF-16, 10 bytes.
        var text = new StringBuilder();
        foreach (string item in items)
            text.Append(item).Append('\0');
        text.Append('\0');
        return new(name, RegType.MultiString, Encoding.Unicode.GetBytes(text.ToString()));
    }

    /// <summary>The bytes of a text with its terminating zero, as stored in "REG_SZ" and "REG_EXPAND_SZ".</summary>
    public static byte[] StringBytes(string text) => Encoding.Unicode.GetBytes(text + "\0");

    #endregion

    #region Type designation

    /// <summary>Name of a type as regedit writes it, or its number in hexadecimal if the type is unknown.</summary>
    public static string TypeName(RegType type) => type switch
    {
        RegType.None => "REG_NONE",
        RegType.String => "REG_SZ",
        RegType.ExpandString => "REG_EXPAND_SZ",
        RegType.Binary => "REG_BINARY",
        RegType.DWord => "REG_DWORD",
        RegType.DWordBigEndian => "REG_DWORD_BIG_ENDIAN",
        RegType.Link => "REG_LINK",
        RegType.MultiString => "REG_MULTI_SZ",
        RegType.ResourceList => "REG_RESOURCE_LIST",
        RegType.FullResourceDescriptor => "REG_FULL_RESOURCE_DESCRIPTOR",
        RegType.ResourceRequirementsList => "REG_RESOURCE_REQUIREMENTS_LIST",
        RegType.QWord => "REG_QWORD",
        _ => $"0x{(uint)type:x}",
    };

    /// <summary>The type designated by a name from <see cref="TypeName" />.</summary>
    public static bool TryParseTypeName(string text, out RegType type)
    {
        type = RegType.None;
        // The comparison is done in upper case, so "reg_sz" is accepted; unknown hexadecimal names
        // never match an enum value and fail.
        string t = text.Trim().ToUpperInvariant();
        foreach (var candidate in Enum.GetValues<RegType>())
            if (TypeName(candidate) == t)
            {
                type = candidate;
                return true;
            }
        return false;
    }

    #endregion

    #region Decoding of the data

    /// <summary>True if the data is decoded as a single text.</summary>
    public bool IsText => Type is RegType.String or RegType.ExpandString or RegType.Link;

    /// <summary>First text of the data, without the ending zero character.</summary>
    public string Text
    {
        get
        {
            // An odd final byte is dropped because UTF-16 needs byte pairs; with 7 bytes only the
            // first 6 are decoded.
            string all = Encoding.Unicode.GetString(Data, 0, Data.Length & ~1);
            // Only the text before the first zero character is kept, so anything stored after the
            // terminator is not shown.
            int stop = all.IndexOf('\0');
            return stop < 0 ? all : all[..stop];
        }
    }

    /// <summary>Texts of a "REG_MULTI_SZ", split at the zero characters.</summary>
    public string[] Strings
    {
        get
        {
            string all = Encoding.Unicode.GetString(Data, 0, Data.Length & ~1);
            // Two trailing zeros end a well-formed list; a single one is also tolerated so that
            // data missing the final terminator still splits cleanly.
            if (all.EndsWith("\0\0", StringComparison.Ordinal))
                all = all[..^2];
            else if (all.EndsWith('\0'))
                all = all[..^1];
            // An empty list yields no items rather than one empty string.
            return all.Length == 0 ? [] : all.Split('\0');
        }
    }

    /// <summary>Value of a "REG_DWORD" (little-endian) or "REG_DWORD_BIG_ENDIAN".</summary>
    public uint? Number32 => Data.Length != 4
        ? null
        : Type switch
        {
            RegType.DWord => BinaryPrimitives.ReadUInt32LittleEndian(Data),
            RegType.DWordBigEndian => BinaryPrimitives.ReadUInt32BigEndian(Data),
            _ => null,
        };

    /// <summary>Value of a "REG_QWORD", stored little-endian.</summary>
    public ulong? Number64 => Data.Length != 8 || Type != RegType.QWord ? null : BinaryPrimitives.ReadUInt64LittleEndian(Data);

    /// <summary>Value of the data as it is displayed by regedit, according to its type: text as one line, number in hexadecimal and decimal, the remainder as hexadecimal.</summary>
    public string Display => Type switch
    {
        RegType.String or RegType.ExpandString or RegType.Link => Data.Length == 0 ? "(value not set)" : OneLine(Text),
        RegType.MultiString => string.Join(" ", Strings.Select(OneLine)),
        RegType.DWord or RegType.DWordBigEndian when Number32 is uint dw => $"0x{dw:x8} ({dw})",
        RegType.QWord when Number64 is ulong qw => $"0x{qw:x16} ({qw})",
        _ => Data.Length == 0 ? "(zero-length binary value)" : Hex(Data, 256),
    };

    /// <summary>The bytes written on one line in hexadecimal, cut after <paramref name="max" /> bytes with the total count appended.</summary>
    public static string Hex(byte[] data, int max = int.MaxValue)
    {
        // With max at 256, a 300-byte value shows 256 bytes followed by " ... (300 bytes)".
        int shown = Math.Min(data.Length, max);
        var sb = new StringBuilder(shown * 3);
        for (int i = 0; i < shown; i++)
        {
            // A space separates bytes but none is put before the first, so the capacity of three
            // characters per byte is never exceeded.
            if (i > 0) sb.Append(' ');
            sb.Append(data[i].ToString("x2"));
        }
        // The count is appended only when bytes were actually cut off.
        if (shown < data.Length)
            sb.Append($" ... ({data.Length} bytes)");
        return sb.ToString();
    }

    /// <summary>
    /// A text put on a single line: a "\r\n" line break becomes the symbol "⏎", any other
    /// line break character becomes a space.
    /// </summary>
    private static string OneLine(string text) => text.Contains('\n') || text.Contains('\r')
        ? text.Replace("\r\n", " ⏎ ").Replace('\n', ' ').Replace('\r', ' ')
        : text;

    #endregion

    /// <summary>Same name, type and data, the name compared without regard to case.</summary>
    public bool SameAs(RegValue? other) => other is not null && Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase) && Type == other.Type && Data.AsSpan().SequenceEqual(other.Data);

    /// <summary>Same type and data, whatever the name.</summary>
    public bool SameData(RegValue? other) => other is not null && Type == other.Type && Data.AsSpan().SequenceEqual(other.Data);
}
