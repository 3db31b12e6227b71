/*
 * Hosts a terminal emulator inside a Windows Forms control. Host bytes enter through Feed, and
 * keystrokes, pastes, mouse reports and focus reports leave through the Input event. Methods that
 * change state mostly just set a dirty flag. A 16 ms timer turns that flag into a scroll bar
 * update and an invalidation, and OnPaint then reads the visible lines under the lock and draws
 * runs of cells. Selections are kept as absolute line keys (emulator line index plus the count of
 * lines dropped from scrollback), so they stay on the same text while old lines are trimmed. Font
 * or size changes re-measure the cell, and Layout may then resize the emulator grid and raise
 * GridResized.
 */
using Remote.Sessions;
using Remote.Terminal;

namespace Remote.App;

/// <summary>The emulated terminal: rendering, scrolling, selection, search, and input.</summary>
internal sealed class TerminalControl : System.Windows.Forms.Control
{
    /// <summary>
    /// Most reads and writes of the emulator happen inside a _gate scope, and each scope is kept
    /// short. Events such as GridResized and Input are raised after the scope ends.
    /// </summary>
    private readonly Remote.Terminal.TerminalEmulator _emulator;
    private readonly System.Threading.Lock _gate = new();
    private readonly System.Windows.Forms.VScrollBar _scroll = new() { Dock = System.Windows.Forms.DockStyle.Right };
    /// <summary>
    /// Repaints are coalesced: each tick checks _dirty, so any number of Feed calls between two
    /// ticks costs one scroll bar update and one paint.
    /// </summary>
    private readonly System.Windows.Forms.Timer _frame = new() { Interval = 16 }; // ~60fps repaint
    /// <summary>
    /// Each tick flips the cursor phase and clears a bell flash, so a flash lasts until the next
    /// blink tick (at most 530 ms).
    /// </summary>
    private readonly System.Windows.Forms.Timer _blink = new() { Interval = 530 };
    /// <summary>
    /// Bold and italic variants of _font, keyed by the FontStyle value. FontFor creates them on
    /// demand, and SetFont disposes all of them whenever the base font changes.
    /// </summary>
    private readonly Dictionary<int, System.Drawing.Font> _fonts = [];
    private Remote.Terminal.TerminalPalette _palette = Remote.Terminal.TerminalPalette.ByName(null);
    private System.Drawing.Font _font = new("Consolas", 11f);
    private string _fontName = "Consolas";
    private float _fontSize = 11;
    /// <summary>
    /// Pixel size of one character cell. This is only a starting guess until SetFont measures the
    /// real font; Layout and every paint and hit-test position derive from it.
    /// </summary>
    private System.Drawing.Size _cell = new(8, 16);
    /// <summary>
    /// Set by anything that needs a repaint or a scroll bar refresh; the frame timer reads and
    /// clears it.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// Cursor blink phase. Send and focus changes force it on, so the cursor is visible right after
    /// typing or focusing.
    /// </summary>
    private bool _cursorOn = true;

    /// <summary>
    /// Set by a bell in flash mode. OnPaint XORs it with reverse video, so the whole screen inverts
    /// until the next blink tick clears it.
    /// </summary>
    private bool _flash;
    /// <summary>
    /// Set when OnKeyDown consumed a key, so the OnKeyPress that may follow does not send the same
    /// character a second time.
    /// </summary>
    private bool _handledKey;
    /// <summary>
    /// How many lines the view is scrolled up from the live screen; 0 is the bottom, and the cursor
    /// is drawn only there. It is clamped to 0..ScrollbackCount by UpdateScrollBar and ScrollBy.
    /// </summary>
    private int _scrolledBack;

    // Selection: absolute line keys and columns.
    private (long line, int column)? _anchor, _caret;
    /// <summary>
    /// True only while a left-button drag is extending the selection; OnMouseUp clears it.
    /// </summary>
    private bool _selecting;

    // Find.
    private System.Collections.Generic.List<Remote.Terminal.TextMatch> _matches = [];
    private int _match = -1;

    // Mouse reporting.
    private int _mouseButtons;

    /// <summary>
    /// The grid starts at 80x24 until Layout can measure the client area. Emulator output (its own
    /// replies) goes straight to Input, while bell and title changes are handed to Ui.Post rather
    /// than run inline.
    /// </summary>
    public TerminalControl(int scrollback)
    {
        _emulator = new Remote.Terminal.TerminalEmulator(80, 24, scrollback);
        _emulator.Output += bytes => Input?.Invoke(bytes);
        _emulator.Bell += () => Ui.Post(this, OnBell);
        _emulator.TitleChanged += title => Ui.Post(this, () => TitleChanged?.Invoke(title));

        // OnPaint fills the whole client area itself, so Opaque and AllPaintingInWmPaint skip the
        // background erase, and double buffering removes flicker. Selectable together with TabStop
        // lets the control take keyboard focus.
        SetStyle(
            System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint
                | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer | System.Windows.Forms.ControlStyles.Selectable
                | System.Windows.Forms.ControlStyles.Opaque, true);
        TabStop = true;
        Controls.Add(_scroll);
        // This inverts UpdateScrollBar's Value = lines - scrolledBack. Example with 100 scrollback
        // lines and 24 rows: Maximum 123 and LargeChange 24 give a top value of 100. Value 100
        // gives scrolledBack 0, and value 0 gives scrolledBack 100.
        _scroll.ValueChanged += (_, _) =>
        {
            _scrolledBack = System.Math.Max(0, _scroll.Maximum - _scroll.LargeChange + 1 - _scroll.Value);
            Invalidate();
        };

        // Only this tick turns _dirty into work. The scroll bar is synced before invalidating so
        // both reflect the same scrollback count.
        _frame.Tick += (_, _) =>
        {
            if (_dirty)
            {
                _dirty = false;
                UpdateScrollBar();
                Invalidate();
            }
        };
        _blink.Tick += (_, _) => { _cursorOn = !_cursorOn; _flash = false; _dirty = true; };
        _frame.Start();
        _blink.Start();
        Cursor = System.Windows.Forms.Cursors.IBeam;
    }

    /// <summary>Bytes the host must send to the remote end.</summary>
    public event System.Action<byte[]>? Input;

    /// <summary>Raised when the emulated grid changes size.</summary>
    public event System.Action<int, int>? GridResized;

    /// <summary>Raised when the window title changes.</summary>
    public event System.Action<string>? TitleChanged;

