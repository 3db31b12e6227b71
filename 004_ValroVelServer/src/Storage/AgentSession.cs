/*
 * Immutable record of one agent session, with its creation and expiry times and a client string.
 */
namespace ValroVel.Server.Storage;

internal sealed record AgentSession(
    long Id,
    long AgentId,
    long CreatedAt,
    long ExpiresAt,
    string Client);
