// Windows Forms members of newer .NET that .NET Framework's lacks, or Mono's. There is no dark mode there: the colour mode stays
// Classic whatever is asked, a text box keeps its placeholder text without showing it, and a folder dialog opens at
// its initial folder by choosing it. A button that closes a modal form leaves it open, as on .NET, when its Click handler
// sets DialogResult back to None (Button, at the end); a grid draws, binds and edits under Mono as on .NET (DataGridView,
// after it).
using System.Runtime.CompilerServices;

namespace System.Windows.Forms
{
    internal enum SystemColorMode
    {
        Classic = 0,
        System = 1,
        Dark = 2,
    }

    internal static class FormsPolyfill
    {
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(Application)
        {
            public static bool IsDarkModeEnabled => false;

            public static void SetColorMode(SystemColorMode systemColorMode) { }
        }

        extension(Control control)
        {
            /// <summary>.NET Framework 4.7's, which Mono's Windows Forms lacks: logical units at 96 dpi in the screen's.</summary>
            public int LogicalToDeviceUnits(int value)
            {
                using var graphics = control.CreateGraphics();
                return (int)Math.Round(value * graphics.DpiY / 96);
            }
        }

        extension(Control.ControlCollection controls)
        {
            public void AddRange(params Control[] added) => controls.AddRange(added);
        }

        extension(FolderBrowserDialog dialog)
        {
            /// <summary>The description is shown in the dialog, not as its title, whatever is asked.</summary>
            public bool UseDescriptionForTitle
            {
                get => false;
                set { }
            }

            /// <summary>The folder the dialog opens at: the one it has chosen, until another is chosen.</summary>
            public string InitialDirectory
            {
                get => dialog.SelectedPath;
                set => dialog.SelectedPath = value;
            }
        }

        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : "";
                set
                {
                    Placeholders.Remove(box);
                    Placeholders.Add(box, value ?? "");
                }
            }
        }
    }
}

/// <summary>
/// The programs' buttons (this stands before Windows Forms' own for their <c>Button</c>). Mono closes a modal form the
/// moment a button sets its DialogResult, before the button's Click handlers run, so a handler that sets it back to
/// None to keep the form open, as .NET lets it, comes too late. Here the handlers run while the form's close is
/// raised, and a DialogResult set back to None cancels it.
/// </summary>
internal class Button : System.Windows.Forms.Button
{
    protected override void OnClick(EventArgs e)
    {
        var result = DialogResult;
        if (result == DialogResult.None || FindForm() is not { Modal: true } form)
        {
            base.OnClick(e);
            return;
        }
        System.ComponentModel.CancelEventHandler? clicked = null;
        clicked = (_, closing) =>
        {
            form.Closing -= clicked;
            DialogResult = DialogResult.None;
            try { base.OnClick(e); } finally { DialogResult = result; }
            closing.Cancel |= form.DialogResult == DialogResult.None;
        };
        form.Closing += clicked;
        form.DialogResult = result;
    }
}

/// <summary>
/// The programs' grids (this stands before Windows Forms' own for their <c>DataGridView</c>), where Mono's grid does
/// otherwise than .NET's. A default cell style given without the colours of selected cells keeps them empty, where
/// .NET gives them its own, so the current cell was drawn with no text: it is given them. The grid binds itself again
/// as it is put on a form and as its window is made: it begins an edit there (EditOnEnter), which makes the row for new
/// entries into an empty row of its own, and it takes that row away and puts it back, telling of a removal while its
/// last row seems gone; so it binds with no edit begun, and that removal is not told. And it begins the edit of a row
/// as the row is added, before the row holds its values, so that the edit showed nothing and gave that back to the
/// cell: a value put into the current cell while its edit is unchanged is shown in the edit. A value typed into the row
/// for new entries is committed, and told, while the row is still that row, and the row becomes a real one only after,
/// with no word of it, where .NET tells it of a real row: so it is told again as the next row is entered. Nor does it
/// raise DefaultValuesNeeded as the row for new entries is entered, and it reads the cells of that row as empty whatever
/// they hold, a check box's too as it is ticked: so that event is raised as the row is entered, and what its cells hold
/// is shown, a check box's as its edited value. A check box is edited with no control of its own, so its edit is not
/// refreshed.
/// </summary>
internal class DataGridView : System.Windows.Forms.DataGridView
{
    private static readonly bool Mono = Type.GetType("Mono.Runtime") is not null;
    private static readonly System.Reflection.FieldInfo? StoredValue =
        typeof(DataGridViewCell).GetField("valuex", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    private bool _binding;
    private DataGridViewCellEventArgs? _newRowValue;

    protected override void OnDefaultCellStyleChanged(EventArgs e)
    {
        if (Mono && DefaultCellStyle.SelectionBackColor.IsEmpty) DefaultCellStyle.SelectionBackColor = SystemColors.Highlight;
        if (Mono && DefaultCellStyle.SelectionForeColor.IsEmpty) DefaultCellStyle.SelectionForeColor = SystemColors.HighlightText;
        base.OnDefaultCellStyleChanged(e);
    }

    protected override void OnBindingContextChanged(EventArgs e) => Bind(() => base.OnBindingContextChanged(e));

    protected override void OnHandleCreated(EventArgs e) => Bind(() => base.OnHandleCreated(e));

    private void Bind(Action bind)
    {
        var mode = EditMode;
        if (Mono) (_binding, EditMode) = (true, DataGridViewEditMode.EditProgrammatically);
        try { bind(); }
        finally { (_binding, EditMode) = (false, mode); }
    }

    protected override void OnRowsRemoved(DataGridViewRowsRemovedEventArgs e)
    {
        if (!_binding) base.OnRowsRemoved(e);
    }

    protected override void OnCellValueChanged(DataGridViewCellEventArgs e)
    {
        if (Mono && IsCurrentCellInEditMode && !IsCurrentCellDirty && CurrentCellAddress == new Point(e.ColumnIndex, e.RowIndex)
            && EditingControl is { } editing && editing.Text != Convert.ToString(CurrentCell.FormattedValue)) RefreshEdit();
        if (Mono && e.RowIndex >= 0 && e.RowIndex == NewRowIndex) _newRowValue = e;
        base.OnCellValueChanged(e);
    }

    protected override void OnCellFormatting(DataGridViewCellFormattingEventArgs e)
    {
        if (NewRowValue(e.RowIndex, e.ColumnIndex) is { } value) e.Value = value;
        base.OnCellFormatting(e);
    }

    protected override void OnRowEnter(DataGridViewCellEventArgs e)
    {
        if (_newRowValue is { } value && value.RowIndex != NewRowIndex) base.OnCellValueChanged(value);
        _newRowValue = null;
        if (Mono && e.RowIndex >= 0 && e.RowIndex == NewRowIndex)
        {
            OnDefaultValuesNeeded(new DataGridViewRowEventArgs(Rows[e.RowIndex]));
            foreach (DataGridViewCell cell in Rows[e.RowIndex].Cells)
                if (cell is IDataGridViewEditingCell box && NewRowValue(e.RowIndex, cell.ColumnIndex) is { } given && cell.FormattedValueType.IsInstanceOfType(given))
                    (box.EditingCellFormattedValue, box.EditingCellValueChanged) = (given, true);
        }
        base.OnRowEnter(e);
    }

    /// <summary>The value put into a cell of the row for new entries, which Mono's cell keeps but reads as empty while the row is that row.</summary>
    private object? NewRowValue(int row, int column) =>
        Mono && row >= 0 && row == NewRowIndex && column >= 0 ? StoredValue?.GetValue(Rows[row].Cells[column]) : null;
}
