/*
 * Holds the shared look and the small window helpers for the app's forms. StartColorMode must run
 * before any window exists, because Dark and every palette color depend on the mode it fixes.
 * Forms are built between BeginInit and EndInit, which bracket layout, with the New* factories and
 * OkCancel placing controls in 96-DPI coordinates that the form then scales. TitleBar, Post, Open
 * and Frozen cover the native and threading edges: each checks for a window handle or catches
 * expected failures instead of letting them escape.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Reg.App;

internal static partial class Ui
{
 /// <summary>
 /// One shared instance for every form; Sized derives new fonts from it, and those belong to their
 /// callers.
 /// </summary>
 public static readonly Font BaseFont = new Font("Segoe UI", 9F);

 static readonly Lazy<Font> MonoOnce = new Lazy<Font>(() =>
 {
 // When a family is missing, GDI+ silently substitutes another, so the probe's Name differs from
 // the requested name and the next candidate is tried; the probe is disposed and a fresh font is
 // returned.
 foreach (string name in new[] { "Cascadia Mono", "Consolas" })
 {
  using (Font probe = new Font(name, 10F))
   if (probe.Name == name) return new Font(name, 10F);
 }

 return new Font(FontFamily.GenericMonospace, 10F);
 });

 static readonly Lazy<Icon?> AppIconOnce = new Lazy<Icon?>(() =>
 {
 // A missing resource yields null, and BeginInit then leaves the form's default icon in place.
 using (Stream? stream = typeof(Ui).Assembly.GetManifestResourceStream("Reg.App.registry.ico"))
  return stream is null ? null : new Icon(stream);
 });

 static readonly Lazy<float> ScaleOnce = new Lazy<float>(() =>
 {
 // Read once from the screen's device context on first use, so a later DPI change is not seen: 144
 // DPI gives 1.5.
 using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero)) return graphics.DpiX / 96F;
 });

public static Font Mono => MonoOnce.Value;
public static Icon? AppIcon => AppIconOnce.Value;
/// <summary>
/// Reflects the mode fixed by StartColorMode, so each color below picks its dark or light value on
/// every read.
/// </summary>
public static bool Dark => Application.IsDarkModeEnabled;

/// <summary>
/// Scales a 96-DPI length: 10 at 1.5 gives 15; at 1.25, 12.5 rounds to even, giving 12.
/// </summary>
public static int Px(int value) => (int)Math.Round(value * ScaleOnce.Value);

public static Color Accent => Dark ? Color.FromArgb(129, 140, 248) : Color.FromArgb(67, 56, 202);
public static Color Good => Dark ? Color.FromArgb(76, 195, 138) : Color.FromArgb(30, 142, 90);
public static Color Busy => Dark ? Color.FromArgb(224, 176, 74) : Color.FromArgb(183, 121, 31);
public static Color Bad => Dark ? Color.FromArgb(224, 108, 108) : Color.FromArgb(192, 57, 43);
public static Color Muted => Dark ? Color.FromArgb(154, 160, 166) : Color.FromArgb(107, 114, 128);
public static Color Surface => Dark ? Color.FromArgb(37, 38, 40) : Color.FromArgb(241, 243, 245);
public static Color Border => Dark ? Color.FromArgb(58, 60, 64) : Color.FromArgb(208, 213, 219);
public static Color Window => Dark ? Color.FromArgb(30, 31, 34) : SystemColors.Window;
public static Color Text => Dark ? Color.FromArgb(232, 234, 237) : SystemColors.WindowText;
public static Color ErrorLine => Dark ? Color.FromArgb(74, 34, 34) : Color.FromArgb(253, 226, 226);
public static Color WarningLine => Dark ? Color.FromArgb(69, 58, 26) : Color.FromArgb(254, 243, 199);
/// <summary>Behind lists and tables.</summary>
public static Color Table => Window;
/// <summary>Behind a page's tool bar.</summary>
public static Color Bar => Surface;

/// <summary>The base font in the given style, made bold: what a tool bar's main button is written in.</summary>
public static Font Sized(FontStyle style) => new Font(BaseFont, style | FontStyle.Bold);

/// <summary>A tool bar button of text alone.</summary>
public static ToolStripItem ToolButton(string text, EventHandler click) =>
 new ToolStripButton(text, null, click) { DisplayStyle = ToolStripItemDisplayStyle.Text };

public static ToolStripSeparator Separate() => new ToolStripSeparator();

/// <summary>
/// Any kind not listed falls back to the plain text color of the current mode.
/// </summary>
public static Color Syntax(Scripts.TokenKind kind) => Dark ? kind switch
{
 Scripts.TokenKind.Comment => Color.FromArgb(106, 153, 85),
 Scripts.TokenKind.Header => Color.FromArgb(197, 134, 192),
 Scripts.TokenKind.Key => Color.FromArgb(79, 193, 255),
 Scripts.TokenKind.DeleteMark => Color.FromArgb(244, 113, 113),
 Scripts.TokenKind.ValueName => Color.FromArgb(156, 220, 254),
 Scripts.TokenKind.String => Color.FromArgb(206, 145, 120),
 Scripts.TokenKind.Hex => Color.FromArgb(181, 206, 168),
 Scripts.TokenKind.Number => Color.FromArgb(181, 206, 168),
 Scripts.TokenKind.TypeTag => Color.FromArgb(78, 201, 176),
 Scripts.TokenKind.Ignored => Color.FromArgb(154, 160, 166),
 Scripts.TokenKind.Variable => Color.FromArgb(220, 220, 170),
 Scripts.TokenKind.Operator => Color.FromArgb(197, 134, 192),
 Scripts.TokenKind.Command => Color.FromArgb(156, 220, 254),
 Scripts.TokenKind.Switch => Color.FromArgb(128, 128, 128),
 _ => Text,
} : kind switch
{
 Scripts.TokenKind.Comment => Color.FromArgb(0, 128, 0),
 Scripts.TokenKind.Header => Color.FromArgb(128, 0, 128),
 Scripts.TokenKind.Key => Color.FromArgb(0, 80, 160),
 Scripts.TokenKind.DeleteMark => Color.FromArgb(192, 28, 28),
 Scripts.TokenKind.ValueName => Color.FromArgb(0, 16, 128),
 Scripts.TokenKind.String => Color.FromArgb(163, 21, 21),
 Scripts.TokenKind.Hex => Color.FromArgb(9, 134, 88),
 Scripts.TokenKind.Number => Color.FromArgb(9, 134, 88),
 Scripts.TokenKind.TypeTag => Color.FromArgb(38, 127, 153),
 Scripts.TokenKind.Ignored => Color.FromArgb(107, 114, 128),
 Scripts.TokenKind.Variable => Color.FromArgb(121, 94, 38),
 Scripts.TokenKind.Operator => Color.FromArgb(175, 0, 219),
 Scripts.TokenKind.Command => Color.FromArgb(0, 16, 128),
 Scripts.TokenKind.Switch => Color.FromArgb(144, 144, 144),
 _ => Text,
};

/// <summary>Call BEFORE the first window is created - the color mode is fixed then.</summary>
public static void StartColorMode(string theme)
{
 // High contrast wins over everything, so theme "dark" still gives Classic; otherwise "light" and
 // "dark" are explicit, and any other theme string follows the Windows setting.
 Application.SetColorMode(SystemInformation.HighContrast
  ? SystemColorMode.Classic : theme == "light" ? SystemColorMode.Classic
  : theme == "dark" ? SystemColorMode.Dark
  : WindowsPrefersDark() ? SystemColorMode.Dark : SystemColorMode.Classic);
}

static bool WindowsPrefersDark()
{
 try
 {
  using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
   @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
  // A value of 0 means dark; a missing key, a missing value or a non-integer value all read as
  // light.
  return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
 }
 catch (Exception exception) when (exception is System.Security.SecurityException
  or IOException or UnauthorizedAccessException) { return false; }
}

public static void BeginInit(Form form, string title, int width, int height, bool dialog = true)
{
 // Pairs with EndInit, which resumes and lays out once after all controls are added.
 form.SuspendLayout();
 // Together with Dpi mode, this makes the pixel sizes given to this form and the New* helpers
 // count as 96-DPI units and scale them to the real DPI.
 form.AutoScaleDimensions = new SizeF(96F, 96F);
 form.AutoScaleMode = AutoScaleMode.Dpi;
 form.Font = BaseFont;
 form.Text = title;
 form.ClientSize = new Size(width, height);
 form.StartPosition = FormStartPosition.CenterParent;
 Icon? icon = AppIcon;
 if (icon is not null) form.Icon = icon;
 if (dialog)
 {
  // Dialogs get a fixed border and no minimize, maximize or taskbar entry; pass dialog false for a
  // resizable main window.
  form.FormBorderStyle = FormBorderStyle.FixedDialog;
  form.MaximizeBox = false; form.MinimizeBox = false; form.ShowInTaskbar = false;
 }
}

public static void EndInit(Form form) { form.ResumeLayout(false); form.PerformLayout(); }

/// <summary>
/// Text is lowered 3 pixels relative to y; width 0 switches on AutoSize, otherwise the label is
/// fixed at that width by 20 high.
/// </summary>
public static Label NewLabel(string text, int x, int y, int width = 0) =>
 new Label { Text = text, Location = new Point(x, y + 3), AutoSize = width == 0,
  Size = new Size(width, 20) };

public static TextBox NewText(int x, int y, int width, string value = "") =>
 new TextBox { Location = new Point(x, y), Width = width, Text = value };

public static Button NewButton(string text, int x, int y, int width = 88, DialogResult result = DialogResult.None) =>
 new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 28), DialogResult = result };

public static CheckBox NewCheck(string text, int x, int y, bool value = false) =>
 new CheckBox { Text = text, Location = new Point(x, y), AutoSize = true, Checked = value };

public static Label NewNote(string text, int x, int y, int width, int height) =>
 new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), ForeColor = Muted };

public static (Button Ok, Button Cancel) OkCancel(Form form, string ok = "OK")
{
 // Placed from the client size, so BeginInit must have set it first: Cancel sits 100 from the
 // right edge, and OK 196, so with the default 88 width the buttons are 8 apart, both 40 above the
 // bottom.
 Button cancel = NewButton("Cancel", form.ClientSize.Width - 100, form.ClientSize.Height - 40, result: DialogResult.Cancel);
 Button okButton = NewButton(ok, form.ClientSize.Width - 196, form.ClientSize.Height - 40, result: DialogResult.OK);
 // Anchoring keeps both buttons in the bottom-right corner when a resizable form grows.
 cancel.Anchor = okButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
 form.Controls.Add(okButton); form.Controls.Add(cancel);
 // Enter then clicks OK and Esc clicks Cancel, and the DialogResult set on each closes a modal
 // form.
 form.AcceptButton = okButton; form.CancelButton = cancel;
 return (okButton, cancel);
}

/// <summary>DWM puts even a classic Win32 title bar in the app's color mode.</summary>
[LibraryImport("dwmapi.dll")]
 private static partial int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

public static void TitleBar(Form form)
{
 // Without a handle there is no window to change; AppForm calls this again once the handle exists.
 // dwmapi is Windows's own; elsewhere the title bar is the window manager's.
 if (!form.IsHandleCreated || !OperatingSystem.IsWindows()) return;
 int dark = Dark ? 1 : 0;
 // Sends 1 in dark mode and 0 otherwise; the returned status is ignored, so an unsupported
 // attribute leaves the title bar unchanged.
 DwmSetWindowAttribute(form.Handle, 20, ref dark, sizeof(int));
}

/// <summary>
/// Posts a continuation from a worker thread. Never throws: a window can be gone by the
/// time an RPC returns, and that must be a dropped callback, not a crash.
/// </summary>
public static void Post(this Control control, Action action)
{
 // The window can still close between this check and BeginInvoke, which is why the call below also
 // catches.
 if (control.IsDisposed || !control.IsHandleCreated) return;
 try { control.BeginInvoke(action); }
 catch (Exception exception) when (exception is ObjectDisposedException or InvalidOperationException) { }
}

/// <summary>
/// Opens a link in the system's default browser. An association that is missing or refused is
/// common (kiosks, locked-down images), so this reports success instead of throwing.
/// </summary>
public static bool Open(string target)
{
 // The process handle is released at once; true only means the shell accepted the target, not that
 // anything opened.
 try { using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(
   new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); return true; }
 catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
    or InvalidOperationException) { return false; }
}

/// <summary>
/// Keeps a list line-aligned while it is rebuilt: redraw stays off until the returned
/// object is disposed, which turns it back on and repaints the control whole.
/// </summary>
public static IDisposable Frozen(Control control)
{
 // Without a handle nothing is switched off, yet a Thaw is still returned, so callers can always
 // use a using block.
 if (control.IsHandleCreated) SendMessage(control.Handle, 0x000B, 0, 0);
 return new Thaw(control);
}

/// <summary>
/// Undoes Frozen; disposing it more than once just repeats the redraw and repaint.
/// </summary>
sealed class Thaw : IDisposable
{
 readonly Control _control;
 public Thaw(Control control) { _control = control; }
 public void Dispose()
 {
  if (!_control.IsHandleCreated) return;
  // Redraw alone does not repaint what changed while frozen, hence the invalidate that follows.
  SendMessage(_control.Handle, 0x000B, 1, 0);
  // Passing true repaints child controls as well as the control itself.
  _control.Invalidate(true);
 }
}

/// <summary>
/// Int arguments at the call sites convert implicitly to IntPtr for wParam and lParam.
/// </summary>
[LibraryImport("user32.dll", EntryPoint = "SendMessageW")]
public static partial IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
}
