using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
namespace Remote.App;

internal static class ToolIcons
{
    static readonly Color Blue = Color.FromArgb(74, 144, 226), Green = Color.FromArgb(61, 179, 122), Red = Color.FromArgb(224, 90, 90);
    static readonly Color Amber = Color.FromArgb(217, 160, 48), Violet = Color.FromArgb(149, 117, 214), Grey = Color.FromArgb(138, 151, 168);
    static readonly Dictionary<ToolIcon, Bitmap> Drawn = [];

    public static Bitmap Of(ToolIcon icon) =>
        Drawn.TryGetValue(icon, out var b) ? b : Drawn[icon] = Glyphs.Draw(Ui.Px(16), graphics => Paint(graphics, icon));

    static void Paint(Graphics g, ToolIcon icon)
    {
        switch (icon)
        {
            case ToolIcon.Open or ToolIcon.Table: Sheet(g, Blue); break;
            case ToolIcon.View: Sheet(g, Violet); break;
            case ToolIcon.Design: Sheet(g, Blue); Pencil(g); break;
            case ToolIcon.Add: Round(g, Green); Line(g, Green, 1.6f, 5, 8, 11, 8); Line(g, Green, 1.6f, 8, 5, 8, 11); break;
            case ToolIcon.Remove: Round(g, Red); Line(g, Red, 1.6f, 5, 8, 11, 8); break;
            case ToolIcon.Insert: Round(g, Blue); Line(g, Blue, 1.5f, 4.5f, 8, 11.5f, 8); Lines(g, Blue, 1.5f, 7.5f, 5, 4.5f, 8, 7.5f, 11); break;
            case ToolIcon.Script or ToolIcon.Preview: Page(g, Green); break;
            case ToolIcon.Builder or ToolIcon.Links:
                using (var p = new Pen(Violet, 1.4f)) { g.DrawRectangle(p, 1.5f, 2.5f, 5, 5); g.DrawRectangle(p, 9.5f, 8.5f, 5, 5); g.DrawLines(p, [new PointF(6.5f, 5), new PointF(8.5f, 5), new PointF(8.5f, 11), new PointF(9.5f, 11)]); }
                break;
            case ToolIcon.Refresh or ToolIcon.Restart:
                var colour = icon == ToolIcon.Restart ? Amber : Blue;
                using (var pen = new Pen(colour, 1.6f)) g.DrawArc(pen, 2.5f, 2.5f, 11, 11, 20, 290);
                using (var brush = new SolidBrush(colour)) g.FillPolygon(brush, [new PointF(9.5f, 1.2f), new PointF(14.2f, 3.4f), new PointF(10.4f, 6.4f)]);
                break;
            case ToolIcon.Info: Round(g, Blue); Line(g, Blue, 1.7f, 8, 7.2f, 8, 11.2f); using (var brush = new SolidBrush(Blue)) g.FillEllipse(brush, 7.1f, 4.2f, 1.8f, 1.8f); break;
            case ToolIcon.Save:
                using (var pen = new Pen(Blue, 1.4f)) using (var brush = new SolidBrush(Blue)) { g.DrawPolygon(pen, [new PointF(2, 2), new PointF(11.5f, 2), new PointF(14, 4.5f), new PointF(14, 14), new PointF(2, 14)]); g.FillRectangle(brush, 5, 2, 5.5f, 3.6f); g.DrawRectangle(pen, 4.5f, 8.5f, 7, 5.5f); }
                break;
            case ToolIcon.Key: using (var pen = new Pen(Amber, 1.7f)) { g.DrawEllipse(pen, 1.8f, 5, 5.6f, 5.6f); g.DrawLine(pen, 7.4f, 7.8f, 14.2f, 7.8f); g.DrawLine(pen, 11, 7.8f, 11, 11); g.DrawLine(pen, 13.6f, 7.8f, 13.6f, 10.4f); } break;
            case ToolIcon.Up: Line(g, Grey, 1.7f, 8, 13, 8, 3.5f); Lines(g, Grey, 1.7f, 4, 7.2f, 8, 3.2f, 12, 7.2f); break;
            case ToolIcon.Down: Line(g, Grey, 1.7f, 8, 3, 8, 12.5f); Lines(g, Grey, 1.7f, 4, 8.8f, 8, 12.8f, 12, 8.8f); break;
            case ToolIcon.Run: Play(g, Green, 4, 2.5f, 9.5f, 11); break;
            case ToolIcon.Stop: using (var brush = new SolidBrush(Red)) g.FillRectangle(brush, 3.5f, 3.5f, 9, 9); break;
            case ToolIcon.Clear: Line(g, Red, 1.8f, 3.5f, 3.5f, 12.5f, 12.5f); Line(g, Red, 1.8f, 12.5f, 3.5f, 3.5f, 12.5f); break;
            case ToolIcon.Users: Glyphs.User(g, Blue); break;
            case ToolIcon.Apply: Lines(g, Green, 2, 2.5f, 8.5f, 6.3f, 12.2f, 13.5f, 4); break;
            case ToolIcon.Discard: using (var pen = new Pen(Amber, 1.6f)) g.DrawArc(pen, 4, 4.5f, 9, 8, 270, 200); Lines(g, Amber, 1.6f, 7.5f, 1.8f, 4.3f, 4.6f, 7.8f, 7.4f); break;
            case ToolIcon.Build: Page(g, Green); Lines(g, Blue, 1.7f, 9, 9, 13.5f, 11.5f, 9, 14); break;
            case ToolIcon.BuildRun: Page(g, Green); Play(g, Blue, 8.5f, 8, 6.5f, 7); break;
            case ToolIcon.ReadSql: Page(g, Green); Lines(g, Blue, 1.7f, 13.5f, 9, 9, 11.5f, 13.5f, 14); break;
            case ToolIcon.Diagram:
                using (var pen = new Pen(Amber, 1.3f)) using (var grey = new Pen(Grey, 1.2f)) { g.DrawLines(grey, [new PointF(6, 4), new PointF(8, 4), new PointF(8, 11.5f), new PointF(10, 11.5f)]); g.DrawLine(grey, 8, 4, 10, 4); g.DrawRectangle(pen, 1.5f, 1.5f, 4.5f, 5); g.DrawRectangle(pen, 10, 1.5f, 4.5f, 5); g.DrawRectangle(pen, 10, 9, 4.5f, 5); }
                break;
            case ToolIcon.Live:
                using (var pen = new Pen(Green, 1.4f)) using (var brush = new SolidBrush(Green)) { g.FillEllipse(brush, 6, 6, 4, 4); g.DrawArc(pen, 3.5f, 3.5f, 9, 9, -50, 100); g.DrawArc(pen, 3.5f, 3.5f, 9, 9, 130, 100); g.DrawArc(pen, 1, 1, 14, 14, -45, 90); g.DrawArc(pen, 1, 1, 14, 14, 135, 90); }
                break;
            case ToolIcon.Password:
                using (var pen = new Pen(Amber, 1.5f)) using (var brush = new SolidBrush(Amber)) { g.DrawArc(pen, 4.8f, 1.8f, 6.4f, 8, 180, 180); g.FillRectangle(brush, 3, 7, 10, 7.5f); }
                break;
            case ToolIcon.Function: Glyphs.Function(g); break;
            case ToolIcon.Fields: Line(g, Blue, 1.6f, 2.5f, 4, 13.5f, 4); Line(g, Blue, 1.6f, 2.5f, 8, 13.5f, 8); Line(g, Blue, 1.6f, 2.5f, 12, 13.5f, 12); break;
            case ToolIcon.Indexes: Line(g, Amber, 1.6f, 2.5f, 4, 6, 4); Line(g, Amber, 1.6f, 2.5f, 8, 6, 8); Line(g, Amber, 1.6f, 2.5f, 12, 6, 12); Lines(g, Grey, 1.4f, 9, 3, 13, 3, 13, 13, 9, 13); break;
            case ToolIcon.Filter: using (var pen = new Pen(Blue, 1.5f) { LineJoin = LineJoin.Round }) g.DrawPolygon(pen, [new PointF(2, 2.5f), new PointF(14, 2.5f), new PointF(9.5f, 8), new PointF(9.5f, 13.5f), new PointF(6.5f, 12), new PointF(6.5f, 8)]); break;
            case ToolIcon.Sort:
                Line(g, Blue, 1.6f, 4, 2.5f, 4, 13); Lines(g, Blue, 1.6f, 1.5f, 10.2f, 4, 13.2f, 6.5f, 10.2f);
                Line(g, Grey, 1.5f, 8.5f, 4, 14.5f, 4); Line(g, Grey, 1.5f, 8.5f, 8, 13, 8); Line(g, Grey, 1.5f, 8.5f, 12, 11, 12);
                break;
            case ToolIcon.SyncRight or ToolIcon.SyncLeft or ToolIcon.SyncDown or ToolIcon.SyncUp:
                var state = g.Save(); g.TranslateTransform(8, 8);
                g.RotateTransform(icon == ToolIcon.SyncDown ? 90f : icon == ToolIcon.SyncLeft ? 180f : icon == ToolIcon.SyncUp ? 270f : 0);
                g.TranslateTransform(-8, -8);
                Line(g, Green, 1.9f, 1.5f, 8, 10.5f, 8);
                Line(g, Green, 1.9f, 6.8f, 4.2f, 10.5f, 8);
                Line(g, Green, 1.9f, 6.8f, 11.8f, 10.5f, 8);
                Line(g, Blue, 1.9f, 14, 2.5f, 14, 13.5f);
                g.Restore(state);
                break;
            case ToolIcon.Columns:
                using (var pen = new Pen(Blue, 1.3f)) { g.DrawRectangle(pen, 1.5f, 2.5f, 13, 11); g.DrawLine(pen, 6, 2.5f, 6, 13.5f); g.DrawLine(pen, 10.5f, 2.5f, 10.5f, 13.5f); }
                break;
            case ToolIcon.Options:
                using (var pen = new Pen(Grey, 1.5f)) using (var brush = new SolidBrush(Blue)) { g.DrawLine(pen, 2, 5, 14, 5); g.DrawLine(pen, 2, 11, 14, 11); g.FillEllipse(brush, 8.5f, 2.8f, 4.4f, 4.4f); g.FillEllipse(brush, 3.2f, 8.8f, 4.4f, 4.4f); }
                break;
        }
    }

