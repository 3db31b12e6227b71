namespace ValroVel.Server.Storage;

/// <summary>An agent's account. Admins manage the server; an agent with a phone and SMS relay on gets chats as texts.</summary>
internal sealed record Agent(
    long Id,
    string Username,
    string DisplayName,
    string Role,
    bool ReceivesNew,
    bool Disabled,
    long CreatedAt,
    long? LastLoginAt,
    string? Phone,
    bool SmsRelay)
{
    public bool IsAdmin => Role == "admin";

    /// <summary>Whether chats are relayed to this agent's phone: relay on, and a phone to relay to.</summary>
    public bool Relays => SmsRelay && !string.IsNullOrEmpty(Phone);
}
