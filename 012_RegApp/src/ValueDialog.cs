/*
 * Edits one value of the key `_key`: its name, its type and its data, typed as text. `Fill` lays
 * the controls out for a value and records its type in `_shown`, and `Result` parses the text back
 * according to `_shown`. `Result` runs quietly for the live preview and for type changes, and with
 * error messages when OK is clicked. A type change reads the current value, converts it, and fills
 * the form again. `_filling` is raised while code writes the controls, so their change handlers
 * ignore those writes.
 */
using Reg.Explaining;

namespace Reg.App;

/// <summary>Creating or editing a value: its type, and its data in the numeric bases.</summary>
internal sealed class ValueDialog : AppForm
{
    static readonly RegType[] Types = [RegType.String, RegType.ExpandString, RegType.MultiString, RegType.DWord, RegType.QWord, RegType.Binary, RegType.None];
    readonly RegPath _key;
    readonly TextBox _name;
    readonly ComboBox _type;
    readonly TextBox _text;
    readonly Label _note, _preview;
    readonly RadioButton _hex = new() { Text = "Hexadecimal", AutoSize = true };
    readonly RadioButton _decimal = new() { Text = "Decimal", AutoSize = true, Checked = true };
    readonly ComboBox _known = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// The type the text is laid out and parsed for; between a combo change and `ChangeType` it can
    /// differ from `SelectedType`.
    /// </summary>
    RegType _shown;
    bool _filling;

