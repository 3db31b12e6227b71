using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Remote.Ssh;

/// <summary>
/// Reads the primitives the protocol is made of: big-endian integers, length-prefixed
/// binaries, text, name lists and the big numbers of key exchange.
/// Anything that runs past the end is treated as the other side breaking the rules.
/// </summary>
ref struct SshReader(ReadOnlySpan<byte> data)
{
	ReadOnlySpan<byte> _data = data;
	public readonly int Remaining => _data.Length;
	public readonly bool AtEnd => _data.IsEmpty;

	public byte ReadByte() => Take(1)[0];
	public bool ReadBoolean() => ReadByte() != 0;
	public uint ReadUInt32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));
	public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));
	/// <summary>
	/// The length is checked as unsigned before the cast, so a length of 2^31 or more cannot turn
	/// negative.
	/// </summary>
	public ReadOnlySpan<byte> ReadBinary() { var n = ReadUInt32(); if (n > _data.Length) throw new SshProtocolException("A packet from the server ends in the middle of a field."); return Take((int)n); }
	public string ReadString() => Encoding.UTF8.GetString(ReadBinary());
	public string[] ReadNameList()
	{
		var list = Encoding.ASCII.GetString(ReadBinary());
		// An empty list gives no names rather than one empty name.
		return list.Length == 0 ? [] : list.Split(',');
	}
	public BigInteger ReadMpInt()
	{
		var bytes = ReadBinary();
		// A set top bit would make the value negative in two's complement, which no field read
		// here allows.
		if (bytes.Length > 0 && (bytes[0] & 0x80) != 0) throw new SshProtocolException("The server sent a negative number where none can be.");
#if NETFRAMEWORK
		return BigInteger.Create(bytes, isUnsigned: true, isBigEndian: true);
#else
		return new BigInteger(bytes, isUnsigned: true, isBigEndian: true);
#endif
	}
	public ReadOnlySpan<byte> ReadRest() => Take(_data.Length);
	/// <summary>
	/// Slicing moves the reader forward; the returned span points into the original buffer and is
	/// not a copy.
	/// </summary>
	public ReadOnlySpan<byte> Take(int count) { if (count > _data.Length) throw new SshProtocolException("A packet from the server ends in the middle of a field."); var head = _data[..count]; _data = _data[count..]; return head; }
}
