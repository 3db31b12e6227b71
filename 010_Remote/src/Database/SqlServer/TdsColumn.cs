using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Remote.Database.SqlServer;

// One column of a result and how its values are read. A fixed-size value is read by its size. Other values stand behind a length of one, two or four bytes, or behind a text pointer. The long ones come in pieces.

internal sealed class TdsColumn
{
    public string Name { get; set; } = "";
    public byte Type { get; private init; }

    // What the descriptor gives of the value: the size of a fixed-size value or the most a longer one holds, the scale of a number or a time, how its length is sent, and the encoding of its text.
    public int Size { get; private set; }
    public int Scale { get; private set; }
    public TdsLength Length { get; private set; }
    public Encoding? Text { get; private set; }

    // The name of the column's type as SQL Server spells it.
    public string TypeName
    {
        get
        {
            return Type switch
            {
                TdsKind.Tiny => "tinyint",
                TdsKind.Short => "smallint",
                TdsKind.Long => "int",
                TdsKind.Big => "bigint",
                TdsKind.IntN => Size == 1 ? "tinyint" : Size == 2 ? "smallint" : Size == 8 ? "bigint" : "int",
                TdsKind.Bit or TdsKind.BitN => "bit",
                TdsKind.Real => "real",
                TdsKind.Float => "float",
                TdsKind.FloatN => Size == 4 ? "real" : "float",
                TdsKind.Money => "money",
                TdsKind.SmallMoney => "smallmoney",
                TdsKind.MoneyN => Size == 4 ? "smallmoney" : "money",
                TdsKind.DateTime => "datetime",
                TdsKind.SmallDateTime => "smalldatetime",
                TdsKind.DateTimeN => Size == 4 ? "smalldatetime" : "datetime",
                TdsKind.Date => "date",
                TdsKind.Time => "time",
                TdsKind.DateTime2 => "datetime2",
                TdsKind.DateTimeOffset => "datetimeoffset",
                TdsKind.Decimal or TdsKind.DecimalN => "decimal",
                TdsKind.Numeric or TdsKind.NumericN => "numeric",
                TdsKind.UniqueIdentifier => "uniqueidentifier",
                TdsKind.Char or TdsKind.BigChar => "char",
                TdsKind.VarChar or TdsKind.BigVarChar => "varchar",
                TdsKind.NChar => "nchar",
                TdsKind.NVarChar => "nvarchar",
                TdsKind.Binary or TdsKind.BigBinary => "binary",
                TdsKind.VarBinary or TdsKind.BigVarBinary => "varbinary",
                TdsKind.Text => "text",
                TdsKind.NText => "ntext",
                TdsKind.Image => "image",
                TdsKind.Xml => "xml",
                TdsKind.Variant => "sql_variant",
                TdsKind.Udt => "udt",
                _ => "null",
            };
        }
    }

