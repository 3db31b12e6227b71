using System.Runtime.InteropServices;

namespace Sms.App;

/// The DirectWrite and Direct2D calls of ColorText: the text laid out in a
/// DirectWrite text format, and the COM methods called through their slots
/// in the object's method table.
internal static partial class ColorText
{
    // IUnknown, IDWriteFactory, IDWriteTextFormat and ID2D1RenderTarget slots the other part does not name.
    private const int ReleaseSlot = 2;
    private const int CreateTextFormatSlot = 15;
    private const int CreateTextLayoutSlot = 18;
    private const int CreateEllipsisTrimmingSignSlot = 20;
    private const int SetWordWrappingSlot = 5;
    private const int SetTrimmingSlot = 9;
    private const int DrawTextLayoutSlot = 28;

    private const int DWRITE_WORD_WRAPPING_WRAP = 0, DWRITE_WORD_WRAPPING_NO_WRAP = 1;
    private const int DWRITE_TRIMMING_GRANULARITY_CHARACTER = 1;
    private const int DWRITE_FONT_STRETCH_NORMAL = 5;

    /// <summary>
    /// Lays <paramref name="text"/> out in <paramref name="font"/> at the device's DPI, wrapped to
    /// <paramref name="maxWidth"/> or on one line, cut with an ellipsis where asked. The layout is the
    /// caller's to release.
    /// </summary>
    private static unsafe bool TryLayout(string text, Font font, float dpiY, int maxWidth, bool wrap, bool ellipsis, out nint layout)
    {
        layout = 0;
        nint format = 0, sign = 0;
        try
        {
            // The render target is at 96 DPI and bound to device pixels, so one DIP is one pixel: the
            // font's size in points is turned into pixels at the device's DPI.
            float size = font.SizeInPoints * dpiY / 72f;
            int weight = font.Bold ? 700 : 400, style = font.Italic ? 2 : 0;
            fixed (char* family = font.FontFamily.Name)
            fixed (char* locale = "")
            {
                nint made;
                var createFormat = (delegate* unmanaged[Stdcall]<nint, char*, nint, int, int, int, float, char*, nint*, int>)Slot(_write, CreateTextFormatSlot);
                if (createFormat(_write, family, 0, weight, style, DWRITE_FONT_STRETCH_NORMAL, size, locale, &made) < 0) return false;
                format = made;
            }

            var setWrapping = (delegate* unmanaged[Stdcall]<nint, int, int>)Slot(format, SetWordWrappingSlot);
            setWrapping(format, wrap ? DWRITE_WORD_WRAPPING_WRAP : DWRITE_WORD_WRAPPING_NO_WRAP);
            if (ellipsis)
            {
                nint made;
                var createSign = (delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Slot(_write, CreateEllipsisTrimmingSignSlot);
                if (createSign(_write, format, &made) >= 0)
                {
                    sign = made;
                    var trimming = new Trimming { Granularity = DWRITE_TRIMMING_GRANULARITY_CHARACTER };
                    var setTrimming = (delegate* unmanaged[Stdcall]<nint, Trimming*, nint, int>)Slot(format, SetTrimmingSlot);
                    setTrimming(format, &trimming, sign);
                }
            }

            fixed (char* characters = text)
            {
                nint made;
                var createLayout = (delegate* unmanaged[Stdcall]<nint, char*, uint, nint, float, float, nint*, int>)Slot(_write, CreateTextLayoutSlot);
                // Without a width to wrap to, the layout is as wide as its text wants.
                float width = wrap || ellipsis ? Math.Min(maxWidth, 100_000) : 100_000f;
                if (createLayout(_write, characters, (uint)text.Length, format, width, 100_000f, &made) < 0) return false;
                layout = made;
            }
            return true;
        }
        finally
        {
            // The layout holds what it needs of the format and the sign.
            Release(sign);
            Release(format);
        }
    }

    /// <summary>The method in <paramref name="slot"/> of a COM object's method table.</summary>
    private static unsafe void* Slot(nint self, int slot) => (*(void***)self)[slot];

    private static unsafe int Call(nint self, int slot) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)Slot(self, slot))(self);

    private static unsafe int Call(nint self, int slot, void* a) =>
        ((delegate* unmanaged[Stdcall]<nint, void*, int>)Slot(self, slot))(self, a);

    private static unsafe int Call(nint self, int slot, void* a, void* b) =>
        ((delegate* unmanaged[Stdcall]<nint, void*, void*, int>)Slot(self, slot))(self, a, b);

    private static unsafe int Call(nint self, int slot, nint a, void* b) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, void*, int>)Slot(self, slot))(self, a, b);

    private static unsafe int Call(nint self, int slot, void* a, void* b, void* c) =>
        ((delegate* unmanaged[Stdcall]<nint, void*, void*, void*, int>)Slot(self, slot))(self, a, b, c);

    private static unsafe void CallVoid(nint self, int slot, int a) =>
        ((delegate* unmanaged[Stdcall]<nint, int, void>)Slot(self, slot))(self, a);

    /// <summary>IUnknown::Release; nothing for an object never made.</summary>
    private static unsafe void Release(nint self)
    {
        if (self != 0) ((delegate* unmanaged[Stdcall]<nint, uint>)Slot(self, ReleaseSlot))(self);
    }

    /// <summary>ID2D1RenderTarget::DrawTextLayout: the origin goes by value.</summary>
    private static unsafe void DrawLayout(nint target, PointF2 origin, nint layout, nint brush, int options) =>
        ((delegate* unmanaged[Stdcall]<nint, PointF2, nint, nint, int, void>)Slot(target, DrawTextLayoutSlot))(target, origin, layout, brush, options);
}
