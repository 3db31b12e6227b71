/*
 * Builds a three-tab dialog that shows an AppSettings value in controls and reads them back
 * through Result. The constructor fills each control from the settings it is given and keeps that
 * object. Result copies it with a with-expression and overwrites each shown field from the
 * controls, so any setting the dialog does not show passes through unchanged. Combo choices map
 * back to stored values either by index or by lowercasing the shown text. Button definitions are
 * escaped into lines of text and turned back by splitting and Unescape.
 */
using System.Text;
using Remote.Sessions;
using Remote.Terminal;

namespace Remote.App;

/// <summary>The preferences, in one dialog with tabs.</summary>
internal sealed class PreferencesDialog : Form
{
    /// <summary>
    /// The constructor's settings: Result copies this object, and uses its numbers whenever a text
    /// box does not parse.
    /// </summary>
    private readonly AppSettings _original;

    private readonly ComboBox _theme;
    private readonly ComboBox _scheme;
    private readonly ComboBox _cursor, _bell, _doubleClick, _openWith;
    private readonly TextBox _font, _scrollback, _editor, _transfers, _buttons;
    private readonly CheckBox _blink, _copy, _paste, _review, _bold, _wrap;
    private readonly CheckBox _confirm, _openSsh, _stack, _bar;
    /// <summary>
    /// The font last picked in the font dialog; Result reads name and size from it rather than
    /// parsing the read-only text in _font.
    /// </summary>
    private Font _chosen;

    public PreferencesDialog(AppSettings settings)
    {
        _original = settings;
        Ui.BeginInit(this, "Preferences", 560, 550);

        TabControl tabs = new() { Location = new Point(10, 10), Size = new Size(540, 480) };

        // ===================== Terminal =====================
        TabPage terminal = new("Terminal") { BackColor = SystemColors.Control };
        Rows terminalRows = new(terminal, 150);
        // Any stored theme other than "light" or "dark" shows as "Same as Windows", which Result
        // writes back as "system".
        _theme = terminalRows.Add("Theme:", Ui.NewCombo(0, 0, 200, ["Same as Windows", "Light", "Dark"],
            settings.Theme is "light" ? "Light" : settings.Theme is "dark" ? "Dark" : "Same as Windows"), 200);
        // The first entry stands for an empty ColorScheme; Result turns index 0, or no selection
        // at -1, back into "".
        _scheme = terminalRows.Add("Terminal colors:", Ui.NewCombo(0, 0, 200,
            TerminalPalette.BuiltIn.Select(p => p.Name).Prepend("(follow the theme)"),
            settings.ColorScheme.Length > 0 ? settings.ColorScheme : "(follow the theme)"), 200);

        _chosen = new Font(settings.FontName, settings.FontSize);
        // The 0.# format drops a zero fraction: size 10 shows as "10 pt", 10.5 as "10.5 pt".
        _font = terminalRows.Add("Font:", Ui.NewText(0, 0, 200, $"{settings.FontName}, {settings.FontSize:0.#} pt"), 200);
        _font.ReadOnly = true;
        // Placed from _font's Right and Top, so it must come after the row has positioned _font.
        Button choose = Ui.NewButton("Choose...", _font.Right + 6, _font.Top - 2, 80);
        choose.Click += (_, _) =>
        {
            using FontDialog dialog = new() { Font = _chosen, FixedPitchOnly = true, ShowEffects = false, AllowVerticalFonts = false };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                // Only an OK result replaces _chosen; Cancel keeps the earlier font and its text.
                _chosen = dialog.Font;
                _font.Text = $"{_chosen.Name}, {_chosen.SizeInPoints:0.#} pt";
            }
        };
        terminal.Controls.Add(choose);

        _scrollback = terminalRows.Add("Scrollback (lines):", Ui.NewText(0, 0, 80, settings.Scrollback.ToString()), 80);
        // The stored style is passed to the combo as it is, while Result stores the shown text
        // lowercased, e.g. "Block" becomes "block".
        _cursor = terminalRows.Add("Cursor:", Ui.NewCombo(0, 0, 120, ["Block", "Underline", "Bar"], settings.CursorStyle), 120);
        _blink = terminalRows.Check("Blinking cursor", settings.CursorBlink);
        _bell = terminalRows.Add("Bell:", Ui.NewCombo(0, 0, 120, ["Flash", "Sound", "None"], settings.Bell), 120);
        _copy = terminalRows.Check("Copy what is selected at once", settings.CopyOnSelect);
        _paste = terminalRows.Check("The right mouse button pastes, or copies what is selected", settings.PasteOnRightClick);
        _review = terminalRows.Check("Show a text of more than one line before it is pasted", settings.ReviewMultilinePaste);
        _bold = terminalRows.Check("Bold text in the bright colors", settings.BoldIsBright);
        _wrap = terminalRows.Check("Wrap long lines", settings.WrapLines);
        terminalRows.Note("A change of theme shows when the program is started again.");
        tabs.TabPages.Add(terminal);

