using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Remote.Sessions;

namespace Remote.App;

/// <summary>
/// A strip of pages across the top of a view: a tab per page with its dot, its picture, its name
/// and a close glyph, plus a new-page button. It hosts no page itself — choosing a tab raises
/// <see cref="SelectionChanged"/>. The window's strip of sessions is one (<see cref="TabStrip"/>), and
/// so are the pages of a database, the terminals of a session and the files of an editor.
/// </summary>
internal class PageStrip<T> : Control where T : class, IStripPage
{
    /// <summary>The fixed height of the strip.</summary>
    private const int TabHeight = 28;

    public PageStrip()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = Ui.Px(TabHeight);
        Dock = DockStyle.Top;
    }

    /// <summary>
    /// Whatever height docking or layout asks for, the strip keeps its fixed scaled height.
    /// </summary>
    protected override void SetBoundsCore(int x, int y, int width, int height,
        BoundsSpecified specified) => base.SetBoundsCore(x, y, width, Ui.Px(TabHeight), specified);

    private readonly List<T> _tabs = new();

    /// <summary>Every open page, in strip order.</summary>
    public IReadOnlyList<T> Pages => _tabs;

    /// <summary>The selected page, or <see langword="null"/> when no page is open.</summary>
    public T? Selected { get; private set; }

    /// <summary>The selected tab changed.</summary>
    public event Action? SelectionChanged;

    /// <summary>The close glyph was clicked on a tab.</summary>
    public event Action<T>? CloseRequested;

    /// <summary>The new-page button was clicked.</summary>
    public event Action? NewRequested;

    /// <summary>A tab was right-clicked, to raise the page's menu.</summary>
    public event Action<T, Point>? MenuRequested;

    /// <summary>The inline name editor while a tab is being renamed; <see langword="null"/> otherwise.</summary>
    internal TextBox? NameBox => Controls.OfType<TextBox>().FirstOrDefault();

    /// <summary>Ends a rename in progress, keeping or abandoning the typed name (<see cref="EndNaming"/>).</summary>
    private Action<bool>? _endNaming;

    /// <summary>Commits or abandons any rename in progress.</summary>
    internal void EndNaming(bool keep) => _endNaming?.Invoke(keep);

    /// <summary>Right-clicks a tab, raising its menu.</summary>
    internal void RightClick(T view)
    {
        var i = _tabs.IndexOf(view);
        if (i >= 0)
        {
            var b = TabBounds(i);
            // A right click at the tab's centre goes through OnMouseUp, so the menu opens exactly
            // as it would for a real click.
            OnMouseUp(new MouseEventArgs(MouseButtons.Right, 1, b.Left + b.Width / 2, b.Height / 2, 0));
        }
    }

    /// <summary>
    /// Renames a tab in place: an inline editor opens over its name, starting with
    /// <paramref name="name"/>, it's committed on Enter or focus loss, abandoned on Escape, and
    /// <paramref name="named"/> runs with the new name only when the tab still exists and the name is
    /// non-empty.
    /// </summary>
    public void Rename(T view, string name, Action<string> named)
    {
        // A rename already open on another tab is committed before this one starts, so only one
        // editor exists at a time.
        _endNaming?.Invoke(true);
        var i = _tabs.IndexOf(view);
        if (i < 0) return;
        var r = TabBounds(i);
        var box = new TextBox { Text = name, Font = Ui.BaseFont, BorderStyle = BorderStyle.FixedSingle };
        box.Bounds = new Rectangle(r.Left + Ui.Px(40), Math.Max(0, (Height - box.PreferredHeight) / 2),
            Math.Max(Ui.Px(34), r.Width - Ui.Px(64)), box.PreferredHeight);
        _endNaming = keep =>
        {
            // Cleared first so the LostFocus raised by removing the box finds nothing to invoke
            // and the rename can't end twice.
            _endNaming = null;
            var typed = box.Text.Trim();
            Controls.Remove(box);
            // Disposal is posted rather than done here because this may run inside the box's own
            // KeyDown or LostFocus handler.
            Ui.Post(this, box.Dispose);
            // The name is read and the box removed before the callback, and the tab is checked
            // again, because the tab may have closed while the editor was open.
            if (keep && typed.Length > 0 && _tabs.Contains(view)) named(typed);
        };
        box.KeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Enter or Keys.Escape)
            {
                // Stops the Enter or Escape keystroke from reaching the box as a character after
                // the rename has ended.
                e.SuppressKeyPress = true;
                _endNaming?.Invoke(e.KeyCode == Keys.Enter);
            }
        };
        box.LostFocus += (_, _) => _endNaming?.Invoke(true);
        Controls.Add(box);
        box.SelectAll();
        box.Focus();
    }

    /// <summary>Adds a freshly opened tab and selects it.</summary>
    public void Add(T view)
    {
        _tabs.Add(view);
        // Any change to the session repaints the strip so the state dot and title stay current;
        // Remove detaches this again.
        view.Changed += Invalidate;
        Select(view);
    }

    /// <summary>
    /// Drops a closed tab. When it was selected, its neighbour takes over, or no tab at all
    /// when it was the last one.
    /// </summary>
    public void Remove(T view)
    {
        var i = _tabs.IndexOf(view);
        if (i < 0) return;
        // An open rename is abandoned, since tab indexes shift after removal and the editor would
        // sit over the wrong tab.
        _endNaming?.Invoke(false);
        _tabs.RemoveAt(i);
        view.Changed -= Invalidate;
        if (Selected == view)
        {
            // Cleared first so that Select below sees a change and raises SelectionChanged even
            // when the neighbour chosen is the only candidate.
            if (_tabs.Count > 0) Selected = null;
            // The tab now at the removed index takes over, or the new last tab when the removed
            // one was last: removing index 2 of 3 selects index 1.
            Select(_tabs.Count == 0 ? null : _tabs[Math.Min(i, _tabs.Count - 1)]);
        }
        Invalidate();
    }

    /// <summary>Selects a tab, raising <see cref="SelectionChanged"/> when it changed.</summary>
    public void Select(T? view)
    {
        if (Selected == view) return;
        Selected = view;
        Invalidate();
        SelectionChanged?.Invoke();
    }

    /// <summary>Selects the tab <paramref name="step"/> places along, wrapping.</summary>
    public void SelectNext(int step)
    {
        // Adding Count before the modulo keeps a negative step wrapping: with 3 tabs, stepping -1
        // from index 0 gives (0 - 1 + 3) % 3 = 2.
        if (_tabs.Count > 1 && Selected is { } cur)
            Select(_tabs[(_tabs.IndexOf(cur) + step + _tabs.Count) % _tabs.Count]);
    }

    /// <summary>The width each tab gets, shared across the open tabs with a usable minimum.</summary>
    private int TabWidth => _tabs.Count == 0 ? 0 : Math.Clamp((Width - Ui.Px(40)) / _tabs.Count, Ui.Px(76), Ui.Px(230));

    private Rectangle TabBounds(int index) => new(index * TabWidth, 0, TabWidth, Height);

    private Rectangle CloseBox(int index)
    {
        var b = TabBounds(index);
        return new Rectangle(b.Right - Ui.Px(22), (Height - Ui.Px(16)) / 2, Ui.Px(16), Ui.Px(16));
    }

    private Rectangle PlusBox => new(_tabs.Count * TabWidth + Ui.Px(6), (Height - Ui.Px(22)) / 2, Ui.Px(24), Ui.Px(22));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Ui.Surface);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var divider = new Pen(Ui.Border);
        for (var i = 0; i < _tabs.Count; i++)
        {
            var view = _tabs[i];
            var b = TabBounds(i);
            var active = view == Selected;
            if (active)
            {
                using var fill = new SolidBrush(SystemColors.Window);
                g.FillRectangle(fill, b);
                using var top = new SolidBrush(Edge(view.Mark));
                g.FillRectangle(top, b.Left, 0, b.Width, Ui.Px(2));
            }
            g.DrawLine(divider, b.Right - 1, Ui.Px(6), b.Right - 1, Height - Ui.Px(6));

            if (Dot(view) is { } dot)
                using (var pip = new SolidBrush(dot)) g.FillEllipse(pip, b.Left + Ui.Px(10), Height / 2 - Ui.Px(4), Ui.Px(8), Ui.Px(8));
            if (Picture(view) is { } picture)
                g.DrawImage(picture, b.Left + Ui.Px(23), (Height - Ui.Px(16)) / 2, Ui.Px(16), Ui.Px(16));
            var nameRect = new Rectangle(b.Left + Ui.Px(42), 0, Math.Max(0, b.Width - Ui.Px(66)), Height);
            TextRenderer.DrawText(g, view.Title, Ui.BaseFont, nameRect, active ? SystemColors.WindowText : Ui.Muted,
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            // A fixed page is never closed, so it has no close glyph.
            if (view.Fixed) continue;
            var cb = CloseBox(i);
            using var x = new Pen(i == _hoverClose ? Ui.Bad : Ui.Muted, 1.5f);
            var m = Ui.Px(4);
            g.DrawLine(x, cb.Left + m, cb.Top + m, cb.Right - m, cb.Bottom - m);
            g.DrawLine(x, cb.Right - m, cb.Top + m, cb.Left + m, cb.Bottom - m);
        }

        var pb = PlusBox;
        using var plus = new Pen(Ui.Muted, 1.5f);
        g.DrawLine(plus, pb.Left + Ui.Px(6), pb.Top + pb.Height / 2, pb.Right - Ui.Px(6), pb.Top + pb.Height / 2);
        g.DrawLine(plus, pb.Left + pb.Width / 2, pb.Top + Ui.Px(5), pb.Left + pb.Width / 2, pb.Bottom - Ui.Px(5));

        g.DrawLine(divider, 0, Height - 1, Width, Height - 1);
    }

    /// <summary>The dot before a page's name: on while the page is the one being worked on.</summary>
    protected virtual Color? Dot(T page) => page.Marked ? Ui.Accent : null;

    /// <summary>The picture before a page's name, where it has one.</summary>
    protected virtual Image? Picture(T page) => page.Picture;

    /// <summary>The colour of the edge over the page in front, by the kind of page it is.</summary>
    private static Color Edge(PageMark mark) => mark switch
    {
        PageMark.Sheet or PageMark.Local => Ui.Good,
        PageMark.Lines or PageMark.Prompt => Ui.Muted,
        PageMark.Design or PageMark.Joined or PageMark.Diagram => Ui.Busy,
        _ => Ui.Accent,
    };

    private int _dragging = -1;
    private int _hoverClose = -1;
    private readonly ToolTip _tips = new();

    private int IndexAt(Point point)
    {
        // Tabs start at zero and share one width, so the index is the x coordinate divided by that
        // width; past the last tab gives -1.
        if (TabWidth > 0 && point.X / TabWidth is var i && i < _tabs.Count) return i;
        return -1;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Any click on the strip commits an open rename before it acts, so selection, closing or a
        // new session never leave an editor behind.
        _endNaming?.Invoke(true);
        var i = IndexAt(e.Location);
        if (i < 0)
        {
            if (PlusBox.Contains(e.Location)) NewRequested?.Invoke();
            return;
        }
        // A middle click anywhere on a tab closes it, as does a left click inside its close glyph;
        // a fixed page is never closed.
        if (!_tabs[i].Fixed && (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && CloseBox(i).Contains(e.Location))))
            CloseRequested?.Invoke(_tabs[i]);
        else if (e.Button == MouseButtons.Left)
        {
            Select(_tabs[i]);
            // Remembers the pressed tab so OnMouseMove can swap it with neighbours while the
            // button stays down.
            _dragging = i;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var i = IndexAt(e.Location);
        var hover = i >= 0 && CloseBox(i).Contains(e.Location) ? i : -1;
        if (hover != _hoverClose)
        {
            _hoverClose = hover;
            Invalidate();
        }
        // The tooltip is the page's own, and follows the pointer from tab to tab.
        var tip = i >= 0 ? _tabs[i].Tip ?? "" : "";
        if (_tips.GetToolTip(this) != tip) _tips.SetToolTip(this, tip);

        // Dragging a tab across its neighbours reorders the strip live; a fixed page keeps its place.
        if (_dragging >= 0 && e.Button == MouseButtons.Left && i >= 0 && i != _dragging && !_tabs[i].Fixed && !_tabs[_dragging].Fixed)
        {
            (_tabs[i], _tabs[_dragging]) = (_tabs[_dragging], _tabs[i]);
            // The dragged tab now lives at the index it moved to, so further moves keep swapping
            // the same session.
            _dragging = i;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = -1;
        if (e.Button == MouseButtons.Right && IndexAt(e.Location) is var i && i >= 0)
            MenuRequested?.Invoke(_tabs[i], e.Location);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // The pointer left the strip, so no close glyph stays highlighted.
        _hoverClose = -1;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// The session strip across the top of the window: a tab per open session with its state's dot and
/// its protocol's picture.
/// </summary>
internal sealed class TabStrip : PageStrip<SessionView>
{
    /// <summary>Every open tab, in strip order.</summary>
    public IReadOnlyList<SessionView> Tabs => Pages;

    /// <summary>Renames a session's tab in place, starting from the name it has.</summary>
    public void Rename(SessionView view, Action<string> named) => Rename(view, view.Title, named);

    /// <summary>The session dot reads the live state of its connection: connecting, attached or dropped.</summary>
    protected override Color? Dot(SessionView view) => view.State switch
    {
        SessionState.Connected => Ui.Good,
        SessionState.Disconnected => Ui.Bad,
        _ => Ui.Busy,
    };

    private readonly Dictionary<SessionProtocol, Bitmap> _kinds = [];

    /// <summary>
    /// Glyphs are built once per protocol and kept for the life of the strip rather than rebuilt on
    /// every paint.
    /// </summary>
    protected override Image? Picture(SessionView view) =>
        _kinds.TryGetValue(view.Profile.Protocol, out var bitmap) ? bitmap : _kinds[view.Profile.Protocol] = Glyphs.Of(view.Profile.Protocol, Ui.Px(16));
}
