/*
 * Serves one browser visitor's websocket. Every incoming JSON frame goes to OnMessageAsync. The
 * first frame must be hello, which finds or creates the visitor by token, records the visit,
 * registers presence and answers with a welcome. Later frames are rate-limited and dispatched by
 * type. Hub state changes happen inside _hub.Locked, while contact validation and phone lookups
 * run before the lock is taken. A reply goes back only when the client supplied a rid, and any
 * error becomes a protocol error that echoes that rid.
 */
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using ValroVel.Server.Configuration;
using ValroVel.Server.Net;
using ValroVel.Server.Storage;
using ValroVel.Server.Support;

namespace ValroVel.Server.Chat;

/// <summary>The browser's websocket.</summary>
internal sealed class VisitorConnection : WebSocketSession
{
    /// <summary>
    /// A hello carrying a different protocol number is refused and the connection closed. A hello
    /// with no protocol field is accepted. The value is echoed in the welcome.
    /// </summary>
    public const int ProtocolVersion = 1;
    /// <summary>
    /// Frame allowance handed to the base session: 240 per minute averages four frames a second.
    /// </summary>
    private const double FramesPerMinute = 240d;

    private readonly Hub _hub;

    public VisitorConnection(WebSocket socket, HttpRequest request, Hub hub)
        : base(socket, request, hub.Config.MaxVisitorFrameBytes, FramesPerMinute)
    {
        _hub = hub;
    }

    /// <summary>
    /// Null until hello succeeds, which OnClosedAsync relies on. Identify, message and offline
    /// replace it with the record the hub returns, so later handlers see updated contact details.
    /// </summary>
    public Visitor? Visitor { get; set; }

    protected override async Task OnMessageAsync(System.Text.Json.JsonElement message)
    {
        var args = new Args(message);
        // Declared outside the try so both catch blocks can echo it in the error.
        string? rid = null;
        try
        {
            // Without a rid a successful request gets no reply, and a rate-limited one is dropped
            // silently.
            rid = args.OptString("rid", 40, required: false);
            var type = args.String("type", 40, required: false);

            // Identified is only set inside HelloAsync. Until then, any other type is answered
            // with an error and the socket is closed.
            if (!Identified)
            {
                if (type != "hello")
                {
                    SendProtocolError("bad_request", "The first message is hello.", rid);
                    Close(WebSocketCloseStatus.PolicyViolation, "hello first");
                    return;
                }
                await HelloAsync(args);
                return;
            }

            // Safe to dereference here because HelloAsync sets Visitor and Identified together
            // under the lock.
            var visitor = Visitor!;
            // Page, widget and identify share one per-visitor activity bucket keyed "v"+id.
            // Phone.check must pass both a per-visitor and a per-address bucket; short-circuiting
            // means the address bucket is untouched when the visitor bucket is empty. Message and
            // offline are limited inside their own methods.
            if ((type is "page" or "widget" or "identify"
                 && !_hub.VisitorActivityLimiter.TryTake("v" + visitor.Id, 1))
                || (type == "phone.check"
                    && (!_hub.PhoneCheckLimiter.TryTake("v" + visitor.Id, 1)
                        || !_hub.AddressPhoneCheckLimiter.TryTake(RateKey, 1))))
            {
                if (rid != null)
                    SendProtocolError("rate_limited", "Too many updates; slow down.", rid);
                return;
            }

            // Stays null for types with no payload, so their reply carries "data": null.
            JsonNode? data = null;
            switch (type)
            {
                case "page":
                    await PageAsync(visitor, args);
                    break;
                case "focus":
                    // Marks this connection as the visitor's focused one. Nothing happens when the
                    // hub holds no presence for the visitor.
                    await _hub.Locked(() =>
                    {
                        var presence = _hub.Presence(visitor.Id);
                        if (presence != null) presence.Focused = this;
                    });
                    break;
                case "widget":
                {
                    var open = args.Bool("open", false);
                    await _hub.Locked(() =>
                    {
                        var presence = _hub.Presence(visitor.Id);
                        // Repeating the current open/closed state is ignored, so only real changes
                        // log activity and broadcast.
                        if (presence == null || presence.WidgetOpen == open) return;
                        presence.WidgetOpen = open;
                        _hub.Store.InsertActivity(visitor.Id, null,
                            open ? "chat_opened" : "chat_closed",
                            presence.Url, presence.Title);
                        _hub.BroadcastVisitorPage(presence);
                    });
                    break;
                }
                case "identify":
                {
                    // Validation and the possibly slow phone lookup finish before the lock is
                    // taken.
                    var (name, email, phone) = await IdentityAsync(args);
                    Visitor = await _hub.Locked(() => _hub.VisitorIdentifies(visitor, name, email, phone));
                    data = new JsonObject
                    {
                        ["name"] = Visitor.Name,
                        ["email"] = Visitor.Email,
                        ["phone"] = Visitor.ContactPhone,
                    };
                    break;
                }
                case "phone.check":
                    data = await CheckPhoneAsync(args);
                    break;
                case "message":
                    data = await MessageAsync(visitor, args);
                    break;
                case "typing":
                {
                    var on = args.Bool("on", false);
                    await _hub.Locked(() => _hub.VisitorTyping(visitor, on));
                    break;
                }
                case "read":
                {
                    var upTo = args.Long("upTo");
                    await _hub.Locked(() => _hub.VisitorRead(visitor, upTo));
                    break;
                }
                case "offline":
                    data = await OfflineAsync(visitor, args);
                    break;
                case "end":
                    await _hub.Locked(() => _hub.VisitorEnds(visitor));
                    break;
                default:
                    // Thrown as ApiException, so the catch below turns it into a bad_request error
                    // reply.
                    throw ApiException.BadRequest($"Unknown message type \"{type}\".");
            }

            if (rid != null)
                Send(new JsonObject
                {
                    ["type"] = "reply",
                    ["rid"] = rid,
                    ["ok"] = true,
                    ["data"] = data,
                });
        }
        catch (ApiException ex)
        {
            SendProtocolError(ex.Code, ex.Message, rid);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error("a visitor request failed", ("visitor", Visitor?.Id), ("error", ex.ToString()));
            SendProtocolError("internal", "Something went wrong on the server.", rid);
        }
    }