    static void Line(Graphics g, Color colour, float width, float x1, float y1, float x2, float y2) { using var p = new Pen(colour, width) { StartCap = LineCap.Round, EndCap = LineCap.Round }; g.DrawLine(p, x1, y1, x2, y2); }
    static void Lines(Graphics g, Color colour, float width, params float[] points) { using var p = new Pen(colour, width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }; g.DrawLines(p, Enumerable.Range(0, points.Length / 2).Select(i => new PointF(points[i * 2], points[i * 2 + 1])).ToArray()); }
    static void Round(Graphics g, Color colour) { using var p = new Pen(colour, 1.5f); g.DrawEllipse(p, 1.5f, 1.5f, 13, 13); }
    static void Play(Graphics g, Color colour, float x, float y, float width, float height) { using var brush = new SolidBrush(colour); g.FillPolygon(brush, [new PointF(x, y), new PointF(x + width, y + height / 2), new PointF(x, y + height)]); }
    static void Sheet(Graphics g, Color colour) { using var b = new SolidBrush(colour); using var p = new Pen(colour, 1.2f); g.FillRectangle(b, 1.5f, 2.5f, 13, 3.4f); g.DrawRectangle(p, 1.5f, 2.5f, 13, 11); g.DrawLine(p, 1.5f, 9.6f, 14.5f, 9.6f); g.DrawLine(p, 6, 5.9f, 6, 13.5f); g.DrawLine(p, 10.5f, 5.9f, 10.5f, 13.5f); }

    static void Pencil(Graphics g)
    {
        using (var dark = new Pen(Color.FromArgb(48, 48, 48), 4.6f)) g.DrawLine(dark, 8.5f, 13, 14, 7.5f);
        Line(g, Amber, 2.8f, 8.8f, 12.7f, 13.8f, 7.7f);
        using (var light = new SolidBrush(Color.FromArgb(244, 246, 248))) g.FillPolygon(light, [new PointF(6.3f, 15.2f), new PointF(7.2f, 12.2f), new PointF(9.3f, 14.3f)]);
    }

    static void Page(Graphics g, Color colour)
    {
        using var p = new Pen(colour, 1.3f);
        g.DrawPolygon(p, [new PointF(3, 1.5f), new PointF(10, 1.5f), new PointF(13, 4.5f), new PointF(13, 14.5f), new PointF(3, 14.5f)]);
        g.DrawLine(p, 5.5f, 6.5f, 10.5f, 6.5f); g.DrawLine(p, 5.5f, 9, 10.5f, 9); g.DrawLine(p, 5.5f, 11.5f, 8.5f, 11.5f);
    }
}
