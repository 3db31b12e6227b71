using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;

namespace Remote.Database.PostgreSql;

// The PostgreSQL protocol (https://www.postgresql.org/docs/current/protocol.html), at version 3.0, which is what
// every server since 7.4 speaks. All of it is big-endian.
//
// Every message from the server is a one-byte type, then the four bytes of its length, which count themselves,
// and then the body of the message.

/// <summary>
/// The type numbers (oids) of PostgreSQL's built-in types.
/// <para>
/// It also reads values of these types from the text form that the server sends them in.
/// </para>
/// </summary>
internal static class PostgreSqlValues
{
	public const int Bool = 16;
	public const int Bytea = 17;
	public const int Char = 18;
	public const int Name = 19;
	public const int Int8 = 20;
	public const int Int2 = 21;
	public const int Int4 = 23;
	public const int Text = 25;
	public const int Oid = 26;
	public const int Float4 = 700;
	public const int Float8 = 701;
	public const int Bpchar = 1042;
	public const int Varchar = 1043;
	public const int Date = 1082;
	public const int Time = 1083;
	public const int Timestamp = 1114;
	public const int Timestamptz = 1184;
	public const int Timetz = 1266;
	public const int Numeric = 1700;
	public const int Uuid = 2950;

	/// <summary>The name of the type that the server gave for a column of a query's result.</summary>
	public static string TypeName(int oid) => oid switch
	{
		Bool => "bool",
		Bytea => "bytea",
		Char => "char",
		Name => "name",
		Int8 => "int8",
		Int2 => "int2",
		22 => "int2vector",
		Int4 => "int4",
		24 => "regproc",
		Text => "text",
		Oid => "oid",
		27 => "tid",
		28 => "xid",
		29 => "cid",
		30 => "oidvector",
		114 => "json",
		142 => "xml",
		143 => "_xml",
		194 => "pg_node_tree",
		199 => "_json",
		600 => "point",
		601 => "lseg",
		602 => "path",
		603 => "box",
		604 => "polygon",
		628 => "line",
		629 => "_line",
		650 => "cidr",
		651 => "_cidr",
		Float4 => "float4",
		Float8 => "float8",
		705 => "unknown",
		718 => "circle",
		719 => "_circle",
		774 => "macaddr8",
		775 => "_macaddr8",
		790 => "money",
		791 => "_money",
		829 => "macaddr",
		869 => "inet",
		1000 => "_bool",
		1001 => "_bytea",
		1002 => "_char",
		1003 => "_name",
		1005 => "_int2",
		1006 => "_int2vector",
		1007 => "_int4",
		1008 => "_regproc",
		1009 => "_text",
		1010 => "_tid",
		1011 => "_xid",
		1012 => "_cid",
		1013 => "_oidvector",
		1014 => "_bpchar",
		1015 => "_varchar",
		1016 => "_int8",
		1017 => "_point",
		1018 => "_lseg",
		1019 => "_path",
		1020 => "_box",
		1021 => "_float4",
		1022 => "_float8",
		1027 => "_polygon",
		1028 => "_oid",
		1033 => "aclitem",
		1034 => "_aclitem",
		1040 => "_macaddr",
		1041 => "_inet",
		Bpchar => "bpchar",
		Varchar => "varchar",
		Date => "date",
		Time => "time",
		Timestamp => "timestamp",
		1115 => "_timestamp",
		1182 => "_date",
		1183 => "_time",
		Timestamptz => "timestamptz",
		1185 => "_timestamptz",
		1186 => "interval",
		1187 => "_interval",
		1231 => "_numeric",
		Timetz => "timetz",
		1270 => "_timetz",
		1560 => "bit",
		1561 => "_bit",
		1562 => "varbit",
		1563 => "_varbit",
		Numeric => "numeric",
		1790 => "refcursor",
		2201 => "_refcursor",
		2202 => "regprocedure",
		2203 => "regoper",
		2204 => "regoperator",
		2205 => "regclass",
		2206 => "regtype",
		2249 => "record",
		2275 => "cstring",
		2278 => "void",
		2287 => "_record",
		Uuid => "uuid",
		2951 => "_uuid",
		2970 => "txid_snapshot",
		3220 => "pg_lsn",
		3221 => "_pg_lsn",
		3614 => "tsvector",
		3615 => "tsquery",
		3643 => "_tsvector",
		3645 => "_tsquery",
		3734 => "regconfig",
		3769 => "regdictionary",
		3802 => "jsonb",
		3807 => "_jsonb",
		3904 => "int4range",
		3905 => "_int4range",
		3906 => "numrange",
		3907 => "_numrange",
		3908 => "tsrange",
		3909 => "_tsrange",
		3910 => "tstzrange",
		3911 => "_tstzrange",
		3912 => "daterange",
		3913 => "_daterange",
		3926 => "int8range",
		3927 => "_int8range",
		4072 => "jsonpath",
		4073 => "_jsonpath",
		4089 => "regnamespace",
		4096 => "regrole",
		5069 => "xid8",
		var other => "oid:" + other.ToString(CultureInfo.InvariantCulture),
	};

