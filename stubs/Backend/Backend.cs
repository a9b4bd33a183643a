// A stand-in, not the real backend (see State.cs): its REST routes, the Pusher-protocol socket and
// the stub/ routes that do what a customer's phone or a screen would.
using System.Text.Json.Nodes;
using ElvaVik.Core;
using QRCoder;

namespace ElvaVik.Stub;

public static class Backend
{
    private const string Cookie = "elvavik_session";

    public static void Main(string[] args) => Create(args).Run();

    /// <summary>A restart may keep the state, as the real backend keeps its database.</summary>
    public static WebApplication Create(string[] args, State? state = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        state ??= new State();
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        app.UseWebSockets();
        app.Use(async (ctx, next) =>
        {
            if (Refusal(ctx, state) is IResult refusal)
            {
                await refusal.ExecuteAsync(ctx);
                return;
            }
            await next();
        });

        IResult Locked(Func<IResult> handler)
        {
            lock (state.Gate) return handler();
        }

        app.Map("/app/{key}", async (HttpContext ctx, string key) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest || key != State.Key)
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            await state.ServeAsync(socket, app.Lifetime.ApplicationStopping);
        });

        var api = app.MapGroup("/api");
        api.MapPost("/login", (HttpContext ctx, JsonObject body) => Locked(() =>
        {
            if (Json.Str(body, "email") != State.Email || Json.Str(body, "password") != State.Password)
            {
                return Error(422, "Ces identifiants ne correspondent à aucun compte.", "invalid_credentials");
            }
            var token = State.NewId();
            state.Logins[token] = null;
            // An expiry makes it a persistent cookie, which is what the widget keeps between launches.
            ctx.Response.Cookies.Append(Cookie, token, new CookieOptions { Expires = DateTimeOffset.UtcNow.AddDays(30), HttpOnly = true });
            return Ok(Me(ctx, state, null));
        }));
        api.MapGet("/me", (HttpContext ctx) => Locked(() => Ok(Me(ctx, state, Chosen(ctx)))));
        api.MapGet("/establishments", () => Locked(() => Data(state.Establishments.Select(e => new JsonObject
        {
            ["ulid"] = e["ulid"]!.DeepClone(), ["name"] = e["name"]!.DeepClone(), ["access"] = e["access"]!.DeepClone(),
        }))));
        api.MapPost("/establishments/{ulid}/select", (HttpContext ctx, string ulid) => Locked(() =>
        {
            var chosen = state.Establishments.FirstOrDefault(e => Json.Str(e, "ulid") == ulid);
            if (chosen == null) return Error(404, "Établissement inconnu.");
            state.Logins[ctx.Request.Cookies[Cookie]!] = ulid;
            return Ok(Me(ctx, state, chosen));
        }));
        api.MapGet("/broadcasting/auth", (HttpContext ctx) => Locked(() =>
        {
            var channel = ctx.Request.Query["channel_name"].ToString();
            var own = "private-account." + state.Account;
            if (channel != own && !channel.StartsWith(own + ".", StringComparison.Ordinal)) return Error(403, "Canal refusé.");
            return Ok(new JsonObject { ["auth"] = state.Sign(ctx.Request.Query["socket_id"].ToString(), channel) });
        }));

        api.MapGet("/screens", () => Locked(() => Data(state.Screens)));
        api.MapGet("/games", () => Locked(() => Data(state.Games)));
        api.MapGet("/programs", () => Locked(() => Data(state.Programs)));
        api.MapGet("/media", () => Locked(() => Data(state.Media)));
        api.MapGet("/game-sessions", () => Locked(() => Data(state.GameSessions.Values)));
        api.MapPost("/game-sessions", (JsonObject body) => Locked(() =>
        {
            var slug = Json.Str(body, "game");
            // No game asked: one picked at random for the whole launch.
            var game = slug == null ? state.Games[Random.Shared.Next(state.Games.Count)] : state.Games.FirstOrDefault(g => Json.Str(g, "slug") == slug);
            if (game == null) return Error(422, "Jeu inconnu.", "unknown_game");
            return Ok(StartEach(state, body, true, (screen, id) =>
            {
                state.EndGame(id);
                var session = new JsonObject { ["ulid"] = State.NewId(), ["screen"] = id, ["status"] = "running", ["game"] = game.DeepClone() };
                state.GameSessions[id] = session;
                state.Broadcast("game.session", new JsonObject { ["session"] = session.DeepClone() });
                return (JsonObject)session.DeepClone();
            }));
        }));
        api.MapDelete("/game-sessions", () => Locked(() =>
            Ok(new JsonObject { ["stopped"] = new JsonArray(state.GameSessions.Keys.ToList().Select(state.EndGame).ToArray()) })));
        // A screen whose game another remote already stopped has nothing to stop: the core reads a 404
        // here as the establishment being gone.
        api.MapDelete("/screens/{ulid}/game", (string ulid) => Locked(() =>
            Ok(new JsonObject { ["stopped"] = state.EndGame(ulid) is JsonObject stopped ? new JsonArray(stopped) : new JsonArray() })));

        api.MapPost("/screens/{ulid}/commands", (string ulid, JsonObject body) => Locked(() =>
        {
            var screen = state.Screen(ulid);
            var type = Json.Str(body, "type");
            if (screen == null) return Error(404, "Écran inconnu.");
            if (type is not ("display_off" or "display_on")) return Error(422, "Commande inconnue.", "unknown_command");
            screen["device_info"] = new JsonObject { ["display_off"] = type == "display_off" };
            state.ScreenStatus(screen);
            return Ok(new JsonObject());
        }));

        api.MapPost("/screens/{ulid}/loyalty/visits", (string ulid, JsonObject body) => Locked(() =>
        {
            if (state.Screen(ulid) == null) return Error(404, "Écran inconnu.");
            var cents = Model.AmountCents(Json.Str(body, "amount"));
            if (cents == null) return Error(422, "Montant invalide.", "invalid_amount");
            // The QR takes the screen, so a game there ends and an older visit is cancelled.
            state.EndGame(ulid);
            if (state.Current.TryGetValue(ulid, out var older)) state.EndVisit(state.Visits[older], "cancelled");
            var id = State.NewId();
            var visit = new JsonObject
            {
                ["ulid"] = id, ["screen"] = ulid, ["status"] = "waiting", ["amount_cents"] = cents,
                ["qr"] = new JsonObject { ["png_path"] = "/api/loyalty/visits/" + id + "/qr.png" },
                ["qr_expires_at"] = State.Time(TimeSpan.FromMinutes(2)), ["expires_at"] = State.Time(TimeSpan.FromMinutes(10)),
            };
            state.Visits[id] = visit;
            state.Current[ulid] = id;
            return Ok(new JsonObject { ["data"] = visit.DeepClone() });
        }));
        // The customer's phone scans the visit's link, the stand-in's own scan route on this host.
        api.MapGet("/loyalty/visits/{ulid}/qr.png", (string ulid, HttpRequest request) => Locked(() =>
            state.Visits.ContainsKey(ulid)
                ? Results.Bytes(PngByteQRCodeHelper.GetQRCode($"{request.Scheme}://{request.Host}/api/stub/visits/{ulid}/scan", QRCodeGenerator.ECCLevel.M, 8), "image/png")
                : Error(404, "Visite inconnue.")));
        api.MapDelete("/screens/{ulid}/loyalty/visits/current", (string ulid) => Locked(() =>
        {
            if (!state.Current.TryGetValue(ulid, out var id)) return Error(404, "Aucune visite en cours.");
            state.EndVisit(state.Visits[id], "cancelled");
            return Results.NoContent();
        }));
        api.MapGet("/loyalty/status", () => Locked(() =>
        {
            foreach (var visit in state.Current.Values.Select(id => state.Visits[id]).ToList())
            {
                if (Model.ParseTime(Json.Str(visit, "qr_expires_at")) <= DateTime.UtcNow) state.EndVisit(visit, "not_scanned");
            }
            // The core has already let go of an opened visit, so only the event tells it the page expired.
            foreach (var visit in state.Last.Values.Select(id => state.Visits[id]).Where(v => Json.Str(v, "status") == "opened").ToList())
            {
                if (Model.ParseTime(Json.Str(visit, "page_expires_at")) > DateTime.UtcNow) continue;
                state.EndVisit(visit, "expired");
                state.VisitStatus(visit);
            }
            return Data(state.Screens.Select(s => Json.Str(s, "ulid")!).Select(id => new JsonObject
            {
                ["screen"] = id,
                ["visit"] = state.Current.TryGetValue(id, out var current) ? state.Visits[current].DeepClone() : null,
                ["presentation"] = state.Presentations.GetValueOrDefault(id)?.DeepClone(),
                ["last_visit"] = state.Last.TryGetValue(id, out var last) ? state.Visits[last].DeepClone() : null,
            }));
        }));
        api.MapPost("/loyalty/visits/{ulid}/undo", (string ulid) => Locked(() =>
        {
            if (!state.Visits.TryGetValue(ulid, out var visit)) return Error(404, "Visite inconnue.");
            if (Json.Str(visit, "status") != "credited" || Model.ParseTime(Json.Str(visit, "undo_until")) <= DateTime.UtcNow)
            {
                return Error(422, "Ce crédit ne peut plus être annulé.", "undo_expired");
            }
            visit["status"] = "undone";
            var name = Json.Str(visit, "first_name")!;
            state.Balances[name] -= Json.Int(visit, "points_added") ?? 0;
            var screen = Json.Str(visit, "screen")!;
            if (Json.Str(state.Presentations.GetValueOrDefault(screen), "visit") == ulid) state.Presentations.Remove(screen);
            return Ok(new JsonObject { ["data"] = visit.DeepClone() });
        }));
        api.MapDelete("/screens/{ulid}/presentations/{presentation}", (string ulid, string presentation) => Locked(() =>
            Json.Str(state.Presentations.GetValueOrDefault(ulid), "ulid") == presentation && state.Presentations.Remove(ulid)
                ? Results.NoContent()
                : Error(404, "Présentation inconnue.")));

        api.MapGet("/loyalty/requests", (string? status) => Locked(() => Ok(new JsonObject
        {
            ["data"] = new JsonArray(state.Requests.Where(r => status == null || Json.Str(r, "status") == status).Select(r => (JsonNode)r.DeepClone()).ToArray()),
            ["meta"] = new JsonObject { ["pending"] = state.Requests.Count(r => Json.Str(r, "status") == "pending") },
        })));
        api.MapGet("/loyalty/requests/code/{code}", (string code) => Locked(() =>
            state.Requests.FirstOrDefault(r => Json.Str(r, "code") == code) is JsonObject request
                ? Ok(new JsonObject { ["data"] = request.DeepClone() })
                : Error(404, "Code inconnu.")));
        api.MapPost("/loyalty/requests/{ulid}/{action}", (string ulid, string action) => Locked(() =>
        {
            var request = state.Requests.FirstOrDefault(r => Json.Str(r, "ulid") == ulid);
            if (request == null || action is not ("deliver" or "refuse")) return Error(404, "Demande inconnue.");
            if (Json.Str(request, "status") != "pending") return Error(409, "Cette demande a déjà été traitée.", "not_pending");
            request["status"] = action == "deliver" ? "delivered" : "refused";
            state.Broadcast("loyalty.reward_handled", new JsonObject { ["request"] = new JsonObject { ["ulid"] = ulid } });
            return Ok(new JsonObject { ["data"] = request.DeepClone() });
        }));

        api.MapPost("/overrides", (JsonObject body) => Locked(() =>
        {
            var minutes = Json.Int(body, "minutes") ?? 0;
            if (minutes < 1 || minutes > Model.OverrideMaxMinutes) return Error(422, "Durée invalide.", "invalid_minutes");
            var kind = body.ContainsKey("media") ? "media" : "program";
            var item = (kind == "media" ? state.Media : state.Programs).FirstOrDefault(m => Json.Str(m, "ulid") == Json.Str(body, kind));
            if (item == null) return Error(422, "Contenu inconnu.", "unknown_content");
            return Ok(StartEach(state, body, false, (screen, id) =>
            {
                var forced = new JsonObject
                {
                    ["screen"] = id, ["ends_at"] = State.Time(TimeSpan.FromMinutes(minutes)),
                    [kind] = new JsonObject { ["ulid"] = item["ulid"]!.DeepClone(), ["name"] = item["name"]!.DeepClone() },
                };
                screen["override"] = forced.DeepClone();
                state.Broadcast("override.changed", new JsonObject { ["screen"] = id, ["override"] = forced.DeepClone() });
                return forced;
            }));
        }));
        api.MapDelete("/screens/{ulid}/override", (string ulid) => Locked(() =>
        {
            var screen = state.Screen(ulid);
            if (screen?["override"] is not JsonObject) return Error(404, "Aucune diffusion forcée.");
            screen["override"] = null;
            state.Broadcast("override.changed", new JsonObject { ["screen"] = ulid, ["override"] = null });
            return Results.NoContent();
        }));

        // What a customer's phone or a screen does, on request.
        var stub = api.MapGroup("/stub");
        stub.MapPost("/visits/{ulid}/scan", (string ulid) => Locked(() =>
        {
            if (!state.Visits.TryGetValue(ulid, out var visit)) return Error(404, "Visite inconnue.");
            if (Json.Str(visit, "status") != "waiting") return Error(409, "Ce QR n'attend plus.");
            state.EndVisit(visit, "opened");
            visit["page_expires_at"] = State.Time(TimeSpan.FromMinutes(5));
            state.VisitStatus(visit);
            return Ok(new JsonObject { ["data"] = visit.DeepClone() });
        }));
        stub.MapPost("/visits/{ulid}/credit", (string ulid, JsonObject body) => Locked(() =>
        {
            if (!state.Visits.TryGetValue(ulid, out var visit)) return Error(404, "Visite inconnue.");
            if (Json.Str(visit, "status") is not ("waiting" or "opened")) return Error(409, "Cette visite est close.");
            state.EndVisit(visit, "credited");
            var name = Json.Str(body, "first_name") ?? "Client";
            var points = Model.PointsFor(Json.Int(visit, "amount_cents"));
            state.Balances[name] = state.Balances.GetValueOrDefault(name) + points;
            visit["first_name"] = name;
            visit["points_added"] = points;
            visit["undo_until"] = State.Time(TimeSpan.FromMinutes(1));
            var screen = Json.Str(visit, "screen")!;
            state.Presentations[screen] = new JsonObject { ["ulid"] = State.NewId(), ["visit"] = ulid, ["first_name"] = name, ["points"] = points };
            state.Broadcast("loyalty.credited", new JsonObject
            {
                ["screen"] = screen, ["visit"] = ulid, ["points_added"] = points, ["first_name"] = name,
                ["balance"] = state.Balances[name], ["undo_until"] = visit["undo_until"]!.DeepClone(),
            });
            return Ok(new JsonObject { ["data"] = visit.DeepClone() });
        }));
        stub.MapPost("/requests", (JsonObject body) => Locked(() =>
        {
            var request = new JsonObject
            {
                ["ulid"] = State.NewId(), ["status"] = "pending", ["code"] = Random.Shared.Next(100_000_000, 1_000_000_000).ToString(),
                ["reward"] = new JsonObject { ["name"] = Json.Str(body, "reward") }, ["customer"] = new JsonObject { ["first_name"] = Json.Str(body, "first_name") },
            };
            state.Requests.Add(request);
            state.Broadcast("loyalty.reward_requested", new JsonObject { ["request"] = request.DeepClone() });
            return Ok(new JsonObject { ["data"] = request.DeepClone() });
        }));
        stub.MapPost("/screens/{ulid}", (string ulid, JsonObject body) => Locked(() =>
        {
            // An unknown ulid is a screen being set up, unpaired until it says otherwise.
            var screen = state.Screen(ulid) ?? state.AddScreen(ulid, Json.Str(body, "name") ?? ulid, false, false, "active");
            if (Json.BoolOrNull(body, "online") is bool online)
            {
                screen["online"] = online;
                screen["last_seen_at"] = State.Time(TimeSpan.Zero);
                state.ScreenStatus(screen);
            }
            if (Json.Obj(body, "billing") is JsonObject billing)
            {
                screen["billing"] = billing.DeepClone();
                state.Broadcast("billing.updated", new JsonObject { ["screen"] = ulid, ["billing"] = billing.DeepClone() });
            }
            if (Json.BoolOrNull(body, "paired") is bool paired)
            {
                screen["paired"] = paired;
                state.Broadcast("screen.paired", new JsonObject());
            }
            return Ok(new JsonObject { ["data"] = screen.DeepClone() });
        }));
        stub.MapPost("/access", (JsonObject body) => Locked(() =>
        {
            state.Establishments[0]["access"] = Json.Str(body, "access");
            state.Broadcast("establishment.access_changed", new JsonObject());
            return Ok(new JsonObject());
        }));
        return app;
    }

    /// <summary>
    /// No session: 401. Routes of a venue need a chosen establishment, and their writes one with
    /// full access. Signing in and the stub/ routes need nothing.
    /// </summary>
    private static IResult? Refusal(HttpContext ctx, State state)
    {
        var path = ctx.Request.Path.Value ?? "";
        if (!path.StartsWith("/api/") || path == "/api/login" || path.StartsWith("/api/stub/")) return null;
        lock (state.Gate)
        {
            string? chosen = null;
            if (ctx.Request.Cookies[Cookie] is not string token || !state.Logins.TryGetValue(token, out chosen))
            {
                return Error(401, "Unauthenticated.");
            }
            var establishment = state.Establishments.FirstOrDefault(e => Json.Str(e, "ulid") == chosen);
            ctx.Items["establishment"] = establishment;
            if (path is "/api/me" or "/api/broadcasting/auth" || path.StartsWith("/api/establishments")) return null;
            if (establishment == null) return Error(409, "Choisissez un établissement.", "establishment_selection_required");
            if (!HttpMethods.IsGet(ctx.Request.Method) && Json.Str(establishment, "access") == "read_only")
            {
                return Error(403, "Cet établissement est en lecture seule.", "establishment_read_only");
            }
            return null;
        }
    }

    private static JsonObject? Chosen(HttpContext ctx) => ctx.Items["establishment"] as JsonObject;

    private static JsonObject Me(HttpContext ctx, State state, JsonObject? establishment) => new JsonObject
    {
        ["user"] = new JsonObject { ["email"] = State.Email, ["role"] = "owner" },
        ["account"] = new JsonObject { ["ulid"] = state.Account, ["timezone"] = "Europe/Brussels" },
        ["active_establishment"] = establishment?.DeepClone(),
        ["features"] = new JsonObject { ["games"] = true, ["loyalty"] = true },
        ["selection_required"] = establishment == null,
        // The socket is served beside the API, wherever this instance was started.
        ["realtime"] = new JsonObject
        {
            ["key"] = State.Key, ["host"] = ctx.Request.Host.Host, ["port"] = ctx.Request.Host.Port ?? 80, ["scheme"] = ctx.Request.Scheme,
        },
    };

    private static List<JsonObject> Targets(State state, JsonObject body) => Json.Bool(body, "all")
        ? state.Screens.ToList()
        : Json.Arr(body, "screens").Select(n => state.Screen(n?.ToString() ?? "")).OfType<JsonObject>().ToList();

    /// <summary>The screens the body names, each started, or skipped with the reason it can't be.</summary>
    private static JsonObject StartEach(State state, JsonObject body, bool visits, Func<JsonObject, string, JsonObject> start)
    {
        var started = new JsonArray();
        var skipped = new JsonArray();
        foreach (var screen in Targets(state, body))
        {
            var id = Json.Str(screen, "ulid")!;
            if (state.SkipReason(screen, visits) is string reason)
            {
                skipped.Add(new JsonObject { ["screen"] = id, ["reason"] = reason });
            }
            else
            {
                started.Add(start(screen, id));
            }
        }
        return new JsonObject { ["started"] = started, ["skipped"] = skipped };
    }

    private static IResult Data(IEnumerable<JsonObject> items) =>
        Ok(new JsonObject { ["data"] = new JsonArray(items.Select(i => (JsonNode)i.DeepClone()).ToArray()) });

    private static IResult Ok(JsonNode body) => Results.Text(body.ToJsonString(), "application/json");

    private static IResult Error(int status, string message, string? code = null) =>
        Results.Text(new JsonObject { ["message"] = message, ["code"] = code }.ToJsonString(), "application/json", statusCode: status);
}
