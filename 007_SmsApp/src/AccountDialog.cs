using Sms.Accounts;
using Sms.Licensing;
using Sms.Phones;
using Sms.Twilio;

namespace Sms.App;

/// <summary>
/// File, Twilio account: the account's SID with its auth token, or with an API key and the key's secret;
/// checked with Twilio, which lists the account's numbers to choose the ones whose messages the program
/// picks up and sends from. Saves the account here (the secret protected for this user), or forgets it.
/// </summary>
internal sealed class AccountDialog : AppForm
{
    private readonly AppServices _services;
    private readonly TextBox _sid = new();
    private readonly TextBox _key = new();
    private readonly TextBox _secret = new() { UseSystemPasswordChar = true };
    private readonly Button _check = Ui.NewButton("&Check", 0, 0);
    private readonly Label _said = new() { AutoSize = false, UseMnemonic = false };
    private readonly CheckedListBox _numbers = new() { CheckOnClick = true, IntegralHeight = false };
    private readonly Label _service = new() { AutoSize = false, UseMnemonic = false, ForeColor = Ui.Muted };
    private readonly Button _save;

    /// <summary>What Twilio said of the credentials in the boxes; null until they are checked, and after they change.</summary>
    private (TwilioCredentials Credentials, TwilioAccount Account)? _checked;

    /// <summary>One of the account's numbers in the list.</summary>
    private sealed record NumberItem(TwilioNumber Number)
    {
        public override string ToString() => PhoneNumber.Display(Number.PhoneNumber)
            + (Number.FriendlyName.Length > 0 && Number.FriendlyName != Number.PhoneNumber ? "   " + Number.FriendlyName : "")
            + (!Number.Sms ? "   (no SMS)" : !Number.Mms ? "   (no MMS)" : "");
    }

    public AccountDialog(AppServices services)
    {
        _services = services;
        SavedAccount? saved = services.Accounts.Account;
        Ui.BeginInit(this, "Twilio account", 560, 500);

        var rows = new Rows(this, 150);
        rows.Add("Account SID:", _sid, 300).Text = saved?.AccountSid ?? "";
        rows.Add("API key SID:", _key, 300).Text = saved?.KeySid ?? "";
        rows.Add("Auth token or secret:", _secret, 300);
        rows.Note(saved is null
            ? "The account SID and its auth token are on the Twilio console's first page. With an API key, its SID (SK...) and its secret sign in instead of the auth token."
            : "The saved secret is kept as long as this box is left empty. With an API key, its SID (SK...) and its secret sign in instead of the auth token.", 34);
        _check.Location = new Point(14, rows.Y);
        _said.Location = new Point(110, rows.Y + 5);
        _said.Size = new Size(436, 20);
        Controls.Add(_check);
        Controls.Add(_said);
        rows.Y += 40;
        Controls.Add(Ui.NewLabel("The numbers whose messages are picked up and sent from:", 14, rows.Y));
        _numbers.Location = new Point(14, rows.Y + 26);
        _numbers.Size = new Size(532, 150);
        Controls.Add(_numbers);
        _service.Location = new Point(14, _numbers.Bottom + 6);
        _service.Size = new Size(532, 48);
        Controls.Add(_service);

        var forget = Ui.NewButton("&Forget the account", 14, ClientSize.Height - 40, 140);
        forget.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        forget.Enabled = saved is not null;
        forget.Click += (_, _) => Forget();
        Controls.Add(forget);
        (_save, _) = Ui.OkCancel(this, "&Save");
        _save.Enabled = false;
        Ui.EndInit(this);

        _check.Click += async (_, _) => await CheckAsync();
        foreach (var box in new[] { _sid, _key, _secret })
            box.TextChanged += (_, _) =>
            {
                // Other credentials are other numbers, perhaps another account: they are checked again.
                _checked = null;
                _save.Enabled = false;
            };
        // ItemCheck comes before the box takes its new state, so what is in service is said after it.
        _numbers.ItemCheck += (_, _) => BeginInvoke(ShowService);
        _save.Click += (_, _) =>
        {
            if (!Save()) DialogResult = DialogResult.None;
        };
        // A saved account is checked at once, which lists its numbers as Twilio has them now.
        Shown += async (_, _) =>
        {
            if (saved is not null) await CheckAsync();
        };
    }

    /// <summary>The credentials in the boxes, the saved secret where none is typed; null (and said) when they are not whole.</summary>
    private TwilioCredentials? Credentials()
    {
        string sid = _sid.Text.Trim(), key = _key.Text.Trim(), secret = _secret.Text.Trim();
        if (!TwilioCredentials.IsAccountSid(sid))
        {
            Say("An account SID is AC and 32 letters and digits: copy it from the Twilio console.", Ui.Bad);
            return null;
        }
        if (secret.Length == 0 && _services.Accounts.Account is { } saved && saved.AccountSid == sid && saved.KeySid == key)
        {
            try { return saved.Credentials(_services.Secrets); }
            catch (InvalidOperationException ex)
            {
                Say(ex.Message, Ui.Bad);
                return null;
            }
        }
        if (secret.Length == 0)
        {
            Say(key.Length > 0 ? "Type the API key's secret." : "Type the account's auth token.", Ui.Bad);
            return null;
        }
        return new TwilioCredentials(sid, key.Length > 0 ? key : null, secret);
    }

