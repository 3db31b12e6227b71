namespace Remote.App;

// Factory and shared behaviour for the settings tables. Each grid fills its
// parent, has a 26px row-header column with an accent selection, a 26px
// column header, 24px rows and one background.
static class GridChoices {
    public static DataGridView Make( Font bold, bool growing, params DataGridViewColumn[] columns ) {
        var grid = new DataGridView {
            Dock                       = DockStyle.Fill,
            AllowUserToAddRows         = growing,
            AllowUserToDeleteRows      = true,
            AllowUserToResizeRows      = false,
            RowHeadersWidth            = Ui.Px( 26 ),
            BorderStyle                = BorderStyle.None,
            RowHeadersWidthSizeMode    = DataGridViewRowHeadersWidthSizeMode.DisableResizing,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            AutoSizeColumnsMode        = DataGridViewAutoSizeColumnsMode.None,
            EnableHeadersVisualStyles  = false,
            EditMode                   = DataGridViewEditMode.EditOnEnter,
            SelectionMode              = DataGridViewSelectionMode.CellSelect,
            BackgroundColor            = SystemColors.Window,
            GridColor                  = Ui.Border,
        };
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle {
            BackColor          = Ui.Surface,
            ForeColor          = SystemColors.WindowText,
            SelectionBackColor = Ui.Surface,
            SelectionForeColor = SystemColors.WindowText,
            Font               = bold,
        };
        grid.RowHeadersDefaultCellStyle = new DataGridViewCellStyle {
            BackColor          = Ui.Surface,
            ForeColor          = SystemColors.WindowText,
            SelectionBackColor = Ui.Accent,
        };
        grid.DefaultCellStyle = new DataGridViewCellStyle {
            BackColor = SystemColors.Window,
            ForeColor = SystemColors.WindowText,
            Font      = Ui.BaseFont,
        };
        grid.ColumnHeadersHeight = Ui.Px( 26 );
        grid.RowTemplate.Height  = Ui.Px( 24 );
        grid.Columns.AddRange( columns );
        // Shared behaviour is attached after the columns are added.
        Wire( grid );
        return grid;
    }

    public static DataGridViewTextBoxColumn Plain( string heading, int width ) =>
        new() {
            HeaderText = heading,
            Width      = Ui.Px( width ),
            SortMode   = DataGridViewColumnSortMode.NotSortable,
        };

    public static DataGridViewComboBoxColumn Choice(
        string heading, int width, params IEnumerable< string > choices ) {
        var column = new DataGridViewComboBoxColumn {
            HeaderText = heading,
            Width      = Ui.Px( width ),
            FlatStyle  = FlatStyle.Flat,
            SortMode   = DataGridViewColumnSortMode.NotSortable,
        };
        // The choices are copied once here; later changes to the source are not seen.
        column.Items.AddRange( choices.ToArray() );
        return column;
    }

    // The first row's cell in the given column cannot be edited and is painted
    // on the surface colour with only its border; it is repainted whenever rows
    // are removed.
    public static void FirstJoinsNothing( DataGridView grid, int column ) {
        grid.CellBeginEdit += ( _, e ) =>
            e.Cancel |= e.RowIndex == 0 && e.ColumnIndex == column;
        grid.CellPainting += ( _, e ) => {
            if ( e.RowIndex == 0 && e.ColumnIndex == column && e.Graphics is { } graphics ) {
                using var brush = new SolidBrush( Ui.Surface );
                graphics.FillRectangle( brush, e.CellBounds );
                // Only the border is drawn over the fill, so any stored value stays hidden.
                e.Paint( e.CellBounds, DataGridViewPaintParts.Border );
                e.Handled = true;
            }
        };
        // After a removal a different row becomes row 0, so the column is repainted to move the
        // locked look onto it.
        grid.RowsRemoved += ( _, _ ) => grid.InvalidateColumn( column );
    }

    // Behaviour shared by every grid: combo columns tagged Free accept typed
    // values and remember them as choices, check boxes and untagged combos
    // commit at once, and data errors are kept from interrupting the grid.
    public static void Wire( DataGridView grid ) {
        grid.EditingControlShowing += ( _, e ) => {
            if ( e.Control is ComboBox combo ) {
                // Free is compared by reference, so only columns whose Tag is this exact object
                // let the user type; every other combo stays a fixed list.
                combo.DropDownStyle = grid.CurrentCell?.OwningColumn?.Tag == Free
                    ? ComboBoxStyle.DropDown
                    : ComboBoxStyle.DropDownList;
                // The editing control is reused, so the handler is attached only once.
                combo.TextUpdate -= TypedIntoCombo;
                combo.TextUpdate += TypedIntoCombo;
            }
        };

        grid.CellValidating += ( _, e ) => {
            // Header cells and cells left unchanged are skipped, so merely moving through a cell
            // never adds a choice.
            if ( e.RowIndex < 0 || !grid.IsCurrentCellDirty ) return;
            // Typed text is added to the column's items before the value is committed, because a
            // combo cell rejects a value that is not among its items.
            if ( grid.Columns[ e.ColumnIndex ] is DataGridViewComboBoxColumn { Tag: var tag } column && tag == Free ) {
                // A null formatted value gives no text and adds nothing, and a value already
                // listed is not added twice.
                if ( Convert.ToString( e.FormattedValue, System.Globalization.CultureInfo.CurrentCulture ) is { } text &&
                     !column.Items.Contains( text ) ) {
                    column.Items.Add( text );
                }
            }
        };

        grid.CurrentCellDirtyStateChanged += ( _, _ ) => {
            // Only check boxes and combos with no Tag commit on the first change; Free combos wait
            // for validation so typing is not cut short.
            if ( grid.IsCurrentCellDirty &&
                 ( grid.CurrentCell is DataGridViewCheckBoxCell ||
                   grid.CurrentCell is DataGridViewComboBoxCell { OwningColumn: { Tag: null } } ) ) {
                grid.CommitEdit( DataGridViewDataErrorContexts.Commit );
            }
        };

        // Unparsable or unlisted values are dropped silently instead of raising the default error
        // dialog.
        grid.DataError += ( _, e ) => e.ThrowException = false;
    }

    // A combo column's choices, in place of the ones it had. Mono's grid begins edits on its own
    // (EditOnEnter: as the grid is made, and as a change of the list goes over its rows) and can
    // keep the combo box of such an edit after it lets the cell go; each change of the list fills
    // that box again from the column, and fails where nothing is chosen in it. So before each
    // change the edit is ended, and a box left over is given a choice.
    public static void Offer( DataGridViewComboBoxColumn column, object[] choices ) {
        LetGo( column.DataGridView );
        column.Items.Clear();
        LetGo( column.DataGridView );
        column.Items.AddRange( choices );
    }

    static void LetGo( System.Windows.Forms.DataGridView grid ) {
        grid.EndEdit();
        if ( grid.EditingControl is ComboBox { SelectedItem: null } left ) {
            left.Items.Add( "" );
            left.SelectedIndex = 0;
        }
    }

    public static readonly object Free = new();

    // Text typed into a combo marks the cell dirty, as a change of selection does.
    private static void TypedIntoCombo( object? sender, EventArgs e ) {
        if ( sender is DataGridViewComboBoxEditingControl { EditingControlDataGridView: { } grid } control ) {
            control.EditingControlValueChanged = true;
            grid.NotifyCurrentCellDirty( true );
        }
    }
}