    // One column descriptor: its type number and what that type sends with it.
    public static async ValueTask<TdsColumn> ReadAsync(
        TdsTransport line, Encoding? session, bool ofResult, CancellationToken cancellationToken)
    {
        var column = new TdsColumn { Type = await line.ReadByteAsync(cancellationToken).ConfigureAwait(false) };
        switch (column.Type)
        {
            case TdsKind.Tiny: case TdsKind.Bit:
                column.Size = 1; break;
            case TdsKind.Short:
                column.Size = 2; break;
            case TdsKind.Long: case TdsKind.SmallDateTime: case TdsKind.Real: case TdsKind.SmallMoney:
                column.Size = 4; break;
            case TdsKind.Money: case TdsKind.DateTime: case TdsKind.Float: case TdsKind.Big:
                column.Size = 8; break;
            case TdsKind.UniqueIdentifier: case TdsKind.VarBinary: case TdsKind.IntN: case TdsKind.Binary:
            case TdsKind.BitN: case TdsKind.FloatN: case TdsKind.MoneyN: case TdsKind.DateTimeN:
                column.Length = TdsLength.OneByte;
                // This size is the largest a value may take. Each row sends its own length, and
                // zero means null.
                column.Size = await line.ReadByteAsync(cancellationToken).ConfigureAwait(false);
                break;
            case TdsKind.VarChar: case TdsKind.Char:
                column.Length = TdsLength.OneByte;
                column.Size = await line.ReadByteAsync(cancellationToken).ConfigureAwait(false);
                column.Text = session;
                break;
            // The order of size, precision and scale is fixed by the protocol. Reading them out of
            // order would shift every later byte.
            case TdsKind.Decimal: case TdsKind.Numeric: case TdsKind.DecimalN: case TdsKind.NumericN:
                column.Length = TdsLength.OneByte;
                column.Size = await line.ReadByteAsync(cancellationToken).ConfigureAwait(false);
                // The precision, which reading the value does not need.
                await line.ReadByteAsync(cancellationToken).ConfigureAwait(false);
                column.Scale = await line.ReadByteAsync(cancellationToken).ConfigureAwait(false);
                break;
            case TdsKind.Date:
                column.Length = TdsLength.OneByte;
                // A date is always three bytes. It still stands behind a one-byte length so that a
                // length of zero can mean null.
                column.Size = 3;
                break;
            case TdsKind.Time: case TdsKind.DateTime2: case TdsKind.DateTimeOffset:
                column.Length = TdsLength.OneByte;
                // Only the scale is sent. The byte count of each value comes with its own one-byte
                // length.
                column.Scale = await line.ReadByteAsync(cancellationToken).ConfigureAwait(false);
                break;
            case TdsKind.BigVarChar: case TdsKind.BigChar: case TdsKind.NVarChar: case TdsKind.NChar:
                column.Size = await line.ReadUInt16Async(cancellationToken).ConfigureAwait(false);
                // A declared size of 65535 marks the large form of the type. Its values come in
                // pieces rather than behind a two-byte length.
                column.Length = column.Size == 65535 ? TdsLength.InPieces : TdsLength.TwoBytes;
                column.Text = await ReadCollationAsync(
                    line, column.Type == TdsKind.NVarChar || column.Type == TdsKind.NChar, cancellationToken)
                    .ConfigureAwait(false);
                break;
            case TdsKind.BigVarBinary: case TdsKind.BigBinary:
                column.Size = await line.ReadUInt16Async(cancellationToken).ConfigureAwait(false);
                column.Length = column.Size == 65535 ? TdsLength.InPieces : TdsLength.TwoBytes;
                break;
            case TdsKind.Text: case TdsKind.NText: case TdsKind.Image:
                column.Length = TdsLength.AfterPointer;
                column.Size = await line.ReadInt32Async(cancellationToken).ConfigureAwait(false);
                if (column.Type != TdsKind.Image)
                    column.Text = await ReadCollationAsync(
                        line, column.Type == TdsKind.NText, cancellationToken).ConfigureAwait(false);
                // Only descriptors of a result carry the table name after text, ntext and image
                // columns. Each part holds a two-byte character count followed by UTF-16 text,
                // hence twice the count in bytes.
                if (ofResult)
                {
                    // The name of the table the values come from, in parts: each part a length and its characters.
                    int names = await line.ReadByteAsync(cancellationToken).ConfigureAwait(false);
                    while (names-- > 0)
                        await line.SkipAsync(2 * await line.ReadUInt16Async(cancellationToken).ConfigureAwait(false),
                            cancellationToken).ConfigureAwait(false);
                }
                break;
            case TdsKind.Variant:
                column.Length = TdsLength.FourBytes;
                column.Size = await line.ReadInt32Async(cancellationToken).ConfigureAwait(false);
                break;
            case TdsKind.Xml:
                column.Length = TdsLength.InPieces;
                column.Text = Encoding.Unicode;
                // A nonzero byte means a schema follows as three names. The first two carry a
                // one-byte length and the last a two-byte length, each counted in UTF-16
                // characters.
                if (await line.ReadByteAsync(cancellationToken).ConfigureAwait(false) != 0)
                {
                    await line.SkipAsync(2 * await line.ReadByteAsync(cancellationToken).ConfigureAwait(false),
                        cancellationToken).ConfigureAwait(false);
                    await line.SkipAsync(2 * await line.ReadByteAsync(cancellationToken).ConfigureAwait(false),
                        cancellationToken).ConfigureAwait(false);
                    await line.SkipAsync(2 * await line.ReadUInt16Async(cancellationToken).ConfigureAwait(false),
                        cancellationToken).ConfigureAwait(false);
                }
                break;
            case TdsKind.Udt:
                column.Length = TdsLength.InPieces;
                // A udt descriptor sends its maximum size, then four names that are skipped. The
                // first three carry one-byte lengths and the last a two-byte length, all in UTF-16
                // characters.
                column.Size = await line.ReadUInt16Async(cancellationToken).ConfigureAwait(false);
                await line.SkipAsync(2 * await line.ReadByteAsync(cancellationToken).ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(false);
                await line.SkipAsync(2 * await line.ReadByteAsync(cancellationToken).ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(false);
                await line.SkipAsync(2 * await line.ReadByteAsync(cancellationToken).ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(false);
                await line.SkipAsync(2 * await line.ReadUInt16Async(cancellationToken).ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(false);
                break;
            case TdsKind.Null:
                break;
            default:
                throw new InvalidDataException($"a column of a type this client does not know (0x{column.Type:X2})");
        }
        return column;
    }

    // The five bytes of a collation, which give the code page of text that is not Unicode.
    private static async ValueTask<Encoding> ReadCollationAsync(
        TdsTransport line, bool unicode, CancellationToken cancellationToken)
    {
        var collation = await line.ReadAsync(5, cancellationToken).ConfigureAwait(false);
        // The five collation bytes are read even for Unicode text, so the stream stays aligned.
        return unicode ? Encoding.Unicode : TdsCollation.EncodingOf(collation.Span);
    }

    // One value of the column, or null where the server sent none. Without keep the value is skipped rather than made into an object.
    public async ValueTask<object?> ReadValueAsync(
        TdsTransport line, bool keep, CancellationToken cancellationToken)
    {
        int length;
        switch (Length)
        {
            case TdsLength.OneByte:
                length = await line.ReadByteAsync(cancellationToken).ConfigureAwait(false);
                // Zero means null here, so a zero-length value of these types cannot be told apart
                // from null.
                if (length == 0) return null;
                break;
            case TdsLength.TwoBytes:
                length = await line.ReadUInt16Async(cancellationToken).ConfigureAwait(false);
                // In the two-byte form, 65535 stands for null, so an empty string (length 0) can
                // still be told apart from null.
                if (length == 65535) return null;
                break;
            case TdsLength.AfterPointer:
                // A text pointer and an eight-byte timestamp go before the value; no pointer means null.
                int pointer = await line.ReadByteAsync(cancellationToken).ConfigureAwait(false);
                if (pointer == 0) return null;
                // The pointer byte gives the pointer's own length. Its bytes and the eight
                // timestamp bytes are skipped together; a pointer of 16 means 24 bytes skipped.
                await line.SkipAsync(pointer + 8, cancellationToken).ConfigureAwait(false);
                length = await line.ReadInt32Async(cancellationToken).ConfigureAwait(false);
                break;
            case TdsLength.FourBytes:
                length = await line.ReadInt32Async(cancellationToken).ConfigureAwait(false);
                // A zero length for a sql_variant is its null.
                if (length == 0) return null;
                break;
            case TdsLength.InPieces:
                return await ReadPiecesAsync(line, keep, cancellationToken).ConfigureAwait(false);
            default:
                // Columns whose descriptor gave no length form are fixed-size and are read by
                // Size. A column of the null type has no bytes at all, so nothing is read for it.
                if (Type == TdsKind.Null) return null;
                length = Size;
                break;
        }
        if (!keep)
        {
            await line.SkipAsync(length, cancellationToken).ConfigureAwait(false);
            return null;
        }
        var value = await line.ReadAsync(length, cancellationToken).ConfigureAwait(false);
        // A sql_variant carries its own type inside the value, so it is decoded apart from the
        // column's type.
        return Type == TdsKind.Variant ? Variant(value.Span) : Decode(Type, value.Span, Scale, Text);
    }

    // A long value comes in pieces, each behind its own four-byte length and ended by an empty one. Before them stands the whole length, or one of these two.
    private const ulong PiecesNull = 0xFFFF_FFFF_FFFF_FFFF;
    private const ulong PiecesUnknown = 0xFFFF_FFFF_FFFF_FFFE;

    // The most memory taken ahead for a value whose length is announced; beyond that the buffer grows as the pieces arrive.
    private const int Unproven = 16 * 1024 * 1024;

    private async ValueTask<object?> ReadPiecesAsync(
        TdsTransport line, bool keep, CancellationToken cancellationToken)
    {
        // The eight-byte total comes before the pieces. It is read even when the value is skipped,
        // so the stream stays in step.
        ulong announced = await line.ReadUInt64Async(cancellationToken).ConfigureAwait(false);
        if (announced == PiecesNull) return null;

        // Only memory for a kept value with an announced length is taken ahead, and never more
        // than Unproven. A 100 MB announcement takes 16 MiB now and grows later; an unknown length
        // or a skipped value starts from an empty array.
        byte[] value = keep && announced != PiecesUnknown ? new byte[System.Math.Min(announced, Unproven)] : [];
        int count = 0;

        while (true)
        {
            // The four-byte length is read as unsigned into a long. A piece of more than 2 GiB
            // therefore stays positive and is caught by the size check below.
            long piece = await line.ReadUInt32Async(cancellationToken).ConfigureAwait(false);
            if (piece == 0) break; // the pieces are over.
            if (!keep)
            {
                // nobody will read this value: its pieces are skipped.
                await line.SkipAsync(piece, cancellationToken).ConfigureAwait(false);
                continue;
            }
            // Subtracting rather than adding, which could wrap.
            if (piece > System.Array.MaxLength - count)
                throw new InvalidDataException("a value of more than two gigabytes");
            while (piece > 0)
            {
                // The buffer doubles once it is full.
                if (count == value.Length)
                    System.Array.Resize(ref value, (int)System.Math.Min(System.Array.MaxLength,
                        System.Math.Max(value.Length * 2L, 65536)));
                // A piece can be longer than the free room in the buffer, so it is read in slices.
                // Each slice fills the buffer up to its end before the next growth.
                int take = (int)System.Math.Min(piece, value.Length - count);
                await line.ReadExactAsync(value.AsMemory(count, take), cancellationToken).ConfigureAwait(false);
                count += take;
                piece -= take;
            }
        }
        if (!keep) return null;
        var whole = value.AsSpan(0, count);
        return Type switch
        {
            TdsKind.BigVarChar or TdsKind.NVarChar => Text!.GetString(whole),
            TdsKind.Xml => Xml(whole),
            _ => count == value.Length ? value : whole.ToArray(),
        };
    }

    // One value of a type, read from its bytes; the scale and the encoding are those the column or the sql_variant gives.
    internal static object? Decode(byte type, ReadOnlySpan<byte> value, int scale, Encoding? text)
    {
        switch (type)
        {
            case TdsKind.Tiny: case TdsKind.Short: case TdsKind.Long: case TdsKind.Big: case TdsKind.IntN:
                // A one-byte value is unsigned, so 0xFF gives 255. The wider sizes are signed and
                // little-endian.
                return value.Length switch
                {
                    1 => (long)value[0],
                    2 => (long)BinaryPrimitives.ReadInt16LittleEndian(value),
                    4 => (long)BinaryPrimitives.ReadInt32LittleEndian(value),
                    8 => BinaryPrimitives.ReadInt64LittleEndian(value),
                    _ => throw new InvalidDataException($"a whole number of {value.Length} bytes"),
                };
            case TdsKind.Bit: case TdsKind.BitN:
                TdsValues.Exactly(value, 1);
                return value[0] != 0;

            // A float column may hold four-byte or eight-byte values.
            case TdsKind.Real: case TdsKind.FloatN: case TdsKind.Float:
                if (value.Length == 4)
                    return TdsValues.Real(value);
                TdsValues.Exactly(value, 8);
                return BinaryPrimitives.ReadDoubleLittleEndian(value);
            case TdsKind.Money: case TdsKind.MoneyN: case TdsKind.SmallMoney:
                return TdsValues.Money(value);
            case TdsKind.DateTime: case TdsKind.DateTimeN: case TdsKind.SmallDateTime:
                // Four bytes is the smalldatetime form; any other length goes to the eight-byte
                // reader.
                return value.Length == 4 ? TdsValues.DateTime4(value) : TdsValues.DateTime8(value);

            case TdsKind.Date:
                return TdsValues.Date(value);
            case TdsKind.Time:
                return TdsValues.Time(value, scale);
            case TdsKind.DateTime2:
                return TdsValues.DateTime2(value, scale);
            case TdsKind.DateTimeOffset:
                return TdsValues.DateTimeWithOffset(value, scale);
            case TdsKind.Numeric: case TdsKind.NumericN: case TdsKind.Decimal: case TdsKind.DecimalN:
                return TdsValues.Number(value, scale);

            case TdsKind.UniqueIdentifier:
                return TdsValues.Uuid(value);

            // Text in the code page of its collation, or in the default one where none is known.
            case TdsKind.Text: case TdsKind.VarChar: case TdsKind.BigVarChar:
            case TdsKind.BigChar: case TdsKind.Char:
                // Text with no known collation falls back to the default code page.
                return (text ?? TdsCollation.Default).GetString(value);
            case TdsKind.NText: case TdsKind.NVarChar: case TdsKind.NChar:
                return Encoding.Unicode.GetString(value);

            // Binary values are handed back as bytes.
            case TdsKind.Image: case TdsKind.Binary: case TdsKind.BigVarBinary: case TdsKind.VarBinary:
            case TdsKind.BigBinary:
                return value.ToArray();

            default:
                throw new InvalidDataException($"a value of a type this client does not know (0x{type:X2})");
        }
    }

    private static object? Variant(ReadOnlySpan<byte> value)
    {
        // A sql_variant holds a base type byte, then a byte counting its property bytes, then
        // those properties, then the data. Both lengths are checked before slicing.
        if (value.Length < 2 || value.Length < 2 + value[1])
            throw new InvalidDataException("a sql_variant shorter than its own description");
        byte type = value[0];
        var properties = value.Slice(2, value[1]);
        var data = value.Slice(2 + properties.Length);
        return type switch
        {
            TdsKind.Time or TdsKind.DateTime2 or TdsKind.DateTimeOffset when properties.Length >= 1 =>
                Decode(type, data, properties[0], null),
            TdsKind.Numeric or TdsKind.NumericN or TdsKind.Decimal or TdsKind.DecimalN
                when properties.Length >= 2 => Decode(type, data, properties[1], null),
            TdsKind.VarChar or TdsKind.Char or TdsKind.BigVarChar or TdsKind.BigChar
                when properties.Length >= 5 =>
                Decode(type, data, 0, TdsCollation.EncodingOf(properties)),
            _ => Decode(type, data, 0, null),
        };
    }

    // An XML value may begin with a byte order mark, which is dropped.
    private static string Xml(ReadOnlySpan<byte> value) =>
        Encoding.Unicode.GetString(value.Length >= 2 && value[0] == 0xFF && value[1] == 0xFE ? value[2..] : value);
}
