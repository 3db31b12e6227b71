namespace Sms.App;

/// <summary>Asks before a conversation's messages are deleted: from this computer, and where asked from the Twilio account too.</summary>
internal sealed class DeleteDialog : AppForm
{
    private readonly CheckBox _atTwilio;

    /// <param name="canAtTwilio">Whether any of the messages is still in the Twilio account.</param>
    public DeleteDialog(string who, int count, bool canAtTwilio)
    {
        Ui.BeginInit(this, "Delete the conversation", 460, 184);
        Controls.Add(new Label
        {
            Text = $"Delete {(count == 1 ? "the message" : $"the {count} messages")} of {who} from this computer? " +
                "What stays in the Twilio account comes back if Twilio is asked for its days again.",
            Location = new Point(14, 14),
            Size = new Size(432, 48),
            UseMnemonic = false,
        });
        _atTwilio = Ui.NewCheck("Delete from the &Twilio account as well", 14, 68);
        _atTwilio.Enabled = canAtTwilio;
        Controls.Add(_atTwilio);
        Controls.Add(Ui.NewNote(canAtTwilio
            ? "A message deleted from Twilio cannot be had back."
            : "They are deleted from the Twilio account already.", 32, 92, 414, 36));
        Ui.OkCancel(this, "Delete");
        Ui.EndInit(this);
    }

    /// <summary>Whether the messages go from the Twilio account too.</summary>
    public bool AtTwilio => _atTwilio.Checked;
}
