/*
 * Paints the app's small vector icons and serves them either as one ImageList for the session tree
 * or as single bitmaps. Every painter draws on a 16-unit square, and Draw scales that square to
 * the requested pixel size, so the same shapes work at any size. Sessions fixes the order of the
 * list, and the index constants name positions in it. Index turns a session protocol into one of
 * those positions, while Of paints the matching picture directly. Several painters share Monitor,
 * Page and the Paper colour, then draw their own details over the base shape.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Remote.Sessions;

namespace Remote.App;

static class Glyphs
{
    /// <summary>
    /// These are positions in the list built by Sessions, counted from 0 in argument order: 9 is
    /// the gold store, 10 the schema and 17 the note mark. Moving or inserting an argument there
    /// shifts every later index.
    /// </summary>
    public const int NoteMarkIndex = 17;
    public const int DatabaseIndex = 9;
    public const int SchemaIndex = 10;
    public const int TableIndex = 11;
    public const int ViewIndex = 12;
    public const int ScriptIndex = 13;
    public const int FunctionIndex = 14;
    const int EditorIndex = 15;
    const int LinkIndex = 16;

    /// <summary>
    /// Database icons are picked from this array by protocol offset in Of, so its order must follow
    /// the database protocols from MySql upward; a protocol past the last entry would throw.
    /// </summary>
    static readonly Color[] Systems = [
        Color.FromArgb(46, 134, 171),
        Color.FromArgb(184, 115, 78),
        Color.FromArgb(75, 123, 181),
        Color.FromArgb(201, 75, 69),
        Color.FromArgb(95, 176, 201),
    ];

    /// <summary>
    /// Argument order sets the image indices: 0 folder, 1 shell, 2 RDP, 3 VNC and 4 to 8 the
    /// Systems stores. The pictures from DatabaseIndex at 9 to NoteMarkIndex at 17 follow, eighteen
    /// in all.
    /// </summary>
    public static ImageList Sessions() => List(
        Folder, Ssh, Rdp, Vnc,
        graphics => Store(graphics, Systems[0]),
        graphics => Store(graphics, Systems[1]),
        graphics => Store(graphics, Systems[2]),
        graphics => Store(graphics, Systems[3]),
        graphics => Store(graphics, Systems[4]),
        graphics => Store(graphics, Color.FromArgb(217, 164, 58)),
        Schema,
        graphics => Sheet(graphics, Color.FromArgb(91, 157, 245)),
        graphics => Sheet(graphics, Color.FromArgb(154, 123, 216)),
        graphics => Page(graphics, Color.FromArgb(76, 195, 138)),
        Function,
        Editor,
        RemoteHost,
        NoteMark);

    /// <summary>
    /// Drawn only inside the lower-right quarter, from 8.5 to 15.5 on both axes, so the rest of the
    /// square stays transparent.
    /// </summary>
    static void NoteMark(Graphics graphics)
    {
        using var fill = new SolidBrush(Color.FromArgb(245, 197, 66));
        using var fold = new SolidBrush(Color.FromArgb(201, 149, 28));
        using var pen = new Pen(Color.FromArgb(138, 99, 14), 0.8f);
        var shape = new PointF[] { new(8.5f, 8), new(15.5f, 8), new(15.5f, 13), new(13, 15.5f), new(8.5f, 15.5f) };
        graphics.FillPolygon(fill, shape);
        // The darker triangle is filled after the body so the folded corner shows on top, and the
        // outline comes after both fills so neither covers it.
        graphics.FillPolygon(fold, [new PointF(15.5f, 13), new(13, 13), new(13, 15.5f)]);
        graphics.DrawPolygon(pen, shape);
        graphics.DrawLine(pen, 10, 10.5f, 14, 10.5f);
        graphics.DrawLine(pen, 10, 12.5f, 12, 12.5f);
    }

    public static void Function(Graphics graphics)
    {
        // The font size is given in units of the 16-unit grid, so the ScaleTransform set by Draw
        // scales the letters along with the shapes.
        using var italic = new Font("Georgia", 10.5f, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
        using var parentheses = new SolidBrush(Color.FromArgb(91, 157, 245));
        using var argument = new SolidBrush(Color.FromArgb(224, 138, 58));
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        graphics.DrawString("f", italic, parentheses, 0.5f, 0.5f);
        graphics.DrawString("x", italic, argument, 6.5f, 2.5f);
    }

    /// <summary>
    /// Database protocols map to their value plus one, so MySql (3) gets index 4 and Sqlite (7)
    /// index 8, the database stores; any protocol not listed falls back to the shell picture at 1.
    /// </summary>
    public static int Index(SessionProtocol protocol) => protocol switch
    {
        SessionProtocol.Rdp => 2,
        SessionProtocol.Vnc => 3,
        >= SessionProtocol.MySql and <= SessionProtocol.Sqlite => (int)protocol + 1,
        SessionProtocol.Editor => EditorIndex,

        SessionProtocol.Link => LinkIndex, _ => 1,
    };

    /// <summary>
    /// The store colour is picked with the protocol value minus three, so this only lines up with
    /// Systems while MySql keeps its current value.
    /// </summary>
    public static Bitmap Of(SessionProtocol protocol, int size) => Draw(size,
        protocol switch
        {
            SessionProtocol.Rdp => Rdp,
            SessionProtocol.Vnc => Vnc,
            >= SessionProtocol.MySql and <= SessionProtocol.Sqlite => graphics =>
                Store(graphics, Systems[(int)protocol - 3]),
            SessionProtocol.Editor => Editor,
            SessionProtocol.Link => RemoteHost, _ => Ssh,
        });

    /// <summary>
    /// Shared light colour: the background of Sheet, the ruled lines of Page, and the screen
    /// details of Rdp, Vnc and RemoteHost.
    /// </summary>
    static readonly Color Paper = Color.FromArgb(244, 246, 248);

    public static void Store(Graphics graphics, Color color)
    {
        using var fill = new SolidBrush(color);
        using var lid = new SolidBrush(ControlPaint.Light(color, 0.6f));
        using var rim = new Pen(ControlPaint.Light(color, 0.6f), 0.8f);
        // Order matters. The bottom ellipse gives the rounded base, and the rectangle runs from
        // the lid's middle to the base's middle. The lighter lid, drawn last, covers the
        // rectangle's flat top.
        graphics.FillEllipse(fill, 2, 9.5f, 12, 5);
        graphics.FillRectangle(fill, 2, 4, 12, 8);
        graphics.FillEllipse(lid, 2, 1.5f, 12, 5);
        // Each arc sweeps 0 to 180 degrees, which is the lower half of an ellipse, giving the two
        // curved bands across the body.
        graphics.DrawArc(rim, 2, 5, 12, 5, 0, 180);
        graphics.DrawArc(rim, 2, 8, 12, 5, 0, 180);
    }

    public static void Schema(Graphics graphics)
    {
        using var back = new SolidBrush(Color.FromArgb(124, 138, 153));
        using var front = new SolidBrush(Color.FromArgb(169, 180, 192));
        graphics.FillRectangle(back, 4, 2, 10, 8);
        graphics.FillRectangle(front, 2, 6, 10, 8);
    }

    static void Sheet(Graphics graphics, Color color)
    {
        using var fill = new SolidBrush(color);
        using var paper = new SolidBrush(Paper);
        using var line = new Pen(Color.FromArgb(154, 167, 184), 0.8f);
        graphics.FillRectangle(paper, 1.5f, 2.5f, 13, 11);
        // The coloured header band is 3.2 units deep, so the column lines below start at 5.7,
        // where the band ends.
        graphics.FillRectangle(fill, 1.5f, 2.5f, 13, 3.2f);
        graphics.DrawRectangle(line, 1.5f, 2.5f, 13, 11);
        graphics.DrawLine(line, 1.5f, 9.5f, 14.5f, 9.5f);
        graphics.DrawLine(line, 6, 5.7f, 6, 13.5f);
        graphics.DrawLine(line, 10.5f, 5.7f, 10.5f, 13.5f);
    }

    public static Bitmap Draw(int size, Action<Graphics> paint)
    {
        // The caller owns the returned bitmap; only the Graphics drawn through is disposed here.
        var image = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        // Worked example: size 24 gives a factor of 1.5, so Monitor's screen spanning x 1 to 15
        // lands at 1.5 to 22.5 pixels.
        graphics.ScaleTransform(size / 16f, size / 16f);
        // The painter runs after antialiasing and scaling are set, so each picture gets the same
        // settings.
        paint(graphics);
        return image;
    }

    static ImageList List(params Action<Graphics>[] pictures)
    {
        const int Size = 16;
        // The size from Ui.Px is used both for ImageSize and for each Draw call, so every picture
        // is painted at exactly the list's image size.
        var size = Ui.Px(Size);
        var list = new ImageList { ImageSize = new(size, size), ColorDepth = ColorDepth.Depth32Bit };
        foreach (var picture in pictures) list.Images.Add(Draw(size, picture));
        return list;
    }

    public static void Folder(Graphics graphics)
    {
        using var back = new SolidBrush(Color.FromArgb(217, 164, 58));
        using var front = new SolidBrush(Color.FromArgb(240, 194, 90));
        // First the tab, then the back panel, then a lighter front panel from 6.5 down, which
        // leaves a two-unit strip of the back colour visible above it.
        graphics.FillRectangle(back, 1, 3, 6, 3);
        graphics.FillRectangle(back, 1, 4.5f, 14, 9.5f);
        graphics.FillRectangle(front, 1, 6.5f, 14, 7.5f);
    }

    public static void File(Graphics graphics) => Page(graphics,
        Color.FromArgb(154, 167, 184));

    public static void Link(Graphics graphics)
    {
        // The page is painted first. A white square then clears its lower-left corner, and the
        // arrow is drawn inside that square.
        Page(graphics, Color.FromArgb(91, 157, 245));
        using var pen = new Pen(Color.FromArgb(31, 95, 191), 1.6f);
        graphics.FillRectangle(Brushes.White, 1, 9, 7, 6);
        // The shaft runs from the lower left up to (6, 10.5). The arrowhead's arms extend left
        // along the top and down along the right from that point.
        graphics.DrawLines(pen, [new PointF(2.5f, 13.5f), new(6, 10.5f), new(3.5f, 10.5f)]);
        graphics.DrawLine(pen, 6, 10.5f, 6, 13);
    }

    static void Page(Graphics graphics, Color color)
    {
        using var fill = new SolidBrush(color);
        using var lines = new Pen(Paper);
        graphics.FillRectangle(fill, 3, 1, 10, 14);
        graphics.DrawLine(lines, 5, 5.5f, 11, 5.5f);
        graphics.DrawLine(lines, 5, 8.5f, 11, 8.5f);
        // The third line stops at 9 instead of 11, so the ruled text looks ragged.
        graphics.DrawLine(lines, 5, 11.5f, 9, 11.5f);
    }

    /// <summary>A source document with a few highlighted lines - the "Database Editor" it opens.</summary>
    public static void Editor(Graphics graphics)
    {
        using var paper = new SolidBrush(Color.FromArgb(35, 42, 51));
        using var edge = new Pen(Color.FromArgb(124, 138, 153));
        using var word = new Pen(Color.FromArgb(86, 156, 214), 1.5f);
        using var text = new Pen(Color.FromArgb(206, 145, 120), 1.5f);
        using var comment = new Pen(Color.FromArgb(106, 153, 85), 1.5f);
        graphics.FillRectangle(paper, 2, 1, 12, 14);
        graphics.DrawRectangle(edge, 2, 1, 12, 14);
        // Four rows sit 2.75 units apart, at 4, 6.75, 9.5 and 12.25. The second row combines two
        // colours.
        graphics.DrawLine(comment, 4, 4, 11, 4);
        graphics.DrawLine(word, 4, 6.75f, 7, 6.75f);
        graphics.DrawLine(text, 8, 6.75f, 12, 6.75f);
        graphics.DrawLine(text, 6, 9.5f, 10, 9.5f);
        graphics.DrawLine(word, 4, 12.25f, 6.5f, 12.25f);
    }

    /// <summary>A console window, so that remote shells are easy to pick out.</summary>
    public static void Ssh(Graphics graphics)
    {
        using var window = new SolidBrush(Color.FromArgb(35, 42, 51));
        using var frame = new Pen(Color.FromArgb(124, 138, 153));
        using var prompt = new Pen(Color.FromArgb(95, 211, 141), 1.5f);
        graphics.FillRectangle(window, 1, 2, 14, 12);
        graphics.DrawRectangle(frame, 1, 2, 14, 12);
        // A chevron prompt with its point at (6.5, 8), followed by an underline cursor on the
        // baseline.
        graphics.DrawLines(prompt, [new PointF(3.5f, 5.5f), new(6.5f, 8), new(3.5f, 10.5f)]);
        graphics.DrawLine(prompt, 8, 10.5f, 12, 10.5f);
    }

    public static void Rdp(Graphics graphics)
    {
        Monitor(graphics, Color.FromArgb(47, 125, 225));
        using var screen = new SolidBrush(Paper);
        // Four Paper panes in a two-by-two grid on the monitor screen.
        graphics.FillRectangle(screen, 4, 4.5f, 3.5f, 2.5f);
        graphics.FillRectangle(screen, 8.5f, 4.5f, 3.5f, 2.5f);
        graphics.FillRectangle(screen, 4, 8, 3.5f, 2);
        graphics.FillRectangle(screen, 8.5f, 8, 3.5f, 2);
    }

    public static void Vnc(Graphics graphics)
    {
        Monitor(graphics, Color.FromArgb(43, 154, 122));
        using var cursor = new SolidBrush(Paper);
        // An arrow pointer with its tip at (6, 4) and its tail reaching down to the right.
        graphics.FillPolygon(cursor, [new PointF(6, 4), new(6, 10), new(7.6f, 8.6f), new(8.8f, 10.8f), new(9.8f, 10.2f), new(8.7f, 8.2f), new(10.6f, 8)]);
    }

    public static void RemoteHost(Graphics graphics)
    {
        Monitor(graphics, Color.FromArgb(122, 92, 201));
        using var arcs = new Pen(Paper, 1.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Each ring sweeps 270 degrees, one starting at 90 and the other at 270, so their gaps
        // face opposite ways. The second ring is offset 3 right and 1 down so the two overlap.
        graphics.DrawArc(arcs, 4, 4, 5, 5, 90, 270);
        graphics.DrawArc(arcs, 7, 5, 5, 5, 270, 270);
    }

    static void Monitor(Graphics graphics, Color color)
    {
        using var screen = new SolidBrush(color);
        using var stand = new SolidBrush(Color.FromArgb(124, 138, 153));
        // The screen spans y 2 to 12, the neck 12 to 14 and the base 13.5 to 14.7. Callers paint
        // their screen content after this returns so it lands on top.
        graphics.FillRectangle(screen, 1, 2, 14, 10);
        graphics.FillRectangle(stand, 7, 12, 2, 2);
        graphics.FillRectangle(stand, 4.5f, 13.5f, 7, 1.2f);
    }

    public static void User(Graphics graphics, Color color)
    {
        using var brush = new SolidBrush(color);
        // Head circle. The pie that follows sweeps from 180 to 360 degrees, the upper half of a
        // 12-wide circle, forming shoulders from y 8.5 to 14.5.
        graphics.FillEllipse(brush, 5, 1.5f, 6, 6);
        graphics.FillPie(brush, 2, 8.5f, 12, 12, 180, 180);
    }
}
