
/*
 * Immutable records that carry conversation summaries, messages and attachments in the storage
 * namespace.
 */
namespace ValroVel.Server.Storage;

/// <summary>
/// AgentName and LastMessageAt are nullable, so a summary can have no agent and no last-message
/// time, and callers must handle both being absent.
/// </summary>
internal sealed record ConversationSummary(
    Conversation Conversation,
    string       VisitorName,
    string       VisitorEmail,
    string       VisitorPhone,
    string?      AgentName,
    string       LastBody,
    string       LastSenderType,
    long?        LastMessageAt,
    long         Unread,
    long         MessageCount);

internal sealed record Message(
    long    Id,
    long    ConversationId,
    string  SenderType,
    long?   SenderId,
    string? SenderName,
    string  Kind,
    string  Body,
    string? Url,
    string? LinkMode,
    long?   CannedId,
    long?   AttachmentId,
    string? ExternalId,
    string  Delivery,
    string? ClientId,
    string  Event,
    long    Timestamp);

/// <summary>
/// A nullable ConversationId lets an attachment exist without a linked conversation.
/// </summary>
internal sealed record Attachment(
    long  Id,
    long? ConversationId,
    string Name,
    string ContentType,
    long   Size,
    long   CreatedAt);
