using System.Runtime.InteropServices;

namespace Reg.App;

/// <summary>
/// The rest of <see cref="TextDocument"/>: the RichEdit's native document, reached through
/// EM_GETOLEINTERFACE and called by the slots of its interfaces (ITextDocument, ITextRange, ITextFont,
/// past IUnknown's and IDispatch's seven). Where the box has none (off Windows), the colours go in through
/// the box's own selection, and holding back undo and repainting is left out.
/// </summary>
internal sealed partial class TextDocument
{
    private const int GetOleInterface = 0x0400 + 60;  // EM_GETOLEINTERFACE
    private const int RangeSlot = 24;                 // ITextDocument.Range
    private const int FontSlot = 18;                  // ITextRange.GetFont
    private const int BackColorSlot = 19;             // ITextFont.SetBackColor
    private const int ForeColorSlot = 25;             // ITextFont.SetForeColor
    private const int ItalicSlot = 31;                // ITextFont.SetItalic
    private const int True = -1, False = 0;           // tomTrue, tomFalse

    /// <summary>The box coloured through its selection, where there is no native document.</summary>
    private RichTextBox? _box;
    /// <summary>The editor's font, upright and italic, made once.</summary>
    private static Font? _plain, _italic;

    /// <summary>The document behind the box; null where it cannot be had.</summary>
    public static unsafe TextDocument? Of(RichTextBox box)
    {
        if (!OperatingSystem.IsWindows()) return new TextDocument(0) { _box = box };
        IntPtr ole = 0;
        Ui.SendMessage(box.Handle, GetOleInterface, 0, (IntPtr)(&ole));
        if (ole == 0) return null;
        try { return Marshal.QueryInterface(ole, DocumentId, out IntPtr document) == 0 ? new TextDocument(document) : null; }
        finally { Marshal.Release(ole); }
    }

    /// <summary>
    /// Colours the text from <paramref name="from"/> up to <paramref name="to"/>: a null colour leaves
    /// that one as it is; italic goes with the text colour.
    /// </summary>
    public unsafe void Color(int from, int to, Color? fore, Color? back, bool italic)
    {
        if (_box is { } box)
        {
            // The caret stays where it was.
            int start = box.SelectionStart, length = box.SelectionLength;
            box.Select(from, to - from);
            if (fore is { } text)
            {
                box.SelectionColor = text;
                box.SelectionFont = italic ? _italic ??= new Font(box.Font, FontStyle.Italic) : _plain ??= new Font(box.Font, FontStyle.Regular);
            }
            if (back is { } behind) box.SelectionBackColor = behind;
            box.Select(start, length);
            return;
        }
        IntPtr range = 0, font = 0;
        if (Call(_document, RangeSlot, from, to, &range) != 0) return;
        try
        {
            if (Call(range, FontSlot, &font) != 0) return;
            if (fore is { } text)
            {
                Call(font, ForeColorSlot, Rgb(text));
                Call(font, ItalicSlot, italic ? True : False);
            }
            if (back is { } behind) Call(font, BackColorSlot, Rgb(behind));
        }
        finally
        {
            Release(font);
            Release(range);
        }
    }

    /// <summary>A COLORREF: red in the low byte.</summary>
    private static int Rgb(Color color) => color.R | color.G << 8 | color.B << 16;

    // The calls by slot; a document of 0 (none) does nothing.
    private static unsafe int Call(IntPtr self, int slot, int value) =>
        self == 0 ? 0 : ((delegate* unmanaged[Stdcall]<IntPtr, int, int>)(*(void***)self)[slot])(self, value);

    private static unsafe int Call(IntPtr self, int slot, int value, void* result) =>
        self == 0 ? 0 : ((delegate* unmanaged[Stdcall]<IntPtr, int, void*, int>)(*(void***)self)[slot])(self, value, result);

    private static unsafe int Call(IntPtr self, int slot, int first, int second, IntPtr* result) =>
        self == 0 ? 0 : ((delegate* unmanaged[Stdcall]<IntPtr, int, int, IntPtr*, int>)(*(void***)self)[slot])(self, first, second, result);

    private static unsafe int Call(IntPtr self, int slot, int* result) =>
        self == 0 ? 0 : ((delegate* unmanaged[Stdcall]<IntPtr, int*, int>)(*(void***)self)[slot])(self, result);

    private static unsafe int Call(IntPtr self, int slot, IntPtr* result) =>
        self == 0 ? 0 : ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)(*(void***)self)[slot])(self, result);

    private static void Release(IntPtr self)
    {
        if (self != 0) Marshal.Release(self);
    }
}
