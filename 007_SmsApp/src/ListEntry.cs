namespace Sms.App;

/// <summary>
/// One row of the list of conversations: the account's number, the other party, the name shown, the
/// words under it, when the last message was, how many are unread and a note (country, number).
/// </summary>
internal sealed record ListEntry(string Line, string Party, string Title, string Text, DateTimeOffset Time, int Unread, string Note)
{
    /// <summary>A conversation is its number and its party: "line|party".</summary>
    public string Key => Line + "|" + Party;
}