	/// <summary>Reads a value of a type from the text that the server sent for it.</summary>
	/// <returns>
	/// `long` or `double` or `decimal` or `bool` or `DateOnly` or `TimeSpan` or `DateTime` or `DateTimeOffset` or
	/// `Guid` or `byte[]` - and a `string` of the text for any other type, or for any value that cannot be read as
	/// its type.
	/// </returns>
	public static object Parse(int oid, ReadOnlySpan<byte> text)
	{
		ReadOnlySpan<byte> rest = text;
		switch (oid)
		{
			case Int8:
			case Int2:
			case Int4:
			case Oid:
				// The whole text must be consumed, so trailing bytes make the value fall back to
				// its text.
				if (!Utf8Parser.TryParse(text, out long whole, out int used) || used != text.Length) break;
				return whole;

			case Bool:
				// The server spells a boolean in text form as a single 't' or 'f'.
				if (text.Length != 1 || (text[0] != 'f' && text[0] != 't')) break;
				return text[0] == 't';

			case Float4:
			case Float8:
				if (ParseDouble(text) is not { } real) break;
				return real;

			case Numeric:
				// A numeric may hold more digits than a `decimal`: only one that reads back as the same text is
				// returned as a `decimal`, and any other as its text.
				if (text.Length > 40) break;
				if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
					CultureInfo.InvariantCulture, out decimal number)) break;
				// Comparing with the text printed back refuses values a decimal would round or
				// reshape, such as trailing zeros beyond its scale or more than 28 digits.
				if (!text.SequenceEqual(Encoding.ASCII.GetBytes(number.ToString(CultureInfo.InvariantCulture))))
					break;
				return number;

			case Bytea:
				if (ParseBytea(text) is not { } binary) break;
				return binary;

			case Date:
				if (!TakeDate(ref rest, out DateOnly day) || !rest.IsEmpty) break;
				return day;

			case Time:
				if (!TakeTime(ref rest, out long then) || !rest.IsEmpty) break;
				return new TimeSpan(then);

			case Timestamp:
				if (!TakeDateTime(ref rest, out DateTime moment) || !rest.IsEmpty) break;
				return moment;