    public ValueDialog(RegPath key, RegValue? value, RegType newType = RegType.String, bool nameEditable = false)
    {
        _key = key;
        Ui.BeginInit(this, value is null ? "New value" : "Edit value", 560, 420);
        MinimumSize = new Size(480, 380);
        MinimizeBox = false;
        ShowInTaskbar = false;
        int y = 14;

        Controls.Add(Ui.NewLabel("Name", 14, y));
        _name = Ui.NewText(110, y, 436, value?.Name ?? "New value");
        _name.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // An existing value's name is locked unless the caller allows renaming; a new value's name
        // is always editable.
        _name.ReadOnly = value is not null && !nameEditable;
        // The default value is shown as "(Default)" but stands for the empty name, which `Fill`,
        // `Preview` and `Result` map back.
        if (value?.IsDefault == true) { _name.Text = "(Default)"; _name.ReadOnly = true; }
        Controls.Add(_name);
        y += 34;

        Controls.Add(Ui.NewLabel("Type", 14, y));
        _type = new() { Location = new(110, y), Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        var shown = value?.Type ?? newType;
        // A type outside the list, such as one read from the registry, is appended so that it can
        // still be selected.
        var offered = Types.Contains(shown) ? Types : [.. Types, shown];
        foreach (var t in offered) _type.Items.Add(RegValue.TypeName(t));
        _type.SelectedItem = RegValue.TypeName(shown);
        Controls.Add(_type);
        _hex.Location = new(350, y + 2); _decimal.Location = new(460, y + 2);
        Controls.Add(_hex); Controls.Add(_decimal);
        y += 34;

        _known.Location = new(14, y); _known.Width = 532; _known.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(_known);
        _note = Ui.NewNote("", 14, y, 532, 34);
        _note.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(_note);
        _text = new()
        {
            Location = new(14, y + 40), Size = new(532, 220), Multiline = true, ScrollBars = System.Windows.Forms.ScrollBars.Both,
            WordWrap = false, AcceptsReturn = true, Font = Ui.Mono, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom,
        };
        Controls.Add(_text);
        _preview = Ui.NewNote("", 14, 340, 532, 34);
        _preview.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        Controls.Add(_preview);

        var (ok, _) = Ui.OkCancel(this);
        // Without an accept button, Enter does not press OK.
        AcceptButton = null;
        // A button's click has already set the form's result, so setting it back to None keeps the
        // dialog open when the value does not parse or lacks a name.
        ok.Click += (_, e) => { if (Result(quiet: false) is null) DialogResult = DialogResult.None; };
        Ui.EndInit(this);

        _shown = shown;
        // A new number starts as zero bytes of its width, so it shows as 0; other new types start
        // with no data.
        Fill(value ?? new RegValue("", shown, shown switch { RegType.QWord => new byte[8], RegType.DWord => new byte[4], _ => [] }));
        _type.SelectedIndexChanged += (_, _) => ChangeType();
        _hex.CheckedChanged += (_, _) => Radix();
        _known.SelectedIndexChanged += (_, _) =>
        {   // choosing a meaning fills in its number, like choosing a row in a list
            // With Hexadecimal checked, choosing a meaning numbered 16 writes "10".
            if (!_filling && _known.SelectedItem is Choice c)
                _text.Text = _hex.Checked ? c.Value.ToString("x", System.Globalization.CultureInfo.InvariantCulture) : c.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        };
        _text.TextChanged += (_, _) => Preview();
        // Focus goes to whatever can be edited first, which is the data when the name is locked.
        Shown += (_, _) => { (_name.ReadOnly ? _text : _name).Focus(); if (!_name.ReadOnly) _name.SelectAll(); };
    }

    /// <summary>
    /// An item that `TryParseTypeName` rejects is read as hexadecimal after its first two
    /// characters.
    /// </summary>
    RegType SelectedType => RegValue.TryParseTypeName((string?)_type.SelectedItem, out var t) ? t : (RegType)uint.Parse(((string?)_type.SelectedItem)![2..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
    bool IsNumber => _shown is RegType.DWord or RegType.QWord;

    void Fill(RegValue value)
    {
        // Without this flag, the text and selection written below would set off `Preview` and the
        // meaning handler halfway through the fill.
        _filling = true;
        _shown = value.Type;
        _hex.Visible = _decimal.Visible = IsNumber;
        _text.Multiline = true; _text.WordWrap = _shown is RegType.String or RegType.ExpandString;
        _text.Text = _shown switch
        {
            RegType.String or RegType.ExpandString => value.Text,
            RegType.MultiString => string.Join("\r\n", value.Strings),
            RegType.DWord or RegType.QWord => Number(value.Number32 ?? value.Number64 ?? 0),
            _ => HexLines(value.Data),
        };
        // What the databases say about this value: the known values for the key
        // may list what each of its numbers means.
        var hint = Explainer.Known(_key)?.Values.FirstOrDefault(v => v.Name.Equals(_name.ReadOnly && _name.Text == "(Default)" ? "" : _name.Text, StringComparison.OrdinalIgnoreCase));
        _known.Items.Clear();
        if (IsNumber && hint?.Meanings is { Count: > 0 } meanings && !hint.Flags)
        {
            foreach (var (v, meaning) in hint.Meanings) _known.Items.Add(new Choice(v, meaning));
            // A 32-bit number is widened to compare with the choices; with no number or no match,
            // nothing is selected.
            var current = value.Number32 is { } d ? d : value.Number64;
            _known.SelectedItem = _known.Items.Cast<Choice>().FirstOrDefault(c => c.Value == current);
        }
        bool any = _known.Items.Count > 0;
        _known.Visible = any;
        _note.Text = hint?.About ?? Explainer.ValueAbout(_key, _name.Text) ?? "";
        // The meaning list goes under the note, and the text box under the list when there is one,
        // else under the note. The text box keeps its old bottom edge, and its height is at least
        // 60 scaled pixels.
        _known.Top = _note.Bottom + Ui.Px(4);
        int bottom = _text.Bottom;
        _text.Top = any ? _known.Bottom + Ui.Px(8) : _note.Bottom + Ui.Px(4);
        _text.Height = Math.Max(Ui.Px(60), bottom - _text.Top);
        _filling = false;
        // Run after the flag is cleared, because `Preview` does nothing while it is set.
        Preview();
    }

    /// <summary>A number in the base chosen with the radio buttons.</summary>
    string Number(ulong n) => _hex.Checked ? n.ToString("x", System.Globalization.CultureInfo.InvariantCulture) : n.ToString(System.Globalization.CultureInfo.InvariantCulture);

    void ChangeType()
    {
        var next = SelectedType;
        if (next == _shown) return;
        // Carry over what can carry over: a number or some words, if there are any to carry over.
        var previous = Result(quiet: true);
        var value = next switch
        {
            RegType.String or RegType.ExpandString => RegValue.String("", previous is null ? _text.Text
                            : previous.IsText ? previous.Text
                            : previous.Type == RegType.MultiString ? string.Join(" ", previous.Strings) : _text.Text.Trim(), next),
            RegType.MultiString => RegValue.Multi("", previous?.IsText == true ? [previous.Text] : _text.Lines),
            RegType.DWord => RegValue.DWord("", previous?.Number32 ?? (uint)(previous?.Number64 ?? 0)),
            RegType.QWord => RegValue.QWord("", previous?.Number32 ?? previous?.Number64 ?? 0),
            _ => new RegValue("", next, previous?.Data ?? []),
        };
        Fill(value);
    }

    void Radix()
    {
        // `CheckedChanged` fires after the switch, so the text is still in the other base: decimal
        // "255" turns into "ff" when Hexadecimal is checked. Text that does not parse is left
        // alone.
        if (!IsNumber || _filling) return;
        if (ParseNumber(!_hex.Checked) is { } v)
        {
            _filling = true;
            _text.Text = _hex.Checked ? v.ToString("x", System.Globalization.CultureInfo.InvariantCulture) : v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _filling = false;
        }
    }

    /// <summary>The typed number, in the base it is typed in (a 0x prefix overrides the radio buttons).</summary>
    ulong? ParseNumber(bool hex)
    {
        string text = _text.Text.Trim();
        // A "0x" prefix forces hexadecimal whichever button is checked.
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) { hex = true; text = text[2..]; }
        // No sign, separator or inner space is accepted, and a value past 64 bits fails to parse,
        // giving null.
        return ulong.TryParse(text, hex ? System.Globalization.NumberStyles.HexNumber : System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    void Preview()
    {
        if (_filling) return;
        var value = Result(quiet: true);
        _preview.ForeColor = value is null ? Ui.Bad : Ui.Muted;
        if (value is null) { _preview.Text = IsNumber ? "Not a number of this type." : "Bytes are pairs of hexadecimal digits: 01 a0 ff."; return; }
        // The meaning it will have entered with, told now rather than once it is in.
        var meaning = value.Data.Length == 0 ? null : Explainer.Meaning(_key, value with { Name = _name.ReadOnly && _name.Text == "(Default)" ? "" : _name.Text });
        _preview.Text = value.Type switch
        {
            RegType.DWord or RegType.QWord => value.Display + (meaning is null ? "" : "  -  " + meaning),
            RegType.String or RegType.ExpandString or RegType.MultiString => $"{value.Data.Length} bytes" + (meaning is null ? "" : "  -  " + meaning),
            _ => $"{value.Data.Length} bytes. As text: " + AsText(value.Data) + (meaning is null ? "" : "  -  " + meaning),
        };
    }

    static string AsText(byte[] data)
    {
        if (data.Length == 0) return "(nothing)";
        // Data is read as UTF-16 when its length is even and its second byte is zero, so "A\0B\0"
        // reads "AB". Any other data shows printable ASCII and a dot for every other byte.
        string? wide = (data.Length % 2 == 0 && data.Length >= 2 && data[1] == 0) ? System.Text.Encoding.Unicode.GetString(data).TrimEnd('\0') : null;
        wide ??= new string(data.Select(b => b is >= 32 and < 127 ? (char)b : '.').ToArray());
        // Text over 120 characters is cut and marked with "...".
        return wide.Length <= 120 ? wide : wide[..120] + "...";
    }

    static string HexLines(byte[] data)
    {
        var sb = new System.Text.StringBuilder();
        // Sixteen bytes go on each line, separated by spaces; the trailing separator is trimmed
        // after the loop.
        for (int i = 0; i < data.Length; i++) { sb.Append(data[i].ToString("x2")); sb.Append(i % 16 == 15 ? "\r\n" : " "); }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Pairs of hexadecimal digits, spaces and commas between them allowed; null if they are not that.</summary>
    static byte[]? ParseHex(string text)
    {
        string digits = new(text.Where(c => !char.IsWhiteSpace(c) && c != ',').ToArray());
        // An odd count of digits or a non-hex character gives null, while empty text gives an
        // empty byte array.
        return digits.Length % 2 == 0 && digits.All(char.IsAsciiHexDigit) ? Convert.FromHexString(digits) : null;
    }

    /// <summary>The value as it stands in the dialog; null until the form accepts it.</summary>
    public RegValue? Result(bool quiet = false)
    {
        string name = _name.ReadOnly && _name.Text == "(Default)" ? "" : _name.Text;
        var value = _shown switch
        {
            RegType.String or RegType.ExpandString => RegValue.String(name, _text.Text, _shown),
            RegType.MultiString => RegValue.Multi(name, _text.Text.Replace("\r\n", "\n").Split('\n').ToList() is var l && l.Count > 0 && l[^1].Length == 0 ? l[..^1] : l),
            RegType.DWord => ParseNumber(_hex.Checked) is { } d and <= uint.MaxValue ? RegValue.DWord(name, (uint)d) : null,
            RegType.QWord => ParseNumber(_hex.Checked) is { } q ? RegValue.QWord(name, q) : null,
            _ => ParseHex(_text.Text) is { } bytes ? new RegValue(name, _shown, bytes) : null,
        };
        // Errors are shown only when not quiet, so the preview and type changes never pop up
        // messages.
        if (value is null && !quiet) Dialogs.Error(this, IsNumber
            ? $"\"{_text.Text}\" is not a number that fits {RegValue.TypeName(_shown)}."
            : "The bytes are pairs of hexadecimal digits: 01 a0 ff.");
        // The empty name is refused only when the name is editable, so the locked "(Default)"
        // still passes.
        if (value is not null && !quiet && !_name.ReadOnly && name.Length == 0) { Dialogs.Error(this, "The value needs a name."); return null; }
        return value;
    }

    /// <summary>One number a value may be set to, and what setting it there means.</summary>
    sealed record Choice(ulong Value, string Meaning)
    {
        /// <summary>
        /// This is the combo's display text, in decimal whatever base is chosen, such as "1 - "
        /// followed by the meaning.
        /// </summary>
        public override string ToString() => $"{Value} - {Meaning}";
    }
}
