using System.Net.Http;
using System.Net.Sockets;

namespace Welradex.Licensing;

/// <summary>Reads a failed HTTP request's cause off the chain .NET wraps it in, and retries
/// a name lookup that timed out.</summary>
internal static class NetworkFailure
{
    /// <summary>Explains a failed request for an error message, and says when the cause is this
    /// machine's name lookup rather than the server - a bare "No such host is known" otherwise
    /// reads as the domain being down.</summary>
    public static string Why(Exception ex, string url)
    {
        if (!IsNameLookup(ex))
            return ex.Message;
        // A URL that does not parse is named as given, so the message still says what was looked
        // up.
        var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;
        var reason = IsTemporaryLookup(ex)
            ? $"this machine could not look up the name {host}: its DNS did not answer"
            : $"this machine could not look up the name {host}: its DNS does not know it";
        return $"{reason} ({ex.Message}). That is the name resolution of this machine, not the " +
            $"server - {(OperatingSystem.IsWindows() ? $"\"nslookup {host}\"" : $"\"getent hosts {host}\"")} " +
            "here shows whether it works; a firewall that lets no DNS out, or a resolver that is not " +
            "running, answers this way";
    }

    /// <summary>Tells a failed name lookup from a dead server: a name resolution error from HttpClient,
    /// or a <see cref="SocketError.HostNotFound"/>, <see cref="SocketError.TryAgain"/> or
    /// <see cref="SocketError.NoData"/> anywhere in the chain.</summary>
    public static bool IsNameLookup(Exception ex)
    {
        // HttpClient may report the lookup failure without a SocketException inside, so its own
        // error kind is checked first.
        if (ex is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError })
            return true;
        var code = Socket(ex)?.SocketErrorCode;
        return code is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData;
    }

    /// <summary>TryAgain is this machine's resolver not answering in time - worth another try,
    /// unlike a name the resolver does not know.</summary>
    public static bool IsTemporaryLookup(Exception ex) => Socket(ex)?.SocketErrorCode == SocketError.TryAgain;

    /// <summary>The first SocketException in the chain of inner exceptions, or null.</summary>
    private static SocketException? Socket(Exception? ex)
    {
        while (ex is not null)
        {
            if (ex is SocketException socket)
                return socket;
            ex = ex.InnerException;
        }
        return null;
    }

    /// <summary>The handler for consumers with no HttpClient of their own to build: lookups that
    /// time out are retried with the default pause.</summary>
    public static HttpMessageHandler Handler()
        => new LookupRetry(DirectLookup.Default.Handler(), pause: null);

    /// <summary>Retries a request whose name lookup timed out, pausing longer after each try.
    /// A name that is not found is not retried: retrying cannot make the name exist.</summary>
    internal sealed class LookupRetry(HttpMessageHandler inner, TimeSpan? pause = null) : DelegatingHandler(inner)
    {
        /// <summary>How many times a request whose lookup timed out is tried in all.</summary>
        public const int Attempts = 3;

        private readonly TimeSpan _pause = pause ?? TimeSpan.FromSeconds(1);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The loop has no exit condition: it ends by returning a response, or once the filter
            // below lets an exception through.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException ex) when (attempt < Attempts && IsTemporaryLookup(ex))
                {
                    // The pause grows linearly: with the default of 1 second, it waits 1 s after
                    // the first try and 2 s after the second, about 3 s before the final failure.
                    // Cancellation also ends the wait.
                    await Task.Delay(_pause * attempt, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
