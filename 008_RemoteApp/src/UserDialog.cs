/*
 * Collects a database user's name (and, for MySQL, the host it signs in from) and/or a new
 * password typed twice, then checks them before the dialog may close with OK. The constructor lays
 * the controls out top to bottom and wires events: typing in the password or name re-runs Judge,
 * which updates the strength bar, label and hint. The generator options regenerate the password
 * only while the box still holds the last generated one. Showing the password disables and empties
 * the second box, and Complaint then skips the match check. Complaint runs when OK closes the
 * form, and any complaint it returns cancels the close.
 */
using Remote.Database;

namespace Remote.App;

/// A name and a password typed twice, or only a password typed twice; the name
/// is checked and the password judged as it is typed, and the password may be
/// generated instead of typed.
internal sealed class UserDialog : Form
{
    private readonly DatabaseKind _kind;
    /// <summary>
    /// The user passed in; User copies it and replaces only the name and host.
    /// </summary>
    private readonly DatabaseUser _was;
    private readonly TextBox? _name, _host;
    private readonly TextBox? _password, _again;
    private readonly PasswordEye? _show;
    private readonly CheckBox? _lower, _upper, _digits, _symbols, _plain;
    private readonly NumericUpDown? _length;
    private readonly StrengthBar? _bar;
    private readonly Label? _word, _hint;
    /// <summary>
    /// Shows whatever Complaint returned at closing, or the copy and generate messages clear it.
    /// </summary>
    private readonly Label _wrong = new() { ForeColor = Ui.Bad, AutoEllipsis = true };
    /// <summary>
    /// The last generated password, or empty; Remake compares the box against it.
    /// </summary>
    private string _made = "";

    public UserDialog(string title, string heading, DatabaseKind kind, DatabaseUser user, bool named, bool password)
    {
        _kind = kind;
        _was = user;

        Ui.BeginInit(this, title, 480, 100);

        // Running vertical position: each block places itself at top and then moves it down, and
        // the local Box function does the same by capturing it.
        var top = 14;

        if (heading.Length > 0)
        {
            // Estimates wrapped lines from the measured width: a heading 2.2 times the usable
            // width takes 3 lines, giving a label 56 high and moving top down by 66.
            var lines = Math.Max(1, (int)Math.Ceiling(TextRenderer.MeasureText(heading, Ui.BaseFont).Width / (Ui.Px(452) * 0.92)));

            Controls.Add(new Label { Text = heading, Location = new Point(14, top), Size = new Size(452, 18 * lines + 2) });

            top += 18 * lines + 12;
        }

        if (named)
        {
            _name = Box("Name:", user.Name);

            if (kind == DatabaseKind.MySql)
                _host = Box("Signs in from (a host's name or address; % stands for any, and for any part of one):", user.Host.Length > 0 ? user.Host : "%");
        }

        if (password)
        {
            _password = Box(named ? "Password:" : "New password:", secret: true);
            _show = PasswordEye.For(_password);
            _again = Box("The password again:", secret: true);

            // Pulls the strength bar up to sit close under the second box, which reserved 54 for
            // its row.
            top -= 6;

            _bar = new() { Location = new Point(14, top), Size = new Size(452, 6) };
            _word = new() { Location = new Point(14, top + 10), Size = new Size(452, 18) };
            _hint = new() { Location = new Point(14, top + 28), Size = new Size(452, 18), ForeColor = Ui.Muted, AutoEllipsis = true };

            Controls.AddRange([_bar, _word, _hint]);

            top += 56;

            Controls.Add(new Label { Location = new Point(14, top), Size = new Size(452, 1), BackColor = Ui.Border });

            top += 10;

            Controls.Add(new Label { Text = "Make one by chance", Location = new Point(14, top), Size = new Size(452, 18), Font = new Font(Ui.BaseFont, FontStyle.Bold) });

            top += 24;

            Controls.Add(Ui.NewLabel("Length:", 14, top));

            var length = new NumericUpDown();
            length.Location = new Point(66, top);
            length.Width = 56;
            length.Minimum = 4;
            length.Maximum = 128;
            length.Value = 20;

            _length = length;

            _lower = Ui.NewCheck("a-z", 140, top + 2);
            _upper = Ui.NewCheck("A-Z", 196, top + 2);
            _digits = Ui.NewCheck("0-9", 254, top + 2);
            _symbols = Ui.NewCheck("Signs  " + "!#$%*+-=?@^_".Replace("&", "&&", StringComparison.Ordinal), 310, top + 2);

            Controls.AddRange([_length, _lower, _upper, _digits, _symbols]);

            top += 30;

            _plain = Ui.NewCheck("Without the ones taken for one another:  I l 1 O 0 o", 14, top, false);

            top += 30;

            var roll = Ui.NewButton("Generate", 14, top, 96);
            var take = Ui.NewButton("Copy", 118, top, 96);

            Controls.AddRange([_plain, roll, take]);

            top += 38;

            _show.Toggled += Unveil;

            // Every keystroke re-judges, so the bar and label always describe the current text.
            _password.TextChanged += (_, _) => Judge();
            roll.Click += (_, _) => Generate();
            take.Click += (_, _) =>
            {
                // Copying is skipped when there is no password or when Dialogs.Headless is set.
                if (_password.Text.Length > 0 && !Dialogs.Headless)
                {
                    Clipboard.SetText(_password.Text);

                    Complain("");

                    _hint.Text = "Copied. Whatever keeps what is copied has it now.";
                }
            };

            // Changing length or any character option regenerates, but Remake does this only for a
            // password that was generated and not since edited.
            _length.ValueChanged += (_, _) => Remake();

            foreach (var box in new[] { _lower, _upper, _digits, _symbols, _plain })
                box.CheckedChanged += (_, _) => Remake();

            if (_name is not null)
                _name.TextChanged += (_, _) => Judge();
        }

        _wrong.Location = new Point(14, top);
        _wrong.Size = new Size(452, 18);

        Controls.Add(_wrong);

        // Leaves 76 below the complaint row for the buttons Ui.OkCancel adds.
        ClientSize = new Size(480, top + 76);

        Ui.OkCancel(this, "OK");
        Ui.EndInit(this);

        // Fills the strength label before the first keystroke, e.g. the "No password yet." text.
        Judge();

        Shown += FocusFirst;

        FormClosing += (_, e) =>
        {
            // Only an OK close is checked, and cancelling the close keeps the dialog open with the
            // reason shown.
            if (DialogResult == DialogResult.OK)
            {
                var complaint = Complaint();

                if (complaint is not null)
                {
                    Complain(complaint);

                    e.Cancel = true;
                }
            }
        };

        TextBox Box(string label, string value = "", bool secret = false, int width = 452)
        {
            Controls.Add(new Label { Text = label, Location = new Point(14, top), Size = new Size(452, 18), AutoEllipsis = true });

            var box = Ui.NewText(14, top + 20, width, value, secret);

            Controls.Add(box);

            // A row is an 18-high label and a box 20 below it, with room before the next row.
            top += 54;

            return box;
        }
    }

