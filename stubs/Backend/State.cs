// A stand-in, not the real backend: the backend that commands the venue's screens can't be had
// here. This keeps one account's state in memory, answers from it and broadcasts the events the
// real one would send, so the core and the program can run against it.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ElvaVik.Core;

namespace ElvaVik.Stub;

public sealed class State
{
    public const string Key = "stub-key";
    public const string Email = "owner@example.test";
    public const string Password = "password";
    private const string Secret = "stub-secret";

    /// <summary>Every handler holds it, so each request sees and leaves a whole state.</summary>
    public readonly object Gate = new object();

    public readonly string Account = NewId();
    public readonly List<JsonObject> Establishments;
    public readonly List<JsonObject> Screens = new List<JsonObject>();
    public readonly List<JsonObject> Games = new List<JsonObject>();
    public readonly List<JsonObject> Programs = new List<JsonObject>();
    public readonly List<JsonObject> Media = new List<JsonObject>();

    /// <summary>Session cookie → chosen establishment's ulid, null until one is chosen.</summary>
    public readonly Dictionary<string, string?> Logins = new Dictionary<string, string?>();

    /// <summary>Running game sessions by screen.</summary>
    public readonly Dictionary<string, JsonObject> GameSessions = new Dictionary<string, JsonObject>();

    public readonly Dictionary<string, JsonObject> Visits = new Dictionary<string, JsonObject>();

    /// <summary>By screen: the visit waiting there, the last one that left that state, its presentation.</summary>
    public readonly Dictionary<string, string> Current = new Dictionary<string, string>();
    public readonly Dictionary<string, string> Last = new Dictionary<string, string>();
    public readonly Dictionary<string, JsonObject> Presentations = new Dictionary<string, JsonObject>();

    public readonly List<JsonObject> Requests = new List<JsonObject>();
    public readonly Dictionary<string, int> Balances = new Dictionary<string, int>();

    private readonly ConcurrentDictionary<WebSocket, Subscriber> sockets = new ConcurrentDictionary<WebSocket, Subscriber>();

    public State()
    {
        Establishments =
        [
            new JsonObject { ["ulid"] = NewId(), ["name"] = "Le Comptoir", ["access"] = "full", ["realtime_epoch"] = "1" },
            new JsonObject { ["ulid"] = NewId(), ["name"] = "La Cave", ["access"] = "read_only", ["realtime_epoch"] = "1" },
        ];
        Programs.Add(new JsonObject { ["ulid"] = NewId(), ["name"] = "Soirée", ["items_count"] = 4 });
        Programs.Add(new JsonObject { ["ulid"] = NewId(), ["name"] = "Vide", ["items_count"] = 0 });
        Games.Add(new JsonObject { ["slug"] = "quiz", ["name"] = "Quiz musical" });
        Games.Add(new JsonObject { ["slug"] = "blind-test", ["name"] = "Blind test" });
        Media.Add(new JsonObject { ["ulid"] = NewId(), ["name"] = "Affiche concert" });
        Media.Add(new JsonObject { ["ulid"] = NewId(), ["name"] = "Happy hour" });
        AddScreen(NewId(), "Bar", true, true, "active");
        AddScreen(NewId(), "Terrasse", true, true, "active");
        AddScreen(NewId(), "Salle", true, false, "active");
        AddScreen(NewId(), "Entrée", true, true, "unpaid");
    }

    public static string NewId() => Guid.NewGuid().ToString("N")[..26].ToUpperInvariant();

    public static string Time(TimeSpan fromNow) => DateTime.UtcNow.Add(fromNow).ToString("O");

    public JsonObject AddScreen(string ulid, string name, bool paired, bool online, string billing)
    {
        var screen = new JsonObject
        {
            ["ulid"] = ulid, ["name"] = name, ["paired"] = paired, ["online"] = online,
            ["last_seen_at"] = Time(TimeSpan.Zero),
            ["now_playing"] = new JsonObject { ["program"] = Programs[0]["ulid"]!.DeepClone() },
            ["default_program"] = new JsonObject { ["ulid"] = Programs[0]["ulid"]!.DeepClone(), ["name"] = Programs[0]["name"]!.DeepClone() },
            ["device_info"] = new JsonObject { ["display_off"] = false },
            ["billing"] = new JsonObject { ["status"] = billing, ["display_allowed"] = billing != "unpaid" },
            ["override"] = null,
        };
        Screens.Add(screen);
        return screen;
    }

    public JsonObject? Screen(string ulid) => Screens.FirstOrDefault(s => Json.Str(s, "ulid") == ulid);

    /// <summary>Why a screen can't take a game or an override now, or null when it can.</summary>
    public string? SkipReason(JsonObject screen, bool visits)
    {
        if (!Model.ScreenReachable(screen)) return Model.ScreenState(screen);
        return visits && Current.ContainsKey(Json.Str(screen, "ulid")!) ? "visit_waiting" : null;
    }

