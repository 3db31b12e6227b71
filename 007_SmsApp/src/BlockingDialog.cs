/*
 * Edits a copy of the blocking rules. The constructor copies the service's blocked and allowed
 * senders and its ticked countries into fields, the four tabs change those copies, and Result
 * folds them back into a new BlockRules built from the service's current rules. Both sender tabs
 * come from one page builder and are redrawn by FillSenders after every add or remove, and those
 * handlers keep a sender off one list when it is put on the other. The country list is rebuilt by
 * FillCountries whenever the search text changes, while the ticks live in _countries, so a country
 * filtered out of view stays ticked. The dialog writes nothing back to the service itself; the new
 * rules are only available through Result.
 */
using System.Drawing;
using System.Windows.Forms;
using Sms.Blocking;
using Sms.Phones;

namespace Sms.App;

/// Everything blocking decides on: the senders that are let through anyway, the
/// senders that are kept out, and the countries that decide it. Every change
/// of the list on screen is kept until OK is pressed.
internal sealed class BlockingDialog : AppForm
{
    private readonly AppServices _services;
    /// <summary>
    /// Working copies made in the constructor: the add and remove handlers change these, and the
    /// ListViews are only ever redrawn from them.
    /// </summary>
    private readonly List<BlockedSender> _blocked;
    private readonly List<AllowedSender> _allowed;
    /// <summary>
    /// Codes are compared ignoring case, so "de" and "DE" are one tick; Result upper-cases them on
    /// the way out.
    /// </summary>
    private readonly HashSet<string> _countries;
    /// <summary>
    /// True while FillCountries repopulates the checked list, so the ItemCheck handler leaves
    /// _countries alone.
    /// </summary>
    private bool _filling;

    private readonly ListView _blockedList = NewList(("Sender", 145), ("Country", 120), ("Why", 255));
    private readonly ListView _allowedList = NewList(("Sender", 145), ("Country", 120), ("Note", 255));
    private readonly CheckedListBox _countryList = new() { CheckOnClick = true, IntegralHeight = false };
    private readonly TextBox _find = new() { PlaceholderText = "Find a country" };
    /// <summary>
    /// The two radio buttons share a tab page, so ticking one clears the other; Result reads only
    /// _allowOnly and takes Block otherwise.
    /// </summary>
    private readonly RadioButton _block = new() { Text = "&Block the senders of the countries ticked", AutoSize = true };
    private readonly RadioButton _allowOnly = new() { Text = "&Let only the senders of the countries ticked through", AutoSize = true };
    private readonly CheckBox _unknown = Ui.NewCheck("Also block senders whose country cannot be told (short codes, names)");
    private readonly CheckBox _delete = Ui.NewCheck("&Delete blocked messages from the Twilio account as well", 14, 14);
    private readonly Label _chosen = new() { AutoSize = true };

    /// <summary>
    /// page selects the tab shown first, counting from 0 in the order the tabs are added: blocked,
    /// allowed, countries, options.
    /// </summary>
    public BlockingDialog(AppServices services, int page = 0)
    {
        _services = services;
        var rules = services.Blocking.Rules;
        _blocked = rules.Blocked.ToList();
        _allowed = rules.Allowed.ToList();
        _countries = new(rules.Countries, StringComparer.OrdinalIgnoreCase);

        Ui.BeginInit(this, "Blocked senders and countries", 600, 520);
        var tabs = new TabControl { Location = new(10, 10), Size = new(580, 452) };
        tabs.TabPages.Add(SendersPage(
            "Blocked senders", _blockedList,
            "A message from a blocked sender is kept out of the conversations, in Blocking, Blocked messages. A sender is a phone number, or a short code or a sender's name as it came.",
            add: AddBlocked, remove: RemoveBlocked));
        tabs.TabPages.Add(SendersPage(
            "Allowed senders", _allowedList,
            "An allowed sender is never blocked for its country: a number abroad that you do want to hear from. Unblocking a sender its country blocks puts it here.",
            add: AddAllowed, remove: RemoveAllowed));
        tabs.TabPages.Add(CountriesPage(rules));
        tabs.TabPages.Add(OptionsPage(rules));
        // An out-of-range page is clamped rather than rejected: with four tabs, page 9 opens
        // Options and -1 opens Blocked senders.
        tabs.SelectedIndex = Math.Clamp(page, 0, tabs.TabCount - 1);
        Controls.Add(tabs);
        Ui.OkCancel(this);
        Ui.EndInit(this);
        // The lists are filled only once every tab exists, since FillCountries reads _find and
        // writes _chosen.
        FillSenders();
        FillCountries();
    }

