namespace Sms.App;

// The label-and-field layout that the forms were written in: straight down the page, with the field a little to the
// right of the label, and with the same left edge in every row.
internal sealed class Rows(Control parent, int labelWidth = 130, int left = 14)
{
    /// <summary>
    /// Y is the top of the next line, in pixels; each Add and Note moves it down, so the fields come
    /// in the order they are added.
    /// </summary>
    public int Y { get; set; } = 14;

    // A label down the left, and the field to its right, both on the same line.
    public T Add<T>(string label, T control, int width = 250) where T : Control
    {
        parent.Controls.Add(Ui.NewLabel(label, left, Y, labelWidth));
        // The field starts 6 pixels past the label's width.
        control.Location = new Point(left + labelWidth + 6, Y);
        // A check box keeps its own width; any other field is set to the given width.
        if (control is not CheckBox) control.Width = width;
        parent.Controls.Add(control);
        Y += 32;
        return control;
    }

    // Muted words across the page, at a fixed height, set in by indent pixels from the left edge.
    public void Note(string text, int height = 34, int indent = 0)
    {
        // The note runs to the same margin on the right as on the left.
        var width = parent.ClientSize.Width - 2 * left - indent;
        parent.Controls.Add(new Label { Text = text, Location = new Point(left + indent, Y), Size = new(width, height), ForeColor = Ui.Muted });
        Y += height + 6;
    }
}
