using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using Remote.Link.Identity;

namespace Remote.Link.Tickets;

/// <summary>A session ticket: the Gateway's sentence that one visit may happen.</summary>
/// <remarks>
/// <para>
/// A ticket is JSON computed once by the Gateway, and its exact bytes are signed once. Those bytes,
/// not a re-serialisation, travel to the Host, which verifies the signature and never re-issues.
/// </para>
/// <para>
/// Its lifetime is <see cref="Lifetime"/>, plus <see cref="ClockSkew"/> for clock drift. Parsing reads
/// the typed fields and keeps the signed bytes.
/// </para>
/// </remarks>
public sealed class SessionTicket
{
    /// <summary>A ticket's lifetime from issue - one minute.</summary>
    /// <remarks>
    /// Deliberately short: a ticket is presented during the handshake that follows it.
    /// </remarks>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(1);

    /// <summary>The clock-skew allowance a ticket is checked with - two minutes.</summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(2);

    /// <summary>The exact bytes the Gateway signed.</summary>
    public byte[] Bytes { get; private init; } = [];

    /// <summary>The session identifier.</summary>
    public required string Session { get; init; }

    /// <summary>The host's id.</summary>
    public required string Host { get; init; }

    /// <summary>The account billed for the session.</summary>
    public required string Account { get; init; }

    /// <summary>A display name for the host.</summary>
    public required string Name { get; init; }

    /// <summary>The Gateway the ticket names.</summary>
    public required string Gateway { get; init; }

    /// <summary>The connection's mode, one of the protocol's modes.</summary>
    public required string Mode { get; init; }

    /// <summary>The purchased rights.</summary>
    public required IReadOnlyList<string> Rights { get; init; }

    /// <summary>Whether the visit is unattended.</summary>
    public required bool Unattended { get; init; }

    /// <summary>The viewer the ticket is issued for.</summary>
    public required string Viewer { get; init; }

    /// <summary>When the Gateway issued the ticket.</summary>
    public required DateTimeOffset Issued { get; init; }

    /// <summary>When the ticket stops being honoured.</summary>
    public required DateTimeOffset Expires { get; init; }

    /// <summary>A new ticket's payload, as the exact bytes the Gateway signs.</summary>
    /// <param name="session">The session identifier.</param>
    /// <param name="host">The host id.</param>
    /// <param name="account">The account being billed.</param>
    /// <param name="name">A printable name for the host.</param>
    /// <param name="gateway">The Gateway the ticket names.</param>
    /// <param name="mode">The connection's mode.</param>
    /// <param name="rights">The purchased rights.</param>
    /// <param name="unattended">Whether the visit is unattended.</param>
    /// <param name="viewer">The viewer the ticket is issued for.</param>
    /// <param name="now">The issue time; the ticket expires <see cref="Lifetime"/> later.</param>
    public static SessionTicket Create(string session, string host, string account, string name,
        string gateway, string mode, IReadOnlyList<string> rights, bool unattended, string viewer,
        DateTimeOffset now)
    {
        // The issue and expiry times are whole Unix seconds, so an issue at 12:00:00.700 expires
        // at 12:01:00 and the ticket's span is truncated, not rounded.
        JsonObject payload = new()
        {
            ["v"] = 1,
            ["session"] = session,
            ["host"] = host,
            ["account"] = account,
            ["name"] = name,
            ["gateway"] = gateway,
            ["mode"] = mode,
            ["rights"] = new JsonArray([.. rights.Select(static right => (JsonNode)right)]),
            ["unattended"] = unattended,
            ["viewer"] = viewer,
            ["issued"] = now.ToUnixTimeSeconds(),
            ["expires"] = (now + Lifetime).ToUnixTimeSeconds(),
        };
        // Parsing the serialised bytes makes the returned ticket carry exactly the bytes that will
        // be signed, and applies the same checks the Host applies on arrival.
        return Parse(Encoding.UTF8.GetBytes(payload.ToJsonString()));
    }

