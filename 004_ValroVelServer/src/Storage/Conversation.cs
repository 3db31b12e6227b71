namespace ValroVel.Server.Storage;

/// <summary>
/// A conversation record.
/// </summary>
internal sealed record Conversation(
    long Id,
    long VisitorId,
    long? AgentId,
    string Channel,
    string Status,
    bool Offline,
    long CreatedAt,
    long UpdatedAt,
    long? ClosedAt,
    string? ClosedBy,
    long LastReadAgent,
    long LastReadVisitor,
    long? ArchivedAt = null,
    string? Ip = null,
    long VisitorFrom = 0)
{
    /// <summary>
    /// Any status other than exactly "closed" counts as open, including unknown values; the
    /// comparison is case-sensitive.
    /// </summary>
    public bool IsOpen => Status != "closed";
    /// <summary>Archived conversations carry the time they were archived.</summary>
    public bool IsArchived => ArchivedAt.HasValue;
}