    protected override async Task OnClosedAsync()
    {
        // Connections that never completed hello have no presence to remove.
        if (Visitor != null)
            await _hub.Locked(() => _hub.VisitorDisconnected(this));
    }

    private async Task HelloAsync(Args args)
    {
        // An OptLong of null (protocol omitted) skips this check. The refusal carries no rid
        // because rid is not passed in.
        if (args.OptLong("protocol") is { } protocol && protocol != ProtocolVersion)
        {
            Send(new JsonObject
            {
                ["type"] = "reply",
                ["ok"] = false,
                ["error"] = new JsonObject
                {
                    ["code"] = "unsupported_protocol",
                    ["message"] = $"This server speaks protocol {ProtocolVersion}.",
                },
            });
            Close(WebSocketCloseStatus.PolicyViolation, "unsupported protocol");
            return;
        }

        var token = args.OptString("token", 64, required: false);
        var page = Page(args.Object("page"));
        var reconnect = args.Bool("reconnect", false);
        var language = args.OptString("lang", 35, required: false);
        var timezone = args.OptString("tz", 64, required: false);
        var ip = Address.ToString();
        // Long user agents are cut to 512 characters, e.g. a 600-character header keeps its first
        // 512.
        var userAgent = UserAgent is { Length: > 512 } ua ? ua[..512] : UserAgent;

        var welcome = await _hub.Locked(() =>
        {
            Visitor? visitor = null;
            // Only well-formed tokens are hashed and looked up; the store is queried by hash.
            if (Secrets.LooksLikeToken(token))
                visitor = _hub.Store.GetVisitorByToken(Secrets.HashToken(token!));
            if (visitor == null)
            {
                // Hitting the per-address limit throws out of the lock to OnMessageAsync, which
                // replies with an error but leaves the socket open and unidentified, so a later
                // hello may retry.
                if (!_hub.NewVisitorLimiter.TryTake(RateKey))
                    throw ApiException.RateLimited("Too many new visitors from this address.");
                // A fresh token replaces whatever the client sent. The welcome returns it so the
                // client can reconnect as the same visitor.
                token = Secrets.NewToken();
                visitor = _hub.Store.CreateWebVisitor(Secrets.HashToken(token), ip, userAgent, language, timezone);
            }
            else
            {
                _hub.Store.TouchVisitor(visitor.Id, ip, userAgent, language, timezone);
            }
            _hub.Store.BeginVisit(visitor.Id, ip, userAgent, page.Url, page.Title, page.Referrer);
            // A page view is counted only for a valid URL, on a first connect rather than a
            // reconnect, and while the activity bucket has room.
            if (page.Url != null && !reconnect
                && _hub.VisitorActivityLimiter.TryTake("v" + visitor.Id))
            {
                _hub.Store.CountPageView(visitor.Id);
                _hub.Store.InsertActivity(visitor.Id, null, "pageview", page.Url, page.Title, page.Referrer);
            }
            // Re-read after the create or touch so the welcome and presence reflect the stored
            // record.
            visitor = _hub.Store.GetVisitor(visitor.Id)!;

            Visitor = visitor;
            // Set before VisitorConnected, inside the lock, so no other frame sees a
            // half-registered connection.
            Identified = true;
            _hub.VisitorConnected(this, visitor, page);

            var conversation = _hub.Store.GetOpenConversation(visitor.Id, Channels.Web);
            // With no open web conversation the visitor starts with an empty history.
            var messages = conversation == null
                ? new JsonArray()
                : _hub.VisitorMessages(conversation);
            return new JsonObject
            {
                ["type"] = "welcome",
                ["protocol"] = ProtocolVersion,
                ["token"] = token,
                ["online"] = _hub.WidgetOnline,
                ["agents"] = _hub.AgentsAvailable,
                ["conversation"] = _hub.VisitorConversationState(conversation),
                ["messages"] = messages,
                ["receipts"] = new JsonObject
                {
                    ["delivery"] = _hub.Settings.ReceiptsDelivery,
                    ["read"] = _hub.Settings.ReceiptsRead,
                },
                ["identity"] = new JsonObject
                {
                    ["name"] = visitor.Name,
                    ["email"] = visitor.Email,
                    ["phone"] = visitor.ContactPhone,
                },
                ["design"] = _hub.Design.Current.Version,
                ["designRev"] = _hub.Design.Current.Rev,
                ["maxLength"] = _hub.Config.MaxMessageLength,
            };
        });
        // Sent after the lock is released; the lock only builds the payload.
        Send(welcome);
    }

