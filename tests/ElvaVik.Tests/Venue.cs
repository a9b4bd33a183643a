using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ElvaVik.Core;
using ElvaVik.Stub;
using Microsoft.AspNetCore.Builder;

namespace ElvaVik.Tests;

/// <summary>
/// The stand-in started in-process on a free port, and the core signed in to it as the program
/// joins them, all on one thread as the program's dispatcher would run them.
/// </summary>
public sealed class Venue : IAsyncDisposable
{
    public readonly WebApplication App = Backend.Create(["--urls", "http://127.0.0.1:0"]);
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "elvavik-" + Guid.NewGuid().ToString("N"));
    public readonly Ui Ui = new Ui();
    public string Address = "";
    public Api Api = null!;
    public Controller Controller = null!;
    private readonly HttpClient phone = new HttpClient();

    public State State => (State)App.Services.GetService(typeof(State))!;

    public CookieStore Cookies => new CookieStore(Path.Combine(Folder, "cookies.json"));

    public static void Run(Func<Venue, Task> test, int establishment = 0) => Pump.Run(async () =>
    {
        await using var venue = new Venue();
        await venue.App.StartAsync();
        venue.Address = venue.App.Urls.First() + "/api/";
        await venue.SignInAsync(establishment);
        await test(venue);
    });

    private async Task SignInAsync(int establishment)
    {
        Api = new Api(Address, Cookies);
        await Api.PostAsync("login", new JsonObject { ["email"] = State.Email, ["password"] = State.Password });
        var chosen = Json.Str(Json.Arr(await Api.GetAsync("establishments"), "data")[establishment], "ulid");
        var me = (JsonObject)await Api.PostAsync("establishments/" + chosen + "/select", null);
        Controller = new Controller(Api, WidgetSettings.Load(Path.Combine(Folder, "settings.json")), Ui);
        await Controller.StartAsync(me);
    }

    /// <summary>What a customer's phone or a screen does, through the stand-in's stub/ routes.</summary>
    public async Task<JsonNode> Stub(string path, object? body = null)
    {
        var answer = await phone.PostAsJsonAsync(Address + "stub/" + path, body ?? new { });
        answer.EnsureSuccessStatusCode();
        return JsonNode.Parse(await answer.Content.ReadAsStringAsync())!;
    }

    public string ScreenId(string name) => Json.Str(Controller.Screens.First(s => Json.Str(s, "name") == name), "ulid")!;

    public T InState<T>(Func<State, T> read)
    {
        lock (State.Gate) return read(State);
    }

    /// <summary>
    /// Live, and the reloads that the connect started have answered: a pass still out would skip a
    /// screen that an event marked, or bring a change back before the test asks for it.
    /// </summary>
    public async Task SettledAsync()
    {
        await Until(() => Controller.RealtimeConnected);
        await Controller.RefreshAllAsync();
        await Controller.LoadVisitsAsync();
        await Controller.LoadRequestsAsync();
    }

    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        Controller?.Dispose();
        await App.DisposeAsync();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

public sealed class Ui : IWidgetUi
{
    public readonly List<(string Message, ToastAction? Action)> Toasts = new List<(string, ToastAction?)>();
    public readonly List<JsonObject> Gifts = new List<JsonObject>();
    public readonly List<string> LoggedOuts = new List<string>();

    public string Last => Toasts.Count > 0 ? Toasts[^1].Message : "";

    public void Changed() { }

    public void Toast(string message, ToastAction? action = null, int seconds = 4) => Toasts.Add((message, action));

    public void Gift(JsonObject request) => Gifts.Add(request);

    public void LoggedOut(string reason) => LoggedOuts.Add(reason);
}

/// <summary>A one-thread SynchronizationContext, as the WPF dispatcher is for the program.</summary>
public sealed class Pump : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback, object?)> queue = new BlockingCollection<(SendOrPostCallback, object?)>();

    public override void Post(SendOrPostCallback d, object? state)
    {
        try { queue.Add((d, state)); } catch (InvalidOperationException) { }
    }

    public static void Run(Func<Task> body)
    {
        var pump = new Pump();
        var previous = Current;
        SetSynchronizationContext(pump);
        try
        {
            var task = body();
            task.ContinueWith(_ => pump.queue.CompleteAdding(), TaskScheduler.Default);
            foreach (var (d, state) in pump.queue.GetConsumingEnumerable()) d(state);
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SetSynchronizationContext(previous);
        }
    }
}
