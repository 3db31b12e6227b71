using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Remote.Database.PostgreSql;

// A result read off the wire one row at a time. 'T' describes the rows of a statement, 'D' carries a row, 'C' ends a
// statement with its tag, 'I' answers an empty statement, and 'Z' ends the series. An 'E' ends the reading with the
// server's refusal.
internal sealed class PostgreSqlReader : DbReader
{
    // Inside a statement's rows, between statements, or done: the series is over or the connection has moved on.
    private enum Place { Rows, Between, Done }

    /// <summary>
    /// The connection is shared; whether it still reads for this reader is asked on every move, not
    /// kept here.
    /// </summary>
    private readonly PostgreSqlConnection connection;

    // The statement text, so that a refusal can point at where it went wrong.
    private readonly string sql;

    private DbColumn[] _columns;
    private int[] _types;
    private bool[] _binary;
    private bool _copying;
    private long _affected;
    private Place _place;

    public PostgreSqlReader(PostgreSqlConnection connection, string sql)
    {
        this.connection = connection;
        this.sql = sql;
        _columns = Array.Empty<DbColumn>();
        _types = Array.Empty<int>();
        _binary = Array.Empty<bool>();
        // -1 means no count was given, which is not the same as a count of zero.
        _affected = -1;
        // Between, so that the first MoveAsync reads the start of the first statement's answer.
        _place = Place.Between;
    }

    public override IReadOnlyList<DbColumn> Columns => _columns;

    public override long Affected => _affected;

    // What runs the query has written it to the server; this takes it up from there.
    internal async ValueTask BeginAsync(CancellationToken cancellationToken)
    {
        await MoveAsync(cancellationToken).ConfigureAwait(false);
    }

    public override async ValueTask<object?[]?> ReadAsync(CancellationToken cancellationToken)
    {
        var row = await RowAsync(cancellationToken).ConfigureAwait(false);
        return row is null ? null : Decode(row.Value.Span);
    }

    public override async ValueTask<bool> NextResultAsync(CancellationToken cancellationToken)
    {
        // Rows left unread are passed over first, so that MoveAsync meets a tag or a description
        // and never a row.
        while (await RowAsync(cancellationToken).ConfigureAwait(false) is not null) { }
        return await MoveAsync(cancellationToken).ConfigureAwait(false);
    }

    // A reader closed before the end of its series has the rest drained off the connection, so that the next operation
    // starts clean.
    public override async ValueTask DisposeAsync()
    {
        // Settled before the wait, so that a second Dispose does not drain again.
        var drain = _place != Place.Done && connection.IsReading(this);
        // Done is set before the await, so a Dispose running alongside sees Done and does not
        // drain as well.
        _place = Place.Done;
        if (!drain) return;
        // The drain is not cancelled, since a drain given up part way would leave the connection
        // in mid-message.
        try { await connection.DrainAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception error) when (error is DatabaseException or ObjectDisposedException) { }
    }

    // The next row of the current statement, or null once the statement has ended.
    private async ValueTask<ReadOnlyMemory<byte>?> RowAsync(CancellationToken cancellationToken)
    {
        // Once the statement has ended or the connection has moved on, every further call gives
        // null without reading.
        if (_place != Place.Rows || !StillOurs()) return null;
        while (true)
        {
            var (type, content) = await connection.NextAsync(cancellationToken).ConfigureAwait(false);
            switch ((char)type)
            {
                case 'C':
                    // The statement is done: its tag says how many rows it touched.
                    _affected = AffectedBy(content.Span);
                    // Between rather than Done: more statements of the series may follow before
                    // the 'Z'.
                    _place = Place.Between;
                    return null;
                case 'E':
                    // The statement was refused; the series ends here.
                    _place = Place.Done;
                    // The refusal is made by the connection, which may read on to the 'Z' before
                    // it gives the exception back.
                    throw await connection.RefusedAsync(PostgreSqlError.Parse(content.Span), sql, cancellationToken).ConfigureAwait(false);
                // Copy data is passed over until the copy's own tag arrives; rows during a copy, or copy data outside one,
                // are the connection gone wrong.
                case 'D' when !_copying:
                    return content;
                case 'c' or 'd' when _copying:
                    continue;
                default:
                    _place = Place.Done;
                    throw connection.Unexpected(type);
            }
        }
    }