    public JsonObject? EndGame(string screen)
    {
        if (!GameSessions.Remove(screen, out var session)) return null;
        session["status"] = "ended";
        Broadcast("game.session", new JsonObject { ["session"] = session.DeepClone() });
        return new JsonObject { ["screen"] = screen, ["ulid"] = session["ulid"]!.DeepClone() };
    }

    /// <summary>The screen's waiting visit leaves that place with its new status and becomes its last.</summary>
    public void EndVisit(JsonObject visit, string status)
    {
        var screen = Json.Str(visit, "screen")!;
        visit["status"] = status;
        if (Current.GetValueOrDefault(screen) == Json.Str(visit, "ulid")) Current.Remove(screen);
        Last[screen] = Json.Str(visit, "ulid")!;
    }

    public void VisitStatus(JsonObject visit) => Broadcast("loyalty.visit", new JsonObject
    {
        ["screen"] = visit["screen"]!.DeepClone(), ["visit"] = visit["ulid"]!.DeepClone(), ["status"] = visit["status"]!.DeepClone(),
    });

    public void ScreenStatus(JsonObject screen) => Broadcast("screen.status", new JsonObject
    {
        ["screen"] = screen["ulid"]!.DeepClone(), ["online"] = screen["online"]!.DeepClone(),
        ["last_seen_at"] = screen["last_seen_at"]?.DeepClone(), ["now_playing"] = screen["now_playing"]?.DeepClone(),
        ["display_off"] = Json.Bool(Json.Obj(screen, "device_info"), "display_off"),
    });

    public string Sign(string socketId, string channel) =>
        Key + ":" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(socketId + ":" + channel)));

    /// <summary>One account, so every subscribed socket hears every event.</summary>
    public void Broadcast(string name, JsonObject data)
    {
        // Each event goes to every socket, once for each channel the socket subscribed, whatever
        // channel the event concerns, so a socket on two channels gets it twice; Pusher delivers
        // an event only to the subscribers of the channel it was triggered on.
        foreach (var (socket, subscriber) in sockets)
        {
            foreach (var channel in subscriber.Channels.Keys)
            {
                var message = new JsonObject { ["event"] = name, ["channel"] = channel, ["data"] = data.ToJsonString() };
                _ = subscriber.SendAsync(socket, message);
            }
        }
    }

    /// <summary>The Pusher protocol's server side for one socket, until it closes.</summary>
    public async Task ServeAsync(WebSocket socket, CancellationToken stopping)
    {
        var subscriber = new Subscriber();
        var socketId = $"{Random.Shared.Next(100000, 999999)}.{Random.Shared.Next(100000, 999999)}";
        sockets[socket] = subscriber;
        try
        {
            await subscriber.SendAsync(socket, new JsonObject
            {
                ["event"] = "pusher:connection_established",
                ["data"] = new JsonObject { ["socket_id"] = socketId, ["activity_timeout"] = 30 }.ToJsonString(),
            });
            var buffer = new byte[16384];
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, stopping);
                if (result.MessageType == WebSocketMessageType.Close) break;
                var message = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
                var data = Json.Obj(message, "data");
                // Only ping and subscribe are handled: a pusher:unsubscribe is ignored here, so
                // the socket keeps hearing that channel, unlike Pusher, which stops sending on it.
                switch (Json.Str(message, "event"))
                {
                    case "pusher:ping":
                        await subscriber.SendAsync(socket, new JsonObject { ["event"] = "pusher:pong", ["data"] = "{}" });
                        break;
                    case "pusher:subscribe" when Json.Str(data, "channel") is string channel:
                        // Every channel needs a matching signature in this stub, public ones
                        // included; Pusher subscribes a socket to a public channel, one without
                        // the private- prefix, with no auth at all.
                        if (Json.Str(data, "auth") == Sign(socketId, channel))
                        {
                            subscriber.Channels[channel] = true;
                            await subscriber.SendAsync(socket, new JsonObject
                            {
                                ["event"] = "pusher_internal:subscription_succeeded", ["channel"] = channel, ["data"] = "{}",
                            });
                        }
                        else
                        {
                            await subscriber.SendAsync(socket, new JsonObject
                            {
                                ["event"] = "pusher:error",
                                ["data"] = new JsonObject { ["code"] = 4009, ["message"] = "Invalid signature" }.ToJsonString(),
                            });
                        }
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // The client went away without a close, or the stand-in is stopping: the socket drops.
        }
        finally
        {
            sockets.TryRemove(socket, out _);
        }
    }

    private sealed class Subscriber
    {
        public readonly ConcurrentDictionary<string, bool> Channels = new ConcurrentDictionary<string, bool>();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

        public async Task SendAsync(WebSocket socket, JsonObject message)
        {
            await sending.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
            {
                // A socket closing during a broadcast just misses it.
            }
            finally
            {
                sending.Release();
            }
        }
    }
}