        // ===================== General =====================
        TabPage general = new("General") { BackColor = SystemColors.Control };
        Rows generalRows = new(general, 150);
        _confirm = generalRows.Check("Ask before closing a tab that is connected", settings.ConfirmClose);
        _openSsh = generalRows.Check("Also trust the host keys in OpenSSH's known_hosts of this user", settings.UseOpenSshKnownHosts);
        _stack = generalRows.Check("File manager: the panes one above the other", settings.StackFilePanes);
        _doubleClick = generalRows.Add("Double click a remote file:", Ui.NewCombo(0, 0, 200,
            ["Edit", "Download", "Nothing"], settings.DoubleClick), 200);
        // Stored "editor" and "program" map to their labels, and anything else shows "Ask each
        // time"; Result maps back by index to "editor", "program" or "ask".
        _openWith = generalRows.Add("Open it with:", Ui.NewCombo(0, 0, 320,
        [
            "Ask each time",
            "The program's own editor",
            "The program below (or Windows' own)",
        ], settings.OpenRemoteWith switch
        {
            "editor" => "The program's own editor",
            "program" => "The program below (or Windows' own)",
            _ => "Ask each time",
        }), 320);
        _editor = generalRows.Add("Editor:", Ui.NewText(0, 0, 320, settings.Editor), 320);
        generalRows.Note("The program that edits a remote file. Empty: the one Windows opens it with. A file that is no text is opened with it whatever is chosen above.", 34);
        _transfers = generalRows.Add("Transfers at once:", Ui.NewText(0, 0, 50, settings.ConcurrentTransfers.ToString()), 50);
        generalRows.Note("Installing new versions by themselves, and looking for one now, is in Help, About.");
        tabs.TabPages.Add(general);

        // ===================== Buttons =====================
        TabPage buttons = new("Buttons") { BackColor = SystemColors.Control };
        _bar = Ui.NewCheck("Show the button bar under the terminal", 14, 14, settings.ShowButtonBar);
        buttons.Controls.Add(_bar);
        buttons.Controls.Add(new Label
        {
            Text = "One button per line: its label, an equals sign, and what it sends. \\n is Enter. For example:  Disk space=df -h\\n",
            Location = new Point(14, 44), Size = new Size(500, 34), ForeColor = Ui.Muted
        });
        TextBox box = new() { Location = new Point(14, 82), Size = new Size(504, 320), Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Font = new Font("Consolas", 9.5f) };
        // Each button becomes one line of label=text. Backslashes are doubled before line ends
        // become \n, so a real backslash followed by n cannot be read back as a line end. Text a\b
        // plus a line end shows as a\\b\n, and Unescape reverses it.
        box.Text = string.Join("\r\n", settings.Buttons.Select(b => b.Label + "=" + b.Text.Replace("\\", "\\\\").Replace("\n", "\\n")));
        _buttons = box;
        buttons.Controls.Add(_buttons);
        tabs.TabPages.Add(buttons);

        Controls.Add(tabs);
        Ui.OkCancel(this, "OK");
        Ui.EndInit(this);
    }

    /// <summary>The settings as chosen; a value that is no number keeps the one it had.</summary>
    public AppSettings Result
    {
        get
        {
            // Scrollback is clamped to 0 through 1,000,000 and transfers to 1 through 8, so "12"
            // gives 8 and "abc" keeps the old value. Each button line splits at its first '='
            // only, so the sent text may contain '='. Lines with no '=' or a blank label are
            // dropped, and the label is trimmed but the text is not.
            return _original with
            {
                Theme = _theme.SelectedIndex switch { 1 => "light", 2 => "dark", _ => "system" },
                ColorScheme = _scheme.SelectedIndex <= 0 ? "" : _scheme.Text,
                FontName = _chosen.Name,
                FontSize = _chosen.SizeInPoints,
                Scrollback = int.TryParse(_scrollback.Text, out int sb) ? Math.Clamp(sb, 0, 1000000) : _original.Scrollback,
                CursorStyle = _cursor.Text.ToLowerInvariant(),
                CursorBlink = _blink.Checked,
                Bell = _bell.Text.ToLowerInvariant(),
                CopyOnSelect = _copy.Checked,
                PasteOnRightClick = _paste.Checked,
                ReviewMultilinePaste = _review.Checked,
                BoldIsBright = _bold.Checked,
                WrapLines = _wrap.Checked,
                ConfirmClose = _confirm.Checked,
                UseOpenSshKnownHosts = _openSsh.Checked,
                StackFilePanes = _stack.Checked,
                DoubleClick = _doubleClick.Text.ToLowerInvariant(),
                OpenRemoteWith = _openWith.SelectedIndex switch { 1 => "editor", 2 => "program", _ => "ask" },
                Editor = _editor.Text.Trim(),
                ConcurrentTransfers = int.TryParse(_transfers.Text, out int tr) ? Math.Clamp(tr, 1, 8) : _original.ConcurrentTransfers,
                ShowButtonBar = _bar.Checked,
                Buttons = _buttons.Lines.Select(l => l.Split('=', 2)).Where(p => p.Length == 2 && p[0].Trim().Length > 0)
                    .Select(p => new CommandButton(p[0].Trim(), Unescape(p[1]))).ToList(),
            };
        }
    }

    /// <summary>Turns \n into a line end and \\ into one backslash, in one pass.</summary>
    private static string Unescape(string text)
    {
        StringBuilder result = new(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            // Only \n and \\ are escapes. A backslash before any other character, or at the very
            // end, is copied as it is. For example, a\\n (a, two backslashes, n) gives a, one
            // backslash, then n, not a line end.
            if (text[i] == '\\' && i + 1 < text.Length && (text[i + 1] == 'n' || text[i + 1] == '\\'))
            {
                result.Append(text[i + 1] == 'n' ? '\n' : '\\');
                // Skips the escaped character so it is not copied again on the next pass.
                i++;
            }
            else
            {
                result.Append(text[i]);
            }
        }

        return result.ToString();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs after the base call, so the window handle already exists when the title bar is
        // styled.
        Ui.TitleBar(this);
    }
}