    private async Task PageAsync(Visitor visitor, Args args)
    {
        // Reads url, title and referrer from the top level of the frame, whereas hello reads them
        // from a nested "page" object.
        var page = Page(args);
        // A missing or non-web URL means the whole update is ignored.
        if (page.Url == null) return;
        await _hub.Locked(() =>
        {
            _hub.Store.CountPageView(visitor.Id);
            _hub.Store.InsertActivity(visitor.Id, null, "pageview", page.Url, page.Title, page.Referrer);
            var presence = _hub.Presence(visitor.Id);
            if (presence == null) return;
            // Falls back to the presence's existing record if the store returns none.
            presence.Visitor = _hub.Store.GetVisitor(visitor.Id) ?? presence.Visitor;
            presence.SetPage(page);
            presence.Focused = this;
            _hub.BroadcastVisitorPage(presence);
        });
    }

    private async Task<JsonNode> MessageAsync(Visitor visitor, Args args)
    {
        var body = args.String("body", _hub.Config.MaxMessageLength, required: true)!;
        var clientId = args.OptString("clientId", 64, required: false);
        // Both buckets must allow it. If the visitor bucket passes but the address bucket fails,
        // the visitor's token is still spent.
        if (!_hub.VisitorMessageLimiter.TryTake("v" + visitor.Id)
            || !_hub.AddressMessageLimiter.TryTake(RateKey))
            throw ApiException.RateLimited("You are sending messages too quickly. Please wait a moment.");

        var (name, email, phone) = await IdentityAsync(args);
        return await _hub.Locked(() =>
        {
            // While the widget is offline, a message may only continue an already open
            // conversation. Otherwise the visitor is told to use offline.
            if (!_hub.WidgetOnline
                && _hub.Store.GetOpenConversation(visitor.Id, Channels.Web) == null)
                throw ApiException.Unavailable("Nobody is online right now. Please leave a message instead.");
            // The hub's identify step runs only when at least one contact field was sent.
            var identified = name != null || email != null || phone != null
                ? _hub.VisitorIdentifies(visitor, name, email, phone)
                : visitor;
            Visitor = identified;
            var (stored, conversation) = _hub.VisitorSays(identified, body, clientId, this);
            return new JsonObject
            {
                ["message"] = Payloads.VisitorMessage(stored),
                ["conversation"] = _hub.VisitorConversationState(conversation),
            };
        });
    }

