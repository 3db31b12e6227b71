namespace Remote.Database.MySql;

/// <summary>
/// The results of one COM_QUERY, read off the line a row at a time
/// (https://dev.mysql.com/doc/dev/mysql-server/8.5.0/page_protocol_com_query_response.html): an OK for a
/// statement without rows, or a column count, the columns, and rows up to an EOF or OK; ERR ends it all.
/// A status with SERVER_MORE_RESULTS_EXISTS says the script's next statement answers after it.
/// </summary>
internal sealed class MySqlReader(MySqlConnection connection) : DbReader
{
    // CLIENT_DEPRECATE_EOF: the rows are ended by an OK rather than an EOF, and the columns by nothing.
    private const uint DeprecateEof = 0x01000000;
    // SERVER_MORE_RESULTS_EXISTS.
    private const ushort MoreResults = 0x0008;

    // Inside a result's rows, after a result with more to come, or done.
    private enum Place { Rows, Between, Done }

    private MySqlColumn[] _wire = [];
    private DbColumn[] _columns = [];
    private long _affected = -1;
    private Place _place = Place.Between;

    public override IReadOnlyList<DbColumn> Columns => _columns;

    public override long Affected => _affected;

    /// <summary>Reads the answer to the statement up to its first result.</summary>
    internal async ValueTask StartAsync(CancellationToken cancellationToken) => await MoveAsync(cancellationToken).ConfigureAwait(false);

    public override async ValueTask<object?[]?> ReadAsync(CancellationToken cancellationToken)
    {
        if (_place != Place.Rows) return null;
        ReadOnlyMemory<byte> packet = await NextAsync(cancellationToken).ConfigureAwait(false);
        ReadOnlySpan<byte> row = packet.Span;
        switch (row.Length > 0 ? row[0] : -1)
        {
            case 0xFF:
                throw Refused(row);
            // An EOF is shorter than 9 bytes; an OK in its place is shorter than a whole packet, which a row
            // that starts with an eight-byte length cannot be.
            case 0xFE when row.Length < 9 || ((connection.Capabilities & DeprecateEof) != 0 && row.Length < 0xFFFFFF):
                Ended((connection.Capabilities & DeprecateEof) != 0 ? MySqlOk.Parse(row).Status : MySqlOk.ParseEof(row).Status);
                return null;
        }
        try
        {
            MySqlPacketReader values = new(row);
            object?[] decoded = new object?[_wire.Length];
            for (int i = 0; i < decoded.Length; i++)
            {
                // 0xFB stands for NULL wherever a value could.
                if (values.Peek() == 0xFB) values.Skip(1);
                else decoded[i] = MySqlValues.Decode(_wire[i], values.ReadLengthEncodedBytes());
            }
            return decoded;
        }
        catch (DatabaseException ex)
        {
            Lose(ex);
            throw;
        }
    }

    public override async ValueTask<bool> NextResultAsync(CancellationToken cancellationToken)
    {
        // The rows of the result are read through first: the next result comes after them.
        while (await ReadAsync(cancellationToken).ConfigureAwait(false) is not null) { }
        return await MoveAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads what the line still holds of the statement, so the next one starts clean, and frees the line.</summary>
    public override async ValueTask DisposeAsync()
    {
        if (_place == Place.Done) return;
        try
        {
            while (await NextResultAsync(CancellationToken.None).ConfigureAwait(false)) { }
        }
        catch (DatabaseException) { }
        finally
        {
            Finish();
        }
    }

    // The start of the next result: an OK, an ERR, or the column count of a result set.
    private async ValueTask<bool> MoveAsync(CancellationToken cancellationToken)
    {
        if (_place != Place.Between) return false;
        _wire = [];
        _columns = [];
        _affected = -1;
        ReadOnlyMemory<byte> packet = await NextAsync(cancellationToken).ConfigureAwait(false);
        if (packet.Length == 0) throw Broken("an empty packet for an answer");
        switch (packet.Span[0])
        {
            case 0x00:
                MySqlOk ok = MySqlOk.Parse(packet.Span);
                _affected = (long)Math.Min(ok.AffectedRows, long.MaxValue);
                Ended(ok.Status);
                return true;
            case 0xFF:
                throw Refused(packet.Span);
            case 0xFB:
                throw Broken("a request for a local file, which this program never allows");
        }
        int count;
        try
        {
            MySqlPacketReader reader = new(packet.Span);
            count = (int)Math.Min(reader.ReadLengthEncodedInteger(), int.MaxValue);
        }
        catch (DatabaseException ex)
        {
            Lose(ex);
            throw;
        }
        MySqlColumn[] wire = new MySqlColumn[count];
        for (int i = 0; i < count; i++)
        {
            packet = await NextAsync(cancellationToken).ConfigureAwait(false);
            try { wire[i] = MySqlColumn.Parse(packet.Span); }
            catch (DatabaseException ex)
            {
                Lose(ex);
                throw;
            }
        }
        // Without CLIENT_DEPRECATE_EOF an EOF stands between the columns and the rows.
        if ((connection.Capabilities & DeprecateEof) == 0)
        {
            packet = await NextAsync(cancellationToken).ConfigureAwait(false);
            if (packet.Length == 0 || packet.Span[0] != 0xFE) throw Broken("something else than the end of the columns");
        }
        _wire = wire;
        _columns = Array.ConvertAll(wire, column => new DbColumn(column.Name, MySqlValues.TypeName(column)));
        _place = Place.Rows;
        return true;
    }

    // The next packet of the answer; a line that breaks under it is given up.
    private async ValueTask<ReadOnlyMemory<byte>> NextAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await connection.Packets.ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (MySqlConnection.Breaks(ex))
        {
            Lose(ex);
            throw;
        }
    }

    // A result is over: with more to come, the next one is read after it; without, the line is free.
    private void Ended(ushort status)
    {
        connection.Status = status;
        _place = (status & MoreResults) != 0 ? Place.Between : Place.Done;
        if (_place == Place.Done) Finish();
    }

    // The server refused a statement: the script stops there, and the line is free again.
    private MySqlException Refused(ReadOnlySpan<byte> packet)
    {
        MySqlException refused;
        try { refused = MySqlError.Parse(packet).ToException(connectionLost: false); }
        catch (DatabaseException ex)
        {
            Lose(ex);
            throw;
        }
        Finish();
        return refused;
    }

    private DatabaseException Broken(string what)
    {
        DatabaseException broken = MySqlWire.NotTheProtocol(what);
        Lose(broken);
        return broken;
    }

    private void Lose(Exception ex)
    {
        connection.Lose(ex);
        Finish();
    }

    private void Finish()
    {
        _place = Place.Done;
        connection.Release(this);
    }
}
