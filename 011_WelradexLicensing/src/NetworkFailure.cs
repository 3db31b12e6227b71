namespace Welradex.Licensing;

using System.Net.Http;
using System.Net.Sockets;

/// <summary>
/// Tells "this machine cannot resolve the name" from "the server refused".
///
/// HttpClient only reports the distinction out of band: the platform handlers pass the
/// resolver's own failure through as an InnerException carrying the socket code, so it is
/// read from there.
/// </summary>
internal static class NetworkFailure
{
    /// <summary>
    /// Says what the call ended on. A resolver failure is reworded so a person can tell it
    /// apart from the app bug they would otherwise assume it is; anything else is returned
    /// as the exception says it.
    /// </summary>
    public static string Why(Exception ex, string url)
    {
        if (!IsNameLookup(ex))
            return ex.Message;

        // A url that is not absolute is shown as given in place of a host.
        var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;
        // Only TryAgain reads as "did not answer". HostNotFound, NoData, or a NameResolutionError
        // with no socket code inside reads as "does not know it".
        return (IsTemporaryLookup(ex)
                   ? $"this machine could not look up the name {host}: its DNS did not answer"
                   : $"this machine could not look up the name {host}: its DNS does not know it")
            + $" ({ex.Message}). That is the name resolution of this machine, not the server - "
            + (OperatingSystem.IsWindows() ? $"\"nslookup {host}\"" : $"\"getent hosts {host}\"")
            + " here shows whether it works; a firewall that lets no DNS out, or a resolver that is not running, answers this way";
    }

    /// <summary>A HostNotFound / TryAgain / NoData answer from the resolver, whichever the handler surfaced it as.</summary>
    public static bool IsNameLookup(Exception ex)
        => ex is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }
            || Socket(ex)?.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData;

    /// <summary>TryAgain is the one lookup failure that means the question may succeed on a second ask.</summary>
    public static bool IsTemporaryLookup(Exception ex)
        => Socket(ex)?.SocketErrorCode == SocketError.TryAgain;

    /// <summary>The socket failure, walked down the inner exceptions HttpClient buries it under.</summary>
    private static SocketException? Socket(Exception? ex)
    {
        // The outermost SocketException in the chain is returned, and deeper ones are never looked
        // at.
        for (; ex != null; ex = ex.InnerException)
            if (ex is SocketException socket)
                return socket;
        return null;
    }

    /// <summary>
    /// The handler a client uses end to end: a temporary lookup answer is asked again.
    /// </summary>
    public static HttpMessageHandler Handler()
        => new LookupRetry(DirectLookup.Default.Handler());

    /// <summary>
    /// Asks again only when the resolver's own answer allowed a retry - a refusal, an
    /// ordinary answer, and every failure that is not a lookup go through first time.
    /// </summary>
    internal sealed class LookupRetry(HttpMessageHandler inner, TimeSpan? pause = null) : DelegatingHandler(inner)
    {
        /// <summary>Three asks in all: the first, and two that wait longer each time.</summary>
        public const int Attempts = 3;

        /// <summary>
        /// With the default 1 s pause, the waits are 1 s after the first ask and 2 s after the
        /// second. A third TryAgain is thrown to the caller.
        /// </summary>
        private readonly TimeSpan _pause = pause ?? TimeSpan.FromSeconds(1);

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The loop leaves only by a returned response or by an exception.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // Any failure other than a temporary lookup, and the last ask's failure,
                    // escape the filter unchanged. Cancelling during a wait throws
                    // OperationCanceledException.
                    return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException ex) when (attempt < Attempts && IsTemporaryLookup(ex))
                {
                    // Each wait is longer than the last.
                    await Task.Delay(_pause * attempt, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
