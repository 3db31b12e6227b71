namespace Remote.Terminal;

using System.Text;

/// <summary>
/// One line of cells as the terminal sees it: the cells themselves plus what finished lines carry
/// along — whether the line wrapped on to the next row, and the zero-width code points that were
/// printed after a base character.
/// </summary>
/// <remarks>
/// A line's <see cref="Length"/> is the terminal width at the time it was filled. The cell array may
/// hold fewer cells (a detached line keeps only what was written); reading past a shorter array
/// yields untouched cells.
/// </remarks>
public sealed class TerminalLine
{
    private Cell[] _cells;
    private int _length;
    /// <summary>
    /// Null when there are no marks. Every path that empties the dictionary sets it back to null,
    /// so a null check is enough.
    /// </summary>
    private Dictionary<int, string> _combining; // column -> code points accumulated on it.
    /// <summary>
    /// This flag can stay true after the last pair is gone; it only lets the wide-pair repair code
    /// skip work, and RepairWide resets it.
    /// </summary>
    private bool _hasWide;                      // Any cell that is part of a CJK / emoji pair.

    internal TerminalLine(int length)
    {
        _cells = new Cell[length];
        _length = length;
    }

    private TerminalLine(Cell[] cells, int length, bool wrapped, Dictionary<int, string> combining)
    {
        _cells = cells;
        _length = length;
        Wrapped = wrapped;
        _combining = combining;
    }

    /// <summary>The terminal width the line was filled at.</summary>
    public int Length => _length;

    /// <summary>The cell at a column; blanks past the array's end.</summary>
    public Cell this[int column] => (uint)column < (uint)_cells.Length ? _cells[column] : default;

    /// <summary>
    /// Whether the line hit the right margin and the next line was written directly below it as
    /// part of the same logical line — the default auto-wrap behaviour (DEC mode 7).
    /// </summary>
    public bool Wrapped { get; internal set; }

    /// <summary>Whether any cell carries zero-width code points.</summary>
    public bool HasCombining => _combining is { Count: > 0 };

    /// <summary>The zero-width code points printed on top of a column's cell, if any.</summary>
    public string GetCombining(int column) =>
        _combining != null && _combining.TryGetValue(column, out var marks) ? marks : null;

    /// <summary>How many cells the line has actually been written in.</summary>
    public int ContentLength
    {
        get
        {
            var count = Math.Min(_cells.Length, _length);
            // Only untouched cells are trimmed; a cell that was erased with a coloured blank
            // counts as content.
            while (count > 0 && _cells[count - 1].IsUntouched)
            {
                count--;
            }

            return count;
        }
    }

    /// <summary>The line's text, with trailing blanks dropped.</summary>
    /// <remarks>Interior gaps stay as spaces so alignment in captured output survives.</remarks>
    public override string ToString()
    {
        var text = new StringBuilder();
        AppendText(text, 0, _length, trimTrailingBlanks: true);
        return text.ToString();
    }

    internal Cell[] Cells => _cells;

    internal void AppendText(StringBuilder text, int from, int to, bool trimTrailingBlanks)
    {
        from = Math.Max(from, 0);
        to = Math.Min(to, _cells.Length);

        // A trailing blank that still carries combining marks is content.
        while (to > from && (trimTrailingBlanks ? _cells[to - 1].IsBlank && !HasMarks(to - 1) : _cells[to - 1].Rune == 0 && (_cells[to - 1].Flags & CellFlags.WideTail) == 0))
        {
            to--;
        }

        for (int column = from; column < to; column++)
        {
            var cell = _cells[column];
            if ((cell.Flags & CellFlags.WideTail) != 0)
            {
                continue; // One code point per cell pair; the base carries it.
            }

            AppendRune(text, cell.Rune);
            if (_combining != null && _combining.TryGetValue(column, out var marks))
            {
                text.Append(marks);
            }
        }
    }

