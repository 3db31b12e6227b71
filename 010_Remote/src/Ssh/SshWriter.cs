using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Remote.Ssh;

/// <summary>Builds an SSH packet or an agent message, which are made of the same parts.</summary>
internal sealed class SshWriter
{
    private byte[] _buffer;
    private int _length;

    /// <summary>
    /// The buffer grows as needed, so the starting capacity only saves copies; it must be at least
    /// one, or doubling an empty buffer could never make room by itself.
    /// </summary>
    public SshWriter(int capacity = 256) => _buffer = new byte[capacity];

    public int Length => _length;
    public ReadOnlySpan<byte> Span => _buffer.AsSpan(0, _length);
    public ReadOnlyMemory<byte> Memory => _buffer.AsMemory(0, _length);
    public byte[] ToArray() => _buffer.AsSpan(0, _length).ToArray();

    /// <summary>Reserves the space and gives it back so the caller fills it in.</summary>
    private Span<byte> Reserve(int count)
    {
        if (_length + count > _buffer.Length)
        {
            // Doubling keeps the number of copies small over many writes, and the second value
            // covers one write larger than the whole buffer.
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + count));
        }
        var part = _buffer.AsSpan(_length, count);
        _length += count;
        return part;
    }

    public SshWriter Byte(byte value) { Reserve(1)[0] = value; return this; }
    public SshWriter Boolean(bool value) => Byte(value ? (byte)1 : (byte)0);
    public SshWriter UInt32(uint value) { BinaryPrimitives.WriteUInt32BigEndian(Reserve(4), value); return this; }
    public SshWriter UInt64(ulong value) { BinaryPrimitives.WriteUInt64BigEndian(Reserve(8), value); return this; }

    /// <summary>Bytes as they are, with no length in front of them (a nonce, a signature).</summary>
    public SshWriter Raw(ReadOnlySpan<byte> value) { value.CopyTo(Reserve(value.Length)); return this; }

    /// <summary>A string: its length, then the bytes.</summary>
    public SshWriter Binary(ReadOnlySpan<byte> value) { UInt32((uint)value.Length); return Raw(value); }

    /// <summary>A name, which SSH writes as a string of UTF-8 bytes.</summary>
    public SshWriter String(string value)
    {
        var byteCount = Encoding.UTF8.GetByteCount(value);
        UInt32((uint)byteCount);
        Encoding.UTF8.GetBytes(value.AsSpan(), Reserve(byteCount));
        return this;
    }

    /// <summary>A list of names, which SSH writes as one string with commas between.</summary>
    public SshWriter NameList(IEnumerable<string> names) => String(string.Join(',', names));

    /// <summary>A big number, as SSH writes it: the length, then the number with no leading
    /// zeros, and a zero byte in front when the first bit is one so that it is not a minus.</summary>
    public SshWriter MpInt(BigInteger value)
    {
        if (value.Sign < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "SSH has no negative numbers.");
        }
        // A signed big-endian array already carries the zero byte in front when the top bit is
        // set, so 128 is written as 00 00 00 02 00 80; zero is a string of no bytes.
        return value.IsZero ? UInt32(0) : Binary(value.ToByteArray(isUnsigned: false, isBigEndian: true));
    }

    /// <summary>The same from bytes, which is how it comes out of a signature.</summary>
    public SshWriter MpInt(ReadOnlySpan<byte> unsignedBigEndian)
    {
        var bytes = unsignedBigEndian;
        // Leading zeros are dropped first, so a run of only zeros ends up as zero written with no
        // bytes.
        while (bytes.Length > 0 && bytes[0] == 0)
        {
            bytes = bytes[1..];
        }
        // For example 80 01 is written with length 3 as 00 80 01, so a reader does not take it as
        // negative.
        if (bytes.Length > 0 && (bytes[0] & 0x80) != 0)
        {
            UInt32((uint)bytes.Length + 1);
            Byte(0);
            return Raw(bytes);
        }
        return Binary(bytes);
    }
}
