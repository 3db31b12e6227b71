using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Welradex.About;

/// <summary>The base of the About windows: a fixed dialog in the palette's colours.</summary>
public class AboutForm : Form
{
    public AboutForm()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
    }

    public AboutForm(string title, int width, int height) : this()
    {
        Text = title;
        ClientSize = new Size(width, height);
    }

    /// <summary>Called once the window's controls are in: lays it out in the palette, with the app's icon.</summary>
    protected void Done()
    {
        AboutUi.Fit(this);
        PerformLayout();
    }

    /// <summary>
    /// Puts the window's mark - where the keyboard starts when nothing else is asked for - on
    /// <paramref name="control"/>, adding it to the window when it is not there yet.
    /// </summary>
    protected void MoveMarkTo(Control control)
    {
        if (!Controls.Contains(control))
            Controls.Add(control);
        ActiveControl = control;
    }

    /// <summary>A one-line box about <paramref name="chars"/> characters wide.</summary>
    protected static TextBox Field(int chars) => new()
    {
        Font = AboutUi.BaseFont,
        Width = TextRenderer.MeasureText(new string('n', chars), AboutUi.BaseFont).Width + 8,
    };
}

/// <summary>A rounded panel in the palette's surface colour, with a thin border.</summary>
internal sealed class Card : Panel
{
    public Card()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = AboutUi.Colors.Window;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var colors = AboutUi.Colors;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var outline = Banner.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), (int)(8 * e.Graphics.DpiX / 96f));
        using var fill = new SolidBrush(colors.Surface);
        using var border = new Pen(colors.Border);
        e.Graphics.FillPath(fill, outline);
        e.Graphics.DrawPath(border, outline);
        base.OnPaint(e);
    }
}

/// <summary>The product's banner: its colours from one to the other, its mark, its full name and one line under it.</summary>
internal sealed class Banner : Control
{
    private readonly ProductInfo _product;
    private readonly string _line;

    public Banner(ProductInfo product, string line, int height)
    {
        _product = product;
        _line = line;
        Height = height;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        AccessibleName = product.FullName + ". " + line;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var gradient = new LinearGradientBrush(ClientRectangle, _product.From, _product.To, LinearGradientMode.Horizontal))
            g.FillRectangle(gradient, ClientRectangle);
        var dpi = g.DpiX / 96f;
        var size = (int)(56 * dpi);
        var left = (int)(20 * dpi);
        g.DrawImage(_product.Mark, new Rectangle(left, (Height - size) / 2, size, size));
        var textLeft = left + size + (int)(16 * dpi);
        using var title = new Font("Segoe UI Semibold", 18f);
        var titleHeight = TextRenderer.MeasureText(g, _product.FullName, title).Height;
        var lineHeight = TextRenderer.MeasureText(g, _line, AboutUi.BaseFont).Height;
        var top = (Height - titleHeight - lineHeight) / 2;
        TextRenderer.DrawText(g, _product.FullName, title, new Point(textLeft, top), Color.White, TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, _line, AboutUi.BaseFont, new Point(textLeft, top + titleHeight), Color.FromArgb(230, 255, 255, 255), TextFormatFlags.NoPrefix);
    }

    /// <summary>A rectangle with corners of <paramref name="radius"/>, as a path to fill or draw.</summary>
    public static GraphicsPath Rounded(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        var diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}

/// <summary>A document to read - an agreement, the notices - in a window of its own.</summary>
internal sealed class TextWindow : AboutForm
{
    public TextWindow(string title, string? text) : base(title, 640, 520)
    {
        var close = AboutUi.NewButton("Close", 100);
        close.DialogResult = DialogResult.Cancel;
        close.Dock = DockStyle.Bottom;
        Controls.Add(new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Font = new Font(FontFamily.GenericMonospace, 9F),
            BackColor = AboutUi.Colors.Surface,
            ForeColor = AboutUi.Colors.Text,
            Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"),
        });
        Controls.Add(close);
        CancelButton = close;
        Done();
    }
}