    public int Columns => _emulator.Columns;
    public int Rows => _emulator.Rows;
    public bool CopyOnSelect { get; set; }
    public bool BackspaceSendsDelete { get; set; } = true;
    public bool PasteOnRightClick { get; set; } = true;
    public bool BoldIsBright { get; set; } = true;
    public string BellMode { get; set; } = "flash"; // none|flash|sound
    public bool BlinkCursor { get; set; } = true;
    public string CursorStyle { get; set; } = "block";
    /// <summary>
    /// A plain click sets anchor and caret to the same cell, and that empty range does not count as
    /// a selection.
    /// </summary>
    public bool HasSelection => _anchor is not null && _caret is not null && _anchor != _caret;
    /// <summary>
    /// Forwarded to the emulator without taking _gate.
    /// </summary>
    public bool LocalEcho { get => _emulator.LocalEcho; set => _emulator.LocalEcho = value; }

    /// <summary>Applies settings, with a per-profile color scheme and Backspace key.</summary>
    public void Apply(AppSettings settings, SessionProfile? profile)
    {
        // The profile's scheme wins if it is non-empty, then the global scheme, then a built-in
        // dark or light scheme chosen by Ui.Dark.
        _palette = Remote.Terminal.TerminalPalette.ByName(profile?.ColorScheme is { Length: > 0 } scheme
            ? scheme
            : settings.ColorScheme is { Length: > 0 } global ? global : Ui.Dark ? "Welradex Dark" : "Welradex Light");
        CopyOnSelect = settings.CopyOnSelect;
        PasteOnRightClick = settings.PasteOnRightClick;
        BoldIsBright = settings.BoldIsBright;
        BellMode = settings.Bell;
        BlinkCursor = settings.CursorBlink;
        CursorStyle = settings.CursorStyle;
        // Without a profile, Backspace and local echo keep their current values instead of being
        // reset.
        if (profile is not null)
        {
            BackspaceSendsDelete = profile.BackspaceSendsDelete;
            LocalEcho = profile.LocalEcho;
        }
        // Scrollback is clamped to 0..1,000,000 lines; wrapping follows the global setting only.
        using (_gate.EnterScope())
        {
            _emulator.ScrollbackLimit = System.Math.Clamp(settings.Scrollback, 0, 1_000_000);
            _emulator.AutoWrap = settings.WrapLines;
        }
        _fontName = settings.FontName;
        // The configured size is clamped to 6..48 points; zoom can then take the effective
        // FontSize up to 72.
        _fontSize = System.Math.Clamp(settings.FontSize, 6f, 48f);
        ApplyFont();
    }

    /// <summary>Multiline paste confirmation; return the text to send, or empty to cancel.</summary>
    public System.Func<string, string>? ReviewPaste { get; set; }

    /// <summary>Raised after the font size changes through zooming.</summary>
    public event System.Action<float>? Zoomed;

    /// <summary>Current font size, including any zoom.</summary>
    public float FontSize => System.Math.Clamp(_fontSize + _zoom, 6f, 72f);

    /// <summary>Zooms by discrete steps (0 resets to the configured size).</summary>
    public void Zoom(int steps)
    {
        // _zoom is kept as an offset from the configured size, so the clamp lands exactly on the
        // limit. Example with size 11: +1 gives clamp(12) - 11 = 1. At _zoom 61, +1 gives
        // clamp(73) = 72, so _zoom stays 61, FontSize does not change, and no font rebuild or
        // Zoomed event follows. A step of 0 clears the offset.
        var before = FontSize;
        _zoom = steps == 0 ? 0 : System.Math.Clamp(_fontSize + _zoom + steps, 6f, 72f) - _fontSize;
        if (FontSize != before)
        {
            ApplyFont();
            Zoomed?.Invoke(FontSize);
        }
    }
    /// <summary>
    /// Point offset added to the configured size. It is kept inside the 6..72 range, so steps past
    /// either end have no effect.
    /// </summary>
    private float _zoom;

