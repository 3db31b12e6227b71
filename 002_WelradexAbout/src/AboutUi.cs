using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Welradex.About;

/// <summary>
/// The colours the About window is drawn in. <see cref="Light"/> and <see cref="DarkPalette"/>
/// are the two defaults. <see cref="AboutUi.Palette"/> overrides both.
/// </summary>
public sealed record AboutPalette(bool Dark, Color Window, Color Text, Color Muted, Color Surface, Color Border, Color Link, Color Good, Color Bad)
{
    /// <summary>The light-mode defaults.</summary>
    public static AboutPalette Light { get; } = new(
        Dark: false,
        Window: Color.White,
        Text: Color.FromArgb(31, 35, 40),
        Muted: Color.FromArgb(107, 114, 128),
        Surface: Color.FromArgb(244, 246, 248),
        Border: Color.FromArgb(216, 221, 227),
        Link: Color.FromArgb(31, 95, 209),
        Good: Color.FromArgb(30, 142, 90),
        Bad: Color.FromArgb(192, 57, 43));

    /// <summary>The dark-mode defaults.</summary>
    public static AboutPalette DarkPalette { get; } = new(
        Dark: true,
        Window: Color.FromArgb(30, 31, 34),
        Text: Color.FromArgb(232, 234, 237),
        Muted: Color.FromArgb(154, 160, 166),
        Surface: Color.FromArgb(38, 40, 44),
        Border: Color.FromArgb(58, 60, 64),
        Link: Color.FromArgb(124, 168, 255),
        Good: Color.FromArgb(76, 195, 138),
        Bad: Color.FromArgb(224, 108, 108));

    /// <summary>Light or <see cref="DarkPalette"/>, by the app's colour mode, when nothing was set.</summary>
    public static AboutPalette FromColorMode() => Application.IsDarkModeEnabled ? DarkPalette : Light;
}

/// <summary>
/// The bits of the window that don't belong to any one of its sections: its colours, what
/// opening a page does, and how the controls it uses are drawn and built.
/// </summary>
public static partial class AboutUi
{
    /// <summary>The colours the window is drawn in. When unset, light or dark follows the app's colour mode.</summary>
    public static AboutPalette? Palette { get; set; }

    /// <summary>
    /// Don't open browsers.
    /// </summary>
    public static bool Headless { get; set; }

    /// <summary>
    /// The icon of the app it sits inside.
    /// </summary>
    public static Icon? Icon { get; set; }

    /// <summary>
    /// An explicit Palette wins, and the colour mode is read afresh on each access, so controls
    /// built later can differ from earlier ones if the mode changes.
    /// </summary>
    internal static AboutPalette Colors => Palette ?? AboutPalette.FromColorMode();

    #region Native

    // DWMWA_USE_IMMERSIVE_DARK_MODE.
    [System.Runtime.InteropServices.LibraryImport("dwmapi.dll")]
    private static partial int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    internal static void TitleBar(Form form)
    {
        // dwmapi is Windows's own; elsewhere the title bar is the window manager's.
        if (!OperatingSystem.IsWindows())
            return;
        int dark = Colors.Dark ? 1 : 0;

        // Attribute 20 is DWMWA_USE_IMMERSIVE_DARK_MODE, so 1 draws a dark title bar and 0 a light
        // one. Reading Handle creates the window handle if it doesn't exist yet. The returned
        // HRESULT is ignored, so a Windows build without the attribute keeps its default bar.
        DwmSetWindowAttribute(form.Handle, attribute: 20, ref dark, size: sizeof(int));
    }

    #endregion

    #region Links, buttons, labels

    /// <summary>
    /// Opens a page in the default browser. Does nothing under <see cref="Headless"/>, and a
    /// failed launch is swallowed rather than shown.
    /// </summary>
    internal static void Open(string url)
    {
        if (Headless)
            return;

        try
        {
            // Shell execution lets Windows pick the default browser for a URL; the Process handle
            // is disposed at once, since nothing waits on the browser.
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No browser, or Windows refusing to start it. Nothing worth raising a dialog over.
        }
    }

    internal static Button NewButton(string text, int width = 120)
    {
        var p = Colors;
        // UseVisualStyleBackColor is off so the flat button keeps the palette's Surface colour
        // instead of the system theme's.
        var button = new Button { Text = text, Size = new Size(width, 30), FlatStyle = FlatStyle.Flat, BackColor = p.Surface, ForeColor = p.Text, UseVisualStyleBackColor = false };
        button.FlatAppearance.BorderColor = p.Border;

        return button;
    }

    /// <summary>A button sized to its text, at least 80 wide; a <paramref name="right"/> one keeps to the window's right edge.</summary>
    internal static Button Button(string text, bool right = false)
    {
        var button = NewButton(text, Math.Max(80, TextRenderer.MeasureText(text, BaseFont).Width + 24));
        if (right)
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        return button;
    }

    /// <summary>A muted label of several lines, for what a window has to say.</summary>
    internal static Label Note() => new() { Font = BaseFont, ForeColor = Colors.Muted, BackColor = Color.Transparent, AutoSize = false };

    /// <summary>Dresses a window as every About window is: a fixed dialog in the palette, with the app's icon and a title bar to match.</summary>
    internal static void Fit(Form form)
    {
        var p = Colors;
        form.Font = BaseFont;
        form.BackColor = p.Window;
        form.ForeColor = p.Text;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        form.StartPosition = FormStartPosition.CenterParent;
        form.ShowIcon = Icon is not null;
        if (Icon is not null)
            form.Icon = Icon;
        if (form.IsHandleCreated)
            TitleBar(form);
        else
            form.HandleCreated += (_, _) => TitleBar(form);
    }

    /// <summary>
    /// This one font is shared by every label built without its own font.
    /// </summary>
    internal static readonly Font BaseFont = new("Segoe UI", 9F);

    internal static Label NewLabel(string text, Font? font = null, Color? color = null) => new() { Text = text, Font = font ?? BaseFont, ForeColor = color ?? Colors.Text, AutoSize = true, BackColor = Color.Transparent };

    internal static LinkLabel NewLink(string text, string url, Action? click = null)
    {
        var p = Colors;
        // All three link colours are the same, so visited or pressed links don't change colour.
        var link = new LinkLabel { Text = text, LinkColor = p.Link, ActiveLinkColor = p.Link, VisitedLinkColor = p.Link, LinkBehavior = LinkBehavior.HoverUnderline, AutoSize = true, BackColor = Color.Transparent };
        // A supplied click action takes the place of opening the URL, so a link can run host code
        // instead of navigating.
        link.LinkClicked += (_, _) =>
        {
            if (click != null)
                click();
            else if (url != null)
                Open(url);
        };

        return link;
    }

    #endregion

    #region Dates

    /// <summary>
    /// A date-only moment read as the calendar day it names: midnight, at no particular offset,
    /// is the day rather than the meaningless hour around it.
    /// </summary>
    internal static string Day(DateTimeOffset time)
    {
        // A UTC value at exactly midnight is taken as a bare date and printed as it stands;
        // converting it to local time would shift it to the previous day west of UTC. Any other
        // moment is shown in local time.
        var local = time.Offset == TimeSpan.Zero && time.TimeOfDay == TimeSpan.Zero
            ? time.DateTime
            : time.ToLocalTime().DateTime;

        return local.ToString("MMMM d, yyyy");
    }

    internal static string Moment(DateTimeOffset time) => time.ToLocalTime().ToString("MMM d, yyyy h:mm tt");

    #endregion
}
