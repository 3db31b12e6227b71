/*
 * Draws small file-type glyphs and runs the file manager's queue of uploads and downloads.
 * FileGlyphs paints each FileKind into a 16-unit square, both for the image list behind the file
 * panes and for a per-size bitmap cache. Transfers holds TransferItem objects oldest first. Pump
 * starts queued ones up to the concurrency setting, and each RunAsync streams bytes from a resume
 * offset while an Adding reporter grows the item's Done counter through Interlocked. A 400 ms
 * timer repaints the virtual list during runs. When a run ends, the history is saved as
 * TransferRecord values (Passing items excepted), Finished is called and Pump looks for the next
 * queued item.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using Remote.Editing;
using Remote.Files;
using Remote.Sessions;
using Remote.Ssh;

namespace Remote.App;

internal static class FileGlyphs
{
    /// <summary>
    /// Cache filled by Of, keyed by kind and pixel size. Entries are never removed, so every caller
    /// asking for the same pair gets the same bitmap, and disposing it would affect them all.
    /// </summary>
    static readonly Dictionary<(FileKind Kind, int Size), Bitmap> Drawn = new();

    /// <summary>
    /// Builds the image list in the order that Index relies on: folder, plain file, link, then each
    /// kind except File (no kind), in enum order.
    /// </summary>
    public static ImageList List()
    {
        // Every image in the list is a square of this one size, so all glyphs are drawn at the
        // same pixel size.
        var size = Ui.Px(16);
        var list = new ImageList { ImageSize = new Size(size, size), ColorDepth = ColorDepth.Depth32Bit };
        list.Images.Add(Glyphs.Draw(size, Glyphs.Folder));
        list.Images.Add(Glyphs.Draw(size, Glyphs.File));
        list.Images.Add(Glyphs.Draw(size, Glyphs.Link));
        // Enum.GetValues yields the kinds in ascending value order, which is the order Index
        // assumes. Each lambda captures its own loop variable, so each image gets its own kind.
        foreach (var kind in Enum.GetValues<FileKind>().Where(kind => kind != FileKind.File))
            list.Images.Add(Glyphs.Draw(size, graphics => Paint(graphics, kind)));
        return list;
    }

    /// <summary>
    /// Index is 2 + (int)kind for typed files, so it only lines up with List when File is 0 and the
    /// other kinds are numbered 1, 2, 3 and so on without gaps. For example, the kind with value 1
    /// is at index 3, the first image after the link.
    /// </summary>
    public static int Index(FileItem item)
    {
        // A directory wins over a link, so an item that is both shows the folder glyph.
        if (item.IsDirectory) return 0;
        if (item.IsLink) return 2;
        // Only the name decides the kind; the content is never looked at.
        var kind = FileKinds.Of(item.Name);
        return kind == FileKind.File ? 1 : 2 + (int)kind;
    }

    /// <summary>
    /// Unlike List, which draws fresh images on every call, this draws each kind and size once and
    /// reuses the result.
    /// </summary>
    public static Bitmap Of(FileKind kind, int size)
    {
        // The lookup, the drawing and the insert all happen under one lock, so two threads asking
        // for the same pair end up with one bitmap.
        lock (Drawn)
            return Drawn.TryGetValue((kind, size), out var drawn) ? drawn : Drawn[(kind, size)] = Glyphs.Draw(size, graphics => Paint(graphics, kind));
    }

    /// <summary>
    /// Color.FromArgb(int) reads the top byte as alpha, and a literal such as 0x232A33 has alpha 0,
    /// so the outer call forces it to 255 to make the colour opaque.
    /// </summary>
    static Color Rgb(int value) => Color.FromArgb(255, Color.FromArgb(value));
    static readonly Color Dark = Rgb(0x232A33);
    static readonly Color White = Rgb(0xF4F6F8);

    /// <summary>
    /// All shapes are placed in a box from 0 to 16 on each axis. Kinds without their own case fall
    /// through to the default table below.
    /// </summary>
    public static void Paint(Graphics graphics, FileKind kind)
    {
        switch (kind)
        {
            case FileKind.Text:
                Leaf(graphics, Rgb(0xE4E8EC));
                Lines(graphics, Rgb(0x6B7785));
                break;
            case FileKind.Shell:
                Leaf(graphics, Dark);
                Prompt(graphics, Rgb(0x5FD38D));
                break;
            case FileKind.PowerShell:
                Leaf(graphics, Rgb(0x2671BE));
                Prompt(graphics, White);
                break;
            case FileKind.Batch:
                Leaf(graphics, Rgb(0x5A6470));
                Prompt(graphics, White);
                break;
            case FileKind.Php:
                Leaf(graphics, Rgb(0xDADCF0));
                // The ellipse spans y 5.5 to 13, and the word is centred on 9.25, the ellipse's
                // middle row.
                using (var skirt = new SolidBrush(Rgb(0x777BB3))) graphics.FillEllipse(skirt, 1, 5.5f, 14, 7.5f);
                Word(graphics, "php", White, 6.2f, 9.1f);
                break;
            case FileKind.Python:
                using (var top = new SolidBrush(Rgb(0x3776AB)))
                using (var front = new SolidBrush(Rgb(0xFFD43B)))
                using (var mark = new SolidBrush(White))
                {
                    // Two overlapping rounded squares form the mark. The rectangles below square
                    // off the corners where they meet, and one white dot sits on each half.
                    Round(graphics, top, 3, 1.5f, 7.5f, 7.5f, 2.2f);
                    Round(graphics, front, 5.5f, 7, 7.5f, 7.5f, 2.2f);
                    graphics.FillRectangle(top, 3, 5.5f, 5, 3.5f);
                    graphics.FillRectangle(front, 8, 7, 5, 3.5f);
                    graphics.FillEllipse(mark, 4.6f, 2.8f, 1.6f, 1.6f);
                    graphics.FillEllipse(mark, 9.8f, 11.6f, 1.6f, 1.6f);
                }
                break;
            case FileKind.Html:
                Leaf(graphics, Rgb(0xE44D26));
                Word(graphics, "<>", White, 8.5f);
                break;
            case FileKind.Xml:
                Leaf(graphics, Rgb(0x2E9E8F));
                Word(graphics, "<>", White, 8.5f);
                break;
            case FileKind.Css:
                Leaf(graphics, Rgb(0x2965F1));
                Word(graphics, "#", White, 9.5f);
                break;
            case FileKind.JavaScript:
                Block(graphics, Rgb(0xF0DB4F));
                Word(graphics, "JS", Dark, 7.5f);
                break;
            case FileKind.TypeScript:
                Block(graphics, Rgb(0x3178C6));
                Word(graphics, "TS", White, 7.5f);
                break;
            case FileKind.Json:
                Leaf(graphics, Dark);
                Word(graphics, "{}", Rgb(0xF0C25A), 8.5f);
                break;
            case FileKind.Config:
                Leaf(graphics, Rgb(0xD5DAE0));
                Gear(graphics, Rgb(0x55626F));
                break;
            case FileKind.Markdown:
                Leaf(graphics, Rgb(0x4A6FA5));
                // The M is pushed 2.2 units left to leave room for the downward arrow drawn at x
                // 10.5.
                Word(graphics, "M", White, 7.5f, 9.5f, -2.2f);
                using (var pen = new Pen(White, 1.3f))
                {
                    graphics.DrawLine(pen, 10.5f, 7, 10.5f, 12);
                    graphics.DrawLines(pen, new[] { new PointF(8.8f, 10.2f), new PointF(10.5f, 12), new PointF(12.2f, 10.2f) });
                }
                break;
            case FileKind.Database:
                Glyphs.Store(graphics, Rgb(0xD9A43A));
                break;
            case FileKind.Docker:
                Leaf(graphics, Rgb(0x2496ED));
                using (var mark = new SolidBrush(White))
                {
                    graphics.FillRectangle(mark, 4.5f, 9.5f, 2, 2);
                    graphics.FillRectangle(mark, 7, 9.5f, 2, 2);
                    graphics.FillRectangle(mark, 9.5f, 9.5f, 2, 2);
                    graphics.FillRectangle(mark, 7, 7, 2, 2);
                    graphics.FillRectangle(mark, 4, 12.2f, 8, 1.2f);
                }
                break;
            case FileKind.Diff:
                Leaf(graphics, Rgb(0xE4E8EC));
                using (var added = new Pen(Rgb(0x2E9E55), 1.6f))
                using (var removed = new Pen(Rgb(0xD0453B), 1.6f))
                {
                    graphics.DrawLine(added, 5, 7.5f, 9, 7.5f);
                    graphics.DrawLine(added, 7, 5.5f, 7, 9.5f);
                    graphics.DrawLine(removed, 7, 12, 11, 12);
                }
                break;
            case FileKind.Image:
                using (var paper = new SolidBrush(White))
                using (var frame = new Pen(Rgb(0x7C8A99)))
                using (var hill = new SolidBrush(Rgb(0x4CAF7A)))
                using (var sun = new SolidBrush(Rgb(0xF0B429)))
                {
                    graphics.FillRectangle(paper, 1.5f, 2.5f, 13, 11);
                    graphics.FillPolygon(hill, new[] { new PointF(2, 13), new PointF(6, 7.5f), new PointF(9, 11), new PointF(11, 9), new PointF(14, 13) });
                    graphics.FillEllipse(sun, 9.5f, 4, 3, 3);
                    graphics.DrawRectangle(frame, 1.5f, 2.5f, 13, 11);
                }
                break;
            case FileKind.Archive:
                Leaf(graphics, Rgb(0xD9A43A));
                using (var dark = new SolidBrush(Rgb(0x4A3B12)))
                {
                    // Five small teeth alternate between x 6.5 and 8, stepping 2.2 down: the first
                    // at y 2.5, the last at y 11.3.
                    for (int i = 0; i < 5; i++) graphics.FillRectangle(dark, i % 2 == 0 ? 6.5f : 8, 2.5f + i * 2.2f, 1.5f, 1.4f);
                }
                break;
            case FileKind.Pdf:
                Leaf(graphics, Rgb(0xD9453B));
                Word(graphics, "PDF", White, 5.6f, 10f);
                break;
            case FileKind.Document:
                Leaf(graphics, Rgb(0x2B579A));
                Lines(graphics, White);
                break;
            case FileKind.Key:
                using (var pen = new Pen(Rgb(0xE0A82E), 2))
                {
                    graphics.DrawEllipse(pen, 2, 2, 5.5f, 5.5f);
                    graphics.DrawLine(pen, 6.5f, 6.5f, 13.5f, 13.5f);
                    graphics.DrawLine(pen, 11, 11, 13, 9);
                    graphics.DrawLine(pen, 8.8f, 8.8f, 10.5f, 7.1f);
                }
                break;
            case FileKind.Binary:
                Leaf(graphics, Rgb(0x3A424C));
                Word(graphics, "01", Rgb(0x5FD38D), 7, 7.2f);
                Word(graphics, "10", Rgb(0x5FD38D), 7, 12.2f);
                break;
            case FileKind.Media:
                Leaf(graphics, Rgb(0x8E5BC7));
                using (var play = new SolidBrush(White)) graphics.FillPolygon(play, new[] { new PointF(6, 6.5f), new PointF(11.5f, 9.8f), new PointF(6, 13) });
                break;
            default:
                // Kinds drawn as a coloured leaf with a short word come from this table. Any kind
                // not listed, FileKind.File included, gets a grey leaf with text lines instead.
                var (colour, text, size) = kind switch
                {
                    FileKind.Perl => (Rgb(0x39457E), "Pl", 7.5f),
                    FileKind.Ruby => (Rgb(0xCC342D), "Rb", 7.5f),
                    FileKind.Lua => (Rgb(0x000080), "Lu", 7.5f),
                    FileKind.Make => (Rgb(0x6D8086), "Mk", 7f),
                    FileKind.C => (Rgb(0x5C6BC0), "C", 9.5f),
                    FileKind.CSharp => (Rgb(0x68217A), "C#", 7.5f),
                    FileKind.Java => (Rgb(0xE76F00), "J", 9.5f),
                    FileKind.Go => (Rgb(0x00ADD8), "Go", 7.5f),
                    FileKind.Rust => (Rgb(0xB7410E), "Rs", 7.5f),
                    _ => (Rgb(0x9AA7B8), "", 0f)
                };
                Leaf(graphics, colour);
                // An empty text marks the fallback row of the table.
                if (text.Length > 0) Word(graphics, text, White, size);
                else Lines(graphics, White);
                break;
        }
    }

    /// <summary>
    /// The ear's shade depends on the body: bright colours (brightness over 0.5) get an ear 12%
    /// darker, dark colours a lighter one.
    /// </summary>
    static void Leaf(Graphics graphics, Color colour)
    {
        using var body = new SolidBrush(colour);
        using var ear = new SolidBrush(colour.GetBrightness() > 0.5f ? ControlPaint.Dark(colour, .12f) : ControlPaint.Light(colour, .9f));
        // The body's top-right corner is cut along the line from (10,1) to (13.5,4.5). The ear
        // triangle sits just below that cut, painted over the body.
        graphics.FillPolygon(body, new[] { new PointF(2.5f, 1), new PointF(10, 1), new PointF(13.5f, 4.5f), new PointF(13.5f, 15), new PointF(2.5f, 15) });
        graphics.FillPolygon(ear, new[] { new PointF(10, 1), new PointF(13.5f, 4.5f), new PointF(10, 4.5f) });
    }

    static void Block(Graphics graphics, Color colour)
    {
        using var brush = new SolidBrush(colour);
        Round(graphics, brush, 1.5f, 1.5f, 13, 13, 1.5f);
    }

    /// <summary>
    /// One quarter arc of diameter 2×radius goes at each corner, clockwise from the top-left, and
    /// CloseFigure joins them with straight edges. Block, for example, passes x 1.5, width 13 and
    /// radius 1.5, so the right arcs start at x 11.5. The radius must not exceed half the width or
    /// height, or the arcs overlap.
    /// </summary>
    static void Round(Graphics graphics, Brush brush, float x, float y, float width, float height, float radius = 2.2f)
    {
        using var path = new GraphicsPath();
        var d = radius * 2;
        path.AddArc(x, y, d, d, 180, 90);
        path.AddArc(x + width - d, y, d, d, 270, 90);
        path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
        path.AddArc(x, y + height - d, d, d, 90, 90);
        path.CloseFigure();
        graphics.FillPath(brush, path);
    }

    /// <summary>
    /// Three strokes, the last one shorter, suggest lines of text.
    /// </summary>
    static void Lines(Graphics graphics, Color colour)
    {
        using var pen = new Pen(colour);
        graphics.DrawLine(pen, 5, 6.5f, 11, 6.5f);
        graphics.DrawLine(pen, 5, 9, 11, 9);
        graphics.DrawLine(pen, 5, 11.5f, 9, 11.5f);
    }

    static void Prompt(Graphics graphics, Color colour)
    {
        using var pen = new Pen(colour, 1.4f);
        graphics.DrawLines(pen, new[] { new PointF(4.5f, 6.5f), new PointF(7, 8.7f), new PointF(4.5f, 11) });
        graphics.DrawLine(pen, 8, 12, 11.5f, 12);
    }

    /// <summary>
    /// The origin moves to (8, 9.5). One tooth is drawn above it, then the transform turns 45°,
    /// eight times over, for evenly spaced teeth. Restore puts back the caller's transform before
    /// the hole is drawn in plain coordinates. The hole is centred at 6.6+1.4 = 8 and 8.1+1.4 =
    /// 9.5, the gear's centre, and is painted in the Config leaf colour so it reads as a hole on
    /// that leaf.
    /// </summary>
    static void Gear(Graphics graphics, Color colour)
    {
        using var brush = new SolidBrush(colour);
        var state = graphics.Save();
        graphics.TranslateTransform(8, 9.5f);
        for (var tooth = 0; tooth < 8; tooth++)
        {
            graphics.FillRectangle(brush, -.9f, -4.4f, 1.8f, 2);
            graphics.RotateTransform(45);
        }
        graphics.FillEllipse(brush, -3.2f, -3.2f, 6.4f, 6.4f);
        graphics.Restore(state);
        using var hole = new SolidBrush(Rgb(0xD5DAE0));
        graphics.FillEllipse(hole, 6.6f, 8.1f, 2.8f, 2.8f);
    }

    /// <summary>
    /// The text is centred in a 32-by-16 box whose centre is at x 8+shift and y middle. With the
    /// default middle of 9.5, the box runs from y 1.5 to 17.5. NoClip lets wide words spill past
    /// the box. The font size is in pixels, and the anti-alias hint stays set on the caller's
    /// Graphics afterwards.
    /// </summary>
    static void Word(Graphics graphics, string text, Color colour, float size, float middle = 9.5f, float shift = 0)
    {
        using var font = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(colour);
        using var format = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoClip | StringFormatFlags.NoWrap
        };
        graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
        graphics.DrawString(text, font, brush, new RectangleF(-8 + shift, middle - 8, 32, 16), format);
    }
}

/// <summary>
/// One upload or download, shown as a row and possibly saved to history. Done is a field rather
/// than a property so Interlocked can work on it by reference.
/// </summary>
sealed class TransferItem
{
    public required bool Upload { get; init; }
    public required string Local { get; init; }
    public required string Remote { get; init; }
    public long Size { get; set; }
    /// <summary>
    /// The shown code uses Queued, Running, Done, Failed, Cancelled and Stopped. Ended is true for
    /// the last four.
    /// </summary>
    public string State { get; set; } = "Queued";
    public string Error { get; set; } = "";
    public bool Resume { get; set; }
    /// <summary>
    /// A new source is made by each run, and only a Running item's source is cancelled.
    /// </summary>
    public CancellationTokenSource Cancel { get; set; }
    public long Done;
    /// <summary>
    /// The modification time a resume is checked against: the local file's write time for uploads,
    /// the remote Modified time for downloads. After an upload it is also set on the remote file.
    /// </summary>
    public DateTimeOffset? Stamp { get; init; }
    /// <summary>
    /// Passing items are left out of the saved history.
    /// </summary>
    public bool Passing { get; init; }
    public string User { get; set; } = "";
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    public bool Ended => State is "Done" or "Failed" or "Cancelled" or "Stopped";
    /// <summary>
    /// Called after every run ends, whatever the outcome, unless the control has been disposed.
    /// </summary>
    public Action? Finished { get; set; }

    /// <summary>
    /// An item still queued or running is saved as Stopped with no error, so after a restart it
    /// shows as interrupted and Go on accepts it. Stamp, Passing and Resume are not saved.
    /// </summary>
    public TransferRecord ToRecord() => new()
    {
        Upload = Upload,
        Local = Local,
        Remote = Remote,
        Size = Size,
        Done = Interlocked.Read(ref Done),
        State = Ended ? State : "Stopped",
        Error = Ended ? Error : "",
        User = User,
        At = At
    };

    /// <summary>
    /// Any saved state other than the three final ones comes back as Stopped. Stamp stays null and
    /// Passing false, so a restored item's resume compares sizes only.
    /// </summary>
    public static TransferItem From(TransferRecord record) => new()
    {
        Upload = record.Upload,
        Local = record.Local,
        Remote = record.Remote,
        Size = record.Size,
        Done = record.Done,
        State = record.State is "Done" or "Failed" or "Cancelled" ? record.State : "Stopped",
        Error = record.Error,
        User = record.User,
        At = record.At
    };
}

/// <summary>A transfer as the history of transfers keeps it between runs.</summary>
sealed record TransferRecord
{
    public bool Upload { get; init; }
    public string Local { get; init; } = "";
    public string Remote { get; init; } = "";
    public long Size { get; init; }
    public long Done { get; init; }
    public string State { get; init; } = "";
    public string Error { get; init; } = "";
    public string User { get; init; } = "";
    public DateTimeOffset At { get; init; }
}

/// <summary>
/// The transfers of a file manager, under its two panes: a queue that runs as many at once as the settings say, each
/// going on from where it stopped when it is started again, and the list of what was done kept between runs.
/// </summary>
internal sealed class Transfers : UserControl
{
    /// <summary>The most transfers the list keeps; the oldest that ended go first.</summary>
    private const int Kept = 200;

    private readonly AppServices _services;
    private readonly Guid _session;
    /// <summary>
    /// Returns the current connection, or null while there is none. Pump and the Go on button both
    /// depend on it.
    /// </summary>
    private readonly Func<IRemoteFiles?> _files;
    private readonly Func<string> _user;
    /// <summary>
    /// Held oldest first; the list shows them in reverse order.
    /// </summary>
    private readonly List<TransferItem> _items = [];
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
        BorderStyle = BorderStyle.None, VirtualMode = true,
    };
    private readonly Label _says = new() { AutoSize = true, ForeColor = Ui.Muted };
    private readonly Button _stop = ToolRow.Make("Stop", ToolIcon.Stop), _goOn = ToolRow.Make("Go on", ToolIcon.Run),
        _clear = ToolRow.Make("Clear the finished", ToolIcon.Clear);
    /// <summary>
    /// Repaints progress while anything runs. RunAsync starts it and stops it when the running
    /// count drops to zero.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 400 };
    /// <summary>
    /// Counts RunAsync calls in flight; Pump compares it with the concurrency setting.
    /// </summary>
    private int _running;

    /// <param name="files">Where the server's files are read and written now; null while there is no connection.</param>
    /// <param name="user">Who they are read and written as.</param>
    public Transfers(AppServices services, Guid session, Func<IRemoteFiles?> files, Func<string> user)
    {
        _services = services;
        _session = session;
        _files = files;
        _user = user;
        // The session's saved history is loaded as items; a null list gives none.
        _items.AddRange(services.Memory.Get(session).Transfers?.Select(TransferItem.From) ?? []);
        _list.Columns.Add("File", Ui.Px(320));
        _list.Columns.Add("Where to", Ui.Px(110));
        _list.Columns.Add("Size", Ui.Px(80), HorizontalAlignment.Right);
        _list.Columns.Add("Done", Ui.Px(60), HorizontalAlignment.Right);
        _list.Columns.Add("State", Ui.Px(260));
        // Row i shows _items[^(i+1)], so with three items row 0 is _items[2]. Indexes past the end
        // get a blank row.
        _list.RetrieveVirtualItem += (_, e) => e.Item = e.ItemIndex < _items.Count ? Row(_items[^(e.ItemIndex + 1)]) : new ListViewItem(["", "", "", "", ""]);
        _list.SelectedIndexChanged += (_, _) => Able();
        var tools = new ToolRow();
        tools.Add(_stop, _goOn, _clear, _says);
        _stop.Click += (_, _) => { foreach (var item in Chosen()) Stop(item); };
        _goOn.Click += (_, _) => { foreach (var item in Chosen()) GoOn(item); };
        // Clearing saves the history at once, so removed entries do not come back on the next run.
        _clear.Click += (_, _) => { _items.RemoveAll(item => item.Ended); Remember(); ShowRows(); };
        _tick.Tick += (_, _) => ShowRows();
        Controls.Add(_list);
        Controls.Add(tools);
        ShowRows();
    }

    /// <summary>Every transfer the list holds, the newest last.</summary>
    public IReadOnlyList<TransferItem> Items => _items;

    /// <summary>Whether a transfer is running or waits its turn.</summary>
    public bool Active => _items.Any(item => !item.Ended);

    /// <summary>Puts transfers at the end of the queue.</summary>
    public void Add(IEnumerable<TransferItem> items)
    {
        // While over 200 items, the oldest ended item goes first. If none has ended, the list
        // stays over the limit. Trimming alone does not save the history; it is saved when a run
        // ends.
        _items.AddRange(items);
        while (_items.Count > Kept && _items.FindIndex(item => item.Ended) is >= 0 and var old) _items.RemoveAt(old);
        Pump();
    }

    /// <summary>Starts what waits, as far as the settings let as many run at once.</summary>
    public void Pump()
    {
        // Math.Max keeps a setting of 0 or less at one transfer at a time, and nothing starts
        // without a connection. RunAsync is not awaited, but it marks the item Running and raises
        // _running before its first await, so the next pass of this loop sees the new count and
        // skips that item.
        while (_running < Math.Max(1, _services.Settings.ConcurrentTransfers) && _files() is not null
            && _items.FirstOrDefault(item => item.State == "Queued") is { } next)
            _ = RunAsync(next);
        ShowRows();
    }

    /// <summary>The connection went: what runs stops, to go on from there once it is back. Those are given back.</summary>
    public IReadOnlyList<TransferItem> LineLost()
    {
        // Items are marked Stopped before cancelling, because both catch blocks in RunAsync keep
        // an existing Stopped state. Queued items stay queued, and Pump will not start them while
        // the connection is gone.
        var stopped = _items.Where(item => item.State == "Running").ToList();
        foreach (var item in stopped) { item.State = "Stopped"; item.Cancel.Cancel(); }
        return stopped;
    }

    /// <summary>Stops a transfer, to go on from there later.</summary>
    public void Stop(TransferItem item)
    {
        if (item.Ended) return;
        // A running item is marked Cancelled first so RunAsync's handler keeps that state. A
        // queued item simply becomes Cancelled, so Pump passes over it.
        if (item.State == "Running") { item.State = "Cancelled"; item.Cancel.Cancel(); }
        else item.State = "Cancelled";
        ShowRows();
    }

    /// <summary>Starts a transfer that stopped or failed again, from where it stopped.</summary>
    public void GoOn(TransferItem item)
    {
        // Only Failed, Stopped and Cancelled items are restarted. Setting Resume asks the next run
        // to keep the bytes already at the destination.
        if (item.State is "Queued" or "Running" or "Done") return;
        item.State = "Queued";
        item.Error = "";
        item.Resume = true;
        Pump();
    }

    /// <summary>
    /// Maps the selected rows back through the reversed order. ToList takes a snapshot before Stop
    /// or GoOn change the list.
    /// </summary>
    private IEnumerable<TransferItem> Chosen() =>
        _list.SelectedIndices.Cast<int>().Where(index => index < _items.Count).Select(index => _items[^(index + 1)]).ToList();

    private async Task RunAsync(TransferItem item)
    {
        item.State = "Running";
        item.Cancel = new CancellationTokenSource();
        item.At = DateTimeOffset.UtcNow;
        _running++;
        _tick.Start();
        try
        {
            var files = _files() ?? throw new SshDisconnectedException("The session is not connected.");
            // The user is recorded at the start of each run.
            item.User = _user();
            var token = item.Cancel.Token;
            if (item.Upload)
            {
                // FileShare.ReadWrite lets other programs keep the file open for writing while it
                // is read; the stream is asynchronous with a 64 KiB buffer.
                using var source = new FileStream(item.Local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16, true);
                item.Size = source.Length;
                // A transfer that stopped goes on after what is there already - unless the file here changed since.
                long offset = 0;
                // The upload resumes only when Resume is set, the local write time still equals
                // Stamp (or there is no Stamp), the remote path is an existing non-directory, and
                // it is no larger than the local file. With a 10 MB local file and a 4 MB remote
                // one, reading starts at 4 MB; a 12 MB remote file means starting over from 0.
                if (item.Resume && (item.Stamp is null || item.Stamp == new DateTimeOffset(File.GetLastWriteTimeUtc(item.Local)))
                    && await RemoteDocuments.TryStatAsync(files, item.Remote, token) is { IsDirectory: false } there && there.Size <= source.Length)
                    offset = there.Size;
                source.Position = offset;
                // Done starts at the offset so the percentage counts bytes already there; Adding
                // then adds each report to it.
                Interlocked.Exchange(ref item.Done, offset);
                await files.UploadAsync(source, item.Remote, offset, new Adding(item), token);
                // A failure to set the time is ignored unless the run was cancelled, so the upload
                // still ends as Done.
                if (item.Stamp is { } stamp)
                    try { await files.SetModifiedAsync(item.Remote, stamp, token); }
                    catch (SshException) when (!token.IsCancellationRequested) { }
            }
            else
            {
                // Unlike the upload, this stat is not a Try call: a missing remote file ends the
                // run through the exception handlers.
                var there = await files.StatAsync(item.Remote, token);
                item.Size = there.Size;
                var folder = Path.GetDirectoryName(item.Local);
                // GetDirectoryName gives null or an empty string for a bare file name, so the
                // folder is created only when there is one.
                if (folder is { Length: > 0 }) Directory.CreateDirectory(folder);
                long offset = 0;
                // The download resumes when the local file exists, Stamp is null or equals the
                // remote time, and the local file is no longer than the remote one. With 8000
                // bytes remote and 3000 local, it appends from 3000; with 9000 local, the file is
                // recreated.
                if (item.Resume && File.Exists(item.Local) && (item.Stamp is null || item.Stamp == there.Modified)
                    && new FileInfo(item.Local).Length is var had && had <= there.Size)
                    offset = had;
                // Append keeps what is there when resuming, and Create empties the file otherwise.
                // The block closes the stream before the write time is set below.
                using (var target = new FileStream(item.Local, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16, true))
                {
                    Interlocked.Exchange(ref item.Done, offset);
                    await files.DownloadAsync(item.Remote, target, offset, new Adding(item), token);
                }
                if (there.Modified is { } modified) File.SetLastWriteTimeUtc(item.Local, modified.UtcDateTime);
            }
            // Resume is cleared so a later restart would not keep partial data.
            item.State = "Done";
            item.Resume = false;
        }
        catch (OperationCanceledException)
        {
            // Stop and the lost connection said what it is; the resume goes on from what arrived.
            if (item.State == "Running") item.State = "Cancelled";
            // The next start keeps whatever already arrived.
            item.Resume = true;
        }
        catch (Exception x) when (x is SshException or IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
            // A Stopped state set by LineLost survives the error; any other state becomes Failed
            // with the message shown.
            item.State = item.State == "Stopped" ? "Stopped" : "Failed";
            item.Error = x.Message;
            item.Resume = true;
        }
        finally
        {
            // The count always goes down, even on failure, so Pump can start the next item. After
            // disposal, nothing more is done here.
            _running--;
            if (_running == 0) _tick.Stop();
            if (!IsDisposed)
            {
                // The history is saved after each run except passing ones, then the next queued
                // item is started.
                if (!item.Passing) Remember();
                item.Finished?.Invoke();
                Pump();
            }
        }
    }

    /// <summary>What a transfer is shown as: newest at the top.</summary>
    private static ListViewItem Row(TransferItem item)
    {
        var done = Interlocked.Read(ref item.Done);
        // A size of 2000 with 500 done shows 25%. Math.Min caps the figure at 100 if Done
        // overshoots. With no size known, only a finished item shows 100%.
        var percent = item.Size > 0 ? $"{Math.Min(100, done * 100 / item.Size)}%" : item.State == "Done" ? "100%" : "";
        var state = item.State switch
        {
            "Running" => item.Upload ? "Sending" : "Bringing down",
            "Queued" => "Waiting its turn",
            "Failed" => "Failed: " + item.Error,
            "Stopped" => "Stopped: the connection went" + (item.Error.Length > 0 ? " (" + item.Error + ")" : ""),
            "Cancelled" => "Stopped",
            _ => "Done",
        };
        // The first column is the destination path: remote for uploads, local for downloads.
        return new ListViewItem([item.Upload ? item.Remote : item.Local, item.Upload ? "the server" : "this computer",
            item.Size > 0 ? Ui.FormatSize(item.Size) : "", percent, state]);
    }

    private void ShowRows()
    {
        if (IsDisposed) return;
        // Resetting the virtual size and invalidating makes the rows redraw with the current Done
        // values.
        _list.VirtualListSize = _items.Count;
        _list.Invalidate();
        var running = _items.Count(item => item.State == "Running");
        var waiting = _items.Count(item => item.State == "Queued");
        _says.Text = running + waiting == 0 ? "" : $"{running} running, {waiting} waiting";
        Able();
    }

    private void Able()
    {
        var chosen = Chosen().ToList();
        _stop.Enabled = chosen.Any(item => !item.Ended);
        // Go on needs a connection and a selected item in a restartable state.
        _goOn.Enabled = _files() is not null && chosen.Any(item => item.State is "Failed" or "Stopped" or "Cancelled");
        _clear.Enabled = _items.Any(item => item.Ended);
    }

    /// <summary>Keeps the list of what was done with the session; the transfers that only carried a file on its way are not kept.</summary>
    private void Remember() =>
        _services.Memory.Update(_session, memory => memory with { Transfers = [.. _items.Where(item => !item.Passing).Select(item => item.ToRecord())] });

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tick.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Counts what arrives of a transfer as it arrives, on the thread it arrives on.</summary>
    private sealed class Adding(TransferItem item) : IProgress<long>
    {
        /// <summary>
        /// The value is added, so reporters must pass increments, not totals. Two reports of 65536
        /// grow Done by 131072 beyond the offset.
        /// </summary>
        public void Report(long value) => Interlocked.Add(ref item.Done, value);
    }
}
