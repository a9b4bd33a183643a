using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElvaVik.Core;

/// <summary>
/// A failed call: the backend's status and its body's "code", or status 0 when no answer came.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(int status, string message, string? code = null, int? retryAfter = null)
        : base(message)
    {
        Status = status;
        Code = code;
        RetryAfter = retryAfter;
    }

    public int Status { get; }

    public string? Code { get; }

    /// <summary>Seconds from the Retry-After header of a 429, when the backend gave one.</summary>
    public int? RetryAfter { get; }

    public bool Unauthenticated => Status == 401;
}

/// <summary>
/// The backend's REST API. The session lives in cookies, which the CookieStore keeps between
/// launches, so the widget stays signed in.
/// </summary>
public sealed class Api
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private readonly Uri baseAddress;
    private readonly CookieStore store;
    private readonly CookieContainer cookies = new CookieContainer();
    private readonly HttpClient http;

    /// <summary>
    /// Realtime asks for its channel signature from another thread than the Controller's, and a new
    /// Api on the same file may answer while an old one still does: the store's temporary file
    /// takes one writer at a time.
    /// </summary>
    private static readonly object Saving = new object();

    private bool forgotten;

    public Api(string baseAddress, CookieStore store)
    {
        this.baseAddress = new Uri(baseAddress);
        this.store = store;
        store.Load(cookies);
        http = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { Timeout = Timeout };
        // Without it the backend answers an unauthenticated call with a redirect to its login page.
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    /// <summary>
    /// Set for a read-only establishment: writes are refused here, before anything is sent, while
    /// reads go on.
    /// </summary>
    public bool ReadOnly { get; set; }

    /// <summary>
    /// At sign-out or expiry: answers still on their way no longer write the session back, and the
    /// saved one is deleted.
    /// </summary>
    public void Forget()
    {
        lock (Saving)
        {
            forgotten = true;
            store.Delete();
        }
    }

    public Task<JsonNode> GetAsync(string path) => SendJsonAsync(HttpMethod.Get, path, null);

    public Task<JsonNode> PostAsync(string path, JsonObject? body) => SendJsonAsync(HttpMethod.Post, path, body);

    public Task<JsonNode> DeleteAsync(string path) => SendJsonAsync(HttpMethod.Delete, path, null);

    public async Task<byte[]> GetBytesAsync(string path)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null);
        return await response.Content.ReadAsByteArrayAsync();
    }

    private async Task<JsonNode> SendJsonAsync(HttpMethod method, string path, JsonObject? body)
    {
        using var response = await SendAsync(method, path, body);
        // A 204 or an empty body reads as {}, so callers can use the Json helpers on any answer.
        return Parse(await response.Content.ReadAsStringAsync()) ?? new JsonObject();
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, JsonObject? body)
    {
        if (ReadOnly && method != HttpMethod.Get)
        {
            throw new ApiException(403, Strings.T("toast.forbidden"));
        }

        // Relative paths resolve under the API's address; "/…" and whole URLs, like a QR's
        // png_path, resolve as a URI does.
        using var request = new HttpRequestMessage(method, new Uri(baseAddress, path));
        if (body != null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // No answer at all: down, unreachable or timed out.
            throw new ApiException(0, Strings.T("toast.network"));
        }

        // Saved after every answer, so a renewed or cleared session cookie is never lost, until a
        // sign-out lets this Api go.
        lock (Saving)
        {
            if (!forgotten) store.Save(cookies);
        }

        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        using (response)
        {
            var error = Parse(await response.Content.ReadAsStringAsync());
            var status = (int)response.StatusCode;
            var retry = response.Headers.RetryAfter;
            int? retryAfter = retry?.Delta is TimeSpan delta ? (int)delta.TotalSeconds
                : retry?.Date is DateTimeOffset date ? (int)Math.Max(0, (date - DateTimeOffset.UtcNow).TotalSeconds)
                : null;
            throw new ApiException(status, Json.Str(error, "message") ?? Strings.T("api.error", ("status", status)),
                Json.Str(error, "code"), retryAfter);
        }
    }

    private static JsonNode? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            // A proxy's HTML error page carries no message or code.
            return null;
        }
    }
}
