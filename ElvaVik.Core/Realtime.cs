/*
 * Keeps one WebSocket to the backend's live-event server open for as long as the object lives, and
 * reconnects after any failure or close with a pause that grows. Start runs the loop on the thread
 * pool. HandleAsync takes each received text message: it answers pings, fetches the channel
 * signature through Api when the server greets it, subscribes, and forwards the channel's own
 * events. Results reach the owner only through Post, and the connected flag is written on the
 * loop's thread but read through Connected from the caller's.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElvaVik.Core;

/// <summary>
/// Live events from the backend's WebSocket server, which speaks the Pusher protocol (version 7)
/// on a private channel of the account. Callbacks run on the SynchronizationContext that created
/// it, since the Controller is single-threaded.
/// </summary>
public sealed class Realtime : IDisposable
{
    /// <summary>
    /// Ceiling of the reconnect pause: 1 s doubles to 2, 4, 8 and 16, then stays at 30 s instead of
    /// reaching 32.
    /// </summary>
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

    private readonly Api api;
    private readonly Uri address;
    private readonly string channel;
    private readonly Action<string, JsonObject> onEvent;
    private readonly Action<bool> onState;
    private readonly SynchronizationContext? context = SynchronizationContext.Current;
    private readonly CancellationTokenSource stopping = new CancellationTokenSource();
    private ClientWebSocket? socket;
    private volatile bool connected;

    public Realtime(Api api, JsonObject config, string account, Action<string, JsonObject> onEvent,
        Action<bool> onState, string? epoch)
    {
        this.api = api;
        this.onEvent = onEvent;
        this.onState = onState;
        var secure = Json.Str(config, "scheme") != "http";
        var port = Json.Int(config, "port") ?? (secure ? 443 : 80);
        address = new Uri($"{(secure ? "wss" : "ws")}://{Json.Str(config, "host")}:{port}/app/{Json.Str(config, "key")}?protocol=7&client=elvavik");
        // With an epoch the channel is that of the establishment's current generation.
        channel = "private-account." + account + (epoch != null ? "." + epoch : "");
    }

    public bool Connected => connected;

    public void Start()
    {
        _ = Task.Run(RunAsync);
    }

    public void Dispose()
    {
        stopping.Cancel();
        // Abort makes a pending receive or send fail at once. The loop's pause then sees the
        // cancelled token and returns, and the disconnect it posts is dropped by Post.
        socket?.Abort();
    }

    private async Task RunAsync()
    {
        var delay = TimeSpan.FromSeconds(1);
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                socket = new ClientWebSocket();
                await socket.ConnectAsync(address, stopping.Token);
                while (await ReceiveAsync(socket) is string text)
                {
                    if (await HandleAsync(socket, text))
                    {
                        // Only a confirmed subscription resets the pause, so a connection that
                        // fails before subscribing, for example on a refused signature, keeps the
                        // pause growing.
                        delay = TimeSpan.FromSeconds(1);
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ApiException or JsonException or InvalidOperationException)
            {
                // Every failure ends this connection the same way: wait, then connect again.
            }
            finally
            {
                socket?.Dispose();
            }

            // Reported once per lost subscription; a connection that never subscribed tells the
            // owner nothing.
            if (connected)
            {
                connected = false;
                Post(() => onState(false));
            }

            try
            {
                await Task.Delay(delay, stopping.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            delay = delay * 2 < MaxDelay ? delay * 2 : MaxDelay;
        }
    }

    /// <summary>Returns true once the channel is subscribed.</summary>
    private async Task<bool> HandleAsync(ClientWebSocket ws, string text)
    {
        if (JsonNode.Parse(text) is not JsonObject message)
        {
            return false;
        }

        var name = Json.Str(message, "event");
        switch (name)
        {
            case "pusher:connection_established":
                // A missing socket_id is sent as an empty value. The signature request runs
                // through Api on this background thread, alongside the Controller's own calls.
                var socketId = Json.Str(Data(message), "socket_id");
                var signed = await api.GetAsync("broadcasting/auth?socket_id=" + Uri.EscapeDataString(socketId ?? "")
                    + "&channel_name=" + Uri.EscapeDataString(channel));
                await SendAsync(ws, new JsonObject
                {
                    ["event"] = "pusher:subscribe",
                    ["data"] = new JsonObject { ["channel"] = channel, ["auth"] = Json.Str(signed, "auth") }
                });
                return false;
            case "pusher:ping":
                await SendAsync(ws, new JsonObject { ["event"] = "pusher:pong", ["data"] = new JsonObject() });
                return false;
            case "pusher_internal:subscription_succeeded":
                connected = true;
                Post(() => onState(true));
                return true;
        }

        // The "pusher" prefix covers both pusher: and pusher_internal: control messages, and
        // events addressed to any other channel are ignored.
        if (name != null && !name.StartsWith("pusher", StringComparison.Ordinal) && Json.Str(message, "channel") == channel)
        {
            var data = Data(message);
            Post(() => onEvent(name, data));
        }
        return false;
    }

    /// <summary>Pusher sends an event's data as a JSON string inside the JSON message.</summary>
    private static JsonObject Data(JsonObject message)
    {
        var data = message["data"];
        // The data may also arrive already as an object. Either way the result is a deep copy with
        // no parent, so the handler may attach it to other JSON trees, and anything that is not an
        // object becomes {}.
        if (data is JsonValue value && value.TryGetValue<string>(out var text))
        {
            data = JsonNode.Parse(text);
        }
        return data is JsonObject obj ? (JsonObject)obj.DeepClone() : new JsonObject();
    }

    private async Task SendAsync(ClientWebSocket ws, JsonObject message)
    {
        await ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, stopping.Token);
    }

    /// <summary>One whole text message, or null once the server closes.</summary>
    private async Task<string?> ReceiveAsync(ClientWebSocket ws)
    {
        // A message longer than the 8192-byte buffer arrives in several parts, which the stream
        // gathers until EndOfMessage.
        var buffer = new byte[8192];
        using var text = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer, stopping.Token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }
            text.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return Encoding.UTF8.GetString(text.ToArray());
            }
        }
    }

    /// <summary>Nothing reaches the Controller once it has let go of this connection.</summary>
    private void Post(Action callback)
    {
        void Run()
        {
            // Checked when the callback runs, not when it is posted, so a callback queued before
            // Dispose is still dropped.
            if (!stopping.IsCancellationRequested) callback();
        }

        if (context != null)
        {
            context.Post(_ => Run(), null);
        }
        else
        {
            // Without a captured context, as when the object is created off a UI thread, the
            // callback runs on the loop's own thread.
            Run();
        }
    }
}
