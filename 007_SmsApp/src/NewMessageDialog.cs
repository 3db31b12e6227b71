/*
 * Collects a recipient and a sending line, and refuses to close on Write until both resolve. Typed
 * recipient text is first matched against contact entries built from the contact list, and is
 * otherwise normalized with the default calling code. A label under the field updates on each
 * keystroke with the resolved number and its country. Senders are the licensed in-service lines,
 * with the caller's line preselected.
 */
using Sms.Phones;

namespace Sms.App;

/// <summary>Write to a number from one of the account's lines.</summary>
internal sealed class NewMessageDialog : AppForm
{
    private readonly AppServices _services;
    private readonly ComboBox _to = new() { DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
    private readonly ComboBox _from = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _country = new() { AutoSize = true, ForeColor = Ui.Muted };
    /// <summary>
    /// Maps each shown "name (number)" entry back to its raw number. Matching ignores case, and a
    /// duplicate entry keeps the later number.
    /// </summary>
    private readonly Dictionary<string, string> _named = new(StringComparer.OrdinalIgnoreCase);

    public NewMessageDialog(AppServices services, string from)
    {
        _services = services;
        Ui.BeginInit(this, "New message", 460, 190);
        var rows = new Rows(this, 70);
        rows.Add("To:", _to, 360);
        _country.Location = new Point(90, rows.Y - 6);
        Controls.Add(_country);
        rows.Y += 16;
        rows.Add("From:", _from, 360);
        foreach (var (number, name) in services.Contacts.All.OrderBy(c => c.Value, StringComparer.CurrentCultureIgnoreCase))
        {
            var entry = $"{name} ({PhoneNumber.Display(number)})";
            _named[entry] = number;
            _to.Items.Add(entry);
        }
        foreach (var line in services.Licensed.InService) _from.Items.Add(new LineItem(line));
        // Falls back to the first line when the requested one is not in service. The selection
        // stays null when there are no lines, which makes From null.
        _from.SelectedItem = _from.Items.Cast<LineItem>().FirstOrDefault(l => l.Number == from) ?? _from.Items.Cast<LineItem>().FirstOrDefault();
        // A single line leaves nothing to choose.
        _from.Enabled = _from.Items.Count > 1;
        _to.TextChanged += (_, _) =>
        {
            var number = To;
            _country.Text = number is null
                ? _to.Text.Trim().Length == 0 ? "" : "Not a phone number yet"
                : Countries.Of(number) is { } country ? $"{PhoneNumber.Display(number)}, {country.Name}" : PhoneNumber.Display(number);
        };
        Ui.OkCancel(this, "Write").Ok.Click += (_, _) =>
        {
            if (To is null || From is null)
            {
                Dialogs.Warn(this, From is null
                    ? "No number of the account sends messages: choose one under File, Twilio account."
                    : "Enter the phone number to write to, as you would dial it from here or with its + and calling code.");
                // Resetting the result to None keeps the form open, so the user can correct the
                // input.
                DialogResult = DialogResult.None;
            }
        };
        Ui.EndInit(this);
    }

    /// <summary>The number written to, normalized as the program does everywhere else.</summary>
    public string? To
	{
		get
		{
			// An exact contact entry wins. Otherwise the untrimmed text is normalized, and a null
			// result means it is not yet a number.
			if (!_named.TryGetValue(_to.Text.Trim(), out var number))
				number = PhoneNumber.Normalize(_to.Text, _services.DefaultCallingCode);
			return number;
		}
	}	public string? From => (_from.SelectedItem as LineItem)?.Number;

    /// <summary>One of the account's lines that may send messages.</summary>
    internal sealed record LineItem(string Number)
    {
        /// <summary>
        /// Combo box items display through ToString.
        /// </summary>
        public override string ToString() => PhoneNumber.Display(Number);
    }
}