    // The start of the next statement's answer: a description starts its rows, a copy out starts its data, a tag gives a
    // count, the series' ready brings it to an end, and anything else is the connection gone wrong.
    private async ValueTask<bool> MoveAsync(CancellationToken cancellationToken)
    {
        if (_place != Place.Between || !StillOurs()) return false;
        // All that belonged to the last statement is cleared before reading, so a statement with
        // no rows shows no old columns or count.
        _columns = Array.Empty<DbColumn>();
        _types = Array.Empty<int>();
        _binary = Array.Empty<bool>();
        _copying = false;
        _affected = -1;
        var (type, content) = await connection.NextAsync(cancellationToken).ConfigureAwait(false);
        switch ((char)type)
        {
            case 'T':
                Describe(content.Span);
                _place = Place.Rows;
                return true;
            // A copy out: its data is skipped, not decoded as rows.
            case 'H':
                _copying = true;
                _place = Place.Rows;
                return true;
            case 'C':
                _affected = AffectedBy(content.Span);
                // A statement that sent no rows still counts as a result; _place stays Between, so
                // the next call reads on.
                return true;
            case 'I':
                // An empty statement is a result with no columns and no count.
                return true;
            case 'Z':
                // Ready for the next query: the series is over.
                _place = Place.Done;
                return false;
            case 'E':
                _place = Place.Done;
                throw await connection.RefusedAsync(PostgreSqlError.Parse(content.Span), sql, cancellationToken).ConfigureAwait(false);
            default:
                _place = Place.Done;
                throw connection.Unexpected(type);
        }
    }

    // Whether the connection is still reading for this reader; once something else has taken it over, this reader is done.
    private bool StillOurs()
    {
        if (connection.IsReading(this)) return true;
        _place = Place.Done;
        return false;
    }

    // The fields the result has, their types, and which of them come in binary form.
    private void Describe(ReadOnlySpan<byte> content)
    {
        try
        {
            var body = new PostgreSqlBody(content);
            var count = body.Int16();
            // The count is read as a signed 16-bit number, so a negative one means the message
            // cannot be trusted.
            if (count < 0) throw PostgreSqlLine.Lost("The server described a result with less than no columns; the connection cannot be used any further.");
            var columns = new DbColumn[count];
            var types = new int[count];
            var binary = new bool[count];
            for (var i = 0; i < count; i++)
            {
                var name = body.Text();
                // The bytes are skipped by fixed widths; a change to the layout of this message
                // shifts every field after it.
                body.Take(6); // table object id, attribute number
                types[i] = body.Int32();
                body.Take(6); // size, modifier
                // A format code other than zero is taken as binary.
                binary[i] = body.Int16() != 0;
                columns[i] = new(name, PostgreSqlValues.TypeName(types[i]));
            }
            _columns = columns;
            _types = types;
            _binary = binary;
        }
        catch (DatabaseException)
        {
            _place = Place.Done;
            // A message that cannot be read leaves the connection's place in the stream unknown,
            // so it is broken, not drained.
            connection.Break();
            throw;
        }
    }

    // A row's values: null where the server sent none, the raw bytes of a binary field, the parsed text of any other.
    private object?[] Decode(ReadOnlySpan<byte> content)
    {
        try
        {
            var body = new PostgreSqlBody(content);
            var count = body.Int16();
            // A row must match the description field for field, or _types and _binary would be
            // indexed out of step.
            if (count != _types.Length) throw PostgreSqlLine.Lost($"The server sent a row of {count} values for a result of {_types.Length} columns; the connection cannot be used any further.");
            var row = new object?[count];
            for (var i = 0; i < count; i++)
            {
                var length = body.Int32();
                // A length of -1 is a null; the slot is left as the array's default null.
                if (length >= 0)
                {
                    var value = body.Take(length);
                    // Binary values are copied out, since the span belongs to a buffer that the
                    // next read overwrites.
                    row[i] = _binary[i] ? value.ToArray() : PostgreSqlValues.Parse(_types[i], value);
                }
            }
            return row;
        }
        catch (DatabaseException)
        {
            _place = Place.Done;
            connection.Break();
            throw;
        }
    }

    private static long AffectedBy(ReadOnlySpan<byte> content) => AffectedBy(new PostgreSqlBody(content).Text());

    // The count at the end of a command tag, for the commands whose tag has one; -1 for the rest.
    internal static long AffectedBy(string tag)
    {
        var space = tag.IndexOf(' ');
        // Only these commands end their tag with a count; INSERT's tag has an object id before it,
        // hence the last space.
        if (space < 0 || tag.Substring(0, space) is not ("INSERT" or "UPDATE" or "DELETE" or "SELECT" or "MERGE" or "FETCH" or "COPY" or "MOVE"))
            return -1;
        // "INSERT 0 5" gives 5; "CREATE TABLE" gives -1, and so does a count that does not parse
        // or does not fit a long.
        return long.TryParse(tag.AsSpan(tag.LastIndexOf(' ') + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var count) ? count : -1;
    }
}
