/*
 * Shows the program's current AppSettings in editable controls and builds a changed copy from
 * them. Saved values are first brought into the ranges the controls accept. Result copies the
 * original with `with`, so any settings this dialog does not show pass through unchanged. The
 * checks are laid out below the rows by Check, which carries the running y position.
 */
namespace Sms.App;

/// <summary>The program's own choices — what an account's settings do not decide: how it looks, and how often and how eagerly it asks Twilio.</summary>
internal sealed class PreferencesDialog : AppForm
{
    private readonly AppSettings _original;
    private readonly ComboBox _theme;
    /// <summary>
    /// Seconds between rounds of asking Twilio, from 5 up to an hour.
    /// </summary>
    private readonly NumericUpDown _every = new() { Minimum = 5, Maximum = 3600 };
    private readonly NumericUpDown _history = new() { Minimum = 0, Maximum = 3650 };
    private readonly CheckBox _notify, _tray;

    public PreferencesDialog(AppSettings settings)
    {
        _original = settings;
        Ui.BeginInit(this, "Preferences", 560, 340, true);
        int y = 0;
        var rows = new Rows(this, 200);
        // An unknown saved theme shows as "Same as Windows", and Result then saves it as "system".
        _theme = rows.Add("Theme:", Ui.NewCombo(0, 0, 200, ["Same as Windows", "Light", "Dark"],
            settings.Theme switch { "light" => "Light", "dark" => "Dark", _ => "Same as Windows" }), 200);
        rows.Note("A change of theme shows when the program is started again.", 20, 0);
        // A NumericUpDown throws when given a value outside its Minimum and Maximum, so a saved 2
        // becomes 5 here.
        _every.Value = Math.Clamp(settings.CheckEvery, 5, 3600);
        rows.Add("Ask Twilio every (seconds):", _every, 80);
        _history.Value = Math.Clamp(settings.HistoryDays, 0, 3650);
        rows.Add("History of a new number (days):", _history, 80);
        rows.Note("How far back a number's messages are fetched when it is first chosen. The rounds after fetch what is new.", 34, 0);
        // The checks start 4 pixels below the last row.
        y = rows.Y + 4;
        _notify = Check("Show a notification when a message comes in", settings.Notify, "", 0, ref y);
        _tray = Check("Closing the window keeps the program in the notification area", settings.CloseToTray,
            "Still receiving, and showing notifications; Exit in its menu (or File, Exit) ends it.", 20, ref y);
        Ui.OkCancel(this, "OK");
        Ui.EndInit(this);
    }

    /// <summary>The choices left in ok.</summary>
    public AppSettings Result => _original with
    {
        Theme = _theme.SelectedIndex switch { 1 => "light", 2 => "dark", _ => "system" },
        CheckEvery = (int)_every.Value,
        HistoryDays = (int)_history.Value,
        Notify = _notify.Checked,
        CloseToTray = _tray.Checked,
    };

    // A check with its explanation underneath, kept together so they only ever move together.
    private CheckBox Check(string text, bool value, string note, int height, ref int y)
    {
        // Each check is 26 pixels tall; a note is indented to 34, as wide as the window less 48,
        // and takes its given height plus 8; an empty note adds nothing.
        var box = Ui.NewCheck(text, 14, y, value);
        Controls.Add(box);
        y += 26;
        if (note.Length > 0)
        {
            Controls.Add(Ui.NewNote(note, 34, y, ClientSize.Width - 48, height));
            y += height + 8;
        }
        return box;
    }
}