    /// The user as given, with its name and host as typed.
    public DatabaseUser User =>
        _was with
        {
            Name = _name?.Text.Trim() ?? _was.Name,
            Host = _kind == DatabaseKind.MySql ? _host?.Text.Trim() ?? _was.Host : _was.Host
        };

    /// <summary>
    /// Empty when the dialog has no password box.
    /// </summary>
    public string Password => _password?.Text ?? "";

    /// How the password was judged, as the label under the bar says.
    public string Strength => _word?.Text ?? "";

    /// <summary>
    /// The hint under the strength label, which may also be the copy notice.
    /// </summary>
    public string Hint => _hint?.Text ?? "";

    /// Why the name or password won't do, or null when they will.
    public string? Complaint()
    {
        var user = User;

        if (_name is not null)
        {
            // The name is checked first, so a bad name is reported before any password problem.
            var wrong = UserAdmin.Check(_kind, user);

            if (wrong is not null)
                return wrong;
        }

        if (_password is null)
            return null;

        // With the eye open the second box is disabled and empty, so only the first copy counts.
        if (_show?.Open == true || _password.Text == _again?.Text)
            return UserAdmin.Check(_kind, user, _password.Text);

        return "The password was not typed the same twice. (The eye at the end of the box lets you read it instead.)";
    }

    /// <summary>
    /// Sets the boxes that exist; the host is set only when the host box was created.
    /// </summary>
    public void Named(string name, string host = "")
    {
        if (_name is not null)
            _name.Text = name;

        if (_host is not null)
            _host.Text = host;
    }

    /// Fills in the password; without a second copy it is shown instead of
    /// typed twice.
    public void Type(string password, string? again = null)
    {
        if (_password is null || _again is null || _show is null)
            return;

        // Opening the eye when no second copy is given keeps the empty second box from failing the
        // match.
        _show.Open = again is null;

        _password.Text = password;
        _again.Text = again ?? "";
    }

