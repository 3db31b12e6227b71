using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Welradex.About;

/// <summary>
/// The About window: the product's banner with its version and build, the
/// license, updates and the sibling products.
/// </summary>
public sealed class AboutWindow : AboutForm {
  /// <summary>
  /// Shared content width: the 640-pixel window minus the body's 20-pixel left and right padding
  /// gives 600. The license and update cards use it as both their minimum and maximum width, and
  /// the details label wraps at it.
  /// </summary>
  private const int Inner = 600;
  /// <summary>
  /// Every button handler calls back into the host, which supplies the product data and carries out
  /// the license and update actions.
  /// </summary>
  private readonly IAboutHost _host;
  private readonly Card _licenseCard;
  /// <summary>
  /// FillLicense rebuilds this table on every refresh. Row appends one caption and value pair per
  /// call.
  /// </summary>
  private readonly TableLayoutPanel _licenseRows;
  private readonly Label _licenseResult;
  private readonly Label _updateResult;
  private readonly Button _change;
  private readonly Button _check;
  private readonly Button _deactivate;
  private readonly Button _look;
  private readonly CheckBox _automatic;

  /// <summary>
  /// 640×600 is only the starting size. With AutoSize and GrowAndShrink the form then fits itself
  /// to its contents.
  /// </summary>
  public AboutWindow(IAboutHost host) : base("About " + host.Product.FullName, 640, 600) {
    _host = host;
    var p = AboutUi.Colors;
    var product = host.Product;
    AutoSize = true;
    AutoSizeMode = AutoSizeMode.GrowAndShrink;

    var outer = Column();
    outer.Margin = Padding.Empty;
    outer.Controls.Add(new Banner(product, "Version " + host.Version +
        (host.Built is { } built ? " · built " + AboutUi.Day(built) : "") +
        " · © " + DateTime.Now.Year + " Welradex Labs Inc.", 104) {
          Size = new Size(640, 104),
          Margin = Padding.Empty
        });

    var body = Column();
    body.Padding = new Padding(20, 10, 20, 14);
    outer.Controls.Add(body);

    // The property pattern skips both null and empty Details, so no empty label is added.
    if (host.Details is { Length: > 0 })
      body.Controls.Add(Wrapped(host.Details, p.Muted, Inner, new Padding(0, 0, 0, 4)));

    // ---- license -------------------------------------------------
    body.Controls.Add(Heading("License"));
    // Setting the minimum and maximum width to the same value fixes the card at Inner wide, while
    // its height still follows the rows.
    _licenseCard = new Card {
      AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink,
      Padding = new Padding(12, 8, 12, 10),
      Margin = new Padding(0, 0, 0, 8),
      MinimumSize = new Size(Inner, 0),
      MaximumSize = new Size(Inner, 0),
    };
    var plan = Column();
    _licenseRows = new TableLayoutPanel {
      ColumnCount = 2,
      AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink,
      Margin = Padding.Empty,
      BackColor = Color.Transparent
    };
    // The two columns total 112 + 464 = 576, which is Inner minus the card's 12 + 12 horizontal
    // padding.
    _licenseRows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
    _licenseRows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 464));
    plan.Controls.Add(_licenseRows);

    var buttons = Row();
    buttons.Margin = new Padding(0, 6, 0, 0);
    _change = AboutUi.NewButton("Change license key...", 150);
    _check = AboutUi.NewButton("Check now", 100);
    _deactivate = AboutUi.NewButton("Deactivate...", 100);
    // Fixed-size result label, so long server messages are cut off instead of widening the button
    // row.
    _licenseResult = Result(206);
    buttons.Controls.AddRange(new Control[] { _change, _check, _deactivate, _licenseResult });
    plan.Controls.Add(buttons);
    plan.Location = new Point(12, 8);
    _licenseCard.Controls.Add(plan);
    body.Controls.Add(_licenseCard);
    // ChangeKey runs synchronously. Only a true result rebuilds the rows with a success line;
    // false leaves everything as it was.
    _change.Click += (_, _) => {
      if (_host.ChangeKey(this)) FillLicense("The new license is activated.", false);
    };
    // RunLicenseAsync turns any exception other than OutOfMemoryException into the result text, so
    // failures do not escape this async event handler.
    _check.Click += async (_, _) => await RunLicenseAsync(_host.CheckLicenseAsync);
    // In headless mode Confirm answers yes without showing a dialog.
    _deactivate.Click += async (_, _) => {
      if (Confirm(_host.DeactivateQuestion))
        await RunLicenseAsync(_host.DeactivateAsync);
    };
    // This must come after _change, _check, _deactivate and _licenseResult are assigned, because
    // FillLicense sets their visibility and text.
    FillLicense();

    // ---- updates -------------------------------------------------
    if (host.Updates) {
      body.Controls.Add(Heading("Updates"));
      var card = new Card {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(12, 8, 12, 10),
        Margin = new Padding(0, 0, 0, 8),
        MinimumSize = new Size(Inner, 0),
        MaximumSize = new Size(Inner, 0),
      };
      var updates = Column();
      _automatic = new CheckBox {
        Text = "Install new versions by themselves",
        Checked = host.AutomaticUpdates,
        AutoSize = true,
        ForeColor = p.Text,
        BackColor = Color.Transparent,
        Margin = new Padding(0, 0, 0, 0)
      };
      // Each toggle is written to the host at once; nothing else saves it.
      _automatic.CheckedChanged += (_, _) => _host.AutomaticUpdates = _automatic.Checked;
      updates.Controls.Add(_automatic);
      // The 18-pixel left margin plus the 558-pixel width adds up to 576, the card's inner width,
      // so the note sits under the checkbox text.
      updates.Controls.Add(Wrapped("Looked for at every start and every six hours; installed only when their signature is right.", p.Muted, 558, new Padding(18, 0, 0, 6)));
      var check = Row();
      _look = AboutUi.NewButton("Check for updates", 140);
      _look.Click += async (_, _) => await RunUpdateAsync();
      _updateResult = Result(426);
      // Shows the last status the host reported, or nothing when it is null.
      _updateResult.Text = host.UpdateStatus ?? "";
      check.Controls.AddRange(new Control[] { _look, _updateResult });
      updates.Controls.Add(check);
      updates.Location = new Point(12, 8);
      card.Controls.Add(updates);
      body.Controls.Add(card);
    } else {
      // These placeholders are never added to a container, so they are never visible.
      _look = AboutUi.NewButton("", 120);
      _updateResult = Result(10);
    }

    // ---- products -------------------------------------------------
    body.Controls.Add(Heading("More from Welradex Labs"));
    var others = Products.Others(product.Code).ToList();
    // Four 150-pixel columns make 600, which is Inner. Each tile is 146 wide with a 4-pixel right
    // margin, so it exactly fills a column. Tiles are placed left to right and new rows are added
    // as they fill.
    var grid = new TableLayoutPanel {
      ColumnCount = 4,
      AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink,
      Margin = new Padding(0, 0, 0, 6)
    };
    for (var i = 0; i < 4; i++)
      grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
    foreach (var other in others)
      grid.Controls.Add(new ProductTile(other) {
        Size = new Size(146, 42),
        Margin = new Padding(0, 0, 4, 2)
      });
    body.Controls.Add(grid);

    var links = Row();
    links.WrapContents = true;
    // Capping the width at 490, under the bar's 500-pixel column, makes extra document links wrap
    // onto new lines instead of pushing the Close button out.
    links.MaximumSize = new Size(490, 0);
    links.Margin = new Padding(0, 2, 0, 6);
    links.Controls.Add(Spaced(AboutUi.NewLink("Manual", product.ManualUrl)));
    links.Controls.Add(Spaced(AboutUi.NewLink("Website", product.Url)));
    foreach (var document in host.Documents)
      links.Controls.Add(Spaced(AboutUi.NewLink(document.Title, null, () => {
        using var window = new TextWindow(document.Title, document.Text());
        window.ShowDialog(this);
      })));

    var bar = new TableLayoutPanel {
      ColumnCount = 2,
      AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink,
      Margin = Padding.Empty
    };
    // 500 + 100 again adds up to Inner.
    bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 500));
    bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
    links.Anchor = AnchorStyles.Left;
    links.Margin = Padding.Empty;
    var close = AboutUi.NewButton("Close", 100);
    close.DialogResult = DialogResult.Cancel;
    close.Margin = Padding.Empty;
    bar.Controls.Add(links);
    bar.Controls.Add(close);
    body.Controls.Add(bar);

    Controls.Add(outer);
    // Close is both the cancel and the accept button, so Esc and Enter both close the window with
    // DialogResult.Cancel.
    CancelButton = close;
    AcceptButton = close;
    Done();
  }

  /// <summary>
  /// Asks the host for a fresh license view, replaces every row, then sets the buttons from it.
  /// Check shows only when the license is activated, and Deactivate only when it is activated and
  /// the license can be changed.
  /// </summary>
  private void FillLicense(string? result = null, bool bad = false) {
    var colors = AboutUi.Colors;
    var view = _host.License();
    _licenseRows.SuspendLayout();
    // The children are copied with ToList first because disposing a child removes it from the
    // collection being enumerated. Clear alone would not dispose the old labels.
    foreach (var old in _licenseRows.Controls.Cast<Control>().ToList())
      old.Dispose();
    _licenseRows.Controls.Clear();
    _licenseRows.RowStyles.Clear();
    _licenseRows.RowCount = 0;
    Row("For:", view.For);
    Row("Edition:", view.Edition, view.Activated ? colors.Good : null);
    Row("Licensed to:", view.LicensedTo);
    Row("License key:", view.Key);
    Row("Term:", view.Term);
    // Several covered items become one multi-line value label.
    if (view.Covers is { Count: > 0 } covers)
      Row("Covers:", string.Join("\n", covers));
    // This produces, for example, "A; next B". Without NextCheck the "; next" part is dropped, and
    // without LastChecked the whole row is skipped even if NextCheck is set.
    if (view.LastChecked is { } checked_at)
      Row("Last checked:", AboutUi.Moment(checked_at) +
          (view.NextCheck is { } next ? "; next " + AboutUi.Moment(next) : ""));
    Row("Note:", view.Note, colors.Bad);
    _licenseRows.ResumeLayout();
    _change.Visible = _host.CanChangeLicense;
    _check.Visible = view.Activated;
    _deactivate.Visible = view.Activated && _host.CanChangeLicense;
    _licenseResult.ForeColor = bad ? colors.Bad : colors.Muted;
    _licenseResult.Text = result ?? "";
  }

  /// <summary>
  /// The three buttons are disabled while the request runs, so a second request cannot start on top
  /// of it.
  /// </summary>
  private async Task RunLicenseAsync(Func<Task<string>> action) {
    _change.Enabled = _check.Enabled = _deactivate.Enabled = false;
    _licenseResult.ForeColor = AboutUi.Colors.Muted;
    _licenseResult.Text = "Asking the license server...";
    var bad = false;
    string result;
    try {
      result = await action();
    } catch (Exception ex) when (ex is not OutOfMemoryException) {
      result = ex.Message;
      bad = true;
    }
    // The window may have been closed during the await. Returning here avoids touching disposed
    // controls.
    if (IsDisposed) return;
    _change.Enabled = _check.Enabled = _deactivate.Enabled = true;
    // Re-reads the license from the host, so the rows show the state after the check or
    // deactivation, then shows the result in red if it failed.
    FillLicense(result, bad);
  }

  private async Task RunUpdateAsync() {
    _look.Enabled = false;
    _updateResult.ForeColor = AboutUi.Colors.Muted;
    _updateResult.Text = "Looking for a new version...";
    try {
      // On success the host's text is shown in the muted colour that was set above.
      _updateResult.Text = await _host.CheckForUpdatesAsync(this);
    } catch (Exception ex) when (ex is not OutOfMemoryException) {
      if (!IsDisposed) {
        _updateResult.ForeColor = AboutUi.Colors.Bad;
        _updateResult.Text = ex.Message;
      }
    } finally {
      // Runs after success or failure and re-enables the button unless the window has been
      // disposed.
      if (!IsDisposed) _look.Enabled = true;
    }
  }

  /// <summary>
  /// In headless mode this returns true without showing a message box.
  /// </summary>
  private bool Confirm(string question) =>
    AboutUi.Headless || MessageBox.Show(this, question, _host.Product.FullName,
        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

  private static FlowLayoutPanel Column(int width = 0) => new() {
    FlowDirection = FlowDirection.TopDown,
    WrapContents = false,
    AutoSize = true,
    AutoSizeMode = AutoSizeMode.GrowAndShrink,
    Margin = Padding.Empty,
    Padding = Padding.Empty,
    BackColor = Color.Transparent,
    MinimumSize = new Size(width, 0)
  };

  private static FlowLayoutPanel Row() => new() {
    FlowDirection = FlowDirection.LeftToRight,
    WrapContents = false,
    AutoSize = true,
    AutoSizeMode = AutoSizeMode.GrowAndShrink,
    Margin = Padding.Empty,
    Padding = Padding.Empty,
    BackColor = Color.Transparent
  };

  private static Label Heading(string text) {
    var label = AboutUi.NewLabel(text, new Font("Segoe UI Semibold", 10.5f));
    label.Margin = new Padding(0, 4, 0, 4);
    return label;
  }

  private static Label Wrapped(string text, Color color, int width, Padding margin) {
    var label = AboutUi.NewLabel(text, null, color);
    label.MaximumSize = new Size(width, 0);
    label.Margin = margin;
    return label;
  }

  private static Control Spaced(Control control) {
    control.Margin = new Padding(0, 0, 16, 0);
    return control;
  }

  /// <summary>
  /// AutoSize is off and AutoEllipsis is on, so text longer than the box ends in "…". The width is
  /// at least 10 pixels and the height is fixed at 30.
  /// </summary>
  private static Label Result(int width) {
    var label = AboutUi.NewLabel("", null, AboutUi.Colors.Muted);
    label.AutoSize = false;
    label.AutoEllipsis = true;
    label.Size = new Size(Math.Max(width, 10), 30);
    label.TextAlign = ContentAlignment.MiddleLeft;
    label.Margin = new Padding(8, 0, 0, 0);
    return label;
  }

  /// <summary>
  /// Puts the given result lines under the license and the updates.
  /// </summary>
  public void Say(string? license, string? updates) {
    // Null leaves a line unchanged, while an empty string clears it. When updates are off, the
    // updates text goes to the hidden placeholder.
    if (license != null)
      _licenseResult.Text = license;
    if (updates != null)
      _updateResult.Text = updates;
  }

  /// <summary>
  /// A blank or whitespace value adds nothing. Otherwise RowCount grows by one and the caption and
  /// value go into columns 0 and 1 of the new last row. The value's 464-pixel maximum width matches
  /// the second column, so long values wrap.
  /// </summary>
  private void Row(string label, string? value, Color? color = null) {
    if (string.IsNullOrWhiteSpace(value)) return;
    var colors = AboutUi.Colors;
    var caption = AboutUi.NewLabel(label, null, colors.Muted);
    caption.Margin = new Padding(0, 2, 0, 2);
    var text = AboutUi.NewLabel(value, null, color ?? colors.Text);
    text.MaximumSize = new Size(464, 0);
    text.Margin = new Padding(0, 2, 0, 2);
    _licenseRows.RowCount++;
    _licenseRows.Controls.Add(caption, 0, _licenseRows.RowCount - 1);
    _licenseRows.Controls.Add(text, 1, _licenseRows.RowCount - 1);
  }
}

