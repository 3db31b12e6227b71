/*
 * Measures and draws text so colour emoji keep their font colours, using a Direct2D factory, a
 * DirectWrite factory and a DC render target that Ready creates lazily and keeps in static fields.
 * Measure and Draw each call Ready and then TryLayout to build a text layout, and fall back to
 * TextRenderer with the same Flags when either fails. Draw borrows the Graphics' device context,
 * binds the shared render target to it and draws the layout with a solid brush. Once any factory
 * step fails, _failed stays set and every later call takes the GDI path.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Sms.App;

/// Text drawn in full colour: emoji in the colours the Segoe UI Emoji font
/// gives them, which ordinary text drawing leaves black.
/// DirectWrite lays the text out and Direct2D draws it, with colour fonts
/// enabled, through a DC render target bound to the Graphics' device context.
/// Where the factories are unavailable every call falls back to ordinary GDI
/// text drawing, so emoji there are black rather than missing and nothing
/// throws.
internal static partial class ColorText
{
    /// <param name="wrap">false lays the text out on one line whatever its
    /// width; true wraps it to maxWidth.</param>
    public static unsafe Size Measure(Graphics graphics, string text, Font font,
        int maxWidth = int.MaxValue, bool wrap = true)
    {
        // Ellipsis stays off when measuring so the full text width is reported.
        if (!Ready() || !TryLayout(text, font, graphics.DpiY, maxWidth, wrap, ellipsis: false, out nint layout))
            return Fallback(graphics, text, font, maxWidth, wrap);
        try
        {
            TextMetrics metrics;
            if (Call(layout, VTable.GetMetrics, &metrics) < 0)
                return Fallback(graphics, text, font, maxWidth, wrap);
            // Trailing spaces count, and the width gets one extra pixel after rounding up: a width
            // of 41.2 and height of 17.6 give a Size of 43 by 18.
            return new Size((int)Math.Ceiling(metrics.WidthIncludingTrailingWhitespace) + 1,
                            (int)Math.Ceiling(metrics.Height));
        }
        finally { Release(layout); }
    }

    public static unsafe void Draw(Graphics graphics, string text, Font font,
        Rectangle area, Color color, bool wrap = true)
    {
        // An empty area or empty text draws nothing on either path.
        if (area.Width <= 0 || area.Height <= 0 || text.Length == 0) return;
        // Single-line text gets an ellipsis, which mirrors the EndEllipsis flag the fallback uses
        // for the same case.
        if (!Ready() || !TryLayout(text, font, graphics.DpiY, area.Width, wrap, ellipsis: !wrap, out nint layout))
        {
            DrawFallback(graphics, text, font, area, color, wrap);
            return;
        }
        bool drawn = false;
        // The Graphics cannot be drawn on while its DC is held, so ReleaseHdc runs in the finally
        // block and DrawFallback is called only after it.
        nint hdc = graphics.GetHdc();
        try
        {
            // BindDC maps this rectangle's top-left to the target's origin, which is why the
            // layout is drawn at 0,0.
            var rect = new RectInt { Left = area.Left, Top = area.Top, Right = area.Right, Bottom = area.Bottom };
            if (Call(_target, VTable.BindDC, hdc, &rect) >= 0)
            {
                Call(_target, VTable.BeginDraw);
                CallVoid(_target, VTable.SetTextAntialiasMode, D2D1_TEXT_ANTIALIAS_MODE_GRAYSCALE);
                // Turns 0–255 channels into 0–1 floats: for example, 255, 128, 0 becomes 1, 0.502,
                // 0.
                var brushColor = new ColorF { R = color.R / 255f, G = color.G / 255f, B = color.B / 255f, A = color.A / 255f };
                nint brush = 0;
                if (Call(_target, VTable.CreateSolidColorBrush, &brushColor, null, &brush) >= 0)
                {
                    // DRAW_TEXT_OPTIONS_ENABLE_COLOR_FONT: without it the layers are skipped.
                    DrawLayout(_target, new PointF2 { X = 0f, Y = 0f }, layout, brush,
                        D2D1_DRAW_TEXT_OPTIONS_CLIP | D2D1_DRAW_TEXT_OPTIONS_ENABLE_COLOR_FONT);
                    // A new brush is created and released on each draw.
                    Release(brush);
                }
                ulong tag1, tag2;
                int end = Call(_target, VTable.EndDraw, &tag1, &tag2);
                // Only a successful EndDraw counts as drawn. A failed BindDC or EndDraw leaves
                // drawn false and sends the text to GDI.
                drawn = end >= 0;
                // Releasing and zeroing the shared target makes the next Ready build a new one.
                // This call still falls back, because end is negative.
                if (end == D2DERR_RECREATE_TARGET) { Release(_target); _target = 0; }
            }
        }
        finally
        {
            graphics.ReleaseHdc(hdc);
            Release(layout);
        }
        if (!drawn) DrawFallback(graphics, text, font, area, color, wrap);
    }

    /// <summary>
    /// NoPrefix keeps '&amp;' literal. Wrapped text breaks at words, and single-line text is cut
    /// with an ellipsis.
    /// </summary>
    private static TextFormatFlags Flags(bool wrap)
        => wrap
            ? TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl
            : TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;

    /// <summary>
    /// Height is unbounded, so only maxWidth limits the measured text.
    /// </summary>
    private static Size Fallback(Graphics graphics, string text, Font font, int maxWidth, bool wrap)
        => TextRenderer.MeasureText(graphics, text, font, new Size(maxWidth, int.MaxValue), Flags(wrap));

    private static void DrawFallback(Graphics graphics, string text, Font font, Rectangle area, Color color, bool wrap)
        => TextRenderer.DrawText(graphics, text, font, area, color, Flags(wrap));

    // ---- factories ----

    private static readonly Guid FactoryId = new("06152247-6f50-465a-9245-118bfd3b6007");
    private static readonly Guid WriteFactoryId = new("b859ee5a-d838-4b5b-a2e8-1adc7d93db48");

    [DllImport("d2d1.dll", ExactSpelling = true)]
    private static extern unsafe int D2D1CreateFactory(int type, Guid* id, void* options, nint* factory);
    [DllImport("dwrite.dll", ExactSpelling = true)]
    private static extern unsafe int DWriteCreateFactory(int type, Guid* id, nint* factory);

    /// <summary>
    /// COM interface pointers. Zero means not created yet, and _target goes back to zero when the
    /// device asks for a new target.
    /// </summary>
    private static nint _d2d, _write, _target;
    private static bool _failed;

    /// <summary>
    /// Creates each missing object in turn. A negative HRESULT or a missing DLL, entry point or
    /// native fault sets _failed for good, and the objects already created are kept.
    /// </summary>
    private static unsafe bool Ready()
    {
        if (_failed) return false;
        try
        {
            if (_d2d == 0)
            {
                var id = FactoryId;
                nint factory;
                if (D2D1CreateFactory(0, &id, null, &factory) < 0) { _failed = true; return false; }
                _d2d = factory;
            }
            if (_write == 0)
            {
                var id = WriteFactoryId;
                nint factory;
                if (DWriteCreateFactory(0, &id, &factory) < 0) { _failed = true; return false; }
                _write = factory;
            }
            if (_target == 0)
            {
                // Fixing DPI at 96 makes one Direct2D unit equal one pixel of the bound DC.
                var properties = new RenderTargetProperties
                {
                    Type = D2D1_RENDER_TARGET_TYPE_DEFAULT,
                    Format = DXGI_FORMAT_B8G8R8A8_UNORM,
                    AlphaMode = D2D1_ALPHA_MODE_PREMULTIPLIED,
                    DpiX = 96, DpiY = 96, Usage = D2D1_RENDER_TARGET_USAGE_GDI_COMPATIBLE,
                };
                nint target;
                if (Call(_d2d, VTable.CreateDCRenderTarget, &properties, &target) < 0)
                {
                    _failed = true;
                    return false;
                }
                _target = target;
            }
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or SEHException)
        {
            _failed = true;
            return false;
        }
    }

    // ---- method table slots ----

    private static class VTable
    {
        /// <summary>
        /// Slot indices into the COM method tables, passed to Call. Each must match the interface's
        /// declaration order, or a different method is called.
        /// </summary>
        public const int CreateSolidColorBrush = 8;
        public const int CreateDCRenderTarget = 16;
        public const int SetTextAntialiasMode = 34;
        public const int BeginDraw = 48;
        public const int EndDraw = 49;
        public const int BindDC = 57;
        public const int GetMetrics = 60;
    }

    // ---- constants and structures ----

    private const int D2D1_RENDER_TARGET_TYPE_DEFAULT = 0;
    private const int DXGI_FORMAT_B8G8R8A8_UNORM = 87;
    private const int D2D1_ALPHA_MODE_PREMULTIPLIED = 1;
    private const int D2D1_RENDER_TARGET_USAGE_GDI_COMPATIBLE = 2;
    private const int D2D1_TEXT_ANTIALIAS_MODE_GRAYSCALE = 2;
    private const int D2D1_DRAW_TEXT_OPTIONS_CLIP = 2;
    private const int D2D1_DRAW_TEXT_OPTIONS_ENABLE_COLOR_FONT = 4;
    /// <summary>
    /// A signed HRESULT that EndDraw returns when the render target must be recreated.
    /// </summary>
    private const int D2DERR_RECREATE_TARGET = -2003238900;

    [StructLayout(LayoutKind.Sequential)]
    private struct RenderTargetProperties
    {
        /// <summary>
        /// Field order and sizes must match the native structure. MinLevel keeps its default.
        /// </summary>
        public int Type, Format, AlphaMode;
        public float DpiX, DpiY;
        public int Usage, MinLevel;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RectInt { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct ColorF { public float R, G, B, A; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PointF2 { public float X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TextMetrics
    {
        /// <summary>
        /// GetMetrics writes this whole structure, so its layout must match the native one,
        /// although Measure reads only two fields.
        /// </summary>
        public float Left, Top, Width, WidthIncludingTrailingWhitespace, Height, LayoutWidth, LayoutHeight;
        public uint MaxBidiReorderingDepth, LineCount;
    }

    /// <summary>
    /// Sequential layout keeps the field order native code expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Trimming { public int Granularity; public uint Delimiter, DelimiterCount; }
}