			case Timestamptz:
				if (!TakeDateTime(ref rest, out DateTime wall) || !TakeOffset(ref rest, out TimeSpan offset) ||
					!rest.IsEmpty) break;
				// The wall time minus its offset is the instant in UTC: 12:00 at +02:00 gives
				// 10:00.
				long ticks = wall.Ticks - offset.Ticks;
				// The instant itself must lie within what a `DateTime` can hold, or `DateTimeOffset` refuses it.
				if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) break;
				return new DateTimeOffset(wall, offset);

			case Uuid:
				// The "D" form is 36 characters: 32 hex digits and four hyphens.
				if (text.Length != 36 ||
					!Guid.TryParseExact(Encoding.ASCII.GetString(text), "D", out Guid id)) break;
				return id;

			// Character types are returned as their text.
			case Bpchar:
			case Varchar:
				break;
		}
		// Any other type, and any value that could not be read as its type, is returned as its text.
		return PostgreSqlMessage.Utf8.GetString(text);
	}

	/// <summary>`NaN` and the infinities are matched as the server spells them; anything else is read as a number.</summary>
	private static double? ParseDouble(ReadOnlySpan<byte> text)
	{
		if (text.SequenceEqual("NaN"u8)) return double.NaN;
		if (text.SequenceEqual("Infinity"u8)) return double.PositiveInfinity;
		if (text.SequenceEqual("-Infinity"u8)) return double.NegativeInfinity;
		if (!double.TryParse(text,
			NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
			CultureInfo.InvariantCulture, out double real)) return null;
		return real;
	}

	/// <summary>
	/// Reads a `bytea`.
	/// <para>
	/// Both forms are read: the hexadecimal one, `\x` followed by two digits for each byte, and the escaped one,
	/// where `\\` is a backslash, `\` and three octal digits is a byte, and any other byte is itself. `null` is
	/// returned for text that is neither.
	/// </para>
	/// </summary>
	internal static byte[]? ParseBytea(ReadOnlySpan<byte> text)
	{
		if (text.Length >= 2 && text[0] == '\\' && text[1] == 'x')
		{
			ReadOnlySpan<byte> hex = text.Slice(2);
			// Every byte takes two hex digits, so an odd count cannot be a bytea.
			if ((hex.Length & 1) != 0) return null;
			byte[] hexly = new byte[hex.Length / 2];
			for (int nth = 0; nth < hexly.Length; nth++)
			{
				int high = HexDigit(hex[2 * nth]);
				int low = HexDigit(hex[2 * nth + 1]);
				// A negative from either digit survives the OR, refusing any non-hex character.
				if ((high | low) < 0) return null;
				hexly[nth] = (byte)((high << 4) | low);
			}
			return hexly;
		}

		// Escaped text never decodes longer than itself, so the array is sized to the text and
		// trimmed at the end.
		byte[] bytes = new byte[text.Length];
		int used = 0;
		for (int at = 0; at < text.Length; at++)
		{
			if (text[at] != '\\') bytes[used++] = text[at];
			else if (at + 1 < text.Length && text[at + 1] == '\\')
			{
				bytes[used++] = (byte)'\\';
				at++;
			}
			else if (at + 3 < text.Length && text[at + 1] >= '0' && text[at + 1] <= '3' &&
				text[at + 2] >= '0' && text[at + 2] <= '7' && text[at + 3] >= '0' && text[at + 3] <= '7')
			{
				bytes[used++] = (byte)(((text[at + 1] - '0') << 6) + ((text[at + 2] - '0') << 3) + (text[at + 3] - '0'));
				at += 3;
			}
			else return null;
		}
		return bytes.AsSpan(0, used).ToArray();
	}

	private static int HexDigit(byte c) => c switch
	{
		>= (byte)'0' and <= (byte)'9' => c - '0',
		>= (byte)'a' and <= (byte)'f' => c - 'a' + 10,
		>= (byte)'A' and <= (byte)'F' => c - 'A' + 10,
		_ => -1,
	};

	private static bool TakeDate(ref ReadOnlySpan<byte> text, out DateOnly date)
	{
		date = default;
		// Only four-digit years are read, so years beyond 9999 and those with an era suffix fall
		// back to text.
		if (text.Length < 10 || text[4] != '-' || text[7] != '-' ||
			!Digits(text[..4], out int year) || !Digits(text.Slice(5, 2), out int month) ||
			!Digits(text.Slice(8, 2), out int day)) return false;
		// Checking the day against the month first keeps DateOnly's constructor from throwing on,
		// for example, February 30.
		if (year < 1 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return false;
		date = new DateOnly(year, month, day);
		text = text[10..];
		return true;
	}

	/// <summary>A time of day as ticks, with up to seven digits of a fraction of a second.</summary>
	private static bool TakeTime(ref ReadOnlySpan<byte> text, out long ticks)
	{
		ticks = 0;
		if (text.Length < 8 || text[2] != ':' || text[5] != ':' ||
			!Digits(text[..2], out int hour) || !Digits(text.Slice(3, 2), out int minute) ||
			!Digits(text.Slice(6, 2), out int second)) return false;
		// Twenty-four o'clock is allowed, but only as the very end of the day.
		if (hour > 24 || minute > 59 || second > 59) return false;
		text = text[8..];

		long fraction = 0;
		// A dot not followed by a digit is left unread, so the caller finds text remaining and
		// refuses it.
		if (text.Length > 1 && text[0] == '.' && text[1] >= '0' && text[1] <= '9')
		{
			int place = 0;
			text = text[1..];
			while (!text.IsEmpty && text[0] >= '0' && text[0] <= '9')
			{
				// More than seven fraction digits would be finer than a tick, so such text is
				// refused rather than rounded.
				if (place == 7) return false;
				fraction = fraction * 10 + (text[0] - '0');
				place++;
				text = text[1..];
			}
			// The seventh digit is the last place of a tick.
			while (place < 7)
			{
				// Pads to seven places: ".5" becomes 5000000 ticks, half a second.
				fraction *= 10;
				place++;
			}
		}
		ticks = hour * TimeSpan.TicksPerHour + minute * TimeSpan.TicksPerMinute +
			second * TimeSpan.TicksPerSecond + fraction;
		// Only 24:00:00 with no fraction can equal a whole day; anything past it is refused.
		return ticks <= TimeSpan.TicksPerDay;
	}

	private static bool TakeDateTime(ref ReadOnlySpan<byte> text, out DateTime moment)
	{
		moment = default;
		ReadOnlySpan<byte> kept = text;
		if (!TakeDate(ref kept, out DateOnly day) || kept.IsEmpty || kept[0] != ' ') return false;
		kept = kept[1..];
		// A timestamp cannot be 24:00, since a DateTime for that day would roll over into the
		// next.
		if (!TakeTime(ref kept, out long ticks) || ticks >= TimeSpan.TicksPerDay) return false;
		moment = new DateTime(day.Year, day.Month, day.Day).AddTicks(ticks);
		text = kept;
		return true;
	}

	/// <summary>
	/// An offset: a sign, two digits of hours, and optionally a colon and two digits of minutes.
	/// <para>
	/// An offset of more than fourteen hours, which `DateTimeOffset` cannot hold, is refused.
	/// </para>
	/// </summary>
	private static bool TakeOffset(ref ReadOnlySpan<byte> text, out TimeSpan offset)
	{
		offset = default;
		if (text.Length < 3 || (text[0] != '+' && text[0] != '-') ||
			!Digits(text.Slice(1, 2), out int hours)) return false;
		int minutes = 0;
		ReadOnlySpan<byte> rest = text[3..];
		// Minutes are read only if a colon and two more bytes follow; otherwise the rest stays for
		// the caller to check.
		if (rest.Length >= 3 && rest[0] == ':')
		{
			if (!Digits(rest.Slice(1, 2), out minutes) || minutes > 59) return false;
			rest = rest[3..];
		}
		TimeSpan value = new(hours, minutes, 0);
		// An offset above fourteen hours is refused because DateTimeOffset throws on it.
		if (value > TimeSpan.FromHours(14)) return false;
		offset = text[0] == '-' ? value.Negate() : value;
		text = rest;
		return true;
	}

	private static bool Digits(ReadOnlySpan<byte> text, out int value)
	{
		value = 0;
		foreach (byte c in text)
		{
			if (c < '0' || c > '9') return false;
			value = value * 10 + (c - '0');
		}
		return true;
	}
}