    /// <summary>
    /// Appends the line's text for search, recording for every char the column it came from.
    /// Positions are the line index shifted left by 32 combined with the column, long so that a
    /// single value orders by line and then by column.
    /// </summary>
    internal void AppendSearchText(StringBuilder text, List<long> positions, int lineIndex, bool trimTrailingBlanks)
    {
        int start = text.Length;
        AppendText(text, 0, _length, trimTrailingBlanks);

        int column = 0;
        for (int index = start; index < text.Length;)
        {
            // There is no bounds check here, so this relies on AppendText having written a char
            // for every column up to the end of the text.
            while ((_cells[column].Flags & CellFlags.WideTail) != 0)
            {
                column++; // The tail appends nothing of its own.
            }

            // A supplementary plane rune is a surrogate pair of two chars.
            int chars = (_cells[column].Rune >= 0x10000 ? 2 : 1) + (GetCombining(column)?.Length ?? 0);
            for (int n = 0; n < chars; n++)
            {
                // Example: line 3, column 5 encodes as 0x0000000300000005.
                positions.Add(((long)lineIndex << 32) | (uint)column);
            }

            index += chars;
            column++;
        }
    }

    internal static void AppendRune(StringBuilder text, int rune)
    {
        if (rune == 0)
        {
            text.Append(' '); // An erased cell inside a line reads as a space.
        }
        else if (rune < 0x10000)
        {
            text.Append((char)rune);
        }
        else
        {
            text.Append(char.ConvertFromUtf32(rune));
        }
    }

    /// <summary>
    /// Whether a cell carries combining code points, which deserve to survive trimming.
    /// </summary>
    private bool HasMarks(int column) => _combining != null && _combining.ContainsKey(column);

    internal void Clear(in Cell blank)
    {
        // An untouched blank is the default value, so clearing the array is enough; any other
        // blank must be copied into every cell.
        if (blank.IsUntouched)
        {
            Array.Clear(_cells);
        }
        else
        {
            Array.Fill(_cells, blank);
        }

        Wrapped = false;
        _combining = null;
        _hasWide = false;
    }

    internal void MarkWide() => _hasWide = true;

    /// <summary>
    /// Settles the wide pairs and marks that a write or an erase at <c>[column, column + count)</c>
    /// would break or strand.
    /// </summary>
    internal void PrepareOverwrite(int column, int count)
    {
        // The common plain line has nothing to fix up and returns here.
        if (_combining == null && !_hasWide)
        {
            return;
        }

        var end = column + count;
        if (_hasWide)
        {
            // Column 0 can never hold a tail whose lead lies to its left, so that case is skipped.
            if (column > 0 && column < _length && (_cells[column].Flags & CellFlags.WideTail) != 0)
            {
                Blank(column - 1); // Stepping on the tail breaks the glyph to the left.
            }
            if (end < _length && (_cells[end].Flags & CellFlags.WideTail) != 0)
            {
                Blank(end); // A glyph that ends inside the range loses its tail.
            }
        }

        if (_combining != null)
        {
            // The loop stops early once the dictionary is empty, which keeps a large count from
            // costing anything.
            for (int i = column; i < end && _combining.Count > 0; i++)
            {
                _combining.Remove(i);
            }

            if (_combining.Count == 0)
            {
                _combining = null;
            }
        }
    }

    private void Blank(int column)
    {
        var old = _cells[column];
        // The blank keeps the old colours, so a broken glyph leaves its background behind.
        _cells[column] = new Cell(0, CellFlags.None, old.Foreground, old.Background);
        _combining?.Remove(column);
    }

    internal void Erase(int from, int to, in Cell blank)
    {
        from = Math.Max(from, 0);
        to = Math.Min(to, _length);
        if (from >= to)
        {
            return;
        }

        PrepareOverwrite(from, to - from);
        _cells.AsSpan(from, to - from).Fill(blank);
        if (to == _length)
        {
            // Erasing up to the right margin removes the character that caused the wrap, so the
            // line no longer continues onto the next one.
            Wrapped = false;
        }
    }

