namespace Remote.App;

/// <summary>
/// Shows text before it is pasted into a remote shell, which runs each line as it arrives. The
/// text can be edited first, and the user can choose to paste directly from now on.
/// </summary>
internal sealed class PasteDialog : Form
{
    private readonly TextBox _text;
    private readonly CheckBox _directly = Ui.NewCheck("Do not show this window: paste directly");
    private readonly Label _count = new() { AutoSize = true, ForeColor = Ui.Muted };

    public PasteDialog(string text)
    {
        Ui.BeginInit(this, "Paste", 640, 420);
        MinimizeBox = false;
        ShowInTaskbar = false;
        MinimumSize = new Size(420, 260);

        Controls.Add(new Label
        {
            Text = "This is about to be pasted into the terminal. A shell runs each line as it arrives.",
            Location = new Point(14, 12),
            Size = new Size(612, 18),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        });
        // A lone CR also becomes a line break, so "a\rb\n" shows as "a\r\nb\r\n".
        _text = new TextBox
        {
            Text = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n"),
            Location = new Point(14, 36),
            Size = new Size(612, 300),
            Multiline = true,
            AcceptsReturn = true,
            AcceptsTab = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            Font = new Font("Consolas", 10f),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        _text.TextChanged += (_, _) => Count();
        Controls.Add(_text);

        _count.Location = new Point(14, 342);
        _count.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        Controls.Add(_count);

        _directly.Top = 382;
        _directly.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        Controls.Add(_directly);

        var (paste, cancel) = Ui.OkCancel(this, "Paste");
        paste.Anchor = cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        AcceptButton = null; // Enter should add a new line, not paste the content.

        // With KeyPreview on, the form sees Ctrl+Enter even while the text box has focus.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.Enter)
            {
                // This stops the key from also adding a line break. Setting DialogResult then
                // closes the dialog as a paste.
                e.SuppressKeyPress = true;
                DialogResult = DialogResult.OK;
            }
        };

        Count();
        Ui.EndInit(this);

        Shown += (_, _) =>
        {
            // Focus starts on Paste rather than in the box, and the box text stays unselected.
            paste.Focus();
            _text.Select(0, 0);
        };
    }

    /// <summary>What is left in the box when the user pastes.</summary>
    public string Result => _text.Text;

    public bool PasteDirectly => _directly.Checked;

    private void Count()
    {
        // Trailing line breaks are trimmed first, so "a\r\nb\r\n" counts 2 lines. Text made only
        // of line breaks trims to nothing and still counts 1.
        var lines = _text.Text.Length == 0 ? 0 : _text.Text.TrimEnd('\r', '\n').Split('\n').Length;
        _count.Text = $"{lines:N0} line{(lines == 1 ? "" : "s")}, {_text.Text.Length:N0} characters. Ctrl+Enter pastes.";
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
    }
}
