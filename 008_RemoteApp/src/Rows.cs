namespace Remote.App;

// The label-and-field layout that the forms were written in: straight down the page, with the field a little to the
// right of the label, and with the same left edge in every column and on every page of Settings.
internal sealed class Rows(Control parent, int labelWidth = 130, int left = 14)
{
    /// <summary>
    /// Y is the top of the next line, in pixels; each Add, Check and Note moves it down, so the
    /// fields come in the order they are added.
    /// </summary>
    public int Y { get; set; } = 14;

    // A label down the left, and the field to its right, both on the same line.
    public T Add<T>(string label, T control, int width = 250) where T : Control
    {
        parent.Controls.Add(Ui.NewLabel(label, left, Y, labelWidth));
        // The field starts 6 pixels past the label's width, so with the defaults it sits at 14 +
        // 130 + 6 = 150, the same edge Check uses.
        control.Location = new Point(left + labelWidth + 6, Y);
        // A check box keeps its own width; any other field is set to the given width.
        if (control is not CheckBox) control.Width = width;
        parent.Controls.Add(control);
        Y += 32;
        return control;
    }

    // A check box starts under the label, like a field does, and does not widen to the line of text it comes with.
    public CheckBox Check(string text, bool value)
    {
        var box = Ui.NewCheck(text, left + labelWidth + 6, Y, value);
        parent.Controls.Add(box);
        Y += 28;
        return box;
    }

    // Muted words across the page, at a fixed height: a tab page's width is fixed, any other parent's is its own.
    public void Note(string text, int height = 34)
    {
        // 464 is the width a tab page gets; any other parent's width is its client width less the
        // left margin on both sides.
        var width = parent is TabPage ? 464 : parent.ClientSize.Width - 2 * left;
        parent.Controls.Add(new Label { Text = text, Location = new Point(left, Y), Size = new(width, height), ForeColor = Ui.Muted });
        Y += height + 6;
    }
}