    /// <summary>
    /// Leaves a message for later. It takes the same limits as a chat message but is allowed while
    /// the widget is offline.
    /// </summary>
    private async Task<JsonNode> OfflineAsync(Visitor visitor, Args args)
    {
        var body = args.String("body", _hub.Config.MaxMessageLength, required: true)!;
        if (!_hub.VisitorMessageLimiter.TryTake("v" + visitor.Id)
            || !_hub.AddressMessageLimiter.TryTake(RateKey))
            throw ApiException.RateLimited("You are sending messages too quickly. Please wait a moment.");

        var (name, email, phone) = await IdentityAsync(args);
        return await _hub.Locked(() =>
        {
            // Unlike MessageAsync, identify runs even when every contact field is null.
            var identified = _hub.VisitorIdentifies(visitor, name, email, phone);
            Visitor = identified;
            var conversation = _hub.VisitorLeavesMessage(identified, body);
            return new JsonObject { ["conversationId"] = conversation.Id };
        });
    }

    /// <summary>Validates the visitor's contact details and resolves their phone
    /// number through the SMS gateway, outside the server lock so a provider does
    /// not stall the application.</summary>
    private async Task<(string? Name, string? Email, string? Phone)> IdentityAsync(Args args)
    {
        var name = args.OptString("name", 100, required: false);

        var email = args.OptString("email", 254, required: false);
        if (email != null && !Args.IsEmail(email))
            throw ApiException.BadRequest("That e-mail address does not look right.");

        var phone = args.OptString("phone", 32, required: false);
        if (phone != null)
        {
            // The format check comes first, so the lookup only sees E.164-shaped numbers.
            if (!PhoneNumbers.IsE164(phone))
                throw ApiException.InvalidPhone("That phone number does not look right.");
            // With no lookup configured, or a lookup that returns null, the number is kept as
            // typed. A result marked invalid is rejected, and a valid result replaces the number
            // with the lookup's form.
            if (_hub.Lookup is { } lookup
                && await lookup.LookupAsync(phone) is { } result)
            {
                if (!result.Valid)
                    throw ApiException.InvalidPhone("That phone number does not look right.");
                phone = result.Phone;
            }
        }
        return (name, email, phone);
    }

    /// <summary>A read-only look at a phone number, for checking it before it is saved.</summary>
    private async Task<JsonNode> CheckPhoneAsync(Args args)
    {
        var phone = args.String("phone", 32, required: false);
        // A badly formatted number gets an all-null answer with valid false, and no lookup is
        // made.
        if (!PhoneNumbers.IsE164(phone!))
            return new JsonObject
            {
                ["valid"] = false,
                ["phone"] = null,
                ["national"] = null,
                ["country"] = null,
            };
        // Nothing is stored here, whatever the outcome.
        var result = _hub.Lookup is { } lookup ? await lookup.LookupAsync(phone) : null;
        if (result != null)
            return new JsonObject
            {
                ["valid"] = result.Valid,
                ["phone"] = result.Phone,
                ["national"] = result.National,
                ["country"] = result.Country,
            };
        // With no lookup result, a well-formed number is reported valid as typed, without national
        // or country details.
        return new JsonObject
        {
            ["valid"] = true,
            ["phone"] = phone,
            ["national"] = null,
            ["country"] = null,
        };
    }

    /// <summary>The page a visitor reports, kept only when it is a web address.</summary>
    private static PageInfo Page(Args args)
    {
        var url = args.OptString("url", 2048, required: false);
        // Only absolute http or https addresses survive. A relative path like "/pricing" or any
        // other scheme becomes null.
        if (url != null && (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                            || parsed.Scheme is not ("http" or "https")))
            url = null;
        var referrer = args.OptString("referrer", 2048, required: false);
        if (referrer != null && (!Uri.TryCreate(referrer, UriKind.Absolute, out var parsedReferrer)
                                 || parsedReferrer.Scheme is not ("http" or "https")))
            referrer = null;
        return new PageInfo(
            url,
            args.OptString("title", 300, required: false),
            referrer);
    }
}
