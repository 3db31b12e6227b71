/*
 * Builds System.Text.Json object trees from storage records, so the API responses and the
 * server-sent event payloads use the same field layout for each kind of record. Each method copies
 * record fields into a new JsonObject. Some methods take flags that add fields, such as phone, SMS
 * relay, design config and CSS. Conversation summaries shorten their last message body to a
 * preview, and Array runs any sequence through one of these builders to make a JsonArray. The
 * class holds no fields, so the methods can be called in any order.
 */
using System.Text.Json.Nodes;
using ValroVel.Server.Storage;

namespace ValroVel.Server.Chat;

/// <summary>JSON shapes shared by the API endpoints and SSE event payloads.</summary>
internal static class Payloads
{
    /// <summary>
    /// The agent record does not supply status and bySms; the caller passes them in. Presence and
    /// SMS routing are therefore decided outside this method, and the flags only say what goes into
    /// the object.
    /// </summary>
    public static JsonObject Agent(Agent agent, string status, bool withPhone = false, bool bySms = false)
    {
        var obj = new JsonObject
        {
            ["id"] = agent.Id,
            ["username"] = agent.Username,
            ["displayName"] = agent.DisplayName,
            ["role"] = agent.Role,
            ["receivesNew"] = agent.ReceivesNew,
            ["disabled"] = agent.Disabled,
            ["createdAt"] = agent.CreatedAt,
            ["lastLoginAt"] = agent.LastLoginAt,
            ["status"] = status,
            ["bySms"] = bySms,
        };
        // When withPhone is false, phone and smsRelay are left out of the object entirely rather
        // than written as null. A client that checks for the key will see the difference.
        if (withPhone)
        {
            obj["phone"] = agent.Phone;
            obj["smsRelay"] = agent.SmsRelay;
        }
        return obj;
    }

    /// <summary>Name + contacts + presence.</summary>
    public static JsonObject Visitor(Visitor visitor, VisitorPresence? presence) => new()
    {
        ["id"] = visitor.Id,
        ["channel"] = visitor.Channel,
        ["displayName"] = visitor.DisplayName,
        ["name"] = visitor.Name,
        ["email"] = visitor.Email,
        ["phone"] = visitor.AnyPhone,
        ["ip"] = visitor.Ip,
        ["userAgent"] = visitor.UserAgent,
        ["language"] = visitor.Language,
        ["timezone"] = visitor.Timezone,
        ["firstSeen"] = visitor.FirstSeen,
        ["lastSeen"] = visitor.LastSeen,
        ["pageViews"] = visitor.PageViews,
        ["online"] = presence is not null,
        ["page"] = presence is null ? null : new JsonObject
        {
            ["url"] = presence.Url,
            ["title"] = presence.Title,
            ["referrer"] = presence.Referrer,
        },
        ["onlineSince"] = presence?.OnlineSince,
        ["widgetOpen"] = presence?.WidgetOpen ?? false,
        ["tabs"] = presence?.Sessions.Count ?? 0,
    };

    /// <summary>
    /// The caller supplies visitorOnline, and every other value comes from the summary or its
    /// Conversation. Names, email and phone come from the summary, not the conversation row, so
    /// they reflect whatever the summary query attached.
    /// </summary>
    public static JsonObject Conversation(ConversationSummary summary, bool visitorOnline)
    {
        var c = summary.Conversation;
        // lastMessage is null when the summary has no LastBody. Otherwise its body goes through
        // Preview, so this list shape never carries a full message text.
        return new JsonObject
        {
            ["id"] = c.Id,
            ["visitorId"] = c.VisitorId,
            ["visitorName"] = summary.VisitorName,
            ["visitorEmail"] = summary.VisitorEmail,
            ["visitorPhone"] = summary.VisitorPhone,
            ["visitorOnline"] = visitorOnline,
            ["channel"] = c.Channel,
            ["status"] = c.Status,
            ["offline"] = c.Offline,
            ["agentId"] = c.AgentId,
            ["agentName"] = summary.AgentName,
            ["createdAt"] = c.CreatedAt,
            ["updatedAt"] = c.UpdatedAt,
            ["closedAt"] = c.ClosedAt,
            ["closedBy"] = c.ClosedBy,
            ["lastReadAgent"] = c.LastReadAgent,
            ["lastReadVisitor"] = c.LastReadVisitor,
            ["archivedAt"] = c.ArchivedAt,
            ["ip"] = c.Ip,
            ["lastMessage"] = summary.LastBody is null ? null : new JsonObject
            {
                ["body"] = Preview(summary.LastBody),
                ["senderType"] = summary.LastSenderType,
                ["timestamp"] = summary.LastMessageAt,
            },
            ["unread"] = summary.Unread,
            ["messageCount"] = summary.MessageCount,
        };
    }

    /// <summary>Full shape, for agents.</summary>
    public static JsonObject Message(Message message) => new()
    {
        ["id"] = message.Id,
        ["conversationId"] = message.ConversationId,
        ["senderType"] = message.SenderType,
        ["senderId"] = message.SenderId,
        ["senderName"] = message.SenderName,
        ["kind"] = message.Kind,
        ["body"] = message.Body,
        ["url"] = message.Url,
        ["linkMode"] = message.LinkMode,
        ["cannedId"] = message.CannedId,
        ["attachmentId"] = message.AttachmentId,
        ["delivery"] = message.Delivery,
        ["clientId"] = message.ClientId,
        ["event"] = message.Event,
        ["timestamp"] = message.Timestamp,
    };

