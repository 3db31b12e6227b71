using System.Drawing.Drawing2D;

namespace Remote.App;

/// <summary>
/// The eye at the end of a password box: open, the box shows what is typed in it; shut, the
/// dots stand in for it.
/// </summary>
internal sealed class PasswordEye : Control
{
    private readonly TextBox _box;
    private bool _open;

    private PasswordEye(TextBox box)
    {
        _box = box;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        Dock = DockStyle.Right;
        Width = Ui.Px(22);
        Cursor = Cursors.Hand;
        Click += (_, _) => Open = !Open;
    }

    /// <summary>Puts an eye at the end of <paramref name="box"/>, which hides what is typed from then on.</summary>
    public static PasswordEye For(TextBox box)
    {
        box.UseSystemPasswordChar = true;
        var eye = new PasswordEye(box);
        box.Controls.Add(eye);
        return eye;
    }

    /// <summary>Whether the box shows what is typed. Changing it raises <see cref="Toggled"/>.</summary>
    public bool Open
    {
        get => _open;
        set
        {
            if (_open == value) return;
            _open = value;
            _box.UseSystemPasswordChar = !value;
            Invalidate();
            Toggled?.Invoke();
        }
    }

    /// <summary>The eye was opened or shut.</summary>
    public event Action? Toggled;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(_box.BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The eye is drawn in a 16-unit box in the middle of the control.
        var unit = Ui.Px(16) / 16f;
        g.TranslateTransform((Width - Ui.Px(16)) / 2f, (Height - Ui.Px(16)) / 2f);
        g.ScaleTransform(unit, unit);
        using var pen = new Pen(_open ? Ui.Accent : Ui.Muted, 1.3f);
        using var lid = new GraphicsPath();
        lid.AddBezier(1.5f, 8, 5, 3, 11, 3, 14.5f, 8);
        lid.AddBezier(14.5f, 8, 11, 13, 5, 13, 1.5f, 8);
        g.DrawPath(pen, lid);
        using var pupil = new SolidBrush(pen.Color);
        g.FillEllipse(pupil, 6, 5.5f, 5, 5);
        // Shut, a stroke crosses it out.
        if (!_open) g.DrawLine(pen, 2.5f, 13.5f, 13.5f, 2.5f);
    }
}