    /// <summary>Reads a ticket's exact bytes into a typed ticket.</summary>
    /// <param name="bytes">The bytes the Gateway signed.</param>
    /// <returns>The typed ticket, carrying the signed bytes untouched.</returns>
    /// <exception cref="LinkProtocolException">
    /// The bytes are not the ticket this version speaks.
    /// </exception>
    public static SessionTicket Parse(byte[] bytes)
    {
        // JsonException, KeyNotFoundException, InvalidOperationException and FormatException from
        // reading become bad_ticket below; a LinkProtocolException thrown inside passes through
        // unchanged.
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
            // The root kind is tested before any field is read, so an array or a bare value is
            // rejected as not a version 1 ticket.
            JsonElement root = document.RootElement;
            // A required text field must be present and a JSON string; a number or null in its
            // place rejects the whole ticket.
            string text(string name) =>
                root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString()!
                    : throw new LinkProtocolException("bad_ticket", $"The ticket has no {name}.");
            // GetInt32 throws on a non-number or a fractional "v", which the catch turns into
            // bad_ticket.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("v", out JsonElement version)
                || version.GetInt32() != 1)
                throw new LinkProtocolException("bad_ticket", "The ticket is not a version 1 ticket.");
            // Rights and unattended are lenient: a missing or wrong-typed rights gives an empty
            // list, non-string entries are dropped, and only a literal true makes the visit
            // unattended.
            SessionTicket ticket = new()
            {
                Session = text("session"), Host = text("host"), Account = text("account"),
                Name = text("name"), Gateway = text("gateway"), Mode = text("mode"),
                Rights = root.TryGetProperty("rights", out JsonElement rights) && rights.ValueKind == JsonValueKind.Array
                    ? [.. rights.EnumerateArray().Where(static r => r.ValueKind == JsonValueKind.String)
                        .Select(static r => r.GetString()!)]
                    : [],
                Unattended = root.TryGetProperty("unattended", out JsonElement unattended)
                    && unattended.ValueKind == JsonValueKind.True,
                Viewer = text("viewer"),
                Issued = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("issued").GetInt64()),
                Expires = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("expires").GetInt64()),
                Bytes = bytes,
            };
            // Bytes holds the caller's array itself, so changing that array afterwards changes
            // what Sign and Base64 produce.
            return ticket;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // The reader's own message is kept in the text so the failing field shows up in the
            // error.
            throw new LinkProtocolException("bad_ticket", $"The ticket cannot be read: {ex.Message}");
        }
    }

    /// <summary>The ticket's exact bytes, base64.</summary>
    public string Base64 => Convert.ToBase64String(Bytes);

    /// <summary>
    /// Signs the ticket's exact bytes with the given key and returns the signature, base64.
    /// </summary>
    public string Sign(LinkKey gateway) => Convert.ToBase64String(gateway.Sign(Bytes));

    /// <summary>Verifies a presented ticket and its signature, then returns it.</summary>
    /// <param name="ticket">The bytes the Gateway signed, base64, as presented.</param>
    /// <param name="signature">The base64 signature over those bytes.</param>
    /// <param name="gateway">This Host's Gateway, the only signer this Host trusts.</param>
    /// <param name="hostId">This Host's id - a ticket for anybody else is not for this machine.</param>
    /// <param name="now">The instant to check against: a presented ticket must still be in force.</param>
    /// <returns>The ticket, its signature now checked.</returns>
    /// <exception cref="LinkProtocolException">
    /// The bytes are not base64 - the signature does not match them - it is for another host -
    /// it has expired - it names a mode this protocol does not have.
    /// </exception>
    public static SessionTicket Verify(string ticket, string signature, LinkKey gateway, string hostId, DateTimeOffset now)
    {
        // Both values are decoded before anything is checked, so a malformed signature is reported
        // the same way as a malformed ticket.
        byte[] bytes, sig;
        try
        {
            bytes = Convert.FromBase64String(ticket);
            sig = Convert.FromBase64String(signature);
        }
        catch (FormatException)
        {
            throw new LinkProtocolException("bad_ticket", "The ticket or its signature is not base64.");
        }
        // The signature is checked over the raw bytes before parsing, so unsigned JSON never
        // reaches the parser.
        if (!gateway.Verify(bytes, sig))
            throw new LinkProtocolException("bad_ticket", "The ticket is not signed by this Host's Gateway.");
        SessionTicket parsed = Parse(bytes);
        if (parsed.Host != hostId)
            throw new LinkProtocolException("bad_ticket", "The ticket is for another host.");
        // With a one-minute lifetime and two minutes of skew, a ticket issued at 12:00:00 is
        // accepted from 11:58:00 through 12:03:00.
        if (now > parsed.Expires + ClockSkew || now < parsed.Issued - ClockSkew)
            throw new LinkProtocolException("bad_ticket", "The ticket has expired (or the clocks of this computer and the Gateway are far apart).");
        // Mode is checked last, after the signature and host, so only a Gateway-signed ticket can
        // report an unknown mode.
        if (!Remote.Link.Rights.Modes.Contains(parsed.Mode))
            throw new LinkProtocolException("bad_ticket", $"The ticket's mode {parsed.Mode} is not one of the protocol's.");
        return parsed;
    }
}

/// <summary>A ticket's session identifiers, at most once each.</summary>
/// <remarks>
/// The Host keeps each session identifier until its ticket's expiry plus the clock-skew allowance,
/// so a ticket cannot be presented twice while it is still in force.
/// </remarks>
public sealed class TicketMemory
{
    /// <summary>
    /// One lock covers pruning and insertion, so two presentations of the same session cannot both
    /// succeed.
    /// </summary>
    private readonly System.Threading.Lock _sync = new();
    private readonly Dictionary<string, DateTimeOffset> _seen = new(StringComparer.Ordinal);

    /// <summary>Records a ticket's session, and says whether it has not been seen before.</summary>
    /// <param name="ticket">The ticket being presented for its handshake.</param>
    /// <param name="now">The current instant; entries past their deadline are forgotten first.</param>
    /// <returns>
    /// <c>true</c> the first time a session is presented - <c>false</c> when it is replayed.
    /// </returns>
    public bool TryUse(SessionTicket ticket, DateTimeOffset now)
    {
        lock (_sync)
        {
            // Entries are pruned only while TryUse runs, so the dictionary holds every session
            // presented within the last deadline window.
            foreach (string expired in _seen.Where(pair => pair.Value < now).Select(pair => pair.Key).ToList())
                _seen.Remove(expired);
            // The deadline stored matches the outer edge Verify accepts, so a session is
            // remembered for as long as its ticket could still verify; TryAdd keeps the first
            // deadline for a repeat.
            return _seen.TryAdd(ticket.Session, ticket.Expires + SessionTicket.ClockSkew);
        }
    }
}
