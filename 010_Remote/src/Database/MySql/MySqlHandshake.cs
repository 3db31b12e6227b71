using System.Text;

namespace Remote.Database.MySql;

/// <summary>What the server says first of itself and has to be believed before anything is asked.</summary>
internal sealed record MySqlHandshake(
    string ServerVersion,
    uint ConnectionId,
    byte[] Scramble,
    uint Capabilities,
    byte CharacterSet,
    ushort Status,
    string Plugin)
{
    private const uint SecureConnection = 32768;
    private const uint PluginAuthentication = 524288;

    /// <summary>Read the first packet the server writes of itself.</summary>
    /// <param name="payload">The packet's contents.</param>
    /// <returns>What it says.</returns>
    /// <remarks>
    /// Older servers stop after the first part of the scramble; the later fields are read only when they are there, and a field whose capability flag is not lit is not there.
    /// </remarks>
    public static MySqlHandshake Parse(ReadOnlySpan<byte> payload)
    {
        MySqlPacketReader reader = new(payload);

        // The protocol version, which is 10 for every server this program speaks to.
        int version = reader.ReadByte();

        if (version != 10)
        {
            // A different version's handshake is not this one's and cannot be believed as it.
            throw new DatabaseException(
                $"The server speaks version {version} of the MySQL protocol; this program speaks version 10 (MySQL 4.1 and later, MariaDB).",
                null,
                true,
                null
            );
        }

        string serverVersion = Encoding.UTF8.GetString(reader.ReadNulTerminated());
        uint connectionId = reader.ReadUInt32();
        // The first eight bytes of the scramble, followed by one filler byte.
        byte[] scramble = reader.Take(8).ToArray();
        reader.Skip(1);
        // Only the lower half of the capability flags; the upper half is added further down.
        uint capabilities = reader.ReadUInt16();

        byte characterSet = 0;
        ushort status = 0;
        byte[] extension = [];
        string plugin = "";

        // The rest is written only by newer servers.
        if (reader.Remaining > 0)
        {
            characterSet = reader.ReadByte();
            status = reader.ReadUInt16();
            // The upper 16 bits of the capability flags, which decide whether the two fields that
            // follow are there at all.
            capabilities |= (uint)reader.ReadUInt16() << 16;

            // The total length of the scramble, read here because the byte comes before the ten
            // reserved bytes.
            int scrambleLength = reader.ReadByte();
            reader.Skip(10);

            if ((capabilities & SecureConnection) != 0)
            {
                // The rest of the scramble: the length counts the first eight bytes and the closing zero, and at least 13 bytes follow.
                extension = reader.Take(Math.Min(reader.Remaining, Math.Max(13, scrambleLength - 8))).ToArray();
            }

            if ((capabilities & PluginAuthentication) != 0)
            {
                plugin = Encoding.ASCII.GetString(reader.ReadNulTerminatedOrRest());
            }
        }

        // A zero at the end of the scramble is not part of it, so it is removed before the
        // scramble is used.
        return new(
            serverVersion,
            connectionId,
            MySqlWire.WithoutClosingZero([.. scramble, .. extension]),
            capabilities,
            characterSet,
            status,
            plugin
        );
    }
}