/// <summary>The messages that the client sends, each built whole with its type and its length.</summary>
internal static class PostgreSqlMessage
{
	/// <summary>196608, which is version three with no minor.</summary>
	public const int ProtocolVersion = 3 * 0x10000;

	/// <summary>
	/// 80877103, a number that is no version: sent where a version is expected, it asks the server to secure the
	/// connection.
	/// </summary>
	public const int SslRequestCode = 1234 * 0x10000 + 5679;

	/// <summary>80877102, also no version: it asks the server to cancel what a backend is doing.</summary>
	public const int CancelRequestCode = 1234 * 0x10000 + 5678;

	/// <summary>
	/// The message that asks the server to secure this connection - and the server's answer to it is a single
	/// byte with no type.
	/// </summary>
	public static byte[] SslRequest()
	{
		byte[] message = new byte[8];
		// The SSL request is only length and code, eight bytes with no type.
		BinaryPrimitives.WriteInt32BigEndian(message, 8);
		BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(4), SslRequestCode);
		return message;
	}

	/// <summary>The message that starts a session with the given parameters, at version three of the protocol.</summary>
	public static byte[] Startup(IEnumerable<KeyValuePair<string, string>> parameters)
	{
		// The name and the value of every parameter, each ended with a nul, and the whole of them ended with one
		// more nul.
		MemoryStream body = new();
		foreach ((string name, string value) in parameters)
		{
			body.Write(Utf8.GetBytes(name));
			body.WriteByte(0);
			body.Write(Utf8.GetBytes(value));
			body.WriteByte(0);
		}
		// The final nul ends the list of parameters.
		body.WriteByte(0);

		// The startup message has no type byte: its four-byte length, which counts itself, comes
		// first, then the version.
		byte[] message = new byte[8 + body.Length];
		BinaryPrimitives.WriteInt32BigEndian(message, message.Length);
		BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(4), ProtocolVersion);
		body.GetBuffer().AsSpan(0, (int)body.Length).CopyTo(message.AsSpan(8));
		return message;
	}

	/// <summary>The answer to the server asking for a password.</summary>
	public static byte[] Password(string password) => Text((byte)'p', password);

	/// <summary>The first message of a SASL exchange: the mechanism chosen and the client's first response.</summary>
	public static byte[] SaslInitialResponse(string mechanism, ReadOnlySpan<byte> response)
	{
		// The mechanism name is followed by one nul, left as the zero the array starts with.
		byte[] name = Utf8.GetByteCount(mechanism) is var n ? new byte[n] : [];
		Utf8.GetBytes(mechanism, name);
		byte[] message = new byte[5 + name.Length + 1 + 4 + response.Length];
		message[0] = (byte)'p';
		// The length covers everything but the type byte.
		BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(1), message.Length - 1);
		name.CopyTo(message.AsSpan(5));
		// The response's own length comes after the name's nul, and is followed by the response
		// bytes.
		BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(5 + name.Length + 1), response.Length);
		response.CopyTo(message.AsSpan(5 + name.Length + 1 + 4));
		return message;
	}

	/// <summary>A later response of the client in a SASL exchange.</summary>
	public static byte[] SaslResponse(ReadOnlySpan<byte> response)
	{
		byte[] message = new byte[5 + response.Length];
		message[0] = (byte)'p';
		BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(1), message.Length - 1);
		response.CopyTo(message.AsSpan(5));
		return message;
	}

	/// <summary>A simple query.</summary>
	public static byte[] Query(string sql) => Text((byte)'Q', sql);

	/// <summary>Tells the server that a copy from the client has failed, and why.</summary>
	public static byte[] CopyFail(string reason) => Text((byte)'f', reason);

	/// <summary>
	/// The terminate message has no body, so its length is 4, just itself.
	/// </summary>
	public static byte[] Terminate() => [(byte)'X', 0, 0, 0, 4];

	/// <summary>Asks the server to cancel what a backend is doing - sent over a connection of its own.</summary>
	public static byte[] CancelRequest(int processId, ReadOnlySpan<byte> secretKey)
	{
		// The cancel request has no type byte: length, the request code, the process id, then the
		// key.
		byte[] message = new byte[12 + secretKey.Length];
		BinaryPrimitives.WriteInt32BigEndian(message, message.Length);
		BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(4), CancelRequestCode);
		BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(8), processId);
		secretKey.CopyTo(message.AsSpan(12));
		return message;
	}

	/// <summary>A type of one byte, the length in four bytes, and the text ended with a nul.</summary>
	private static byte[] Text(byte type, string text)
	{
		int body = Utf8.GetByteCount(text);
		byte[] message = new byte[1 + 4 + body + 1];
		message[0] = type;
		// The length counts its own four bytes, the text and the closing nul, but not the type
		// byte.
		BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(1), 4 + body + 1);
		Utf8.GetBytes(text, message.AsSpan(5));
		return message;
	}

	/// <summary>Without a byte-order mark.</summary>
	internal static readonly UTF8Encoding Utf8 = new(false);
}