    /// <summary>Inserts <paramref name="count"/> blank cells at <paramref name="column"/>, pushing the rest right.</summary>
    internal void InsertCells(int column, int count, in Cell blank)
    {
        if (column >= _length)
        {
            return;
        }

        count = Math.Min(count, _length - column);
        if (count <= 0)
        {
            return;
        }

        // Array.Copy handles overlapping ranges, so the cells can be moved right within the same
        // array.
        Array.Copy(_cells, column, _cells, column + count, _length - column - count);
        _cells.AsSpan(column, count).Fill(blank);
        ShiftCombining(column, count);
        Wrapped = false;
        RepairWide();
    }

    /// <summary>Deletes <paramref name="count"/> cells at <paramref name="column"/>, pulling the rest left.</summary>
    internal void DeleteCells(int column, int count, in Cell blank)
    {
        if (column >= _length)
        {
            return;
        }

        count = Math.Min(count, _length - column);
        if (count <= 0)
        {
            return;
        }

        Array.Copy(_cells, column + count, _cells, column, _length - column - count);
        _cells.AsSpan(_length - count, count).Fill(blank);
        ShiftCombining(column, -count);
        Wrapped = false;
        RepairWide();
    }

    private void ShiftCombining(int column, int by)
    {
        if (_combining == null)
        {
            return;
        }

        var shifted = new Dictionary<int, string>();
        foreach (var (key, marks) in _combining)
        {
            if (key < column)
            {
                shifted[key] = marks;
            }
            else if (by >= 0 || key >= column - by)
            {
                var dest = key + by;
                if (dest < _length)
                {
                    shifted[dest] = marks;
                }
            }
        }

        _combining = shifted.Count > 0 ? shifted : null;
    }

    /// <summary>Clears any half of a wide pair that a cell move has left without the other half.</summary>
    private void RepairWide()
    {
        if (!_hasWide)
        {
            return;
        }

        var stillWide = false;
        for (int column = 0; column < _length; column++)
        {
            var flags = _cells[column].Flags;
            if ((flags & CellFlags.Wide) != 0)
            {
                if (column + 1 < _length && (_cells[column + 1].Flags & CellFlags.WideTail) != 0)
                {
                    stillWide = true;
                    column++; // The pair is intact; skip the tail.
                }
                else
                {
                    Blank(column); // A lead whose tail left — or was overwritten.
                }
            }
            else if ((flags & CellFlags.WideTail) != 0)
            {
                Blank(column); // A tail whose lead left — or was overwritten.
            }
        }

        _hasWide = stillWide;
    }

    /// <summary>Changes the logical width, keeping cells that still fit. Used on terminal resize.</summary>
    internal void Resize(int length)
    {
        if (length == _length)
        {
            return;
        }

        var cells = new Cell[length];
        // Growing the line pads it with untouched cells; shrinking it cuts them off. A wide glyph
        // split at the new edge is then cleaned up by RepairWide.
        Array.Copy(_cells, cells, Math.Min(length, _length));
        _cells = cells;
        _length = length;

        if (_combining != null)
        {
            foreach (var column in _combining.Keys.Where(key => key >= length).ToList())
            {
                _combining.Remove(column);
            }

            if (_combining.Count == 0)
            {
                _combining = null;
            }
        }

        RepairWide();
    }

    internal void AddCombining(int column, int codePoint)
    {
        _combining ??= [];
        _combining.TryGetValue(column, out var existing);
        // At most 32 chars of marks are kept per cell, which caps the memory taken by long runs of
        // combining marks. Further marks are dropped silently.
        if ((existing?.Length ?? 0) >= 32)
        {
            return; // A cell holds a base and a bounded number of marks.
        }

        _combining[column] = existing + char.ConvertFromUtf32(codePoint);
    }

    /// <summary>A copy holding only the written cells, for finished lines the writer has moved past.</summary>
    internal TerminalLine Detach()
    {
        var content = ContentLength;
        // The detached line now owns the dictionary, and this line lets go of it, so later writes
        // here cannot change the finished copy.
        var cells = content == 0 ? [] : _cells.AsSpan(0, content).ToArray();
        var line = new TerminalLine(cells, _length, Wrapped, _combining);
        _combining = null;
        return line;
    }
}
