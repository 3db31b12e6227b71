/*
 * Fixed string values for stored fields: channels, conversation states, link modes, message kinds,
 * account roles and message senders. Code compares against and writes these constants instead of
 * repeating literals, so a value changed here must still match what is already stored.
 */
namespace ValroVel.Server.Storage;

/// <summary>The ways a conversation reaches the office.</summary>
internal static class Channels
{
    public const string Web = "web";
    public const string Sms = "sms";
}

/// <summary>Conversation lifecycle.</summary>
internal static class ConversationStatus
{
    public const string Waiting = "waiting";
    public const string Active = "active";
    public const string Closed = "closed";
}

/// <summary>
/// Two link modes, kept as short lowercase strings like the other constants here.
/// </summary>
internal static class LinkModes
{
    public const string NewTab = "newtab";
    public const string Push = "push";
}

/// <summary>What a message is.</summary>
internal static class MessageKinds
{
    public const string Text = "text";
    public const string Link = "link";
    public const string System = "system";
    public const string Canned = "canned";
    public const string Attachment = "attachment";
}

/// <summary>Who an account is.</summary>
internal static class Roles
{
    public const string Agent = "agent";
    public const string Admin = "admin";
}

/// <summary>Who wrote a message.</summary>
internal static class SenderTypes
{
    /// <summary>
    /// Sender values reuse the same "agent" string as Roles.Agent, but the two sets are separate
    /// and can diverge.
    /// </summary>
    public const string Visitor = "visitor";
    public const string Agent = "agent";
    public const string System = "system";
}
