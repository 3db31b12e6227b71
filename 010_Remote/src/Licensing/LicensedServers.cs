using Remote.Sessions;

namespace Remote.Licensing;

/// <summary>The sessions a license has to cover, and the one an entitlement turns away.</summary>
public sealed class LicensedServers
{
    private readonly RemoteEntitlements _entitlements;
    /// <summary>
    /// Indexed by Id so an Editor session can find the session it tunnels through. If two sessions
    /// share an Id, the later one wins.
    /// </summary>
    private readonly Dictionary<Guid, SessionProfile> _sessions = new();
    private readonly List<string> _servers;

    public LicensedServers(RemoteEntitlements entitlements, IEnumerable<SessionProfile> sessions)
    {
        _entitlements = entitlements;
        var all = sessions.ToList();
        foreach (var session in all)
            _sessions[session.Id] = session;
        // Blank hosts are skipped, and normalising comes before Distinct. "Db.Example." and
        // "db.example" count as one server, placed where its earliest session puts it.
        _servers = all
            .Where(s => s.Host.Trim().Length > 0)
            .OrderBy(s => s.CreatedAt)
            .Select(s => Key(s.Host))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Every distinct server, first made first. A server is counted once however
    /// many sessions reach it.</summary>
    public IReadOnlyList<string> Servers => _servers;

    /// <summary>The servers the license covers (those made first, at most the entitlement's
    /// allowance).</summary>
    public IReadOnlyList<string> InService
        => _entitlements.ServersUnlimited ? _servers : _servers.Take(_entitlements.Servers).ToList();

    /// <summary>The servers the entitlement leaves out.</summary>
    public IReadOnlyList<string> Unlicensed
        => _entitlements.ServersUnlimited
            ? Array.Empty<string>()
            : _servers.Skip(_entitlements.Servers).ToList();

    /// <summary>How a server is recognised: case and a trailing dot do not make one.</summary>
    public static string Key(string host) => host.Trim().TrimEnd('.').ToLowerInvariant();

    /// <summary>The message a session carries when its license does not cover it, or
    /// <c>null</c> when it does. Asked for the session being opened or created, which is not
    /// in Servers yet: that is the question.</summary>
    public string? Refusal(SessionProfile session)
    {
        // The protocol is checked before the host, so a protocol the plan lacks is refused even on
        // a covered server.
        if (!_entitlements.Allows(session.Protocol))
            return SessionProfile.ProtocolName(session.Protocol)
                 + " sessions come with a paid license. The free license connects over SSH.";

        String host;
        if (session.Protocol == SessionProtocol.Editor)
        {
            // An Editor session is counted by the host it tunnels through. Without a base session,
            // or with a base that has a blank host, it is never refused.
            if (session.TunnelThrough is not { } baseId
                || !_sessions.TryGetValue(baseId, out var over)
                || over.Host.Trim().Length == 0)
                return null;
            host = over.Host;
        }
        else if (session.Protocol == SessionProtocol.Sqlite)
        {
            // Sqlite sessions reach no server, so they never use the allowance.
            return null;
        }
        else
        {
            host = session.Host;
        }
        return RefusalForHost(host);
    }

    /// <summary>The message for a server the license does not cover, or <c>null</c> when it
    /// does, saying why rather than leaving the machine unreachable without a reason.</summary>
    public string? RefusalForHost(string host)
    {
        var key = Key(host);
        // A server not yet counted is let in while there is room. With an allowance of 3 and two
        // servers known, a new host passes, and a fourth would be refused.
        if (_entitlements.ServersUnlimited || InService.Contains(key)
            || !_servers.Contains(key) && _servers.Count < _entitlements.Servers)
            return null;

        var names = string.Join(", ", InService);
        return _entitlements.Tier == "free"
            ? $"The free license covers {_entitlements.Servers} remote servers ({names}), " +
              $"and {key} is not one of them. Remove the sessions of one of those to make " +
              $"room, or get a paid license, which has no limit."
            : $"This license covers {_entitlements.Servers} remote servers ({names}), " +
              $"and {key} is not one of them.";
    }
}