    /// <summary>
    /// Builds the font at FontSize (configured size plus zoom); Apply and Zoom call this.
    /// </summary>
    private void ApplyFont()
    {
        // A font name that cannot be created, or that the system answers with another family (as Mono does, without
        // a throw), falls back to Consolas at the same size, and where that is not given either, to the system's
        // monospaced family: the cells are measured from the font.
        SetFont(Given(_fontName) ?? Given("Consolas") ?? new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, FontSize));
    }

    /// <summary>
    /// Returns a font only when the created font reports the requested family name, compared
    /// case-insensitively. A substituted font is disposed, and an ArgumentException from the
    /// constructor is absorbed; both cases return null so the caller can try the next name.
    /// </summary>
    private System.Drawing.Font? Given(string name)
    {
        try
        {
            var font = new System.Drawing.Font(name, FontSize);
            if (font.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase)) return font;
            font.Dispose();
        }
        catch (System.ArgumentException) { }
        return null;
    }

    /// <summary>
    /// The cached variants and the old font are disposed before swapping, so FontFor rebuilds
    /// variants from the new font. Width is averaged over ten M's and rounded: a measured 83 px
    /// gives 8 px. Both sides are at least 1, which keeps the divisions in Layout and CellAt away
    /// from zero. Layout then recomputes the grid.
    /// </summary>
    private void SetFont(System.Drawing.Font font)
    {
        foreach (var variant in _fonts.Values) { variant.Dispose(); }
        _fonts.Clear();
        _font.Dispose();
        _font = font;
        using var graphics = CreateGraphics();
        var cell = System.Windows.Forms.TextRenderer.MeasureText(graphics, "MMMMMMMMMM", _font, new System.Drawing.Size(int.MaxValue, int.MaxValue),
            System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.NoPrefix);
        _cell = new System.Drawing.Size(System.Math.Max(1, (int)System.Math.Round(cell.Width / 10.0)), System.Math.Max(1, cell.Height));
        Layout();
        _dirty = true;
    }

    /// <summary>
    /// Cells with neither bold nor italic use the base font. Underline, strikethrough and overline
    /// are drawn as lines in PaintLine, not as font styles.
    /// </summary>
    private System.Drawing.Font FontFor(Remote.Terminal.CellFlags flags)
    {
        var style = (flags.HasFlag(Remote.Terminal.CellFlags.Bold) ? System.Drawing.FontStyle.Bold : 0)
                  | (flags.HasFlag(Remote.Terminal.CellFlags.Italic) ? System.Drawing.FontStyle.Italic : 0);
        if (style == 0)
        {
            return _font;
        }
        if (!_fonts.TryGetValue((int)style, out var variant))
        {
            _fonts[(int)style] = variant = new System.Drawing.Font(_font, style);
        }
        return variant;
    }

    // =================================================================== emulation

    /// <summary>Feeds host bytes into the emulator.</summary>
    public void Feed(System.ReadOnlySpan<byte> data)
    {
        // Only the write is under the lock; drawing happens later, on the frame timer.
        using (_gate.EnterScope())
        {
            _emulator.Write(data);
        }
        _dirty = true;
    }

    /// <summary>Writes a status line into the scrollback.</summary>
    public void Notice(string text)
    {
        using (_gate.EnterScope())
        {
            // A CRLF is inserted first if the cursor is mid-line, so the notice starts at column
            // 0. SGR 0;2 makes the notice faint (Colors blends it toward the background), then SGR
            // 0 and CRLF restore normal text on a fresh line.
            var lead = _emulator.CursorColumn == 0 ? "" : "\r\n";
            _emulator.Write(lead + "\x1b[0;2m" + text + "\x1b[0m\r\n");
        }
        _dirty = true;
    }

    /// <summary>Clears the scrollback.</summary>
    public void ClearScrollback()
    {
        // The selection is cleared because its line keys may point at removed lines. The view also
        // returns to the bottom.
        using (_gate.EnterScope())
        {
            _emulator.ClearScrollback();
        }
        ClearSelection();
        _scrolledBack = 0;
        _dirty = true;
    }

    /// <summary>Resets the emulated screen.</summary>
    public void ResetTerminal()
    {
        // The selection and find results are left as they were.
        using (_gate.EnterScope())
        {
            _emulator.Reset();
        }
        _dirty = true;
    }

    /// <summary>
    /// Only "sound" and "flash" do anything; "none" and any other value ignore the bell.
    /// </summary>
    private void OnBell()
    {
        if (BellMode == "sound")
        {
            System.Media.SystemSounds.Beep.Play();
        }
        else if (BellMode == "flash")
        {
            _flash = true;
            _dirty = true;
        }
    }

    protected override void OnResize(System.EventArgs e)
    {
        base.OnResize(e);
        Layout();
    }

    /// <summary>
    /// This returns early before the handle exists or when the client is no wider than the scroll
    /// bar; OnHandleCreated calls it again. Columns leave the scroll bar and a 4 px margin (cells
    /// start at x = 2), and rows leave 2 px (cells start at y = 1). Example: width 700, scroll bar
    /// 17 and cell width 8 give (700 - 17 - 4) / 8 = 84 columns. The emulator is resized only on an
    /// actual change, and GridResized is raised outside the lock.
    /// </summary>
    private void Layout()
    {
        if (!IsHandleCreated || ClientSize.Width <= _scroll.Width || ClientSize.Height <= 0)
        {
            return;
        }
        var columns = System.Math.Max(2, (ClientSize.Width - _scroll.Width - 4) / _cell.Width);
        var rows = System.Math.Max(1, (ClientSize.Height - 2) / _cell.Height);
        bool resized;
        using (_gate.EnterScope())
        {
            resized = columns != _emulator.Columns || rows != _emulator.Rows;
            if (resized)
            {
                _emulator.Resize(columns, rows);
            }
        }
        if (resized)
        {
            GridResized?.Invoke(columns, rows);
        }
        _dirty = true;
    }

    protected override void OnHandleCreated(System.EventArgs e)
    {
        base.OnHandleCreated(e);
        Layout();
    }

    // ===================================================================== scroll

    private void UpdateScrollBar()
    {
        // The range is 0..lines + rows - 1 with a page of rows, so Value = lines - scrolledBack
        // puts the thumb at the bottom when live. Maximum is at least rows so the bar stays valid
        // with no scrollback. Properties are assigned only on a difference, because setting Value
        // raises ValueChanged, which recomputes _scrolledBack and invalidates. The bar is disabled
        // while there is no scrollback.
        int lines, rows;
        using (_gate.EnterScope())
        {
            lines = _emulator.ScrollbackCount;
            rows = _emulator.Rows;
        }
        _scrolledBack = System.Math.Clamp(_scrolledBack, 0, lines);
        var maximum = lines + rows - 1;
        var value = lines - _scrolledBack;
        if (_scroll.Maximum != maximum || _scroll.LargeChange != rows || _scroll.Value != value)
        {
            _scroll.Minimum = 0;
            _scroll.Maximum = System.Math.Max(maximum, rows);
            _scroll.LargeChange = rows;
            _scroll.Value = System.Math.Clamp(value, 0, System.Math.Max(0, _scroll.Maximum - _scroll.LargeChange + 1));
        }
        _scroll.Enabled = lines > 0;
    }

    private void ScrollBy(int lines)
    {
        // Positive counts scroll up into history; the result is clamped to 0..ScrollbackCount.
        int total;
        using (_gate.EnterScope())
        {
            total = _emulator.ScrollbackCount;
        }
        _scrolledBack = System.Math.Clamp(_scrolledBack + lines, 0, total);
        _dirty = true;
    }

    // ====================================================================== paint

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        // The whole frame is drawn under the lock so the emulator cannot change mid-paint. Reverse
        // video XOR the bell flash picks the screen fill, so a flash while in reverse video shows
        // normal colors. OR-ing 0xff000000 gives the palette's RGB value full alpha.
        var graphics = e.Graphics;
        using (_gate.EnterScope())
        {
            var reverse = _emulator.ReverseVideo ^ _flash;
            using (var background = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(unchecked((int)0xff000000) | (reverse ? _palette.Foreground : _palette.Background))))
            {
                graphics.FillRectangle(background, ClientRectangle);
            }
            // top is the emulator index of the first visible line. Adding dropped turns each index
            // into the absolute key that selections use.
            var top = _emulator.ScrollbackCount - _scrolledBack;
            var dropped = _emulator.ScrollbackDropped;
            var (from, to) = Selection();
            var text = new System.Text.StringBuilder();
            for (var row = 0; row < _emulator.Rows; row++)
            {
                var lineIndex = top + row;
                if (lineIndex < 0 || lineIndex >= _emulator.LineCount)
                {
                    continue;
                }
                PaintLine(graphics, _emulator.GetLine(lineIndex), row, lineIndex + dropped, from, to, reverse, text);
            }
            // The cursor is drawn only at the live view and when the emulator shows it. Unfocused,
            // it is always drawn (as an outline); focused, it follows the blink phase unless
            // blinking is off.
            if (_scrolledBack == 0 && _emulator.CursorVisible && (Focused ? _cursorOn || !BlinkCursor : true))
            {
                PaintCursor(graphics, top);
            }
        }
    }

    /// <summary>
    /// Walks the row left to right. Runs of simple cells with the same flags, colors and selection
    /// state are joined into one DrawText call. A cell that is not simple ends its run after
    /// itself, so each such glyph is drawn in its own cell.
    /// </summary>
    private void PaintLine(System.Drawing.Graphics graphics, Remote.Terminal.TerminalLine line, int row, long id, (long line, int column) from, (long line, int column) to,
        bool reverse, System.Text.StringBuilder text)
    {
        var y = 1 + row * _cell.Height;
        var columns = _emulator.Columns;
        for (var column = 0; column < columns;)
        {
            var cell = line[column];
            // Selection compares absolute keys, but find matches hold emulator indices, so dropped
            // lines are subtracted before calling Matched.
            var selected = Selected(id, column, from, to) || Matched(id - _emulator.ScrollbackDropped, column);
            var (fore, back) = Colors(cell, selected, reverse);
            var start = column;

            // Batch cells sharing colors and attributes into one draw.
            text.Clear();
            var simple = IsSimple(cell);
            while (true)
            {
                // Empty and hidden cells draw as spaces, and combining marks are appended after
                // their base character.
                text.Append(cell.Rune == 0 || cell.Flags.HasFlag(Remote.Terminal.CellFlags.Hidden) ? " " : char.ConvertFromUtf32(cell.Rune));
                if (line.HasCombining && line.GetCombining(column) is { } combining)
                {
                    text.Append(combining);
                }
                column++;
                if (!simple || column >= columns)
                {
                    break;
                }
                var next = line[column];
                var nextSelected = Selected(id, column, from, to) || Matched(id - _emulator.ScrollbackDropped, column);
                if (!IsSimple(next) || next.Flags != cell.Flags || nextSelected != selected
                    || next.Foreground != cell.Foreground || next.Background != cell.Background)
                {
                    break;
                }
                cell = next;
            }

            var first = line[start];
            // A wide cell spans two columns and moves the loop past its tail. A WideTail cell on
            // its own is skipped, since its head already covered it.
            var spanColumns = first.Flags.HasFlag(Remote.Terminal.CellFlags.Wide) ? 2 : column - start;
            var width = spanColumns * _cell.Width;
            if (first.Flags.HasFlag(Remote.Terminal.CellFlags.Wide))
            {
                column = start + 2;
            }
            else if (first.Flags.HasFlag(Remote.Terminal.CellFlags.WideTail))
            {
                continue;
            }
            var rectangle = new System.Drawing.Rectangle(2 + start * _cell.Width, y, width, _cell.Height);
            // The default background is already filled by OnPaint, so a fill is needed only for
            // other colors, selection or reverse video.
            if (back != _palette.Background || selected || reverse)
            {
                using var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(unchecked((int)0xff000000) | back));
                graphics.FillRectangle(fill, rectangle);
            }
            var color = System.Drawing.Color.FromArgb(unchecked((int)0xff000000) | fore);
            // DrawText is skipped for runs that are only whitespace. NoClipping lets glyphs
            // overhang the cell rectangle.
            if (text.ToString().AsSpan().Trim().Length > 0)
            {
                System.Windows.Forms.TextRenderer.DrawText(graphics, text.ToString(), FontFor(first.Flags), rectangle, color,
                    System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.NoClipping
                        | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.PreserveGraphicsClipping);
            }
            // Decorations.
            if ((first.Flags & (Remote.Terminal.CellFlags.Underline | Remote.Terminal.CellFlags.DoubleUnderline | Remote.Terminal.CellFlags.Strikethrough | Remote.Terminal.CellFlags.Overline)) != 0)
            {
                using var pen = new System.Drawing.Pen(color);
                if (first.Flags.HasFlag(Remote.Terminal.CellFlags.Underline) || first.Flags.HasFlag(Remote.Terminal.CellFlags.DoubleUnderline))
                {
                    graphics.DrawLine(pen, rectangle.Left, rectangle.Bottom - 2, rectangle.Right - 1, rectangle.Bottom - 2);
                }
                if (first.Flags.HasFlag(Remote.Terminal.CellFlags.DoubleUnderline))
                {
                    graphics.DrawLine(pen, rectangle.Left, rectangle.Bottom - 4, rectangle.Right - 1, rectangle.Bottom - 4);
                }
                if (first.Flags.HasFlag(Remote.Terminal.CellFlags.Strikethrough))
                {
                    graphics.DrawLine(pen, rectangle.Left, rectangle.Top + rectangle.Height / 2, rectangle.Right - 1, rectangle.Top + rectangle.Height / 2);
                }
                if (first.Flags.HasFlag(Remote.Terminal.CellFlags.Overline))
                {
                    graphics.DrawLine(pen, rectangle.Left, rectangle.Top, rectangle.Right - 1, rectangle.Top);
                }
            }
        }
    }

    /// <summary>
    /// Code points from U+2500 upward (box drawing, block elements and beyond) and wide cells are
    /// never batched.
    /// </summary>
    private static bool IsSimple(Remote.Terminal.Cell cell) =>
        cell.Rune < 0x2500 && (cell.Flags & (Remote.Terminal.CellFlags.Wide | Remote.Terminal.CellFlags.WideTail)) == 0;

    /// <summary>
    /// With BoldIsBright, bold text in indexed colors 0-7 moves up by 8 (red 1 becomes 9). Inverse
    /// XOR reverse video swaps the colors before faint blending, so faint dims whichever color ends
    /// up as foreground. Selection overrides everything.
    /// </summary>
    private (int fore, int back) Colors(Remote.Terminal.Cell cell, bool selected, bool reverse)
    {
        var foreColor = cell.Foreground;
        if (BoldIsBright && cell.Flags.HasFlag(Remote.Terminal.CellFlags.Bold) && foreColor.IsIndexed && foreColor.Index < 8)
        {
            foreColor = Remote.Terminal.TerminalColor.Indexed(foreColor.Index + 8);
        }
        var fore = _palette.Resolve(foreColor, foreground: true);
        var back = _palette.Resolve(cell.Background, foreground: false);
        if (cell.Flags.HasFlag(Remote.Terminal.CellFlags.Inverse) ^ reverse)
        {
            (fore, back) = (back, fore);
        }
        if (cell.Flags.HasFlag(Remote.Terminal.CellFlags.Faint))
        {
            fore = Blend(fore, back);
        }
        return selected ? (_palette.SelectionForeground, _palette.SelectionBackground) : (fore, back);
    }

    /// <summary>
    /// Each channel is (3a + 2b) / 5. Example: white over black gives 255 * 3 / 5 = 153 per
    /// channel, so 0xFFFFFF becomes 0x999999.
    /// </summary>
    private static int Blend(int first, int second)
    {
        // 60% foreground, 40% background.
        return (((first >> 16 & 0xff) * 3 + (second >> 16 & 0xff) * 2) / 5 << 16)
             | (((first >> 8 & 0xff) * 3 + (second >> 8 & 0xff) * 2) / 5 << 8)
             | (((first & 0xff) * 3 + (second & 0xff) * 2) / 5);
    }

    private void PaintCursor(System.Drawing.Graphics graphics, int top)
    {
        // Uses the screen row directly, which matches the drawn rows only at scrolledBack 0;
        // OnPaint checks this before calling.
        var rectangle = new System.Drawing.Rectangle(2 + _emulator.CursorColumn * _cell.Width, 1 + _emulator.CursorRow * _cell.Height, _cell.Width, _cell.Height);
        var color = System.Drawing.Color.FromArgb(unchecked((int)0xff000000) | _palette.Cursor);
        // An underline or bar shape requested by the emulator overrides the configured
        // CursorStyle.
        var style = _emulator.CursorShape == CursorShape.Underline ? "underline" : _emulator.CursorShape == CursorShape.Bar ? "bar" : CursorStyle;
        using var brush = new System.Drawing.SolidBrush(color);
        // Without focus, the cursor is a hollow outline in any style.
        if (!Focused)
        {
            using var pen = new System.Drawing.Pen(color);
            graphics.DrawRectangle(pen, rectangle.Left, rectangle.Top, rectangle.Width - 1, rectangle.Height - 1);
            return;
        }
        if (style == "underline")
        {
            graphics.FillRectangle(brush, rectangle.Left, rectangle.Bottom - 2, rectangle.Width, 2);
        }
        else if (style == "bar")
        {
            graphics.FillRectangle(brush, rectangle.Left, rectangle.Top, 2, rectangle.Height);
        }
        else
        {
            graphics.FillRectangle(brush, rectangle);
            // Redraw the covered character in the background color.
            var line = _emulator.GetLine(top + _emulator.CursorRow);
            var under = line[_emulator.CursorColumn];
            // Blanks and control runes are not redrawn; only a visible character under the block
            // needs its inverse color.
            if (under.Rune > ' ')
            {
                System.Windows.Forms.TextRenderer.DrawText(graphics, char.ConvertFromUtf32(under.Rune), FontFor(under.Flags), rectangle,
                    System.Drawing.Color.FromArgb(unchecked((int)0xff000000) | _palette.Background), System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.SingleLine);
            }
        }
    }

    // ==================================================================== input

    protected override bool IsInputKey(System.Windows.Forms.Keys keyData) => true;

    // Every character is the terminal's too: Mono's forms hand one no control claims to the menu's mnemonics.
    protected override bool IsInputChar(char charCode) => true;

    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData) => base.ProcessCmdKey(ref msg, keyData);

    protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Reset on every key down, so a stale flag from an earlier key cannot swallow this key's
        // character.
        _handledKey = false;
        if (e.Handled)
        {
            return;
        }

        var modifiers = (e.Shift ? KeyModifiers.Shift : 0) | (e.Alt ? KeyModifiers.Alt : 0) | (e.Control ? KeyModifiers.Control : 0);

        // Host-side shortcuts.
        if (e.Control && e.Shift && e.KeyCode == System.Windows.Forms.Keys.C || (e.Control && e.KeyCode == System.Windows.Forms.Keys.Insert))
        {
            Copy();
            Handled(e);
            return;
        }
        if (e.Control && e.Shift && e.KeyCode == System.Windows.Forms.Keys.V || (e.Shift && !e.Control && e.KeyCode == System.Windows.Forms.Keys.Insert))
        {
            Paste();
            Handled(e);
            return;
        }
        // Because && binds tighter than ||, the Shift exclusion applies only to 0 and minus. The
        // plus keys zoom with or without Shift.
        if (e.Control && !e.Alt && (e.KeyCode is System.Windows.Forms.Keys.Oemplus or System.Windows.Forms.Keys.Add
            || e.KeyCode is System.Windows.Forms.Keys.D0 or System.Windows.Forms.Keys.NumPad0 or System.Windows.Forms.Keys.OemMinus or System.Windows.Forms.Keys.Subtract && !e.Shift))
        {
            Zoom(e.KeyCode is System.Windows.Forms.Keys.OemMinus or System.Windows.Forms.Keys.Subtract ? -1
                : e.KeyCode is System.Windows.Forms.Keys.Oemplus or System.Windows.Forms.Keys.Add ? 1 : 0);
            Handled(e);
            return;
        }
        if (e.Shift && !e.Control && e.KeyCode is System.Windows.Forms.Keys.PageUp or System.Windows.Forms.Keys.PageDown)
        {
            // Scrolls one line less than a page, e.g. 23 lines with 24 rows.
            ScrollBy(e.KeyCode == System.Windows.Forms.Keys.PageUp ? Rows - 1 : -(Rows - 1));
            Handled(e);
            return;
        }

        // Function keys map by their offset from F1, e.g. F5 becomes TerminalKey.F1 + 4.
        TerminalKey? key = e.KeyCode switch
        {
            System.Windows.Forms.Keys.Up => TerminalKey.Up,
            System.Windows.Forms.Keys.Down => TerminalKey.Down,
            System.Windows.Forms.Keys.Left => TerminalKey.Left,
            System.Windows.Forms.Keys.Right => TerminalKey.Right,
            System.Windows.Forms.Keys.Home => TerminalKey.Home,
            System.Windows.Forms.Keys.End => TerminalKey.End,
            System.Windows.Forms.Keys.PageUp => TerminalKey.PageUp,
            System.Windows.Forms.Keys.PageDown => TerminalKey.PageDown,
            System.Windows.Forms.Keys.Insert => TerminalKey.Insert,
            System.Windows.Forms.Keys.Delete => TerminalKey.Delete,
            System.Windows.Forms.Keys.Back => TerminalKey.Backspace,
            System.Windows.Forms.Keys.Tab => TerminalKey.Tab,
            System.Windows.Forms.Keys.Enter => TerminalKey.Enter,
            System.Windows.Forms.Keys.Escape => TerminalKey.Escape,
            >= System.Windows.Forms.Keys.F1 and <= System.Windows.Forms.Keys.F20 => TerminalKey.F1 + ((int)e.KeyCode - (int)System.Windows.Forms.Keys.F1),
            _ => null,
        };

        byte[]? bytes = null;
        if (key is { } navigation)
        {
            using (_gate.EnterScope())
            {
                // The emulator is passed to the encoder, so the call is made under the lock.
                bytes = TerminalInput.EncodeKey(navigation, modifiers, _emulator, BackspaceSendsDelete);
            }
        }
        else
        {
            // Control + printable keys.
            if (e.Control && !e.Alt && (e.KeyCode == System.Windows.Forms.Keys.Space || e.KeyCode == System.Windows.Forms.Keys.D2))
            {
                // Ctrl+Space and Ctrl+2 both send NUL.
                bytes = [0]; // Ctrl+Space / Ctrl+@
            }
            else if (e.Control && !e.Alt && e.KeyCode is >= System.Windows.Forms.Keys.A and <= System.Windows.Forms.Keys.Z)
            {
                // Ctrl+A..Z are passed to EncodeControl as lowercase letters.
                bytes = TerminalInput.EncodeControl((char)('a' + (e.KeyCode - System.Windows.Forms.Keys.A)));
            }
            else if (e.Control && !e.Alt && e.KeyCode is System.Windows.Forms.Keys.OemOpenBrackets or System.Windows.Forms.Keys.OemCloseBrackets
                or System.Windows.Forms.Keys.OemPipe or System.Windows.Forms.Keys.OemBackslash)
            {
                // OemPipe and OemBackslash both map to a backslash.
                bytes = TerminalInput.EncodeControl(e.KeyCode switch
                {
                    System.Windows.Forms.Keys.OemOpenBrackets => '[',
                    System.Windows.Forms.Keys.OemCloseBrackets => ']',
                    _ => '\\',
                });
            }
        }
        // Keys with no bytes stay unhandled, so OnKeyPress gets to send the typed character.
        if (bytes is not null)
        {
            Send(bytes);
            Handled(e);
        }
    }

    private void Handled(System.Windows.Forms.KeyEventArgs e)
    {
        // SuppressKeyPress stops the KeyPress for this key, and _handledKey guards it as well.
        e.Handled = true;
        e.SuppressKeyPress = true;
        _handledKey = true;
    }

    protected override void OnKeyPress(System.Windows.Forms.KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Characters below space are skipped; their keys are either encoded in OnKeyDown or
        // ignored.
        if (_handledKey || e.Handled || e.KeyChar < ' ')
        {
            return;
        }
        // Alt together with Control, as AltGr reports, counts as plain text rather than an Alt
        // prefix.
        var alt = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Alt) != 0 && (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == 0;
        Send(TerminalInput.EncodeText(e.KeyChar.ToString(), alt ? KeyModifiers.Alt : KeyModifiers.None));
        e.Handled = true;
    }

    /// <summary>Sends bytes to the host, honoring local echo.</summary>
    public void Send(byte[] bytes)
    {
        // Empty input is dropped. Any input snaps the view back to the live screen, echoes locally
        // under the lock, and forces the cursor visible.
        if (bytes.Length == 0)
        {
            return;
        }
        if (_scrolledBack != 0)
        {
            _scrolledBack = 0;
            _dirty = true;
        }
        using (_gate.EnterScope())
        {
            _emulator.EchoLocal(bytes);
        }
        _cursorOn = true;
        Input?.Invoke(bytes);
    }

    /// <summary>Sends text, converting newlines to carriage returns.</summary>
    public void SendText(string text) =>
        Send(System.Text.Encoding.UTF8.GetBytes(text.Replace("\r\n", "\r").Replace('\n', '\r')));

    // ==================================================================== clipboard

    /// <summary>Copies the selection to the clipboard.</summary>
    public void Copy()
    {
        // Clipboard access failures are swallowed, so Copy may silently do nothing.
        var text = SelectedText();
        if (text.Length > 0)
        {
            try { System.Windows.Forms.Clipboard.SetText(text); }
            catch (System.Runtime.InteropServices.ExternalException) { }
        }
    }

    /// <summary>Pastes the clipboard, reviewing multi-line pastes.</summary>
    public void Paste()
    {
        string text;
        try { text = System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : ""; }
        catch (System.Runtime.InteropServices.ExternalException) { return; }
        // Trailing line breaks do not count: "ls\n" is sent as is, while "a\nb" goes to
        // ReviewPaste. A null or empty answer cancels.
        if (text.TrimEnd('\r', '\n').Contains('\n') && ReviewPaste is { } review)
        {
            text = review(text) ?? "";
        }
        if (text.Length == 0)
        {
            return;
        }
        byte[] bytes;
        using (_gate.EnterScope())
        {
            bytes = TerminalInput.EncodePaste(text, _emulator);
        }
        Send(bytes);
    }

    // ================================================================== selection

    /// <summary>Selects everything, including the scrollback.</summary>
    public void SelectAll()
    {
        using (_gate.EnterScope())
        {
            // From column 0 of the oldest retained line to just past the last column of the last
            // line.
            _anchor = (_emulator.ScrollbackDropped, 0);
            _caret = (_emulator.ScrollbackDropped + _emulator.LineCount - 1, _emulator.Columns);
        }
        _dirty = true;
    }

    /// <summary>Clears the selection.</summary>
    public void ClearSelection()
    {
        _anchor = _caret = null;
        _dirty = true;
    }

    /// <summary>The selected text.</summary>
    public string SelectedText()
    {
        if (!HasSelection)
        {
            return "";
        }
        var (from, to) = Selection();
        // Absolute keys are turned back into indices, and lines already dropped are cut off. If
        // the start was dropped, copying begins at column 0 of the first remaining line; if every
        // line was dropped, the result is "".
        using var scope = _gate.EnterScope();
        var dropped = _emulator.ScrollbackDropped;
        var first = (int)System.Math.Max(0, from.line - dropped);
        var last = (int)System.Math.Min(_emulator.LineCount - 1, to.line - dropped);
        if (last < first)
        {
            return "";
        }
        var left = from.line - dropped < 0 ? 0 : from.column;
        return _emulator.GetText(first, left, last, to.column);
    }

    private ((long line, int column) from, (long line, int column) to) Selection()
    {
        // With no selection this returns line -1, which Selected rejects through its from.line >=
        // 0 test.
        if (_anchor is not { } anchor || _caret is not { } caret)
        {
            return ((-1, 0), (-1, 0));
        }
        // Orders the two ends, so dragging up or left still gives from before to.
        return anchor.line < caret.line || (anchor.line == caret.line && anchor.column <= caret.column) ? (anchor, caret) : (caret, anchor);
    }

    private static bool Selected(long line, int column, (long line, int column) from, (long line, int column) to)
    {
        return from.line >= 0
            && (line > from.line || (line == from.line && column >= from.column))
            && (line < to.line || (line == to.line && column < to.column));
    }

    private bool Matched(long line, int column)
    {
        // Only the current match is highlighted, using the same half-open rule as Selected.
        if (_match < 0 || _match >= _matches.Count)
        {
            return false;
        }
        var match = _matches[_match];
        return (line > match.Line || (line == match.Line && column >= match.Column))
            && (line < match.EndLine || (line == match.EndLine && column < match.EndColumn));
    }

    // ======================================================================= find

    /// <summary>Finds the next or previous match; returns “n of total” or null.</summary>
    public string? Find(string text, bool backwards, bool caseSensitive)
    {
        // Empty text clears all results.
        if (text.Length == 0)
        {
            _matches = [];
            _match = -1;
            _dirty = true;
            return null;
        }
        using var scope = _gate.EnterScope();
        // Matches are recomputed on every call. If the previous current match still starts at the
        // same place, this steps one forward or back with wraparound; with 5 matches and the old
        // one at index 4, forward gives 0 and backward gives 3. Otherwise it starts at the first
        // or last match.
        var current = _match >= 0 && _match < _matches.Count ? (TextMatch?)_matches[_match] : null;
        _matches = [.. _emulator.Find(text, caseSensitive)];
        if (_matches.Count == 0)
        {
            _match = -1;
            _dirty = true;
            return null;
        }
        if (current is { } match)
        {
            // Prefer the match nearest to the previous one in the search direction.
            var index = _matches.FindIndex(m => m.Line == match.Line && m.Column == match.Column);
            _match = index >= 0 ? (index + (backwards ? _matches.Count - 1 : 1)) % _matches.Count : backwards ? _matches.Count - 1 : 0;
        }
        else
        {
            _match = backwards ? _matches.Count - 1 : 0;
        }
        var line = _matches[_match].Line;
        _scrolledBack = System.Math.Clamp((int)(_emulator.ScrollbackCount - line + _emulator.Rows / 3), 0, _emulator.ScrollbackCount);
        _dirty = true;
        return $"{_match + 1} of {_matches.Count}";
    }

    // =================================================================== mouse

    private (long line, int column, int row) CellAt(System.Drawing.Point point, bool forSelection)
    {
        // For selection, half a cell is added so a click on the right half of a character puts the
        // boundary after it, and column may equal Columns (past the end). Reports stay within
        // 0..Columns - 1. Example with 8 px cells at x = 14: selection gives (14 - 2 + 4) / 8 = 2,
        // and reporting gives 1. The line is returned as an absolute key.
        var column = System.Math.Clamp((point.X - 2 + (forSelection ? _cell.Width / 2 : 0)) / _cell.Width, 0, Columns - (forSelection ? 0 : 1));
        var row = System.Math.Clamp((point.Y - 1) / _cell.Height, 0, Rows - 1);
        using var scope = _gate.EnterScope();
        return (_emulator.ScrollbackCount - _scrolledBack + row + _emulator.ScrollbackDropped, column, row);
    }

    /// <summary>Sends a mouse report if the program enabled mouse tracking.</summary>
    private bool Reports(Remote.Terminal.MouseEventKind kind, int button, System.Drawing.Point point)
    {
        // Shift forces local selection/scrolling over mouse reporting.
        if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0)
        {
            // Holding Shift bypasses mouse reporting, so selection and scrolling stay local.
            return false;
        }
        byte[]? bytes;
        using (_gate.EnterScope())
        {
            if (_emulator.MouseTracking == Remote.Terminal.MouseTracking.None)
            {
                return false;
            }
            var cell = CellAt(point, forSelection: false);
            var modifiers = ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Alt) != 0 ? KeyModifiers.Alt : KeyModifiers.None)
                          | ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0 ? KeyModifiers.Control : KeyModifiers.None);
            bytes = TerminalInput.EncodeMouse(kind, button, cell.column, cell.row, modifiers, _emulator);
        }
        if (bytes is not null)
        {
            Input?.Invoke(bytes);
        }
        // True whenever tracking is on, even when the encoder returns null, so the event is not
        // also used for selection or scrolling.
        return true;
    }

    /// <summary>
    /// Left and any other button give 0, middle 1 and right 2. The same number is the bit index in
    /// _mouseButtons.
    /// </summary>
    private static int ButtonNumber(System.Windows.Forms.MouseButtons button) => button switch
    {
        System.Windows.Forms.MouseButtons.Middle => 1,
        System.Windows.Forms.MouseButtons.Right => 2,
        _ => 0,
    };

    protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focus is taken before anything else, so focus reporting precedes the press report.
        Focus();
        if (Reports(Remote.Terminal.MouseEventKind.Press, ButtonNumber(e.Button), e.Location))
        {
            // The held button is recorded so later moves and the release are reported as well.
            _mouseButtons |= 1 << ButtonNumber(e.Button);
            return;
        }
        if (e.Button == System.Windows.Forms.MouseButtons.Left)
        {
            var cell = CellAt(e.Location, forSelection: true);
            // A double click selects a word, a triple click the whole line up to Columns, and
            // Shift-click extends from the existing anchor. Any other click starts a drag.
            if (e.Clicks == 2)
            {
                // CellAt may return Columns for selection, so the column is clamped back onto a
                // real cell.
                SelectWord(cell.line, System.Math.Min(cell.column, Columns - 1));
            }
            else if (e.Clicks >= 3)
            {
                _anchor = (cell.line, 0);
                _caret = (cell.line, Columns);
            }
            else if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0 && _anchor is not null)
            {
                _caret = (cell.line, cell.column);
            }
            else
            {
                _anchor = _caret = (cell.line, cell.column);
                _selecting = true;
            }
            _dirty = true;
        }
        else if (e.Button == System.Windows.Forms.MouseButtons.Right)
        {
            // Right-click acts only when no context menu is attached: it copies and clears an
            // existing selection, otherwise it pastes.
            if (PasteOnRightClick && ContextMenuStrip is null)
            {
                if (HasSelection)
                {
                    Copy();
                    ClearSelection();
                }
                else
                {
                    Paste();
                }
            }
        }
        else if (e.Button == System.Windows.Forms.MouseButtons.Middle)
        {
            Paste();
        }
    }

    private void SelectWord(long line, int column)
    {
        // A word character is any rune above space that is not one of the listed delimiters. Runes
        // above 0xFFFF are capped before the lookup, so they never count as delimiters.
        static bool Word(Remote.Terminal.Cell cell) => cell.Rune > ' ' && "\"'`()[]{}<>|;,".IndexOf((char)System.Math.Min(cell.Rune, 0xffff)) < 0;
        using var scope = _gate.EnterScope();
        var index = (int)(line - _emulator.ScrollbackDropped);
        // Lines outside the emulator's range are ignored.
        if (index < 0 || index >= _emulator.LineCount)
        {
            return;
        }
        var cells = _emulator.GetLine(index);
        // Clicking a delimiter or blank selects just that cell.
        if (!Word(cells[column]))
        {
            _anchor = (line, column);
            _caret = (line, column + 1);
            return;
        }
        var left = column;
        while (left > 0 && Word(cells[left - 1]))
        {
            left--;
        }
        var right = column;
        while (right < _emulator.Columns - 1 && Word(cells[right + 1]))
        {
            right++;
        }
        _anchor = (line, left);
        _caret = (line, right + 1);
    }

    protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // A drag moves the caret, and it scrolls one line per move event while the pointer is
        // above or below the control.
        if (_selecting)
        {
            var cell = CellAt(e.Location, forSelection: true);
            _caret = (cell.line, cell.column);
            // Auto-scroll while dragging beyond the edges.
            if (e.Y < 0)
            {
                ScrollBy(1);
            }
            else if (e.Y > ClientSize.Height)
            {
                ScrollBy(-1);
            }
            _dirty = true;
            return;
        }
        if (_mouseButtons != 0 || MouseTrackingAny())
        {
            // Button code -1 means no button is held; otherwise the lowest held button is reported
            // (left 0, middle 1, right 2).
            Reports(Remote.Terminal.MouseEventKind.Move, _mouseButtons == 0 ? -1 : (_mouseButtons & 1) != 0 ? 0 : (_mouseButtons & 2) != 0 ? 1 : 2, e.Location);
        }
    }

    private bool MouseTrackingAny()
    {
        using var scope = _gate.EnterScope();
        return _emulator.MouseTracking == Remote.Terminal.MouseTracking.AnyEvent;
    }

    protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_mouseButtons != 0)
        {
            // A tracked press is always released through reporting, and the selection logic is
            // skipped.
            _mouseButtons &= ~(1 << ButtonNumber(e.Button));
            Reports(Remote.Terminal.MouseEventKind.Release, ButtonNumber(e.Button), e.Location);
            return;
        }
        if (_selecting)
        {
            _selecting = false;
            // With CopyOnSelect on, a drag that produced a non-empty selection is copied as soon
            // as the button is released.
            if (HasSelection && CopyOnSelect)
            {
                Copy();
            }
        }
    }

    protected override void OnMouseWheel(System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        var up = e.Delta > 0;
        // Exact equality means only Ctrl alone zooms; Ctrl+Shift does not. Each wheel event counts
        // as one notch, whatever its Delta.
        if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control)
        {
            Zoom(up ? 1 : -1);
        }
        else if (!Reports(up ? Remote.Terminal.MouseEventKind.WheelUp : Remote.Terminal.MouseEventKind.WheelDown, 0, e.Location))
        {
            bool alternate;
            using (_gate.EnterScope())
            {
                alternate = _emulator.AlternateScreenActive;
            }
            // On the alternate screen, each notch sends three arrow keys instead of scrolling.
            if (alternate)
            {
                // Send arrow keys, as no scrollback exists on the alternate screen.
                for (var i = 0; i < 3; i++)
                {
                    byte[] bytes;
                    using (_gate.EnterScope())
                    {
                        // The result is asserted non-null with !.
                        bytes = TerminalInput.EncodeKey(up ? TerminalKey.Up : TerminalKey.Down, KeyModifiers.None, _emulator, backspaceSendsDelete: true)!;
                    }
                    Input?.Invoke(bytes);
                }
            }
            else
            {
                // On the main screen, each notch scrolls three lines.
                ScrollBy(up ? 3 : -3);
            }
        }
    }

    protected override void OnGotFocus(System.EventArgs e)
    {
        base.OnGotFocus(e);
        ReportFocus(true);
    }

    protected override void OnLostFocus(System.EventArgs e)
    {
        base.OnLostFocus(e);
        ReportFocus(false);
    }

    private void ReportFocus(bool focused)
    {
        byte[]? bytes;
        using (_gate.EnterScope())
        {
            // A null result sends nothing. The cursor is forced on and repainted either way, so it
            // switches between its outline and solid forms.
            bytes = TerminalInput.EncodeFocus(focused, _emulator);
        }
        if (bytes is not null)
        {
            Input?.Invoke(bytes);
        }
        _cursorOn = true;
        _dirty = true;
    }

    /// <summary>The visible screen as plain text.</summary>
    public string ScreenText()
    {
        using var scope = _gate.EnterScope();
        // Lines are joined with CRLF.
        return _emulator.GetScreenText("\r\n");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes the timers, the base font and every cached variant.
            _frame.Dispose();
            _blink.Dispose();
            _font.Dispose();
            foreach (var variant in _fonts.Values)
            {
                variant.Dispose();
            }
        }
        base.Dispose(disposing);
    }
}
