using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Welradex.About;

/// <summary>
/// The window for activating a license. The user types the e-mail address and the key, accepts
/// the agreement, and presses Go. The window asks the license server through the delegate it was
/// given, and shows what it got back.
/// </summary>
public sealed class ActivationWindow : AboutForm
{
    /// <summary>Asks the license server for a seat.</summary>
    public delegate Task ActivateLicense(string email, string key, CancellationToken cancel);

    private readonly ProductInfo _product;
    private readonly ActivateLicense _activate;
    private readonly TextBox _email = Field(26);
    private readonly TextBox _key = Field(26);
    private readonly CheckBox _accept = new()
    {
        Text = "I have read the license agreement, and I accept it.",
        AutoSize = true,
        UseVisualStyleBackColor = true,
    };
    private readonly Button _go = AboutUi.Button("Go");
    private readonly Label _result = AboutUi.Note();
    private CancellationTokenSource? _running;

    /// <summary>Puts an e-mail address and a key into the two boxes, ticks the agreement, and shows a result if there is one.</summary>
    public void Fill(string email, string key, string? result = null)
    {
        _email.Text = email;
        _key.Text = key;
        // Filling the boxes also ticks the agreement, so a filled window can be sent with Go
        // alone.
        _accept.Checked = true;
        if (result != null)
            _result.Text = result;
    }

    public ActivationWindow(ProductInfo product, string keyPrefix, AboutDocument agreement, bool accepted,
        ActivateLicense activate, bool first)
    {
        _product = product;
        _key.PlaceholderText = keyPrefix;
        _accept.Checked = accepted;
        // The first-run window stands before the program: not activating now ends it.
        Text = (first ? "Welcome to " : "Activate ") + product.FullName;
        _activate = activate;                    // pqc-allow: a delegate, not a key
        ClientSize = new Size(440, 374);
        AboutUi.Fit(this);

        var notice = new Label
        {
            Text =
                $"{_product.FullName} is free for personal use and for study. Getting it from the same place "
                + "as the program keeps the key from wandering where it should not, and keeps the mail on "
                + "the same account. The account is the same one as for any other of our programs: the key "
                + "reaches every machine that account has.",
            Location = new Point(16, 12),
            Size = new Size(408, 78),
        };

        const int labelWidth = 80, labelGap = 8;
        // The hint is read before the key box is placed. It is empty unless the box has
        // placeholder text, and then the help line below falls back to its fixed text.
        string hint = KeyHint();

        var pasted = new Label
        {
            Text = "You bought it? The key came with the e-mail, and you already typed the address: "
                + $"put the key in the \"License key\" box, then press Go.",
            Location = new Point(16, 92),
            Size = new Size(408, 34),
            ForeColor = AboutUi.Colors.Muted,
        };

        var emailLabel = Place(new Label { Text = "E-mail" }, 16, 140 + 5);
        Place(_email, 16 + labelWidth + labelGap, 140);
        var keyLabel = Place(new Label { Text = "License key" }, 16, 178 + 5);
        Place(_key, 16 + labelWidth + labelGap, 178);

        var keyHelp = new Label
        {
            Text = hint.Length == 0 ? "The license key comes with it." : hint,
            Location = new Point(16, 210),
            Size = new Size(408, 18),
            ForeColor = AboutUi.Colors.Muted,
        };

        var agreementLink = new LinkLabel
        {
            Text = agreement.Title,
            AutoSize = true,
            Location = new Point(16, 244),
            LinkColor = AboutUi.Colors.Link,
        };
        agreementLink.Click += (_, _) =>
        {
            // The agreement opens modal over this window and is disposed when it closes, so each
            // click builds a fresh one.
            using var window = new TextWindow(agreement.Title, agreement.Text());
            window.ShowDialog(this);
        };

        Place(_accept, 16, 266);

        _result.Location = new Point(16, 292);
        _result.Size = new Size(408, 48);

        Place(_go, 74 - 12, 340);
        var later = Place(AboutUi.Button(first ? "Quit" : "Later"), 160 - 12, 340);

        Controls.Add(notice);
        Controls.Add(pasted);
        Controls.Add(emailLabel);
        Controls.Add(_email);
        Controls.Add(keyLabel);
        Controls.Add(_key);
        Controls.Add(keyHelp);
        Controls.Add(agreementLink);
        Controls.Add(_accept);
        Controls.Add(_result);
        Controls.Add(_go);
        MoveMarkTo(later);

        // The handler is async void in effect, so GoAsync must catch everything itself; an
        // exception escaping it would reach the message loop.
        _go.Click += async (_, _) => await GoAsync();
        var portal = _product.Url + "/license";
        var online = Place(AboutUi.Button("Get a license online", right: true), 322, 340);
        online.Click += (_, _) => AboutUi.Open(portal);
        Controls.Add(online);

        AcceptButton = _go;
        CancelButton = later;
        // Closing while a request is out cancels its token, so the awaited delegate stops; the
        // catch filters then skip writing to a window that is already disposed.
        FormClosing += (_, _) => _running?.Cancel();
        // The caret goes to the first box that still needs typing: the address when it is empty,
        // otherwise the key.
        Shown += (_, _) => (_email.Text.Length == 0 ? (Control)_email : _key).Focus();
    }

