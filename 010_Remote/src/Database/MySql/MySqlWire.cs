using System.Text;

namespace Remote.Database.MySql;

/// <summary>The commands this client sends, and what it says of a server that breaks the protocol.</summary>
internal static class MySqlWire
{
    /// <summary>COM_QUERY: the statement's text, after the command's byte.</summary>
    public static byte[] Query(string sql)
    {
        byte[] command = new byte[1 + Encoding.UTF8.GetByteCount(sql)];
        command[0] = 0x03;
        Encoding.UTF8.GetBytes(sql, command.AsSpan(1));
        return command;
    }

    /// <summary>The error for a packet this client cannot follow; the line is given up with it.</summary>
    public static DatabaseException NotTheProtocol(string what) =>
        new("The server sent " + what + ": that is not the MySQL protocol as this program speaks it, and the connection cannot be used any further.", null, connectionLost: true);

    /// <summary>A scramble without the zero some servers end it with.</summary>
    public static byte[] WithoutClosingZero(byte[] bytes) =>
        bytes.Length > 0 && bytes[^1] == 0 ? bytes[..^1] : bytes;
}

/// <summary>What an ERR packet says: the server's number for it, the SQLSTATE and the message.</summary>
internal readonly record struct MySqlError(int Number, string? SqlState, string Message)
{
    /// <summary>Reads an ERR packet, with or without the SQLSTATE that protocol 4.1 puts after a '#'.</summary>
    public static MySqlError Parse(ReadOnlySpan<byte> payload)
    {
        MySqlPacketReader reader = new(payload);
        reader.Skip(1);
        int number = reader.ReadUInt16();
        string? state = null;
        if (reader.Remaining >= 6 && reader.Peek() == (byte)'#')
        {
            reader.Skip(1);
            state = Encoding.ASCII.GetString(reader.Take(5));
        }
        return new(number, state, Encoding.UTF8.GetString(reader.ReadRest()));
    }

    public MySqlException ToException(bool connectionLost) => new(Number, SqlState, Message, connectionLost);
}

/// <summary>What the server says of one column of a result: its name, its type's wire code, its flags and its character set.</summary>
internal sealed record MySqlColumn(string Name, byte Type, ushort Flags, ushort CharacterSet)
{
    /// <summary>Reads a column definition (Protocol::ColumnDefinition41).</summary>
    public static MySqlColumn Parse(ReadOnlySpan<byte> payload)
    {
        MySqlPacketReader reader = new(payload);
        // Catalog, schema, table and the table's own name come before the column's name.
        for (int i = 0; i < 4; i++) reader.ReadLengthEncodedBytes();
        string name = reader.ReadLengthEncodedString();
        reader.ReadLengthEncodedBytes();
        // The length of the fixed fields, which is always 12.
        reader.ReadLengthEncodedInteger();
        ushort characterSet = reader.ReadUInt16();
        reader.Skip(4);
        byte type = reader.ReadByte();
        ushort flags = reader.ReadUInt16();
        return new(name, type, flags, characterSet);
    }
}
