/*
 * Wraps a ClientWebSocket for tests. ConnectAsync starts a background loop that joins frames into
 * whole JSON messages and queues them in an unbounded channel, and readers take messages from that
 * channel in order. ReceiveAsync drops every message that doesn't match, so a later call can't see
 * them. RequestAsync tags each request with a fresh rid and waits for the reply that carries it.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Server.Tests;

/// <summary>One end of a chat WebSocket, as the widget or the dashboard holds it: JSON messages, requests by rid.</summary>
internal sealed class Peer : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Only ReceiveLoopAsync writes to the inbox. It completes the inbox when the socket closes or
    /// fails, and reads after that throw once the queue is empty.
    /// </summary>
    private readonly Channel<JsonNode> _inbox = Channel.CreateUnbounded<JsonNode>();
    /// <summary>
    /// Interlocked increments give rids r1, r2 and so on, unique per peer even when requests are
    /// sent from several tasks.
    /// </summary>
    private int _rid;

    public static async Task<Peer> ConnectAsync(string url, string? origin = null)
    {
        var peer = new Peer();
        if (origin is not null) peer._socket.Options.SetRequestHeader("Origin", origin);
        await peer._socket.ConnectAsync(new Uri(url.Replace("http://", "ws://")), CancellationToken.None);
        // The loop is not awaited. It runs for the life of the socket.
        _ = peer.ReceiveLoopAsync();
        return peer;
    }

    private async Task ReceiveLoopAsync()
    {
        // A 64 KiB buffer holds one receive. A longer message arrives over several receives, which
        // are appended to message until EndOfMessage.
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                // On an unbounded channel, TryWrite only fails once the channel is completed. The
                // stream is reset so the next message starts empty.
                _inbox.Writer.TryWrite(JsonNode.Parse(message.ToArray())!);
                message.SetLength(0);
            }
        }
        catch (WebSocketException)
        {
        }
        // A socket exception ends the loop the same way a close does. Completing the channel then
        // makes waiting readers throw instead of hanging.
        _inbox.Writer.TryComplete();
    }

    public Task SendAsync(object message) =>
        _socket.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message)), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next message of <paramref name="type"/> that <paramref name="match"/> takes; the others before it are passed over.</summary>
    public async Task<JsonNode> ReceiveAsync(string type, Func<JsonNode, bool>? match = null)
    {
        // The ten seconds cover the whole wait, skipped messages included. When they run out,
        // ReadAsync throws OperationCanceledException.
        using var time = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var message = await _inbox.Reader.ReadAsync(time.Token);
            if (message["type"]?.GetValue<string>() == type && (match is null || match(message))) return message;
        }
    }

    /// <summary>A request with its own rid, and the data of its reply; a refusal is thrown with its code.</summary>
    public async Task<JsonNode?> RequestAsync(string type, object? body = null)
    {
        var rid = "r" + Interlocked.Increment(ref _rid);
        // The body becomes a JSON object, and type and rid are added to it. For example, new {
        // text = "hi" } is sent as {"text":"hi","type":…,"rid":"r1"}.
        var message = JsonSerializer.SerializeToNode(body ?? new { })!.AsObject();
        message["type"] = type;
        message["rid"] = rid;
        await _socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        var reply = await ReceiveAsync("reply", r => r["rid"]?.GetValue<string>() == rid);
        // A reply with ok false is thrown, with its error code as the exception message.
        if (!reply["ok"]!.GetValue<bool>()) throw new InvalidOperationException(reply["error"]!["code"]!.GetValue<string>());
        return reply["data"];
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // The close handshake is only attempted while the socket is open. A socket the server
            // already closed is just disposed.
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
        _socket.Dispose();
    }
}
