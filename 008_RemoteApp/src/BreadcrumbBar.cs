namespace Remote.App;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>One address bar: Explorer-style crumbs, each with a list of what is
/// under it, plus a Recent-locations button. Click empty space to type a path
/// instead.</summary>
/// <remarks>
/// The host supplies the lists and handles the result.
/// </remarks>
internal sealed class BreadcrumbBar : Control
{
    readonly bool _remote;
    readonly TextBox _edit = new() { BorderStyle = BorderStyle.None, Visible = false };
    readonly List<(Rectangle Cell, Part Part, int Index)> _parts = [];
    List<Crumb> _crumbs = [];
    string _path = "";
    int _first;
    int _hover = -1;
    int _open = -1;
    int _asked;
    ListBox? _list;
    ToolStripDropDown? _drop;

    const int LinesShown = 18;

    static readonly Lazy<Image> FolderImage = new(() => Glyphs.Draw(Ui.Px(16), Glyphs.Folder));

    public BreadcrumbBar(bool remote)
    {
        _remote = remote;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        Height = BarHeight;
        BackColor = SystemColors.Window;
        ForeColor = SystemColors.WindowText;
        _edit.BackColor = SystemColors.Window;
        _edit.ForeColor = SystemColors.WindowText;
        if (!remote)
        {
            _edit.AutoCompleteMode = AutoCompleteMode.Suggest;
            _edit.AutoCompleteSource = AutoCompleteSource.FileSystemDirectories;
        }
        _edit.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                // The text is read before EndEdit hides the box, and Navigate gets it trimmed.
                var typed = _edit.Text.Trim();
                EndEdit();
                Navigate?.Invoke(typed);
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                EndEdit();
                Abandoned?.Invoke();
            }
        };
        // Losing focus closes the edit without navigating, just as Escape does but without raising
        // Abandoned.
        _edit.LostFocus += (_, _) => EndEdit();
        Controls.Add(_edit);
    }

    /// <summary>The height that fits one line of the base font.</summary>
    public static int BarHeight => TextRenderer.MeasureText("Ag", Ui.BaseFont).Height + Ui.Px(8);

    /// <summary>What the user chose: a typed path, a crumb, or an item in a list.</summary>
    public event Action<string>? Navigate;

    /// <summary>The edit was closed with Escape; there is nothing to go to.</summary>
    public event Action? Abandoned;

    /// <summary>The folders that could be browsed under the location at <c>path</c>.</summary>
    public Func<string, Task<IReadOnlyList<Crumb>>>? Folders { get; set; }

    /// <summary>The quick places offered after the divider.</summary>
    public Func<IReadOnlyList<Crumb>>? Places { get; set; }

    /// <summary>Where the window has been, most recent first.</summary>
    public Func<IReadOnlyList<string>>? Recent { get; set; }

    /// <summary>
    /// The location shown. Setting it does not call back.
    /// </summary>
    public string Path
    {
        get => _path;
        set
        {
            _path = value;
            _crumbs = Split(value, _remote);
            // Bumping the counter makes any folder list still loading for the old path give up
            // instead of opening.
            _asked++;
            // The edit box is closed so the new location is not hidden behind text typed for the
            // old one.
            if (_edit.Visible) EndEdit();
            Arrange();
        }
    }

    /// <summary>
    /// The location's steps in order, root first.
    /// </summary>
    public IReadOnlyList<Crumb> Crumbs => _crumbs;

    /// <summary>Whether the edit box is what is being shown.</summary>
    public bool Editing => _edit.Visible;

    /// <summary>
    /// The crumbs a path is made of, in order from the root.
    /// </summary>
    public static List<Crumb> Split(string path, bool remote)
    {
        var crumbs = new List<Crumb>();
        if (remote)
        {
            // Remote paths are built from "/" joined names, so repeated or trailing slashes in the
            // input collapse away.
            if (path.Length == 0) return crumbs;
            crumbs.Add(new("/", "/"));
            var built = "";
            foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            { built += "/" + name; crumbs.Add(new(name, built)); }
            return crumbs;
        }
        // A local path always starts with "This PC", whose path is empty, so an empty path still
        // has one crumb; a remote empty path has none.
        crumbs.Add(new("This PC", ""));
        if (path.Length == 0) return crumbs;
        var root = System.IO.Path.GetPathRoot(path) ?? "";
        var rest = path[root.Length..];
        // A drive root such as "C:\" shows without its backslash; a root that is all backslashes
        // keeps its own text, since trimming would leave nothing.
        if (root.Length > 0) crumbs.Add(new(root.TrimEnd('\\') is { Length: > 0 } drive ? drive : root, root));
        var acc = root;
        foreach (var f in rest.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            // Path.Combine puts a separator between the root and the first folder only when the
            // root lacks one, so "C:" plus "x" and "C:\" plus "x" give different strings.
            acc = System.IO.Path.Combine(acc, f);
            crumbs.Add(new(f, acc));
        }
        return crumbs;
    }

    /// <summary>Type a location instead of choosing one.</summary>
    public void Edit()
    {
        if (!Enabled) return;
        _edit.Text = _path;
        var gap = Ui.Px(5);
        _edit.SetBounds(gap, Math.Max(1, (Height - _edit.PreferredHeight) / 2),
            Math.Max(10, Width - gap * 2), _edit.PreferredHeight);
        _edit.Visible = true;
        _edit.Focus();
        _edit.SelectAll();
        Invalidate();
    }

    void EndEdit()
    {
        if (!_edit.Visible) return;
        _edit.Visible = false;
        Invalidate();
    }

    int Measure(string text) => TextRenderer.MeasureText(text, Font, Size.Empty,
        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;

    /// <summary>
    /// Decide where each piece is, and which of the crumbs have to give way if
    /// all of them will not fit: the start of the path stays behind a chevron,
    /// because the end of it is the half that says where you are.
    /// </summary>
    void Arrange()
    {
        _parts.Clear();
        var gap = Ui.Px(5);
        // The fixed parts.
        var arrow = Ui.Px(22);
        var chevron = Ui.Px(15);
        var want = chevron;
        var pad = gap;

        var inner = new Rectangle(1, 1, Math.Max(0, Width - 2), Math.Max(0, Height - 2));
        var room = inner.Width - arrow * 2;
        var natural = _crumbs.Select(c => Measure(c.Text) + pad * 2).ToList();

        _first = 0;
        // Crumbs drop off the front one at a time until the rest, each with its arrow, fit between
        // the two end buttons. The last crumb always stays, even if it must be squeezed. With room
        // 300, arrows 15 and widths 80, 90 and 120, all three need 335, so the first goes and the
        // other two need 240.
        while (_first < _crumbs.Count - 1
            && natural.Skip(_first).Sum() + (natural.Count - _first) * want > room) _first++;

        // Places, at the left, pointing further towards the root.
        _parts.Add((new Rectangle(inner.Left, inner.Top, arrow, inner.Height), Part.Places, -1));
        var x = inner.Left + arrow;
        for (int i = _first; i < _crumbs.Count; i++)
        {
            // A crumb is cut so its arrow still fits before the Recent button, but never narrower
            // than 20 pixels at scale, so on a very narrow bar the pieces can run past it.
            var used = Math.Max(Ui.Px(20), Math.Min(natural[i], inner.Right - arrow - want - x));
            _parts.Add((new Rectangle(x, inner.Top, used, inner.Height), Part.Crumb, i));
            x += used;
            _parts.Add((new Rectangle(x, inner.Top, want, inner.Height), Part.Arrow, i));
            x += want;
        }
        _parts.Add((new Rectangle(inner.Right - arrow, inner.Top, arrow, inner.Height), Part.Recent, -1));
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Arrange();
        // The edit box keeps its place and only follows the new width.
        if (_edit.Visible) _edit.Width = Math.Max(10, Width - Ui.Px(5) * 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        // The border marks the edit box while it is open.
        using (var pen = new Pen(_edit.Visible ? Ui.Accent : Ui.Border))
            g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        if (_edit.Visible) return;

        g.SmoothingMode = SmoothingMode.AntiAlias;
        var color = Enabled ? ForeColor : Ui.Muted;
        using var line = new Pen(Ui.Muted, Math.Max(1f, Ui.Px(10) / 8f));
        using var fill = new SolidBrush(Ui.Dark ? Color.FromArgb(61, 65, 72) : Color.FromArgb(221, 235, 250));

        for (int i = 0; i < _parts.Count; i++)
        {
            var (cell, kind, index) = _parts[i];
            if (Enabled && (i == _hover || i == _open))
                g.FillRectangle(fill, cell);

            var cx = cell.Left + cell.Width / 2f;
            var cy = cell.Top + cell.Height / 2f;
            var s = Ui.Px(10) / 10f;          // chevrons are drawn in a 10-unit box
            switch (kind)
            {
                case Part.Crumb:
                    TextRenderer.DrawText(g, _crumbs[index].Text, Font, cell, color,
                        TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                        | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter);
                    break;

                case Part.Arrow:
                    Chevron(new(cx - 2 * s, cy - 4 * s), new(cx + 2 * s, cy), new(cx - 2 * s, cy + 4 * s));
                    break;

                // When crumbs are hidden the Places button shows a double chevron; otherwise it
                // shows the folder image.
                case Part.Places when _first > 0:
                    Chevron(new(cx + 1 * s, cy - 4 * s), new(cx - 3 * s, cy), new(cx + 1 * s, cy + 4 * s));
                    Chevron(new(cx + 5 * s, cy - 4 * s), new(cx + 1 * s, cy), new(cx + 5 * s, cy + 4 * s));
                    break;

                case Part.Places:
                    // A small folder, to say what is behind it.
                    var fw = Ui.Px(16);
                    g.DrawImage(FolderImage.Value, cell.Left + (cell.Width - fw) / 2,
                        cell.Top + (cell.Height - fw) / 2, fw, fw);
                    break;

                case Part.Recent:
                    Chevron(new(cx - 4 * s, cy - 2 * s), new(cx, cy + 2 * s), new(cx + 4 * s, cy - 2 * s));
                    break;
            }
        }

        void Chevron(PointF a, PointF b, PointF c) => g.DrawLines(line, [a, b, c]);
    }

    int PartAt(Point point) => _parts.FindIndex(p => p.Cell.Contains(point));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // While editing, nothing shows hover.
        var part = _edit.Visible ? -1 : PartAt(e.Location);
        if (part != _hover) { _hover = part; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = -1;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || _edit.Visible || !Enabled) return;
        var at = PartAt(e.Location);
        // A click that hits no part opens the edit box.
        if (at < 0) { Edit(); return; }                 // the empty strip is there to type into

        var (_, kind, index) = _parts[at];
        switch (kind)
        {
            case Part.Crumb:   Navigate?.Invoke(_crumbs[index].Path); break;
            case Part.Arrow:   _ = ShowFoldersAsync(at, index); break;
            case Part.Places:  ShowPlaces(at); break;
            case Part.Recent:  ShowRecent(at); break;
        }
    }

    async Task ShowFoldersAsync(int at, int index)
    {
        if (Folders is null) return;
        var crumb = _crumbs[index];
        var asked = _asked;
        string? problem = null;
        Cursor = Cursors.AppStarting;
        IReadOnlyList<Crumb> subfolders;
        try { subfolders = await Folders(crumb.Path); }
        catch (Exception ex) when (ex is Ssh.SshException or IOException or UnauthorizedAccessException)
        { subfolders = []; problem = ex.Message; }
        // The await resumes after the control may have closed; touching Cursor or the parts then
        // would use a disposed control.
        if (IsDisposed) return;
        Cursor = Cursors.Default;
        // The list is shown only if no newer Path was set while the folders loaded and the part
        // index still exists; _asked counts Path changes, so a late answer for an old location is
        // dropped.
        if (asked != _asked || at >= _parts.Count) return;   // the user has moved on

        // Bold names the one already in the path.
        var on = index + 1 < _crumbs.Count ? _crumbs[index + 1].Path : null;
        var entries = subfolders.Select(f => new Entry(f.Text, f.Path, Bold: f.Path == on)).ToList();
        if (entries.Count == 0) entries.Add(new(problem ?? "(no folders in it)", null));
        ShowList(at, entries);
    }

    void ShowPlaces(int at)
    {
        var entries = new List<Entry>();
        // Crumbs hidden behind the chevron are listed nearest first, then a rule, then the host's
        // places; a place whose text is "-" becomes a rule.
        for (int i = _first - 1; i >= 0; i--)
            entries.Add(new(_crumbs[i].Text, _crumbs[i].Path));
        if (entries.Count > 0) entries.Add(new("", null, Rule: true));
        foreach (var place in Places?.Invoke() ?? [])
            entries.Add(place.Text == "-" ? new("", null, Rule: true) : new(place.Text, place.Path, Bold: place.Path == _path));
        // With nothing hidden and no places, the button opens no list at all.
        if (entries.Count > 0) ShowList(at, entries);
    }

    void ShowRecent(int at)
    {
        var entries = (Recent?.Invoke() ?? [])
            .Select(path => new Entry(path.Length == 0 && !_remote ? "This PC" : path, path)).ToList();
        if (entries.Count == 0) entries.Add(new("(nowhere else yet)", null));
        ShowList(at, entries);
    }

    /// <summary>
    /// The popup is an owner-drawn list in a <see cref="ToolStripDropDown"/>,
    /// with grey rules between groups.
    /// </summary>
    void ShowList(int at, List<Entry> entries)
    {
        var bold = new Font(Font, FontStyle.Bold);
        var rowHeight = Ui.Px(24);
        var gap = Ui.Px(8);
        var icon = Ui.Px(16);
        var list = new ListBox
        {
            BorderStyle = BorderStyle.None,
            DrawMode = DrawMode.OwnerDrawFixed,
            IntegralHeight = false,
            ItemHeight = rowHeight,
            Font = Font,
            BackColor = Ui.Dark ? Color.FromArgb(43, 45, 48) : SystemColors.Window,
            ForeColor = SystemColors.WindowText,
        };
        list.Items.AddRange([.. entries]);
        var longest = entries.Max(e =>
            TextRenderer.MeasureText(e.Text, e.Bold ? bold : Font, Size.Empty, TextFormatFlags.NoPrefix).Width);
        var shown = Math.Min(entries.Count, LinesShown);
        // Width fits the longest text plus icon and gaps, plus a scroll bar when more than
        // LinesShown rows exist, held between 180 and 560 pixels at scale.
        list.Size = new(Math.Clamp(gap + icon + gap + longest + gap
            + (entries.Count > shown ? SystemInformation.VerticalScrollBarWidth : 0),
            Ui.Px(180), Ui.Px(560)), shown * rowHeight);

        var drop = new ToolStripDropDown { Padding = new(1), Margin = Padding.Empty, AutoSize = true, BackColor = Ui.Border };
        list.DrawItem += (_, e) =>
        {
            if (e.Index < 0 || e.Index >= entries.Count) return;
            var entry = entries[e.Index];
            // Only rows that can be chosen get the highlight fill, so rules and message rows never
            // look selectable.
            using (var brush = new SolidBrush((e.State & DrawItemState.Selected) != 0 && entry.Chosen
                ? (Ui.Dark ? Color.FromArgb(61, 65, 72) : Color.FromArgb(221, 235, 250)) : list.BackColor))
                e.Graphics.FillRectangle(brush, e.Bounds);
            if (entry.Rule)
            {
                using var pen = new Pen(Ui.Border);
                e.Graphics.DrawLine(pen, e.Bounds.Left + gap, e.Bounds.Top + e.Bounds.Height / 2,
                    e.Bounds.Right - gap, e.Bounds.Top + e.Bounds.Height / 2);
                return;
            }
            if (entry.Chosen)
                e.Graphics.DrawImage(FolderImage.Value, e.Bounds.Left + gap, e.Bounds.Top + (e.Bounds.Height - icon) / 2, icon, icon);
            var text = new Rectangle(e.Bounds.Left + gap + icon + gap, e.Bounds.Top, e.Bounds.Width - icon - 3 * gap, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, entry.Text, entry.Bold ? bold : Font, text,
                entry.Chosen ? list.ForeColor : Ui.Muted,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        };
        list.MouseMove += (_, e) =>
        {
            var row = list.IndexFromPoint(e.Location);
            // Hover moves the selection only onto choosable rows, keeping the keyboard selection
            // off rules and messages.
            if (row >= 0 && row != list.SelectedIndex && entries[row].Chosen) list.SelectedIndex = row;
        };
        list.MouseUp += (_, e) => { if (e.Button == MouseButtons.Left) ChooseRow(list.IndexFromPoint(e.Location)); };
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; ChooseRow(list.SelectedIndex); }
            else if (e.KeyCode == Keys.Escape) { e.Handled = e.SuppressKeyPress = true; drop.Close(); }
        };
        void ChooseRow(int row)
        {
            if (row < 0 || row >= entries.Count) return;
            var entry = entries[row];
            if (!entry.Chosen) return;
            drop.Close();
            // Chosen guarantees Path is not null here.
            Navigate?.Invoke(entry.Path!);
        }

        drop.Items.Add(new ToolStripControlHost(list)
        {
            Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = list.Size,
        });
        // Keyboard comes to the list when it opens, so the arrows move through it.
        drop.Opened += (_, _) =>
        {
            list.Focus();
            // The bold row, the folder already in the path or the current place, is selected and
            // scrolled to about the middle of the visible rows.
            var bold = entries.FindIndex(e => e.Bold);
            if (bold >= 0) { list.SelectedIndex = bold; list.TopIndex = Math.Max(0, bold - shown / 2); }
        };
        _open = at;
        _list = list;
        _drop = drop;
        Invalidate();
        drop.Closed += (_, _) =>
        {
            _open = -1;
            _list = null;
            _drop = null;
            Invalidate();
            // Disposal is posted rather than done in Closed, because the drop-down is still inside
            // its own close handling; the bold font is freed with it.
            Ui.Post(this, () => { drop.Dispose(); bold.Dispose(); });
        };
        var cell = _parts[at].Cell;
        // The Recent list opens right-aligned to its button so it stays inside the bar; the others
        // open under the left edge of their part.
        drop.Show(this, new(_parts[at].Part == Part.Recent
            ? cell.Right - Math.Min(list.Width + 2, Width) : cell.Left, Height));
    }

    /// <summary>Choose the crumb at <c>crumb</c>.</summary>
    public void Press(int crumb) => Navigate?.Invoke(_crumbs[crumb].Path);

    /// <summary>Open the folder list under the crumb at <c>crumb</c>, if that crumb is shown.</summary>
    public Task PressArrowAsync(int crumb)
    {
        var at = _parts.FindIndex(p => p.Part == Part.Arrow && p.Index == crumb);
        // An arrow hidden behind the chevron has no part, so asking for it does nothing.
        return at < 0 ? Task.CompletedTask : ShowFoldersAsync(at, crumb);
    }

    /// <summary>The open list's <see cref="ListBox"/>, or null when no list is open.</summary>
    public ListBox? OpenList => _list;

    /// <summary>Close the folder list. A no-op when no list is open.</summary>
    public void CloseList() => _drop?.Close();

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    /// <summary>One step of a location: what is shown, and where it goes.</summary>
    public sealed record Crumb(string Text, string Path);

    sealed record Entry(string Text, string? Path, bool Bold = false, bool Rule = false)
    {
        public bool Chosen => Path != null && !Rule;

        public override string ToString() => Text;
    }

    enum Part
    {
        Places,
        Crumb,
        Arrow,
        Recent,
    }
}
