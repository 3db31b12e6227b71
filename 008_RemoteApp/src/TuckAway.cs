namespace Remote.App;

/// <summary>
/// A panel that either stands in its place in the window (pinned) or waits tucked away as a tab
/// on a bar at the window's edge, coming out over the window while it is wanted and going back
/// once the pointer and the keyboard have left it.
/// </summary>
internal sealed class TuckAway
{
    private readonly Control _host;
    private readonly Control _panel;
    private readonly bool _below;
    private readonly Action<bool> _stand;
    private readonly Func<int> _size;
    private readonly bool _stays;
    private readonly TuckBar _bar;
    private readonly DockStyle _dock;
    private readonly System.Windows.Forms.Timer _watch = new() { Interval = 300 };

    /// <summary>
    /// A panel of <paramref name="host"/>, on its left or, <paramref name="below"/>, along its bottom.
    /// <paramref name="pinned"/> says whether it stands in its place now; <paramref name="stand"/> puts
    /// it in its place (true) or takes its place away (false); <paramref name="size"/> is how wide, or
    /// how tall, it comes out. Its tab is on <paramref name="bar"/>, or on a bar of its own when none is
    /// given; <paramref name="stays"/> keeps the tab there while the panel is pinned.
    /// </summary>
    public TuckAway(Control host, Control panel, bool below, string title, bool pinned, Action<bool> stand,
        Func<int> size, bool stays, TuckBar? bar)
    {
        _host = host;
        _panel = panel;
        _below = below;
        _stand = stand;
        _size = size;
        _stays = stays;
        _dock = panel.Dock;
        Pinned = pinned;
        if (bar is null)
        {
            bar = new TuckBar();
            host.Controls.Add(bar);
        }
        _bar = bar;
        _bar.Add(this, title, below);
        _watch.Tick += (_, _) => Watch();
    }

    /// <summary>Whether the panel stands in its place.</summary>
    public bool Pinned { get; private set; }

    /// <summary>Whether the panel is out over the window, not pinned.</summary>
    public bool Out { get; private set; }

    /// <summary>While this says so, the panel stays out even with the pointer gone (a name being typed in it, say).</summary>
    public Func<bool>? Hold { get; set; }

    /// <summary>The panel was pinned, or let go of.</summary>
    public event Action? PinnedChanged;

    /// <summary>The panel came out over the window.</summary>
    public event Action? CameOut;

    /// <summary>Whether the tab shows on the bar.</summary>
    internal bool Tabbed => _stays || !Pinned;

    /// <summary>Puts the panel in its place for good, or lets it tuck away.</summary>
    public void Pin(bool pinned)
    {
        if (Pinned == pinned) return;
        if (pinned) Tuck();
        Pinned = pinned;
        _stand(pinned);
        _bar.Changed();
        PinnedChanged?.Invoke();
    }

    /// <summary>Brings the panel out over the window, where it is not pinned.</summary>
    public void Pop()
    {
        if (Pinned || Out) return;
        var client = _host.ClientRectangle;
        var size = Math.Max(1, _size());
        _panel.Dock = DockStyle.None;
        _host.Controls.Add(_panel);
        // Beside the bar: to its right, or over it.
        _panel.Bounds = _below
            ? new Rectangle(client.Left, (_bar.Visible ? _bar.Top : client.Bottom) - size, client.Width, size)
            : new Rectangle(_bar.Visible ? _bar.Right : client.Left, client.Top, size, client.Height);
        _panel.Visible = true;
        _panel.BringToFront();
        Out = true;
        _watch.Start();
        _bar.Changed();
        CameOut?.Invoke();
    }

    /// <summary>Sends the panel back to its tab.</summary>
    public void Tuck()
    {
        if (!Out) return;
        _watch.Stop();
        Out = false;
        _host.Controls.Remove(_panel);
        _panel.Dock = _dock;
        _bar.Changed();
    }

    /// <summary>Out, it goes back once neither the pointer nor the keyboard is in it or on its tab.</summary>
    private void Watch()
    {
        if (_panel.IsDisposed || _host.IsDisposed) { _watch.Stop(); return; }
        var pointer = Cursor.Position;
        if (Hold?.Invoke() == true || _panel.ContainsFocus
            || _panel.RectangleToScreen(_panel.ClientRectangle).Contains(pointer)
            || _bar.RectangleToScreen(_bar.ClientRectangle).Contains(pointer)) return;
        Tuck();
    }
}

/// <summary>
/// The bar at a window's edge where tucked-away panels wait, one tab each. A click on a tab brings
/// its panel out, or sends it back.
/// </summary>
internal sealed class TuckBar : Control
{
    private readonly List<(TuckAway Tuck, string Title)> _tabs = [];
    private bool _below;

    public TuckBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Font = Ui.BaseFont;
    }

    /// <summary>Takes a panel's tab; the bar lies along the bottom for a panel that comes out below, else on the left.</summary>
    internal void Add(TuckAway tuck, string title, bool below)
    {
        _below = below;
        Dock = below ? DockStyle.Bottom : DockStyle.Left;
        if (below) Height = Ui.Px(24); else Width = Ui.Px(24);
        _tabs.Add((tuck, title));
        Changed();
    }

    /// <summary>A panel came out, went back, or was pinned: the bar shows while it has a tab to show.</summary>
    internal void Changed()
    {
        Visible = _tabs.Any(tab => tab.Tuck.Tabbed);
        Invalidate();
    }

    /// <summary>Where each tab that shows is, in the bar's order.</summary>
    private IEnumerable<(TuckAway Tuck, string Title, Rectangle Place)> Places()
    {
        var at = Ui.Px(4);
        foreach (var (tuck, title) in _tabs.Where(tab => tab.Tuck.Tabbed))
        {
            var length = TextRenderer.MeasureText(title, Font).Width + Ui.Px(20);
            yield return (tuck, title, _below ? new Rectangle(at, 0, length, Height) : new Rectangle(0, at, Width, length));
            at += length + Ui.Px(2);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Ui.Surface);
        using var line = new Pen(Ui.Border);
        foreach (var (tuck, title, place) in Places())
        {
            var lit = tuck.Out || tuck.Pinned;
            if (lit)
            {
                using var fill = new SolidBrush(SystemColors.Window);
                g.FillRectangle(fill, place);
            }
            using (var mark = new SolidBrush(lit ? Ui.Accent : Ui.Border))
                g.FillRectangle(mark, _below ? new Rectangle(place.Left, 0, place.Width, Ui.Px(2)) : new Rectangle(Width - Ui.Px(2), place.Top, Ui.Px(2), place.Height));
            var colour = lit ? SystemColors.WindowText : Ui.Muted;
            if (_below)
                TextRenderer.DrawText(g, title, Font, place, colour, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            else
            {
                // Down the bar, read with the head tilted to the right. GDI+ draws it, since only it
                // turns text.
                var state = g.Save();
                g.TranslateTransform(place.Right, place.Top);
                g.RotateTransform(90);
                using var brush = new SolidBrush(colour);
                using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(title, Font, brush, new RectangleF(0, 0, place.Height, place.Width), format);
                g.Restore(state);
            }
        }
        if (_below) g.DrawLine(line, 0, 0, Width, 0);
        else g.DrawLine(line, Width - 1, 0, Width - 1, Height);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        foreach (var (tuck, _, place) in Places())
            if (place.Contains(e.Location))
            {
                if (tuck.Out) tuck.Tuck();
                else tuck.Pop();
                return;
            }
    }
}
