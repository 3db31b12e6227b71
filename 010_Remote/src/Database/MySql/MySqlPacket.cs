using System.Buffers.Binary;
using System.Text;

namespace Remote.Database.MySql;

/// <summary>
/// One packet's contents, read the way the wire wrote them.
/// </summary>
/// <remarks>
/// Everything on the wire is little-endian, and its strings come in three ways of saying how long they are: zero-terminated, prefixed, or ended by the packet.
/// </remarks>
internal ref struct MySqlPacketReader
{
    /// <summary>
    /// The unread part of the packet; each read shortens it from the front, so fields have to be
    /// read in wire order.
    /// </summary>
    private ReadOnlySpan<byte> _data;

    public MySqlPacketReader(ReadOnlySpan<byte> data)
    {
        _data = data;
    }

    /// <summary>How many bytes are left unread.</summary>
    /// <remarks>
    /// Fields at the end of a packet are optional, so readers decide whether a field is there by what is left.
    /// </remarks>
    public readonly int Remaining => _data.Length;

    /// <summary>Look at the next byte without taking it.</summary>
    /// <returns>The byte.</returns>
    /// <exception cref="DatabaseException">Nothing is left.</exception>
    public readonly byte Peek()
    {
        if (_data.IsEmpty)
        {
            throw Broken();
        }

        return _data[0];
    }

    public byte ReadByte() => Take(1)[0];

    public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

    public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

    /// <summary>
    /// The number the protocol spells out in as few bytes as it could.
    /// </summary>
    /// <returns>The number.</returns>
    /// <exception cref="DatabaseException">Nothing is left, or the spelling is one the protocol does not have.</exception>
    /// <remarks>
    /// A byte under 251 is itself; 252, 253 and 254 put the number after it in two, three or eight bytes. Any other first byte is refused.
    /// </remarks>
    public ulong ReadLengthEncodedInteger()
    {
        byte first = ReadByte();

        switch (first)
        {
            case < 251:
                return first;
            case 252:
                return ReadUInt16();
            case 253:
                {
                    ReadOnlySpan<byte> three = Take(3);
                    // Three bytes, little-endian: 0x01 0x00 0x01 is 65537.
                    return (uint)(three[0] | (three[1] << 8) | (three[2] << 16));
                }
            case 254:
                return BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
            default:
                // 251 means NULL wherever a column could stand, which is a row's and nowhere else's.
                throw Broken();
        }
    }

    public ReadOnlySpan<byte> ReadLengthEncodedBytes()
    {
        ulong length = ReadLengthEncodedInteger();

        // Compared as ulong before narrowing, so a length larger than the packet, or over
        // int.MaxValue, throws and never wraps to a negative count.
        if (length > (ulong)_data.Length)
        {
            throw Broken();
        }

        return Take((int)length);
    }

    public string ReadLengthEncodedString() => Encoding.UTF8.GetString(ReadLengthEncodedBytes());

    /// <summary>
    /// A zero-terminated string, without its zero.
    /// </summary>
    /// <returns>The bytes, without the zero.</returns>
    /// <exception cref="DatabaseException">No zero arrived.</exception>
    public ReadOnlySpan<byte> ReadNulTerminated()
    {
        // Only the first zero counts, so a string can never hold a zero byte.
        int end = _data.IndexOf((byte)0);

        if (end < 0)
        {
            throw Broken();
        }

        ReadOnlySpan<byte> result = _data[..end];
        _data = _data[(end + 1)..];

        return result;
    }

    /// <summary>
    /// A zero-terminated string, without its zero, or what is left of the packet if no zero came.
    /// </summary>
    /// <returns>The bytes.</returns>
    /// <remarks>
    /// Some servers end the last string of a packet without a zero.
    /// </remarks>
    public ReadOnlySpan<byte> ReadNulTerminatedOrRest() =>
        _data.IndexOf((byte)0) >= 0 ? ReadNulTerminated() : ReadRest();

    /// <summary>
    /// Everything that is left, which is the thing a string is when its packet said how long it is.
    /// </summary>
    /// <returns>The rest.</returns>
    public ReadOnlySpan<byte> ReadRest() => Take(_data.Length);

    /// <summary>
    /// Skipping past the end throws, just as reading past it does.
    /// </summary>
    public void Skip(int count) => Take(count);

    /// <summary>
    /// The next bytes, without a copy.
    /// </summary>
    /// <param name="count">How many.</param>
    /// <returns>The bytes.</returns>
    /// <exception cref="DatabaseException">There are less.</exception>
    public ReadOnlySpan<byte> Take(int count)
    {
        // A negative count is refused as well, so the reader never moves backwards.
        if (count < 0 || count > _data.Length)
        {
            throw Broken();
        }

        ReadOnlySpan<byte> result = _data[..count];
        _data = _data[count..];

        return result;
    }

    /// <summary>The error for a packet that ends in the middle of a field.</summary>
    /// <returns>A <see cref="DatabaseException"/>.</returns>
    private static DatabaseException Broken() =>
        MySqlWire.NotTheProtocol("a packet ends in the middle of a field");
}

/// <summary>
/// Writes one packet's contents, the counterpart of <see cref="MySqlPacketReader"/>.
/// </summary>
/// <remarks>
/// The contents are built in a buffer that grows as it is written to.
/// </remarks>
internal sealed class MySqlPacketWriter
{
    /// <summary>What has been written so far.</summary>
    public ReadOnlyMemory<byte> Written => _buffer.AsMemory(0, _length);

    public void WriteByte(byte value) => Room(1)[0] = value;

    public void WriteUInt16(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Room(2), value);

    public void WriteUInt32(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Room(4), value);

    public void WriteBytes(ReadOnlySpan<byte> value) => value.CopyTo(Room(value.Length));

    /// <summary>
    /// Zeros, in the amount it would take to say what is not being said.
    /// </summary>
    /// <param name="count">How many.</param>
    public void WriteZeros(int count) => Room(count).Clear();

    /// <summary>
    /// A string the wire ends at its zero.
    /// </summary>
    /// <param name="value">The string.</param>
    public void WriteNulTerminated(string value)
    {
        WriteBytes(Encoding.UTF8.GetBytes(value));
        WriteByte(0);
    }

    /// <summary>
    /// The number the protocol spells the same way <see cref="MySqlPacketReader.ReadLengthEncodedInteger"/> reads it.
    /// </summary>
    /// <param name="value">The number.</param>
    public void WriteLengthEncodedInteger(ulong value)
    {
        switch (value)
        {
            case < 251:
                WriteByte((byte)value);
                break;
            // The limits follow the reader's encoding: 251 is not written as a single byte because
            // on the wire it means NULL, so 251 to 65535 take the two-byte form.
            case < 1 << 16:
                WriteByte(252);
                WriteUInt16((ushort)value);
                break;
            case < 1 << 24:
                WriteByte(253);
                WriteByte((byte)value);
                WriteByte((byte)(value >> 8));
                WriteByte((byte)(value >> 16));
                break;
            default:
                WriteByte(254);
                BinaryPrimitives.WriteUInt64LittleEndian(Room(8), value);
                break;
        }
    }

    private Span<byte> Room(int count)
    {
        if (_length + count > _buffer.Length)
        {
            // Doubling keeps growth amortised; the second argument covers a single write that is
            // larger than double the buffer.
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + count));
        }

        // Room reserves bytes before they are written, so every writer must fill all of the span
        // it asks for.
        Span<byte> result = _buffer.AsSpan(_length, count);
        _length += count;

        return result;
    }

    private byte[] _buffer = new byte[128];
    private int _length;
}
