using System.Buffers.Binary;
using System.Text;

namespace Remote.Link;

/// <summary>A message could not be parsed, or a peer broke the protocol.</summary>
public sealed class LinkProtocolException(string code, string message) : Exception(message)
{
    /// <summary>
    /// A short stable tag such as "truncated", "too_large", "bad_json" or "unexpected", kept apart
    /// from the readable message.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>
/// Writes binary messages in the exact layout of the specification: big-
/// endian integers, lengths that say how many <i>bytes</i> follow them,
/// and nothing else.
/// </summary>
public sealed class LinkWriter
{
    private byte[] _buffer;
    private int _length;

    /// <summary>
    /// At least 16 bytes, so Grow's doubling always starts above zero. A capacity of zero would
    /// never grow.
    /// </summary>
    public LinkWriter(int capacity = 256) => _buffer = new byte[Math.Max(16, capacity)];

    /// <summary>The bytes written so far.</summary>
    public int Length => _length;

    /// <summary>The bytes written so far, without copying them.</summary>
    public ReadOnlySpan<byte> Written => _buffer.AsSpan(0, _length);

    public byte[] ToArray() => _buffer.AsSpan(0, _length).ToArray();

    /// <summary>Bytes already written, in place.</summary>
    public Span<byte> At(int offset, int count) => _buffer.AsSpan(0, _length).Slice(offset, count);

    /// <summary>Reserves room a fixed-size thing is written into afterwards.</summary>
    public Span<byte> Reserve(int count)
    {
        // The span points into the current array. A later write that grows the buffer moves the
        // bytes, so fill the span before writing anything else.
        Grow(count);
        var span = _buffer.AsSpan(_length, count);
        _length += count;
        return span;
    }

    /// <summary>
    /// Only the low eight bits are kept: 300 is written as 44.
    /// </summary>
    public LinkWriter U8(int value)
    {
        Grow(1);
        _buffer[_length++] = (byte)value;
        return this;
    }

    /// <summary>
    /// The cast keeps the low sixteen bits: 70000 is written as 4464.
    /// </summary>
    public LinkWriter U16(int value)
    {
        BinaryPrimitives.WriteUInt16BigEndian(Reserve(2), (ushort)value);
        return this;
    }

    public LinkWriter I16(int value)
    {
        BinaryPrimitives.WriteInt16BigEndian(Reserve(2), (short)value);
        return this;
    }

    public LinkWriter U32(uint value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(Reserve(4), value);
        return this;
    }

    public LinkWriter I32(int value)
    {
        BinaryPrimitives.WriteInt32BigEndian(Reserve(4), value);
        return this;
    }

    public LinkWriter U64(ulong value)
    {
        BinaryPrimitives.WriteUInt64BigEndian(Reserve(8), value);
        return this;
    }

    public LinkWriter Bytes(ReadOnlySpan<byte> bytes)
    {
        bytes.CopyTo(Reserve(bytes.Length));
        return this;
    }

    /// <summary>Sixteen bits of length, then the bytes.</summary>
    public LinkWriter Blob16(ReadOnlySpan<byte> bytes)
    {
        // Without this check, U16 would write the length modulo 65536 and the reader would split
        // the message in the wrong place.
        if (bytes.Length > ushort.MaxValue) throw new ArgumentException("A field with a 16-bit length holds at most 65535 bytes.", nameof(bytes));
        return U16(bytes.Length).Bytes(bytes);
    }

    /// <summary>
    /// The limit counts UTF-8 bytes, not characters: 30000 characters of three bytes each are
    /// refused.
    /// </summary>
    public LinkWriter String16(string text) => Blob16(Encoding.UTF8.GetBytes(text));

    private void Grow(int count)
    {
        if (_length + count <= _buffer.Length) return;
        // Doubles until the need fits: a 256-byte buffer that needs 300 becomes 512.
        var capacity = _buffer.Length;
        while (capacity < _length + count) capacity *= 2;
        Array.Resize(ref _buffer, capacity);
    }
}

/// <summary>Reads the same layout, failing with <see cref="LinkProtocolException"/> on a truncated message.</summary>
public ref struct LinkReader(ReadOnlySpan<byte> data)
{
    private readonly ReadOnlySpan<byte> _data = data;
    private int _position;

    public readonly int Remaining => _data.Length - _position;

    public readonly int Position => _position;

    public readonly ReadOnlySpan<byte> Rest => _data[_position..];

    public byte U8() => Take(1)[0];
    public ushort U16() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));
    public short I16() => BinaryPrimitives.ReadInt16BigEndian(Take(2));
    public uint U32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));
    public int I32() => BinaryPrimitives.ReadInt32BigEndian(Take(4));
    public ulong U64() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));
    /// <summary>
    /// The span is a slice of the data given to the reader, not a copy.
    /// </summary>
    public ReadOnlySpan<byte> Bytes(int count) => Take(count);

    /// <summary>Sixteen bits of length, then that many bytes.</summary>
    public ReadOnlySpan<byte> Blob16() => Take(U16());

    public string String16() => Encoding.UTF8.GetString(Blob16());

    private ReadOnlySpan<byte> Take(int count)
    {
        // A failed Take leaves the position where it was.
        if (count < 0 || _position + count > _data.Length)
            throw new LinkProtocolException("truncated", "A message ended before its layout did.");
        var span = _data.Slice(_position, count);
        _position += count;
        return span;
    }
}
