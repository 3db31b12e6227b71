using System.Drawing.Drawing2D;
using Remote.Monitoring;

namespace Remote.App;

/// <summary>
/// A server's summary as a page to read: what it is, a card for each of its counters with a
/// quarter ring showing how full it is, and the sections under them. With no summary, a line of
/// text says why.
/// </summary>
internal sealed class SummaryView : ScrollableControl
{
    private static readonly Font Heading = new(Ui.BaseFont.FontFamily, 13F, FontStyle.Bold);
    private static readonly Font Bold = new(Ui.BaseFont, FontStyle.Bold);
    private static readonly Font Large = new(Ui.BaseFont.FontFamily, 12F);
    private ServerSummary? _summary;
    private string _say = "";

    public SummaryView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Font = Ui.BaseFont;
        BackColor = SystemColors.Window;
        AutoScroll = true;
    }

    /// <summary>Shows a summary, or, with none, what <paramref name="say"/> says; the text of the page is both.</summary>
    public void Tell(ServerSummary? summary, string say)
    {
        _summary = summary;
        _say = say;
        Text = summary is null ? say : summary.Text + (say.Length > 0 ? "\r\n\r\n" + say : "");
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var (left, width) = (Ui.Px(16) + AutoScrollPosition.X, Math.Max(Ui.Px(300), ClientSize.Width - Ui.Px(32)));
        var y = Ui.Px(12) + AutoScrollPosition.Y;

        // A text of some lines, wrapped at the page's width; y moves under it.
        void Say(string text, Font font, Color colour, int indent = 0)
        {
            var size = TextRenderer.MeasureText(g, text, font, new Size(width - indent, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, text, font, new Rectangle(left + indent, y, width - indent, size.Height), colour, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            y += size.Height + Ui.Px(2);
        }

        if (_summary is not { } summary)
        {
            Say(_say, Font, Ui.Muted);
            AutoScrollMinSize = Size.Empty;
            return;
        }
        Say(summary.Title, Heading, SystemColors.WindowText);
        foreach (var line in summary.About) Say(line, Font, Ui.Muted);
        y += Ui.Px(10);

        // The cards, side by side as many as the width takes.
        var (cardWidth, cardHeight, gap) = (Ui.Px(220), Ui.Px(116), Ui.Px(10));
        var across = Math.Max(1, (width + gap) / (cardWidth + gap));
        for (var i = 0; i < summary.Cards.Count; i++)
        {
            var place = new Rectangle(left + i % across * (cardWidth + gap), y + i / across * (cardHeight + gap), cardWidth, cardHeight);
            Card(g, summary.Cards[i], place);
        }
        y += (summary.Cards.Count + across - 1) / across * (cardHeight + gap) + Ui.Px(6);

        foreach (var section in summary.Sections)
        {
            Say(section.Title, Bold, SystemColors.WindowText);
            foreach (var line in section.Lines) Say(line.Text, Font, line.Wrong ? Ui.Bad : SystemColors.WindowText, Ui.Px(12));
            y += Ui.Px(8);
        }
        if (_say.Length > 0) Say(_say, Font, Ui.Muted);
        var whole = new Size(0, y - AutoScrollPosition.Y + Ui.Px(12));
        if (AutoScrollMinSize != whole) AutoScrollMinSize = whole;
    }

    /// <summary>One counter: its title, its value, the quarter ring of how full it is, and its lines.</summary>
    private void Card(Graphics g, SummaryCard card, Rectangle place)
    {
        using (var edge = new Pen(Ui.Border)) g.DrawRectangle(edge, place);
        var inner = Rectangle.Inflate(place, -Ui.Px(10), -Ui.Px(8));
        TextRenderer.DrawText(g, card.Title, Font, new Rectangle(inner.Left, inner.Top, inner.Width, Ui.Px(18)), Ui.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, card.Value, Large, new Rectangle(inner.Left, inner.Top + Ui.Px(18), inner.Width - Ui.Px(44), Ui.Px(24)), SystemColors.WindowText, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // The ring's quarter fills as far as the counter has gone; a counter with no whole has none.
        if (!double.IsNaN(card.Fraction))
        {
            var ring = new Rectangle(inner.Right - Ui.Px(36), inner.Top + Ui.Px(4), Ui.Px(36), Ui.Px(36));
            var fraction = Math.Clamp(card.Fraction, 0, 1);
            using var track = new Pen(Ui.Surface, Ui.Px(6));
            using var fill = new Pen(fraction >= 0.9 ? Ui.Bad : fraction >= 0.75 ? Ui.Busy : Ui.Good, Ui.Px(6));
            g.DrawArc(track, ring, 180, 90);
            if (fraction > 0) g.DrawArc(fill, ring, 180, (float)(90 * fraction));
        }
        var y = inner.Top + Ui.Px(46);
        foreach (var line in card.Lines)
        {
            TextRenderer.DrawText(g, line, Font, new Rectangle(inner.Left, y, inner.Width, Ui.Px(18)), Ui.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            y += Ui.Px(18);
        }
    }
}
