namespace Remote.App;

/// <summary>
/// A page of fields laid out as <see cref="Rows"/> lays them out - labels down the left, fields to
/// their right, check boxes and notes under them - where a line can be hidden and the lines under
/// it move up to close the gap.
/// </summary>
internal sealed class Grid : Panel
{
    private const int Edge = 14, Head = 14;

    /// <summary>One line of the page: its label (if any), its field, what stands beside the field, and its height.</summary>
    private sealed record Line(Control? Label, Control Field, Control? Beside, int Height, int X)
    {
        public bool Hidden { get; set; }
    }

    private readonly int _labelWidth;
    private readonly List<Line> _lines = [];

    public Grid(int labelWidth, int width)
    {
        _labelWidth = labelWidth;
        Width = width;
    }

    /// <summary>Where the fields begin: past the labels.</summary>
    private int Column => Edge + _labelWidth + 6;

    /// <summary>A field with its label; <paramref name="beside"/>, if given, stands to the field's right.</summary>
    public T Add<T>(string label, T control, int width = 250, Control? beside = null) where T : Control
    {
        if (control is not CheckBox) control.Width = width;
        Put(new Line(Ui.NewLabel(label, 0, 0, _labelWidth), control, beside, 32, Column));
        return control;
    }

    /// <summary>A check box under the fields, at their column.</summary>
    public CheckBox Check(string text, bool value)
    {
        var box = Ui.NewCheck(text, 0, 0, value);
        Put(new Line(null, box, null, 28, Column));
        return box;
    }

    /// <summary>Muted words across the page.</summary>
    public Label Note(string text, int height = 34)
    {
        var note = new Label { Text = text, Size = new Size(Width - 2 * Edge, height), ForeColor = Ui.Muted };
        Put(new Line(null, note, null, height + 6, Edge));
        return note;
    }

    /// <summary>A control across the page, under the fields: a list, or a row of buttons.</summary>
    public Control Wide(Control control, int height)
    {
        control.Size = new Size(Width - 2 * Edge, height);
        Put(new Line(null, control, null, height + 6, Edge));
        return control;
    }

    /// <summary>Shows or hides the line of a control, and closes the page up around it.</summary>
    public void Show(Control control, bool shown)
    {
        if (_lines.FirstOrDefault(line => line.Field == control) is not { } line || line.Hidden == !shown) return;
        line.Hidden = !shown;
        Flow();
    }

    private void Put(Line line)
    {
        _lines.Add(line);
        foreach (var part in new[] { line.Label, line.Field, line.Beside })
            if (part is not null) Controls.Add(part);
        Flow();
    }

    /// <summary>Places every line that shows under the one before it.</summary>
    private void Flow()
    {
        SuspendLayout();
        var y = Head;
        foreach (var line in _lines)
        {
            foreach (var part in new[] { line.Label, line.Field, line.Beside })
                if (part is not null) part.Visible = !line.Hidden;
            if (line.Hidden) continue;
            // A label sits three pixels lower, level with the text in the field beside it.
            if (line.Label is { } label) label.Location = new Point(Edge, y + 3);
            line.Field.Location = new Point(line.X, y);
            if (line.Beside is { } beside) beside.Location = new Point(line.Field.Right + 6, y - 1);
            y += line.Height;
        }
        if (!AutoSize) Height = y + Head;
        ResumeLayout(true);
    }
}
