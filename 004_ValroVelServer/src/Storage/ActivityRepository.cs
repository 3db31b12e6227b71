namespace ValroVel.Server.Storage;

/// <summary>One tracked event — pageview (PageUrl set) or click (EventType='click').
/// VisitId is null when the event is not tied to a visit.</summary>
internal sealed record ActivityEvent(
    long Id,
    long VisitorId,
    long? ConversationId,
    string EventType,
    string PageUrl,
    string PageTitle,
    string Referrer,
    long Timestamp,
    long? VisitId = null);

/// <summary>One browsing session — one row per visit. EndedAt is null while the visit is
/// still ongoing. LandingUrl/LandingTitle/Referrer are the first page of the visit;
/// Pages is how many pages were counted on this visit.</summary>
internal sealed record Visit(
    long Id,
    long VisitorId,
    string Ip,
    string UserAgent,
    long StartedAt,
    long? EndedAt,
    string LandingUrl,
    string LandingTitle,
    string Referrer,
    long Pages);

/// <summary>A contact detail (email or phone) submitted on a visitor's devices.
/// FirstUsed is when this contact was first recorded, LastUsed when it was last seen.
/// Ip is the address the details were sent from.</summary>
internal sealed record VisitorContact(string Kind, string Value, string Ip, long FirstUsed, long LastUsed);

/// <summary>Links a contact detail (<see cref="VisitorContact"/>) back to a known visitor.</summary>
internal sealed record VisitorMatch(long VisitorId, string Kind, string Value);

/// <summary>A canned-response template an agent can pre-fill into their reply box by
/// its shortcut. <see cref="Category"/> groups entries in the menu. <see cref="CreatedBy"/>
/// is the agent who added it, or null when unknown.</summary>
internal sealed record CannedResponse(
    long Id,
    string Category,
    string Shortcut,
    string Title,
    string Body,
    long? CreatedBy,
    long UpdatedAt);
