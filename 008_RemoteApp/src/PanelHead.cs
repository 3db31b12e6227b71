/*
 * Draws a panel's header bar: its title on the left and a pin icon at the right end, repainted
 * whole on every resize. Mouse moves track whether the pointer is over the pin, which tints it
 * with the accent colour and shows a hand cursor. A left click on the pin raises PinPressed for
 * the owner to handle.
 */
using System.Drawing.Drawing2D;

namespace Remote.App;

/// <summary>
/// The head of a side panel: its title, and the pin at its end that keeps the panel where it is or
/// lets it tuck away.
/// </summary>
internal sealed class PanelHead : Control
{
    private static readonly Font Bold = new(Ui.BaseFont, FontStyle.Bold);
    /// <summary>
    /// True while the pointer is inside the pin's square; it picks the pin's colour in OnPaint and
    /// the cursor.
    /// </summary>
    private bool _overPin;

    public PanelHead(string title)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Text = title;
        Dock = DockStyle.Top;
        Height = Ui.Px(26);
    }

    /// <summary>The pin was pressed.</summary>
    public event Action? PinPressed;

    /// <summary>
    /// Computed from the current size on each use, so painting and hit tests follow resizes: an
    /// 18-pixel square, 6 pixels in from the right edge and centred vertically.
    /// </summary>
    private Rectangle Pin => new(Width - Ui.Px(24), (Height - Ui.Px(18)) / 2, Ui.Px(18), Ui.Px(18));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Ui.Surface);
        // The title stops 36 pixels short of the right edge, clear of the pin, which starts 24
        // pixels in, so a long title ends in an ellipsis before the pin.
        TextRenderer.DrawText(g, Text, Bold, new Rectangle(Ui.Px(8), 0, Width - Ui.Px(36), Height),
            Ui.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        // The pin: a head and a needle, slanted, darker under the pointer.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var pin = Pin;
        using var pen = new Pen(_overPin ? Ui.Accent : Ui.Muted, Ui.Px(2) / 1.5f);
        g.DrawRectangle(pen, pin.Left + pin.Width * 0.45f, pin.Top + pin.Height * 0.15f, pin.Width * 0.35f, pin.Height * 0.4f);
        g.DrawLine(pen, pin.Left + pin.Width * 0.3f, pin.Top + pin.Height * 0.55f, pin.Left + pin.Width * 0.95f, pin.Top + pin.Height * 0.55f);
        g.DrawLine(pen, pin.Left + pin.Width * 0.62f, pin.Top + pin.Height * 0.55f, pin.Left + pin.Width * 0.2f, pin.Bottom - pin.Height * 0.1f);
        using var line = new Pen(Ui.Border);
        g.DrawLine(line, 0, Height - 1, Width, Height - 1);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Acts only when the pointer crosses the pin's edge, so the cursor change and repaint are
        // not repeated on every move.
        if (Pin.Contains(e.Location) == _overPin) return;
        _overPin = !_overPin;
        Cursor = _overPin ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // A pointer leaving the control may never report a move outside the pin, so the highlight
        // is cleared here.
        _overPin = false;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only a left click inside the pin raises the event; clicks on the title do nothing more
        // than the base handling.
        if (e.Button == MouseButtons.Left && Pin.Contains(e.Location)) PinPressed?.Invoke();
    }
}
