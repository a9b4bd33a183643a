/*
 * Keeps a local copy of one establishment's screens, game sessions, loyalty visits, presentations,
 * pending reward requests and programs, and sends operator commands back through Api. StartAsync
 * must run first with the account profile. After that, TickAsync is called every TickSeconds and
 * uses the elapsed counters to decide which polls are due, while realtime events patch the same
 * collections in between. RefreshAllAsync, LoadVisitsAsync and LoadRequestsAsync join a load that
 * is already running instead of starting a second one. The per-screen versions map is bumped by
 * Mark whenever an event or a local command changes a screen, so a poll that started earlier skips
 * those screens instead of writing back older data. UI updates go through IWidgetUi.Changed, and
 * API failures go through Report.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace ElvaVik.Core;

/// <summary>
/// Disposal sets stopped. After that, ticks do nothing, in-flight loads discard their responses,
/// and OnEvent ignores events.
/// </summary>
public sealed class Controller : IDisposable
{
    private Api api;

    /// <summary>
    /// Holds the persisted screen selection: a screen ulid, "all", or null. Selection reads it, and
    /// FixSelection and Select write and save it.
    /// </summary>
    private WidgetSettings settings;

    private IWidgetUi ui;

    /// <summary>
    /// Profile passed to StartAsync. ReadOnly, the feature flags, Owner and TimeZoneName are all
    /// derived from it, and TickAsync does nothing while it is null.
    /// </summary>
    public JsonObject? Me { get; private set; }
    /// <summary>
    /// Each refresh replaces the list, but events and commands also edit the screen objects inside
    /// it in place. That is why RefreshAllCoreAsync can keep an edited object instead of the fresh
    /// copy.
    /// </summary>
    public List<JsonObject> Screens { get; private set; } = new List<JsonObject>();
    /// <summary>
    /// Keyed by screen ulid. Holds the current non-ended game session of that screen.
    /// </summary>
    public Dictionary<string, JsonObject> Sessions { get; } = new Dictionary<string, JsonObject>();
    public Dictionary<string, JsonObject> Presentations { get; } = new Dictionary<string, JsonObject>();
    public Dictionary<string, JsonObject> Visits { get; } = new Dictionary<string, JsonObject>();
    /// <summary>
    /// Maps program ulid to name, using an empty string when the name is missing. This class only
    /// adds or overwrites entries, so the names of programs that have gone stay available to
    /// StatusText.
    /// </summary>
    public Dictionary<string, string> Programs { get; } = new Dictionary<string, string>();
    /// <summary>
    /// Programs whose items_count is above zero. A program with no items_count is kept.
    /// </summary>
    public List<JsonObject> ProgramList { get; private set; } = new List<JsonObject>();
    /// <summary>
    /// Stays null until LoadMediaAsync succeeds, and keeps its previous value when a later load
    /// fails.
    /// </summary>
    public List<JsonObject>? Media { get; private set; }
    /// <summary>
    /// Keyed by visit ulid. A null value means the PNG download is still running, which stops
    /// LoadQrAsync from starting a second download for the same visit.
    /// </summary>
    public Dictionary<string, byte[]?> QrImages { get; } = new Dictionary<string, byte[]?>();
    /// <summary>
    /// Filled only during the first refresh, and only when games are enabled.
    /// </summary>
    public List<JsonObject>? Games { get; private set; } = new List<JsonObject>();
    public List<JsonObject> Requests { get; private set; } = new List<JsonObject>();
    /// <summary>
    /// Uses the server's meta.pending when present, so it can be larger than Requests.Count. Local
    /// handling and events adjust it without letting it go below zero.
    /// </summary>
    public int Pending { get; private set; }
    /// <summary>
    /// True while a Run command executes. A second command started meanwhile is dropped, not
    /// queued.
    /// </summary>
    public bool Busy { get; private set; }
    public bool RealtimeConnected => realtime?.Connected ?? false;

    /// <summary>
    /// True when the profile still needs an establishment to be chosen, or when the active
    /// establishment's access is read_only. It turns off games and loyalty and makes the target
    /// lists empty.
    /// </summary>
    public bool ReadOnly => Json.Bool(Me, "selection_required") || Json.Str(Json.Obj(Me, "active_establishment"), "access") == "read_only";

    /// <summary>
    /// A missing games flag counts as enabled. For example, features {} gives true unless the
    /// establishment is read-only.
    /// </summary>
    public bool GamesEnabled => !ReadOnly && (Json.BoolOrNull(Json.Obj(Me, "features"), "games") ?? true);

    public bool LoyaltyEnabled => !ReadOnly && (Json.BoolOrNull(Json.Obj(Me, "features"), "loyalty") ?? true);

    public bool Owner => Json.Str(Json.Obj(Me, "user"), "role") == "owner";

    public string? Selection => settings.Screen;

    /// <summary>
    /// TickAsync adds this many seconds to every counter on each call, so its thresholds match wall
    /// time only when it is called this often.
    /// </summary>
    public const int TickSeconds = 5;

    /// <summary>
    /// Injectable clock, UTC by default. It is used for override activity, visit phases, optimistic
    /// display state and undo deadlines.
    /// </summary>
    private readonly Func<DateTime> now;

    /// <summary>
    /// Maps screen ulid to the display state just requested and the time the command was sent.
    /// Model.DisplayOffOf receives it, so a display command can show before the screen reports the
    /// change.
    /// </summary>
    private readonly Dictionary<string, (bool On, DateTime At)> optimistic = new Dictionary<string, (bool On, DateTime At)>();

    /// <summary>
    /// Seconds since each kind of load last started. Each load resets its own counter at the start.
    /// "programs" is reset only when programs are actually fetched inside a refresh.
    /// </summary>
    private readonly Dictionary<string, int> elapsed = new Dictionary<string, int>
    {
        ["all"] = 0,
        ["requests"] = 0,
        ["programs"] = 0,
        ["visits"] = 0
    };

    /// <summary>
    /// Change counter per (kind, screen ulid), bumped by Mark. Loads take a copy before their
    /// request and skip any screen whose counter moved while the request was in flight.
    /// </summary>
    private readonly Dictionary<(string Kind, string Screen), int> versions = new Dictionary<(string, string), int>();

    /// <summary>
    /// Task of the running full refresh, returned to callers who ask for a refresh while it runs.
    /// </summary>
    private Task? refreshing;

    /// <summary>
    /// Set by a forced refresh request that arrives during a running refresh. The running loop then
    /// makes one more pass.
    /// </summary>
    private bool refreshAgain;

    private Task? visitsLoading;

    /// <summary>
    /// Request loads have no repeat flag. A caller that arrives during a load simply gets the
    /// running task.
    /// </summary>
    private Task? requestsLoading;

    private bool visitsAgain;

    /// <summary>
    /// Prevents overlapping TickAsync calls while a slow load is being awaited. A tick that arrives
    /// meanwhile is dropped, and its seconds are not counted.
    /// </summary>
    private bool ticking;

    /// <summary>
    /// Bumped by reward events and by HandleRequestAsync. A requests poll whose response arrives
    /// after a bump is thrown away, because it may list a request that has already been handled.
    /// </summary>
    private int requestsVersion;

    /// <summary>
    /// Null until the first successful requests load. After that it holds every request ulid
    /// already announced through ui.Gift. It only grows, so a request that disappears and comes
    /// back is not announced again.
    /// </summary>
    private HashSet<string>? seenRequests;

    private Realtime? realtime;

    private bool stopped;

    /// <summary>
    /// Keys of the form visit ulid, colon, status that have already produced a toast. The same
    /// outcome can come from both a poll and an event but is shown only once.
    /// </summary>
    private readonly HashSet<string> noticed = new HashSet<string>();

    public Controller(Api api, WidgetSettings settings, IWidgetUi ui, Func<DateTime>? clock = null)
    {
        this.api = api;
        this.settings = settings;
        this.ui = ui;
        now = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// The first refresh loads games, programs and requests, which later refreshes skip. The
    /// realtime connection starts only after that refresh has finished, and only if the profile has
    /// a realtime key, a host and an account ulid.
    /// </summary>
    public async Task StartAsync(JsonObject me)
    {
        Me = me;
        // Passes the read-only state to Api before any request is made.
        api.ReadOnly = ReadOnly;
        // When an establishment still has to be chosen, only the UI is notified. Nothing is loaded
        // and realtime is not started.
        if (Json.Bool(me, "selection_required"))
        {
            ui.Changed();
            return;
        }
        await RefreshAllAsync(first: true);
        JsonObject? config = Json.Obj(me, "realtime");
        string? account = Json.Str(Json.Obj(me, "account"), "ulid");
        if (config != null && Json.Str(config, "key") != null && Json.Str(config, "host") != null && account != null)
        {
            realtime = new Realtime(api, config, account, OnEvent, OnRealtime, Json.Str(Json.Obj(me, "active_establishment"), "realtime_epoch"));
            realtime.Start();
        }
    }

    public void Dispose()
    {
        stopped = true;
        realtime?.Dispose();
        realtime = null;
    }

    /// <summary>
    /// Full refreshes run every 10 seconds while realtime is down and every 60 seconds while it is
    /// connected. Visits load every 5 seconds while any visit or presentation is known, otherwise
    /// every 10. Requests load every 15 seconds. For example, without realtime, the counter for
    /// "all" goes 5, then 10, so every second tick refreshes.
    /// </summary>
    public async Task TickAsync()
    {
        if (stopped || Me == null || ticking)
        {
            return;
        }
        ticking = true;
        try
        {
            // The keys are copied first, so the dictionary is not enumerated while its values are
            // being written.
            foreach (string key in elapsed.Keys.ToList())
            {
                elapsed[key] += TickSeconds;
            }
            // The loads are awaited one after another. A refresh also loads visits and resets that
            // counter, so the visits check below usually finds it back at zero.
            if (elapsed["all"] >= (RealtimeConnected ? 60 : 10))
            {
                await RefreshAllAsync();
            }
            if (LoyaltyEnabled && elapsed["visits"] >= ((Visits.Count > 0 || Presentations.Count > 0) ? 5 : 10))
            {
                await LoadVisitsAsync();
            }
            if (LoyaltyEnabled && elapsed["requests"] >= 15)
            {
                await LoadRequestsAsync();
            }
            if (!stopped)
            {
                ui.Changed();
            }
        }
        finally
        {
            ticking = false;
        }
    }

    /// <summary>
    /// On connect or reconnect, forces a refresh and a visits reload, and starts a requests load,
    /// to catch up on changes made while no events arrived. Guard reports their API failures
    /// quietly.
    /// </summary>
    private void OnRealtime(bool connected)
    {
        if (connected)
        {
            Guard(RefreshAllAsync(force: true));
            if (LoyaltyEnabled)
            {
                Guard(LoadVisitsAsync(force: true));
                Guard(LoadRequestsAsync());
            }
        }
        ui.Changed();
    }

    /// <summary>
    /// Sorts API failures into three outcomes. Some are ignored, some end the session, and the rest
    /// become a toast unless quiet is set. A 404 reaching this method stops the controller as a
    /// lost selection. Commands for which 404 means "already gone" therefore catch it before it
    /// gets here.
    /// </summary>
    private bool Report(ApiException error, bool quiet = false)
    {
        // establishment_changed and any failure after stopping are ignored without a message.
        if (stopped || error.Code == "establishment_changed")
        {
            return true;
        }
        if (error.Status == 404 || error.Code == "establishment_read_only" || error.Code == "establishment_selection_required")
        {
            stopped = true;
            ui.LoggedOut("selection_lost");
            return true;
        }
        // Authentication failures log out as expired. The stopped check makes sure several failing
        // requests call LoggedOut only once.
        if (error.Unauthenticated || error.Status == 419 || error.Code == "account_closed" || error.Code == "tenant_required")
        {
            if (!stopped)
            {
                ui.LoggedOut("expired");
            }
            stopped = true;
        }
        else if (!quiet)
        {
            string message;
            if (error.Status >= 500)
            {
                message = Strings.T("toast.server");
            }
            else if (error.Status == 0)
            {
                message = Strings.T("toast.network");
            }
            else if (error.Status == 429)
            {
                // A 429 without a Retry-After value tells the user to wait 60 seconds.
                message = Strings.T("toast.rate_limit", ("seconds", error.RetryAfter ?? 60));
            }
            else if (error.Status == 403 && error.Code == null)
            {
                message = Strings.T("toast.forbidden");
            }
            else
            {
                message = error.Message;
            }
            ui.Toast(message, null, 5);
        }
        return true;
    }

    /// <summary>
    /// Wraps loads that are started without being awaited. ApiException is reported quietly, and
    /// any other exception stays on the returned task.
    /// </summary>
    private async Task Guard(Task task)
    {
        try
        {
            await task;
        }
        catch (ApiException err)
        {
            Report(err, quiet: true);
        }
    }

    /// <summary>
    /// Joins a running refresh by returning its task. A forced call during that refresh asks for
    /// one more pass. A non-forced call adds nothing, and a later call's first flag is ignored. For
    /// example, a realtime reconnect during a tick refresh sets refreshAgain, and the same task
    /// runs a second pass before it completes.
    /// </summary>
    public Task RefreshAllAsync(bool first = false, bool force = false)
    {
        Task? task = refreshing;
        if (task != null && !task.IsCompleted)
        {
            refreshAgain |= force;
            return refreshing!;
        }
        refreshing = (task = RefreshAllQueuedAsync(first));
        return task;
    }

    /// <summary>
    /// Only the initial pass can be the first load. Repeat passes clear the flag, so they do not
    /// fetch games or requests again.
    /// </summary>
    private async Task RefreshAllQueuedAsync(bool first)
    {
        do
        {
            refreshAgain = false;
            await RefreshAllCoreAsync(first);
            first = false;
        }
        while (refreshAgain && !stopped);
    }

    private async Task RefreshAllCoreAsync(bool first)
    {
        // Resets the counter when the refresh starts, not when it ends, so the next automatic
        // refresh is measured from now.
        elapsed["all"] = 0;
        // Copy of the change counters taken before any request, for ChangedSince.
        Dictionary<(string, string), int> before = new Dictionary<(string, string), int>(versions);
        try
        {
            JsonNode json = await api.GetAsync("screens");
            if (stopped)
            {
                return;
            }
            Dictionary<string, JsonObject> existing = Screens.ToDictionary((JsonObject s) => Json.Str(s, "ulid")!);
            // Keeps the local object for a screen that an event changed while this request was in
            // flight. For example, if screen.status for screen A arrives mid-request, versions
            // goes from 0 to 1 while before still holds 0, so A keeps its patched object. Every
            // other screen takes the server's object.
            Screens = Json.Objects(Json.Arr(json, "data")).Select((JsonObject s) => (ChangedSince(before, "screens", Json.Str(s, "ulid")!) && existing.TryGetValue(Json.Str(s, "ulid")!, out var kept)) ? kept : s).ToList();
            // Runs after the list is replaced, so the selection is checked against the current
            // screens.
            FixSelection();
            if (GamesEnabled)
            {
                JsonNode sessions = await api.GetAsync("game-sessions?active=1");
                if (stopped)
                {
                    return;
                }
                // Ended sessions are left out, so a screen whose only session has ended is treated
                // as having none.
                Dictionary<string, JsonObject> active = Json.Objects(Json.Arr(sessions, "data")).Where((JsonObject s) => Json.Str(s, "status") != "ended").ToDictionary((JsonObject s) => Json.Str(s, "screen")!);
                // The union covers screens that gained a session and screens whose session
                // disappeared. The second kind is removed unless it changed locally since the copy
                // was taken.
                foreach (string id in active.Keys.Union(Sessions.Keys).ToList())
                {
                    if (ChangedSince(before, "sessions", id))
                    {
                        continue;
                    }
                    if (active.TryGetValue(id, out var session))
                    {
                        Sessions[id] = session;
                    }
                    else
                    {
                        Sessions.Remove(id);
                    }
                }
                if (first)
                {
                    Games = Json.Objects(Json.Arr(await api.GetAsync("games"), "data")).ToList();
                }
            }
            // Programs are fetched on the first load and then once the tick-driven counter reaches
            // 300 seconds. In between, refreshes leave them alone.
            if (first || elapsed["programs"] >= 300)
            {
                elapsed["programs"] = 0;
                List<JsonObject> programs = Json.Objects(Json.Arr(await api.GetAsync("programs"), "data")).ToList();
                foreach (JsonObject program in programs)
                {
                    string? id = Json.Str(program, "ulid");
                    if (id != null)
                    {
                        Programs[id] = Json.Str(program, "name") ?? "";
                    }
                }
                // A missing items_count counts as 1, so such a program stays selectable.
                ProgramList = programs.Where((JsonObject p) => (Json.Int(p, "items_count") ?? 1) > 0).ToList();
            }
            if (LoyaltyEnabled)
            {
                // Visits are reloaded with every refresh. Requests are fetched here only on the
                // first load; after that, ticks and events keep them current.
                await LoadVisitsAsync();
                if (first)
                {
                    await LoadRequestsAsync();
                }
            }
        }
        catch (ApiException err)
        {
            // Quiet, so no toast appears. Logout and selection-loss handling in Report still
            // apply.
            Report(err, quiet: true);
        }
        // The UI is notified after a failed refresh too, unless the controller has stopped.
        if (!stopped)
        {
            ui.Changed();
        }
    }

    /// <summary>
    /// Unlike the polls, a failure here is reported with a toast. The UI is notified whether the
    /// load succeeded or not.
    /// </summary>
    public async Task LoadMediaAsync()
    {
        try
        {
            Media = Json.Objects(Json.Arr(await api.GetAsync("media?status=ready&per_page=100"), "data")).ToList();
        }
        catch (ApiException err)
        {
            Report(err);
        }
        ui.Changed();
    }

    /// <summary>
    /// Records a local change for one screen so that loads in flight skip it. A null screen is
    /// ignored. For example, two Marks on ("visits", S) take the counter from 0 to 2.
    /// </summary>
    private void Mark(string kind, string? screen)
    {
        if (screen != null)
        {
            versions[(kind, screen)] = versions.GetValueOrDefault((kind, screen)) + 1;
        }
    }

    /// <summary>
    /// A missing entry counts as 0 on both sides, so a screen that was never marked does not count
    /// as changed.
    /// </summary>
    private bool ChangedSince(Dictionary<(string Kind, string Screen), int> before, string kind, string screen)
    {
        return before.GetValueOrDefault((kind, screen)) != versions.GetValueOrDefault((kind, screen));
    }

    /// <summary>
    /// Same joining rules as RefreshAllAsync. A forced call during a running load makes the loop do
    /// one more pass.
    /// </summary>
    public Task LoadVisitsAsync(bool force = false)
    {
        Task? task = visitsLoading;
        if (task != null && !task.IsCompleted)
        {
            visitsAgain |= force;
            return visitsLoading!;
        }
        visitsLoading = (task = LoadVisitsCoreAsync());
        return task;
    }

    /// <summary>
    /// Each pass resets the counter and takes a fresh copy of the change counters before its
    /// request.
    /// </summary>
    private async Task LoadVisitsCoreAsync()
    {
        do
        {
            visitsAgain = false;
            elapsed["visits"] = 0;
            Dictionary<(string, string), int> before = new Dictionary<(string, string), int>(versions);

            JsonNode json;
            Dictionary<string, JsonObject> entries;

            try
            {
                json = await api.GetAsync("loyalty/status");
                if (stopped)
                {
                    // break leaves the loop, so no repeat pass runs after stopping.
                    break;
                }
                entries = Json.Objects(Json.Arr(json, "data")).ToDictionary((JsonObject s) => Json.Str(s, "screen")!);
                // The union also visits screens that are missing from the response. Their entry is
                // null, so their presentation is removed and their visit forgotten, unless they
                // changed locally.
                foreach (string id in entries.Keys.Union(Visits.Keys).ToList())
                {
                    if (ChangedSince(before, "visits", id))
                    {
                        continue;
                    }
                    JsonObject? entry = entries.GetValueOrDefault(id);
                    JsonObject? presentation = Json.Obj(entry, "presentation");
                    if (presentation != null)
                    {
                        Presentations[id] = presentation;
                    }
                    else
                    {
                        Presentations.Remove(id);
                    }
                    JsonObject? visit = Json.Obj(entry, "visit");
                    Visits.TryGetValue(id, out JsonObject? old);
                    string? status = null;
                    bool closed = false;
                    // A known visit has ended when the response shows no visit or a different one.
                    // If last_visit is that same ulid, its status tells how the visit ended.
                    if (old != null && (visit == null || Json.Str(visit, "ulid") != Json.Str(old, "ulid")))
                    {
                        JsonObject? last = Json.Obj(entry, "last_visit");
                        if (last != null && Json.Str(last, "ulid") == Json.Str(old, "ulid"))
                        {
                            status = Json.Str(last, "status");
                            closed = status != null;
                        }
                    }
                    // Waiting and credited outcomes give no notice here. The credit toast comes
                    // from Credited when the loyalty.credited event arrives.
                    if (closed && status != "waiting" && status != "credited")
                    {
                        VisitNotice(Json.Str(old, "ulid") ?? "", status!);
                    }
                    // Only waiting visits are kept. Any other state drops the screen's visit
                    // together with its QR image.
                    if (visit != null && Json.Str(visit, "status") == "waiting")
                    {
                        Visits[id] = visit;
                        // Starts the QR download. It returns at once when an image or a running
                        // download is already recorded for that visit.
                        LoadQrAsync(visit);
                    }
                    else
                    {
                        ForgetVisit(id);
                    }
                }
                ui.Changed();
            }
            catch (ApiException err)
            {
                Report(err, quiet: true);
                // A failed pass ends the loop, even if a forced repeat was requested during it.
                break;
            }
        }
        while (visitsAgain && !stopped);
    }

    /// <summary>
    /// Removes a screen's visit and its cached QR image together, so images do not outlive their
    /// visits.
    /// </summary>
    private void ForgetVisit(string screen)
    {
        if (Visits.Remove(screen, out var visit))
        {
            string? ulid = Json.Str(visit, "ulid");
            if (ulid != null)
            {
                QrImages.Remove(ulid);
            }
        }
    }

    /// <summary>
    /// The null placeholder is set before the await so a second call for the same visit stops
    /// early. The downloaded image is stored only if the visit is still listed and the controller
    /// is running. A failed download removes the placeholder so a later load can try again.
    /// </summary>
    public async Task LoadQrAsync(JsonObject visit)
    {
        string? ulid = Json.Str(visit, "ulid");
        string? path = Json.Str(Json.Obj(visit, "qr"), "png_path");
        if (ulid == null || path == null || QrImages.ContainsKey(ulid))
        {
            return;
        }
        QrImages[ulid] = null;
        try
        {
            byte[] image = await api.GetBytesAsync(path);
            if (stopped || !Visits.Values.Any((JsonObject v) => Json.Str(v, "ulid") == ulid))
            {
                return;
            }
            QrImages[ulid] = image;
            ui.Changed();
        }
        catch (ApiException)
        {
            QrImages.Remove(ulid);
        }
    }

    /// <summary>
    /// Returns null both when no download was started and while one is still running.
    /// </summary>
    public byte[]? QrImage(JsonObject? visit)
    {
        string? ulid = Json.Str(visit, "ulid");
        if (ulid == null || !QrImages.TryGetValue(ulid, out var value))
        {
            return null;
        }
        return value;
    }

    public Model.VisitPhase VisitPhase(JsonObject visit)
    {
        return Model.VisitPhaseOf(visit, now());
    }

    /// <summary>
    /// The same visit and status pair toasts at most once, for example "V1:opened". Statuses other
    /// than the three listed are recorded but show nothing.
    /// </summary>
    private void VisitNotice(string visit, string status)
    {
        if (noticed.Add(visit + ":" + status))
        {
            switch (status)
            {
                case "opened":
                    ui.Toast(Strings.T("toast.qr_opened"));
                    break;
                case "not_scanned":
                    ui.Toast(Strings.T("toast.qr_not_scanned"), null, 8);
                    break;
                case "expired":
                    ui.Toast(Strings.T("toast.qr_expired"));
                    break;
            }
        }
    }

    /// <summary>
    /// Model.GiftCodeDigits normalises the typed code, and a null result means the code is invalid.
    /// The code is then looked up on the server: a 404 means the code is unknown, and other errors
    /// show their message without going through Report. A pending request is delivered. Any other
    /// status shows a text key built from that status, or the unknown key when the status is
    /// missing.
    /// </summary>
    public async Task DeliverCodeAsync(string code)
    {
        string? key = Model.GiftCodeDigits(code);
        if (key == null)
        {
            ui.Toast(Strings.T("gifts.code_invalid"));
            return;
        }
        JsonObject? request;
        try
        {
            request = Json.Obj(await api.GetAsync("loyalty/requests/code/" + key), "data");
        }
        catch (ApiException error)
        {
            ui.Toast((error.Status == 404) ? Strings.T("gifts.code_unknown") : error.Message);
            return;
        }
        if (request != null)
        {
            if (Json.Str(request, "status") != "pending")
            {
                ui.Toast(Strings.T("gifts.code_status_" + (Json.Str(request, "status") ?? "unknown"), ("gift", Json.Str(Json.Obj(request, "reward"), "name") ?? "")));
            }
            else
            {
                await HandleRequestAsync(request, "deliver");
            }
        }
    }

    public Task LoadRequestsAsync()
    {
        Task? task = requestsLoading;
        if (task != null && !task.IsCompleted)
        {
            return requestsLoading!;
        }
        return requestsLoading = LoadRequestsCoreAsync();
    }

    /// <summary>
    /// The revision is captured before the request. If reward events or a handled request bump it
    /// meanwhile, the response is discarded and the counter is set to 15. The next tick then raises
    /// it to 20, which is past the 15-second threshold, so the load runs again.
    /// </summary>
    private async Task LoadRequestsCoreAsync()
    {
        elapsed["requests"] = 0;
        int revision = requestsVersion;
        JsonNode json;
        List<JsonObject> requests;
        try
        {
            json = await api.GetAsync("loyalty/requests?status=pending");
            if (stopped)
            {
                return;
            }
            // Returning here skips the ui.Changed call at the end, because nothing was applied.
            if (revision != requestsVersion)
            {
                elapsed["requests"] = 15;
                return;
            }
            requests = Json.Objects(Json.Arr(json, "data")).ToList();
            // The new seen set is the current ulids plus every ulid seen before.
            HashSet<string>? known = seenRequests;
            HashSet<string> next = new HashSet<string>();
            foreach (string? ulid in from r in requests
                                     select Json.Str(r, "ulid"))
            {
                next.Add(ulid!);
            }
            // On the first successful load, known is null. That load only fills the seen set and
            // announces nothing, so requests that existed at startup do not pop up.
            if (known != null)
            {
                foreach (string ulid in known)
                {
                    next.Add(ulid);
                }
            }
            seenRequests = next;
            Requests = requests;
            int? pending = Json.Int(Json.Obj(json, "meta"), "pending");
            Pending = pending ?? requests.Count;
            if (known != null)
            {
                foreach (JsonObject item in requests.Where((JsonObject r) => !known.Contains(Json.Str(r, "ulid")!)))
                {
                    ui.Gift(item);
                }
            }
        }
        catch (ApiException err)
        {
            Report(err, quiet: true);
        }
        ui.Changed();
    }

    /// <summary>
    /// Linear search by ulid. Returns the first match, or null.
    /// </summary>
    public JsonObject? Screen(string ulid)
    {
        return Screens.FirstOrDefault((JsonObject s) => Json.Str(s, "ulid") == ulid);
    }

    /// <summary>
    /// First marks the affected screen for its kind, so polls already in flight will not overwrite
    /// the change, and then applies the event to local state. Names not listed below only cause a
    /// UI update.
    /// </summary>
    public void OnEvent(string name, JsonObject data)
    {
        if (stopped)
        {
            return;
        }
        // Losing access to the establishment logs out and disposes right away. The stopped flag
        // then blocks any further events.
        if (name == "establishment.access_changed")
        {
            ui.LoggedOut("selection_lost");
            Dispose();
            return;
        }
        if (name == "screen.status" || name == "billing.updated" || name == "override.changed")
        {
            Mark("screens", Json.Str(data, "screen"));
        }
        else if (name == "game.session")
        {
            Mark("sessions", Json.Str(Json.Obj(data, "session"), "screen"));
        }
        else if (name == "loyalty.credited" || name == "loyalty.visit")
        {
            Mark("visits", Json.Str(data, "screen"));
        }
        else if (name == "loyalty.reward_requested" || name == "loyalty.reward_handled")
        {
            // Reward events are not tied to a screen, so they bump the single requests revision
            // instead.
            requestsVersion++;
        }
        switch (name)
        {
            case "screen.status":
                {
                    JsonObject? screen = Screen(Json.Str(data, "screen")!);
                    if (screen != null)
                    {
                        // online keeps its previous value when the event leaves it out.
                        // last_seen_at and now_playing are replaced, and become null when absent.
                        screen["online"] = Json.BoolOrNull(data, "online") ?? Json.Bool(screen, "online");
                        // Event nodes are cloned because a System.Text.Json node can belong to
                        // only one parent. Attaching the event's own node here would throw.
                        screen["last_seen_at"] = data["last_seen_at"]?.DeepClone();
                        screen["now_playing"] = data["now_playing"]?.DeepClone();
                        bool? displayOff = Json.BoolOrNull(data, "display_off");
                        if (displayOff.HasValue)
                        {
                            // device_info is created if it is missing or is not an object, so
                            // display_off can be written into it.
                            if (screen["device_info"] is not JsonObject)
                            {
                                screen["device_info"] = new JsonObject();
                            }
                            screen["device_info"]!["display_off"] = displayOff.Value;
                        }
                    }
                    break;
                }
            case "game.session":
                {
                    JsonObject? session = Json.Obj(data, "session");
                    if (session == null)
                    {
                        break;
                    }
                    string? screenId = Json.Str(session, "screen");
                    if (screenId == null)
                    {
                        break;
                    }
                    // An ended session is removed only if it is the one currently stored. A late
                    // end event for an older session therefore leaves a newer session in place.
                    if (Json.Str(session, "status") == "ended")
                    {
                        if (Sessions.TryGetValue(screenId, out var current) && Json.Str(current, "ulid") == Json.Str(session, "ulid"))
                        {
                            Sessions.Remove(screenId);
                        }
                    }
                    else
                    {
                        Sessions[screenId] = (JsonObject)session.DeepClone();
                    }
                    break;
                }
            case "loyalty.credited":
                {
                    string? screenId = Json.Str(data, "screen");
                    if (screenId != null)
                    {
                        // A credit clears the screen's waiting visit whatever its ulid, then shows
                        // the credit toast.
                        ForgetVisit(screenId);
                    }
                    Credited(data);
                    break;
                }
            case "loyalty.visit":
                {
                    string? screenId = Json.Str(data, "screen");
                    if (screenId == null)
                    {
                        break;
                    }
                    // The visit is forgotten only if the event is about the visit currently
                    // stored. The outcome notice is shown in either case.
                    if (Visits.TryGetValue(screenId, out var visit) && Json.Str(visit, "ulid") == Json.Str(data, "visit"))
                    {
                        ForgetVisit(screenId);
                    }
                    VisitNotice(Json.Str(data, "visit") ?? "", Json.Str(data, "status") ?? "");
                    break;
                }
            case "loyalty.reward_requested":
                {
                    JsonObject? request = Json.Obj(data, "request");
                    // Only pending requests that are not already listed are added. Adding the ulid
                    // to seenRequests stops the next poll from announcing the same request again.
                    if (request != null && Json.Str(request, "status") == "pending" && Requests.All((JsonObject r) => Json.Str(r, "ulid") != Json.Str(request, "ulid")))
                    {
                        JsonObject copy = (JsonObject)request.DeepClone();
                        Requests.Add(copy);
                        Pending++;
                        seenRequests?.Add(Json.Str(copy, "ulid")!);
                        ui.Gift(copy);
                    }
                    break;
                }
            case "loyalty.reward_handled":
                {
                    string? handled = Json.Str(Json.Obj(data, "request"), "ulid");
                    if (handled == null)
                    {
                        break;
                    }
                    int count = Requests.Count;
                    // Pending drops by the number of entries actually removed, and never below
                    // zero. For example, Pending 3 with one match gives 2; with no match it stays
                    // 3.
                    Requests = Requests.Where((JsonObject r) => Json.Str(r, "ulid") != handled).ToList();
                    Pending = Math.Max(0, Pending - (count - Requests.Count));
                    break;
                }
            case "billing.updated":
                {
                    JsonObject? screen = Screen(Json.Str(data, "screen")!);
                    if (screen != null)
                    {
                        screen["billing"] = data["billing"]?.DeepClone();
                    }
                    break;
                }
            case "override.changed":
                {
                    JsonObject? screen = Screen(Json.Str(data, "screen")!);
                    if (screen != null)
                    {
                        screen["override"] = data["override"]?.DeepClone();
                    }
                    break;
                }
            case "screen.paired":
                // Pairing changes the set of screens, so the whole state is reloaded instead of
                // patched.
                Guard(RefreshAllAsync());
                break;
        }
        ui.Changed();
    }

    /// <summary>
    /// Shows points added, the customer's first name (or the unknown-customer text) and the new
    /// balance. Owners also get an Undo action when the event names a visit and undo_until parses
    /// to a time still in the future. The toast then stays up for 12 seconds instead of 6.
    /// </summary>
    private void Credited(JsonObject data)
    {
        int points = Json.Int(data, "points_added") ?? 0;
        string text = Strings.T("toast.credited", ("count", points), ("name", Json.Str(data, "first_name") ?? Strings.T("customer.unknown")), ("balance", Json.Int(data, "balance") ?? 0));
        ToastAction? action = null;
        if (Owner)
        {
            string? visit = Json.Str(data, "visit");
            // undo_until is parsed as universal time so it can be compared with the UTC clock.
            if (visit != null && DateTime.TryParse(Json.Str(data, "undo_until"), null, DateTimeStyles.AdjustToUniversal, out var result) && result > now())
            {
                action = new ToastAction(Strings.T("toast.undo"), delegate
                {
                    UndoCreditAsync(visit);
                });
            }
        }
        ui.Toast(text, action, (action == null) ? 6 : 12);
    }

    /// <summary>
    /// "all" is kept only while there are at least two screens. Otherwise a null or unknown
    /// selection becomes the first screen, or null when there are none, and is saved. For example,
    /// "all" with a single screen becomes that screen's ulid.
    /// </summary>
    private void FixSelection()
    {
        List<string> list = (from s in Screens
                             select Json.Str(s, "ulid")).ToList();
        if (settings.Screen != "all" || list.Count <= 1)
        {
            if (settings.Screen == null || !list.Contains(settings.Screen))
            {
                settings.Screen = list.FirstOrDefault();
                settings.Save();
            }
        }
    }

    /// <summary>
    /// Stores the value without checking it. The next refresh corrects it through FixSelection if
    /// it does not match a screen.
    /// </summary>
    public void Select(string? value)
    {
        settings.Screen = value;
        settings.Save();
        ui.Changed();
    }

    /// <summary>
    /// Returns a copy of all screens for "all". Otherwise it returns the selected screen alone, or
    /// an empty list when the selection matches no screen.
    /// </summary>
    public List<JsonObject> Targets()
    {
        if (Selection == "all")
        {
            return Screens.ToList();
        }
        JsonObject? screen = Screen(Selection!);
        if (screen == null)
        {
            return new List<JsonObject>();
        }
        return new List<JsonObject> { screen };
    }

    /// <summary>
    /// Passes the optimistic display commands along, so a screen shows the state just requested
    /// before the screen itself confirms it.
    /// </summary>
    public bool DisplayOff(JsonObject screen)
    {
        return Model.DisplayOffOf(screen, optimistic, now());
    }

    public string ModeOf(JsonObject screen)
    {
        string id = Json.Str(screen, "ulid") ?? "";
        return Model.ScreenMode(screen, Sessions.GetValueOrDefault(id), Visits.GetValueOrDefault(id), DisplayOff(screen), OverrideOf(screen));
    }

    /// <summary>
    /// Empty in read-only mode. Otherwise keeps the targets whose Model.ScreenState is online.
    /// </summary>
    public List<JsonObject> OnlineTargets()
    {
        if (ReadOnly)
        {
            return new List<JsonObject>();
        }
        return Targets().Where((JsonObject s) => Model.ScreenState(s) == "online").ToList();
    }

    public JsonObject? OverrideOf(JsonObject screen)
    {
        return Model.ActiveOverrideOf(screen, now());
    }

    /// <summary>
    /// Uses Model.ScreenReachable, so the set can differ from OnlineTargets. Override commands use
    /// this list.
    /// </summary>
    public List<JsonObject> ReachableTargets()
    {
        if (ReadOnly)
        {
            return new List<JsonObject>();
        }
        return Targets().Where(Model.ScreenReachable).ToList();
    }

    public Model.OverridePlan OverridePlan()
    {
        return Model.PlanOverride(from s in ReachableTargets()
                                  select new Model.OverrideTarget(Json.Str(s, "ulid"), Json.Obj(s, "override")), now());
    }

    /// <summary>
    /// Reachable targets that have an override active at the current time.
    /// </summary>
    public List<JsonObject> ForcedTargets()
    {
        return ReachableTargets().Where((JsonObject s) => OverrideOf(s) != null).ToList();
    }

    /// <summary>
    /// Account time zone id, with a fixed default when the profile has none.
    /// </summary>
    public string TimeZoneName => Json.Str(Json.Obj(Me, "account"), "timezone") ?? "Europe/Brussels";

    /// <summary>
    /// Formats the end time as HH:mm in the account time zone. It returns an empty string when the
    /// time does not parse, and the UTC time when the zone id is unknown on this system.
    /// </summary>
    public string UntilLabel(string? endsAt)
    {
        DateTime? parsed = Model.ParseTime(endsAt);
        if (!parsed.HasValue)
        {
            return "";
        }
        DateTime dateTime = parsed.Value;
        try
        {
            DateTime value = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById(TimeZoneName));
            return value.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
        catch (TimeZoneNotFoundException)
        {
            return dateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
    }

    public int TonightMinutes()
    {
        return Model.UntilTonightMinutes(now(), TimeZoneName);
    }

    /// <summary>
    /// Rejects the request with the "nothing" toast when there is no reachable target, no ulid, or
    /// a duration that Model.OverrideMinutes refuses. A single selection sends that screen; "all"
    /// sends the all flag. The ulid is stored under the property named by kind. Started overrides
    /// are copied onto their screens, and the label uses the first one's end time.
    /// </summary>
    public Task StartOverrideAsync(string kind, string? ulid, int minutes)
    {
        return Run(async delegate
        {
            List<JsonObject> targets = ReachableTargets();
            if (targets.Count == 0 || string.IsNullOrEmpty(ulid) || !Model.OverrideMinutes(minutes.ToString(CultureInfo.InvariantCulture)).HasValue)
            {
                ui.Toast(Strings.T("toast.nothing"));
            }
            else
            {
                JsonObject body = new JsonObject();
                if (Selection != "all")
                {
                    body["screens"] = new JsonArray(Json.Str(targets[0], "ulid"));
                }
                else
                {
                    body["all"] = true;
                }
                body[kind] = ulid;
                body["minutes"] = minutes;
                JsonNode json = await api.PostAsync("overrides", body);
                List<JsonObject> started = Json.Objects(Json.Arr(json, "started")).ToList();
                foreach (JsonObject item in started)
                {
                    JsonObject? screen = Screen(Json.Str(item, "screen")!);
                    if (screen != null)
                    {
                        screen["override"] = item.DeepClone();
                    }
                }
                List<string> messages = new List<string>();
                if (started.Count > 0)
                {
                    messages.Add(Strings.T("toast.override_started", ("count", started.Count), ("until", UntilLabel(Json.Str(started[0], "ends_at")))));
                }
                foreach (JsonObject skip in Json.Objects(Json.Arr(json, "skipped")))
                {
                    // A translation that still begins with the key prefix is treated as an unknown
                    // reason and replaced by the generic reason text.
                    string reason = Strings.T("reasons." + (Json.Str(skip, "reason") ?? "unknown"));
                    if (reason.StartsWith("reasons.", StringComparison.Ordinal))
                    {
                        reason = Strings.T("reasons.unknown");
                    }
                    messages.Add(Strings.T("toast.game_skipped", ("screen", Json.Str(Screen(Json.Str(skip, "screen")!), "name") ?? "?"), ("reason", reason)));
                }
                ui.Toast((messages.Count > 0) ? string.Join("\n", messages) : Strings.T("toast.nothing"));
            }
        });
    }

    /// <summary>
    /// Deletes the override on each forced screen in turn. A 404 means it is already gone and is
    /// treated as success. Any other failure stops the loop, and Run reports it. The screen's
    /// override is cleared locally either way.
    /// </summary>
    public Task StopOverridesAsync()
    {
        return Run(async delegate
        {
            List<JsonObject> forced = ForcedTargets();
            if (forced.Count != 0)
            {
                foreach (JsonObject screen in forced)
                {
                    try
                    {
                        await api.DeleteAsync("screens/" + Json.Str(screen, "ulid") + "/override");
                    }
                    catch (ApiException error) when (error.Status == 404)
                    {
                    }
                    screen["override"] = null;
                }
                ui.Toast(Strings.T("toast.override_stopped", ("count", forced.Count)));
            }
        });
    }

    /// <summary>
    /// Targets that currently have a stored game session.
    /// </summary>
    public List<JsonObject> RunningGames()
    {
        return Targets().Where((JsonObject s) => Sessions.ContainsKey(Json.Str(s, "ulid") ?? "")).ToList();
    }

    /// <summary>
    /// Only a single selected screen can have a waiting visit shown; "all" or no selection returns
    /// null.
    /// </summary>
    public JsonObject? WaitingVisit()
    {
        string? selection = Selection;
        if (selection == null || selection == "all")
        {
            return null;
        }
        return Visits.GetValueOrDefault(selection);
    }

    /// <summary>
    /// A single selected screen gets mode-specific text. Several screens, or "all", get a summary.
    /// For example, the modes game, off and offline count as 2 online, 1 game and 1 off, because
    /// only offline, unpaired, unpaid and blocked count as not online.
    /// </summary>
    public string StatusText()
    {
        List<JsonObject> list = Targets();
        if (list.Count == 0)
        {
            return Strings.T("screens.none");
        }
        if (list.Count == 1 && Selection != "all")
        {
            JsonObject screen = list[0];
            string id = Json.Str(screen, "ulid") ?? "";
            string mode = ModeOf(screen);
            switch (mode)
            {
                case "game":
                    {
                        string? game = Json.Str(Json.Obj(Sessions.GetValueOrDefault(id), "game"), "name");
                        if (game != null)
                        {
                            return Strings.T("mode.game", ("game", game));
                        }
                        return Strings.T("mode.game_starting");
                    }
                case "loyalty":
                    {
                        int? amount = Json.Int(Visits.GetValueOrDefault(id), "amount_cents");
                        if (amount.HasValue)
                        {
                            return Strings.T("mode.loyalty", ("amount", Model.FormatEuros(amount.Value)));
                        }
                        return Strings.T("mode.loyalty_plain");
                    }
                case "override":
                    {
                        JsonObject? active = OverrideOf(screen);
                        string name = Json.Str(Json.Obj(active, "media"), "name") ?? Json.Str(Json.Obj(active, "program"), "name") ?? "";
                        return Strings.T("mode.override", ("name", name), ("until", UntilLabel(Json.Str(active, "ends_at"))));
                    }
                case "slideshow":
                    {
                        // The program comes from now_playing, or else from the default program's
                        // ulid. Its name is looked up in Programs, falling back to the default
                        // program's own name.
                        string? program = Json.Str(Json.Obj(screen, "now_playing"), "program") ?? Json.Str(Json.Obj(screen, "default_program"), "ulid");
                        string? programName = (program != null) ? Programs.GetValueOrDefault(program) : null;
                        if (programName == null)
                        {
                            programName = Json.Str(Json.Obj(screen, "default_program"), "name");
                        }
                        if (!string.IsNullOrEmpty(programName))
                        {
                            return Strings.T("mode.slideshow_program", ("program", programName));
                        }
                        return Strings.T("mode.slideshow");
                    }
                default:
                    // Any other mode uses the text key formed from the mode name.
                    return Strings.T("mode." + mode);
            }
        }
        List<string> modes = list.Select(ModeOf).ToList();
        int count = modes.Count((string m) => m != "offline" && m != "unpaired" && m != "unpaid" && m != "blocked");
        return Strings.T("mode.summary", ("online", count), ("games", modes.Count((string m) => m == "game")), ("off", modes.Count((string m) => m == "off")));
    }

    public Model.SlideshowPlan SlideshowPlan()
    {
        return Model.PlanSlideshow(from s in OnlineTargets()
                                   let u = Json.Str(s, "ulid")
                                   select new Model.SlideshowTarget(u, ModeOf(s), Sessions.ContainsKey(u), Visits.ContainsKey(u), DisplayOff(s)));
    }

    /// <summary>
    /// Runs one operator command at a time. While Busy is set, new commands are dropped without a
    /// message. ApiException is reported with a toast, and the UI is notified both before and after
    /// the command.
    /// </summary>
    private async Task Run(Func<Task> work)
    {
        if (!Busy)
        {
            Busy = true;
            ui.Changed();
            try
            {
                await work();
            }
            catch (ApiException err)
            {
                Report(err);
            }
            finally
            {
                Busy = false;
                ui.Changed();
            }
        }
    }

    /// <summary>
    /// A single selection sends only the first online target; "all" sends the all flag. The game
    /// property is omitted when slug is null. Each started session is marked before it is stored,
    /// so a refresh already in flight keeps it.
    /// </summary>
    public Task LaunchGameAsync(string? slug = null)
    {
        return Run(async delegate
        {
            List<JsonObject> targets = OnlineTargets();
            if (targets.Count == 0)
            {
                ui.Toast(Strings.T("toast.nothing"));
            }
            else
            {
                JsonObject body = new JsonObject();
                if (Selection != "all")
                {
                    body["screens"] = new JsonArray(Json.Str(targets[0], "ulid"));
                }
                else
                {
                    body["all"] = true;
                }
                if (slug != null)
                {
                    body["game"] = slug;
                }
                JsonNode json = await api.PostAsync("game-sessions", body);
                List<JsonObject> started = Json.Objects(Json.Arr(json, "started")).ToList();
                foreach (JsonObject session in started)
                {
                    string? screen = Json.Str(session, "screen");
                    if (screen != null)
                    {
                        Mark("sessions", screen);
                        Sessions[screen] = (JsonObject)session.DeepClone();
                    }
                }
                List<string> messages = new List<string>();
                if (started.Count > 0)
                {
                    messages.Add(Strings.T("toast.game_started", ("count", started.Count)));
                }
                foreach (JsonObject skip in Json.Objects(Json.Arr(json, "skipped")))
                {
                    string reason = Strings.T("reasons." + (Json.Str(skip, "reason") ?? "unknown"));
                    if (reason.StartsWith("reasons.", StringComparison.Ordinal))
                    {
                        reason = Strings.T("reasons.unknown");
                    }
                    messages.Add(Strings.T("toast.game_skipped", ("screen", Json.Str(Screen(Json.Str(skip, "screen")!), "name") ?? "?"), ("reason", reason)));
                }
                ui.Toast((messages.Count > 0) ? string.Join("\n", messages) : Strings.T("toast.nothing"));
            }
        });
    }

    /// <summary>
    /// For "all", the toast count is at least 1 even when the server lists no stopped sessions. A
    /// single selection deletes that screen's game and reports one.
    /// </summary>
    public Task StopGamesAsync()
    {
        return Run(async delegate
        {
            if (Selection == "all")
            {
                List<JsonObject> stoppedSessions = Json.Objects(Json.Arr(await api.DeleteAsync("game-sessions"), "stopped")).ToList();
                foreach (JsonObject session in stoppedSessions)
                {
                    string? screen = Json.Str(session, "screen");
                    if (screen != null)
                    {
                        Mark("sessions", screen);
                        Sessions.Remove(screen);
                    }
                }
                ui.Toast(Strings.T("toast.game_stopped", ("count", Math.Max(1, stoppedSessions.Count))));
            }
            else
            {
                string? ulid = Selection;
                if (ulid != null)
                {
                    await api.DeleteAsync("screens/" + ulid + "/game");
                    Mark("sessions", ulid);
                    Sessions.Remove(ulid);
                    ui.Toast(Strings.T("toast.game_stopped", ("count", 1)));
                }
            }
        });
    }

    /// <summary>
    /// Does nothing unless one screen is selected and Model.AmountCents accepts the amount. The raw
    /// amount string is sent. Both visits and sessions are marked because the screen's game session
    /// is removed locally when the visit starts.
    /// </summary>
    public Task StartVisitAsync(string amount)
    {
        return Run(async delegate
        {
            int? cents = Model.AmountCents(amount);
            string? selection = Selection;
            if (selection != null && selection != "all" && cents.HasValue)
            {
                string screen = selection;
                JsonObject? visit = Json.Obj(await api.PostAsync("screens/" + screen + "/loyalty/visits", new JsonObject { ["amount"] = amount }), "data");
                Mark("visits", screen);
                Mark("sessions", screen);
                Visits[screen] = visit ?? new JsonObject { ["amount_cents"] = cents };
                Sessions.Remove(screen);
                if (visit != null)
                {
                    LoadQrAsync(visit);
                }
                ui.Toast(Strings.T("toast.loyalty_started", ("amount", Model.FormatEuros(cents.Value))));
            }
        });
    }

    public JsonObject? CurrentPresentation()
    {
        if (Selection == "all" || Selection == null)
        {
            return null;
        }
        return Presentations.GetValueOrDefault(Selection);
    }

    /// <summary>
    /// After the delete, the presentation is removed only if it is still the one that was deleted,
    /// because a load may have replaced it during the await.
    /// </summary>
    public Task StopPresentationAsync()
    {
        return Run(async delegate
        {
            if (Selection != "all" && Selection != null && CurrentPresentation() is JsonObject p && Json.Str(p, "ulid") is string id)
            {
                string screen = Selection;
                await api.DeleteAsync("screens/" + screen + "/presentations/" + id);
                if (Json.Str(Presentations.GetValueOrDefault(screen), "ulid") == id)
                {
                    Presentations.Remove(screen);
                }
                Mark("visits", screen);
            }
        });
    }

    /// <summary>
    /// A 404 means no current visit, so it is ignored, and the toast appears only after a real
    /// cancel. The visit is forgotten locally in both cases.
    /// </summary>
    public Task CancelVisitAsync()
    {
        return Run(async delegate
        {
            string? selection = Selection;
            if (selection != "all" && selection != null)
            {
                string screen = selection;
                try
                {
                    await api.DeleteAsync("screens/" + screen + "/loyalty/visits/current");
                    ui.Toast(Strings.T("toast.loyalty_cancelled"));
                }
                catch (ApiException error) when (error.Status == 404)
                {
                }
                ForgetVisit(screen);
                Mark("visits", screen);
            }
        });
    }

    /// <summary>
    /// Runs outside Run, so Undo works while another command is busy. Failures are reported with a
    /// toast.
    /// </summary>
    public async Task UndoCreditAsync(string visit)
    {
        try
        {
            await api.PostAsync("loyalty/visits/" + visit + "/undo", null);
            ui.Toast(Strings.T("toast.credit_undone"));
        }
        catch (ApiException err)
        {
            Report(err);
        }
    }

    /// <summary>
    /// Carries out the plan's actions in order. When a screen is turned off, the optimistic state
    /// is recorded. Otherwise the game is stopped, the visit cancelled (ignoring 404) and the
    /// display turned on, as the plan says. Any other failure ends the loop early, and Run reports
    /// it.
    /// </summary>
    public Task ToggleSlideshowAsync()
    {
        return Run(async delegate
        {
            Model.SlideshowPlan plan = SlideshowPlan();
            if (plan.Actions.Count == 0)
            {
                ui.Toast(Strings.T("toast.nothing"));
            }
            else
            {
                foreach (Model.SlideshowAction action in plan.Actions)
                {
                    if (action.DisplayOff)
                    {
                        await api.PostAsync("screens/" + action.Ulid + "/commands", new JsonObject
                        {
                            ["type"] = "display_off"
                        });
                        optimistic[action.Ulid] = (true, now());
                    }
                    else
                    {
                        if (action.StopGame)
                        {
                            await api.DeleteAsync("screens/" + action.Ulid + "/game");
                            Mark("sessions", action.Ulid);
                            Sessions.Remove(action.Ulid);
                        }
                        if (action.CancelVisit)
                        {
                            try
                            {
                                await api.DeleteAsync("screens/" + action.Ulid + "/loyalty/visits/current");
                            }
                            catch (ApiException error) when (error.Status == 404)
                            {
                            }
                            Mark("visits", action.Ulid);
                            ForgetVisit(action.Ulid);
                        }
                        if (action.DisplayOn)
                        {
                            await api.PostAsync("screens/" + action.Ulid + "/commands", new JsonObject
                            {
                                ["type"] = "display_on"
                            });
                            optimistic[action.Ulid] = (false, now());
                        }
                    }
                }
                ui.Toast(Strings.T(plan.On ? "toast.turned_off" : "toast.resumed", ("count", plan.Actions.Count)));
            }
        });
    }

    /// <summary>
    /// A 409 is treated as already handled, so the request is still removed locally. Other failures
    /// are reported and change nothing. Bumping requestsVersion makes any requests poll in flight
    /// throw away its response, which may still list this request.
    /// </summary>
    public async Task HandleRequestAsync(JsonObject request, string action)
    {
        string? ulid = Json.Str(request, "ulid");
        string gift = Json.Str(Json.Obj(request, "reward"), "name") ?? "";
        try
        {
            await api.PostAsync("loyalty/requests/" + ulid + "/" + action, null);
        }
        catch (ApiException error) when (error.Status == 409)
        {
        }
        catch (ApiException err)
        {
            Report(err);
            return;
        }
        requestsVersion++;
        int count = Requests.Count;
        Requests = Requests.Where((JsonObject r) => Json.Str(r, "ulid") != ulid).ToList();
        Pending = Math.Max(0, Pending - (count - Requests.Count));
        // The text key depends only on whether the action is deliver; any other action shows the
        // refused text.
        ui.Toast(Strings.T((action == "deliver") ? "gifts.delivered" : "gifts.refused", ("gift", gift)));
        ui.Changed();
    }
}
