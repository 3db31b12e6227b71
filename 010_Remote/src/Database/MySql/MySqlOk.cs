using System.Text;

namespace Remote.Database.MySql;

/// <summary>
/// What the server's OK packet says, and the EOF packet's slightly different spelling of the same.
/// </summary>
internal readonly record struct MySqlOk(
    ulong AffectedRows,
    ulong LastInsertId,
    ushort Status,
    ushort Warnings,
    string Info)
{
    /// <summary>Read an OK packet.</summary>
    /// <param name="payload">The packet's contents.</param>
    /// <returns>What it says.</returns>
    public static MySqlOk Parse(ReadOnlySpan<byte> payload)
    {
        MySqlPacketReader reader = new(payload);

        // The first byte is the packet header, 0x00 or 0xFE, and says nothing more.
        reader.Skip(1);
        ulong affected = reader.ReadLengthEncodedInteger();
        ulong lastId = reader.ReadLengthEncodedInteger();
        ushort status = reader.ReadUInt16();
        // Older servers end the packet after the status, so the warning count is read only when it
        // is there.
        ushort warnings = reader.Remaining >= 2 ? reader.ReadUInt16() : (ushort)0;

        return new(affected, lastId, status, warnings, Encoding.UTF8.GetString(reader.ReadRest()));
    }

    /// <summary>
    /// Read an EOF packet, warnings and all.
    /// </summary>
    /// <param name="payload">The packet's contents.</param>
    /// <returns>What it says.</returns>
    public static MySqlOk ParseEof(ReadOnlySpan<byte> payload)
    {
        MySqlPacketReader reader = new(payload);

        reader.Skip(1);
        // In the EOF packet the warnings come before the status, the reverse of the OK packet's
        // order.
        ushort warnings = reader.Remaining >= 2 ? reader.ReadUInt16() : (ushort)0;
        ushort status = reader.Remaining >= 2 ? reader.ReadUInt16() : (ushort)0;

        return new(0, 0, status, warnings, "");
    }
}
