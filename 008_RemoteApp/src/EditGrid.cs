using System.Windows.Forms;
using Remote.Database;

namespace Remote.App;

/// <summary>
/// A grid whose columns are built from column definitions, each kind of column with a cell
/// that shows and edits its values.
/// </summary>
sealed class EditGrid : DataGridView
{
    public EditGrid()
    {
        DoubleBuffered = true;
    }

    /// <summary>Where the grid asks a value from when a cell opens for editing, by row and column.</summary>
    public Func<int, int, object?>? Source { get; set; }

    /// <summary>The meta-data behind a column the editor has created, null for any other.</summary>
    public static ColumnDefinition? Of(DataGridViewColumn? column) => column?.Tag as ColumnDefinition;

    /// <summary>
    /// The returned column carries its definition in Tag, which Of reads back.
    /// </summary>
    public static DataGridViewColumn For(ColumnDefinition column)
    {
        DataGridViewColumn made = column.Kind switch
        {
            ColumnKind.Boolean => new DataGridViewCheckBoxColumn { ThreeState = column.Nullable, FlatStyle = FlatStyle.Standard },
            ColumnKind.Integer or ColumnKind.Float or ColumnKind.Decimal => new DataGridViewColumn(new NumberCell()),
            ColumnKind.Date or ColumnKind.Time or ColumnKind.DateTimeZone => new DataGridViewColumn(new DateCell()),
            _ => new DataGridViewTextBoxColumn { MaxInputLength = column.Kind is ColumnKind.VarChar or ColumnKind.Blob && column.Length > 0 ? column.Length : int.MaxValue },
        };
        made.Tag = column;
        made.HeaderText = column.Name;
        made.ToolTipText = column.NativeType + (column.Nullable ? "" : ", NOT NULL") + (column.AutoIncrement ? ", numbered by the database" : "");
        // Programmatic sorting stops a header click from sorting the grid by itself.
        made.SortMode = DataGridViewColumnSortMode.Programmatic;
        made.ReadOnly = column.Kind is ColumnKind.Guid;
        made.Width = Ui.Px(column.Kind switch
        {
            ColumnKind.Boolean => 70,
            ColumnKind.Integer => 90,
            ColumnKind.Date or ColumnKind.Time => 110,
            ColumnKind.DateTimeZone => 170,
            ColumnKind.Text or ColumnKind.Json => 240,
            _ => 150,
        });
        if (column.Kind is ColumnKind.Integer or ColumnKind.Float or ColumnKind.Decimal) made.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return made;
    }
}

/// <summary>
/// A text cell for dates, times and timestamps that opens the date editor when the value in it
/// is empty or can be read as a moment.
/// </summary>
sealed class DateCell : DataGridViewTextBoxCell
{
    /// <summary>
    /// The definition and value of this cell's column while the grid's current cell is in it;
    /// null the rest of the time.
    /// </summary>
    (ColumnDefinition Column, object? Value)? Held
    {
        get
        {
            var grid = DataGridView as EditGrid;
            if (grid is null) return null;
            var at = grid.CurrentCellAddress;
            var row = at.Y;
            // Only the cell under the grid's current cell, in a column the editor built, yields a
            // value.
            if (row < 0 || at.X != ColumnIndex || EditGrid.Of(OwningColumn) is not { } defined) return null;
            // The value comes from Source, not from the cell, so it is null when no Source is set.
            return (defined, grid.Source?.Invoke(row, at.X));
        }
    }

    /// <summary>The date editor for empty values and those that read as a moment, the text editor otherwise.</summary>
    public override Type EditType => Held is (var defined, var value) && (value is null || DateEditing.Moment(value, defined) is not null) ? typeof(DateEditing) : base.EditType;

    public override void InitializeEditingControl(int rowIndex, object? initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
    {
        // The base call must run first so the editing control exists before it is filled.
        base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
        // Held is read again here, so the value shown is the one current when editing starts.
        if (DataGridView?.EditingControl is DateEditing editing && Held is (var defined, var value)) editing.Show(defined, value);
    }
}
