using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Reg.App;

/// <summary>
/// Just enough of the native ITextDocument behind a RichEdit to colour ranges of its text, with
/// the control's undo recording and repainting held back while the colours go in.
/// </summary>
internal sealed partial class TextDocument : IDisposable
{
    /// <summary>IID_ITextDocument.</summary>
    private static readonly Guid DocumentId = new("8CC497C0-A1DF-11CE-8098-00AA0047BE5D");

    /// <summary>
    /// Passed to a method of the native document to hold back undo recording until the matching
    /// resume.
    /// </summary>
    private const int Suspend = unchecked((int)0xFF676985);   // tomSuspend
    private const int Resume = unchecked((int)0xFF676986);    // tomResume
    private const int AutoColor = unchecked((int)0xFF676983); // tomAutoColor

    private IntPtr _document;

    private TextDocument(IntPtr document) { _document = document; }

    /// <summary>Suspend undo recording and freeze the display until End.</summary>
    public unsafe void Begin()
    {
        // Undo recording is held back first and the display frozen second; End undoes them in the
        // reverse order.
        Call(_document, 22, Suspend, null);
        int count;
        Call(_document, 18, &count);
    }

    public unsafe void End()
    {
        int count;
        // The display is unfrozen before undo recording resumes, the reverse of Begin.
        Call(_document, 19, &count);
        Call(_document, 22, Resume, null);
    }

    /// <summary>
    /// The pointer is zeroed after release so it is not used again.
    /// </summary>
    public void Dispose() { Release(_document); _document = 0; }
}