    /// <summary>Ask, and put the answer on the label. Every wrong box is caught here.</summary>
    private async Task GoAsync()
    {
        string email = _email.Text.Trim();
        string key = _key.Text.Trim();

        // The address check only looks for an '@'; the server decides whether the address really
        // holds a license.
        if (email.Length == 0 || !email.Contains('@'))
        {
            Say("Type the e-mail address of the account the license is on.", bad: true);
            _email.Focus();
            return;
        }
        if (key.Length == 0)
        {
            Say($"Type the license key ({_product.FullName}'s start {KeyHint()}). "
                + "The free license has one too: it is on the license portal.", bad: true);
            _key.Focus();
            return;
        }
        // This is checked last, so a missing address or key is reported before the agreement.
        if (!_accept.Checked)
        {
            Say("Activating needs the license agreement accepted: tick the box (and read it first).", bad: true);
            return;
        }

        // The inputs stay locked while the request runs, so a second Go press or an Enter cannot
        // start a second request, and the values being sent cannot change under it.
        _go.Enabled = _email.Enabled = _key.Enabled = _accept.Enabled = false;
        Say("Asking the license server...", bad: false);

        // Sixty seconds in all: after that the token cancels by itself and the user sees the
        // not-in-time message. A fresh source is made on each press, because a cancelled one
        // cannot be reused.
        _running = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            await _activate(email, key, _running.Token);                // pqc-allow: a delegate, not a key
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException) when (!IsDisposed)
        {
            Say("The license server did not answer in time. Check the connection, and try again.", bad: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !IsDisposed)
        {
            Say(ex.Message, bad: true);
        }
        finally
        {
            // After a successful Close the form is disposed, so the controls are only re-enabled
            // when the window is still there, that is, after a failure.
            if (!IsDisposed)
                _go.Enabled = _email.Enabled = _key.Enabled = _accept.Enabled = true;
        }
    }

    /// <summary>What the key box asks for, taken from its placeholder text.</summary>
    private string KeyHint() => _key.PlaceholderText.Length == 0 ? "" : $"with {_key.PlaceholderText}";

    /// <summary>Write a line to the window. Says what happened, there is no other place to say it.</summary>
    private void Say(string text, bool bad = false)
    {
        _result.ForeColor = bad ? AboutUi.Colors.Bad : AboutUi.Colors.Muted;
        _result.Text = text;
    }

    /// <summary>Put <paramref name="control"/> where <paramref name="x"/>, <paramref name="y"/> is the top-left.</summary>
    private static T Place<T>(T control, int x, int y) where T : Control
    {
        control.Location = new Point(x, y);
        return control;
    }
}
