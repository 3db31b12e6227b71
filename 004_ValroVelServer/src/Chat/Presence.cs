namespace ValroVel.Server.Chat;

// Per-agent metadata the hub keeps for as long as at least one of their sockets is open.
internal sealed class AgentPresence(Storage.Agent agent)
{
    public Storage.Agent Agent { get; set; } = agent;
    public string Status { get; set; } = "online"; // status: 'online' | 'away', manual only
    public long Since { get; set; }
    public List<AgentConnection> Connections { get; } = [];
    // Pending teardown after a grace (widget close / reload). Counts as seated while it runs.
    public CancellationTokenSource? OfflineTimer { get; set; }
    // forceOffline's synchronous step ran; a still-running 5s-grace timer stands down once it
    // wakes and re-checks this.
    public bool SeatReleased { get; set; }
    // Seated perspective for inbound ownership; per-conversation connect availability lives in Hub.
    public bool Seated => (Connections.Count > 0 || OfflineTimer != null) && !SeatReleased;
    /// <summary>
    /// Requires the manual status, a seat (an open socket or a running grace timer) and an enabled
    /// agent, so an agent who is reloading stays available until the grace ends or forceOffline
    /// releases the seat.
    /// </summary>
    public bool Available => Status == "online" && Seated && !Agent.Disabled;
}

// Per-visitor presence: one entry per browser / device.
internal sealed class VisitorPresence(Storage.Visitor visitor)
{
    public Storage.Visitor Visitor { get; set; } = visitor;
    public List<VisitorConnection> Sessions { get; } = [];
    // The focused merged connection, never inferred from arrival order.
    public VisitorConnection? Focused { get; set; }
    public string? Url { get; private set; }
    public string? Title { get; private set; }
    public string? Referrer { get; private set; }
    public long OnlineSince { get; init; }
    public bool WidgetOpen { get; set; }
    public CancellationTokenSource? OfflineTimer { get; set; }

    public void SetPage(PageInfo page)
    {
        // A snapshot without a URL is ignored entirely, so it never clears the title or referrer.
        // A null referrer keeps the previous value, while a null title overwrites it.
        if (page.Url is null) return;
        Url = page.Url;
        Title = page.Title;
        Referrer = page.Referrer ?? Referrer;
    }

    // Origin of the current chat page, or null when the URL is missing or not absolute.
    public string? Origin => Url is not null && Uri.TryCreate(Url, UriKind.Absolute, out var parsed)
        ? parsed.GetLeftPart(UriPartial.Authority)
        : null;
}

// Page snapshot carried by hello / visit / page / visitor:online.
internal sealed record PageInfo(string? Url, string? Title, string? Referrer);
