using System.Globalization;
using Remote.Database;

namespace Remote.App;

// A column being changed: its name, its type and size, and the NULL, key,
// auto-numbering, default and comment the designer writes back.
internal sealed class FieldDialog : Form
{
    private readonly DatabaseKind _kind;
    private readonly DesignColumn _was;
    private readonly TextBox _name;
    private readonly TextBox _length;
    private readonly TextBox _decimals;
    private readonly TextBox _default;
    private readonly TextBox _comment;
    private readonly ComboBox _type;
    private readonly CheckBox _notNull;
    private readonly CheckBox _key;
    private readonly CheckBox _numbered;
    private readonly CheckBox _unsigned;

    // What is wrong with the controls as they stand: OK stays up and this says so
    // under them, instead of an error box after each try.
    private readonly Label _wrong = new() { ForeColor = Ui.Bad, AutoEllipsis = true };

    public FieldDialog(string title, DatabaseKind kind, DesignColumn field, bool key)
    {
        _kind = kind;
        _was = field;
        Ui.BeginInit(this, title, 500, 100, true);

        var y = 14;
        Controls.Add(Ui.NewLabel("Name:", 14, y));
        _name = Ui.NewText(100, y, 386, field.Name);
        y += 34;
        Controls.Add(Ui.NewLabel("Type:", 14, y));
        _type = Ui.NewCombo(100, y, 170, TableDesigner.Types(kind), field.Type, true);
        Controls.Add(Ui.NewLabel("Length:", 280, y));
        _length = Ui.NewText(328, y, 50, field.Length?.ToString(CultureInfo.InvariantCulture) ?? "");
        Controls.Add(Ui.NewLabel("Decimals:", 386, y));
        _decimals = Ui.NewText(446, y, 36, field.Decimals?.ToString(CultureInfo.InvariantCulture) ?? "");
        y += 36;
        _notNull = Ui.NewCheck("Not null", 100, y, field.NotNull);
        _key = Ui.NewCheck("Primary key", 180, y, key);
        _numbered = Ui.NewCheck("Auto increment", 280, y, field.AutoIncrement);
        _unsigned = Ui.NewCheck("Unsigned", 396, y, field.Unsigned);
        _unsigned.Visible = kind == DatabaseKind.MySql;
        y += 32;
        Controls.Add(Ui.NewLabel("Default:", 14, y));
        _default = Ui.NewText(100, y, 386, field.Default ?? "");
        y += 26;

        Controls.Add(new Label
        {
            Text = "As it is written after DEFAULT: 0, 'new', CURRENT_TIMESTAMP. Empty: none.",
            Location = new(100, y), Size = new(386, 36), ForeColor = Ui.Muted,
        });
        y += 42;

        var note = Ui.NewLabel("Comment:", 14, y);
        _comment = Ui.NewText(100, y, 386, field.Comment);
        note.Visible = _comment.Visible = TableDesigner.HasComments(kind);
        Controls.Add(note);

        if (_comment.Visible)
            y += 34;

        Controls.AddRange([_name, _type, _length, _decimals, _notNull, _key, _numbered, _unsigned, _default,
            _comment]);
        _wrong.Location = new(14, y);
        _wrong.Size = new(472, 18);
        Controls.Add(_wrong);

        ClientSize = new(500, y + 72);
        Ui.OkCancel(this);
        Ui.EndInit(this);

        // A key or auto-numbered column is never NULL.
        _key.CheckedChanged += (_, _) => _notNull.Checked |= _key.Checked;
        _numbered.CheckedChanged += (_, _) => _notNull.Checked |= _numbered.Checked;

        // The cursor starts in the name.
        Shown += (_, _) => _name.Focus();

        // Declines OK while the controls say something is wrong, and says what.
        FormClosing += (_, e) =>
        {
            // Only OK is checked: Cancel or closing the window always goes through, whatever the
            // controls hold.
            if (DialogResult != DialogResult.OK)
                return;

            var complaint = Complaint();

            if (complaint is null)
                return;

            // The reason is shown under the controls and the close is cancelled, so the dialog
            // stays open with what was typed.
            _wrong.Text = complaint;
            e.Cancel = true;
        };
    }

    // What was asked for, drawn from the controls; what was read, for what the
    // controls do not reach.
    public DesignColumn Field
    {
        get
        {
            string? type;
            int? length, decimals;

            // A length or decimals typed in its own box wins, and the type box is taken as a bare
            // name; otherwise a size written inside the type, as in "decimal(10,2)", is split out
            // by TypeParts.
            if (_length.Text.Trim().Length > 0 || _decimals.Text.Trim().Length > 0)
            {
                type = _type.Text.Trim();
                length = Number(_length.Text);
                decimals = Number(_decimals.Text);
            }
            else
            {
                (type, length, decimals) = TableDesigner.TypeParts(_type.Text);
            }

            // A copy of the column as read, so whatever these controls do not show is kept
            // unchanged.
            return _was with
            {
                Name = _name.Text.Trim(),
                Type = type,
                Length = length,
                Decimals = length.HasValue ? decimals : null,
                NotNull = _notNull.Checked,
                AutoIncrement = _numbered.Checked,

                // Only a MariaDB column has unsigned - the box is hidden elsewhere.
                Unsigned = _kind == DatabaseKind.MySql && _unsigned.Checked,
                Default = _default.Text.Trim() is { Length: > 0 } given ? given : null,
                Comment = TableDesigner.HasComments(_kind) ? _comment.Text.Trim() : _was.Comment,
            };
        }
    }

    public bool Key => _key.Checked;

    // null unless a whole number is written there.
    private static int? Number(string text) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : null;

    // What is wrong, or nothing.
    public string? Complaint()
    {
        if (_name.Text.Trim().Length == 0)
            return "The field needs a name.";

        // Only PostgreSQL may go without a type; every other kind needs one.
        if (_type.Text.Trim().Length == 0 && _kind != DatabaseKind.PostgreSql)
            return "The field needs a type.";

        // An empty box is allowed and means no size; only text that is not a whole number is
        // refused, e.g. "10a" or "-1".
        return new[] { _length.Text, _decimals.Text }
            .Where(text => text.Trim().Length > 0 && Number(text) is null)
            .Any()
            ? "Length and decimals are whole numbers."
            : null;
    }

    // A starting point: whatever asked for this dialog fills it in for what it
    // has to say.
    public void Type(string name, string type, string length = "", bool notNull = false) =>
        (_name.Text, _type.Text, _length.Text, _notNull.Checked) = (name, type, length, notNull);

    // The dark title bar this dialog's owner carries.
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        Ui.TitleBar(this);
    }
}