/// <summary>What the body of a message is read out of, in order.</summary>
internal ref struct PostgreSqlBody(ReadOnlySpan<byte> content)
{
	private ReadOnlySpan<byte> _rest = content;

	/// <summary>How many bytes are not yet read.</summary>
	public readonly int Left => _rest.Length;

	public byte Byte() => Take(1)[0];

	public int Int16() => BinaryPrimitives.ReadInt16BigEndian(Take(2));

	public int Int32() => BinaryPrimitives.ReadInt32BigEndian(Take(4));

	public ReadOnlySpan<byte> Take(int count)
	{
		// A negative count or one past the end is taken as a broken stream and not allowed to
		// throw an index error.
		if (count < 0 || count > _rest.Length)
			throw PostgreSqlLine.Lost("The server sent a message that ends in the middle of what it holds; this is not a PostgreSQL server that can be followed.");
		ReadOnlySpan<byte> these = _rest[..count];
		_rest = _rest[count..];
		return these;
	}

	/// <summary>The text that follows, which is ended with a nul.</summary>
	public string Text()
	{
		int end = _rest.IndexOf((byte)0);
		if (end < 0)
			throw PostgreSqlLine.Lost("The server sent a text without its end; this is not a PostgreSQL server that can be followed.");
		string text = PostgreSqlMessage.Utf8.GetString(_rest[..end]);
		// The nul itself is skipped so the next read begins after it.
		_rest = _rest[(end + 1)..];
		return text;
	}

	/// <summary>All of what is left.</summary>
	public ReadOnlySpan<byte> Rest()
	{
		ReadOnlySpan<byte> all = _rest;
		// After this nothing is left, and Left is zero.
		_rest = default;
		return all;
	}
}

