namespace Remote.Database.SqlServer;

/// <summary>The type numbers a TDS column descriptor starts with (MS-TDS 2.2.5.4).</summary>
internal static class TdsKind
{
    // Fixed-size types.
    public const byte Null = 0x1F;
    public const byte Tiny = 0x30;
    public const byte Bit = 0x32;
    public const byte Short = 0x34;
    public const byte Long = 0x38;
    public const byte SmallDateTime = 0x3A;
    public const byte Real = 0x3B;
    public const byte Money = 0x3C;
    public const byte DateTime = 0x3D;
    public const byte Float = 0x3E;
    public const byte SmallMoney = 0x7A;
    public const byte Big = 0x7F;

    // Types behind a one-byte length.
    public const byte UniqueIdentifier = 0x24;
    public const byte IntN = 0x26;
    public const byte Decimal = 0x37;
    public const byte Numeric = 0x3F;
    public const byte BitN = 0x68;
    public const byte DecimalN = 0x6A;
    public const byte NumericN = 0x6C;
    public const byte FloatN = 0x6D;
    public const byte MoneyN = 0x6E;
    public const byte DateTimeN = 0x6F;
    public const byte Date = 0x28;
    public const byte Time = 0x29;
    public const byte DateTime2 = 0x2A;
    public const byte DateTimeOffset = 0x2B;
    public const byte Char = 0x2F;
    public const byte VarChar = 0x27;
    public const byte Binary = 0x2D;
    public const byte VarBinary = 0x25;

    // Types behind a two-byte length, or in pieces.
    public const byte BigVarBinary = 0xA5;
    public const byte BigVarChar = 0xA7;
    public const byte BigBinary = 0xAD;
    public const byte BigChar = 0xAF;
    public const byte NVarChar = 0xE7;
    public const byte NChar = 0xEF;
    public const byte Xml = 0xF1;
    public const byte Udt = 0xF0;

    // Types behind a text pointer, or a four-byte length.
    public const byte Text = 0x23;
    public const byte Image = 0x22;
    public const byte NText = 0x63;
    public const byte Variant = 0x62;
}

/// <summary>What reading the answer came to: a result's columns, one of its rows, or a done token.</summary>
internal enum TdsStep
{
    Columns,
    Row,
    Done,
}

/// <summary>How a column's values say how long they are; a fixed-size value says nothing and is read by its size.</summary>
internal enum TdsLength
{
    Fixed,
    OneByte,
    TwoBytes,
    FourBytes,
    AfterPointer,
    InPieces,
}