    /// <summary>
    /// What a visitor sees — deliberately a subset:
    ///  - senderId never leaves the server,
    ///  - the sender's NAME is exposed only for agent messages,
    ///  - a canned (快捷回应) message is relabelled "text": the visitor must not even
    ///    learn the agent used a canned response.
    /// </summary>
    public static JsonObject VisitorMessage(Message message) => new()
    {
        ["id"] = message.Id,
        ["sender"] = message.SenderType, // "visitor" | "agent" | "system"
        ["senderName"] = message.SenderType == "agent" ? message.SenderName : null,
        ["kind"] = message.Kind == "canned" ? "text" : message.Kind,
        ["body"] = message.Body,
        ["url"] = message.Url,
        ["linkMode"] = message.LinkMode,
        ["clientId"] = message.SenderType == "visitor" ? message.ClientId : null,
        ["event"] = message.Event,
        ["eventName"] = message.Event is null ? null : message.SenderName,
        ["timestamp"] = message.Timestamp,
    };

    /// <summary>
    /// Copies the canned response fields unchanged, with no trimming or renaming.
    /// </summary>
    public static JsonObject Canned(CannedResponse canned) => new()
    {
        ["id"] = canned.Id,
        ["category"] = canned.Category,
        ["shortcut"] = canned.Shortcut,
        ["title"] = canned.Title,
        ["body"] = canned.Body,
        ["updatedAt"] = canned.UpdatedAt,
    };

    /// <summary>
    /// When full is false, the result is only the version metadata, sized for listings. When full
    /// is true, the stored config and CSS are added as well.
    /// </summary>
    public static JsonObject Design(DesignVersion design, bool full)
    {
        var obj = new JsonObject
        {
            ["id"] = design.Id,
            ["version"] = design.Version,
            ["status"] = design.Status,
            ["note"] = design.Note,
            ["createdBy"] = design.CreatedByName,
            ["createdAt"] = design.CreatedAt,
            ["publishedAt"] = design.PublishedAt,
        };
        if (full)
        {
            // Config is stored as text. Parsing it puts the JSON into the object as a nested tree
            // instead of an escaped string. If the stored text is malformed, JsonNode.Parse
            // throws, so full requires valid JSON in the record.
            obj["config"] = JsonNode.Parse(design.Config);
            obj["css"] = design.Css;
        }
        return obj;
    }

    /// <summary>
    /// The url is built from basePath, "/assets/" and FileName. For example, basePath "/chat" with
    /// file "logo.png" gives "/chat/assets/logo.png". basePath is used exactly as given.
    /// </summary>
    public static JsonObject Asset(Asset asset, string basePath) => new()
    {
        ["id"] = asset.Id,
        ["name"] = asset.Name,
        ["fileName"] = asset.FileName,
        ["contentType"] = asset.ContentType,
        ["size"] = asset.Size,
        ["url"] = $"{basePath}/assets/{asset.FileName}",
        ["createdAt"] = asset.CreatedAt,
    };

    /// <summary>
    /// Renames fields for the client: EventType becomes type, and PageUrl and PageTitle become url
    /// and title. The other fields keep their names.
    /// </summary>
    public static JsonObject Activity(ActivityEvent activity) => new()
    {
        ["id"] = activity.Id,
        ["type"] = activity.EventType,
        ["conversationId"] = activity.ConversationId,
        ["url"] = activity.PageUrl,
        ["title"] = activity.PageTitle,
        ["referrer"] = activity.Referrer,
        ["timestamp"] = activity.Timestamp,
        ["visitId"] = activity.VisitId,
    };

    /// <summary>
    /// Copies the visit fields unchanged, including its end time and page count.
    /// </summary>
    public static JsonObject Visit(Visit visit) => new()
    {
        ["id"] = visit.Id,
        ["ip"] = visit.Ip,
        ["userAgent"] = visit.UserAgent,
        ["startedAt"] = visit.StartedAt,
        ["endedAt"] = visit.EndedAt,
        ["landingUrl"] = visit.LandingUrl,
        ["landingTitle"] = visit.LandingTitle,
        ["referrer"] = visit.Referrer,
        ["pages"] = visit.Pages,
    };

    /// <summary>
    /// An empty Ip string is written as JSON null, so clients get null instead of "" when no
    /// address was recorded.
    /// </summary>
    public static JsonObject Contact(VisitorContact contact) => new()
    {
        ["kind"] = contact.Kind,
        ["value"] = contact.Value,
        ["ip"] = contact.Ip.Length > 0 ? contact.Ip : null,
        ["firstUsed"] = contact.FirstUsed,
        ["lastUsed"] = contact.LastUsed,
    };

    /// <summary>
    /// Copies the audit entry unchanged, including the acting agent's name and IP.
    /// </summary>
    public static JsonObject Audit(AuditEntry entry) => new()
    {
        ["id"] = entry.Id,
        ["agentId"] = entry.AgentId,
        ["agentName"] = entry.AgentName,
        ["action"] = entry.Action,
        ["detail"] = entry.Detail,
        ["ip"] = entry.Ip,
        ["timestamp"] = entry.Timestamp,
    };

    /// <summary>
    /// Enumerates items once and maps each one in order, so the array keeps the input sequence. An
    /// empty sequence gives an empty array. If map returns null, a JSON null is added at that
    /// position.
    /// </summary>
    public static JsonArray Array<T>(IEnumerable<T> items, Func<T, JsonNode?> map)
    {
        var array = new JsonArray();
        foreach (var item in items) array.Add(map(item));
        return array;
    }

    /// <summary>
    /// Bodies longer than 140 characters are cut to their first 140 characters plus an ellipsis. A
    /// 200-character body comes back as 141 characters. A body of exactly 140 characters or fewer
    /// is returned unchanged.
    /// </summary>
    private static string Preview(string body) => body.Length > 140 ? body[..140] + "…" : body;
}