/// <summary>
/// One sibling product: its mark and its names; a click or Enter opens that
/// product's site.
/// </summary>
internal sealed class ProductTile : Control {
  /// <summary>
  /// NoPrefix keeps an '&amp;' in a name from turning into a mnemonic underline. EndEllipsis trims
  /// text that is wider than its box.
  /// </summary>
  private const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
  private readonly ProductInfo _product;
  /// <summary>
  /// Together with Focused, this decides whether OnPaint draws the rounded highlight.
  /// </summary>
  private bool _hover;

  public ProductTile(ProductInfo product) {
    _product = product;
    // With UserPaint, OnPaint draws the whole tile itself. ResizeRedraw makes it repaint whenever
    // the size changes.
    SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
        | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
    Cursor = Cursors.Hand;
    TabStop = true;
    AccessibleRole = AccessibleRole.Link;
    AccessibleName = product.FullName + ": " + product.Tagline;
    // Every tile uses the single static ToolTip declared at the end of the class.
    Tips.SetToolTip(this, product.FullName + " - " + product.Tagline + "\n" + product.Url);
  }

  protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
  protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
  protected override void OnClick(EventArgs e) { AboutUi.Open(_product.Url); base.OnClick(e); }
  protected override void OnKeyDown(KeyEventArgs e) {
    if (e.KeyCode is Keys.Enter or Keys.Space) AboutUi.Open(_product.Url);
    base.OnKeyDown(e);
  }
  /// <summary>
  /// Enter is marked as an input key so it reaches OnKeyDown instead of being taken by the form's
  /// accept button, which closes the window.
  /// </summary>
  protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || base.IsInputKey(keyData);

  protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
  protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

  /// <summary>
  /// All offsets scale by DPI/96. For example, at 144 DPI the factor is 1.5, the mark is 54 pixels,
  /// and the text starts at 9 + 54 + 12 = 75 pixels.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e) {
    var colors = AboutUi.Colors;
    var g = e.Graphics;
    g.SmoothingMode = SmoothingMode.AntiAlias;
    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
    g.Clear(colors.Window);
    var dpi = g.DpiX / 96f;
    if (_hover || Focused) {
      // Width−1 and Height−1 keep the right and bottom outline edges inside the control. The
      // corner radius is 8 pixels scaled.
      using var outline = Banner.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), (int)(8 * dpi));
      using var fill = new SolidBrush(colors.Surface);
      using var border = new Pen(colors.Border);
      g.FillPath(fill, outline);
      g.DrawPath(border, outline);
    }
    var size = (int)(36 * dpi);
    var top = (Height - size) / 2;
    g.DrawImage(_product.Mark, new Rectangle((int)(6 * dpi), top, size, size));
    var textLeft = (int)(6 * dpi) + size + (int)(8 * dpi);
    using var title = new Font("Segoe UI Semibold", 9.5f);
    using var caption = new Font("Segoe UI", 8f);
    // "Ag" measures the height of one full line including ascender and descender. The two lines
    // are centred together, with the top one nudged down 2 scaled pixels.
    var height = TextRenderer.MeasureText(g, "Ag", title).Height;
    var width = Width - textLeft - (int)(4 * dpi);
    var y = (Height - height * 2) / 2;
    TextRenderer.DrawText(g, _product.Name, title, new Rectangle(textLeft, y + (int)(2 * dpi), width, height), colors.Text, Flags);
    // The second line comes from Short, not from the tagline. A code it does not list gives an
    // empty string and leaves the line blank.
    TextRenderer.DrawText(g, Short(_product.Code), caption, new Rectangle(textLeft, y + height, width, height), colors.Muted, Flags);
  }

  /// <summary>
  /// Maps each known product code to its short caption; any other code gives an empty string.
  /// </summary>
  private static string Short(string code) => code switch {
    "guard" => "Server firewall",
    "chat" => "Valrovel",
    "mail" => "Mail server",
    "remote" => "SSH client",
    "sms" => "Twilio texts",
    "registry" => "Registry editor",
    "convey" => "Video calls",
    "dotcf" => "CFML server",
    "work" => "Time and invoices",
    _ => ""
  };

  private static readonly ToolTip Tips = new();
}
