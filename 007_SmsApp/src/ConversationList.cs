namespace Sms.App;

/// <summary>
/// The conversations, one two-line row each: the name and the time, the last words and the note, and a badge
/// with the count of unread messages. With no row, it says <see cref="Empty"/>.
/// </summary>
internal sealed class ConversationList : ListBox
{
    private const int WmPaint = 0x000F;

    private readonly Font _bold = new(Ui.BaseFont, FontStyle.Bold);
    private string _empty = "";

    /// <summary>Set while the rows are put in again, when the selection moving is no choice of the user's.</summary>
    private bool _filling;

    public ConversationList()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = Ui.Px(58);
        IntegralHeight = false;
        BorderStyle = BorderStyle.None;
        BackColor = Ui.Window;
        ForeColor = Ui.Text;
    }

    /// <summary>The row chosen, or null.</summary>
    public ListEntry? Current => SelectedItem as ListEntry;

    /// <summary>What is said where there is no row.</summary>
    public string Empty
    {
        get => _empty;
        set
        {
            if (_empty == value) return;
            _empty = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Puts in <paramref name="entries"/>, choosing the one of <paramref name="selectKey"/>, or else the one
    /// chosen before where it is still there.
    /// </summary>
    public void Show(IReadOnlyList<ListEntry> entries, string? selectKey)
    {
        string? key = selectKey ?? Current?.Key;
        int top = TopIndex;
        _filling = true;
        BeginUpdate();
        try
        {
            Items.Clear();
            foreach (var entry in entries) Items.Add(entry);
            int chosen = key is null ? -1 : entries.ToList().FindIndex(e => e.Key == key);
            SelectedIndex = chosen;
            // A redraw keeps the rows where they were, unless the chosen row would go out of sight.
            if (entries.Count > 0) TopIndex = Math.Min(top, entries.Count - 1);
            if (chosen >= 0 && (chosen < TopIndex || chosen >= TopIndex + Math.Max(1, ClientSize.Height / ItemHeight)))
                TopIndex = chosen;
        }
        finally
        {
            EndUpdate();
            _filling = false;
        }
        Invalidate();
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        // The caller of Show shows what is chosen by itself.
        if (!_filling) base.OnSelectedIndexChanged(e);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not ListEntry entry) return;
        Graphics g = e.Graphics;
        Rectangle row = e.Bounds;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (var back = new SolidBrush(selected ? Ui.Selected : Ui.Window))
            g.FillRectangle(back, row);
        using (var line = new Pen(Ui.Border))
            g.DrawLine(line, row.Left, row.Bottom - 1, row.Right, row.Bottom - 1);

        int pad = Ui.Px(10), lineHeight = Ui.Px(20);
        string when = When(entry.Time);
        Size whenSize = TextRenderer.MeasureText(g, when, Font, Size.Empty, TextFormatFlags.NoPadding);
        int textRight = row.Right - pad - whenSize.Width - Ui.Px(8);

        var titleArea = new Rectangle(row.Left + pad, row.Top + Ui.Px(8), Math.Max(0, textRight - row.Left - pad), lineHeight);
        ColorText.Draw(g, entry.Title, entry.Unread > 0 ? _bold : Font, titleArea, Ui.Text, wrap: false);
        TextRenderer.DrawText(g, when, Font, new Point(row.Right - pad - whenSize.Width, row.Top + Ui.Px(9)),
            entry.Unread > 0 ? Ui.Accent : Ui.Muted, TextFormatFlags.NoPadding);

        // The second line: the last words, then the note, and the badge of what is unread at the right.
        int right = row.Right - pad;
        if (entry.Unread > 0)
        {
            string count = entry.Unread > 99 ? "99+" : entry.Unread.ToString();
            Size size = TextRenderer.MeasureText(g, count, _bold, Size.Empty, TextFormatFlags.NoPadding);
            int height = Ui.Px(18), width = Math.Max(height, size.Width + Ui.Px(10));
            var badge = new Rectangle(right - width, row.Top + Ui.Px(31), width, height);
            using (var fill = new SolidBrush(Ui.Accent))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillEllipse(fill, badge.Left, badge.Top, height, height);
                g.FillEllipse(fill, badge.Right - height, badge.Top, height, height);
                g.FillRectangle(fill, badge.Left + height / 2, badge.Top, badge.Width - height, height);
            }
            TextRenderer.DrawText(g, count, _bold, badge, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            right = badge.Left - Ui.Px(6);
        }
        if (entry.Note.Length > 0)
        {
            Size size = TextRenderer.MeasureText(g, entry.Note, Font, Size.Empty, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, entry.Note, Font, new Point(right - size.Width, row.Top + Ui.Px(32)), Ui.Muted, TextFormatFlags.NoPadding);
            right -= size.Width + Ui.Px(8);
        }
        ColorText.Draw(g, entry.Text, Font, new Rectangle(row.Left + pad, row.Top + Ui.Px(31), Math.Max(0, right - row.Left - pad), lineHeight), Ui.Muted, wrap: false);
    }

    /// <summary>The time of today's last message; the day of the week within a week; the date before.</summary>
    private static string When(DateTimeOffset time)
    {
        DateTime local = time.LocalDateTime;
        DateTime today = DateTime.Today;
        return local.Date == today ? local.ToString("t")
            : local.Date > today.AddDays(-7) ? local.ToString("ddd")
            : local.ToString("d");
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // A list box draws nothing where it has no row: the words that say why are drawn over it.
        if (m.Msg == WmPaint && Items.Count == 0 && _empty.Length > 0)
        {
            using Graphics g = CreateGraphics();
            var area = Rectangle.Inflate(ClientRectangle, -Ui.Px(16), -Ui.Px(16));
            TextRenderer.DrawText(g, _empty, Font, area, Ui.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _bold.Dispose();
        base.Dispose(disposing);
    }
}
