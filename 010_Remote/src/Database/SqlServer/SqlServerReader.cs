/*
 * Reads the results of one SQL Server response by stepping the connection's token stream.
 * NextResultAsync moves to the next result: either a column set, whose rows ReadAsync then returns
 * one at a time, or a completion carrying an affected-row count. _rows and _columnsWaiting pass
 * control between the two: when ReadAsync meets a new column set, it stops and leaves that set for
 * the next NextResultAsync. Each end of result goes through EndOfResultAsync, which raises errors
 * and, on the last result, ends the response through FinishAsync.
 */
using System.Runtime.CompilerServices;

namespace Remote.Database.SqlServer;

internal sealed class SqlServerReader : DbReader
{
    /// <summary>
    /// Flags in DoneStatus. DoneMore is set while further results follow, so its absence marks the
    /// last result.
    /// </summary>
    private const int DoneMore = 0x1;
    /// <summary>
    /// Only when this flag is set does DoneRows hold a valid count.
    /// </summary>
    private const int DoneCount = 0x10;
    private const int DoneAttention = 0x20;

    private SqlServerConnection _connection;
    private IReadOnlyList<DbColumn> _columns;
    private bool _rows;
    private bool _columnsWaiting;
    private long _affected;
    /// <summary>
    /// Once set, NextResultAsync returns false and DisposeAsync does nothing.
    /// </summary>
    private bool _finished;

    public SqlServerReader(SqlServerConnection connection)
    {
        _connection = connection;
        _columns = Array.Empty<DbColumn>();
        // -1 means the count is unknown, and is also the value while rows are being read.
        _affected = -1;
    }

    public override IReadOnlyList<DbColumn> Columns => _columns;
    public override long Affected => _affected;

    public override async ValueTask<object?[]?> ReadAsync(CancellationToken cancellationToken)
    {
        // Returns null once the current result has no more rows. A later call also returns null,
        // because _rows stays false.
        while (_rows)
        {
            switch (await _connection.StepAsync(true, cancellationToken).ConfigureAwait(false))
            {
                case TdsStep.Row:
                    return _connection.Row;

                // The next result's columns have arrived. They are kept for NextResultAsync
                // instead of being read as rows here.
                case TdsStep.Columns:
                    _rows = false;
                    _columnsWaiting = true;
                    break;

                // Any step other than a row or a column set ends the current result.
                default:
                    _rows = false;
                    await EndOfResultAsync(cancellationToken).ConfigureAwait(false);
                    break;
            }
        }

        return null;
    }

    public override async ValueTask<bool> NextResultAsync(CancellationToken cancellationToken)
    {
        // Skips the unread rows of the current result before moving to the next one.
        while (_rows)
        {
            switch (await _connection.StepAsync(keepRows: false, cancellationToken).ConfigureAwait(false))
            {
                case TdsStep.Done:
                    _rows = false;
                    await EndOfResultAsync(cancellationToken).ConfigureAwait(false);
                    break;

                case TdsStep.Columns:
                    _rows = false;
                    _columnsWaiting = true;
                    break;
            }
        }

        if (_finished)
        {
            return false;
        }

        _columns = Array.Empty<DbColumn>();
        _affected = -1;

        // Skipped when ReadAsync or the loop above has already reached a column set.
        while (!_columnsWaiting)
        {
            TdsStep step = await _connection.StepAsync(keepRows: false, cancellationToken).ConfigureAwait(false);

            if (step == TdsStep.Columns)
            {
                break;
            }

            if (step == TdsStep.Done)
            {
                // Without the count flag, the number of affected rows is unknown.
                long affected = (_connection.DoneStatus & DoneCount) != 0 ? _connection.DoneRows : -1;
                // This call can throw before _affected is set. On the last result it finishes the
                // reader, so the next call returns false.
                await EndOfResultAsync(cancellationToken).ConfigureAwait(false);
                _affected = affected;
                return true;
            }
        }

        _columnsWaiting = false;

        // An error that arrives with the columns discards the rest of the response before it is
        // thrown.
        if (_connection.HasErrors)
        {
            SqlServerException error = _connection.TakeError();
            await DrainAsync(cancellationToken).ConfigureAwait(false);
            throw error;
        }

        _columns = _connection.Columns();
        _rows = true;
        return true;
    }

    /// <summary>
    /// Handles the end of a result: a statement stopped by an attention, errors reported with the result, and the end of the response.
    /// </summary>
    private async ValueTask EndOfResultAsync(CancellationToken cancellationToken)
    {
        int status = _connection.DoneStatus;
        bool last = (status & DoneMore) == 0;

        // The statement was stopped by an attention.
        if ((status & DoneAttention) != 0)
        {
            // The errors are discarded, and the attention's own exception is thrown in their
            // place.
            _connection.ForgetErrors();
            await FinishAsync(heardAttention: true, cancellationToken).ConfigureAwait(false);
            throw new DatabaseException("The statement was stopped before it had finished.");
        }

        if (_connection.HasErrors)
        {
            SqlServerException error = _connection.TakeError();

            if (last)
            {
                await FinishAsync(heardAttention: false, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // When more results follow, they are drained before the throw so that the reader
                // ends finished.
                await DrainAsync(cancellationToken).ConfigureAwait(false);
            }

            throw error;
        }

        if (last)
        {
            await FinishAsync(heardAttention: false, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Discards the rest of the response up to its final end-of-result or an attention acknowledgement, then ends the response.
    /// </summary>
    private async ValueTask DrainAsync(CancellationToken cancellationToken)
    {
        bool heardAttention;
        while (true)
        {
            // Every step is discarded until a Done that carries an attention or lacks DoneMore.
            // The only other way out of the loop is an exception from StepAsync.
            if (await _connection.StepAsync(false, cancellationToken).ConfigureAwait(false) == TdsStep.Done)
            {
                heardAttention = (_connection.DoneStatus & DoneAttention) != 0;

                if (heardAttention || (_connection.DoneStatus & DoneMore) == 0)
                {
                    break;
                }
            }
        }

        _connection.ForgetErrors();
        await FinishAsync(heardAttention, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask FinishAsync(bool heardAttention, CancellationToken cancellationToken)
    {
        _finished = true;
        _rows = false;
        _columnsWaiting = false;
        await _connection.EndResponseAsync(heardAttention, cancellationToken).ConfigureAwait(false);
    }

    public override async ValueTask DisposeAsync()
    {
        if (_finished)
        {
            return;
        }

        try
        {
            // A broken connection is not drained. The reader is still marked finished below.
            if (!_connection.Broken)
            {
                await DrainAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (DatabaseException)
        {
            // The statement's own failure is not reported when the reader is disposed.
        }
        finally
        {
            // Runs even when draining threw, so a second dispose returns at once.
            _finished = true;
            _rows = false;
        }
    }
}
