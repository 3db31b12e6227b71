using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using ValroVel.Server.Support;

namespace ValroVel.Server.Net;

/// <summary>
/// The HTTP half of a WebSocket connection (RFC 6455, section 4.2.2): validate
/// the upgrade request, answer 101, and hand the stream over. Everything after
/// the answer travels as WebSocket frames.
/// </summary>
internal static class WebSocketHandshake
{
    /// <summary>Proves the response came from a WebSocket server: SHA-1(key + 258EAFA5-E914-47DA-95CA-C5AB0DC85B11).</summary>
    private const string Magic = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    /// <summary>
    /// Returns the upgraded connection, or null once anything that isn't a valid
    /// WebSocket request has been answered with an error.
    /// </summary>
    public static async Task<WebSocket?> AcceptAsync(HttpContext context)
    {
        var request = context.Request;
        if (request.Method != "GET" || !HasToken(request.Header("Upgrade"), "websocket")
                                    || !HasToken(request.Header("Connection"), "upgrade"))
        {
            await context.ErrorAsync(426, "upgrade_required", "This endpoint speaks WebSocket.",
                [new KeyValuePair<string, string>("Upgrade", "websocket")]);
            return null;
        }
        if (request.Header("Sec-WebSocket-Version") != "13")
        {
            // Version 13 is what every client implements; the header tells the client which one to use.
            await context.ErrorAsync(426, "upgrade_required", "WebSocket version 13 is required.",
                [new KeyValuePair<string, string>("Sec-WebSocket-Version", "13")]);
            return null;
        }

        string? key = request.Header("Sec-WebSocket-Key");
        // A 24-character base64 key decodes to at most 18 bytes, so the buffer fits any candidate.
        // A length of exactly 16 requires the "==" padding of a 16-byte value.
        if (key == null || key.Length != 24 || !IsBase64Of16Bytes(key))
        {
            await context.ErrorAsync(400, "bad_request", "Invalid Sec-WebSocket-Key.");
            return null;
        }

        // The key is hashed as the text the client sent, not its decoded bytes, so the client can
        // verify this Base64 SHA-1 value against its own key.
        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + Magic)));
        // The blank line ends the HTTP response. From here on the stream carries only WebSocket
        // frames, so nothing else may be written to it as HTTP.
        await context.WriteRawAsync(
            "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
        // The connection is pinged every 20 seconds and aborted when no pong comes back within
        // another 20.
        return WebSocket.CreateFromStream(context.Stream, new WebSocketCreationOptions
        {
            IsServer = true,
            KeepAliveInterval = TimeSpan.FromSeconds(20),
            KeepAliveTimeout = TimeSpan.FromSeconds(20),
        });
    }

    /// <summary>
    /// Connection may list several tokens, such as "keep-alive, Upgrade", so each comma-separated
    /// part is compared without regard to case.
    /// </summary>
    private static bool HasToken(string? header, string token) =>
        header != null && header.Split(',').Any(part => part.Trim().Equals(token, StringComparison.OrdinalIgnoreCase));

    private static bool IsBase64Of16Bytes(string key) =>
        Convert.TryFromBase64String(key, stackalloc byte[18], out int decodedLength) && decodedLength == 16;
}
