namespace Remote.App;

/// <summary>
/// Typing in a list goes to the first line, from the one chosen on, whose name begins with what was
/// typed; letters typed within a second of each other make one beginning.
/// </summary>
internal sealed class TypeToFind
{
    private readonly Func<int> _count;
    private readonly Func<int> _current;
    private readonly Func<int, string> _name;
    private readonly Action<int> _choose;
    private string _typed = "";
    private long _last;

    private TypeToFind(Control list, Func<int> count, Func<int> current, Func<int, string> name, Action<int> choose)
    {
        (_count, _current, _name, _choose) = (count, current, name, choose);
        list.KeyPress += (_, e) =>
        {
            // Control keys (Enter, Escape, Ctrl+ letters) are the list's own.
            if (char.IsControl(e.KeyChar) || Control.ModifierKeys.HasFlag(Keys.Control)) return;
            Press(e.KeyChar.ToString());
            e.Handled = true;
        };
    }

    /// <summary>Lets a list box be found in by typing.</summary>
    public static TypeToFind Attach(ListBox list) => new(list, () => list.Items.Count, () => list.SelectedIndex,
        line => list.GetItemText(list.Items[line]) ?? "", line => list.SelectedIndex = line);

    /// <summary>
    /// Lets a table be found in by typing: by <paramref name="name"/>, or by the text in the column of
    /// the cell that is chosen.
    /// </summary>
    public static TypeToFind Attach(DataGridView grid, Func<int, string>? name = null) => new(grid,
        () => grid.Rows.Count, () => grid.CurrentCell?.RowIndex ?? -1,
        name ?? (row => grid.Rows[row].Cells[grid.CurrentCell?.ColumnIndex ?? 0].FormattedValue?.ToString() ?? ""),
        row =>
        {
            grid.ClearSelection();
            grid.CurrentCell = grid.Rows[row].Cells[grid.CurrentCell?.ColumnIndex ?? FirstShown(grid)];
            grid.Rows[row].Selected = true;
        });

    private static int FirstShown(DataGridView grid) =>
        grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(column => column.Visible)?.Index ?? 0;

    /// <summary>Types letters, as the keyboard would.</summary>
    public void Press(string letters)
    {
        // A pause of a second starts a new beginning.
        if (Environment.TickCount64 - _last > 1000) _typed = "";
        _last = Environment.TickCount64;
        _typed += letters;
        var count = _count();
        if (count == 0) return;
        // A beginning being typed on stays on the line it found; a new one looks from the next line.
        var from = Math.Max(0, _current() + (_typed.Length == letters.Length ? 1 : 0));
        for (var i = 0; i < count; i++)
        {
            var line = (from + i) % count;
            if (_name(line).StartsWith(_typed, StringComparison.CurrentCultureIgnoreCase))
            {
                _choose(line);
                return;
            }
        }
    }
}