    /// Sets the length and the kinds of character, and generates a password.
    public void Generate(int length, PasswordSets sets, bool plain = false)
    {
        if (_length is null)
            return;

        // Cleared first so the ValueChanged and CheckedChanged events raised below find no
        // generated password in Remake and don't generate for each setting; one Generate follows.
        _made = "";

        // Out-of-range lengths are clamped to the box's 4 to 128 range, e.g. 200 becomes 128.
        _length.Value = Math.Clamp(length, 4, 128);
        _lower!.Checked = sets.HasFlag(PasswordSets.Lower);
        _upper!.Checked = sets.HasFlag(PasswordSets.Upper);
        _digits!.Checked = sets.HasFlag(PasswordSets.Digits);
        _symbols!.Checked = sets.HasFlag(PasswordSets.Symbols);
        _plain!.Checked = plain;

        Generate();
    }

    private void Generate()
    {
        if (_password is null || _show is null)
            return;

        // An option left unchecked contributes 0, so with none checked the sets are empty.
        var sets = (_lower!.Checked ? PasswordSets.Lower : 0) | (_upper!.Checked ? PasswordSets.Upper : 0) | (_digits!.Checked ? PasswordSets.Digits : 0) | (_symbols!.Checked ? PasswordSets.Symbols : 0);

        _made = Passwords.Make((int)_length!.Value, sets, _plain!.Checked);

        // A generated password is shown openly, so there is nothing to retype.
        _show.Open = true;
        _password.Text = _made;

        Complain("");
    }

    private void Remake()
    {
        // Regenerates only while the box still holds exactly what was generated; after the user
        // edits it, option changes leave the text alone.
        if (_made.Length > 0 && _password?.Text == _made)
            Generate();
    }

    private void Unveil()
    {
        if (_password is null || _again is null || _show is null)
            return;

        // The second box is only needed, and only usable, while the password is hidden.
        _again.Enabled = !_show.Open;

        if (_show.Open)
            _again.Text = "";
    }

    private void Judge()
    {
        if (_password is null || _bar is null || _word is null || _hint is null)
            return;

        // Judged against the account's name, so a password like it is caught.
        var verdict = Remote.Database.Passwords.Judge(_password.Text, [User.Name]);

        _bar.Strength = verdict.Strength;
        _word.Text = verdict.Strength == PasswordStrength.None
            ? _kind == DatabaseKind.PostgreSql && _name is null ? "No password: the role's password is taken away." : "No password yet."
            : $"{verdict.Word}   -   {_password.Text.Length} character{(_password.Text.Length == 1 ? "" : "s")}, about {verdict.Bits:0} bits";
        _word.ForeColor = StrengthBar.Colour(verdict.Strength);
        _hint.Text = verdict.Hint;
    }

    private void Complain(string wrong)
    {
        _wrong.Text = wrong;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        Ui.TitleBar(this);
    }

    private void FocusFirst(object? sender, EventArgs e)
    {
        ((Control?)_name ?? _password)?.Focus();
    }

    /// How strong the password is, as five bars, lit up to the strength reached.
    private sealed class StrengthBar : Control
    {
        private PasswordStrength _strength;

        public StrengthBar()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public PasswordStrength Strength
        {
            get => _strength;

            set
            {
                _strength = value;

                Invalidate();
            }
        }

        /// <summary>
        /// Used for both the lit bars and the strength label, so the two always match.
        /// </summary>
        public static Color Colour(PasswordStrength strength) => strength switch
        {
            PasswordStrength.None => Ui.Muted,
            PasswordStrength.Weak or PasswordStrength.Poor => Ui.Bad,
            PasswordStrength.Fair => Ui.Busy,
            _ => Ui.Good
        };

        protected override void OnPaint(PaintEventArgs e)
        {
            // Cleared to the parent's colour so the gaps between bars blend in.
            e.Graphics.Clear(Parent?.BackColor ?? SystemColors.Control);

            // At the dialog's height of 6, gap is 3 and each of the five bars is (452 - 12) / 5 =
            // 88 wide.
            var gap = Math.Max(2, Height / 2);
            var width = (Width - gap * 4) / 5f;

            using var lit = new SolidBrush(Colour(_strength));
            using var dark = new SolidBrush(Ui.Border);

            for (var bar = 0; bar < 5; bar++)
                e.Graphics.FillRectangle(bar < (int)_strength ? lit : dark, bar * (width + gap), 0, width, Height);
        }
    }
}