    /// The list as it now reads.
    public BlockRules Result
    {
        get
        {
            // The with-expression starts from the rules the service holds now, so any field the
            // dialog does not edit is carried over unchanged; countries leave in upper case,
            // sorted ordinally, so ticks {"de", "AT"} become ["AT", "DE"].
            return _services.Blocking.Rules with
            {
                Blocked = _blocked,
                Allowed = _allowed,
                Countries = _countries.Select(c => c.ToUpperInvariant()).Order(StringComparer.Ordinal).ToList(),
                Mode = _allowOnly.Checked ? CountryMode.AllowOnly : CountryMode.Block,
                BlockUnknown = _unknown.Checked,
                DeleteAtTwilio = _delete.Checked,
            };
        }
    }

    /// <summary>
    /// Builds a details-view list with one column per (header, width) pair, whole-row selection and
    /// multiple selection, so Remove can take several rows at once.
    /// </summary>
    private static ListView NewList(params (string Text, int Width)[] columns)
    {
        var list = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true };
        foreach (var (text, width) in columns)
            list.Columns.Add(text, Ui.Px(width));
        return list;
    }

    /// <summary>
    /// Builds both sender tabs; only the list and the add and remove actions passed in differ, and
    /// the Delete key on the list does what the Remove button does.
    /// </summary>
    private TabPage SendersPage(string title, ListView list, string note, Action add, Action remove)
    {
        var page = new TabPage(title) { BackColor = SystemColors.Control, Controls = { Ui.NewNote(note, 12, 10, 548, 36) } };
        list.Location = new(12, 50);
        list.Size = new(548, 326);
        page.Controls.Add(list);
        var addButton = Ui.NewButton("&Add...", 12, 384, 100);
        var removeButton = Ui.NewButton("&Remove", 118, 384, 100);
        addButton.Click += (_, _) => add();
        removeButton.Click += (_, _) => remove();
        list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) remove(); };
        page.Controls.Add(addButton);
        page.Controls.Add(removeButton);
        return page;
    }

    private TabPage CountriesPage(BlockRules rules)
    {
        var page = new TabPage("Countries") { BackColor = SystemColors.Control };
        // The license only chooses which note is shown at the bottom; the country ticks stay
        // editable and are kept either way.
        bool licensed = _services.License.Entitlements.Countries;

        _block.Location = new(12, 10);
        _allowOnly.Location = new(12, 34);
        _block.Checked = rules.Mode == CountryMode.Block;
        _allowOnly.Checked = rules.Mode == CountryMode.AllowOnly;
        page.Controls.Add(_block);
        page.Controls.Add(_allowOnly);

        _find.Location = new(12, 64);
        _find.Width = 220;
        // Each keystroke rebuilds the whole checked list from Countries.All; ticks survive because
        // they are read back from _countries.
        _find.TextChanged += (_, _) => FillCountries();
        page.Controls.Add(_find);
        _chosen.Location = new(244, 67);
        _chosen.ForeColor = Ui.Muted;
        page.Controls.Add(_chosen);

        _countryList.Location = new(12, 92);
        _countryList.Size = new(548, 250);
        _countryList.ItemCheck += (_, e) =>
        {
            // The checkboxes follow the set below, which the search rebuilds:
            // a change made while the list is being filled is not news.
            if (_filling || _countryList.Items[e.Index] is not Country country) return;
            if (e.NewValue == CheckState.Checked) _countries.Add(country.Code);
            else _countries.Remove(country.Code);
            // ItemCheck is raised before the box takes its new state, so the label update is
            // posted to run after the event has finished.
            BeginInvoke(ShowChosen);
        };
        page.Controls.Add(_countryList);

        _unknown.Location = new(12, 350);
        _unknown.Checked = rules.BlockUnknown;
        page.Controls.Add(_unknown);
        page.Controls.Add(Ui.NewNote(licensed
            ? "A sender's country is told by its number's calling code, and within +1 by its area code. A sender blocked for its country goes on the list of blocked senders."
            : "Blocking by country comes with a paid license. The countries can be chosen now, and are used once the license covers them.",
            12, 376, 548, 40));
        return page;
    }

    private TabPage OptionsPage(BlockRules rules)
    {
        var page = new TabPage("Options") { BackColor = SystemColors.Control };
        _delete.Checked = rules.DeleteAtTwilio;
        page.Controls.Add(_delete);
        page.Controls.Add(Ui.NewNote(
            "Twilio receives every message sent to the account's numbers before the program sees it, and charges for it: blocking cannot stop that. What blocking does is keep the message out of the conversations. With this ticked it is deleted from the Twilio account too, as soon as it is fetched, and only the copy in Blocking, Blocked messages is left. A message deleted from Twilio cannot be had back.",
            32, 40, 520, 100));
        return page;
    }

    /// <summary>
    /// Redraws both sender lists from the working copies, newest first by Added; each row keeps its
    /// entry in Tag, which the remove handlers read back.
    /// </summary>
    private void FillSenders()
    {
        _blockedList.BeginUpdate();
        _blockedList.Items.Clear();
        // A sender whose country Countries.Of cannot tell gets an empty country cell; the third
        // column is Why, followed by ": " and the note only when the note is not empty, so a
        // sender added by hand shows just "number".
        foreach (var sender in _blocked.OrderByDescending(b => b.Added))
            _blockedList.Items.Add(new ListViewItem(new[]
            {
                PhoneNumber.Display(sender.Sender),
                Countries.Of(sender.Sender)?.Name ?? "",
                sender.Why + (sender.Note.Length > 0 ? ": " + sender.Note : ""),
            }) { Tag = sender });
        _blockedList.EndUpdate();

        _allowedList.BeginUpdate();
        _allowedList.Items.Clear();
        foreach (var sender in _allowed.OrderByDescending(a => a.Added))
            _allowedList.Items.Add(new ListViewItem(new[]
            {
                PhoneNumber.Display(sender.Sender),
                Countries.Of(sender.Sender)?.Name ?? "",
                sender.Note,
            }) { Tag = sender });
        _allowedList.EndUpdate();
    }

    private void FillCountries()
    {
        _filling = true;
        _countryList.BeginUpdate();
        try
        {
            _countryList.Items.Clear();
            // The search text is trimmed; when nothing is left, every country is listed.
            string find = _find.Text.Trim();
            // A country is listed when its name contains the text, its code equals it, or "+" and
            // its calling code start with it, all but the last ignoring case: "+4" lists every
            // country whose calling code begins with 4, and "de" lists names containing "de" as
            // well as the code DE. Each listed country is ticked when _countries holds its code.
            foreach (var country in Countries.All.Where(c =>
                find.Length == 0
                || c.Name.Contains(find, StringComparison.OrdinalIgnoreCase)
                || c.Code.Equals(find, StringComparison.OrdinalIgnoreCase)
                || ("+" + c.CallingCode).StartsWith(find, StringComparison.Ordinal)))
                _countryList.Items.Add(country, _countries.Contains(country.Code));
        }
        finally
        {
            _countryList.EndUpdate();
            _filling = false;
        }
        // Runs after _filling is cleared, and also sets the label the first time the constructor
        // fills the list.
        ShowChosen();
    }

    /// <summary>
    /// With six codes ticked the label reads "6 ticked: ", then the first four country names in
    /// sorted order, then ", ..."; a code Countries.Find does not know is shown as the code itself.
    /// </summary>
    private void ShowChosen()
    {
        _chosen.Text = _countries.Count == 0
            ? "No country is ticked: nothing is blocked by country."
            : $"{_countries.Count} ticked: " + string.Join(", ",
                _countries.Select(c => Countries.Find(c)?.Name ?? c).Order().Take(4)) + (_countries.Count > 4 ? ", ..." : "");
    }

    /// <summary>
    /// Returns null when the prompt is cancelled or left blank. Otherwise it returns the
    /// international form PhoneNumber.Normalize gives using the default calling code, or the
    /// trimmed text as typed when Normalize returns null, as for a short code or a sender's name.
    /// </summary>
    private string? AskSender(string title)
    {
        using var ask = new PromptDialog(title, "Phone number, short code or sender's name:",
            note: "A number may be written as you would dial it from here; it is kept in its international form.");
        if (ask.ShowDialog(this) != DialogResult.OK) return null;
        string value = ask.Value.Trim();
        return value.Length == 0 ? null : PhoneNumber.Normalize(value, _services.DefaultCallingCode) ?? value;
    }

    private void AddBlocked()
    {
        if (AskSender("Block a sender") is not { } sender) return;
        // Duplicates are judged ignoring case; an already blocked sender leaves both lists
        // unchanged, though they are still redrawn.
        if (!_blocked.Any(b => string.Equals(b.Sender, sender, StringComparison.OrdinalIgnoreCase)))
        {
            // A sender added by hand gets "number" as its reason and an empty note.
            _blocked.Add(new(sender, DateTimeOffset.UtcNow, "number", ""));
            // Blocking a sender is deciding against it: an allowed sender is not
            // both at once.
            _allowed.RemoveAll(a => string.Equals(a.Sender, sender, StringComparison.OrdinalIgnoreCase));
        }
        FillSenders();
    }

    private void RemoveBlocked()
    {
        // The selected entries are collected into a list first, so the loop works on a fixed set
        // while _blocked changes.
        foreach (var item in _blockedList.SelectedItems.Cast<ListViewItem>().Select(i => (BlockedSender)i.Tag!).ToList())
        {
            _blocked.Remove(item);
            // Taking a sender off the list of blocked is letting it through:
            // where its country is a blocked one, say so rather than let the
            // sender be blocked again by the country next time it writes.
            var kept = _services.Blocking.ByCountry(item.Sender, _services.License.Entitlements);
            // The sender is put on the allowed list, noted "Unblocked", only when ByCountry
            // reports that its country would still block it under the current entitlements and it
            // has no allowed entry yet.
            if (kept.Blocked && !_allowed.Any(a => string.Equals(a.Sender, item.Sender, StringComparison.OrdinalIgnoreCase)))
                _allowed.Add(new(item.Sender, DateTimeOffset.UtcNow, "Unblocked"));
        }
        FillSenders();
    }

    private void AddAllowed()
    {
        if (AskSender("Allow a sender") is not { } sender) return;
        // The mirror of AddBlocked: allowing a sender takes it off the blocked list, and a sender
        // that is already allowed changes nothing.
        if (!_allowed.Any(a => string.Equals(a.Sender, sender, StringComparison.OrdinalIgnoreCase)))
        {
            _allowed.Add(new(sender, DateTimeOffset.UtcNow, ""));
            _blocked.RemoveAll(b => string.Equals(b.Sender, sender, StringComparison.OrdinalIgnoreCase));
        }
        FillSenders();
    }

    private void RemoveAllowed()
    {
        // Removing an allowed entry does not put the sender back on the blocked list.
        foreach (var item in _allowedList.SelectedItems.Cast<ListViewItem>().Select(i => (AllowedSender)i.Tag!).ToList())
            _allowed.Remove(item);
        FillSenders();
    }
}