/// <summary>What a PostgreSQL connection reads and writes the protocol in.</summary>
/// <remarks>
/// Reading is buffered; writing is not, and each message is sent and flushed as it is written.
/// </remarks>
internal sealed class PostgreSqlLine(Stream stream) : IAsyncDisposable
{
	private Stream _stream = stream;

	/// <summary>The size that the buffer starts at, and goes back to once a larger message has been read out of it.</summary>
	private const int UsualSize = 65536;

	/// <summary>
	/// The longest that a message is allowed to be, unless it is of a type that carries rows, errors, notices,
	/// notifications or copy data.
	/// </summary>
	private const int LongestShortMessage = 30000;

	private byte[] _buffer = new byte[UsualSize];
	private int _start;
	private int _end;

	/// <summary>Reads one message of the server: its type and its body.</summary>
	public async ValueTask<(byte Type, ReadOnlyMemory<byte> Body)> ReadMessageAsync(
		CancellationToken cancellationToken)
	{
		await EnsureAsync(5, cancellationToken).ConfigureAwait(false);
		byte type = _buffer[_start];
		int length = BinaryPrimitives.ReadInt32BigEndian(_buffer.AsSpan(_start + 1));
		// These types may exceed the short limit: 'D' rows, 'E' errors, 'N' notices, 'A'
		// notifications, 'T' row descriptions and 'd' copy data can all be long.
		bool large = type is (byte)'A' or (byte)'D' or (byte)'E' or (byte)'N' or (byte)'T' or (byte)'d';
		// The type must be a letter or a digit, and the length must count at least itself and stay within what
		// the message's type may be.
		if (length < 4 || length > Array.MaxLength - 16 || (length > LongestShortMessage && !large) || !IsLetter(type))
			throw Lost("What the server sent is not a message of the PostgreSQL protocol: either this is not a PostgreSQL server, or the line to it was disturbed.");

		// The whole message, counted from its type byte: the length counts itself but not the
		// type, so a length of 4 is a message with an empty body.
		await EnsureAsync(1 + length, cancellationToken).ConfigureAwait(false);
		// The body lies in the buffer itself, and holds only until the next message is read.
		Memory<byte> body = _buffer.AsMemory(_start + 5, length - 4);
		// The start moves past the message before returning, so the next read begins at the next
		// type byte; the body's memory is still valid until a later fill moves or reuses the
		// buffer.
		_start += 1 + length;
		return (type, body);
	}

