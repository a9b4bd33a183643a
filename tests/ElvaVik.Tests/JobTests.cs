/*
 * Drives the controller end to end against a stub backend through Venue.Run. Each test gets the
 * controller, an Api, a recorder of what the window was shown (toasts, gifts, logouts) and the
 * backend's state. Tests edit that state with InState, or push events and replies with Stub.
 * Pushed events arrive on their own schedule, not with the awaited call, so tests then wait with
 * Venue.Until. Each test covers one job: sign-in, polling, games, the slideshow switch, loyalty
 * visits, gifts, overrides, live events, session expiry, read-only access, loss of the server and
 * cookie reuse.
 */
using System.Text.Json.Nodes;
using ElvaVik.Core;

namespace ElvaVik.Tests;

/// <summary>One test a job of the core, run against the stand-in as the program runs it.</summary>
public class JobTests
{
    [Fact]
    public void SignInLoadsEverythingAndGoesLive() => Venue.Run(async v =>
    {
        var c = v.Controller;
        Assert.Equal(["Bar", "Terrasse", "Salle", "Entrée"], c.Screens.Select(s => Json.Str(s, "name")));
        Assert.Equal(2, c.Programs.Count);
        Assert.Equal("Soirée", Json.Str(Assert.Single(c.ProgramList), "name"));
        Assert.Equal(2, c.Games!.Count);
        Assert.Empty(c.Visits);
        Assert.Equal(0, c.Pending);
        Assert.Equal("Diaporama : Soirée", c.StatusText());
        // Selecting every screen turns the status line into counts and writes the choice to
        // settings.json in the venue folder.
        c.Select("all");
        Assert.Equal("2 en ligne · 0 en jeu · 0 éteint(s)", c.StatusText());
        Assert.Equal("all", WidgetSettings.Load(Path.Combine(v.Folder, "settings.json")).Screen);
        await Venue.Until(() => c.RealtimeConnected);

        // A second Api on the same cookies posts a wrong password. The 422 reply surfaces as an
        // ApiException carrying the status, the error code and the French text for that code.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => new Api(v.Address, v.Cookies)
            .PostAsync("login", new JsonObject { ["email"] = "owner@example.test", ["password"] = "nope" }));
        Assert.Equal((422, "invalid_credentials"), (wrong.Status, wrong.Code));
        Assert.Equal("Ces identifiants ne correspondent à aucun compte.", wrong.Message);
    });

    [Fact]
    public void PollingReloadsWhatChanged() => Venue.Run(async v =>
    {
        // Waits for the start-up loads to finish, so the tick count below starts from a known
        // point.
        await v.SettledAsync();
        v.InState(s => s.Screens[0]["name"] = "Zinc");
        v.InState(s =>
        {
            // The lambda returns 0 only because InState expects a result.
            s.Requests.Add(new JsonObject { ["ulid"] = "R1", ["status"] = "pending", ["code"] = "123456789" });
            return 0;
        });
        // Eleven ticks pick up the new gift request but not the renamed screen. Only the twelfth
        // tick reloads the screens.
        for (var i = 0; i < 11; i++) await v.Controller.TickAsync();
        Assert.Equal("Bar", Json.Str(v.Controller.Screens[0], "name"));
        Assert.Equal("R1", Json.Str(Assert.Single(v.Ui.Gifts), "ulid"));
        await v.Controller.TickAsync();
        Assert.Equal("Zinc", Json.Str(v.Controller.Screens[0], "name"));
    });

    [Fact]
    public void GamesStartOnOneOrAllAndStop() => Venue.Run(async v =>
    {
        var c = v.Controller;
        // Before any Select the controller targets a single screen, so the named game starts there
        // alone.
        await c.LaunchGameAsync("blind-test");
        Assert.Equal("Jeu lancé sur 1 écran(s)", v.Ui.Last);
        Assert.Equal("Jeu en cours : Blind test", c.StatusText());
        c.Select("all");
        // With no game named, every reachable screen gets the same game. The two screens that
        // cannot take one are listed after the count, each with its reason.
        await c.LaunchGameAsync();
        Assert.Equal("Jeu lancé sur 2 écran(s)\nSalle : hors ligne\nEntrée : abonnement impayé", v.Ui.Last);
        Assert.Equal(2, c.RunningGames().Count);
        // A random game is one game for the whole launch.
        Assert.Equal(Json.Str(c.Sessions[v.ScreenId("Terrasse")], "game"), Json.Str(c.Sessions[v.ScreenId("Bar")], "game"));
        await c.StopGamesAsync();
        Assert.Equal("Jeu arrêté sur 2 écran(s)", v.Ui.Last);
        // The launch's own events may still be on their way; the stop's follow them.
        await Venue.Until(() => c.Sessions.Count == 0);
        Assert.Equal(0, v.InState(s => s.GameSessions.Count));

        // Another remote stopped Bar's game before this one's stop arrives.
        c.Select(v.ScreenId("Bar"));
        await c.LaunchGameAsync();
        await Venue.Until(() => c.Sessions.Count == 1);
        // The backend ends Bar's session itself, so the later stop finds it already gone. The stop
        // still reports one screen and does not log out.
        v.InState(s => s.EndGame(v.ScreenId("Bar")));
        await c.StopGamesAsync();
        Assert.Equal("Jeu arrêté sur 1 écran(s)", v.Ui.Last);
        Assert.Empty(v.Ui.LoggedOuts);
    });

    [Fact]
    public void SlideshowSwitchTurnsOffThenBringsItBack() => Venue.Run(async v =>
    {
        var c = v.Controller;
        c.Select("all");
        // Both reachable screens are showing content, so the switch's plan is to turn them off.
        Assert.Equal("on", c.SlideshowPlan().SubKey);
        await c.ToggleSlideshowAsync();
        Assert.Equal("2 écran(s) éteint(s)", v.Ui.Last);
        // The backend state confirms that display_off was set on both reachable screens.
        Assert.Equal(2, v.InState(s => s.Screens.Count(x => Json.Bool(Json.Obj(x, "device_info"), "display_off"))));
        Assert.Equal(("all_off", 2), (c.SlideshowPlan().SubKey, c.SlideshowPlan().Count));

        c.Select(v.ScreenId("Bar"));
        // A game on Bar changes the plan to "games". Pressing the switch now stops the game and
        // brings every screen back rather than turning more off.
        await c.LaunchGameAsync();
        c.Select("all");
        Assert.Equal(("games", 1), (c.SlideshowPlan().SubKey, c.SlideshowPlan().Count));
        await c.ToggleSlideshowAsync();
        Assert.Equal("Diaporama relancé sur 2 écran(s)", v.Ui.Last);
        // Neither a game session nor a display_off flag is left on the backend.
        Assert.Equal(0, v.InState(s => s.GameSessions.Count + s.Screens.Count(x => Json.Bool(Json.Obj(x, "device_info"), "display_off"))));
        // The local plan returns to "on" only once the pushed updates arrive.
        await Venue.Until(() => c.SlideshowPlan().SubKey == "on");
    });

    [Fact]
    public void LoyaltyVisitShowsItsQrAndCancels() => Venue.Run(async v =>
    {
        var c = v.Controller;
        // Three decimals are refused before anything is sent: there is no toast and no visit on
        // the backend.
        await c.StartVisitAsync("12,345");
        Assert.Empty(v.Ui.Toasts);
        Assert.Empty(v.InState(s => s.Visits));

        // Keypad presses build "12,5", which the toast shows as 12,50 €.
        var amount = new[] { "1", "2", ",", "5" }.Aggregate("", Model.PressKey);
        await c.StartVisitAsync(amount);
        Assert.Equal("QR affiché pour 12,50 €", v.Ui.Last);
        Assert.Equal("Fidélité : QR de 12,50 € affiché", c.StatusText());
        var visit = c.WaitingVisit()!;
        Assert.Equal("qr", c.VisitPhase(visit).Phase);
        // The QR image is made after the visit starts, hence the wait. Bytes 1 to 3 hold the
        // letters of the PNG signature.
        await Venue.Until(() => c.QrImage(visit) != null);
        Assert.Equal("PNG"u8.ToArray(), c.QrImage(visit)![1..4]);
        // A real QR code of the visit's link, not the 8×8 blank that stood in for one.
        Assert.True(c.QrImage(visit)!.Length > 200);
        await c.CancelVisitAsync();
        Assert.Equal("Visite annulée.", v.Ui.Last);
        Assert.Null(c.WaitingVisit());
        // The cancellation is recorded on the backend, not only dropped locally.
        Assert.Equal("cancelled", v.InState(s => Json.Str(s.Visits.Values.Single(), "status")));
    });

    [Fact]
    public void VisitOutcomeIsToastedAndTheCreditCanBeUndone() => Venue.Run(async v =>
    {
        var c = v.Controller;
        await v.SettledAsync();
        await c.StartVisitAsync("12,99");
        var visit = Json.Str(c.WaitingVisit(), "ulid");
        // The backend reports a scan. The controller learns of it through a pushed event and stops
        // treating the visit as waiting.
        await v.Stub($"visits/{visit}/scan");
        await Venue.Until(() => v.Ui.Last == "Le client a scanné le QR.");
        Assert.Null(c.WaitingVisit());

        await v.Stub($"visits/{visit}/credit", new { first_name = "Léa" });
        // 12,99 € earns 12 points, whole euros only. The toast carries an Annuler action that
        // reverses the credit.
        await Venue.Until(() => v.Ui.Last == "Léa a gagné 12 point(s) · solde 12");
        var undo = v.Ui.Toasts[^1].Action!;
        Assert.Equal("Annuler", undo.Label);
        // Reloading the visits brings in the presentation started by the credit, and stopping it
        // removes it on the backend too.
        await c.LoadVisitsAsync();
        Assert.NotNull(c.CurrentPresentation());
        await c.StopPresentationAsync();
        Assert.Null(c.CurrentPresentation());
        Assert.Empty(v.InState(s => s.Presentations));

        // Running the toast's action cancels the credit and sets the balance back to 0.
        undo.Run();
        await Venue.Until(() => v.Ui.Last == "Crédit annulé.");
        Assert.Equal(0, v.InState(s => s.Balances["Léa"]));

        // A customer who opens the page and lets it expire, found by the next poll of the visits.
        await c.StartVisitAsync("5");
        visit = Json.Str(c.WaitingVisit(), "ulid");
        await v.Stub($"visits/{visit}/scan");
        await Venue.Until(() => v.Ui.Last == "Le client a scanné le QR.");
        // Moving the page deadline into the past makes the next visit load report that the
        // customer ran out of time.
        v.InState(s => s.Visits[visit!]["page_expires_at"] = DateTime.UtcNow.AddSeconds(-1).ToString("O"));
        await c.LoadVisitsAsync();
        await Venue.Until(() => v.Ui.Last == "Le client n'a pas terminé à temps.");
    });

    [Fact]
    public void GiftsArriveLiveAndAreHandledOrDeliveredByCode() => Venue.Run(async v =>
    {
        var c = v.Controller;
        // Gift requests arrive over the realtime link, so the test waits for the link before the
        // backend raises two requests.
        await Venue.Until(() => c.RealtimeConnected);
        await v.Stub("requests", new { reward = "Café offert", first_name = "Tom" });
        await v.Stub("requests", new { reward = "Dessert", first_name = "Ana" });
        await Venue.Until(() => v.Ui.Gifts.Count == 2);
        Assert.Equal(2, c.Pending);
        // Each handled request leaves the list, so index 0 is the next one each time, and the
        // pending count falls with it.
        await c.HandleRequestAsync(c.Requests[0], "deliver");
        Assert.Equal("Cadeau remis : Café offert", v.Ui.Last);
        await c.HandleRequestAsync(c.Requests[0], "refuse");
        Assert.Equal("Cadeau refusé : Dessert", v.Ui.Last);
        Assert.Equal((0, 0), (c.Requests.Count, c.Pending));
        Assert.Equal(["delivered", "refused"], v.InState(s => s.Requests.Select(r => Json.Str(r, "status")).ToList()));

        // The backend's reply carries the new gift's nine-digit code. Both the spaced form and the
        // plain form resolve to it, and the second delivery is refused as already done.
        var code = Json.Str(Json.Obj(await v.Stub("requests", new { reward = "Verre" }), "data"), "code");
        await c.DeliverCodeAsync(Model.FormatGiftCode(code));
        Assert.Equal("Cadeau remis : Verre", v.Ui.Last);
        await c.DeliverCodeAsync(code!);
        Assert.Equal("Ce cadeau a déjà été remis : Verre", v.Ui.Last);
        // A wrong length is caught locally with the nine-digit message. A well-formed but unknown
        // code gets the no-match reply.
        await c.DeliverCodeAsync("123 45");
        Assert.Equal("Un code cadeau compte 9 chiffres.", v.Ui.Last);
        await c.DeliverCodeAsync("000 000 000");
        Assert.Equal("Aucun cadeau ne correspond à ce code.", v.Ui.Last);
    });

    [Fact]
    public void OverridesForceAMediumOrAProgramAndStop() => Venue.Run(async v =>
    {
        var c = v.Controller;
        await c.LoadMediaAsync();
        // Forces a medium for 30 minutes on the one selected screen. The toast and the status line
        // end with the end time as UntilLabel formats it.
        await c.StartOverrideAsync("media", Json.Str(c.Media![0], "ulid"), 30);
        var until = c.UntilLabel(Json.Str(Json.Obj(c.Screens[0], "override"), "ends_at"));
        Assert.Equal("Diffusion forcée sur 1 écran(s) jusqu'à " + until, v.Ui.Last);
        Assert.Equal("Diffusion forcée : Affiche concert jusqu'à " + until, c.StatusText());
        Assert.Equal(("active", 1), (c.OverridePlan().SubKey, c.OverridePlan().Count));

        c.Select("all");
        // TonightMinutes sets the duration. As with games, the offline and unpaid screens are
        // listed after the count.
        await c.StartOverrideAsync("program", Json.Str(c.ProgramList[0], "ulid"), c.TonightMinutes());
        Assert.StartsWith("Diffusion forcée sur 2 écran(s)", v.Ui.Last);
        Assert.EndsWith("\nSalle : hors ligne\nEntrée : abonnement impayé", v.Ui.Last);
        Assert.Equal(2, c.ForcedTargets().Count);
        await c.StopOverridesAsync();
        Assert.Equal("Diffusion forcée arrêtée sur 2 écran(s)", v.Ui.Last);
        // Waits for the plan to go idle. By then the backend has cleared every screen's override.
        await Venue.Until(() => c.OverridePlan().SubKey == "idle");
        Assert.All(v.InState(s => s.Screens.ToList()), s => Assert.Null(s["override"]));
    });

    [Fact]
    public void LiveEventsUpdateScreensAndAccess() => Venue.Run(async v =>
    {
        var c = v.Controller;
        await Venue.Until(() => c.RealtimeConnected);
        // Each Stub call pushes a screen update. Once the event lands, the controller's mode
        // follows the new online and billing values.
        await v.Stub("screens/" + v.ScreenId("Terrasse"), new { online = false });
        await Venue.Until(() => c.ModeOf(c.Screen(v.ScreenId("Terrasse"))!) == "offline");
        await v.Stub("screens/" + v.ScreenId("Bar"), new { billing = new { status = "unpaid", display_allowed = false } });
        await Venue.Until(() => c.ModeOf(c.Screens[0]) == "unpaid");
        Assert.Equal("Abonnement impayé", c.StatusText());
        // An update for an unknown ulid adds that screen.
        await v.Stub("screens/NEWSCREEN", new { paired = true });
        await Venue.Until(() => c.Screen("NEWSCREEN") != null);

        // Losing write access logs out once with selection_lost and closes the realtime link.
        await v.Stub("access", new { access = "read_only" });
        await Venue.Until(() => v.Ui.LoggedOuts.Count > 0);
        Assert.Equal(["selection_lost"], v.Ui.LoggedOuts);
        Assert.False(c.RealtimeConnected);
    });

    [Fact]
    public void ExpiredSessionLogsOutOnce() => Venue.Run(async v =>
    {
        // Clearing the backend's logins invalidates the cookie. Three calls meet the expired
        // session, but the window is told to log out only once.
        v.InState(s => { s.Logins.Clear(); return 0; });
        await v.Controller.RefreshAllAsync();
        await v.Controller.RefreshAllAsync();
        await v.Controller.LaunchGameAsync();
        Assert.Equal(["expired"], v.Ui.LoggedOuts);
    });

    [Fact]
    public void ReadOnlyEstablishmentReadsButRefusesWritesBeforeSending() => Venue.Run(async v =>
    {
        var c = v.Controller;
        // Establishment 1 is read-only. Reads still load all four screens, while games and loyalty
        // are off.
        Assert.True(c.ReadOnly && !c.GamesEnabled && !c.LoyaltyEnabled);
        Assert.Equal(4, c.Screens.Count);
        await c.HandleRequestAsync(new JsonObject { ["ulid"] = "R" }, "deliver");
        // Sent, the stand-in's "establishment_read_only" would have logged out instead.
        Assert.Equal("Action non autorisée.", v.Ui.Last);
        Assert.Empty(v.Ui.LoggedOuts);
        // Called directly, the write reaches the backend and gets 403 with no error code.
        var refused = await Assert.ThrowsAsync<ApiException>(() => v.Api.DeleteAsync("game-sessions"));
        Assert.Equal((403, null), (refused.Status, refused.Code));
    }, establishment: 1);

    [Fact]
    public void NoServerGivesTheNetworkToastAndTheLiveLinkComesBack() => Venue.Run(async v =>
    {
        var c = v.Controller;
        await Venue.Until(() => c.RealtimeConnected);
        var state = v.State;
        // Stopping the backend drops the realtime link, and the next load's network failure
        // becomes the connection toast.
        await v.App.StopAsync();
        await Venue.Until(() => !c.RealtimeConnected);
        await c.LoadMediaAsync();
        Assert.Equal("Serveur injoignable. Vérifiez la connexion.", v.Ui.Last);

        // A new backend starts on the same address with the same state object. The controller
        // reconnects on its own and loads again.
        await using var back = Stub.Backend.Create(["--urls", v.Address.Replace("/api/", "")], state);
        await back.StartAsync();
        await Venue.Until(() => c.RealtimeConnected);
        await c.LoadMediaAsync();
        Assert.Equal(2, c.Media!.Count);
    });

    [Fact]
    public void ANewApiOnTheSameCookieFileIsStillSignedIn() => Venue.Run(async v =>
    {
        // A new Api reading the same cookie file is signed in, while one with a different file is
        // not.
        var me = await new Api(v.Address, v.Cookies).GetAsync("me");
        Assert.Equal("Le Comptoir", Json.Str(Json.Obj(me, "active_establishment"), "name"));
        var stranger = await Assert.ThrowsAsync<ApiException>(() =>
            new Api(v.Address, new CookieStore(Path.Combine(v.Folder, "other.json"))).GetAsync("me"));
        Assert.True(stranger.Unauthenticated);

        // The window signs out while an answer is on its way: held back by the stand-in's lock.
        Task late;
        // Holding the backend's Gate delays the reply to this request until the controller is
        // disposed and the Api has forgotten its session.
        lock (v.State.Gate)
        {
            late = v.Api.GetAsync("me");
            v.Controller.Dispose();
            v.Api.Forget();
        }
        await late;
        // The late reply does not bring the sign-in back: a fresh Api on the cookie file is
        // unauthenticated.
        var after = await Assert.ThrowsAsync<ApiException>(() => new Api(v.Address, v.Cookies).GetAsync("me"));
        Assert.True(after.Unauthenticated);
    });
}
