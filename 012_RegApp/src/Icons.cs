/*
 * Builds two image lists: the system's check box glyphs for unchecked, checked and mixed states,
 * and seven hand-drawn icons for keys and values. Both use a 16-pixel base size scaled by Ui.Px
 * for the screen DPI, in 32-bit colour. Make paints each icon through Draw, which turns on
 * anti-aliasing and disposes the Graphics, using the folder, hive or letter painters. The order of
 * Make's Add calls fixes the indexes the constants name.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms.VisualStyles;

namespace Reg.App;

/// <summary>Image lists for the key tree and for check marks.</summary>
internal static class Icons
{
 /// <summary>
 /// Indexes into the list Make returns, in the same order as its seven Add calls.
 /// </summary>
 public const int Folder = 0, FolderOpen = 1, Link = 2, Hive = 3, Text = 4, Binary = 5,
  ValueRemoved = 6;

 /// <summary>The system's own check marks at list size: unchecked, checked and mixed.</summary>
 /// <remarks>
 /// <c>GetGlyphSize</c> is the measured glyph for the state handed to it; the glyph is
 /// centred in each image.
 /// </remarks>
 public static ImageList Checks()
 {
  // At 144 DPI the scale is 1.5, so the images are 24 pixels square.
  int size = Ui.Px(16);
  ImageList list = new ImageList { ImageSize = new Size(size, size), ColorDepth = ColorDepth.Depth32Bit };

  // The array order gives image indexes 0, 1 and 2.
  foreach (CheckBoxState state in new[] { CheckBoxState.UncheckedNormal, CheckBoxState.CheckedNormal,
   CheckBoxState.MixedNormal })
  {
   Bitmap bitmap = new Bitmap(size, size);

   using (Graphics graphics = Graphics.FromImage(bitmap))
   {
    Size glyph = CheckBoxRenderer.GetGlyphSize(graphics, state);
    // Integer division centres the glyph: a 13-pixel glyph in a 24-pixel image starts at 5.
    CheckBoxRenderer.DrawCheckBox(graphics, new Point((size - glyph.Width) / 2, (size - glyph.Height) / 2), state);
   }

   list.Images.Add(bitmap);
  }

  return list;
 }

 public static ImageList Make()
 {
  int size = Ui.Px(16);
  ImageList list = new ImageList { ImageSize = new Size(size, size), ColorDepth = ColorDepth.Depth32Bit };

  list.Images.Add(Draw(size, g => DrawFolder(g, size, open: false, link: false)));
  list.Images.Add(Draw(size, g => DrawFolder(g, size, open: true, link: false)));
  list.Images.Add(Draw(size, g => DrawFolder(g, size, open: false, link: true)));
  list.Images.Add(Draw(size, g => DrawHive(g, size)));
  list.Images.Add(Draw(size, g => DrawLetters(g, size, "ab", Color.FromArgb(192, 57, 43))));
  list.Images.Add(Draw(size, g => DrawLetters(g, size, "01", Color.FromArgb(37, 99, 235))));
  list.Images.Add(Draw(size, g => DrawLetters(g, size, "×", Color.FromArgb(154, 160, 166))));

  return list;
 }

 static Bitmap Draw(int size, Action<Graphics> paint)
 {
  Bitmap bitmap = new Bitmap(size, size);

  using (Graphics g = Graphics.FromImage(bitmap))
  {
   g.SmoothingMode = SmoothingMode.AntiAlias;
   g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
   paint(g);
  }

  return bitmap;
 }

 // A closed folder is a tab over a body; the open one is a body with a lid left lifted.
 // Both keep one outline at every DPI.
 static void DrawFolder(Graphics g, int size, bool open, bool link)
 {
  // Shapes are laid out on a 16-unit grid, so at 24 pixels one unit is 1.5 and a 14-unit width is
  // 21 pixels.
  float unit = size / 16F;

  using (SolidBrush shadow = new SolidBrush(Color.FromArgb(217, 154, 30)))
  using (SolidBrush body = new SolidBrush(open ? Color.FromArgb(247, 211, 107) : Color.FromArgb(242, 194, 75)))
  {
   // The front body is painted over these shadow rectangles, so only the tab and the strip above
   // the body stay darker.
   g.FillRectangle(shadow, 1 * unit, 3 * unit, 6 * unit, 3 * unit);
   g.FillRectangle(shadow, 1 * unit, 4 * unit, 14 * unit, 10 * unit);

   if (open)
    g.FillPolygon(body, [new PointF(3 * unit, 7 * unit), new PointF(16 * unit, 7 * unit),
     new PointF(14 * unit, 14 * unit), new PointF(1 * unit, 14 * unit)]);
   else
    g.FillRectangle(body, 1 * unit, 6 * unit, 14 * unit, 8 * unit);

   // Drawn last so the arrow sits on top of the body, with its head at the upper-right end.
   if (link) using (Pen arrow = new Pen(Color.FromArgb(37, 99, 235), 1.6F * unit) { EndCap = LineCap.ArrowAnchor })
    g.DrawLine(arrow, 4 * unit, 13 * unit, 10 * unit, 8 * unit);
  }
 }

 static void DrawHive(Graphics g, int size)
 {
  float unit = size / 16F;

  using (SolidBrush outline = new SolidBrush(Color.FromArgb(67, 56, 202)))
  using (SolidBrush fill = new SolidBrush(Color.FromArgb(129, 140, 248)))
  {
   g.FillRectangle(outline, 1 * unit, 2 * unit, 14 * unit, 4 * unit);
   g.FillRectangle(fill, 1 * unit, 7 * unit, 14 * unit, 4 * unit);
   g.FillRectangle(outline, 1 * unit, 12 * unit, 14 * unit, 3 * unit);
  }
 }

 static void DrawLetters(Graphics g, int size, string letters, Color color)
 {
  // The size is in pixels, so the letters are half the image height: 8 pixels in a 16-pixel image.
  using (Font font = new Font("Segoe UI", size * 0.5F, FontStyle.Bold, GraphicsUnit.Pixel))
  using (SolidBrush brush = new SolidBrush(color))
  {
   SizeF measured = g.MeasureString(letters, font);
   g.DrawString(letters, font, brush, (size - measured.Width) / 2, (size - measured.Height) / 2);
  }
 }
}