	private static bool IsLetter(byte type) => type is >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z' or >=  (byte)'0' and <= (byte)'9';

	/// <summary>Makes sure that at least the given number of bytes are in the buffer and not yet read.</summary>
	private ValueTask EnsureAsync(int count, CancellationToken cancellationToken)
	{
		if (_end - _start >= count) return ValueTask.CompletedTask;
		return FillAsync(count, cancellationToken);
	}

	private async ValueTask FillAsync(int count, CancellationToken cancellationToken)
	{
		// With nothing unread, the read positions go back to the front, so a message that fits the
		// buffer never forces a copy.
		if (_start == _end)
		{
			_start = _end = 0;
			// A buffer that was grown for a large message is let go once it is empty.
			if (_buffer.Length > UsualSize && count <= UsualSize) _buffer = new byte[UsualSize];
		}

		if (_buffer.Length - _start < count)
		{
			byte[] larger;
			try
			{
				// The buffer doubles, capped at the largest array, but grows at least to the count
				// asked for: 65536 needing 200000 becomes 200000, not 131072.
				larger = _buffer.Length >= count ? _buffer : new byte[Math.Max(count, Math.Min(_buffer.Length * 2L, Array.MaxLength))];
			}
			catch (OutOfMemoryException ex)
			{
				throw Lost($"The server sent a row of {count:N0} bytes, and there is not the memory for it.", ex);
			}
			// Unread bytes are kept at the front of the new buffer; the same buffer is compacted
			// in place when it is already large enough.
			_buffer.AsSpan(_start, _end - _start).CopyTo(larger);
			_end -= _start;
			_start = 0;
			_buffer = larger;
		}

		while (_end - _start < count)
		{
			int got;
			try
			{
				// A read may return fewer bytes than asked for, so it repeats until the count is
				// reached; zero means the stream has ended.
				got = await _stream.ReadAsync(_buffer.AsMemory(_end), cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex) when (IsBreak(ex))
			{
				throw Lost("The connection to the server was lost: " + ex.Message, ex);
			}
			if (got == 0) throw Lost("The server closed the connection.");
			_end += got;
		}
	}

	public ValueTask WriteAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken) =>
		WriteAsync(_stream, message, cancellationToken);

	/// <summary>Writes and flushes a message on any stream - also one that no line reads, such as the one a cancellation is sent over.</summary>
	public static async ValueTask WriteAsync(Stream stream, ReadOnlyMemory<byte> message,
		CancellationToken cancellationToken)
	{
		try
		{
			await stream.WriteAsync(message, cancellationToken).ConfigureAwait(false);
			await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) when (IsBreak(ex))
		{
			throw Lost("The connection to the server was lost: " + ex.Message, ex);
		}
	}

	/// <summary>Reads a single byte, as the answer to a request to secure the connection is.</summary>
	public static async ValueTask<byte> ReadByteAsync(Stream stream, CancellationToken cancellationToken)
	{
		// Exactly one byte is read, so no byte after the answer is consumed, such as the first
		// bytes of a TLS handshake.
		byte[] one = new byte[1];
		int got;
		try
		{
			got = await stream.ReadAsync(one, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) when (IsBreak(ex))
		{
			throw Lost("The connection to the server was lost: " + ex.Message, ex);
		}
		if (got != 1) throw Lost("The server closed the connection.");
		return one[0];
	}

	/// <summary>
	/// Whether an exception means that the connection is broken.
	/// <para>A cancellation is not, and neither is a database error that has already been raised.</para>
	/// </summary>
	internal static bool IsBreak(Exception ex) => ex is not OperationCanceledException && ex is not DatabaseException;

	internal static DatabaseException Lost(string message, Exception? inner = null) => new(message, null, true, inner);

	public async ValueTask DisposeAsync()
	{
		try
		{
			// Errors on disposing a broken stream are swallowed; cancellations and database errors
			// still pass.
			await _stream.DisposeAsync().ConfigureAwait(false);
		}
		catch (Exception ex) when (IsBreak(ex))
		{
			// A line that is already broken is closed all the same.
		}
	}
}
