/*
 * Shows a .reg script in a plain-text rich box with a line-number gutter docked to its left. Edits
 * restart a 250 ms timer, so Changed fires only after typing pauses, while assigning Text raises
 * Changed at once. Show takes a Script, keeps its problems keyed by line, and colours tokens and
 * problem lines through TextDocument while undo and repaint are held back. The gutter reads that
 * same problem map to colour line numbers, draw a dot and show the message as a tooltip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Reg.Scripts;

namespace Reg.App;

/// <summary>A rich-text editor for .reg scripts: line numbers in a gutter, tokens coloured, a
/// background behind every line a problem points at, the offending line's message in a tooltip.</summary>
internal sealed class ScriptEditor : UserControl
{
    /// <summary>The largest text that still gets token colours. Problem backgrounds are one
    /// region per offending line, so they are painted at any size.</summary>
    private const int ColorLimit = 600_000;

    /// <summary>A rich box that does not accept dragged content and pastes only plain text,
    /// with its line endings normalised.</summary>
    private sealed class PlainBox : RichTextBox
    {
        public PlainBox() => EnableAutoDragDrop = false;

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Both paste shortcuts return true even when the clipboard has no text, so the key is
            // swallowed and the base control never pastes rich data.
            if (keyData == (Keys.Control | Keys.V) || keyData == (Keys.Shift | Keys.Insert))
            {
                // Line endings are reduced to "\n", so pasting "a\r\nb" inserts "a\nb".
                if (Clipboard.ContainsText()) { SelectedText = Clipboard.GetText().ReplaceLineEndings("\n"); }
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    private readonly PlainBox _box = new();
    private readonly Gutter _gutter;
    private readonly ToolTip _tip = new();
    private readonly System.Windows.Forms.Timer _quiet = new() { Interval = 250 };

    /// <summary>
    /// True only while the Text setter assigns, so that assignment does not restart the timer; the
    /// setter raises Changed itself.
    /// </summary>
    private bool _setting;
    /// <summary>
    /// Holds at most one problem per 0-based line; Show replaces it whole, and the gutter reads it
    /// through ProblemAt.
    /// </summary>
    private Dictionary<int, ScriptProblem> _problems = [];

    public ScriptEditor()
    {
        _gutter = new Gutter(this) { Dock = DockStyle.Left, Width = Ui.Px(48) };
        _box.Dock = DockStyle.Fill;
        _box.Font = Ui.Mono;
        _box.BorderStyle = BorderStyle.None;
        _box.WordWrap = false;
        _box.AcceptsTab = true;
        _box.DetectUrls = false;
        _box.HideSelection = false;
        _box.ScrollBars = RichTextBoxScrollBars.Both;
        _box.BackColor = Ui.Window;
        _box.ForeColor = Ui.Text;
        Controls.Add(_box);
        // Docking works from the last-added control, so the gutter claims the left edge first and
        // the box fills what remains.
        Controls.Add(_gutter);

        _box.TextChanged += (_, _) =>
        {
            // Repainted on every change, including programmatic ones, because the line count may
            // differ.
            _gutter.Invalidate();
            if (_setting) { return; }
            _quiet.Stop();
            // Stop then Start resets the interval: keys typed 100 ms apart keep postponing Changed
            // until 250 ms pass with no edit.
            _quiet.Start();
        };
        _box.VScroll += (_, _) => _gutter.Invalidate();
        _box.Resize += (_, _) => _gutter.Invalidate();
        _box.SelectionChanged += (_, _) => CaretMoved?.Invoke();
        _quiet.Tick += (_, _) =>
        {
            // Stopping first makes the timer one-shot, so Changed fires once per pause.
            _quiet.Stop();
            Changed?.Invoke();
        };
    }

    /// <summary>The text changed after the quiet interval (or the script was set from outside).</summary>
    public event Action? Changed;

    /// <summary>The caret moved.</summary>
    public event Action? CaretMoved;

    public override string Text
    {
        get => _box.Text;
        set
        {
            _setting = true;
            _box.Text = value ?? "";
            // Clearing undo keeps Ctrl+Z from returning to the text that was there before the
            // assignment.
            _box.ClearUndo();
            _setting = false;
            Changed?.Invoke();
        }
    }

    /// <summary>The underlying edit control.</summary>
    public RichTextBox Box => _box;

    /// <summary>The 0-based line the caret is on.</summary>
    public int CaretLine => _box.GetLineFromCharIndex(_box.SelectionStart);

    public void GoToLine(int line)
    {
        if (line < 0) { return; }
        int at = _box.GetFirstCharIndexFromLine(Math.Min(line, Math.Max(0, _box.Lines.Length - 1)));
        if (at < 0) { return; }
        _box.Select(at, 0);
        _box.ScrollToCaret();
        _box.Focus();
    }

    /// <summary>Paint the script: remember one problem per line (errors before warnings), then
    /// colour the text while the native document is held between Begin and End.</summary>
    public void Show(Script script)
    {
        // Ordering by Warning puts errors first, so an error beats a warning on the same line;
        // among equals the first listed wins.
        _problems = script.Problems.GroupBy(p => p.Line)
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.Warning).First());
        // Invalidated before the handle check so gutter markers update even when colouring is
        // skipped.
        _gutter.Invalidate();

        if (!_box.IsHandleCreated) { return; }
        using var doc = TextDocument.Of(_box);
        if (doc == null) { return; }
        doc.Begin();
        try
        {
            int length = _box.TextLength;
            // Resetting the whole text first clears the colours and backgrounds left by the
            // previous Show.
            doc.Color(0, length, Ui.Text, Ui.Window, false);
            if (length <= ColorLimit)
            {
                foreach (Token t in script.Tokens)
                {
                    // Tokens ending beyond the current text are skipped rather than coloured past
                    // its end.
                    if (t.Start + t.Length > length) { continue; }
                    doc.Color(t.Start, t.Start + t.Length, Ui.Syntax(t.Kind), null, t.Kind == TokenKind.Comment);
                }
            }
            foreach (ScriptProblem p in _problems.Values)
            {
                int from = _box.GetFirstCharIndexFromLine(p.Line);
                if (from < 0) { continue; }
                int to = p.Line + 1 < _box.Lines.Length ? _box.GetFirstCharIndexFromLine(p.Line + 1) : length;
                // Only the background is set, so token colours stay.
                doc.Color(from, Math.Max(from, to), null, p.Warning ? Ui.WarningLine : Ui.ErrorLine, false);
            }
        }
        finally { doc.End(); }
    }

    /// <summary>The theme moved: the colours on screen follow.</summary>
    public void Recolor()
    {
        _box.BackColor = Ui.Window;
        _box.ForeColor = Ui.Text;
        _gutter.Invalidate();
    }

    private ScriptProblem? ProblemAt(int line) => _problems.TryGetValue(line, out ScriptProblem? p) ? p : null;

    protected override void Dispose(bool disposing)
    {
        // The box and gutter are child controls released by the base; the timer and tooltip are
        // not, so they are disposed here.
        if (disposing) { (_quiet as IDisposable).Dispose(); (_tip as IDisposable).Dispose(); }
        base.Dispose(disposing);
    }

    private sealed class Gutter : Control
    {
        private readonly ScriptEditor _editor;
        /// <summary>
        /// The line last hovered; -1 forces the next move to re-evaluate.
        /// </summary>
        private int _tipLine = -1;

        public Gutter(ScriptEditor editor)
        {
            _editor = editor;
            DoubleBuffered = true;
            Font = Ui.Mono;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            RichTextBox box = _editor._box;
            e.Graphics.Clear(Ui.Surface);
            if (!box.IsHandleCreated) { return; }

            // The first visible line is the one holding the character at the box's top-left
            // corner.
            int first = box.GetLineFromCharIndex(box.GetCharIndexFromPosition(new Point(1, 1)));
            // At least 1, so an empty box still shows line number 1.
            int last = Math.Max(1, box.Lines.Length);
            using var font = new Font(Ui.Mono.FontFamily, Ui.Mono.Size * 0.9f);
            for (int line = first; line < last; line++)
            {
                int from = box.GetFirstCharIndexFromLine(line);
                if (from < 0) { break; }
                int top = box.GetPositionFromCharIndex(from).Y;
                // Drawing stops at the first line below the visible area.
                if (top > box.ClientSize.Height) { break; }
                ScriptProblem? problem = _editor.ProblemAt(line);
                int height = TextRenderer.MeasureText("0", box.Font).Height;
                if (problem != null)
                {
                    using var brush = new SolidBrush(problem.Warning ? Ui.Busy : Ui.Bad);
                    int d = Ui.Px(8);
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // The dot is centred in the row: a height of 20 and d of 8 place it at top +
                    // 6.
                    e.Graphics.FillEllipse(brush, Ui.Px(4), top + (height - d) / 2, d, d);
                }
                var rect = new Rectangle(0, top, Width - Ui.Px(6), height);
                TextRenderer.DrawText(e.Graphics, (line + 1).ToString(), font, rect,
                    problem == null ? Ui.Muted : problem.Warning ? Ui.Busy : Ui.Bad, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            RichTextBox box = _editor._box;
            int line = box.GetLineFromCharIndex(box.GetCharIndexFromPosition(new Point(1, e.Y)));
            // Moving within the same line does nothing, so the tooltip is not re-shown on every
            // pixel.
            if (line == _tipLine) { return; }
            _tipLine = line;
            ScriptProblem? problem = _editor.ProblemAt(line);
            if (problem != null) { _editor._tip.Show(problem.Message, this, e.X + Ui.Px(12), e.Y + Ui.Px(12), 8000); }
            else { _editor._tip.Hide(this); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Reset so re-entering the same line shows its tooltip again.
            _tipLine = -1;
            _editor._tip.Hide(this);
        }
    }
}
