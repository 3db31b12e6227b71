namespace Remote.App;

/// <summary>
/// The row of tools across the top of a page: flat buttons with their pictures, in groups with a
/// gap between them, left to right. A control that is hidden gives its place to the next.
/// </summary>
internal sealed class ToolRow : Panel
{
    /// <summary>What the row holds, in order; null stands for a gap between two groups.</summary>
    private readonly List<Control?> _items = [];

    /// <summary>The controls <see cref="Show"/> hid. Visible itself reads false while the row is not on show.</summary>
    private readonly HashSet<Control> _hidden = [];

    public ToolRow()
    {
        Dock = DockStyle.Top;
        Height = Ui.Px(32);
        BackColor = Ui.Surface;
    }

    /// <summary>The control that takes what is left of the row's width (a find box, say); null for none.</summary>
    public Control? Stretched { get; set; }

    /// <summary>A button of the row.</summary>
    public static Button Make(string text, ToolIcon icon) => Fit(new Button(), text, icon);

    /// <summary>A tool that stays pressed while it is on.</summary>
    public static CheckBox Check(string text, ToolIcon icon, bool value) =>
        Fit(new CheckBox { Appearance = Appearance.Button, Checked = value }, text, icon);

    /// <summary>One of a group of tools of which one is on: the pages of a page, say.</summary>
    public static RadioButton Toggle(string text, ToolIcon icon) =>
        Fit(new RadioButton { Appearance = Appearance.Button }, text, icon);

    /// <summary>Flat, with its picture before its text, and as wide as those need.</summary>
    public static T Fit<T>(T tool, string text, ToolIcon icon) where T : ButtonBase
    {
        tool.Text = text;
        tool.FlatStyle = FlatStyle.Flat;
        tool.FlatAppearance.BorderSize = 0;
        tool.FlatAppearance.CheckedBackColor = Ui.Dark ? Color.FromArgb(43, 71, 110) : Color.FromArgb(211, 228, 250);
        tool.UseVisualStyleBackColor = false;
        tool.TextImageRelation = TextImageRelation.ImageBeforeText;
        tool.Padding = new Padding(Ui.Px(2), 0, Ui.Px(2), 0);
        if (icon != ToolIcon.None) tool.Image = ToolIcons.Of(icon);
        tool.Size = new Size(tool.PreferredSize.Width, Ui.Px(26));
        return tool;
    }

    /// <summary>Puts controls at the end of the row.</summary>
    public void Add(params Control[] controls)
    {
        foreach (var control in controls)
        {
            _items.Add(control);
            Controls.Add(control);
        }
        Arrange();
    }

    /// <summary>Leaves a gap after what is in the row, so that what comes next is a group of its own.</summary>
    public void Gap() => _items.Add(null);

    /// <summary>Shows or hides one of the row's controls, and closes the row up around it.</summary>
    public void Show(Control control, bool shown)
    {
        control.Visible = shown;
        if (shown) _hidden.Remove(control);
        else _hidden.Add(control);
        Arrange();
    }

    /// <summary>Places the row's controls again, as wide as their texts now are.</summary>
    public void Arrange()
    {
        var x = Ui.Px(4);
        var gap = false;
        foreach (var item in _items)
        {
            if (item is null) { gap = x > Ui.Px(4); continue; }
            if (_hidden.Contains(item)) continue;
            if (gap) { x += Ui.Px(12); gap = false; }
            if (item is ButtonBase) item.Width = item.PreferredSize.Width;
            item.Location = new Point(x, (Height - item.Height) / 2);
            x += item.Width + Ui.Px(2);
        }
        // What is left, down to a width it can still be used at.
        if (Stretched is { } stretched && !_hidden.Contains(stretched))
            stretched.Width = Math.Max(Ui.Px(120), ClientSize.Width - stretched.Left - Ui.Px(6));
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        Arrange();
    }
}
