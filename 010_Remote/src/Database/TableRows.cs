/*
 * Models a row change as one of three records: an insert with values, an update with a row and
 * values, or a delete with a row.
 */
using System.Collections.Generic;

namespace Remote.Database
{
    public abstract record RowChange { }
    public sealed record RowInsert (IReadOnlyDictionary<int, object> Values) : RowChange { }
    /// <summary>
    /// An update carries both the row array and the int-keyed values dictionary.
    /// </summary>
    public sealed record RowUpdate (object[] Row, IReadOnlyDictionary<int, object> Values) : RowChange { }
    public sealed record RowDelete (object[] Row) : RowChange { }
}
