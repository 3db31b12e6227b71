namespace ValroVel.Server.Storage;

/// <summary>One line of the audit log: who did what, from where, and when.</summary>
internal sealed record AuditEntry(long Id, long? AgentId, string? AgentName, string Action, string? Detail, string? Ip, long Timestamp);
