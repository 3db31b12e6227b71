/*
 * Emulates a VT-style terminal over a fixed grid of lines. Write decodes UTF-8 bytes incrementally
 * and passes each code point to a DEC-style parser state machine (Feed). The dispatch methods turn
 * control characters and ESC, CSI and OSC sequences into cursor moves, erases, scrolls, mode
 * changes and cell writes on whichever of the two screens is active. Lines that leave the top of
 * the primary screen go into a Scrollback, and GetLine, GetText and Find address the scrollback
 * followed by the screen as one absolute range. Visible changes call Touch or TouchAll, which bump
 * Revision and widen a dirty row range that a renderer drains with TakeDirty. Answers to host
 * queries leave synchronously through the Output event.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;

namespace Remote.Terminal;

/// <summary>
/// A console/VT100 terminal emulator.
/// </summary>
/// <remarks>
/// Feed it the server's byte stream with <see cref="Write(ReadOnlySpan{byte})"/>; answers to the
/// host's queries come out on <see cref="Output"/>. The parser is a byte-wise DEC state machine,
/// so sequences may be split across calls without loss.
///
/// Scrolled lines are reused in place.
///
/// `TerminalEmulator` is not thread safe.
/// </remarks>
public sealed partial class TerminalEmulator
{
    /// <summary>
    /// Scrollback line count used when the constructor is given no limit.
    /// </summary>
    public const int DefaultScrollbackLimit = 10_000;

    /// <summary>
    /// Every requested size is clamped to these bounds in the constructor and in Resize; for
    /// example, a request for 1 column gives 2, and a request for 5000 rows gives 1000.
    /// </summary>
    private const int MinColumns = 2;
    private const int MinRows = 1;
    private const int MaxColumns = 2000;
    private const int MaxRows = 1000;

    /// <summary>
    /// Sent verbatim through Send: the primary string answers ESC Z and CSI c (or CSI 0 c), and the
    /// secondary string answers CSI &gt; c.
    /// </summary>
    private const string PrimaryDeviceAttributes = "\x1b[?62;1;6;22c";
    private const string SecondaryDeviceAttributes = "\x1b[>1;10;0c";

    /// <summary>
    /// The set designated into each of G0-G3. Print translates through it only code points below
    /// 0x7F.
    /// </summary>
    private enum Charset : byte { Ascii, DecSpecialGraphics, UnitedKingdom }
    /// <summary>
    /// The state survives between Write calls, so a sequence split across buffers resumes where it
    /// stopped. IgnoreString is left only through ESC or CAN/SUB, which Feed checks before it
    /// switches on the state.
    /// </summary>
    private enum ParserState : byte { Ground, Escape, EscapeIntermediate, CsiEntry, CsiParam, CsiIntermediate, CsiIgnore, OscString, IgnoreString }

    /// <summary>
    /// One snapshot per screen, filled by SaveCursor and read back by RestoreCursor. A default
    /// (never saved) snapshot restores row 0, column 0, no flags, default colours and ASCII in
    /// every G set.
    /// </summary>
    private struct SavedCursor
    {
        public bool Valid;
        public int Row, Column;
        public bool PendingWrap;
        public bool OriginMode;
        public CellFlags Flags;
        public TerminalColor Foreground, Background;
        public Charset G0, G1, G2, G3;
        public int Gl;
    }

    // --- Screen ---------------------------------------------------------

    private int _columns;
    /// <summary>
    /// Always within MinRows..MaxRows; _columns is likewise within MinColumns..MaxColumns.
    /// </summary>
    private int _rows;
    /// <summary>
    /// Each screen always holds exactly _rows lines, and Resize replaces both arrays together. Line
    /// objects are rotated within an array by scrolling rather than allocated anew.
    /// </summary>
    private TerminalLine[] _primary;
    private TerminalLine[] _alternate;
    /// <summary>Either <see cref="_primary"/> or <see cref="_alternate"/>; always <see cref="_rows"/> long.</summary>
    private TerminalLine[] _screen;
    /// <summary>
    /// True while _screen refers to _alternate; SwitchScreen keeps the two in step.
    /// </summary>
    private bool _alternateActive;
    /// <summary>
    /// Receives lines pushed off the top of the primary screen, by ScrollUp when the region starts
    /// at row 0 and by a shrinking Resize.
    /// </summary>
    private readonly Scrollback _scrollback;
    /// <summary>
    /// Running total, added to from Push results, SetLimit, Clear and Resize, of lines the
    /// scrollback no longer holds.
    /// </summary>
    private long _scrollbackDropped;

    // --- Cursor ---------------------------------------------------------

    private int _row;
    /// <summary>
    /// Zero-based cursor on the active screen. The column stays at most _columns - 1 even after a
    /// character lands in the last column; _pendingWrap records that case instead.
    /// </summary>
    private int _column;
    /// <summary>
    /// The cursor sits one past the right edge and the next printable character wraps first.
    /// Kept separate so that the column stays inside the line.
    /// </summary>
    private bool _pendingWrap;
    /// <summary>
    /// The current rendition. Put stamps it on every cell it writes, and Blank takes only
    /// _background from it for erased cells.
    /// </summary>
    private CellFlags _flags;
    private TerminalColor _foreground;
    private TerminalColor _background;
    /// <summary>
    /// The G0-G3 designations. _gl selects the set for normal printing (SI, SO, LS2, LS3);
    /// _singleShift selects one for the next printed character only.
    /// </summary>
    private readonly Charset[] _charsets = new Charset[4];
    /// <summary>
    /// Index into _charsets, from 0 to 3.
    /// </summary>
    private int _gl;
    /// <summary>
    /// -1 means no single shift is pending. Print consumes it on the first character below 0x7F.
    /// </summary>
    private int _singleShift = -1;
    /// <summary>
    /// Separate slots, so that DECSC on the alternate screen leaves the primary's saved cursor
    /// alone.
    /// </summary>
    private SavedCursor _savedPrimary;
    private SavedCursor _savedAlternate;
    /// <summary>
    /// The primary cursor row at the moment the alternate screen was entered. Resize uses it to
    /// decide which primary rows sit above the cursor.
    /// </summary>
    private int _primaryRowAtSwitch;

    // --- Modes ----------------------------------------------------------

    private int _scrollTop;
    /// <summary>
    /// Inclusive, zero-based scroll margins with _scrollTop &lt;= _scrollBottom &lt;= _rows - 1.
    /// Index, ReverseIndex, CursorUp/Down, IL/DL and origin mode all work relative to them.
    /// </summary>
    private int _scrollBottom;
    private bool _autoWrap = true;
    private bool _originMode;
    private bool _insertMode;
    private bool _cursorVisible = true;
    private bool _newLineMode;
    /// <summary>
    /// One flag per column; true marks a tab stop. ResetTabStops sets every eighth column except
    /// column 0.
    /// </summary>
    private bool[] _tabStops;

    /// <summary>
    /// Set only by DECSCUSR (SetCursorStyle) and by Reset.
    /// </summary>
    private CursorShape _cursorShape;
    private bool _cursorBlink = true;
    private bool _applicationCursorKeys;
    private bool _applicationKeypad;
    private bool _bracketedPaste;
    private MouseTracking _mouseTracking;
    private MouseEncoding _mouseEncoding;
    private bool _focusReporting;
    private bool _alternateScroll;
    /// <summary>
    /// The last OSC 0/2 title, at most MaxTitleLength UTF-16 units. Reset does not clear it.
    /// </summary>
    private string _title = "";
    private bool _reverseVideo;
    /// <summary>
    /// The code point Put last wrote, after charset translation, for REP (CSI b). It is -1
    /// initially and after Reset; combining characters do not change it.
    /// </summary>
    private int _lastPrinted = -1;
    /// <summary>
    /// Non-negative while the last action was a successful print. A combining character that
    /// follows mutates the previously printed cell in place.
    /// </summary>
    private int _markRow = -1;
    /// <summary>
    /// The column of the cell a following zero-width character attaches to. It is valid only while
    /// _markRow &gt;= 0.
    /// </summary>
    private int _markColumn;

    // --- Dirty tracking -------------------------------------------------

    private long _revision;
    /// <summary>
    /// The dirty range is the smallest and largest screen row touched; it is empty while _dirtyLast
    /// &lt; 0. _dirtyAll overrides it when lines shifted or the whole view changed.
    /// </summary>
    private int _dirtyFirst = int.MaxValue;
    private int _dirtyLast = -1;
    private bool _dirtyAll;

    // --- Parser ---------------------------------------------------------

    private ParserState _state;
    /// <summary>
    /// UTF-8 decoder state. _utf8Need counts the continuation bytes still expected, _utf8Value
    /// accumulates the bits, and _utf8Lower/_utf8Upper bound the next acceptable byte. After some
    /// lead bytes the bounds are narrower than 0x80-0xBF.
    /// </summary>
    private int _utf8Need;
    private int _utf8Value;
    private byte _utf8Lower;
    private byte _utf8Upper;

    /// <summary>
    /// Parameters beyond the first 32 of one CSI are dropped by CloseParam.
    /// </summary>
    private const int MaxParams = 32;
    /// <summary>
    /// Values of the current CSI's parameters; an omitted parameter is stored as -1. _subParams[i]
    /// is true when parameter i was introduced by ':' rather than ';'.
    /// </summary>
    private readonly int[] _params = new int[MaxParams];
    private readonly bool[] _subParams = new bool[MaxParams];
    /// <summary>
    /// _paramValue holds the digits being read, or -1 if none yet. _paramSeen records that any
    /// digit or separator arrived, so DispatchCsi knows to close the final parameter. _prefix holds
    /// a private marker &lt; = &gt; ? seen right after CSI, or 0.
    /// </summary>
    private int _paramCount;
    private int _paramValue;
    private bool _paramIsSub;
    private bool _paramSeen;
    private int _prefix;
    /// <summary>
    /// Only the last intermediate byte is kept. The count lets dispatch ignore sequences with more
    /// than one.
    /// </summary>
    private int _intermediate;
    private int _intermediateCount;

    /// <summary>Characters past this length are dropped from an OSC payload.</summary>
    private const int MaxOscLength = 4096;
    /// <summary>
    /// OSC 0/2 titles are cut to this many UTF-16 units.
    /// </summary>
    private const int MaxTitleLength = 1024;
    /// <summary>
    /// Holds the OSC payload between ESC ] and its terminator. ESC ] clears it and DispatchOsc
    /// empties it.
    /// </summary>
    private readonly StringBuilder _osc = new();

    /// <summary>
    /// Sizes are clamped, both screens are allocated blank, the cursor is homed, the scroll region
    /// covers the full screen and tab stops are set every 8 columns. scrollbackLimit is passed to
    /// Scrollback unchanged.
    /// </summary>
    public TerminalEmulator(int columns = 80, int rows = 24, int scrollbackLimit = DefaultScrollbackLimit)
    {
        _columns = Math.Clamp(columns, MinColumns, MaxColumns);
        _rows = Math.Clamp(rows, MinRows, MaxRows);
        _scrollback = new Scrollback(scrollbackLimit);
        _primary = NewScreen(_columns, _rows);
        _alternate = NewScreen(_columns, _rows);
        _screen = _primary;
        _scrollBottom = _rows - 1;
        _tabStops = new bool[_columns];
        ResetTabStops(0);
    }

    // --- Metrics --------------------------------------------------------

    public int Columns => _columns;

    public int Rows => _rows;

    public int ScrollbackLimit
    {
        get => _scrollback.Limit;
        set
        {
            // Lowering the limit can trim held lines. The count SetLimit returns is added to
            // ScrollbackDropped, and because GetLine numbers the scrollback first, every absolute
            // index moves, so the whole view is marked dirty.
            int dropped = _scrollback.SetLimit(value);
            if (dropped > 0)
            {
                _scrollbackDropped += dropped;
                TouchAll();
            }
        }
    }

    /// <summary>Answers to the host's queries. Feed them to the transport.</summary>
    public event Action<byte[]>? Output;

    /// <summary>BEL was received.</summary>
    public event Action? Bell;

    /// <summary>The window title changed (OSC 0/2).</summary>
    public event Action<string>? TitleChanged;

    /// <summary>
    /// Changes only through DispatchOsc, which raises TitleChanged just when the text differs.
    /// </summary>
    public string Title => _title;

    // --- Rendering surface ----------------------------------------------

    /// <summary>Lines in the scrollback; <see cref="GetLine"/> indexes them first, then the current screen.</summary>
    public int ScrollbackCount => _scrollback.Count;

    /// <summary>
    /// For a fresh 80x24 emulator this is 24; each line pushed into scrollback adds one until the
    /// limit starts dropping lines.
    /// </summary>
    public int LineCount => _scrollback.Count + _rows;

    /// <summary>Total lines discarded from the scrollback.</summary>
    public long ScrollbackDropped => _scrollbackDropped;

    public TerminalLine GetLine(int index)
    {
        // A single unsigned compare rejects negative and too-large indices. With 100 scrollback
        // lines and 24 rows, index 100 is screen row 0, 123 is row 23, and 124 throws. The screen
        // part is whichever screen is active.
        int saved = _scrollback.Count;
        if ((uint)index >= (uint)(saved + _rows)) throw new ArgumentOutOfRangeException(nameof(index));
        return index < saved ? _scrollback[index] : _screen[index - saved];
    }

    public int CursorRow => _row;

    public int CursorColumn => _column;

    public bool CursorVisible => _cursorVisible;

    public CursorShape CursorShape => _cursorShape;

    public bool CursorBlink => _cursorBlink;

    public bool ApplicationCursorKeys => _applicationCursorKeys;

    public bool ApplicationKeypad => _applicationKeypad;

    public bool BracketedPaste => _bracketedPaste;

    public MouseTracking MouseTracking => _mouseTracking;

    public MouseEncoding MouseEncoding => _mouseEncoding;

    public bool FocusReporting => _focusReporting;

    public bool AlternateScroll => _alternateScroll;

    /// <summary>
    /// The application is on the alternate screen. The alternate screen never contributes to
    /// the scrollback.
    /// </summary>
    public bool AlternateScreenActive => _alternateActive;

    public bool ReverseVideo => _reverseVideo;

    // --- Emulator policy ------------------------------------------------

    /// <summary>
    /// Writes bytes sent to the remote onto the local screen through <see cref="EchoLocal"/>,
    /// for hosts that do not echo input themselves.
    /// </summary>
    public bool LocalEcho { get; set; }

    public bool AutoWrap
    {
        get => _autoWrap;
        set
        {
            _autoWrap = value;
            // Leaving auto-wrap also cancels a pending wrap, so a cursor parked at the right edge
            // overwrites the last column instead of wrapping.
            if (!value) _pendingWrap = false;
        }
    }

    /// <summary>
    /// LNM: when set, LineFeed also returns to column 0. SetAnsiMode 20 writes the same field.
    /// </summary>
    public bool NewLineMode { get => _newLineMode; set => _newLineMode = value; }

    public void ClearScrollback()
    {
        // Whole-view dirtiness and the dropped total change only if something was actually
        // removed.
        int dropped = _scrollback.Clear();
        if (dropped == 0) return;
        _scrollbackDropped += dropped;
        TouchAll();
    }

    public void Reset()
    {
        // RIS: the parser returns to Ground and a half-decoded UTF-8 character is discarded. Both
        // screens are blanked with default cells, the primary screen is selected, the cursor goes
        // home and the modes and tab stops are restored. Scrollback and title are kept.
        _state = ParserState.Ground;
        _utf8Need = 0;
        _alternateActive = false;
        _screen = _primary;

        // A default cell, unlike Blank, so the erase ignores the current background.
        Cell blank = default;
        foreach (var line in _primary) line.Clear(blank);
        foreach (var line in _alternate) line.Clear(blank);

        _row = 0;
        _column = 0;
        _savedPrimary = default;
        _savedAlternate = default;
        _primaryRowAtSwitch = 0;

        _autoWrap = true;
        _newLineMode = false;
        _cursorShape = CursorShape.Block;
        _cursorBlink = true;
        _mouseTracking = MouseTracking.None;
        _mouseEncoding = MouseEncoding.Default;
        _focusReporting = false;
        _alternateScroll = false;
        _bracketedPaste = false;
        _reverseVideo = false;
        _lastPrinted = -1;
        ResetTabStops(0);
        // SoftReset runs last so it also resets the margins, rendition and charsets against the
        // size set above.
        SoftReset();
        TouchAll();
    }

    /// <summary>DECSTR: keeps the screen, scrollback and history, resets modal state.</summary>
    private void SoftReset()
    {
        // DECSTR: the cursor position, screen contents and the modes Reset handles itself are left
        // alone. Only the cursor row is touched, so a change in cursor visibility gets drawn.
        _cursorVisible = true;
        _originMode = false;
        _insertMode = false;
        _pendingWrap = false;
        _applicationCursorKeys = false;
        _applicationKeypad = false;
        _scrollTop = 0;
        // The margins return to the full screen for the current size.
        _scrollBottom = _rows - 1;
        _flags = 0;
        _foreground = _background = default;
        Array.Clear(_charsets);
        _gl = 0;
        _singleShift = -1;
        _savedPrimary = default;
        _savedAlternate = default;
        _markRow = -1;
        Touch(_row);
    }

    /// <summary>
    /// Resizes both screens. A shrink drops blank rows below the cursor first and then moves
    /// rows above the cursor out of the screen, so the line the cursor is on stays in view.
    /// </summary>
    public void Resize(int columns, int rows)
    {
        // Both screens are resized even when one is inactive. When nothing changes after clamping,
        // the method returns before any state is touched.
        columns = Math.Clamp(columns, MinColumns, MaxColumns);
        rows = Math.Clamp(rows, MinRows, MaxRows);
        if (columns == _columns && rows == _rows) return;

        // The primary cursor row is the remembered one while the alternate screen is up. The
        // inactive alternate screen has no meaningful cursor, so 0 makes it lose rows only from
        // the bottom.
        int cursorRowInPrimary = _alternateActive ? _primaryRowAtSwitch : _row;
        int cursorRowInAlternate = _alternateActive ? _row : 0;
        // Only the primary screen's top rows go to scrollback (keep: true); rows removed from the
        // alternate screen are discarded.
        int removedPrimary = ResizeScreen(ref _primary, columns, rows, cursorRowInPrimary, keep: true);
        int removedAlternate = ResizeScreen(ref _alternate, columns, rows, cursorRowInAlternate, keep: false);

        if (columns != _columns)
        {
            var stops = new bool[columns];
            // Existing stops are kept. For example, widening from 80 to 100 copies stops 0-79,
            // then ResetTabStops(80) adds stops at 80, 88 and 96. Narrowing simply truncates.
            Array.Copy(_tabStops, stops, Math.Min(columns, _columns));
            int previous = _columns;
            _tabStops = stops;
            if (columns > previous) ResetTabStops(previous);
        }

        // These must be updated before ClampSaved and the margin reset below, which bound against
        // _rows and _columns.
        _columns = columns;
        _rows = rows;
        _screen = _alternateActive ? _alternate : _primary;
        // The cursor moves up by the rows removed above it on its own screen. For example,
        // shrinking 24 rows to 20 with the cursor on row 22 and row 23 blank removes one blank row
        // and three top rows, so the cursor lands on row 19.
        _row = Math.Clamp(_row - (_alternateActive ? removedAlternate : removedPrimary), 0, rows - 1);
        _column = Math.Min(_column, columns - 1);
        _pendingWrap = false;
        // Shifted like the primary cursor, so a later return from the alternate screen still lines
        // up.
        _primaryRowAtSwitch = Math.Clamp(_primaryRowAtSwitch - removedPrimary, 0, rows - 1);

        ClampSaved(ref _savedPrimary, removedPrimary);
        ClampSaved(ref _savedAlternate, removedAlternate);

        _scrollTop = 0;
        _scrollBottom = rows - 1;
        // The combining-mark target may have moved or vanished, so it is dropped.
        _markRow = -1;
        TouchAll();
    }

    /// <summary>Returns the number of rows removed from the top of the screen.</summary>
    private int ResizeScreen(ref TerminalLine[] lines, int columns, int rows, int cursorRow, bool keep)
    {
        // Line objects are reused: surviving rows are copied by reference into the new array, and
        // each is then resized in place to the new width.
        var old = lines;
        var next = new TerminalLine[rows];
        int removed = 0;

        if (rows < old.Length)
        {
            int excess = old.Length - rows;

            // Blank lines below the cursor are the first to go, then lines above the cursor
            // (kept in the scrollback for the primary screen), and only then lines below it.
            int below = old.Length - 1;
            // Trims blank rows from the bottom up. It stops at the first non-blank row or at the
            // cursor row, whichever comes first.
            while (excess > 0 && below > cursorRow && old[below].ContentLength == 0) { excess--; below--; }

            // Top removal is capped at cursorRow, so the cursor line always survives. Math.Max
            // guards a negative row.
            removed = Math.Min(excess, Math.Max(cursorRow, 0));
            if (keep)
            {
                // Each removed top line is pushed in order. Any count Push returns is added to the
                // dropped total.
                for (int r = 0; r < removed; r++) _scrollbackDropped += _scrollback.Push(old[r].Detach());
            }

            // The rows from removed onward are kept. Any excess left after trimming blanks and top
            // rows falls off the bottom.
            Array.Copy(old, removed, next, 0, rows);
        }
        else
        {
            // On growth the old rows keep their positions and new blank lines are appended below
            // them; nothing is pulled back from scrollback.
            Array.Copy(old, next, old.Length);
            for (int r = old.Length; r < rows; r++) next[r] = new TerminalLine(columns);
        }

        foreach (var line in next) line.Resize(columns);
        lines = next;
        return removed;
    }

    /// <summary>
    /// Shifts a saved cursor with its screen, clamps it to the new size and clears its pending
    /// wrap.
    /// </summary>
    private void ClampSaved(ref SavedCursor saved, int shift)
    {
        saved.Row = Math.Clamp(saved.Row - shift, 0, _rows - 1);
        saved.Column = Math.Min(saved.Column, _columns - 1);
        saved.PendingWrap = false;
    }

    /// <summary>
    /// Allocates rows new lines of the given width.
    /// </summary>
    private static TerminalLine[] NewScreen(int columns, int rows)
    {
        var screen = new TerminalLine[rows];
        for (int r = 0; r < rows; r++) screen[r] = new TerminalLine(columns);
        return screen;
    }

    // --- Dirty tracking -------------------------------------------------

    public long Revision => _revision;

    /// <summary>
    /// Returns the union of screen rows changed since the last call, in screen coordinates
    /// (scrollback excluded). <paramref name="scrolled"/> means every line shifted and the
    /// whole screen should be redrawn.
    /// </summary>
    public bool TakeDirty(out int firstRow, out int lastRow, out bool scrolled)
    {
        // `scrolled` reports a whole-view change, which a renderer should answer with a full
        // redraw. Otherwise the touched range is clamped to the current rows. With nothing
        // touched, the method returns false with both rows at -1 and leaves the state unchanged.
        scrolled = _dirtyAll;
        if (_dirtyAll)
        {
            firstRow = 0;
            lastRow = _rows - 1;
        }
        else if (_dirtyLast >= 0)
        {
            firstRow = Math.Clamp(_dirtyFirst, 0, _rows - 1);
            lastRow = Math.Clamp(_dirtyLast, 0, _rows - 1);
        }
        else
        {
            firstRow = lastRow = -1;
            return false;
        }

        // Draining resets the range, so each change is reported once.
        _dirtyFirst = int.MaxValue;
        _dirtyLast = -1;
        _dirtyAll = false;
        return true;
    }

    /// <summary>
    /// Rows are screen coordinates. Every call increments Revision, even when the range does not
    /// widen.
    /// </summary>
    private void Touch(int row) { if (row < _dirtyFirst) _dirtyFirst = row; if (row > _dirtyLast) _dirtyLast = row; _revision++; }

    private void Touch(int firstRow, int lastRow) { if (firstRow < _dirtyFirst) _dirtyFirst = firstRow; if (lastRow > _dirtyLast) _dirtyLast = lastRow; _revision++; }

    private void TouchAll() { _dirtyAll = true; _revision++; }

    /// <summary>
    /// Answers are built only from ASCII text, digits and ESC. Handlers run synchronously in the
    /// middle of Write.
    /// </summary>
    private void Send(string answer) => Output?.Invoke(Encoding.ASCII.GetBytes(answer));

    // --- Input ----------------------------------------------------------

    /// <summary>Feeds raw bytes from the transport.</summary>
    public void Write(ReadOnlySpan<byte> data)
    {
        // The cursor and its visibility are snapshotted so that, at the end, both the old and the
        // new cursor rows can be marked for redraw.
        int cursorRow = _row, cursorColumn = _column;
        bool cursorVisible = _cursorVisible;

        int i = 0;
        while (i < data.Length)
        {
            // Fast path: a run of printable ASCII in the ground state is printed in one go.
            if (_state == ParserState.Ground && _utf8Need == 0)
            {
                // The unsigned compare accepts exactly 0x20-0x7E. DEL, C0 controls, ESC and every
                // byte of 0x80 or above end the run. After the run, `continue` re-tests the state,
                // since the stopping byte may start a sequence.
                int runStart = i;
                while (i < data.Length && (uint)(data[i] - 0x20) < 0x5F) i++;
                if (i > runStart)
                {
                    PrintAscii(data[runStart..i]);
                    continue;
                }
            }

            byte b = data[i++];

            if (_utf8Need > 0)
            {
                // An accepted continuation adds six bits. For example, E2 82 AC starts at 0x02,
                // becomes 0x82 and then 0x20AC. After the first continuation the bounds widen back
                // to 0x80-0xBF.
                if (b >= _utf8Lower && b <= _utf8Upper)
                {
                    _utf8Value = (_utf8Value << 6) | (b & 0x3F);
                    _utf8Lower = 0x80;
                    _utf8Upper = 0xBF;
                    if (--_utf8Need > 0) continue;
                    Feed(_utf8Value);
                    continue;
                }

                // Broken sequence: report one replacement for it and reprocess the offending byte.
                _utf8Need = 0;
                // The faulty byte is not consumed; it falls through below and is decoded afresh.
                // For example, C3 41 yields U+FFFD and then 'A'.
                Feed(0xFFFD);
            }

            // Per UTF-8: E0 must be followed by A0-BF (no overlong forms), ED by 80-9F (no
            // surrogates), F0 by 90-BF, and F4 by 80-8F (nothing above U+10FFFF). Stray
            // continuation bytes and C0/C1 lead bytes become U+FFFD.
            if (b < 0x80) Feed(b);
            else if (b is >= 0xC2 and <= 0xDF) StartUtf8(1, b & 0x1F, 0x80, 0xBF);
            else if (b is >= 0xE0 and <= 0xEF) StartUtf8(2, b & 0x0F, b == 0xE0 ? (byte)0xA0 : (byte)0x80, b == 0xED ? (byte)0x9F : (byte)0xBF);
            else if (b is >= 0xF0 and <= 0xF4) StartUtf8(3, b & 0x07, b == 0xF0 ? (byte)0x90 : (byte)0x80, b == 0xF4 ? (byte)0x8F : (byte)0xBF);
            else Feed(0xFFFD); // C0/C1 and F5-FF are never valid UTF-8
        }

        if (cursorRow != _row || cursorColumn != _column || cursorVisible != _cursorVisible)
        {
            // Skips an old row that no longer exists if an event handler resized the emulator
            // during this call.
            if (cursorRow < _rows) Touch(cursorRow);
            Touch(_row);
        }
    }

    /// <summary>
    /// The string is encoded to UTF-8 and goes through the byte path.
    /// </summary>
    public void Write(string text) => Write(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Writes outgoing bytes as a dumb client would locally echo them. Printable characters go
    /// through the normal print path so that wrapping and the charsets behave as on the remote;
    /// control bytes are rendered as CR+LF, a destructive Backspace, a Tab or a caret form.
    /// Bracketed-paste brackets are stripped.
    /// </summary>
    public void EchoLocal(ReadOnlySpan<byte> sent)
    {
        // Does nothing unless LocalEcho is on. A lone ESC is not a sequence and is echoed in caret
        // form as ^[.
        if (!LocalEcho || sent.IsEmpty) return;

        ReadOnlySpan<byte> open = "\x1b[200~"u8, close = "\x1b[201~"u8;
        // Only a send wholly wrapped in paste brackets is unwrapped; its contents are then echoed
        // like typed bytes.
        if (sent.StartsWith(open) && sent.EndsWith(close) && sent.Length >= open.Length + close.Length)
            sent = sent[open.Length..^close.Length];
        else if (sent.Length > 1 && sent[0] == 0x1b)
            return; // Escape sequences (keys, reports, answers) are not echoed.

        // CR and LF each become CR LF, BS and DEL erase the previous cell, and TAB passes through.
        // Bytes of 0x80 and above are kept as is and decoded as UTF-8 by Write.
        var echo = new List<byte>(sent.Length + 8);
        foreach (byte b in sent)
        {
            switch (b)
            {
                case 0x0d or 0x0a:
                    echo.Add(0x0d); echo.Add(0x0a);
                    break;
                case 0x08 or 0x7f:
                    echo.AddRange("\b \b"u8);
                    break;
                case 0x09:
                    echo.Add(b);
                    break;
                case < 0x20:
                    // Caret notation adds 0x40: 0x03 becomes ^C, 0x1B becomes ^[, and 0x00 becomes
                    // ^@.
                    echo.Add((byte)'^'); echo.Add((byte)(b + 0x40));
                    break;
                default:
                    echo.Add(b);
                    break;
            }
        }

        // The echo may itself be split at a UTF-8 boundary; never leave the decoder
        // mid-sequence for the next genuine output.
        var (state, need, value, lower, upper) = (_state, _utf8Need, _utf8Value, _utf8Lower, _utf8Upper);
        // Echoing from Ground means a half-received host sequence or character is parked and
        // restored afterwards. ESC is always rewritten to ^[, so the echo cannot disturb the saved
        // CSI parameters, and an incomplete UTF-8 tail in the echo ends as one U+FFFD.
        _state = ParserState.Ground;
        _utf8Need = 0;
        Write(CollectionsMarshal.AsSpan(echo));
        if (_utf8Need > 0) Feed(0xFFFD);
        (_state, _utf8Need, _utf8Value, _utf8Lower, _utf8Upper) = (state, need, value, lower, upper);
    }

    /// <summary>
    /// Stores how many continuation bytes to expect, the lead byte's payload bits, and the allowed
    /// range for the first continuation.
    /// </summary>
    private void StartUtf8(int need, int value, byte lower, byte upper)
    {
        _utf8Need = need;
        _utf8Value = value;
        _utf8Lower = lower;
        _utf8Upper = upper;
    }

    // --- Parser core ----------------------------------------------------

    private void Feed(int c)
    {
        // ESC and CAN/SUB are tested before the state switch, so they act in every state. ESC also
        // completes a pending OSC; the backslash of an ESC \ terminator then reaches
        // DispatchEscape and matches nothing.
        if (c == 0x1B) // ESC interrupts everything, even a string being received
        {
            if (_state == ParserState.OscString) DispatchOsc();
            _state = ParserState.Escape;
            _intermediate = 0;
            _intermediateCount = 0;
            _markRow = -1;
            return;
        }

        if (c == 0x18 || c == 0x1A) // CAN/SUB abort sequences and print nothing
        {
            _state = ParserState.Ground;
            return;
        }

        switch (_state)
        {
            // In Ground, C0 controls execute, DEL is dropped and everything else goes to Print,
            // which itself drops C1 code points.
            case ParserState.Ground:
                if (c < 0x20) Execute(c);
                else if (c == 0x7F) { }
                else Print(c);
                break;

            case ParserState.Escape:
            case ParserState.EscapeIntermediate:
                // C0 controls execute in the middle of an escape without leaving it. Bytes
                // 0x20-0x2F collect as intermediates and 0x30-0x7E end it.
                if (c < 0x20) { Execute(c); break; }
                if (c < 0x30) { Collect(c); _state = ParserState.EscapeIntermediate; break; }
                if (c < 0x7F) { _state = ParserState.Ground; DispatchEscape(c); break; }
                if (c == 0x7F) break;
                // A code point above DEL aborts the escape and is printed.
                _state = ParserState.Ground;
                Print(c);
                break;

            case ParserState.CsiEntry:
                if (c < 0x20) { Execute(c); break; }
                if (c < 0x30) { Collect(c); _state = ParserState.CsiIntermediate; break; }
                // 0x30-0x3B (digits, ':' and ';') start parameters. 0x3C-0x3F are accepted as a
                // private marker only here, right after CSI.
                if (c < 0x3C) { Param(c); _state = ParserState.CsiParam; break; }
                if (c < 0x40) { _prefix = c; _state = ParserState.CsiParam; break; } // < = > ?
                // Code points from DEL up are ignored without leaving the sequence.
                if (c >= 0x7F) break;
                _state = ParserState.Ground;
                DispatchCsi(c);
                break;

            case ParserState.CsiParam:
                if (c < 0x20) { Execute(c); break; }
                if (c < 0x30) { Collect(c); _state = ParserState.CsiIntermediate; break; }
                if (c < 0x3C) { Param(c); break; }
                // A marker after parameters invalidates the sequence; CsiIgnore then swallows it
                // up to its final byte without dispatching.
                if (c < 0x40) { _state = ParserState.CsiIgnore; break; }
                if (c >= 0x7F) break;
                _state = ParserState.Ground;
                DispatchCsi(c);
                break;

            case ParserState.CsiIntermediate:
                if (c < 0x20) { Execute(c); break; }
                if (c < 0x30) { Collect(c); break; }
                if (c < 0x40) { _state = ParserState.CsiIgnore; break; }
                if (c >= 0x7F) break;
                _state = ParserState.Ground;
                DispatchCsi(c);
                break;

            case ParserState.CsiIgnore:
                if (c < 0x20) { Execute(c); break; }
                // The final byte ends an ignored sequence without dispatching it.
                if (c >= 0x40 && c < 0x7F) { _state = ParserState.Ground; }
                break;

            case ParserState.OscString:
                if (c == 0x07) { DispatchOsc(); _state = ParserState.Ground; break; }
                // Other control characters inside the string are dropped rather than stored.
                if ((c < 0x20) || (c >= 0x7F && c < 0xA0)) break; // C0/C1 other than BEL are ignored as text
                // Excess characters are dropped silently, but the string still runs to its
                // terminator.
                if (_osc.Length >= MaxOscLength) break;
                // Characters above U+FFFF are stored as a surrogate pair, so they count two toward
                // MaxOscLength.
                if (c < 0x10000) _osc.Append((char)c);
                else _osc.Append(char.ConvertFromUtf32(c));
                break;

            // DCS, SOS, PM and APC bodies are swallowed until ESC, CAN or SUB.
            case ParserState.IgnoreString:
                break;
        }
    }

    private void Collect(int c)
    {
        // Only the last intermediate byte is kept; the count tells dispatch how many there were.
        _intermediate = c;
        _intermediateCount++;
    }

    /// <summary>
    /// Starts a CSI with no parameters, no marker and no intermediates. A _paramValue of -1 means
    /// no digit has been read yet.
    /// </summary>
    private void EnterCsi()
    {
        _state = ParserState.CsiEntry;
        _paramCount = 0;
        _paramValue = -1;
        _paramIsSub = false;
        _paramSeen = false;
        _prefix = 0;
        _intermediate = 0;
        _intermediateCount = 0;
    }

    private void Param(int c)
    {
        _paramSeen = true;
        if (c is >= '0' and <= '9')
        {
            // Digits accumulate and are capped at 65535, so a long digit run cannot overflow. For
            // example, "12" gives 1 and then 12.
            _paramValue = Math.Min((Math.Max(_paramValue, 0)) * 10 + (c - '0'), MaxParamValue);
            return;
        }
        // ';' or ':' closes the current parameter (as -1 if it had no digits) and marks whether
        // the next one is a sub-parameter. For example, "4:3" stores 4 as a main parameter and 3
        // as its sub-parameter.
        CloseParam();
        _paramIsSub = c == ':';
    }

    /// <summary>
    /// The largest value any CSI parameter can hold.
    /// </summary>
    private const int MaxParamValue = 65535;

    /// <summary>
    /// Appends the parameter being read, unless 32 are already stored, and resets the digit
    /// accumulator.
    /// </summary>
    private void CloseParam()
    {
        if (_paramCount < MaxParams)
        {
            _params[_paramCount] = _paramValue;
            _subParams[_paramCount] = _paramIsSub;
            _paramCount++;
        }
        _paramValue = -1;
    }

    /// <summary>Parameter with the ECMA-48 convention that an omitted or zero value means the default.</summary>
    private int Arg(int index, int fallback = 1)
        => index < _paramCount && _params[index] > 0 ? _params[index] : fallback;

    /// <summary>Selector parameter where the default (omitted or zero) means 0.</summary>
    private int Selector(int index)
        => index < _paramCount && _params[index] > 0 ? _params[index] : 0;

    // --- Execution ------------------------------------------------------

    private void Execute(int c)
    {
        // Any control character ends the combining-mark target, so a later zero-width character is
        // not attached across it. C0 codes not listed are ignored.
        _markRow = -1;
        switch (c)
        {
            case 0x07: Bell?.Invoke(); break;
            case 0x08: Backspace(); break;
            case 0x09: TabForward(1); break;
            case 0x0A or 0x0B or 0x0C: LineFeed(); break; // LF, VT and FF behave as LF
            case 0x0D: CarriageReturn(); break;
            case 0x0E: _gl = 1; break; // SO: invoke G1
            case 0x0F: _gl = 0; break; // SI: invoke G0
        }
    }

    // --- Escapes --------------------------------------------------------

    private void DispatchEscape(int final)
    {
        // With no intermediates, the final byte selects DECSC/DECRC, IND, NEL, HTS, RI, SS2/SS3,
        // the string introducers, DECID, RIS, the keypad modes, CSI, OSC or LS2/LS3. Unknown
        // finals are ignored.
        if (_intermediateCount == 0)
        {
            switch (final)
            {
                case '7': SaveCursor(); break;
                case '8': RestoreCursor(); break;
                case 'D': Index(); break;
                case 'E': CarriageReturn(); Index(); break;
                // HTS: sets a tab stop at the cursor column.
                case 'H': _tabStops[_column] = true; break;
                case 'M': ReverseIndex(); break;
                case 'N': _singleShift = 2; break;
                case 'O': _singleShift = 3; break;
                case 'P' or 'X' or '^' or '_': _state = ParserState.IgnoreString; break; // DCS, SOS, PM, APC
                case 'Z': Send(PrimaryDeviceAttributes); break;
                case 'c': Reset(); break;
                case '=': _applicationKeypad = true; break;
                case '>': _applicationKeypad = false; break;
                case '[': EnterCsi(); break;
                // The payload starts empty for each OSC.
                case ']': _osc.Clear(); _state = ParserState.OscString; break;
                case 'n': _gl = 2; break;
                case 'o': _gl = 3; break;
            }
            return;
        }

        // Sequences with two or more intermediates are ignored.
        if (_intermediateCount != 1) return;
        int selector = _intermediate;

        switch (selector)
        {
            // Designates G0-G3 from a 94-character set: '0' gives DEC graphics, 'A' gives UK, and
            // any other final gives ASCII. For example, ESC ) 0 puts DEC graphics in G1, which is
            // printed after SO.
            case '(': case ')': case '*': case '+':
                _charsets[selector - '('] = final switch
                {
                    '0' => Charset.DecSpecialGraphics,
                    'A' => Charset.UnitedKingdom,
                    _ => Charset.Ascii,
                };
                break;

            // 96-character designations for G1-G3 ('-' is 1, '.' is 2, '/' is 3); all of them
            // become ASCII here.
            case '-' or '.' or '/':
                _charsets[selector - '-' + 1] = Charset.Ascii;
                break;

            // DECALN (ESC # 8) fills the screen for alignment.
            case '#' when final == '8': ScreenAlignment(); break;
        }
    }

    // --- CSI ------------------------------------------------------------

    private void DispatchCsi(int final)
    {
        // Closes the final parameter only if something was read. "CSI A" has no parameters, while
        // "CSI ;5H" stores -1 and 5, which MoveTo receives as row 0, column 4. Every CSI also
        // drops the combining-mark target.
        if (_paramSeen) CloseParam();
        _markRow = -1;

        if (_intermediateCount == 0 && _prefix == 0)
        {
            switch (final)
            {
                case '@': InsertCharacters(Arg(0)); break;
                case 'A': CursorUp(Arg(0)); break;
                case 'B' or 'e': CursorDown(Arg(0)); break;
                case 'C' or 'a': CursorForward(Arg(0)); break;
                case 'D': CursorBack(Arg(0)); break;
                case 'E': CursorDown(Arg(0)); CarriageReturn(); break;
                case 'F': CursorUp(Arg(0)); CarriageReturn(); break;
                // CHA takes a 1-based column clamped to the width. For example, CSI 200 G on 80
                // columns gives column 79.
                case 'G' or '`': _column = Math.Min(Arg(0), _columns) - 1; _pendingWrap = false; break;
                case 'H' or 'f': MoveTo(Arg(0) - 1, Arg(1) - 1); break;
                case 'I': TabForward(Arg(0)); break;
                case 'J': EraseDisplay(Selector(0)); break;
                case 'K': EraseLine(Selector(0)); break;
                case 'L': InsertLines(Arg(0)); break;
                case 'M': DeleteLines(Arg(0)); break;
                case 'P': DeleteCharacters(Arg(0)); break;
                // Whether the scrolled-off lines reach the scrollback is decided by ScrollUp.
                case 'S': ScrollUp(_scrollTop, _scrollBottom, Arg(0)); break;
                // Only the form with one or no parameter scrolls down; other T sequences are
                // ignored.
                case 'T' when _paramCount <= 1: ScrollDown(_scrollTop, _scrollBottom, Arg(0)); break;
                case 'X': EraseCharacters(Arg(0)); break;
                case 'Z': TabBack(Arg(0)); break;
                case 'b': Repeat(Arg(0)); break;
                // Device attributes are answered only for parameter 0 or none.
                case 'c' when Selector(0) == 0: Send(PrimaryDeviceAttributes); break;
                case 'd': MoveTo(Arg(0) - 1, _column); break;
                case 'g': ClearTabStops(Selector(0)); break;
                case 'h':
                    for (int i = 0; i < _paramCount; i++) SetAnsiMode(_params[i], true);
                    break;
                case 'l':
                    for (int i = 0; i < _paramCount; i++) SetAnsiMode(_params[i], false);
                    break;
                case 'm': SelectGraphicRendition(); break;
                case 'n': DeviceStatusReport(Selector(0), dec: false); break;
                // DECSTBM passes 1-based margins; an omitted bottom defaults to the last row.
                case 'r': SetScrollRegion(Arg(0), Arg(1, _rows)); break;
                case 's': SaveCursor(); break;
                // Only the size query 18 is answered, with CSI 8 ; rows ; columns t. An 80x24
                // screen answers ESC[8;24;80t.
                case 't' when Selector(0) == 18: Send($"\x1b[8;{_rows};{_columns}t"); break;
                case 'u': RestoreCursor(); break;
            }
            return;
        }

        // DEC private forms. CSI ? J and CSI ? K are handled like ED and EL.
        if (_intermediateCount == 0 && _prefix == '?')
        {
            switch (final)
            {
                case 'h':
                    for (int i = 0; i < _paramCount; i++) SetDecMode(_params[i], true);
                    break;
                case 'l':
                    for (int i = 0; i < _paramCount; i++) SetDecMode(_params[i], false);
                    break;
                case 'n': DeviceStatusReport(Selector(0), dec: true); break;
                case 'J': EraseDisplay(Selector(0)); break;
                case 'K': EraseLine(Selector(0)); break;
            }
            return;
        }

        if (_intermediateCount == 0 && _prefix == '>')
        {
            // Only CSI > c or CSI > 0 c is answered.
            if (final == 'c' && Selector(0) == 0) Send(SecondaryDeviceAttributes);
            return;
        }

        if (_intermediateCount == 1)
        {
            switch (_intermediate)
            {
                case ' ' when final == 'q':
                    if (_prefix != 0) break;
                    // DECSCUSR (CSI Ps SP q); a private marker makes it ignored.
                    SetCursorStyle(Selector(0));
                    break;

                case '!' when final == 'p':
                    if (_prefix != 0) break;
                    SoftReset();
                    break;

                case '$' when final == 'p':
                    // DECRQM replies with status 1 (set), 2 (reset) or 0 (unknown). For example,
                    // CSI ? 25 $ p with a visible cursor answers ESC[?25;1$y.
                    if (_prefix == '?') Send($"\x1b[?{Selector(0)};{QueryDecMode(Selector(0))}$y");
                    else if (_prefix == 0) Send($"\x1b[{Selector(0)};{QueryAnsiMode(Selector(0))}$y");
                    break;
            }
        }
    }

    // --- OSC ------------------------------------------------------------

    private void DispatchOsc()
    {
        // The payload is split at its first ';'. A payload with no ';', or one starting with ';',
        // is ignored, and codes other than 0 and 2 are ignored too.
        string payload = _osc.ToString();
        _osc.Clear();

        int split = payload.IndexOf(';');
        if (split <= 0) return;

        var code = payload.AsSpan(0, split);
        if (code.SequenceEqual("0") || code.SequenceEqual("2"))
        {
            string title = payload[(split + 1)..];
            // The title is cut to 1024 UTF-16 units, or to 1023 when unit 1023 would be the first
            // half of a surrogate pair, so that a pair is never split.
            if (title.Length > MaxTitleLength) title = title[..(char.IsHighSurrogate(title[MaxTitleLength - 1]) ? MaxTitleLength - 1 : MaxTitleLength)];
            if (title != _title)
            {
                _title = title;
                TitleChanged?.Invoke(title);
            }
        }
    }

    // --- Printing -------------------------------------------------------

    private Cell Blank => new(0, 0, default, _background);

    /// <summary>
    /// Charset translation applies only below 0x7F, using a pending single shift in preference to
    /// GL and consuming that shift. Code points 0x80-0x9F are dropped.
    /// </summary>
    private void Print(int c)
    {
        if (c < 0x7F)
        {
            var set = _charsets[_singleShift >= 0 ? _singleShift : _gl];
            _singleShift = -1;
            // DEC graphics replaces 0x5F-0x7E through the 32-entry table at index c - 0x5F; for
            // example, 'q' (0x71) uses entry 0x12. UK changes only '#'.
            if (set == Charset.DecSpecialGraphics && c >= 0x5F) c = SpecialGraphics[c - 0x5F];
            else if (set == Charset.UnitedKingdom && c == '#') c = '£';
        }
        else if (c < 0xA0) return; // C1 controls are not text

        Put(c);
    }

    private void Put(int c)
    {
        // Code points below U+0300 are treated as width 1 without a lookup; others are measured by
        // UnicodeWidth.
        int width = c < 0x300 ? 1 : UnicodeWidth.Of(c);
        if (width == 0)
        {
            // A zero-width character joins the cell last printed. With no mark (after a control or
            // a sequence) it is dropped, and the cursor never moves for it.
            if (_markRow >= 0) { _screen[_markRow].AddCombining(_markColumn, c); Touch(_markRow); }
            return;
        }

        // A wrap deferred by the previous character happens only now, when there is something to
        // print.
        if (_pendingWrap) WrapToNextLine();

        // A wide character cannot start in the last column. With auto-wrap the leftover cell is
        // blanked and the character goes to the next line; without it, the character is drawn over
        // the last two columns.
        if (width == 2 && _column == _columns - 1)
        {
            if (_autoWrap)
            {
                _screen[_row].Erase(_column, _columns, Blank);
                Touch(_row);
                WrapToNextLine();
            }
            else _column = _columns - 2;
        }

        var line = _screen[_row];
        // Insert mode first shifts the rest of the line right by the character's width.
        if (_insertMode) line.InsertCells(_column, width, Blank);
        // PrepareOverwrite runs before the cells are assigned; a wide character then writes a lead
        // cell and a WideTail cell.
        line.PrepareOverwrite(_column, width);

        var cells = line.Cells;
        if (width == 2)
        {
            cells[_column] = new Cell(c, _flags | CellFlags.Wide, _foreground, _background);
            cells[_column + 1] = new Cell('\0', _flags | CellFlags.WideTail, _foreground, _background);
            line.MarkWide();
        }
        else
        {
            cells[_column] = new Cell(c, _flags, _foreground, _background);
        }

        Touch(_row);
        // The mark is the lead cell, so a combining character after a wide one joins the lead.
        _markRow = _row;
        _markColumn = _column;
        _lastPrinted = c;

        _column += width;
        // Reaching the edge keeps the column on the last cell. For example, a character at column
        // 79 of 80 leaves column 79 and sets _pendingWrap, but only when auto-wrap is on;
        // otherwise the next character overwrites column 79.
        if (_column >= _columns)
        {
            _column = _columns - 1;
            _pendingWrap = _autoWrap;
        }
    }

    /// <summary>
    /// Prints a run of characters known to be printable ASCII (0x20-0x7E). The run never
    /// touches or crosses a line boundary; a run that reaches the edge leaves the cursor in
    /// the pending-wrap state exactly as per-byte printing would.
    /// </summary>
    private void PrintAscii(ReadOnlySpan<byte> run)
    {
        // Insert mode shifts cells on every put, and charset conversion rewrites the byte:
        // both take the generic path.
        if (_insertMode || _singleShift >= 0 || _charsets[_gl] != Charset.Ascii)
        {
            // The generic path also keeps single-shift consumption correct: only the first byte of
            // the run is shifted.
            foreach (byte b in run) Print(b);
            return;
        }

        // Writes the run in chunks that fit the current line. For example, 10 characters starting
        // at column 75 of 80 fill 75-79 and set a pending wrap, then wrap and fill 0-4, leaving
        // the cursor at column 5.
        for (int i = 0; i < run.Length;)
        {
            if (_pendingWrap) WrapToNextLine();

            var line = _screen[_row];
            // With auto-wrap off, a cursor at the last column gets chunks of one cell, which keep
            // overwriting that column, as per-byte printing would.
            int count = Math.Min(run.Length - i, _columns - _column);
            line.PrepareOverwrite(_column, count);
            var cells = line.Cells.AsSpan(_column, count);
            for (int k = 0; k < count; k++) cells[k] = new Cell(run[i + k], _flags, _foreground, _background);

            Touch(_row);
            i += count;
            // The mark ends on the chunk's last cell; _markRow is set once the run ends, when _row
            // is the row holding that cell.
            _markColumn = _column + count - 1;
            _column += count;
            if (_column >= _columns)
            {
                _column = _columns - 1;
                _pendingWrap = _autoWrap;
            }
        }

        // The run is pure ASCII in the ASCII set, so its last byte is also what REP repeats.
        _lastPrinted = run[^1];
        _markRow = _row;
    }

    /// <summary>
    /// Marks the line as continued, so GetText and Find join it with the next row. Index then moves
    /// down or scrolls at the bottom margin.
    /// </summary>
    private void WrapToNextLine()
    {
        _screen[_row].Wrapped = true;
        _column = 0;
        _pendingWrap = false;
        Index();
    }

    /// <summary>
    /// REP reissues the last printed character through Put, so wrapping and insert mode apply to
    /// each copy. The count is capped at the screen's cell count; on 80x24, CSI 65535 b prints at
    /// most 1920 copies.
    /// </summary>
    private void Repeat(int count)
    {
        if (_lastPrinted < 0) return;
        int c = _lastPrinted;
        count = Math.Min(count, _columns * _rows);
        for (int i = 0; i < count; i++) Put(c);
    }

    // --- Cursor motion --------------------------------------------------

    private void CarriageReturn() { _column = 0; _pendingWrap = false; }

    /// <summary>
    /// At column 0 the cursor stays put and a pending wrap is still cancelled.
    /// </summary>
    private void Backspace()
    {
        // Xterm never reverse-wraps by default, so neither do we.
        if (_column > 0) _column--;
        _pendingWrap = false;
    }

    /// <summary>
    /// In newline mode LF, VT and FF also return to column 0.
    /// </summary>
    private void LineFeed()
    {
        Index();
        if (_newLineMode) _column = 0;
    }

    /// <summary>Move down one line, scrolling if the cursor is at the bottom margin. Column is untouched.</summary>
    private void Index()
    {
        // Scrolls only when the cursor is exactly on the bottom margin. Below the region it moves
        // down to the last row and never scrolls.
        _pendingWrap = false;
        if (_row == _scrollBottom) ScrollUp(_scrollTop, _scrollBottom, 1);
        else if (_row < _rows - 1) _row++;
    }

    /// <summary>
    /// The mirror of Index: scrolls the region down from the top margin, and above the region it
    /// stops at row 0.
    /// </summary>
    private void ReverseIndex()
    {
        _pendingWrap = false;
        if (_row == _scrollTop) ScrollDown(_scrollTop, _scrollBottom, 1);
        else if (_row > 0) _row--;
    }

    /// <summary>
    /// Starting on or below the top margin, the cursor stops at it; above the region it stops at
    /// row 0. With margins 5-20, CSI 20 A from row 10 lands on row 5, and from row 3 on row 0.
    /// </summary>
    private void CursorUp(int count)
    {
        int limit = _row >= _scrollTop ? _scrollTop : 0;
        _row = Math.Max(_row - count, limit);
        _pendingWrap = false;
    }

    /// <summary>
    /// Starting on or above the bottom margin, the cursor stops at it; below the region it stops at
    /// the last row.
    /// </summary>
    private void CursorDown(int count)
    {
        int limit = _row <= _scrollBottom ? _scrollBottom : _rows - 1;
        _row = Math.Min(_row + count, limit);
        _pendingWrap = false;
    }

    /// <summary>
    /// CUF stops at the last column and cancels a pending wrap.
    /// </summary>
    private void CursorForward(int count)
    {
        _column = Math.Min(_column + count, _columns - 1);
        _pendingWrap = false;
    }

    /// <summary>
    /// CUB stops at column 0 and never reverse-wraps.
    /// </summary>
    private void CursorBack(int count)
    {
        _column = Math.Max(_column - count, 0);
        _pendingWrap = false;
    }

    /// <summary>
    /// Receives 0-based coordinates. In origin mode rows count from the top margin and stay inside
    /// the region; with margins 5-20, CSI 1;1 H goes to row 5 and CSI 30;1 H to row 20.
    /// </summary>
    private void MoveTo(int row, int column)
    {
        _row = _originMode
            ? Math.Clamp(row + _scrollTop, _scrollTop, _scrollBottom)
            : Math.Clamp(row, 0, _rows - 1);
        _column = Math.Clamp(column, 0, _columns - 1);
        _pendingWrap = false;
    }

    /// <summary>
    /// Captures position, pending wrap, origin mode, rendition and charset state into the active
    /// screen's slot.
    /// </summary>
    private void SaveCursor()
    {
        var saved = new SavedCursor
        {
            Valid = true,
            Row = _row,
            Column = _column,
            PendingWrap = _pendingWrap,
            OriginMode = _originMode,
            Flags = _flags,
            Foreground = _foreground,
            Background = _background,
            G0 = _charsets[0],
            G1 = _charsets[1],
            G2 = _charsets[2],
            G3 = _charsets[3],
            Gl = _gl,
        };
        // Each screen keeps its own saved cursor.
        if (_alternateActive) _savedAlternate = saved; else _savedPrimary = saved;
    }

    /// <summary>
    /// Restores from the active screen's slot, clamping the position to the current size.
    /// </summary>
    private void RestoreCursor()
    {
        var saved = _alternateActive ? _savedAlternate : _savedPrimary;
        _row = Math.Clamp(saved.Row, 0, _rows - 1);
        _column = Math.Clamp(saved.Column, 0, _columns - 1);
        // A saved pending wrap survives only if auto-wrap is still on and the column is still the
        // last one.
        _pendingWrap = saved.PendingWrap && _autoWrap && _column == _columns - 1;
        _originMode = saved.OriginMode;
        _flags = saved.Flags;
        _foreground = saved.Foreground;
        _background = saved.Background;
        _charsets[0] = saved.G0;
        _charsets[1] = saved.G1;
        _charsets[2] = saved.G2;
        _charsets[3] = saved.G3;
        _gl = saved.Gl;
    }

    // --- Tabs -----------------------------------------------------------

    private void ResetTabStops(int from)
    {
        // Sets the default stops from `from` onward, e.g. 8, 16, ..., 72 on 80 columns. Column 0
        // is never a stop.
        for (int c = from; c < _tabStops.Length; c++) _tabStops[c] = c % 8 == 0 && c > 0;
    }

    private void TabForward(int count)
    {
        while (count > 0 && _column < _columns - 1)
        {
            _column++;
            while (_column < _columns - 1 && !_tabStops[_column]) _column++;
            count--;
        }
    }

    /// <summary>
    /// CBT: each step moves to the previous stop or to column 0.
    /// </summary>
    private void TabBack(int count)
    {
        _pendingWrap = false;
        while (count > 0 && _column > 0)
        {
            _column--;
            while (_column > 0 && !_tabStops[_column]) _column--;
            count--;
        }
    }

    /// <summary>
    /// TBC: 0 clears the stop at the cursor, 3 clears all stops, and other values are ignored.
    /// </summary>
    private void ClearTabStops(int what)
    {
        if (what == 0) _tabStops[_column] = false;
        else if (what == 3) Array.Clear(_tabStops);
    }

    // --- Erasing --------------------------------------------------------

    private void EraseDisplay(int what)
    {
        // ED: 0 erases from the cursor to the end, 1 from the start through the cursor, and 2 the
        // whole screen, all with the current background. 3 clears only the scrollback and leaves
        // the screen as it is.
        var blank = Blank;
        switch (what)
        {
            case 0:
                _screen[_row].Erase(_column, _columns, blank);
                for (int r = _row + 1; r < _rows; r++) _screen[r].Clear(blank);
                Touch(_row, _rows - 1);
                break;
            case 1:
                for (int r = 0; r < _row; r++) _screen[r].Clear(blank);
                _screen[_row].Erase(0, _column + 1, blank);
                Touch(0, _row);
                break;
            case 2:
                foreach (var line in _screen) line.Clear(blank);
                Touch(0, _rows - 1);
                break;
            case 3:
                ClearScrollback();
                break;
        }
    }

    /// <summary>
    /// EL: 0 erases from the cursor to the line end, 1 from the line start through the cursor, and
    /// 2 the whole line. Other values change nothing but still touch the row.
    /// </summary>
    private void EraseLine(int what)
    {
        var line = _screen[_row];
        var blank = Blank;
        switch (what)
        {
            case 0: line.Erase(_column, _columns, blank); break;
            case 1: line.Erase(0, _column + 1, blank); break;
            case 2: line.Erase(0, _columns, blank); break;
        }
        Touch(_row);
    }

    private void EraseCharacters(int count)
    {
        var line = _screen[_row];
        // The count is capped at the width so a huge count cannot overflow the sum. The end can
        // still pass the width: column 70 with a count of 20 on 80 columns gives 90.
        int end = _column + Math.Min(count, _columns);
        line.Erase(_column, end, Blank);
        Touch(_row);
    }

    /// <summary>
    /// ICH: the count goes to InsertCells unclamped, and a pending wrap is cancelled.
    /// </summary>
    private void InsertCharacters(int count)
    {
        _pendingWrap = false;
        _screen[_row].InsertCells(_column, count, Blank);
        Touch(_row);
    }

    /// <summary>
    /// DCH: blanks fill in at the right, with the count passed unclamped.
    /// </summary>
    private void DeleteCharacters(int count)
    {
        _pendingWrap = false;
        _screen[_row].DeleteCells(_column, count, Blank);
        Touch(_row);
    }

    /// <summary>
    /// IL does nothing outside the scroll region. Lines pushed past the bottom margin are
    /// discarded, never kept in scrollback.
    /// </summary>
    private void InsertLines(int count)
    {
        if (_row < _scrollTop || _row > _scrollBottom) return;
        CarriageReturn();
        ScrollDown(_row, _scrollBottom, count);
    }

    /// <summary>
    /// DL never feeds the scrollback, even at the top of the primary screen, because keepScrolled
    /// is false.
    /// </summary>
    private void DeleteLines(int count)
    {
        if (_row < _scrollTop || _row > _scrollBottom) return;
        CarriageReturn();
        ScrollRegionUp(_row, _scrollBottom, count, keepScrolled: false);
    }

    /// <summary>
    /// DECALN fills every cell with 'E' in default colours, resets the margins and homes the cursor
    /// without regard to origin mode.
    /// </summary>
    private void ScreenAlignment()
    {
        var e = new Cell('E', 0, default, default);
        foreach (var line in _screen) line.Clear(e);
        _scrollTop = 0;
        _scrollBottom = _rows - 1;
        _row = _column = 0;
        _pendingWrap = false;
        Touch(0, _rows - 1);
    }

    // --- Scrolling ------------------------------------------------------

    private void ScrollUp(int top, int bottom, int count) => ScrollRegionUp(top, bottom, count, keepScrolled: !_alternateActive && top == 0);

    /// <summary>
    /// Rotates lines rather than allocating them. Each step takes the top line, optionally pushes
    /// it to the scrollback, shifts the rest up one and puts the cleared line at the bottom. For
    /// example, a 0-23 region scrolled by 3 moves rows 3-23 to 0-20 and blanks 21-23.
    /// </summary>
    private void ScrollRegionUp(int top, int bottom, int count, bool keepScrolled)
    {
        int rows = bottom - top + 1;
        // The count is capped at the region height, so a huge count costs at most one full
        // rotation.
        count = Math.Min(count, rows);
        if (count <= 0) return;
        var blank = Blank;

        for (int i = 0; i < count; i++)
        {
            var fell = _screen[top];
            // Pushed before Clear below, because the same line object is then blanked and reused.
            if (keepScrolled) _scrollbackDropped += _scrollback.Push(fell.Detach());

            Array.Copy(_screen, top + 1, _screen, top, rows - 1);
            fell.Clear(blank);
            _screen[bottom] = fell;
        }

        // Keeping lines shifts every absolute index, so the whole view is dirty. Otherwise only
        // the region is dirty, and the row above it stops continuing into a row that has changed.
        if (keepScrolled) TouchAll();
        else
        {
            if (top > 0) _screen[top - 1].Wrapped = false;
            Touch(top, bottom);
        }
    }

    /// <summary>
    /// Each step moves the region down one and recycles the bottom line as a blank top line. Lines
    /// pushed out at the bottom are lost.
    /// </summary>
    private void ScrollDown(int top, int bottom, int count)
    {
        int rows = bottom - top + 1;
        count = Math.Min(count, rows);
        if (count <= 0) return;
        var blank = Blank;

        for (int i = 0; i < count; i++)
        {
            var revealed = _screen[bottom];
            Array.Copy(_screen, top, _screen, top + 1, rows - 1);
            revealed.Clear(blank);
            _screen[top] = revealed;
        }

        if (top > 0) _screen[top - 1].Wrapped = false;
        Touch(top, bottom);
    }

    private void SetScrollRegion(int top, int bottom)
    {
        // Takes 1-based margins, and the bottom is clamped to the screen. Arg never returns below
        // 1, so the stored top is at least 0.
        bottom = Math.Min(bottom, _rows);
        // Besides top > bottom, a one-row region such as CSI 5;5 r is ignored. A valid CSI 5;20 r
        // stores rows 4-19 and homes the cursor.
        if (top >= bottom) return; // Invalid regions are ignored, not degraded to a single row
        _scrollTop = top - 1;
        _scrollBottom = bottom - 1;
        MoveTo(0, 0);
    }

    // --- Modes ----------------------------------------------------------

    private void SetAnsiMode(int mode, bool on)
    {
        // Only IRM (4) and LNM (20) are handled; other ANSI modes are ignored.
        switch (mode)
        {
            case 4: _insertMode = on; break;
            case 20: _newLineMode = on; break;
        }
    }

    private void SetDecMode(int mode, bool on)
    {
        switch (mode)
        {
            case 1: _applicationCursorKeys = on; break;
            case 3: // DECCOLM: the width is kept; the screen is cleared and the cursor homed
                // The alternate or primary screen, whichever is active, is cleared with the
                // current background.
                foreach (var line in _screen) { var blank = Blank; line.Clear(blank); }
                _scrollTop = 0;
                _scrollBottom = _rows - 1;
                MoveTo(0, 0);
                Touch(0, _rows - 1);
                break;
            case 5:
                // Reverse video forces a full redraw only when it actually changes.
                if (_reverseVideo == on) break;
                _reverseVideo = on;
                TouchAll();
                break;
            // Origin mode homes the cursor, inside the region when set.
            case 6: _originMode = on; MoveTo(0, 0); break;
            case 7: AutoWrap = on; break;
            // The tracking modes replace one another, and resetting any one of them turns tracking
            // off. For example, setting 1002 and then resetting 1000 leaves None.
            case 9: _mouseTracking = on ? MouseTracking.X10 : MouseTracking.None; break;
            case 12: _cursorBlink = on; Touch(_row); break;
            case 25: _cursorVisible = on; break;
            case 47: SwitchScreen(on); break;
            case 1047:
                // 1047 clears the alternate screen when leaving it, so a later return starts
                // blank.
                if (!on && _alternateActive) ClearScreen();
                SwitchScreen(on);
                break;
            case 1048:
                if (on) SaveCursor(); else RestoreCursor();
                break;
            case 1049: // Save, switch, clear; restore on the way back
                if (on)
                {
                    // Only a save made from the primary screen lands in the primary slot, which is
                    // the one the return trip restores.
                    if (!_alternateActive) SaveCursor();
                    SwitchScreen(true);
                    ClearScreen();
                }
                else if (_alternateActive)
                {
                    SwitchScreen(false);
                    RestoreCursor();
                }
                break;
            case 66: _applicationKeypad = on; break;
            case 1000: _mouseTracking = on ? MouseTracking.Normal : MouseTracking.None; break;
            case 1002: _mouseTracking = on ? MouseTracking.ButtonEvent : MouseTracking.None; break;
            case 1003: _mouseTracking = on ? MouseTracking.AnyEvent : MouseTracking.None; break;
            case 1004: _focusReporting = on; break;
            // Resetting an encoding reverts to Default only if that encoding is the active one.
            // Resetting 1005 while SGR encoding is on leaves SGR.
            case 1005: _mouseEncoding = on ? MouseEncoding.Utf8 : _mouseEncoding == MouseEncoding.Utf8 ? MouseEncoding.Default : _mouseEncoding; break;
            case 1006: _mouseEncoding = on ? MouseEncoding.Sgr : _mouseEncoding == MouseEncoding.Sgr ? MouseEncoding.Default : _mouseEncoding; break;
            case 1007: _alternateScroll = on; break;
            case 2004: _bracketedPaste = on; break;
        }
    }

    /// <summary>
    /// Blanks the active screen with the current background; the cursor does not move.
    /// </summary>
    private void ClearScreen()
    {
        var blank = Blank;
        foreach (var line in _screen) line.Clear(blank);
        Touch(0, _rows - 1);
    }

    private void SwitchScreen(bool alternate)
    {
        // Switching to the screen already shown changes nothing, so its contents and dirty state
        // are left alone.
        if (alternate == _alternateActive) return;

        // The cursor position is shared by both screens and is not moved here; only the primary
        // row is remembered for Resize.
        if (alternate) _primaryRowAtSwitch = _row;

        _alternateActive = alternate;
        _screen = alternate ? _alternate : _primary;
        _pendingWrap = false;
        TouchAll();
    }

    // --- Status reports -------------------------------------------------

    private int QueryDecMode(int mode) => mode switch
    {
        1 => _applicationCursorKeys ? 1 : 2,
        5 => _reverseVideo ? 1 : 2,
        6 => _originMode ? 1 : 2,
        7 => _autoWrap ? 1 : 2,
        9 => _mouseTracking == MouseTracking.X10 ? 1 : 2,
        12 => _cursorBlink ? 1 : 2,
        25 => _cursorVisible ? 1 : 2,
        47 or 1047 or 1049 => _alternateActive ? 1 : 2,
        66 => _applicationKeypad ? 1 : 2,
        1000 => _mouseTracking == MouseTracking.Normal ? 1 : 2,
        1002 => _mouseTracking == MouseTracking.ButtonEvent ? 1 : 2,
        1003 => _mouseTracking == MouseTracking.AnyEvent ? 1 : 2,
        1004 => _focusReporting ? 1 : 2,
        1005 => _mouseEncoding == MouseEncoding.Utf8 ? 1 : 2,
        1006 => _mouseEncoding == MouseEncoding.Sgr ? 1 : 2,
        1007 => _alternateScroll ? 1 : 2,
        2004 => _bracketedPaste ? 1 : 2,
        _ => 0,
    };

    /// <summary>
    /// Both query methods report 1 for set, 2 for reset and 0 for an unrecognised mode, the values
    /// DECRQM answers with.
    /// </summary>
    private int QueryAnsiMode(int mode) => mode switch
    {
        4 => _insertMode ? 1 : 2,
        20 => _newLineMode ? 1 : 2,
        _ => 0,
    };

    private void SetCursorStyle(int style)
    {
        // DECSCUSR: 0-2 give a block, 3-4 an underline and 5-6 a bar, with blinking for 0 and for
        // odd values. Styles above 6 are ignored.
        if (style > 6) return;
        _cursorShape = style is 3 or 4 ? CursorShape.Underline : style is 5 or 6 ? CursorShape.Bar : CursorShape.Block;
        _cursorBlink = style == 0 || (style & 1) == 1;
        Touch(_row);
    }

    private void DeviceStatusReport(int what, bool dec)
    {
        switch (what)
        {
            case 5 when !dec: Send("\x1b[0n"); break;
            case 6:
            {
                // CPR is 1-based and, in origin mode, relative to the top margin. With the top
                // margin on row 5 and the cursor on row 7, column 0, the answer is ESC[3;1R.
                int row = _originMode ? _row - _scrollTop + 1 : _row + 1;
                Send(dec ? $"\x1b[?{row};{_column + 1}R" : $"\x1b[{row};{_column + 1}R");
                break;
            }
        }
    }

    // --- Graphic rendition ----------------------------------------------

    private void SelectGraphicRendition()
    {
        // A bare CSI m resets the rendition.
        if (_paramCount == 0) { ResetAttributes(); return; }

        for (int i = 0; i < _paramCount; i++)
        {
            // Colon-separated components belong to the parameter in hand; skip them so the
            // truecolour form `38:2:0:255:0:0` is read in one go below.
            int next = i + 1;
            while (next < _paramCount && _subParams[next]) next++;
            // Parameters that follow and are marked as sub-parameters belong to this one. For
            // "38:2:0:255:0:0", subCount is 5.
            int subCount = next - i - 1;

            // An omitted parameter (-1) counts as 0, so CSI ;1 m resets and then sets bold.
            int p = Math.Max(_params[i], 0);
            switch (p)
            {
                case 0: ResetAttributes(); break;
                case 1: _flags |= CellFlags.Bold; break;
                case 2: _flags |= CellFlags.Faint; break;
                case 3: _flags |= CellFlags.Italic; break;
                case 4:
                {
                    // Colon form carries the style: 4:0 none, 4:1 single, 4:2 double, 4:3-5 single.
                    int style = subCount > 0 ? Math.Max(_params[i + 1], 0) : 1;
                    _flags &= ~(CellFlags.Underline | CellFlags.DoubleUnderline);
                    if (style == 2) _flags |= CellFlags.DoubleUnderline;
                    else if (style != 0) _flags |= CellFlags.Underline;
                    break;
                }
                case 5 or 6: _flags |= CellFlags.Blink; break;
                case 7: _flags |= CellFlags.Inverse; break;
                case 8: _flags |= CellFlags.Hidden; break;
                case 9: _flags |= CellFlags.Strikethrough; break;
                // SGR 21 selects double underline and drops single underline.
                case 21: _flags = (_flags & ~CellFlags.Underline) | CellFlags.DoubleUnderline; break;
                case 22: _flags &= ~(CellFlags.Bold | CellFlags.Faint); break;
                case 23: _flags &= ~CellFlags.Italic; break;
                case 24: _flags &= ~(CellFlags.Underline | CellFlags.DoubleUnderline); break;
                case 25: _flags &= ~CellFlags.Blink; break;
                case 27: _flags &= ~CellFlags.Inverse; break;
                case 28: _flags &= ~CellFlags.Hidden; break;
                case 29: _flags &= ~CellFlags.Strikethrough; break;

                case >= 30 and <= 37: _foreground = TerminalColor.Indexed(p - 30); break;
                case >= 90 and <= 97: _foreground = TerminalColor.Indexed(p - 90 + 8); break;
                case >= 40 and <= 47: _background = TerminalColor.Indexed(p - 40); break;
                case >= 100 and <= 107: _background = TerminalColor.Indexed(p - 100 + 8); break;

                case 38 or 48 or 58:
                    // With sub-parameters the colour comes from the colon form. Otherwise the
                    // semicolon form consumes following parameters by advancing next; for
                    // "1;38;5;196", next moves from 2 to 4 and the loop ends.
                    var color = subCount > 0 ? ColorFromSubParams(i + 1, subCount) : ColorFromParams(ref next);
                    if (color is { } c)
                    {
                        if (p == 38) _foreground = c;
                        else if (p == 48) _background = c;
                        // 58 sets the underline colour, which the model does not carry
                    }
                    break;

                case 39: _foreground = default; break;
                case 49: _background = default; break;
                case 53: _flags |= CellFlags.Overline; break;
                case 55: _flags &= ~CellFlags.Overline; break;
            }

            // Skips the sub-parameters and any parameters a colour consumed.
            i = next - 1;
        }
    }

    /// <summary>
    /// SGR 0: no flags and default colours.
    /// </summary>
    private void ResetAttributes()
    {
        _flags = CellFlags.None;
        _foreground = default;
        _background = default;
    }

    /// <summary>Colon form, e.g. <c>38:2:cs:r:g:b</c>, where some hosts add a colour space id.</summary>
    private TerminalColor? ColorFromSubParams(int first, int count)
    {
        // "38:5:n" gives an indexed colour clamped to 0-255. "38:2:r:g:b" carries four components,
        // and five or more means a colour-space id precedes r. For example, 38:2:10:20:30 gives
        // (10,20,30), and an omitted channel (-1) becomes 0. Any other shape returns null and
        // leaves the colour unchanged.
        int mode = _params[first];
        if (mode == 5 && count >= 2)
            return TerminalColor.Indexed(Math.Clamp(_params[first + 1], 0, 255));

        if (mode == 2 && count >= 4)
        {
            int p = count >= 5 ? first + 2 : first + 1; // skip colour-space id when present
            return TerminalColor.FromRgb(Channel(_params[p]), Channel(_params[p + 1]), Channel(_params[p + 2]));
        }

        return null;
    }

    /// <summary>Semicolon form, e.g. <c>38;2;r;g;b</c>; consumes the parameters it uses.</summary>
    private TerminalColor? ColorFromParams(ref int next)
    {
        // "5;n" gives an indexed colour and "2;r;g;b" an RGB colour.
        if (next >= _paramCount) return null;
        int mode = _params[next];

        if (mode == 5 && next + 1 < _paramCount)
        {
            var color = TerminalColor.Indexed(Math.Clamp(_params[next + 1], 0, 255));
            next += 2;
            return color;
        }

        if (mode == 2 && next + 3 < _paramCount)
        {
            var color = TerminalColor.FromRgb(Channel(_params[next + 1]), Channel(_params[next + 2]), Channel(_params[next + 3]));
            next += 4;
            return color;
        }

        // An unknown or truncated form, such as "38;2;255", abandons the rest of the SGR rather
        // than reading colour numbers as attributes.
        next = _paramCount;
        return null;
    }

    /// <summary>
    /// Clamps a colour component to 0-255; an omitted -1 becomes 0.
    /// </summary>
    private static int Channel(int value) => Math.Clamp(value, 0, 255);

    // --- Selection-free text extraction ---------------------------------

    /// <summary>
    /// Returns text between two absolute positions (see <see cref="LineCount"/>). Lines that
    /// wrapped are joined without a separator when <paramref name="rectangular"/> is false.
    /// </summary>
    public string GetText(int startLine, int startColumn, int endLine, int endColumn, bool rectangular = false, string lineBreak = "\r\n")
    {
        // A rectangular request takes the bounding box of the two corners. A linear one swaps the
        // endpoints when they are given in reverse.
        if (rectangular)
        {
            (startLine, endLine) = (Math.Min(startLine, endLine), Math.Max(startLine, endLine));
            (startColumn, endColumn) = (Math.Min(startColumn, endColumn), Math.Max(startColumn, endColumn));
        }
        else if (startLine > endLine || (startLine == endLine && startColumn > endColumn))
        {
            (startLine, endLine) = (endLine, startLine);
            (startColumn, endColumn) = (endColumn, startColumn);
        }

        // Lines are absolute (scrollback first), and a request wholly outside the document returns
        // "".
        int total = LineCount;
        if (endLine < 0 || startLine >= total) return "";
        // In linear mode, a start before the document moves to the start of the first line and an
        // end past it moves to the end of the last line. In rectangular mode only the line range
        // is clipped.
        if (startLine < 0) { startLine = 0; if (!rectangular) startColumn = 0; }
        if (endLine >= total) { endLine = total - 1; if (!rectangular) endColumn = int.MaxValue; }

        var text = new StringBuilder();
        for (int l = startLine; l <= endLine; l++)
        {
            var line = GetLine(l);
            bool lastLine = l == endLine;
            // Interior lines of a linear request are taken whole; rectangular requests take the
            // same column span from every line.
            int from = rectangular || l == startLine ? startColumn : 0;
            int to = rectangular || lastLine ? endColumn : int.MaxValue;

            // A full line that wraps continues without a break; other lines have their
            // trailing blanks trimmed.
            bool joins = !rectangular && !lastLine && line.Wrapped && to >= line.Length;
            // A wrapped line whose range reaches its end is joined to the next with no break and
            // keeps its trailing blanks. Otherwise trailing blanks are trimmed and lineBreak is
            // appended, except after the last line.
            line.AppendText(text, from, to, trimTrailingBlanks: !joins);
            if (!lastLine && !joins) text.Append(lineBreak);
        }
        return text.ToString();
    }

    /// <summary>
    /// Covers only the current screen's rows, not the scrollback.
    /// </summary>
    public string GetScreenText(string lineBreak = "\r\n")
        => GetText(ScrollbackCount, 0, LineCount - 1, int.MaxValue, false, lineBreak);

    /// <summary>
    /// Finds every case-sensitive (or not) occurrence of <paramref name="text"/> in the
    /// scrollback and the screen, in absolute coordinates, in document order.
    ///
    /// Matches that straddle a wrapped line are found too: logical lines are matched as one
    /// string and mapped back through a cell index. Writing to the terminal while the results
    /// are enumerated is an error.
    /// </summary>
    public IEnumerable<TextMatch> Find(string text, bool caseSensitive = false)
    {
        // The body runs lazily, from the first MoveNext, and the Revision it captures then is
        // rechecked after each match it yields. OrdinalIgnoreCase is used when caseSensitive is
        // false.
        if (string.IsNullOrEmpty(text)) yield break;

        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        long revision = _revision;
        int total = LineCount;

        var buffer = new StringBuilder();
        var positions = new List<long>();
        int line = 0;

        // Rows are gathered into logical lines while they are marked Wrapped. The last line in the
        // document never continues.
        while (line < total)
        {
            // Gather a logical line: `wrapped == true` lines continue on to the next row.
            buffer.Clear();
            positions.Clear();
            bool wrapped;
            do
            {
                var current = GetLine(line);
                // Trailing blanks are trimmed only at the end of a logical line, so a match may
                // span the spaces that fill a wrapped row.
                wrapped = current.Wrapped && line + 1 < total;
                current.AppendSearchText(buffer, positions, line, trimTrailingBlanks: !wrapped);
                line++;
            }
            while (wrapped);

            // A logical line shorter than the search text cannot match.
            if (buffer.Length < text.Length) continue;

            // Matches do not overlap: the search resumes after each one, so "aa" is found once in
            // "aaa".
            string haystack = buffer.ToString();
            for (int from = 0; (from = haystack.IndexOf(text, from, comparison)) >= 0; from += text.Length)
            {
                // Match coordinates are start inclusive, end exclusive one past the last cell.
                long start = positions[from];
                // Each buffer character maps to a cell position that is decoded as line in the
                // high 32 bits and column in the low 32.
                long last = positions[from + text.Length - 1];

                int startLine = (int)(start >> 32), startColumn = (int)start;
                int endLine = (int)(last >> 32), endColumn = (int)last;
                // The end is one past the last cell, two cells past it when the last character is
                // a wide lead.
                endColumn += (GetLine(endLine)[endColumn].Flags & CellFlags.Wide) != 0 ? 2 : 1;

                int length = endColumn - startColumn;
                for (int l = startLine; l < endLine; l++) length += GetLine(l).Length;

                yield return new TextMatch(startLine, startColumn, length, endLine, endColumn);

                // Checked after the caller resumes, so a write made while holding a match surfaces
                // on the next MoveNext.
                if (revision != _revision)
                    throw new InvalidOperationException("The terminal was written to during a search.");
            }
        }
    }

    /// <summary><c>*0</c>, DEC Special Graphics, where <c>_</c> through <c>~</c> map to symbols.</summary>
    private static readonly char[] SpecialGraphics =
    [
        ' ', '◆', '▒', '␉', '␌', '␍', '␊', '°', '±', '␤', '␋', '┘', '┐', '┌', '└', '┼',
        '⎺', '⎻', '─', '⎼', '⎽', '├', '┤', '┴', '┬', '│', '≤', '≥', 'π', '≠', '£', '·',
    ];
}