    /// <summary>Signs in to Twilio with the credentials in the boxes, and lists the account's numbers.</summary>
    private async Task CheckAsync()
    {
        if (Credentials() is not { } credentials) return;
        _check.Enabled = false;
        Say("Asking Twilio...", Ui.Muted);
        try
        {
            using TwilioClient client = _services.Twilio(credentials);
            TwilioAccount account = await client.GetAccountAsync();
            IReadOnlyList<TwilioNumber> numbers = await client.ListNumbersAsync();
            if (IsDisposed) return;

            // The numbers chosen before stay chosen; an account of one number has it chosen.
            var chosen = _services.Accounts.Account?.AccountSid == credentials.AccountSid
                ? _services.Accounts.Account.Numbers.Select(n => n.Number).ToHashSet() : [];
            _numbers.BeginUpdate();
            _numbers.Items.Clear();
            foreach (var number in numbers)
                _numbers.Items.Add(new NumberItem(number), chosen.Contains(number.PhoneNumber) || numbers.Count == 1);
            _numbers.EndUpdate();

            _checked = (credentials, account);
            _save.Enabled = true;
            Say($"{(account.FriendlyName.Length > 0 ? account.FriendlyName : account.Sid)}: {account.Status}, " +
                $"{numbers.Count} number{(numbers.Count == 1 ? "" : "s")}.", account.Status == "active" ? Ui.Muted : Ui.Busy);
            ShowService();
        }
        catch (TwilioException ex) when (!IsDisposed)
        {
            Say(ex.Unauthorized ? "Twilio did not take the SID and the secret: check them in the Twilio console." : ex.Message, Ui.Bad);
        }
        finally
        {
            if (!IsDisposed) _check.Enabled = true;
        }
    }

    /// <summary>The numbers ticked, as the account keeps them: a number chosen before keeps the day it was chosen.</summary>
    private List<ChosenNumber> Chosen()
    {
        var before = _services.Accounts.Account?.Numbers ?? [];
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return [.. _numbers.CheckedItems.OfType<NumberItem>().Select((item, i) =>
            new ChosenNumber(item.Number.PhoneNumber, item.Number.Sid, item.Number.FriendlyName,
                before.FirstOrDefault(b => b.Number == item.Number.PhoneNumber)?.Added ?? now.AddTicks(i), item.Number.Mms))];
    }

    /// <summary>Says which of the ticked numbers the licence keeps in service.</summary>
    private void ShowService()
    {
        if (IsDisposed) return;
        SmsEntitlements entitlements = _services.License.Entitlements;
        var licensed = new LicensedNumbers(entitlements, Chosen());
        _service.ForeColor = licensed.Unlicensed.Count > 0 ? Ui.Busy : Ui.Muted;
        _service.Text = licensed.Numbers.Count == 0 ? "Tick the numbers to use."
            : licensed.Unlicensed.Count == 0 ? $"In service: {string.Join(", ", licensed.InService.Select(PhoneNumber.Display))}."
            : $"The {entitlements.TierName} license keeps {entitlements.Numbers} number{(entitlements.Numbers == 1 ? "" : "s")} in service, the ones chosen first: " +
              $"{string.Join(", ", licensed.InService.Select(PhoneNumber.Display))}. Out of service: {string.Join(", ", licensed.Unlicensed.Select(PhoneNumber.Display))}.";
    }

    private bool Save()
    {
        if (_checked is not { } done) return false;
        SavedAccount? before = _services.Accounts.Account;
        try
        {
            _services.Accounts.Save(new SavedAccount
            {
                AccountSid = done.Credentials.AccountSid,
                KeySid = done.Credentials.KeySid ?? "",
                Secret = _services.Secrets.Protect(done.Credentials.Secret),
                FriendlyName = done.Account.FriendlyName,
                Numbers = Chosen(),
                // The place the pictures are put for Twilio is the account's own.
                Pictures = before?.AccountSid == done.Credentials.AccountSid ? before.Pictures : null,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            Dialogs.Warn(this, $"The account could not be saved: {ex.Message}");
            return false;
        }
        _services.Log($"Twilio account {done.Credentials.AccountSid} saved, {_numbers.CheckedItems.Count} numbers");
        // The chosen numbers' messages are asked for now, not at the next round.
        _services.Sync.Nudge();
        return true;
    }

    private void Forget()
    {
        if (!Dialogs.Confirm(this, "Forget the Twilio account on this computer? Nothing changes in the account itself, and the messages kept here stay.", false))
            return;
        _services.Accounts.Remove();
        _services.Log("Twilio account forgotten");
        DialogResult = DialogResult.OK;
    }

    private void Say(string text, Color color)
    {
        _said.Text = text;
        _said.ForeColor = color;
    }
}
