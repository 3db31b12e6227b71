using System.Collections;
using System.Net;

namespace Welradex.Licensing;

/// <summary>
/// Which name servers the direct fallback in <c>DirectLookup</c> asks when this
/// machine's own resolver cannot resolve a name the licence service has.
/// </summary>
/// <remarks>
/// <c>DirectLookup</c> always asks the system resolver first. Only when that fails, and
/// only for the host the request itself names, does it ask these resolvers directly and
/// connect to the address they give. The certificate still has to be signed by a CA and
/// still has to name this host, so nothing about the validation of the channel is given up.
/// <para>
/// All of the resolvers are asked at once, and the first to answer with a non-empty
/// result is used. A customer who wants to use their own resolvers - an internal one,
/// or one that logs what they ask - points <see cref="UseResolvers"/> at them once.
/// </para>
/// </remarks>
public static class LicenseLookup
{
    /// <summary>Resolvers in the order they are asked: the default, or the last list given to
    /// <see cref="UseResolvers"/>.</summary>
    public static IReadOnlyList<IPAddress> Resolvers => _resolvers;

    /// <summary>
    /// Uses these resolvers from now on. A null list restores
    /// <see cref="DefaultResolvers"/>.
    /// </summary>
    public static void UseResolvers(IEnumerable<IPAddress>? resolvers) =>
        _resolvers = resolvers is null
            ? DefaultResolvers
            : [.. resolvers.Distinct()];

    /// <summary>Cloudflare, Google and Quad9 over IPv4, and Cloudflare and Google over
    /// IPv6.</summary>
    public static IReadOnlyList<IPAddress> DefaultResolvers { get; } =
    [
        IPAddress.Parse("1.1.1.1"),
        IPAddress.Parse("8.8.8.8"),
        IPAddress.Parse("9.9.9.9"),
        IPAddress.Parse("2606:4700:4700::1111"),
        IPAddress.Parse("2001:4860:4860::8888")
    ];

    /// <summary>
    /// Swapped as a whole list by UseResolvers and read without a lock; volatile makes each new
    /// list visible to a DirectLookup built with no explicit resolvers, on its next fallback.
    /// </summary>
    private static volatile IReadOnlyList<IPAddress> _resolvers = DefaultResolvers;
}
