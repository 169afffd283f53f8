// Stand-in for the PostHog .NET SDK (not served by any registry here): only the members that
// PostHogAnalyticsService calls. Events are queued and posted in the background as JSON to HostUrl + "batch/";
// an identify is sent at once as a "$identify" event.
using System.Net.Http.Json;

namespace PostHog;

public sealed class PostHogOptions
{
    public string ProjectToken { get; set; } = "";
    public Uri HostUrl { get; set; } = new("http://127.0.0.1/");
}

public sealed class PostHogClient : IAsyncDisposable
{
    private readonly PostHogOptions _options;
    private readonly HttpClient _http = new();
    private readonly List<Dictionary<string, object>> _queue = [];

    public PostHogClient(PostHogOptions options) => _options = options;

    public async Task IdentifyAsync(
        string distinctId,
        Dictionary<string, object>? personProperties,
        Dictionary<string, object>? personPropertiesSetOnce,
        CancellationToken cancellationToken)
    {
        var properties = new Dictionary<string, object>
        {
            ["$set"] = personProperties ?? [],
            ["$set_once"] = personPropertiesSetOnce ?? [],
        };
        await SendAsync([Event(distinctId, "$identify", properties)], cancellationToken);
    }

    public void Capture(string distinctId, string eventName, Dictionary<string, object>? properties)
    {
        lock (_queue)
            _queue.Add(Event(distinctId, eventName, properties ?? []));
        _ = SendQueuedAsync(); // like the SDK's background batches
    }

    private async Task SendQueuedAsync()
    {
        try { await FlushAsync(); }
        catch (Exception) { } // a lost batch is not the caller's concern, as with the SDK
    }

    public async Task FlushAsync()
    {
        List<Dictionary<string, object>> batch;
        lock (_queue)
        {
            batch = [.. _queue];
            _queue.Clear();
        }
        if (batch.Count > 0)
            await SendAsync(batch, CancellationToken.None);
    }

    public ValueTask DisposeAsync()
    {
        _http.Dispose();
        return ValueTask.CompletedTask;
    }

    private static Dictionary<string, object> Event(string distinctId, string eventName, Dictionary<string, object> properties) => new()
    {
        ["event"] = eventName,
        ["distinct_id"] = distinctId,
        ["properties"] = properties,
        ["timestamp"] = DateTimeOffset.UtcNow,
    };

    private async Task SendAsync(List<Dictionary<string, object>> batch, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(
            new Uri(_options.HostUrl, "batch/"),
            new Dictionary<string, object> { ["api_key"] = _options.ProjectToken, ["batch"] = batch },
            ct);
        response.EnsureSuccessStatusCode();
    }
}
